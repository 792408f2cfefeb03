/*
 * Brings a SQL Server database up to a newer layout by adding columns to existing tables and
 * creating two tables. Each private method builds one T-SQL batch in a StringBuilder and sends it
 * through dbOperator.ExecuteNonQuery in a single call. Most table names come from tableName, while
 * some are written as literals. Every statement is guarded by an existence check, so running a
 * method again on a database that already has the column or table changes nothing. The methods
 * share no state, and none shown depends on a column that another one adds.
 */
using System.Text;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 数据在升级接口实现类
    /// </summary>
    public partial class UpdateImpl : OptBaseImpl, Interface.IUpdate
    {
        /// <summary>
        /// Adds a nullable int fontSize column to the table named by tableName.p_systemwordbooktab
        /// if it is missing.
        /// </summary>
        private void Update_bookfontsize240426()
        {
            StringBuilder sb = new StringBuilder();
            // COL_LENGTH returns NULL when the column does not exist, so the ALTER runs only the
            // first time. Wrapping it in exec makes SQL Server compile the ALTER only when that
            // branch actually runs.
            sb.Append(string.Format(@"if col_length('{0}', 'fontSize') is null 
	                                      exec('alter table {0} add fontSize int;')", tableName.p_systemwordbooktab));
            // The whole batch reaches the database in one call; what the second argument does is
            // decided by dbOperator.
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Same guarded fontSize addition as Update_bookfontsize240426, aimed at
        /// tableName.p_systembillInfo instead.
        /// </summary>
        private void Update_bookfontsize240815()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(@"if col_length('{0}', 'fontSize') is null 
	                                      exec('alter table {0} add fontSize int;')", tableName.p_systembillInfo));
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds a varchar(100) defailtImage column to the popup menu table. The guard and the ALTER
        /// use the same spelling, so a change must be made in both places, or the check would look
        /// for one column while adding another.
        /// </summary>
        private void Update_popupmenu240428()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(@"if col_length('{0}', 'defailtImage') is null 
	                                      exec('alter table {0} add defailtImage varchar(100);')", tableName.p_systempopupmenu));
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds hintMsg varchar(200) to two tables in one batch.
        /// </summary>
        private void Update_hintMsg250530()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(@"if col_length('{0}', 'hintMsg') is null 
	                                      exec('alter table {0} add hintMsg varchar(200);')", tableName.p_systempopupmenu));
            // Each table has its own guard, so a table that already has hintMsg is skipped while
            // the other still gets it. The closing parenthesis of exec(...) ends the previous
            // statement, which lets the next if follow with no separator.
            sb.Append(string.Format(@"if col_length('{0}', 'hintMsg') is null 
	                                      exec('alter table {0} add hintMsg varchar(200);')", tableName.p_systemdlltab));
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds attcField1 to attcField3, each varchar(100), to both the dll table and the bill
        /// type table, six guarded statements in all.
        /// </summary>
        private void Update_attcField250609()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(@"if col_length('{0}', 'attcField1') is null 
	                                      exec('alter table {0} add attcField1 varchar(100);')", tableName.p_systemdlltab));
            sb.Append(string.Format(@"if col_length('{0}', 'attcField2') is null 
	                                      exec('alter table {0} add attcField2 varchar(100);')", tableName.p_systemdlltab));
            sb.Append(string.Format(@"if col_length('{0}', 'attcField3') is null 
	                                      exec('alter table {0} add attcField3 varchar(100);')", tableName.p_systemdlltab));
            // This group repeats the same three columns for tableName.p_systembilltype. The checks
            // are per column, so a table that has only some of them gets just the missing ones.
            sb.Append(string.Format(@"if col_length('{0}', 'attcField1') is null 
	                                      exec('alter table {0} add attcField1 varchar(100);')", tableName.p_systembilltype));
            sb.Append(string.Format(@"if col_length('{0}', 'attcField2') is null 
	                                      exec('alter table {0} add attcField2 varchar(100);')", tableName.p_systembilltype));
            sb.Append(string.Format(@"if col_length('{0}', 'attcField3') is null 
	                                      exec('alter table {0} add attcField3 varchar(100);')", tableName.p_systembilltype));
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds a disabletype int to the popup menu table.
        /// </summary>
        private void Update_popupmenu240522()
        {
            StringBuilder sb = new StringBuilder();
            // The default 0 becomes a default constraint. Because the column is nullable and no
            // WITH VALUES is given, rows that exist when it is added get NULL, and only rows
            // inserted later without a disabletype get 0.
            sb.Append(string.Format(@"if col_length('{0}', 'disabletype') is null 
	                                      exec('alter table {0} add disabletype int default 0;')", tableName.p_systempopupmenu));
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds four display and condition columns to p_systembillsourcecond.
        /// </summary>
        private void UpdateCondition240807()
        {
            StringBuilder sb = new StringBuilder();
            // The table is named by literal rather than through tableName, so these statements
            // target p_systembillsourcecond whatever tableName holds.
            sb.Append(@"if col_length('p_systembillsourcecond', 'dataformat') is null 
	                          exec('alter table p_systembillsourcecond add dataformat varchar(100);')");
            sb.Append(@"if col_length('p_systembillsourcecond', 'disableCond') is null 
	                          exec('alter table p_systembillsourcecond add disableCond varchar(1000);')");
            sb.Append(@"if col_length('p_systembillsourcecond', 'disableType') is null 
	                          exec('alter table p_systembillsourcecond add disableType int;')");
            sb.Append(@"if col_length('p_systembillsourcecond', 'fontsize') is null 
	                          exec('alter table p_systembillsourcecond add fontsize int;')");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds rowHeight to p_systembilltype and two alignment ints to the source grid table.
        /// </summary>
        private void Update_20240902()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"if col_length('p_systembilltype', 'rowHeight') is null 
	                          exec('alter table p_systembilltype add rowHeight int;')");
            // As with disabletype, dataAlignment and labelAlign default to 0 only for rows
            // inserted later; existing rows receive NULL.
            sb.Append(string.Format(@"if col_length('{0}', 'dataAlignment') is null 
	                                      exec('alter table {0} add dataAlignment int default 0;')", tableName.p_systembillsourcegrid));
            sb.Append(string.Format(@"if col_length('{0}', 'labelAlign') is null 
	                                      exec('alter table {0} add labelAlign int default 0;')", tableName.p_systembillsourcegrid));
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Creates two BI tables with column descriptions when they are missing.
        /// </summary>
        private void UpdateNewBI_240824()
        {
            StringBuilder sb = new StringBuilder();
            // The sysobjects lookup with IsUserTable = 1 decides whether a user table of that name
            // exists in dbo. Inside the exec string every single quote is doubled, because the
            // whole CREATE is itself a quoted literal. The sp_addextendedproperty calls sit in the
            // same exec, so descriptions are added only when the table is newly created, and a
            // rerun never adds a property twice. They name the table by the literal BI_NodeTagTab,
            // so they reach the created table only when tableName.BI_NodeTagTab has that value.
            sb.Append(string.Format(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                       exec('CREATE TABLE [dbo].[{0}](
	                                        [ID] [int] primary key IDENTITY(1,1) NOT NULL,
	                                        [nodeName] varchar(150) NULL,
	                                        [navigateType] [int] NULL,
	                                        [operatorid] [int] NULL,
	                                        [operatedate] [datetime] NULL,
	                                        [enableFlag] [int] NULL default 0
                                        );
                                        EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''BI显示名称或标题'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_NodeTagTab'', @level2type=N''COLUMN'',@level2name=N''nodeName'';
                                        EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''导航类别，0-菜单导航，1=树结构导航'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_NodeTagTab'', @level2type=N''COLUMN'',@level2name=N''navigateType'';
                                        EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''启用标记1=启用'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_NodeTagTab'', @level2type=N''COLUMN'',@level2name=N''enableFlag'';
                                        ')", tableName.BI_NodeTagTab));
            // Same pattern for the structure table: an identity id starting at 1 and stepping by
            // 1, plus the enableFlag, mainVisible, visibleDetailType and defaultFlag ints, which
            // default to 0 for rows inserted without them. Only some columns get a description,
            // and the property calls name the table by the literal BI_StructureTab.
            sb.Append(string.Format(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('CREATE TABLE [dbo].[{0}](
	                                    [id] [int] primary key IDENTITY(1,1) NOT NULL,
	                                    [Tagid] [int] NULL,
	                                    [SpeciesNo] varchar(50) NULL,
	                                    [SpeciesName] varchar(50) NULL,
	                                    [enableFlag] [int] NULL default 0,
	                                    [Bak] varchar(150) NULL,
	                                    [Modid] varchar(50) NULL,
	                                    [mainVisible] [int] NULL default 0,
	                                    [imgUrl] varchar(200) NULL,
	                                    [visibleDetailType] [int] NULL default 0,
	                                    [mainHeight] [int] NULL,
	                                    [mainWidth] [int] NULL,
	                                    [defaultFlag] [int] NULL default 0,
	                                    [operatorid] [int] NULL,
	                                    [operatedate] [datetime] NULL,
	                                    [displayModid] varchar(50) NULL,
	                                    [dllfilename] varchar(50) NULL,
	                                    [dllparams] varchar(1000) NULL,
	                                    [Orderid] [int] NULL
                                    );
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''BI标识，通过访问地址传入，名称对应BI_NodeTagTab'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''Tagid'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''BI节点代码'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''SpeciesNo'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''BI节点名称'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''SpeciesName'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''启用标记1=启用，节点禁用后不再显示（含子节点）'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''enableFlag'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''节点说明'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''Bak'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''关联模块编号，配置了关联模块号'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''Modid'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''显示模块标记，1代表在节点上'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''mainVisible'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''首页显示模块'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''displayModid'';
                                    EXEC sys.sp_addextendedproperty @name=N''MS_Description'', @value=N''关联模块调用模版'' , @level0type=N''SCHEMA'',@level0name=N''dbo'', @level1type=N''TABLE'',@level1name=N''BI_StructureTab'', @level2type=N''COLUMN'',@level2name=N''dllfilename'';
                                    ')", tableName.BI_StructureTab));
            // Both CREATE blocks run in one batch, and each has its own existence check, so one
            // table already existing does not stop the other from being created.
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds an int p_emp_AttendanceTime to p_employeetab, named by literal.
        /// </summary>
        private void Update_20240920()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"if col_length('p_employeetab', 'p_emp_AttendanceTime') is null 
	                          exec('alter table p_employeetab add p_emp_AttendanceTime int;')");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds an int kqserverid to the employee table named by tableName.P_employeetab.
        /// </summary>
        private void UpdateEmployeetab_20250904()
        {
            StringBuilder sb = new StringBuilder();
            // AppendFormat builds the same text as Append(string.Format(...)) does in the other
            // methods, and the guard again makes a repeat run do nothing.
            sb.AppendFormat(@"if col_length('{0}', 'kqserverid') is null
                              exec('alter table {0} add kqserverid int;')", tableName.P_employeetab);
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// Adds an int mes_address_change to p_SystemTab, named by literal and guarded so it is
        /// added only once.
        /// </summary>
        private void Update_20241006()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"if col_length('p_SystemTab', 'mes_address_change') is null 
	                          exec('alter table p_SystemTab add mes_address_change int;')");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
    }
}
