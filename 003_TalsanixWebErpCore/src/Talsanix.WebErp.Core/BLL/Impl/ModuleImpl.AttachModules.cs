/*
 * Builds search SQL and attached-module data for module responses. ReqSearchCondition walks field
 * definition rows, resolves each field's value from the request parameters or its default source,
 * and either substitutes it into placeholders already in the source SQL or turns it into an extra
 * WHERE fragment inserted by SqlAnalyzer. GetAttachModules, GetAttachModuleCfgs and
 * GetSpecificModules all read the same attachment table from
 * dataImpl.GetModuleAttachments(moduleId, 0) and project its rows in different ways, dropping rows
 * with an empty unionmodule. GetModuleCardGroup reads mobile card columns and groups them either
 * by column name or by group name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using System.Web.Configuration;
using Talsanix.WebErp.Core.Util;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Entities;
using DataTableUtil = Talsanix.Web.Core.Util.DataTableUtil;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 将参数插入正常的sql里以获取记录集 - RepCond => true: 替换条件格式
        /// </summary>
        protected string ReqSearchCondition(DataTable dt, string sourceSql, Hashtable pms, Hashtable leftRecord, bool repCond = false)
        {
            // searchList holds one WHERE fragment per field name, inserted at the end; dict holds
            // values for parameters that sourceSql already references as placeholders.
            var searchList = new Dictionary<string, string>();
            var dict = new Hashtable();
            // The parameter names found in sourceSql; they are checked further down against the
            // lowercased field name.
            var pmList = new PmAnalyzer(user, sourceSql).Pms;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var field = new Field(dt.Rows[i]);
                field.issearchcontrol = true;
                // 简洁模式，直接跳过
                if(field.disabled2)
                {
                    continue;
                }
                var parameter = field.name;
                var id = field.FieldId;
                // A leading "where" becomes " and " so the fragment can be appended to an existing
                // filter, e.g. "WHERE qty > 1" becomes " and  qty > 1" (the condition is
                // lowercased first).
                var where = (field.WhereCond ?? "").Trim().ToLower();
                if(where.StartsWith("where"))
                {
                    where = " and " + (where.Substring(5));
                }
                var ft = field.FieldType;
                ControlType eType;
                // The parse result is ignored, so an unknown field type leaves eType at
                // ControlType's default value.
                Enum.TryParse((ft.ToString() ?? ""), out eType);
                // Matches one or more spaces, "in", an optional space and "(", as in "discountrate
                // in (9,7)".
                Regex reg = new Regex(@"\ +in\ ?\("); //判断是不是in ， 例如  DISCOUNTRATE  in (9,7)  
                var v = "";
                // 如果没获取到值，并且是标签的话，跳过
                if(pms == null || pms.Count==0 || !pms.ContainsKey(parameter))
                {
                    if(eType.ToString().IndexOf("LabCheck", StringComparison.Ordinal)>-1)
                    {
                        continue;
                    } 
                    else
                    {
                        v = util.GetDefaultValue(field.defaultsource ?? "", new Module
                        {
                            LeftRecord = leftRecord
                        }, PmType.Server);
                        // A default that comes back as a quoted empty literal counts as no value.
                        if(v== "''")
                        {
                            v = "";
                        }
                    }
                }
                else
                {
                    // Lookup order is the field name, then the field id as its own key, then the
                    // id as a string; the first non-empty value wins. The string form matters
                    // because Hashtable keys compare by type as well as value.
                    if (pms.ContainsKey(parameter)) // 如果存在的话
                    {
                        v = pms[parameter]?.ToString() ?? "";
                    }
                    if (string.IsNullOrEmpty(v) && pms.ContainsKey(id))
                    {
                        v = pms[id]?.ToString() ?? "";
                    }
                    if (string.IsNullOrEmpty(v) && pms.ContainsKey(id + ""))
                    {
                        v = pms[id + ""]?.ToString() ?? "";
                    }
                    if (!string.IsNullOrEmpty(v))
                    {
                        // For multi controls whose condition uses "in (", commas are widened, e.g.
                        // "9,7" becomes "9','7".
                        if (v.IndexOf(",", StringComparison.Ordinal) > -1 && eType.ToString().ToLower().IndexOf("multi", StringComparison.Ordinal) > -1 && reg.IsMatch(where.ToLower()))
                        {
                            v = v.Replace(",", "','");
                        }
                        // TIAOZHENGLOG查询非跳转安全参数时
                        if (sourceSql.IndexOf("{&" + parameter + "}") > -1)
                        {
                            sourceSql = sourceSql.Replace("{&" + parameter + "}", "{" + parameter + "}");
                            v = PublicUtil.ReqSqlPms(new Hashtable { { "value", v } }, leftRecord, where, PmType.Server, this.user);
                        }
                    }
                }
                // When the source SQL references this parameter itself, the value goes to
                // placeholder substitution and the separate condition is cleared, so the field is
                // not filtered twice.
                if (pmList.Contains(parameter.ToLower()))
                {
                    dict[parameter.ToLower()] = v;
                    where = "";
                }
                // The condition's {value} is filled with the resolved value (possibly empty); a
                // later field with the same name overwrites the earlier fragment.
                if (!string.IsNullOrEmpty(where))
                {
                    where = PublicUtil.ReqSqlPms(new Hashtable { { "value", v } }, leftRecord, where, PmType.Server, user);
                    searchList[parameter] = where;
                }
            }

            // 替换搜索字段条件放最后
            searchList = searchList.OrderBy(kv => {
                // OrderBy is stable, so fragments containing "order by" move behind all the
                // others, and the rest keep their original order.
                return kv.Value.Contains("order by") ? 1 : 0;
            }).ToDictionary(kv => kv.Key, kv => kv.Value);

            // 处理跳转引用过来的字段条件
            sourceSql = PublicUtil.ReqSqlPms(dict, leftRecord, sourceSql, PmType.Sql, user);
            // With repCond true the collected fragments are discarded and only placeholder
            // substitution is applied.
            if (!repCond) sourceSql = new SqlAnalyzer(sourceSql).InsertWhere(searchList, false, false, false);
            return sourceSql;
        }

        /// <summary>
        /// 获取关联模块
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="isCard"></param>
        /// <returns></returns>
        public BaseResponse GetAttachModules(string moduleId, bool isCard)
        {
            var rep = new BaseResponse();
            // The response list starts with the module itself, built with the caller's isCard
            // flag, followed by its attached modules.
            List<BaseModule> modules = new List<BaseModule> { GetModuleIniParams(moduleId, "", null, null, isCard)};
            modules.AddRange(GetAttachModules(moduleId));

            rep.data = modules;
            rep.success = true;
            return rep;
        }

        /// <summary>
        /// 提取_GetAttachModules
        /// </summary>
        protected IList<BaseModule> GetAttachModules(string moduleId)
        {
            // Each attachment with a unionmodule loads that module in card mode and takes
            // attachname as its title; orderid replaces the module's own OrderId only when
            // positive, so 0 or a missing value keeps the loaded one.
            IList<BaseModule> modules = dataImpl.GetModuleAttachments(moduleId, 0)
                .AsEnumerable().Select<DataRow, BaseModule>(row => {
                    var unionmodule = DataTableUtil.Get(row, "unionmodule", "")?.ToString() ?? "";
                    var attachname = DataTableUtil.Get(row, "attachname", "")?.ToString() ?? "";
                    var orderId = DataTableUtil.Get(row, "orderid", 0).ToInt32();
                    if (!string.IsNullOrEmpty(unionmodule))
                    {
                        var ret = GetModuleIniParams(unionmodule, "", null, null, true);
                        ret.Title = attachname;
                        if(orderId > 0)
                        {
                            ret.OrderId = orderId;
                        }
                        return ret;
                    }
                    else
                    {
                        return null;
                    }
                }).Where(module => module!=null).ToList();
            return modules;
        }

        protected object GetAttachModuleCfgs(string moduleId)
        {
            // Reads the same attachment rows as GetAttachModules, but returns lightweight
            // anonymous config objects without loading each module.
            var modules = dataImpl.GetModuleAttachments(moduleId, 0).AsEnumerable().Select(
                row =>
                {
                    var unionmodule = DataTableUtil.Get(row, "unionmodule", "")?.ToString() ?? "";
                    var attachname = DataTableUtil.Get(row, "attachname", "")?.ToString() ?? "";
                    var id = DataTableUtil.Get(row, "id", "")?.ToString() ?? "";
                    var library = DataTableUtil.Get(row, "library", "")?.ToString() ?? "";
                    var prop = DataTableUtil.Get(row, "params", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(unionmodule))
                    {
                        return new { unionModule = unionmodule, id, attachName = attachname, library, attachparam = prop };
                    }
                    else
                    {
                        return null;
                    }
                }).Where(module => module != null).ToList();
            return modules;
        }

        public BaseResponse GetSpecificAttachModules(string moduleId)
        {
            var rep = new BaseResponse();
            var modules = GetSpecificModules(moduleId);

            rep.data = modules;
            rep.success = true;
            return rep;
        }

        protected IList<object> GetSpecificModules(string moduleId)
        {
            // Only rows with both unionmodule and attachType are kept. For attachType "平铺" the
            // target module is loaded as a card and passed through SetMain; other types return a
            // null cardContent.
            IList<object> modules = dataImpl.GetModuleAttachments(moduleId, 0).Rows.Cast<DataRow>()
                .Where(row =>
                {
                    var unionmodule = DataTableUtil.Get(row, "unionmodule", null)?.ToString() ?? "";
                    var attachmode = DataTableUtil.Get(row, "attachType", null)?.ToString() ?? "";
                    return !string.IsNullOrEmpty(unionmodule) && !string.IsNullOrEmpty(attachmode);
                })
                .Select(
                row =>
                {
                    var unionmodule = DataTableUtil.Get(row, "unionmodule", "")?.ToString() ?? "";
                    var attachname = DataTableUtil.Get(row, "attachname", "")?.ToString() ?? "";
                    var attachType = DataTableUtil.Get(row, "attachType", "")?.ToString() ?? "";
                    BaseModule module = null;
                    if (attachType == "平铺")
                    {
                        module = GetBaseModule(unionmodule, "");
                        module.IsCard = true;
                        SetMain(module);
                    }
                    return (object)new { title = attachname, img = DataTableUtil.Get(row, "attachimg", ""), unionmodule = unionmodule, attachType, cardContent = module };
                }
                ).Where(module => module != null).ToList();
            return modules;
        }

        public object GetModuleCardGroup(string moduleId, bool? isMain, bool? isBase, int mxId = 0, bool cellTpl = false)
        {
            // The base-module flag is looked up only when the caller leaves it null; isMain is
            // passed on as given.
            if (!isBase.HasValue)
            {
                isBase = this.dataImpl.IsBaseModule(moduleId);
            }
            var tableName = dataImpl.GetMobileCardColumn(moduleId, isMain, mxId, isBase.Value, cellTpl);
            // Template mode returns a dictionary keyed by ColName, each entry listing every card
            // with that column name.
            if (cellTpl) // 获取模板字段，模板字段没有分组字段
            {
                var ret = tableName.AsEnumerable().Select(row => new MobileCard(row)).GroupBy(card => card.ColName)
                    .ToDictionary(g => g.Key, g => g.ToList());
                return ret;
            }
            else
            {
                // Otherwise cards are grouped by GroupName, and each group takes its visibility
                // and detail-table id from its first card.
                var groupList = tableName.AsEnumerable().Select(row => new MobileCard(row)).GroupBy(card => card.GroupName)
                    .Select(group =>
                    {
                        var card = group.ToList().FirstOrDefault(); 
                        if (card == null) return null;
                        return new
                        {
                            groupName = group.Key,
                            groupVisible = card.GroupVisible,
                            mxId = card.MxId, // 每个分组可以对应不同的从表id
                            dets = group.ToList()
                        };
                    }).Where(g => g != null).ToList();
                return groupList;
            }
        }
    }
}
