// 替身: 项目代码调用的外部 HTTP 服务 (本机 127.0.0.1, 端口由命令行给出). 一个程序, 按第一个参数选角色:
//   iploc    --port N --table 文件      IP 定位服务 (BaiduDituApi 所调的 opengps IPLocHiAcc), 见 IpLocation.cs
//   jmessage --port N --appkey K --secret S   极光 JMessage IM REST 服务 (用户注册, 发消息, 历史消息), 见 JMessage.cs
//   s3       --port N --access-key A --secret-key S --bucket B [--bucket B2] [--region R]   S3 对象存储 (MinIO), 见 S3.cs
//   jpush    --port N                   极光推送 JPush v3 (收下并记录推送), 见 JPush.cs
// 启动后在标准输出打印一行 "listening N", 直到进程被结束.
using System.Net;

namespace OutsideServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: OutsideServices iploc|jmessage|jpush|s3 --port N ...");
                return 2;
            }
            var opts = new Dictionary<string, List<string>>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                var key = args[i].TrimStart('-');
                if (!opts.ContainsKey(key)) opts[key] = new List<string>();
                opts[key].Add(args[i + 1]);
            }
            string Opt(string k, string def = null) => opts.TryGetValue(k, out var v) ? v[0] : def ?? throw new ArgumentException("missing --" + k);

            Func<HttpListenerContext, Task> handle;
            switch (args[0])
            {
                case "iploc": handle = new IpLocation(Opt("table")).Handle; break;
                case "jmessage": handle = new JMessage(Opt("appkey"), Opt("secret")).Handle; break;
                case "jpush": handle = new JPush().Handle; break;
                case "s3": handle = new S3(Opt("access-key"), Opt("secret-key"), opts["bucket"], Opt("region", "us-east-1")).Handle; break;
                default: Console.Error.WriteLine("unknown role " + args[0]); return 2;
            }
            var port = int.Parse(Opt("port"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening " + port);
            Console.Out.Flush();
            while (true)
            {
                var ctx = listener.GetContext();
                Task.Run(async () =>
                {
                    try { await handle(ctx); }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        try { ctx.Response.StatusCode = 500; } catch (InvalidOperationException) { }
                    }
                    finally { try { ctx.Response.Close(); } catch (Exception) { } }
                });
            }
        }

        public static async Task Write(HttpListenerResponse res, int status, string contentType, string body)
        {
            res.StatusCode = status;
            if (body == null) return;
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
        }

        public static async Task<byte[]> ReadBody(HttpListenerRequest req)
        {
            var ms = new MemoryStream();
            await req.InputStream.CopyToAsync(ms);
            return ms.ToArray();
        }
    }
}
