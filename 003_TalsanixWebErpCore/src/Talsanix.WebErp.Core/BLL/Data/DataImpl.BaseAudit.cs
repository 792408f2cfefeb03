/*
 * Runs the save, apply, audit and confirmation steps of documents through stored procedures and
 * SQL, using the shared dbOperator and the current user. BaseDataSave calls a save procedure. It
 * reads back that procedure's output message and return code, and turns the returned tables into a
 * dictionary with DecodeSaveResult. BaseAudit and BaseApply first read the target procedure's
 * declared parameters with GetStoreParams. They add optional parameters only when the procedure
 * declares them, then hand execution to ExecSelectOperStore. The remaining queries read flow-step
 * state and candidate users so the next step's operators can be chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;
using System.Data;
using Talsanix.Web.Core.Entities;
using System.Data.Common;
using Talsanix.Web.Core.Util;
using Talsanix.Data.ADO.Util;
using System.Collections;
using Talsanix.PostSharp;
using System.Data.SqlClient;
using Talsanix.Data.ADO.Abstract;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 数据块
    /// </summary>
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// 对返回的结果进行编码
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static Dictionary<string, Entities.UpdStrModule> DecodeSaveResult(DataSet ds)
        {
            // A DataSet with no tables gives null. If there are tables but none has a valid first
            // row, the result is an empty dictionary, so callers must handle both cases.
            if (ds.Tables.Count > 0)
            {
                Dictionary<string, Entities.UpdStrModule> result = new Dictionary<string, UpdStrModule>();
                Entities.UpdStrModule oUpdStrModule;
                DataRow row;
                // Only the first row of each table is read, so each table adds at most one entry,
                // keyed by its GuidKey.
                foreach (DataTable tab in ds.Tables)
                {
                    if (tab.Rows.Count > 0)
                    {
                        row = tab.Rows[0];
                        oUpdStrModule = new Entities.UpdStrModule(row);
                        if (oUpdStrModule.Valide())
                        {
                            // Dictionary.Add throws if two tables yield the same GuidKey. In
                            // BaseDataSave that exception is caught and reported as a failed save.
                            result.Add(oUpdStrModule.GuidKey, oUpdStrModule);
                        }
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="module"></param>
        /// <param name="baseSql"></param>
        /// <returns></returns>
        public BaseResponse BaseDataSave(BaseModule module, string baseSql, int execType, int comfirmFlag)
        {
            BaseResponse baseResponse = new BaseResponse();
                try
                {
                    //创建输出参数@msg和输出参数@return
                    DbParameter paramOutputMsg = this.dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
                    // This captures the procedure's RETURN code, which later picks between the
                    // success, 99 and failure branches.
                    DbParameter paramReturn = this.dbOperator.GetParameter("@return", 0, DbType.Int32, 4, ParameterDirection.ReturnValue);
                    //组织sql参数集合
                    List<DbParameter> paramsList = new List<DbParameter>
                    {
                        this.dbOperator.GetParameter("@BaseSql", baseSql, DbType.String),
                        this.dbOperator.GetParameter("@SaveType", execType, DbType.Int32),
                        this.dbOperator.GetParameter("@modid", module.ModuleId, DbType.String, 20),
                        this.dbOperator.GetParameter("@TableName", module.MasterTable, DbType.String, 50),
                        this.dbOperator.GetParameter("@KeyField", module.IdField, DbType.String, 50),
                        this.dbOperator.GetParameter("@KeyValue", module.IdValue, DbType.String, 50),
                        this.dbOperator.GetParameter("@operatorid", user.UserId, DbType.Int32),
                        this.dbOperator.GetParameter("@operatorname", user.UserName, DbType.String, 50),
                        paramOutputMsg,
                        paramReturn
                    };
                    string SproName="p_BaseSave";
                    // The confirmation flag is appended after the fixed list, so it is passed to
                    // whichever save procedure is chosen below.
                    paramsList.Add(this.dbOperator.GetParameter("@comfirmFlag", comfirmFlag, DbType.Int32));
                    // The newer procedure is used only when the module asks for it and IsExitPro
                    // reports that the procedure exists. Otherwise p_BaseSave runs.
                    if (module.NewVer&&IsExitPro("p_BaseSave70"))
                    {
                        SproName = "p_BaseSave70";
                    }
                    DataSet ret = this.dbOperator.ExecuteDataSet(SproName, CommandType.StoredProcedure, paramsList.ToArray(),module.MasterTable, true);

                    // A DBNull output turns into an empty string here, and the success branch then
                    // falls back to LanguageUtil.Success.
                    string msg = paramOutputMsg.Value.ToString();
                    int data= Convert.ToInt32(paramReturn.Value.ToString());
                    
                    baseResponse.data = data;
                    // Return code 1 is success and carries the decoded result tables in other.
                    if (data==1)
                    {
                        baseResponse.success = true;
                        baseResponse.msg =string.IsNullOrEmpty(msg)? LanguageUtil.Success:msg ;
                        baseResponse.other = DecodeSaveResult(ret);
                    }
                    else if (data == 99)
                    {
                        // Return code 99 also counts as success, but other holds the number 99
                        // instead of decoded rows, and the message is passed through unchanged.
                        baseResponse.msg = msg;
                        baseResponse.success = true;
                        baseResponse.other = data ;
                    }
                    else
                    {
                        baseResponse.success = false;
                        // Carriage returns become <br />, so "A\rB" is shown as "A<br />B". When
                        // the debug setting is true, the text is also prefixed with the procedure
                        // name and wrapped in a red paragraph.
                        baseResponse.msg = WebConfigUtil.Get("debug", "").ToBoolean()?
                            string.Format("过程{0}返回信息：<p style='color:red;'>{1}</p>", SproName, msg.Replace("\r", "<br />")) :
                            msg.Replace("\r", "<br />");
                        baseResponse.data = data;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from decoding, is reported as a failure with
                    // code 0 and an HTML-formatted error text.
                    baseResponse.success = false;
                    baseResponse.msg = ex.GetErrMsg(false).Replace("\r", "<br />");
                    baseResponse.data = 0;
                }
                return baseResponse;
        }

        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="comfirmOper"></param>
        /// <param name="comfirmAdvice"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int ConfirmAudit(string comfirmOper, string comfirmAdvice, string id)
        {
            // Marks the confirmation row with the given id as confirmed and records who confirmed
            // it, when, and with what advice. The return value is the number of rows affected, so
            // 0 means no row had that id.
            string strSql = "update wms_billflowConfirm set comfirmFlag=1,comfirmOper=@comfirmOper,comfirmDate=@comfirmDate,comfirmAdvice=@comfirmAdvice where id=@id";
            return this.dbOperator.ExecuteNonQuery(strSql,
                this.dbOperator.GetParameter("@comfirmOper", comfirmOper, DbType.String),
                this.dbOperator.GetParameter("@comfirmDate", DateTime.Now.ToString(), DbType.DateTime),
                this.dbOperator.GetParameter("@comfirmAdvice", comfirmAdvice, DbType.String),
                 this.dbOperator.GetParameter("@id", id, DbType.String)
                );
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        /// <param name="module"></param>
        /// <param name="stateEn"></param>
        /// <returns></returns>
        public virtual BaseResponse BaseAudit(Module module, BillStateEn stateEn)
        {
            BaseResponse baseResponse = new BaseResponse();

            // Equals is case-sensitive, so only an exact "F" counts as forward.
            bool forward = stateEn.Direction.Equals("F");
            // A return request is honoured only when the direction is not forward. A state with
            // IsBack set and direction "F" runs the normal audit.
            bool isBack = stateEn.IsBack && !forward;

            string storeName = isBack ? "p_BaseAuditBack" : "p_BaseAudit";
            if (isBack)
            {
                // On a forced return, any advice the user entered is replaced by a fixed text
                // naming the current user.
                stateEn.Remark = string.Format("由【{0}】强制退回", user.UserName);
            }
            List<DbParameter> paramsList = new List<DbParameter>
                    {
                        this.dbOperator.GetParameter("@typeCode", module.ModuleId, DbType.String, 10),
                        this.dbOperator.GetParameter("@stepCode", stateEn.StepCode, DbType.Int32, 4),
                        this.dbOperator.GetParameter("@billDocumentId", module.IdValue, DbType.String, 100),
                        this.dbOperator.GetParameter("@operatorid", user.UserId.ToInt32(), DbType.Int32),
                        this.dbOperator.GetParameter("@operatorName", user.UserName, DbType.String),
                        this.dbOperator.GetParameter("@auditAdvice", stateEn.Remark, DbType.String),
                        this.dbOperator.GetParameter("@Direction", stateEn.Direction, DbType.String, 1),
                        
                    };
            // The procedure's declared parameters are read here, so optional ones are sent only if
            // they exist. Sending an undeclared parameter would make the call fail.
            DbParameter[] pms = this.dbOperator.GetStoreParams(storeName);
            // The name is lower-cased before comparing, so declarations such as "@ConfirmFlag"
            // also match.
            if (pms.Any(pm => pm.ParameterName.ToLower() == "@confirmflag"))
            {
                paramsList.Add(this.dbOperator.GetParameter("@confirmflag", stateEn.comfirmFlag, DbType.Int32));
            }
            if (pms.Any(pm => string.Equals(pm.ParameterName, "@auditSignature", StringComparison.OrdinalIgnoreCase)))
            {
                // Size -1 passes the signature without a length limit.
                paramsList.Add(this.dbOperator.GetParameter("@auditSignature", stateEn.AuditSignature, DbType.String, -1));
            }
            //退回操作
            if (!isBack)
            {
                // An empty BackStepCode is sent as -1; for example, "3" becomes 3. These three
                // parameters are sent only to p_BaseAudit, not to the return procedure.
                paramsList.Add(this.dbOperator.GetParameter("@backStepCode", string.IsNullOrEmpty(stateEn.BackStepCode) ? -1 : stateEn.BackStepCode.ToInt32(), DbType.Int32));
                // The hint operators are always sent as an empty string.
                paramsList.Add(this.dbOperator.GetParameter("@hint_opers", "", DbType.String));
                paramsList.Add(this.dbOperator.GetParameter("@comfirm_opers", stateEn.comfirmOpers, DbType.String));
            }

            // There is no catch in this method, so errors from GetStoreParams or execution reach
            // the caller, unlike BaseApply, which catches them.
            return ExecSelectOperStore(storeName, module, stateEn, paramsList);


        }
        /// <summary>
        /// 是否存在审核签名参数
        /// </summary>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public virtual bool HasAuditSignatureParameter(bool isBase)
        {
            try
            {
                // isBase picks between the base audit procedure and the bill audit procedure.
                string storeName = isBase ? "p_BaseAudit" : "p_BillAudit";
                DbParameter[] pms = this.dbOperator.GetStoreParams(storeName);
                // A null parameter list counts as no signature parameter, and the name comparison
                // ignores case.
                return pms != null && pms.Any(parameter => string.Equals(parameter.ParameterName, "@auditSignature", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Any failure while reading the procedure's parameters is reported as false.
                return false;
            }
        }

        /// <summary>
        /// 获取当前选定步骤-下一步骤信息、所在流程图编码等信息
        /// </summary>
        /// <param name="moduleId">功能编码</param>
        /// <param name="stateEn"></param>
        /// <returns></returns>
        [InterceptNormalException]
        public Hashtable GetNextSelectStepFlag(string moduleId, BillStateEn stateEn)
        {

            // The left join keeps flow-state rows that have no procedure entry. Their typecodeFlag
            // is 0, while Inbill through CallOut map to 1 through 5.
            string strSql = "select a.IdValue as idValue " +
                             ",a.typeCode as typeCode " +
                             ",a.stepCode as myStep  " +
                             ",a.nextselectstepcode as nextSelectStepCode  " +
                             ",case b.procFormCode when 'Inbill' then 1 when 'Outbill' then 2  when 'MoveBill' then 3 when 'CallIn' then 4 " +
                             "  when 'CallOut' then 5 else 0 end as typecodeFlag " +
                             " from wms_billFLowState a left join wms_procedure b on a.typeCode=b.typeCode " +
                             " where ModuleId=@ModuleId and IdValue=@billDocumentId and stepCode=@stepCode";

            DbParameter[] ps = {
                                   this.dbOperator.GetParameter("@ModuleId", moduleId, DbType.String),
                                   this.dbOperator.GetParameter("@billDocumentId", stateEn.billid, DbType.String),
                                   this.dbOperator.GetParameter("@stepCode", stateEn.StepCode, DbType.Int32)
                               };
            DataTable dt = this.dbOperator.ExecuteDataTable(strSql, ps);

            Hashtable ht = new Hashtable();
            // The table is filled only when exactly one row matches. Zero or several matches give
            // an empty Hashtable, so callers must check for the keys.
            if (dt.Rows.Count == 1)
            {
                // The column lookup ignores case, so "IdValue" finds the alias idValue. A NULL
                // column value becomes an empty string.
                ht.Add("IdValue", dt.Rows[0]["IdValue"].ToString());
                ht.Add("typeCode", dt.Rows[0]["typeCode"].ToString());
                ht.Add("typecodeFlag", dt.Rows[0]["typecodeFlag"].ToString());
                ht.Add("myStep", dt.Rows[0]["myStep"].ToString());
                ht.Add("nextSelectStepCode", dt.Rows[0]["nextSelectStepCode"].ToString());
            }

            return ht;
        }

        /// <summary>
        /// 获取下一个选择步骤参与者列表
        /// </summary>
        /// <param name="typeCode">流程图编码</param>
        /// <param name="nextSelectStepCode">下一步骤编码</param>
        /// <returns></returns>
        [InterceptNormalException]
        public DataTable GetNextSelectRoleUserList(string typeCode, string nextSelectStepCode)
        {
            // Returns the active, non-deleted users whose roleId equals nextSelectStepCode, each
            // marked as selected with isSelect 1.
            string strSql = "select 1 as isSelect, userName as opername , userId as opercode, userName as operName,userName as description " +
                             " from wms_users where roleId = @roleId and usersWorkStatus = 1 and isdeleted=0";

            DataTable dt = this.dbOperator.ExecuteDataTable(strSql, new DbParameter[] { this.dbOperator.GetParameter("@roleId", nextSelectStepCode, DbType.String) });

            return dt;
        }

        /// <summary>
        /// 获取下一个选择步骤操作人列表
        /// </summary>
        /// <param name="nextSelectStepOper"></param>
        /// <returns></returns>
        [InterceptNormalException]
        public DataTable GetNextSelectOperList(string nextSelectStepOper)
        {
            // The operators come as a comma-separated list of user ids, for example "12,15". Items
            // are not trimmed.
            string[] strOpers = nextSelectStepOper.Split(',');


            // Candidates are active, non-deleted users whose role belongs to any dwCode linked to
            // the current user, and each starts unselected.
            string strSql = "select '0' as isSelect, userId as opercode, userName as opername from wms_users " +
                            "where roleId in (select roleId from wms_usersDW where dwCode in (select dwCode from [dbo].[wms_usersDW] where usersid=@usersid)) " +
                            " and usersWorkStatus = 1 and isdeleted=0";

            DataTable dt = this.dbOperator.ExecuteDataTable(strSql, new DbParameter[] { this.dbOperator.GetParameter("@usersid", user.UserId, DbType.Int32) });


            for (int i = 0; i < strOpers.Length; i++)
            {
                // The row filter compares opercode with each id. For example, with "12,15" where
                // only user 12 is a candidate, row 12 is flagged and 15 is skipped; " 15" with a
                // leading space would also not match.
                DataRow[] drs = dt.Select(string.Format("opercode='{0}'", strOpers[i]));

                // A row is flagged only when exactly one row matches that id.
                if (drs.Length == 1)
                {
                    drs[0]["isSelect"] = "1";
                }
            }

            return dt;
        }
        /// <summary>
        /// 单据申请
        /// </summary>
        /// <param name="module"></param>
        /// <param name="stateEn"></param>
        /// <param name="applyType"></param>
        /// <returns></returns>
        public virtual BaseResponse BaseApply(BaseModule module, BillStateEn stateEn, int applyType = 1)
        {
            BaseResponse baseResponse = new BaseResponse();
            // The apply procedure's name is used both to read its parameters and to run it.
            String storeName = "p_baseApply";
            try
            {

                List<DbParameter> paramsList = new List<DbParameter>
                {
                    this.dbOperator.GetParameter("@typeCode", module.ModuleId, DbType.String, 20),
                    this.dbOperator.GetParameter("@billDocumentId", module.IdValue, DbType.String, 100),
                    this.dbOperator.GetParameter("@comfirmType", applyType  , DbType.Int32,50),
                    this.dbOperator.GetParameter("@Operatorid", user.UserId, DbType.Int32),
                    this.dbOperator.GetParameter("@operatorname", user.UserName, DbType.String, 50),

                };
                DbParameter[] pms = this.dbOperator.GetStoreParams(storeName);
                // The confirmation flag is added only when the apply procedure declares it,
                // matched without regard to case.
                if (pms.Any(pm => pm.ParameterName.ToLower() == "@comfirmflag"))
                {
                    paramsList.Add(this.dbOperator.GetParameter("@comfirmflag", stateEn.comfirmFlag, DbType.Int32));
                }
                // The response comes wholly from ExecSelectOperStore, which receives the state so
                // it can use the operator selection.
                baseResponse = this.ExecSelectOperStore(storeName, module, stateEn, paramsList);
            }
            catch (Exception ex)
            {
                // Errors, including a failure to read the procedure's parameters, are turned into
                // a failed response with code 0 and HTML line breaks.
                baseResponse.success = false;
                baseResponse.msg = ex.GetErrMsg(false).Replace("\r", "<br />");
                baseResponse.data = 0;
            }
            return baseResponse;
        }

    }
}
