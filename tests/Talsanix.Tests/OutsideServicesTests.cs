/*
 * Integration fixture and tests for code that calls outside services. OutsideStandIn starts one
 * role of the OutsideServices program on a free local port through dotnet, building it first if
 * its dll is missing, and waits until it reports that it is listening. OutsideSite starts three of
 * these (IP location with a small CSV table, messaging, and S3), writes a web.config that points
 * the site's settings at their URLs, copies the Api handlers, and hosts the site in its own
 * ASP.NET application domain through Runner and a custom SimpleWorkerRequest. Tests sign in inside
 * that domain and call handlers through Send. The message history test first posts messages to the
 * messaging service directly over HTTP. The MinIO checks run entirely inside the site's domain
 * through OutsideInSite.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Storage;
using Talsanix.Web.Core.Util.safety;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>stubs/OutsideServices 的一个角色 (iploc, jmessage, s3), 在本机空闲端口上启动</summary>
    public sealed class OutsideStandIn : IDisposable
    {
        /// <summary>
        /// The port is chosen before the process starts and passed on its command line, so Url is
        /// valid as soon as the constructor returns.
        /// </summary>
        public readonly int Port = WebCoreSite.FreePort();
        private readonly Process proc;

        public OutsideStandIn(string role, string args)
        {
            var stub = Path.Combine(OutsideSite.FindRoot(), "stubs", "OutsideServices");
            var dll = Path.Combine(stub, "bin", "Debug", "net10.0", "OutsideServices.dll");
            // Builds only when the dll is missing, and waits for the build to finish; an existing
            // build is reused as it is.
            if (!File.Exists(dll)) Process.Start(new ProcessStartInfo("dotnet", "build \"" + stub + "\"") { UseShellExecute = false }).WaitForExit();
            // Command line: the dll path, the role, --port with the chosen port, then the role's
            // own arguments.
            proc = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} --port {2} {3}", dll, role, Port, args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Blocks until the first output line. null means the process ended without writing;
            // any first line other than "listening..." counts as a failed start, and the error
            // output goes into the exception.
            var line = proc.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening")) throw new InvalidOperationException(role + " did not start: " + proc.StandardError.ReadToEnd());
            // Reads the error output in the background and discards it, so the child process does
            // not stall on a full error pipe.
            proc.ErrorDataReceived += (o, e) => { };
            proc.BeginErrorReadLine();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits up to 5 seconds; an
            // InvalidOperationException, such as for a process already gone, is ignored.
            try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// 测试网站: web.config 把外部地址指向本机的替身, 接口 (.ashx) 与 UEditor 的 config.json 取自 site/Api
    /// </summary>
    public sealed class OutsideSite : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "os_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Started in the constructor and disposed together in Dispose.
        /// </summary>
        public readonly OutsideStandIn IpLoc, IM, S3;
        private readonly Runner runner;

        public OutsideSite()
        {
            var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (f.EndsWith(".dll") || f.EndsWith(".so")) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            }
            // A header comment line, then two address ranges with province, city, longitude and
            // latitude. The IP location test relies on one of its addresses being inside the first
            // range and the other being in neither.
            var table = Path.Combine(Dir, "iploc.csv");
            File.WriteAllText(table, "# 起始,结束,省,市,经度,纬度\n1.2.0.0,1.2.255.255,浙江省,杭州市,120.15,30.28\n203.0.113.0,203.0.113.255,上海市,上海市,121.47,31.23\n");
            IpLoc = new OutsideStandIn("iploc", "--table \"" + table + "\"");
            // The key and secret given here must match the jpappkey/jpsecret and Minio values in
            // WebConfig, so the site and the services agree on credentials.
            IM = new OutsideStandIn("jmessage", "--appkey testappkey --secret testsecret");
            S3 = new OutsideStandIn("s3", "--access-key minioadmin --secret-key minio-secret --bucket talsanix");
            Directory.CreateDirectory(Path.Combine(Dir, "Api"));
            foreach (var f in Directory.GetFiles(Path.Combine(FindRoot(), "site", "Api")))
            {
                File.Copy(f, Path.Combine(Dir, "Api", Path.GetFileName(f)));
            }
            // Replaces only the {iploc}, {im} and {s3} markers; the {0} in IpLocationUrl is left
            // for the site to fill in with the queried IP.
            File.WriteAllText(Path.Combine(Dir, "web.config"), WebConfig.Replace("{iploc}", IpLoc.Url).Replace("{im}", IM.Url).Replace("{s3}", S3.Url));
            // Created only after bin, Api and web.config are in place.
            runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", Dir);
        }

        internal static string FindRoot()
        {
            // Walks up the parent folders from the test output folder until one contains
            // Talsanix.slnx.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Talsanix.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return root;
        }

        /// <summary>请求 page?query (body 不为空时 POST), 返回应答的 JSON</summary>
        public Hashtable Send(string page, string query, string contentType = null, byte[] body = null)
        {
            var text = runner.Send(page, query, contentType, body);
            // A reply that is not JSON is thrown with its full text so the failing test shows it.
            if (!text.StartsWith("{")) throw new InvalidOperationException(text);
            return (Hashtable)JSON.Decode(text);
        }

        /// <summary>在网站的应用域里执行 type 的静态方法</summary>
        public string InSite(Type type, string method, params string[] args)
        {
            return runner.InSite(type.FullName, method, args);
        }

        /// <summary>
        /// The {iploc}, {im} and {s3} markers are filled in by the constructor. AttachmentStorage
        /// set to Minio sends attachment code to the S3 service, and maxRequestLength is in
        /// kilobytes.
        /// </summary>
        const string WebConfig = @"<?xml version=""1.0""?>
<configuration>
  <appSettings>
    <add key=""IpLocationUrl"" value=""{iploc}/Data/IP/IPLocHiAcc.ashx?ip={0}"" />
    <add key=""jpappkey"" value=""testappkey"" />
    <add key=""jpsecret"" value=""testsecret"" />
    <add key=""JMessageApiUrl"" value=""{im}"" />
    <add key=""JMessageReportUrl"" value=""{im}"" />
    <add key=""AttachmentStorage"" value=""Minio"" />
    <add key=""MinioEndpoint"" value=""{s3}"" />
    <add key=""MinioAccessKey"" value=""minioadmin"" />
    <add key=""MinioSecretKey"" value=""minio-secret"" />
    <add key=""MinioBucket"" value=""talsanix"" />
    <add key=""MinioPublicBaseUrl"" value=""{s3}/talsanix"" />
  </appSettings>
  <system.web>
    <compilation debug=""true"" />
    <httpRuntime maxRequestLength=""10240"" />
  </system.web>
</configuration>";

        public void Dispose()
        {
            IpLoc.Dispose();
            IM.Dispose();
            S3.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Derives from MarshalByRefObject, so the test domain holds a proxy and every call runs
        /// inside the site's domain.
        /// </summary>
        public class Runner : MarshalByRefObject
        {
            public string Send(string page, string query, string contentType, byte[] body)
            {
                var output = new StringWriter();
                // The leading slash is trimmed here and added back by Request for its path
                // overrides.
                var wr = new Request(page.TrimStart('/'), query, output, contentType, body);
                HttpRuntime.ProcessRequest(wr);
                // Waits up to 20 seconds for EndOfRequest; after a timeout it returns whatever had
                // been written so far.
                wr.Done.WaitOne(20000);
                return output.ToString();
            }

            public string InSite(string type, string method, string[] args)
            {
                // Looks the type up by full name from within this assembly, so test types defined
                // here are found. Arguments go in as strings and the method must return a string.
                return (string)Type.GetType(type).GetMethod(method).Invoke(null, args);
            }

            public override object InitializeLifetimeService()
            {
                // A null lease keeps the proxy alive for the whole run instead of letting it
                // expire between calls.
                return null;
            }
        }

        /// <summary>GET, 或带请求体的 POST</summary>
        class Request : SimpleWorkerRequest
        {
            /// <summary>
            /// Set in EndOfRequest so that Send knows processing has ended, since
            /// HttpRuntime.ProcessRequest can finish the request asynchronously.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            private readonly string contentType;
            private readonly byte[] body;
            private readonly string page;

            public Request(string page, string query, TextWriter output, string contentType, byte[] body) : base(page, query, output)
            {
                this.page = "/" + page;
                this.contentType = contentType;
                this.body = body;
            }

            //页面在子目录 (Api/) 时, Mono 的 SimpleWorkerRequest 会把第一级目录当成页面
            public override string GetUriPath()
            {
                return page;
            }

            public override string GetFilePath()
            {
                return page;
            }

            public override string GetPathInfo()
            {
                // An empty PathInfo makes the runtime treat the whole path as the file path.
                return "";
            }

            public override string GetHttpVerbName()
            {
                // POST exactly when a body is given.
                return body == null ? "GET" : "POST";
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Content-Type and Content-Length are reported only for a POST; every other header
                // comes from the base class.
                if (body != null && index == HeaderContentType) return contentType;
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                // The whole body is handed over in advance, so the runtime does not ask to read
                // more of it.
                return body != null;
            }

            //Mono 的 SimpleWorkerRequest 不发送 TransmitFile/WriteFile 的文件内容
            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                var b = File.ReadAllBytes(filename);
                SendResponseFromMemory(b, b.Length);
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                // Signalled after the base call, so the waiting Send reads output that is already
                // complete.
                Done.Set();
            }
        }
    }

    /// <summary>
    /// Tests marked [Collection("Outside")] share one OutsideSite and its three services.
    /// </summary>
    [CollectionDefinition("Outside")]
    public class OutsideCollection : ICollectionFixture<OutsideSite>
    {
    }

    /// <summary>IP 定位, IM, UEditor 后台, MinIO/S3 客户端: 经项目代码到 stubs/OutsideServices 的替身</summary>
    [Collection("Outside")]
    public class OutsideServicesTests
    {
        private readonly OutsideSite site;

        public OutsideServicesTests(OutsideSite site)
        {
            this.site = site;
        }

        private string SignIn()
        {
            // A new random first argument on each call, with the user "wang", signed in inside the
            // site's domain; returns the token.
            return site.InSite(typeof(WebCoreInSite), "SignIn", Guid.NewGuid().ToString("N"), "wang");
        }

        [Fact]
        public void IpLocationAnswersFromTheStandInTable()
        {
            var token = SignIn();
            // The address lies in the first CSV range. The reply's data is itself a JSON string,
            // so it is decoded a second time.
            var r = site.Send("/Api/BaiduDituApi.ashx", "method=GetWeizhi&ip=1.2.3.4&token=" + token);
            Assert.True((bool)r["success"]);
            var loc = (Hashtable)JSON.Decode((string)r["data"]);
            Assert.Equal(true, loc["success"]);
            Assert.Equal("杭州市", loc["city"]);
            Assert.Equal("1.2.3.4", loc["ip"]);

            r = site.Send("/Api/BaiduDituApi.ashx", "method=GetWeizhi&ip=8.8.8.8&token=" + token);
            // An address in no range: only the inner success flag is checked, and it must be
            // false.
            Assert.Equal(false, ((Hashtable)JSON.Decode((string)r["data"]))["success"]);
        }

        [Fact]
        public void IMInfoSignsForTheWebClientAndHistoryComesFromTheService()
        {
            var token = SignIn();
            var r = site.Send("/Api/IMApi.ashx", "method=GetIMInfo&token=" + token);
            Assert.True((bool)r["success"], r["msg"] as string);
            var info = (Hashtable)r["data"];
            Assert.Equal("7", info["username"]);
            // The expected signature is the MD5 of appkey, timestamp, random_str and key in this
            // order, using the timestamp and random string from the reply itself.
            Assert.Equal(MD5Util.StringToMD5Hash(string.Format("appkey=testappkey&timestamp={0}&random_str={1}&key=testsecret", info["timestamp"], info["random_str"])), info["signature"]);
            //再次取: 用户已注册也成功
            Assert.True((bool)site.Send("/Api/IMApi.ashx", "method=GetIMInfo&token=" + token)["success"]);

            // A window from one minute before to one minute after the sends, in the format
            // GetHisMessage is given.
            var begin = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss");
            // Each entry is "from,to,text". The expected history keeps only the two messages
            // between 7 and lisi, in the order sent, and not the third.
            foreach (var m in new[] { "7,lisi,你好", "lisi,7,收到", "zhangsan,lisi,开会" })
            {
                var p = m.Split(',');
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // Basic authentication with the app key and secret, posting straight to the
                    // messaging service without going through the site.
                    wc.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("testappkey:testsecret"));
                    wc.Headers["Content-Type"] = "application/json";
                    wc.UploadString(site.IM.Url + "/v1/messages", JSON.Encode(new Hashtable { { "version", 1 }, { "target_type", "single" }, { "from_type", "admin" },
                        { "from_id", p[0] }, { "target_id", p[1] }, { "msg_type", "text" }, { "msg_body", new Hashtable { { "text", p[2] } } } }));
                }
            }
            var end = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss");
            r = site.Send("/Api/IMApi.ashx", string.Format("method=GetHisMessage&usercode=zhangsan&begin={0}&end={1}&token={2}", begin, end, token));
            Assert.True((bool)r["success"], r["msg"] as string);
            Assert.Equal(2, Convert.ToInt32(r["tot"]));
            var texts = ((ArrayList)r["data"]).Cast<Hashtable>().Select(m => (string)((Hashtable)m["msg_body"])["text"]);
            Assert.Equal(new[] { "你好", "收到" }, texts);
        }

        private Hashtable Upload(string action, string token, string fileName, byte[] data)
        {
            // A random boundary so it cannot appear in the file bytes.
            var boundary = "----os" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            // A single part named upfile carrying the file name; the tail line closes the
            // multipart body.
            var head = Encoding.UTF8.GetBytes(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"upfile\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, fileName));
            var tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);
            return site.Send("/Api/UEditorHandler.ashx", "action=" + action + "&token=" + token, "multipart/form-data; boundary=" + boundary, body.ToArray());
        }

        [Fact]
        public void UEditorGivesConfigSavesAcceptedUploadsRefusesOthersAndListsThem()
        {
            // Without a token even the config action is refused.
            Assert.Equal("没有访问权限", site.Send("/Api/UEditorHandler.ashx", "action=config")["msg"]);
            var token = SignIn();
            Assert.Equal("uploadimage", site.Send("/Api/UEditorHandler.ashx", "action=config&token=" + token)["imageActionName"]);

            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            // Uploaded under a non-ASCII name, which must come back unchanged as original.
            var r = Upload("uploadimage", token, "图1.png", png);
            Assert.Equal("SUCCESS", r["state"]);
            Assert.Equal("图1.png", r["original"]);
            var url = (string)r["url"];
            // A folder of eight digits and a file name of nineteen digits, with the original
            // extension kept.
            Assert.Matches(@"^/WebUpload/ueditor/image/\d{8}/\d{13}\d{6}\.png$", url);
            // The bytes saved under the site folder must equal the bytes sent.
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(site.Dir, url.TrimStart('/'))));

            // Same content, but the .exe extension must be refused.
            Assert.Equal("不允许的文件格式", Upload("uploadimage", token, "run.exe", png)["state"]);
            // A 2,048,001-byte body with an allowed extension must be refused for its size.
            Assert.Equal("文件大小超出限制", Upload("uploadimage", token, "big.png", new byte[2048001])["state"]);

            r = site.Send("/Api/UEditorHandler.ashx", "action=uploadscrawl&token=" + token, "application/x-www-form-urlencoded",
                Encoding.ASCII.GetBytes("upfile=" + Uri.EscapeDataString(Convert.ToBase64String(png))));
            Assert.Equal("SUCCESS", r["state"]);
            Assert.Equal("scrawl.png", r["original"]);

            r = site.Send("/Api/UEditorHandler.ashx", "action=listimage&start=1&size=5&token=" + token);
            Assert.Equal("SUCCESS", r["state"]);
            // Two images are expected in total, the accepted upload and the scrawl; with start=1
            // the list skips one and holds the other.
            Assert.Equal(2L, Convert.ToInt64(r["total"]));
            Assert.Single((ArrayList)r["list"]);
        }

        [Fact]
        public void MinioClientPutsGetsCopiesAndDeletesOnTheS3StandIn()
        {
            // Expected in order: the object exists after upload, its downloaded text, the copy
            // exists, the original is gone after delete, a key never uploaded does not exist, and
            // downloading the deleted key fails with 404.
            Assert.Equal("True|附件 abc|True|False|False|404", site.InSite(typeof(OutsideInSite), "MinioRoundTrip"));
        }
    }

    /// <summary>在测试网站的应用域里执行 (设置取自网站的 web.config)</summary>
    public static class OutsideInSite
    {
        public static string MinioRoundTrip()
        {
            MinioStorageConfig cfg;
            string msg;
            // Returns the configuration message instead of a result when the settings cannot be
            // built.
            if (!MinioStorageConfig.TryCreate(out cfg, out msg) || cfg == null) return "config: " + msg;
            var client = new MinioS3Client(cfg);
            var key = "attc/2026/报告 1.txt";
            var src = Path.GetTempFileName();
            var dst = Path.GetTempFileName();
            File.WriteAllText(src, "附件 abc");
            var results = new System.Collections.Generic.List<object>();
            for (int i = 0; i < 3; i++) client.PutObject(key, src);//每次上传都要释放应答, 否则第三次等到超时
            results.Add(client.ObjectExists(key));
            client.DownloadObject(key, dst);
            results.Add(File.ReadAllText(dst));
            client.CopyObject(key, "attc/copy/报告 1.txt");
            results.Add(client.ObjectExists("attc/copy/报告 1.txt"));
            client.DeleteObject(key);
            results.Add(client.ObjectExists(key));
            // Deleting a key that was never uploaded is expected not to throw.
            client.DeleteObject("attc/none.txt");
            results.Add(client.ObjectExists("attc/none.txt"));
            try
            {
                client.DownloadObject(key, dst);
                results.Add("downloaded");
            }
            catch (InvalidOperationException ex)
            {
                // Only a message containing the 404 status text becomes "404"; any other message
                // is returned whole so a mismatch shows its cause.
                results.Add(ex.Message.Contains("状态码：404") ? "404" : ex.Message);
            }
            File.Delete(src);
            File.Delete(dst);
            return string.Join("|", results);
        }
    }
}
