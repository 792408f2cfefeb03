/*
 * Saves the master rows of a configured module, either row by row or as one combined SQL script,
 * and can also save detail rows that belong to a single master row. AddOrUpd is the entry point.
 * It loads the master table schema and the module's column metadata. It then sends multi-row
 * batches to BuildAndSaveAoUDatas, which joins the per-row SQL from BuildAoUSaveSql and runs it in
 * one call. Otherwise it saves each row through BuildAndSaveAoUData. For a single row with
 * details, BatchAddOrUpdDetail resolves each detail module, fills its link field from the parent
 * row and calls AddOrUpd recursively. Tree modules also rewrite the prefix field of dragged or
 * copied nodes and their descendants.
 */
namespace Talsanix.WebErp.Core.BLL.Impl
{
    #region
    using Talsanix.WebErp.Core.BLL.Interface;
    using Talsanix.WebErp.Core.Entities;
    using System;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Talsanix.Web.Core.Entities;
    using Talsanix.WebErp.Core.Entities.Control;
    using Talsanix.Web.Core.Util;
    using System.Reflection;
    using Talsanix.WebErp.Core.Util;
    using Talsanix.WebErp.Core.Entities.Enums;
    using System.Data.Common;
    using System.Text;
    using Talsanix.Data.ADO.Delegate;
    #endregion

    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 数据添加或修改
        /// </summary>
        /// <param name="comfirmFlag">审核标志：0-检查 1-审核不通过 2-删除时的清除审核标志 3-审核 4-删除时的标志</param>
        protected BaseResponse AddOrUpd(BaseModule module, ArrayList datas, Hashtable details, Hashtable leftRecord, bool apply = false, bool? isAdd = null, int comfirmFlag = 0, bool batch = false)
        {
            // This default response is returned untouched when module is null or datas is null or
            // empty.
            var response = new BaseResponse();
            if (datas != null && datas.Count > 0 && module != null)
            {
                var tableName = module.MasterTable;
                if (string.IsNullOrEmpty(tableName))
                {
                    response.msg = "模块【" + module.ModuleId + "】未配置主表名，请检查配置!";
                    return response;
                }
                var tableInfos = dataImpl.GetTableInfo(tableName);
                var identityField = GetIdentityField(tableInfos);
                var dtColumns = this.GetColumnRows(module.ModuleId,0);//获取模块字段信息
                var retIds=new ArrayList();
                ArrayList applyRetData = new ArrayList();
                var errMsg = new StringBuilder();
                // For NewVer modules the id column is marked not nullable in tableInfos, and that
                // table is passed to every save below.
                if (module.NewVer)
                {
                    var idField = tableInfos.AsEnumerable().Where(r => (DataTableUtil.Get(r, "name", null)?.ToString() ?? "").ToLower() == module.IdField.ToLower()).FirstOrDefault();
                    if (idField != null)
                    {
                        idField["isnullable"] = 0;
                    }
                }
                // && binds tighter than ||, so batching needs more than one row plus either the
                // batch argument or module.BatchSave. For example, 3 rows with batch=false and
                // BatchSave=true are batched, while a single row always takes the per-row path.
                if (datas.Count > 1 && batch || (datas.Count > 1 && module.BatchSave))
                {
                    response = this.BuildAndSaveAoUDatas(module, datas, dtColumns, leftRecord, tableInfos, identityField, apply, isAdd,0, comfirmFlag);
                }
                else
                {
                    foreach (Hashtable dataRow in datas)
                    {
                        var row = dataRow;
                        var copyChildRows = new ArrayList();
                        // A "$fdrag" key marks a tree drag. A truthy "$copy" marks a copy of an
                        // existing node.
                        var isDrag = row.ContainsKey("$fdrag");
                        var isCopy = row.ContainsKey("$copy") && row["$copy"].ToBoolean();//是否为复制
                        var oldPrefix = "";//原前缀值
                        if (isDrag && module.IsSpecModule)
                        {//树形不修改前缀的不处理
                            // Both lookups compare lower-cased names against LeftUnionField as it
                            // stands, so they only match when LeftUnionField is itself lower case.
                            var pCol = dtColumns.Rows.Cast<DataRow>().Where(_row => (_row["fieldname"]?.ToString() ?? "").ToLower() == module.LeftUnionField).Select(_row => _row).FirstOrDefault();
                            var tableCol = tableInfos.Rows.Cast<DataRow>().Where(_row => (_row["name"]?.ToString() ?? "").ToLower() == module.LeftUnionField).Select(_row => _row).FirstOrDefault();                            
                            if (pCol != null && tableCol != null)
                            {
                                var field = new Field(pCol);
                                // The new prefix is derived from the parent value currently posted
                                // in the row's LeftUnionField, the column's value field and data
                                // source, and the table column's xtype converted by
                                // SqlxtypeToProType.
                                var specNo = this.util.GetTreeSpecNo(module.MasterTable, module.LeftUnionField, field.valueField, field.DataSource, row[module.LeftUnionField]?.ToString() ?? "", PublicUtil.SqlxtypeToProType(tableCol["xtype"].ToInt32()));
                                if (isCopy)//如果为复制
                                {
                                    var id = row[module.IdField]?.ToString() ?? "";
                                    // When copying, the posted row is replaced by the stored row
                                    // read by its id, so the copy carries every stored column and
                                    // not just the posted ones.
                                    row = dbOperator.ExecuteDataTable(string.Format("select * from {0} where {1}='{2}'", module.MasterTable, module.IdField, id.Replace("'", "''")), true).ToHashTable().FirstOrDefault();
                                    var oldSpecNo = row[module.LeftUnionField]?.ToString() ?? "";
                                    // The "$is_copy" flag and the "$old_<idField>" value carry the
                                    // source id into the save.
                                    row["$is_copy"] = true;

                                    row["$old_" + module.IdField] = row[module.IdField];
                                    // LIKE '<old>_%' selects rows whose prefix starts with the old
                                    // prefix and has at least one more character, meaning the
                                    // descendants but not the node itself.
                                    var childRows = dbOperator.ExecuteDataTable(string.Format("select * from {0} where {1} like '{2}_%'", module.MasterTable, module.LeftUnionField, oldSpecNo), true).ToHashTable();
                                    foreach (var childRow in childRows)
                                    {
                                        // Example: oldSpecNo "0102", specNo "0305" and a child
                                        // "010201" give "030501".
                                        childRow[module.LeftUnionField] = specNo + (childRow[module.LeftUnionField]?.ToString() ?? "").Substring(oldSpecNo.Length);
                                        childRow["$is_copy"] = true;
                                        childRow["$old_" + module.IdField] = childRow[module.IdField];
                                        copyChildRows.Add(childRow);
                                    }
                                }
                                else
                                {
                                    // When a moved node gets a different prefix, its stored prefix
                                    // is read before the save overwrites it, so the descendants
                                    // can be rewritten afterwards.
                                    if ((row[module.LeftUnionField]?.ToString() ?? "") != (specNo ?? ""))
                                    {
                                        oldPrefix = dbOperator.ExecuteScalar(string.Format("select {0} from {1} where {2}='{3}'", module.LeftUnionField, module.MasterTable, module.IdField, (row[module.IdField]?.ToString() ?? "").Replace("'", "''")), true)?.ToString() ?? "";
                                    }
                                }
                                                                
                                if (row == null)
                                {
                                    continue;
                                }
                                // The computed prefix always replaces the posted value before
                                // saving.
                                row[module.LeftUnionField] = specNo;
                            }
                        }
                        // Details are only handled when exactly one master row is posted.
                        if (datas.Count == 1 && details != null && details.Count > 0)
                        {
                            int affectNum = 0;                            
                            response = this.BuildAndSaveAoUData(module, row, dtColumns, leftRecord, tableInfos, identityField, apply, isCopy?true:isAdd,0,comfirmFlag);
                            // A failure whose message equals the NoneField text is treated as
                            // success, so details are still saved when the master has nothing to
                            // write.
                            if (!response.success && response.msg != LanguageUtil.GetString("NoneField"))
                            {                                
                                if (!string.IsNullOrEmpty(response.msg))
                                {
                                    errMsg.AppendLine(response.msg);
                                }
                            }else
                            {
                                response.success = true;
                                response.msg = LanguageUtil.Success;
                                // BatchAddOrUpdDetail returns 1 on success or 0 on failure, and
                                // writes its failure message into response.
                                affectNum = this.BatchAddOrUpdDetail(module, row, details, isAdd,ref response);
                            
                                if (affectNum <= 0)
                                {                             
                                    errMsg.AppendLine(response.msg);
                                }
                                else
                                {
                                    retIds.Add(response.other);
                                    module.MasterData = row;
                                    // The after-change event fires only when the details also
                                    // succeeded. It uses Insert for copies and explicit adds, and
                                    // Update otherwise.
                                    eventHandler.CallAfterModuleDataChange(module, (isCopy || (isAdd ?? false))? ActionType.Insert: ActionType.Update,response);
                                }
                            }
                        }else if (isCopy&& copyChildRows.Count > 0)
                        {
                            // For a copied node with descendants, the master save and the
                            // recursive child save both run inside the delegate given to
                            // ExecuteNonQuery. The delegate returns 1 only when the child save
                            // succeeds.
                            dbOperator.ExecuteNonQuery((con) =>
                            {
                                var num = 0;
                                response = this.BuildAndSaveAoUData(module, row, dtColumns, leftRecord, tableInfos, identityField, apply, isCopy ? true : isAdd, 0, comfirmFlag);
                                if (response.success)
                                {
                                    retIds.Add(response.other);
                                    module.MasterData = row;
                                    eventHandler.CallAfterModuleDataChange(module, (isCopy || (isAdd ?? false)) ? ActionType.Insert : ActionType.Update, response);
                                    // Children are saved as forced inserts, with no details and no
                                    // apply. Whether they are batched depends only on
                                    // module.BatchSave. Their response is not kept, and only its
                                    // success flag is used.
                                    num = this.AddOrUpd(module, copyChildRows, null, leftRecord, false, true, comfirmFlag, false).success ? 1 : 0;
                                }
                                else if (!string.IsNullOrEmpty(response.msg))
                                {
                                    errMsg.AppendLine(response.msg);
                                }
                                return num;
                            });
                        }
                        else
                        {
                            response = this.BuildAndSaveAoUData(module, row, dtColumns, leftRecord, tableInfos, identityField, apply, isCopy ? true : isAdd, 0, comfirmFlag);
                            if (response.success)
                            {
                                retIds.Add(response.other);
                                module.MasterData = row;
                                eventHandler.CallAfterModuleDataChange(module, (isCopy || (isAdd ?? false)) ? ActionType.Insert : ActionType.Update, response);
                            }
                        }
                        // A successful response whose other is "99" stops the loop at once,
                        // skipping the remaining rows, apply and the id merge. If data is also
                        // "99", Deal99Response rewrites the response first.
                        if (response.success && (response.other?.ToString() ?? "") == "99")
                        {
                            if((response.data?.ToString() ?? "") == "99")
                            {
                                response=Deal99Response(response, null, module.ModuleId);
                            }
                            return response;
                        }
                        // After a successful save, BaseApply submits the record using the
                        // applyModuleId request value (or the module id) and module.IdValue as the
                        // save left it.
                        if (response.success&&apply)
                        {//直接同步申请                            
                            response=this.BaseApply( this.Request("applyModuleId", module.ModuleId), module.IdValue);
                            if (response.success) {
                                // A successful apply whose other is -10 has its data collected. A
                                // failed apply with other 9 is collected with module id, id value
                                // and message. Any other apply failure keeps the save as
                                // successful and only adds a text note.
                                if (response.other.ToInt32() == -10)
                                {
                                    applyRetData.Add(response.data);
                                }
                            }else if (response.other.ToInt32() == 9)
                            {
                                response.success = true;
                                applyRetData.Add(
                                    new { moduleId = module.ModuleId, idValue = module.IdValue, msg = response.msg });                                
                            }else
                            {
                                response.success = true;
                                errMsg.AppendLine(String.Format("数据已添加，但提交失败！{0}",response.msg));                                
                            }
                        }
                        
                        // This rewrites every row whose prefix starts with oldPrefix. For example,
                        // oldPrefix "01", new prefix "0302" and row "0105" give "0302"+"05" =
                        // "030205". charIndex(...)=1 is the starts-with test.
                        if (response.success && isDrag&&!string.IsNullOrEmpty(oldPrefix))
                        {                            
                            dbOperator.ExecuteDataTable(string.Format("update {0} set {1}='{2}'+substring({1},len('{3}')+1,len({1})) where charIndex('{3}',{1})=1", module.MasterTable, module.LeftUnionField, row[module.LeftUnionField], oldPrefix), true);
                        }
                    }
                }
                // Apply results are wrapped as state plus the ms list, with state taken from the
                // last response's other.
                if (applyRetData.Count > 0)
                {
                    response.data=new {state= response.other.ToInt32(),  ms = applyRetData };
                }
                if (retIds.Count > 0)
                {
                    // A single saved id is returned as a scalar, and several ids as the list.
                    response.other = retIds.Count == 1 ? retIds[0] : retIds;
                }
                // Collected errors replace msg but leave success unchanged.
                if (errMsg.Length > 0)
                {
                    response.msg = errMsg.ToString();
                }
            }
            return response;
        }

        /// <summary>
        /// Builds SQL for every row without executing it, joins the SQL and runs it once through
        /// BaseDataSave. Rows that fail validation only add their message and do not stop the
        /// others.
        /// </summary>
        private Talsanix.Web.Core.Entities.BaseResponse BuildAndSaveAoUDatas(BaseModule module, ArrayList rows, DataTable dtColumns, Hashtable leftRecord, DataTable dtTableColumns, string identityField, bool apply, bool? isAdd, int count = 0, int comfirmFlag = 0)
        {
            var response = new BaseResponse();
            var sbSqls = new StringBuilder();
            var errMsgs = new StringBuilder();
            var batchExecute = false;
            var i = 0;
            foreach (Hashtable row in rows)
            {
                // The row position is passed as batchIndex so field building can tell the rows of
                // one batch apart.
                var tmpRes = this.BuildAoUSaveSql(module, row, dtColumns, leftRecord, dtTableColumns, identityField, apply, isAdd, i);
                if (tmpRes.success)
                {
                    sbSqls.Append(tmpRes.data?.ToString() ?? "");
                    // batchExecute is overwritten on each successful row, so the last one decides
                    // the mode for the whole script. For example, rows built as add then update
                    // give false, which becomes mode 2.
                    batchExecute = (tmpRes.other as bool?) ?? false;
                }
                else
                {
                    errMsgs.Append(tmpRes.msg);
                }
                i++;
            }
            if (sbSqls.Length > 0)
            {
                response = dataImpl.BaseDataSave(module, sbSqls.ToString(), batchExecute ? 1 : 2, comfirmFlag);
                // The log entry records the outcome, the full SQL and the JSON of all rows.
                SysLog(module.Title + "->" + user.UserName + (batchExecute ? "批量添加" : "批量修改") + "" + (response.success ? "成功" : "失败：" + response.msg) + "@#@" + sbSqls.ToString() + "=>" + JSON.Encode(rows), "操作模块");

            }
            else
            {
                response.success = false;
                // When no row produced SQL, the batch fails with the NoneField text, which
                // AddOrUpd recognises.
                response.msg = LanguageUtil.GetString("NoneField");
            }
            // A "99" result is returned without appending the row validation errors.
            if (response.success && (response.other?.ToString() ?? "") == "99")
            {
                return response;
            }
            if (errMsgs.Length > 0)
            {
                response.msg = (response.msg + errMsgs);
            }
            return response;
        }

        /// <summary>
        /// Validates one row and returns its save SQL without running it. data holds the SQL and
        /// other holds the add flag as a bool. As side effects it sets module.IdValue and
        /// module.MasterData.
        /// </summary>
        private BaseResponse BuildAoUSaveSql(BaseModule module, Hashtable row, DataTable dtColumns, Hashtable leftRecord, DataTable dtTableColumns, string identityField, bool apply, bool? isAdd, int batchIndex = 0)
        {
            var response = new BaseResponse();
            var sbSqls = new StringBuilder();
            var idField = module.IdField;
            var idValue = row[idField]?.ToString() ?? "";//主键值
            module.IdValue = idValue;
            var fntAdd = this.CheckIsAdd((Talsanix.WebErp.Core.Entities.Module)module);//主键条件查找到的，为修改，否则为添加
            //添加模式，主键为自增标识列，则设置为空主键值（避免arDataRow中主键默认为0）
            var add1 = isAdd != null && (bool)isAdd && !fntAdd;
            if (add1 || fntAdd)
            {
                fntAdd = true;
                // An identity key is blanked in add mode so no stale value reaches the insert.
                if (idField == identityField)
                {
                    idValue = "";
                    module.IdValue = "";
                    row[idField] = "";
                }
            }
            module.MasterData = row;
            // The before-change event fires before validation, so it also fires for rows that are
            // then rejected.
            eventHandler.CallBeforeModuleDataChange(module, fntAdd?ActionType.Insert:ActionType.Update,null);
            //【2】获取添加或修改数据字段
            List<FieldModel> fields = this.GetAOUFields_TabInfo(module, row, dtColumns
                , leftRecord, dtTableColumns, identityField, fntAdd, null, batchIndex);
            // All field validation messages are joined with "<br>", and any message rejects the
            // row.
            var errMsg = string.Join("<br>",fields.Where(field=>!string.IsNullOrEmpty(field.ValidMsg)).Select(field=>field.ValidMsg).ToArray());
            if (!string.IsNullOrEmpty(errMsg))
            {
                response.msg= errMsg;
                response.success = false;
                return response;
            }
            // Non-NewVer modules without an identity key must already have a key value at this
            // point.
            if (string.IsNullOrEmpty(module.IdValue) && idField != identityField&&!module.NewVer)
            {
                response.success = false;
                response.msg = "旧版保存，主键值不能为空!请检查主键【"+idField+"】是否配置默认值！";
                return response;
            }            
            // The update SQL returned through the out parameter is not used here, and only
            // fieldValueSql is returned.
            string fieldValueSql = BuildSaveSql(module, module.MasterTable, identityField, fields, fntAdd, out string updSql);            
            response.success = true;
            response.data = fieldValueSql;
            response.other = fntAdd;
            return response;            
        }

        /// <summary>
        /// details maps each detail key to an ArrayList of rows, and a paired key+"_detailId" to
        /// the detail config id. The method returns 1 when all keys are processed, or 0 on the
        /// first failure or on a "99" response.
        /// </summary>
        private int BatchAddOrUpdDetail(BaseModule module, Hashtable parentRow, Hashtable details, bool? isAdd, ref BaseResponse response)
        {
            foreach (DictionaryEntry de in details)
            {
                // The paired "_detailId" entries are only read as lookups, never treated as row
                // lists.
                if (de.Key.ToString().EndsWith("_detailId")) continue;
                var detailKey = de.Key?.ToString()??"";
                var detailModuleId = details[detailKey + "_detailId"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(detailModuleId) || string.IsNullOrEmpty(detailKey)) continue;

                var dtRows = de.Value as ArrayList;
                var details_ = new ArrayList();
                if (dtRows == null || dtRows.Count == 0) continue;
                // A missing detail module aborts every remaining key. A missing detail config, by
                // contrast, is skipped silently.
                var detailModule = GetBaseModule(detailKey, this.MenuId);
                if (detailModule == null)
                {
                    response.success = false;
                    response.msg = "未找到明细模块" + detailKey + "，添加失败";
                    return 0;
                }
                detailModule.DetailModule = this.GetBaseDetailModuel(detailModuleId.ToInt32());                                                
                if (detailModule.DetailModule == null) continue;
                
                // Braces are trimmed and names lower-cased. When the parent field is empty, it
                // falls back to the master id field.
                var unionField = detailModule.DetailModule.UnionField.Trim(new char[] { '{', '}' }).ToLower();//明细关联主表字段
                var unionParentField = detailModule.DetailModule.UnionParentField.Trim(new char[] { '{', '}' }).ToLower();//主表字段
                if (string.IsNullOrEmpty(unionParentField))
                {
                    unionParentField = module.IdField;
                }

                var tableName = detailModule.MasterTable;
                var dtTableColumns = dataImpl.GetTableInfo(tableName);
                var identityField = GetIdentityField(dtTableColumns);
                var dtColumns = this.GetColumnRows(detailModule.ModuleId, 0);
                var fieldValueMember = "";
                // The ValueMember of the first column with FieldType 3 is passed on to field
                // building.
                var valueMemberRow = dtColumns.AsEnumerable().Where(r => (DataTableUtil.Get(r, "FieldType", null)?.ToString() ?? "") == 3.ToString()).FirstOrDefault();
                if (valueMemberRow != null)
                {
                    fieldValueMember = DataTableUtil.Get(valueMemberRow, "ValueMember", null)?.ToString() ?? "";
                }
                var colInfos = BuildBillDetailColInfos(identityField, dtColumns, dtTableColumns);
                foreach (Hashtable detailRow in dtRows)
                {
                    if (detailRow == null) continue;
                    var sb = new StringBuilder();
                    // Field building is used here only as a filter: rows that yield no fields are
                    // dropped, and sb is discarded.
                    var fields = GetAOUFields_ColInfo(module, colInfos, detailRow, null, fieldValueMember, identityField, isAdd.GetValueOrDefault(), ref sb);
                    if (fields == null || fields.Count == 0) continue;
                    // The link is filled only when empty. For example, unionField "billid" with
                    // parentRow[unionParentField]="B01" sets detailRow["billid"]="B01".
                    if (string.IsNullOrEmpty(detailRow[unionField]?.ToString()??""))
                    {
                        //设置明细关联字段值
                        detailRow[unionField]= parentRow[unionParentField];
                    }
                    
                    details_.Add(detailRow);

                }
                // The detail rows are saved recursively, with the parent row as leftRecord, no
                // apply and the default confirm flag.
                var detailRes = this.AddOrUpd(detailModule, details_, null, parentRow, false, isAdd);
                if (!detailRes.success)
                {
                    response.success = false;
                    response.msg = "明细模块" + detailKey + "，添加失败"+ detailRes.msg;
                    return 0;                    
                }
                // This checks the outer response passed by ref, not detailRes, and stops
                // processing at a "99" value.
                if (response.success && (response.other?.ToString() ?? "") == "99")
                {
                    return 0;
                }                
            }
            return 1;
        }
    }
}
