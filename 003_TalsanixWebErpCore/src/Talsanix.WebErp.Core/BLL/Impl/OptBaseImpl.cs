/*
 * Extends the shared base business class with per-request database routing, on-demand rebuilding
 * of the logged-in user, and logging. The dbOperator getter reads a server id from the request
 * and, when it differs from the user's own server, swaps in that server's connector.
 * dataDbOperator starts from dbOperator and switches again for a distinct data server. The user
 * getter rebuilds a user that lacks a connection string, caches it and may write it back to the
 * session. util and dataImpl are created lazily from whatever dbOperator holds at their first use.
 */
using System.Data.Common;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL;
using Talsanix.WebErp.Core.Util;
using System;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Data.ADO;
using Talsanix.Data.ADO.Template;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.BLL;
using System.Web;
using WebConfigUtil = Talsanix.Web.Core.Util.WebConfigUtil;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public class OptBaseImpl : Talsanix.Web.Core.BLL.BaseImpl
    {
        private IPublicUtil _util;
        /// <summary>
        /// Built on first read with the request handler and the connector current at that moment;
        /// the cached instance keeps that connector even if dbOperator is later reassigned.
        /// </summary>
        public virtual IPublicUtil util
        {
            get
            {
                if (_util == null)
                {
                    _util = new PublicUtilImpl { ReqHandler = this.ReqHandler, dbOperator = dbOperator };
                }
                return _util;
            }
        }

        private WebErp.Core.BLL.Data.DataImpl _dataImpl;
        /// <summary>
        /// Lazily created with the current dbOperator; the setter lets a caller supply a DataImpl
        /// bound to another connector instead.
        /// </summary>
        protected WebErp.Core.BLL.Data.DataImpl dataImpl
        {
            get
            {
                if (_dataImpl == null)
                {
                    _dataImpl = new WebErp.Core.BLL.Data.DataImpl { dbOperator = dbOperator };
                }
                return _dataImpl;
            }
            set => _dataImpl = value;
        }

        /// <summary>
        /// Set only when dbOperator switches to a requested server, keeping the base connector it
        /// replaced.
        /// </summary>
        public AdsOperater oldDbOperator { get; set; }
        private AdsOperater _dbOperator;
        /// <summary>
        /// The cached connector is reused unless AlwaysNewDbOper is set, in which case the server
        /// lookup runs again on every read.
        /// </summary>
        public override AdsOperater dbOperator
        {
            get
            {
                if (_dbOperator != null && !this.AlwaysNewDbOper)
                {
                    return _dbOperator;
                }

                var operater = base.dbOperator;
                // A switch happens only for a positive ServerId that differs from the logged-in
                // user's server. For example, ServerId 3 with user.ServerId 1 loads server 3's
                // connector, while ServerId 0 or a matching user keeps the base one.
                if (this.ServerId > 0 &&
                    (user == null || user.ServerId.ToInt32() != this.ServerId))
                {
                    this.oldDbOperator = operater;
                    var sBLL = new SysUserImpl { dbOperator = operater };
                    string errMsg;
                    operater = sBLL.GetServerDbOper(this.ServerId, out errMsg);
                    // A failed lookup falls back to a fresh base connector, and errMsg is
                    // discarded.
                    if (operater == null)
                        operater = base.dbOperator;
                }

                _dbOperator = operater;
                return operater;
            }
            set => _dbOperator = value;
        }

        private AdsOperater _dataDbOperator;
        public AdsOperater dataDbOperator
        {
            get
            {
                if (_dataDbOperator != null && !this.AlwaysNewDbOper)
                {
                    return _dataDbOperator;
                }

                AdsOperater dataDbOperator = this.dbOperator;
                // A separate connector is looked up only for a positive DataServerId that differs
                // from ServerId. Otherwise data access shares dbOperator.
                if (this.DataServerId > 0 && this.DataServerId != this.ServerId)
                {
                    var sBLL = new SysUserImpl { dbOperator = dataDbOperator };
                    string errMsg;
                    dataDbOperator = sBLL.GetServerDbOper(this.DataServerId, out errMsg);
                }

                _dataDbOperator = dataDbOperator;
                return dataDbOperator;
            }
            set => _dataDbOperator = value;
        }

        private int? _serverId;
        /// <summary>
        /// The request is read at most once per instance: "serverId" first, then "server" if that
        /// is empty. The parsed value is cached, and a setter value overrides both.
        /// </summary>
        public virtual int ServerId
        {
            get
            {
                if (_serverId != null)
                    return (int)_serverId;

                // Without an HTTP context the result is 0 and nothing is cached, so a later read
                // with a context still consults the request.
                if (ctx == null)
                    return 0;

                var srv= this.Request("serverId", "");
                if (string.IsNullOrEmpty(srv)) 
                {
                    srv = this.Request("server","");
                }
                _serverId = (srv).ToInt32();
                return (int)_serverId;
            }
            set => _serverId = value;
        }

        private int? _dataServerId;
        public virtual int DataServerId
        {
            // Unlike ServerId, the request value is not cached: each read parses "dataserverId"
            // again unless a value was set.
            get => _dataServerId ?? (ctx == null ? 0 : this.Request("dataserverId", "").ToInt32());
            set => _dataServerId = value;
        }

        public override LoginUserInfo user
        {
            get
            {
                var value = base.user;
                // UserId "0" and users that already carry a connection string pass through
                // untouched. Because the rebuild sets ConnectionString, it runs once per cached
                // user snapshot.
                if (value != null && value.UserId != "0")
                {
                    if (string.IsNullOrEmpty(value.ConnectionString))
                    {
                        var token = value.Token;
                        var sBLL = new SysUserImpl { dbOperator = new DbTemplate() };
                        string errMsg;
                        // A positive ServerId switches to that server's connector; otherwise the
                        // default DbTemplate is used.
                        AdsOperater operater = value.ServerId > 0 ? sBLL.ChangeServer(value.ServerId, out errMsg) : new DbTemplate();
                        if (operater != null)
                        {
                            var resp = new BaseResponse();
                            // OnLoginSuccess hands back a new user object. The original token is
                            // therefore copied back onto it along with the login OS and the
                            // connection string, and the non-empty connection string stops the
                            // next read from rebuilding.
                            value = sBLL.OnLoginSuccess(null, value, value.SeriesId, value.ServerId, value.UserId,
 operater.ConnectionString, ref resp, true);
                            value.Token = token;
                            value.LoginOs = OsModel;
                            value.ConnectionString = operater.ConnectionString;
                        }
                        // Reached even when no connector was found, so an unrebuilt user is stored
                        // and cached as well.
                        base.user = value;
                        // The shorter of the two cache lifetimes applies when WindowsDirver is
                        // true.
                        JwtSecureHelp.SetUserCache(value, WindowsDirver ? 7200 : 2592000);
                        // JWT-only 主链路：仅在 Session 仍指向同一用户且 token 未发生刷新时才做兼容回写，
                        // 避免旧请求在 refresh token 之后把缓存/Session 重新覆盖成旧快照
                        if (this.ShouldSyncUserToSession(value, token))
                        {
                            SetSessionVal(UserSessionName, value);
                        }
                        return value;
                    }
                }
                return value;
            }
            set => base.user = value;
        }

        /// <summary>
        /// 仅在传统 Session 上下文下，才把重建后的用户信息回写到 Session，避免覆盖 JWT 自动刷新后的新快照
        /// </summary>
        private bool ShouldSyncUserToSession(LoginUserInfo currentUser, string token)
        {
            // Returns false when there is no HTTP session, when the session holds no user or an
            // anonymous one (UserId "0"), and, in the next check, when the session user differs in
            // UserId or ServerId.
            if (currentUser == null || HttpContext.Current == null || HttpContext.Current.Session == null)
                return false;

            var sessionUser = GetSessionVal(UserSessionName) as LoginUserInfo;
            if (sessionUser == null || sessionUser.UserId == "0")
                return false;

            if (sessionUser.UserId != currentUser.UserId || sessionUser.ServerId != currentUser.ServerId)
                return false;

            // An empty token skips the comparison. Otherwise the session token must match exactly
            // with an ordinal comparison, so a session already holding a different token is left
            // alone.
            return string.IsNullOrEmpty(token) || string.Equals(sessionUser.Token, token, StringComparison.Ordinal);
        }


        /// <summary>
        /// "ModuleId" is tried before "menucode". Only a non-empty result is kept, so an empty one
        /// is looked up again on the next read.
        /// </summary>
        protected string ModuleCode
        {
            get
            {
                if ((string.IsNullOrEmpty(_moduleCode)) && ctx != null)
                    _moduleCode = this.Request("ModuleId", this.Request("menucode", ""));
                return _moduleCode;
            }
            set => _moduleCode = value;
        }
        private string _moduleCode;

        protected string MenuId
        {
            get
            {
                if ((string.IsNullOrEmpty(_menuId)) && ctx != null)
                    _menuId = this.Request("MenuId", "");
                return _menuId;
            }
        }
        private string _menuId;

        /// <summary>
        /// 获取OA模块路径
        /// </summary>
        protected string OAUrl => dataImpl.GetSystemOAUrl();

        private bool UseDbAttc => WebConfigUtil.Get("useDbAttc", "").ToBoolean();

        /// <summary>
        /// The database-configured attachment path is used only when useDbAttc is on and the
        /// current server is not the default one; every other case uses the configured FilePath.
        /// </summary>
        public override string AttcPath => (UseDbAttc && !dataImpl.IsDefaultServer) ? dataImpl.GetSystemAttcPath() : WebConfigUtil.FilePath;

        /// <summary>
        /// Follows the same rule as AttcPath: a non-default server with useDbAttc on gets the OA
        /// URL, and all other cases get the base domain.
        /// </summary>
        public override string AppDomain => !dataImpl.IsDefaultServer && UseDbAttc ? this.OAUrl : base.AppDomain;

        public override void SysLog(string content, string type)
        {
            try
            {
                SystemLog.dbOperator = new DbTemplate(dbOperator.ConnectionString, "");//写日志时为防止事务，新建一个数据库连接器来处理
                SystemLog.Info(content, user, LgType, null, null, ModuleCode, type);
            }
            catch (Exception ex)
            {
                // A failed log write is reported through the logger and is not rethrown to the
                // caller.
                Talsanix.Web.Core.Log.LoggerHandler.Error(this, "日志写入错误" + ex.Message, ex);
            }
        }

    }
}
