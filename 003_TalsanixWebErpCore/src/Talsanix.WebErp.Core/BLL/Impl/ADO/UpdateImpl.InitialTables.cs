/*
 * Brings a SQL Server schema up to the shape later code expects by creating tables and adding
 * columns only when they are missing, so each method can run again on an already updated database
 * without error. Every method builds its T-SQL in a StringBuilder, guarding each statement with a
 * sysobjects lookup or col_length check, and sends the whole text in one
 * dbOperator.ExecuteNonQuery call with true as the second argument. The only state shared is the
 * inherited dbOperator. The column additions for p_systemCardDetailTab assume UpdateMobileCard has
 * already created that table, because col_length also returns NULL for a missing table and the
 * ALTER would then fail.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Data.ADO;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        #region 20180817 sqlserver库初始化
        /// <summary>
        /// Creates four related tables that share the item layout columns (itemCode, itemRowNo,
        /// itemOrder, size and position), all in a single batch. P_SystemFirstPageSetTab is keyed
        /// by itemCode alone, while the other three carry unique constraints on
        /// operatorId+itemCode, dllcoid+itemCode and operatorId+dllcoid+itemCode. This allows at
        /// most one row per combination, so a second insert for operatorId 5 and itemCode 'A1' is
        /// rejected.
        /// </summary>
        private void UpdateFirstPageTable()
        {
            StringBuilder sb = new StringBuilder();
            // The sysobjects check with IsUserTable = 1 makes the CREATE run only when no user
            // table of that name exists, which keeps the batch repeatable.
            sb.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_SystemFirstPageSetTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[P_SystemFirstPageSetTab](
		                    [id] [int] IDENTITY(1,1) NOT NULL,
		                    [itemCode] [varchar](20) NOT NULL,
		                    [itemTitle] [varchar](50) NULL,
		                    [itemIMG] [varchar](150) NULL,
		                    [itemRowNo] [int] NULL,
		                    [itemOrder] [int] NULL default(1),
		                    [itemWidth] [varchar](20) NULL,
		                    [itemHeight] [varchar](20) NULL,
		                    [itemType] [int] NULL,
		                    [itemTypeFull] [varchar](50) NULL,
		                    [itemDataSource] [varchar](5000) NULL,
		                    [itemLinked] [int] NULL default(1),
		                    [itemPrivilege] [varchar](500) NULL,
		                    [enableFlag] [int] NULL default(0),
		                    [enableType] [int] NOT NULL default(-1),
		                    [operateDate] [datetime] NULL default(getdate()),
		                    [operatorName] [varchar](20) NULL,
		                    [itemTemplate] [varchar](100) NULL,
                    CONSTRAINT [PK_P_SystemFirstPageSetTab] PRIMARY KEY( [itemCode] ASC )
	                     )
                    end;");

            // Covers databases whose P_SystemFirstPageSetTab was created before enableType was in
            // the definition. A column added this way is a nullable int with no default, unlike
            // the NOT NULL default(-1) it gets from a fresh CREATE.
            sb.Append(@"if col_length('P_SystemFirstPageSetTab', 'enableType') is null 
	                          exec('alter table P_SystemFirstPageSetTab add enableType int;')");



            // Each appended block starts with a newline so the previous 'end' and the next 'if'
            // stay separate tokens once the strings are joined.
            sb.Append(@"
                    if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_SystemOperFirstPageTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[P_SystemOperFirstPageTab](
		                    [id] [int] IDENTITY(1,1) NOT NULL,
		                    [operatorId] [int] NOT NULL default(-1),
		                    [itemCode] [varchar](20) NOT NULL,
		                    [itemRowNo] [int] NULL,
		                    [itemOrder] [int] NULL,
		                    [itemWidth] [varchar](20) NULL,
		                    [itemHeight] [varchar](20) NULL,
		                    [itemLeft] [varchar](20) NULL,
		                    [itemTop] [varchar](20) NULL,
		                    [operateDate] [datetime] NOT NULL default(getdate()),
		                    [operatorName] [varchar](20) NULL,
		                    [enableFlag] [int] NULL default(1),
	                        [deleted] [bit] NULL,
                    CONSTRAINT [Unique_P_SystemOperFirstPageTab] UNIQUE ( [operatorId] ASC,[itemCode] ASC )
	                    )
                    end");

            sb.Append(@"
                    if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_SystemDllFirstPageTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[P_SystemDllFirstPageTab](
		                    [id] [int] IDENTITY(1,1) NOT NULL,
		                    [dllcoid] [varchar](50) NOT NULL,
		                    [itemCode] [varchar](20) NOT NULL,
		                    [itemRowNo] [int] NULL,
		                    [itemOrder] [int] NULL,
		                    [itemWidth] [varchar](20) NULL,
		                    [itemHeight] [varchar](20) NULL,
		                    [itemLeft] [varchar](20) NULL,
		                    [itemTop] [varchar](20) NULL,
		                    [operateDate] [datetime] NOT NULL default(getdate()),
		                    [operatorName] [varchar](20) NULL,
		                    [enableFlag] [int] NULL default(1),
	                        [deleted] [bit] NULL,
	                        [queryField] [varchar](50) NULL,
	                        [condition] [varchar](2000) NULL,
                    CONSTRAINT [Unique_P_SystemDllFirstPageTab] UNIQUE ( [dllcoid] ASC,[itemCode] ASC )
	                    )
                    end");

            sb.Append(@"
                    if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_SystemDllOperFirstPageTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                    begin 
	                    CREATE TABLE [dbo].[P_SystemDllOperFirstPageTab](
		                    [id] [int] IDENTITY(1,1) NOT NULL,
		                    [operatorId] [int] NOT NULL default(-1),
		                    [dllcoid] [varchar](50) NOT NULL,
		                    [itemCode] [varchar](20) NOT NULL,
		                    [itemRowNo] [int] NULL,
		                    [itemOrder] [int] NULL,
		                    [itemWidth] [varchar](20) NULL,
		                    [itemHeight] [varchar](20) NULL,
		                    [itemLeft] [varchar](20) NULL,
		                    [itemTop] [varchar](20) NULL,
		                    [operateDate] [datetime] NOT NULL default(getdate()),
		                    [operatorName] [varchar](20) NULL,
		                    [enableFlag] [int] NULL default(1),
	                        [deleted] [bit] NULL,
                    CONSTRAINT [Unique_P_SystemDllOperFirstPageTab] UNIQUE ( [operatorId] ASC, [dllcoid] ASC,[itemCode] ASC )
	                    )
                    end");

            // All four CREATE blocks and the ALTER go to the server as one batch, so they run in
            // the order appended.
            string query = sb.ToString();
            this.dbOperator.ExecuteNonQuery(query, true);
        }
        /// <summary>
        /// Creates P_ValidCode, the one table here whose method is public, so other code can run it
        /// directly. Its columns hold a phone, a send time, a code of up to 10 characters, a type
        /// and an ip of up to 20 characters.
        /// </summary>
        public void UpdatePhoneCode()
        {
            StringBuilder sb = new StringBuilder();
            // Unlike UpdateFirstPageTable, the CREATE sits inside exec('...'), so it is compiled
            // only when the guard finds the table absent. Any single quote inside that text would
            // have to be doubled.
            sb.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_ValidCode]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec('
                                    CREATE TABLE [dbo].[P_ValidCode](
	                                    [id] [int] primary key IDENTITY(1,1) NOT NULL,
	                                    [phone] [varchar](100) NULL,
	                                    [sendtime] [datetime] NULL,
	                                    [validcode] [varchar](10) NULL,
	                                    [type] [int] NULL,
	                                    [ip] [varchar](20) NULL,
                                    )
                                ')");


            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        /// <summary>
        /// Adds a nullable varchar(100) stepcode column to P_fm_FileTab when col_length reports it
        /// absent. The table itself is not created here and must already exist.
        /// </summary>
        private void UpdatePfmFileTab()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"if col_length('P_fm_FileTab', 'stepcode ') is null 
	                          exec('alter table P_fm_FileTab add stepcode varchar(100);')");

            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        private void UpdateNotic()
        {
            StringBuilder sb = new StringBuilder();

            // The four DEFAULT constraints are added inside the same exec right after the CREATE,
            // so they run only when the table is created in this call. With the stepOver default
            // of 0, inserts that omit the NOT NULL stepOver column still succeed.
            sb.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_announcement]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec('CREATE TABLE [dbo].[p_announcement](
	                                    [Billdocument_Id] [varchar](50) NOT NULL,
	                                    [OperatorId] [int] NULL,
	                                    [Operatorname] [varchar](50) NULL,
	                                    [OperateDate] [datetime] NULL,
	                                    [notice] [varchar](5000) NULL,
	                                    [id] [int] IDENTITY(1,1) NOT NULL,
	                                    [str] [varchar](200) NULL,
	                                    [ban] [int] NULL,
	                                    [Affirmer] [int] NULL,
	                                    [AffirmDate] [datetime] NULL,
	                                    [stepcode] [int] NULL,
	                                    [stepTime] [decimal](8, 2) NULL,
	                                    [endTime] [datetime] NULL,
	                                    [stepOver] [int] NOT NULL,
	                                    [stepOverTime] [datetime] NULL,
	                                    [stepOverId] [int] NULL,
	                                    [stepOverName] [varchar](20) NULL,
	                                    [billType] [int] NULL,
	                                    [stepDirection] [varchar](50) NULL,
	                                    [happentime] [datetime] NULL,
	                                    [pStepCode] [varchar](100) NULL,
	                                    [cancelFlag] [int] NULL,
	                                    [cancelTime] [datetime] NULL,
	                                    [cancelOper] [int] NULL,
	                                    [bz] [int] NULL,
	                                    [date] [datetime] NULL,
                                    CONSTRAINT [PK_p_announcement] PRIMARY KEY CLUSTERED 
                                    (
	                                    [Billdocument_Id] ASC
                                    )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                                    ) ON [PRIMARY]
                                    SET ANSI_PADDING OFF
                                    ALTER TABLE [dbo].[p_announcement] ADD  CONSTRAINT [DF_p_announcement_Affirmer]  DEFAULT ((0)) FOR [Affirmer]
                                    ALTER TABLE [dbo].[p_announcement] ADD  CONSTRAINT [DF_p_announcement_stepOver]  DEFAULT ((0)) FOR [stepOver]
                                    ALTER TABLE [dbo].[p_announcement] ADD  CONSTRAINT [DF_p_announcement_cancelFlag]  DEFAULT ((0)) FOR [cancelFlag]
                                    ALTER TABLE [dbo].[p_announcement] ADD  CONSTRAINT [DF_p_announcement_bz]  DEFAULT ((0)) FOR [bz]');");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        /// <summary>
        /// Creates P_SystemChartTab, where formkey gets a new GUID by default while tabkey is
        /// required and has no default, so every insert must supply it.
        /// </summary>
        private void UpdateChartExtends()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_SystemChartTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec(' CREATE TABLE [dbo].[P_SystemChartTab](
	                                    [id] [int] primary key IDENTITY(1,1) NOT NULL,
	                                    [tabkey] uniqueidentifier not NULL,
	                                    [formkey] uniqueidentifier not null default newid(),
	                                    [dllpar1] [varchar](2000) NULL,
	                                    [dllpar2] [varchar](2000) NULL,
	                                    [dllpar3] [varchar](2000) NULL,
	                                    [dllpar4] [varchar](2000) NULL,
	                                    [dllpar5] [varchar](2000) NULL,
	                                    [dllpar6] [varchar](2000) NULL,
	                                    [dllpar7] [varchar](2000) NULL,
	                                    [dllpar8] [varchar](2000) NULL,
	                                    [dllpar9] [varchar](2000) NULL,
	                                    [dllpar10] [varchar](2000) NULL)');");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        /// <summary>
        /// 2019.9.21.增加更新地图工具字段
        /// </summary>
        /// <param name="tabname"></param>
        /// <param name="fieldname"></param>
        public void UpdateMapField(string tabname, string fieldname)
        {
            // Runs before any formatting. Null becomes an empty string and fails, because both
            // patterns need at least one character. tabname may contain only word characters, dots
            // and square brackets, so 'dbo.[Orders]' passes. fieldname may contain only word
            // characters. Quotes, spaces and semicolons are therefore rejected before the names
            // are placed inside the quoted SQL literals below.
            if (!Regex.IsMatch(tabname ?? string.Empty, @"^[\w.\[\]]+$") || !Regex.IsMatch(fieldname ?? string.Empty, @"^\w+$"))
                throw new ArgumentException("Invalid table or field name.");

            StringBuilder sb = new StringBuilder();
            // The same three-step pattern runs for each suffix. For tabname 'Orders' and fieldname
            // 'addr' the batch checks and adds addr_itude as varchar(100), then addr_longitude and
            // addr_latitude as varchar(50). A column that already exists is skipped individually.
            sb.AppendFormat(@"if col_length('{0}', '{1}_itude') is null 
	                          exec('alter table {0} add {1}_itude varchar(100);')", tabname, fieldname);
            sb.AppendFormat(@"if col_length('{0}', '{1}_longitude') is null 
	                          exec('alter table {0} add {1}_longitude varchar(50);')", tabname, fieldname);
            sb.AppendFormat(@"if col_length('{0}', '{1}_latitude') is null 
	                          exec('alter table {0} add {1}_latitude varchar(50);')", tabname, fieldname);

            // The three guarded ALTERs run as one batch, so a failure such as a missing table
            // stops the later statements rather than leaving a partial set to be noticed later.
            this.dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        /// <summary>
        /// 2019/9/21.增加手机端自定义配置
        /// </summary>
        private void UpdateMobileCard()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_SystemCardDetailTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec('CREATE TABLE [dbo].[P_SystemCardDetailTab](
                                     [id] [int] IDENTITY(1,1) primary key NOT NULL,
                                     [SourceKey] [varchar](40) NULL,
                                     [rowid] [int] NULL,
                                     [rowheight] [int] NULL,
                                     [splitline] [int] NULL,
                                     [orderid] [int] NULL,
                                     [displaytext] [varchar](200) NULL,
                                     [fontname] [varchar](30) NULL,
                                     [fontsize] [int] NULL,
                                     [fcolor] [varchar](20) NULL,
                                     [bcolor] [varchar](20) NULL,
                                     [dbcolor] [varchar](20) NULL,
                                     [dfcolor] [varchar](20) NULL,
                                     [fbold] [int] NULL,
                                     [fitalic] [int] NULL,
                                     [fstrikeline] [int] NULL,
                                     [RightAlign] [int] NULL,
                                     [displayType] [int] NULL,
                                     [visible] [int] NULL
                                    )');");

            // p_systemCardTab has an identity id but no primary key or unique constraint, so
            // duplicate formKey/SourceKey rows are not prevented by the schema.
            sb.Append(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systemCardTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
	                          exec('CREATE TABLE [dbo].[p_systemCardTab](
                                 [id] [int] IDENTITY(1,1) NOT NULL,
                                 [formKey] [varchar](40) NULL,
                                 [SourceKey] [varchar](40) NULL,
                                 [GroupName] [varchar](50) NULL,
                                 [orderid] [int] NULL,
                                 [maincard] [int] NULL,
                                 [mxorderid] [int] NULL,
                                 [GroupVisible] [int] NULL,
                                 [visible] [int] NULL
                                ) ');");

            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        /// <summary>
        /// 字段越界添加
        /// </summary>
        private void UpdateMobileCard_210707()
        {
            StringBuilder sb = new StringBuilder();

            // AppendFormat only substitutes the fixed table name here. The two statements are
            // appended with no separator, which works because the first ends in exec('...') and
            // the next begins with if.
            sb.AppendFormat(@"if col_length('{0}', 'condition') is null 
	                          exec('alter table {0} add condition varchar(200);')", "p_systemCardDetailTab");
            sb.AppendFormat(@"if col_length('{0}', 'textAlign') is null 
	                          exec('alter table {0} add textAlign int;')", "p_systemCardDetailTab");

            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        /// <summary>
        /// 字段越界添加
        /// </summary>
        private void UpdateMobileCard_250701()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat(@"if col_length('{0}', 'fieldWidth') is null 
	                          exec('alter table {0} add fieldWidth int;')", "p_systemCardDetailTab");

            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
        #endregion
    }
}
