/*
 * Wraps an approval action with notifications. It reads the pending approval row before the
 * action, runs the action, rereads the row to find the step now reached, then gives both snapshots
 * to a PushHelper that sends the messages. BasePush and BillPush differ only in the lookup query
 * and in which PushHelper method does the sending. A failed read or send is logged and not
 * rethrown, but an exception from the action itself reaches the caller.
 */
using System;
using System.Data;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 审核推送：执行审核前记下当前待审人员，审核成功后通过极光推送通知原待审人员和下一步的审核人员
    /// </summary>
    public class PushImpl : OptBaseImpl, IPush
    {
        /// <summary>
        /// 基础资料审核推送
        /// </summary>
        /// <param name="i_parmaryvalue">主键值</param>
        /// <param name="i_stepcode">审核步骤</param>
        /// <param name="i_menuid">菜单ID</param>
        /// <param name="exec">审核动作，返回是否成功</param>
        public void BasePush(string i_parmaryvalue, string i_stepcode, string i_menuid, Func<bool> exec)
        {
            // The id column prefixes the source table's id with '1' for base data (and '2' for
            // bills), so dllid 35 becomes "135" and is parsed to 135 below.
            Push(@"select operators,ToolsName menuname,'1'+CAST(b.dllid as varchar(10)) id,a.modid,a.stepcode from P_baseflowOper a,P_systemdlltab b where a.modid=b.DllCoid and keyvalue=@keyvalue and a.stepover=0",
                i_parmaryvalue, i_stepcode, i_menuid, exec, helper => helper.push_base_oper_message());
        }

        /// <summary>
        /// 单据审核推送
        /// </summary>
        public void BillPush(string i_billid, string i_stepcode, string i_menuid, Func<bool> exec)
        {
            // Same column shape as BasePush, so Push can read either result; only rows of steps
            // not yet finished (stepover=0) count.
            Push(@"select operators,typeName menuname,'2'+CAST(b.id as varchar(10)) id,a.modid,a.stepcode from wms_billflowOper a,p_systembilltype b where a.modid=b.typeCode and keyvalue=@keyvalue and a.stepover=0",
                i_billid, i_stepcode, i_menuid, exec, helper => helper.push_bill_oper_message());
        }

        private void Push(string beforeSql, string keyValue, string stepCode, string menuId, Func<bool> exec, Action<PushHelper> send)
        {
            //审核前的待审人员
            string beforeUsers = "", beforeMenuName = "";
            int beforeId = 0;
            try
            {
                // If no pending row is found, beforeUsers and beforeMenuName stay empty, beforeId
                // stays 0 and menuId keeps the caller's value.
                var dt = dbOperator.ExecuteDataTable(beforeSql, dbOperator.GetParameter("@keyvalue", keyValue, DbType.String));
                if (dt != null && dt.Rows.Count > 0)
                {
                    beforeUsers = dt.Rows[0]["operators"]?.ToString() ?? "";
                    beforeMenuName = dt.Rows[0]["menuname"]?.ToString() ?? "";
                    beforeId = Convert.ToInt32(dt.Rows[0]["id"]?.ToString() ?? "0");
                    menuId = dt.Rows[0]["modid"]?.ToString() ?? menuId;//PushHelper 按模块编号 (流程记录的 modid) 统计待审数
                }
            }
            catch (Exception ex)
            {
                log.Error("读取审核前待审人员失败", ex);
            }

            // When the action reports failure, nothing is reread and nothing is sent.
            if (!exec()) return;

            try
            {
                //审核后记录所在的步骤: PushHelper 按它找下一步的审核人 (流程结束时仍为审核前的步骤)
                var after = dbOperator.ExecuteDataTable(beforeSql, dbOperator.GetParameter("@keyvalue", keyValue, DbType.String));
                if (after != null && after.Rows.Count > 0) stepCode = after.Rows[0]["stepcode"]?.ToString() ?? stepCode;
                // PushHelper gets this instance's database operator so it reads from the same
                // account set.
                send(new PushHelper(keyValue, stepCode, menuId, beforeUsers, beforeMenuName, beforeId) { dbOperator = dbOperator });
            }
            catch (Exception ex)
            {
                log.Error("审核推送失败", ex);
            }
        }
    }
}
