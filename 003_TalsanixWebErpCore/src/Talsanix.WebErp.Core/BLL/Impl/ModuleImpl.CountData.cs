/*
 * Builds the count queries shown on page tabs, and helpers that hide configured fields and load
 * module detail grids. Each count method loads a module's count SQL, applies the search parameters
 * through DealQuerySql or ReqSearchCondition, and adds the caller's extra condition through
 * SqlAnalyzer.InsertWhere. The batched methods join one statement per module with semicolons, run
 * them as one DataSet call and map each result table back to its id by position. HandleBmp
 * rewrites a select list to drop the fields returned by GetBaesModuleBmpFields.
 * GetModuleDetailsData runs one detail query per configured detail row.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.Data.ADO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Talsanix.Web.Core;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;
using Talsanix.Data.ADO.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 功能描述: ModuleImpl类说明 对应BLL.Interface.IModule接口的模块业务逻辑实现类
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 数据检索类
        //综合查询默认条件构建
        private string BuildDefaultWhere(Hashtable pms)
        {
            string sqlwhere = "";
            // The hashtable must hold exactly four entries, three of them the column, operator and
            // value keys; any other shape yields an empty fragment.
            if (pms != null && pms.Count == 4 && pms.ContainsKey("_colpm") && pms.ContainsKey("_colpmoper") && pms.ContainsKey("_colpmval"))
            {
                string pm = pms["_colpm"]?.ToString() ?? "";
                string oper = pms["_colpmoper"]?.ToString() ?? "";
                string val = pms["_colpmval"]?.ToString() ?? "";

                //生成查询语句
                var operators = new string[] { ">", "<", "=", ">=", "<=", "<>", "in", "like" };
                // The column must be made only of word characters, dots, brackets or backticks,
                // and the operator must be one of the listed ones, because both go into the SQL
                // text without quoting.
                if (!string.IsNullOrEmpty(pm) && !string.IsNullOrEmpty(val) && operators.Contains(oper) && Regex.IsMatch(pm, @"^[\w\.\[\]`]+$"))
                {
                    // Removes the listed keywords, colons and both kinds of quote from the value,
                    // since it is later wrapped in single quotes; abc'd becomes abcd.
                    val = new Regex("select|insert|delete|from|count\\(|drop table|update|truncate|asc\\(|mid\\(|char\\(|xp_cmdshell|exec master|netlocalgroup administrators|:|net user|\"|or|and").Replace(val, "").Replace("'","");

                    var _fid = StructUtil.ToInt32(pms["_fid"]);
                    // The parameters are cleared here, so the caller gets back an empty table once
                    // a condition has been built.
                    pms.Clear();
                    // A positive _fid means the column is a combo box whose shown text must be
                    // mapped to stored values; otherwise the value is compared as typed.
                    if (_fid > 0)
                    {
                        var cols = GetColumnRows(null, _fid);
                        if (cols != null && cols.Rows.Count > 0)
                        {
                            //这里构建出的查询条件包含了数据源的所有format替换字段
                            var colRow = cols.Rows[0];
                            var cb = new ComboBox(colRow, util);
                            var _ds = cb.DataSource;
                            // Builds a subquery that selects the combo's value field from its data
                            // source, filtered by the display field against the value; the flag
                            // passed to DealQuerySql is true for every operator except like.
                            val = string.Format("(select {0} from ({1}) a)",cb.valueField, DealQuerySql(_ds,"","","",cb.displayField, val, oper != "like", false, false));
                            // The subquery can return many values, so the comparison becomes in.
                            oper = "in";
                        }
                    }
                    else
                    {
                        //如果条件与为in则说明值为多个逗号分隔值，如果为	like加上模糊查询

                        if (oper=="in")
                        {
                            // Turns a comma list into a quoted SQL list: a,b becomes ('a','b').
                            val = string.Format("('{0}')", val.Replace(",", "','"));
                        }
                        else if (oper == "like")
                        {
                            // A value that already has a % is used as typed; abc becomes '%abc%'
                            // while ab% stays 'ab%'.
                            val = val.IndexOf("%") > -1 ? string.Format("'{0}'", val) :string.Format("'%{0}%'", val) ;
                        }
                        else
                        {
                            val = string.Format("'{0}'", val);
                        }
                    }
                    // Begins with and so the caller can append it to an existing where; name, =, x
                    // gives "and name = 'x'".
                    sqlwhere = string.Format("and {0} {1} {2}", pm, oper, val);
                }
            }

            return sqlwhere;
        }

        /// <summary>
        /// 获取模块数量及统计数据(页面选项卡显示)
        /// </summary>
        /// <param name="moduleId">功能模块ID</param>
        /// <param name="_pams">普通查询pms</param>
        /// <param name="_where">右菜单或左菜单查询条件</param>
        /// <returns></returns>
        public BaseResponse GetModuleCountData1(string moduleId, string _pams,string _where)
        {
            BaseResponse response = new BaseResponse();

            ModuleBase module = GetModule(moduleId);
            // A missing module, or one that needs no count, returns a response with no data.
            if (module == null) return response;
            if (!module.NeedCount) return response;
            var countsql = "";
            //只要了ModuleBase基类
            if (module is BaseModule)
            {
                Hashtable pms = null;
                countsql = module.CountSql;
                //复杂的查询条件查询

                if (!string.IsNullOrEmpty(_pams))
                {
                    pms = JSON.Decode(_pams) as Hashtable;
                }
                // Base modules resolve search conditions with their CondKey, while bill modules
                // below use their Fromkey.
                countsql = ReqSearchCondition(((BaseModule)module).CondKey, countsql, pms, null, true);

                //处理右菜单对应sql
                countsql = DealQuerySql(countsql, "", null, null, null, null, false, false, false);

                //右菜单可以设定多个对应的查询条件

                if (!string.IsNullOrEmpty(_where))
                {
                    var w = new Dictionary<string, string> { { "$where", _where } };
                    countsql = new SqlAnalyzer(countsql).InsertWhere(w, true, false, false);
                }
                
                // Only the bill branch sets success; here only data is filled.
                response.data = dbOperator.ExecuteDataTable(countsql, true);
            }
            else
            {
                //数据来源(单据引用，将数量统计查询复杂化，不能创建一个虚拟视图查询可能导致报表实时不够
                var sourceModules = dataImpl.GetBillSourceList(moduleId, "", "2");
                // A module that is not a base module is counted only when it has at least one bill
                // source row.
                if (sourceModules.Rows.Count > 0)
                {
                    var sm = new BillSourceModule(sourceModules.Rows[0]) { ModuleId = moduleId };

                    //处理出统计sql语句
                    countsql =module.CountSql.ToLower();

                    //复杂的查询条件查询
                    Hashtable pms = null;
                    if (!string.IsNullOrEmpty(_pams))
                    {
                        pms = JSON.Decode(_pams) as Hashtable;
                    }
                    // Search conditions are applied before the #...# placeholders are replaced, so
                    // that placeholders still left are turned into 1=1.
                    countsql = ReqSearchCondition(module.Fromkey, countsql, pms,null,false);

                    //兼容处理,将查询条件替换为 1=1,此时查询可能为空，见销售出货单列表		
                    countsql = new Regex("(#)(.|\\n)*?(#)").Replace(countsql, "1=1");

                    // The current user is passed to ReqSqlPms after placeholder cleanup and before
                    // the right-menu condition is inserted.
                    countsql =PublicUtil.ReqSqlPms(null, null,countsql,PmType.user,user);


                    //右菜单查询条件替换
                    if (!string.IsNullOrEmpty(_where))
                    {
                        var w = new Dictionary<string, string> { { "$where", _where } };
                        countsql = new SqlAnalyzer(countsql).InsertWhere(w, false, false, true);
                    }

                    response.data = dbOperator.ExecuteDataTable(countsql, true);
                    response.success = true;
                }
            }
            return response;
        }

        /// <summary>
        /// 功能模块分页数据
        /// </summary>
        /// <param name="moduleIds">功能模块ID(多个逗号分隔)</param>
        /// <param name="_pams">普通查询pms</param>
        /// <param name="_where">右菜单或左菜单查询条件</param>
        /// <returns></returns>
        public BaseResponse GetModuleCountData2(string moduleIds,string _pams,string _where)
        {

            BaseResponse response = new BaseResponse();
            StringBuilder sbSql = new StringBuilder();
            ArrayList moduleList = new ArrayList();
            // Ids come from a plain comma split, so spaces around ids are kept and an empty id
            // reaches GetModule as is.
            foreach (var id in moduleIds.Split(new char[] { ',' }))
            {
                ModuleBase module = GetModule(id);
                if (module == null) continue;
                if (!module.NeedCount) continue;

                //只要了ModuleBase基类
                if (module is BaseModule)
                {

                    var countsql = module.CountSql;
                    countsql = DealQuerySql(countsql, _pams, null, null, null, null, false, false, false);
                    //右菜单查询条件替换
                    if (!string.IsNullOrEmpty(_where))
                    {

                        var w = new Dictionary<string, string> { { "$where", _where } };
                        countsql = new SqlAnalyzer(countsql).InsertWhere(w, true, false, false);
                    }
                    // Any trailing semicolons are trimmed and exactly one is added, so the
                    // statements stay apart in the batch.
                    sbSql.Append(countsql.TrimEnd(';') ).Append(";");
                }
                else
                {
                    var sourceModules = dataImpl.GetBillSourceList(id, "", "2");
                    if (sourceModules.Rows.Count == 0) continue;
                    if (sourceModules.Rows.Count > 0)
                    {
                        var sm = new BillSourceModule(sourceModules.Rows[0]) { ModuleId = id };

                        //处理出统计sql语句
                        var countsql = module.CountSql;

                        //兼容处理,将查询条件替换为 1=1,此时查询可能为空，见销售出货单列表		
                        countsql = new Regex("(#)(.|\\n)*?(#)").Replace(countsql, "1=1");
                        countsql = PublicUtil.ReqSqlPms(null, null, countsql, PmType.user, user);
                        //右菜单查询条件替换
                        if (!string.IsNullOrEmpty(_where))
                        {
                            var w = new Dictionary<string, string> { { "$where", _where } };
                            countsql = new SqlAnalyzer(countsql).InsertWhere(w, false, false, true);
                        }
                        sbSql.Append(countsql.TrimEnd(';') ).Append(";");
                    }
                }
                // An id is added only when a statement was appended for it; this keeps moduleList
                // in step with the result tables.
                moduleList.Add(id);
            }
            if (sbSql.Length > 0)
            {
                // One round trip runs all statements; each count SQL must give exactly one result
                // set for the keys to line up.
                DataSet ds = dbOperator.ExecuteDataSet(sbSql.ToString(),true);
                //修改为对象形式返回避免后台直接将DataTable转换成JSON时DataTable变成数组
                Hashtable data = new Hashtable();
                for(var i=0;i<ds.Tables.Count;i++)
                {
                    // Tables are matched to ids by position: for ids a,b,c where b is skipped,
                    // table 0 goes to a and table 1 to c.
                    data[moduleList[i]] = ds.Tables[i];
                }
                response.data = data;
                response.success = true;
            }
            return response;
        }

        /// <summary>
        /// 功能模块分页数据
        /// </summary>
        /// <param name="moduleIds">功能模块ID(多个逗号分隔)</param>
        /// <param name="_pams">普通查询pms</param>
        /// <param name="_where">右菜单或左菜单查询条件</param>
        /// <returns></returns>
        public BaseResponse GetModuleCountData(string moduleIds,string _pams,string _where)
        {
            BaseResponse response = new BaseResponse();
            StringBuilder sbSql = new StringBuilder();
            ArrayList moduleList = new ArrayList();
            foreach (var id in moduleIds.Split(new char[] { ',' }))
            {
                var countsql = "";
                // Right-menu ids carry a number after the last underscore: rightmenu_12 loads
                // right-menu row 12.
                if(id.StartsWith("rightmenu_"))
                {
                    //如果是右菜单取出右菜单列表
                    var tb = dataImpl.GetRightMenuRows("", 0,"", StructUtil.ToInt32(id.Split('_').Last()));
                    if (tb!=null && tb.Rows.Count>0)
                    {
                        countsql = DataTableUtil.Get(tb.Rows[0], "countSql", null)?.ToString() ??"";
                    }
                }
                else
                {
                    // GetCountModuleInfo selects countSql from both the module table and the
                    // bill-type table; only the first row is used.
                    var moduleInfo = dataImpl.GetCountModuleInfo(id);
                    ModuleBase module = null;
                    if (moduleInfo != null && moduleInfo.Rows.Count > 0)
                    {
                        module = new ModuleBase(moduleInfo.Rows[0]);
                    }
                    if (module == null) continue;
                    if (!module.NeedCount) continue;

                    //取出模块的查询sql
                    countsql = module.CountSql;
                }
                //右菜单可能没有查询sql
                if (string.IsNullOrEmpty(countsql)) continue;

                //处理出来的sql都已经包含了条件和导出报表字典替换						
                countsql = DealQuerySql(countsql, _pams, null, null, null, null, false, false, false);
                //右菜单查询条件替换
                if (!string.IsNullOrEmpty(_where))
                {

                    var w = new Dictionary<string, string> { { "$where", _where } };
                    countsql = new SqlAnalyzer(countsql).InsertWhere(w, true, false, false);
                }
                sbSql.Append(countsql.TrimEnd(';') ).Append(";");
                // As in GetModuleCountData2, an id is listed only when its statement was appended,
                // so positions match the returned tables.
                moduleList.Add(id);
            }
            if (sbSql.Length > 0)
            {
                DataSet ds = dbOperator.ExecuteDataSet(sbSql.ToString(),true);
                //修改为对象形式返回避免后台直接将DataTable转换成JSON时DataTable变成数组
                Hashtable data = new Hashtable();
                for(var i=0;i<ds.Tables.Count;i++)
                {
                    data[moduleList[i]] = ds.Tables[i];
                }
                response.data = data;
                response.success = true;
            }
            return response;
        }


        //处理事务分表/分库字段隐藏
        public string HandleBmp(BaseModule module, string sql)
        {
            // The returned query is always lowercased, even when no field is removed.
            string query = sql.ToLower();
            DataTable dtBmpFields = dataImpl.GetBaesModuleBmpFields(module.ModuleId, module.MasterTable);
            // A null result from GetBaesModuleBmpFields is treated as having no fields to hide.
            string[] bmpFieldNames = dtBmpFields == null ? new string[] { } : dtBmpFields.Rows.Cast<DataRow>().Select(row => (row["fieldname"]?.ToString() ?? "").ToLower()).ToArray();
            var an = new SqlAnalyzer(sql);
            // The analysis fills QueryPart, InnerPms and AliasPms, which the checks below rely on.
            an.DoAnalyzeSelPms();
            //处理分表，分库字段隐藏
            if (bmpFieldNames.Length > 0)
            {
                // With a * in the select list, the star is expanded into an explicit list that
                // leaves the hidden fields out.
                if (an.QueryPart.IndexOf("*", StringComparison.Ordinal) > -1)
                {
                    var fs = new ArrayList();
                    var tfs = dataImpl.GetTableInfo(module.MasterTable).Rows.Cast<DataRow>().Select(row => row["name"]?.ToString().ToLower() ?? "").ToArray();
                    var modelfs = dataImpl.GetColumnNames(module.ModuleId).Rows.Cast<DataRow>().Select(row => (row["fieldname"]?.ToString() ?? "").ToLower()).ToArray();

                    foreach (var s in tfs)
                    {
                        // A table column is kept only when the module also lists it and it is not
                        // already selected by name or alias, so no column appears twice.
                        if (modelfs.Contains(s) && !an.InnerPms.Contains(s) && !an.AliasPms.Contains(s))
                        {
                            if (!bmpFieldNames.Contains(s))
                            {
                                fs.Add(s);
                            }
                        }
                    }
                    // When no column passes the filter, the star is left as it is.
                    if (fs.Count > 0)
                    {
                        var fsp = ListUtil.SJoin(fs, ',');
                        var selectstr =an.QueryPart.Replace("*", fsp);
                        // The select part is lowercased before the search because the query itself
                        // was lowercased.
                        query = query.Replace(an.QueryPart.ToLower(), selectstr.ToLower());

                    }
                }
                else if (bmpFieldNames.Length > 0)
                {
                    // Without a star, each hidden field that is selected by name is cut out of the
                    // select list.
                    foreach (var s in bmpFieldNames)
                    {
                        if (an.InnerPms.Contains(s))
                        {
                            //对于list，add查询时候必定有*可以规避special检查报错
                            //查询结果将使用逗号分隔
                            query = new Regex(@"\r\n", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(query, " ");
                            // Spaces around commas are removed first so the patterns below can
                            // match a field with just commas, select or from around it.
                            query = new Regex(@",\ +", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(query, ",");
                            query = new Regex(@"\ +,", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(query, ",");
                            //删除select后面是逗号的情况
                            query = new Regex(string.Format(@"select([\ ]{{0,}}){0}([\ ]{{0,}}),", s),
                                RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(query, "select ");

                            //删除from关键之前是逗号的情况
                            query = new Regex(string.Format(@",([\ ]{{0,}}){0}([\ ]{{0,}}),", s),
                                RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(query, ",");

                            // A field just before from loses its leading comma too; for example
                            // "select a,bmp,b from t" becomes "select a,b from t" through the
                            // comma pattern above.
                            query = new Regex(string.Format(@",([\ ]{{0,}}){0}([\ ]{{0,}})from", s),
                                RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(query, " from");
                            
                        }
                    }
                }
            }
            return query;
        }



        /// <summary>
        /// 功能模块明细(多个查询)
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="detailIds">功能模块明细ID(多个逗号分隔)</param>
        /// <returns></returns>
        public virtual BaseResponse GetModuleDetailsData(string moduleId, string idOrPRow, string detailIds)
        {
            BaseResponse response = new BaseResponse();
            // MenuId is the instance's current menu and is passed with every module load.
            BaseModule module = GetBaseModule(moduleId, MenuId);
            if (module == null)
            {
                response.msg = "未找到模块" + moduleId + ",请检查配置";
                return response;
            }

            

            // With no detail ids the module's Fromkey is passed; with ids the key is empty.
            // GetBaseDetailModuel filters the form SQL to the listed ids and returns an empty
            // table when the id list gives no IN clause.
            DataTable dt = dataImpl.GetBaseDetailModuel(string.IsNullOrEmpty(detailIds) ? module.Fromkey : "", detailIds);
            Hashtable data = new Hashtable();


            var index = 0;
            foreach (DataRow row in dt.Rows)
            {
                // From the second row on, a fresh module is loaded, so each detail query gets a
                // module object not passed to an earlier GetModuleDetailData call.
                if(index>0)
                {
                    module = GetBaseModule(moduleId, MenuId);
                }
                BaseDetailModule detailmodule = new BaseDetailModule(row);
                BaseResponse br = GetModuleDetailData(module, detailmodule, idOrPRow, false, false, false, "");
                // Results are keyed by DetailId; a repeated id replaces the earlier result.
                data[detailmodule.DetailId] = br;
                index++;
            }
            response.data = data;
            // Success is set even when no detail row was found, with an empty hashtable as data.
            response.success = true;
            return response;
        }
        #endregion
    }
}
