/*
 * Approves bills and basic records one at a time or in batches, and builds the setup data for a
 * pending-task grid with mobile card groups. BillAudit may first save edited master/detail data,
 * recording the old values in a change log and deleting those log rows if the save fails. It then
 * runs the audit step inside a pushImpl.BillPush callback, with event handler calls around it.
 * BatchAudit decodes a JSON row list and sends each row to BaseAudit or BillAudit on one shared
 * module object. GetTaskIniParams and GetTaskCardGroup build grid columns and card groups, falling
 * back to built-in defaults.
 */
using System; 
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Audit;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 审批
        /// </summary>
        /// <param name="module"></param>
        /// <param name="master"></param>
        /// <param name="detail"></param>
        /// <param name="stateEn"></param>
        /// <returns></returns>
        public BaseResponse BillAudit(BillModule module, string master, string detail, BillStateEn stateEn)
        {
            var response = new BaseResponse(); 
            if(stateEn != null && module != null)
            {
                // Direction is compared in upper case, so "f" and "F" both count as a forward
                // step; other directions skip the save and go straight to the audit.
                var isFStep = stateEn.Direction.ToUpper().Equals("F");
                var allSuccess = true;
                // These are declared outside the try blocks so the inserted log ids can still be
                // deleted when the later save fails or throws.
                Hashtable auditChangeData = null;
                DataRow oldAuditChangeRow = null;
                IList<AuditChangeLogItem> auditChangeLogs = null;
                var insertedAuditChangeLogIdList = new List<long>();
                // Saving comes first only for a forward step that carries master data and has
                // ComfirmFlag 0; otherwise allSuccess stays true and the audit runs directly.
                if(isFStep && !string.IsNullOrEmpty(master) && module.ComfirmFlag == 0)
                {
                    if(IsAuditChangeRecordEnabled() == true)
                    {
                        try
                        {
                            //记录修改前的数据并写入变更记录表，保存失败时删除这些记录
                            auditChangeData = DecodeAuditChangeData(master);
                            oldAuditChangeRow = GetAuditChangeOldRow(module);
                            auditChangeLogs = BuildAuditChangeLogs(module, auditChangeData, oldAuditChangeRow, stateEn);
                            // InsertAuditChangeLogs adds the ids of the rows it writes to
                            // insertedAuditChangeLogIdList, so a failed insert can remove the rows
                            // it already wrote.
                            response = InsertAuditChangeLogs(module, auditChangeLogs, insertedAuditChangeLogIdList);
                            if(response.success == false)
                            {
                                DeleteAuditChangeLogs(insertedAuditChangeLogIdList);
                                return response;
                            }
                        } catch(Exception e)
                        {
                            log.Error("审批变更记录准备失败", e);
                            return new BaseResponse(false, "审批变更记录准备失败：" + e.Message);
                        }
                    }
                    try
                    {
                        response = SaveBill(module.ModuleId, master, detail, null, false, 0, module.ComfirmFlag.GetValueOrDefault(), 1, "");
                    } catch
                    {
                        DeleteAuditChangeLogs(insertedAuditChangeLogIdList);
                        throw;
                    }
                    // A save that fails without throwing also deletes the logged rows. It clears
                    // allSuccess, so the audit step is not run and the save response is returned.
                    if(response.success == false)
                    {
                        DeleteAuditChangeLogs(insertedAuditChangeLogIdList);
                    }
                    allSuccess = response.success;
                }
                if(allSuccess)
                {
                    //如果保存成功，就审核该步骤
                    var id = module.IdValue;
                    // The callback overwrites the captured response variable, so the value
                    // returned at the end is the audit result if the callback ran. The callback's
                    // boolean return value is the audit success flag.
                    pushImpl.BillPush(id, stateEn.StepCode, MenuId, () =>
                    { 
                        eventHandler.CallBeforeModuleAuditStateChange(module, stateEn, null);
                        response = Deal99Response(dataImpl.AuditBill(module, stateEn), null, module.ModuleId);
                        eventHandler.CallAfterModuleAuditStateChange(module, stateEn, response);
                        // The log text is built by plain concatenation, for example
                        // "Orders->admin审核1001成功", or with "失败：" plus the message on failure.
                        SysLog(string.Format("{0}->{1}{2}{3}{4}",
                            module.MenuName, user.UserName, "审核", module.IdValue, response.success ? "成功" : "失败：" + response.msg), "操作模块");
                        return response.success;
                    });
                } 
            }//end if
            return response;
        }

        /// <summary> 
        /// 批量审批
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="direction"></param>
        /// <param name="datas"></param>
        /// <returns></returns>
        public BaseResponse BatchAudit(string moduleId, string direction, string datas)
        {
            var response = new BaseResponse();
            var userBaseResponse = new BaseResponse();
            // datas must decode to a JSON array of objects with stepcode and idValue; anything
            // else makes list null and the request is refused with a message.
            var list = Talsanix.Web.Core.Util.JSON.Decode(datas) as ArrayList;
            var module = GetModule(moduleId);
            if (module == null || list == null || list.Count == 0)
            { response.msg = "未找到对应模块或者没有可审核的数据！"; }
            else
            {
                var msg = new System.Text.StringBuilder();
                var count = 0;
                // The same module instance is reused for every row, with its IdValue overwritten
                // per row before the bill state is read and the audit is run.
                foreach (Hashtable row in list)
                {
                    var stepcode = row["stepcode"]?.ToString() ?? "";
                    var idValue = row["idValue"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(stepcode) || string.IsNullOrEmpty(idValue))
                    {
                        msg.Append($"单据【{module.IdValue}】，没有步骤码或主键值，信息不足,审核失败！</br>");
                        continue;
                    }
                    module.IdValue = idValue;
                    // The bill state is looked up from the module's current IdValue and the row's
                    // step code, which is why IdValue is assigned just above.
                    var billState = GetBillState(module, stepcode);
                    if (billState == null)
                    {
                        msg.Append($"单据【{module.IdValue}】，审核失败，未找到对应信息！</br>");
                        continue;
                    }
                    // The state is reset to a plain batch approval in the requested direction.
                    // Back steps, confirm selection and next-step choices are all cleared, so no
                    // row-specific choices carry over.
                    billState.Direction = direction;
                    billState.IsBack = false;
                    billState.comfirmFlag = 0;
                    billState.Remark = "批量审批";
                    billState.BackStepCode = "";
                    billState.selectConfirmFlag = 0;
                    billState.nextSelectStepCode = "";
                    billState.nextSelectStepOper = "";
                    billState.comfirmOpers = "";
                    if (module is BaseModule)
                    {
                        userBaseResponse = BaseAudit((BaseModule)module, "", "", billState);
                    }
                    else
                    {
                        // Master and detail are passed as empty strings, so BillAudit skips its
                        // save-and-log branch and only performs the audit step.
                        userBaseResponse = BillAudit((BillModule)module, "", "", billState);
                    }
                    if (userBaseResponse.success)
                    {
                        count++;

                    }
                    // With a single row, its own response is returned at once, so the caller sees
                    // that row's exact message instead of a count summary.
                    if (list.Count == 1)
                    {
                        return userBaseResponse;
                    }
                    if (userBaseResponse.success == false)
                    {
                        msg.Append($"单据【{module.IdValue}】，审核失败，{userBaseResponse.msg}！</br>");
                    }
                }
                // The batch succeeds if any row succeeded. For example, 3 rows with 2 successes
                // give success true and "操作成功2条", and the failure details are dropped. With 0
                // successes the message is "操作失败" followed by the collected failures.
                response.success = count > 0;
                response.msg = response.success ? $"操作成功{count.ToString()}条" : $"操作失败{(msg.Length > 0 ? "," + msg.ToString() : "")}";
            }
            return response;
        }

        /// <summary>
        /// 获取待办卡片初始化参数
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public BaseResponse GetTaskIniParams(string moduleId)
        {
            var response = new BaseResponse();
            var module = GetModule(moduleId);
            if (module == null)
            {
                response.msg = $"无效的目标模块{ moduleId }，请检查！";
                return response;
            }
            bool IsBase = module is BaseModule;
            var columns = GetAuditStepColumns(moduleId, "", "998", IsBase);
            // For multi-step audit modules, the apply and back button texts are copied onto the
            // module from the first row of the flow step list, when one exists.
            if (module.MuitlAudit == true)
            {
                var dt = dataImpl.GetFlowStepList(moduleId, 0, IsBase, "");
                var auditStep = dt.AsEnumerable().Select((row) => new AuditStep(row)).FirstOrDefault();
                if (auditStep != null)
                {
                    module.StepApplyText = auditStep.StepApplyText;
                    module.StepBackText = auditStep.StepBackText;
                }
            }

            // When no audit step columns are configured, four default columns are used. Their
            // names match the placeholders in the default mobile card group.
            if (columns == null || columns.Count == 0)
            {
                columns = new List<Component> {
                    new Column{dataIndex="billdocument_id"},
                    new Column{dataIndex="endflow"},
                    new Column{dataIndex="employeename"},
                    new Column{dataIndex="operatedate"},
                };
            }
            var cardGroup = GetTaskCardGroup(moduleId, IsBase);
            var taskGrid = new GridPanel()
            {
                columns = columns,
                MobileCards = cardGroup,
                store = new Talsanix.WebErp.Core.Entities.Control.DataStore() { extraParams = new { moduleId = moduleId, whereString = moduleId } }
            };
            response.data = taskGrid;
            // The module is returned alongside the grid so the client also receives the step texts
            // set above.
            response.other = module;
            response.success = true;
            return response;
        }

        /// <summary>
        /// The result has one of four shapes. With cellTpl it is a dictionary of cards keyed by
        /// ColName; otherwise it is a list of groups keyed by GroupName. With no rows it is a
        /// single default group when defaultGroup is true, and null when it is false.
        /// </summary>
        private object GetTaskCardGroup(string moduleId, bool isBase, bool cellTpl = false, bool defaultGroup = true)
        {
            var dt = dataImpl.GetTaskMobileCardColumn(moduleId, isBase, cellTpl);
            object cardGroup = null;
            if (dt.Rows.Count > 0)
            {
                if (cellTpl)
                {
                    cardGroup = dt.AsEnumerable()
                                    .Select(row => new MobileCard(row))
                                    .GroupBy(card => card.ColName)
                                    .ToDictionary(g => g.Key, g => g.ToList());
                }
                else
                {
                    cardGroup = dt.AsEnumerable()
                                    .Select(row => new MobileCard(row))
                                    .GroupBy(card => card.GroupName)
                                    .Select(group =>
                                    {
                                        // Group-level settings GroupVisible and MxId are taken
                                        // from the first card in each GroupName group.
                                        MobileCard firstCard = group.ToList().FirstOrDefault();
                                        if (firstCard == null)
                                            return null;

                                        return new
                                        {
                                            Key = group.Key,
                                            GroupVisible = firstCard.GroupVisible,
                                            MxId = firstCard.MxId,
                                            Values = group.ToList()
                                        };
                                    })
                                    .Where(g => g != null)
                                    .ToList();
                }
            }
            else if (defaultGroup)
            {
                // The default group is hidden and holds four card rows whose {field} placeholders
                // name the default grid columns.
                cardGroup = new ArrayList { new {
                        Key = "分组",
                        GroupVisible = false,
                        MxId = 0,
                        Values = new List<MobileCard>
                        {
                            new MobileCard{FontSize=16, Bold= true,Content="编号：{billdocument_id}",SplitLine=true,RowHeight=40,RowId=1},
                            new MobileCard{FontSize=13,Content="申请人员：{employeename}",RowHeight=36,RowId=2},
                            new MobileCard{FontSize=13,Content="申请时间：{operatedate}",RowHeight=36,RowId=3},
                            new MobileCard{FontSize=13,Content="状态：{endflow}",RowHeight=36,RowId=4}
                        }
                    } };
            }
            return cardGroup;
        }

    }
}
