/*
 * Extends the approval step with its per-step configuration read from the same row: action flags,
 * SQL, lists of editable and required fields, event names, display texts and two boolean flags.
 * Every added property is JsonIgnore, so serializing an AuditStep still emits only the base step
 * fields. String columns pass through `as string`, while IsLocked and DisJCP convert the value, or
 * the "" default, with ToBoolean.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Audit
{

    /// <summary>
    /// Used where the step's server-side settings are needed; the extra columns never reach the
    /// JSON output.
    /// </summary>
    public class AuditStep : AuditBase
    {
        /// <summary>
        /// Only stores the row reference in the base; every getter reads the row later, on each
        /// access.
        /// </summary>
        public AuditStep(DataRow row) : base(row) { }

        /// <summary>
        /// 审批操作ADUTResult.OpFlag
        /// </summary>
        [JsonIgnore]
        public string StepAction { get { return DataTableUtil.Get(row, "StepAction", "") as string; } }
        /// <summary>
        /// 回退审批
        /// </summary>
        [JsonIgnore]
        public string BackAction { get { return DataTableUtil.Get(row, "backAction", "") as string; } }
        /// <summary>
        /// 审批操作SQL
        /// </summary>
        [JsonIgnore]
        public string StepSql { get { return DataTableUtil.Get(row, "stepSql", "") as string; } }
        /// <summary>
        /// 单据可修改的字段
        /// </summary>
        [JsonIgnore]
        public string BillModifyFields { get { return DataTableUtil.Get(row, "billModifyFields", "") as string; } }
        /// <summary>
        /// 单据必填字段
        /// </summary>
        [JsonIgnore]
        public string RequiredFields { get { return DataTableUtil.Get(row, "requiredFields", "") as string; } }
        /// <summary>
        /// 单据明细必填字段
        /// </summary>
        [JsonIgnore]
        public string RequiredDetailFields { get { return DataTableUtil.Get(row, "requiredDetailFields", "") as string; } }
        /// <summary>
        /// 单据明细可修改的字段
        /// </summary>
        [JsonIgnore]
        public string DetailModifyFields { get { return DataTableUtil.Get(row, "detailModifyFields", "") as string; } }
        /// <summary>
        /// 审批前置函数
        /// </summary>
        [JsonIgnore]
        public string BeforeEvent { get { return DataTableUtil.Get(row, "beforeEvent", "") as string; } }
        /// <summary>
        /// 审批后置函数
        /// </summary>
        [JsonIgnore]
        public string AfterEvent { get { return DataTableUtil.Get(row, "afterEvent", "") as string; } }
        /// <summary>
        /// 审批通过显示
        /// </summary>
        [JsonIgnore]
        public string StepApplyText { get { return DataTableUtil.Get(row, "stepApplyText", "") as string; } }
        /// <summary>
        /// 审批回退显示
        /// </summary>
        [JsonIgnore]
        public string StepBackText { get { return DataTableUtil.Get(row, "stepBackText", "") as string; } }
        /// <summary>
        /// 审批通过动态添加字段内容
        /// </summary>
        [JsonIgnore]
        public string StepApplyContent { get { return DataTableUtil.Get(row, "stepApplyContent", "") as string; } }
        /// <summary>
        /// 审批回退动态添加字段内容
        /// </summary>
        [JsonIgnore]
        public string StepBackContent { get { return DataTableUtil.Get(row, "stepBackContent", "") as string; } }
        /// <summary>
        /// 单据关闭显示
        /// </summary>
        [JsonIgnore]
        public string StepCloseText { get { return DataTableUtil.Get(row, "stepCloseText", "") as string; } }
        /// <summary>
        /// 单据关闭动态添加字段内容
        /// </summary>
        [JsonIgnore]
        public string StepCloseContent { get { return DataTableUtil.Get(row, "stepCloseContent", "") as string; } }
        /// <summary>
        /// 单据关闭替换提示
        /// </summary>
        [JsonIgnore]
        public string StepCloseTip { get { return DataTableUtil.Get(row, "stepCloseTip", "") as string; } }
        /// <summary>
        /// 审批框默认内容
        /// </summary>
        [JsonIgnore]
        public string AuditContent { get { return DataTableUtil.Get(row, "auditContent", "") as string; } }
        /// <summary>
        /// 审批后是否可以修改
        /// </summary>
        [JsonIgnore]
        public bool IsLocked { get { return DataTableUtil.Get(row, "isLocked", "").ToBoolean(); } }

        /// <summary>
        /// 单据关闭修改减计划
        /// </summary>
        [JsonIgnore]
        public bool DisJCP { get { return DataTableUtil.Get(row, "disjcp", "").ToBoolean(); } }
    }

}
