/*
 * Names operating platforms; ALL comes first, so it holds value zero.
 */
namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 操作平台
    /// </summary>
    public enum TargetType
    {
        ALL,
        CS,
        MOBILE,
        WEB
    }
}
