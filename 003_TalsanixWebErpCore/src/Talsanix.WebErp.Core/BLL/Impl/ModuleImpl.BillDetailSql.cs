/*
 * Builds the SQL that saves a bill's detail rows into a copy of the detail table whose name ends
 * in "_temp", and checks each row's values on the way. BuildBillDetailSql reads column metadata
 * once, turns it into ColInfos through BuildBillDetailColInfos, then for each row stamps the
 * parent keys, collects values and validation messages with GetAOUFields_ColInfo, and appends
 * BuildSaveSql output. Any row with a validation message stops the whole batch. The same partial
 * class also passes primary-key lookups through to dataImpl, and lets AddOrUpdTable accept a
 * single JSON object as well as an array.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;

using Talsanix.WebErp.Core.Entities;
using Talsanix.Web.Core.Util;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Data.ADO;

using Talsanix.Web.Core.Util.safety;
using Talsanix.WebErp.Core.Util;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.Web.Core.Attributes;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, Talsanix.WebErp.Core.BLL.Interface.IModule
    {
        
	#region 由模块及数据组装成修改/添加的SQL
        ///  <summary>
        ///根据参数生成单据明细的更新SQL
        ///  </summary>
        ///  <param name="module"></param>
        ///  <param name="idValue"></param>
        ///  <param name="parentRecord"></param>
        ///  <param name="detaildata"></param>
        ///  <param name="response"></param>
        ///  <returns></returns> 
        protected StringBuilder BuildBillDetailSql(BillModule module, string idValue, Hashtable parentRecord
            , ArrayList detaildata, ref Talsanix.Web.Core.Entities.BaseResponse response,
            ref Dictionary<string, List<FieldModel>> detailUpdStrFieldList)
        {

            // Adds up the milliseconds spent inside BuildSaveSql across all rows.
            double tmpDtlExecMs = 0;
            var tmpStrBuilder = new StringBuilder();

            // For example, a detail table "bill_dtl" gives "bill_dtl_temp".
            // EnsureBillDetailTempTable runs before the identity field and the syscolumns rows of
            // that name are read below.
            var tmpDetailTable = module.DetailTable + "_temp";
            EnsureBillDetailTempTable(module);
            var identityField = GetIdentityField(tmpDetailTable);
            ///查询表结构
            var tmpExecDt = DateTime.Now;
            // tableinfo describes the real detail table, while eqCloumns lists the temp table's
            // columns. The syscolumns query fixes isnullable at 0 and text at empty for every row,
            // and doubles single quotes so the name stays inside the literal.
            var tableinfo = dataImpl.GetTableInfo(module.DetailTable);
            var eqCloumns =
                dbOperator.ExecuteDataTable(
                    string.Format("Select name,xtype,length,0 isnullable,'' text,colstat from syscolumns Where ID=OBJECT_ID('{0}') ", tmpDetailTable.Replace("'", "''")), true);
            var colDts = dataImpl.GetBillDetailFields(module.ModuleId, user.UserId, user.UserName, 0);
            // Arguments go by position: eqCloumns (temp table) supplies the column rows, and
            // tableinfo (real table) supplies the xtype and isnullable overrides for columns whose
            // names match.
            var colList = BuildBillDetailColInfos(
                            identityField
                            , colDts
                            , eqCloumns, tableinfo);
            var tmpExecMs = (DateTime.Now - tmpExecDt).TotalMilliseconds;
            // Rows are changed in place, and the 1-based row number is used in error messages.
            for (int i = 0; i < detaildata.Count; i++)
            {

                var detailItem = (Hashtable)detaildata[i];


                var detailModel = new BillDetailModule();


                // These keys are set before the values are collected, so the parent id and the
                // module's DetailGuid are saved with each row. For example, DetailPrefix "d_"
                // gives the key "d_billdocument_id".
                detailItem[module.DetailPrefix + "billdocument_id"] = idValue;
                detailItem["sysstr"] = module.DetailGuid;

                tmpExecDt = DateTime.Now;

                var sbBy = new StringBuilder();
                var afields = GetAOUFields_ColInfo(detailModel, colList, detailItem, parentRecord, "",
                                                   identityField, true,
                                                   ref sbBy);
                tmpExecMs += (DateTime.Now - tmpExecDt).TotalMilliseconds;
                // On the first row that produces messages, the method stops and returns null, and
                // SQL built for earlier rows is dropped. An error on the third row gives a msg
                // that starts with "明细第3行" followed by the collected messages.
                if (sbBy.Length > 0)
                {
                    response.msg = "明细第" + (i + 1) + "行" +  "\n" + sbBy.ToString();

                    response.success = false;
                    return null;
                }

                tmpExecDt = DateTime.Now;
                tmpStrBuilder.Append( BuildSaveSql(detailModel,
                                                                tmpDetailTable,
                                                                identityField,
                                                                afields, true
                                                                ,out string tmpStrFields));
                tmpDtlExecMs += (DateTime.Now - tmpExecDt).TotalMilliseconds;
                // The field string from BuildSaveSql keys the dictionary. Dictionary.Add throws
                // ArgumentException if two rows produce the same string, or if the caller's
                // dictionary already holds it.
                if(!string.IsNullOrEmpty( tmpStrFields))
                    detailUpdStrFieldList.Add(tmpStrFields, afields);
            }
            // If detaildata is empty, the builder comes back empty.
            return tmpStrBuilder;
        }
	#endregion 由模块及数据组装成修改/添加的SQL
	
	#region 构建列信息
        /// <summary>
        /// 构建表体列信息
        /// </summary>
        /// <param name="identityField"></param>
        /// <param name="dtColumns">配置列表,界面筛选后的,含字段类型</param>
        /// <param name="dtTableColumns">列信息</param>
        /// <param name="eqDtTableColumns"></param>
        /// <returns></returns>
        protected List<ColInfos> BuildBillDetailColInfos(string identityField, DataTable dtColumns
        , DataTable dtTableColumns, DataTable eqDtTableColumns = null)
        {

            // Keeps only writable columns: it drops colstat 1 or 4, computed or identity flags
            // read through DataTableUtil.Get with a null default, and the identity field compared
            // case-insensitively. Column names are lowercased before any matching.
            return
            (dtTableColumns.AsEnumerable().Where(row =>
            {

                var colname = (row["name"]?.ToString()??"").ToLower();
                var colstat = StructUtil.ToInt32(row["colstat"]);
                var isComputed = StructUtil.ToBoolean(DataTableUtil.Get(row, "isComputed", null));
                var isIdentity = StructUtil.ToBoolean(DataTableUtil.Get(row, "isIdentity", null));

                return
                colstat != 1 && colstat != 4
                    && !isComputed
                    && !isIdentity && !colname.Equals(identityField, StringComparison.OrdinalIgnoreCase);
            }).Select(row =>
            {
                var colname = (row["name"]?.ToString() ?? "").ToLower();
                // The config row is matched by lowercased fieldname, and only the first match is
                // used.
                var configRow = dtColumns.AsEnumerable().Where(r => (DataTableUtil.Get(r, "fieldname", null)?.ToString() ?? "").ToLower() == colname).FirstOrDefault();
                var isnullable = StructUtil.ToBoolean(row["isnullable"]);
                var xType = StructUtil.ToInt32(row["xtype"]);
                
                var text = row["text"]?.ToString()??""; //字段的SQL脚本,默认是空的,除非字段是计算字段
                var length = StructUtil.ToInt32(row["length"]);
                // When eqDtTableColumns has a row of the same name, that row's xtype and
                // isnullable replace the ones from dtTableColumns. Length and text always come
                // from dtTableColumns.
                if (eqDtTableColumns!=null)
                {
                    var eqDtTableColRow = eqDtTableColumns.AsEnumerable()
                    .Where(r => (DataTableUtil.Get(r, "name", null)?.ToString() ?? "").ToLower() == colname)
                    .FirstOrDefault();
                    if (eqDtTableColRow != null)
                    {
                        xType = StructUtil.ToInt32(eqDtTableColRow["xtype"]);
                        isnullable = StructUtil.ToBoolean(eqDtTableColRow["isnullable"]);
                    }

                }

                // Columns with no config row, or with ControlHidden set, keep cfgNullAble true and
                // use the lowercased column name as their caption, so they never raise a "不能为空"
                // message.
                var cfgNullAble = true;
                
                var colCnName = colname;
                var field = (Field)null;
                if (configRow != null)
                {
                    field = new Field(configRow);

                    if (!field.ControlHidden)
                    {
                        // The config flag is read inverted: Nullable non-zero makes cfgNullAble
                        // false, which marks the field as required.
                        cfgNullAble = !StructUtil.ToBoolean(DataTableUtil.Get(configRow, "Nullable", 0));
                        colCnName = DataTableUtil.Get(configRow, "FieldCaption", "")?.ToString() ?? "";
                    }

                }
                // A non-nullable column that has SQL text and is not required by config is treated
                // as nullable, so an empty value can be left out on insert.
                if (!isnullable
                    && !string.IsNullOrEmpty(text) //字段的SQL脚本可空,除非系统的非空有SQL,这里也不管它.
                    && cfgNullAble)
                    isnullable = true;
                var systype = Talsanix.WebErp.Core.Util.PublicUtil.SqlxtypeToProType(xType);

                return new ColInfos { colname = colname
                    , colrow = configRow, field = field
                    , length = length, colCnName = colCnName
                    , cfgNullAble = cfgNullAble, isnullable = isnullable
                    , dataType = systype, dbType = xType };

            })).ToList();
            
        }
	#endregion 构建列信息
	#region 获取可更新的字段
       
          /// <summary>
        ///根据列信息和数据生成可更新的字段集合
        /// </summary>
        /// <param name="module"></param>
        /// <param name="colList"></param>
        /// <param name="source"></param>
        /// <param name="leftRecord"></param>
        /// <param name="identityField"></param>
        /// <param name="treeValueMember"></param>
        /// <param name="isadd"></param>
        /// <param name="errBuilder"></param>
        /// <returns></returns>
        protected List<FieldModel> GetAOUFields_ColInfo(Module module
             , List<ColInfos> colList
             , Hashtable source, Hashtable leftRecord, string identityField, string treeValueMember
             , bool isadd
             , ref StringBuilder errBuilder)
        {

            // The Module passed in supplies IdField and, on insert, receives IdValue.
            var masterIdfield = module.IdField;
            var afields = new List<FieldModel>();//修改值集合
            foreach(var colinfo in colList)
            {
                if (colinfo == null) continue;
                var colname = colinfo.colname;
                var drField = colinfo.colrow;
                var isnullable = colinfo.isnullable;
                var length = colinfo.length;
                var cfgNullAble = colinfo.cfgNullAble;
                var colCnName = colinfo.colCnName;
                var field = colinfo.field;
                var systype = colinfo.dataType;
                // The identity column is always skipped. On update (isadd false), columns missing
                // from source and the master id field are also skipped, so only the keys supplied
                // are written.
                if (colname.Equals(identityField, StringComparison.OrdinalIgnoreCase) || (!isadd && (!source.ContainsKey(colname) || colname.Equals(masterIdfield, StringComparison.OrdinalIgnoreCase))))
                {

                    continue;
                }
                var docHaFiledValue = source.ContainsKey(colname);

                // On insert, a column missing from source takes the value "".
                var value = (docHaFiledValue) ? source[colname] : "";
                if (drField != null && field != null)
                {

                    //是树形且查找子级新闻资料编号或自动现行成新编号
                    if (isadd && field.FieldType == (int)Talsanix.WebErp.Core.Entities.Enums.ControlType.LabTreeType && !string.IsNullOrEmpty(field.DataSource) && leftRecord != null)
                    {

                        // Precedence makes this (DataSource set AND value empty) OR an existing
                        // master-table row already has this value. Either case asks GetTreeSpecNo
                        // for a new number, based on leftRecord[field.valueField].
                        if ((!string.IsNullOrEmpty(field.DataSource) && ((value?.ToString()??"")) == "" || StructUtil.ToInt32(this.dbOperator.ExecuteScalar(string.Format("select count(1) from {0} where {1}='{2}'", module.MasterTable, field.name, (value?.ToString() ?? "").Replace("'", "''")), true)) > 0))
                        {
                            value = util.GetTreeSpecNo(module.MasterTable, field.name, field.valueField, field.DataSource, leftRecord[field.valueField] ?.ToString() ?? "", systype, 0);
                        }
                    }
                    else
                    {

                        if (string.IsNullOrEmpty(value?.ToString() ?? "")
                            && colname == masterIdfield
                            )
                        {

                            var defaultsource = field.defaultsource ?? "";
                            // The presence check is case-sensitive, but the whole defaultsource is
                            // lowercased before replacing. For example, "{parent.key}" with
                            // treeValueMember "fid" becomes "{parent.fid}" before GetDefaultValue
                            // resolves it against leftRecord.
                            if ((defaultsource ?? "").IndexOf("parent.key", StringComparison.Ordinal) > -1 && !string.IsNullOrEmpty(treeValueMember))
                                defaultsource = defaultsource.ToLower().Replace("{parent.key}", string.Format("{{parent.{0}}}", treeValueMember));
                            value = util.GetDefaultValue(defaultsource
                                , new Module { LeftRecord = leftRecord });

                        }
                    }
                }
                // On insert, the master id value (including one generated above) is written back
                // to module.IdValue.
                if (colname == masterIdfield && isadd)
                {
                    module.IdValue = value?.ToString()??"";
                }

                // Passwords shorter than 32 characters go through MD5Util.UserMd5. Values of 32 or
                // more characters are kept unchanged.
                if (colname == "password" && (value?.ToString() ?? "").Length < 32)
                {
                    value = MD5Util.UserMd5(value?.ToString() ?? "");

                }
                var inserting = isadd;
                // On insert, empty values of nullable columns are left out, except the master id.
                // The single & gives the same result as && here because both sides are bool.
                if (inserting & isnullable && (value?.ToString()??"") == "" && colname != masterIdfield) continue;

                var modelD = new FieldModel { IsNullAble = isnullable, FiledName = colname,dbType=colinfo.dbType, ctype = systype, FieldLength = length, FiledValue = value };

                
                // A required field with an empty value is still added to the list, and its message
                // also goes to errBuilder, which the caller checks.
                if (!cfgNullAble && string.IsNullOrEmpty((value?.ToString()??"")))
                {
                   
                    modelD.ValidMsg = colCnName + "不能为空!";
                }
                if (string.IsNullOrEmpty(modelD.ValidMsg) && field != null && (field.FieldType == (int)Talsanix.WebErp.Core.Entities.Enums.ControlType.LabPic || field.FieldType == (int)Talsanix.WebErp.Core.Entities.Enums.ControlType.LabPicEx))
                {
                    var valueField = modelD.hasSpecVal ? (modelD.pmFiledValue ?.ToString()??"") : (modelD.FiledValue ?.ToString()??"");
                    // Values containing "%" are left as they are. Otherwise the value is stripped
                    // of outer double and single quotes and split on commas into a string array,
                    // which replaces FiledValue.
                    if (!string.IsNullOrEmpty(valueField) && valueField.IndexOf("%") < 0)
                    {
                        var tmpAFields = valueField.Trim('"').Trim('\'').Split(',');
                        for (var t = 0; t < tmpAFields.Length; t++)
                        {

                            // Only the part before the first '?' is URL-encoded; the text between
                            // the first and second '?' is kept, and anything after a second '?' is
                            // dropped. For example, "a.jpg?v=1,b.png" gives the encoded "a.jpg"
                            // plus "?v=1", and the encoded "b.png".
                            var tmpAfs = tmpAFields[t].Split('?');
                            if (tmpAfs.Length > 1)
                            {
                                tmpAFields[t] = $"{FileUtil.UrlEncode(tmpAfs[0], false, true)}?{tmpAfs[1]}";
                            }
                            else
                                tmpAFields[t] = FileUtil.UrlEncode(tmpAfs[0], false, true);

                           
                        }

                        modelD.FiledValue = tmpAFields;
                    }
                }
                if (!string.IsNullOrEmpty(modelD.ValidMsg))
                {
                    errBuilder.AppendLine(modelD.ValidMsg);
                }
                afields.Add(modelD);

            }

            return afields;
        }
	#endregion 获取可更新的字段
	#region 获取表结构
        /// <summary>
        /// Passes straight through to dataImpl.
        /// </summary>
        public string GetPrimaryKeys(string tabname)
        {

            return dataImpl.GetPrimaryKeys(tabname);
        }
        public List<string> GetPrimaryKeysArray(string tabname)
        {

            return dataImpl.GetPrimaryKeysArray(tabname);
        }
/// <summary>
/// Input not starting with "[" is wrapped, so "{...}" becomes "[{...}]" and one object is handled
/// as a one-item array. If the decode gives null or an empty array, a new default response is
/// returned without calling the IList overload.
/// </summary>
public virtual Talsanix.Web.Core.Entities.BaseResponse AddOrUpdTable(string data, string tabName, string idFields = "", bool? isAdd = null
            , System.Action<Hashtable, bool> onFinish = null)
        {
                var ret = new Talsanix.Web.Core.Entities.BaseResponse();
                data = data.StartsWith("[") ? data : $"[{data}]";
                
                var jsonArr = (ArrayList)JSON.Decode(data);
                if (jsonArr != null && jsonArr.Count > 0)
                {

                    return AddOrUpdTable((IList)jsonArr, tabName, idFields, isAdd, onFinish);
                }
                return ret;
        }
	#endregion 获取表结构
    }
}
