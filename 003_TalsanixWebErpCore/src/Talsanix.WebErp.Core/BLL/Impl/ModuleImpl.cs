/*
 * Loads module definitions for the web ERP and fills them with the settings a page needs before it
 * opens. GetModule tries the list-style base module first and falls back to the bill module.
 * GetModuleIniParams builds on GetBaseModule and GetBaseDetailModuel, then fills main, left and
 * detail data through SetMain, SetLeft and GetModelDetails and writes a system log entry.
 * GetModuleCfgs builds a module's tab list from rows the current user has rights to, ordered by
 * the requested ids. All data access goes through the inherited dataImpl, and permission checks
 * use the inherited user and util.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Log;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Aspect;
using Talsanix.WebErp.Core.BLL.Impl.ADO;
using Talsanix.WebErp.Core.BLL.Data;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 模块业务-常规业务类
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 推送接口
        private IPush _pushImpl;
        private IPush pushImpl
        {
            // The push implementation is created on first read and then reused for the life of
            // this instance.
            get { return _pushImpl ?? (_pushImpl = new PushImpl()); }
        }
        #endregion

        private static Dictionary<string, bool> TaskModuleCondCache = new Dictionary<string, bool>();

        #region 构造函数
        public ModuleImpl() { }
        /// <summary>
        /// Chains to the parameterless constructor, then replaces the inherited data access object
        /// with the one supplied.
        /// </summary>
        public ModuleImpl(DataImpl dataImpl)
            : this()
        {
            this.dataImpl = dataImpl;
        }
        #endregion

        #region SQL参数编码转换
        /// <summary>
        /// sql参数编码转换
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, e.g.
            // O'Neil becomes O''Neil; null becomes an empty string.
            return (value ?? "").Replace("'", "''");
        }
        #endregion

        #region 事件钩拦
        /// <summary>
        /// Every instance reads the same ModuleEventImpl.Instance, so event hooks are shared rather
        /// than per request.
        /// </summary>
        private static ModuleEventImpl eventHandler { get { return ModuleEventImpl.Instance; } }

        #endregion

        /// <summary>
        /// 取自定义模块
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <returns></returns>
        public ModuleBase GetModule(string moduleCode)
        {
            ModuleBase module = null;
            // The base module is used only when dataImpl classes the code as a base module and the
            // lookup returns a row; otherwise the bill module is returned, which may itself be
            // null.
            if (dataImpl.IsBaseModule(moduleCode) && (module = GetBaseModule(moduleCode, MenuId))!=null)
            {
                return module;
            }
            return GetBillModule(moduleCode, MenuId);
        }

        /// <summary>
        /// 获取列表模块
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="menuId"></param>
        /// <returns></returns>
        public BaseModule GetBaseModule(string moduleCode, string menuId)
        {
            BaseModule module = null;

            DataTable table = dataImpl.GetBaseModule(moduleCode, menuId);
            if (table != null && table.Rows.Count > 0)
            {
                // Only the first returned row is used; further rows are ignored.
                module = new BaseModule(table.Rows[0]);

                #region 数据权限设置
                string leftUnionField = "", sql = "";
                bool isSpecModule = false;
                // The id field is looked up only when the row leaves it empty. When it is preset,
                // the out values keep their defaults, so LeftUnionField and LeftUnionFieldSql
                // become empty and IsSpecModule false on the lines below.
                module.IdField = string.IsNullOrEmpty(module.IdField) ? dataImpl.GetModuleIdField("", module.ModuleId, module.MasterTable, out leftUnionField, out isSpecModule, out sql) : module.IdField;
                module.IsSpecModule = isSpecModule;
                module.LeftUnionField = leftUnionField;
                module.LeftUnionFieldSql = sql;
                // The module counts as applicable for approval when at least one flow step exists
                // for its code.
                module.ApplyAble = dataImpl.GetFlowStepCount(moduleCode, true) > 0;
                #endregion
                // OperAble is set only when menuId converts to a positive integer. The converted
                // number is turned back into a string for the check, and full rights are required,
                // shown by the exact result "AllPurview".
                if (!string.IsNullOrEmpty(menuId) && StructUtil.ToInt32(menuId) > 0)
                {
                    module.OperAble = util.CheckPurview(user.PurviewStr, StructUtil.ToInt32(menuId).ToString()) == "AllPurview";
                }
            }
            return module;
        }

        /// <summary>
        /// 取功能模块
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public BaseDetailModule GetBaseDetailModuel(int id,bool isAuditAttc=false)
        {
            // Audit attachment details and ordinary detail modules come from different queries,
            // but both are read as a single BaseDetailModule row.
            DataTable table = isAuditAttc? dataImpl.GetAuditInfoDetails("", "", id) : dataImpl.GetBaseDetailModuel(null, id.ToString());
            if (table.Rows.Count > 0)
            {
                var entity = new BaseDetailModule(table.Rows.Cast<DataRow>().FirstOrDefault());
                // The id field is resolved only for ordinary details. The other out values are
                // discarded here, and the module's UnionKey is passed as the first argument.
                if (!isAuditAttc)
                {
                    string leftUnionField = "", leftUnionFieldSql = "";
                    bool isSpecModule = false;
                    entity.IdField = dataImpl.GetModuleIdField(entity.UnionKey, entity.ModuleId, entity.MasterTable, out leftUnionField, out isSpecModule, out leftUnionFieldSql);

                }
                return entity;
            }
            return null;
        }


        /// <summary>
        /// 取初始化JS参数
        /// </summary>
        /// <returns></returns>
        public virtual object GetModuleDetailParams(int detailId)
        {
            return null;
        }

        /// <summary>
        /// Builds a complete page module; returns null when GetBaseModule finds nothing, in which
        /// case no data is loaded and nothing is logged.
        /// </summary>
        public virtual BaseModule GetModuleIniParams(string moduleId, string menuid, string targetModuleId, string detailId = "", bool isCard = false, bool isChart = false, string mFields = null, bool atts = false,bool? loadDetail=null,bool? loadLeft=null,bool isAttc=false,bool isMrp=false)
        {
            BaseModule module = null;
            module = GetBaseModule(moduleId, menuid);
            if (module != null)
            {
                module.IsCard = isCard;
                module.IsChart = isChart;
                module.MainModifyFields = mFields;
                module.detailId = detailId;
                #region 明细
                if (!string.IsNullOrEmpty(detailId))
                {
                    module.DetailModule = GetBaseDetailModuel(StructUtil.ToInt32(detailId), isAttc);

                    #region 未初始化选中值重新初始化
                    // The parent is looked up only when the main module has no UnionParentField.
                    // Its id field then becomes the detail module's UnionParentField, and the
                    // parent lookup uses the MenuId property rather than the menuid argument.
                    if (module.DetailModule != null && string.IsNullOrEmpty(module.UnionParentField))
                    {
                        LoggerHandler.Info(this, "存在明细Moduleid=" + moduleId);
                        module.ParentModule = GetBaseModule(module.DetailModule.UnionKey, MenuId);
                        if (module.ParentModule != null)
                        {
                            module.DetailModule.UnionParentField = module.ParentModule.IdField;
                        }
                    }
                    #endregion
                    if (module.DetailModule != null)
                    {
                        module.NoGridLine = module.DetailModule.NoGridLine;
                        module.NoRownumber = module.DetailModule.NoRownumber;
                        module.HideColumnHeader = module.DetailModule.HideColumnHeader;
                    }
                }
                #endregion
                // For module id "2005_1", attachment settings are copied from the target module,
                // looked up first as a base module and then as a bill module.
                if (moduleId == "2005_1")
                {
                    
                    ModuleBase target = GetBaseModule(targetModuleId, menuid);
                    target = target ?? GetBillModule(targetModuleId, menuid);
                    if (target != null)
                    {
                        module.FileSpeciesNo = target.FileSpeciesNo;
                        module.DirId = target.DirId;
                        module.AttatchModifyCond = target.AttatchModifyCond;
                        module.AttcLeafOnly = target.AttcLeafOnly;
                        module.AccInfow = target.AccInfow;
                        module.FType = target.FType;
                        module.bmpSourceType=target.bmpSourceType;
                        int viewId = dataImpl.GetAttcViewModule(targetModuleId, user.UserId);
                        // A stored attachment view is applied only when its id is positive;
                        // otherwise AttcViewType keeps its earlier value.
                        if (viewId > 0)
                        {
                            module.AttcViewType = viewId;
                        }
                     }
                }


                if (atts)
                {
                    module.AttCfgs = this.GetAttachModuleCfgs(moduleId);
                }
                #region 加载主从表
                // SetMain always runs. The left panel and details load when their flags are true
                // or null and are skipped only for an explicit false.
                SetMain(module);
                if (loadLeft??true)
                    SetLeft(module);
                if (loadDetail ?? true)
                {
                    module.Details = GetModelDetails(module);
                }
                #endregion
                #region 记录日志
                // Entry to module "2005_1" is not written to the system log.
                if (moduleId != "2005_1")
                {
                    SysLog(string.Format("{0}进入{1}模块", user.UserName, module.Title), "进入模块");
                }
                #endregion
            }

            if (isMrp && module != null)
            {
                module.mrpType = dataImpl.GetMrpType();
            }

            return module;
        }

        /// <summary>
        /// 获取模块页签配置
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public virtual BaseModule GetModuleCfgs(string moduleId,string menuid)
        {
            // Returns a fresh BaseModule whose only filled value is ModuleTabs.
            BaseModule module = new BaseModule();

            DataTable table1 = dataImpl.GetBaseModuleCfgs(moduleId,menuid);
            IList<Hashtable> tableAll = new List<Hashtable>();
            IList<Hashtable> tables = new List<Hashtable>();
            foreach (DataRow row in table1.Rows)
            {
                // A row is kept only when the purview check on its MenuId gives a non-empty
                // result; a missing MenuId is checked as an empty string.
                if (!string.IsNullOrEmpty(util.CheckPurview(user.PurviewStr, (DataTableUtil.Get(row, "MenuId", null)?.ToString() ?? ""))))
                {
                    Hashtable table = DataTableUtil.ToHashTable(row);
                    bool isdizile = false;
                    var xtype = SystemMenu.ConvertToModuleName(table["dllfilename"]?.ToString() ?? "", 1, out isdizile);
                    table["xtype"] = xtype;
                    table.Remove("urlparams");
                    // Browser-type tabs that point at an .html page may carry their real module id
                    // and xtype in the URL query, which is parsed here.
                    if ((xtype.IndexOf("pubbrower") > -1) && ((DataTableUtil.Get(row, "UrlParams", null)?.ToString() ?? "").IndexOf(".html") > -1))
                    {
                        Dictionary<string, string> urlParams = new Dictionary<string, string>();
                        foreach (var p in (DataTableUtil.Get(row, "UrlParams", null)?.ToString() ?? "").Split('?').Last().Split('&'))
                        {
                            string[] arr = p.Split(new char[] { '=' });
                            // Only key=value pairs with a single '=' are kept, keys are
                            // lower-cased, and username and password are dropped. For example
                            // "x.html?xtype=grid&moduleid=12&password=p" gives xtype=grid and
                            // moduleid=12.
                            if (arr[0].ToLower() != "username" && arr[0].ToLower() != "password" && arr.Length == 2)
                            {
                                urlParams[arr[0].ToLower()] = arr[1];
                            }
                        }

                        if (urlParams != null && urlParams.ContainsKey("xtype"))
                        {
                            // moduleid wins over dllcoid. The tab's moduleid and xtype are
                            // overwritten only when one of them is present and non-empty.
                            var mId = urlParams.ContainsKey("moduleid") ? urlParams["moduleid"] : urlParams.ContainsKey("dllcoid") ? urlParams["dllcoid"] : "";
                            if (!string.IsNullOrEmpty(mId))
                            {
                                table["moduleid"] = mId;
                                table["xtype"] = urlParams["xtype"];
                            }
                        }
                    }

                    // The raw DLL file name is removed after xtype has been derived from it, so it
                    // is not returned with the tab.
                    table.Remove("dllfilename");
                    tableAll.Add(table);
                }
            }
            var moduleIds = moduleId.Split(',');
            // Tabs are returned in the order of the comma-separated moduleId argument, matched
            // without regard to case. Ids without a permitted row are skipped, and a repeated id
            // adds the same table again.
            for (var a = 0; a < moduleIds.Length; a++)
            {
                var mid = moduleIds[a];
                var mItem = tableAll.FirstOrDefault(tb => (tb["moduleid"]?.ToString() ?? "").ToLower() == mid.ToLower());
                if (mItem != null)
                {
                    tables.Add(mItem);
                }
            }
            module.ModuleTabs = tables;

            return module;
        }
        
    }
}
