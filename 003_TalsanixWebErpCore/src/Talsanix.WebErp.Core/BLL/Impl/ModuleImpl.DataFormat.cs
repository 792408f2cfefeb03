/*
 * Turns module metadata and query results into display-ready data. It orders field-definition rows
 * into components and builds per-field format and font-colour lookups. It evaluates conditional
 * row and cell style rules against a data row, adds display text next to combo-box codes, and
 * rewrites attachment paths. ConvertBoxVal gathers each box's distinct codes and hands them to
 * GetBoxDatas, which queries the box's data source in batches and merges every code-to-name pair
 * into one dictionary per box.
 */
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{

    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 其他
        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="dtval"></param>
        /// <returns></returns>
        [Avail]
        public IList<Component> ToColumns(DataTable dtval, Boolean selfEdit, Module module=null)
        {
            // The lambda captures tabIndex and increments it once per row as ToList enumerates, so
            // rows get 0, 1, 2… in table order.
            var tabIndex = 0;

            var rows = dtval.Rows.Cast<DataRow>().Select(row => new RowColumn(row, selfEdit, util)
            {
                tabIndex=tabIndex++,
                defaultval=util.GetDefaultValue(DataTableUtil.GetRowVal(row,"defaultValue","")+"",null),
            }).ToList();
            // ToList forces the lambda to run, so each hidden RowColumn (the same objects held in
            // rows) gets ControlTabIndex -1 before the list is returned.
            var fields=rows.Where(com => com.hidden == true).Select(com => { com.ControlTabIndex = -1; return (Field)com; }).ToList();
            var coms=rows.Where(com => com.hidden != true).Select(com=>(Field)com).ToList();
            // Hidden and visible components are both returned, in their original row order.
            return rows.ToList<Component>();
        }
        /// <summary>
        /// 获取格式化控件的格式化js
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        protected Dictionary<string, string> GetFormatColumns(string moduleId)
        {
            // Callers get null rather than an empty dictionary when no module id is given.
            if (String.IsNullOrEmpty(moduleId))
            {
                return null;
            }
            var dtval = dataImpl.GetFormatColumns(moduleId);
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (DataRow row in dtval.Rows)
            {
                // Keys are lower-cased, so lookups must use lower-case field names.
                var fieldname= (DataTableUtil.Get(row, "fieldname", "")+"").ToLower();
                var format= DataTableUtil.Get(row, "dataformat", "") + "" ;
                // When a field name repeats, the first row's format is kept.
                if (!dic.ContainsKey(fieldname))
                {
                    dic.Add(fieldname, format);
                }
            }
            return dic;
        }

        /// <summary>
        /// 给模块列设置前景色背景色字体
        /// </summary>
        /// <param name="row"></param>
        /// <param name="colors"></param>
        /// <returns></returns>
        protected Hashtable FillFontColor(DataRow row, Dictionary<string, string> colors)
        {
            // Null, not an empty table, signals that there are no colour expressions.
            if (colors==null||colors.Count<=0)
            {
                return null;
            }
            var styles = new Hashtable();
            foreach (var kv in colors)
            {
                // Each value is evaluated against the row, and the result is stored under the same
                // key.
                styles[kv.Key] = util.GetDefaultValue(kv.Value, row, null);
            }
            return styles;
        }

        /// <summary>
        /// 增加处理行或格子的样式，为了区分，表达式如果为列表达式加中括号，样式也加[]
        /// 如：[name]='值'，[name]red(样式为格子样式)
        /// Field1-2='值'，background=yellow
        /// 
        /// background 对应的是背景色，别写成baekground啦
        /// color 对应字体色
        /// fontsize=12px 字体大小
        /// 
        /// </summary>
        /// <param name="row"></param>
        /// <param name="colorDt"></param>
        /// <returns></returns>
        protected Hashtable FillStyles(DataRow row, DataTable colorDt)
        {
            // Null means there are no rules; an empty Hashtable (returned at the end) means rules
            // existed but none matched.
            if (colorDt == null || colorDt.Rows.Count <= 0)
            {
                return null;
            }
            var styles = new Hashtable();
            var rowStyles = new ArrayList();
            var cellStyles = new Hashtable();
            foreach (DataRow r in colorDt.Rows)
            {
                var cl = new ModuleColor(r);
                var cond = cl.Cond;
                var fieldname = "rowcolor";
                var hasFieldName = false;
                var addStyles = new List<string>();
                // Matches bracketed tokens such as "[name]", which mark a rule as a cell rule
                // rather than a row rule.
                var reg = new Regex("\\[([^\\[])*?\\]");
                if (string.IsNullOrEmpty(cond))
                {
                    continue;
                }
                // Only the first bracketed token names the target cell, even if the condition
                // mentions several columns.
                var nnm = reg.Matches(cond);
                var sts = cl.ToSArray();
                var uStyle = ModuleColor.ToStyleStr(sts);
                // Rules that produce no style text are skipped before their condition is
                // evaluated.
                if (string.IsNullOrEmpty(uStyle))
                {
                    continue;
                }
                if (nnm.Count > 0)
                {
                    // Brackets become braces for evaluation, e.g. "[Name]='a'" is evaluated as
                    // "{Name}='a'" and targets field "name".
                    cond = cond.Replace("[", "{").Replace("]", "}");
                    fieldname = nnm[0].Value.Replace("[", "").Replace("]", "").ToLower();
                    hasFieldName = true;
                }

                if (Talsanix.Web.Core.Util.StructUtil.ToBoolean( util.EvalCond(cond, row,null)))
                {
                    if (hasFieldName)
                    {
                        // A later matching rule for the same cell overwrites an earlier one.
                        cellStyles[fieldname] = uStyle;
                    }else {
                        // Row styles from all matching rules accumulate; duplicates are removed
                        // before they are joined into one style string.
                        rowStyles.AddRange(sts);
                    }
                        
                }

            }
            if (cellStyles.Count > 0)
            {
                styles.Add("cellstyle", cellStyles);
            }
            if(rowStyles.Count > 0)
            {
                rowStyles = ListUtil.RemoveSameObj(rowStyles);
                styles.Add("rowstyle", ModuleColor.ToStyleStr(rowStyles));
            }

            return styles;
        }

        /// <summary>
        /// 填充下拉等本地数据
        /// </summary>
        /// <param name="kvs"></param>
        /// <param name="datas"></param>
        /// <param name="box"></param>
        /// <param name="vals"></param>
        /// <param name="moduleId"></param>
        private void GetBoxDatas(ref Dictionary<string, string> kvs, IList<Hashtable> datas, ComboBox box, List<object> vals,string moduleId)
        {
    
            var sql = box.DataSource;

            // Codes are queried in chunks of at most 1000. With 2500 codes, the loop makes two
            // recursive calls of 1000, and the remaining 500 are handled in this call.
            int max = 1000;
            if (vals.Count > max )
            {
                while (vals.Count > max)
                {
                    var tmp = vals.Take(max).ToList();
                    vals = vals.Skip(max).ToList();
                    // Every batch writes into the same kvs, so results from all chunks merge into
                    // one dictionary.
                    GetBoxDatas(ref kvs, datas, box, tmp, moduleId);
                }
            }
            var scodes= ListUtil.SJoin(vals, ",");
            // The flag is false when the data source SQL references P_BaseMixInfoTab, and it is
            // passed as both boolean arguments of DealQuerySql.
            var useFunc = sql.IndexOf("P_BaseMixInfoTab")<0;

            // The first data row provides the context for the query, together with the value field
            // and the comma-joined codes.
            sql = DealQuerySql(sql, datas[0], null, null, box.valueField, scodes, useFunc, useFunc);
            try
            {
                var dataTable = dbOperator.ExecuteDataTable(sql,true);
                foreach (DataRow dr in dataTable.Rows)
                {
                    var tmpVal = DataTableUtil.Get(dr, box.valueField, null) + "";
                    var tmpName = DataTableUtil.Get(dr, box.displayField, null) + "";
                    // If the source returns the same value twice, the first display name is kept.
                    if (!kvs.ContainsKey(tmpVal))
                    {
                        kvs.Add(tmpVal, tmpName);
                    }
                }
            }
            catch(Exception ex)
            {
                // Only a failed conversion to int triggers one retry; any other error is just
                // logged.
                if (ex.GetErrMsg().IndexOf("转换成数据类型 int 时失败") > -1) {
                    //尝试处理一下 去掉数字不可见的字符
                    scodes=new Regex(@"[^\d\.\-\'\,]").Replace(scodes, "0");
                    sql = DealQuerySql(sql, datas[0], null, null, box.valueField, scodes, true, true);
                    try
                    {
                        LoggerHandler.Error(this, $"加载数据时解析字典数据出错{moduleId}=>{box.name}:{sql},已尝试处理并重新解析！", ex);
                        var dataTable = dbOperator.ExecuteDataTable(sql,true);
                        foreach (DataRow dr in dataTable.Rows)
                        {
                            var tmpVal = DataTableUtil.Get(dr, box.valueField, null)+"";
                            // Unlike the first pass, the retry ignores rows whose value is empty.
                            if (string.IsNullOrEmpty(tmpVal))
                            {
                                continue;
                            }
                            if (!kvs.ContainsKey(tmpVal))
                            {
                                kvs.Add(tmpVal,DataTableUtil.Get(dr, box.displayField, null) + "");
                            }
                        }
                    }
                    catch (Exception ex2) {

                        // Errors are logged, not rethrown, so kvs may stay partial and those codes
                        // get no display column.
                        LoggerHandler.Error(this, $"再次尝试加载数据时解析字典数据出错{moduleId}=>{box.name}:{sql},请检查", ex2);

                    }
                }
                else
                {
                    LoggerHandler.Error(this, $"加载数据时解析字典数据出错{moduleId}=>{box.name}:{sql},请检查", ex);
                }

            }

        }

        /// <summary>
        /// 将模块下拉字典值转换成显示值
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="boxs"></param>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        [Avail]
        protected IList<Hashtable> ConvertBoxVal(IList<Hashtable> datas,List<ComboBox> boxs,string moduleId)
        {
            // Input is returned unchanged when there is nothing to convert.
            if (boxs == null || boxs.Count == 0 || datas == null || datas.Count == 0)
            {
                return datas;
            }
            var rst = new List<Hashtable>();
            var existBoxKeysAndVal= new Dictionary<string, Dictionary<string ,string>>();
            foreach (var box in boxs)
            {
                // Collects distinct non-empty codes for this box from every row that has the
                // column. For single-select boxes, commas inside a value are replaced with "%2C"
                // before the codes are joined with commas.
                var vals = ListUtil.RemoveSameObj(datas.Where(dt => dt.ContainsKey(box.name)).Select(dt=> (box.multiSelect? (dt[box.name] + "") : (dt[box.name]+"").Replace(",", "%2C")) +"").Where(str=>!string.IsNullOrEmpty(str)).ToArray());

                // Boxes with no codes get no entry in existBoxKeysAndVal, so their columns are
                // left alone below.
                if (vals.Count==0)
                {
                    continue;
                }
                Dictionary<string, string> kvs = new Dictionary<string, string>();
                GetBoxDatas(ref kvs, datas, box, vals,moduleId);
                existBoxKeysAndVal[box.name] = kvs;

            }

            //在原datas中添加显示列而不是替换掉原数据
            foreach (var dt in datas)
            {
                foreach ( var b in existBoxKeysAndVal)
                {
                    if (!dt.ContainsKey(b.Key))
                    {
                        continue;
                    }
                    var val = dt[b.Key] + "";
                    // Display text goes in a new key, while the code stays in place, e.g. box
                    // "dept" with value "1,2" gets key "@dept_1_2".
                    var newKey = "@"+ b.Key +"_"+ val.Replace(",", "_");
                    // For a comma-separated value, each part is looked up separately and the names
                    // found are joined with commas. Parts with no name are dropped, so "1,2,9"
                    // with names only for 1 and 2 gives "A,B".
                    if (val.IndexOf(",") > -1)
                    {
                       var rsVal= new StringBuilder();
                        foreach (var str in val.Split(new char[] {','}))
                        {
                            if (b.Value.ContainsKey(str))
                            {
                                rsVal.Append(b.Value[ str]);
                                rsVal.Append(",");
                            }
                        }
                        dt[newKey] = rsVal.ToString().TrimEnd(new char[] { ',' }); 
                    }
                    else if (b.Value.ContainsKey(val))
                    {
                        dt[newKey] = b.Value.ContainsKey(val) ? b.Value[val] : "";
                    }
                }

            }
            // The same Hashtables are modified in place and returned.
            return datas;
        }
        /// <summary>
        /// 通过文件id构建文件下载路径
        /// </summary>
        /// <param name="picFieldNames"></param>
        /// <param name="name"></param>
        /// <param name="v"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        [Avail]
        protected Object FillFilePath(string[] picFieldNames, string name, Object v,DataRow row=null)
        {
            var val = $"{v}";
            // Only picture fields are rewritten to server paths and given attachment tickets.
            var isPicField = picFieldNames.Contains(name);
            var changed = false;
            // Because && binds tighter than ||, the rewrite needs a non-empty, non-"http" picture
            // value, plus either useDbAttc enabled on a non-default server or a non-empty
            // AppDomain.
            if (!string.IsNullOrEmpty(val) && val.IndexOf("http") < 0 && isPicField && (Talsanix.Web.Core.Util.StructUtil.ToBoolean(WebConfigUtil.Get("useDbAttc", "")) && !dataImpl.IsDefaultServer || !string.IsNullOrEmpty(AppDomain)))
            {
                var ids = val.Split(',');
                var dns = new string[ids.Length];

                // The per-server virtual directory name is FileVPath plus "_" plus the user's
                // ServerId.
                var serverAppDomain = string.Format("{0}_{1}", Talsanix.Web.Core.Util.WebConfigUtil.FileVPath, base.user.ServerId);
                for (var i = 0; i < ids.Length; i++)
                {
                                 
                    // If that directory exists, FileVPath inside each id is swapped for it.
                    // Otherwise the id is prefixed with AppDomain, minus any trailing '/'.
                    if (SiteUtil.ContainsVirtualDirectory(serverAppDomain))
                    {
                        dns[i] = ids[i].Replace(Talsanix.Web.Core.Util.WebConfigUtil.FileVPath, serverAppDomain);
                    }
                    else {
                        dns[i] = AppDomain.TrimEnd(new char[] { '/' }) + ids[i];
                    }
                    
                }
                val = string.Join(",", dns);
                changed = true;
            }
            // Any "fileroot" in the value is rewritten to "fileRoot".
            if (val.IndexOf("fileroot") > -1)
            {
                val = val.Replace("fileroot", "fileRoot");
                changed = true;
            }
            // Picture fields always pass through AppendSecureAttachmentTickets. Other fields
            // return the original object unless their string form changed, which keeps the value's
            // type.
            return isPicField ? AppendSecureAttachmentTickets(val, GetAttachmentFileId(row), GetAttachmentServerId()) : (changed ? val : v);
        }

        #endregion
    }
}
