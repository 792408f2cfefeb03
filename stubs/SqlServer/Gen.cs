// SQL Server 替身: 把 T-SQL 语法树 (ScriptDom) 翻译成 SQLite 的 SQL; 变量作为 SQLite 参数绑定.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public class Gen
    {
        readonly Session s;
        readonly Frame f;
        /// <summary>DDL 中 (DEFAULT, 视图) 不能用参数: 变量值直接写入</summary>
        public bool Inline;
        public Dictionary<string, object> Pars = new();

        public Gen(Session s, Frame f) { this.s = s; this.f = f; }

        public string TableVarName(string n) => f.TableVar(n);
        public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        public static string Lit(string v) => "'" + v.Replace("'", "''") + "'";

        public string Param(object v)
        {
            v = Val.Norm(v);
            if (Inline)
                return v switch { null => "NULL", long l => l.ToString(CultureInfo.InvariantCulture), double d => d.ToString("R", CultureInfo.InvariantCulture), byte[] b => "X'" + Convert.ToHexString(b) + "'", _ => Lit(Val.Str(v)) };
            var n = "@p" + Pars.Count;
            Pars[n] = v;
            return n;
        }

        // ---------- 名称 ----------
        public string TableName(SchemaObjectName n)
        {
            var sch = n.SchemaIdentifier?.Value;
            var b = n.BaseIdentifier.Value;
            if (sch != null && sch.Equals("sys", StringComparison.OrdinalIgnoreCase)) return "sys_" + b.ToLowerInvariant();
            if (sch != null && sch.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)) return "information_schema_" + b.ToLowerInvariant();
            return b;
        }

        public string TableSource(TableReference t)
        {
            switch (t)
            {
                case NamedTableReference nt:
                    {
                        var name = TableName(nt.SchemaObject);
                        var alias = nt.Alias?.Value;
                        tables[alias ?? nt.SchemaObject.BaseIdentifier.Value] = name;
                        if (Inline && Catalog.Defs.TryGetValue(name, out var cat)) return "(" + cat + ") AS " + Q(alias ?? name);
                        return Q(name) + (alias != null ? " AS " + Q(alias) : "");
                    }
                case VariableTableReference vt:
                    return Q(f.TableVar(vt.Variable.Name)) + " AS " + Q(vt.Alias?.Value ?? vt.Variable.Name);
                case QualifiedJoin qj:
                    {
                        var kind = qj.QualifiedJoinType switch { QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN", QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN" };
                        return TableSource(qj.FirstTableReference) + " " + kind + " " + TableSource(qj.SecondTableReference) + " ON " + Bool(qj.SearchCondition);
                    }
                case UnqualifiedJoin uj:
                    if (uj.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin) return TableSource(uj.FirstTableReference) + " CROSS JOIN " + TableSource(uj.SecondTableReference);
                    if (uj.SecondTableReference is QueryDerivedTable ad && ad.Alias != null && ad.QueryExpression is QuerySpecification aq)
                    {
                        // APPLY (返回一行的相关子查询): 其列在外层用相关标量子查询代替; CROSS APPLY 再要求子查询有行
                        var left = TableSource(uj.FirstTableReference);
                        applies[ad.Alias.Value] = aq;
                        if (uj.UnqualifiedJoinType == UnqualifiedJoinType.CrossApply) pendingWhere.Add("EXISTS (" + Query(aq) + ")");
                        return left;
                    }
                    throw new TsqlError(40000, 16, "The stand-in supports CROSS/OUTER APPLY only over a derived table.");
                case QueryDerivedTable qd:
                    {
                        var sql = Query(qd.QueryExpression);
                        if (qd.Columns.Count > 0)
                            sql = "WITH __d(" + string.Join(", ", qd.Columns.Select(c => Q(c.Value))) + ") AS (" + sql + ") SELECT * FROM __d";
                        return "(" + sql + ")" + (qd.Alias != null ? " AS " + Q(qd.Alias.Value) : "");
                    }
                case InlineDerivedTable it:
                    {
                        var rows = it.RowValues.Select(r => "SELECT " + string.Join(", ", r.ColumnValues.Select((v, i) => Expr(v) + (i < it.Columns.Count ? " AS " + Q(it.Columns[i].Value) : "")))).ToList();
                        return "(" + string.Join(" UNION ALL ", rows) + ") AS " + Q(it.Alias.Value);
                    }
                case JoinParenthesisTableReference jp: return "(" + TableSource(jp.Join) + ")";
                case SchemaObjectFunctionTableReference ft:
                    {
                        var fn = ft.SchemaObject.BaseIdentifier.Value.ToLowerInvariant();
                        // These three names are always treated as a built-in split, whatever a
                        // user function of that name would do. Each piece appears under value, col
                        // and id alike.
                        if (fn == "fn_split" || fn == "split" || fn == "f_split")
                            return "(SELECT value, value AS col, value AS id FROM json_each(tsql_split(" + Expr(ft.Parameters[0]) + ", " + (ft.Parameters.Count > 1 ? Expr(ft.Parameters[1]) : "','") + ")))" + (ft.Alias != null ? " AS " + Q(ft.Alias.Value) : "");
                        throw new TsqlError(208, 16, $"Invalid object name '{ft.SchemaObject.BaseIdentifier.Value}'.");
                    }
                case GlobalFunctionTableReference gf when gf.Name.Value.Equals("string_split", StringComparison.OrdinalIgnoreCase):
                    return "(SELECT value FROM json_each(tsql_split(" + Expr(gf.Parameters[0]) + ", " + Expr(gf.Parameters[1]) + ")))" + (gf.Alias != null ? " AS " + Q(gf.Alias.Value) : "");
                default:
                    throw new TsqlError(40000, 16, "The stand-in does not support table source " + t.GetType().Name + ".");
            }
        }

        // ---------- 查询 ----------
        public string Query(QueryExpression q, bool wrapIfLimited = false)
        {
            switch (q)
            {
                case QuerySpecification qs:
                    {
                        var sql = Spec(qs);
                        if (wrapIfLimited && (qs.TopRowFilter != null || qs.OrderByClause != null || qs.OffsetClause != null)) sql = "SELECT * FROM (" + sql + ")";
                        return sql;
                    }
                case QueryParenthesisExpression qp:
                    return wrapIfLimited ? "SELECT * FROM (" + Query(qp.QueryExpression) + ")" : Query(qp.QueryExpression);
                case BinaryQueryExpression bq:
                    {
                        var op = bq.BinaryQueryExpressionType switch { BinaryQueryExpressionType.Union => bq.All ? " UNION ALL " : " UNION ", BinaryQueryExpressionType.Except => " EXCEPT ", _ => " INTERSECT " };
                        var sql = Query(bq.FirstQueryExpression, true) + op + Query(bq.SecondQueryExpression, true);
                        sql += OrderBy(bq.OrderByClause) + Limit(null, bq.OffsetClause);
                        if (wrapIfLimited) sql = "SELECT * FROM (" + sql + ")";
                        return sql;
                    }
            }
            throw new TsqlError(40000, 16, "Unsupported query " + q.GetType().Name);
        }

        /// <summary>不含 SELECT 列表的赋值 (SELECT @x = ...) 与 FOR XML PATH 的一般查询</summary>
        /// <summary>ROW_NUMBER() OVER (ORDER BY 常量) 时按所在查询的 ORDER BY 编号 (与 SQL Server 的实际行为一致)</summary>
        OrderByClause curOrder;
        readonly Dictionary<string, string> tables = new(StringComparer.OrdinalIgnoreCase);
        public void AddTable(string alias, string table) => tables[alias] = table;

        /// <summary>目录视图 (sysobjects 等) 的列: 其文本不是 NOCASE 列, 比较仍要显式 NOCASE</summary>
        bool CatalogColumn(ColumnReferenceExpression cr)
        {
            var ids = cr.MultiPartIdentifier.Identifiers;
            if (ids.Count >= 2) return tables.TryGetValue(ids[^2].Value, out var t) && Catalog.Names.Contains(t);
            return tables.Values.Any(Catalog.Names.Contains);
        }

        /// <summary>列引用的声明类型 (按 FROM 中的表)</summary>
        SqlT ColType(ColumnReferenceExpression cr)
        {
            var ids = cr.MultiPartIdentifier?.Identifiers;
            if (ids == null || ids.Count == 0) return null;
            var col = ids[^1].Value;
            IEnumerable<string> cands = ids.Count >= 2 ? (tables.TryGetValue(ids[^2].Value, out var t) ? new[] { t } : Array.Empty<string>()) : tables.Values.Distinct();
            foreach (var tb in cands)
                if (s.TableColumns(tb).TryGetValue(col, out var ct)) return ct;
            return null;
        }

        readonly Dictionary<string, QuerySpecification> applies = new(StringComparer.OrdinalIgnoreCase);
        List<string> pendingWhere = new();

        string ApplyColumn(QuerySpecification aq, string col)
        {
            var el = aq.SelectElements.OfType<SelectScalarExpression>().FirstOrDefault(e =>
                (e.ColumnName?.Value ?? (e.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.Last().Value ?? "").Equals(col, StringComparison.OrdinalIgnoreCase));
            if (el == null) throw new TsqlError(207, 16, $"Invalid column name '{col}'.", true);
            var one = new QuerySpecification { FromClause = aq.FromClause, WhereClause = aq.WhereClause, GroupByClause = aq.GroupByClause, HavingClause = aq.HavingClause, OrderByClause = aq.OrderByClause, TopRowFilter = aq.TopRowFilter };
            one.SelectElements.Add(new SelectScalarExpression { Expression = el.Expression });
            return "(" + Spec(one) + ")";
        }

        public string Spec(QuerySpecification qs, List<string> names = null)
        {
            if (qs.ForClause is XmlForClause) return XmlPath(qs);
            var savedOrder = curOrder;
            curOrder = qs.OrderByClause;
            try { return Spec0(qs, names); } finally { curOrder = savedOrder; }
        }

        string Spec0(QuerySpecification qs, List<string> names)
        {
            var sb = new StringBuilder("SELECT ");
            if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            var savedPending = pendingWhere;
            pendingWhere = new List<string>();
            string from = qs.FromClause != null ? " FROM " + string.Join(", ", qs.FromClause.TableReferences.Select(TableSource)) : "";
            sb.Append(SelectList(qs.SelectElements, names));
            sb.Append(from);
            var wh = new List<string>(pendingWhere);
            pendingWhere = savedPending;
            if (qs.WhereClause != null) wh.Add(Bool(qs.WhereClause.SearchCondition));
            if (wh.Count > 0) sb.Append(" WHERE ").Append(string.Join(" AND ", wh));
            if (qs.GroupByClause != null)
                sb.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g => g is ExpressionGroupingSpecification eg ? Expr(eg.Expression) : throw new TsqlError(40000, 16, "Unsupported GROUP BY form"))));
            if (qs.HavingClause != null) sb.Append(" HAVING ").Append(Bool(qs.HavingClause.SearchCondition));
            sb.Append(OrderBy(qs.OrderByClause));
            sb.Append(Limit(qs.TopRowFilter, qs.OffsetClause));
            return sb.ToString();
        }

        /// <summary>SELECT ',' + x FROM ... FOR XML PATH('') → group_concat</summary>
        string XmlPath(QuerySpecification qs)
        {
            var inner = new QuerySpecification { FromClause = qs.FromClause, WhereClause = qs.WhereClause, GroupByClause = qs.GroupByClause, HavingClause = qs.HavingClause, OrderByClause = qs.OrderByClause, TopRowFilter = qs.TopRowFilter, UniqueRowFilter = qs.UniqueRowFilter };
            foreach (var e in qs.SelectElements) inner.SelectElements.Add(e);
            var parts = qs.SelectElements.OfType<SelectScalarExpression>().Select(e => Expr(e.Expression));
            // 列名 [data()] 的值之间以空格分隔
            var sep = qs.SelectElements.OfType<SelectScalarExpression>().Any(e => e.ColumnName?.Value == "data()") ? "' '" : "''";
            // No XML is built here. Values are concatenated without escaping characters such as &
            // or <, column names do not become elements, and the PATH argument is ignored, unlike
            // SQL Server's FOR XML PATH.
            var sb = new StringBuilder("SELECT group_concat(__x, " + sep + ") AS \"XML_F52E2B61-18A1-11d1-B105-00805F49916B\" FROM (SELECT " + string.Join(" || ", parts.Select(p => "ifnull(" + p + ",'')")) + " AS __x");
            if (qs.FromClause != null) sb.Append(" FROM ").Append(string.Join(", ", qs.FromClause.TableReferences.Select(TableSource)));
            if (qs.WhereClause != null) sb.Append(" WHERE ").Append(Bool(qs.WhereClause.SearchCondition));
            if (qs.GroupByClause != null) sb.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.OfType<ExpressionGroupingSpecification>().Select(g => Expr(g.Expression))));
            // Any OFFSET clause on the query is dropped here.
            sb.Append(OrderBy(qs.OrderByClause)).Append(Limit(qs.TopRowFilter, null)).Append(')');
            return sb.ToString();
        }

        public string SelectList(IList<SelectElement> els, List<string> names = null)
        {
            var parts = new List<string>();
            foreach (var el in els)
            {
                switch (el)
                {
                    case SelectStarExpression st:
                        parts.Add(st.Qualifier == null ? "*" : Q(st.Qualifier.Identifiers.Last().Value) + ".*");
                        names?.Add(null);
                        break;
                    case SelectScalarExpression sc:
                        {
                            string alias = sc.ColumnName?.Value;
                            if (alias == null && sc.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null) alias = cr.MultiPartIdentifier.Identifiers.Last().Value;
                            parts.Add(Expr(sc.Expression) + " AS " + Q(alias ?? ""));
                            names?.Add(alias ?? "");
                            break;
                        }
                    case SelectSetVariable sv:
                        parts.Add(Expr(sv.Expression));
                        names?.Add(sv.Variable.Name);
                        break;
                }
            }
            return string.Join(", ", parts);
        }

        public string OrderBy(OrderByClause ob)
        {
            if (ob == null) return "";
            return " ORDER BY " + string.Join(", ", ob.OrderByElements.Select(o => Expr(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : "")));
        }

        public string Limit(TopRowFilter top, OffsetClause off)
        {
            if (off != null) return " LIMIT " + (off.FetchExpression != null ? Expr(off.FetchExpression) : "-1") + " OFFSET " + Expr(off.OffsetExpression);
            // TOP ... PERCENT adds no limit, so every row comes back, and WITH TIES is not applied
            // either; SQL Server honours both.
            if (top != null && !top.Percent) return " LIMIT " + Expr(top.Expression);
            return "";
        }

        public string With(WithCtesAndXmlNamespaces w)
        {
            if (w == null || w.CommonTableExpressions.Count == 0) return "";
            return "WITH RECURSIVE " + string.Join(", ", w.CommonTableExpressions.Select(c =>
                Q(c.ExpressionName.Value) + (c.Columns.Count > 0 ? "(" + string.Join(", ", c.Columns.Select(x => Q(x.Value))) + ")" : "") + " AS (" + Query(c.QueryExpression) + ")")) + " ";
        }

        // ---------- 条件 ----------
        public string Bool(BooleanExpression b)
        {
            switch (b)
            {
                case BooleanComparisonExpression c:
                    {
                        var op = c.ComparisonType switch
                        {
                            BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                            BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=",
                            BooleanComparisonType.NotLessThan => ">=", BooleanComparisonType.NotGreaterThan => "<=", _ => "<>"
                        };
                        var l = Expr(c.FirstExpression); var r = Expr(c.SecondExpression);
                        // 数值与字符串常量比较: 按 SQL Server 的类型优先级把字符串转成数值
                        if (c.SecondExpression is StringLiteral s2 && Kind(c.FirstExpression) == 'N' && IsNumText(s2.Value)) r = s2.Value.Trim();
                        if (c.FirstExpression is StringLiteral s1 && Kind(c.SecondExpression) == 'N' && IsNumText(s1.Value)) l = s1.Value.Trim();
                        if (Kind(c.FirstExpression) == 'D' || Kind(c.SecondExpression) == 'D' || IsDateLit(c.FirstExpression) || IsDateLit(c.SecondExpression)) { l = "tsql_dnorm(" + l + ")"; r = "tsql_dnorm(" + r + ")"; }
                        if (HasCollation(c.FirstExpression) || HasCollation(c.SecondExpression) || !NeedsNoCase(c.FirstExpression, c.SecondExpression)) return "(" + l + " " + op + " " + r + ")";
                        return "(" + l + ") " + op + " (" + r + ") COLLATE NOCASE";
                    }
                case BooleanBinaryExpression bb:
                    return "(" + Bool(bb.FirstExpression) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(bb.SecondExpression) + ")";
                case BooleanNotExpression n: return "NOT (" + Bool(n.Expression) + ")";
                case BooleanParenthesisExpression p: return "(" + Bool(p.Expression) + ")";
                case BooleanIsNullExpression isn: return "(" + Expr(isn.Expression) + (isn.IsNot ? " IS NOT NULL)" : " IS NULL)");
                case LikePredicate lk:
                    {
                        var pat = Expr(lk.SecondExpression);
                        var res = lk.EscapeExpression == null && !(lk.SecondExpression is StringLiteral sl0 && !sl0.Value.Contains('['))
                            ? "tsql_like(" + Expr(lk.FirstExpression) + ", " + pat + ")"
                            : "(" + Expr(lk.FirstExpression) + " LIKE " + pat + (lk.EscapeExpression != null ? " ESCAPE " + Expr(lk.EscapeExpression) : "") + ")";
                        return lk.NotDefined ? "NOT " + res : res;
                    }
                case InPredicate ip:
                    {
                        var left = NeedsNoCase(ip.Expression, null) ? "(" + Expr(ip.Expression) + ") COLLATE NOCASE" : Expr(ip.Expression);
                        var right = ip.Subquery != null ? Query(ip.Subquery.QueryExpression) : string.Join(", ", ip.Values.Select(Expr));
                        return "(" + left + (ip.NotDefined ? " NOT IN (" : " IN (") + right + "))";
                    }
                case ExistsPredicate ex: return "EXISTS (" + Query(ex.Subquery.QueryExpression) + ")";
                case BooleanTernaryExpression bt when IsDateLit(bt.SecondExpression) || IsDateLit(bt.ThirdExpression) || Kind(bt.SecondExpression) == 'D':
                    return "(tsql_dnorm(" + Expr(bt.FirstExpression) + (bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? ") NOT BETWEEN tsql_dnorm(" : ") BETWEEN tsql_dnorm(") + Expr(bt.SecondExpression) + ") AND tsql_dnorm(" + Expr(bt.ThirdExpression) + "))";
                case BooleanTernaryExpression bt:
                    return "(" + Expr(bt.FirstExpression) + (bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT BETWEEN " : " BETWEEN ") + Expr(bt.SecondExpression) + " AND " + Expr(bt.ThirdExpression) + ")";
                case SubqueryComparisonPredicate sq:
                    {
                        var op = sq.ComparisonType switch { BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<", BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=", _ => "<>" };
                        var l = Expr(sq.Expression);
                        var inner = Query(sq.Subquery.QueryExpression);
                        if (sq.SubqueryComparisonPredicateType != SubqueryComparisonPredicateType.All && op == "=") return "((" + l + ") IN (" + inner + "))";
                        if (sq.SubqueryComparisonPredicateType == SubqueryComparisonPredicateType.All && op == "<>") return "((" + l + ") NOT IN (" + inner + "))";
                        // Over an empty subquery the aggregate is NULL, so an ALL comparison is
                        // unknown, whereas SQL Server treats ALL over no rows as true.
                        var agg = (op.StartsWith(">") ^ sq.SubqueryComparisonPredicateType == SubqueryComparisonPredicateType.All) ? "min" : "max";
                        return "((" + l + ") " + op + " (WITH __s(__v) AS (" + inner + ") SELECT " + agg + "(__v) FROM __s))";
                    }
            }
            throw new TsqlError(40000, 16, "The stand-in does not support predicate " + b.GetType().Name + ".");
        }

        static bool IsNumText(string v) => decimal.TryParse(v.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);

        // ---------- 表达式 ----------
        /// <summary>静态类别: S 字符串, N 数值, D 日期, 0 未知</summary>
        public char Kind(ScalarExpression e)
        {
            switch (e)
            {
                case StringLiteral: return 'S';
                case ColumnReferenceExpression cr: { var t = ColType(cr); return t == null ? '0' : t.IsString ? 'S' : t.IsNum ? 'N' : t.IsDate ? 'D' : '0'; }
                case IntegerLiteral or NumericLiteral or RealLiteral or MoneyLiteral: return 'N';
                case ParenthesisExpression p: return Kind(p.Expression);
                case VariableReference v: { var t = f.TypeOfVar(v.Name); return t == null ? '0' : t.IsString ? 'S' : t.IsNum ? 'N' : t.IsDate ? 'D' : '0'; }
                case GlobalVariableExpression: return 'N';
                case CastCall c: { var t = CastType(c.DataType); return t.IsString ? 'S' : t.IsNum ? 'N' : t.IsDate ? 'D' : '0'; }
                case ConvertCall c: { var t = CastType(c.DataType); return t.IsString ? 'S' : t.IsNum ? 'N' : t.IsDate ? 'D' : '0'; }
                case BinaryExpression b: { var k1 = Kind(b.FirstExpression); var k2 = Kind(b.SecondExpression); return k1 == 'D' || k2 == 'D' ? 'D' : k1 == 'S' && (k2 == 'S' || k2 == '0') || k2 == 'S' && k1 == '0' ? 'S' : k1 == 'N' && k2 == 'N' ? 'N' : '0'; }
                case UnaryExpression: return 'N';
                case LeftFunctionCall or RightFunctionCall: return 'S';
                case FunctionCall fc:
                    switch (fc.FunctionName.Value.ToLowerInvariant())
                    {
                        case "getdate": case "sysdatetime": case "getutcdate": case "sysutcdatetime": case "dateadd": case "eomonth": case "datefromparts": return 'D';
                        case "len": case "charindex": case "patindex": case "datediff": case "datepart": case "year": case "month": case "day": case "count": case "row_number":
                        case "abs": case "round": case "ceiling": case "floor": case "sum": case "avg": case "rank": case "dense_rank": case "scope_identity": case "ident_current":
                        case "object_id": case "col_length": case "datalength": case "unicode": case "ascii": case "power": case "sign": case "isnumeric": case "error_number": return 'N';
                        case "substring": case "replace": case "upper": case "lower": case "ltrim": case "rtrim": case "trim": case "stuff": case "quotename": case "newid": case "str":
                        case "space": case "replicate": case "datename": case "char": case "nchar": case "reverse": case "format": case "concat": case "error_message": case "object_name": case "db_name": return 'S';
                        case "isnull": case "coalesce": case "max": case "min": return fc.Parameters.Count > 0 ? Kind(fc.Parameters[0]) : '0';
                    }
                    return '0';
                case CoalesceExpression ce: return Kind(ce.Expressions[0]);
                case SearchedCaseExpression sc: return sc.WhenClauses.Select(w => Kind(w.ThenExpression)).FirstOrDefault(k => k != '0');
                case SimpleCaseExpression sc2: return sc2.WhenClauses.Select(w => Kind(w.ThenExpression)).FirstOrDefault(k => k != '0');
                case ParameterlessCall pc: return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? 'D' : 'S';
            }
            return '0';
        }

        /// <summary>静态类型 (结果集列的类型), 不知道时为 null</summary>
        public SqlT TypeOf(ScalarExpression e)
        {
            switch (e)
            {
                case ParenthesisExpression p: return TypeOf(p.Expression);
                case ColumnReferenceExpression cr: return ColType(cr);
                case VariableReference v: return f.TypeOfVar(v.Name);
                case CastCall c: return CastType(c.DataType);
                case ConvertCall c: return CastType(c.DataType);
                case StringLiteral sl: return SqlT.Of(sl.IsNational ? "nvarchar" : "varchar", Math.Max(1, sl.Value.Length));
                case FunctionCall fc:
                    switch (fc.FunctionName.Value.ToLowerInvariant())
                    {
                        case "getdate": case "sysdatetime": case "getutcdate": case "sysutcdatetime": return SqlT.Of("datetime");
                        case "dateadd": return TypeOf(fc.Parameters[2]) is SqlT dt && dt.IsDate ? dt : SqlT.Of("datetime");
                        case "count": case "len": case "charindex": case "datediff": case "datepart": case "year": case "month": case "day": case "object_id": case "col_length": case "patindex": case "error_number": case "@@error": return SqlT.Of("int");
                        case "count_big": case "row_number": case "rank": case "dense_rank": return SqlT.Of("bigint");
                        case "scope_identity": case "ident_current": return SqlT.Of("decimal", 0, 38, 0);
                        case "newid": return SqlT.Of("uniqueidentifier");
                        case "isnull": return fc.Parameters.Select(TypeOf).FirstOrDefault(t => t != null);
                        case "max": case "min": return fc.Parameters.Count > 0 ? TypeOf(fc.Parameters[0]) : null;
                        case "sum": return fc.Parameters.Count > 0 && TypeOf(fc.Parameters[0]) is SqlT st && !st.IsString ? (st.IsInt && st.Name != "bigint" ? SqlT.Of("int") : st) : null;
                        case "coalesce": return fc.Parameters.Select(TypeOf).FirstOrDefault(t => t != null);
                        case "avg": return TypeOf(fc.Parameters[0]) is SqlT at && at.IsInt ? at : SqlT.Of("float");
                    }
                    return null;
                case CoalesceExpression ce: return ce.Expressions.Select(TypeOf).FirstOrDefault(t => t != null);
                case BinaryExpression be:
                    {
                        var t1 = TypeOf(be.FirstExpression); var t2 = TypeOf(be.SecondExpression);
                        if (t1 == null || t2 == null) return null;
                        if (t1.IsString && t2.IsString) return SqlT.Of("nvarchar", t1.Len < 0 || t2.Len < 0 ? -1 : t1.Len + t2.Len);
                        if (t1.Name is "float" or "real" || t2.Name is "float" or "real") return SqlT.Of("float");
                        if (t1.Name is "decimal" or "money" || t2.Name is "decimal" or "money")
                            return SqlT.Of("decimal", 0, 38, (byte)Math.Max(t1.Name is "decimal" or "money" ? t1.Scale : 0, t2.Name is "decimal" or "money" ? t2.Scale : 0));
                        if (t1.IsInt && t2.IsInt) return t1.Name == "bigint" || t2.Name == "bigint" ? SqlT.Of("bigint") : SqlT.Of("int");
                        return null;
                    }
                case SearchedCaseExpression sc: return sc.WhenClauses.Select(w => TypeOf(w.ThenExpression)).Append(TypeOf(sc.ElseExpression)).FirstOrDefault(t => t != null && !t.IsString) ?? sc.WhenClauses.Select(w => TypeOf(w.ThenExpression)).FirstOrDefault(t => t != null);
                case GlobalVariableExpression gv: return gv.Name.Equals("@@identity", StringComparison.OrdinalIgnoreCase) ? SqlT.Of("decimal", 0, 38, 0) : SqlT.Of("int");
                case ParameterlessCall pc: return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? SqlT.Of("datetime") : SqlT.Of("nvarchar", 128);
            }
            return null;
        }

        /// <summary>CAST/CONVERT 中不写长度的 (n)varchar 是 30</summary>
        public static SqlT CastType(DataTypeReference dt)
        {
            var t = SqlT.From(dt);
            if ((t.IsString || t.IsBinary) && !(dt is ParameterizedDataTypeReference p && p.Parameters.Count > 0) && t.Name is not ("text" or "ntext" or "image")) t.Len = 30;
            return t;
        }

        /// <summary>比较要显式 COLLATE NOCASE 吗: 有一边是已知类型的表列 (文本列建表时已是 NOCASE) 或是数值时不用 (索引可用)</summary>
        bool NeedsNoCase(ScalarExpression a, ScalarExpression b)
        {
            bool Col(ScalarExpression e) => e is ColumnReferenceExpression cr && ColType(cr) != null && !CatalogColumn(cr);
            if (Col(a) || (b != null && Col(b))) return false;
            if (Kind(a) == 'N' || (b != null && Kind(b) == 'N')) return false;
            return true;
        }

        static bool IsDateLit(ScalarExpression e) => e is StringLiteral sl && Val.LooksDate(sl.Value);

        static bool HasCollation(ScalarExpression e) => e is PrimaryExpression pe && pe.Collation != null;

        /// <summary>显式 COLLATE: Chinese_PRC_* 按 GBK 编码 (即拼音) 排序, 其余不区分大小写</summary>
        public string Expr(ScalarExpression e)
        {
            var sql = Expr0(e);
            if (e is PrimaryExpression pe && pe.Collation != null)
                sql = "(" + sql + ") COLLATE " + (pe.Collation.Value.StartsWith("Chinese_PRC", StringComparison.OrdinalIgnoreCase) ? "CHINESE_PRC" : pe.Collation.Value.Contains("_CS_", StringComparison.OrdinalIgnoreCase) || pe.Collation.Value.EndsWith("_BIN", StringComparison.OrdinalIgnoreCase) ? "BINARY" : "NOCASE");
            return sql;
        }

        string Expr0(ScalarExpression e)
        {
            switch (e)
            {
                case null: return "NULL";
                case IntegerLiteral il: return il.Value;
                case NumericLiteral nl: return nl.Value;
                case RealLiteral rl: return rl.Value;
                case MoneyLiteral ml: return ml.Value.TrimStart('$');
                case StringLiteral sl: return Lit(sl.Value);
                case NullLiteral: return "NULL";
                case BinaryLiteral bl: return "X'" + (bl.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? bl.Value.Substring(2) : bl.Value) + (bl.Value.Length % 2 == 1 ? "0" : "") + "'";
                // DEFAULT becomes NULL, so VALUES (DEFAULT) stores NULL rather than the column's
                // default as SQL Server would.
                case DefaultLiteral: return "NULL";
                case VariableReference v: return Param(f.GetVar(v.Name));
                case GlobalVariableExpression gv: return Param(s.Global(gv.Name, f));
                case ColumnReferenceExpression cr:
                    {
                        if (cr.ColumnType == ColumnType.Wildcard) return "*";
                        if (cr.MultiPartIdentifier == null) return "*";
                        var ids = cr.MultiPartIdentifier.Identifiers;
                        if (ids.Count >= 2 && applies.TryGetValue(ids[ids.Count - 2].Value, out var aq)) return ApplyColumn(aq, ids[ids.Count - 1].Value);
                        if (ids.Count == 1) return Q(ids[0].Value);
                        return Q(ids[ids.Count - 2].Value) + "." + Q(ids[ids.Count - 1].Value);
                    }
                case ParenthesisExpression p: return "(" + Expr(p.Expression) + ")";
                case UnaryExpression u: return (u.UnaryExpressionType == UnaryExpressionType.Negative ? "-" : u.UnaryExpressionType == UnaryExpressionType.BitwiseNot ? "~" : "") + Expr(u.Expression);
                case BinaryExpression b:
                    {
                        var l = Expr(b.FirstExpression); var r = Expr(b.SecondExpression);
                        char k1 = Kind(b.FirstExpression), k2 = Kind(b.SecondExpression);
                        switch (b.BinaryExpressionType)
                        {
                            case BinaryExpressionType.Add:
                                if (k1 == 'S' && k2 == 'S') return "(" + l + " || " + r + ")";
                                if (k1 == 'N' && k2 == 'N') return "(" + l + " + " + r + ")";
                                return "tsql_add(" + l + ", " + r + ")";
                            case BinaryExpressionType.Subtract:
                                if (k1 == 'N' && k2 == 'N') return "(" + l + " - " + r + ")";
                                return "tsql_sub(" + l + ", " + r + ")";
                            case BinaryExpressionType.Multiply: return "(" + l + " * " + r + ")";
                            case BinaryExpressionType.Divide: return "tsql_div(" + l + ", " + r + ")";
                            case BinaryExpressionType.Modulo: return "(" + l + " % " + r + ")";
                            case BinaryExpressionType.BitwiseAnd: return "(" + l + " & " + r + ")";
                            case BinaryExpressionType.BitwiseOr: return "(" + l + " | " + r + ")";
                            default: return "((" + l + " | " + r + ") - (" + l + " & " + r + "))";
                        }
                    }
                case CastCall c: return "tsql_convert(" + Lit(CastType(c.DataType).ToString()) + ", " + Expr(c.Parameter) + ", -1)";
                case ConvertCall c: return "tsql_convert(" + Lit(CastType(c.DataType).ToString()) + ", " + Expr(c.Parameter) + ", " + (c.Style != null ? Expr(c.Style) : "-1") + ")";
                case TryCastCall c: return "tsql_tryconvert(" + Lit(CastType(c.DataType).ToString()) + ", " + Expr(c.Parameter) + ", -1)";
                case TryConvertCall c: return "tsql_tryconvert(" + Lit(CastType(c.DataType).ToString()) + ", " + Expr(c.Parameter) + ", " + (c.Style != null ? Expr(c.Style) : "-1") + ")";
                case SearchedCaseExpression sc:
                    return "CASE " + string.Join(" ", sc.WhenClauses.Select(w => "WHEN " + Bool(w.WhenExpression) + " THEN " + Expr(w.ThenExpression))) + (sc.ElseExpression != null ? " ELSE " + Expr(sc.ElseExpression) : "") + " END";
                case SimpleCaseExpression sc2:
                    {
                        var input = Expr(sc2.InputExpression);
                        return "CASE " + string.Join(" ", sc2.WhenClauses.Select(w => "WHEN (" + input + ") = (" + Expr(w.WhenExpression) + ") COLLATE NOCASE THEN " + Expr(w.ThenExpression))) + (sc2.ElseExpression != null ? " ELSE " + Expr(sc2.ElseExpression) : "") + " END";
                    }
                case CoalesceExpression ce: return ce.Expressions.Count == 1 ? Expr(ce.Expressions[0]) : "coalesce(" + string.Join(", ", ce.Expressions.Select(Expr)) + ")";
                case NullIfExpression ni: return "nullif(" + Expr(ni.FirstExpression) + ", " + Expr(ni.SecondExpression) + ")";
                case IIfCall iif: return "CASE WHEN " + Bool(iif.Predicate) + " THEN " + Expr(iif.ThenExpression) + " ELSE " + Expr(iif.ElseExpression) + " END";
                case ScalarSubquery sq: return "(" + Query(sq.QueryExpression) + ")";
                case LeftFunctionCall lf: return "tsql_left(" + Expr(lf.Parameters[0]) + ", " + Expr(lf.Parameters[1]) + ")";
                case RightFunctionCall rf: return "tsql_right(" + Expr(rf.Parameters[0]) + ", " + Expr(rf.Parameters[1]) + ")";
                case ParameterlessCall pc:
                    // CURRENT_USER, SESSION_USER, SYSTEM_USER and USER all give the fixed name
                    // dbo, not the caller's login or user.
                    return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? "tsql_getdate()" : "'dbo'";
                case FunctionCall fc: return Func(fc);
            }
            throw new TsqlError(40000, 16, "The stand-in does not support expression " + e.GetType().Name + ".");
        }

        public static string DatePartName(ScalarExpression e) => e switch
        {
            ColumnReferenceExpression cr => cr.MultiPartIdentifier.Identifiers.Last().Value.ToLowerInvariant(),
            Literal l => l.Value.ToLowerInvariant(),
            _ => e.ScriptTokenStream != null ? e.ScriptTokenStream[e.FirstTokenIndex].Text.ToLowerInvariant() : "day"
        };

        string Func(FunctionCall fc)
        {
            var name = fc.FunctionName.Value.ToLowerInvariant();
            var ps = fc.Parameters;
            string A(int i) => i < ps.Count ? Expr(ps[i]) : "NULL";
            string All() => string.Join(", ", ps.Select(Expr));
            var overOrder = fc.OverClause?.OrderByClause;
            if (overOrder != null && curOrder != null && fc.OverClause.Partitions.Count == 0 && overOrder.OrderByElements.All(o => o.Expression is not ColumnReferenceExpression && Kind(o.Expression) != 'N' || o.Expression is ScalarSubquery))
                overOrder = curOrder;
            string over = fc.OverClause == null ? "" : " OVER (" +
                (fc.OverClause.Partitions.Count > 0 ? "PARTITION BY " + string.Join(", ", fc.OverClause.Partitions.Select(Expr)) : "") +
                (overOrder != null ? OrderBy(overOrder) : "") + ")";
            string distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
            if (fc.CallTarget != null)
            {
                if (s.ObjectType(fc.FunctionName.Value) != "FN")
                    throw new TsqlError(4121, 16, $"Cannot find either column or the user-defined function or aggregate \"{fc.FunctionName.Value}\", or the name is ambiguous.");
                return "tsql_udf(" + Lit(fc.FunctionName.Value) + (ps.Count > 0 ? ", " + All() : "") + ")";
            }
            switch (name)
            {
                case "isnull": return "ifnull(" + A(0) + ", " + A(1) + ")";
                case "getdate": case "sysdatetime": case "current_timestamp": return "tsql_getdate()";
                case "getutcdate": case "sysutcdatetime": return "tsql_getutcdate()";
                case "count": case "count_big":
                    return "count(" + distinct + (ps.Count == 0 || ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "*" : A(0)) + ")" + over;
                case "sum": case "min": case "max": case "avg": return name + "(" + distinct + A(0) + ")" + over;
                case "row_number": case "rank": case "dense_rank": case "ntile": case "lag": case "lead": case "first_value": case "last_value":
                    return name + "(" + All() + ")" + over;
                // Any WITHIN GROUP ordering is not passed on, so the concatenation order is
                // whatever SQLite's group_concat produces.
                case "string_agg": return "group_concat(" + A(0) + ", " + A(1) + ")";
                case "len": return "length(rtrim(" + A(0) + "))";
                case "datalength": return "tsql_datalength(" + A(0) + ")";
                case "substring": return "tsql_substring(" + All() + ")";
                case "upper": case "lower": case "ltrim": case "rtrim": case "trim": case "abs": case "unicode": case "char": case "coalesce": case "nullif":
                    return name + "(" + All() + ")";
                case "nchar": return "char(" + A(0) + ")";
                case "ascii": return "unicode(" + A(0) + ")";
                case "concat": return "(" + string.Join(" || ", ps.Select(p => "ifnull(" + Expr(p) + ", '')")) + ")";
                case "newid": return "tsql_newid()";
                case "newsequentialid":
                    // Allowed only while writing inline DDL text, yet it yields a random id like
                    // NEWID rather than SQL Server's increasing sequence.
                    if (!Inline) throw new TsqlError(302, 16, "The newsequentialid() built-in function can only be used in a DEFAULT expression for a column of type 'uniqueidentifier' in a CREATE TABLE or ALTER TABLE statement.", true);
                    return "tsql_newid()";
                case "dateadd": return "tsql_dateadd(" + Lit(DatePartName(ps[0])) + ", " + A(1) + ", " + A(2) + ")";
                case "datediff": case "datediff_big": return "tsql_datediff(" + Lit(DatePartName(ps[0])) + ", " + A(1) + ", " + A(2) + ")";
                case "datepart": return "tsql_datepart(" + Lit(DatePartName(ps[0])) + ", " + A(1) + ")";
                case "datename": return "tsql_datename(" + Lit(DatePartName(ps[0])) + ", " + A(1) + ")";
                case "year": case "month": case "day": return "tsql_datepart(" + Lit(name) + ", " + A(0) + ")";
                case "scope_identity": return Param(f.ScopeIdentity);
                case "error_message": case "error_number": case "error_severity": case "error_state": case "error_line": case "error_procedure":
                    return Param(s.ErrorInfo(name));
                // Only 1 or 0 comes back; SQL Server's -1 for an uncommittable transaction never
                // appears.
                case "xact_state": return Param(s.TranCount > 0 ? 1L : 0L);
                // Any database id argument is ignored, and the session's database name is always
                // returned.
                case "db_name": return Lit(s.Database);
                // These ignore their arguments and always name dbo, whatever user or schema is
                // asked about.
                case "schema_name": case "user_name": case "suser_sname": case "suser_name": case "current_user": return "'dbo'";
                // A fixed host name, not the client machine's.
                case "host_name": return "'localhost'";
                case "app_name": return "'.Net SqlClient Data Provider'";
                // Always 1, the id of dbo, whatever schema name is passed.
                case "schema_id": return "1";
                // Membership and permission checks always report 1 without consulting any roles or
                // permissions.
                case "is_srvrolemember": case "is_member": case "has_perms_by_name": return "1";
                case "serverproperty": return "tsql_serverproperty(" + A(0) + ")";
                default:
                    if (s.ObjectType(fc.FunctionName.Value) == "FN") return "tsql_udf(" + Lit(fc.FunctionName.Value) + (ps.Count > 0 ? ", " + All() : "") + ")";
                    return "tsql_" + name + "(" + All() + ")";
            }
        }
    }
}
