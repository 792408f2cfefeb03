/*
 * Finds the repository root by walking up from the test output directory to the folder that holds
 * Talsanix.slnx. If the stub project's DLL is absent it builds it with dotnet, then starts the DLL
 * as a child process on a free loopback port with a new temporary SQLite file. The constructor
 * waits for the child's first stdout line and fails unless it begins with "listening", so
 * ConnectionString is set only after the server reports it is up. Dispose stops the process and
 * removes the data file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Talsanix.Tests
{
    /// <summary>测试用: 启动 stubs/SqlServer 的 SQL Server 替身 (需要时先 dotnet build), 每个实例一个新的 SQLite 库文件</summary>
    public sealed class SqlServerStandInHost : IDisposable
    {
        private readonly Process proc;
        public string ConnectionString { get; private set; }
        public string DataFile { get; private set; }

        public SqlServerStandInHost()
        {
            // GetDirectoryName of a root path returns null, which ends the upward search and
            // triggers the exception below.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "Talsanix.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            if (root == null) throw new InvalidOperationException("repository root not found");
            var stub = Path.Combine(root, "stubs", "SqlServer");
            var dll = Path.Combine(stub, "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
            if (!File.Exists(dll)) Run("dotnet", "build \"" + stub + "\"");
            // Port 0 lets the OS assign a free port; the listener is released at once so the child
            // can bind that number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            DataFile = Path.Combine(Path.GetTempPath(), "mssql_" + Guid.NewGuid().ToString("N") + ".sqlite");
            proc = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --data \"" + DataFile + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            var line = proc.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening")) throw new InvalidOperationException("stand-in did not start: " + proc.StandardError.ReadToEnd());
            // Reading stderr in the background keeps the redirected pipe drained, so a child that
            // writes a lot of error output does not block on a full pipe.
            proc.ErrorDataReceived += (s, e) => { };
            proc.BeginErrorReadLine();
            ConnectionString = "Data Source=127.0.0.1," + port + ";Database=talsanix;User ID=sa;Password=sa;Connect Timeout=10";
        }

        private static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " failed");
            }
        }

        public void Dispose()
        {
            try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(5000); } catch (InvalidOperationException) { }
            // The -wal and -shm names are SQLite's side files for the same database file.
            foreach (var f in new[] { DataFile, DataFile + "-wal", DataFile + "-shm" })
                if (File.Exists(f)) File.Delete(f);
        }
    }
}
