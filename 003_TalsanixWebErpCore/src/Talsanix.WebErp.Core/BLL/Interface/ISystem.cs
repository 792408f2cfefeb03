using System.Data;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.BLL.Interface;
using System.Collections;
namespace Talsanix.WebErp.Core.BLL.Interface
{
    public interface ISystem
    {

        #region  系统工具

        BaseResponse GetSystems( int id);
        /// <summary>
        /// 获取地图信息
        /// </summary>
        /// <returns></returns>
        BaseResponse GetMapInfo();

        /// <summary>
        /// 获取系统信息
        /// </summary>
        /// <returns></returns>
        BaseResponse GetSystemInfo();

        /// <summary>
        /// 获取邮箱链接
        /// </summary>
        /// <returns></returns>
        BaseResponse GetEmaUrl();

        /// <summary>
        /// 获取系统登录信息
        /// </summary>
        /// <returns></returns>
        Hashtable GetSystemLoginInfo();

        /// <summary>
        /// 获取系统菜单
        /// </summary>
        /// <param name="parentid"></param>
        /// <returns></returns>
        object GetSysMenus(string parentid, string targetMode = "");
        /// <summary>
        /// 获取子系统类型
        /// </summary>
        /// <returns></returns>
        BaseResponse GetProSysType();

        /// <summary>
        /// 获取数据库链接服务器
        /// </summary>
        /// <returns></returns>
        BaseResponse GetDbServer();

        /// <summary>
        /// 获取系统版本更新信息
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        BaseResponse GetWebUpdateInfo(int code, string sysRec, bool autoUpd);

        /// <summary>
        /// 获取系统版本更新信息
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        DataTable GetWebUpdateInfo(int code);

        /// <summary>
        /// 今天不再提示
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        bool IgnoreUpdate(int code);

        /// <summary>
        /// 收集数据
        /// </summary>
        /// <returns></returns>
        BaseResponse CollectData(string pwd);
        #endregion
    }
}
