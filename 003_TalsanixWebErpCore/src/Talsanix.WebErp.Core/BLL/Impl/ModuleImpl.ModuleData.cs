/*
 * Builds and runs the data query for a configured module and returns its rows, paged or as several
 * result sets, in a BaseResponse. The public GetModuleData resolves the module: id "-99" is a
 * built-in employee list, and any other id is looked up with MenuId. The protected overload then
 * decodes the JSON record, left-record and parameter arguments and narrows the module's master SQL
 * with context-menu or left-tree bindings. It expands conditions and placeholders and appends
 * attachment, caller and default where clauses. Column configuration then drives combo conversion,
 * font colors, styles and file-path filling, while paging relies on the shared startsize, pageSize
 * and tot state.
 */
using Talsanix.Data.ADO;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

// ===== Talsanix.WebErp.Core/BLL/Impl/ModuleImpl.cs =====
namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// Splits a comma-separated list, passes each entry to AppendTicketIfNeeded with the
        /// current user, and rejoins the results with commas. Null or empty input is returned
        /// unchanged. For example, "a.png,b.pdf" makes two calls, one per entry.
        /// </summary>
        private string AppendSecureAttachmentTickets(string value, int fileId = 0, int serverId = 0)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var files = value.Split(',');
            for (var i = 0; i < files.Length; i++)
            {
                files[i] = SecureAttachmentTicketUtil.AppendTicketIfNeeded(files[i], fileId, user, serverId);
            }

            return string.Join(",", files);
        }

        /// <summary>
        /// Reads the file id from a "fileid" column and falls back to a "fileId" column. A null
        /// row, or a row with neither column, yields 0.
        /// </summary>
        private int GetAttachmentFileId(DataRow row)
        {
            if (row == null)
            {
                return 0;
            }

            if (row.Table.Columns.Contains("fileid"))
            {
                return StructUtil.ToInt32(DataTableUtil.Get(row, "fileid", null));
            }
            if (row.Table.Columns.Contains("fileId"))
            {
                return StructUtil.ToInt32(DataTableUtil.Get(row, "fileId", null));
            }

            return 0;
        }

        private int GetAttachmentServerId()
        {
            // Uses this instance's ServerId when it is positive, otherwise the user's ServerId,
            // and 0 when there is no user.
            return ServerId > 0 ? ServerId : (user == null ? 0 : user.ServerId);
        }

        public virtual BaseResponse GetModuleData(string moduleId, string _record, string _leftRecord, string _pams, string _where, bool multi = false, bool grid = false, int contextMenuId = 0, int attcId = 0)
        {
            var response = new BaseResponse();
            BaseModule module = null;
            // The "-99" module is not read from configuration. It lists active, unsigned employees
            // and later takes its own query path.
            if (moduleId == "-99")
            {
                module = new BaseModule();
                module.ModuleId = moduleId;
                module.MasterTable = "p_employeetab";
                module.MasterSql = "select employeeid,p_emp_no,employeename,departmentid,speciesno from p_employeetab where isnull(sign,0)=0 and UseFlag=1";
            }
            else
            {
                module = GetBaseModule(moduleId, MenuId);
            }
            // Only msg is set here, so success keeps its default value.
            if (module == null)
            {
                response.msg = "获取模块数据时，未找到编号为" + moduleId + "的模块，请检查配置！";
                return response;
            }
            return GetModuleData(module, _record, _leftRecord, _pams, _where, multi, grid, contextMenuId, attcId);
        }

        protected virtual BaseResponse GetModuleData(BaseModule module, string _record, string _leftRecord, string _pams, string _where, bool multi = false, bool grid = false, int contextMenuId = 0, int attcId = 0, bool isTask = false)
        {
            var rsp = new BaseResponse();

            Hashtable record = null;
            Hashtable leftRecord = null;
            Hashtable pams = null;
            ArrayList leftRecords = null;

            // Each step below rewrites this string in turn, so later steps see the conditions
            // added by earlier ones.
            var sql = module.MasterSql;

            //解析参数
            if (!string.IsNullOrEmpty(_record))
            {
                record = (Hashtable)JSON.Decode(_record);
            }
            if (!string.IsNullOrEmpty(_leftRecord))
            {
                // A single JSON object is wrapped in brackets so decoding always gives a list. For
                // example, {"id":1} becomes [{"id":1}]. The first element becomes leftRecord, and
                // every element feeds the tree filter.
                _leftRecord = _leftRecord.StartsWith("[") ? _leftRecord : string.Format("[{0}]", _leftRecord);
                leftRecords = (ArrayList)JSON.Decode(_leftRecord);
                if (leftRecords != null && leftRecords.Count > 0)
                {
                    leftRecord = (Hashtable)leftRecords[0];
                }
            }
            if (!string.IsNullOrEmpty(_pams))
            {
                // The as-cast makes JSON that is not an object give a null pams instead of
                // throwing.
                pams = JSON.Decode(_pams) as Hashtable;
            }

            var tabUnionValue = "";
            if (leftRecord != null)
            {
                // When a context menu invoked the query, its button binding is used instead of the
                // left-tree binding.
                if (contextMenuId > 0)
                {
                    var invokeBtn = GetContextMenuBtn(contextMenuId, leftRecord);
                    if (!string.IsNullOrEmpty(invokeBtn.UnionCond))
                    {
                        // A ready-made condition from the button is inserted as it stands, keyed
                        // by the union field.
                        sql = new SqlAnalyzer(sql).InsertWhere(new Dictionary<string, string> { { invokeBtn.UnionField, invokeBtn.UnionCond } });
                    }
                    else if (!string.IsNullOrEmpty(invokeBtn.UnionField) || !string.IsNullOrEmpty(invokeBtn.UnionValue))
                    {
                        //和树形绑定一样
                        if (invokeBtn.UnionField != invokeBtn.UnionValue)
                        {
                            // When field and value differ, an equality filter is inserted. When
                            // they are equal, the lowercased value is kept so the percent signs
                            // around it can be stripped after condition expansion.
                            string filter = string.Format(" and {0} ='{1}'", invokeBtn.UnionField, invokeBtn.UnionValue);
                            sql = new SqlAnalyzer(sql).InsertWhere(new Dictionary<string, string> { { invokeBtn.UnionField, filter } });
                        }
                        else
                        {
                            tabUnionValue = invokeBtn.UnionValue.ToLower();
                        }
                    }
                }
                else
                {
                    var leftTable = null as Hashtable;
                    if (module.ModuleId == "-99")
                    {
                        leftTable = new Hashtable()
                        {
                            {"fieldname", "speciesno"},
                            {"valuemember","speciesno"}
                        };
                    }
                    else
                    {
                        leftTable = DataTableUtil.ToHashTable(dataImpl.GetBaesModuleLeft(module.ModuleId).Rows.Cast<DataRow>().FirstOrDefault());
                    }
                    
                    if (leftTable != null)
                    {
                        var fieldName = leftTable["fieldname"]?.ToString() ?? "";//过滤字段
                        var filterStr = "";
                        var valueField = (leftTable["valuemember"]?.ToString() ?? "").ToLower();
                        //如果过滤字段存在了，就不用再绑定了，可能是进入"我的***"这种模块带有过滤条件了
                        if (sql.IndexOf(string.Format("{{parent.{0}}}", valueField), StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            var fieldType = dataImpl.GetTableColumnType(module.MasterTable, fieldName);
                            var filterList = new ArrayList();
                            foreach (Hashtable item in leftRecords)
                            {
                                // Single quotes are doubled so the value stays inside its SQL
                                // literal.
                                var itemValue = string.Format("{0}", item[valueField]).Replace("'", "''");
                                // Value-type columns get quoted items for an IN list. Otherwise,
                                // spec modules match the value exactly or followed by two more
                                // characters, task queries match exactly, and the rest use a
                                // prefix LIKE. For example, values 01 and 02 on a text column give
                                // " and ( f like '01%' or f like '02%' )".
                                filterList.Add(fieldType != null && fieldType.IsValueType ? string.Format("'{0}'", itemValue) : (module.IsSpecModule ? string.Format(" {0} like '{1}__' or {0}='{1}' ", fieldName, itemValue)
                                    : string.Format(isTask?" {0} = '{1}' ":" {0} like '{1}%' ", fieldName, itemValue)));
                            }
                            // filterStr stays empty when no item produced any text.
                            if (!string.IsNullOrEmpty(ListUtil.SJoin(filterList, ',')))
                            {
                                filterStr = fieldType != null && fieldType.IsValueType ? string.Format(" and {0} in ({1})", fieldName, ListUtil.SJoin(filterList, ','))
                                    : string.Format(" and ({0})", ListUtil.SJoin(filterList, "or"));
                            }
                            sql = new SqlAnalyzer(sql).InsertWhere(new Dictionary<string, string> { { fieldName, filterStr } });
                        }
                    }
                }
            }

            if (module.ModuleId == "-99")
            {
                var procedure = "p_selectUser";
                // When p_selectUser is found, it runs with the user id and the speciesno of the
                // first left record, and its first table is paged in memory. Otherwise the
                // employee SQL runs through the paged query.
                if (dataImpl.IsExitPro(procedure))
                {
                    var speciesNo = "";
                    if (leftRecords != null && leftRecords.Count > 0)
                        speciesNo = ((Hashtable)leftRecords[0])["speciesno"]?.ToString() ?? "";
                    var result = dataImpl.ExcuteStore(procedure, new object[] { user.UserId, speciesNo });
                    if (result.success && result.data != null)
                    {
                        var userTable = (result.data as DataSet).Tables[0];
                        // tot holds the full row count. With startsize 20 and pageSize 10, rows 21
                        // to 30 are returned.
                        this.tot = userTable.Rows.Count;
                        var pageRows = userTable.Rows.Cast<DataRow>().Skip(startsize).Take(pageSize).ToList();
                        // An empty page returns a schema-only clone so the column names still
                        // reach the client.
                        rsp.data = (pageRows.Count > 0 ? pageRows.CopyToDataTable() : userTable.Clone()).ToHashTable();
                    }
                    else
                    {
                        rsp.data = dataDbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot).ToHashTable();
                    }
                }
                else
                    rsp.data = dataDbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot).ToHashTable();
                rsp.tot = tot;
                rsp.success = true;
                rsp.other = module;
                return rsp;
            }

            // The default where is built from pams now but applied last, after the caller's where.
            var defWhere = this.BuildDefaultWhere(pams);

            //扩展条件的替换
            sql = this.ReqSearchCondition(module.CondKey, sql, pams, leftRecord);

            //为了避免树节点值的前后百分号替换问题
            if (!string.IsNullOrEmpty(tabUnionValue) && sql.IndexOf(tabUnionValue) > -1)
            {
                // Removes percent signs next to the tree value so a LIKE pattern on it matches
                // exactly. For example, '%abc%' becomes 'abc'. The match is case-sensitive against
                // the lowercased value.
                sql = sql.Replace("%" + tabUnionValue, tabUnionValue).Replace(tabUnionValue + "%", tabUnionValue);
            }

            // Placeholders are filled from record when given, otherwise from leftRecord.
            // leftRecord is also passed separately.
            sql = this.DealQuerySql(sql, (IDictionary)(record ?? leftRecord), leftRecord);

            //处理位图字段
            sql = this.HandleBmp(module, sql);

            //附件模块处理
            if (attcId > 0)
            {
                var attcRows = dataImpl.GetModuleAttachments("", attcId);
                if (attcRows.Rows.Count > 0)
                {
                    var unionCondString = (DataTableUtil.Get(attcRows.Rows[0], "unionCond",null))?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(unionCondString))
                    {
                        // The attachment's union condition is resolved in Sql mode and then
                        // appended as an extra where clause with the flag set to true, like _where
                        // and defWhere below.
                        unionCondString = util.GetDefaultValue(unionCondString, null, PmType.Sql);
                        var dict = new Dictionary<string, string> { { "$where", unionCondString } };
                        sql = new SqlAnalyzer(sql).InsertWhere(dict, true);
                    }
                }
            }

            if (!string.IsNullOrEmpty(_where))
            {
                var dict = new Dictionary<string, string> { { "$where", _where } };
                sql = new SqlAnalyzer(sql).InsertWhere(dict, true);
            }
            if (!string.IsNullOrEmpty(defWhere))
            {
                var dict = new Dictionary<string, string> { { "$where", defWhere } };
                sql = new SqlAnalyzer(sql).InsertWhere(dict, true);
            }

            Dictionary<string, string> _dictFontColor = null;
            DataTable styles = null;
            var dtColor = dataImpl.GetColorAndBoxColumns(module.ModuleId);
            // When rows exist, CopyToDataTable makes a new table, so the field-type edit below
            // changes only the copy.
            if (dtColor != null && dtColor.Rows.Count > 0)
                dtColor = dtColor.Rows.Cast<DataRow>().CopyToDataTable();
            // FirstOrDefault means that, at most, one column with field type 3 is switched to a
            // plain grid type.
            var multiRow = dtColor.Rows.Cast<DataRow>().FirstOrDefault(row => StructUtil.ToInt32(DataTableUtil.Get(row, "fieldtype", null)) == 3);

            if (multiRow != null)
                multiRow["fieldtype"] = 1;//非下拉列表，都改成普通Grid

            // A combo box is built for each column that has fieldsql. Boxes whose value and
            // display fields are the same are dropped because they need no conversion. The list is
            // applied only in the single-table branch.
            var boxList = dtColor.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty(DataTableUtil.Get(row, "fieldsql", null)?.ToString() ?? ""))
                .Select(row => util.CreateControl(row, module) as ComboBox)
                .Where(box => box != null && box.valueField != box.displayField).ToList();

            if (grid)
            {
                // In grid mode only, this maps each lowercase field name to its font color. Two
                // rows whose field names differ only by case would make ToDictionary throw.
                _dictFontColor = dtColor.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty(DataTableUtil.Get(row, "fontcolor", null)?.ToString() ?? ""))
                    .ToDictionary(row => (DataTableUtil.Get(row, "fieldname", "")?.ToString() ?? "").ToLower(), row => DataTableUtil.Get(row, "fontcolor", "")?.ToString() ?? "");
                styles = this.GetStyles(module.ModuleId);
            }
            // These delegates are passed below only when font colors or style rows exist;
            // otherwise null is passed.
            Func<DataRow, Hashtable> FillFontColorFunc = (row) => FillFontColor(row, _dictFontColor);
            Func<DataRow, Hashtable> FillStylesFunc = (row) => FillStyles(row, styles);

            // Columns with field type 99 or 100 are collected here, and FillFilePath receives each
            // cell with this list.
            var picFields = dtColor.Rows.Cast<DataRow>().Where(row => StructUtil.ToInt32(DataTableUtil.Get(row, "fieldtype", null)) == 99 || StructUtil.ToInt32(DataTableUtil.Get(row, "fieldtype", null)) == 100)
                .Select(row => (DataTableUtil.Get(row, "fieldname", "")?.ToString() ?? "").ToLower()).ToArray();

            if (multi)
            {
                // Multi mode runs the SQL unpaged as a DataSet and converts each table separately
                // without box conversion. It does not assign tot, so the response carries whatever
                // tot already holds.
                var dataSet = dataDbOperator.ExecuteDataSet(sql);
                var multiArray = new ArrayList();
                foreach (DataTable dt in dataSet.Tables)
                {
                    multiArray.Add(dt.ToHashTable(null, (_dictFontColor == null || _dictFontColor.Count == 0) ? null : FillFontColorFunc, (styles == null || styles.Rows.Count == 0) ? null : FillStylesFunc
                        , true, true, false, (r, name, v) => FillFilePath(picFields, name, v, r)));
                }
                rsp.data = multiArray;
            }
            else
            {
                // This runs the paged query, and tot receives the total row count.
                var dt = dataDbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot);
                // Column names and their mapped type names are stored on module, which is returned
                // in rsp.other.
                if (dt != null && dt.Columns.Count > 0)
                {
                    //将表列的类型放进去
                    module.MainDataColumns = dt.Columns.Cast<DataColumn>().Select(col => new KeyValuePair<string, string>(col.ColumnName, PublicUtil.TypeToColumnType(col.DataType))).ToList();
                }
                //范型下找toHashTable找不到,兼容不了datarows,就放到数据集里面去查询了
                var rows = dt.ToHashTable(null, (_dictFontColor == null || _dictFontColor.Count == 0) ? null : FillFontColorFunc, (styles == null || styles.Rows.Count == 0) ? null : FillStylesFunc
                    , true, true, false, (r, name, v) => FillFilePath(picFields, name, v, r));
                // Replaces stored values in box columns using the combo boxes built above.
                rsp.data = ConvertBoxVal(rows, boxList, module.ModuleId);
            }
            rsp.tot = tot;
            rsp.success = true;
            rsp.other = module;
            return rsp;
        }
    }
}
