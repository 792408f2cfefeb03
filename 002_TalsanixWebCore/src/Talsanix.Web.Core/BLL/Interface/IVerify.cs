/*
 * Contract for checking a request's signature; a successful BaseResponse means the request passes.
 */
using Talsanix.Web.Core.Entities;

namespace Talsanix.Web.Core.BLL.Interface
{
    /// <summary>
    /// 请求摘要验证
    /// </summary>
    public interface IVerify
    {
        BaseResponse Verify();
    }
}
