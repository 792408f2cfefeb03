/*
 * Builds the field list and context for a module's add or edit form. The module is resolved with
 * any detail module, parent record and context-menu parameters, and the row being edited is
 * loaded. Controls are then created from the module's column rows, and link fields get defaults
 * from the parent record. GetAddOrUpdData turns the field list into a name-to-value Hashtable, and
 * the detail path calls it on the main module to build a parent record. Helpers read client save
 * conditions and support audit-change records with a flag lookup, an identifier check and a JSON
 * decoder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 总模块选项
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, Interface.IModule
    {
        /// <summary>
        /// 取得新增/修改字段
        /// </summary>
        /// <param name="moduleId">模块ID</param>
        /// <param name="detailId">模块明细ID[现时主表单不要传明细ID，否则会混入明细数据]</param>
        /// <param name="idValue">编辑记录主键ID</param>
        /// <param name="pIdOrPRow">模块父菜单ID | 母模块记录数据 </param>
        /// <param name="contextMenuId">右键菜单的ID</param>
        /// <returns></returns>
        public virtual BaseResponse GetAddOrUpdData(string moduleId, string detailId, string idValue, string pIdOrPRow, int contextMenuId = 0, bool isAttc = false)
        {
            // Runs the full field build; only a successful result whose data is a field list is
            // reshaped, anything else is returned as is.
            var r = GetAddOrUpdFields(moduleId, detailId, idValue, pIdOrPRow, contextMenuId, isAttc: isAttc);
            if (r.success)
            {
                var fs = r.data as IList<Field>;
                // Fields whose value is null or renders as an empty string are dropped and the
                // rest are keyed by name, so fields a="1", b=null, c="" give {a:"1"}; duplicate
                // field names make ToDictionary throw.
                if (fs != null) r.data = new Hashtable(fs.Where(field => !string.IsNullOrEmpty((field.value?.ToString() ?? ""))).ToDictionary(field => field.name, field => field.value));
            }

            return r;
        }

        /// <summary>
        /// 取得新增/修改字段
        /// </summary>
        /// <param name="moduleId">模块ID</param>
        /// <param name="detailId">模块明细ID</param>
        /// <param name="idValue">编辑记录主键ID</param>
        /// <param name="pIdOrPRow">左边记录 如通过表左边为表时</param>
        /// <param name="contextMenuId">右键菜单的ID</param>
        /// <param name="details">是否加载细模块</param>
        /// <param name="tpl">是否生成模块模版内容</param>
        /// <returns></returns>
        public virtual BaseResponse GetAddOrUpdFields(string moduleId, string detailId, string idValue, string pIdOrPRow, int contextMenuId = 0, bool details = false, bool tpl = false, bool isAttc = false, bool atts = false)
        {
            // The module is looked up under the current MenuId; when nothing is found the response
            // carries only a message and no fields.
            var module = GetBaseModule(moduleId, MenuId);
            if (module == null) return new BaseResponse { msg = "未找到对应模块！" };

            if (atts)
            {
                // Attachment configs are loaded only when the caller asks for them with atts.
                module.AttCfgs = GetAttachModuleCfgs(moduleId);
            }

            if (!string.IsNullOrEmpty(detailId))
            {
                // The first lookup honours isAttc; if it finds nothing and isAttc was false, the
                // same detail id is retried as an attachment detail module.
                module.DetailModule = GetBaseDetailModuel(StructUtil.ToInt32(detailId), isAttc);
                if (module.DetailModule == null && !isAttc)
                {
                    module.DetailModule = GetBaseDetailModuel(StructUtil.ToInt32(detailId), true);
                }
            }

            // pIdOrPRow must be non-null here; a value starting with "{" is decoded as the parent
            // record, and any other value is not used in this method.
            if (pIdOrPRow.StartsWith("{"))
            {
                module.LeftRecord = JSON.Decode(pIdOrPRow, typeof(Hashtable)) as Hashtable;
            }

            // Only for a new record with no parent row: the parent record is built from the main
            // module that the detail module's UnionKey names.
            if (module.LeftRecord == null && string.IsNullOrEmpty(idValue))
            {
                if (module.DetailModule != null)
                {
                    var mainModule = GetBaseModule(module.DetailModule.UnionKey, MenuId);
                    if (mainModule != null)
                    {
                        // Called with empty ids, so no row is loaded and the parent record holds
                        // the main module's non-empty default field values.
                        module.LeftRecord = GetAddOrUpdData(mainModule.ModuleId, "", "", "").data as Hashtable;
                        module.ParentModule = mainModule;
                        // An empty UnionParentField falls back to the parent module's IdField,
                        // which the link-field default step reads later.
                        module.DetailModule.UnionParentField = string.IsNullOrEmpty(module.DetailModule.UnionParentField) ? module.ParentModule.IdField : module.DetailModule.UnionParentField;
                    }
                }
            }

            return GetAddOrUpdFields(module, idValue, contextMenuId, details: details, tpl: tpl);
        }

        /// <summary>
        /// 取得指定编辑行信息（备份记录版）
        /// </summary>
        /// <param name="moduleId">模块ID</param>
        /// <param name="idValue">主键ID</param>
        /// <returns></returns>
        public virtual BaseResponse GetAddOrUpdFields(string moduleId, string idValue, string _leftRecord = "")
        {
            // _leftRecord must decode to a JSON object, because the cast throws for arrays or
            // other values; an empty string leaves the parent record null.
            Hashtable leftRecord = null;
            if (!string.IsNullOrEmpty(_leftRecord))
            {
                leftRecord = (Hashtable)JSON.Decode(_leftRecord);
            }
            var module = GetBaseModule(moduleId, MenuId);
            if (module == null) return new BaseResponse(false, "未找到模块");
            module.LeftRecord = leftRecord;
            // Uses the module overload with its defaults: no context menu, no details and no
            // template.
            return GetAddOrUpdFields(module, idValue);
        }

        /// <summary>
        /// 取得新增/修改字段
        /// </summary>
        /// <param name="module"></param>
        /// <param name="idValue"></param>
        /// <param name="contextMenuId"></param>
        /// <returns></returns>
        public virtual BaseResponse GetAddOrUpdFields(ModuleBase module, string idValue, int contextMenuId = 0, string sql = "", bool details = false, bool tpl = false)
        {
            var r = new BaseResponse();
            // A null module gets a fresh response with no data and no fields built.
            if (module == null) return r;

            if (tpl)
            {
                // The custom add template is loaded only on request, and the loader is told
                // whether this is a main BaseModule.
                module.CusAddTpl = dataImpl.GetModuleAddTpl(module.ModuleId, module is BaseModule);
            }

            if (!string.IsNullOrEmpty(idValue))
            {
                // IdValue is set before SetUpdateRow runs, and a failed row load returns early, so
                // no fields are built for a missing record.
                module.IdValue = idValue;
                r = SetUpdateRow(module, sql, idValue);
                if (!r.success) return r;
            }

            SysPoPupMenuBtn btn = null;
            if (contextMenuId > 0)
            {
                // If the button is not found in the current database and an old operator exists,
                // dataImpl is swapped for one on that operator, the lookup is retried, and the
                // original is put back.
                btn = GetContextMenuBtn(contextMenuId, module.LeftRecord);
                if (btn == null && oldDbOperator != null)
                {
                    var _dataImpl = dataImpl;
                    dataImpl = new Data.DataImpl { dbOperator = oldDbOperator };
                    btn = GetContextMenuBtn(contextMenuId, module.LeftRecord);
                    dataImpl = _dataImpl;
                }
                if (btn != null)
                {
                    module.PopPms = btn.PopPms;
                    // With no parent record, the popup parameters become the parent record itself;
                    // otherwise each parameter is copied in and overwrites any matching key.
                    if (module.LeftRecord == null) module.LeftRecord = btn.PopPms;
                    else
                    {
                        foreach (DictionaryEntry pmKey in btn.PopPms)
                        {
                            module.LeftRecord[pmKey.Key] = pmKey.Value;
                        }
                    }
                }
            }

            var dt = GetColumnRows(module.ModuleId);
            var f = util.CreateControl(dt, module, true);
            List<object> ids = null;
            // Right-click menus for the module are attached at menu level 0.
            module.rightMenus = GetRightMenu(module.ModuleId, 0, ref ids);
            // The companion fields of a map location field are disabled, so map field "addr"
            // disables "addr_longitude", "addr_latitude" and "addr_itude" when they exist.
            var mapField = f.FirstOrDefault(field => field.xtype== "maplocationfield");
            if (mapField != null) { 
                var temp = f.FirstOrDefault(field => field.name == (mapField.name + "_longitude"));
                if (temp != null) temp.disabled = true;
                temp = f.FirstOrDefault(field => field.name == (mapField.name + "_latitude"));
                if (temp != null) temp.disabled = true;
                temp = f.FirstOrDefault(field => field.name == (mapField.name + "_itude"));
                if (temp != null) temp.disabled = true;
                
            }

            if (f != null && module.LeftRecord != null)
            {
                string unionFiled = "", parentField = "";
                // A context-menu button's link setting takes precedence over the detail module's
                // link. Field names are stripped of braces and lowercased before matching, so
                // "{CustId}" matches field "custid".
                if (btn != null && (!string.IsNullOrEmpty(btn.UnionField) || !string.IsNullOrEmpty(btn.UnionValue)))
                {
                    var union = f.FirstOrDefault(col => col.name == (btn.UnionField ?? "").Trim(new char[]{ '{', '}' }).ToLower());
                    if (union != null) union.defaultval = btn.UnionValue;
                }
                else if (module.DetailModule != null && !string.IsNullOrEmpty(module.DetailModule.UnionField))
                {
                    unionFiled = module.DetailModule.UnionField.Trim(new char[] { '{', '}' }).ToLower();
                    parentField = (module.DetailModule.UnionParentField ?? "").Trim(new char[] { '{', '}' }).ToLower();
                    // When no parent field is configured, the parent module's IdField is used as
                    // given, without brace stripping or lowercasing.
                    if (string.IsNullOrEmpty(module.DetailModule.UnionParentField))
                    {
                        module.ParentModule = module.ParentModule ?? GetBaseModule(module.DetailModule.UnionKey, MenuId);
                        parentField = module.ParentModule == null ? "" : module.ParentModule.IdField;
                    }
                    var union = f.FirstOrDefault(col => col.name == unionFiled);
                    // The Hashtable indexer yields null for a missing key, so an absent parent
                    // column leaves the default null.
                    if (union != null) union.defaultval = module.LeftRecord[parentField];
                }
            }

            // Detail modules are loaded only on request and only for BaseModule instances.
            if (details && module != null && module is BaseModule) //加载细模块
            {
                ((BaseModule)module).Details = GetModelDetails(module as BaseModule);
            }

            // data holds the field list and other holds the module; GetAddOrUpdData depends on
            // data being this list.
            r.data = f;
            r.other = module;
            r.success = true;

            //模块详情加载完成后触发
            if (!string.IsNullOrEmpty(idValue)) //修改
            {
                // The detail event fires only in edit mode, after the response is complete, so
                // handlers see the finished fields and module.
                eventHandler.CallOnModuleDetail(module, r);
            }

            return r;
        }
        /// <summary>
        /// 获取客户端查询条件
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public virtual BaseResponse GetClientSaveConds(string moduleId)
        {
            var r = new BaseResponse { success = true };
            // An empty module id returns success with an empty list, without querying the
            // database.
            if (string.IsNullOrEmpty(moduleId))
            {
                r.data = new ArrayList();
                return r;
            }

            // If the condition table does not exist, the query returns no rows with the same
            // columns. Otherwise it returns the enabled rows for the tab, ordered by orderid with
            // null treated as 0, then by id.
            var sql = @"
if object_id(N'dbo.P_SystemClientCondTab', N'U') is null
begin
    select cast(null as int) id,
           cast(null as varchar(50)) tab,
           cast(null as varchar(200)) [condition],
           cast(null as varchar(100)) hintmsg,
           cast(null as int) orderid
    where 1 = 0
end
else
begin
    select id, tab, [condition], hintmsg, orderid
    from dbo.P_SystemClientCondTab
    where tab = @tab and isnull(disableflag, 0) = 0
    order by isnull(orderid, 0), id
end";
            // The module id is passed as the @tab parameter rather than inserted into the SQL
            // text.
            r.data = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@tab", moduleId)).ToHashTable();
            return r;
        }

        /// <summary>
        /// Returns true only when the AuditChangeRecord column exists and the first row's value
        /// converts to 1; any exception gives false.
        /// </summary>
        protected bool IsAuditChangeRecordEnabled()
        {
            try
            {
                var sql = @"if col_length('P_SystemTab', 'AuditChangeRecord') is null
                               select 0
                               else
                               select top 1 isnull(AuditChangeRecord, 0) from P_SystemTab";
                return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, true)) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a plain identifier or a single dotted pair: "dbo.Orders" passes, while "a.b.c",
        /// "1abc" and empty names fail.
        /// </summary>
        protected bool IsSafeAuditChangeIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name)
                && System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$");
        }

        /// <summary>
        /// Takes a JSON object, or the first element of a JSON array if it is an object; anything
        /// else gives null.
        /// </summary>
        protected System.Collections.Hashtable DecodeAuditChangeData(string data)
        {
            if (string.IsNullOrEmpty(data)) return null;

            object value = JSON.Decode(data);
            var source = value as System.Collections.Hashtable;
            if (source == null)
            {
                var list = value as System.Collections.ArrayList;
                source = list != null && list.Count > 0 ? list[0] as System.Collections.Hashtable : null;
            }
            if (source == null) return null;

            // Keys are stored lowercased in a case-insensitive table, and empty keys are skipped.
            // Keys that differ only by case collapse to one entry holding whichever value was
            // enumerated last.
            var result = new System.Collections.Hashtable(System.StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry kv in source)
            {
                var key = kv.Key?.ToString() ?? "";
                if (!string.IsNullOrEmpty(key))
                {
                    result[key.ToLower()] = kv.Value;
                }
            }
            return result;
        }
    }
}
