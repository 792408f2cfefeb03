/*
 * Brings a SQL Server schema up to date in place. Each private method builds a T-SQL batch and
 * runs it through the shared dbOperator. A batch either creates a table when dbo.sysobjects has no
 * user table of that name, or adds a column when col_length finds it missing. Table names come
 * from DB.gsName<T>() for an entity type, so the SQL follows whatever name that helper returns.
 * Because every statement checks before it changes anything, running a method again on a database
 * that already has its change leaves the schema as it is. Methods that add columns need their
 * table to exist first, so UpdatePrintTab250507 depends on the table from UpdatePrintTab.
 */
using Talsanix.Data.ADO.Interface;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.DAL;
using PostSharp.Aspects;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, Talsanix.WebErp.Core.BLL.Interface.IUpdate
    {

        /// <summary>
        /// Creates the login configuration table and the login banner table if they are absent,
        /// both in a single batch.
        /// </summary>
        private void UpdateLoginCfg()
        {
            try
            {
                #region login_cfg_tab
                var sb = new StringBuilder();
                // The OBJECTPROPERTY test counts only user tables, so an object of another kind
                // under the same name makes the check pass and the CREATE then fails on the taken
                // name; that error reaches the catch below.
                sb.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
                                      [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,
                                      [SysName] varchar(50) NOT NULL,
                                      [Copyright] varchar(100) NOT NULL,
                                      [Logo] varchar(500) NOT NULL,
                                      [disabled] int not null default 0
                                      ) 
                                  ');
                        ", DB.gsName<SystemloginCfgTab>());
                // sysId is declared only as a non-null int with no foreign key, so the database
                // itself does not tie a banner row to a login configuration id.
                sb.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
                                      [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,
                                      [sysId] [int] not null,
                                      [Title] varchar(50) NOT NULL,
                                      [Desp] varchar(5000) NOT NULL,
                                      [ImgSrc] varchar(500) NOT NULL,
                                      [disabled] int not null default 0
                                      ) 
                                  ');
                        ", DB.gsName<SystemloginBanner>());
                // Both conditional CREATE statements go to the server as one command string, so
                // one call covers both tables.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
                #endregion
            }
            catch (Exception ex)
            {
                // Any failure from building or running the batch is passed on to the caller
                // unchanged in type.
                throw ex;
            }
        }
        /// <summary>
        /// Adds a doNotSpelling column to three tables, each guarded on its own, so a table that
        /// already has it is skipped while the others still get it.
        /// </summary>
        private void UpdateFieldTab_20230314()
        {
            try
            {
                var sb = new StringBuilder();
                // col_length returns null when the column is missing, and also when the table
                // itself is missing; in that second case the ALTER runs and fails. Existing rows
                // get NULL in the new nullable column, because the default of 0 applies only to
                // rows inserted afterwards without a value.
                sb.Append(string.Format(@"if col_length('{0}', 'doNotSpelling') is null 
	                                      exec('alter table {0} add doNotSpelling int default 0;')", DB.gsName<SystemwordbookTab>()));
                // The appended pieces have no separator between them. T-SQL still parses the
                // result, because each piece ends with a closing parenthesis before the next if.
                sb.Append(string.Format(@"if col_length('{0}', 'doNotSpelling') is null 
	                                      exec('alter table {0} add doNotSpelling int default 0;')", DB.gsName<SystembillinfoTab>()));
                sb.Append(string.Format(@"if col_length('{0}', 'doNotSpelling') is null 
	                                      exec('alter table {0} add doNotSpelling int default 0;')", DB.gsName<SystembilldetailTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds four display columns to the bill detail table. Each column has its own check, so if
        /// only some of them exist, only the missing ones are added.
        /// </summary>
        private void UpdateFieldTab_20240904()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(string.Format(@"if col_length('{0}', 'dataAlignment') is null 
	                                      exec('alter table {0} add dataAlignment int default 0;')", DB.gsName<SystembilldetailTab>()));
                sb.Append(string.Format(@"if col_length('{0}', 'fontName') is null 
	                                      exec('alter table {0} add fontName varchar(100);')", DB.gsName<SystembilldetailTab>()));
                sb.Append(string.Format(@"if col_length('{0}', 'labelAlign') is null 
	                                      exec('alter table {0} add labelAlign int default 0;')", DB.gsName<SystembilldetailTab>()));
                // dataAlign is a separate column from dataAlignment above; both are added when
                // absent.
                sb.Append(string.Format(@"if col_length('{0}', 'dataAlign') is null 
	                                      exec('alter table {0} add dataAlign int default 0;')", DB.gsName<SystembilldetailTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adds AppIndex to the employee table when it is missing. The column is nullable with no
        /// default, so existing rows hold NULL.
        /// </summary>
        private void UpdateEmployeeTab_20240909()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(string.Format(@"if col_length('{0}', 'AppIndex') is null 
	                                      exec('alter table {0} add AppIndex varchar(100);')", DB.gsName<EmployeeTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// One format string carries all four checks, and every {0} is filled by the same single
        /// gsName call.
        /// </summary>
        private void UpdateSysteTab_20230328()
        {
            try
            {
                var sb = new StringBuilder();
                // ADLogin gets default 0 only for later inserts; rows present when the column is
                // added keep NULL. The three varchar columns have no default.
                sb.Append(string.Format(@"if col_length('{0}', 'ADLogin') is null 
	                                      exec('alter table {0} add ADLogin int default 0;')
                                          if col_length('{0}', 'ADPath') is null 
	                                      exec('alter table {0} add ADPath varchar(100);')
                                          if col_length('{0}', 'ADUser') is null 
	                                      exec('alter table {0} add ADUser varchar(100);')
                                          if col_length('{0}', 'ADPwd') is null 
	                                      exec('alter table {0} add ADPwd varchar(100);')", DB.gsName<SystemTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds emaurl as a nullable varchar(1000) on the system table when it is missing.
        /// </summary>
        private void UpdateSysteTab_20240625()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(string.Format(@"if col_length('{0}', 'emaurl') is null 
	                                      exec('alter table {0} add emaurl varchar(1000);')", DB.gsName<SystemTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds bmpSpecIsMJ with default 0 to the dll table. Existing rows hold NULL in the new
        /// column.
        /// </summary>
        private void UpdateDllTab_20230406()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(string.Format(@"if col_length('{0}', 'bmpSpecIsMJ') is null 
	                                      exec('alter table {0} add bmpSpecIsMJ int default 0;')", DB.gsName<SystemdllTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Creates the web print table if absent; every column except id is nullable.
        /// </summary>
        private void UpdatePrintTab()
        {
            try
            {
                var sb = new StringBuilder();
                // This definition already includes printSta and billdocumentId. On a table created
                // here, the checks in UpdatePrintTab250507 find both columns and do nothing.
                sb.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
                                      [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,
                                      [operatorId] varchar(100),
                                      [operatorName] varchar(100),
                                      [dllcoId] varchar(100) NULL,
                                      [billdocumentId] varchar(100) NULL,
                                      [contextMenuId] int NULL,
                                      [printName] varchar(100) NULL,
                                      [printSta] int default 0,
                                      [sql1] varchar(8000) NULL,
                                      [sql2] varchar(8000) NULL,
                                      [sql3] varchar(8000) NULL,
                                      [sql4] varchar(8000) NULL
                                      ) 
                                  ');
                        ", DB.gsName<SystemWebPrintTab>());
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds printSta and billdocumentId to a print table that lacks them, so the table must
        /// already exist when this runs.
        /// </summary>
        private void UpdatePrintTab250507()
        {
            try
            {
                var sb = new StringBuilder();
                // Both checks sit in one format string sharing {0}; printSta gets default 0 only
                // for rows inserted after it is added.
                sb.Append(string.Format(@"if col_length('{0}', 'printSta') is null 
	                                      exec('alter table {0} add printSta int default 0;')
                                        if col_length('{0}', 'billdocumentId') is null 
	                                      exec('alter table {0} add billdocumentId varchar(100);')", DB.gsName<SystemWebPrintTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Creates the web process log table if it is absent.
        /// </summary>
        private void UpdateWebProLogTab()
        {
            try
            {
                var sb = new StringBuilder();
                // happenTime is non-null with default getdate(), so inserts that omit it get the
                // server's current time. args and msg use the text type, which has no length limit
                // like the varchar columns do.
                sb.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
                                    [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,
                                    [level] varchar(10),
                                    [className] varchar(100),
                                    [operatorId] varchar(100),
                                    [operatorName] varchar(100),
                                    [dllcoId] varchar(100) NULL,
                                    [passTime] decimal(18,2) NULL,
                                    [method] varchar(100) NULL,
                                    [args] text NULL,
                                    [msg] text NULL,
                                    [happenTime] datetime not NULL default getdate())
                                  ');
                        ", DB.gsName<SysWebProLogTab>());
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds GTClientId and CTClientInfo to the employee table, each only if missing.
        /// </summary>
        private void UpdateEmployeeTab_20230408()
        {
            try
            {
                var sb = new StringBuilder();
                // CTClientInfo is varchar(8000), the largest fixed varchar length; both new
                // columns are nullable without defaults.
                sb.Append(string.Format(@"if col_length('{0}', 'GTClientId') is null 
	                                      exec('alter table {0} add GTClientId varchar(100);')
                                          if col_length('{0}', 'CTClientInfo') is null 
	                                      exec('alter table {0} add CTClientInfo varchar(8000);')", DB.gsName<EmployeeTab>()));
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds AppVer to the employee table when absent; rows that already exist hold NULL.
        /// </summary>
        private void UpdateEmployeeTab_20230412()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(string.Format(@"if col_length('{0}', 'AppVer') is null 
	                                      exec('alter table {0} add AppVer varchar(100);')", DB.gsName<EmployeeTab>()));

                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Adds two login tracking columns to the employee table in one batch.
        /// </summary>
        private void UpdateEmployeeTab_20230413()
        {
            try
            {
                var sb = new StringBuilder();
                // OsLastLoginDate is a nullable datetime with no default, so it stays NULL until
                // something writes it.
                sb.Append(string.Format(@"if col_length('{0}', 'OsLastLoginDate') is null 
	                                      exec('alter table {0} add OsLastLoginDate datetime;')", DB.gsName<EmployeeTab>()));
                // Checked separately from OsLastLoginDate, so either column is added on its own if
                // only one is missing.
                sb.Append(string.Format(@"if col_length('{0}', 'LoginOsModel') is null 
	                                      exec('alter table {0} add LoginOsModel varchar(100);')", DB.gsName<EmployeeTab>()));

                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
