/*
 * Kinds of parameter source. No member has an explicit value, so each one's number is its position
 * from 0. Inserting or reordering members changes the numbers of every member after that point.
 */
namespace Talsanix.Web.Core.Entities.Enums
{
    /// <summary>
    /// 参数(权限/SQL参数)的来源与处理方式, 供 PublicUtil.ReqSqlPms、PmAnalyzer 等解析参数时区分
    /// </summary>
    public enum PmType
    {
        /// <summary>
        /// Value 0, so it is also the default of an unassigned PmType.
        /// </summary>
        None,
        Normal,
        /// <summary>请求参数</summary>
        ReqestPm,
        /// <summary>查询</summary>
        Select,
        Sql,
        /// <summary>公共参数</summary>
        Pub,
        /// <summary>当前用户/当前记录</summary>
        current,
        user,
        Dll,
        DllPrcedureCs,
        Server,
        Db,
        Global,
        Purview,
        Comfirm,
        ComfirmNextStep,
        Action,
        String,
        ClientOnly,
        Auto,
        Base,
        Mobile,
        Get,
        Evn,
        DicPms,
        BothPm,
        FORMLOAD,
        EasyReport,
        SysGetUserName,
        getKeyFieldType,
        非Sql语句,
        获得SQL语句,
        参数字符
    }
}
