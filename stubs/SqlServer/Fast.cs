// SQL Server 替身: 过程语句 (SET/IF/WHILE/DECLARE/RETURN) 中简单表达式与条件的直接求值, 不经 SQLite (循环体快得多);
// 处理不了的 (子查询, 列, 不认识的函数) 仍翻译成 SQL 执行.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public partial class Session
    {
        static readonly object NoFast = new();
        public readonly Dictionary<string, Func<object[], object>> FuncImpl = new(StringComparer.OrdinalIgnoreCase);

        object FastEval(ScalarExpression e, Frame f)
        {
            switch (e)
            {
                case null: return null;
                case IntegerLiteral il: return long.TryParse(il.Value, out var l) ? (object)l : double.Parse(il.Value, CultureInfo.InvariantCulture);
                case NumericLiteral nl: return double.Parse(nl.Value, CultureInfo.InvariantCulture);
                case StringLiteral sl: return sl.Value;
                case NullLiteral: return null;
                case VariableReference v: return f.GetVar(v.Name);
                case GlobalVariableExpression gv: return Global(gv.Name, f);
                case ParenthesisExpression p: return FastEval(p.Expression, f);
                case UnaryExpression u when u.UnaryExpressionType != UnaryExpressionType.BitwiseNot:
                    {
                        var x = FastEval(u.Expression, f);
                        if (x == NoFast || u.UnaryExpressionType == UnaryExpressionType.Positive || x == null) return x;
                        return x is long lx ? -lx : x is double dx ? -dx : NoFast;
                    }
                case BinaryExpression b when b.BinaryExpressionType is BinaryExpressionType.Add or BinaryExpressionType.Subtract or BinaryExpressionType.Multiply or BinaryExpressionType.Divide or BinaryExpressionType.Modulo:
                    {
                        var x = FastEval(b.FirstExpression, f); if (x == NoFast) return NoFast;
                        var y = FastEval(b.SecondExpression, f); if (y == NoFast) return NoFast;
                        char op = b.BinaryExpressionType switch { BinaryExpressionType.Add => '+', BinaryExpressionType.Subtract => '-', BinaryExpressionType.Multiply => '*', BinaryExpressionType.Divide => '/', _ => '%' };
                        return Functions.Arith(op, x, y);
                    }
                case CastCall c: { var x = FastEval(c.Parameter, f); return x == NoFast ? NoFast : FuncImpl["convert"](new[] { Gen.CastType(c.DataType).ToString(), Val.Norm(x), (object)-1L }); }
                case ConvertCall c:
                    {
                        var x = FastEval(c.Parameter, f); if (x == NoFast) return NoFast;
                        var st = c.Style == null ? -1L : FastEval(c.Style, f); if (st == NoFast) return NoFast;
                        return FuncImpl["convert"](new[] { Gen.CastType(c.DataType).ToString(), Val.Norm(x), st });
                    }
                case LeftFunctionCall lf: return CallFast("left", lf.Parameters, f);
                case RightFunctionCall rf: return CallFast("right", rf.Parameters, f);
                case FunctionCall fc when fc.CallTarget == null && fc.OverClause == null && fc.UniqueRowFilter != UniqueRowFilter.Distinct:
                    {
                        var name = fc.FunctionName.Value.ToLowerInvariant();
                        if (name is "dateadd" or "datediff" or "datepart" or "datename")
                        {
                            var rest = new List<object> { Gen.DatePartName(fc.Parameters[0]) };
                            foreach (var p in fc.Parameters.Skip(1)) { var x = FastEval(p, f); if (x == NoFast) return NoFast; rest.Add(Val.Norm(x)); }
                            return FuncImpl[name](rest.ToArray());
                        }
                        if (name is "count" or "sum" or "min" or "max" or "avg" or "scope_identity" or "object_id" or "col_length" or "objectproperty" or "columnproperty" or "ident_current") return NoFast;
                        var args = new object[fc.Parameters.Count];
                        for (int i = 0; i < args.Length; i++) { var x = FastEval(fc.Parameters[i], f); if (x == NoFast) return NoFast; args[i] = Val.Norm(x); }
                        switch (name)
                        {
                            // ISNULL here returns the replacement value unchanged, while SQL
                            // Server converts it to the data type of the first argument.
                            case "isnull": return args[0] ?? args[1];
                            case "coalesce": return args.FirstOrDefault(a => a != null);
                            case "nullif": return args[0] != null && args[1] != null && Compare(args[0], args[1]) == 0 ? null : args[0];
                            case "len": return args[0] == null ? null : (long)Val.Str(args[0]).TrimEnd(' ').Length;
                            case "unicode": case "ascii": return args[0] is string us && us.Length > 0 ? (long)us[0] : null;
                            case "upper": return args[0] == null ? null : Val.Str(args[0]).ToUpperInvariant();
                            case "lower": return args[0] == null ? null : Val.Str(args[0]).ToLowerInvariant();
                            case "ltrim": return args[0] == null ? null : Val.Str(args[0]).TrimStart(' ');
                            case "rtrim": return args[0] == null ? null : Val.Str(args[0]).TrimEnd(' ');
                            case "abs": return args[0] is long al ? Math.Abs(al) : args[0] is double ad ? Math.Abs(ad) : args[0] == null ? null : NoFast;
                            case "getdate": case "sysdatetime": case "current_timestamp": return FuncImpl["getdate"](args);
                            case "getutcdate": case "sysutcdatetime": return FuncImpl["getutcdate"](args);
                            case "newid": return FuncImpl["newid"](args);
                            case "error_message": case "error_number": case "error_severity": case "error_state": case "error_line": case "error_procedure": return ErrorInfo(name);
                            // This gives only 1 or 0, while SQL Server also returns -1 when the
                            // open transaction cannot be committed.
                            case "xact_state": return TranCount > 0 ? 1L : 0L;
                        }
                        return !Internal.Contains(name) && FuncImpl.TryGetValue(name, out var fn) ? fn(args) : NoFast;
                    }
                case SearchedCaseExpression sc:
                    {
                        foreach (var w in sc.WhenClauses)
                        {
                            int r = FastCond(w.WhenExpression, f);
                            if (r < 0) return NoFast;
                            if (r == 1) return FastEval(w.ThenExpression, f);
                        }
                        return FastEval(sc.ElseExpression, f);
                    }
            }
            return NoFast;
        }

        /// <summary>只供翻译用的 tsql_ 函数, 不是 T-SQL 的函数名</summary>
        static readonly HashSet<string> Internal = new(StringComparer.OrdinalIgnoreCase) { "udf", "objid", "typeinfo", "params_json", "coltype", "add", "sub", "div", "arith", "dnorm", "like", "split", "convert", "tryconvert" };

        object CallFast(string name, IList<ScalarExpression> ps, Frame f)
        {
            var args = new object[ps.Count];
            for (int i = 0; i < args.Length; i++) { var x = FastEval(ps[i], f); if (x == NoFast) return NoFast; args[i] = Val.Norm(x); }
            return FuncImpl[name](args);
        }

        /// <summary>比较两个非空值: 数值按数值, 字符串不区分大小写, 日期按时间; 比不了返回 null</summary>
        static int? Compare(object a, object b)
        {
            if (a is long or double && b is long or double) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            if (a is string sa && b is string sb)
            {
                // Two strings that both look like dates are compared as times here, while SQL
                // Server compares two strings as strings under their collation. Other strings use
                // ordinal case-insensitive order that counts trailing spaces, so 'a' = 'a ' is
                // false here but true in SQL Server, which pads the shorter string before
                // comparing.
                if (Val.LooksDate(sa) && Val.LooksDate(sb) && Val.TryDate(sa, out var da) && Val.TryDate(sb, out var db)) return da.CompareTo(db);
                return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            }
            if (a is string s1 && b is long or double && Val.TryNum(s1, out var n1)) return n1.CompareTo(Convert.ToDouble(b));
            if (b is string s2 && a is long or double && Val.TryNum(s2, out var n2)) return Convert.ToDouble(a).CompareTo(n2);
            return null;
        }

        /// <summary>1 真, 0 假, 2 未知 (NULL), -1 交给 SQLite</summary>
        int FastCond(BooleanExpression b, Frame f)
        {
            switch (b)
            {
                case BooleanParenthesisExpression p: return FastCond(p.Expression, f);
                case BooleanNotExpression n: { int r = FastCond(n.Expression, f); return r < 0 ? -1 : r == 2 ? 2 : 1 - r; }
                case BooleanBinaryExpression bb:
                    {
                        int x = FastCond(bb.FirstExpression, f); if (x < 0) return -1;
                        if (bb.BinaryExpressionType == BooleanBinaryExpressionType.And && x == 0) return 0;
                        if (bb.BinaryExpressionType == BooleanBinaryExpressionType.Or && x == 1) return 1;
                        int y = FastCond(bb.SecondExpression, f); if (y < 0) return -1;
                        if (bb.BinaryExpressionType == BooleanBinaryExpressionType.And) return y == 0 ? 0 : x == 2 || y == 2 ? 2 : 1;
                        return y == 1 ? 1 : x == 2 || y == 2 ? 2 : 0;
                    }
                case BooleanIsNullExpression isn:
                    {
                        var v = FastEval(isn.Expression, f); if (v == NoFast) return -1;
                        return (v == null) != isn.IsNot ? 1 : 0;
                    }
                case BooleanComparisonExpression c:
                    {
                        var x = FastEval(c.FirstExpression, f); if (x == NoFast) return -1;
                        var y = FastEval(c.SecondExpression, f); if (y == NoFast) return -1;
                        x = Val.Norm(x); y = Val.Norm(y);
                        if (x == null || y == null) return 2;
                        var d = Compare(x, y); if (d == null) return -1;
                        bool r = c.ComparisonType switch
                        {
                            BooleanComparisonType.Equals => d == 0, BooleanComparisonType.GreaterThan => d > 0, BooleanComparisonType.LessThan => d < 0,
                            BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => d >= 0,
                            BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => d <= 0, _ => d != 0
                        };
                        return r ? 1 : 0;
                    }
                case BooleanTernaryExpression bt:
                    {
                        var x = FastEval(bt.FirstExpression, f); if (x == NoFast) return -1;
                        var lo = FastEval(bt.SecondExpression, f); if (lo == NoFast) return -1;
                        var hi = FastEval(bt.ThirdExpression, f); if (hi == NoFast) return -1;
                        x = Val.Norm(x); lo = Val.Norm(lo); hi = Val.Norm(hi);
                        if (x == null || lo == null || hi == null) return 2;
                        var d1 = Compare(x, lo); var d2 = Compare(x, hi); if (d1 == null || d2 == null) return -1;
                        bool r = d1 >= 0 && d2 <= 0;
                        return (bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? !r : r) ? 1 : 0;
                    }
            }
            return -1;
        }
    }
}
