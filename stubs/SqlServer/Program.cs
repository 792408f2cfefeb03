// SQL Server 替身 (stand-in for Microsoft SQL Server): 本项目的代码经 System.Data.SqlClient (Mono 6.8, TDS 7.4) 访问 SQL Server,
// 这里没有 SQL Server, 于是用这个小服务代替: 在 127.0.0.1 上说 TDS (按 MS-TDS 协议自己写的, 不加密),
// 数据存在 SQLite 文件 (Microsoft.Data.Sqlite), T-SQL 由 ScriptDom 解析, 过程部分自己执行, 查询翻译成 SQLite 的 SQL.
//
// 启动:  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port 14330 --data /path/db.sqlite [--init schema.sql ...] [--verbose]
//   --init  启动前把 T-SQL 脚本 (可含 GO 分隔的批) 在库上执行一遍, 出错打印到 stderr (不中止)
//   --exec  只执行 --init 的脚本后退出 (不监听)
// 连接串:  Data Source=127.0.0.1,14330;Initial Catalog=任意;User ID=任意;Password=任意
// 启动完成后在 stdout 打印一行 "listening 127.0.0.1:PORT".
//
// 协议: PRELOGIN (回答不支持加密), LOGIN7, SQL 批, RPC (sp_executesql; 存储过程调用含输出参数与返回值;
//   SqlCommandBuilder.DeriveParameters 发的 sp_procedure_params_100_managed), 事务管理请求 (SqlTransaction, TransactionScope),
//   注意信号 (Cancel), 连接池复位, SqlBulkCopy (insert bulk + BULK LOAD, sp_tablecollations_100, SET FMTONLY).
// 令牌: COLMETADATA ROW DONE/DONEINPROC/DONEPROC RETURNSTATUS RETURNVALUE ERROR INFO ENVCHANGE LOGINACK;
//   错误号: 2627/2601 重复键, 515 非空, 547 约束, 208 无此对象, 207 无此列, 2714 已存在, 2812 无此过程, 201 缺参数, 245/241 转换,
//   8134 除零, 1205 锁超时, 102 语法, 50000 RAISERROR, THROW 自带号.
// 类型: int bigint smallint tinyint bit decimal/numeric float real money datetime datetime2 date time (n)char (n)varchar(max)
//   text ntext uniqueidentifier binary varbinary(max) image (xml/sql_variant 当作 nvarchar(max)).
// T-SQL: SELECT (TOP n / TOP (n), DISTINCT, OFFSET/FETCH, 窗口函数 OVER, CTE 含递归, UNION/EXCEPT/INTERSECT, 子查询,
//   只返回一行的 CROSS/OUTER APPLY, FOR XML PATH('') 字符串拼接, SELECT INTO #t, SELECT @x = ..., @s = @s + 列 的逐行累加),
//   INSERT (VALUES 多行, SELECT, EXEC, DEFAULT VALUES, OUTPUT inserted.. [INTO @t]), UPDATE/DELETE (FROM/JOIN, TOP, OUTPUT),
//   DECLARE (变量, 表变量), SET, IF/ELSE, WHILE/BREAK/CONTINUE, BEGIN..END, RETURN, TRY/CATCH, RAISERROR, THROW, PRINT,
//   BEGIN/COMMIT/ROLLBACK/SAVE TRAN, SET NOCOUNT/XACT_ABORT/PARSEONLY/FMTONLY (其它 SET 接受不作用), EXEC proc/EXEC(@sql)/sp_executesql,
//   游标 (DECLARE/OPEN/FETCH/CLOSE/DEALLOCATE), CREATE/ALTER/DROP TABLE/VIEW/PROCEDURE/FUNCTION(标量)/INDEX, ALTER TABLE ADD/DROP COLUMN,
//   TRUNCATE, sp_rename, sp_getapplock (接受), 表提示 (NOLOCK 等) 接受不作用; 函数 ISNULL COALESCE NULLIF IIF CASE GETDATE SYSDATETIME
//   GETUTCDATE NEWID DATEADD DATEDIFF DATEPART DATENAME YEAR MONTH DAY EOMONTH CONVERT (日期样式) CAST TRY_CONVERT CHARINDEX PATINDEX
//   LEN DATALENGTH LEFT RIGHT SUBSTRING REPLACE STUFF LTRIM RTRIM TRIM UPPER LOWER QUOTENAME SPACE REPLICATE REVERSE STR FORMAT CONCAT
//   ABS ROUND CEILING FLOOR POWER SQRT SIGN ISNUMERIC ISDATE CHECKSUM HASHBYTES STRING_AGG STRING_SPLIT SCOPE_IDENTITY @@IDENTITY
//   @@ROWCOUNT @@ERROR @@TRANCOUNT @@FETCH_STATUS IDENT_CURRENT OBJECT_ID OBJECT_NAME COL_LENGTH COLUMNPROPERTY OBJECTPROPERTY
//   ERROR_MESSAGE() 等; 目录 sysobjects syscolumns systypes sysindexes sys.objects/tables/views/procedures/columns/types/indexes/
//   sql_modules INFORMATION_SCHEMA.TABLES/COLUMNS/ROUTINES/VIEWS (来自 SQLite 自己的目录).
// 语义: + 对字符串是连接; 字符串比较不区分大小写 (文本列 COLLATE NOCASE); 显式 COLLATE Chinese_PRC_* 按拼音 (GB2312) 排序;
//   身份列 = INTEGER PRIMARY KEY AUTOINCREMENT (种子可设, 步长固定为 1); #临时表与表变量只在本连接可见; 事务用 SQLite 的 BEGIN IMMEDIATE.
// 不支持: MERGE, PIVOT/UNPIVOT, 返回多行的 APPLY, 表值函数 (STRING_SPLIT 除外), 触发器 (存下但不触发), CHECK 约束 (不检查; 外键在建表时声明的会检查, 547),
//   计算列, 序列, 全文检索, 分布式事务, 游标变量, GOTO, WAITFOR TIME (接受不等待; WAITFOR DELAY 会等), 用户定义类型, ALTER COLUMN (接受, 不改类型),
//   多个数据库 (Initial Catalog 与 库名.dbo.表 都落在同一个 SQLite 文件), 比较时忽略尾部空格, 默认排序按拼音.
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
