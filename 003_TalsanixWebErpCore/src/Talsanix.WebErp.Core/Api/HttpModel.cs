/*
 * Hooks into ASP.NET's request pipeline as an HTTP module: it subscribes to BeginRequest, and its
 * handler wraps the request context and reads the full request URL, falling back to an empty
 * string.
 */
using System;
using System.Web;

namespace Talsanix.WebErp.Core.Api
{
    public class HttpModel : IHttpModule
    {

        public void Dispose()
        {
        }

        public void Init(HttpApplication app)
        {

            // ASP.NET calls Init once per HttpApplication instance, so each pooled instance
            // attaches its own handler here.
            app.BeginRequest += new EventHandler(context_myRequest);

        }

        private void context_myRequest(object sender, EventArgs e)
        {
            HttpApplication app = sender as HttpApplication;

            HttpContextBase httpContext = new HttpContextWrapper(app.Context);
            string url = HttpContext.Current.Request.Url?.ToString() ?? "";
            string apiUrl = url;
        }

    }
}
