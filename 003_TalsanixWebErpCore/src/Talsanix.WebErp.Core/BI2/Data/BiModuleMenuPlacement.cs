/*
 * Holds where a new module menu goes: the parent menu ID, the Struct prefix, the menu whose
 * permissions are inherited, and whether a top-level container served as the template. Only the
 * internal constructor in this class sets these values.
 */
namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// 将清单一级模块归并到 ERP 既有的父级禁用菜单容器下，避免在侧栏角落生成孤立二级目录。
    /// </summary>
    public sealed class BiModuleMenuPlacement
    {
        public int ParentMenuId { get; private set; }
        public string StructurePrefix { get; private set; }
        public int PermissionTemplateId { get; private set; }
        public bool UsesContainerTemplate { get; private set; }

        internal BiModuleMenuPlacement(
            int parentMenuId,
            string structurePrefix,
            int permissionTemplateId,
            bool usesContainerTemplate)
        {
            ParentMenuId = parentMenuId;
            StructurePrefix = structurePrefix;
            PermissionTemplateId = permissionTemplateId;
            UsesContainerTemplate = usesContainerTemplate;
        }
    }
}
