/*
 * Holds dated schema upgrade steps and the helpers that track the stored database version for the
 * account's database. Most steps build an idempotent T-SQL batch, guarded by object_id or
 * col_length checks, and run it through dbOperator.ExecuteNonQuery. Each of those steps swallows
 * any exception, so a failed step never stops the caller. The BI2 step is the exception: it
 * throws, and it works on a raw connection handed to a delegate, where it takes an exclusive
 * application lock before running each catalog migration in order. CheckUpdateVersion and
 * SaveUpdateVersion read and write the shared dataVersion field, and dataVer and Version turn
 * dotted strings into integers.
 */
using System;
using System.Linq;
using System.Text;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.Data.ADO.Delegate;
using Talsanix.WebErp.Core.BI2.Database;
using System.Data.Common;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, Interface.IUpdate
    {
        /// <summary>
        /// 为员工定位表补齐图片与考勤类型字段
        /// </summary>
        private void UpdateSystemTab_260701()
        {
            try
            {
                var _sql = new StringBuilder();
                // Both statements go into one batch with no separator, and T-SQL still parses them
                // as two statements. Each column is added only while col_length returns null, so
                // rerunning the step changes nothing.
                _sql.Append(@"if col_length('Crm_EmployeeLocation', 'imgs1') is null 
	                          exec('alter table Crm_EmployeeLocation add imgs1 varchar(5000);')");
                _sql.Append(@"if col_length('Crm_EmployeeLocation', 'attcfreetype') is null 
	                          exec('alter table Crm_EmployeeLocation add attcfreetype varchar(20);')");
                this.dbOperator.ExecuteNonQuery(_sql.ToString(), true);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 更新劳动任务单批量保存 - 25.7.09
        /// </summary>
        private void UpdateSystemTab_260709()
        {
            try
            {
                var _sql = new StringBuilder();
                // The column is nullable with no default, so existing rows get NULL for batchSave.
                _sql.Append(@"if col_length('p_systemdlltab', 'batchSave') is null
	                          exec('alter table p_systemdlltab add batchSave bit;')");
                this.dbOperator.ExecuteNonQuery(_sql.ToString(), true);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 升级进销存标签打印表：不存在时建表，补齐发布相关字段，
        /// 回填已发布记录的发布信息，并创建页签与名称的唯一索引。
        /// </summary>
        private void UpdateAppLabelPrintTab_260720()
        {
            try
            {
                var script = new StringBuilder();
                // The backfill update is wrapped in exec so it compiles only after the alters
                // above have run; referenced directly in the same batch, columns added here would
                // be unknown at compile time. For example, a row with publishedVersion 2,
                // publishedName null and printName 'A' gets publishedName 'A'. Rows with
                // publishedVersion 0 are left untouched. If existing rows share a tab and
                // printName, creating the unique index raises an error, and the empty catch
                // swallows it.
                script.Append(@"
if object_id(N'dbo.p_systemAppLabelPrintTab', N'U') is null
begin
    create table dbo.p_systemAppLabelPrintTab
    (
        id int identity(1,1) not null primary key,
        tab varchar(100) not null,
        printName nvarchar(100) not null,
        orderId int not null constraint DF_AppLabelPrint_Order default(0),
        printCount int not null constraint DF_AppLabelPrint_Count default(1),
        visible bit not null constraint DF_AppLabelPrint_Visible default(1),
        draftContent nvarchar(max) null,
        draftVersion int not null constraint DF_AppLabelPrint_DraftVersion default(0),
        publishedContent nvarchar(max) null,
        publishedName nvarchar(100) null,
        publishedOrderId int null,
        publishedPrintCount int null,
        publishedVersion int not null constraint DF_AppLabelPrint_PublishedVersion default(0),
        publishedDraftVersion int not null constraint DF_AppLabelPrint_PublishedDraftVersion default(0),
        modifyOperatorId int null,
        modifyOperatorName nvarchar(100) null,
        modifyTime datetime null,
        publishOperatorId int null,
        publishOperatorName nvarchar(100) null,
        publishTime datetime null
    );
end;
if col_length('dbo.p_systemAppLabelPrintTab', 'publishedDraftVersion') is null
    alter table dbo.p_systemAppLabelPrintTab add publishedDraftVersion int not null
        constraint DF_AppLabelPrint_PublishedDraftVersion_Upgrade default(0);
if col_length('dbo.p_systemAppLabelPrintTab', 'publishedName') is null
    alter table dbo.p_systemAppLabelPrintTab add publishedName nvarchar(100) null;
if col_length('dbo.p_systemAppLabelPrintTab', 'publishedOrderId') is null
    alter table dbo.p_systemAppLabelPrintTab add publishedOrderId int null;
if col_length('dbo.p_systemAppLabelPrintTab', 'publishedPrintCount') is null
    alter table dbo.p_systemAppLabelPrintTab add publishedPrintCount int null;
exec(N'update dbo.p_systemAppLabelPrintTab
set publishedName=isnull(publishedName,printName),
    publishedOrderId=isnull(publishedOrderId,orderId),
    publishedPrintCount=isnull(publishedPrintCount,printCount)
where publishedVersion>0;');
if not exists
(
    select 1 from sys.indexes
    where object_id=object_id(N'dbo.p_systemAppLabelPrintTab')
      and name=N'UX_AppLabelPrint_Tab_Name'
)
    create unique index UX_AppLabelPrint_Tab_Name
        on dbo.p_systemAppLabelPrintTab(tab, printName);");

                dbOperator.ExecuteNonQuery(script.ToString(), true);
            }
            catch
            {
            }
        }

        /// <summary>为进销存标签打印表的份数与发布份数增加检查约束。</summary>
        private void UpdateAppLabelPrintConstraints_260720()
        {
            try
            {
                var script = new StringBuilder();
                // Out-of-range counts are clamped before the constraint is added, because "with
                // check" validates the existing rows, and any row outside 1..99 would make the
                // alter fail. For example, printCount 0 becomes 1, 150 becomes 99, and a null
                // publishedPrintCount stays null.
                script.Append(@"
if object_id(N'dbo.p_systemAppLabelPrintTab', N'U') is not null
begin
    update dbo.p_systemAppLabelPrintTab
    set printCount=case when printCount<1 then 1 when printCount>99 then 99 else printCount end,
        publishedPrintCount=case
            when publishedPrintCount is null then null
            when publishedPrintCount<1 then 1
            when publishedPrintCount>99 then 99
            else publishedPrintCount
        end
    where printCount not between 1 and 99
       or (publishedPrintCount is not null and publishedPrintCount not between 1 and 99);

    if not exists
    (
        select 1 from sys.check_constraints
        where parent_object_id=object_id(N'dbo.p_systemAppLabelPrintTab')
          and name=N'CK_AppLabelPrint_PrintCount'
    )
        alter table dbo.p_systemAppLabelPrintTab with check
        add constraint CK_AppLabelPrint_PrintCount
        check
        (
            printCount between 1 and 99
            and (publishedPrintCount is null or publishedPrintCount between 1 and 99)
        );
end;");

                dbOperator.ExecuteNonQuery(script.ToString(), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 为审核流程步骤表补齐操作员签名字段，仅补字段，不改写历史数据。
        /// </summary>
        private void UpdateAuditSignature_260731()
        {
            try
            {
                var script = new StringBuilder();
                // Each table is checked for existence first, so a database without the wms flow
                // table just skips that alter.
                script.Append(@"
if object_id(N'dbo.p_baseflowstep', N'U') is not null
   and col_length(N'dbo.p_baseflowstep', N'operSignature') is null
    alter table dbo.p_baseflowstep add operSignature varchar(max) null;

if object_id(N'dbo.wms_billflowstep', N'U') is not null
   and col_length(N'dbo.wms_billflowstep', N'operSignature') is null
    alter table dbo.wms_billflowstep add operSignature varchar(max) null;");

                dbOperator.ExecuteNonQuery(script.ToString(), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 为字典、单据信息及单据明细表补齐结果填写字段，仅在字段不存在时追加。
        /// </summary>
        private void UpdateControlResultFields_260731()
        {
            try
            {
                var script = new StringBuilder();
                // Each of the three tables is handled on its own: a missing table or an existing
                // resultFields column skips only that alter.
                script.Append(@"
if object_id(N'dbo.p_systemwordbooktab', N'U') is not null
   and col_length(N'dbo.p_systemwordbooktab', N'resultFields') is null
    alter table dbo.p_systemwordbooktab add resultFields varchar(2000) null;

if object_id(N'dbo.p_systembillinfo', N'U') is not null
   and col_length(N'dbo.p_systembillinfo', N'resultFields') is null
    alter table dbo.p_systembillinfo add resultFields varchar(2000) null;

if object_id(N'dbo.p_systembilldetail', N'U') is not null
   and col_length(N'dbo.p_systembilldetail', N'resultFields') is null
    alter table dbo.p_systembilldetail add resultFields varchar(2000) null;");

                dbOperator.ExecuteNonQuery(script.ToString(), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 为手机端页面-组件显示管理补齐“手机端不显示”开关列。
        /// </summary>
        private void UpdateSystemDlltabDetail_260808()
        {
            try
            {
                var script = new StringBuilder();
                // The column is nullable and is added without "with values", so rows that already
                // exist get NULL rather than 0; only later inserts that omit the column receive
                // the default.
                script.Append(@"
                if object_id(N'dbo.p_systemDlltabDetail', N'U') is not null and col_length(N'dbo.p_systemDlltabDetail', N'hidemobile') is null
                    alter table dbo.p_systemDlltabDetail add hidemobile int default 0;
                ");
                this.dbOperator.ExecuteNonQuery(script.ToString(), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 升级经营分析看板2.0的数据库结构：先取得事务级的排他应用锁，
        /// 再依次执行迁移目录中的脚本。
        /// </summary>
        private void UpdateBigScreenSchema_260810()
        {
            // Unlike the other steps, this one reports failure by throwing instead of swallowing
            // errors.
            if (this.dbOperator == null)
            {
                throw new InvalidOperationException("BI2数据库升级失败：UpdateImpl未绑定当前账套的数据库操作器。");
            }

            // The delegate receives the connection chosen by dbOperator and returns 1 as its
            // result.
            this.dbOperator.ExecuteNonQuery(new ExcuteDelegate(delegate(DbConnection dbConnection)
            {
                if (dbConnection == null)
                {
                    throw new InvalidOperationException("BI2数据库升级失败：未能取得当前账套的数据库连接。");
                }
                // A connection that is already open is reused as is.
                if (dbConnection.State != System.Data.ConnectionState.Open) dbConnection.Open();

                using (DbCommand command = dbConnection.CreateCommand())
                {
                    // The 120-second command timeout leaves room for the 60000 ms lock wait set
                    // below.
                    command.CommandTimeout = 120;
                    // sp_getapplock returns a negative code on timeout, deadlock or cancellation,
                    // and THROW turns that into error 51000. A lock owned by a transaction is held
                    // until that transaction ends.
                    command.CommandText = @"
DECLARE @lockResult int;
EXEC @lockResult = sys.sp_getapplock
    @Resource=N'BI2.SchemaMigration',
    @LockMode=N'Exclusive',
    @LockOwner=N'Transaction',
    @LockTimeout=60000;
IF @lockResult < 0
    THROW 51000, N'BI2数据库升级锁获取失败。', 1;";
                    command.ExecuteNonQuery();

                    // Migrations run in catalog order on the same command and connection. The
                    // first one that fails throws, and none of the later ones run.
                    foreach (BigScreenSchemaMigration migration in BigScreenSchemaMigrationCatalog.Load())
                    {
                        command.CommandText = migration.Sql;
                        command.ExecuteNonQuery();
                    }
                }

                return 1;
            }));
        }

        protected bool CheckUpdateVersion(string ver, string versionName= "WebVersion")
        {
            try
            {
                #region 兼容旧版本
                // The version column is added first, so reading it below works on older databases.
                var sql = new StringBuilder();
                sql.AppendFormat(@"if col_length('p_SystemTab', '{0}') is null
                              exec('alter table p_SystemTab add {0} varchar(100);')", versionName);
                this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
                #endregion

                // Reads the first row without an ORDER BY, and a null result becomes an empty
                // string.
                dataVersion = this.dbOperator.ExecuteScalar(string.Format("select top 1 {0} from p_SystemTab", versionName),true)?.ToString()??"";
                if (string.IsNullOrEmpty(dataVersion))
                {
                    dataVersion = "1.0.0.0";
                }
                return string.Equals(dataVersion, ver, StringComparison.OrdinalIgnoreCase) == false;
            }
            catch (Exception ex)
            {
                LoggerHandler.Error(this, ex.GetErrMsg(false), ex);
            }
            return false;
        }

        protected void SaveUpdateVersion(string ver, string versionName = "WebVersion")
        {
            // Single quotes in ver are doubled, and a null ver is written as an empty string. The
            // update has no WHERE clause, so every row of p_SystemTab is set.
            this.dbOperator.ExecuteNonQuery(string.Format("update p_SystemTab set {1}='{0}'", (ver ?? "").Replace("'", "''"), versionName), true);
            // Keeps the in-memory copy in step with the stored value, so dataVer reflects the save
            // without another query.
            dataVersion = ver;
        }


        protected int dataVer
        {
            get
            {
                try
                {
                    int iVer = StructUtil.ToInt32(dataVersion.Replace(".", ""));
                    return iVer;
                }
                catch
                {
                }
                return 0;
            }
        }

        public static int Version
        {
            get
            {
                try
                {
                    int iVer = StructUtil.ToInt32(version.Replace(".", ""));
                    return iVer;
                }
                catch
                {
                }
                return 0;
            }
        }

    }
}
