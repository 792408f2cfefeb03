/*
 * Runs the derived handler's action named by the request parameter "method", or "action" when
 * "method" is empty, after checks from RequestCheckAttribute, and writes the result back as JSON.
 * Each action is a public parameterless void method on the derived class that fills the protected
 * response field. ProcessRequest then may replace that field with a failure, a cached value or an
 * error message. Per-request state lives in context, response and _bImpl, which InitSystemParams
 * resets before anything else runs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Attributes;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Resource;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.Api
{
    /// <summary>
    /// 接口处理器基类: 按请求参数 method (UEditor 前台为 action) 找到同名的公开无参 void 方法,
    /// 按 [RequestCheck] 检查登录、参数、摘要并取缓存后执行, 再把 response 以 JSON 写回
    /// </summary>
    public class BaseHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// False because the handler keeps per-request state in its fields, so ASP.NET must not
        /// hand one instance to several requests.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        protected HttpContext context { get; private set; }

        protected HttpRequest Request
        {
            get { return context?.Request; }
        }

        /// <summary>
        /// 返回前台的结果
        /// </summary>
        protected BaseResponse response = new BaseResponse();

        private BaseImpl _bImpl;
        /// <summary>
        /// Created lazily on first use. InitSystemParams clears _bImpl, so each request gets a
        /// fresh BaseImpl that reads its own paging parameters, session user and database
        /// connection. Subclasses may override this to supply another BaseImpl.
        /// </summary>
        protected virtual BaseImpl bImpl
        {
            get { return _bImpl ?? (_bImpl = new BaseImpl()); }
        }

        protected LoginUserInfo user
        {
            get { return bImpl.user; }
        }

        protected string UserId
        {
            get { return user?.UserId; }
        }

        /// <summary>
        /// Read from the request on every access, not cached.
        /// </summary>
        protected string ModuleId
        {
            get { return bImpl.Request("ModuleId", ""); }
        }

        protected string MenuId
        {
            get { return bImpl.Request("MenuId", ""); }
        }

        protected AdsOperater dbOperator
        {
            get { return bImpl.dbOperator; }
        }

        protected string AttcPath
        {
            get { return bImpl.AttcPath; }
        }

        protected string AppDomain
        {
            get { return bImpl.AppDomain; }
        }

        protected string notFindModuleMsg
        {
            get { return string.Format(ResourceKeys.NotFoundMenu, ModuleId); }
        }

        /// <summary>
        /// 每个请求开始时初始化
        /// </summary>
        protected virtual void InitSystemParams(HttpContext ctx)
        {
            context = ctx;
            // Replaced before dispatch so a response left over from an earlier request can never
            // be written back.
            response = new BaseResponse();
            _bImpl = null;
        }

        public void ProcessRequest(HttpContext ctx)
        {
            InitSystemParams(ctx);
            // Lets business code reached through bImpl get back to the handler serving this
            // request.
            bImpl.ReqHandler = this;
            // "method" takes precedence; Request returns the default for a missing or empty value,
            // so "action" is tried only then. For example, a UEditor call "?action=uploadimage"
            // gives methodName "uploadimage".
            var methodName = bImpl.Request("method", bImpl.Request("action", ""));
            // This default instance stays in use when no action is found or the action has no
            // attribute, so its settings alone decide whether the response is written.
            var check = new RequestCheckAttribute();
            try
            {
                var mi = FindAction(methodName);
                if (mi == null)
                {
                    response = new BaseResponse(false, string.Format("{0}:{1}", LanguageUtil.WrongInterfaceName, methodName));
                }
                else
                {
                    // The attribute on the method wins over the one on the handler class; both
                    // lookups include inherited attributes.
                    check = mi.GetCustomAttribute<RequestCheckAttribute>(true)
                        ?? GetType().GetCustomAttribute<RequestCheckAttribute>(true)
                        ?? check;
                    check.bImpl = bImpl;
                    if (check.Log) this.Debug(string.Format("{0}.{1}", GetType().Name, mi.Name));

                    string errMsg;
                    // Both an empty UserId and BaseImpl.AnonymousUserId ("0"), which is what user
                    // returns when nobody is logged in, count as not logged in.
                    if (check.CheckLogin && (string.IsNullOrEmpty(user?.UserId) || user.UserId == BaseImpl.AnonymousUserId))
                    {
                        response = new BaseResponse(false, LanguageUtil.NoAuthory);
                    }
                    else if (!check.ValidParams(out errMsg))
                    {
                        // An empty error message from validation falls back to the generic
                        // no-authority text.
                        response = new BaseResponse(false, string.IsNullOrEmpty(errMsg) ? LanguageUtil.NoAuthory : errMsg);
                    }
                    else
                    {
                        // GetCacheVal receives a factory that runs the action and returns the
                        // response the action filled in. If the result is null or not a
                        // BaseResponse, the current response is kept.
                        response = check.GetCacheVal(this, () =>
                        {
                            mi.Invoke(this, null);
                            return response;
                        }) as BaseResponse ?? response;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from lookup, checks or the action is logged with handler and
                // method name and turned into a failed response. The response is still written
                // afterwards.
                this.Error(string.Format("{0}.{1}", GetType().Name, methodName), ex);
                response = new BaseResponse(false, string.Format("{0}:{1}", LanguageUtil.ServerError, ex.GetErrMsg()));
            }
            // Runs after both success and error; when the effective attribute turns it off,
            // nothing is written here.
            if (check.WriteRespose)
            {
                WriteRespose();
            }
        }

        /// <summary>
        /// 子类中名为 name 的公开无参 void 方法
        /// </summary>
        private MethodInfo FindAction(string name)
        {
            // Matching ignores case, but an exact-case name sorts first when several methods
            // differ only in case. Property accessors (IsSpecialName) are excluded. Methods
            // declared on BaseHandler itself, such as ProcessRequest, are excluded. Methods not
            // declared in a BaseHandler subclass, such as those of object, are excluded too. So
            // only actions written in derived handlers can be reached from a request.
            if (string.IsNullOrEmpty(name)) return null;
            return GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                            && m.ReturnType == typeof(void)
                            && m.GetParameters().Length == 0
                            && !m.IsSpecialName
                            && m.DeclaringType != typeof(BaseHandler)
                            && typeof(BaseHandler).IsAssignableFrom(m.DeclaringType))
                .OrderBy(m => m.Name == name ? 0 : 1)
                .FirstOrDefault();
        }

        /// <summary>
        /// 把 response 以 JSON 写回
        /// </summary>
        protected virtual void WriteRespose()
        {
            // Always JSON in UTF-8.
            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = System.Text.Encoding.UTF8;
            context.Response.Write(JSON.Encode(response));
        }
    }
}
