/*
 * Gives business code access to the current request without passing it around: request parameters
 * (query string before form), session values, the logged-in user, paging numbers and a database
 * operator. Every lookup degrades to a default when there is no HttpContext or request, so the
 * class also works in scheduled tasks. The user and the database operator are computed on first
 * access and kept in fields for the object's lifetime. One instance therefore reflects the session
 * as it was at that first read.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Web;
using Common.Logging;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.Api;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.BLL
{
    /// <summary>
    /// 业务实现基类: 请求参数、Session、当前用户、数据库操作对象、分页参数
    /// 没有 HttpContext 时(定时任务、日志)也可使用
    /// </summary>
    public class BaseImpl
    {
        /// <summary>每页行数 (请求参数 limit)</summary>
        public int pageSize = 25;
        /// <summary>起始行 (请求参数 start, 缺省按页码计算)</summary>
        public int startsize = 0;
        /// <summary>当前页 (请求参数 page)</summary>
        public int currPage = 1;
        /// <summary>分页查询的总行数</summary>
        public int tot = 0;

        public BaseImpl()
        {
            if (req != null)
            {
                // Page numbers below 1 are clamped to 1.
                currPage = Math.Max(1, Request("page", "1").ToInt32());
                // Read before startsize because the default start depends on it.
                pageSize = Request("limit", pageSize.ToString()).ToInt32();
                // An explicit "start" wins; otherwise start = (page − 1) × limit, e.g. page=3,
                // limit=20 gives 40.
                startsize = Request("start", ((currPage - 1) * pageSize).ToString()).ToInt32();
            }
        }

        private ILog _log;
        protected ILog log
        {
            // The logger is keyed by the runtime type, so subclasses log under their own name.
            get { return _log ?? (_log = LogManager.GetLogger(GetType())); }
        }

        private HttpContext _ctx;
        public HttpContext ctx
        {
            // A context set explicitly wins; otherwise the ambient HttpContext.Current, which is
            // null outside a request.
            get { return _ctx ?? HttpContext.Current; }
            set { _ctx = value; }
        }

        /// <summary>
        /// 当前请求 (应用启动等没有请求的场合为空)
        /// </summary>
        private HttpRequest req
        {
            get
            {
                // HttpContext.Request throws HttpException where no request is available, for
                // example during application start in IIS integrated mode. That case is mapped to
                // null so every caller sees "no request".
                try
                {
                    return ctx?.Request;
                }
                catch (HttpException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 发起调用的接口处理器
        /// </summary>
        public BaseHandler ReqHandler { get; set; }

        /// <summary>
        /// 每次取 dbOperator 都新建数据库操作对象
        /// </summary>
        public bool AlwaysNewDbOper { get; set; }

        private AdsOperater _dbOperator;
        /// <summary>
        /// 数据库操作对象: Session 中切换过的连接(Session_ConStr), 否则配置的默认连接
        /// </summary>
        public virtual AdsOperater dbOperator
        {
            get
            {
                // The cached operator is reused unless AlwaysNewDbOper is set. A connection
                // switched in Session after the first read is therefore not seen by this instance.
                if (_dbOperator != null && !AlwaysNewDbOper) return _dbOperator;
                var conStr = GetSessionVal(WebConfigUtil.Session_ConStr) as string;
                // A session connection string uses the configured provider name; without one,
                // DbTemplate's default constructor picks the connection.
                _dbOperator = string.IsNullOrEmpty(conStr) ? new DbTemplate() : new DbTemplate(conStr, ConfigUtil.providerName);
                return _dbOperator;
            }
            // An injected operator is used until AlwaysNewDbOper forces a rebuild on the next
            // read.
            set { _dbOperator = value; }
        }

        /// <summary>
        /// Session 中存放登录用户的键
        /// </summary>
        public string UserSessionName
        {
            get { return WebConfigUtil.Session_LoginUser; }
        }

        private LoginUserInfo _user;
        /// <summary>
        /// 未登录时 user 的 UserId
        /// </summary>
        public const string AnonymousUserId = "0";

        /// <summary>
        /// 当前登录用户: Session 中的用户; 没有时按请求带的令牌 (参数 token 或 Authorization: Bearer) 取登录时缓存的用户;
        /// 都没有时为 UserId 为 "0" 的匿名用户
        /// </summary>
        public virtual LoginUserInfo user
        {
            get
            {
                // Only a found user is cached. The anonymous fallback is a new object on every
                // read, so changes made to it are lost.
                if (_user != null) return _user;
                _user = GetSessionVal(UserSessionName) as LoginUserInfo;
                if (_user == null)
                {
                    var token = Request("token", "");
                    var auth = req?.Headers["Authorization"] ?? "";
                    // A "token" request parameter takes precedence over the header. For
                    // "Authorization: Bearer abc " the 7-character prefix is cut and the rest
                    // trimmed, giving "abc", which is looked up under the cache key "JwtUser_abc".
                    if (string.IsNullOrEmpty(token) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        token = auth.Substring(7).Trim();
                    if (!string.IsNullOrEmpty(token))
                        _user = CacheUtil.Get(TokenCachePrefix + token, null) as LoginUserInfo;
                }
                return _user ?? new LoginUserInfo { UserId = AnonymousUserId, UserName = "" };
            }
            set { _user = value; }
        }

        /// <summary>
        /// 按令牌缓存登录用户的缓存键前缀
        /// </summary>
        public const string TokenCachePrefix = "JwtUser_";

        /// <summary>
        /// 本次请求的登录方式 (电脑端/手机端)
        /// </summary>
        public LoginType LgType
        {
            get { return IsWindowsDirver ? LoginType.PC : LoginType.Mobile; }
        }

        /// <summary>
        /// 数据库提供程序名称
        /// </summary>
        public string ProviderName
        {
            get { return ConfigUtil.providerName; }
        }

        public object GetSessionVal(string name)
        {
            // Returns null when there is no context or session, for example in a handler without
            // session state.
            return ctx?.Session?[name];
        }

        public void SetSessionVal(string name, object val)
        {
            var session = ctx?.Session;
            // Writes are silently dropped when there is no session.
            if (session != null) session[name] = val;
        }

        /// <summary>
        /// 取请求参数 (查询串, 其次表单), 没有或为空时返回 def
        /// </summary>
        public string Request(string name, string def = "")
        {
            var r = req;
            if (r == null || string.IsNullOrEmpty(name)) return def;
            // A query-string value that is present but empty falls through to the form, and an
            // empty result becomes def. So an explicitly empty parameter can't be told apart from
            // a missing one.
            var val = r.QueryString[name];
            if (string.IsNullOrEmpty(val)) val = r.Form[name];
            return string.IsNullOrEmpty(val) ? def : val;
        }

        /// <summary>
        /// 全部请求参数 (查询串与表单)
        /// </summary>
        public Hashtable GetAllRequest()
        {
            // Keys ignore case. On a duplicate key the query string wins, even when its value is
            // empty, which differs from Request(). Null keys, from values without a name, are
            // skipped.
            var all = new Hashtable(StringComparer.OrdinalIgnoreCase);
            var r = req;
            if (r == null) return all;
            foreach (string key in r.QueryString.AllKeys)
            {
                if (key != null) all[key] = r.QueryString[key];
            }
            foreach (string key in r.Form.AllKeys)
            {
                if (key != null && !all.ContainsKey(key)) all[key] = r.Form[key];
            }
            return all;
        }

        /// <summary>
        /// Any match means a mobile device, so iPad and HarmonyOS count as mobile.
        /// </summary>
        private static readonly Regex _mobileReg = new Regex("Android|iPhone|iPad|iPod|HarmonyOS|Mobile", RegexOptions.IgnoreCase);

        /// <summary>
        /// 请求端的操作系统 (按 User-Agent 判断)
        /// </summary>
        public string OsModel
        {
            get
            {
                // Order matters because user agents overlap. HarmonyOS agents may also name
                // Android, Android agents name Linux, and iOS agents name Mac OS. For example,
                // "Linux; Android 13" yields "Android", not "Linux".
                var ua = req?.UserAgent ?? "";
                if (ua.IndexOf("HarmonyOS", StringComparison.OrdinalIgnoreCase) > -1) return "HarmonyOS";
                if (ua.IndexOf("Android", StringComparison.OrdinalIgnoreCase) > -1) return "Android";
                if (Regex.IsMatch(ua, "iPhone|iPad|iPod", RegexOptions.IgnoreCase)) return "iOS";
                if (ua.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) > -1) return "Windows";
                if (ua.IndexOf("Mac OS", StringComparison.OrdinalIgnoreCase) > -1) return "Mac";
                if (ua.IndexOf("Linux", StringComparison.OrdinalIgnoreCase) > -1) return "Linux";
                return "";
            }
        }

        /// <summary>
        /// 是否电脑端 (非手机端) 的请求; 没有请求时视为电脑端
        /// </summary>
        public bool IsWindowsDirver
        {
            // With no request the user agent is empty, nothing matches, and the caller counts as a
            // PC.
            get { return !_mobileReg.IsMatch(req?.UserAgent ?? ""); }
        }

        /// <summary>
        /// 同 IsWindowsDirver
        /// </summary>
        public bool WindowsDirver
        {
            get { return IsWindowsDirver; }
        }

        private string _language;
        /// <summary>
        /// 使用的语言
        /// </summary>
        public string language
        {
            // Falls back to the configured language until one is set on this instance.
            get { return _language ?? WebConfigUtil.language; }
            set { _language = value; }
        }

        /// <summary>
        /// 附件根目录(物理路径)
        /// </summary>
        public virtual string AttcPath
        {
            get { return WebConfigUtil.FilePath; }
        }

        /// <summary>
        /// 文件访问域名
        /// </summary>
        public virtual string AppDomain
        {
            get { return WebConfigUtil.FileDomian; }
        }

        /// <summary>
        /// 写系统日志
        /// </summary>
        public virtual void SysLog(string content, string type)
        {
            // The type goes in brackets before the text, e.g. type "Login" and content "ok" log
            // "[Login]ok".
            this.Info(string.Format("[{0}]{1}", type, content));
        }
    }
}
