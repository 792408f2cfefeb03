/*
 * Turns module detail configuration rows into UI component descriptors, and builds toolbar buttons
 * and menu parameter lists for the same module screens. GetOneModelDetail reads one detail row and
 * collects its settings in a Hashtable of extra values. It then picks the component by detailType:
 * a grid or a union-module container for 0 and 4, a chart container for 1, an iframe or map panel
 * for 2, a container for 3, and null for any other value. GetModelDetails runs it over every
 * detail row found for the module's fromkey and the current user, keeping the non-null results.
 * getRightMenuMergePms pulls the brace placeholders out of a menu row and drops the login and
 * location ones, and GetMainGridBtns maps the module's permission flags to buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl
    {
        /// <summary>
        /// 获取单个业务模块的明细
        /// </summary>
        /// <param name="row"></param>
        /// <param name="module"></param>
        /// <param name="isAttc">true 显示审核信息明细， false 获取业务模块明细</param>
        /// <returns></returns>
        public virtual Component GetOneModelDetail(DataRow row, ModuleBase module, Hashtable elseValueHS = null,bool isAttc=false)
        {
            // The table is not copied, so entries added here go into the caller's table, and that
            // same table becomes ElseValue on the returned component. Keys the caller supplies win
            // over the row values in the ContainsKey guards below. The later plain Add calls
            // (tabTitle, autoRefresh, unionField, unionParentField, isAttc, columns, src) throw
            // ArgumentException if the caller already supplied that key.
            if (elseValueHS == null) { elseValueHS = new Hashtable(); }
            // Appending an empty string turns each column value into a string, so a null value
            // becomes empty rather than throwing.
            var detailId = (row.Get("id", null) + "");
            var detailSql = (row.Get("detailsql", null) + "").Trim();
            // detailType picks the branch further down: 0 or 4 grid, 1 chart, 2 extended panel, 3
            // container, and anything else returns null.
            var detailtype = (row.Get("detailType", null) + "").ToInt32();

            var fromkey = (row.Get("fromkey", null) + "");
            var detailname = (row.Get("detailname", null) + "");
            var isrefresh = row.Get("refresh", null).ToBoolean();
            var unionModule = (row.Get("unionmodule", null) + "").Trim();
            var unionField = (row.Get("unionfield", null) + "");
            var library = row.Get("library", null) + "";
            var displayMode = row.Get("displayMode", null).ToInt32();
            var addShowMode = row.Get("addShowMode", null).ToInt32();
            var addVisible = row.Get("addVisible", null).ToInt32();
            var noGridLine = row.Get("noGridLine", null).ToBoolean();
            var noRownumber = row.Get("noRownumber", null).ToBoolean();
            var hideColumnHeader = row.Get("hideColumnHeader", null).ToBoolean();
            var isDrag = row.Get("isDrag", null).ToBoolean();
            // When unionparentfield is empty, the module's IdField is used as the parent key that
            // detail rows link to.
            var unionParentField = !string.IsNullOrEmpty(row.Get("unionparentfield", null) + "") ? (row.Get("unionparentfield", null) + "") : module.IdField;
            var displayRows = (row.Get("displayRows", null) + "").ToInt32();
            var orderid = (row.Get("orderid", null) + "").ToInt32();
            var defaultActive = row.Get("defaultItem", null).ToBoolean();
            // visibleCond is the tab-level condition. The three fieldCond/disableField pairs below
            // are each run through the same ReqSqlPms and SqlToCode conversion and are later
            // packed together under the fieldCond key.
            var visibleCond = PublicUtil.SqlToCode(PublicUtil.ReqSqlPms(null,null,(row.Get("visibleCond", null) + ""), PmType.非Sql语句, null));

            var visiblecond = PublicUtil.SqlToCode(PublicUtil.ReqSqlPms(null, null, (row.Get("fieldCond", null) + ""), PmType.非Sql语句, null));
            var disablefield = (row.Get("disableField", null) + "");
            var visiblecond1 = PublicUtil.SqlToCode(PublicUtil.ReqSqlPms(null, null, (row.Get("fieldCond1", null) + ""), PmType.非Sql语句, null));
            var disablefield1 = (row.Get("disableField1", null) + "");
            var visiblecond2 = PublicUtil.SqlToCode(PublicUtil.ReqSqlPms(null, null, (row.Get("fieldCond2", null) + ""), PmType.非Sql语句, null));
            var disablefield2 = (row.Get("disableField2", null) + "");
            var defbandHeight = (row.Get("bandHeight", null) + "");
            var defbandWidth = (row.Get("bandWidth", null) + "");
            //新插件逻辑
            object mobileCards =null;
            // Set only through the out parameter of ConvertToModuleName; it also decides whether
            // QueryPms is filled in the union-module branch.
            var libaryMenuCfg = false;
            if (!string.IsNullOrEmpty(library))
            {
                // When the converted library counts as menu configuration, it is parsed by
                // UrlToDllInfo. Its xtype and moduleid replace library and unionModule, and every
                // entry is copied into elseValueHS. Because this copy happens before the
                // ContainsKey guards, a dllInfo entry such as displayMode overrides the row's own
                // value.
                library = SystemMenu.ConvertToModuleName(library,0,out libaryMenuCfg);
                if (libaryMenuCfg)
                {
                    var dllInfo = PublicUtil.UrlToDllInfo(library);
                    if (dllInfo != null)
                    {
                        library = dllInfo["xtype"];
                        unionModule = dllInfo["moduleid"];
                        foreach (var kv in dllInfo)
                        {
                            elseValueHS[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            // Card groups are loaded only for BaseModule instances flagged IsCard; for every other
            // module mobileCards stays null.
            if (module is BaseModule && ((BaseModule) module).IsCard)//切片模块
            {
                mobileCards =GetModuleCardGroup(module.ModuleId, false, true, detailId.ToInt32());
            }
            // Stored as s (tab condition) and f, an array of three {m condition, d disable field}
            // objects, in the fixed order fieldCond, fieldCond1, fieldCond2.
            if (!elseValueHS.ContainsKey("fieldCond")) elseValueHS.Add("fieldCond", new
            {
                s = visibleCond,
                f = new object[]
                {
                    new {m = visiblecond, d = disablefield},
                    new {m = visiblecond1, d = disablefield1},
                    new {m = visiblecond2, d = disablefield2}
                }
            });
            if (!elseValueHS.ContainsKey("defaultActive")) elseValueHS.Add("defaultActive", defaultActive);
            if (!elseValueHS.ContainsKey("detailId")) elseValueHS.Add("detailId", detailId);
            if (!elseValueHS.ContainsKey("orderId")) elseValueHS.Add("orderId", orderid);
            if (!elseValueHS.ContainsKey("displayMode")) elseValueHS.Add("displayMode", displayMode);
            if (!elseValueHS.ContainsKey("addShowMode")) elseValueHS.Add("addShowMode", addShowMode);
            if (!elseValueHS.ContainsKey("addVisible")) elseValueHS.Add("addVisible", addVisible);
            // Band height and width are stored only when the row gives a non-empty value, so the
            // client default applies otherwise.
            if (!elseValueHS.ContainsKey("bandHeight") && !string.IsNullOrEmpty(defbandHeight)) elseValueHS.Add("bandHeight", defbandHeight);//报表区域高度
            if (!elseValueHS.ContainsKey("bandWidth") && !string.IsNullOrEmpty(defbandWidth)) elseValueHS.Add("bandWidth", defbandWidth);//报表区域宽度
            if (!elseValueHS.ContainsKey("dType")) elseValueHS.Add("dType", detailtype);
            if (!elseValueHS.ContainsKey("isDrag")) elseValueHS.Add("isDrag", isDrag);

            // With isAttc the columns come from the audit-info column set for this detail id;
            // otherwise they come from the base detail columns of fromkey.
            IList<Component> columns = isAttc ? ToColumns(dataImpl.GetAuditInfoDetailColumns(detailId), false, null) : GetBaseDetailColumns(fromkey);
            if (detailtype == 0 || detailtype == 4)//表格
            {
                if (string.IsNullOrEmpty(unionModule))
                {
                    // Only the braces are removed from the link fields, so "{parentid}" becomes
                    // "parentid".
                    elseValueHS.Add("tabTitle", detailname);
                    elseValueHS.Add("autoRefresh", isrefresh);
                    elseValueHS.Add("unionField", unionField.Replace("{", "").Replace("}", ""));
                    elseValueHS.Add("unionParentField", unionParentField.Replace("{", "").Replace("}", ""));
                    List<object> rightMenus = null;
                    // The grid uses the first column's name as its IdField, or an empty string
                    // when there are no columns. Its store is sent the detail id and module id so
                    // it can fetch the rows.
                    return new GridPanel
                    {
                        xtype = String.IsNullOrEmpty(library) ? "PubModule.DetailGrid" : library,
                        title = row["detailName"] + "",
                        RightMenu = GetRightMenu(fromkey, 0, ref rightMenus, "rightclick"),
                        columns = columns,
                        IdField=columns.FirstOrDefault()!=null?(columns.FirstOrDefault() as Field).name:"",
                        NoGridLine = noGridLine,
                        rowNumberer = !noRownumber,
                        hideColumnHeader=hideColumnHeader,
                        store = new DataStore() { xtype = "PubModule.Store.DetailGrid", extraParams = new { detailId, moduleId = module.ModuleId } },
                        ElseValue = elseValueHS,
                        PageAble = true,
                        MobileCards = mobileCards,
                        displayRows = displayRows
                    };
                }
                else
                {
                    // With a union module, the detail becomes a container hosting that module. It
                    // carries this module as ParentModuleId, and QueryPms receives the same
                    // extra-values table only when library came from menu configuration.
                    elseValueHS.Add("autoRefresh", isrefresh);
                    elseValueHS.Add("isAttc", isAttc);
                    elseValueHS.Add("unionField", unionField.Replace("{", "").Replace("}", ""));
                    elseValueHS.Add("unionParentField", unionParentField.Replace("{", "").Replace("}", ""));
                    return new MContainer
                    {
                        mXtype = library,
                        title = detailname,
                        ModuleId = unionModule,
                        DetailId = detailId,
                        ParentModuleId = module.ModuleId,
                        ElseValue = elseValueHS,
                        MobileCards = mobileCards,
                        QueryPms = libaryMenuCfg ? elseValueHS:null
                    };
                }
            }
            // Chart settings come from this detail's fromkey, or from the union module's fromkey
            // when one is set. If GetBaseModule finds no module, chartr stays null and ChartCfg
            // ends up null.
            if (detailtype == 1)//图表
            {
                
                DataTable chartr = null;
                if (string.IsNullOrEmpty(unionModule))
                {
                    chartr = dataImpl.GetChartCfg(fromkey);
                }
                else
                {
                    var module2 = GetBaseModule(unionModule, MenuId);
                    chartr = module2 != null ? dataImpl.GetChartCfg(module2.Fromkey) : null;
                }
                // Each chart configuration row is wrapped in a Chart and cast to Component, so the
                // list can be assigned to ChartCfg.
                var chartCfgs = chartr == null ? null : chartr.AsEnumerable().Select(chart => new Chart(chart)).ToList().ConvertAll(c => (Component)c);
                elseValueHS.Add("columns", columns);
                elseValueHS.Add("tabTitle", detailname);
                elseValueHS.Add("autoRefresh", isrefresh);
                List<object> rightMenus = null;
                var chartPanel = new ChartContainer
                {
                    title = detailname,
                    DetailId = detailId,
                    ModuleId = module.ModuleId,
                    RightMenu = GetRightMenu(fromkey, 0, ref rightMenus, "rightclick"),
                    ElseValue = elseValueHS,
                    displayRows = displayRows,
                    ChartCfg = chartCfgs
                  
                };
                // The xtype is overridden only when a library is configured; otherwise the
                // ChartContainer keeps its own default.
                if (!string.IsNullOrEmpty(library))
                {
                    chartPanel.xtype = library;
                }
                return chartPanel;
            }
            if (detailtype == 2)//扩展panel
            {
                elseValueHS.Add("tabTitle", detailname);
                elseValueHS.Add("autoRefresh", isrefresh);
                // An ordinal match on ".html" anywhere in detailSql marks it as a page address.
                // The address's placeholders are resolved against module.Updrow and the current
                // user before it goes to the iframe as src.
                if (detailSql.IndexOf(".html", StringComparison.Ordinal) > -1)
                {
                    elseValueHS.Add("src", PublicUtil.ReqSqlPmsByRow(module.Updrow, null, detailSql, PmType.非Sql语句, user));
                    return new Panel()
                    {
                        xtype = "PubModule.IFramePanel",
                        title = row["detailName"] + "",
                        ElseValue = elseValueHS
                    };
                }
                else
                {
                    // A detailSql without ".html" produces a grid with xtype "map". It uses the
                    // same detail-id/module-id store parameters as the table branch but a
                    // different store xtype.
                    return new GridPanel
                    {
                        xtype = "map",
                        title = row["detailName"] + "",
                        store = new DataStore() { xtype = "PubModule.DetailGrid", extraParams = new { detailId, moduleId = module.ModuleId } },
                        ElseValue = elseValueHS,
                        MobileCards = mobileCards,
                    };
                }
            }
            if (detailtype == 3)//MContainer
            {
                // The container receives the detail's columns through the extra values, since
                // MContainer has no columns property set here.
                elseValueHS.Add("columns", columns);
                return new MContainer
                {
                    xtype = string.IsNullOrEmpty(library) ? "MContainer" : library,
                    title = row["detailName"] + "",
                    DetailId = detailId,
                    ModuleId = module.ModuleId,
                    ElseValue = elseValueHS
                };
            }

            // Unknown detailType values yield null, and GetModelDetails leaves those out of its
            // list.
            return null;
        }

        /// <summary>
        /// 获取表格结构
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public virtual object GetModelDetails(BaseModule module)
        {
            var list = new List<Component>();
            // Detail rows are fetched for the module's fromkey together with the current user's id
            // and name, and components are built in the order the rows come back. No extra values
            // are passed, so each call starts with a fresh table.
            var dt = dataImpl.GetBaesModuleDetails(module.Fromkey, user.UserId, user.UserName);
            foreach (DataRow tabInfo in dt.Rows)
            {
                var detail = GetOneModelDetail(tabInfo, module);
                if (detail != null)
                {
                    list.Add(detail);
                }
            }
            return list;
        }

        /// <summary>
        /// 获取菜单动作中需要合并的参数名（去掉登录信息和地址参数）
        /// </summary>
        /// <param name="menuRow"></param>
        /// <param name="hasAddress">动作中是否含有地址或经纬度参数</param>
        /// <returns></returns>
        private List<string> getRightMenuMergePms(DataRow menuRow, out bool hasAddress)
        {
            hasAddress = false;
            // A null row returns null with hasAddress false, so callers must check for null before
            // using the list.
            if (menuRow == null) return null;
           // The action and param1 to param10 are joined into one string so one scan finds the
           // placeholders in all eleven columns.
           var action = new StringBuilder();
            action.Append(menuRow["action"]);
            action.Append(menuRow["param1"]);
            action.Append(menuRow["param2"]);
            action.Append(menuRow["param3"]);
            action.Append(menuRow["param4"]);
            action.Append(menuRow["param5"]);
            action.Append(menuRow["param6"]);
            action.Append(menuRow["param7"]);
            action.Append(menuRow["param8"]);
            action.Append(menuRow["param9"]);
            action.Append(menuRow["param10"]);
            // Lower-casing the text lets the placeholder names below be matched in lower case
            // only.
            var pms = PublicUtil.GetParamValue(action.ToString().ToLower());
            // hasAddress is computed before the location placeholders are removed, because the
            // removal below would hide them.
            hasAddress = pms.Contains("{mapaddress}") || pms.Contains("{latitude}")||pms.Contains("{longitude}");
            // Login, server, password and location placeholders are dropped, leaving only the
            // parameters that need to be merged from elsewhere.
            pms.Remove("{loginname}");
            pms.Remove("{loginid}");
            pms.Remove("{logintype}");
            pms.Remove("{serverid}");
            pms.Remove("{loginclientid}");
            pms.Remove("{password}");
            pms.Remove("{mapaddress}");
            pms.Remove("{latitude}");
            pms.Remove("{longitude}");
            
            // Braces are removed from what remains, so "{customerid}" becomes "customerid".
            return pms.Select(nm => nm.Replace("{", "").Replace("}", "")).ToList();
        }

        /// <summary>
        /// 获取主表格按钮
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        private IList<Component> GetMainGridBtns(BaseModule module)
        {
            var btns = new List<Component>();
            // Add, update, delete, save and apply buttons are left out for report modules; a
            // configured caption replaces the default text when it is not null.
            if (module.AddAble && !module.IsReport) btns.Add(new Button { RecordCond = module.AddCond, text = module.addText ?? "新增", handler = "Add", cls = "toolbar-add", iconCls = "icon-add" });
            if (module.UpdateAble && !module.IsReport) btns.Add(new Button { RecordCond = module.UpdateCond, text = module.modifyText ?? "修改", handler = "Update", cls = "toolbar-edit", iconCls = "icon-edit" });
            if (module.DeleteAble && !module.IsReport) btns.Add(new Button { RecordCond = module.DeleteCond, text = module.delText ?? "删除", handler = "Delete", cls = "toolbar-remove", iconCls = "icon-remove" });
            // Save appears when the module allows either in-place editing or import.
            if ((module.SelfEdit || module.ImportAble) && !module.IsReport) btns.Add(new Button { text = module.saveText ?? "保存", handler = "Save", cls = "toolbar-save", iconCls = "icon-save" });
            // The apply button's record condition is built from the menu prefix. For example,
            // prefix "so_" gives "{so_affirmer}=='0'", so only records not yet confirmed enable
            // it.
            if (module.ApplyAble && !module.IsReport) btns.Add(new Button { text = module.applyText ?? "提交", RecordCond = "{" + module.MenuPrefix + "affirmer}=='0'", handler = "Apply", cls = "toolbar-save", iconCls = "icon-save" });
            // Import, export and print are added only when IsWindowsDirver is true. Batch download
            // depends on its own flag alone.
            if (module.ImportAble && IsWindowsDirver) btns.Add(new Button { text = "导入", handler = "Import", cls = "toolbar-undo", iconCls = "icon-undo" });
            if (module.ExportAble && IsWindowsDirver) btns.Add(new Button { text = "导出", handler = "Export", cls = "toolbar-redo", iconCls = "icon-redo" });
            if (module.BatchDownloadAble) btns.Add(new Button { text = "批量下载", handler = "BatchDownload", cls = "toolbar-batchdownload", iconCls = "icon-download" });
            if (!string.IsNullOrEmpty(module.PrintFile) && IsWindowsDirver)
                btns.Add(new Button { text = "打印", menu = module.PrintFile.Split('|').Select(pf => new { text = pf, value = pf.Split('.').First(), handler = "Print" }).ToList(), iconCls = "icon-print" });
            if (btns.Count > 0)
            {
                // A "tbfill" item is put first only when at least one button exists, so a module
                // with no permissions gets an empty list.
                btns.Insert(0, new Button { xtype = "tbfill" });
            }
            return btns;
        }
       
    }
}
