/*
 * Starts its own copy of the stub server, expecting the DLL to be built already. The test then
 * creates p_sysWebProLogTab and uses LogTabFound to record the table in DbTemplate's static cache
 * as present. It calls BaseImpl.DbLog and polls until the row arrives, then checks that the
 * columns carry the caller's user, the method, the elapsed time and the args.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Talsanix.Data.ADO.Template;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>SQL Server 替身 (stubs/SqlServer, 由 test.sh 先编译) 在本机空闲端口上的一个实例</summary>
    public class SqlServerStandIn : IDisposable
    {
        private readonly Process proc;
        public readonly string ConnectionString;

        public SqlServerStandIn()
        {
            // Walks up parent directories until one contains stubs/SqlServer.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer"))) dir = dir.Parent;
            var dll = Path.Combine(dir.FullName, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
            int port = WebCoreSite.FreePort();
            var data = Path.Combine(Path.GetTempPath(), "wclog_" + Guid.NewGuid().ToString("N") + ".sqlite");
            proc = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --data \"{2}\"", dll, port, data))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            var line = proc.StandardOutput.ReadLine();
            // If stdout closed without a line, the child's stderr text is compared instead, so the
            // failure message shows the error output.
            Assert.StartsWith("listening", line ?? proc.StandardError.ReadToEnd());
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=talsanix;User ID=sa;Password=x", port);
        }

        public void Dispose()
        {
            if (!proc.HasExited) proc.Kill();
        }
    }

    /// <summary>把日志表记为已存在 (DbTemplate 查到 p_sysWebProLogTab 后留下的状态)</summary>
    class LogTabFound : DbTemplate
    {
        /// <summary>
        /// Subclassing DbTemplate gives access to the static hasLogCache, which is keyed by the
        /// connection string's hash code; the entry records the table as found at the current time.
        /// </summary>
        public static void Mark(string conStr)
        {
            hasLogCache[conStr.GetHashCode()] = new CheckInfo { Has = true, CheckTime = DateTime.Now };
        }
    }

    /// <summary>日志: LoggerHandler.DbLog 写入 p_sysWebProLogTab</summary>
    public class WebCoreLogTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn server;

        public WebCoreLogTests(SqlServerStandIn server)
        {
            this.server = server;
        }

        [Fact]
        public void DbLogWritesARowWithTheCallersUser()
        {
            var db = new DbTemplate(server.ConnectionString, "System.Data.SqlClient");
            db.ExecuteNonQuery(@"CREATE TABLE [dbo].[p_sysWebProLogTab](
	[id] [bigint] PRIMARY KEY IDENTITY(1,1) NOT NULL, [level] varchar(10), [className] varchar(100), [operatorId] varchar(100),
	[operatorName] varchar(100), [dllcoId] varchar(100) NULL, [passTime] decimal(18,2) NULL, [method] varchar(100) NULL,
	[args] text NULL, [msg] text NULL, [happenTime] datetime not NULL default getdate())");
            // The mark is set only after the table exists, so DbLog writes into a real table.
            LogTabFound.Mark(server.ConnectionString);

            var impl = new BaseImpl { user = new LoginUserInfo { UserId = "u9", UserName = "李四" }, dbOperator = db };
            // The args are passed with single quotes, and the test expects them stored with double
            // quotes.
            impl.DbLog(db, "warn", "dll1", "GetModuleData", "{'moduleid':'1001'}", 1234.5, "执行函数:GetModuleData,耗时1234.5毫秒");

            System.Data.DataTable rows = null;
            // Up to 200 polls at 100 ms allow the row to arrive after DbLog has returned.
            for (int i = 0; i < 200 && (rows == null || rows.Rows.Count == 0); i++)
            {
                Thread.Sleep(100);
                rows = db.ExecuteDataTable("select level,className,operatorId,operatorName,dllcoId,passTime,method,args,msg from p_sysWebProLogTab");
            }
            Assert.Equal(1, rows.Rows.Count);
            var r = rows.Rows[0];
            Assert.Equal("warn", r["level"]);
            Assert.Equal("BP_8", r["className"]);
            Assert.Equal("u9", r["operatorId"]);
            Assert.Equal("李四", r["operatorName"]);
            Assert.Equal("GetModuleData", r["method"]);
            // passTime is decimal(18,2), so it is converted to decimal before 1234.5 is compared.
            Assert.Equal(1234.5m, Convert.ToDecimal(r["passTime"]));
            Assert.Equal("{\"moduleid\":\"1001\"}", r["args"]);
        }
    }
}
