using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// 文件上传处理委托
    /// </summary>
    /// <param name="info">文件路径信息</param>
    /// <param name="response">响应对象</param>
    public delegate void FileUploadHandler(FileUtil.PathInfo info, BaseResponse response);
}
