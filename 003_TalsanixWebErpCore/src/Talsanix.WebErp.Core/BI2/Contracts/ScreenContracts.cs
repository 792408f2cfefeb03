/*
 * Defines the byte-backed status values of a BI module and the two string codes for global
 * template storage modes.
 */
namespace Talsanix.WebErp.Core.BI2.Contracts
{
    // BI 模块状态。
    public enum BiModuleStatus : byte
    {
        Draft = 0,
        Published = 1,
        Archived = 2,
    }

    // 全局模板的存储方式。
    public static class GlobalTemplateStorageModes
    {
        public const string Center = "center";
        public const string LocalFallback = "local-fallback";
    }
}
