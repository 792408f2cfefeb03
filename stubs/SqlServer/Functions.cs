// SQL Server 替身: 在 SQLite 连接上注册的 T-SQL 内置函数 (tsql_*) — 字符串, 日期, 转换, 对象目录函数.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Registers SQL Server built-in functions on the SQLite connection as tsql_ plus the name,
    /// each also kept in the session's FuncImpl table. It also supplies helpers for arithmetic,
    /// LIKE patterns, a Chinese collation, object ids and RAISERROR text.
    /// </summary>
    public static class Functions
    {
        static readonly Dictionary<string, Regex> likeCache = new();

        public static void Register(Session s)
        {
            var db = s.Db;
            db.CreateCollation("CHINESE_PRC", PinyinCompare);
            void F(string name, Func<object[], object> fn)
            {
                s.FuncImpl[name] = a => fn(a.Select(Val.Norm).ToArray());
                db.CreateFunction<object>("tsql_" + name, (Func<object[], object>)(args =>
                {
                    try { return fn(args.Select(Val.Norm).ToArray()) ?? DBNull.Value; }
                    catch (TsqlError e) { s.FuncError = e; throw; }
                }), false);
            }
            F("add", a => Arith('+', a[0], a[1]));
            F("sub", a => Arith('-', a[0], a[1]));
            F("div", a => Arith('/', a[0], a[1]));
            F("arith", a => Arith(((string)a[0])[0], a[1], a[2]));
            F("convert", a => Convert1(a[0] as string, a[1], a.Length > 2 && a[2] is long st ? (int)st : -1, false));
            F("tryconvert", a => Convert1(a[0] as string, a[1], a.Length > 2 && a[2] is long st ? (int)st : -1, true));
            // Returns the current local time as text in Val.DateFmt, whereas SQL Server's GETDATE
            // returns a datetime value; GETUTCDATE below does the same.
            F("getdate", a => DateTime.Now.ToString(Val.DateFmt, CultureInfo.InvariantCulture));
            F("getutcdate", a => DateTime.UtcNow.ToString(Val.DateFmt, CultureInfo.InvariantCulture));
            F("newid", a => Guid.NewGuid().ToString().ToUpperInvariant());
            F("dnorm", a => a[0] is string ds && Val.LooksDate(ds) && Val.TryDate(ds, out var dd) ? dd.ToString(Val.DateFmt, CultureInfo.InvariantCulture) : a[0]);
            F("like", a => a[0] == null || a[1] == null ? null : Like(Val.Str(a[0]), Val.Str(a[1])) ? 1L : 0L);
            F("substring", a =>
            {
                var str = Val.Str(a[0]); if (str == null || a[1] == null || a[2] == null) return null;
                long st = (long)Val.To(a[1], SqlT.Of("int")), len = (long)Val.To(a[2], SqlT.Of("int"));
                if (len < 0) throw new TsqlError(537, 16, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                long from = Math.Max(st, 1), to = Math.Min(st + len, str.Length + 1);
                return to <= from ? "" : str.Substring((int)from - 1, (int)(to - from));
            });
            F("left", a => { var str = Val.Str(a[0]); if (str == null || a[1] == null) return null; var n = (long)Val.To(a[1], SqlT.Of("int")); if (n < 0) throw new TsqlError(537, 16, "Invalid length parameter passed to the LEFT or SUBSTRING function."); return str.Substring(0, (int)Math.Min(n, str.Length)); });
            F("right", a => { var str = Val.Str(a[0]); if (str == null || a[1] == null) return null; var n = (int)Math.Min((long)Val.To(a[1], SqlT.Of("int")), str.Length); if (n < 0) throw new TsqlError(536, 16, "Invalid length parameter passed to the RIGHT function."); return str.Substring(str.Length - n); });
            F("replace", a => { var str = Val.Str(a[0]); var f = Val.Str(a[1]); var r = Val.Str(a[2]); if (str == null || f == null || r == null) return null; return f == "" ? str : str.Replace(f, r, StringComparison.OrdinalIgnoreCase); });
            F("stuff", a =>
            {
                var str = Val.Str(a[0]); if (str == null || a[1] == null || a[2] == null) return null;
                int st = (int)(long)Val.To(a[1], SqlT.Of("int")), len = (int)(long)Val.To(a[2], SqlT.Of("int"));
                if (st < 1 || st > str.Length + (str.Length == 0 ? 0 : 0) || len < 0) return st == str.Length + 1 && false ? str : (st < 1 || st > str.Length ? null : str);
                return str.Substring(0, st - 1) + (Val.Str(a[3]) ?? "") + (st - 1 + len < str.Length ? str.Substring(st - 1 + len) : "");
            });
            F("charindex", a =>
            {
                var find = Val.Str(a[0]); var str = Val.Str(a[1]); if (find == null || str == null) return null;
                int st = a.Length > 2 && a[2] != null ? Math.Max(1, (int)(long)Val.To(a[2], SqlT.Of("int"))) : 1;
                if (st > str.Length) return 0L;
                return (long)(str.IndexOf(find, st - 1, StringComparison.OrdinalIgnoreCase) + 1);
            });
            F("patindex", a =>
            {
                var pat = Val.Str(a[0]); var str = Val.Str(a[1]); if (pat == null || str == null) return null;
                var re = LikeRegex(pat.TrimStart('%').TrimEnd('%'), false);
                var m = re.Match(str); return m.Success ? (long)(m.Index + 1) : 0L;
            });
            F("quotename", a => { var str = Val.Str(a[0]); if (str == null) return null; var q = a.Length > 1 ? Val.Str(a[1]) : "["; return q == "'" ? "'" + str.Replace("'", "''") + "'" : q == "\"" ? "\"" + str.Replace("\"", "\"\"") + "\"" : "[" + str.Replace("]", "]]") + "]"; });
            // A negative count gives an empty string here, whereas SQL Server's SPACE and
            // REPLICATE (below) return NULL.
            F("space", a => a[0] == null ? null : new string(' ', (int)Math.Max(0, (long)Val.To(a[0], SqlT.Of("int")))));
            F("replicate", a => a[0] == null || a[1] == null ? null : string.Concat(Enumerable.Repeat(Val.Str(a[0]), (int)Math.Max(0, (long)Val.To(a[1], SqlT.Of("int"))))));
            F("reverse", a => a[0] == null ? null : new string(Val.Str(a[0]).Reverse().ToArray()));
            F("str", a =>
            {
                if (a[0] == null) return null;
                Val.TryNum(a[0], out var d);
                int len = a.Length > 1 ? (int)(long)a[1] : 10, dec = a.Length > 2 ? (int)(long)a[2] : 0;
                var r = Math.Round(d, dec, MidpointRounding.AwayFromZero).ToString("F" + dec, CultureInfo.InvariantCulture);
                return r.Length > len ? new string('*', len) : r.PadLeft(len);
            });
            // Strings are always counted as UTF-16, so a varchar value reports twice what SQL
            // Server's DATALENGTH gives. Every long reports 8, even where SQL Server reports 4 for
            // an int.
            F("datalength", a => a[0] switch { null => null, byte[] b => (long)b.Length, string str => (long)Encoding.Unicode.GetByteCount(str), long => 8L, double => 8L, _ => 4L });
            F("round", a =>
            {
                if (a[0] == null) return null;
                int n = a.Length > 1 ? (int)(long)Val.To(a[1], SqlT.Of("int")) : 0;
                bool trunc = a.Length > 2 && a[2] is long t && t != 0;
                if (a[0] is long l && n >= 0) return l;
                Val.TryNum(a[0], out var d);
                double f = Math.Pow(10, n);
                var r = trunc ? Math.Truncate(d * f) / f : Math.Round((decimal)d, Math.Max(0, n), MidpointRounding.AwayFromZero) is var dm && n >= 0 ? (double)dm : Math.Round(d * f, MidpointRounding.AwayFromZero) / f;
                return a[0] is long ? (object)(long)r : r;
            });
            F("ceiling", a => a[0] == null ? null : a[0] is long ? a[0] : Math.Ceiling(Num(a[0])));
            F("floor", a => a[0] == null ? null : a[0] is long ? a[0] : Math.Floor(Num(a[0])));
            F("power", a => a[0] == null ? null : a[0] is long && a[1] is long e && e >= 0 ? (object)(long)Math.Pow((long)a[0], e) : Math.Pow(Num(a[0]), Num(a[1])));
            F("sqrt", a => a[0] == null ? null : Math.Sqrt(Num(a[0])));
            F("sign", a => a[0] == null ? null : (long)Math.Sign(Num(a[0])));
            F("exp", a => a[0] == null ? null : Math.Exp(Num(a[0])));
            F("log", a => a[0] == null ? null : a.Length > 1 ? Math.Log(Num(a[0]), Num(a[1])) : Math.Log(Num(a[0])));
            F("log10", a => a[0] == null ? null : Math.Log10(Num(a[0])));
            F("pi", a => Math.PI);
            // Any seed argument is ignored, so RAND(seed) does not repeat a sequence as it does in
            // SQL Server.
            F("rand", a => Random.Shared.NextDouble());
            F("isnumeric", a => a[0] is long or double ? 1L : a[0] is string str && double.TryParse(str.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? 1L : 0L);
            F("isdate", a => a[0] is string str && Val.TryDate(str, out _) ? 1L : 0L);
            // The optional culture argument is ignored and the invariant culture is always used,
            // whereas SQL Server's FORMAT honours it.
            F("format", a =>
            {
                if (a[0] == null) return null;
                var fmt = Val.Str(a[1]);
                if (a[0] is string ds && Val.TryDate(ds, out var d)) return d.ToString(fmt, CultureInfo.InvariantCulture);
                return Num(a[0]).ToString(fmt, CultureInfo.InvariantCulture);
            });
            F("eomonth", a => { if (!Val.TryDate(a[0], out var d)) return null; if (a.Length > 1) d = d.AddMonths((int)(long)a[1]); return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)).ToString("yyyy-MM-dd"); });
            F("datefromparts", a => a.Any(x => x == null) ? null : new DateTime((int)(long)a[0], (int)(long)a[1], (int)(long)a[2]).ToString("yyyy-MM-dd"));
            F("dateadd", a =>
            {
                if (a[1] == null || a[2] == null) return null;
                if (!Val.TryDate(a[2], out var d)) throw new TsqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
                Val.TryNum(a[1], out var nd); int n = (int)Math.Truncate(nd);
                d = Part((string)a[0]) switch
                {
                    "year" => d.AddYears(n), "quarter" => d.AddMonths(3 * n), "month" => d.AddMonths(n), "week" => d.AddDays(7 * n), "hour" => d.AddHours(n),
                    "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n), _ => d.AddDays(n)
                };
                return d.ToString(Val.DateFmt, CultureInfo.InvariantCulture);
            });
            F("datediff", a =>
            {
                if (a[1] == null || a[2] == null) return null;
                if (!Val.TryDate(a[1], out var x) || !Val.TryDate(a[2], out var y)) throw new TsqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
                return Part((string)a[0]) switch
                {
                    "year" => (long)(y.Year - x.Year),
                    "quarter" => (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3),
                    "month" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month),
                    "week" => (long)Math.Floor((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7),
                    "hour" => (long)(Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour,
                    "minute" => (long)(Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute,
                    "second" => (long)(Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond,
                    "millisecond" => (long)(Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond,
                    _ => (long)(y.Date - x.Date).TotalDays
                };
            });
            F("datepart", a => Val.TryDate(a[1], out var d) ? DatePart((string)a[0], d) : null);
            F("datename", a =>
            {
                if (!Val.TryDate(a[1], out var d)) return null;
                var p = Part((string)a[0]);
                return p == "month" ? CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(d.Month) : p == "weekday" ? d.DayOfWeek.ToString() : Val.Str(DatePart(p, d));
            });
            // Hashes come from .NET string hash codes, which are randomized per process. Values
            // therefore match neither SQL Server's CHECKSUM nor another run; BINARY_CHECKSUM below
            // is the same.
            F("checksum", a => (long)a.Aggregate(17, (h, x) => unchecked(h * 31 + (x == null ? 0 : (Val.Str(x) ?? "").ToUpperInvariant().GetHashCode()))));
            F("binary_checksum", a => (long)a.Aggregate(17, (h, x) => unchecked(h * 31 + (x == null ? 0 : (Val.Str(x) ?? "").GetHashCode()))));
            // Names other than MD5, SHA1 and SHA2_512, including SHA, give SHA-256, where SQL
            // Server hashes SHA as SHA-1. Text is hashed as UTF-16 even when SQL Server would hash
            // varchar bytes.
            F("hashbytes", a =>
            {
                if (a[1] == null) return null;
                var data = a[1] as byte[] ?? Encoding.Unicode.GetBytes(Val.Str(a[1]));
                return ((string)a[0]).ToUpperInvariant() switch { "MD5" => MD5.HashData(data), "SHA1" => SHA1.HashData(data), "SHA2_512" => SHA512.HashData(data), _ => SHA256.HashData(data) };
            });
            F("split", a =>
            {
                if (a[0] == null) return "[]";
                var parts = Val.Str(a[0]).Split(Val.Str(a[1]) ?? ",");
                return "[" + string.Join(",", parts.Select(p => "\"" + p.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")) + "]";
            });
            // Fixed text for five property names and null for the rest, whereas SQL Server reports
            // the live server's values.
            F("serverproperty", a => (Val.Str(a[0]) ?? "").ToLowerInvariant() switch { "productversion" => "11.0.3000.0", "edition" => "Standalone stand-in", "servername" or "machinename" => "TALSANIX", "collation" => "Chinese_PRC_CI_AS", _ => null });
            F("udf", a => s.CallFunction((string)a[0], a.Skip(1).ToList()));
            F("params_json", a => s.ParamsJson(Val.Str(a[0])));
            F("coltype", a => a[2] is string ct && ct.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) ? (s.IdentityType(Val.Str(a[0]), Val.Str(a[1])) ?? SqlT.Of("int")).ToString() : a[2]);
            // 目录函数
            F("objid", a => a[0] == null ? null : (object)ObjId(Val.Str(a[0])));
            F("object_id", a =>
            {
                var name = ObjName(Val.Str(a[0]));
                if (name == null) return null;
                var t = s.ObjectType(name);
                if (t == null) return null;
                if (a.Length > 1 && a[1] != null && !string.Equals(Val.Str(a[1]).Trim(), t, StringComparison.OrdinalIgnoreCase)) return null;
                return ObjId(name);
            });
            F("object_name", a => a[0] == null ? null : NameOfId(s, Convert.ToInt64(a[0])));
            F("objectproperty", a =>
            {
                if (a[0] == null) return null;
                var name = NameOfId(s, Convert.ToInt64(a[0])); if (name == null) return null;
                var t = s.ObjectType(name);
                return (Val.Str(a[1]) ?? "").ToLowerInvariant() switch
                {
                    "isusertable" or "istable" => t == "U" ? 1L : 0L, "isview" => t == "V" ? 1L : 0L, "isprocedure" => t == "P" ? 1L : 0L,
                    "isscalarfunction" or "isinlinefunction" or "istablefunction" => t == "FN" ? 1L : 0L, "istrigger" => t == "TR" ? 1L : 0L, "ismsshipped" => 0L, _ => null
                };
            });
            F("col_length", a =>
            {
                var t = ObjName(Val.Str(a[0])); var c = Val.Str(a[1])?.TrimEnd(); if (t == null || c == null) return null; // sysname 比较忽略尾部空格
                var rs = s.Query("SELECT type FROM pragma_table_info(@t) WHERE name = @c COLLATE NOCASE", new() { ["@t"] = t, ["@c"] = c });
                if (rs.Rows.Count == 0) return null;
                return (long)(SqlT.Parse((string)rs.Rows[0][0]) ?? SqlT.Of("int")).MaxLength;
            });
            F("columnproperty", a =>
            {
                var t = NameOfId(s, Convert.ToInt64(a[0] ?? 0L)); if (t == null) return null;
                var rs = s.Query("SELECT type, \"notnull\", pk FROM pragma_table_info(@t) WHERE name = @c COLLATE NOCASE", new() { ["@t"] = t, ["@c"] = Val.Str(a[1])?.TrimEnd() });
                if (rs.Rows.Count == 0) return null;
                var r = rs.Rows[0]; var st = SqlT.Parse((string)r[0]) ?? SqlT.Of("int");
                return (Val.Str(a[2]) ?? "").ToLowerInvariant() switch
                {
                    "isidentity" => (long)r[2] > 0 && "INTEGER".Equals((string)r[0], StringComparison.OrdinalIgnoreCase) && IdentTable(s, t) ? 1L : 0L,
                    "allowsnull" => (long)r[1] == 0 ? 1L : 0L, "precision" => st.Name == "decimal" ? st.Prec : st.IsString ? st.Len : 10L, "scale" => (long)st.Scale, "iscomputed" => 0L, _ => null
                };
            });
            // SQLite 的索引都不是聚集索引 (表按 rowid 存放)
            F("indexproperty", a =>
            {
                // The object id in the first argument is not used; the index is found by its name
                // alone.
                var rs = s.Query("SELECT sql FROM main.sqlite_master WHERE type = 'index' AND name = @n COLLATE NOCASE", new() { ["@n"] = Val.Str(a[1]) });
                if (rs.Rows.Count == 0) return null;
                return (Val.Str(a[2]) ?? "").ToLowerInvariant() switch { "isclustered" => 0L, "isunique" => (rs.Rows[0][0] as string ?? "UNIQUE").StartsWith("CREATE UNIQUE", StringComparison.OrdinalIgnoreCase) || rs.Rows[0][0] == null ? 1L : 0L, _ => null };
            });
            F("ident_current", a =>
            {
                var t = ObjName(Val.Str(a[0])); if (t == null) return null;
                try { var rs = s.Query("SELECT seq FROM " + (t.StartsWith('#') ? "temp" : "main") + ".sqlite_sequence WHERE name = @n COLLATE NOCASE", new() { ["@n"] = t }); return rs.Rows.Count > 0 ? rs.Rows[0][0] : null; }
                catch { return null; }
            });
            F("typeinfo", a =>
            {
                var t = SqlT.Parse(Val.Str(a[0])) ?? SqlT.Of("nvarchar", -1);
                return (string)a[1] switch
                {
                    "xtype" => (long)t.XType, "length" => (long)t.MaxLength, "prec" => t.Name == "decimal" ? t.Prec : t.IsString ? (long)t.Len : t.Name == "int" ? 10L : t.Name == "bigint" ? 19L : 0L,
                    "scale" => (long)t.Scale, "name" => t.Name, "charlen" => t.IsString || t.IsBinary ? (long)t.Len : null, "numprec" => t.Name == "decimal" ? t.Prec : t.Name switch { "int" => 10L, "bigint" => 19L, "smallint" => 5L, "tinyint" => 3L, "float" => 53L, "real" => 24L, "money" => 19L, _ => null },
                    "numscale" => t.Name == "decimal" || t.Name == "money" ? (long)t.Scale : t.IsInt ? 0L : null,
                    _ => null
                };
            });
        }

        // Chinese_PRC 排序的近似: GB2312 一级汉字按其编码 (即拼音序); 下面这些字是各声母段的末尾字 (A..Z, 无 I U V);
        // 其余汉字排在一级汉字之后.
        static readonly int[] LetterStart = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
        const string LetterLast = "驁簿錯鵽樲鰒腂夻攈穒鱳旀桛漚曝囕鶸蜶籜鶩鑂韻咗";
        static Encoding gbk;

        static readonly int[] keyCache = new int[65536];

        static int PinyinKey(char c)
        {
            var k = keyCache[c];
            if (k == 0) keyCache[c] = k = PinyinKey0(c);
            return k;
        }

        static int PinyinKey0(char c)
        {
            if (c < 0x80) return char.ToUpperInvariant(c) + 1;
            int li = LetterLast.IndexOf(c);
            if (li >= 0) return (LetterStart[li + 1] - 1) * 2 + 1;
            if (c < 0x80) return c + 1;
            gbk ??= Encoding.GetEncoding(936);
            var b = gbk.GetBytes(new[] { c });
            if (b.Length == 2) { int code = b[0] << 8 | b[1]; if (code >= 0xB0A1 && code < 0xD7FA) return code * 2; }
            return 0x100000 + c;
        }

        public static int PinyinCompare(string x, string y)
        {
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                int d = PinyinKey(x[i]).CompareTo(PinyinKey(y[i]));
                if (d != 0) return d;
            }
            return x.TrimEnd().Length.CompareTo(y.TrimEnd().Length);
        }

        static bool IdentTable(Session s, string t)
        {
            var rs = s.Query("SELECT sql FROM main.sqlite_master WHERE name = @n COLLATE NOCASE", new() { ["@n"] = t });
            return rs.Rows.Count > 0 && ((string)rs.Rows[0][0] ?? "").Contains("AUTOINCREMENT");
        }

        /// <summary>
        /// Ids are an FNV-1a hash of the lower-cased name, masked to 30 bits and plus 1000, not ids
        /// assigned at creation as in SQL Server. A rename changes the id, and two names can share
        /// one.
        /// </summary>
        public static long ObjId(string name)
        {
            uint h = 2166136261;
            foreach (var ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
            return (h & 0x3FFFFFFF) + 1000;
        }

        /// <summary>'[dbo].[t]', 'dbo.t', 'tempdb..#t' → 't' / '#t'</summary>
        public static string ObjName(string n)
        {
            if (n == null) return null;
            var parts = n.Split('.');
            return parts[^1].Trim().Trim('[', ']', '"');
        }

        static string NameOfId(Session s, long id)
        {
            var rs = s.Query("SELECT name FROM main.sqlite_master WHERE type IN ('table','view') UNION ALL SELECT name FROM main.__tsql_procs UNION ALL SELECT name FROM temp.sqlite_master WHERE type = 'table'", null);
            return rs.Rows.Select(r => (string)r[0]).FirstOrDefault(n => ObjId(n) == id);
        }

        static double Num(object v) => Val.TryNum(v, out var d) ? d : throw new TsqlError(8114, 16, "Error converting data type varchar to float.");
        static long Trunc(DateTime d, long unit) => d.Ticks / unit * unit;

        /// <summary>
        /// Unknown part names, microsecond and nanosecond among them, fall to day, where SQL Server
        /// accepts those two and rejects unknown names.
        /// </summary>
        static string Part(string p) => p.ToLowerInvariant() switch
        {
            "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month", "dy" or "y" or "dayofyear" => "dayofyear",
            "wk" or "ww" or "week" => "week", "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute", "ss" or "s" or "second" => "second",
            "ms" or "millisecond" => "millisecond", _ => "day"
        };

        /// <summary>
        /// Week and weekday assume Sunday is the first day, as under SQL Server's default DATEFIRST
        /// of 7, and follow no other setting.
        /// </summary>
        static object DatePart(string p, DateTime d) => Part(p) switch
        {
            "year" => (long)d.Year, "quarter" => (long)((d.Month - 1) / 3 + 1), "month" => (long)d.Month, "dayofyear" => (long)d.DayOfYear,
            "week" => (long)((d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1), "weekday" => (long)((int)d.DayOfWeek + 1),
            "hour" => (long)d.Hour, "minute" => (long)d.Minute, "second" => (long)d.Second, "millisecond" => (long)d.Millisecond, _ => (long)d.Day
        };

        static object Convert1(string type, object v, int style, bool tryOnly)
        {
            var t = SqlT.Parse(type) ?? SqlT.Of("nvarchar", -1);
            try
            {
                if (v == null) return null;
                if (t.IsString && v is string ds && style >= 0 && style != 0 && Val.LooksDate(ds) && Val.TryDate(ds, out var d))
                    return Val.To(Val.DateStyle(d, style), t);
                if (t.IsString && v is double && style < 0)
                    return Val.To(((double)v).ToString("0.############", CultureInfo.InvariantCulture), t);
                return Val.To(v, t, style);
            }
            catch (TsqlError) when (tryOnly) { return null; }
        }

        /// <summary>+ - * / 的 SQL Server 含义: 字符串相加即连接, 日期加减天数, 整数除法, 除零报错</summary>
        public static object Arith(char op, object a, object b)
        {
            a = Val.Norm(a); b = Val.Norm(b);
            if (a == null || b == null) return null;
            if (op == '+' && a is string sa && b is string sb) return sa + sb;
            if (op == '+' && a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
            if ((op == '+' || op == '-') && a is string da && Val.LooksDate(da) && b is long or double && Val.TryDate(da, out var dt))
                return dt.AddDays((op == '+' ? 1 : -1) * Convert.ToDouble(b)).ToString(Val.DateFmt, CultureInfo.InvariantCulture);
            if (op == '+' && b is string db && Val.LooksDate(db) && a is long or double && Val.TryDate(db, out var dt2))
                return dt2.AddDays(Convert.ToDouble(a)).ToString(Val.DateFmt, CultureInfo.InvariantCulture);
            if (op == '-' && a is string d1 && b is string d2 && Val.LooksDate(d1) && Val.LooksDate(d2) && Val.TryDate(d1, out var x1) && Val.TryDate(d2, out var x2))
                return new DateTime(1900, 1, 1).Add(x1 - x2).ToString(Val.DateFmt, CultureInfo.InvariantCulture);
            if (a is string) a = NumOf((string)a, b);
            if (b is string) b = NumOf((string)b, a);
            if (a is long la && b is long lb)
            {
                switch (op)
                {
                    case '+': return la + lb;
                    case '-': return la - lb;
                    case '*': return la * lb;
                    case '%': if (lb == 0) throw DivZero(); return la % lb;
                    default: if (lb == 0) throw DivZero(); return la / lb;
                }
            }
            double fa = Convert.ToDouble(a, CultureInfo.InvariantCulture), fb = Convert.ToDouble(b, CultureInfo.InvariantCulture);
            switch (op)
            {
                case '+': return fa + fb;
                case '-': return fa - fb;
                case '*': return fa * fb;
                case '%': if (fb == 0) throw DivZero(); return fa % fb;
                default: if (fb == 0) throw DivZero(); return fa / fb;
            }
        }
        static TsqlError DivZero() => new TsqlError(8134, 16, "Divide by zero error encountered.");
        static object NumOf(string s, object other)
        {
            var t = s.Trim();
            if (t == "") return 0L;
            if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
            if (other is double && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            if (decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var m)) return (double)m;
            throw new TsqlError(245, 16, $"Conversion failed when converting the varchar value '{s}' to data type int.");
        }

        public static bool Like(string s, string pat) => LikeRegex(pat, true).IsMatch(s);

        static Regex LikeRegex(string pat, bool anchored)
        {
            var key = (anchored ? "1" : "0") + pat;
            lock (likeCache) if (likeCache.TryGetValue(key, out var r0)) return r0;
            var sb = new StringBuilder(anchored ? "^" : "");
            for (int i = 0; i < pat.Length; i++)
            {
                char c = pat[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[')
                {
                    int j = pat.IndexOf(']', i + 1);
                    if (j < 0) { sb.Append("\\["); continue; }
                    var cls = pat.Substring(i + 1, j - i - 1);
                    if (cls.StartsWith('^')) sb.Append("[^").Append(Regex.Escape(cls.Substring(1)).Replace("\\-", "-")).Append(']');
                    else sb.Append('[').Append(Regex.Escape(cls).Replace("\\-", "-")).Append(']');
                    i = j;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            if (anchored) sb.Append(" *$");
            var r = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            lock (likeCache) likeCache[key] = r;
            return r;
        }

        /// <summary>RAISERROR 的 printf 式格式</summary>
        public static string Printf(string fmt, List<object> args)
        {
            if (fmt == null) return "";
            int ai = 0;
            return Regex.Replace(fmt, @"%[-+ 0#]*(\d+|\*)?(?:\.(\d+))?(?:h|l)?([disuoxXc%])", m =>
            {
                if (m.Groups[3].Value == "%") return "%";
                var v = ai < args.Count ? args[ai++] : null;
                return v == null ? "(null)" : Val.Str(v);
            });
        }
    }
}
