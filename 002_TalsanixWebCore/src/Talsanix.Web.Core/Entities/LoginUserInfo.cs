/*
 * Data of the logged-in user kept in Session or cache, plus the enum recording the device used to
 * log in.
 */
using System;
using System.Collections;
using Newtonsoft.Json;

namespace Talsanix.Web.Core.Entities
{
    /// <summary>
    /// 登录方式 (员工表 p_emp_logintype 存其整数值)
    /// </summary>
    public enum LoginType
    {
        /// <summary>电脑浏览器</summary>
        PC = 0,
        /// <summary>手机端</summary>
        Mobile = 1
    }

    /// <summary>
    /// 当前登录用户 (存于Session/缓存,须可序列化)
    /// </summary>
    [Serializable]
    public class LoginUserInfo
    {
        /// <summary>
        /// The value BaseImpl.AnonymousUserId ("0") marks a user who is not logged in.
        /// </summary>
        public string UserId { get; set; }
        /// <summary>UserId 的另一种写法</summary>
        [JsonIgnore]
        public string UserID { get { return UserId; } set { UserId = value; } }
        public string UserName { get; set; }
        public string UserCode { get; set; }
        /// <summary>权限串</summary>
        public string PurviewStr { get; set; }
        public string RoleIds { get; set; }
        public string DepCode { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// JsonIgnore affects only Newtonsoft JSON output; binary serialization of this
        /// [Serializable] class, as used for out-of-process Session, still carries these
        /// properties.
        /// </summary>
        [JsonIgnore]
        public string Pwd { get; set; }
        /// <summary>登录时输入的密码</summary>
        [JsonIgnore]
        public string InPwd { get; set; }
        public string Token { get; set; }
        /// <summary>用户所在服务器(账套)的数据库连接</summary>
        [JsonIgnore]
        public string ConnectionString { get; set; }
        /// <summary>登录设备的操作系统</summary>
        public string LoginOs { get; set; }
        /// <summary>服务器(账套)编号</summary>
        public int ServerId { get; set; }
        public string SeriesId { get; set; }
        /// <summary>
        /// Stored as 0 for PC and 1 for Mobile. BaseImpl.LgType computes the same kind per request
        /// from the user agent.
        /// </summary>
        public LoginType LoginType { get; set; }
        /// <summary>是否客户端(外部)用户</summary>
        public bool IsClientUser { get; set; }
        /// <summary>其它用户属性</summary>
        public Hashtable Other { get; set; }
    }
}
