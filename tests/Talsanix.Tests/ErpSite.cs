/*
 * Shared xUnit collection fixture that runs the ERP web site in its own ASP.NET application domain
 * against a SqlServerStandInHost database. Order matters: the schema scripts and then the seed
 * data go through Exec first. Next, the test binaries are copied into bin, the Api handlers and
 * Global.asax are copied, and Web.config is rewritten with this database's connection string. Only
 * after that is the host created. Tests then use Send, SendRaw, SignIn and InSite, which all call
 * the Runner proxy inside the site's domain, and Dispose shuts down the database and deletes the
 * folder.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Web.Hosting;
using Talsanix.Web.Core.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>
    /// ERP 测试网站: SQL Server 替身 + 产品的库结构 (Database/Schema) + 种子数据 (Data/seed.sql),
    /// 网站文件取自 site/ (Web.config 只换连接串, Global.asax 在应用启动时升级数据库并通知模块事件)
    /// </summary>
    public sealed class ErpSite : IDisposable
    {
        public readonly SqlServerStandInHost Db = new SqlServerStandInHost();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "erp_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Proxy to the Runner in the site's application domain; every request and InSite call goes
        /// through it.
        /// </summary>
        private readonly OutsideSite.Runner runner;

        public ErpSite() : this("")
        {
        }

        /// <summary>appSettings: 加进 Web.config 的 appSettings 的行 (如 SecureAttachmentDownload=1)</summary>
        internal ErpSite(string appSettings)
        {
            var root = OutsideSite.FindRoot();
            var scripts = Directory.GetFiles(Path.Combine(root, "003_TalsanixWebErpCore", "Database", "Schema"), "*.sql");
            // Ordinal sorting gives a fixed run order by file name, so a script that needs objects
            // from another must be named to sort after it.
            Array.Sort(scripts, StringComparer.Ordinal);
            foreach (var f in scripts) Exec(File.ReadAllText(f));
            // Seed data runs after the schema because it fills the tables the schema creates.
            Exec(File.ReadAllText(Path.Combine(root, "tests", "Talsanix.Tests", "Data", "seed.sql")));

            var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Only .dll and .so files are copied, so the site loads the same assemblies as the
                // tests, including this test assembly, which InSite needs.
                if (f.EndsWith(".dll") || f.EndsWith(".so")) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            }
            // JsEngine.Eval 第一次求值时把 Talsanix.Evaluator.dll 写进网站的 bin/, 网站因 bin/ 改动而重启 (这里的宿主随之失效): 先生成好
            new Microsoft.JScript.JScriptCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = Path.Combine(bin, "Talsanix.Evaluator.dll") },
                "class Evaluator { public function Eval(expr : String) : String { return eval(expr); } }");
            var site = Path.Combine(root, "site");
            Directory.CreateDirectory(Path.Combine(Dir, "Api"));
            foreach (var f in Directory.GetFiles(Path.Combine(site, "Api"))) File.Copy(f, Path.Combine(Dir, "Api", Path.GetFileName(f)));
            File.Copy(Path.Combine(site, "Global.asax"), Path.Combine(Dir, "Global.asax"));
            // The extra lines go just before the closing tag, so they join the existing section;
            // Web.config must contain </appSettings>.
            var config = File.ReadAllText(Path.Combine(site, "Web.config")).Replace("</appSettings>", appSettings + "</appSettings>");
            // Web.config must contain this connection text. Everything from it up to the next
            // double quote is replaced with this database's connection string.
            var start = config.IndexOf("Data Source=127.0.0.1,14330");
            var end = config.IndexOf('"', start);
            File.WriteAllText(Path.Combine(Dir, "Web.config"), config.Substring(0, start) + Db.ConnectionString + config.Substring(end));
            // Created only after bin, Api, Global.asax and Web.config are all in place, since a
            // later change under bin would restart the site.
            runner = (OutsideSite.Runner)ApplicationHost.CreateApplicationHost(typeof(OutsideSite.Runner), "/", Dir);
        }

        /// <summary>在替身上执行 T-SQL (脚本里的 GO 由替身分批)</summary>
        public object Exec(string sql)
        {
            using (var con = new SqlConnection(Db.ConnectionString))
            {
                con.Open();
                // ExecuteScalar returns the first column of the first row, which the tests compare
                // directly. The 120-second timeout gives long schema scripts room to finish.
                return new SqlCommand(sql, con) { CommandTimeout = 120 }.ExecuteScalar();
            }
        }

        /// <summary>请求 page?query (form 不为空时 POST 表单), 返回应答的 JSON</summary>
        public Hashtable Send(string page, string query, string form = null)
        {
            var text = runner.Send(page, query, form == null ? null : "application/x-www-form-urlencoded", form == null ? null : Encoding.UTF8.GetBytes(form));
            // A reply that is not JSON, such as an error page, is thrown with its full text so
            // that a failing test shows it.
            if (!text.StartsWith("{")) throw new InvalidOperationException(text);
            return (Hashtable)JSON.Decode(text);
        }

        /// <summary>请求 page?query, 请求体 body 的类型为 contentType (上传文件等), 返回应答原文</summary>
        public string SendRaw(string page, string query, string contentType = null, byte[] body = null)
        {
            return runner.Send(page, query, contentType, body);
        }

        /// <summary>以种子数据的用户登录, 返回令牌 (之后的请求带 token=...)</summary>
        public string SignIn(string user = "zhangsan", string pwd = "123456")
        {
            var r = Send("/Api/ModuleAjaxApi.ashx", "method=Login&LoginAccount=" + user + "&Pwd=" + pwd);
            // On failure the server's message becomes the assertion message.
            Assert.True((bool)r["success"], (string)r["msg"]);
            return (string)((Hashtable)r["data"])["Token"];
        }

        /// <summary>在网站的应用域里执行 type 的静态方法</summary>
        public string InSite(Type type, string method, params string[] args)
        {
            return runner.InSite(type.FullName, method, args);
        }

        public void Dispose()
        {
            Db.Dispose();
            // An IOException during cleanup is ignored so that locked leftover files do not fail
            // teardown.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tests marked [Collection("Erp")] share one ErpSite, created once and disposed after the last
    /// of them.
    /// </summary>
    [CollectionDefinition("Erp")]
    public class ErpCollection : ICollectionFixture<ErpSite>
    {
    }
}
