namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 自动工作类字段的数据类型
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Members take the values 0 to 3 in this order.
        /// </summary>
        字符型,
        日期型,
        整数型,
        变量型
    }
}
