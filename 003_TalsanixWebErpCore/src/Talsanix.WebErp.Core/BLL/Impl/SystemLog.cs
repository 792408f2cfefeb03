/*
 * Writes audit rows into P_LogTab: each Info call runs one parameterized insert through a database
 * operator kept per thread. Callers may set dbOperator on the same thread before logging;
 * otherwise a DbTemplate is created lazily on first use and reused by that thread. Null arguments
 * are stored as empty strings, and a null object or IP falls back to the current HTTP request's
 * RawUrl or UserHostAddress, or to empty text when there is no request.
 */
using System;
using System.Data;
using System.Web;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.Web.Core.Entities;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 系统操作日志，写入 P_LogTab
    /// </summary>
    public static class SystemLog
    {
        /// <summary>
        /// Thread-static, so an operator assigned on one thread is not seen by other threads, and
        /// it stays on that thread until it is replaced.
        /// </summary>
        [ThreadStatic]
        private static AdsOperater _dbOperator;

        /// <summary>
        /// 写日志用的数据库操作器(调用方在写日志前设置，按线程保存；未设置时用默认库)
        /// </summary>
        public static AdsOperater dbOperator
        {
            get => _dbOperator ?? (_dbOperator = new DbTemplate());
            set => _dbOperator = value;
        }

        /// <summary>
        /// 记录一条操作日志
        /// </summary>
        /// <param name="content">日志内容</param>
        /// <param name="user">操作人</param>
        /// <param name="loginType">登录方式</param>
        /// <param name="obj">操作对象，为空时取请求地址</param>
        /// <param name="ip">客户端IP，为空时取当前请求的IP</param>
        /// <param name="moduleId">功能模块ID</param>
        /// <param name="logType">日志类型</param>
        public static void Info(string content, LoginUserInfo user, LoginType loginType, string obj, string ip, string moduleId, string logType)
        {
            var request = HttpContext.Current?.Request;
            var db = dbOperator;
            // OperateDate comes from the database server's getdate(), not the web server's clock.
            // loginType is stored as its integer enum value.
            db.ExecuteNonQuery(@"insert into P_LogTab(Operator,OperatorId,OperateDate,Content,[Object],LogType,Ip,ModuleId,LoginType)
                                 values(@operator,@operatorId,getdate(),@content,@object,@logType,@ip,@moduleId,@loginType)",
                db.GetParameter("@operator", user?.UserName ?? "", DbType.String),
                db.GetParameter("@operatorId", user?.UserId ?? "", DbType.String),
                db.GetParameter("@content", content ?? "", DbType.String),
                db.GetParameter("@object", obj ?? request?.RawUrl ?? "", DbType.String),
                db.GetParameter("@logType", logType ?? "", DbType.String),
                db.GetParameter("@ip", ip ?? request?.UserHostAddress ?? "", DbType.String),
                db.GetParameter("@moduleId", moduleId ?? "", DbType.String),
                db.GetParameter("@loginType", (int)loginType, DbType.Int32));
        }
    }
}
