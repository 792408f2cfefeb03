namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 审批变更记录一项 (P_SystemAuditChangeLog 一行)
    /// </summary>
    public class AuditChangeLogItem
    {
        /// <summary>
        /// 字段名
        /// </summary>
        public string fieldName { get; set; }

        /// <summary>
        /// 原值
        /// </summary>
        public string oldValue { get; set; }

        /// <summary>
        /// 新值
        /// </summary>
        public string newValue { get; set; }

        /// <summary>
        /// 审批步骤
        /// </summary>
        public int stepCode { get; set; }

        /// <summary>
        /// 操作人
        /// </summary>
        public int operatorId { get; set; }
    }
}
