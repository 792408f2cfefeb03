/*
 * Declares workbench operations: a bootstrap that takes a CSRF token, paged tab data, settings,
 * and three saves that each take a long revision.
 */
using Talsanix.Web.Core.Entities;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// 工作台服务
    /// </summary>
    public interface IWorkbench
    {
        /// <summary>
        /// The caller passes its CSRF token.
        /// </summary>
        BaseResponse GetBootstrap(string csrfToken);

        /// <summary>
        /// Pages by page number and page size.
        /// </summary>
        BaseResponse GetTabData(int tabId, int page, int pageSize);

        BaseResponse GetSettings();

        /// <summary>
        /// Card and tab ids arrive as strings.
        /// </summary>
        BaseResponse SaveLayout(string cardIds, string tabIds, long revision);

        BaseResponse SaveTodoModules(string moduleIds, long revision);

        BaseResponse SaveShortcuts(string menuIds, long revision);
    }
}
