/*
 * Loads a workbench tab module's data, removing a simple trailing ORDER BY from its master query
 * before passing it to the shared module loader.
 */
using Talsanix.Web.Core.Entities;
using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    internal sealed class WorkbenchModuleImpl : ModuleImpl
    {
        /// <summary>
        /// Matches only plain or bracketed column lists with optional asc/desc, anchored at the end
        /// with an optional semicolon; an ORDER BY containing function calls stays.
        /// </summary>
        private static readonly Regex SimpleTrailingOrderBy = new Regex(
            @"\border\s+by\s+(?:\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_\.]*)(?:\s+(?:asc|desc))?(?:\s*,\s*(?:\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_\.]*)(?:\s+(?:asc|desc))?)*\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public BaseResponse GetWorkbenchData(string moduleId)
        {
            Entities.BaseModule baseModule = GetBaseModule(moduleId, MenuId);
            if (baseModule == null)
            {
                return new BaseResponse { msg = "未找到工作台页签模块。" };
            }

            string masterSql = baseModule.MasterSql;
            if (!string.IsNullOrWhiteSpace(masterSql) && SimpleTrailingOrderBy.IsMatch(masterSql))
            {
                // For example, "select * from t order by [Name] desc;" becomes "select * from t",
                // and TrimEnd drops the leftover space.
                baseModule.MasterSql = SimpleTrailingOrderBy.Replace(masterSql, string.Empty).TrimEnd();
            }

            return GetModuleData(baseModule, null, null, null, null, false, false, 0, 0, false);
        }
    }
}
