/*
 * Lets any object write Debug, Info, Warn, Error and Fatal entries through one Common.Logging
 * logger by wrapping the message in a LogInfo built from the calling object. LogInfo finds the
 * acting user lazily, first from a property named "user" on the caller and then from a new
 * BaseImpl, and derives a short tag from the caller's type name. DbLog formats an insert into
 * p_sysWebProLogTab and runs it through a timer callback when the operator reports that table
 * exists. Otherwise, error-level DbLog calls write the table's create script, at most once per 600
 * seconds. Each level method checks its enabled flag first, and most send a logger failure on to
 * Error.
 */
using System;
using System.Linq;
using System.Reflection;
using Common.Logging;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.Log
{
    public static class LoggerHandler
    {
        /// <summary>
        /// The logger is named after this class's own type, so entries from every caller share one
        /// logger and are told apart only by LogInfo's contents.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void Debug(this object happenobj, object message)
        {
            if (log.IsDebugEnabled)
            {
                try
                {
                    log.Debug(new LogInfo(happenobj) { msg = message });
                }
                catch (Exception e)
                {
                    // This resolves to the two-argument Error overload, so the failure is logged
                    // with the original message as the calling object and the caught exception as
                    // the message.
                    Error(message, e);
                }
            }
        }

        private static object lockObj = new object();
        /// <summary>
        /// Starts at type initialization, so the first create-script warning cannot appear until
        /// 600 seconds after that.
        /// </summary>
        private static DateTime LastCheckDate= DateTime.Now;

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal, e.g. O'Neil becomes
        /// O''Neil; null stays null, which string.Format renders as empty.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null) return null;
            return value.Replace("'", "''");
        }

        public static void DbLog(this object happenobj, AdsOperater dbOperator, string level, string dllcoid, string method, String args, double passT, string msg, Exception exception = null)
        {

            string conStr = dbOperator.ConnectionString;
            // Without a connection string nothing is built, logged or warned about.
            if (string.IsNullOrEmpty(conStr)) return;

            var info = new LogInfo(happenobj) { msg = msg, exception = exception };
            // The SQL text is built before the HasLogTab check. Reading UserFId here triggers the
            // user lookup. In args and msg, single quotes are swapped for double quotes rather
            // than doubled.
            var sql = string.Format(@"insert into {0} (level,operatorId,operatorName,dllcoid,className,method,args,passTime,msg)values('{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}');select @@identity;;
            ", "p_sysWebProLogTab", SqlText(level), SqlText(info.UserFId), SqlText(info.operatorName), SqlText(dllcoid), SqlText(info.classname), SqlText(method), args.ToString().Replace("'", "\""), passT, info.msg.ToString().Replace("'", "\""));
            if (dbOperator.HasLogTab)
            {
                // The insert is handed to DateTimeUtil.SetTimeOut with an argument of 1 rather
                // than run inline. A new DbTemplate is built from the captured connection string
                // inside the callback, and any exception there is discarded.
                DateTimeUtil.SetTimeOut(delegate (object obj)
                {
                    try
                    {

                        AdsOperater dbHandle = new Talsanix.Data.ADO.Template.DbTemplate(conStr, "");
                        // ExecuteScalar returns the value of select @@identity. The
                        // null-conditional call plus "" turns a null result into an empty id
                        // instead of throwing.
                        var logid = dbHandle.ExecuteScalar(sql, true)?.ToString()+ "";
                        if (level == "error")
                        {
                            // Error-level rows also write a normal log entry naming the table and
                            // the new row id, so the file log points to the database row.
                            happenobj.Error("请到日志表p_sysWebProLogTab中查看详细信息，日志id" + logid);
                        }

                    }
                    catch (Exception ex)
                    {
                    }
                }, 1);
            }
            else if (level == "error"&&(DateTime.Now-LastCheckDate).TotalSeconds>600)
            {
                // The timestamp is updated before writing, so even if Error fails the next warning
                // still waits another 600 seconds.
                LastCheckDate = DateTime.Now;
                happenobj.Error("日志表p_sysWebProLogTab未创建，请先创建,然后重启应用程序,再在日志表中查看详细信息！创建语句如下：\r\n                                CREATE TABLE [dbo].[p_sysWebProLogTab](\r\n\t                                [id] [bigint] PRIMARY KEY IDENTITY(1,1) NOT NULL,\r\n\t                                [level] varchar(10),\r\n\t                                [className] varchar(100),\r\n\t                                [operatorId] varchar(100),\r\n\t                                [operatorName] varchar(100),\r\n\t                                [dllcoId] varchar(100) NULL,\r\n\t                                [passTime] decimal(18,2) NULL,\r\n\t                                [method] varchar(100) NULL,\r\n\t                                [args] text NULL,\r\n\t                                [msg] text NULL,\r\n\t                                [happenTime] datetime not NULL default getdate())");
            }
        }

        public static void Debug(this object happenobj, object message, Exception exception)
        {
            if (log.IsDebugEnabled)
            {
                try
                {
                    log.Debug(new LogInfo(happenobj) { msg = message, exception = exception });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }

        public static void Error(this object happenobj, object message)
        {
            if (log.IsErrorEnabled)
            {
                try
                {
                    log.Error(new LogInfo(happenobj) { msg = message });
                }
                catch (Exception e)
                {
                    // This calls the three-argument overload, which swallows its own failures, so
                    // the fallback chain ends here instead of recursing.
                    Error(happenobj, message, e);
                }
            }
        }
        /// <summary>
        /// This is the end of every fallback path. An exception from the logger is dropped
        /// silently.
        /// </summary>
        public static void Error(this object happenobj, object message, Exception exception)
        {
            if (log.IsErrorEnabled)
            {
                try
                {
                    log.Error(new LogInfo(happenobj) { msg = message, exception = exception });
                }
                catch
                {
                }
            }
        }


        public static void Fatal(this object happenobj, object message)
        {
            if (log.IsFatalEnabled)
            {
                try
                {
                    log.Fatal(new LogInfo(happenobj) { msg = message });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }
        public static void Fatal(this object happenobj, object message, Exception exception)
        {
            if (log.IsFatalEnabled)
            {
                try
                {
                    log.Fatal(new LogInfo(happenobj) { msg = message, exception = exception });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }


        public static void Info(this object happenobj, object message)
        {
            if (log.IsInfoEnabled)
            {
                try
                {
                    log.Info(new LogInfo(happenobj) { msg = message });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }
        public static void Info(this object happenobj, object message, Exception exception)
        {
            if (log.IsInfoEnabled)
            {
                try
                {
                    log.Info(new LogInfo(happenobj) { msg = message, exception = exception });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }


        public static void Warn(this object happenobj, object message)
        {
            if (log.IsWarnEnabled)
            {
                try
                {
                    log.Warn(new LogInfo(happenobj) { msg = message });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }
        public static void Warn(this object happenobj, object message, Exception exception)
        {
            if (log.IsWarnEnabled)
            {
                try
                {
                    log.Warn(new LogInfo(happenobj) { msg = message, exception = exception });
                }
                catch (Exception e)
                {
                    Error(message, e);
                }
            }
        }
    }

    /// <summary>
    /// Carries the calling object, message and exception to the logger and derives user and class
    /// fields for DbLog on demand.
    /// </summary>
    class LogInfo
    {
        public LogInfo(object happenobj)
        {
            this.happenobj = happenobj;
        }
        private object happenobj { get; set; }
        public object msg { get; set; }
        public string classname
        {
            get
            {
                // Takes the last dot-separated segment of the full type name. For example,
                // Talsanix.Web.Core.BLL.OrderService gives OrderService, whose first letter O,
                // second-to-last letter c and length 12 produce "OC_12".
                var clsname = happenobj.GetType().ToString().Split('.').Last();
                if (!string.IsNullOrEmpty(clsname))
                {
                    return string.Format("{0}{1}_{2}", clsname.Substring(0, 1), clsname.Substring(clsname.Length - 2, 1), clsname.Length).ToUpper();
                }
                return "";
            }
            // Assignments are ignored; the value is always recomputed from happenobj.
            set { }
        }
        private Talsanix.Web.Core.Entities.LoginUserInfo _user;
        /// <summary>
        /// Looks up a public or non-public instance property named "user" in any letter case on the
        /// caller. A value that is not a LoginUserInfo becomes null, and a new BaseImpl's user is
        /// used instead. A non-null result is cached, while a null result is looked up again on the
        /// next read.
        /// </summary>
        private Talsanix.Web.Core.Entities.LoginUserInfo user
        {
            get
            {
                if (_user != null) return _user;

                if (happenobj != null)
                {
                    var userippty = happenobj.GetType().GetProperty("user", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (userippty != null)
                    {
                        _user = userippty.GetValue(happenobj, null) as Talsanix.Web.Core.Entities.LoginUserInfo;
                    }
                }
                if (_user != null) return _user;

                _user = new Talsanix.Web.Core.BLL.BaseImpl().user;
                return _user;
            }
        }
        private string _UserId;
        public string UserId
        {
            get
            {
                if (!string.IsNullOrEmpty(_UserId))
                {
                    // Masks all but the first character and uppercases the result, e.g. "abc"
                    // gives "A**". It reads only the backing field, so it stays empty until
                    // UserFId has been read or set.
                    return ((_UserId).Substring(0, 1) + "**************************".Substring(0, _UserId.Length - 1)).ToUpper();
                }
                return "";
            }
        }
        public string UserFId
        {
            get
            {
                if (string.IsNullOrEmpty(_UserId))
                {
                    if (user == null)
                    {
                        return "";
                    }
                    // Prefers the user's id and falls back to the name. The result is stored so
                    // later reads and the masked UserId reuse it.
                    _UserId = user.UserId ?? user.UserName;
                }
                return _UserId;
            }
            set
            {
                _UserId = value;
            }
        }
        public string operatorName
        {
            // Uses the opposite preference to UserFId: name first, then id.
            get { return user == null ? "" : user.UserName ?? user.UserId; }
        }
        public string operatorId
        {
            get
            {
                if (!string.IsNullOrEmpty(operatorName))
                {
                    // Applies the same masking to the operator name, e.g. "admin" gives "A****".
                    // Each read here resolves operatorName several times.
                    return ((operatorName).Substring(0, 1) + "**************************".Substring(0, operatorName.Length - 1)).ToUpper();
                }
                return "";
            }
        }


        public Exception exception { get; set; }
        public override string ToString()
        {
            // Concatenating with "" makes a null message render as an empty string instead of
            // throwing.
            return msg + "";
        }
    }
}
