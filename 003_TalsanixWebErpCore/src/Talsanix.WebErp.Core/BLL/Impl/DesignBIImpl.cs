/*
 * Reads and writes the design-BI tables: board, instance and data lists come straight from SQL
 * queries, while saving and deleting go through table helpers inherited from ModuleImpl.
 * AddOrUpdTable decodes JSON rows and decides for each one whether to insert or update. It then
 * lets the overridden BuildActionField pick and convert the columns to write, runs the SQL built
 * by BuildActionSql, and decodes the result to save string fields. Deletion checks the key column
 * against the table's schema and normalizes the id list. It then either builds a literal SQL
 * string or runs a parameterized delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public class DesignBIImpl : ModuleImpl
    {
        /// <summary>
        /// 获取bi表类型图表列表
        /// </summary>
        /// <returns></returns>
        public DataTable GetBoardList()
        {
            // Returns every board row, most recently edited first.
            string sql = "select * from P_designBI_BoardTab order by editTime desc;";
            DataTable dtMenus = dbOperator.ExecuteDataTable(sql, true);
            return dtMenus;
        }


        public DataTable GetInstanceList(string templateCode) {
            // Filters on a parameterized templateCode, with the newest edits first.
            DataTable dtCharts = dbOperator.ExecuteDataTable("select * from P_designBI_InstanceTab where templateCode=@templateCode order by editTime desc ;", dbOperator.GetParameter("@templateCode", templateCode, DbType.String));
            return dtCharts;
        }


        /// <summary>
        /// pIndex is a prefix, because the LIKE pattern is pIndex followed by %. The default empty
        /// string matches every row whose index is not null, and "01" matches "01", "0102" and so
        /// on. A % or _ inside pIndex also acts as a wildcard.
        /// </summary>
        public DataTable GetDataMenus(string pIndex = "") {
            DataTable dtMenus = dbOperator.ExecuteDataTable("select [id] ,[index] ,[isFolder] ,[name], [dataType], [exist] ,[editTime] from [P_designBI_DataTab] where [index] like @index", dbOperator.GetParameter("@index", string.Format("{0}%", pIndex), DbType.String));
            return dtMenus;
        }

        public DataTable GetDataDetail(string id)
        {
            // Returns all columns of the row with this id; an unknown id yields an empty table.
            DataTable dtDetail = dbOperator.ExecuteDataTable("select * from [P_designBI_DataTab] where id=@id", dbOperator.GetParameter("@id", id,DbType.String));
            return dtDetail;
        }

        /// <summary>
        /// A column is kept when it is not named in ids, is not computed and is not identity. It
        /// must also either be part of an insert or appear in the row under its exact name or its
        /// lower-case name. On insert, columns the row lacks are still written, with an empty
        /// string.
        /// </summary>
        protected override List<FieldModel> BuildActionField(Hashtable source, DataTable dtTableColumns, string tabName, string[] ids, bool isAdd = false) {
            //筛选参与修改或者插入的字段
            EnumerableRowCollection<DataRow> dtFilterColumn = dtTableColumns.AsEnumerable().Where(row =>
            {
                var rName = row["name"] + "";
                var lName = rName.ToLower();
                var isComputed = StructUtil.ToBoolean(DataTableUtil.Get(row, "isComputed"));
                var isIdentity = StructUtil.ToBoolean(DataTableUtil.Get(row, "isIdentity"));
                return !((ids.Contains(rName)) || isComputed || isIdentity) &&
                    ((isAdd || source.ContainsKey(rName)) || source.ContainsKey(lName));
            });
            //转换数据类型
            EnumerableRowCollection<FieldModel> tryTransTypeSource = dtFilterColumn.Select(row =>
            {
                var rName = row["name"] + "";
                var isnullable = StructUtil.ToBoolean(row["isnullable"]);
                var lName = rName.ToLower();
                // The exact-case key wins over the lower-case key. A missing key gives an empty
                // string, which can happen only on insert.
                object itemVal = source.ContainsKey(rName) ? source[rName] : (source.ContainsKey(lName) ? source[lName] : "");
                // Strings are trimmed, and collections decoded from JSON (arrays or objects) are
                // stored as their JSON text.
                if (itemVal is string)
                {
                    itemVal = (itemVal + "").Trim();
                }
                else if (itemVal is ICollection)
                {
                    itemVal = Talsanix.Web.Core.Util.JSON.Encode(itemVal);
                }

                var length = StructUtil.ToInt32(row["length"]);
                // The schema's numeric xtype is mapped to a type through PublicUtil, and that type
                // is used by the FieldModel.
                var ctype = PublicUtil.SqlxtypeToProType(StructUtil.ToInt32(row["xtype"]));
                FieldModel fm = new FieldModel
                {
                    ctype = ctype,
                    FieldLength = length,
                    IsNullAble = isnullable,
                    FiledName = rName,
                    FiledValue = itemVal
                };
                int len;
                if (!fm.ValidLength(out len))
                {
                    
                }
                return fm;
            });
            //列转换为实体模型
            List<FieldModel> fields = tryTransTypeSource.Where(m => m != null).ToList();
            return fields;
        }

        /// <summary>
        /// Returns an unsuccessful default response when tabName is empty or the JSON holds no
        /// rows. Otherwise success and msg reflect the last row processed.
        /// </summary>
        public override BaseResponse AddOrUpdTable(string data, string tabName, string idFields = "", bool? isAdd = null, Action<Hashtable, bool> onFinish = null)
        {
            BaseResponse response = new BaseResponse();
            if (string.IsNullOrEmpty(tabName))
            {
                return response;
            }
            // A single JSON object is wrapped in brackets so that decoding gives a list; {"id":1}
            // becomes [{"id":1}].
            data = data.StartsWith("[") ? data : string.Format("[{0}]", data);
            ArrayList arrList = (ArrayList)JSON.Decode(data);
            if (arrList == null || arrList.Count == 0)
                return response;
            DataTable dtTableColumns = this.dataImpl.GetTableInfo(tabName);
            string identityField = this.GetIdentityField(tabName);
            // When no key fields are given, the table's identity field serves as the key.
            if (string.IsNullOrEmpty(idFields)) {
                idFields = identityField;
            }
            var ids = idFields.ToLower().Split(',');
            var identityFields = identityField.Split(',');
            
            foreach (Hashtable row in arrList)
            {
                string speciesNo;
                // CheckIsAdd, queried with a where clause built from this row's key values, sets
                // the per-row insert flag.
                bool isAddCopy = CheckIsAdd(tabName, BuildIdWhere(row, ids));
                // isAdd true forces an insert, and key fields present in the row are blanked so
                // the row is written as a new record. isAdd false skips rows that would be
                // inserted, and null lets each row decide.
                if (isAdd==true && !isAddCopy) {
                    isAddCopy = true;
                    foreach (var field in ids)
                    {
                        if (row.ContainsKey(field)) row[field] = "";
                    }
                }
                else if (isAdd == false && isAddCopy) {
                    continue;
                }

                // On insert only identity columns are excluded, so supplied non-identity key
                // columns are written. On update the key fields are excluded from the columns
                // written.
                List<FieldModel> lstField = BuildActionField(row, dtTableColumns, tabName, isAddCopy ? identityFields : ids, isAddCopy);
                if (lstField == null)
                {
                    continue;
                }
                // BuildActionSql returns speciesNo, the key used to find this row's entry in the
                // decoded result set.
                var sql = BuildActionSql(lstField, row, tabName, identityField, out speciesNo, isAddCopy ? identityField : idFields, isAddCopy);
                var dsResult = dbOperator.ExecuteDataSet(sql, true);
                response.success = true;
                var dictResult = DataImpl.DecodeSaveResult(dsResult);
                UpdStrModule strModule = null;
                // A missing entry leaves strModule null, and it is still passed to
                // SaveStrFieldByPms.
                if (dictResult != null) dictResult.TryGetValue(speciesNo, out strModule);
                // This overwrites the flag set just above, so the outcome depends on saving the
                // string fields.
                response.success = SaveStrFieldByPms(lstField, strModule);
                if (strModule != null)
                {
                    response.other = strModule.IdValue;
                }
                response.msg = response.success ? LanguageUtil.Success : LanguageUtil.Fail;
            }
            return response;
        }

        /// <summary>
        /// Trims each id, drops nulls and blanks, and removes exact duplicates; [" 5", "5", null,
        /// ""] becomes ["5"].
        /// </summary>
        private List<string> NormalizeDeleteIds(ArrayList ids) {
            if (ids == null) {
                return new List<string>();
            }

            return ids.Cast<object>()
                .Select(id => (id ?? string.Empty).ToString().Trim())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Uses the given field, or else the table's identity field. The field is returned only
        /// when a schema column of that name exists, compared case-insensitively; otherwise an
        /// empty string tells callers to skip the delete.
        /// </summary>
        private string ResolveDeleteField(string tabName, string idField) {
            string targetField = string.IsNullOrWhiteSpace(idField) ? GetIdentityField(tabName) : idField.Trim();
            if (string.IsNullOrEmpty(targetField)) {
                return string.Empty;
            }

            var tableColumns = dataImpl.GetTableInfo(tabName);
            if (tableColumns != null && tableColumns.Rows.Cast<DataRow>().Any(row => string.Equals(((row["name"] + string.Empty) + string.Empty).Trim(), targetField, StringComparison.OrdinalIgnoreCase))) {
                return targetField;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when the table name, key field or ids are missing. Single quotes
        /// in ids are doubled, so ids a and o'k on table T with key id give delete from T where
        /// [id] in('a','o''k');.
        /// </summary>
        public string BuildDelSql(string tabName, ArrayList ids, string idField = "")
        {
            if (tabName == null || string.IsNullOrEmpty(tabName))
            {
                return "";
            }

            string targetField = ResolveDeleteField(tabName, idField);
            List<string> cleanIds = NormalizeDeleteIds(ids);
            if (string.IsNullOrEmpty(targetField) || cleanIds.Count <= 0) {
                return "";
            }

            return string.Format("delete from {0} where [{1}] in('{2}');", tabName, targetField, string.Join("','", cleanIds.Select(id => id.Replace("'", "''"))));
        }

        public int DeleteRecords(string tabName, ArrayList ids, string idField = "")
        {
            string targetField = ResolveDeleteField(tabName, idField);
            List<string> cleanIds = NormalizeDeleteIds(ids);
            if (string.IsNullOrEmpty(targetField) || cleanIds.Count <= 0) {
                return 0;
            }

            var parameters = cleanIds.Select((id, index) => this.dbOperator.GetParameter(string.Format("@id{0}", index), id, System.Data.DbType.String)).ToArray();
            string placeholders = string.Join(",", parameters.Select(parameter => parameter.ParameterName));
            string sql = string.Format("delete from {0} where [{1}] in ({2});", tabName, targetField, placeholders);
            return this.dbOperator.ExecuteNonQuery(sql, parameters);
        }

    }


}
