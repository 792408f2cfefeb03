/*
 * Extends the configuration tables of a SQL Server database with new columns, one schema step per
 * method. Each method builds a T-SQL batch in which every column is guarded by col_length, which
 * returns NULL when the column is absent. The ALTER TABLE then runs only in that case, and the
 * batch goes to dbOperator.ExecuteNonQuery. Because a column that already exists is skipped, each
 * step can run again without error, and no step reads a column that another step adds.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Talsanix.WebErp.Core.BLL.Interface;


namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {

        /// <summary>
        /// p_systemdlltab表 新增字段newVer和newWFVer 版本号用 记录打印和操作栏新功能版本号
        /// </summary>
        private void UpdateDllTab_202111122()
        {
            // The batch holds two independent guarded statements. An IF governs only the single
            // statement after it, so each column gets its own check.
            var strSql = new StringBuilder();
            strSql.Append(" if col_length('p_systemdlltab', 'newVer') is null ");
            strSql.Append("                           exec('alter table p_systemdlltab add newVer int;')");
            strSql.Append("if col_length('p_systemdlltab', 'newWFVer') is null ");
            strSql.Append("                           exec('alter table p_systemdlltab add newWFVer int;')");

            // The whole batch is sent in one call, so both checks run in the same round trip.
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        private void UpdateDllTab_20211129()
        {
            var strSql = new StringBuilder();
            strSql.Append(" if col_length('p_systemdlltab', 'detailPageAlign') is null ");
            // DEFAULT 0 on a nullable column fills only rows inserted later. Rows that exist when
            // the column is added keep NULL, so readers must treat NULL like 0.
            strSql.Append("                           exec('alter table p_systemdlltab add detailPageAlign int default 0')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        private void UpdateDllTab_20220309()
        {
            var strSql = new StringBuilder();
            strSql.Append(" if col_length('p_systemdlltab', 'editType') is null ");
            // Like detailPageAlign: rows that already exist get NULL, not the default 0.
            strSql.Append("                           exec('alter table p_systemdlltab add editType int default 0')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        private void UpdateDllTab_20220414()
        {
            var strSql = new StringBuilder();
            strSql.Append(" if col_length('p_systemdlltab', 'cellTplflag') is null ");
            // Same default behaviour: earlier rows stay NULL until they are written again.
            strSql.Append("                           exec('alter table p_systemdlltab add cellTplflag int default 0')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        /// <summary>
        /// 单据表检测修改附件是显示条件
        /// </summary>
        private void UpdateDllTab_20220524()
        {
            var strSql = new StringBuilder();
            // The same column is added to two tables, each with its own check. A rerun after a
            // partial failure adds only the column that is still missing.
            strSql.Append(" if col_length('p_systemdlltab', 'attatchModifyCond') is null ");
            strSql.Append("                           exec('alter table p_systemdlltab add attatchModifyCond varchar(1000)')");
            strSql.Append(" if col_length('p_systembilltype', 'attatchModifyCond') is null ");
            strSql.Append("                           exec('alter table p_systembilltype add attatchModifyCond varchar(1000)')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }


        private void UpdateEmployeetab_20220617()
        {
            var strSql = new StringBuilder();
            // AppendFormat puts the table name into both the col_length argument and the quoted
            // exec text, so the check and the ALTER always name the same table.
            strSql.AppendFormat(" if col_length('{0}', 'p_emp_PwdErrNum') is null ", "p_employeetab");
            strSql.AppendFormat("                           exec('alter table {0} add p_emp_PwdErrNum int;')", "p_employeetab");
            strSql.AppendFormat(" if col_length('{0}', 'p_emp_PwdLocked') is null ", "p_employeetab");
            strSql.AppendFormat("                           exec('alter table {0} add p_emp_PwdLocked bit;')", "p_employeetab");
            strSql.AppendFormat(" if col_length('{0}', 'p_emp_PwdLockDate') is null ", "p_employeetab");
            strSql.AppendFormat("                           exec('alter table {0} add p_emp_PwdLockDate datetime;')", "p_employeetab");
            // The three columns are checked one by one, so a table that already has some of them
            // gets only the rest.
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }


        private void UpdateDllTab_20211129a()
        {
            var strSql = new StringBuilder();
            // This batch targets p_SystemdllTabAttach rather than p_systemdlltab, and both varchar
            // columns are nullable with no default.
            strSql.Append("if col_length('p_SystemdllTabAttach', 'attachType') is null ");
            strSql.Append("                           exec('alter table p_SystemdllTabAttach add attachType varchar(200)')");
            strSql.Append("if col_length('p_SystemdllTabAttach', 'attachIMG') is null ");
            strSql.Append("                           exec('alter table p_SystemdllTabAttach add attachIMG varchar(200)')");
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        private void UpdateWorkbooktab_20230206()
        {
            var strSql = new StringBuilder();
            // IsAddControl is nullable with no default, so every existing row reads NULL after the
            // step.
            strSql.Append(" if col_length('p_systemwordbooktab', 'IsAddControl') is null ");
            strSql.Append("                           exec('alter table p_systemwordbooktab add IsAddControl int')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        /// <summary>
        /// 批量打印模板加上条码个图片类型 一级条框 图片1 图片2 （图片1和图片2只能打印一个不能混合）
        /// </summary>
        private void UpdateBmpType_20240913()
        {
            var strSql = new StringBuilder();
            // bmptype is added to three tables. Each check is separate, so a table that already
            // has the column is skipped while the others still get it.
            strSql.Append(" if col_length('p_systemwordbooktab', 'bmptype') is null ");
            strSql.Append("                           exec('alter table p_systemwordbooktab add bmptype varchar(100)')");
            strSql.Append(" if col_length('p_systembilltype', 'bmptype') is null ");
            strSql.Append("                           exec('alter table p_systembilltype add bmptype varchar(100)')");
            strSql.Append(" if col_length('p_systemdlltab', 'bmptype') is null ");
            strSql.Append("                           exec('alter table p_systemdlltab add bmptype varchar(100)')");
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        /// <summary>
        /// 批量打印模板加上条码个图片源
        /// </summary>
        private void UpdateBmpType_20250617()
        {
            var strSql = new StringBuilder();
            // This step touches only p_systemwordbooktab, so it does not depend on the bmptype
            // columns.
            strSql.Append(" if col_length('p_systemwordbooktab', 'bmpsource') is null ");
            strSql.Append("                           exec('alter table p_systemwordbooktab add bmpsource varchar(100)')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }


        /// <summary>
        /// 数据表扩展明细工艺流程加上字段用于审核是否大于等于本次审核通过数量如果是则自动审核通过
        /// </summary>
        private void Updatetabflow_20250626()
        {
            var strSql = new StringBuilder();
            // The column name is the same on both flow tables, but each table is checked and
            // altered on its own.
            strSql.Append(" if col_length('p_systemdlltabflow', 'disjcp') is null ");
            strSql.Append("                           exec('alter table p_systemdlltabflow add disjcp int')");
            strSql.Append(" if col_length('P_systembillflow', 'disjcp') is null ");
            strSql.Append("                           exec('alter table P_systembillflow add disjcp int')");
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        /// <summary>
        /// 多表转储数据表加上 DisMobileCard是否是关联账务可以不是是一对一关系
        /// </summary>
        private void UpdateDllTab_20230209()
        {
            var strSql = new StringBuilder();
            strSql.Append(" if col_length('p_systemdlltab', 'DisMobileCard') is null ");
            // As with the other DEFAULT 0 columns, rows that already exist get NULL and only new
            // rows get 0.
            strSql.Append("                           exec('alter table p_systemdlltab add DisMobileCard int default 0')");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        private void UpdateFileTab20230224()
        {
            var strSql = new StringBuilder();
            strSql.Append(" if col_length('P_fm_FileTab', 'vname') is null ");
            // The closing semicolon ends the exec inside the IF and does not change which
            // statement the IF governs.
            strSql.Append("                           exec('alter table P_fm_FileTab add vname varchar(100)');");

            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }

        public void UpdatebSysTab20230224()
        {
            // Same guarded pattern on p_systemtab, with the table name supplied through
            // AppendFormat.
            var strSql = new StringBuilder();
            strSql.AppendFormat(" if col_length('{0}', 'MobileDevOnly') is null ", "p_systemtab");
            strSql.AppendFormat("                                exec('alter table {0} add MobileDevOnly int;')", "p_systemtab");
            strSql.AppendFormat(" if col_length('{0}', 'MultMobileDev') is null ", "p_systemtab");
            strSql.AppendFormat("                                exec('alter table {0} add MultMobileDev int;')", "p_systemtab");
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }
        /// <summary>
        /// 消息工具关联电部表修改cardid
        /// </summary>
        private void UpdateMegToolLiknkTab_20220914()
        {
            var strSql = new StringBuilder();
            // If cardId already exists, the whole BEGIN…END block is skipped, so the backfill
            // below runs only on the first run that adds the column.
            strSql.Append(" if col_length('P_MessageToolLinkDllTab', 'cardId') is null ");
            // BEGIN…END is needed because two statements depend on the one check. The UPDATE runs
            // through exec as a separate batch, so it compiles only after the ALTER has created
            // cardId. Inside the exec string, doubled quotes stand for single quotes: ''0103''
            // becomes '0103' and '''' becomes an empty string. cardId is int, so
            // ISNULL(m.cardid,'') compares against '' converted to 0, which matches rows where
            // cardId is NULL or 0. Each matched link row takes the id of the
            // P_SystemOperFirstPageTab row whose operatorId equals its EmployeeID and whose
            // itemCode has itemTypeFull 0103.
            strSql.Append(@"
                            begin
	                          exec('alter table P_MessageToolLinkDllTab add cardId int')
	                          exec('update m set m.cardId=b.id from P_MessageToolLinkDllTab m
                                    inner join [P_SystemOperFirstPageTab] b on m.EmployeeID=b.operatorId
                                    inner join [P_SystemFirstPageSetTab] c on b.itemCode=c.itemCode and c.itemTypeFull=''0103''
                                    where ISNULL(m.cardid,'''')='''' ')
                            end");
            // The ALTER and the backfill go out together in one ExecuteNonQuery call.
            dbOperator.ExecuteNonQuery(strSql.ToString(), true);
        }



    }


}
