/*
 * Brings an existing database schema up to date by adding columns to, and widening columns in,
 * configuration tables for popup menus, attachments, charts, menus, files, logs and employees.
 * Each private method builds a T-SQL batch and sends it through dbOperator.ExecuteNonQuery. The
 * table name comes either from a ClsPub constant formatted into {0} or from a literal. Most steps
 * check col_length(table, column) for null and only then run the alter table inside exec, so a
 * column that already exists is left alone and running the step again changes nothing. Apart from
 * dbOperator, the methods share no state and do not rely on one another's order.
 */
using Talsanix.Data.ADO;
using Talsanix.WebErp.Core.BLL.Interface;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PostSharp.Aspects;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        /// <summary>
        /// Adds beforeTab varchar(100) to the popup menu table. When col_length already finds the
        /// column, the exec is skipped, so repeated runs leave the table as it is.
        /// </summary>
        private void UpdatePopupMenu_220929()
        {
            var sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0}', 'beforeTab') is null 
	                          exec('alter table {0} add beforeTab varchar(100);')", ClsPub.SystemPopupMenu);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// 增加弹出菜单 表头独立运行配置
        /// </summary>
        private void UpdatePopupMenu_221123()
        {
            var sql = new StringBuilder();
            // isStartRun is added as a nullable int with no default, so rows already in the table
            // read NULL for it.
            sql.AppendFormat(@"if col_length('{0}', 'isStartRun') is null 
	                          exec('alter table {0} add isStartRun int;')", ClsPub.SystemPopupMenu);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// 增加附件 联动附件
        /// </summary>
        private void UpdateAuditAttach()
        {
            var sql = new StringBuilder();
            // There are four separate guards in one batch, and each column is checked and added on
            // its own. For example, a table that already has unionModule and unionParentField gets
            // only unionValue and displayMode.
            sql.AppendFormat(@"if col_length('{0} ', 'unionModule') is null 
	                          exec('alter table {0} add unionModule varchar(100);')
                               if col_length('{0} ', 'unionParentField') is null 
	                          exec('alter table {0} add unionParentField varchar(100);')
                               if col_length('{0} ', 'unionValue') is null 
	                          exec('alter table {0} add unionValue varchar(100);')
                               if col_length('{0} ', 'displayMode') is null 
	                          exec('alter table {0} add displayMode int;')", ClsPub.SystemBillauditAttach);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }


        private void UpdateAuditAttach_20210918()
        {
            var sql = new StringBuilder();
            // unionCond is varchar(2000), much wider than the varchar(100) union columns. The next
            // method adds the same column, with the same guard, to the dll tab attach table.
            sql.AppendFormat(@"if col_length('{0} ', 'unionCond') is null 
	                          exec('alter table {0} add unionCond varchar(2000);')", ClsPub.SystemBillauditAttach);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }


        private void UpdateDlltabAttach_20210918()
        {
            var sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0} ', 'unionCond') is null 
	                          exec('alter table {0} add unionCond varchar(2000);')", ClsPub.SystemDlltabAttach);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// 过程附件增加 库， 参数
        /// </summary>
        private void UpdateDlltabAttach_20241104()
        {
            var sql = new StringBuilder();
            // Both guarded statements go into one builder and are sent as a single batch. Each
            // guard still acts alone, so a table that has library but not params gets only params.
            sql.AppendFormat(@"if col_length('{0} ', 'library') is null 
	                          exec('alter table {0} add library varchar(200);')", ClsPub.SystemDlltabAttach);
            sql.AppendFormat(@"if col_length('{0} ', 'params') is null 
	                          exec('alter table {0} add params varchar(8000);')", ClsPub.SystemDlltabAttach);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }


        private void UpdateSystemdlltabChart_20210927()
        {
            var sql = new StringBuilder();
            // YScale is decimal(18, 8), which allows 10 digits before the point and 8 after, for
            // example 1234567890.12345678.
            sql.AppendFormat(@"if col_length('{0} ', 'IsAbsolutely') is null 
	                          exec('alter table {0} add IsAbsolutely int;')
                                  if col_length('{0} ', 'YScale') is null 
	                          exec('alter table {0} add YScale decimal(18, 8);')", ClsPub.SystemDlltabChart);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }


        private void UpdateSystemdlltabChart_20220208()
        {
            var sql = new StringBuilder();
            sql.AppendFormat(@"if col_length('{0} ', 'yvaluefield1') is null 
	                          exec('alter table {0} add yvaluefield1 varchar(50);')
                                  if col_length('{0} ', 'yvaluefield2') is null 
	                          exec('alter table {0} add yvaluefield2 varchar(50);')", ClsPub.SystemDlltabChart);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        private void UpdateSystemdlltabChart_20240820()
        {
            var sql = new StringBuilder();
            // The default 0 applies only to rows inserted later. Rows already present get NULL in
            // valueVisible because the column is nullable and no WITH VALUES clause is given.
            sql.AppendFormat(@"if col_length('{0} ', 'valueVisible') is null 
	                          exec('alter table {0} add valueVisible int default 0;')", ClsPub.SystemDlltabChart);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        /// <summary>
        /// 配置报表自增加 
        /// labelangle，labelvisible，labelsize，legendvisible
        /// </summary>
        private void UpdateSystemdlltabChart_20241225()
        {
            var sql = new StringBuilder();
            // All seven guarded adds run in one batch. Only labelangle carries a default, and the
            // other six are plain nullable ints.
            sql.AppendFormat(@"if col_length('{0}', 'labelangle') is null 
	                          exec('alter table {0} add labelangle int default 0;')", ClsPub.SystemDlltabChart);
            sql.AppendFormat(@"if col_length('{0}', 'labelvisible') is null 
	                          exec('alter table {0} add labelvisible int;')", ClsPub.SystemDlltabChart);
            sql.AppendFormat(@"if col_length('{0}', 'labelsize') is null 
	                          exec('alter table {0} add labelsize int;')", ClsPub.SystemDlltabChart);
            sql.AppendFormat(@"if col_length('{0}', 'legendvisible') is null 
	                          exec('alter table {0} add legendvisible int;')", ClsPub.SystemDlltabChart);

            sql.AppendFormat(@"if col_length('{0}', 'labelSpaced') is null 
	                          exec('alter table {0} add labelSpaced int;')", ClsPub.SystemDlltabChart);
            sql.AppendFormat(@"if col_length('{0}', 'circlejagge') is null 
	                          exec('alter table {0} add circlejagge int;')", ClsPub.SystemDlltabChart);
            sql.AppendFormat(@"if col_length('{0}', 'circlehollow') is null 
	                          exec('alter table {0} add circlehollow int;')", ClsPub.SystemDlltabChart);
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        private void UpdateSysMenuTab_250120()
        {
            var sql = new System.Text.StringBuilder();
            // Here the table name is written as a literal instead of coming from a ClsPub
            // constant.
            sql.Append(@"if col_length('p_formmenuconfigtab', 'serverId ') is null
                                 exec('alter table P_FormMenuConfigTab add serverId int'); ");
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        private void UpdateFiletab_250120()
        { 
            var sql = new StringBuilder();
            // tottime is stored as varchar(50), not as a numeric or time type, so values written
            // to it are kept as text.
            dbOperator.ExecuteNonQuery(@"if col_length('p_fm_filetab', 'tottime') is null
                              exec('alter table p_fm_filetab add tottime varchar(50);')", true);
        }

        private void UpdateLogTab_20211027()
        {
            var sql = new StringBuilder();

            // SQL Server will not change a column's type while a default constraint is bound to
            // it. So DF_P_LogTab_Content is dropped first if it exists, content is widened to
            // varchar(max), and the same '' default is then put back.
            sql.Append(@"IF  EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[DF_P_LogTab_Content]') AND type = 'D')
                BEGIN
                ALTER TABLE [dbo].[P_LogTab] DROP CONSTRAINT [DF_P_LogTab_Content]
                END
                alter table P_LogTab alter column content varchar(max);
                ALTER TABLE [dbo].[P_LogTab] ADD  CONSTRAINT [DF_P_LogTab_Content]  DEFAULT ('') FOR [Content];
                alter table P_LogTab alter column object varchar(5000);");
            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

        private void UpdateEmployeetab_20210928()
        {
            var sql = new StringBuilder();

            // p_emp_clientid and p_emp_logintype are added as nullable ints to the table named by
            // ClsPub.P_EmployeeTab, each behind its own guard.
            sql.AppendFormat(@"if col_length('{0}', 'p_emp_clientid') is null 
	                          exec('alter table {0} add p_emp_clientid int;')
                                   if col_length('{0}', 'p_emp_logintype') is null 
	                          exec('alter table {0} add p_emp_logintype int;')", ClsPub.P_EmployeeTab);

            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }


        private void UpdateEmployeetab_20221207()
        {
            var sql = new StringBuilder();

            // p_emp_phone is varchar(100), so it is stored as text, and leading zeros and symbols
            // such as + are kept.
            sql.AppendFormat(@"if col_length('{0}', 'p_emp_phone') is null 
	                          exec('alter table {0} add p_emp_phone varchar(100);')", ClsPub.P_EmployeeTab);

            dbOperator.ExecuteNonQuery(sql.ToString(), true);
        }

    }
}
