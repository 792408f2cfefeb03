using Talsanix.Data.ADO.Abstract;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// 业务实现的公共接口
    /// </summary>
    public interface IBase
    {
        /// <summary>
        /// 当前使用的数据库操作器(控件等按它取数)
        /// </summary>
        AdsOperater GetOperater();
    }
}
