/*
 * Builds the SQL that saves or deletes a module record, writes back fields that carry
 * parameterized special values, and answers dropdown data requests for a configured field.
 * BuildSaveSql returns an insert or update, often followed by a select row that carries a fresh
 * GUID key, the table name, the id column and the id value, so a caller can match the returned row
 * to this save. SaveStrFieldByPms takes such a decoded row and runs a parameterized update for the
 * fields flagged hasSpecVal. GetFieldData loads a field's configuration row by fdtype and builds a
 * ComboBox from it. It adjusts keyField and keyValue, then runs the combo's data source through
 * DealQuerySql. ExcQuerySql and GetFieldData page their results through the class's startsize,
 * pageSize and tot members.
 */
using System;
using Talsanix.Data.ADO;
using System.Collections;
using System.Data;
using Talsanix.Web.Core.Entities;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Entities.Enums;
using System.Collections.Generic;
using System.Linq;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Log;
using Talsanix.Data.ADO.Util;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using Talsanix.Web.Core.Util.safety;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 模块操作实现类
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {

        

        #region 私有方法

        /// <summary>
        /// Returns one SQL batch as text. updStrKey always receives a new GUID that is embedded in
        /// the trailing select, and it is reset to empty only when an update appends no select.
        /// </summary>
        [LogAspect.LogAspect]
        protected static string BuildSaveSql(Module module, string tabName, string identityField, List<FieldModel> fieldList, bool isadd, out string updStrKey)
        {
            string result = "", endSql = "";
            updStrKey = "";
            // This flag affects only the update path; an insert appends the trailing select
            // whether or not any field has a special value.
            bool needSelectData = fieldList.Where(m => m.hasSpecVal).Any();
            System.Guid guid = System.Guid.NewGuid();
            updStrKey = guid.ToString();
            // Quotes are doubled so the id can sit inside a quoted literal; a null IdValue stays
            // null and formats as empty text.
            string idValue = module.IdValue?.Replace("'", "''");
            // Doubled braces survive this first Format as {0} to {4}, leaving a template whose
            // column aliases are filled and whose values are filled later. Slots 3 and 4 are
            // unquoted so expressions such as @@identity can be placed in them.
            endSql = string.Format("select '{{0}}' {0},'{{1}}' {1},'{{2}}' {2},{{3}} {3},{{4}} {4};", UpdStrModule.GuidKeyName, UpdStrModule.TableNameName, UpdStrModule.IdFieldName, UpdStrModule.IdValueName, UpdStrModule.IdentityIdName);
            if (isadd)
            {
                // Column names are bracketed, and each value comes from SqlFieldVal, which is
                // placed into the statement as given.
                string fieldName = ListUtil.SJoin(fieldList.Select(m => "[" + m.FiledName + "]").ToArray(), ',');
                string val = ListUtil.SJoin(fieldList.Select(m => m.SqlFieldVal).ToArray(), ',');
                result = string.Format("insert into {0} ({1}) values ({2});", tabName, fieldName, val);
                // Bill modules get no trailing select, so the returned updStrKey has no matching
                // row.
                if (!(module is BillModule))//单据模块没有这个限制
                {

                    // With an identity column, both the id value and the identity slot report
                    // @@identity; otherwise the id value is the module's quoted IdValue and only
                    // the identity slot uses @@identity.
                    result += !string.IsNullOrEmpty(identityField) ? string.Format(endSql, updStrKey, tabName, identityField, "@@identity", "@@identity") : string.Format(endSql, updStrKey, tabName, module.IdField, string.Format("'{0}'", idValue), "@@identity");
                }
            }
            else
            {
                // Produces a set list such as [a]=v1,[b]=v2.
                result = ListUtil.SJoin(fieldList.Select(m => string.Format("[{0}]={1}", m.FiledName, m.SqlFieldVal)).ToArray(), ',');
                // With no fields there is nothing to update; the empty string is returned while
                // updStrKey still holds the GUID.
                if (string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = string.Format("update {0} set {1} where {2}='{3}';", tabName, result, module.IdField, idValue);
                if (needSelectData)
                {
                    // An update creates no identity value, so the quoted id fills both the id slot
                    // and the identity slot.
                    result += string.Format(endSql, updStrKey, tabName, module.IdField, string.Format("'{0}'", idValue), string.Format("'{0}'", idValue));
                }
                else
                {
                    // Cleared so callers know no select row was appended for this save.
                    updStrKey = "";
                }
            }
            return result;
        }

       
        /// <summary>
        /// 创建删除
        /// </summary>
        /// <param name="module"></param>
        /// <param name="tabName"></param>
        /// <param name="ids"></param>
        /// <returns></returns>

        [LogAspect.LogAspect]
        protected static string BuildDelSql(Module module, string tabName, ArrayList ids)
        {
            string result = "";
            // Returns an empty string unless a module, a table name and at least one id are
            // present.
            if (module != null && !string.IsNullOrEmpty(tabName) && ids != null && ids.Count > 0)
            {
                // Each id is turned into text, with null becoming empty through concatenation, and
                // its quotes are doubled. The ids are then joined with ',' inside outer quotes, so
                // ids 1 and 2 give in('1','2').
                result = string.Format("delete from {0} where {1} in('{2}');", tabName, module.IdField, ListUtil.SJoin(ids.Cast<object>().Select(id => (id + "").Replace("'", "''")).ToArray(), "','"));
            }
            return result;
        }

        #endregion

       /// <summary>
       /// 处理只保存带有特殊方法的字段
       /// </summary>
       /// <param name="fieldList"></param>
       /// <param name="module"></param>
       /// <returns></returns>
        [LogAspect.LogAspect]
        protected bool SaveStrFieldByPms(List<FieldModel> fieldList, UpdStrModule module)
        {
            string sql = string.Empty;
            bool isok;
            // A missing row description, or one that fails Valide, means there is nothing to write
            // back, and this counts as success.
            if (module == null || !module.Valide())
            {
                return true;
            }
            DbParameter[] pms = null;
            // Only fields with special values are written here; their values are bound through
            // each field's Pm parameter under PmName instead of being inlined.
            List<FieldModel> temfieldList = fieldList.Where(m => m.hasSpecVal).ToList();
            if (temfieldList.Count > 0)
            {
                sql = string.Join(",", temfieldList.Select(m => string.Format("[{0}]={1}", m.FiledName, m.PmName)).ToArray());
                pms = temfieldList.Select(m => m.Pm).ToArray();
                if (!string.IsNullOrEmpty(sql))
                {
                    // BuildIdWhere returns text that starts with " and ", so the 1=1 keeps the
                    // where clause well formed.
                    sql = string.Format("update {0} set {1} where 1=1  {2}", module.TableName, sql, BuildIdWhere(module.IdField, module.IdValue));
                }
            }

            if (!string.IsNullOrEmpty(sql))
            {
                // Success requires at least one affected row; zero rows counts as failure.
                isok = dbOperator.ExecuteNonQuery(sql, pms) > 0;
            }
            else
                isok = true;
           
            return isok;
        }

      
        #region 实现父类方法
    
        /// <summary>
        /// 执行按 sqlid查询的语句
        /// 用于下拉框的语句
        /// </summary>
        /// <param name="enSql"></param>
        /// <returns></returns>
        [LogAspect.LogAspect]
        public virtual BaseResponse ExcQuerySql(string enSql, string record, string leftRecord, string pams, string keyField,string keyValue)
        {
            BaseResponse result = new BaseResponse();
            // The incoming statement arrives encrypted and is decrypted before any processing.
            string sql = MD5Util.Decrypt(enSql, "");
            // The query is prepared with readOnly, isnumeric and convertToInt all false.
            sql = DealQuerySql(sql, record, leftRecord, pams, keyField, keyValue, false, false, false);
            // Runs one page from startsize with pageSize rows; tot receives the total row count
            // through the out parameter.
            result.data = DataTableUtil.ToHashTable(dbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot, true));
            result.tot = tot;//分页的总行数
            result.success = true;
            return result;
        }



        /// <summary>
        /// 获得相关的字段的列表信息
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="fieldId"></param>
        /// <param name="fdtype">为0 或 null 则表示为模块的配置的相关字段，为1表示为条件自定义字段，为2表示为单据明细子表字段,为3表示是变量自定义字段;4表示 为单据主表字段;5 表示为动态方案字段,99用于查询登陆用户</param> fdtype=99，用于用户名称的列表
        /// <returns></returns>
        [LogAspect.LogAspect]
        public BaseResponse GetFieldData(string moduleId, int fieldId, string record, string leftRecord, string pams, string keyField, string keyValue, int fdtype, string contextMenuId = "", bool readOnly = false)
        {
            // Returns rows for a field's dropdown. fdtype chooses where the field's configuration
            // row comes from, and keyValue with readOnly decides whether the query looks up
            // specific keys or searches.
            BaseResponse result = new BaseResponse();
            bool convertToInt = false, isnumeric = false;//是否转为数据类型
            DataTable fieldData = null;//字段的
            string _fieldDataSql = "";
            // For a positive fieldId, fdtype picks the configuration source. Any unlisted fdtype,
            // 0 included, falls to GetColumnRows. fdtype 99 leaves fieldData null, so the user
            // lookup near the end runs instead.
            if (fieldId > 0)
            {
                switch (fdtype)
                {
                    case 1:
                        fieldData = dataImpl.GetCondition(null, fieldId);
                        break;
                    case 2:
                        fieldData = dataImpl.GetBillDetailFields(null, user.UserId, user.UserName, fieldId);
                        break;
                    case 3:
                        // Variable fields are read through the Fromkey of the bill module resolved
                        // from ModuleCode and MenuId.
                        BillModule billModule = GetBillModule(ModuleCode, MenuId);
                        fieldData = dataImpl.GetControlRows(billModule.Fromkey, user.UserName, null, fieldId);
                        break;
                    case 4:
                        fieldData = dataImpl.GetBillMasterRows(null, user.UserName, fieldId);
                        break;
                    case 5:
                        fieldData = dataImpl.GetDynamicSchemeFields(0, fieldId);
                        // Scheme fields carry their own data-source SQL, which later replaces the
                        // combo's DataSource.
                        _fieldDataSql = dataImpl.GetSchemeFieldDataSourceSql(fieldId);
                        break;
                    case 99:
                        break;
                    default:
                        fieldData = GetColumnRows(null, fieldId);
                        break;
                }

            }
            else
            {
                // A fieldId of zero or less returns at once. Only -99 fills data; any other value
                // returns the response without data.
                switch (fieldId)
                {
                    case -99://员工
                        result.success = true;
                        // pid is speciesno with its last two characters removed, e.g. 0102 gives
                        // 01.
                        result.data = dbOperator.ExecuteDataTable("select speciesno,speciesname,substring(speciesno,1,len(speciesno)-2) as pid from P_EmployeeSpecTab", true);
                        break;
                  
                }

                return result;
            }

            if (fieldData != null && fieldData.Rows.Count > 0)
            {
                DataRow row = fieldData.Rows[0];
                // When fromkey is empty this is exactly "_Cond", which the fieldType check below
                // uses to skip condition handling.
                string fldcond = DataTableUtil.Get(row, "fromkey", "") + "_Cond";//某些支持 左右树形查询的字段可以进行不同的返回顺序
                // Falls back to constructing a ComboBox directly when CreateControl returns null
                // or a control of another type.
                ComboBox cb = util.CreateControl(row, null, false) as ComboBox;
                if (cb == null)
                    cb = new ComboBox(row, util);

                if (cb != null && !string.IsNullOrEmpty(_fieldDataSql))
                {
                    cb.DataSource = _fieldDataSql;
                }
                if (!string.IsNullOrEmpty(keyValue) && !readOnly)
                {
                    // orgcb is built straight from the configuration row, so its display, value
                    // and column settings are the configured ones.
                    ComboBox orgcb = new ComboBox(row, util);
                    //fix key 关键字段是 显示字段或值字段的情况
                    keyField = (keyField == cb.displayField || keyField == cb.valueField) ? (orgcb.displayField == orgcb.valueField ? cb.displayField : (cb.displayField + "," + cb.valueField)) : keyField;

                    // Multi-select values can arrive with URL-encoded commas; decoding them lets
                    // the later comma checks and splits work.
                    if (cb.multiSelect)//亲！多选
                    {
                        keyValue = keyValue.Replace("%2C", ",");
                    }

                    // With columns configured, keyField becomes the value field, the display
                    // field, then the columns in reverse order, because each one is prepended. For
                    // columns a and b, display d and value v, this gives "v,d,b,a,", trimmed to
                    // "v,d,b,a".
                    if (orgcb.columns != null)
                    {
                        keyField = "";
                        foreach (Column cl in orgcb.columns)
                        {
                            keyField = cl.dataIndex + "," + keyField;
                        }
                        keyField = orgcb.displayField + "," + keyField;
                        keyField = orgcb.valueField + "," + keyField;

                        // The pattern matches any character other than a digit, '.', '-' or ','.
                        // So "12,3" does not set the flag, but "ab" does.
                        if (cb.displayField != cb.valueField && new Regex("[^\\d\\.\\-\\,]").IsMatch(keyValue))
                        {
                            isnumeric = true;//concat转换之后，如果结果列的类型是数字类型，则 keyValue 需要移出引号
                        }
                        keyField = keyField.Trim(new char[] { ',' });
                    }

                }
                else if (!string.IsNullOrEmpty(keyValue) & readOnly)
                {
                    // A read-only lookup with no keyField uses the display field when it equals
                    // the value field, and the value field otherwise.
                    keyField = string.IsNullOrEmpty(keyField) ? cb.displayField == cb.valueField ? cb.displayField : cb.valueField : keyField;
                }


                // DoNotSpelling is passed on to DealQuerySql as its convertToInt argument.
                convertToInt = cb.DoNotSpelling;//强制使用Ａ
                #region //中国区里面的情况
                // Querying happens only when the combo has a data source; otherwise only success
                // is set.
                if (!string.IsNullOrEmpty(cb.DataSource))
                {
                    string sql = cb.DataSource;
                    DataTable keydt;
                    // For a read-only text key, the source is run with "and 1!=1" inserted, which
                    // returns only the column schema. If the column named by keyField is int,
                    // isnumeric is set.
                    if (readOnly && cb.displayField != cb.valueField && new Regex("[^\\d\\.\\-\\,]").IsMatch(keyValue))
                    {
                        string newsql = new SqlAnalyzer(sql.Replace("#", "")).InsertWhere(new Dictionary<string, string>() { { "a", "and 1!=1" } }, false, false, false);
                        keydt = dbOperator.ExecuteDataTable(PublicUtil.ReqSqlPmsByRow(null, null, newsql, PmType.getKeyFieldType, null), true);
                        DataColumn keycol = keydt.Columns.Cast<DataColumn>().Where(col => col.ColumnName.ToLower() == keyField.ToLower()).FirstOrDefault();
                        if (keycol != null && keycol.DataType == typeof(int))
                        {
                            isnumeric = true;
                        }

                    }


                    Hashtable _leftRecord = null;
                    Hashtable _pms = null;
                    // A bill master field that has a fromkey decodes leftRecord and pams from JSON
                    // and lets ReqSearchCondition rebuild the SQL under the fromkey_Cond
                    // condition.
                    if (cb.FieldType == 4 && fldcond != "_Cond")//单据主表字段如果设置在左边有的话,那么同一个项目下，规定不同功能之间不允许出现单据字段相同一样的字段 fix 2016-08-06 增加单据明细头部字段
                    {
                        if (!string.IsNullOrEmpty(leftRecord))
                        {
                            _leftRecord = (Hashtable)JSON.Decode(leftRecord);
                        }
                        if (!string.IsNullOrEmpty(pams))
                        {
                            _pms = JSON.Decode(pams) as Hashtable;
                        }
                        sql = ReqSearchCondition(fldcond, cb.DataSource, _pms, _leftRecord, false);

                    }

                    // For a context menu, the first menu row's param3 is resolved against
                    // _leftRecord and the user, and a non-empty result is inserted as a condition
                    // under the combo's name. _leftRecord is set only in the branch above and is
                    // null otherwise.
                    if (!string.IsNullOrEmpty(contextMenuId))
                    {
                        DataTable rows = GetRightMenuRows("", 0, contextMenuId.ToInt32());
                        SysPoPupMenuBtn btn = rows.AsEnumerable().Select(menuRow => new SysPoPupMenuBtn() { dllpar3 = PublicUtil.ReqSqlPms(_leftRecord, null, menuRow["param3"]?.ToString() ?? "", PmType.getKeyFieldType, user) }).FirstOrDefault();
                        if (btn != null && !string.IsNullOrEmpty(btn.dllpar3))
                        {
                            sql = new SqlAnalyzer(sql).InsertWhere(new Dictionary<string, string>() { { cb.name, btn.dllpar3 } }, false, false, false);
                        }
                    }

                    // For a numeric key, keyField is replaced by all column dataIndex values, or
                    // by the display field plus the value field when they differ.
                    if (isnumeric && !string.IsNullOrEmpty(keyValue))
                    {
                        if (cb.columns != null)
                        {
                            keyField = ListUtil.SJoin(cb.columns.Select(col => col.dataIndex).ToArray(), ",");
                        }
                        else
                        {
                            keyField = cb.displayField == cb.valueField ? cb.displayField : cb.displayField + "," + cb.valueField;
                        }
                    }
                    #endregion
                    // DealQuerySql receives the original leftRecord and pams strings, not the
                    // decoded tables.
                    string retsql = DealQuerySql(sql, record, leftRecord, pams, keyField, keyValue, readOnly, isnumeric, convertToInt);
                    try
                    {
                        // When several keys are given and the prepared SQL has several statements,
                        // each non-empty statement runs unpaged and their rows are concatenated;
                        // tot is not updated on this path.
                        if (keyValue.IndexOf(",") >= 0 && retsql.IndexOf(";") >= 0)//现在可以重新查询一次了
                        {
                            List<Hashtable> dt = new List<Hashtable>();
                            foreach (string cansql in retsql.Split(new char[] { ';' }))
                            {
                                if (!string.IsNullOrEmpty(cansql))
                                {
                                    dt.AddRange(DataTableUtil.ToHashTable(dataDbOperator.ExecuteDataTable(cansql, true)));//需要时间戳
                                }

                            }
                            result.data = dt;
                            result.success = true;
                        }
                        else
                        {
                            // A single statement runs paged, and tot receives the total row count.
                            DataTable dt = dataDbOperator.ExecuteDataTable(retsql, startsize, pageSize, out tot, true);//需要时间戳
                            // A read-only lookup of one key that matches more than one row is
                            // rerun in search mode, with readOnly and convertToInt false and
                            // isnumeric kept.
                            if (dt.Rows.Count > 1 && !string.IsNullOrEmpty(keyValue) && keyValue.IndexOf(",") < 0 && readOnly)//中国区域里面的查询出错了
                            {

                                retsql = DealQuerySql(sql, record, leftRecord, pams, keyField, keyValue, false, isnumeric, false);
                                dt = dataDbOperator.ExecuteDataTable(retsql, startsize, pageSize, out tot, true);
                            }
                            result.data = DataTableUtil.ToHashTable(dt);
                            result.success = true;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any query error is reported through msg and logged together with the
                        // module and field ids, and data is left unset.
                        result.msg = ex.Message;
                        LoggerHandler.Error(this, string.Format("解析字典数据出错=>{0}:{1}=>{2}",moduleId,fieldId,ex.Message), ex);
                    }

                    result.tot = tot;
                }
            }
            else if (fdtype == 99)
            {
                // fdtype 99 leaves fieldData null and lands here, returning users looked up by the
                // name in keyValue.
                result.data = new SysUserImpl().GetUserByName(keyValue, "");//获得用户的相关操作
            }
            result.success = true;
            return result;
        }
    }

     #endregion
}
