using Talsanix.Web.Core.Attributes;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// BLL接口：IMap
    /// </summary>
    public interface IMap
    {
        /// <summary>
        /// 根据dllcoid或exmemo获取包含图片的地址
        /// </summary>
        /// <param name="dllcoid"></param>
        /// <returns></returns>
        string GetMarkerIcon(string dllcoid);
        /// <summary>
        /// 根据城市名获取地区信息
        ///     未找到返回第一个默认的城市
        /// </summary>
        /// <param name="cityname">城市名</param>
        /// <returns></returns>
        BaseResponse GetArea(string cityname);
        /// <param name="cityname">如果为null则返回一级列表</param>
        /// <returns></returns>
        BaseResponse GetAreas(string cityname);
        /// <summary>
        /// 获取省,市,区的子节点
        /// </summary>
        /// <param name="id">省市区id</param>
        /// <returns></returns>
        BaseResponse GetAreaChildren(string id);
        /// <summary>
        /// 更新省市区信息,出于性能考虑,更新内容直接修改rs对象
        /// 程序修改了rs对象不会影响rs对象缓冲
        /// </summary>
        /// <param name="id">省市区id</param>
        /// <param name="_datas">rs.State==Editing时的属性值,不包含子对象</param>
        /// <returns></returns>
        bool UpdateArea(string id,string _datas);
        /// <summary>
        /// 获取全部地区json数据
        /// </summary>
        /// <returns></returns>
        BaseResponse GetAreasToTree(string name);
    }
}
