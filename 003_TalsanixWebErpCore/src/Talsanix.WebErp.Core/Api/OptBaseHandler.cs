/*
 * Supplies a handler whose business implementation is an OptBaseImpl, created on first use of
 * bImpl and dropped on every system parameter initialization.
 */
using System.Web;
using Talsanix.Web.Core.Api;
using Talsanix.Web.Core.BLL;
using Talsanix.WebErp.Core.BLL.Impl;

namespace Talsanix.WebErp.Core.Api
{
    /// <summary>
    /// 不绑定业务实体的通用 handler，业务实现为 OptBaseImpl，每次初始化系统参数时重置。
    /// </summary>
    public class OptBaseHandler : BaseHandler
    {
        protected override void InitSystemParams(HttpContext ctx)
        {
            base.InitSystemParams(ctx);
            // Clearing the cache here makes the next bImpl access build a new OptBaseImpl after
            // each initialization.
            _opbImpl = null;
        }

        private BaseImpl _opbImpl = null;
        protected override BaseImpl bImpl => _opbImpl ?? (_opbImpl = new OptBaseImpl());
    }
}
