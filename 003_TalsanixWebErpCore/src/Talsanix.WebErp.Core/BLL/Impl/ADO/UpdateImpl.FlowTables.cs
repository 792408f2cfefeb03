/*
 * Brings a SQL Server schema up to date by adding missing columns and creating missing tables for
 * card details, dll and bill-type settings, approval flows, print templates and file records. Each
 * method builds one T-SQL batch in a StringBuilder and sends it in a single ExecuteNonQuery call
 * through dbOperator, the only state the methods share. Every statement in a batch first checks
 * the catalog, with col_length for columns or sysobjects for tables, and runs its DDL through exec
 * only when the object is absent. Because of these checks, running a method again on an updated
 * database changes nothing. The column checks assume the table exists, since col_length also
 * returns null for a missing table and the alter would then fail.
 */
using System.Linq;
using System.Text;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        /// <summary>
        /// Adds lineHeight and colid to p_systemCardDetailTab as nullable int, so rows already in
        /// the table get NULL in both.
        /// </summary>
        private void UpdateMobileCard_250729() 
        {
            StringBuilder sql = new StringBuilder();
            // Both {0} slots take the same table name, so the existence check and the alter always
            // target one table.
            sql.AppendFormat(@"if col_length('{0}', 'lineHeight') is null 
	                          exec('alter table {0} add lineHeight int;')",
                              "p_systemCardDetailTab");

            // The next statement is appended with no separator after the closing parenthesis of
            // the previous exec, so the batch holds two independent if statements.
            sql.AppendFormat(@"if col_length('{0}', 'colid') is null 
	                          exec('alter table {0} add colid int;')",
                              "p_systemCardDetailTab");

            // All checks and alters built above go to the server together in this one call.
            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// Adds saveCaption varchar(100) to p_systemdlltab when it is missing.
        /// </summary>
        private void UpdateDlltab_250704()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'saveCaption') is null 
	                          exec('alter table {0} add saveCaption varchar(100);')",
                              "p_systemdlltab");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// Adds disAppFastAudit int to p_systemdlltab when it is missing.
        /// </summary>
        private void UpdateDlltab_250707()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'disAppFastAudit') is null 
	                          exec('alter table {0} add disAppFastAudit int;')",
                              "p_systemdlltab");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// Adds RefreshTheInterface int to p_systemdlltab when it is missing.
        /// </summary>
        private void UpdateDlltab_250711()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'RefreshTheInterface') is null 
	                          exec('alter table {0} add RefreshTheInterface int;')",
                              "p_systemdlltab");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// Adds taskSQLYB, taskSQLFQ and taskSQLCS as varchar(max), plus WebCardTpl int, to
        /// p_systemdlltab. It then adds the same three varchar(max) columns to p_systembilltype,
        /// but not WebCardTpl.
        /// </summary>
        private void UpdateDlltab_250719()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'taskSQLYB') is null 
	                          exec('alter table {0} add taskSQLYB varchar(max);')",
                              "p_systemdlltab");
            sql.AppendFormat(@"if col_length('{0}', 'taskSQLFQ') is null 
	                          exec('alter table {0} add taskSQLFQ varchar(max);')",
                              "p_systemdlltab");
            sql.AppendFormat(@"if col_length('{0}', 'taskSQLCS') is null 
	                          exec('alter table {0} add taskSQLCS varchar(max);')",
                              "p_systemdlltab");
            sql.AppendFormat(@"if col_length('{0}', 'WebCardTpl') is null 
	                          exec('alter table {0} add WebCardTpl int;')",
                              "p_systemdlltab");


            // Each check is made per table, so a taskSQLYB already present on p_systemdlltab does
            // not skip adding it to p_systembilltype.
            sql.AppendFormat(@"if col_length('{0}', 'taskSQLYB') is null 
	                          exec('alter table {0} add taskSQLYB varchar(max);')",
                              "p_systembilltype");
            sql.AppendFormat(@"if col_length('{0}', 'taskSQLFQ') is null 
	                          exec('alter table {0} add taskSQLFQ varchar(max);')",
                              "p_systembilltype");
            sql.AppendFormat(@"if col_length('{0}', 'taskSQLCS') is null 
	                          exec('alter table {0} add taskSQLCS varchar(max);')",
                              "p_systembilltype");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// Adds colname varchar(100) to p_systemCardDetailTab when it is missing.
        /// </summary>
        private void UpdateMobileCard_220322()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'colname') is null 
	                          exec('alter table {0} add colname varchar(100);')",
                              "p_systemCardDetailTab");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// 打印方案相关
        /// </summary>
        private void UpdateWebPrint()
        {
            StringBuilder sql = new StringBuilder();
                // The sysobjects lookup matches the dbo-qualified name and requires IsUserTable =
                // 1, so a view or other object with that name does not count. The create runs only
                // when no such user table exists. id is an identity starting at 1 with step 1.
                sql.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemwebPrint]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec(' create table p_systemwebPrint(
                                       id int primary key identity(1,1),
                                       printname varchar(100),
                                       content text,
                                       tab varchar(100)
                                    )');");

           

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// 流图表类型配置
        /// </summary>
        private void UpdateFlowChartCfgTable()
        {
            StringBuilder sql = new StringBuilder();
            // typeCode and billType are required and hold up to 10 characters. option is bracketed
            // because OPTION is a T-SQL keyword.
            sql.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_Systemdlltabflowtypestepcfg]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec(' create table P_Systemdlltabflowtypestepcfg(
                                       id int primary key identity(1,1),
                            [typeCode] [varchar](10) NOT NULL,
	                        [billType] [varchar](10) NOT NULL,
                                       [option] varchar(4000),
                            [cfgName] varchar(200),
                                    )');");

            // The bill-side table gets exactly the same columns under its own existence check, so
            // either table can be created while the other already exists.
            sql.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systembillflowtypestepcfg]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec(' create table p_systembillflowtypestepcfg(
                                       id int primary key identity(1,1),
                            [typeCode] [varchar](10) NOT NULL,
	                        [billType] [varchar](10) NOT NULL,
                                       [option] varchar(4000),
                            [cfgName] varchar(200),
                                    )');");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// Adds an input hint and a title colour to p_systembillsourcecond, lock and required-field
        /// columns to both flow tables, and webPath and stepcode to P_fm_FileTab. islocked is
        /// created as varchar(1000) on p_systemdlltabflow but as int on p_systembillflow.
        /// </summary>
        private void UpdateField()
        {
            StringBuilder sql = new StringBuilder();
            sql.Append(@"if col_length('p_systembillsourcecond', 'InputHintText ') is null 
	                          exec('alter table p_systembillsourcecond add InputHintText varchar(1000);')");
            sql.Append(@"if col_length('p_systembillsourcecond', 'TitleColor ') is null 
	                          exec('alter table p_systembillsourcecond add TitleColor varchar(100);')");


            // This one string holds three guarded statements. Without BEGIN and END, each if
            // governs only the exec directly after it, so each column is checked and added on its
            // own.
            sql.Append(@"if col_length('p_systemdlltabflow', 'islocked ') is null 
	                          exec('alter table p_systemdlltabflow add islocked varchar(1000);')
                            if col_length('p_systemdlltabflow', 'requiredFields ') is null 
	                          exec('alter table p_systemdlltabflow add requiredFields varchar(2000);')
                            if col_length('p_systemdlltabflow', 'requiredDetailFields ') is null 
	                          exec('alter table p_systemdlltabflow add requiredDetailFields varchar(2000);')");


            sql.Append(@"if col_length('p_systembillflow', 'requiredFields ') is null 
	                          exec('alter table p_systembillflow add requiredFields varchar(2000);')
                            if col_length('p_systembillflow', 'requiredDetailFields ') is null 
	                          exec('alter table p_systembillflow add requiredDetailFields varchar(2000);')
                            if col_length('p_systembillflow', 'islocked ') is null 
	                          exec('alter table p_systembillflow add islocked int;')");


            sql.Append(@"if col_length('P_fm_FileTab', 'webPath ') is null 
	                          exec('alter table P_fm_FileTab add webPath varchar(2000);')
                            if col_length('P_fm_FileTab', 'stepcode ') is null 
	                          exec('alter table P_fm_FileTab add stepcode varchar(200);')");
            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// Adds auditContent varchar(5000) to both p_systemdlltabflow and p_systembillflow, each
        /// under its own check.
        /// </summary>
        private void UpdateDllFlow_220823()
        {
            StringBuilder sql = new StringBuilder();
            sql.Append(@"if col_length('p_systemdlltabflow', 'auditContent') is null 
	                          exec('alter table p_systemdlltabflow add auditContent varchar(5000)')");

            sql.Append(@"if col_length('p_systembillflow', 'auditContent') is null 
	                          exec('alter table p_systembillflow add auditContent varchar(5000);')");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// Adds nextStepCode varchar(1000) to both flow-type step tables. A table that already has
        /// the column is left as it is while the other still gets it.
        /// </summary>
        private void UpdateAuditFlowTypeStepTab()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'nextStepCode ') is null 
	                          exec('alter table {0} add nextStepCode varchar(1000);')",
                              "P_systembillflowtypestep");
            sql.AppendFormat(@"if col_length('{0}', 'nextStepCode ') is null 
	                          exec('alter table {0} add nextStepCode varchar(1000);')",
                              "p_systemdlltabflowtypestep");

            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
        /// <summary>
        /// 审核过程里单据跳转
        /// </summary>
        private void UpdateDlltabDetailFlowTab()
        {
            StringBuilder sql = new StringBuilder();
            // The new table gets isvisible as int with default 0, addShowMode with default 0, and
            // displayMode among its other nullable columns.
            sql.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_SystemDlltabDetailFlowTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec(' CREATE TABLE [dbo].[p_SystemDlltabDetailFlowTab](
	                                [id] [int] IDENTITY(1,1) primary key NOT NULL,
	                                [typecode] [varchar](50) NULL,
	                                [detailKey] [varchar](50) NULL,
	                                [detailName] [varchar](50) NULL,
	                                [stepcode] [int] NULL,
	                                [modifyFields] [varchar](100) NULL,
	                                [isvisible] [int] NULL default 0,
	                                [displayMode] [int] NULL,
	                                [hintMsg] [varchar](2000) NULL,
	                                [eventType] [varchar](20) NULL,
	                                [addShowMode] [int] NULL default 0
                                )');");
            // This runs after the create in the same batch. On a table the create just made,
            // isvisible already exists as int, so nothing happens. Only an existing table without
            // that column gets it, typed as bit.
            sql.Append(@"if col_length('p_SystemDlltabDetailFlowTab', 'isvisible ') is null 
	                          exec('alter table p_SystemDlltabDetailFlowTab add isvisible bit;')");
           
            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// Adds displayMode only when p_SystemDlltabDetailFlowTab lacks it. A table made by
        /// UpdateDlltabDetailFlowTab already has it, so the check finds it and nothing changes.
        /// </summary>
        private void UpdateDlltabDetailFlowTab_210430()
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'displayMode ') is null 
	                          exec('alter table {0} add displayMode int;')",
                              "p_SystemDlltabDetailFlowTab");
            this.dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }
    }
}
