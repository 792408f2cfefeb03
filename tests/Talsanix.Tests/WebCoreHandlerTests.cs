/*
 * Runs BaseHandler-based handlers through a real ASP.NET pipeline inside a separate application
 * domain. WebCoreSite builds a temporary site directory with copied assemblies and a generated
 * web.config, which holds a SQLite connection string, a log4net file appender, the Cache and
 * IpLocationUrl settings and two httpHandlers, and then creates that domain. Get sends one request
 * through the Runner proxy, carries the session cookie from call to call and decodes the JSON
 * reply. WebCoreProbeApi supplies actions whose RequestCheck attributes exercise parameter checks,
 * login checks and answer caching. WebCoreInSite holds setup code invoked inside the site domain.
 * One site is shared by the whole collection, so Cookie, cached answers and Runs persist between
 * tests.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Talsanix.Web.Core.Api;
using Talsanix.Web.Core.Attributes;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>测试用的接口: 动作上的 [RequestCheck] 由 BaseHandler 执行</summary>
    public class WebCoreProbeApi : BaseHandler
    {
        /// <summary>
        /// Incremented by Count inside the site domain, where the handler runs, so each real
        /// execution of Count returns a new number.
        /// </summary>
        public static int Runs;

        /// <summary>
        /// The test expects a to be required and at least one of b or c to be present, with the
        /// missing group named in the error.
        /// </summary>
        [RequestCheck(CheckLogin = false, CheckParams = "a,b|c")]
        public void Echo()
        {
            // A missing parameter adds nothing to the concatenation, so a=1&c=3 gives "13".
            response.data = bImpl.Request("a") + bImpl.Request("b") + bImpl.Request("c");
            response.success = true;
        }

        /// <summary>
        /// With the Cache appSetting on, a repeated identical query returns the stored answer
        /// without running Count again.
        /// </summary>
        [RequestCheck(CheckLogin = false, Cache = true)]
        public void Count()
        {
            response.data = Interlocked.Increment(ref Runs);
            response.success = true;
        }

        /// <summary>登录后把用户放进 Session (与登录动作相同的做法)</summary>
        [RequestCheck(CheckLogin = false, CheckParams = "name")]
        public void SignIn()
        {
            // The user is stored under the session name that the login check reads, so a later Me
            // with the same session cookie sees this user.
            bImpl.SetSessionVal(bImpl.UserSessionName, new LoginUserInfo { UserId = "8", UserName = bImpl.Request("name") });
            response.success = true;
        }

        /// <summary>
        /// Without arguments the login check applies, so Me fails unless a session user or a token
        /// is present.
        /// </summary>
        [RequestCheck]
        public void Me()
        {
            response.data = user.UserName;
            response.success = true;
        }
    }

    /// <summary>
    /// 测试用网站: 临时目录下的 web.config + bin (测试输出目录的程序集), 用 ApplicationHost 建 ASP.NET 应用域,
    /// 请求经 HttpRuntime.ProcessRequest 走完整管道 (处理程序按 web.config 的 httpHandlers 注册)
    /// </summary>
    public class WebCoreSite : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wc_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Chosen up front because it is written into IpLocationUrl in web.config; the location
        /// test later starts its HttpListener on this port.
        /// </summary>
        public readonly int LocPort = FreePort();
        public readonly string DbFile;
        private readonly Runner runner;

        public WebCoreSite()
        {
            var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
            // The site domain loads types from its own bin folder, so the test assembly (for
            // WebCoreProbeApi and Runner) and every library it needs are copied there, including
            // native .so files.
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (f.EndsWith(".dll") || f.EndsWith(".so")) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            }
            DbFile = Path.Combine(Dir, "site.db");
            // Only {dir}, {db} and {locport} are replaced; the {0} in IpLocationUrl stays for the
            // handler, which fills in the IP.
            File.WriteAllText(Path.Combine(Dir, "web.config"), WebConfig.Replace("{dir}", Dir).Replace("{db}", DbFile).Replace("{locport}", LocPort.ToString()));
            // This creates a new ASP.NET application domain rooted at Dir with virtual path "/"
            // and returns a remoting proxy to a Runner created in that domain.
            runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", Dir);
        }

        /// <summary>会话 cookie (ASP.NET_SessionId), 随后的请求带上</summary>
        public string Cookie = "";

        /// <summary>请求 page?query, 返回应答的 JSON</summary>
        public Hashtable Get(string page, string query)
        {
            // Cookie holds only the name=value pair of the last Set-Cookie; tests set it to "" to
            // start without a session.
            var text = runner.Get(page, query, ref Cookie);
            // A reply that is not a JSON object, such as an error page, is raised with its full
            // text as the message.
            if (!text.StartsWith("{")) throw new InvalidOperationException(text);
            return (Hashtable)JSON.Decode(text);
        }

        /// <summary>在网站的应用域里执行 WebCoreInSite 的静态方法</summary>
        public string InSite(string method, params string[] args)
        {
            return runner.InSite(method, args);
        }

        /// <summary>
        /// The log4net layout prints the classname and operatorId properties in brackets, which the
        /// sign-in test matches in the log file. Cache set to true enables RequestCheck answer
        /// caching.
        /// </summary>
        const string WebConfig = @"<?xml version=""1.0""?>
<configuration>
  <configSections>
    <sectionGroup name=""common"">
      <section name=""logging"" type=""Common.Logging.ConfigurationSectionHandler, Common.Logging"" />
    </sectionGroup>
    <section name=""log4net"" type=""log4net.Config.Log4NetConfigurationSectionHandler, log4net"" />
  </configSections>
  <common>
    <logging>
      <factoryAdapter type=""Common.Logging.Log4Net.Log4NetLoggerFactoryAdapter, Talsanix.Web.Core"">
        <arg key=""configType"" value=""INLINE"" />
      </factoryAdapter>
    </logging>
  </common>
  <log4net>
    <appender name=""File"" type=""log4net.Appender.FileAppender"">
      <file value=""{dir}/logs/talsanix.log"" />
      <lockingModel type=""log4net.Appender.FileAppender+MinimalLock"" />
      <layout type=""Talsanix.Web.Core.Log.MyLayout, Talsanix.Web.Core"">
        <conversionPattern value=""%date %-5level [%property{classname}] [%property{operatorId}] %property{msg}%newline"" />
      </layout>
    </appender>
    <root>
      <level value=""DEBUG"" />
      <appender-ref ref=""File"" />
    </root>
  </log4net>
  <connectionStrings>
    <add name=""ConnectionString"" connectionString=""Data Source={db}"" providerName=""System.Data.SQLite"" />
  </connectionStrings>
  <appSettings>
    <add key=""Cache"" value=""true"" />
    <add key=""IpLocationUrl"" value=""http://127.0.0.1:{locport}/loc?ip={0}"" />
  </appSettings>
  <system.web>
    <compilation debug=""true"" />
    <httpHandlers>
      <add verb=""*"" path=""probe.ashx"" type=""Talsanix.Tests.WebCoreProbeApi, Talsanix.Tests"" />
      <add verb=""*"" path=""BaiduDituApi.ashx"" type=""Talsanix.Web.Core.Api.BaiduDituApi, Talsanix.Web.Core"" />
    </httpHandlers>
  </system.web>
</configuration>";

        public void Dispose()
        {
            // An IOException is ignored, for example when files in the directory are still in use.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Opening a listener on port 0 lets the OS pick a free port, which is returned after the
        /// listener is stopped; SqlServerStandIn uses this method as well.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Derives from MarshalByRefObject so that calls from the test domain execute inside the
        /// site domain. Returning null from InitializeLifetimeService gives the proxy an unlimited
        /// lease, so it does not expire between tests.
        /// </summary>
        public class Runner : MarshalByRefObject
        {
            public string Get(string page, string query, ref string cookie)
            {
                var output = new StringWriter();
                // SimpleWorkerRequest takes the page as a path relative to the application, hence
                // the leading slash is removed.
                var wr = new Request(page.TrimStart('/'), query, output) { Cookie = cookie };
                HttpRuntime.ProcessRequest(wr);
                // ProcessRequest can complete asynchronously, so Get waits up to 20 seconds for
                // EndOfRequest before reading the output and the cookie.
                wr.Done.WaitOne(20000);
                cookie = wr.Cookie;
                return output.ToString();
            }

            public string InSite(string method, string[] args)
            {
                // Looks up a public static method of WebCoreInSite by name, passes the strings as
                // its arguments and expects a string result.
                return (string)typeof(WebCoreInSite).GetMethod(method).Invoke(null, args);
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }

        class Request : SimpleWorkerRequest
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public string Cookie;

            public Request(string page, string query, TextWriter output) : base(page, query, output)
            {
            }

            public override string GetKnownRequestHeader(int index)
            {
                // The stored cookie is supplied as the Cookie request header only when it is
                // non-empty; otherwise the base value is used.
                return index == HeaderCookie && !string.IsNullOrEmpty(Cookie) ? Cookie : base.GetKnownRequestHeader(index);
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Everything from the first ';' onward, such as the path, is dropped, so only
                // name=value is sent back. Both the known-header and unknown-header paths are
                // handled.
                if (index == HeaderSetCookie) Cookie = value.Split(';')[0];
                base.SendKnownResponseHeader(index, value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) Cookie = value.Split(';')[0];
                base.SendUnknownResponseHeader(name, value);
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                // Set after the base call, so Get resumes only when the response is complete.
                Done.Set();
            }
        }
    }

    /// <summary>
    /// Every class marked [Collection("WebCore")] receives this same WebCoreSite instance.
    /// </summary>
    [CollectionDefinition("WebCore")]
    public class WebCoreCollection : ICollectionFixture<WebCoreSite>
    {
    }

    /// <summary>接口分派 (BaseHandler + RequestCheck), WebUtil.Send (BaiduDituApi 经本机 HttpListener)</summary>
    [Collection("WebCore")]
    public class WebCoreHandlerTests
    {
        private readonly WebCoreSite site;

        public WebCoreHandlerTests(WebCoreSite site)
        {
            this.site = site;
        }

        [Fact]
        public void UnknownMethodMissingParamAndMissingLoginAnswerWithLanguageText()
        {
            var r = site.Get("/probe.ashx", "method=NoSuch");
            Assert.False((bool)r["success"]);
            Assert.Equal("接口名错误:NoSuch", r["msg"]);

            r = site.Get("/probe.ashx", "method=Echo&a=1");
            Assert.False((bool)r["success"]);
            Assert.Equal("参数无效:b或c", r["msg"]);

            r = site.Get("/probe.ashx", "method=Echo&c=3");
            Assert.Equal("参数无效:a", r["msg"]);

            // "echo" in lower case still reaches Echo, so action names are matched without regard
            // to case.
            r = site.Get("/probe.ashx", "method=echo&a=1&c=3");
            Assert.True((bool)r["success"]);
            Assert.Equal("13", r["data"]);

            r = site.Get("/probe.ashx", "method=Me");
            Assert.False((bool)r["success"]);
            Assert.Equal("没有访问权限", r["msg"]);
        }

        [Fact]
        public void SignedInUserComesFromSessionOrToken()
        {
            // Clearing the cookie keeps the session from earlier tests out of this one.
            site.Cookie = "";
            Assert.True((bool)site.Get("/probe.ashx", "method=SignIn&name=zhao")["success"]);
            Assert.StartsWith("ASP.NET_SessionId=", site.Cookie);
            var me = site.Get("/probe.ashx", "method=Me");
            Assert.True((bool)me["success"]);
            Assert.Equal("zhao", me["data"]);
            // Clearing the cookie again makes the second Me call rely on the token alone.
            site.Cookie = "";

            var token = Guid.NewGuid().ToString("N");
            // This writes the user into the cache inside the site domain, where the handler's
            // token lookup runs.
            site.InSite("SignIn", token, "wang");
            var r = site.Get("/probe.ashx", "method=Me&token=" + token);
            Assert.True((bool)r["success"]);
            Assert.Equal("wang", r["data"]);
            // 请求日志 (RequestCheck.Log) 经 Common.Logging 到 log4net, MyLayout 取 LogInfo 的属性: 类代码与遮蔽的用户名
            var log = File.ReadAllText(Path.Combine(site.Dir, "logs", "talsanix.log"));
            // The two bracketed fields are the classname and operatorId properties from the
            // conversion pattern in WebConfig.
            Assert.Contains("DEBUG [WP_15] [W***] WebCoreProbeApi.Me", log);
        }

        [Fact]
        public void CacheFlagReusesTheAnswerWhenCacheSettingIsOn()
        {
            {
                // A fresh x value gives each query a different cache key, so Count runs twice and
                // the numbers differ. With q repeated, the second answer comes from the cache.
                var first = site.Get("/probe.ashx", "method=Count&x=" + Guid.NewGuid());
                var again = site.Get("/probe.ashx", "method=Count&x=" + Guid.NewGuid());
                Assert.NotEqual(first["data"], again["data"]);
                var q = "method=Count&x=" + Guid.NewGuid();
                first = site.Get("/probe.ashx", q);
                again = site.Get("/probe.ashx", q);
                Assert.Equal(first["data"], again["data"]);
            }
        }

        [Fact]
        public void IpLocationHandlerCallsTheConfiguredServiceThroughWebUtil()
        {
            // The listener uses LocPort, which already appears in IpLocationUrl, so the handler's
            // outgoing call reaches this thread.
            var listener = new HttpListener();
            int port = site.LocPort;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string seenQuery = null;
            // The thread serves exactly one request and records its query string.
            var server = new Thread(() =>
            {
                var c = listener.GetContext();
                seenQuery = c.Request.Url.Query;
                var body = System.Text.Encoding.UTF8.GetBytes("{\"city\":\"杭州\"}");
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            });
            server.Start();
            try
            {
                var token = Guid.NewGuid().ToString("N");
                site.InSite("SignIn", token, "wang");
                var r = site.Get("/BaiduDituApi.ashx", "method=GetWeizhi&ip=1.2.3.4&token=" + token);
                // Joining before the asserts makes sure seenQuery has been written; the wait is
                // capped at 5 seconds.
                server.Join(5000);
                Assert.True((bool)r["success"], r["msg"] as string);
                Assert.Contains("杭州", r["data"].ToString());
                Assert.StartsWith("?ip=1.2.3.4", seenQuery);
            }
            finally
            {
                // Stopping the listener in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }
    }

    /// <summary>在测试网站的应用域里执行的准备步骤</summary>
    public static class WebCoreInSite
    {
        /// <summary>按令牌登记登录用户 (与登录后按令牌缓存用户相同)</summary>
        public static string SignIn(string token, string userName)
        {
            // The entry expires after one minute, which is enough for the request that follows.
            CacheUtil.Set(BaseImpl.TokenCachePrefix + token, new LoginUserInfo { UserId = "7", UserName = userName }, TimeSpan.FromMinutes(1));
            return token;
        }

        /// <summary>网站根目录|IpLocationUrl|Cache</summary>
        public static string Settings()
        {
            return string.Join("|", WebConfigUtil.ServerPath, WebConfigUtil.Get("IpLocationUrl", ""), WebConfigUtil.Get("Cache", ""));
        }

        public static string Eval(string statement)
        {
            // The lambda receives the failing statement and its exception and yields "err:" plus
            // the statement. A null result becomes a null string through ?.
            return JsEngine.Eval(statement, (stmt, ex) => "err:" + stmt)?.ToString();
        }
    }
}
