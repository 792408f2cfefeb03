/*
 * Adds schema upgrade steps to UpdateImpl. Each step builds one T-SQL batch in a StringBuilder and
 * runs it through dbOperator.ExecuteNonQuery. The table name is inserted through AppendFormat's
 * {0}. Every column add is guarded by col_length(...) is null, and every table create is guarded
 * by a sysobjects lookup. That makes each step a no-op on a database that already has the change,
 * so a step can safely run again. No step reads state left by another, so their order only matters
 * to the caller that invokes them.
 */
using System.Text;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 数据库升级：1050-1062 版本段中 CheckUpdate 调用的步骤
    /// </summary>
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        /// <summary>
        /// 职员签名图片(审核意见、审核签名显示)
        /// </summary>
        private void UpdateEmployeeTab_20230520()
        {
            // col_length returns NULL when the column is missing, so the ALTER runs once; on a
            // second run the guard is false and nothing happens.
            var sb = new StringBuilder();
            // Each ALTER is wrapped in exec(...) so that it runs as its own dynamic batch, which
            // SQL Server compiles only when the guard is true.
            sb.AppendFormat(@"if col_length('{0}', 'webbmp') is null 
	                          exec('alter table {0} add webbmp varchar(500);')", "p_employeetab");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 字段查看、编辑权限(权限类型ID，逗号分隔)
        /// </summary>
        private void Update_20230522()
        {
            var sb = new StringBuilder();
            // privilegeView and privilegeOper each have their own guard, so a table that already
            // has one of them still gets the other.
            sb.AppendFormat(@"if col_length('{0}', 'privilegeView') is null 
	                          exec('alter table {0} add privilegeView varchar(500);')
                              if col_length('{0}', 'privilegeOper') is null 
	                          exec('alter table {0} add privilegeOper varchar(500);')", "p_systemwordbooktab");
            // The second block starts with a newline so it stays apart from the previous exec in
            // the same batch; p_systembillinfo receives only privilegeOper.
            sb.AppendFormat(@"
                              if col_length('{0}', 'privilegeOper') is null 
	                          exec('alter table {0} add privilegeOper varchar(500);')", "p_systembillinfo");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 审核意见表
        /// </summary>
        private void UpdateComment_230612()
        {
            var sb = new StringBuilder();
            // The object_id lookup restricted to IsUserTable tests whether the comment table
            // exists. If it does not, the table is created with all columns. If it does, only the
            // columns checked in the else branch are added one by one. This brings an older copy
            // of the table up to the same set of columns as a fresh one.
            sb.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                              exec('CREATE TABLE [dbo].[{0}](
                                  [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,
                                  [moduleid] varchar(100) NULL,
                                  [keyValue] varchar(100) NULL,
                                  [stepCode] varchar(100) NULL,
                                  [pdataguid] varchar(100) NULL,
                                  [comment_text] varchar(4000) NULL,
                                  [commenttype] int NULL,
                                  [atts] varchar(4000) NULL,
                                  [c_address] varchar(500) NULL,
                                  [c_address_itude] varchar(100) NULL,
                                  [operatorid] varchar(100) NULL,
                                  [operatorname] varchar(100) NULL,
                                  [operatedate] datetime not null default getdate()
                                  )');
                              else
                              begin
                                  if col_length('{0}', 'atts') is null 
                                     exec('alter table {0} add atts varchar(4000);')
                                  if col_length('{0}', 'commenttype') is null 
                                     exec('alter table {0} add commenttype int;')
                                  if col_length('{0}', 'c_address') is null 
                                     exec('alter table {0} add c_address varchar(500);')
                                  if col_length('{0}', 'c_address_itude') is null 
                                     exec('alter table {0} add c_address_itude varchar(100);')
                                  if col_length('{0}', 'pdataguid') is null 
                                     exec('alter table {0} add pdataguid varchar(100);')
                              end", "P_SystemCheckCommentTab");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 手机端模块默认显示查询栏
        /// </summary>
        private void Update_20230704()
        {
            var sb = new StringBuilder();
            // The same column, defaultShowSearch, is added to both p_systemdlltab and
            // p_systembilltype by two guarded blocks in one batch.
            sb.AppendFormat(@"if col_length('{0}', 'defaultShowSearch') is null 
	                          exec('alter table {0} add defaultShowSearch int;')", "p_systemdlltab");
            sb.AppendFormat(@"
                              if col_length('{0}', 'defaultShowSearch') is null 
	                          exec('alter table {0} add defaultShowSearch int;')", "p_systembilltype");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 字段字号、复制、合并单元格、对齐方式
        /// </summary>
        private void Update_202307011()
        {
            var sb = new StringBuilder();
            // Four independent guards on p_systemwordbooktab. A partly upgraded table only gets
            // the columns it lacks.
            sb.AppendFormat(@"if col_length('{0}', 'FontSize') is null 
	                          exec('alter table {0} add FontSize int;')
                              if col_length('{0}', 'canCopy') is null 
	                          exec('alter table {0} add canCopy int;')
                              if col_length('{0}', 'ifmerge') is null 
	                          exec('alter table {0} add ifmerge int;')
                              if col_length('{0}', 'dataAlign') is null 
	                          exec('alter table {0} add dataAlign int default 0;')", "p_systemwordbooktab");
            // Of the four columns, only FontSize is also added to p_systembillinfo.
            sb.AppendFormat(@"
                              if col_length('{0}', 'FontSize') is null 
	                          exec('alter table {0} add FontSize int;')", "p_systembillinfo");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 表单字段分组表
        /// </summary>
        private void Update_addGroupTab()
        {
            var sb = new StringBuilder();
            // The table is created only when missing, and there is no else branch. An existing
            // p_systemaddgroup is left exactly as it is.
            sb.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                              exec('CREATE TABLE [dbo].[{0}](
                                  [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,
                                  [formkey] varchar(100) NOT NULL,
                                  [groupName] varchar(100) NULL,
                                  [fields] varchar(4000) NULL,
                                  [isexpand] int not null default 1,
                                  [orderid] int not null default 0
                                  )');", "p_systemaddgroup");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 功能模块明细表格列对齐方式
        /// </summary>
        private void Update_p_systemdlldetailtab()
        {
            var sb = new StringBuilder();
            // Same nullable default-0 pattern as dataAlign on p_systemwordbooktab, applied here to
            // p_systemdlltabdetailgrid.
            sb.AppendFormat(@"if col_length('{0}', 'dataAlign') is null 
	                          exec('alter table {0} add dataAlign int default 0;')", "p_systemdlltabdetailgrid");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }

        /// <summary>
        /// 选择框弹出窗口宽度、弹出列宽
        /// </summary>
        private void Update_lookupWidth240420()
        {
            var sb = new StringBuilder();
            // lookupWidth is an int, while lookupFieldsWidth is varchar(500). Both go on
            // p_systemwordbooktab under separate guards.
            sb.AppendFormat(@"if col_length('{0}', 'lookupWidth') is null 
	                          exec('alter table {0} add lookupWidth int;')
                              if col_length('{0}', 'lookupFieldsWidth') is null 
	                          exec('alter table {0} add lookupFieldsWidth varchar(500);')", "p_systemwordbooktab");
            dbOperator.ExecuteNonQuery(sb.ToString(), true);
        }
    }
}
