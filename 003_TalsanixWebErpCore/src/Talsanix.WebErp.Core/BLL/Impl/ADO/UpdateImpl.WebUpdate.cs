/*
 * Holds idempotent schema-upgrade steps for the ERP's SQL Server database. Each step builds one
 * T-SQL batch in a StringBuilder and runs it through the shared dbOperator with ExecuteNonQuery.
 * Every step checks the catalog first (col_length, object_id, sys.indexes or sysobjects) and adds
 * a column, table or index only when it is missing, so running a step again changes nothing. Most
 * DDL sits inside exec('...') strings, so each batch compiles before the objects it touches exist.
 * Steps that alter P_SystemWebUpdateTab need UpdateWebUpdTab to have created that table first,
 * because col_length yields null for a missing table and the alter would then fail.
 */
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Talsanix.WebErp.Core.BLL.Impl.ADO;
using ICSharpCode.SharpZipLib.GZip;
using PostSharp.Aspects;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, Interface.IUpdate
    {

        /// <summary>
        /// Adds the nullable int column scanReadOnly to p_systemdlltab. col_length returns null
        /// while the column is missing, so the alter runs once and later calls do nothing. If
        /// p_systemdlltab itself is absent, col_length is also null and the alter raises an error
        /// through ExecuteNonQuery.
        /// </summary>
        [MethodLog]
        private void UpdateDlltab_251217()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systemdlltab', 'scanReadOnly') is null 
	                          exec('alter table p_systemdlltab add scanReadOnly int;')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds countsql to p_systempopupmenu as varchar(max), so the stored text has no fixed
        /// length cap; it uses the same guard as the other column steps.
        /// </summary>
        [MethodLog]
        private void UpdateDlltab_251218()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systempopupmenu', 'countsql') is null 
	                          exec('alter table p_systempopupmenu add countsql varchar(max);')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds saveAfterNew int to p_systemdlltab; no default is declared, so existing rows get
        /// NULL.
        /// </summary>
        [MethodLog]
        private void UpdateDlltab_260202()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systemdlltab', 'saveAfterNew') is null 
	                          exec('alter table p_systemdlltab add saveAfterNew int;')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds collectDataPwd to p_systemtab as varchar(100), holding at most 100 characters.
        /// </summary>
        [MethodLog]
        private void UpdateSystemTab_260202()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systemtab', 'collectDataPwd') is null 
	                          exec('alter table p_systemtab add collectDataPwd varchar(100);')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds appFastScan int to p_systemdlltab, left NULL on existing rows.
        /// </summary>
        [MethodLog]
        private void UpdateDlltab_260516()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systemdlltab', 'appFastScan') is null 
	                          exec('alter table p_systemdlltab add appFastScan int;')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds RefreshInterval int to p_systemdlltab, left NULL on existing rows.
        /// </summary>
        [MethodLog]
        private void UpdateDlltab_260529()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systemdlltab', 'RefreshInterval') is null 
	                          exec('alter table p_systemdlltab add RefreshInterval int;')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Creates P_SystemClientCondTab and its index in two separately guarded statements. A
        /// table created earlier without the index still gets the index on a later run. The N'U'
        /// type argument limits object_id to user tables.
        /// </summary>
        [MethodLog]
        private void UpdateClientSaveCondTab_260612()
        {
            // The index key order tab, disableflag, orderid, id lets a seek on tab and disableflag
            // return rows already sorted by orderid, with id breaking ties between equal orderid
            // values.
            StringBuilder st = new StringBuilder();
            st.Append(@"if object_id(N'dbo.P_SystemClientCondTab', N'U') is null
                              exec('CREATE TABLE [dbo].[P_SystemClientCondTab](
	                                [id] [int] IDENTITY(1,1) primary key NOT NULL,
	                                [tab] [varchar](50) NULL,
	                                [condition] [varchar](200) NULL,
	                                [hintmsg] [varchar](100) NULL,
	                                [orderid] [int] NULL,
	                                [disableflag] [int] NULL default 0
                                )')
                            if object_id(N'dbo.P_SystemClientCondTab', N'U') is not null
                               and not exists (select 1 from sys.indexes where name = N'IX_P_SystemClientCondTab_Tab_Disable_Order' and object_id = object_id(N'dbo.P_SystemClientCondTab'))
                              exec('CREATE INDEX [IX_P_SystemClientCondTab_Tab_Disable_Order]
                                    ON [dbo].[P_SystemClientCondTab]([tab], [disableflag], [orderid], [id])')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds the AuditChangeRecord flag to P_SystemTab, then creates P_SystemAuditChangeLog and
        /// its index; the four guarded statements run in this order within one batch.
        /// </summary>
        [MethodLog]
        private void UpdateAuditChangeLog_260612()
        {
            // Adding a nullable column with default 0 leaves existing rows NULL, because the
            // default only applies to later inserts that omit the column, so the update sets those
            // rows to 0. Example: a P_SystemTab with 3 rows gets NULL in all 3, then 0 after the
            // update; on a rerun the update matches no rows. The update sits in exec because the
            // batch is compiled before it runs, and a reference to a not-yet-added column of an
            // existing table would fail that compilation.
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('P_SystemTab', 'AuditChangeRecord') is null
                              exec('alter table P_SystemTab add AuditChangeRecord int null default 0;')
                            if col_length('P_SystemTab', 'AuditChangeRecord') is not null
                              exec('update P_SystemTab set AuditChangeRecord=0 where AuditChangeRecord is null;')
                            if object_id(N'dbo.P_SystemAuditChangeLog', N'U') is null
                              exec('CREATE TABLE [dbo].[P_SystemAuditChangeLog](
	                                [id] [bigint] IDENTITY(1,1) NOT NULL primary key,
	                                [orderNumber] [varchar](50) NOT NULL,
	                                [fieldName] [nvarchar](500) NOT NULL,
	                                [oldValue] [nvarchar](500) NULL,
	                                [newValue] [nvarchar](500) NULL,
	                                [stepCode] [int] NOT NULL,
	                                [operatorId] [int] NOT NULL
                                )')
                            if object_id(N'dbo.P_SystemAuditChangeLog', N'U') is not null
                               and not exists (select 1 from sys.indexes where name = N'IX_P_SystemAuditChangeLog_Order_Field_Step' and object_id = object_id(N'dbo.P_SystemAuditChangeLog'))
                              exec('CREATE INDEX [IX_P_SystemAuditChangeLog_Order_Field_Step]
                                    ON [dbo].[P_SystemAuditChangeLog]([orderNumber], [fieldName], [stepCode])')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }


        /// <summary>
        /// Creates P_SystemWebUpdateTab and P_SystemWebUpdateHisTab when absent; both statements go
        /// to the database in one ExecuteNonQuery call.
        /// </summary>
        [MethodLog]
        private void UpdateWebUpdTab()
        {
            StringBuilder st = new StringBuilder();
            // AppendFormat puts the table name in place of every {0}, in both the sysobjects check
            // and the CREATE TABLE. The template has no other braces, so nothing needs escaping.
            // The IsUserTable filter means a non-table object of that name does not count as
            // existing.
            st.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
	                                    [id] [int] IDENTITY(1,1) NOT NULL primary key,
	                                    [version] [varchar](100) not NULL,
	                                    [versioncode] [int] not NULL,
	                                    [name] [varchar](50) NULL,
	                                    [note] [varchar](500) NULL,
	                                    [download] [varchar](500) NULL,
	                                    [desc] [varchar](50) NULL,
	                                    [createDate] datetime not null default getdate(),
	                                    [force] int default 0--是否强制更新 1：必须更新
                                    )
                                  ');
                        ", "P_SystemWebUpdateTab");
            // The second table is checked on its own, so either table is created alone when only
            // the other one already exists.
            st.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
	                                    [id] [int] IDENTITY(1,1) NOT NULL primary key,
	                                    [version] [int] NULL,
	                                    [oaurl] [varchar](100) NULL,
	                                    [webver] [varchar](100) NULL,
	                                    [sysinfo] [varchar](max) NULL,
	                                    [createDate] datetime not null default getdate()
                                    )
                                  ');
                        ", "P_SystemWebUpdateHisTab");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds the minUpdVerCode and ignore int columns to P_SystemWebUpdateTab. T-SQL needs no
        /// separator between the two appended if statements, and each column is checked
        /// independently. P_SystemWebUpdateTab must already exist, as created by UpdateWebUpdTab.
        /// </summary>
        [MethodLog]
        private void UpdateSystemTab_260421()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('P_SystemWebUpdateTab', 'minUpdVerCode') is null 
	                          exec('alter table P_SystemWebUpdateTab add minUpdVerCode int;')");
            st.Append(@"if col_length('P_SystemWebUpdateTab', 'ignore') is null 
	                          exec('alter table P_SystemWebUpdateTab add ignore int;')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds maxUpdVerCode int to P_SystemWebUpdateTab, with the same precondition that
        /// UpdateWebUpdTab has created the table.
        /// </summary>
        [MethodLog]
        private void UpdateSystemTab_260703()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('P_SystemWebUpdateTab', 'maxUpdVerCode') is null 
	                          exec('alter table P_SystemWebUpdateTab add maxUpdVerCode int;')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds bmpSourceType varchar(100) to both p_systemdlltab and p_systembilltype. Each table
        /// is guarded separately, so one table already having the column does not stop the other
        /// from getting it.
        /// </summary>
        [MethodLog]
        private void UpdateDlltab_260617()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('p_systemdlltab', 'bmpSourceType') is null 
	                          exec('alter table p_systemdlltab add bmpSourceType varchar(100);')");
            st.Append(@"if col_length('p_systembilltype', 'bmpSourceType') is null 
	                          exec('alter table p_systembilltype add bmpSourceType varchar(100);')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Creates p_systemWxMsgtplTab with templeteid as the clustered primary key, so each
        /// template id appears at most once. CREATE TABLE is written directly in begin/end rather
        /// than in exec; this compiles because a new table's name is resolved only when the
        /// statement runs. The sysobjects check has no type filter, so any object with that name
        /// skips creation.
        /// </summary>
        [MethodLog]
        private void UpdateWxMsgTplTab()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemWxMsgtplTab]'))
                    begin 
	                    CREATE TABLE [dbo].[p_systemWxMsgtplTab](
	                    [templeteid] [varchar](200) NOT NULL,
	                    [tplnames] [varchar](200) NULL,
	                    [tablenames] [varchar](200) NULL,
                        CONSTRAINT [PK_p_systemWxMsgtplTab] PRIMARY KEY CLUSTERED 
                        (
	                    [templeteid] ASC
                        )
                        )
                    end;");
            dbOperator.ExecuteNonQuery(st.ToString());
        }

        /// <summary>
        /// Adds specemployeeids varchar(200) to P_SystemCheckParamTab; the column is nullable, so
        /// existing rows get NULL.
        /// </summary>
        [MethodLog]
        private void UpdateSystemTab_260422()
        {
            StringBuilder st = new StringBuilder();
            st.Append(@"if col_length('P_SystemCheckParamTab', 'specemployeeids') is null 
	                          exec('alter table P_SystemCheckParamTab add specemployeeids varchar(200);')");
            dbOperator.ExecuteNonQuery(st.ToString());
        }


    }
}
