// SQL Server 替身: T-SQL 数据类型与 SQLite 存储值之间的转换 (日期存为 'yyyy-MM-dd HH:mm:ss.fff' 文本, 小数存为 REAL).
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>T-SQL 类型: 名称(小写), 长度(-1 = max), 精度, 小数位</summary>
    public class SqlT
    {
        public string Name = "int";
        public int Len;
        public byte Prec = 18, Scale;

        public static SqlT Of(string name, int len = 0, byte p = 18, byte s = 0) => new SqlT { Name = name, Len = len, Prec = p, Scale = s };

        static readonly Regex DeclRe = new Regex(@"^\s*\[?([a-zA-Z0-9_ ]+?)\]?\s*(?:\(\s*(max|-1|\d+)\s*(?:,\s*(\d+)\s*)?\))?\s*$", RegexOptions.IgnoreCase);

        /// <summary>由类型文本解析, 如 nvarchar(50), decimal(18,2); SQLite 自身的 INTEGER/REAL/TEXT/BLOB 也认得</summary>
        public static SqlT Parse(string decl)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            var m = DeclRe.Match(decl);
            if (!m.Success) return null;
            var t = new SqlT { Name = m.Groups[1].Value.Trim().ToLowerInvariant() };
            switch (t.Name)
            {
                case "integer": t.Name = "int"; break;
                case "int": case "bigint": case "smallint": case "tinyint": case "bit": case "float": case "real": case "money": case "smallmoney":
                case "datetime": case "smalldatetime": case "datetime2": case "date": case "time": case "datetimeoffset": case "uniqueidentifier":
                case "text": case "ntext": case "image": case "xml": case "timestamp": case "rowversion": case "sql_variant": break;
                case "double precision": case "double": t.Name = "float"; break;
                case "numeric": case "decimal": t.Name = "decimal"; break;
                case "sysname": t.Name = "nvarchar"; t.Len = 128; break;
                case "varchar": case "nvarchar": case "char": case "nchar": case "varbinary": case "binary": break;
                default: return null;
            }
            if (m.Groups[2].Success)
            {
                var a = m.Groups[2].Value;
                if (t.Name == "decimal") { t.Prec = byte.Parse(a); t.Scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0; }
                else if (t.Name is "datetime2" or "time" or "datetimeoffset") { }
                else if (t.Name == "float") { t.Name = int.Parse(a) <= 24 ? "real" : "float"; }
                else t.Len = a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a);
                // A zero length becomes 1 here, whereas SQL Server rejects a length of 0 in a type
                // declaration.
                if (t.Len == 0 && t.Name is "varchar" or "nvarchar" or "char" or "nchar" or "varbinary" or "binary") t.Len = 1;
            }
            else if (t.Name is "varchar" or "nvarchar" or "char" or "nchar" or "varbinary" or "binary") { if (t.Len == 0) t.Len = decl.Trim().StartsWith("sysname", StringComparison.OrdinalIgnoreCase) ? 128 : 1; }
            if (t.Name == "money") { t.Prec = 19; t.Scale = 4; }
            if (t.Name == "smallmoney") { t.Name = "money"; t.Prec = 10; t.Scale = 4; }
            if (t.Name == "smalldatetime") t.Name = "datetime";
            if (t.Name is "timestamp" or "rowversion") { t.Name = "binary"; t.Len = 8; }
            // xml and sql_variant become nvarchar(max) in this stub, while SQL Server keeps them
            // as types of their own.
            if (t.Name == "xml" || t.Name == "sql_variant") { t.Name = "nvarchar"; t.Len = -1; }
            // datetimeoffset becomes datetime2, and Norm keeps only the clock time, so the offset
            // is lost; SQL Server stores the offset with the value.
            if (t.Name == "datetimeoffset") t.Name = "datetime2";
            return t;
        }

        /// <summary>由 ScriptDom 的类型引用得到</summary>
        public static SqlT From(DataTypeReference dt)
        {
            if (dt == null) return null;
            var name = dt.Name.BaseIdentifier.Value;
            string args = "";
            if (dt is ParameterizedDataTypeReference p && p.Parameters.Count > 0)
                args = "(" + string.Join(",", p.Parameters.Select(x => x is MaxLiteral ? "max" : x.Value)) + ")";
            return Parse(name + args) ?? Of("nvarchar", -1);
        }

        public bool IsString => Name is "varchar" or "nvarchar" or "char" or "nchar" or "text" or "ntext";
        public bool IsInt => Name is "int" or "bigint" or "smallint" or "tinyint" or "bit";
        public bool IsNum => IsInt || Name is "decimal" or "float" or "real" or "money";
        public bool IsDate => Name is "datetime" or "datetime2" or "date" or "time";
        public bool IsBinary => Name is "varbinary" or "binary" or "image";

        /// <summary>SQLite 列声明用的类型文本 (保留 T-SQL 写法以便回读)</summary>
        public override string ToString()
        {
            if (Name == "decimal") return $"decimal({Prec},{Scale})";
            if (Name is "varchar" or "nvarchar" or "char" or "nchar" or "varbinary" or "binary") return Name + "(" + (Len < 0 ? "-1" : Len.ToString()) + ")";
            return Name;
        }

        /// <summary>sys.columns.max_length 的值</summary>
        public int MaxLength => Name switch
        {
            "int" => 4, "bigint" => 8, "smallint" => 2, "tinyint" => 1, "bit" => 1, "float" => 8, "real" => 4, "money" => 8,
            "datetime" => 8, "datetime2" => 8, "date" => 3, "time" => 5, "uniqueidentifier" => 16, "decimal" => Prec <= 9 ? 5 : Prec <= 19 ? 9 : Prec <= 28 ? 13 : 17,
            "nvarchar" or "nchar" => Len < 0 ? -1 : Len * 2, "text" or "ntext" or "image" => 16,
            _ => Len
        };

        public int XType => Name switch
        {
            "int" => 56, "bigint" => 127, "smallint" => 52, "tinyint" => 48, "bit" => 104, "float" => 62, "real" => 59, "money" => 60,
            "datetime" => 61, "datetime2" => 42, "date" => 40, "time" => 41, "uniqueidentifier" => 36, "decimal" => 106,
            "nvarchar" => 231, "nchar" => 239, "varchar" => 167, "char" => 175, "text" => 35, "ntext" => 99, "image" => 34,
            "varbinary" => 165, "binary" => 173, _ => 231
        };
    }

    /// <summary>值转换: SQLite 存储形式 (long/double/string/byte[]/null)</summary>
    public static class Val
    {
        public const string DateFmt = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly string[] DateFormats = {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
            "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy/MM/dd", "yyyy/M/d", "yyyy/M/d H:m:s", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss.FFF", "yyyy-M-d", "yyyy-M-d H:m:s", "yyyy-M-d H:m",
            "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", "yyyy.MM.dd", "MM/dd/yyyy", "M/d/yyyy", "MM/dd/yyyy HH:mm:ss", "HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm", "yyyy-MM", "yyyy年M月d日" };

        public static object Norm(object v)
        {
            switch (v)
            {
                case null: case DBNull: return null;
                case long or double or string or byte[]: return v;
                case int i: return (long)i;
                case short s: return (long)s;
                case byte b: return (long)b;
                case bool b: return b ? 1L : 0L;
                case decimal d: return d == decimal.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(long)d : (double)d;
                case float f: return (double)f;
                case DateTime dt: return dt.ToString(DateFmt, CultureInfo.InvariantCulture);
                case DateTimeOffset dto: return dto.DateTime.ToString(DateFmt, CultureInfo.InvariantCulture);
                case TimeSpan ts: return ts.ToString(@"hh\:mm\:ss\.fffffff");
                case Guid g: return g.ToString().ToUpperInvariant();
                case char c: return c.ToString();
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        public static bool TryDate(object v, out DateTime d)
        {
            d = default;
            switch (v)
            {
                case null: return false;
                case DateTime x: d = x; return true;
                case long l: d = new DateTime(1900, 1, 1).AddDays(l); return true;
                case double f: d = new DateTime(1900, 1, 1).AddDays(f); return true;
                case string s:
                    s = s.Trim();
                    if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out d))
                    { if (d.Year == 1 && !s.StartsWith("0001")) d = new DateTime(1900, 1, 1) + d.TimeOfDay; return true; }
                    return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d);
            }
            return false;
        }

        public static bool LooksDate(string s) => s.Length >= 8 && s.Length <= 30 && char.IsDigit(s[0]) && (s[4] == '-' || s[4] == '/') && TryDate(s, out _);

        public static bool TryNum(object v, out double d)
        {
            d = 0;
            switch (v)
            {
                case long l: d = l; return true;
                case double f: d = f; return true;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            return false;
        }

        public static string Str(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case double d: return d.ToString("0.##############", CultureInfo.InvariantCulture);
                case byte[] b: return "0x" + Convert.ToHexString(b);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        static TsqlError ConvErr(object v, string t) => new TsqlError(v is string ? 245 : 8114, 16,
            v is string ? $"Conversion failed when converting the varchar value '{v}' to data type {t}." : $"Error converting data type to {t}.");

        /// <summary>把值转成给定类型的存储形式 (CAST/CONVERT, 变量赋值, 参数)</summary>
        public static object To(object v, SqlT t, int style = -1)
        {
            v = Norm(v);
            if (v == null || t == null) return v;
            switch (t.Name)
            {
                case "int": case "bigint": case "smallint": case "tinyint":
                    // Longs pass through for every integer type with no range check, so 300 stays
                    // 300 as tinyint, whereas SQL Server raises an arithmetic overflow.
                    if (v is long) return v;
                    if (v is double d0) return (long)Math.Truncate(d0);
                    if (v is string s0)
                    {
                        s0 = s0.Trim();
                        if (s0 == "") return 0L;
                        if (long.TryParse(s0, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l0)) return l0;
                        throw ConvErr(v, t.Name);
                    }
                    if (v is byte[] b0) { long r = 0; foreach (var x in b0) r = (r << 8) | x; return r; }
                    return v;
                case "bit":
                    if (v is string sb)
                    {
                        if (sb.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                        if (sb.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
                    }
                    return TryNum(v, out var db) ? (db != 0 ? 1L : 0L) : throw ConvErr(v, "bit");
                case "decimal": case "money":
                    if (v is long) return v;
                    // Only Scale is applied and Prec is never checked, so 123456 fits decimal(5,2)
                    // here, where SQL Server raises an arithmetic overflow.
                    if (TryNum(v, out var dd))
                    {
                        var r = Math.Round(dd, t.Scale, MidpointRounding.AwayFromZero);
                        return r == Math.Truncate(r) && Math.Abs(r) < 1e15 ? (object)(long)r : r;
                    }
                    throw ConvErr(v, t.Name == "money" ? "money" : "numeric");
                case "float": case "real":
                    if (TryNum(v, out var df)) return df;
                    throw ConvErr(v, "float");
                case "datetime": case "datetime2": case "date":
                    {
                        if (v is string s1 && s1.Trim() == "") return "1900-01-01 00:00:00.000";
                        if (!TryDate(v, out var dt)) throw new TsqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
                        // Milliseconds are kept exactly here, whereas SQL Server rounds datetime
                        // to steps of .000, .003 and .007 seconds.
                        return t.Name == "date" ? dt.ToString("yyyy-MM-dd") : dt.ToString(DateFmt, CultureInfo.InvariantCulture);
                    }
                case "time":
                    return TryDate(v, out var tt) ? tt.ToString("HH:mm:ss.fffffff") : throw new TsqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
                case "uniqueidentifier":
                    if (v is byte[] gb && gb.Length == 16) return new Guid(gb).ToString().ToUpperInvariant();
                    return Guid.TryParse(Str(v), out var g) ? g.ToString().ToUpperInvariant() : throw new TsqlError(8169, 16, "Conversion failed when converting from a character string to uniqueidentifier.");
                case "varbinary": case "binary": case "image":
                    // Byte arrays are returned at their own length, with no padding or cutting to
                    // Len, unlike SQL Server, which pads binary(n) with zeros and truncates.
                    if (v is byte[]) return v;
                    // Strings always become UTF-16 bytes here, whereas SQL Server gives varchar
                    // text one byte per character.
                    if (v is string sx) return System.Text.Encoding.Unicode.GetBytes(sx);
                    // Every integer becomes 4 big-endian bytes, so a bigint value loses its high
                    // half, while SQL Server gives a bigint 8 bytes.
                    if (v is long lx) { var bb = BitConverter.GetBytes((int)lx); Array.Reverse(bb); return bb; }
                    return v;
                default: // 字符串
                    {
                        // A float with style 0 gets up to 14 decimals here, whereas SQL Server's
                        // default style gives at most 6 digits and switches to scientific
                        // notation.
                        string s;
                        if (v is string ss) s = ss;
                        else if (v is byte[] bs) s = System.Text.Encoding.Unicode.GetString(bs);
                        else if (v is double dv) s = style == 2 ? dv.ToString("0.0000000000000000E+0", CultureInfo.InvariantCulture) : dv.ToString("0.##############", CultureInfo.InvariantCulture);
                        else s = Str(v);
                        if (t.Len > 0 && s.Length > t.Len) s = s.Substring(0, t.Len);
                        if ((t.Name == "char" || t.Name == "nchar") && t.Len > 0 && s.Length < t.Len) s = s.PadRight(t.Len);
                        return s;
                    }
            }
        }

        /// <summary>CONVERT(varchar, 日期, style)</summary>
        public static string DateStyle(DateTime d, int style)
        {
            // Styles 0 and 100 give "Jan 1 2000" here, while SQL Server pads the day to two
            // characters with a space; an unknown style falls back to the default format instead
            // of raising an error as SQL Server does.
            string f = style switch
            {
                1 => "MM/dd/yy", 101 => "MM/dd/yyyy", 2 => "yy.MM.dd", 102 => "yyyy.MM.dd", 3 => "dd/MM/yy", 103 => "dd/MM/yyyy", 4 => "dd.MM.yy", 104 => "dd.MM.yyyy",
                5 => "dd-MM-yy", 105 => "dd-MM-yyyy", 10 => "MM-dd-yy", 110 => "MM-dd-yyyy", 11 => "yy/MM/dd", 111 => "yyyy/MM/dd", 12 => "yyMMdd", 112 => "yyyyMMdd",
                8 or 108 => "HH:mm:ss", 14 or 114 => "HH:mm:ss:fff", 20 or 120 => "yyyy-MM-dd HH:mm:ss", 21 or 121 or 25 => "yyyy-MM-dd HH:mm:ss.fff", 23 => "yyyy-MM-dd",
                126 => "yyyy-MM-ddTHH:mm:ss.fff", 127 => "yyyy-MM-ddTHH:mm:ss.fffZ", 24 => "HH:mm:ss", 0 or 100 => "MMM d yyyy h:mmtt", 9 or 109 => "MMM d yyyy h:mm:ss:ffftt",
                6 or 106 => "dd MMM yyyy", 7 or 107 => "MMM dd, yyyy", 13 or 113 => "dd MMM yyyy HH:mm:ss:fff",
                _ => "yyyy-MM-dd HH:mm:ss.fff"
            };
            return d.ToString(f, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>T-SQL 运行错误 (带 SQL Server 错误号)</summary>
    public class TsqlError : Exception
    {
        public int Number, Severity, State = 1, Line = 1;
        public string Proc = "";
        public bool AbortBatch;
        public TsqlError(int number, int severity, string msg, bool abortBatch = false) : base(msg) { Number = number; Severity = severity; AbortBatch = abortBatch; }
    }
}
