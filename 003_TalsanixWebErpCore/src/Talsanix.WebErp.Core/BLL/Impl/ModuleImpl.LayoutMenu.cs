/*
 * Builds the page layout pieces for a module and checks attachment edit rights. CheckAttcAuthory
 * loads the current record through SetUpdateRow and then evaluates the module's attachment
 * condition against it. SetUpdateRow picks a query, runs it, and stores the first row on
 * module.Updrow. The query is MasterSql through DealQuerySql, or the popup button's dllpar8, or a
 * top-1 select on MasterTable. SetLeft builds a tree or grid side panel from the left-area config.
 * SetMain assembles the main grid from columns, cards, menus, buttons, store parameters and chart
 * config, with GetRightMenu and ConvertRightMenuSql turning menu rows into client objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// Overload that resolves the module from its id and then delegates, so it returns the same
        /// 1/0/2 codes as the module overload.
        /// </summary>
        public virtual int CheckAttcAuthory(string moduleId, string idValue)
        {
            try
            {
                var module = GetModule(moduleId);
                return CheckAttcAuthory(module, idValue);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// 验证是否有编辑附件权限,如果有返回1,如果没编辑权限但有查看权限返回0,否则返回2
        /// </summary>
        /// <param name="module"></param>
        /// <param name="idValue"></param>
        /// <returns></returns>
        public virtual int CheckAttcAuthory(ModuleBase module, string idValue)
        {
            try
            {
                // With no module or no condition configured, editing is allowed by default and 1
                // is returned without loading any row.
                if (module == null || string.IsNullOrEmpty(module.AttatchModifyCond)) return 1;
                // IdValue must be set before SetUpdateRow runs so that Updrow holds this record.
                // SetUpdateRow overwrites Updrow, leaving it null when no row is found.
                module.IdValue = idValue;
                SetUpdateRow(module, "", module.IdValue);

                var updRow = module.Updrow;
                if (string.IsNullOrEmpty(module.AttatchModifyCond)) return 1;
                // The condition is evaluated against the freshly loaded row, so its outcome
                // depends on that record's column values.
                object obj = util.EvalCond(module.AttatchModifyCond, updRow, null);
                // The 2 check runs first. A result whose integer value is 2 gives 2, otherwise a
                // true result gives 1 (edit) and anything else gives 0 (view only).
                return StructUtil.ToInt32(obj) == 2 ? 2 : StructUtil.ToBoolean(obj) ? 1 : 0;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// 设置当前行数据
        /// </summary>
        /// <param name="module"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        private BaseResponse SetUpdateRow(ModuleBase module, string sql, string idValue)
        {
            try
            {
                // success stays false unless a query was actually run, so callers can tell a
                // configuration problem from a loaded record.
                BaseResponse retObj = new BaseResponse();
                DataRow dr = null;

                if (module == null) return retObj;
                string mainSql = "";//主表明细datatable的sql   
                string masterSql = ""; //主表sql 
                Hashtable htHandlePms = null;
                // When a non-empty sql argument is passed it replaces MasterSql. The id goes to
                // DealQuerySql in a hashtable keyed by IdField.
                if (module is BaseModule && !string.IsNullOrEmpty(((BaseModule)module).MasterSql) && !string.IsNullOrEmpty(idValue))
                {
                    htHandlePms = new Hashtable { { module.IdField, idValue }, };
                    mainSql = DealQuerySql((string.IsNullOrEmpty(sql) ? ((BaseModule)module).MasterSql : sql), htHandlePms,module.LeftRecord, null, module.IdField, idValue, true, false, false);
                }
                else if (module is BillModule)
                {
                    // A bill module opened without an id but with a popup button uses the button's
                    // dllpar8 text directly as the query. DealQuerySql is not applied to it.
                    if (string.IsNullOrEmpty(idValue) && module.PopBtn != null)
                    {
                        mainSql = module.PopBtn.dllpar8;

                    }
                    else if (!string.IsNullOrEmpty(((BillModule)module).MasterSql) && !string.IsNullOrEmpty(idValue))
                    {
                        htHandlePms = new Hashtable { { module.IdField, idValue }, };
                        mainSql = DealQuerySql((string.IsNullOrEmpty(sql) ? ((BillModule)module).MasterSql : sql), htHandlePms, module.LeftRecord, null, module.IdField, idValue, true, false, false);
                    }
                }
                // The direct table query is built whenever a table and id exist. It is used either
                // as the only query or as the fallback below. Single quotes in the id are doubled,
                // e.g. O'Brien becomes 'O''Brien'.
                if (!string.IsNullOrEmpty(module.MasterTable) && !string.IsNullOrEmpty(idValue))
                {
                    masterSql = string.Format("select top 1 * from {0} where {1}='{2}'", module.MasterTable, module.IdField, idValue.Replace("'", "''"));
                }


                // When neither query could be built, the config error message is returned and
                // success stays false.
                if (string.IsNullOrEmpty(mainSql) && string.IsNullOrEmpty(masterSql))
                {
                    retObj.msg = string.Format(LanguageUtil.WrongMainCfg, "MasterTable Or MasterSql");
                    return retObj;
                }
                // A MasterSql-based query takes precedence over the plain table query.
                mainSql = string.IsNullOrEmpty(mainSql) ? masterSql : mainSql;

                try
                {
                    // Column names are lowercased, so later lookups such as MenuPrefix + "rtagid"
                    // must use lowercase names. Only the first row is kept.
                    dr =
                     (from r in DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(mainSql, true)).AsEnumerable()
                      select r).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // A failing query is only logged, so dr stays null and the fallback below can
                    // still try the table query.
                    LoggerHandler.Error(this,
                        "根据主表sql获取模块[" + module.ModuleId + "][" + idValue + "]行数据出错!", ex);
                }

                //说明主表列指定了主键，但是使用默认日期归档时，此时降级成使用主表查询兼容老版本
                if ((dr == null || dr.Table.Rows.Count > 1) && mainSql != masterSql &&
                    !string.IsNullOrEmpty(masterSql))
                {
                    // Errors in the fallback query are ignored, and dr keeps whatever the first
                    // query produced.
                    try
                    {
                        dr =
                          (from r in DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(masterSql, true)).AsEnumerable()
                           select r).FirstOrDefault();
                        mainSql = masterSql;
                    }
                    catch
                    {
                    }
                }
                // Updrow is assigned even when dr is null, clearing any row from an earlier call.
                module.Updrow = dr;
                // For bill modules opened from a popup button, the bill flag comes from the
                // prefixed rtagid column. For example, MenuPrefix "po_" reads column "po_rtagid".
                if (module is BillModule && module.PopBtn != null && dr != null)
                {
                    ((BillModule)module).BillFlag =
                        StructUtil.ToInt32(DataTableUtil.Get(module.Updrow, module.MenuPrefix +
                                                                            "rtagid"));
                }
                // success is true once a query ran, even if no row was found, so callers must
                // still check Updrow for null.
                retObj.success = true;
                return retObj;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// 设置左边区
        /// </summary>
        /// <param name="module"></param>
        private void SetLeft(BaseModule module)
        {
            try
            {
                // Only the first left-area config row is used. With no rows, Left and
                // LeftUnionField are left untouched.
                DataTable dtl = dataImpl.GetBaesModuleLeft(module.ModuleId);
                if (dtl.Rows.Count > 0)
                {
                    string title = dtl.Rows[0]["fieldcaption"]?.ToString() ?? "";
                    string unionField = (dtl.Rows[0]["fieldname"]?.ToString() ?? "").ToLower();
                    string fromKey = DataTableUtil.Get(dtl.Rows[0], "fromkey", "")?.ToString() ?? "";
                    string displayMember = (DataTableUtil.Get(dtl.Rows[0], "displaymember", "")?.ToString() ?? "").ToLower();
                    string valueMember = (DataTableUtil.Get(dtl.Rows[0], "valuemember", "")?.ToString() ?? "").ToLower();
                    string detailId = DataTableUtil.Get(dtl.Rows[0], "detailid", "")?.ToString() ?? "";
                    // LeftUnionField is set before the MenuType switch, so it is filled even for
                    // menu types that build no panel.
                    module.LeftUnionField = unionField;
                    // Menu types 1 and 3 get a tree whose parent link is the "pid" column. Width
                    // falls back to 200 when LeftWidth is null.
                    if (module.MenuType == 1 || module.MenuType == 3)
                    {
                        module.Left =
                       new TreePanel
                       {
                           title = title,
                           displayField = displayMember,
                           valueField = valueMember,
                           parentValueField = "pid",
                           width = module.LeftWidth ?? 200,
                           store = new DataStore { extraParams = new { page_fromkey = detailId } },
                       };
                    }
                    else if (module.MenuType == 2)
                    {
                        // Passing null means right-menu items flagged toBar = 2 are not collected
                        // for the left grid, because GetRightMenu skips the add when the list is
                        // null.
                        List<object> rbarItmes = null;
                        module.Left =
                            new GridPanel
                            {
                                title = title,
                                width = module.LeftWidth??200,
                                IdField = valueMember,
                                displayField = displayMember,
                                TbarItems = GetCondition(fromKey + "_Cond"),
                                RightMenu = GetRightMenu(fromKey,0, ref rbarItmes),
                                columns = GetFieldColumns(module.ModuleId, detailId),
                                store = new DataStore { extraParams = new { page_fromkey = detailId } }
                            };
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// 设置主区
        /// </summary>
        /// <param name="module"></param>
        private void SetMain(BaseModule module)
        {
            try
            {
                // shei is never changed here, so SHeight is always 0.
                int shei = 0;
                object mobileCards = null;
                var columns = GetColumns(module.ModuleId, module.SelfEdit);
                List<Component> cardCols = null;
                // Card data is built for card modules when not IsWindowsDirver and the mobile
                // template is not disabled, or whenever WindowsDirver is set.
                if ((module.IsCard && !IsWindowsDirver && !module.DisMobileTpl) || WindowsDirver)
                {
                    mobileCards = GetModuleCardGroup(module.ModuleId, true, true, 0, WindowsDirver && module.WebCardTpl != true);

                    ////老版本兼容转换 
                    if (!IsWindowsDirver && (mobileCards == null || ((IList)mobileCards).Count == 0))
                    {
                        // When no card group is configured and not IsWindowsDirver, cards are
                        // converted from the older mobile-column config.
                        mobileCards = ConvertOldMobileCard(dataImpl.GetMobileColumns(module.ModuleId));
                    }

                    // Card columns come from the current user's saved sort columns.
                    DataTable dtrc = dataImpl.GetSortColumns(module.ModuleId, user.UserId, user.UserName);
                    cardCols = (from DataRow row in dtrc.Rows select new RowColumn(row,false,util)).ToList<Component>();
                }



                // With a detail module and a MainModifyFields list, every row column is made
                // read-only and then only the listed fields are re-enabled.
                if (!string.IsNullOrEmpty(module.MainModifyFields ?? "") && module.DetailModule != null)
                {
                    LoggerHandler.Info(this, "存在明细Moduleid=" + module.ModuleId + "deailid:" + module.detailId + "modify:" + module.MainModifyFields);
                    foreach (Component component in columns)
                    {
                        if (component is RowColumn)
                        {
                            ((RowColumn)component).editable = false;
                            var fieldName = ((RowColumn)component).dataIndex;
                            // The list is lowercased and wrapped in commas so whole names match.
                            // For example, "Qty,Price" becomes ",qty,price,", which contains
                            // ",qty," but not ",q,". dataIndex itself is not lowercased.
                            if ((string.Format(",{0},", module.MainModifyFields.ToLower())).IndexOf("," + fieldName + ",") > -1)
                                ((RowColumn)component).editable = true;
                        }
                    }
                }
                List<object> rbarItmes = new List<object>();
                // Right-menu entries use the "toolClick" handler here, and entries flagged toBar =
                // 2 are copied into rbarItmes.
                var menuRight = GetRightMenu(module.ModuleId, 0, ref rbarItmes, "toolClick");
                IList<Component> bBars = GetMainGridBtns(module);

                List<object> bbarItmes = new List<object>(); //因为右键菜单也是相同的bbar列表，客户端要在bar中移除右键菜单项，所以添加新变量区分出工具条和右键
                // Toolbar buttons come first and the promoted right-menu entries follow them.
                bbarItmes.AddRange(bBars);
                bbarItmes.AddRange(rbarItmes);
                GridPanel mainGrid =
                     new GridPanel
                     {
                         PageAble = module.PageAble,
                         TbarItems = GetCondition(module.CondKey),
                         SHeight = shei,
                         RightMenu = menuRight,
                         BbarItems = bbarItmes,
                         columns = columns,
                         CardColumns = cardCols,
                         MobileCards = mobileCards,
                         NoGridLine = module.NoGridLine,
                         hideColumnHeader = module.HideColumnHeader,
                         rowNumberer =module.NoRownumber != true,
                         store = new DataStore { extraParams = new { page_fromkey = module.ModuleId, detailid = module.detailId }, ApiSuccVal = module.ApiSuccVal, ApiSuccNode = module.ApiSuccNode, ApiDataNode = module.ApiDataNode, }
                     };
                // A MasterSql that starts with "http" is treated as a remote data URL for the grid
                // store rather than as SQL.
                if (!string.IsNullOrEmpty(module.MasterSql) && module.MasterSql.Trim().StartsWith("http"))
                {
                    mainGrid.store.url = module.MasterSql;
                }

                // Chart config is loaded when the module is marked as a chart, has no columns, or
                // has no MasterTable.
                if (module.IsChart || columns == null || columns.Count == 0 || string.IsNullOrEmpty(module.MasterTable))
                {
                    DataTable dtChart = dataImpl.GetChartCfg(module.Fromkey);
                    mainGrid.ChartCfg = (from DataRow chartr in dtChart.AsEnumerable() select new Chart(chartr)).ToList<Component>();
                    // IsChart is only ever switched on here, never reset to false.
                    if (dtChart.Rows.Count > 0) module.IsChart = true; //设置为统计图
                }
                module.Main = mainGrid;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds one client object per configured menu row for the given key and menu type, and
        /// returns the whole list. Rows with toBar = 2 are also appended to bbarItmes when that
        /// list is not null.
        /// </summary>
        public object GetRightMenu(string fromkey,int menutype, ref List<object> bbarItmes, string menuhandler = "rightclick")
        {
            try
            {
                // blMerge is shared across rows but is reassigned by getRightMenuMergePms for each
                // row before hasMerge reads it.
                bool blMerge = false;
                IList<object> lst = new List<object>();

                // Each config row becomes one anonymous menu object, and the client reads the
                // property names built below.
                foreach (DataRow r in GetRightMenuRows(fromkey, menutype).Rows)
                {

                    // Anonymous-object members are evaluated in order, so mergePms runs before
                    // hasMerge and hasMerge reflects the current row.
                    var menu = new
                                   {
                                       orderid = r["orderid"],
                                       id = StructUtil.ToInt32(r["id"]),
                                       text = r["menucaption"]?.ToString() ?? "",
                                       cond = ConvertRightMenuSql((r["menuCond"]?.ToString() ?? "")),
                                       actiontype = StructUtil.ToInt32(r["actiontype"]),
                                       library = StructUtil.ToInt32(r["actiontype"]) == 8 ? (r["library"]?.ToString() ?? "").ToLower() : "",
                                       dllparms = StructUtil.ToInt32(r["actiontype"]) == 8 ? new
                                       {
                                           param1 = r["param1"] ?.ToString() ?? "",
                                           param2 = r["param2"]?.ToString() ?? "",
                                           param3 = r["param3"]?.ToString() ?? "",
                                           param4 = r["param4"]?.ToString() ?? "",
                                           param5 = r["param5"]?.ToString() ?? "",
                                           param6 = r["param6"]?.ToString() ?? "",
                                           param7 = r["param7"]?.ToString() ?? "",
                                           param8 = r["param8"]?.ToString() ?? "",
                                           param9 = r["param9"]?.ToString() ?? "",
                                           param10 = r["param10"]?.ToString() ?? ""
                                       } : null,
                                       menuHandler = menuhandler,
                                       beforeMsg = PublicUtil.ReqSqlPms(null, null, r["beforemsg"]?.ToString() ?? "", PmType.Auto, user),
                                       onQueryClick = StructUtil.ToBoolean(r["dbclick"]) ? "rowdbclick" : null,
                                       refresh = StructUtil.ToInt32(r["refresh"]),
                                       multi = StructUtil.ToBoolean(r["multi"]),
                                       toBar = StructUtil.ToInt32(r["toBar"]),
                                       merge = StructUtil.ToBoolean(r["merge"]),
                                       icon = r["icon"]?.ToString() ?? "",
                                       beforeTab = r["beforeTab"]?.ToString() ?? "",
                                       write = !StructUtil.ToBoolean(r["notRec"]),
                                       mergePms = getRightMenuMergePms(r, out blMerge),
                                       hasMerge = blMerge,
                                       disabletype = StructUtil.ToInt32(r["disabletype"]),
                                       copy = StructUtil.ToBoolean(DataTableUtil.Get(r, "isCopy", null)),
                                       countSql = !String.IsNullOrEmpty((DataTableUtil.Get(r, "countSql", null)?.ToString() ??"")),
                                       mrpClick= StructUtil.ToBoolean(DataTableUtil.Get(r, "isMrpClickBtn", null))
                                   };
                    // Every row is added to the returned list, including rows that are also
                    // promoted to the toolbar.
                    lst.Add(menu);
                    //右菜单转到独立工具条
                    if (bbarItmes != null && StructUtil.ToInt32(r["toBar"]) == 2)
                    {
                        bbarItmes.Add(menu);
                    }
                }
                return lst;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Turns a menu condition into client code. User and request parameters are substituted
        /// first, then the result is either evaluated as a variable or converted by SqlToCode.
        /// </summary>
        public string ConvertRightMenuSql(string res)
        {
            try
            {
                res = PublicUtil.ReqSqlPms(null, null, res, PmType.Auto, user);
                // Text starting with "@" and containing no {…} placeholder is evaluated once on
                // the server. For example, "@flag" becomes "1=1" when its value is true and "1!=1"
                // otherwise.
                if (res.StartsWith("@") && !Regex.IsMatch(res, "\\{(.*?)\\}"))
                    return StructUtil.ToBoolean(util.GetDefaultValue(res, null)) ? "1=1" : "1!=1"; //变量模式 使用当前真假
                // A null result from SqlToCode becomes an empty string, so the menu object always
                // carries a string condition.
                return PublicUtil.SqlToCode(res) ?? "";
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
