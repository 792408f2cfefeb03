using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    public interface ISysUser
    {


        /// <summary>
        /// 标准单点登录
        /// </summary>
        /// <param name="LoginAccount"></param>
        /// <param name="Pwd"></param>
        /// <param name="seriesId"></param>
        /// <param name="serverId"></param>
        /// <param name="logintype"></param>
        /// <param name="ip"></param>
        /// <param name="osClinetInfo"></param>
        /// <returns></returns>
        BaseResponse Login(String LoginAccount, string Pwd, string seriesId, int serverId, LoginType logintype, String ip = null, String osClinetInfo = "");

        void CheckWeekPwd(LoginUserInfo luser, bool setOnly, ref BaseResponse responseinfo);

        AdsOperater ChangeServer(int serverId, out string errMsg);

        AdsOperater GetServerDbOper(int serverId, out string errMsg);

        String GetCurrentServerName();

        /// <summary>
        /// 登录成功时
        /// </summary>
        /// <param name="dtval"></param>
        /// <param name="luser"></param>
        /// <param name="seriesId"></param>
        /// <param name="serverId"></param>
        /// <param name="employeeId"> 传空则根据是否有员工关联关系判断</param>
        /// <param name="conStr"> 传空则获取当前数据库 </param>
        /// <returns></returns>
        LoginUserInfo OnLoginSuccess(DataTable dtval, LoginUserInfo luser, string seriesId, int serverId, String employeeId, String conStr, ref BaseResponse responseinfo, bool setOnly = false);

        /// <summary>
        /// 调用系统登录存储过程
        /// </summary>
        /// <param name="luser"></param>
        /// <param name="newPwd"></param>
        /// <param name="ip"></param>
        /// <param name="logintype"></param>
        /// <param name="returnValue"></param>
        /// <returns></returns>
        DataTable LoginPro(LoginUserInfo luser, string newPwd, string ip, LoginType logintype, ref DbParameter returnValue);
        #region app登录
        /// <summary>
        ///手机验证码登录
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="phonevcode"></param>
        /// <param name="username"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        BaseResponse LoginByPhone(string phone, string phonevcode,string username, string uuid);
        #endregion
        #region 客户端登录
        BaseResponse LoginByCustomer(string docCode, String coid,string linkphone);
        #endregion
        /// <summary>
        /// 退出登录
        /// </summary>
        void LoginOut();
        /// <summary>
        /// 更新操作系统版本信息
        /// </summary>
        void UpdOsVersion();

        #region 修改密码

        /// <summary>
        /// 员工
        /// </summary>
        /// <param name="pwd"></param>
        /// <param name="newpwd"></param>
        /// <param name="renewpwd"></param>
        /// <returns></returns>
        BaseResponse ResetPwd(string pwd, string newpwd, string renewpwd);

        BaseResponse ResetPwdComp(string newpwd, string renewpwd);
        BaseResponse ResetPwdCompByverify(string newPwd, string renewPwd, string uuid);

        /// <summary>
        /// 初始化密码
        /// </summary>
        /// <param name="username"></param>
        /// <param name="newpwd"></param>
        /// <param name="renewpwd"></param>
        /// <returns></returns>
        BaseResponse InitializePwd(string username, string newpwd, string renewpwd);
        IList<LoginUserInfo> GetUserByName(String LoginAccount, String rec);
        #endregion

        BaseResponse GetGPSLoction(string userid, string lasttime);
        /// <summary>
        /// 获取验证码
        /// </summary>
        /// <param name="codekey"></param>
        /// <returns></returns>
        BaseResponse GenerateCaptcha(string codekey);
        /// <summary>
        /// 点击获取验证码传到数据库
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <param name="phoneCode"></param>
        /// <param name="username"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        BaseResponse verifyCode(string phoneNumber,string phoneCode,String username,string uuid);
        /// <summary>
        /// 用户手机号修改
        /// </summary>
        /// <returns></returns>
        BaseResponse ResetPwdByPhone();
        /// <summary>
        /// 忘记密码时获取绑定用户手机
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        BaseResponse GetPhoneNumber(string name);
    }
}
