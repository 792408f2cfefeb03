// SQL Server 替身 (stand-in for Microsoft SQL Server): 本项目的代码经 System.Data.SqlClient (Mono 6.8, TDS 7.4) 访问 SQL Server,
// 这里没有 SQL Server, 于是用这个小服务代替: 在 127.0.0.1 上说 TDS (按 MS-TDS 协议自己写的, 不加密),
// 数据存在 SQLite 文件 (Microsoft.Data.Sqlite), T-SQL 由 ScriptDom 解析, 过程部分自己执行, 查询翻译成 SQLite 的 SQL.
//
// 启动:  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port 14330 --data /path/db.sqlite [--init schema.sql ...] [--verbose]
//   --init  启动前把 T-SQL 脚本 (可含 GO 分隔的批) 在库上执行一遍, 出错打印到 stderr (不中止)
//   --exec  只执行 --init 的脚本后退出 (不监听)
// 连接串:  Data Source=127.0.0.1,14330;Initial Catalog=任意;User ID=任意;Password=任意
// 启动完成后在 stdout 打印一行 "listening 127.0.0.1:PORT".
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static bool Verbose;

        public static int Main(string[] args)
        {
            int port = 14330; string data = null; bool execOnly = false;
            var inits = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--data": data = args[++i]; break;
                    case "--init": inits.Add(args[++i]); break;
                    case "--exec": execOnly = true; break;
                    case "--verbose": Verbose = true; break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            if (data == null) { Console.Error.WriteLine("usage: SqlServerStandIn --port N --data file.sqlite [--init script.sql] [--exec] [--verbose]"); return 2; }
            SQLitePCL.Batteries_V2.Init();
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            int errors = 0;
            foreach (var file in inits)
            {
                using var s = new Session(data);
                var outp = new ConsoleOut(file);
                s.RunBatch(File.ReadAllText(file), outp);
                errors += outp.Errors;
            }
            if (execOnly) return errors > 0 ? 1 : 0;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                var c = listener.AcceptTcpClient();
                c.NoDelay = true;
                var conn = new TdsConn(c, data);
                new Thread(conn.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>--init 脚本的输出: 错误与消息打到 stderr</summary>
    class ConsoleOut : IOut
    {
        readonly string file;
        public int Errors;
        public ConsoleOut(string f) { file = f; }
        public void Result(Rs rs) { }
        public void Done(bool inProc, long count, bool counted, int cmd = 0xC1) { }
        public void Error(TsqlError e) { Errors++; Console.Error.WriteLine($"{file}: Msg {e.Number}, Level {e.Severity}: {e.Message}"); }
        public void Info(string msg, int number = 0) { if (Program.Verbose) Console.Error.WriteLine(file + ": " + msg); }
        public void Tran(int kind, long id) { }
    }
}
