/*
 * Brings a SQL Server schema up to date for several ERP feature areas by running guarded DDL that
 * adds columns, creates tables and creates one combined view. Every method builds one T-SQL batch
 * in a StringBuilder. Where the text has a {0} placeholder, the target table name is substituted.
 * The batch then goes to dbOperator.ExecuteNonQuery, which comes from the rest of the partial
 * class. Each statement first checks the catalog (col_length, sysobjects or sys.views), so a
 * second run finds the object already present and changes nothing. The shown methods do not depend
 * on one another's results.
 */
using Talsanix.WebErp.Core.BLL.Interface;
using System;
using System.Linq;
using System.Text;
using Talsanix.Data.ADO;
using PostSharp.Aspects;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        #region 动态库应用管理升级
        /// <summary>
        /// Adds the int column addShowMode to p_SystemDlltabDetailFlowTab when col_length reports
        /// that the column is missing.
        /// </summary>
        [OnMethodExit]
        void UpdateDlltabDetailFlowTab_210514()
        {
            try
            {
                var sb = new StringBuilder();
                //行流程数据(关联上主从视图类型)
                sb.AppendFormat("if col_length('{0}', 'addShowMode ') is null \r\n\t                          exec('alter table {0} add addShowMode int;')", "p_SystemDlltabDetailFlowTab");
                // AppendFormat replaces every {0} with p_SystemDlltabDetailFlowTab, so the batch
                // reads if col_length('p_SystemDlltabDetailFlowTab', …) is null exec('alter table
                // p_SystemDlltabDetailFlowTab add addShowMode int;'). Once the column exists,
                // col_length returns a length, the if fails and the table is left alone.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                // A bare throw rethrows the caught exception with its original stack trace, so a
                // failed DDL statement reaches the caller exactly as the database layer raised it.
                // Every method here ends with the same pattern.
                throw;
            }//end catch
        }

        #endregion
        #region 动态库单据值字段(Bill12)
        /// <summary>
        /// Adds four display settings to p_systembillInfo: InputHintText varchar(1000), TitleColor
        /// varchar(100), labelWidth int and labelAlign int.
        /// </summary>
        [OnMethodExit]
        void UpdateBillField()
        {
            try
            {
                var sb = new StringBuilder();
                //输入框提示字符
                sb.AppendFormat("if col_length('{0}', 'InputHintText ') is null \r\n\t                                exec('alter table {0} add InputHintText varchar(1000);');\r\n                                   if col_length('{0}', 'TitleColor ') is null \r\n\t                                exec('alter table {0} add TitleColor varchar(100);');\r\n                                   if col_length('{0}', 'labelWidth ') is null \r\n\t                                exec('alter table {0} add labelWidth int;');\r\n                                   if col_length('{0}', 'labelAlign ') is null \r\n\t                                exec('alter table {0} add labelAlign int;');", "p_systembillInfo");
                // Each column has its own col_length test, so a table that already holds some of
                // them gains only the missing ones. For example, if InputHintText and TitleColor
                // exist, only labelWidth and labelAlign are added.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region 自定义模块的模块初始内容
        [OnMethodExit]
        void UpdateCusModuleAddTpl()
        {
            try
            {
                var sb = new StringBuilder();
                // Adds a text column named moduleContent to P_pubrpsettab when it is absent, using
                // the same col_length guard and exec wrapper as the other column additions.
                sb.AppendFormat("if col_length('{0}', 'moduleContent ') is null \r\n\t                                exec('alter table {0} add moduleContent text;');", "P_pubrpsettab");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region 视图 API
        /// <summary>
        /// Creates the view v_systemdlltab only when sys.views has no view of that name. An
        /// existing view is left untouched and keeps whichever shape it was created with.
        /// </summary>
        [OnMethodExit]
        void UpdateView()
        {
            try
            {
                // The branch depends on whether p_systembilltype exists as a user table. Without
                // it, the view holds only p_systemDlltab rows tagged modType 1. With it, bill
                // types are appended by union all as modType 2, with isReport fixed at 0,
                // masterTable as TableName and masterSql as sql. Column names come from the first
                // select, so both shapes expose the same eight columns.
                var sb = new StringBuilder();
                //动态库和动态单据库的合成视图
                sb.Append("IF NOT EXISTS(SELECT 1 FROM sys.views WHERE name='v_systemdlltab')\r\n                                if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_systembilltype]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t                              exec('CREATE view [dbo].[v_systemdlltab]\r\n\t                                    as\r\n\t                                    select DllCoid,ToolsName,dirid,bmpSpec,1 as modType,isReport,SQLDT1 as TableName,sql from p_systemDlltab\r\n\t                                 ')\r\n                                else\r\n                                exec('CREATE view [dbo].[v_systemdlltab]\r\n\t                                    as\r\n\t                                    select DllCoid,ToolsName,dirid,bmpSpec,1 as modType,isReport,SQLDT1 as TableName,sql from p_systemDlltab\r\n\t                                    union all\r\n\t                                    select typecode,typename,dirid,bmpspec,2 as modType,0 as isReport,masterTable as TableName,masterSql from p_systembilltype\r\n                                    ')\r\n                            ");
                // CREATE VIEW must be the only statement in its batch, so each CREATE is wrapped
                // in exec instead of being written inline after the IF tests.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch 
        }

        #endregion
        #region 附件客户自定义设置表
        /// <summary>
        /// Creates P_fm_WebCusSetTab, with an identity key and the columns dllcoid, operatorId and
        /// viewType, unless sysobjects already lists it as a user table.
        /// </summary>
        [OnMethodExit]
        void UpdateAttcCusSet()
        {
            try
            {
                // The SQL line comment inside the CREATE text ends at its line break, which keeps
                // the closing parenthesis on the next line live. Joining those lines would comment
                // the parenthesis out.
                var sb = new StringBuilder();
                //附件客户自定义设置表
                sb.Append("if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[P_fm_WebCusSetTab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t                          exec('create table P_fm_WebCusSetTab(\r\n\t                                id int identity primary key ,\r\n\t                                dllcoid varchar(100),\r\n                                    operatorId varchar(100),\r\n                                    viewType int --附件显示模式 0：视图，1：表格\r\n\r\n                                );')");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region 模板数据表
        [OnMethodExit]
        void UpdateTemplateTab()
        {
            try
            {
                var sb = new StringBuilder();
                // Creates T_TemplateData with an identity key and the varchar columns tplName,
                // cmpKey, moduleId, dataProvider and dataSource (8000 characters). Only the
                // table's existence is checked, so an existing table with other columns is not
                // reshaped.
                sb.Append("if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[T_TemplateData]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t                          exec('create table T_TemplateData(\r\n\t                                id int identity primary key ,\r\n\t                                tplName varchar(100),\r\n\t                                cmpKey varchar(100),\r\n\t                                moduleId varchar(100),\r\n\t                                dataProvider varchar(100),\r\n\t                                dataSource varchar(8000)\r\n\r\n                                );')");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region onTime智能分析
        [OnMethodExit]
        void UpdateBITab()
        {
            try
            {
                var sb = new StringBuilder();
                // Creates BI_TimeChangeList with a clustered primary key constraint,
                // PK_BI_TimeChangeList, on id when the table is missing. Every other column allows
                // NULL.
                sb.Append("if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[BI_TimeChangeList]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t                          exec('CREATE TABLE [dbo].[BI_TimeChangeList](\r\n\t                            [id] [int] IDENTITY(1,1) NOT NULL,\r\n\t                            [dllcoid] [varchar](100) NULL,\r\n\t                            [loadDll] [varchar](200) NULL,\r\n\t                            [title] [varchar](300) NULL,\r\n\t                            [desp] [varchar](1000) NULL,\r\n\t                            [showTime] [int] NULL,\r\n\t                            [showMode] [int] NULL,\r\n\t                            [refreshTime] [int] NULL,\r\n                             CONSTRAINT [PK_BI_TimeChangeList] PRIMARY KEY CLUSTERED \r\n                            (\r\n\t                            [id] ASC\r\n                            ))');");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region 系统错误信息表
        /// <summary>
        /// Creates P_ErrLogTab when it is missing. Otherwise the else block adds ErrMethod,
        /// ErrStack and ErrCode one at a time if absent, so an older table gains the columns that a
        /// fresh create already includes.
        /// </summary>
        [OnMethodExit]
        void UpdateErrInfoTab()
        {
            try
            {
                // Inside the exec literal, each run of four quotes collapses to two when exec
                // parses its argument, giving each default a quoted literal. AppendFormat
                // substitutes P_ErrLogTab only into the {0} slots of the col_length and alter
                // calls.
                var sb = new StringBuilder();
                //系统错误信息表
                sb.AppendFormat("if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_errlogtab]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n                                  exec('CREATE TABLE [dbo].[P_ErrLogTab](\r\n                                      [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,\r\n                                      [SubID] [int] NOT NULL default 0,\r\n                                      [ErrID] [real] NOT NULL default 0,\r\n                                      [Operator] [varchar](100) NOT NULL default '''',\r\n                                      [Operatedate] [datetime] NOT NULL default getdate(),\r\n                                      [Content] [varchar](500) NOT NULL default '''',\r\n                                      [ErrMethod] [varchar](100) NOT NULL default '''',\r\n                                      [ErrMsg] [varchar](8000) NOT NULL default '''',\r\n                                      [ErrStack] [varchar](8000) NOT NULL default '''',\r\n                                      [ErrCode] [varchar](100) NOT NULL default '''',\r\n                                      [MsgAsert] [varchar](500) NOT NULL default '''',\r\n                                      [MsgPic] [image] NOT NULL default '''',\r\n                                      [Ws] [varchar](30) NOT NULL default '''',\r\n                                      [ErrParam] [varchar](8000) NULL\r\n                                      ) \r\n                                  ');\r\n                                  else \r\n                                  begin\r\n\t                                  if col_length('{0}', 'ErrMethod ') is null \r\n\t                                     exec('alter table {0} add ErrMethod varchar(100);');\r\n\t                                  if col_length('{0}', 'ErrStack ') is null \r\n\t                                     exec('alter table {0} add ErrStack varchar(8000);');\r\n\t                                  if col_length('{0}', 'ErrCode ') is null \r\n\t                                     exec('alter table {0} add ErrCode varchar(100);');\r\n                                  end\r\n                        ", "P_ErrLogTab");
                // Every NOT NULL column in the created table has a default, so an insert may leave
                // any of them out. ErrParam is the only column declared NULL.
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region 微信绑定客户表
        /// <summary>
        /// Creates p_WxUserBindCustomer, which pairs an openId with a Coid and stores a CreateTime
        /// that defaults to getdate(). This happens only when sysobjects shows no such user table.
        /// </summary>
        [OnMethodExit]
        void UpdateWxBindCusTab()
        {
            try
            {
                // The format string contains no {0}, so the argument passed to AppendFormat does
                // not change the text. The table name appears in it literally.
                var sb = new StringBuilder();
                //微信绑定客户表
                sb.AppendFormat("if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[p_WxUserBindCustomer]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n                                  exec('CREATE TABLE [dbo].[p_WxUserBindCustomer](\r\n                                      [id] [int] PRIMARY KEY IDENTITY(1,1) NOT NULL,\r\n                                      [openId] varchar(50) NOT NULL,\r\n                                      [Coid] varchar(50) NOT NULL,\r\n                                      [CreateTime] [datetime] not null default getdate()\r\n                                      ) \r\n                                  ');\r\n                        ", "p_WxUserBindCustomer");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion

        #region 弹出式菜单双击执行
        [OnMethodExit]
        void UpdatePopupMenu()
        {
            try
            {
                // Adds the int columns dbclickevent and showtoolbar to p_systempopupmenu. Each has
                // its own col_length test, so either can be added without the other.
                var sb = new StringBuilder();
                //弹出式菜单双击执行
                sb.AppendFormat("if col_length('{0} ', 'dbclickevent') is null \r\n\t                          exec('alter table {0} add dbclickevent int;')\r\n                               if col_length('{0} ', 'showtoolbar') is null \r\n\t                          exec('alter table {0} add showtoolbar int;')", "p_systempopupmenu");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
        #region 弹出式菜单表增加模式字段
        /// <summary>
        /// Adds showMode to p_systempopupmenu. This method and the two after it each add one int
        /// column to the same table under its own guard, so they can run in any order.
        /// </summary>
        [OnMethodExit]
        void UpdatePopupMenu_210507()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendFormat("if col_length('{0} ', 'showMode') is null \r\n\t                          exec('alter table {0} add showMode int;')", "p_systempopupmenu");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        /// <summary>
        /// Adds the int column mergeExec to p_systempopupmenu when col_length finds no such column.
        /// </summary>
        [OnMethodExit]
        void UpdatePopupMenu_220720()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendFormat("if col_length('{0}', 'mergeExec') is null \r\n\t                          exec('alter table {0} add mergeExec int;')", "p_systempopupmenu");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        /// <summary>
        /// Adds the int column isCopy to p_systempopupmenu. No default is given, so existing rows
        /// hold NULL in the new column.
        /// </summary>
        [OnMethodExit]
        void UpdatePopupMenu_220812()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendFormat("if col_length('{0}', 'isCopy') is null \r\n\t                          exec('alter table {0} add isCopy int;')", "p_systempopupmenu");
                dbOperator.ExecuteNonQuery(sb.ToString(), true);
            }
            catch (Exception e)
            {
                throw;
            }//end catch
        }

        #endregion
    }
}
