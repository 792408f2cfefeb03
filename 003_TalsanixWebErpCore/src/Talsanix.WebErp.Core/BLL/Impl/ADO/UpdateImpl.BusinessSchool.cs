/*
 * Brings database schemas up to date by adding missing columns to system, bill, file and exam
 * tables, one private method per change, each invoked from elsewhere in the partial class. Each
 * method builds a T-SQL batch in a StringBuilder in which every statement checks col_length for a
 * column and, only when it returns NULL, runs an alter table through exec to add it. The whole
 * batch then goes to the shared dbOperator in a single ExecuteNonQuery call. Because every add is
 * guarded, running a method on a database that already has its columns changes nothing.
 */
using System;
using System.Text;
using System.Linq;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 数据升级实现类
    /// </summary>
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        //============================================================
        private void Update_20251009()
        {

            // The try exists only to rethrow, so any database error leaves the method and reaches
            // the caller of the upgrade.
            try
            {
                // Statements are concatenated into one string, so all guarded adds in this method
                // reach the server as a single batch.
                StringBuilder sb = new StringBuilder();


                // col_length returns NULL when the column is absent, so the add runs once; on a
                // later run the length is not NULL and the statement is skipped. The exec wraps
                // the alter as its own dynamic batch, executed only when the check passes.
                sb.Append("if col_length('p_SystemTab', 'displayWatermark') is null \r\n	                          exec('alter table p_SystemTab add displayWatermark int;')");
                // Appended directly after the previous statement with no separator; T-SQL reads
                // consecutive if statements without a semicolon between them.
                sb.Append("if col_length('p_SystemTab', 'watermarkContent') is null \r\n	                          exec('alter table p_SystemTab add watermarkContent varchar(1000);')");



                // Runs the assembled batch on the shared dbOperator; if the server raises an
                // error, statements earlier in the batch may already have taken effect.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }
        }



        //============================================================
        private void Update_20251106()
        {

            try
            {
                StringBuilder sb = new StringBuilder();


                // Uses the same guard as the other methods, so calling it twice adds printflag
                // only once.
                sb.Append("if col_length('p_systemdlltab', 'printflag') is null \r\n	                          exec('alter table p_systemdlltab add printflag int;')");



                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }



        //============================================================
        private void Update_20260109()
        {

            try
            {
                StringBuilder sb = new StringBuilder();


                // col_length also returns NULL when the table itself does not exist; the alter
                // then fails and that error is rethrown below.
                sb.Append("if col_length('P_SystemTab', 'MrpTabPageType') is null \r\n	                          exec('alter table P_SystemTab add MrpTabPageType int;')");



                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }



        //============================================================
        private void Update_20260112()
        {

            try
            {
                StringBuilder sb = new StringBuilder();


                // Same single-column pattern; the new column is a nullable int with no default.
                sb.Append("if col_length('p_systempopupmenu', 'isMrpClickBtn') is null \r\n	                          exec('alter table p_systempopupmenu add isMrpClickBtn int;')");

                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }


        //-------------------------------
        private void UpdateDllTab_241025()
        {
            try
            {
                // The following statements use AppendFormat, so the table name comes in as
                // argument {0} while the column name stays literal.
                StringBuilder sb = new StringBuilder();


                // With {0} set to p_systemdlltab this yields "if col_length('p_systemdlltab',
                // 'CsHasDefultSearch') is null exec('alter table p_systemdlltab add
                // CsHasDefultSearch int default 0;')". Because the column is nullable, SQL Server
                // fills existing rows with NULL and applies the default of 0 only to rows inserted
                // later.
                sb.AppendFormat("if col_length('{0}', 'CsHasDefultSearch') is null \r\n	                            exec('alter table {0} add CsHasDefultSearch int default 0;')", "p_systemdlltab");
                // The second statement targets the same table; its guard is checked separately, so
                // if CsHasDefultSearch already exists, gridobjcheck can still be added.
                sb.AppendFormat("if col_length('{0}', 'gridobjcheck') is null \r\n	                            exec('alter table {0} add gridobjcheck int default 0;')", "p_systemdlltab");

                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        //------------------------------------
        private void UpdateBookColor_241101()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // The column is declared explicitly as null, so existing rows keep NULL for
                // fontsize.
                sb.AppendFormat("if col_length('{0}', 'fontsize') is null \r\n	                            exec('alter table {0} add fontsize int null;')", "p_systemwordbookcolor");


                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        //---------------------------
        private void Updatebusiness_241119()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // The table name is passed with mixed case and used unchanged in both the guard
                // and the alter.
                sb.AppendFormat("if col_length('{0}', 'stepover') is null \r\n	                            exec('alter table {0} add stepover int null;')", "P_SystemCheckTab");


                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        //---------------------------
        private void Updatebusiness_24111901()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // A single batch can change two different tables; here deptids goes to
                // LBC_FileGroupTab.
                sb.AppendFormat("if col_length('{0}', 'deptids') is null \r\n	                            exec('alter table {0} add deptids varchar(100) null;')", "LBC_FileGroupTab");
                // judge is added to LBC_ExamGroupTab, with its own guard so that each table is
                // checked on its own.
                sb.AppendFormat("if col_length('{0}', 'judge') is null \r\n	                            exec('alter table {0} add judge int null;')", "LBC_ExamGroupTab");


                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        
        //---------------------------
        private void Updatebusiness_24121001()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // A second column for LBC_FileGroupTab, kept in a separate method; its guard keeps
                // it independent of the deptids change.
                sb.AppendFormat("if col_length('{0}', 'grouporderid') is null \r\n	                            exec('alter table {0} add grouporderid varchar(100) null;')", "LBC_FileGroupTab");


                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        //----------------------
        private void Updatepsystemdlltab_251024()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // The varchar(100) length limits the length of message text that can be stored.
                sb.AppendFormat("if col_length('{0}', 'noDataMsg') is null \r\n	                            exec('alter table {0} add noDataMsg varchar(100) null;')", "p_systemdlltab");


                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        //--------------------------
        private void Updatebusiness_24121101()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // Adds fileorderid to p_fm_filetab with the same varchar(100) nullable type as
                // grouporderid.
                sb.AppendFormat("if col_length('{0}', 'fileorderid') is null \r\n	                            exec('alter table {0} add fileorderid varchar(100) null;')", "p_fm_filetab");


                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        //----------------------
        private void UpdateCondition_251010()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // The same column name goes to two tables; each statement checks its own table, so
                // one can be added while the other is skipped.
                sb.Append("if col_length('p_systembillsourcecond', 'ScanAfterEmpty') is null \r\n	                          exec('alter table p_systembillsourcecond add ScanAfterEmpty int;')");
                sb.Append("if col_length('p_systemwordbooktab', 'ScanAfterEmpty') is null \r\n	                          exec('alter table p_systemwordbooktab add ScanAfterEmpty int;')");



                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }


        //-----------------------------
        private void UpdateCondition_260319()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // The three statements in this batch all target p_systembillsourcecond, and each
                // column is checked separately.
                sb.Append("if col_length('p_systembillsourcecond', 'unionValue') is null \r\n	                          exec('alter table p_systembillsourcecond add unionValue varchar(2000);')");
                sb.Append("if col_length('p_systembillsourcecond', 'unionFields') is null \r\n	                          exec('alter table p_systembillsourcecond add unionFields varchar(2000);')");
                // nullable is an int column; the name is quoted inside col_length and plain in the
                // alter text.
                sb.Append("if col_length('p_systembillsourcecond', 'nullable') is null \r\n	                          exec('alter table p_systembillsourcecond add nullable int;')");



                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }


        //------------------------------
        private void UpdatebillDataformat_260416()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // Adds dataformat as varchar(2000) to p_systembillInfo, using the same guarded
                // pattern.
                sb.Append("if col_length('p_systembillInfo', 'dataformat') is null \r\n	                          exec('alter table p_systembillInfo add dataformat varchar(2000);')");

                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }




        //------------------------
        private void UpdateBusinessSchool_251128()
        {
            try
            {
                StringBuilder sb = new StringBuilder();


                // choiceimg is varchar(500) and nullable because no constraint is given.
                sb.Append("if col_length('LBC_ExamGroupListTab', 'choiceimg') is null \r\n	                          exec('alter table LBC_ExamGroupListTab add choiceimg varchar(500);')");



                // Only one statement here, so the batch either adds choiceimg or does nothing.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);



            }
            catch (Exception e123)
            {
                throw;
            }
        }
    }
}
