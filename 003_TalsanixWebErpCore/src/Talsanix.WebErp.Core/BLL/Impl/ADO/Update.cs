/*
 * Brings the database schema up to date by sending T-SQL batches through dbOperator, with one
 * private method for each group of tables. Each method builds its script in a StringBuilder,
 * usually putting the table name into a {0} placeholder. It guards each ADD COLUMN with col_length
 * and each CREATE TABLE with a sysobjects lookup, then runs the whole script as one
 * ExecuteNonQuery call, so running it again leaves an updated database unchanged. The column-only
 * methods log failures through LogHelper and return, while the two table-creating methods log and
 * rethrow. col_length also returns NULL for a missing table, so the column methods for
 * p_systemNotification and p_systemMessageTab only add their columns once those tables exist,
 * which UpdateNotificationTab and UpdateMessge ensure.
 */
using System;
using System.Linq;
using Talsanix.WebErp.Core.BLL.Interface;
using System.Text;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        /// <summary>
        /// Adds eight condition and disable columns to p_systemdlltabdetail when they are absent;
        /// existing columns are never altered, so a second run does nothing.
        /// </summary>
        private void UpdateDllTabDetail_210914()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                // AppendFormat puts the table name into every {0}, so the first pair reads if
                // col_length('p_systemdlltabdetail', 'visibleCond') is null exec('alter table
                // p_systemdlltabdetail add visibleCond varchar(200);'). Each ALTER is wrapped in
                // exec so it runs as its own dynamic statement, and only when its guard finds the
                // column missing. unionCond is varchar(2000), ten times the size of the other
                // columns.
                sbSql0.AppendFormat(@"if col_length('{0}', 'visibleCond') is null 
	                                 exec('alter table {0} add visibleCond varchar(200);')

                                   if col_length('{0}', 'fieldCond') is null 
	                                 exec('alter table {0} add fieldCond varchar(200);')
                                   if col_length('{0}', 'disableField') is null 
	                                 exec('alter table {0} add disableField varchar(200);')

                                   if col_length('{0}', 'fieldCond1') is null 
	                                 exec('alter table {0} add fieldCond1 varchar(200);')
                                   if col_length('{0}', 'disableField1') is null 
	                                 exec('alter table {0} add disableField1 varchar(200);')

                                   if col_length('{0}', 'fieldCond2') is null 
	                                 exec('alter table {0} add fieldCond2 varchar(200);')
                                   if col_length('{0}', 'disableField2') is null 
	                                 exec('alter table {0} add disableField2 varchar(200);')

                                   if col_length('{0}', 'unionCond') is null 
	                                 exec('alter table {0} add unionCond varchar(2000);')"
  , "p_systemdlltabdetail");

      // The whole script goes to the database as one command, and any exception it raises lands in
      // the catch below.
      dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
           catch (Exception ex)
           {
                // The error is logged and swallowed, so the caller carries on even if some columns
                // were not added.
                LogHelper.Write(ex);
           }
        }

        /// <summary>
        /// Adds ten columns to p_systemwordbooktab if each is missing, among them the input hint,
        /// title colour, the bs_ group, sumCond and the label width and alignment.
        /// </summary>
        private void UpdateWorkBookTab()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                // string.Format fills {0} with p_systemwordbooktab. bs_order, labelWidth and
                // labelAlign are int; the rest are varchar, from 100 characters up to 1000 for
                // InputHintText and bs_field.
                sbSql0.Append(string.Format(@"if col_length('{0}', 'InputHintText ') is null 
	                                      exec('alter table {0} add InputHintText varchar(1000);')
                                        if col_length('{0} ', 'TitleColor') is null 
	                                      exec('alter table {0} add TitleColor varchar(100);')
                                        if col_length('{0} ', 'userenname') is null 
	                                       exec('alter table {0} add userenname varchar(100);')
                                        if col_length('{0}', 'bs_order') is null 
	                                      exec('alter table {0} add bs_order int;')
                                        if col_length('{0}', 'bs_field') is null 
	                                      exec('alter table {0} add bs_field varchar(1000);')
                                        if col_length('{0}', 'bs_color') is null 
	                                      exec('alter table {0} add bs_color varchar(100);')
                                        if col_length('{0}', 'bs_fontsize') is null 
	                                      exec('alter table {0} add bs_fontsize varchar(100);')
                                        if col_length('{0}', 'sumCond') is null 
	                                      exec('alter table {0} add sumCond varchar(500);')
                                       if col_length('{0}', 'labelWidth ') is null 
	                                    exec('alter table {0} add labelWidth int;');
                                       if col_length('{0}', 'labelAlign ') is null 
	                                    exec('alter table {0} add labelAlign int;')"
 , "p_systemwordbooktab"));

                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }
        /// <summary>
        /// Adds a single varchar(1000) disableCond column to p_systemwordbooktab when it is absent,
        /// using the same guard-then-exec pattern.
        /// </summary>
        private void UpdateWorkBookTab_210527()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                sbSql0.Append(string.Format(@"if col_length('{0}', 'disableCond ') is null 
	                                    exec('alter table {0} add disableCond varchar(1000);')"
 , "p_systemwordbooktab"));

                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }
        /// <summary>
        /// Adds an int disableType column to p_systemwordbooktab when it is absent.
        /// </summary>
        private void UpdateWorkBookTab_210911()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                sbSql0.Append(string.Format(@"if col_length('{0}', 'disableType ') is null 
	                                    exec('alter table {0} add disableType int;')"
 , "p_systemwordbooktab"));

                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }
        /// <summary>
        /// Adds columns for the highlight foreground colour, background colour and bold flag to two
        /// tables in one batch.
        /// </summary>
        private void UpdateWorkBookTab_220704()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                sbSql0.Append(string.Format(@"if col_length('{0}', 'highlightFColor ') is null 
	                                    exec('alter table {0} add highlightFColor varchar(50);')
                                        if col_length('{0}', 'highlightBColor ') is null 
	                                    exec('alter table {0} add highlightBColor varchar(50);')
                                        if col_length('{0}', 'highlightBold ') is null 
	                                    exec('alter table {0} add highlightBold int;')"
 , "p_systemwordbooktab"));

                // Repeats the same three guarded ALTERs for p_systembillinfo. Each guard checks
                // its own table, so if one table already has the columns, the other still receives
                // them.
                sbSql0.Append(string.Format(@"if col_length('{0}', 'highlightFColor ') is null 
	                                    exec('alter table {0} add highlightFColor varchar(50);')
                                        if col_length('{0}', 'highlightBColor ') is null 
	                                    exec('alter table {0} add highlightBColor varchar(50);')
                                        if col_length('{0}', 'highlightBold ') is null 
	                                    exec('alter table {0} add highlightBold int;')"
 , "p_systembillinfo"));

                // Both tables' statements are sent together, in the order appended.
                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }
        /// <summary>
        /// Adds sumCalc as varchar(8000) to p_systemwordbooktab when it is absent.
        /// </summary>
        private void UpdateWorkBookTab_240321()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                sbSql0.Append(string.Format(@"if col_length('{0}', 'sumCalc') is null 
	                                    exec('alter table {0} add sumCalc varchar(8000);')"
 , "p_systemwordbooktab"));

                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }

        /// <summary>
        /// Adds templetename to both notification tables. p_systemNotification and
        /// p_systemMessageTab must already exist: on a missing table the guard passes, the ALTER
        /// fails, and the error is only logged.
        /// </summary>
        private void UpdateNotification_240412()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                sbSql0.Append(string.Format(@"if col_length('{0}', 'templetename ') is null 
	                                      exec('alter table {0} add templetename varchar(100);')", "p_systemNotification"));
                // The second statement runs the same check against p_systemMessageTab; both go out
                // in one command.
                sbSql0.Append(string.Format(@"if col_length('{0}', 'templetename ') is null 
	                                      exec('alter table {0} add templetename varchar(100);')", "p_systemMessageTab"));

                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }

        /// <summary>
        /// Adds ringName varchar(100) to the notification and message tables, and also to
        /// p_systemNotification_cloud when that table exists.
        /// </summary>
        private void UpdateNotificationRingName_260527()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();

                sbSql0.Append(@"if col_length('p_systemNotification', 'ringName') is null
                              exec('alter table p_systemNotification add ringName varchar(100);')");
                sbSql0.Append(@"if col_length('p_systemMessageTab', 'ringName') is null
                              exec('alter table p_systemMessageTab add ringName varchar(100);')");
                // The cloud table is optional. Both conditions must hold, so on databases without
                // that table the exists test is false and no ALTER is attempted there.
                sbSql0.Append(@"if exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemNotification_cloud]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                              and col_length('p_systemNotification_cloud', 'ringName') is null
                              exec('alter table p_systemNotification_cloud add ringName varchar(100);')");

                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);

            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
        }

        /// <summary>
        /// Creates p_systemNotification and its history table when they are missing, then brings
        /// older copies of both up to the current column layout. Unlike the column-only methods, it
        /// rethrows errors.
        /// </summary>
        private void UpdateNotificationTab()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();
                // The CREATE runs only if no user table of that name exists. It already includes
                // confirmid and ringName, so the two guarded ADDs that follow only matter for
                // tables created before those columns existed.
                sbSql0.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemNotification]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[p_systemNotification](
	                        [Id] [int] IDENTITY(1,1) NOT NULL,
	                        [DLLCoid] [varchar](50) NULL,
	                        [Msg] [nvarchar](500) NULL,
	                        [Cnt] [int] NULL,
	                        [Status] [int] NULL,
	                        [Created] [datetime] NULL,
	                        [UserId] [varchar](50) NULL,
	                        [TypeId] [varchar](50) NULL,
	                        [DllFileName] [varchar](100) NULL,
	                        [ModuleName] [varchar](100) NULL,
	                        [LoginAccount] [varchar](100) NULL,
	                        [msgid] [int] NOT NULL,
	                        [cnt1] [int] NOT NULL,
	                        [msgid1] [int] NULL,
	                        [stepcode] [int] NULL,
	                        [messid] [int] NULL,
	                        [modtype] [int] NULL,
	                        [billdocument_id] [varchar](50) NULL,
	                        [menuid] [int] NULL,
	                        [confirmid] [varchar](20) NULL,
	                        [ringName] [varchar](100) NULL,
                         CONSTRAINT [PK_p_systemNotification] PRIMARY KEY CLUSTERED 
                        (
	                        [Id] ASC
                        ) )
                    end;");
                // The trailing space in 'confirmid ' is kept as written.
                sbSql0.Append(string.Format(@"if col_length('{0}', 'confirmid ') is null 
	                                      exec('alter table {0} add confirmid varchar(20);')", "p_systemNotification"));
                sbSql0.Append(@"if col_length('p_systemNotification', 'ringName') is null
                              exec('alter table p_systemNotification add ringName varchar(100);')");

                //历史
                sbSql0.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemNotification_History]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[p_systemNotification_History](
	                        [Id] [int] IDENTITY(1,1) NOT NULL,
	                        [OperateDate] [datetime] NULL default(getdate()),

	                        [keyvalue] [varchar](50) NULL,
	                        [UserId] [varchar](50) NULL,
	                        [menuid] [int] NULL,

	                        [AuditMessages] [varchar](MAX) NULL,
	                        [messid] [int] NULL,
	                        [DLLCoid] [varchar](50) NULL,
	                        [num] [int] NOT NULL,
	                        [dllname] [varchar](100) NULL,
	                        [modulename] [varchar](200) NULL,
	                        [stepcode] [int] NULL,

	                        [menumode] [int] NULL,
	                        [hasSearch] [int] NULL,

	                        [Status] [int] NULL,
	                        [StatusMsg] [varchar](MAX) NULL,

                         CONSTRAINT [PK_p_systemNotification_History] PRIMARY KEY CLUSTERED 
                        (
	                        [Id] ASC
                        ) )
                    end;");
                // These four ALTER COLUMN statements have no guard, so they run on every call.
                // They reapply the widened sizes whether the history table was just created or
                // already existed: keyvalue, dllname and modulename become varchar(MAX) and
                // DLLCoid becomes varchar(500). They must come after the CREATE above in the same
                // script.
                sbSql0.Append(string.Format(@" alter table {0} alter column keyvalue varchar(MAX);", "p_systemNotification_History"));
                sbSql0.Append(string.Format(@" alter table {0} alter column DLLCoid varchar(500);", "p_systemNotification_History"));
                sbSql0.Append(string.Format(@" alter table {0} alter column dllname varchar(MAX);", "p_systemNotification_History"));
                sbSql0.Append(string.Format(@" alter table {0} alter column modulename varchar(MAX);", "p_systemNotification_History"));

                // Creation, column additions and widening all go out as one command, in the order
                // appended.
                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so a failure here reaches the caller
                // instead of being swallowed.
                LogHelper.Write(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Creates p_systemMessageTab and P_WX_BSclientMsg when they are missing and adds ringName
        /// to older message tables; errors are logged and rethrown.
        /// </summary>
        private void UpdateMessge()
        {
            try
            {
                StringBuilder sbSql0 = new StringBuilder();
             
                // The message table is created with ringName already present and DeleteFlag
                // defaulting to 0. ReadFlag is bit NOT NULL with no default, so every insert must
                // supply it.
                sbSql0.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemMessageTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[p_systemMessageTab](
	                        [ID] [int] IDENTITY(1,1) NOT FOR REPLICATION NOT NULL,
	                        [Title] [varchar](50) NULL,
	                        [Msg] [varchar](500) NULL,
	                        [MsgDetail] [varchar](5000) NULL,
	                        [NoticeUserID] [int] NULL,
	                        [NoticeUserName] [varchar](50) NULL,
	                        [DllCoid] [varchar](50) NULL,
	                        [DllFileName] [varchar](50) NULL,
	                        [CreateDate] [datetime] NULL,
	                        [ReadFlag] [bit] NOT NULL,
	                        [CreateUserID] [int] NULL,
	                        [CreateUserName] [varchar](50) NULL,
	                        [ringName] [varchar](100) NULL,
	                        [DeleteFlag] [int] NULL CONSTRAINT [DF__p_systemM__Delet__744B9841]  DEFAULT ((0)),
                    CONSTRAINT [PK_p_systemMessageTab] PRIMARY KEY( [ID] ASC )
	                     )
                    end;");
                                

                // Covers message tables created before ringName was part of the CREATE above.
                sbSql0.Append(@"if col_length('p_systemMessageTab', 'ringName') is null
                              exec('alter table p_systemMessageTab add ringName varchar(100);')");

                // The getdate() default for operDate is added by a separate ALTER inside the same
                // begin...end block. It is therefore attached only when the table is newly created
                // here, not to a table that already exists.
                sbSql0.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_WX_BSclientMsg]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[P_WX_BSclientMsg](
						[id] [bigint] IDENTITY(1,1) NOT NULL,
						[AuditMessages] [varchar](max) NULL,
						[UserId] [varchar](500) NULL,
						[keyvalue] [varchar](500) NULL,
						[stepcode] [int] NULL,
						[moduleid] [varchar](500) NULL,
						[operDate] [datetime] NULL
					) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
					ALTER TABLE [dbo].[P_WX_BSclientMsg] ADD  CONSTRAINT [DF_p_WX_BSclientMsg_operDate]  DEFAULT (getdate()) FOR [operDate]
                    end;");

                // Both table checks and the column add are sent together as one command.
                dbOperator.ExecuteNonQuery(sbSql0.ToString(), true);
            }
            catch (Exception ex)
            {
                // Uses the same log-and-rethrow as UpdateNotificationTab, so the caller sees the
                // failure.
                LogHelper.Write(ex);
                throw ex;
            }
        }

    }
}
