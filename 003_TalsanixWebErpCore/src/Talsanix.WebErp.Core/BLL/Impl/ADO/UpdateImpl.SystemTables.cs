/*
 * Brings an older database up to the schema this class expects by adding missing columns to
 * system, bill, menu, subsystem, file and product-species tables. Each method builds one T-SQL
 * batch out of guarded statements shaped like "if col_length(table, column) is null exec('alter
 * table ... add ...')", so a column is added only when col_length reports it absent, and running
 * the same method again changes nothing. The batch goes to the inherited dbOperator in a single
 * ExecuteNonQuery call inside a try block whose empty catch discards any exception, so each method
 * returns normally whether or not its batch succeeded. Because of the guards, two methods that add
 * the same column, as UpdateSysTab and UpdateSystemTab_260522_MinioPrefix both do, can run in
 * either order.
 */
using System;
using System.Linq;
using System.Text;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Data.ADO;
using Talsanix.Data;
using Talsanix.Web.Core;


namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 业务处理实现类：数据库升级
    /// </summary>
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        private string dataVersion;
        /// <summary>
        /// Being static, version holds one value shared by every UpdateImpl instance, while
        /// dataVersion is kept per instance.
        /// </summary>
        private static string version = "1.1.4.8";//程序版本：CheckUpdate 中最后的升级步骤为 1148
        /// <summary>
        /// Adds sumCond to three tables and dllcoid to two, reusing one template per column with
        /// the table name supplied as the format argument.
        /// </summary>
        private void UpdateSystemOtherTab()
        {
            try
            {
                // The five statements are appended with no separator and sent as one batch; T-SQL
                // accepts consecutive IF statements written back to back like this.
                var strSql = new StringBuilder();
                // The {0} placeholder appears twice, so one argument names the table for both the
                // col_length test and the ALTER text. Wrapping the ALTER in exec makes SQL Server
                // compile it only when that branch runs, not when the whole batch is parsed.
                strSql.Append(string.Format(@"if col_length('{0}', 'sumCond') is null 
	                                      exec('alter table {0} add sumCond varchar(500);')",
                                              "p_systemdlltabdetailgrid"));
                strSql.Append(string.Format(@"if col_length('{0}', 'sumCond') is null 
	                                      exec('alter table {0} add sumCond varchar(500);')",
                                              "p_systembilldetail"));
                strSql.Append(string.Format(@"if col_length('{0}', 'sumCond') is null 
	                                      exec('alter table {0} add sumCond varchar(500);')",
                                              "p_systembillauditAttachDetail"));
                strSql.Append(string.Format(@"if col_length('{0}', 'dllcoid ') is null 
	                                      exec('alter table {0} add dllcoid varchar(100);')",
                                              "P_fm_DirectoryTab"));
                strSql.Append(string.Format(@"if col_length('{0}', 'dllcoid ') is null 
	                                      exec('alter table {0} add dllcoid varchar(100);')",
                                              "p_fm_filetab"));
                // Every method in this file passes true as the second argument.
                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }
        /// <summary>
        /// 20210525
        /// </summary>
        private void UpdateBillTab_210525()
        {
            // Adds addmoduleid to p_systembilldetail, a table UpdateSystemOtherTab also extends;
            // since each guard tests its own column, neither method affects what the other adds.
            try
            {
                var strSql = new StringBuilder();
                strSql.Append(string.Format(@"if col_length('{0}', 'addmoduleid') is null 
	                                      exec('alter table {0} add addmoduleid varchar(500);')",
                                              "p_systembilldetail"));

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true); 
            }
            catch (System.Exception ex)
            {
            }
        }
        /// <summary>
        /// 20211022
        /// </summary>
        private void UpdateBillTab_211022()
        {
            try
            {
                var strSql = new StringBuilder();
                // One template carries two guards and the single {0} argument fills all four table
                // references. bandTitle and bandFields are tested separately, so if only bandTitle
                // already exists, only bandFields is added.
                strSql.Append(string.Format(@"if col_length('{0}', 'bandTitle') is null 
	                                      exec('alter table {0} add bandTitle varchar(500);')
                                           if col_length('{0}', 'bandFields') is null 
	                                      exec('alter table {0} add bandFields varchar(8000);')",
                                              "p_systembilldetail"));

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        private void UpdateSysTab()
        {
            try
            {
                var strSql = new StringBuilder();
                // Nine guarded statements for p_SystemTab are appended into one batch, each
                // testing and adding its own column.
                strSql.Append(@"if col_length('p_SystemTab', 'clientname') is null
                              exec('alter table p_SystemTab add clientname varchar(100);')");

                strSql.Append(@"if col_length('p_SystemTab', 'clientenname') is null
                              exec('alter table p_SystemTab add clientenname varchar(200);')");
                strSql.Append(@"if col_length('p_SystemTab', 'copyright') is null
                              exec('alter table p_SystemTab add copyright varchar(100);')");
                strSql.Append(@"if col_length('p_SystemTab', 'clientlogname') is null
                              exec('alter table p_SystemTab add clientlogname varchar(200);')");

                strSql.Append(@"if col_length('p_SystemTab', 'webclientname') is null
                              exec('alter table p_SystemTab add webclientname varchar(100);')");
                strSql.Append(@"if col_length('p_SystemTab', 'webclientenname') is null
                              exec('alter table p_SystemTab add webclientenname varchar(200);')");
                strSql.Append(@"if col_length('p_SystemTab', 'serverattachpath') is null
                              exec('alter table p_SystemTab add serverattachpath varchar(2000);')");
                strSql.Append(@"if col_length('p_SystemTab', 'localOAUrl') is null
                              exec('alter table p_SystemTab add localOAUrl varchar(2000);')");
                // UpdateSystemTab_260522_MinioPrefix adds the same column with the same type;
                // whichever of the two runs second finds col_length non-null and skips the ALTER.
                strSql.Append(@"if col_length('p_SystemTab', 'minioattachprefix') is null
                              exec('alter table p_SystemTab add minioattachprefix varchar(500);')");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }
        private void UpdateSystemTab_260522_MinioPrefix()
        {
            try
            {
                // With only one statement, the guarded SQL is passed straight to ExecuteNonQuery
                // instead of going through a StringBuilder.
                this.dbOperator.ExecuteNonQuery(@"if col_length('p_SystemTab', 'minioattachprefix') is null
                              exec('alter table p_SystemTab add minioattachprefix varchar(500);')", true);

            }
            catch (System.Exception ex)
            {
            }
        }
        private void UpdateSysTab_210630()
        {
            try
            {
                var strSql = new StringBuilder();
                // Adds downloadAddress, varchar(1000), to p_SystemTab; the guard makes a repeat
                // call a no-op.
                strSql.Append(@"if col_length('p_SystemTab', 'downloadAddress') is null
                              exec('alter table p_SystemTab add downloadAddress varchar(1000);')");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        private void UpdateProductSpeciesTab()
        {
            try
            {
                var strSql = new StringBuilder();
                // Adds four varchar(2000) columns to bmp_ProductSpeciesTab: uploadOper,
                // downloadOper, deleteOper and previewOper, each behind its own guard.
                strSql.Append(@"if col_length('bmp_ProductSpeciesTab', 'uploadOper') is null
                              exec('alter table bmp_ProductSpeciesTab add uploadOper varchar(2000);')");
                strSql.Append(@"if col_length('bmp_ProductSpeciesTab', 'downloadOper') is null
                              exec('alter table bmp_ProductSpeciesTab add downloadOper varchar(2000);')");
                strSql.Append(@"if col_length('bmp_ProductSpeciesTab', 'deleteOper') is null
                              exec('alter table bmp_ProductSpeciesTab add deleteOper varchar(2000);')");
                strSql.Append(@"if col_length('bmp_ProductSpeciesTab', 'previewOper') is null
                              exec('alter table bmp_ProductSpeciesTab add previewOper varchar(2000);')");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        private void UpdateSysMenuTab()
        {
            try
            {
                var strSql = new StringBuilder();
                // Four guards sit in one literal. Here the semicolon follows the closing quote, so
                // it ends the exec statement rather than the ALTER text; T-SQL accepts either
                // placement.
                strSql.Append(@"if col_length('p_formmenuconfigtab', 'dllfilename1 ') is null
                                 exec('alter table P_FormMenuConfigTab add DllFileName1 varchar(100)');
                             if col_length('p_formmenuconfigtab', 'TargetMode') is null
                                 exec('alter table P_FormMenuConfigTab add TargetMode int default(0)');
                             if col_length('p_formmenuconfigtab', 'GroupCaption') is null
                                 exec('alter table P_FormMenuConfigTab add GroupCaption varchar(50)');
                             if col_length('p_formmenuconfigtab', 'SeriesId') is null
                                 exec('alter table P_FormMenuConfigTab add SeriesId int');");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        private void UpdateSubSysTab()
        {
            try
            {
                var strSql = new StringBuilder();
                strSql.Append(@"if col_length('P_SubSystemTab', 'subsystip') is null
                              exec('alter table P_SubSystemTab add subsystip varchar(500);')");
                // On a nullable column added by ALTER TABLE without WITH VALUES, the DEFAULT
                // leaves existing rows NULL and only fills rows inserted later without a value.
                // For example, after this runs, rows already in P_SubSystemTab have visible NULL,
                // not 0, and webshow NULL, not 1. The same holds for TargetMode above and
                // displayRows in UpdateDllTab.
                strSql.Append(@"if col_length('P_SubSystemTab', 'visible') is null
                              exec('alter table P_SubSystemTab add visible int default 0;')");
                strSql.Append(@"if col_length('P_SubSystemTab', 'webshow') is null
                              exec('alter table P_SubSystemTab add webshow bit default 1;')");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// 表头信息表
        /// </summary>
        private void UpdateBillTypeTab()
        {
            try
            {
                var strSql = new StringBuilder();
                // The first guard tests only overbacksql, but its ALTER adds both overbacksql and
                // overbackkey, so overbackkey is added only together with overbacksql in that
                // single statement. The other five guards each test and add one column of
                // p_systembilltype.
                strSql.Append(@"if col_length('p_systembilltype', 'overbacksql') is null
                              exec('alter table p_systembilltype add overbacksql varchar(3000),overbackkey uniqueidentifier;');
                            if col_length('p_systembilltype', 'PopupUnionCode') is null
                              exec('alter table p_systembilltype add PopupUnionCode [varchar](50) NULL');
                            if col_length('p_systembilltype', 'defaultShowSearch') is null
                              exec('alter table p_systembilltype add defaultShowSearch [int] NULL');
                            if col_length('p_systembilltype', 'MuitlAuditFlag') is null
                              exec('alter table p_systembilltype add MuitlAuditFlag [int] NULL');
                            if col_length('p_systembilltype', 'bs_adddllname') is null
                              exec('alter table p_systembilltype add bs_adddllname varchar(100) NULL');
                            if col_length('p_systembilltype', 'BackSelected') is null
                              exec('alter table p_systembilltype add BackSelected bit NULL');");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }
        /// <summary>
        /// 表头信息表
        /// </summary>
        private void UpdateBillTypeTab_210901()
        {
            try
            {
                var strSql = new StringBuilder();
                // countSql is varchar(max), so its length is not capped at the 8000 bytes of the
                // fixed-size varchar columns used elsewhere in this file.
                strSql.Append(@"if col_length('p_systembilltype', 'countSql') is null
                              exec('alter table p_systembilltype add countSql varchar(max) NULL');");
                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// 20200510
        /// </summary>
        private void UpdateDllTab()
        {
            try
            {
                var strSql = new StringBuilder();
                // Eleven appended literals extend p_systemdlltab. The bs_adddllname column added
                // here is varchar(50), while the column of the same name on p_systembilltype is
                // varchar(100).
                strSql.Append(@"if col_length('p_systemdlltab', 'LocationImg ') is null 
	                          exec('alter table p_systemdlltab add LocationImg varchar(100);')");
                strSql.Append(@"if col_length('p_systemdlltab', 'addcaption ') is null 
	                          exec('alter table p_systemdlltab add addcaption varchar(100);')");
                strSql.Append(@"if col_length('p_systemdlltab', 'modifycaption ') is null 
	                          exec('alter table p_systemdlltab add modifycaption varchar(200);')");
                strSql.Append(@"if col_length('p_systemdlltab', 'applycaption ') is null 
	                          exec('alter table p_systemdlltab add applycaption varchar(200);')");
                strSql.Append(@"if col_length('p_systemdlltab', 'addmodid') is null 
	                          exec('alter table p_systemdlltab add addmodid varchar(200);')");
                strSql.Append(@"if col_length('p_systemdlltab', 'saveapplyenabled ') is null 
	                          exec('alter table p_systemdlltab add saveapplyenabled int;')");
                strSql.Append(@"if col_length('p_systemdlltab', 'addcopyenabled ') is null 
	                          exec('alter table p_systemdlltab add addcopyenabled int null;')");
                // This literal holds two guards, bs_adddllname and displayRows. Each is checked on
                // its own, so either column can be added without the other.
                strSql.Append(@"if col_length('p_systemdlltab', 'bs_adddllname ') is null 
	                          exec('alter table p_systemdlltab add bs_adddllname varchar(50)')
                            if col_length('p_systemdlltab', 'displayRows ') is null 
	                          exec('alter table p_systemdlltab add displayRows int default 50;')");
                strSql.Append(@"if col_length('p_systemdlltab', 'BSRowHeight ') is null 
	                          exec('alter table p_systemdlltab add BSRowHeight int;')");
                // Only popupWidth is tested; popupHeight is added in the same ALTER and so appears
                // only when popupWidth was missing.
                strSql.Append(@"if col_length('p_systemdlltab', 'popupWidth') is null 
	                          exec('alter table p_systemdlltab add popupWidth int,popupHeight int;')");
                strSql.Append(@"if col_length('p_systemdlltab', 'BackSelected') is null 
	                          exec('alter table p_systemdlltab add BackSelected bit;')");
                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// 20210610
        /// </summary>
        private void UpdateDllTab_210610()
        {
            try
            {
                var strSql = new StringBuilder();
                // Adds delCaption, varchar(100), to p_systemdlltab, following the same guard
                // pattern as UpdateDllTab.
                strSql.Append(@"if col_length('p_systemdlltab', 'delCaption ') is null 
	                          exec('alter table p_systemdlltab add delCaption varchar(100);')");

                this.dbOperator.ExecuteNonQuery(strSql.ToString(), true);
            }
            catch (System.Exception ex)
            {
            }
        }
    }
}
