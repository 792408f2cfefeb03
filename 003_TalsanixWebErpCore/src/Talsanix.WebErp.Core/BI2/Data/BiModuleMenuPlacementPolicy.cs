/*
 * Works out where a module menu goes from a template menu's Struct code, in which each level takes
 * two characters. A two-character code marks a top-level container, so the module goes inside it
 * and borrows a child's permissions. A longer code puts the module beside the template, under its
 * parent. NeedsLegacyRepair flags top-level entries that have no children.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// ERP 菜单以完整 Struct 前缀标识层级，必须保持菜单 ID、编码和权限关系同步。
    /// </summary>
    public static class BiModuleMenuPlacementPolicy
    {
        public static BiModuleMenuPlacement Resolve(
            int templateMenuId,
            string templateMenuStruct,
            int parentMenuId,
            int? firstChildPermissionTemplateId)
        {
            string structure = (templateMenuStruct ?? string.Empty).Trim();
            // Rejects a non-positive ID and any code that is empty or of odd length, because an
            // odd length cannot be split into two-character levels.
            if (templateMenuId <= 0 || structure.Length < 2 || structure.Length % 2 != 0)
            {
                throw new ArgumentException("ERP 菜单模板层级编码无效。", nameof(templateMenuStruct));
            }

            // 两位前缀是 ERP 一级菜单容器。新模块应复用同一容器并排管理页。
            if (structure.Length == 2)
            {
                if (!firstChildPermissionTemplateId.HasValue || firstChildPermissionTemplateId.Value <= 0)
                {
                    throw new InvalidOperationException("ERP 一级菜单容器下没有可继承权限的可用菜单。");
                }

                return new BiModuleMenuPlacement(
                    templateMenuId,
                    structure,
                    firstChildPermissionTemplateId.Value,
                    true);
            }

            // For a template coded 0103, the prefix becomes 01, the caller's parentMenuId is used
            // as the parent, and the template's own ID supplies the permissions.
            return new BiModuleMenuPlacement(
                parentMenuId,
                structure.Substring(0, structure.Length - 2),
                templateMenuId,
                false);
        }

        /// <summary>
        /// 仅没有子菜单的两位一级目录需要迁移修正，避免重排已存在的业务菜单。
        /// </summary>
        public static bool NeedsLegacyRepair(string menuStruct, bool hasChildren)
        {
            string structure = (menuStruct ?? string.Empty).Trim();
            return structure.Length == 2 && !hasChildren;
        }
    }
}
