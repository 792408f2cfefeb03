namespace Talsanix.WebErp.Core.Entities.Control
{
    /// <summary>
    /// 前台数据模型字段的校验规则(如 Presence 必填)
    /// </summary>
    public class VBase
    {
        /// <summary>
        /// 校验类型
        /// </summary>
        public string type { get; set; }
    }
}
