/*
 * Saves a list of Hashtable records into a named table, deciding per record whether to insert or
 * update. AddOrUpdTable reads the table's column metadata, checks with CheckIsAdd and a key
 * condition from BuildIdWhere whether the row exists, then uses BuildActionField to pick the
 * columns to write and BuildActionSql to render the batch. The batch runs as a DataSet,
 * DataImpl.DecodeSaveResult maps the trailing select rows by GUID key, and the matching row drives
 * SaveStrFieldByPms for fields with special values. The BuildIdWhere overloads build " and
 * col='val'" fragments, leaving values that match SqlVarRegex unquoted.
 */
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl,IModule
    {
        /// <summary>
        /// 更新表格数据，如果更新记录字段包含Id字段时，主键为Id,如果没有提供，则查询该表的数据字段
        /// </summary>
        /// <param name="datas">更新记录列表</param>
        /// <param name="tabName">数据库表格</param>
        /// <param name="idFields">表格主键字段如多个用,号分开</param>
        /// <param name="isAdd">允许出现新增</param>
        /// <param name="onFinish">保存完后回调</param>
        /// <returns></returns>
        public virtual BaseResponse AddOrUpdTable(IList datas,string tabName,string idFields = "",bool? isAdd = null,Action<Hashtable,bool> onFinish = null)
        {

            // An empty table name returns the default response without touching the database.
            BaseResponse br = new BaseResponse();
            if (string.IsNullOrEmpty(tabName)) return br;

            /// 获取数据库表结构
            DataTable dtTableColumns = dataImpl.GetTableInfo(tabName);

            /// 获取数据表的主键字段
            string identityField= GetIdentityField(dtTableColumns);

            // When no key columns are given, the table's identity field serves as the key.
            if (string.IsNullOrEmpty(idFields))
            {
                idFields = identityField;
            }

            // Key names are lowercased, so the key lookups in source expect lowercase keys.
            string[] ids = idFields.ToLower().Split(',');
            string[] identityFields = identityField.Split(',');

            // Each record gets its own batch and round trip, and br is overwritten on each pass,
            // so it reflects the last record processed.
            foreach (Hashtable source in datas)
            {
                if (source == null) continue;

                /// 构建记录条件是否为新增操作
                bool bAdd = CheckIsAdd(tabName, BuildIdWhere(source, ids));

                /// 手动强制为新增操作，将ids 置空
                if (isAdd == true && bAdd == false)
                {
                    // Forcing an insert blanks any supplied key values in the record.
                    bAdd = true;
                    foreach (string strid in ids)
                    {
                        if (source.ContainsKey(strid))
                            source[strid] = "";
                    }
                }

                // On insert the identity fields are excluded from the column list; on update the
                // key columns are excluded because they go in the where clause.
                List<FieldModel> actFields = BuildActionField(source, dtTableColumns, tabName, (bAdd ? identityFields : ids), bAdd);
                if (actFields == null) continue;

                /// 构建更新ＳＱＬ
                string sql = BuildActionSql(actFields, source,tabName, identityField, out string strGuidKey, (bAdd ? identityField : idFields), bAdd);
                // ExecuteDataSet is used so the trailing select comes back as a table.
                DataSet ds = dbOperator.ExecuteDataSet(sql, true);

                br.success = true;
                Dictionary<string, UpdStrModule> dicUpdStrModuleList = DataImpl.DecodeSaveResult(ds);
                UpdStrModule updStrModule = null;
                // If no row carries this record's key, updStrModule stays null and
                // SaveStrFieldByPms treats the record as saved.
                if (dicUpdStrModuleList != null) dicUpdStrModuleList.TryGetValue(strGuidKey, out updStrModule);

                /// 更新到业务表
                br.success =SaveStrFieldByPms(actFields, updStrModule);
                if (updStrModule != null)
                {
                    // other receives the key value reported by the select, which on insert is the
                    // value @@identity returned.
                    br.other = updStrModule.IdValue;
                }
                br.msg = br.success?LanguageUtil.Success : LanguageUtil.Fail;
                // The callback is invoked for each record with that record's own success flag.
                onFinish?.Invoke(source,br.success);
            }
            return br;
        }

        /// <summary>
        /// 构建需更新记录的字段列表
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dtTableColumns"></param>
        /// <param name="tabName"></param>
        /// <param name="ids"></param>
        /// <param name="isAdd"></param>
        /// <returns></returns>
        protected virtual List<FieldModel> BuildActionField(Hashtable source, DataTable dtTableColumns, string tabName, string[] ids, bool isAdd = false)
        {
            // Keeps columns that are not keys, identity or computed. On update it keeps only
            // columns present in source, which is checked by lowercased name.
            return dtTableColumns.AsEnumerable().Where(row => {
                string fieldName = (row["name"] == null ? "" : row["name"].ToString()).ToLower();
                /// 是否为标识列
                bool isComputed = (DataTableUtil.Get(row, "isComputed", (object)null) as object).ToBoolean();
                bool isIdentity = (DataTableUtil.Get(row, "isIdentity", (object)null) as object).ToBoolean();
                return !(((IList)ids).Contains(fieldName) || isIdentity || isComputed) &&  (isAdd || source.ContainsKey(fieldName));
            }).Select(row => {
                string fieldName = (row["name"] == null ? "" : row["name"].ToString()).ToLower();

                /// 是否可空
                bool isNullAble = (row["isnullable"] as object).ToBoolean();

                /// 该字段是否有提交新值
                object value = source.ContainsKey(fieldName) ? source[fieldName] : "";
                // String values are trimmed before the emptiness check.
                if (value is string) value = (value == null ? "" : value.ToString()).Trim();
                // Empty or missing values for operatorid, operatorname and operatedate are filled
                // with the current user's id, the user's name and the current time. On update this
                // applies only when the key is present but empty.
                if(string.IsNullOrEmpty(value==null?"":value.ToString()))
                {
                    switch (fieldName)
                    {
                        case "operatorid":
                            value = user.UserId;
                            break;
                        case "operatorname":
                            value = user.UserName;
                            break;
                        case "operatedate":
                            value = DateTime.Now;
                            break;
                    }
                }
                /// 字段长度
                int len = (row["length"] as object).ToInt32();

                /// 更新字段类型
                Type type = PublicUtil.SqlxtypeToProType((row["xtype"] as object).ToInt32());

                /// 新的字段记录
                FieldModel model = new FieldModel() { ctype = type,FieldLength=len,IsNullAble=isNullAble, FiledName = fieldName, FiledValue = value };
                // ValidLength runs, but its reported length is not used and the model is returned
                // in any case.
                model.ValidLength(out int errLen);
                return model;
            }).Where(m=>m!=null).ToList();

        }

        /// <summary>
        /// 构建需更新记录的Sql 语句
        /// </summary>
        /// <param name="fieldList"></param>
        /// <param name="source"></param>
        /// <param name="tabName"></param>
        /// <param name="isAdd"></param>
        /// <returns></returns>
        protected string BuildActionSql(List<FieldModel> fieldList, Hashtable source, string tabName,string identityField, out string updStrKey,string idFields="", bool isAdd = false)
        {
            // These lowercased names are the update's key columns, used both in the where clause
            // and in the reported id values.
            string[] pms = idFields.ToLower().Split(',');
            string strSql;

            /// 是否有特殊值更新值
            bool hasSpecVal = fieldList.Where(m => m.hasSpecVal).Any();

            /// 标识操作生成表名,将需更新的字段及标识字段的值更新到指定的表名中，这个后面业务表的记录者使用
            Guid updKey = Guid.NewGuid();
            updStrKey = updKey.ToString();
            // An update reports its id value quoted, so all four slots are literals.
            string strUpdModule = $"select '{{0}}' {UpdStrModule.GuidKeyName},'{{1}}' {UpdStrModule.TableNameName},'{{2}}' {UpdStrModule.IdFieldName},'{{3}}' {UpdStrModule.IdValueName};";

            if (isAdd)
            {
                // Column names are bracketed and joined with ListUtil.SJoin's default separator,
                // and values come from each field's SqlFieldVal.
                string strFields = ListUtil.SJoin(fieldList.Select(m => $"[{m.FiledName}]").ToArray());
                string strvalues = ListUtil.SJoin(fieldList.Select(m => m.SqlFieldVal).ToArray());
                strSql = ($"insert into {tabName} ({strFields}) values ({strvalues});");


                /// 将更新表及主键保存在特定表，用于更新后同步到对应业务表格中，记录其主键值
                strUpdModule = $"select '{{0}}' {UpdStrModule.GuidKeyName},'{{1}}' {UpdStrModule.TableNameName},'{{2}}' {UpdStrModule.IdFieldName},{{3}} {UpdStrModule.IdValueName};";
                
                // On insert the id slot holds @@identity unquoted, so the select reports the new
                // identity value under identityField.
                strSql += string.Format(strUpdModule, updStrKey, tabName, identityField, "@@identity" );
            }
            else
            {
                string strSet = ListUtil.SJoin(fieldList.Select(m => $"[{m.FiledName}]={m.SqlFieldVal}").ToArray()); ;
                // With nothing to set, an empty string is returned while updStrKey still holds the
                // GUID.
                if (string.IsNullOrEmpty(strSet)) return strSet;
                // The update carries a row-lock hint, and its key condition is built from the
                // record's own key values.
                strSql = $"update {tabName} with(rowlock) set {strSet} where 1=1 {BuildIdWhere(source, pms)};";

                /// 当需要注册同步时，生成同步代码
                if (hasSpecVal)
                {
                    // Key values are comma-joined in key order with their quotes doubled. For keys
                    // a and b with values 1 and x the select reports '1,x', which
                    // BuildIdWhere(string,string) later splits back apart by position.
                    strSql += string.Format(strUpdModule, updStrKey, tabName, idFields, GetIdValues(source, pms).Replace("'", "''"));
                }
                else
                {
                    // Cleared so no select row is looked up for this record.
                    updStrKey = "";
                }
            }



            return strSql;
        }

        /// <summary>
        /// 主键值为 @@identity 这类 SQL 变量时不加引号
        /// </summary>
        private static readonly Regex SqlVarRegex = new Regex(@"^@@\w+$");

        /// <summary>
        /// 构建记录的条件
        /// </summary>
        /// <param name="record"></param>
        /// <param name="idFields"></param>
        /// <returns></returns>
        protected string BuildIdWhere(Hashtable record, string[] idFields)
        {

            try
            {
                if (idFields == null || idFields.Length == 0) return "";

                // Blank key names are skipped. A value matching SqlVarRegex is inserted raw; any
                // other value is quoted with its quotes doubled, and a missing key compares to ''.
                string idWhere = string.Join(" and ",idFields.Where(idf=>!string.IsNullOrEmpty(idf)).Select(idf=>
                {
                    if (record.ContainsKey(idf) && SqlVarRegex.IsMatch(record[idf] == null ? "" : record[idf].ToString()))
                        return string.Format("{0}={1}", idf, record.ContainsKey(idf) ? record[idf] : "");
                    else
                        return string.Format("{0}='{1}'", idf, (record.ContainsKey(idf) ? record[idf] : "")?.ToString()?.Replace("'", "''"));
                }).ToArray());
                // For keys id and no with values 5 and O'K this gives " and id='5' and no='O''K'",
                // ready to follow "where 1=1".
                return string.IsNullOrEmpty(idWhere) ? "" : " and " + idWhere;
            }
            catch (Exception ex)
            {
                // Any exception yields an empty condition.
                return "";
            }
        }

        /// <summary>
        /// 构建记录的条件
        /// </summary>
        /// <param name="idFilds"></param>
        /// <param name="idVals"></param>
        /// <returns></returns>
        protected string BuildIdWhere(string idFilds,string idVals)
        {
            try
            {

                // Names and values are split on commas and paired by position, and missing values
                // become ''. For "id,no" and "@@identity" this gives " and id=@@identity and
                // no=''".
                string[] arr1 = idFilds.Split(',');
                string[] arr2 = idVals.Split(',');
                List<string> who = new List<string>();
                foreach(var i in Enumerable.Range(0,arr1.Length))
                {
                    var val = arr2.Length > i ? arr2[i] : "";
                    bool isVar = SqlVarRegex.IsMatch(val);
                    who.Add(string.Format(isVar?"{0}={1}":"{0}='{1}'",arr1[i],isVar ? val : val.Replace("'", "''")));
                }
             
                string idWhere = string.Join(" and ", who);
                // Splitting always yields at least one element, so a non-null input always
                // produces an " and " fragment; a null input throws and is caught below, returning
                // "".
                return who.Count > 0 ? " and " +idWhere : "";
            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// 获取记录的主键值
        /// </summary>
        /// <param name="record"></param>
        /// <param name="idFields"></param>
        /// <returns></returns>
        protected string GetIdValues(Hashtable record, string[] idFields)
        {

            try
            {
                if (idFields == null || idFields.Length == 0) return "";

                // Values are comma-joined in key order, with a missing key contributing an empty
                // entry.
                string idWhere = string.Join(",", idFields.Where(idf => !string.IsNullOrEmpty(idf)).Select(idf => record.ContainsKey(idf) ? record[idf] : "").ToArray());
                return idWhere;
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }
}
