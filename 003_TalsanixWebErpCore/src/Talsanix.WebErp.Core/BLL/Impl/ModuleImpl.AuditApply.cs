/*
 * Runs the approval workflow for modules: it loads the detail data shown before approval, builds
 * the list of flow steps with copy-to entries, submits or withdraws base-level and bill-level
 * records, and approves them. Each public method resolves the module and its bill state, then
 * passes the database work to dataImpl. Most of them wrap that work in eventHandler before and
 * after callbacks and pass the result through Deal99Response. BaseAudit saves edited data before
 * the state change and writes field change logs ahead of that save, deleting those logs again if
 * the save fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Talsanix.Web.Core.Entities;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;
using Talsanix.WebErp.Core.Entities.Enums;
using System.Data;
using Talsanix.WebErp.Core.BLL.Data;
using System.Web;
using Talsanix.Web.Core.Util;
using Talsanix.Data.ADO;
using System.Collections;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 模块功能业务逻辑实现
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 获取明细数据（审核前获取）
        /// </summary>
        /// <param name="detailId">明细标识</param>
        /// <param name="record">编辑中的表头数据（json）</param>
        /// <param name="leftRecord">编辑中的左表数据（json）</param>
        /// <param name="pams">查询参数（json）</param>
        /// <returns></returns>
        public BaseResponse GetAuditDetailData(int detailId, string record, string leftRecord, string pams)
        {
            // Returned as constructed when detailId is zero or negative or no configuration row is
            // found.
            BaseResponse response = new BaseResponse();
            if (detailId > 0)
            {
                // Looks up the detail configuration by detailId alone and uses only the first row;
                // attachsql takes precedence over unionmodule as the data source.
                DataTable dt = dataImpl.GetAuditInfoDetails(null, null, detailId);
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    string attachsql = dr["attachsql"]?.ToString() ?? "";
                    string unionmodule = DataTableUtil.Get(dr, "unionmodule")?.ToString() ?? "";
                    string unioncond = DataTableUtil.Get(dr, "unioncond")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(attachsql))
                    {
                        // Fills the configured SQL with values from the edited header, the left
                        // record and the query parameters before it runs.
                        attachsql = DealQuerySql(attachsql, record, leftRecord, pams, null, null, false);
                        // Runs paged using the class's startsize and pageSize; the out field tot
                        // receives the total row count, which is copied into response.tot below.
                        DataTable dtDetail = dbOperator.ExecuteDataTable(attachsql, startsize, pageSize, out tot);
                        if (dtDetail != null && dtDetail.Columns.Count > 0)
                        {
                            // Sends each column's name with its mapped column type so the client
                            // can build grid columns from the result.
                            response.other = new { columns = dtDetail.Columns.Cast<DataColumn>().Select(col => new { Key = col.ColumnName, Value = PublicUtil.TypeToColumnType(col.DataType) }).ToList() };
                        }

                        response.data = dtDetail.ToHashTable();
                        response.tot = tot;
                        response.success = true;
                    }
                    else if (!string.IsNullOrEmpty(unionmodule))
                    {
                        //通过关联模块+条件获取明细数据
                        BaseModule module = GetBaseModule(unionmodule, "");

                        // Builds the detail definition from the configuration row and returns
                        // GetModuleDetailData's response directly, so the local response is not
                        // used on this path.
                        BaseDetailModule detailModule = new BaseDetailModule(dr);
                        return GetModuleDetailData(module, detailModule, leftRecord, false, false, true);
                    }
                    else
                    {
                        // Set when neither attachsql nor unionmodule is configured; success is not
                        // set here.
                        response.msg = "获取明细数据失败，未配置数据源sql或关联模块！";
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// 获取流程步骤和流转历史
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="atStep"></param>
        /// <param name="isBase"></param>
        /// <param name="billType">单据类型</param>
        /// <returns></returns>
        public object GetAuditStepAndHis(ModuleBase module, string moduleId, string idValue, int atStep, bool isBase, int? billType)
        {
            ModuleBase moduleBase = module;
            // dtSteps holds the recorded flow history for this record, and dts holds the step
            // definitions for the module from atStep onward.
            DataTable dtSteps = dataImpl.GetBaseFlowStep(idValue, isBase);
            DataTable dts = dataImpl.GetFlowTypeStepList(moduleId, atStep, billType, isBase);

            IList<Hashtable> zfList = new List<Hashtable>();

            // The callback rewrites cells as rows are converted. It resolves zfoper and
            // operatorname through GetSqlUser against the current user and the module's Updrow. It
            // forces autostep to 1 when autostepcond evaluates true against Updrow, and leaves
            // every other value unchanged.
            IList<Hashtable> workList = dts.ToHashTable(null, null, null, true, true, false, (r, name, val) =>
            {
                if (name == "zfoper" || name == "operatorname")
                {
                    return dataImpl.GetSqlUser(val?.ToString() ?? "", user.UserId, user.UserName, moduleBase.Updrow);
                }
                if (name == "autostep")
                {
                    var autostepcond = DataTableUtil.Get(r, "autostepcond")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(autostepcond) && util.EvalCond(autostepcond, moduleBase.Updrow, null).ToBoolean())
                    {
                        return 1;
                    }
                }
                return val;
            });
            foreach (Hashtable row in workList)
            {
                // Rows flagged for automatic passing get the advice text "will pass automatically"
                // in place of an operator opinion.
                if (row.ContainsKey("autostep") && row["autostep"].ToBoolean())
                {
                    row["opeadvice"] = "将自动通过";
                }
                int stepCode = row["stepcode"].ToInt32();

                // The helper columns are removed after stepcode is read, so they are not sent to
                // the client.
                row.Remove("autostep");
                row.Remove("autostepcond");

                //抄送
                var zfoper1 = row["zfoper"]?.ToString() ?? "";
                // A separate copy-to entry is added before the step's own row, and zfoper is
                // cleared on the step row. The count in the advice text is the length of the
                // zfoper string.
                if (!string.IsNullOrEmpty(zfoper1))
                {
                    row["zfoper"] = "";
                    zfList.Add(new Hashtable
                    {
                            {"stepname","抄送" },
                            {"opeadvice",string.Format("将抄送{0}人",zfoper1.Length)},
                            { "operatorname",zfoper1 },
                            {"applytime",(atStep == 999 || stepCode < atStep)?"抄送":"将抄送" },
                            {"sta",'z' },
                            {"zfopers",dataImpl.GetEmployeeSignature(zfoper1) }
                        });
                }
                // When atStep is 999, only copy-to entries are kept and the step rows themselves
                // are dropped.
                if (atStep != 999)
                {
                    zfList.Add(row);
                }
            }
            // Pending steps and copy-to entries come first, followed by the history rows. The
            // result is a deferred LINQ concatenation returned as object.
            object rr = zfList.Concat(dtSteps.ToHashTable());
            return rr;
        }

        /// <summary>
        /// 获取审核历史
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="_isBase"></param>
        /// <returns></returns>
        public BaseResponse GetAuditHistory(string moduleId, string idValue, string _isBase)
        {
            // Defaults to base mode. An explicit _isBase string decides the mode; otherwise the
            // mode is false only when no base module is found for moduleId under MenuId.
            bool isBase = true;
            if (!string.IsNullOrEmpty(_isBase))
            {
                isBase = _isBase.ToBoolean();
            }
            else
            {
                ModuleBase moduleBase1 = GetBaseModule(moduleId, MenuId);
                if (moduleBase1 == null)
                {
                    isBase = false;
                }
            }
            return new BaseResponse { data = dataImpl.GetBaseFlowStep(idValue, isBase), success = true };
        }

        #region 审批变更数据记录
        /// <summary>
        /// 审核（基础模块）
        /// </summary>
        /// <param name="module"></param>
        public virtual BaseResponse BaseAudit(BaseModule module, string data, string details, BillStateEn stateEn)
        {
            BillStateEn ste = stateEn;
            if (ste != null)
            {
                // A Direction of "F", compared case-insensitively, marks an approval; only
                // approvals save the submitted data.
                bool isApprove = ste.Direction.ToUpper().Equals("F");

                bool success = true;
                Hashtable auditNewBj = null;
                DataRow auditOldRow = null;
                IList<AuditChangeLogItem> auditChangeLogs = null;
                IList<long> auditChangeLogIds = new List<long>();
                BaseResponse response = new BaseResponse();

                // The edited data is saved only when approving with non-empty data and with both
                // confirm flags at zero.
                if (isApprove && !string.IsNullOrEmpty(data) && ste.comfirmFlag == 0 && ste.selectConfirmFlag == 0)
                {
                    // The change log is built before saving. It decodes the new values, reads the
                    // current row, compares them and inserts the log items. If the insert fails,
                    // the ids already inserted are deleted and the audit stops.
                    if (IsAuditChangeRecordEnabled())
                    {
                        try
                        {
                            auditNewBj = DecodeAuditChangeData(data);
                            auditOldRow = GetAuditChangeOldRow(module);
                            auditChangeLogs = BuildAuditChangeLogs(module, auditNewBj, auditOldRow, ste);
                            response = InsertAuditChangeLogs(module, auditChangeLogs, auditChangeLogIds);
                            if (!response.success)
                            {
                                DeleteAuditChangeLogs(auditChangeLogIds);
                                return response;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while preparing the log aborts the audit before the
                            // record data is saved.
                            log.Error("审批变更记录准备失败", ex);
                            return new BaseResponse(false, "审批变更记录准备失败：" + ex.Message);
                        }
                    }

                    try
                    {
                        // If the save throws, the logs inserted for it are deleted and the
                        // exception is rethrown; if it reports failure, they are deleted too.
                        response = AddOrUpd(module.ModuleId, data, details, null, false, null, ste.comfirmFlag);
                    }
                    catch
                    {
                        DeleteAuditChangeLogs(auditChangeLogIds);
                        throw;
                    }
                    if (!response.success)
                    {
                        DeleteAuditChangeLogs(auditChangeLogIds);
                    }
                    // The "NoneField" message means no submitted field changed, which still counts
                    // as success for moving the state forward.
                    success = response.success || response.msg == LanguageUtil.GetString("NoneField");//更新 没有提交的字段
                }
                if (success)
                {
                    // BasePush runs the callback, which reassigns the captured response. After the
                    // call, response holds the result of dataImpl.BaseAudit when the callback ran;
                    // the callback's return value reports success.
                    pushImpl.BasePush(module.IdValue, ste.StepCode, this.MenuId, () =>
                    {
                        eventHandler.CallBeforeModuleAuditStateChange(module, ste, null);
                        response = Deal99Response(dataImpl.BaseAudit(module, ste),module.LeftRecord, module.ModuleId);
                        eventHandler.CallAfterModuleAuditStateChange(module, ste, response);

                        //写入日志
                        SysLog(string.Format("{0}->{1}{2}{3}{4}", module.Title, user.UserName, "审核", module.IdValue, response.success ? "成功" : "失败：" + response.msg), "操作模块");
                        return response.success;
                    });
                    // The details were saved by AddOrUpd even though the state change failed, so
                    // the user is warned not to submit them again.
                    if (!response.success && !string.IsNullOrEmpty(details))
                    {
                        response.msg += "<br />提交失败，但明细数据修改成功，请重新打开该页面避免重复提交信息！";
                    }
                }

                return response;
            }
            else
            {
                return new BaseResponse();
            }
        }

        /// <summary>
        /// 提交审批
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="stateEn"></param>
        /// <param name="applyType">审批类型1提交2撤销</param>
        /// <returns></returns>
        public BaseResponse BaseApply(string moduleId, string idValue, BillStateEn stateEn = null, int applyType = 1)
        {
            BaseModule module = GetBaseModule(moduleId, MenuId);
            module.IdValue = idValue;
            BillStateEn state = GetBillState(module);

            //写入日志
            SysLog(string.Format("{0}->{1}{2}{3}", module.MenuName, user.UserName, "提交", module.IdValue), "提交数据");

            if (state != null)
            {
                // Submission always restarts from step code "0". When stateEn is given, its
                // next-step selection and confirm flags override the loaded state.
                state.StepCode = "0";
                //调整状态信息 
                if (stateEn != null)
                {
                    state.selectConfirmFlag = stateEn.selectConfirmFlag;
                    state.nextSelectStepCode = stateEn.nextSelectStepCode;
                    state.nextSelectStepOper = stateEn.nextSelectStepOper;
                    state.selectConfirmFlag = stateEn.selectConfirmFlag;
                    state.comfirmFlag = stateEn.comfirmFlag;
                }
            }

            // applyType 1 raises Submit events; any other value raises Withdraw events, both
            // before and after the apply.
            eventHandler.CallBeforeModuleStateChange(module, applyType == 1 ? ActionType.Submit : ActionType.Withdraw);
            // The result is normalized with no left record passed.
            BaseResponse response = Deal99Response(dataImpl.BaseApply(module, state, applyType), null, moduleId);
            eventHandler.CallAfterModuleStateChange(module, applyType == 1 ? ActionType.Submit : ActionType.Withdraw, response);

            return response;
        }

        /// <summary>
        /// (公共单据)获取可退回的步骤列表
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        public BaseResponse GetAuditBackSteps(string moduleId, string idValue, string stepCode, bool isBase)
        {
            BaseResponse response = new BaseResponse();
            ModuleBase module = GetModule(moduleId);
            module.IdValue = idValue;
            BillStateEn state = GetBillState(module, stepCode);

            // Returns the step codes that this record can be sent back to from stepCode.
            response.data = dataImpl.GetBackStepCodes(moduleId, idValue, stepCode, isBase);
            //other表示新版工作流
            response.other = module.NewWFVer ? 1 : 0;
            response.success = true;
            return response;
        }
        #endregion

        #region 单据级
        /// <summary>
        /// 提交（单据级）
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="stateEn"></param>
        /// <param name="applyType">审批类型1提交2撤销</param>
        public virtual BaseResponse BillApply(string moduleId, string idValue, BillStateEn stateEn = null, int applyType = 1)
        {
            // Follows the same steps as BaseApply but loads a bill module and calls
            // dataImpl.BillApply.
            BillModule module = GetBillModule(moduleId, MenuId);
            module.IdValue = idValue;
            BillStateEn state = GetBillState(module);

            //写入日志
            SysLog(string.Format("{0}->{1}{2}{3}", module.MenuName, user.UserName, "提交", module.IdValue), "提交数据");

            // Resets the step to "0" for submission; a supplied stateEn overrides the selection
            // and confirm flags.
            state.StepCode = "0";
            //调整状态信息 
            if (stateEn != null)
            {
                state.selectConfirmFlag = stateEn.selectConfirmFlag;
                state.nextSelectStepCode = stateEn.nextSelectStepCode;
                state.nextSelectStepOper = stateEn.nextSelectStepOper;
                state.selectConfirmFlag = stateEn.selectConfirmFlag;
                state.comfirmFlag = stateEn.comfirmFlag;
            }

            eventHandler.CallBeforeModuleStateChange(module, applyType == 1 ? ActionType.Submit : ActionType.Withdraw);
            BaseResponse response = Deal99Response(dataImpl.BillApply(module, state, applyType), null, moduleId);
            eventHandler.CallAfterModuleStateChange(module, applyType == 1 ? ActionType.Submit : ActionType.Withdraw, response);

            return response;
        }

        /// <summary>
        /// 审核(单据级)
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue">id值</param>
        /// <param name="master">表头</param>
        /// <param name="detail">明细行表</param>
        /// <param name="direction"></param>
        /// <param name="auditRemark"></param>
        /// <param name="isBack"></param>
        /// <param name="stepCode"></param>
        /// <param name="backStepCode"></param>
        /// <returns></returns>
        public virtual BaseResponse BillAudit(string moduleId, string idValue, string master, string detail, string direction,
            string auditRemark, bool isBack, string stepCode = "", string backStepCode = "-1")
        {
            BaseResponse response = new BaseResponse();

            BillModule module = GetBillModule(moduleId, MenuId);
            module.IdValue = idValue;
            // The state is loaded for the given stepCode. Direction, the back flag, the remark and
            // the back-step target are copied onto it before delegating to the BillAudit overload
            // that takes the module. When no state is found, an empty response is returned.
            BillStateEn state = GetBillState(module, stepCode);
            if (state != null)
            {
                state.Direction = direction;
                state.IsBack = isBack;
                state.Remark = auditRemark;
                state.BackStepCode = backStepCode;

                response = BillAudit(module, master, detail, state);
            }

            return response;
        }
        #endregion
    }
}
