// SQL Server 替身: 一个客户端会话 — 自己执行 T-SQL 的过程部分 (DECLARE/SET/IF/WHILE/TRY..CATCH/EXEC/事务/游标),
// 查询与数据修改经 Gen 翻译后在该会话自己的 SQLite 连接上执行 (#临时表即 SQLite 的 temp 表, 只在本会话可见).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs one client session of a SQL Server imitation. Procedural T-SQL is executed by walking
    /// the ScriptDom tree in-process, while queries and data changes are translated by Gen and run
    /// on the session's own SQLite connection. Unlike SQL Server, every catalog name lands in the
    /// same SQLite file, and procedures, functions and triggers are kept only as source text in
    /// main.__tsql_procs. Error numbers, @@ globals and transaction requests are modelled closely
    /// enough for SqlClient, but several statements are accepted without the effect SQL Server
    /// gives them.
    /// </summary>
    public class Var { public SqlT Type; public object Value; }

    /// <summary>一个作用域: 批或存储过程</summary>
    public class Frame
    {
        public Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> TVars = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>过程/动态 SQL 里建的 #临时表, 其结束时删除</summary>
        public List<string> TempTables = new();
        public bool InProc;
        public object ScopeIdentity;
        public object ReturnValue;
        public string ProcName = "";

        public object GetVar(string name)
        {
            if (Vars.TryGetValue(name, out var v)) return v.Value;
            throw new TsqlError(137, 15, $"Must declare the scalar variable \"{name}\".", true);
        }
        public SqlT TypeOfVar(string name) => Vars.TryGetValue(name, out var v) ? v.Type : null;
        public string TableVar(string name)
        {
            if (TVars.TryGetValue(name, out var t)) return t;
            throw new TsqlError(1087, 15, $"Must declare the table variable \"{name}\".", true);
        }
    }

    enum Flow { Normal, Break, Continue, Return }

    public partial class Session : IDisposable
    {
        public SqliteConnection Db;
        public string Database = "master";
        public int TranCount;
        long tranId = 0x100;
        readonly HashSet<string> savepoints = new(StringComparer.OrdinalIgnoreCase);
        public bool NoCount, XactAbort, ParseOnly, FmtOnly;
        string bulkTable;
        public long RowCount;
        public int LastError;
        public object Identity;
        TsqlError curErr;
        int tryDepth, nest;
        int tvSeq;
        IOut o;
        public TsqlError FuncError;
        readonly Dictionary<string, Cursor> cursors = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, TSqlFragment> procCache = new();
        readonly Dictionary<string, bool> identCache = new(StringComparer.OrdinalIgnoreCase);
        public static int SchemaVersion;
        int seenSchema;

        class Cursor { public SelectStatement Select; public Rs Rows; public int Pos; public Frame Frame; }

        public Session(string dataFile)
        {
            Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataFile, Pooling = false }.ToString());
            Db.Open();
            // "名称" 只当标识符: 关掉 SQLite 把找不到的双引号名当字符串的旧行为 (SQLITE_DBCONFIG_DQS_DML/DDL)
            raw.sqlite3_db_config(Db.Handle, 1013, 0, out int _);
            raw.sqlite3_db_config(Db.Handle, 1014, 0, out int _);
            Exec("PRAGMA busy_timeout = 15000");
            Exec("PRAGMA journal_mode = WAL");
            Exec("PRAGMA case_sensitive_like = OFF");
            Exec("PRAGMA foreign_keys = ON");
            Exec("CREATE TABLE IF NOT EXISTS main.__tsql_procs (name TEXT PRIMARY KEY COLLATE NOCASE, type TEXT, definition TEXT, crdate TEXT)");
            Functions.Register(this);
            Catalog.CreateViews(this);
        }

        public void Dispose()
        {
            try { if (TranCount > 0) Exec("ROLLBACK"); } catch { }
            Db.Dispose();
        }

        /// <summary>连接池复用时 (RESETCONNECTION): 回滚, 删临时表, 恢复选项</summary>
        public void Reset(IOut w)
        {
            if (TranCount > 0) { try { Exec("ROLLBACK"); } catch { } TranCount = 0; savepoints.Clear(); }
            var temps = Query("SELECT name FROM temp.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'", null).Rows.Select(r => (string)r[0]).ToList();
            foreach (var t in temps) Exec("DROP TABLE temp." + Gen.Q(t));
            NoCount = XactAbort = ParseOnly = FmtOnly = false; cursors.Clear(); Identity = null; bulkTable = null;
        }

        // ---------- SQLite 执行 ----------
        public void Exec(string sql) { using var c = Db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

        /// <summary>执行一条 SQLite 语句, 读出全部行; 列类型来自列声明 (保留了 T-SQL 类型), 否则看值</summary>
        public Rs Query(string sql, Dictionary<string, object> pars, IList<SqlT> staticTypes = null)
        {
            if (Program.Verbose) Console.Error.WriteLine("  [sqlite] " + sql + (pars != null && pars.Count > 0 ? "  -- " + string.Join(", ", pars.Select(p => p.Key + "=" + Val.Str(p.Value))) : ""));
            var h = Db.Handle;
            FuncError = null;
            int rc = raw.sqlite3_prepare_v2(h, sql, out sqlite3_stmt st);
            if (rc != raw.SQLITE_OK) { st?.Dispose(); throw SqliteErr(raw.sqlite3_errmsg(h).utf8_to_string()); }
            using (st)
            {
                int np = raw.sqlite3_bind_parameter_count(st);
                for (int i = 1; i <= np; i++)
                {
                    var name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                    object v = null;
                    pars?.TryGetValue(name, out v);
                    switch (v)
                    {
                        case null: raw.sqlite3_bind_null(st, i); break;
                        case long l: raw.sqlite3_bind_int64(st, i, l); break;
                        case double d: raw.sqlite3_bind_double(st, i, d); break;
                        case byte[] b: raw.sqlite3_bind_blob(st, i, b); break;
                        default: raw.sqlite3_bind_text(st, i, Val.Str(v)); break;
                    }
                }
                var rs = new Rs();
                int n = raw.sqlite3_column_count(st);
                var decl = new SqlT[n];
                for (int i = 0; i < n; i++)
                {
                    rs.Names.Add(raw.sqlite3_column_name(st, i).utf8_to_string());
                    var dt = raw.sqlite3_column_decltype(st, i).utf8_to_string();
                    decl[i] = (staticTypes != null && i < staticTypes.Count ? staticTypes[i] : null) ?? SqlT.Parse(dt);
                    if (string.Equals(dt, "INTEGER", StringComparison.OrdinalIgnoreCase) && (staticTypes == null || i >= staticTypes.Count || staticTypes[i] == null))
                    {
                        var tbl = raw.sqlite3_column_table_name(st, i).utf8_to_string();
                        if (tbl != null) decl[i] = IdentityType(tbl, raw.sqlite3_column_origin_name(st, i).utf8_to_string()) ?? decl[i];
                    }
                }
                while (true)
                {
                    rc = raw.sqlite3_step(st);
                    if (rc == raw.SQLITE_DONE) break;
                    if (rc != raw.SQLITE_ROW)
                    {
                        var msg = raw.sqlite3_errmsg(h).utf8_to_string();
                        if (FuncError != null) { var fe = FuncError; FuncError = null; throw fe; }
                        throw SqliteErr(msg);
                    }
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        switch (raw.sqlite3_column_type(st, i))
                        {
                            case raw.SQLITE_INTEGER: row[i] = raw.sqlite3_column_int64(st, i); break;
                            case raw.SQLITE_FLOAT: row[i] = raw.sqlite3_column_double(st, i); break;
                            case raw.SQLITE_TEXT: row[i] = raw.sqlite3_column_text(st, i).utf8_to_string(); break;
                            case raw.SQLITE_BLOB: row[i] = raw.sqlite3_column_blob(st, i).ToArray(); break;
                            default: row[i] = null; break;
                        }
                    }
                    rs.Rows.Add(row);
                }
                RowChanges = raw.sqlite3_changes(h);
                for (int i = 0; i < n; i++) rs.Types.Add(decl[i] ?? InferType(rs, i));
                if (TranCount > 0 && raw.sqlite3_get_autocommit(h) != 0) TranCount = 0;
                return rs;
            }
        }
        public long RowChanges;

        static readonly Regex DateRe = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

        static SqlT InferType(Rs rs, int i)
        {
            bool anyD = false, anyS = false, anyB = false, big = false, anyI = false; int maxLen = 1;
            foreach (var r in rs.Rows)
            {
                switch (r[i])
                {
                    case long l: anyI = true; if (l > int.MaxValue || l < int.MinValue) big = true; break;
                    case double: anyD = true; break;
                    case string s: anyS = true; maxLen = Math.Max(maxLen, s.Length); break;
                    case byte[]: anyB = true; break;
                }
            }
            if (anyS && !anyI && !anyD && !anyB && rs.Rows.All(r => r[i] == null || r[i] is string ds && ds.Length == 23 && DateRe.IsMatch(ds))) return SqlT.Of("datetime");
            if (anyS) return SqlT.Of("nvarchar", maxLen > 4000 ? -1 : 4000);
            if (anyB) return SqlT.Of("varbinary", -1);
            if (anyD) return SqlT.Of("float");
            if (anyI && big) return SqlT.Of("bigint");
            return SqlT.Of("int");
        }

        TsqlError SqliteErr(string msg)
        {
            if (Program.Verbose) Console.Error.WriteLine("  [sqlite error] " + msg);
            Match m;
            if ((m = Regex.Match(msg, @"UNIQUE constraint failed: ([^.\s]+)\.(.+)$")).Success)
            {
                var tbl = m.Groups[1].Value;
                var cols = m.Groups[2].Value.Split(", ").Select(c => c.Contains('.') ? c.Substring(c.LastIndexOf('.') + 1) : c).ToArray();
                bool uniqueIndex = Query("SELECT 1 FROM sqlite_master WHERE type='index' AND tbl_name = @t AND sql LIKE 'CREATE UNIQUE INDEX%'", new() { ["@t"] = tbl }).Rows.Count > 0
                    && !IsPkCols(tbl, cols);
                // The constraint and index names in these messages are built from the table name
                // (PK_table, IX_table), whereas SQL Server reports the real name of the violated
                // constraint or index.
                return uniqueIndex
                    ? new TsqlError(2601, 14, $"Cannot insert duplicate key row in object 'dbo.{tbl}' with unique index 'IX_{tbl}'. The duplicate key value is ({string.Join(", ", cols)}).")
                    : new TsqlError(2627, 14, $"Violation of PRIMARY KEY constraint 'PK_{tbl}'. Cannot insert duplicate key in object 'dbo.{tbl}'. The duplicate key value is ({string.Join(", ", cols)}).");
            }
            if ((m = Regex.Match(msg, @"NOT NULL constraint failed: ([^.\s]+)\.(\S+)")).Success)
                return new TsqlError(515, 16, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{Database}.dbo.{m.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
            if ((m = Regex.Match(msg, @"no such table: (?:\w+\.)?(.+)$")).Success) return new TsqlError(208, 16, $"Invalid object name '{m.Groups[1].Value}'.", true);
            if ((m = Regex.Match(msg, @"no such column: ""?(?:[^""\s]*\.)?([^""\s]+)")).Success) return new TsqlError(207, 16, $"Invalid column name '{m.Groups[1].Value}'.", true);
            if ((m = Regex.Match(msg, @"table \S+ has no column named (\S+)")).Success) return new TsqlError(207, 16, $"Invalid column name '{m.Groups[1].Value}'.", true);
            if (msg.Contains("do not have the same number of result columns")) return new TsqlError(205, 16, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.", true);
            if (msg.Contains("datatype mismatch")) return new TsqlError(8115, 16, "Arithmetic overflow or type mismatch (stand-in): " + msg);
            if ((m = Regex.Match(msg, @"no such function: (?:tsql_)?(\w+)")).Success) return new TsqlError(195, 15, $"'{m.Groups[1].Value}' is not a recognized built-in function name.", true);
            if ((m = Regex.Match(msg, @"(?:table|view|index) (\S+) already exists")).Success) return new TsqlError(2714, 16, $"There is already an object named '{m.Groups[1].Value.Trim('"')}' in the database.", true);
            if ((m = Regex.Match(msg, @"ambiguous column name: (.+)$")).Success) return new TsqlError(209, 16, $"Ambiguous column name '{m.Groups[1].Value}'.", true);
            if ((m = Regex.Match(msg, @"duplicate column name: (.+)$")).Success) return new TsqlError(2705, 16, $"Column names in each table must be unique. Column name '{m.Groups[1].Value}' is specified more than once.", true);
            if (msg.Contains("FOREIGN KEY")) return new TsqlError(547, 16, "The statement conflicted with a FOREIGN KEY constraint.");
            if (msg.Contains("CHECK constraint")) return new TsqlError(547, 16, "The statement conflicted with a CHECK constraint.");
            // A lock that is still busy after the 15-second busy_timeout is reported as deadlock
            // 1205. SQL Server instead waits as long as LOCK_TIMEOUT allows, with no limit by
            // default, and reports a lock timeout as 1222.
            if (msg.Contains("database is locked") || msg.Contains("database table is locked")) return new TsqlError(1205, 13, "Transaction (Process ID) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", true);
            if (msg.Contains("syntax error")) return new TsqlError(102, 15, "Incorrect syntax (stand-in): " + msg, true);
            // Any SQLite message not matched above becomes error 50000, the number SQL Server uses
            // for RAISERROR with a message string, instead of a specific engine error.
            return new TsqlError(50000, 16, msg, true);
        }

        bool IsPkCols(string tbl, string[] cols)
        {
            var pk = Query("SELECT name FROM pragma_table_info(@t) WHERE pk > 0", new() { ["@t"] = tbl }).Rows.Select(r => (string)r[0]).ToList();
            return pk.Count == cols.Length && pk.All(p => cols.Contains(p, StringComparer.OrdinalIgnoreCase));
        }

        // ---------- 入口 ----------
        static TSqlFragment Parse(string sql, out IList<ParseError> errors)
        {
            var p = new TSql160Parser(true, SqlEngineType.All);
            return p.Parse(new StringReader(sql), out errors);
        }

        public void RunBatch(string sql, IOut w, Frame frame = null)
        {
            o = w;
            var tree = Parse(sql, out var errs);
            if (errs.Count > 0)
            {
                var e = errs[0];
                w.Error(new TsqlError(102, 15, $"Incorrect syntax near line {e.Line}: {e.Message}") { Line = e.Line });
                return;
            }
            var script = (TSqlScript)tree;
            foreach (var batch in script.Batches)
            {
                var f = frame ?? new Frame();
                try { ExecList(batch.Statements, f); }
                catch (TsqlError e) { Report(e); }
                catch (Exception ex) { Console.Error.WriteLine("stand-in internal error: " + ex); Report(new TsqlError(50000, 16, "SQL Server stand-in internal error: " + ex.Message)); }
                finally { if (frame == null) DropTableVars(f); }
            }
        }

        void Report(TsqlError e)
        {
            LastError = e.Number;
            if (XactAbort && TranCount > 0) RollbackAll();
            o.Error(e);
        }

        void DropTableVars(Frame f)
        {
            foreach (var t in f.TVars.Values.Concat(f.TempTables)) { try { Exec("DROP TABLE IF EXISTS temp." + Gen.Q(t)); } catch { } }
            f.TVars.Clear(); f.TempTables.Clear();
        }

        Flow ExecList(IList<TSqlStatement> list, Frame f)
        {
            foreach (var st in list)
            {
                if (ParseOnly && st is not PredicateSetStatement) continue;
                if (FmtOnly && st is not (PredicateSetStatement or SelectStatement)) continue;
                Flow fl;
                try { fl = Exec(st, f); LastError = 0; }
                catch (Exception ex)
                {
                    var e = ex as TsqlError;
                    if (e == null && ex is SqliteException se) e = SqliteErr(se.Message);
                    if (e == null) { Console.Error.WriteLine("stand-in internal error: " + ex); e = new TsqlError(50000, 16, "SQL Server stand-in internal error: " + ex.Message, true); }
                    LastError = e.Number;
                    if (e.Proc == "" && f.ProcName != "") e.Proc = f.ProcName;
                    if (tryDepth > 0 || e.AbortBatch || XactAbort) { if (e == ex) throw; throw e; }
                    o.Error(e);
                    continue;
                }
                if (fl != Flow.Normal) return fl;
            }
            return Flow.Normal;
        }

        void Done(Frame f, long count, bool counted = true, int cmd = 0xC1) => o.Done(f.InProc, count, counted && !NoCount, cmd);

        // ---------- 表达式求值 ----------
        public object Eval(ScalarExpression e, Frame f)
        {
            switch (e)
            {
                case null: return null;
                case IntegerLiteral il: return long.TryParse(il.Value, out var l) ? (object)l : double.Parse(il.Value, CultureInfo.InvariantCulture);
                case StringLiteral sl: return sl.Value;
                case NullLiteral: return null;
                case VariableReference v: return f.GetVar(v.Name);
            }
            var fv = FastEval(e, f);
            if (fv != NoFast) return fv;
            var g = new Gen(this, f);
            var sql = "SELECT " + g.Expr(e);
            var rs = Query(sql, g.Pars);
            return rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
        }

        bool Cond(BooleanExpression b, Frame f)
        {
            int fr = FastCond(b, f);
            if (fr >= 0) return fr == 1;
            var g = new Gen(this, f);
            var rs = Query("SELECT CASE WHEN " + g.Bool(b) + " THEN 1 ELSE 0 END", g.Pars);
            return rs.Rows.Count > 0 && Equals(rs.Rows[0][0], 1L);
        }

        public object Global(string name, Frame f) => name.ToLowerInvariant() switch
        {
            "@@identity" => Identity,
            "@@rowcount" => RowCount,
            "@@error" => (long)LastError,
            "@@trancount" => (long)TranCount,
            "@@fetch_status" => (long)fetchStatus,
            "@@spid" => 51L,
            "@@version" => "Microsoft SQL Server 2012 (Talsanix stand-in over SQLite)",
            "@@servername" => "TALSANIX",
            "@@servicename" => "MSSQLSERVER",
            "@@datefirst" => 7L,
            "@@language" => "us_english",
            "@@nestlevel" => (long)nest,
            "@@procid" => 0L,
            "@@max_precision" => 38L,
            "@@lock_timeout" => -1L,
            "@@options" => 5496L,
            "@@dbts" => 1L,
            _ => throw new TsqlError(137, 15, $"Must declare the scalar variable \"{name}\".", true)
        };
        int fetchStatus = -1;

        public object ErrorInfo(string fn)
        {
            if (curErr == null) return null;
            return fn switch
            {
                "error_message" => curErr.Message,
                "error_number" => (long)curErr.Number,
                "error_severity" => (long)curErr.Severity,
                "error_state" => (long)curErr.State,
                "error_line" => (long)curErr.Line,
                _ => curErr.Proc
            };
        }

        void SetVar(Frame f, string name, object v)
        {
            if (!f.Vars.TryGetValue(name, out var var)) throw new TsqlError(137, 15, $"Must declare the scalar variable \"{name}\".", true);
            var.Value = Val.To(v, var.Type);
        }

        // ---------- 语句 ----------
        Flow Exec(TSqlStatement st, Frame f)
        {
            switch (st)
            {
                case SelectStatement sel: DoSelect(sel, f); return Flow.Normal;
                case InsertStatement ins: DoInsert(ins, f); return Flow.Normal;
                case UpdateStatement up: DoUpdate(up, f); return Flow.Normal;
                case DeleteStatement del: DoDelete(del, f); return Flow.Normal;
                case DeclareVariableStatement dv:
                    foreach (var d in dv.Declarations)
                    {
                        var t = SqlT.From(d.DataType);
                        if (d.DataType is SqlDataTypeReference { SqlDataTypeOption: SqlDataTypeOption.Cursor }) t = SqlT.Of("nvarchar", -1);
                        f.Vars[d.VariableName.Value] = new Var { Type = t, Value = d.Value != null ? Val.To(Eval(d.Value, f), t) : null };
                    }
                    return Flow.Normal;
                case DeclareTableVariableStatement dt:
                    {
                        var name = "__tv" + (++tvSeq) + "_" + dt.Body.VariableName.Value.TrimStart('@');
                        Exec("DROP TABLE IF EXISTS temp." + Gen.Q(name));
                        CreateTable(name, dt.Body.Definition, f, true);
                        f.TVars[dt.Body.VariableName.Value] = name;
                        return Flow.Normal;
                    }
                case SetVariableStatement sv:
                    {
                        if (sv.CursorDefinition != null) throw new TsqlError(40000, 16, "Cursor variables are not supported by the stand-in.");
                        object v = Eval(sv.Expression, f);
                        var name = sv.Variable.Name;
                        if (sv.AssignmentKind != AssignmentKind.Equals)
                        {
                            var cur = f.GetVar(name);
                            v = Functions.Arith(sv.AssignmentKind switch { AssignmentKind.AddEquals => '+', AssignmentKind.SubtractEquals => '-', AssignmentKind.MultiplyEquals => '*', AssignmentKind.DivideEquals => '/', _ => '%' }, cur, v);
                        }
                        SetVar(f, name, v);
                        RowCount = 1;
                        return Flow.Normal;
                    }
                case IfStatement ifs:
                    if (Cond(ifs.Predicate, f)) return Exec(ifs.ThenStatement, f);
                    return ifs.ElseStatement != null ? Exec(ifs.ElseStatement, f) : Flow.Normal;
                case WhileStatement ws:
                    while (Cond(ws.Predicate, f))
                    {
                        var fl = Exec(ws.Statement, f);
                        if (fl == Flow.Break) break;
                        if (fl == Flow.Return) return fl;
                    }
                    return Flow.Normal;
                case BeginEndBlockStatement be: return ExecList(be.StatementList.Statements, f);
                case BreakStatement: return Flow.Break;
                case ContinueStatement: return Flow.Continue;
                case ReturnStatement rs:
                    f.ReturnValue = rs.Expression != null ? Eval(rs.Expression, f) : null;
                    return Flow.Return;
                case TryCatchStatement tc:
                    {
                        tryDepth++;
                        try
                        {
                            try { return ExecList(tc.TryStatements.Statements, f); }
                            finally { tryDepth--; }
                        }
                        catch (TsqlError e)
                        {
                            var saved = curErr;
                            curErr = e;
                            if (e.Proc == "" && f.ProcName != "") e.Proc = f.ProcName;
                            try { return ExecList(tc.CatchStatements.Statements, f); }
                            finally { curErr = saved; }
                        }
                    }
                case RaiseErrorStatement re: DoRaiserror(re, f); return Flow.Normal;
                case ThrowStatement th:
                    if (th.ErrorNumber == null)
                    {
                        if (curErr == null) throw new TsqlError(10704, 16, "To rethrow an error, a THROW statement must be used inside a CATCH block.", true);
                        curErr.AbortBatch = true;
                        throw curErr;
                    }
                    throw new TsqlError(Convert.ToInt32(Eval(th.ErrorNumber, f)), 16, Val.Str(Eval(th.Message, f)), true) { State = Convert.ToInt32(Eval(th.State, f)), Proc = f.ProcName };
                case PrintStatement ps: o.Info(Val.Str(Eval(ps.Expression, f)) ?? ""); return Flow.Normal;
                case BeginTransactionStatement: BeginTran(); return Flow.Normal;
                case CommitTransactionStatement:
                    if (TranCount == 0) throw new TsqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    CommitTran(); return Flow.Normal;
                case RollbackTransactionStatement rb:
                    {
                        if (TranCount == 0) throw new TsqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        var sp = rb.Name?.Value;
                        // A name that is not a known savepoint rolls back the whole transaction.
                        // SQL Server accepts only a savepoint or the outermost transaction name,
                        // and raises an error for any other name.
                        if (sp != null && savepoints.Contains(sp)) Exec("ROLLBACK TO " + Gen.Q(sp));
                        else RollbackAll();
                        return Flow.Normal;
                    }
                case SaveTransactionStatement sv2:
                    // SAVE TRANSACTION outside a transaction opens one here, where SQL Server
                    // raises error 628.
                    if (TranCount == 0) BeginTran();
                    savepoints.Add(sv2.Name.Value); Exec("SAVEPOINT " + Gen.Q(sv2.Name.Value)); return Flow.Normal;
                case ExecuteStatement ex: DoExec(ex, f); return Flow.Normal;
                case PredicateSetStatement pss:
                    if ((pss.Options & SetOptions.NoCount) != 0) NoCount = pss.IsOn;
                    if ((pss.Options & SetOptions.XactAbort) != 0) XactAbort = pss.IsOn;
                    if ((pss.Options & SetOptions.ParseOnly) != 0) ParseOnly = pss.IsOn;
                    if ((pss.Options & SetOptions.FmtOnly) != 0) FmtOnly = pss.IsOn;
                    return Flow.Normal;
                // These statements are accepted but have no effect. SET ROWCOUNT does not limit
                // rows, SET IDENTITY_INSERT does not change identity handling, and the isolation
                // level does not change locking. USE only records the name in Database, while all
                // data stays in the one SQLite file.
                case SetTransactionIsolationLevelStatement: case SetIdentityInsertStatement: case UseStatement:
                case SetRowCountStatement: case SetCommandStatement: case SetOnOffStatement: case LabelStatement: case SetErrorLevelStatement:
                case CreateSchemaStatement: case CreateTypeStatement: case UpdateStatisticsStatement: case CheckpointStatement: case DbccStatement:
                case EnableDisableTriggerStatement: case GrantStatement: case DenyStatement: case RevokeStatement:
                    if (st is UseStatement us) Database = us.DatabaseName.Value;
                    return Flow.Normal;
                case InsertBulkStatement ib: bulkTable = new Gen(this, f).TableName(ib.To); return Flow.Normal;
                case WaitForStatement wf:
                    if (wf.WaitForOption == WaitForOption.Delay && TimeSpan.TryParse(Val.Str(Eval(wf.Parameter, f)), CultureInfo.InvariantCulture, out var delay))
                        Thread.Sleep(delay < TimeSpan.FromMinutes(5) ? delay : TimeSpan.FromMinutes(5));
                    return Flow.Normal;
                case CreateTableStatement ct:
                    {
                        var name = new Gen(this, f).TableName(ct.SchemaObjectName);
                        CreateTable(name, ct.Definition, f, name.StartsWith('#'));
                        if (name.StartsWith('#') && f.InProc) f.TempTables.Add(name);
                        return Flow.Normal;
                    }
                case AlterTableAddTableElementStatement at: AlterAdd(at, f); return Flow.Normal;
                case AlterTableDropTableElementStatement ad:
                    foreach (var el in ad.AlterTableDropTableElements)
                        if (el.TableElementType == TableElementType.Column)
                            Exec("ALTER TABLE " + Gen.Q(new Gen(this, f).TableName(ad.SchemaObjectName)) + " DROP COLUMN " + Gen.Q(el.Name.Value));
                    SchemaChanged(); return Flow.Normal;
                // ALTER COLUMN and constraint enable or disable statements leave the table
                // unchanged; in SQL Server they change the column's type or nullability, or the
                // constraint's state.
                case AlterTableStatement: return Flow.Normal; // ALTER COLUMN, 约束开关: SQLite 不分类型, 接受
                case DropTableStatement drt:
                    foreach (var obj in drt.Objects)
                    {
                        var name = new Gen(this, f).TableName(obj);
                        if (!drt.IsIfExists && ObjectType(name) == null) throw new TsqlError(3701, 11, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
                        Exec("DROP TABLE IF EXISTS " + Gen.Q(name));
                    }
                    SchemaChanged(); return Flow.Normal;
                case DropViewStatement dvw:
                    foreach (var obj in dvw.Objects)
                    {
                        var name = obj.BaseIdentifier.Value;
                        if (!dvw.IsIfExists && ObjectType(name) == null) throw new TsqlError(3701, 11, $"Cannot drop the view '{name}', because it does not exist or you do not have permission.");
                        Exec("DROP VIEW IF EXISTS " + Gen.Q(name));
                    }
                    SchemaChanged(); return Flow.Normal;
                case DropProcedureStatement dp:
                    foreach (var obj in dp.Objects)
                    {
                        var name = obj.BaseIdentifier.Value;
                        if (!dp.IsIfExists && ObjectType(name) == null) throw new TsqlError(3701, 11, $"Cannot drop the procedure '{name}', because it does not exist or you do not have permission.");
                        Query("DELETE FROM main.__tsql_procs WHERE name = @n", new() { ["@n"] = name });
                    }
                    return Flow.Normal;
                case DropFunctionStatement df:
                    // DROP FUNCTION and DROP TRIGGER succeed silently when the object is missing.
                    // Without IF EXISTS, SQL Server raises 3701.
                    foreach (var obj in df.Objects) Query("DELETE FROM main.__tsql_procs WHERE name = @n", new() { ["@n"] = obj.BaseIdentifier.Value });
                    return Flow.Normal;
                case DropTriggerStatement dtr:
                    foreach (var obj in dtr.Objects) Query("DELETE FROM main.__tsql_procs WHERE name = @n", new() { ["@n"] = obj.BaseIdentifier.Value });
                    return Flow.Normal;
                case DropIndexStatement di:
                    foreach (var c in di.DropIndexClauses)
                    {
                        string ix = c is DropIndexClause dc ? dc.Index.Value : ((BackwardsCompatibleDropIndexClause)c).Index.ChildIdentifier.Value;
                        string tbl = c is DropIndexClause dc2 ? dc2.Object.BaseIdentifier.Value : ((BackwardsCompatibleDropIndexClause)c).Index.BaseIdentifier.Value;
                        // No error is raised when the index does not exist, unlike SQL Server.
                        Exec("DROP INDEX IF EXISTS " + Gen.Q(ix));
                        Exec("DROP INDEX IF EXISTS " + Gen.Q(tbl + "$" + ix));
                    }
                    return Flow.Normal;
                case CreateIndexStatement ci: CreateIndex(ci, f); return Flow.Normal;
                case TruncateTableStatement tt:
                    {
                        var name = new Gen(this, f).TableName(tt.TableName);
                        Exec("DELETE FROM " + Gen.Q(name));
                        try { Query("DELETE FROM " + (name.StartsWith('#') ? "temp" : "main") + ".sqlite_sequence WHERE name = @n", new() { ["@n"] = name }); } catch { }
                        return Flow.Normal;
                    }
                case ViewStatementBody vb: CreateView(vb, f); return Flow.Normal;
                case ProcedureStatementBody pb: SaveModule(pb.ProcedureReference.Name.BaseIdentifier.Value, "P", st, pb is AlterProcedureStatement || st is CreateOrAlterProcedureStatement); return Flow.Normal;
                case FunctionStatementBody fb: SaveModule(fb.Name.BaseIdentifier.Value, "FN", st, fb is AlterFunctionStatement || st is CreateOrAlterFunctionStatement); return Flow.Normal;
                // The trigger text is saved but never fires on INSERT, UPDATE or DELETE.
                case TriggerStatementBody tb: SaveModule(tb.Name.BaseIdentifier.Value, "TR", st, tb is AlterTriggerStatement || st is CreateOrAlterTriggerStatement); o.Info("Trigger stored; the stand-in does not fire triggers."); return Flow.Normal;
                case DeclareCursorStatement dc3: cursors[dc3.Name.Value] = new Cursor { Select = dc3.CursorDefinition.Select, Frame = f }; return Flow.Normal;
                case OpenCursorStatement oc:
                    {
                        var c = GetCursor(oc.Cursor);
                        var g = new Gen(this, f);
                        var q = c.Select.QueryExpression;
                        c.Rows = Query(g.With(c.Select.WithCtesAndXmlNamespaces) + g.Query(q), g.Pars); c.Pos = 0;
                        return Flow.Normal;
                    }
                case FetchCursorStatement fc:
                    {
                        var c = GetCursor(fc.Cursor);
                        var kind = fc.FetchType?.Orientation ?? FetchOrientation.Next;
                        // RELATIVE and ABSOLUTE orientations fall into the default case and act
                        // like NEXT, ignoring their offset. SQL Server moves the cursor by the
                        // given amount.
                        int pos = kind switch { FetchOrientation.First => 0, FetchOrientation.Last => c.Rows.Rows.Count - 1, FetchOrientation.Prior => c.Pos - 2, _ => c.Pos };
                        // Fetching from a closed cursor only sets @@FETCH_STATUS to -1, where SQL
                        // Server raises a "cursor is not open" error.
                        if (c.Rows == null || pos < 0 || pos >= c.Rows.Rows.Count) { fetchStatus = -1; c.Pos = Math.Max(0, Math.Min(pos, c.Rows?.Rows.Count ?? 0)); return Flow.Normal; }
                        var row = c.Rows.Rows[pos]; c.Pos = pos + 1; fetchStatus = 0;
                        for (int i = 0; i < fc.IntoVariables.Count && i < row.Length; i++) SetVar(f, fc.IntoVariables[i].Name, row[i]);
                        return Flow.Normal;
                    }
                case CloseCursorStatement cc: GetCursor(cc.Cursor).Rows = null; return Flow.Normal;
                // Deallocating an unknown cursor is ignored here, while SQL Server raises 16916.
                case DeallocateCursorStatement dac: cursors.Remove(dac.Cursor.Name.Value); return Flow.Normal;
                case GoToStatement: throw new TsqlError(40000, 16, "GOTO is not supported by the stand-in.", true);
            }
            throw new TsqlError(40000, 16, "The stand-in does not support the statement " + st.GetType().Name + ".", true);
        }

        Cursor GetCursor(CursorId id)
        {
            if (cursors.TryGetValue(id.Name.Value, out var c)) return c;
            throw new TsqlError(16916, 16, $"A cursor with the name '{id.Name.Value}' does not exist.");
        }

        void DoRaiserror(RaiseErrorStatement re, Frame f)
        {
            var first = Eval(re.FirstParameter, f);
            int sev = Convert.ToInt32(Eval(re.SecondParameter, f));
            int state = Convert.ToInt32(Eval(re.ThirdParameter, f));
            var args = re.OptionalParameters.Select(p => Eval(p, f)).ToList();
            int num = 50000; string msg;
            // A numeric message id yields the text "Error N"; SQL Server looks the message up in
            // sys.messages.
            if (first is long ln) { num = (int)ln; msg = $"Error {ln}"; }
            else msg = Functions.Printf(Val.Str(first), args);
            if (sev <= 10) { o.Info(msg, num); return; }
            throw new TsqlError(num, sev, msg) { State = state, Proc = f.ProcName };
        }

        // ---------- 事务 ----------
        public void BeginTran()
        {
            if (TranCount == 0)
            {
                // BEGIN IMMEDIATE takes the write lock for the whole SQLite database, so
                // transactions on other connections wait for one another. SQL Server locks at row,
                // page or table level.
                Exec("BEGIN IMMEDIATE");
                tranId++;
                o?.Tran(8, tranId);
            }
            TranCount++;
        }
        public void CommitTran()
        {
            if (--TranCount == 0) { Exec("COMMIT"); savepoints.Clear(); o?.Tran(9, tranId); }
        }
        public void RollbackAll()
        {
            if (TranCount > 0) { try { Exec("ROLLBACK"); } catch { } o?.Tran(10, tranId); }
            TranCount = 0; savepoints.Clear();
        }

        /// <summary>事务管理请求 (SqlTransaction / TransactionScope)</summary>
        public void TranRequest(TdsReader r, IOut w)
        {
            o = w;
            r.SkipAllHeaders();
            int type = r.U16();
            if (Program.Verbose) Console.Error.WriteLine("[tm] request " + type + " trancount " + TranCount);
            try
            {
                switch (type)
                {
                    case 5: r.B(); BeginTran(); break;
                    case 7:
                        {
                            r.BVarchar(); int flags = r.End ? 0 : r.B();
                            if (TranCount > 0) { TranCount = 1; CommitTran(); }
                            if ((flags & 1) != 0) { if (!r.End) r.B(); BeginTran(); }
                            break;
                        }
                    case 8:
                        {
                            var name = r.BVarchar(); int flags = r.End ? 0 : r.B();
                            if (name != "" && savepoints.Contains(name)) Exec("ROLLBACK TO " + Gen.Q(name));
                            else RollbackAll();
                            if ((flags & 1) != 0) { if (!r.End) r.B(); BeginTran(); }
                            break;
                        }
                    case 9: { var name = r.BVarchar(); savepoints.Add(name); Exec("SAVEPOINT " + Gen.Q(name)); break; }
                    default: throw new TsqlError(8509, 16, "Distributed transactions are not supported by the stand-in.");
                }
            }
            catch (TsqlError e) { w.Error(e); }
            catch (SqliteException e) { w.Error(SqliteErr(e.Message)); }
        }

        /// <summary>SqlBulkCopy: 先发 "insert bulk 表 (...)", 再发这批数据</summary>
        public void BulkLoad(TdsReader r, TdsWriter w)
        {
            o = w;
            long n = 0;
            try
            {
                if (bulkTable == null) throw new TsqlError(4804, 16, "The bulk load request has no INSERT BULK statement before it.");
                var (names, rows) = r.BulkRows();
                var rs = new Rs { Names = names, Rows = rows };
                InsertRows(bulkTable, names, rs);
                n = rows.Count;
            }
            catch (TsqlError e) { w.Error(e); }
            catch (SqliteException e) { w.Error(SqliteErr(e.Message)); }
            bulkTable = null;
            w.DoneTok(0xFD, (ushort)(w.HadError ? 0x02 : 0x10), n, 0xF0);
        }

        // ---------- 对象 ----------
        public string ObjectType(string name)
        {
            if (name.StartsWith('#'))
                return Query("SELECT 'U' FROM temp.sqlite_master WHERE name = @n COLLATE NOCASE AND type = 'table'", new() { ["@n"] = name }).Rows.Select(r => (string)r[0]).FirstOrDefault();
            var rs = Query("SELECT CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'I' END FROM main.sqlite_master WHERE name = @n COLLATE NOCASE AND type IN ('table','view') UNION ALL SELECT type FROM main.__tsql_procs WHERE name = @n", new() { ["@n"] = name });
            return rs.Rows.Count > 0 ? (string)rs.Rows[0][0] : null;
        }

        public void SchemaChanged() { identCache.Clear(); colCache.Clear(); identTypes.Clear(); Interlocked.Increment(ref SchemaVersion); }

        readonly Dictionary<string, Dictionary<string, SqlT>> colCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>表 (或视图) 的列与声明类型</summary>
        public Dictionary<string, SqlT> TableColumns(string table)
        {
            if (seenSchema != SchemaVersion) { identCache.Clear(); colCache.Clear(); seenSchema = SchemaVersion; }
            if (colCache.TryGetValue(table, out var d)) return d;
            d = new Dictionary<string, SqlT>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Query("SELECT name, type FROM pragma_table_info(@t)", new() { ["@t"] = table }).Rows)
                d[(string)r[0]] = string.Equals((string)r[1], "INTEGER", StringComparison.OrdinalIgnoreCase) ? IdentityType(table, (string)r[0]) ?? SqlT.Of("int") : SqlT.Parse((string)r[1]);
            colCache[table] = d;
            return d;
        }

        readonly Dictionary<string, (string col, SqlT type)> identTypes = new(StringComparer.OrdinalIgnoreCase);
        static readonly Regex IdentRe = new(@"""((?:[^""]|"""")+)"" INTEGER /\*([^*]+)\*/ PRIMARY KEY AUTOINCREMENT");

        /// <summary>身份列的原类型 (建表语句注释里), 不是身份列时 null</summary>
        public SqlT IdentityType(string table, string col)
        {
            if (seenSchema != SchemaVersion) { identCache.Clear(); colCache.Clear(); identTypes.Clear(); seenSchema = SchemaVersion; }
            if (!identTypes.TryGetValue(table, out var it))
            {
                var rs = Query("SELECT sql FROM sqlite_temp_master WHERE name = @n COLLATE NOCASE AND type='table' UNION ALL SELECT sql FROM main.sqlite_master WHERE name = @n COLLATE NOCASE AND type='table'", new() { ["@n"] = table });
                var m = rs.Rows.Count > 0 ? IdentRe.Match((string)rs.Rows[0][0] ?? "") : Match.Empty;
                it = m.Success ? (m.Groups[1].Value.Replace("\"\"", "\""), SqlT.Parse(m.Groups[2].Value)) : (null, null);
                identTypes[table] = it;
            }
            return it.col != null && it.col.Equals(col, StringComparison.OrdinalIgnoreCase) ? it.type : null;
        }

        bool HasIdentity(string table)
        {
            if (seenSchema != SchemaVersion) { identCache.Clear(); seenSchema = SchemaVersion; }
            if (identCache.TryGetValue(table, out var b)) return b;
            var rs = Query("SELECT sql FROM sqlite_temp_master WHERE name = @n COLLATE NOCASE AND type='table' UNION ALL SELECT sql FROM main.sqlite_master WHERE name = @n COLLATE NOCASE AND type='table'", new() { ["@n"] = table });
            b = rs.Rows.Count > 0 && ((string)rs.Rows[0][0] ?? "").Contains("AUTOINCREMENT");
            identCache[table] = b;
            return b;
        }

        void SaveModule(string name, string type, TSqlStatement st, bool alter)
        {
            var text = SourceText(st);
            var exists = ObjectType(name) != null;
            if (exists && !alter) throw new TsqlError(2714, 16, $"There is already an object named '{name}' in the database.");
            Query("INSERT OR REPLACE INTO main.__tsql_procs (name, type, definition, crdate) VALUES (@n, @t, @d, @c)",
                new() { ["@n"] = name, ["@t"] = type, ["@d"] = text, ["@c"] = DateTime.Now.ToString(Val.DateFmt) });
        }

        static string SourceText(TSqlFragment fr)
        {
            var sb = new StringBuilder();
            for (int i = fr.FirstTokenIndex; i <= fr.LastTokenIndex; i++) sb.Append(fr.ScriptTokenStream[i].Text);
            return sb.ToString();
        }
    }
}
