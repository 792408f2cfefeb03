/*
 * Loads the detail rows that belong to a module record, either for on-screen display or for
 * export. GetModuleDetailData works out which SQL to run from the module and detail configuration,
 * builds a main-row parameter table, and applies the page parameters and an optional search
 * condition. It then adds a link condition between the main and detail fields, runs the query and
 * decorates the rows with combo display values, font colours, styles and file paths. GetExportData
 * runs the same resolution for many main rows at once: it either queries each row separately and
 * tags the results with link keys, or builds a single IN query over every main row. Both methods
 * write the row total into the shared tot field and read startsize and pageSize from the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;

using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Entities.Enums;

using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Util;
using Talsanix.WebErp.Core.Entities.Control;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using ICSharpCode.SharpZipLib.GZip;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 数据详情
        /// <summary>
        /// 获取指定模块的明细数据
        /// </summary>
        /// <param name="moduleId">根据专业ID和当前模块获取</param>
        /// <param name="detailId"></param>
        /// <param name="idOrPRow"></param>
        /// <param name="multi"></param>
        /// <param name="grid"></param>
        /// <returns></returns>
        public virtual BaseResponse GetModuleDetailData(string moduleId, int detailId, String idOrPRow, bool multi = false, bool grid = false, bool isAuditAttc = false, string pms = "")
        {
            // Resolves both configuration objects from their ids and then hands off to the
            // overload. The "noDetailSql" marker it gets back is replaced with a readable message
            // that names the module and detail ids.
            var module = GetBaseModule(moduleId, MenuId);
            var dModule = GetBaseDetailModuel(detailId, isAuditAttc);
            var ret = GetModuleDetailData(module, dModule, idOrPRow, multi, grid, isAuditAttc, pms);
            if (ret.msg == "noDetailSql")
            {
                ret.msg = "未找到模块编号【" + moduleId + "】下明细编号【" + detailId + "】的明细数据SQL，请检查相应模块的配置是否正确！";
            }
            return ret;
        }
        /// <summary>
        /// 根据模块获取指定的数据源
        /// </summary>
        /// <param name="module"></param>
        /// <param name="dModule"></param>
        /// <param name="idOrPRow"></param>
        /// <param name="multi"></param>
        /// <param name="grid"></param>
        /// <returns></returns>
        public virtual BaseResponse GetModuleDetailData(BaseModule module, BaseDetailModule dModule, String idOrPRow, bool multi = false, bool grid = false, bool isAuditAttc = false, string _pams = "")
        {
            // The response starts out unsuccessful, so a missing module or detail configuration
            // returns a response with success unset and no data.
            var bresp = new BaseResponse();
            if (module != null && dModule != null)
            {
                var orimodule = module;
                if (module.ModuleId == dModule.UnionMenuCode)
                {
                    module = GetBaseModule(dModule.UnionKey, MenuId);
                }
                // Audit attachments query the module's own master SQL, while normal details query
                // the detail's union SQL.
                var ssql = isAuditAttc ? module.MasterSql : dModule.UnionSql;
                var fromKey = dModule.Fromkey;
                var moduleId = dModule.ModuleId;
                bool isDetl = false;
                string condKey = "";
                Hashtable mainRow = null;
                Hashtable pms = null;
                if (idOrPRow.StartsWith("{"))
                {
                    mainRow = JSON.Decode(idOrPRow, typeof(Hashtable)) as Hashtable;
                }
                //从前台传来的前台页面传参
                if (!string.IsNullOrEmpty(_pams))
                {
                    pms = JSON.Decode(_pams) as Hashtable;
                    if (mainRow == null)
                    {
                        mainRow = pms;
                    }
                    else
                    {
                        //有些明细单据相对于主单据只取一小部分字段，此处防止没有取到的字段
                        foreach (DictionaryEntry de in pms)
                        {
                            mainRow[de.Key] = de.Value;
                        }
                    }
                }


                if (!string.IsNullOrEmpty(dModule.UnionMenuCode))
                {
                    var umodule = GetBaseModule(dModule.UnionMenuCode, MenuId);
                    if (umodule == null || string.IsNullOrEmpty(umodule.MasterSql))
                    {
                        // Returns without a msg, so the wrapper does not rewrite it into the
                        // missing-SQL text.
                        return bresp;
                    }
                    ssql = umodule.MasterSql;
                    fromKey = umodule.ModuleId;
                    moduleId = umodule.ModuleId;
                    condKey = umodule.CondKey;
                    isDetl = true;
                }


                if (string.IsNullOrEmpty(ssql))
                {
                    bresp.msg = "noDetailSql";
                    return bresp;
                }

                // Reports skip this lookup. Otherwise the first row of the master SQL filtered by
                // IdField = idOrPRow becomes the main row, and any query failure leaves mainRow
                // null.
                if (mainRow == null && !module.IsReport)
                {
                    if (!string.IsNullOrEmpty(module.MasterTable))
                    {
                        var querySql = DealQuerySql(module.MasterSql, "", null, null, module.IdField, idOrPRow);
                        try
                        {
                            mainRow = DataTableUtil.ToHashTable(dbOperator.ExecuteDataTable(querySql, 0, 1, true)).FirstOrDefault();
                        }
                        catch
                        {

                        }
                    }
                }
                // From here on mainRow is never null, so the ContainsKey and indexer calls below
                // can run on an empty table.
                if (mainRow == null)
                {
                    mainRow = new Hashtable();
                }

                string unField = "";
                unField = (dModule.UnionField ?? "").Trim(new char[] { '{', '}' });//参数剥离 { }

                //检查条件
                //当查看一对多明细时都需要加上综合查询条件，而一对一的明细则需要区分看待
                if (isDetl && mainRow != null && mainRow.ContainsKey("$isPms"))
                {
                    ssql = ReqSearchCondition(condKey, ssql, mainRow, mainRow);
                }

                // mainRow is used as both parameter sources, so placeholders in the SQL are filled
                // from the main row merged with the page parameters.
                ssql = DealQuerySql(ssql, pms: mainRow, leftPms: mainRow);

                if (!string.IsNullOrEmpty(unField))
                {
                    // The parent field defaults to the module's IdField. Braces are trimmed so
                    // "{orderid}" and "orderid" mean the same thing.
                    string parField = string.IsNullOrEmpty(dModule.UnionParentField) ? module.IdField : dModule.UnionParentField.Trim(new char[] { '{', '}' });

                    // The lookup uses the lowercased parent field name. If that key is missing but
                    // the detail field name is present, the two names are swapped. For example,
                    // unField "orderid" and parField "Id" with mainRow lacking "id" but holding
                    // "orderid" produce the condition Id='<value of orderid>'.
                    if (!mainRow.ContainsKey(parField.ToLower()))
                    {
                        if (mainRow.ContainsKey(unField))
                        {
                            string tmp = unField;
                            unField = parField;
                            parField = tmp;
                        }
                        else
                        {
                            // A link field that appears under neither name ends the call with
                            // success set to true and the configuration message in msg, with no
                            // data.
                            bresp.success = true;
                            bresp.msg = string.Format("配置错误：未在主表中找到关联字段{0},请检查配置是否正确！", parField);
                            return bresp;
                        }
                    }
                    // Single quotes in the value are doubled, so O'K becomes 'O''K' inside the
                    // literal.
                    var condition = string.Format("and {0}='{1}'", unField, Convert.ToString(mainRow[parField.ToLower()]).Replace("'", "''"));
                    ssql = new SqlAnalyzer(ssql).InsertWhere(new Dictionary<string, string> { { unField, condition } }, true, false, false);

                }
                if (!string.IsNullOrEmpty(dModule.UnionCond))
                {
                    var sqlAdd = PublicUtil.ReqSqlPms(mainRow, mainRow, dModule.UnionCond, PmType.DicPms, user);
                    ssql = new SqlAnalyzer(ssql).InsertWhere(new Dictionary<string, string> { { unField, sqlAdd } }, true, false, false);
                }
                Dictionary<string, string> dic = null;
                Dictionary<string, string> fontColors = null;
                DataTable styles = null;
                String[] picFields = new String[] { };
                List<ComboBox> boxs = null;
                if (!string.IsNullOrEmpty(moduleId))
                {
                    // Column metadata for the resolved module id supplies three things: combo
                    // controls whose value and display fields differ, font colours (grid mode
                    // only), and fields of the LabPic or LabPicEx type that hold file paths.
                    var dt = dataImpl.GetColorAndBoxColumns(moduleId);
                    boxs = dt.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty(DataTableUtil.Get(row, "fieldsql", null) == null ? "" : DataTableUtil.Get(row, "fieldsql", null).ToString())).Select(row => util.CreateControl(row, module, false) as ComboBox).Where(box => box != null && box.valueField != box.displayField).ToList();
                    if (grid)
                    {
                        // Keys are lowercased field names, and ToDictionary needs them to be
                        // distinct after lowercasing.
                        fontColors = dt.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty(DataTableUtil.Get(row, "fontcolor", null) == null ? "" : DataTableUtil.Get(row, "fontcolor", null).ToString())).ToDictionary(row => (DataTableUtil.Get(row, "fieldname", "") == null ? "" : DataTableUtil.Get(row, "fieldname", "").ToString()).ToLower(), row => DataTableUtil.Get(row, "fontcolor", "") == null ? "" : DataTableUtil.Get(row, "fontcolor", "").ToString());
                    }
                    picFields = dt.Rows.Cast<DataRow>().Where(row => StructUtil.ToInt32(DataTableUtil.Get(row, "fieldtype", null)) == (Int32)Talsanix.WebErp.Core.Entities.Enums.ControlType.LabPic || StructUtil.ToInt32(DataTableUtil.Get(row, "fieldtype", null)) == (Int32)Talsanix.WebErp.Core.Entities.Enums.ControlType.LabPicEx).Select(row => (DataTableUtil.Get(row, "fieldname", "") == null ? "" : DataTableUtil.Get(row, "fieldname", "").ToString()).ToLower()).ToArray();
                }
                styles = GetStyles(fromKey);
                // The colour and style callbacks are passed on only when there is something to
                // apply; otherwise null goes to ToHashTable.
                var fon = new Func<DataRow, Hashtable>(row => FillFontColor(row, fontColors));
                var sty = new Func<DataRow, Hashtable>(row => FillStyles(row, styles));
              
                // Multi mode runs the SQL as a data set and returns one row list per result table.
                // It does no paging and no combo conversion, and it does not assign tot itself.
                if (multi)
                {
                    var detlDs = dbOperator.ExecuteDataSet(ssql, true);
                    ArrayList al = new ArrayList();
                    foreach (DataTable detlDt in detlDs.Tables)
                    {
                        al.Add(DataTableUtil.ToHashTable(detlDt, dic, fontColors == null || fontColors.Count == 0 ? null : fon, styles == null || styles.Rows.Count == 0 ? null : sty, true, true, false, (r, name, v) =>
                        {
                            return FillFilePath(picFields, name, v, r);
                        }));
                    }
                    bresp.data = al;
                }
                else
                {
                    // A null DisPlayRows is stored back as 0, which means "use pageSize".
                    if (dModule.DisPlayRows == null)
                    {
                        dModule.DisPlayRows = 0;
                    }
                    // UnionType 1 reads every row from offset 0 with count -1. Other types page
                    // from startsize. For example, DisPlayRows 0 with pageSize 20 reads 20 rows,
                    // and DisPlayRows 5 reads 5.
                    var detlDt = dbOperator.ExecuteDataTable(ssql, dModule.UnionType == 1 ? 0 : startsize, dModule.UnionType != 1 ? (dModule.DisPlayRows == 0 ? pageSize : StructUtil.ToInt32(dModule.DisPlayRows)) : -1, out tot, true);
                    if (detlDt != null && detlDt.Columns.Count > 0)
                    {
                        // Records the detail result's column names and types on the module that
                        // was used for the query.
                        module.MainDataColumns = detlDt.Columns.Cast<DataColumn>().Select(col => new KeyValuePair<string, string>(col.ColumnName, PublicUtil.TypeToColumnType(col.DataType))).ToList();
                        IList<Hashtable> details = DataTableUtil.ToHashTable(detlDt, dic, fontColors == null || fontColors.Count == 0 ? null : fon, styles == null || styles.Rows.Count == 0 ? null : sty, true, true, false, (r, name, v) =>
                            {
                                return FillFilePath(picFields, name, v, r);
                            });
                        // Combo values are converted under the key "<moduleId>=>detail id", for
                        // example "M1=>D2", or just the module id when there is no detail id.
                        bresp.data = ConvertBoxVal(details, boxs, module.ModuleId + (string.IsNullOrEmpty(moduleId) ? "" : ("=>" + moduleId)));
                    }
                }
                // tot is an instance field filled by the paged query; in multi mode it carries
                // whatever value it already held.
                bresp.tot = tot;
                bresp.success = true;
                bresp.other = orimodule;
            }
            return bresp;
        }



        /// <summary>
        /// Builds export data for a batch of main rows, using the same SQL resolution as
        /// GetModuleDetailData. index is the batch number used to offset link keys.
        /// </summary>
        public BaseResponse GetExportData(string moduleId, int detailId, List<Hashtable> mainData, int index, bool multi = false, bool grid = false, bool isAuditAttc = false)
        {
            BaseResponse bresp = new BaseResponse();
            BaseModule module = GetBaseModule(moduleId, MenuId);
            var dModule = GetBaseDetailModuel(detailId, isAuditAttc);
            if (module != null && dModule != null)
            {
                if (module.ModuleId == dModule.UnionMenuCode)
                {
                    module = GetBaseModule(dModule.UnionKey, MenuId);
                }
                var ssql = isAuditAttc ? module.MasterSql : dModule.UnionSql;
                var fromKey = dModule.Fromkey;
                var dModuleId = dModule.ModuleId;
                if (!string.IsNullOrEmpty(dModule.UnionMenuCode))
                {
                    var umodule = GetBaseModule(dModule.UnionMenuCode, MenuId);
                    if (umodule == null || string.IsNullOrEmpty(umodule.MasterSql))
                    {
                        return bresp;
                    }
                    ssql = umodule.MasterSql;
                    fromKey = umodule.ModuleId;
                    dModuleId = umodule.ModuleId;
                }
                if (string.IsNullOrEmpty(ssql))
                {
                    bresp.msg = "noDetailSql";
                    return bresp;
                }

                string unField = (dModule.UnionField ?? "").Trim(new char[] { '{', '}' });//参数剥离 { }
                string parField = string.IsNullOrEmpty(dModule.UnionParentField) ? module.IdField : dModule.UnionParentField.Trim(new char[] { '{', '}' });

                Hashtable data = new Hashtable();
                // With no link field, each main row runs its own detail query. Matching keys tie
                // the two row sets together: unionmainkey on the main row and uniondetailkey on
                // each of its detail rows.
                if (string.IsNullOrEmpty(unField))
                {
                    for (int i = 0; i < mainData.Count; i++)
                    {
                        // Keys are unique across batches of 2000. With index 3 and i 5 the key is
                        // 4005; with index 0 the key is just i.
                        var detailKey = index > 0 ? i + (index - 1) * 2000 : i; //处理删除导出数据后导出错误的问题
                        var querySql = ssql;
                        querySql = DealQuerySql(querySql, pms: mainData[i], leftPms: mainData[i]);
                        DataTable detlDt = dbOperator.ExecuteDataTable(querySql, 0, -1, out tot, true);
                        //判断能不能导出
                        if (detlDt != null && detlDt.Rows.Count > 0)
                        {
                            // If any main row has more than 50 detail rows while the batch has
                            // more than 1000 main rows, the export stops. Only the stopexport flag
                            // is returned, and rows handled earlier in the loop have already been
                            // given unionmainkey.
                            if (detlDt.Rows.Count > 50)
                            {
                                if (mainData.Count > 1000)
                                {
                                    bresp.other = true;
                                    data["stopexport"] = true;
                                    bresp.data = data;
                                    bresp.success = true;
                                    return bresp;
                                }
                            }
                            List<Hashtable> rows = DataTableUtil.ToHashTable(detlDt) as List<Hashtable>;
                            foreach (Hashtable kv in rows)
                            {
                                kv.Add("uniondetailkey", detailKey);
                            }
                            if (data.Contains("detailData"))
                            {
                                List<Hashtable> t = data["detailData"] as List<Hashtable>;
                                // Each main row's detail rows are appended to one flat list.
                                data["detailData"] = t.Concat(rows).ToList();
                            }
                            else
                            {
                                data["detailData"] = rows;
                            }

                        }
                        // Every main row gets a key, including rows that produced no detail rows.
                        mainData[i].Add("unionmainkey", detailKey);
                    }
                    data["mainData"] = mainData;
                    bresp.data = data;
                    bresp.other = true;
                }
                else
                {

                    // Placeholders are resolved against an empty table, because the link to the
                    // main rows comes only from the IN list.
                    Hashtable mainRow = new Hashtable();
                    ssql = DealQuerySql(ssql, pms: mainRow, leftPms: mainRow);
                    // Builds " and unField in ( 'A','O''K' )" from the parent field of each main
                    // row. The parent field name is used here as given, not lowercased.
                    string cond = " and " + unField + " in ( ";
                    foreach (var pk in mainData)
                    {
                        cond += string.Format("'{0}',", Convert.ToString(pk[parField]).Replace("'", "''"));
                    }
                    // Removes the trailing comma. With an empty mainData it removes the space
                    // after "(" instead, giving "in ( )".
                    string cond_ = cond.Substring(0, cond.Length - 1);
                    ssql = new SqlAnalyzer(ssql).InsertWhere(new Dictionary<string, string> { { unField, cond_ + " )" } }, true, false, false);
                    DataTable detlDt0 = dbOperator.ExecuteDataTable(ssql, 0, -1, out tot, true);
                    var dt = dataImpl.GetColorAndBoxColumns(dModuleId);
                    List<ComboBox> boxs = dt.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty(DataTableUtil.Get(row, "fieldsql", null) == null ? "" : DataTableUtil.Get(row, "fieldsql", null).ToString())).Select(row => util.CreateControl(row, module, false) as ComboBox).Where(box => box != null && box.valueField != box.displayField).ToList();
                    if (detlDt0 != null && detlDt0.Columns.Count > 0)
                    {
                        module.MainDataColumns = detlDt0.Columns.Cast<DataColumn>().Select(col => new KeyValuePair<string, string>(col.ColumnName, PublicUtil.TypeToColumnType(col.DataType))).ToList();
                        // Export rows get combo conversion only, with no font colours, styles or
                        // file paths.
                        IList<Hashtable> details = DataTableUtil.ToHashTable(detlDt0);
                        bresp.data = ConvertBoxVal(details, boxs, module.ModuleId + (string.IsNullOrEmpty(dModuleId) ? "" : ("=>" + dModuleId)));
                    }

                }
                bresp.tot = tot;
                bresp.success = true;
            }
            return bresp;
        }

        #endregion




        #region 报表查询条件处理
        /// <summary>
        /// 条件查询SQL处理
        /// </summary>
        /// <param name="condkey"></param>
        /// <param name="sourceSql"></param>
        /// <param name="pms"></param>
        /// <param name="leftRecord"></param>
        /// <param name="repCond">重置查询条件</param>
        /// <returns></returns>
        protected string ReqSearchCondition(string condkey, string sourceSql, Hashtable pms, Hashtable leftRecord, bool repCond = false)
        {
            // An empty condition key leaves the SQL unchanged. Otherwise the condition rows stored
            // under that key are loaded and applied by the DataTable overload.
            if (string.IsNullOrEmpty(condkey)) return sourceSql;
            var dt = dataImpl.GetCondition(condkey, 0);
            return ReqSearchCondition(dt, sourceSql, pms, leftRecord, repCond);
        }

     
        #endregion



    }

}
