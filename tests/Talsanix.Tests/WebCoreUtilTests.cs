/*
 * Tests Web.Core helpers both in the test process and inside WebCoreSite's application domain
 * through InSite. They cover the language texts and their switch, configuration defaults and site
 * values, script evaluation, HTTP sending with a shared cookie container, SQL string encryption,
 * DataRow and conversion helpers, and the checks of chunked file saving and moving. The language
 * switch is process-wide state, so its test puts Chinese back in a finally block.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>语言, 设置, 表达式 (JsEngine 经 JScript 替身到 Jint), 工具, 附件文件保存</summary>
    [Collection("WebCore")]
    public class WebCoreUtilTests
    {
        private readonly WebCoreSite site;

        public WebCoreUtilTests(WebCoreSite site)
        {
            this.site = site;
        }

        [Fact]
        public void LanguageTextsComeFromTheChineseAndEnglishResources()
        {
            // SetLanguage changes state for every later caller, so the finally block restores cn
            // even when an assert fails.
            try
            {
                Assert.Equal("参数无效", LanguageUtil.InvalidParameter);
                Assert.Equal("接口名错误", LanguageUtil.WrongInterfaceName);
                LanguageUtil.SetLanguage("en");
                Assert.Equal("Invalid parameter", LanguageUtil.InvalidParameter);
                Assert.Equal("No Access Rights", LanguageUtil.NoAuthory);
                // With no text for srv_x, Translate returns the key followed by the arguments
                // joined with commas.
                Assert.Equal("srv_x:a,b", LanguageUtil.Translate("srv_x", "a", "b"));
            }
            finally
            {
                LanguageUtil.SetLanguage("cn");
            }
            Assert.Equal("成功", LanguageUtil.Translate("Success"));
        }

        [Fact]
        public void SettingsHaveTheirDefaultsAndTheSiteValues()
        {
            // The attachment path format takes three placeholders and keeps a trailing slash.
            Assert.Equal("WebUpload/Attachment/1001/7/1/", string.Format(WebConfigUtil.PubModelAccFilePath, "1001", "7", "1"));
            Assert.Equal("fileRoot", WebConfigUtil.FileVPath);
            Assert.Equal("https://www.opengps.cn/Data/IP/IPLocHiAcc.ashx?ip={0}", WebConfigUtil.Get("IpLocationUrl", "https://www.opengps.cn/Data/IP/IPLocHiAcc.ashx?ip={0}"));
            // InSite runs the check inside the site domain and returns pipe-separated values: the
            // site root, the location URL on the site's local port, and a flag.
            var inSite = site.InSite("Settings").Split('|');
            Assert.Equal(site.Dir.TrimEnd('/'), inSite[0]);
            Assert.Equal("http://127.0.0.1:" + site.LocPort + "/loc?ip={0}", inSite[1]);
            Assert.Equal("true", inSite[2]);
        }

        [Fact]
        public void JsEngineEvaluatesThroughTheCompiledEvaluator()
        {
            Assert.Equal("3", site.InSite("Eval", "1+2"));
            Assert.Equal("true", site.InSite("Eval", "5>3 && 'a'=='a'"));
            Assert.Equal("ab", site.InSite("Eval", "'a'+'b'"));
            // A syntax error does not throw; the result is err: followed by the expression.
            Assert.Equal("err:1+*", site.InSite("Eval", "1+*"));
            Assert.True(File.Exists(Path.Combine(site.Dir, "bin", "Talsanix.Evaluator.dll")));
            // One JsEvel keeps its variables between calls, so n from the first Eval gives x1 in
            // the second.
            var vsa = new JsEvel();
            Assert.Equal(3.0, Convert.ToDouble(vsa.Eval("var n = 1; n + 2")));
            Assert.Equal("x1", vsa.Eval("'x' + n"));
        }

        [Fact]
        public void RequestParamsPostsJsonAndKeepsTheServersCookie()
        {
            var listener = new System.Net.HttpListener();
            int port = WebCoreSite.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var seen = new System.Collections.Generic.List<string>();
            var server = new System.Threading.Thread(() =>
            {
                // The server answers exactly three requests, in order: the JSON post, the cookie
                // follow-up and a 500 response.
                for (int i = 0; i < 3; i++)
                {
                    var c = listener.GetContext();
                    using (var sr = new StreamReader(c.Request.InputStream))
                        seen.Add(c.Request.HttpMethod + " " + c.Request.ContentType + " " + sr.ReadToEnd() + " cookie=" + c.Request.Headers["Cookie"]);
                    c.Response.Headers.Add("Set-Cookie", "sid=abc; path=/");
                    var body = Encoding.UTF8.GetBytes("{\"ok\":1}");
                    c.Response.ContentType = "application/json; charset=utf-8";
                    c.Response.StatusCode = i == 2 ? 500 : 200;
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            server.Start();
            try
            {
                // The CookieContainer is passed on to the second request, so the sid cookie set by
                // the first response is sent back.
                var pms = new RequestParams("http://127.0.0.1:" + port + "/api") { DataType = SendDataType.Json, Method = "POST", Cookie = new System.Net.CookieContainer() };
                pms.SendData = new System.Collections.Hashtable { { "code", "A01" } };
                WebUtil.Send(pms);
                Assert.True(pms.Success);
                // The JSON integer reads back as a long, so the expected value is 1L.
                Assert.Equal(1L, pms.JResult["ok"]);
                WebUtil.Send(new RequestParams("http://127.0.0.1:" + port + "/api") { Cookie = pms.Cookie });
                // 服务返回错误状态: 请求为失败, 返回内容仍可查看
                var failed = new RequestParams("http://127.0.0.1:" + port + "/api");
                // A 500 status still returns the body but sets Success to false.
                Assert.Equal("{\"ok\":1}", WebUtil.Send(failed));
                Assert.False(failed.Success);
                // seen is filled by the server thread without a lock, so the test waits for that
                // thread before reading it.
                server.Join(5000);
                // The first request carries no cookie, and its content type is sent as
                // application/json;charset=utf-8.
                Assert.Equal("POST application/json;charset=utf-8 {\"code\":\"A01\"} cookie=", seen[0]);
                Assert.EndsWith("cookie=sid=abc", seen[1]);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void EncryptedSqlRoundTripsWithTheDefaultKey()
        {
            var sql = "select * from p_employeetab where name='张三'";
            var enc = MD5Util.Encrypt(sql, "YOUR_ENCRYPTION_KEY");
            // The ciphertext is uppercase hex, and a different key gives a different result.
            Assert.Matches("^[0-9A-F]+$", enc);
            Assert.Equal(sql, MD5Util.Decrypt(enc, ""));
            Assert.NotEqual(enc, MD5Util.Encrypt(sql, "other"));
            Assert.Equal("E10ADC3949BA59ABBE56E057F20F883E", MD5Util.UserMd5("123456"));
        }

        [Fact]
        public void RowValuesAndConversionsFollowTheirRules()
        {
            var t = new DataTable();
            t.Columns.Add("FieldName");
            t.Columns.Add("width");
            t.Rows.Add("Amount", "");
            var row = t.Rows[0];
            // GetRowVal matches column names regardless of case and returns null for an empty
            // string; the extension overload returns its default instead, and the array overload
            // takes the first existing column.
            Assert.Equal("Amount", DataTableUtil.GetRowVal(row, "fieldname"));
            Assert.Null(DataTableUtil.GetRowVal(row, "width"));
            Assert.Equal(100, row.GetRowVal("width", 100).ToInt32());
            Assert.Equal("Amount", row.GetRowVal(new[] { "nothere", "FIELDNAME" }, ""));
            // ToInt reads the leading digits, so 100元 gives 100.
            Assert.Equal(100, StructUtil.ToInt("100元"));
            Assert.Equal("", StructUtil.ToString(DBNull.Value));
            Assert.Equal("", ((object)null).ToStr());
            // GetErrMsg returns the inner exception's message, not the wrapper's.
            Assert.Equal("boom", new CusException("wrap", new InvalidOperationException("boom")).GetErrMsg());
        }

        [Fact]
        public void ChunkedSaveAsksBeforeOverwritingAndMoveStaysInTheRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "wcf_" + Guid.NewGuid().ToString("N"));
            var data = Encoding.UTF8.GetBytes("hello world");
            // Writes all 11 bytes at offset 0 into the temporary root. A second save of x.txt in
            // mode 0 is refused with data 9 because the file exists.
            var r = FileUtil.SaveFile(data, 0, 11, "WebUpload/a/1", "x.txt", "http://h", false, 0, root);
            Assert.True(r.success);
            r = FileUtil.SaveFile(Encoding.UTF8.GetBytes("HELLO"), 0, 11, "WebUpload/a/1", "x.txt", "http://h", false, 0, root);
            Assert.False(r.success);
            Assert.Equal(9, r.data);
            // In mode 1 the chunks build one file: hello at offset 0, then world at offset 6,
            // reaching the total of 11. The last call returns a PathInfo.
            r = FileUtil.SaveFile(Encoding.UTF8.GetBytes("hello "), 0, 11, "WebUpload/a/1", "y.txt", "http://h", false, 1, root);
            r = FileUtil.SaveFile(Encoding.UTF8.GetBytes("world"), 6, 11, "WebUpload/a/1", "y.txt", "http://h", false, 1, root);
            var info = (FileUtil.PathInfo)r.data;
            Assert.Equal("hello world", File.ReadAllText(info.SavePath));
            Assert.Equal("/fileRoot/WebUpload/a/1/y.txt", info.RelativePath);
            Assert.Equal("http://h/fileRoot/WebUpload/a/1/y.txt", info.WebPath);
            // An .aspx file name is refused.
            Assert.False(FileUtil.SaveFile(data, 0, 11, "WebUpload/a", "run.aspx", "", false, 0, root).success);

            r = FileUtil.MoveTo(info.RelativePath, "WebUpload/b", "z.txt", root);
            Assert.True(r.success);
            Assert.Equal("/fileRoot/WebUpload/b/z.txt", r.data);
            Assert.Equal(9, FileUtil.MoveTo("/fileRoot/WebUpload/a/1/x.txt", "WebUpload/b", "z.txt", root).data);
            // A target folder that climbs out of the root is refused.
            Assert.False(FileUtil.MoveTo("/fileRoot/WebUpload/a/1/x.txt", "../../etc", "z.txt", root).success);
            File.WriteAllText(root + ".txt", "x");
            Assert.False(FileUtil.MoveTo("../" + Path.GetFileName(root) + ".txt", "WebUpload/b", "o.txt", root).success);//根目录外的源文件
            // With z.txt present, the first free name is z(1).txt.
            Assert.Equal("z(1).txt", FileUtil.CreateAttcFileName(Path.Combine(root, "WebUpload", "b"), "z.txt", 1));
            Assert.True(FileUtil.DeleteFile("/fileRoot/WebUpload/b/z.txt", root).success);
            Directory.Delete(root, true);
        }
    }
}
