/*
 * Serves a module's flow-chart settings and the portal desktop data by turning database rows and
 * JSON strings into Hashtables inside a BaseResponse. The flow-chart methods pass through
 * dataImpl: reading decodes each stored option JSON under its config name, and full updates
 * reshape the incoming JSON before saving. The desktop methods first call a dataImpl
 * check-and-fill step, then load item rows and run them through AnalyseBSDesktopData. That method
 * gets each enabled item's data from SQL, a stored procedure, a module query or literal text,
 * filters it when a search value is given, and sorts the items by order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talsanix.Web.Core;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// WebERP系统中用户、角色、权限管理的具体实现。
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 根据模块标识和类型，获取缓存的模块流程图节点配置数据。仅供内部调用。
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="moduleType">1-EPR业务模块；  1-报表模块</param>
        /// <param name="billType">1-单据模块；0-列表模块</param>
        /// <returns></returns>
        public BaseResponse GetFlowChartOption(string moduleId, int moduleType, string billType)
        {
            BaseResponse rsp = new BaseResponse();
            // Each row yields one entry: the decoded option under its cfgName. Hashtable.Add
            // throws on a repeated cfgName, and the cast expects every option to decode to a JSON
            // object.
            DataTable list_dt = this.dataImpl.GetFlowChartOption(moduleId, moduleType, billType);
            Hashtable all_ht = new Hashtable();
            foreach (DataRow item in list_dt.Rows.Cast<DataRow>())
            {
                Hashtable option_ht = (Hashtable)JSON.Decode(item["option"]?.ToString() ?? "");
                string cfgname = item["cfgName"]?.ToString() ?? "";
                all_ht.Add(cfgname, option_ht);
            }
            rsp.data = all_ht;
            rsp.success = true;
            return rsp;
        }

        /// <summary>
        /// 更新模块的流程图属性。更新的属性完全覆盖原属性。
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="moduleType">1-EPR业务模块；  1-报表模块</param>
        /// <param name="billType">1-单据模块；0-列表模块</param>
        /// <param name="options">属性JSON</param>
        /// <returns></returns>
        public BaseResponse UpdateFlowChartOption(string moduleId, int moduleType, string billType, string options)
        {
            BaseResponse rsp = new BaseResponse();
            Hashtable all_ht = (Hashtable)JSON.Decode(options);
            var keys = all_ht.Keys;
            Hashtable globalCfg_ht = new Hashtable();
            Hashtable flowCfg_ht = new Hashtable();
            // Keys containing "flowstate" have their inner entries lifted to the top level, and
            // all other keys are gathered into one object. For example,
            // {"flowstate1":{"a":1},"title":"x"} becomes {"a":1,"globalCfg":{"title":"x"}}.
            foreach (string key in keys)
            {
                if (key.IndexOf("flowstate") > -1)
                {
                    Hashtable oneFlow = all_ht[key] as Hashtable;
                    var innerKeys = oneFlow.Keys;
                    foreach (string innerKey in innerKeys)
                    {
                        // Inner keys from different flowstate objects share one table, so the same
                        // inner key in two of them makes Add throw.
                        flowCfg_ht.Add(innerKey, oneFlow[innerKey]);
                    }
                }
                else
                {
                    globalCfg_ht.Add(key, all_ht[key]);
                }
            }
            // Added after the loop, so an inner flowstate key named "globalCfg" already in the
            // table makes this Add throw.
            flowCfg_ht.Add("globalCfg", globalCfg_ht);
            rsp = this.dataImpl.UpdateFlowChartOption(moduleId, moduleType, billType, flowCfg_ht, true);
            return rsp;
        }

        /// <summary>
        /// 更新模块的流程图属性。更新的属性覆盖原属性。
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="moduleType">1-EPR业务模块；  1-报表模块</param>
        /// <param name="billType">1-单据模块；0-列表模块</param>
        /// <param name="options">属性JSON</param>
        /// <returns></returns>
        public BaseResponse UpdatePartFlowChartOption(string moduleId, int moduleType, string billType, string options)
        {
            BaseResponse rsp = new BaseResponse();
            Hashtable all_ht = (Hashtable)JSON.Decode(options);
            // Sends the decoded JSON unchanged, with no flowstate/globalCfg reshaping, and passes
            // false where the full update passes true.
            rsp = this.dataImpl.UpdateFlowChartOption(moduleId, moduleType, billType, all_ht, false);
            return rsp;
        }

        /// <summary>
        /// 获取最后更新流程图时间小于模块更新时间的模块列表
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetUpdFlowChartList()
        {
            BaseResponse rsp = new BaseResponse();
            Hashtable ht = this.dataImpl.GetUpdFlowChartList();
            rsp.data = ht;
            rsp.success = true;
            rsp.msg = "成功获取了需要生成流程图的模块列表。";
            return rsp;
        }

        /// <summary>
        /// 获取当前工作台的数据。
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetBSDesktopData_old()
        {
            BaseResponse rsp = new BaseResponse();
            Hashtable ht = new Hashtable();
            try
            {
                DataTable dt;
                // Each query is guarded by a sys.views existence check, so the view is only
                // selected when it exists in the connected database.
                dt = this.dbOperator.ExecuteDataTable("if exists(select * from sys.views where name = 'BI_TOP1View') exec('select * from BI_TOP1View')", true);
                ht.Add("FirstIcons", dt);

                dt = this.dbOperator.ExecuteDataTable("if exists(select * from sys.views where name = 'BI_TOP2View') exec('select * from BI_TOP2View')", true);
                ht.Add("SecondPercent", dt);

                dt = this.dbOperator.ExecuteDataTable("if exists(select * from sys.views where name = 'BI_TOP3View') exec('select * from BI_TOP3View')", true);
                ht.Add("ThirdFunnel", dt);

                dt = this.dbOperator.ExecuteDataTable("if exists(select * from sys.views where name = 'BI_TOP4View') exec('select * from BI_TOP4View')", true);
                ht.Add("FourTotal", dt);

                dt = this.dbOperator.ExecuteDataTable("if exists(select * from sys.views where name = 'BI_TOP5View') exec('select * from BI_TOP5View')", true);
                ht.Add("FiveDay", dt);

                dt = this.dbOperator.ExecuteDataTable("if exists(select * from sys.views where name = 'BI_TOP6View') exec('select * from BI_TOP6View')", true);
                ht.Add("SixOrder", dt);

                rsp.data = ht;
                rsp.success = true;
                return rsp;
            }
            catch (Exception e)
            {
                // Any exception from any of the six queries lands here and still reports success,
                // with data set to false and no partial results.
                rsp.success = true;
                rsp.data = false;
                rsp.msg = "所连接的数据库中没有需要的视图";
                return rsp;
            }
        }
        /// <summary>
        /// 分析执行工作台数据
        /// </summary>
        /// <param name="itemsDT"></param>
        /// <returns></returns>
        List<Hashtable> AnalyseBSDesktopData(System.Data.DataTable itemsDT)
        {
            string msg;
            // Throws away the message, and without a search value no filtering is done.
            return AnalyseBSDesktopData(itemsDT, out msg);
        }

        /// <summary>
        /// 分析执行工作台数据
        /// </summary>
        /// <param name="itemsDT"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        List<Hashtable> AnalyseBSDesktopData(System.Data.DataTable itemsDT, out string msg, String queryVal = "")
        {
            string sVal = queryVal;
            msg = "";
            List<Hashtable> list = new List<Hashtable>();
            foreach (DataRow rowItem in itemsDT.Rows)
            {
                Hashtable specificItemHT = DataTableUtil.ToHashTable(rowItem, false, true, false);
                string itemCode = rowItem["itemCode"]?.ToString() ?? "";
                string dataSource = (rowItem["itemDataSource"]?.ToString() ?? "").Trim();
                int itemEnable = StructUtil.ToInt32(rowItem["enableflag"]?.ToString() ?? "");
                int itemLinked = StructUtil.ToInt32(rowItem["itemLinked"]?.ToString() ?? "");
                string itemTypeFull = rowItem["itemTypeFull"]?.ToString() ?? "";//类型全称
                int id = StructUtil.ToInt32(rowItem["id"]?.ToString() ?? "");

                // Rows whose enable flag is not exactly 1 are skipped and do not appear in the
                // result.
                if (itemEnable != 1) { continue; }
                if (itemTypeFull == "0103")
                {
                    // Type "0103" always takes its data from GetDeskTopCommonUse by row id and
                    // ignores the data source and the linked flag.
                    specificItemHT.Add("sourceData", GetDeskTopCommonUse(id));
                }
                else
                {
                    // Only linked items with both a code and a data source are run. Other items
                    // are returned without a "sourceData" entry.
                    if (itemLinked == 1 && !String.IsNullOrEmpty(itemCode) && !String.IsNullOrEmpty(dataSource))
                    {
                        string reqStr = PublicUtil.ReqSqlPmsByRow(rowItem, null, dataSource, Web.Core.Entities.Enums.PmType.String, null);//请求字符串
                        //1.如果以@开头表示是sql脚本；
                        //2.如果以！开头是存储过程,值格式为：（省略了exec）
                        //！procedureName(a,b,c)
                        try
                        {
                            if (dataSource.StartsWith("@"))
                            {
                                //从第一位开始
                                specificItemHT.Add("sourceData", DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(reqStr.Substring(1), true)));
                            }
                            else if (dataSource.StartsWith("!"))
                            {
                                // Turns the procedure form into an exec statement. For example,
                                // "!proc(a,b,c)" becomes "exec proc a,b,c".
                                reqStr = "exec " + reqStr.Replace("!", "").Replace("(", " ").Replace(")", "");
                                specificItemHT.Add("sourceData", dbOperator.ExecuteDataTable(reqStr, true));
                            }
                            else if (dataSource.Length < 20)
                            {
                                //通过模块来执行并获取值，则模块的查询必须不能有参数
                                BaseResponse rsp = this.GetModuleData(dataSource, null, null, null, null, false, false, 0, 0);
                                // On a failed module query no "sourceData" is added, so a later
                                // lookup of that key returns null.
                                if (rsp.success)
                                {
                                    specificItemHT.Add("sourceData", rsp.data);
                                }
                            }
                            else
                            {
                                // Sources of 20 or more characters that start with neither "@" nor
                                // "!" are returned as literal text.
                                specificItemHT.Add("sourceData", dataSource);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from any branch stores its message text as the item's
                            // data instead of propagating.
                            specificItemHT.Add("sourceData", "数据执行过程失败：" + ex.Message);
                        }
                        if (!String.IsNullOrEmpty(sVal)) //关联查询
                        {
                            //如果是关联查询，先把datatable转换一下
                            DataTable tempDT = specificItemHT["sourceData"] as DataTable;
                            // Filtering only applies when the data is a non-empty DataTable. Text,
                            // module results and error messages pass through unfiltered.
                            if (tempDT != null && tempDT.Rows.Count > 0)
                            {
                                var temp = tempDT.AsEnumerable();
                                string condition = (rowItem["condition"]?.ToString() ?? "").Trim().ToLower();
                                string queryField = (rowItem["queryField"]?.ToString() ?? "").Trim();
                                if (!String.IsNullOrEmpty(condition))
                                {
                                    // The condition is trimmed and lowercased, then one leading
                                    // "where", "and" and "or" are checked in that order. For
                                    // example, "WHERE a=1" becomes " a=1".
                                    if (condition.StartsWith("where"))
                                    {
                                        condition = condition.Substring(5);
                                    }
                                    if (condition.StartsWith("and"))
                                    {
                                        condition = condition.Substring(3);
                                    }
                                    if (condition.StartsWith("or"))
                                    {
                                        condition = condition.Substring(2);
                                    }
                                    Hashtable instance = new Hashtable() { { "value", sVal } };
                                    // Fills the search value into the condition through the
                                    // "value" key before it is handed to DataTable.Select.
                                    condition = PublicUtil.ReqSqlPms(instance, null, condition, Web.Core.Entities.Enums.PmType.String, user);//请求字符串
                                    try
                                    {
                                        DataRow[] clasArr = tempDT.Select(condition);
                                        specificItemHT["sourceData"] = clasArr;
                                    }
                                    catch (Exception ex)
                                    {
                                        // A bad filter expression is added to msg with a "; "
                                        // prefix, and the item keeps its unfiltered table.
                                        msg += "; " + ex.Message;
                                    }
                                }
                                else if (!String.IsNullOrEmpty(queryField))
                                {
                                    if (tempDT.Columns.Contains(queryField))
                                    {
                                        //如果没有指定过滤条件，则从sourceField中获取的必须是DataTable
                                        EnumerableRowCollection<DataRow> clasArr = temp.Where(oneRow =>
                                        {
                                            // Keeps rows whose queryField text contains the search
                                            // value as a substring. The result is a lazy LINQ
                                            // sequence, evaluated only when it is enumerated.
                                            return (oneRow[queryField]?.ToString() ?? "").IndexOf(sVal) > -1;
                                        });
                                        specificItemHT["sourceData"] = clasArr;
                                    }
                                }
                            }
                        }
                    }
                }
                // Drops the raw data source text from the returned item. Removing a key that is
                // absent does nothing.
                specificItemHT.Remove("itemdatasource");
                list.Add(specificItemHT);
            }
            //使用lambda表达式
            list.Sort((item1, item2) =>
            {
                // Needs every item to carry an "itemorder" boxed as an int, or the cast throws.
                // For orders 3 and 1 the comparer returns 2, so the item with order 1 comes first.
                int index1 = (int)item1["itemorder"];
                int index2 = (int)item2["itemorder"];
                return index1 - index2;
            });
            return list;
        }

        /// <summary>
        /// 获取智慧门户的配置数据。（智慧门户）从数据库中经过层层简化，可返回每个项的实际数据。
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetBSDesktopData()
        {
            BaseResponse rsp = new BaseResponse();
            // Runs the check-and-fill step for the current user before the item list is read, so
            // the read sees any rows it adds.
            dataImpl.CheckAndFillBSDesktop(this.user.UserId);
            DataTable itemsDT = dataImpl.GetBSDesktopItemList(this.user.UserId, this.user.UserName);
            List<Hashtable> list = AnalyseBSDesktopData(itemsDT);
            rsp.success = true;
            rsp.data = list;
            return rsp;
        }

        /// <summary>
        /// 获取智能门户指定常用模块的配置数据。（智能门户）从数据库中经过层层简化，可返回每个项的实际数据。
        /// </summary>
        /// <param name="dllcoid">模块ID</param>
        /// <param name="queryVal">搜索输入的值</param>
        /// <returns></returns>
        public BaseResponse GetBSDesktopModuleData(string dllcoid, string queryVal = "")
        {
            BaseResponse rsp = new BaseResponse();
            dataImpl.CheckAndFillDesktopModuleOper(dllcoid, user.UserId);
            DataTable itemsDT = dataImpl.GetBSDesktopModuleItemList(dllcoid, this.user.UserId);
            string msg;
            // Unlike GetBSDesktopData, this passes the search value and returns the collected
            // filter errors in msg. success is still true when msg has errors.
            List<Hashtable> list = AnalyseBSDesktopData(itemsDT, out msg, queryVal);
            rsp.success = true;
            rsp.msg = msg;
            rsp.data = list;
            return rsp;
        }

        /// <summary>
        /// 获取智能门户配置界面的数据
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetBSDesktopAdminBase()
        {
            BaseResponse rsp = new BaseResponse();
            DataTable dt = dataImpl.GetBSDesktopAdminBase();
            // tot gives the row count of the admin base table alongside the converted rows.
            rsp.data = DataTableUtil.ToHashTable(dt, false);
            rsp.tot = dt.Rows.Count;
            rsp.success = true;
            return rsp;
        }
    }
}
