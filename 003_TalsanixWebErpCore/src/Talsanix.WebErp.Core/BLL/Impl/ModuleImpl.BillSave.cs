/*
 * Saves a bill (master record plus detail rows) and reports per-group counts for approval steps.
 * SaveBill decodes the posted JSON, checks required fields and the bill number, and builds the
 * master SQL and the detail SQL. It runs the detail SQL first and then hands the master SQL to
 * BillDataSave. BillDataSave calls a stored procedure and turns its output and return value into a
 * BaseResponse. GetAuditIniParams and GetStepDataCounts group the module's flow steps by
 * "stepgroup". GetStepDataCount counts rows for each group, plus a fixed "已完成单据" group for
 * completed bills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;


using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Entities.Enums;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 单据保存
        /// </summary>
        private BaseResponse BillDataSave(BillModule module, string masterSql,ActionType aType)
        {
            // Before-change event handlers run inside the try, so an exception they throw also
            // ends as a failed response with data 0.
            BaseResponse t = new BaseResponse();
            try
            {
                //用于操作单据的事件扩展
                eventHandler.CallBeforeModuleDataChange(module,aType);
                //保存单据、审核单据  存储过程的参数设置
                DbParameter pMsg = dbOperator.GetParameter("@msg", string.Empty, DbType.String,2000, ParameterDirection.Output);
                // The procedure's return value decides the outcome. -1 means failure; any other
                // value means success and is copied into t.data.
                DbParameter pReturn = dbOperator.GetParameter("@return", 0, DbType.Int32, 4, ParameterDirection.ReturnValue);
                // The parameter order and names must match the stored procedure. The @tmpstr value
                // is module.DetailGuid, which SaveBill sets to a new GUID for each save.
                DbParameter[] pms ={ 
                            dbOperator.GetParameter("@Sql", masterSql, DbType.String,5000), 
                            dbOperator.GetParameter("@billdocument_id", module.IdValue, DbType.String,500),
                            dbOperator.GetParameter("@tmpstr", module.DetailGuid, DbType.String,5000),
                            dbOperator.GetParameter("@Operatorid", StructUtil.ToInt32(user.UserId), DbType.Int32), 
                            dbOperator.GetParameter("@Fbilltagid", (int)aType, DbType.Int32), 
                            dbOperator.GetParameter("@operateway", module.BillSeq, DbType.String), 
                            pMsg,
                            dbOperator.GetParameter("@auditFlag", module.AuditFlag, DbType.Int32),
                            dbOperator.GetParameter("@comfirmFlag", module.ComfirmFlag, DbType.Int32),
                            pReturn
                };

                // The procedure name is chosen at run time from whichever of the two procedures
                // exists in the database. Both are called with the same parameter array.
                string tmpProName = "P_BillSavePr70";
                //存储名称默认是 P_BillSavePr70 如果没有这个存储过程，则用 P_BillSavePr_3
                if (!this.dataImpl.IsExitPro(tmpProName))
                    tmpProName = "P_BillSavePr_3";
                // The result set is loaded into a table named after module.MasterTable.
                // DecodeSaveResult later reads it into the dictionary that SaveBill expects in
                // resp.other.
                DataSet dsSaveResult = dbOperator.ExecuteDataSet(tmpProName, CommandType.StoredProcedure, pms, module.MasterTable, true);
                // Output and return-value parameters are only filled once the procedure has run,
                // so they are read after ExecuteDataSet.
                string msg = pMsg.Value.ToString();
                int flag = Convert.ToInt32(pReturn.Value.ToString());
                t.data = flag;
                if (flag == -1)
                {//保存失败
                    t.success = false;
                    t.msg = string.Format("{0}", msg.Replace("\r","<br />"));

                    // On failure, the rows in the detail "_temp" table tagged with this save's
                    // DetailGuid are deleted.
                    dbOperator.ExecuteNonQuery(string.Format("delete {0}_temp where sysstr='{1}'", module.DetailTable, module.DetailGuid), true);
                }
                else
                {//保存成功
                    t.success = true;
                    if (flag == 0)//新增修改成功
                        t.data = 0;
                    if(flag==1)
                        t.data = 1;
                    
                    // Carriage returns become "<br />" so the message can be shown as HTML. On
                    // success, SaveBill treats a non-empty message as the saved bill number.
                    t.msg = string.IsNullOrEmpty(msg)?"":msg.Replace("\r", "<br />");
                    t.other = DataImpl.DecodeSaveResult(dsSaveResult);
                }
            }
            catch (Exception ex)
            {
                t.success = false;
                // Any exception, including one from the event handler or from an unparsable return
                // value, is reported as a failure with data 0.
                t.msg = ex.GetErrMsg(false).Replace("\r", "<br />");
                t.data = 0;
            }
            return t;
        }

        /// <summary>
        /// SaveBill is the entry point for adding (isAdd) or editing a bill. master is a JSON
        /// object and detail is a JSON array. leftRecord is optional JSON that is passed to the
        /// field and detail builders. On success, resp.other carries the saved bill number.
        /// </summary>
        public virtual BaseResponse SaveBill(
            string moduleId, 
            string master, 
            string detail, 
            string leftRecord, 
            bool isAdd, 
            int rtagid=0, 
            int comfirmFlag=0, 
            int auditFlag=0,
            string comfirmRemark="")
        {
            var resp = new BaseResponse();
            // The flags are copied onto the module before any check, so the stored procedure and
            // the event handlers receive them.
            BillModule module = GetBillModule(moduleId, MenuId);
            //用于区分是否完成单据区分
            module.Rtagid = rtagid;
            module.AuditFlag = auditFlag;
            module.ComfirmFlag = comfirmFlag;
            module.ComfirmRemark = comfirmRemark;

            // An empty master payload returns a fresh response untouched, without any database
            // work.
            if (string.IsNullOrEmpty(master))
                return resp;
            //单据编号：
           var masterTable= JSON.Decode(master) as Hashtable;
            string idValue = masterTable[module.IdField] == null ? "" : masterTable[module.IdField].ToString();
            // A new GUID is made for each call. It tags the staged detail rows and is passed to
            // the procedure as @tmpstr.
            module.DetailGuid = Guid.NewGuid().ToString();
            module.IdValue = idValue;
            // Editing needs the bill number. Adding may start without one, because a number can be
            // generated below.
            if(string.IsNullOrEmpty(idValue)&&!isAdd)
            {
                resp.msg=string.Format("{0}{1}",module.IdField,LanguageUtil.NotNull);
                return resp;
            }
            var list2 = JSON.Decode(detail) as System.Collections.ArrayList;
            //验证 保存单据时，单据明细是否为空
            if (isAdd && (list2 == null || list2.Count == 0)&& !module.EmptyDetailSaveAble)
            {
                resp.msg = LanguageUtil.GetString("BillDetailNotNull");
                return resp;
            }
            // Only an add checks whether the number is already taken. An edit keeps its number.
            var billNoIsExits = isAdd && this.ExistBillNo(module, idValue);
        
            //添加时 生成的单据编号如果已经存在 则从新生成
            if (isAdd && billNoIsExits)
            {
                // A taken number is replaced by a new one from the module's BillSeq and written
                // back into both masterTable and the module. If no number comes back, new-version
                // modules continue with an empty number and old ones stop.
                idValue = GetNewBillNo(module.BillSeq);
                if (!string.IsNullOrEmpty(idValue))
                {
                    masterTable[module.IdField] = module.IdValue = idValue;
                }
                else
                {
                    masterTable[module.IdField] = module.IdValue = idValue = "";
                    //新版数购单据无需处理编号
                    if (!module.NewVer)
                    {
                        resp.msg = "旧版单据，单据编号不能为空！";
                        return resp;
                    }
                }
            }

            // The optional left record is decoded only when it is supplied.
            Hashtable tLeftRecord = null;
            if (!string.IsNullOrEmpty(leftRecord))
                tLeftRecord = JSON.Decode(leftRecord) as Hashtable;
            //字段和 更新表对应 用于单据被其他单据引用的情况
            Dictionary<string, List<FieldModel>> dict = new Dictionary<string,List<FieldModel>>();
            //字段和 更新表对应 用于修改字段值的情况
            Dictionary<string, List<FieldModel>> dict2 = new Dictionary<string, List<FieldModel>>();

            string master_Table = module.MasterTable;
            DataTable tableInfo = this.dataImpl.GetTableInfo(master_Table);

            if(module.NewVer)
            {
                // For new-version modules, the id column's "isnullable" entry in the table schema
                // is set to 0. GetAOUFields_TabInfo then sees the bill-number column as not
                // nullable.
                var pkcol = tableInfo.AsEnumerable().Where(r => (r.Get("name",null)?.ToString() ?? "").ToLower() == module.IdField.ToLower()).FirstOrDefault();
                if (pkcol != null)
                {
                    pkcol["isnullable"] = 0;
                }
            }


            //主表里定义了表名，输入框名称，用于构造SQL部分 保存DataBaseAttr
            DataTable masterRows = dataImpl.GetBillMasterRows(module.ModuleId, user.UserName);
            //主表自增ID列  这个地方只处理那种DataBaseAttr类的自增ID 放在主表的输入框属性的情况
            string identityField =  GetIdentityField(tableInfo);
            // The master fields are built from the decoded values, the field definitions in
            // masterRows and the table schema. Each field's ValidMsg holds any validation error
            // found for it.
            List<FieldModel> getMasterFields =
                GetAOUFields_TabInfo(module, 
                masterTable, 
                masterRows,
                tLeftRecord,
                tableInfo,
                identityField,
                isAdd,//是否添加时
                null,
                0);
            //判断抛出错误，字段必填
            string validMsgStr = string.Join("\n", getMasterFields.Where(field=>!string.IsNullOrEmpty(field.ValidMsg)).Select(@field => @field.ValidMsg).ToArray());
            // All field errors are joined with newlines into one message under a "主表字段" heading,
            // and nothing is written.
            if (!string.IsNullOrEmpty(validMsgStr))
            {
                resp.msg = "主表字段\n" + validMsgStr;
                resp.success = false;
                return resp;
            }

            // BuildSaveSql gives the master statement and, through ident, the key used to match
            // saved identity values afterwards. A blank ident leaves dict empty, so no fields are
            // stored after the save.
            var masterSql = BuildSaveSql(module, master_Table, identityField, getMasterFields, isAdd, out var ident);
            if (!string.IsNullOrEmpty(ident))
            {
                dict.Add(ident, getMasterFields);
            }
            // A null result means detail validation failed. resp already holds the message, and
            // nothing has been written yet.
            var sqlBuilder=BuildBillDetailSql(module, idValue, tLeftRecord, list2, ref resp, ref dict2);
            //数据验证不通过。
            if (sqlBuilder == null)
                return resp;
            module.MasterData = masterTable;
            module.DetailData = list2;
            // The detail SQL runs before the procedure. If it changes no rows, the method returns
            // the response as it stands and the master is not saved.
            if (sqlBuilder.Length > 0)
            {
                //执行sql
                if (dbOperator.ExecuteNonQuery(sqlBuilder.ToString(), true) <= 0)
                    return resp;
            }
            // An edit with no changed master fields still needs a statement for the procedure.
            // This update sets the id to its own value, with quotes doubled, so it changes
            // nothing.
            if (!isAdd && string.IsNullOrEmpty(masterSql))
            {
                masterSql = string.Format("update {0} set {1}='{2}' where {1}='{2}'", module.MasterTable, module.IdField, module.IdValue.Replace("'", "''"));
            }
            //保存数据
            resp = BillDataSave(module, masterSql, isAdd ? ActionType.Add : ActionType.Edit);
            //记录日志
            SysLog(
                string.Format("{0}->{1}{2}{3}{4}@#@{5};明细：{6}", 
                module.MenuName, this.user.UserName, isAdd ? "添加" : "修改", module.IdValue, resp.success ? "成功" : "失败：" + resp.msg, masterSql, sqlBuilder.ToString()),
                "操作模块");
            //保存失败则直接返回
            if (!resp.success)
            {
                // The after-change event also fires on failure, with the failed response.
                eventHandler.CallAfterModuleDataChange(module, isAdd ? ActionType.Add : ActionType.Edit, resp);
                return resp;
            }
            //获取保存后产生的数据表ID
            var res = resp.other as Dictionary<string, UpdStrModule>;
            // A non-empty procedure message is treated as the final bill number; otherwise
            // module.IdValue is used. The message is then cleared from resp.msg.
            resp.other = string.IsNullOrEmpty(resp.msg) ? module.IdValue : resp.msg;
            resp.msg = "";

            idValue = resp.other?.ToString() ?? "";
            //处理临时附件 将临时附件记录更新为实际记录
             string temp_attachment_id =  masterTable.ContainsKey("temp_attachment_id") ? (masterTable["temp_attachment_id"]?.ToString()) : "";
            if (!string.IsNullOrEmpty(temp_attachment_id))
            {
                UpdateTempAttcInfo(module.ModuleId, temp_attachment_id, idValue);
            }
            if (res == null)
            {
                eventHandler.CallAfterModuleDataChange(module, isAdd ? ActionType.Add : ActionType.Edit, resp);
                return resp;
            }
            // Each master field set is saved against the result entry with the same key; updStr
            // stays null when no entry matches. A valid entry overwrites the module's IdValue and
            // IdentityId before the after-change event.
            foreach (var item in dict)
            {
                UpdStrModule updStr;
                res.TryGetValue(item.Key, out updStr);
                this.SaveStrFieldByPms(item.Value, updStr);
                if (updStr != null && updStr.Valide())
                {
                    module.IdValue = updStr.IdValue;
                    module.IdentityId = updStr.IdentityId;
                }
            }
            eventHandler.CallAfterModuleDataChange(module, isAdd ? ActionType.Add : ActionType.Edit, resp);
            return resp;
        }

  

   
        /// <summary>
        /// Looks up the module as a base module first, when isBase is true, and otherwise or if
        /// none is found, as a bill module. It returns one entry per step group plus a
        /// completed-bills entry. resp.other holds the module.
        /// </summary>
        public BaseResponse GetAuditIniParams(string moduleId,bool isBase=true )
        {
            var result = new BaseResponse();
            ModuleBase module = null;
            if (isBase)
            {
                module = GetBaseModule(moduleId, MenuId);
            }
            if (module == null)
            {
                module = GetBillModule(moduleId, MenuId);
                // isBase is reset so the flow steps are read for the module type that was actually
                // found.
                isBase = false;
            }
      
            if (module == null)
            {
                result.msg = LanguageUtil.GetString("InvalidCode");
                result.msg += " 未找到模块号【" + moduleId + "】以及MenuId【" +MenuId+ "】对应的(单据or基础模块)数据，请检查相应模块的配置是否正确！可能是多余的空格、回车，数字字母写错，模块暂未配置等情况！";
                return result;
            }
            
            DataTable auditStepInfos = dataImpl.GetFlowStepList(moduleId,0, isBase);
            string idField = module.IdField;
            if (auditStepInfos != null && auditStepInfos.Rows.Count > 0)
            {
                // Steps are grouped by "stepgroup", with a null group treated as "". Each entry
                // holds the group name, the summed row count (cco) and the components built for
                // that group.
                var list =
                    auditStepInfos.AsEnumerable()
                        .GroupBy(row => row["stepgroup"]?.ToString() ?? "")
                        .Select(row =>
                        {
                            List<Component> components = GetComponents(row, module, idField);
                            return new
                            {
                                group = row.Key,
                                cco = GetStepDataCount(row.ToList(), module, row.Key),
                                hisinfo = components
                            };
                        }).ToList<Object>();
                // The completed-bills group is always appended last. Its count comes from
                // OverBackSql or the default query, not from step rows.
                list.Add(new
                {
                    group = "已完成单据",
                    cco = GetStepDataCount(null, module, "已完成单据"),
                    hisinfo = GetAuditHistoryInfo(module)
                });
                result.data = list;
                result.other = module;
                result.success = true;
            }
            else {
                // Without any step rows, success stays unset and only the message is filled.
                result.msg = " 未找到模块号【" + moduleId + "】对应的审批步骤数据，请检查相应模块的配置是否正确！可能模块编号重复！";
            }
            return result;
        }

        /// <summary>
        /// Returns how many records a group holds. For a step group, it adds up each row's
        /// "stepsql" count. For "已完成单据", it uses the module's OverBackSql or a default count query.
        /// </summary>
        private int GetStepDataCount(IList<DataRow> rows, ModuleBase module, string groupName)
        {
            int count = 0;
            if (groupName == "已完成单据")
            {
                string completStepSql = module.OverBackSql;
                if (string.IsNullOrEmpty(completStepSql))
                {
                    // Counts records whose "{prefix}stepover" is 1 and where the user appears in
                    // the flow operator row's browsers or operators list, or in OverBackOper for
                    // the module type. Each list is wrapped in commas: user "bob" matches
                    // ",alice,bob," through charindex(",bob,", ...) > 0.
                    completStepSql = string.Format(@"
                        select count(1) t from {0} a 
                        inner join {2} w on w.keyvalue=a.{3} 
                        and ((charindex(',{4},',','+browsers+',')>0 or charindex(',{4},',','+operators+',')>0) or (select count(1) from {6} c where c.{7}='{5}' and charindex(',{4},',','+c.OverBackOper+',')>0)>0 )
                        where isnull(a.{1}stepover,0)=1 ", 
                    //a,c是别名
                    module.MasterTable, //单据表
                    module.MenuPrefix,  //表名前缀 如 wms,mds
                    module is BaseModule ? "p_baseflowoper" : "wms_billflowoper",  
                    module.IdField,     
                    (user.UserName ?? "").Replace("'", "''"),      //用户名
                    (module.ModuleId ?? "").Replace("'", "''"),    
                    (module is BaseModule ? "p_systemdlltab" : "p_systembilltype"),    //基础资料   单据基础资料
                    module is BaseModule ? "DllCoid" : "typecode");  //基础资料  单据
                    // Errors from the default query are logged and give a count of 0.
                    try
                    {
                        count += StructUtil.ToInt32(dbOperator.ExecuteScalar(completStepSql, true));
                    }
                    catch (Exception e)
                    {
                        LoggerHandler.Error(this, e.GetErrMsg(false), e);
                    }
                    return count;
                }
                try
                {
                    // A configured OverBackSql is turned into a count statement by SqlAnalyzer.
                    // Errors here are ignored and leave the count at 0.
                    count += StructUtil.ToInt32(dbOperator.ExecuteScalar(new SqlAnalyzer(PublicUtil.ReqSqlPms(null, null, completStepSql, PmType.Db, user)).BuildCoutCmdText("count(1) tot",true), true));
                }
                catch { }
            }
            else
            {
                if (rows != null)
                {
                    foreach (DataRow dr in rows)
                    {
                        // Step rows with an empty "stepsql" add nothing. A failing statement also
                        // adds nothing, and the other rows are still summed.
                        string stepSql = dr["stepsql"] == null ? "" : dr["stepsql"].ToString();
                        if (!string.IsNullOrEmpty(stepSql))
                        {
                            try
                            {
                                string sql = new SqlAnalyzer(PublicUtil.ReqSqlPms(null, null, stepSql, PmType.Db, user)).BuildCoutCmdText("count(1) tot",true);
                                count += StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, true));
                            }
                            catch { }
                        }
                    }
                }
            }

            return count;
        }
        /// <summary>
        /// Gives the same per-group counts as GetAuditIniParams, keyed by group name, with base
        /// modules looked up first. It returns null when the module has no step rows.
        /// </summary>
        public Dictionary<string, int> GetStepDataCounts(string moduleId)
        {
            ModuleBase module = GetBaseModule(moduleId, MenuId);
            if (module == null)
            {
                module = GetBillModule(moduleId, MenuId);
            }
            DataTable auditStepInfos = dataImpl.GetFlowStepList(moduleId, 0, module is BaseModule);
            Dictionary<string, int> result = null;
            if (auditStepInfos != null && auditStepInfos.Rows.Count > 0)
            {
                // GroupBy makes the keys unique, so ToDictionary cannot meet duplicate keys.
                result = auditStepInfos.AsEnumerable().GroupBy(row => row["stepgroup"]?.ToString() ?? "").Select
                    (dict => dict).ToDictionary(dict => dict.Key, dict => this.GetStepDataCount(dict.ToList(), module, dict.Key));
            }

            if (result != null)
            {
                // Add throws ArgumentException if a step group is itself named "已完成单据".
                result.Add("已完成单据", GetStepDataCount(null, module, "已完成单据"));
            }
            return result;
        }

        
    }
}
