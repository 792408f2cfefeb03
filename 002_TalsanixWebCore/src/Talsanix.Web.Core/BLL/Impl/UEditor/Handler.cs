/*
 * Base for UEditor actions: a subclass does its work in Process and reports through WriteJson.
 */
using System.Text.RegularExpressions;
using System.Web;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.BLL.Impl.UEditor
{
    /// <summary>
    /// UEditor 后台动作的基类: 处理请求并把结果以 JSON (带 callback 参数时为 JSONP) 写回
    /// </summary>
    public abstract class Handler
    {
        protected HttpContext Context { get; private set; }

        protected HttpRequest Request
        {
            get { return Context.Request; }
        }

        protected HttpResponse Response
        {
            get { return Context.Response; }
        }

        protected Handler(HttpContext context)
        {
            Context = context;
        }

        public abstract void Process();

        protected void WriteJson(object result)
        {
            var json = JSON.Encode(result);
            var callback = Request["callback"];
            Response.ContentEncoding = System.Text.Encoding.UTF8;
            // A callback is echoed only when it consists of letters, digits, underscores, $ and
            // dots; any other value gets plain JSON as if no callback were given.
            if (!string.IsNullOrEmpty(callback) && Regex.IsMatch(callback, @"^[\w$.]+$"))
            {
                Response.ContentType = "application/javascript";
                Response.Write(string.Format("{0}({1});", callback, json));
            }
            else
            {
                Response.ContentType = "text/plain";
                Response.Write(json);
            }
        }
    }
}
