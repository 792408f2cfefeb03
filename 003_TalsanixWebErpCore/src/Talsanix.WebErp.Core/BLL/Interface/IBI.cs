using Talsanix.Web.Core.Entities;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// BLL接口：IBI
    /// </summary>
    public interface IBI
    {
        /// <summary>
        /// 根据id获取大屏概况数据
        /// </summary>
        /// <param name="nid"></param>
        /// <returns></returns>
        BaseResponse GetNodeInfo(int nid);
    }
}
