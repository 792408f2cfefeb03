/*
 * Brings database tables up to a required column set by adding each missing column in place. Each
 * method builds one T-SQL batch. In it, every column is guarded by col_length(table, column) being
 * null, so a column is added only when absent and a rerun changes nothing. Each alter table runs
 * through exec, so it is compiled on its own when reached rather than with the rest of the batch.
 * The finished batch goes to dbOperator.ExecuteNonQuery in a single call.
 */
using Talsanix.WebErp.Core.BLL.Interface;
using System.Linq;
using System.Text;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl , IUpdate
    {
        private void UpdateDllTab_210624()
        {
            StringBuilder sqlBuilder = new StringBuilder();        
            // col_length returns null when the table or the column cannot be found, and that null
            // is what triggers the add.
            sqlBuilder.Append(@"if col_length('p_systemdlltab', 'addHintMSG') is null 
	                          exec('alter table p_systemdlltab add addHintMSG varchar(1000);')");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_21429()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // {0} is filled with the table name in both the check and the alter, so one template
            // serves several tables. The next block reuses it for p_systembilltype.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'tasksql ') is null 
	                          exec('alter table {0} add tasksql varchar(max);')", "p_systemdlltab");
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'tasksql ') is null 
	                          exec('alter table {0} add tasksql varchar(max);')", "p_systembilltype");
            // newver and newWFVer are added only to p_systembilltype, while tasksql goes on both
            // tables.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'newver ') is null 
	                          exec('alter table {0} add newver int;')", "p_systembilltype");
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'newWFVer ') is null 
	                          exec('alter table {0} add newWFVer int;')", "p_systembilltype");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_240617()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // Each table is checked separately, so one may already have attatchInfoWidth while the
            // other still gets it.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'attatchInfoWidth ') is null 
	                          exec('alter table {0} add attatchInfoWidth int;')", "p_systemdlltab");
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'attatchInfoWidth ') is null 
	                          exec('alter table {0} add attatchInfoWidth int;')", "p_systembilltype");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }
        private void UpdateDllTab_240619()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // Three independent guarded adds are appended back to back in one batch, and any
            // column that already exists is skipped without affecting the others.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'apiDataNode ') is null 
	                          exec('alter table {0} add apiDataNode varchar(100);')", "p_systemdlltab");
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'apiSuccNode ') is null 
                           exec('alter table {0} add apiSuccNode varchar(100);')", "p_systemdlltab");
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'apiSuccVal ') is null 
                           exec('alter table {0} add apiSuccVal varchar(100);')", "p_systemdlltab");

            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_231215()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // The check and the alter must name the column identically. If only one were changed,
            // the check would stop matching and the alter would error once the column exists.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'MuitlAuditFlag ') is null 
	                          exec('alter table {0} add MuitlAuditFlag int;')", "p_systemdlltab");
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'MuitlAuditFlag ') is null 
	                          exec('alter table {0} add MuitlAuditFlag int;')", "p_systembilltype");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_240117()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // This uses default 0 without with values, so existing rows get null and 0 applies
            // only to rows inserted later.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'disableDetail ') is null 
	                          exec('alter table {0} add disableDetail int default 0;')", "p_systemdlltab");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateGroupTab_240120()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // This targets p_sydbGroupTab instead of the module tables; the guarded pattern is
            // otherwise the same.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'localIp ') is null 
	                          exec('alter table {0} add localIp varchar(100);')", "p_sydbGroupTab");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_210519()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // with values makes existing rows take the default 1 at once, unlike the default-only
            // adds elsewhere here.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'selectLeaf ') is null 
	                            exec('alter table {0} add selectLeaf int default 1 with values;')", "p_systemdlltab");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_221024()
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // As with disableDetail, existing rows hold null for multcheck and only new rows
            // default to 0.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'multcheck') is null 
	                            exec('alter table {0} add multcheck int default 0;')", "p_systemdlltab");
            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTab_210901()
        {
            StringBuilder sqlBuilder = new StringBuilder();


            // Append with the table name written inline gives the same guarded SQL as the
            // AppendFormat templates.
            sqlBuilder.Append(@"if col_length('p_systemdlltab', 'countSql') is null 
	                          exec('alter table p_systemdlltab add countSql varchar(max);')");


            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTabDetail()
        {
            StringBuilder sqlBuilder = new StringBuilder();


            sqlBuilder.Append(@"if col_length('p_systemDlltabDetail ', 'unionparentfield') is null 
	                          exec('alter table p_systemDlltabDetail add unionparentfield varchar(100);')");
            sqlBuilder.Append(@"if col_length('p_systemDlltabDetail ', 'operUsers') is null 
	                          exec('alter table p_systemDlltabDetail add operUsers varchar(3000);')");
            sqlBuilder.Append(@"if col_length('p_systemDlltabDetail ', 'library') is null 
	                          exec('alter table p_systemDlltabDetail add library varchar(100);')");
            // begin/end keeps the add and the follow-up update under one check, so existing rows
            // are set to 1 only when the column has just been created. The update must also sit in
            // exec. Because the column is missing when the batch is compiled, a direct update
            // naming addVisible would fail before any statement ran.
            sqlBuilder.Append(@"if col_length('p_systemDlltabDetail ', 'addVisible') is null 
                             begin
	                          exec('alter table p_systemDlltabDetail add addVisible int default 1;')
                              exec('update p_systemDlltabDetail set addVisible=1;')
                             end");

            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTabDetail_210430()
        {
            StringBuilder sqlBuilder = new StringBuilder();


            // displayMode gets no default, so existing and new rows hold null until set.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'displayMode ') is null 
	                          exec('alter table {0} add displayMode int;')", "p_systemdlltabdetail");



            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTabDetail_250426()
        {
            StringBuilder sqlBuilder = new StringBuilder();

            // This is the same single-column pattern, used for gridDetailCheck on
            // p_systemdlltabdetail.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'gridDetailCheck ') is null 
	                          exec('alter table {0} add gridDetailCheck int;')", "p_systemdlltabdetail");


            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTabDetail_210514()
        {
            StringBuilder sqlBuilder = new StringBuilder();


            // addShowMode is added as a nullable int with no default.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'addShowMode ') is null 
	                          exec('alter table {0} add addShowMode int;')", "p_systemdlltabdetail");



            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }

        private void UpdateDllTabDetail_220114()
        {
            StringBuilder sqlBuilder = new StringBuilder();


            // One format string holds two guarded adds, and both use {0}, so bandHeight and
            // bandWidth land on the same table. Each is stored as varchar(10) text rather than a
            // number.
            sqlBuilder.AppendFormat(@"if col_length('{0}', 'bandHeight ') is null 
	                          exec('alter table {0} add bandHeight varchar(10);')
                                if col_length('{0}', 'bandWidth ') is null 
	                          exec('alter table {0} add bandWidth varchar(10);')", "p_systemdlltabdetail");



            dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true);
        }
    }
}
