// SQL Server 替身: SELECT/INSERT/UPDATE/DELETE, DDL, EXEC 与存储过程调用, RPC 请求.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public partial class Session
    {
        // ---------- SELECT ----------
        void DoSelect(SelectStatement sel, Frame f)
        {
            var g = new Gen(this, f);
            var with = g.With(sel.WithCtesAndXmlNamespaces);
            var q = sel.QueryExpression;
            var spec = q as QuerySpecification;
            if (spec != null && spec.SelectElements.Any(e => e is SelectSetVariable))
            {
                AssignSelect(spec, with, f);
                return;
            }
            var names = new List<string>();
            string sql = with + (spec != null ? g.Spec(spec, names) : g.Query(q));
            var stat = StaticTypes(q, g);
            var rs = Query(sql, g.Pars, stat);
            if (sel.Into != null)
            {
                var target = g.TableName(sel.Into);
                if (ObjectType(target) != null) throw new TsqlError(2714, 16, $"There is already an object named '{target}' in the database.");
                // An unnamed result column becomes a table column named "column" plus its 1-based
                // position (the second unnamed column gives column2), unlike SQL Server, which
                // rejects SELECT INTO when a result column has no name.
                var cols = rs.Names.Select((n, i) => Gen.Q(n == "" ? "column" + (i + 1) : n) + " " + rs.Types[i] + (rs.Types[i].IsString ? " COLLATE NOCASE" : "")).ToList();
                Exec("CREATE " + (target.StartsWith('#') ? "TEMP " : "") + "TABLE " + Gen.Q(target) + " (" + string.Join(", ", cols) + ")");
                if (target.StartsWith('#') && f.InProc) f.TempTables.Add(target);
                InsertRows(target, null, rs);
                SchemaChanged();
                RowCount = rs.Rows.Count;
                Done(f, RowCount, true, 0xC3);
                return;
            }
            if (FmtOnly) rs.Rows.Clear();
            RowCount = rs.Rows.Count;
            o.Result(rs);
            Done(f, RowCount);
        }

        List<SqlT> StaticTypes(QueryExpression q, Gen g)
        {
            while (q is BinaryQueryExpression bq) q = bq.FirstQueryExpression;
            while (q is QueryParenthesisExpression qp) q = qp.QueryExpression;
            if (q is not QuerySpecification qs || qs.SelectElements.Any(e => e is SelectStarExpression)) return null;
            return qs.SelectElements.Select(e => e is SelectScalarExpression sc ? g.TypeOf(sc.Expression) : null).ToList();
        }

        void InsertRows(string table, IList<string> cols, Rs rs)
        {
            if (rs.Rows.Count == 0) return;
            int n = rs.Names.Count;
            cols ??= ImplicitColumns(table, n);
            var colSql = cols != null ? " (" + string.Join(", ", cols.Select(Gen.Q)) + ")" : "";
            var sql = "INSERT INTO " + Gen.Q(table) + colSql + " VALUES (" + string.Join(", ", Enumerable.Range(0, n).Select(i => "@c" + i)) + ")";
            foreach (var row in rs.Rows)
            {
                var p = new Dictionary<string, object>();
                for (int i = 0; i < n; i++) p["@c" + i] = row[i];
                Query(sql, p);
            }
        }

        void AssignSelect(QuerySpecification spec, string with, Frame f)
        {
            var g = new Gen(this, f);
            var els = spec.SelectElements.Cast<SelectSetVariable>().ToList();
            // @s = @s + expr (或 isnull(@s,'') + expr): 逐行累加
            var folds = new Dictionary<int, ScalarExpression>();
            var exprs = new List<ScalarExpression>();
            for (int i = 0; i < els.Count; i++)
            {
                var e = els[i].Expression;
                if (e is BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } be && RefersVar(be.FirstExpression, els[i].Variable.Name))
                { folds[i] = be.FirstExpression; exprs.Add(be.SecondExpression); }
                else exprs.Add(e);
            }
            var tmp = new QuerySpecification { FromClause = spec.FromClause, WhereClause = spec.WhereClause, GroupByClause = spec.GroupByClause, HavingClause = spec.HavingClause, OrderByClause = spec.OrderByClause, TopRowFilter = spec.TopRowFilter, UniqueRowFilter = spec.UniqueRowFilter, OffsetClause = spec.OffsetClause };
            foreach (var e in exprs) tmp.SelectElements.Add(new SelectScalarExpression { Expression = e });
            var rs = Query(with + g.Spec(tmp), g.Pars);
            foreach (var row in rs.Rows)
            {
                for (int i = 0; i < els.Count; i++)
                {
                    var name = els[i].Variable.Name;
                    if (folds.TryGetValue(i, out var start))
                    {
                        var cur = f.GetVar(name);
                        if (cur == null && start is not VariableReference) cur = Eval(((FunctionCall)start).Parameters[1], f);
                        SetVar(f, name, Functions.Arith('+', cur, row[i]));
                    }
                    else SetVar(f, name, row[i]);
                }
            }
            RowCount = rs.Rows.Count;
        }

        static bool RefersVar(ScalarExpression e, string name) =>
            e is VariableReference v && v.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || e is FunctionCall fc && fc.FunctionName.Value.Equals("isnull", StringComparison.OrdinalIgnoreCase) && fc.Parameters.Count == 2 && fc.Parameters[0] is VariableReference v2 && v2.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

        // ---------- INSERT / UPDATE / DELETE ----------
        string TargetTable(TableReference t, Gen g) => t switch
        {
            NamedTableReference nt => g.TableName(nt.SchemaObject),
            VariableTableReference vt => g.TableVarName(vt.Variable.Name),
            _ => throw new TsqlError(40000, 16, "Unsupported DML target " + t.GetType().Name)
        };

        static string Returning(IList<SelectElement> cols, Gen g)
        {
            var parts = new List<string>();
            foreach (var c in cols)
            {
                if (c is SelectStarExpression) { parts.Add("*"); continue; }
                var sc = (SelectScalarExpression)c;
                string alias = sc.ColumnName?.Value;
                if (sc.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null)
                {
                    var col = cr.MultiPartIdentifier.Identifiers.Last().Value;
                    parts.Add(Gen.Q(col) + " AS " + Gen.Q(alias ?? col));
                }
                else parts.Add(StripPseudo(g.Expr(sc.Expression)) + " AS " + Gen.Q(alias ?? ""));
            }
            return " RETURNING " + string.Join(", ", parts);
        }
        static string StripPseudo(string sql) => Regex.Replace(sql, "\"(inserted|deleted)\"\\.", "", RegexOptions.IgnoreCase);

        void Output(Rs rs, OutputClause oc, OutputIntoClause oi, Frame f, Gen g)
        {
            if (oi != null)
            {
                var target = TargetTable(oi.IntoTable, g);
                var cols = oi.IntoTableColumns.Count > 0 ? oi.IntoTableColumns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList() : null;
                InsertRows(target, cols, rs);
            }
            else if (oc != null) { o.Result(rs); }
        }

        void DoInsert(InsertStatement ins, Frame f)
        {
            var g = new Gen(this, f);
            var sp = ins.InsertSpecification;
            var table = TargetTable(sp.Target, g);
            var cols = sp.Columns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList();
            if (cols.Count == 0)
            {
                // 不写列名时值对应除身份列以外的各列 (SQL Server 的规则)
                int nv = sp.InsertSource is ValuesInsertSource { IsDefaultValues: false } v0 && v0.RowValues.Count > 0 ? v0.RowValues[0].ColumnValues.Count
                    : sp.InsertSource is SelectInsertSource { Select: QuerySpecification q0 } && !q0.SelectElements.Any(e => e is SelectStarExpression) ? q0.SelectElements.Count : -1;
                if (nv > 0 && ImplicitColumns(table, nv) is List<string> ic) cols = ic;
            }
            var colSql = cols.Count > 0 ? " (" + string.Join(", ", cols.Select(Gen.Q)) + ")" : "";
            string src;
            switch (sp.InsertSource)
            {
                case ValuesInsertSource vs when vs.IsDefaultValues: src = " DEFAULT VALUES"; break;
                case ValuesInsertSource vs:
                    {
                        var types = ColumnTypes(table);
                        var names = cols.Count > 0 ? cols : types.Keys.ToList();
                        src = " VALUES " + string.Join(", ", vs.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select((v, i) => i < names.Count ? ValueFor(types, names[i], v, g) : g.Expr(v))) + ")"));
                        break;
                    }
                case SelectInsertSource ss: src = " " + g.Query(ss.Select) + (ss.Select is QuerySpecification { FromClause: not null } ? "" : ""); break;
                case ExecuteInsertSource es:
                    {
                        var cap = new CaptureOut();
                        var saved = o; o = cap;
                        try { DoExecSpec(es.Execute, f); } finally { o = saved; }
                        long total = 0;
                        foreach (var rs0 in cap.Results) { InsertRows(table, cols.Count > 0 ? cols : null, rs0); total += rs0.Rows.Count; }
                        RowCount = total; Done(f, total, true, 0xC3);
                        return;
                    }
                default: throw new TsqlError(40000, 16, "Unsupported INSERT source");
            }
            var outCols = sp.OutputClause?.SelectColumns ?? sp.OutputIntoClause?.SelectColumns;
            var sql = g.With(ins.WithCtesAndXmlNamespaces) + "INSERT INTO " + Gen.Q(table) + colSql + src + (outCols != null ? Returning(outCols, g) : "");
            var res = Query(sql, g.Pars);
            var changes = outCols != null ? res.Rows.Count : RowChanges;
            if (changes > 0 && HasIdentity(table))
            {
                var id = (long)Query("SELECT last_insert_rowid()", null).Rows[0][0];
                f.ScopeIdentity = id; Identity = id;
            }
            if (outCols != null) Output(res, sp.OutputClause, sp.OutputIntoClause, f, g);
            RowCount = changes;
            Done(f, changes, true, 0xC3);
        }

        /// <summary>INSERT 不写列名而表有身份列时, 值对应的列 (除身份列外的各列); 用不着时 null</summary>
        List<string> ImplicitColumns(string table, int values)
        {
            if (!HasIdentity(table)) return null;
            var all = Query("SELECT name, type, pk FROM pragma_table_info(@t) ORDER BY cid", new() { ["@t"] = table }).Rows;
            var ident = all.FirstOrDefault(r => (long)r[2] == 1 && string.Equals((string)r[1], "INTEGER", StringComparison.OrdinalIgnoreCase));
            if (ident == null || all.Count - 1 != values) return null;
            return all.Where(r => r != ident).Select(r => (string)r[0]).ToList();
        }

        /// <summary>表的列与声明类型 (按列序)</summary>
        Dictionary<string, SqlT> ColumnTypes(string table) => TableColumns(table);

        /// <summary>写入日期列的字符串常量先规范成存储格式 (与参数, getdate() 的格式一致, 比较才对); bit 列的 'True'/'False', '1'/'0' 转成 1/0 (同 SQL Server)</summary>
        static string ValueFor(Dictionary<string, SqlT> types, string col, ScalarExpression v, Gen g)
        {
            if (v is StringLiteral sl && types.TryGetValue(col, out var t) && t != null && (t.IsDate || t.Name == "bit"))
            {
                try { return t.IsDate ? Gen.Lit(Val.Str(Val.To(sl.Value, t))) : Val.Str(Val.To(sl.Value, t)); } catch (TsqlError) { }
            }
            return g.Expr(v);
        }

        /// <summary>从 FROM 树中摘掉更新目标表, 其 ON 条件移到 WHERE (不改原树: 过程的语法树是缓存共用的)</summary>
        static TableReference Remove(TableReference t, TableReference target, List<BooleanExpression> conds)
        {
            if (t == target) return null;
            switch (t)
            {
                case QualifiedJoin qj:
                    {
                        var l = Remove(qj.FirstTableReference, target, conds); var r = Remove(qj.SecondTableReference, target, conds);
                        if (l == null || r == null) { conds.Add(qj.SearchCondition); return l ?? r; }
                        if (l == qj.FirstTableReference && r == qj.SecondTableReference) return qj;
                        return new QualifiedJoin { FirstTableReference = l, SecondTableReference = r, QualifiedJoinType = qj.QualifiedJoinType, SearchCondition = qj.SearchCondition };
                    }
                case UnqualifiedJoin uj:
                    {
                        var l = Remove(uj.FirstTableReference, target, conds); var r = Remove(uj.SecondTableReference, target, conds);
                        if (l == null || r == null) return l ?? r;
                        if (l == uj.FirstTableReference && r == uj.SecondTableReference) return uj;
                        return new UnqualifiedJoin { FirstTableReference = l, SecondTableReference = r, UnqualifiedJoinType = uj.UnqualifiedJoinType };
                    }
                case JoinParenthesisTableReference jp: { var inner = Remove(jp.Join, target, conds); if (inner == null) return null; return inner == jp.Join ? jp : new JoinParenthesisTableReference { Join = inner }; }
            }
            return t;
        }

        static IEnumerable<TableReference> Leaves(TableReference t)
        {
            switch (t)
            {
                case JoinTableReference j: return Leaves(j.FirstTableReference).Concat(Leaves(j.SecondTableReference));
                case JoinParenthesisTableReference jp: return Leaves(jp.Join);
                default: return new[] { t };
            }
        }

        /// <summary>目标名 (可能是 FROM 中的别名) 对应的表引用</summary>
        static TableReference FindTarget(FromClause from, TableReference target)
        {
            string tname = target switch { NamedTableReference nt => nt.SchemaObject.BaseIdentifier.Value, VariableTableReference vt => vt.Variable.Name, _ => null };
            if (from == null || tname == null) return null;
            foreach (var leaf in from.TableReferences.SelectMany(Leaves))
            {
                string alias = leaf switch { NamedTableReference n => n.Alias?.Value, VariableTableReference v => v.Alias?.Value, _ => (leaf as TableReferenceWithAlias)?.Alias?.Value };
                string bname = leaf switch { NamedTableReference n => n.SchemaObject.BaseIdentifier.Value, VariableTableReference v => v.Variable.Name, _ => null };
                if (alias != null && alias.Equals(tname, StringComparison.OrdinalIgnoreCase)) return leaf;
                if (alias == null && bname != null && bname.Equals(tname, StringComparison.OrdinalIgnoreCase)) return leaf;
            }
            foreach (var leaf in from.TableReferences.SelectMany(Leaves))
                if (leaf is NamedTableReference n && n.SchemaObject.BaseIdentifier.Value.Equals(tname, StringComparison.OrdinalIgnoreCase)) return leaf;
            return null;
        }

        void DoUpdate(UpdateStatement up, Frame f)
        {
            var g = new Gen(this, f);
            var sp = up.UpdateSpecification;
            var inFrom = FindTarget(sp.FromClause, sp.Target);
            var targetRef = inFrom ?? sp.Target;
            var table = TargetTable(targetRef, g);
            string alias = targetRef switch { NamedTableReference n => n.Alias?.Value, VariableTableReference v => v.Alias?.Value ?? v.Variable.Name, _ => null };
            g.AddTable(alias ?? table, table);
            var sets = new List<string>();
            var varSets = new List<(string name, string expr)>();
            foreach (var sc in sp.SetClauses)
            {
                if (sc is not AssignmentSetClause a) throw new TsqlError(40000, 16, "Unsupported SET clause");
                string val = a.Column != null ? ValueFor(ColumnTypes(table), a.Column.MultiPartIdentifier.Identifiers.Last().Value, a.NewValue, g) : g.Expr(a.NewValue);
                if (a.Column != null)
                {
                    var col = Gen.Q(a.Column.MultiPartIdentifier.Identifiers.Last().Value);
                    if (a.AssignmentKind != AssignmentKind.Equals)
                        val = "tsql_arith('" + (a.AssignmentKind switch { AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*", AssignmentKind.DivideEquals => "/", _ => "%" }) + "', " + col + ", " + val + ")";
                    sets.Add(col + " = " + val);
                    if (a.Variable != null) varSets.Add((a.Variable.Name, col));
                }
                else if (a.Variable != null) varSets.Add((a.Variable.Name, val));
            }
            if (sets.Count == 0) sets.Add("rowid = rowid");
            var conds = new List<BooleanExpression>();
            string from = "";
            if (sp.FromClause != null)
            {
                var rest = new List<TableReference>();
                foreach (var tr in sp.FromClause.TableReferences)
                {
                    var r = inFrom != null ? Remove(tr, inFrom, conds) : tr;
                    if (r != null) rest.Add(r);
                }
                if (rest.Count > 0) from = " FROM " + string.Join(", ", rest.Select(g.TableSource));
            }
            var where = new List<string>();
            foreach (var c in conds) where.Add(g.Bool(c));
            if (sp.WhereClause?.SearchCondition != null) where.Add(g.Bool(sp.WhereClause.SearchCondition));
            if (sp.TopRowFilter != null)
            {
                var sub = "SELECT " + Gen.Q(alias ?? table) + ".rowid FROM " + Gen.Q(table) + (alias != null ? " AS " + Gen.Q(alias) : "") + from.Replace(" FROM ", ", ") + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + g.Limit(sp.TopRowFilter, null);
                where = new List<string> { Gen.Q(alias ?? table) + ".rowid IN (" + sub + ")" };
                from = "";
            }
            var outCols = sp.OutputClause?.SelectColumns ?? sp.OutputIntoClause?.SelectColumns;
            string ret = outCols != null ? Returning(outCols, g) : varSets.Count > 0 ? " RETURNING " + string.Join(", ", varSets.Select(v => StripTarget(v.expr))) : "";
            var sql = g.With(up.WithCtesAndXmlNamespaces) + "UPDATE " + Gen.Q(table) + (alias != null ? " AS " + Gen.Q(alias) : "") + " SET " + string.Join(", ", sets) + from + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + ret;
            var res = Query(sql, g.Pars);
            long changes = ret != "" ? res.Rows.Count : RowChanges;
            if (outCols != null) Output(res, sp.OutputClause, sp.OutputIntoClause, f, g);
            else if (varSets.Count > 0 && res.Rows.Count > 0)
                for (int i = 0; i < varSets.Count; i++) SetVar(f, varSets[i].name, res.Rows[^1][i]);
            RowCount = changes;
            Done(f, changes, true, 0xC5);
        }
        static string StripTarget(string e) => e;

        void DoDelete(DeleteStatement del, Frame f)
        {
            var g = new Gen(this, f);
            var sp = del.DeleteSpecification;
            var inFrom = FindTarget(sp.FromClause, sp.Target);
            var targetRef = inFrom ?? sp.Target;
            var table = TargetTable(targetRef, g);
            g.AddTable((targetRef as NamedTableReference)?.Alias?.Value ?? table, table);
            if (sp.FromClause != null) foreach (var tr in sp.FromClause.TableReferences) g.TableSource(tr);
            string where = sp.WhereClause?.SearchCondition != null ? g.Bool(sp.WhereClause.SearchCondition) : null;
            string sql;
            if (sp.FromClause != null || sp.TopRowFilter != null)
            {
                string alias = targetRef switch { NamedTableReference n => n.Alias?.Value, VariableTableReference v => v.Alias?.Value ?? v.Variable.Name, _ => null } ?? table;
                string from = sp.FromClause != null ? string.Join(", ", sp.FromClause.TableReferences.Select(g.TableSource)) : Gen.Q(table) + " AS " + Gen.Q(alias);
                if (sp.FromClause != null && inFrom == null) from = Gen.Q(table) + ", " + from;
                sql = "DELETE FROM " + Gen.Q(table) + " WHERE rowid IN (SELECT " + Gen.Q(alias) + ".rowid FROM " + from + (where != null ? " WHERE " + where : "") + g.Limit(sp.TopRowFilter, null) + ")";
            }
            else sql = "DELETE FROM " + Gen.Q(table) + (where != null ? " WHERE " + where : "");
            var outCols = sp.OutputClause?.SelectColumns ?? sp.OutputIntoClause?.SelectColumns;
            if (outCols != null) sql += Returning(outCols, g);
            var res = Query(g.With(del.WithCtesAndXmlNamespaces) + sql, g.Pars);
            long changes = outCols != null ? res.Rows.Count : RowChanges;
            if (outCols != null) Output(res, sp.OutputClause, sp.OutputIntoClause, f, g);
            RowCount = changes;
            Done(f, changes, true, 0xC4);
        }

        // ---------- DDL ----------
        void CreateTable(string name, TableDefinition def, Frame f, bool temp)
        {
            var g = new Gen(this, f) { Inline = true };
            var cols = new List<string>();
            var identity = def.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
            long seed = 1;
            // Only the identity seed is used: the increment is ignored and new values always step
            // by one, unlike SQL Server, which steps by the declared increment.
            if (identity?.IdentityOptions?.IdentitySeed != null) seed = Convert.ToInt64(Eval(identity.IdentityOptions.IdentitySeed, f));
            foreach (var c in def.ColumnDefinitions) cols.Add(ColumnSql(c, g, identity, false, temp));
            // Only FOREIGN KEY, UNIQUE and PRIMARY KEY table constraints are carried over. CHECK
            // constraints, at table or column level, are dropped, unlike SQL Server, which
            // enforces them on every insert and update.
            foreach (var tc in def.TableConstraints)
            {
                if (tc is ForeignKeyConstraintDefinition fk && !temp)
                    cols.Add("FOREIGN KEY (" + string.Join(", ", fk.Columns.Select(x => Gen.Q(x.Value))) + ")" + References(fk, g));
                if (tc is UniqueConstraintDefinition u)
                {
                    var cs = u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
                    if (identity != null && u.IsPrimaryKey && cs.Count == 1 && cs[0].Equals(identity.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase)) continue;
                    cols.Add((u.IsPrimaryKey && identity == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", cs.Select(Gen.Q)) + ")");
                }
            }
            if (ObjectType(name) != null && !(temp && name.StartsWith("__tv"))) throw new TsqlError(2714, 16, $"There is already an object named '{name}' in the database.");
            Exec("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Gen.Q(name) + " (" + string.Join(", ", cols) + ")");
            if (identity != null && seed != 1)
                Query("INSERT INTO " + (temp ? "temp." : "main.") + "sqlite_sequence (name, seq) VALUES (@n, @s)", new() { ["@n"] = name, ["@s"] = seed - 1 });
            SchemaChanged();
        }

        /// <summary>外键 (SQLite 连接上开了 foreign_keys, 违反时报 547)</summary>
        static string References(ForeignKeyConstraintDefinition fk, Gen g)
        {
            static string Act(DeleteUpdateAction a) => a switch { DeleteUpdateAction.Cascade => "CASCADE", DeleteUpdateAction.SetNull => "SET NULL", DeleteUpdateAction.SetDefault => "SET DEFAULT", _ => null };
            var sql = " REFERENCES " + Gen.Q(g.TableName(fk.ReferenceTableName)) + (fk.ReferencedTableColumns.Count > 0 ? " (" + string.Join(", ", fk.ReferencedTableColumns.Select(x => Gen.Q(x.Value))) + ")" : "");
            if (Act(fk.DeleteAction) is string d) sql += " ON DELETE " + d;
            if (Act(fk.UpdateAction) is string u) sql += " ON UPDATE " + u;
            return sql;
        }

        string ColumnSql(ColumnDefinition c, Gen g, ColumnDefinition identity, bool forAlter, bool temp = true)
        {
            var sb = new StringBuilder(Gen.Q(c.ColumnIdentifier.Value));
            // 身份列是 SQLite 的 rowid 别名 (声明必须是 INTEGER); 原来的类型写在注释里, 结果集按它送 (bigint 身份列仍是 Int64)
            if (c == identity && !forAlter) return sb.Append(" INTEGER /*" + (c.DataType != null ? SqlT.From(c.DataType) : SqlT.Of("int")) + "*/ PRIMARY KEY AUTOINCREMENT").ToString();
            var t = c.DataType != null ? SqlT.From(c.DataType) : SqlT.Of("nvarchar", -1);
            sb.Append(' ').Append(t);
            foreach (var con in c.Constraints)
            {
                switch (con)
                {
                    // When a column is added by ALTER TABLE without a constant default, NOT NULL
                    // is dropped and the column stays nullable. SQL Server instead keeps NOT NULL,
                    // and rejects the column if the table already has rows.
                    case NullableConstraintDefinition n when !n.Nullable && !(forAlter && !ConstantDefault(c)): sb.Append(" NOT NULL"); break;
                    // In ALTER TABLE ADD, column-level UNIQUE, PRIMARY KEY and FOREIGN KEY
                    // constraints are skipped here, unlike SQL Server, which creates them with the
                    // column.
                    case UniqueConstraintDefinition u when !forAlter: sb.Append(u.IsPrimaryKey && identity == null ? " PRIMARY KEY" : " UNIQUE"); break;
                    case ForeignKeyConstraintDefinition fk when !forAlter && !temp: sb.Append(References(fk, g)); break;
                }
            }
            if (c.DefaultConstraint != null)
            {
                var d = c.DefaultConstraint.Expression;
                while (d is ParenthesisExpression p) d = p.Expression;
                bool constant = d is Literal || d is UnaryExpression { Expression: Literal };
                if (constant || !forAlter) sb.Append(" DEFAULT (" + g.Expr(d) + ")");
            }
            if (t.IsString) sb.Append(" COLLATE NOCASE");
            return sb.ToString();
        }

        /// <summary>列有常量默认值 (ALTER TABLE ADD 时 SQLite 只接受常量默认值的 NOT NULL 列)</summary>
        static bool ConstantDefault(ColumnDefinition c)
        {
            var d = c.DefaultConstraint?.Expression;
            while (d is ParenthesisExpression p) d = p.Expression;
            return d is Literal and not NullLiteral || d is UnaryExpression { Expression: Literal };
        }

        void AlterAdd(AlterTableAddTableElementStatement at, Frame f)
        {
            var g = new Gen(this, f) { Inline = true };
            var table = g.TableName(at.SchemaObjectName);
            foreach (var c in at.Definition.ColumnDefinitions)
            {
                Exec("ALTER TABLE " + Gen.Q(table) + " ADD COLUMN " + ColumnSql(c, g, null, true));
                if (c.DefaultConstraint != null)
                {
                    var d = c.DefaultConstraint.Expression;
                    while (d is ParenthesisExpression p) d = p.Expression;
                    if (!(d is Literal || d is UnaryExpression { Expression: Literal }))
                    {
                        var g2 = new Gen(this, f);
                        Query("UPDATE " + Gen.Q(table) + " SET " + Gen.Q(c.ColumnIdentifier.Value) + " = " + g2.Expr(d), g2.Pars);
                    }
                }
            }
            // Only non-primary UNIQUE constraints are added here, as unique indexes. PRIMARY KEY,
            // FOREIGN KEY and CHECK constraints in ALTER TABLE ADD are ignored, unlike SQL Server,
            // which adds and enforces them. An unnamed UNIQUE constraint gets a random index name.
            foreach (var tc in at.Definition.TableConstraints)
                if (tc is UniqueConstraintDefinition { IsPrimaryKey: false } u)
                    Exec("CREATE UNIQUE INDEX IF NOT EXISTS " + Gen.Q(table + "$" + (u.ConstraintIdentifier?.Value ?? "uq" + Guid.NewGuid().ToString("N"))) + " ON " + Gen.Q(table) + " (" + string.Join(", ", u.Columns.Select(x => Gen.Q(x.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
            SchemaChanged();
        }

        void CreateIndex(CreateIndexStatement ci, Frame f)
        {
            var g = new Gen(this, f);
            var table = g.TableName(ci.OnName);
            var cols = string.Join(", ", ci.Columns.Select(c => Gen.Q(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")));
            var head = "CREATE " + (ci.Unique ? "UNIQUE " : "") + "INDEX ";
            var name = ci.Name.Value;
            var exists = Query("SELECT tbl_name FROM sqlite_master WHERE type='index' AND name = @n COLLATE NOCASE UNION ALL SELECT tbl_name FROM sqlite_temp_master WHERE type='index' AND name = @n COLLATE NOCASE", new() { ["@n"] = name });
            if (exists.Rows.Count > 0)
            {
                if (((string)exists.Rows[0][0]).Equals(table, StringComparison.OrdinalIgnoreCase)) throw new TsqlError(1913, 16, $"The operation failed because an index or statistics with name '{name}' already exists on table '{table}'.");
                // SQLite index names are unique across the whole database. A name already used on
                // another table is therefore stored here as table$name, unlike SQL Server, where
                // index names only need to be unique within one table and the name is kept as
                // given.
                name = table + "$" + name;
            }
            Exec(head + Gen.Q(name) + " ON " + Gen.Q(table) + " (" + cols + ")" + (ci.FilterPredicate == null ? "" : " WHERE " + g.Bool(ci.FilterPredicate)));
        }

        void CreateView(ViewStatementBody vb, Frame f)
        {
            var name = vb.SchemaObjectName.BaseIdentifier.Value;
            var g = new Gen(this, f) { Inline = true };
            var sel = vb.SelectStatement;
            var sql = g.With(sel.WithCtesAndXmlNamespaces) + g.Query(sel.QueryExpression);
            var cols = vb.Columns.Count > 0 ? " (" + string.Join(", ", vb.Columns.Select(c => Gen.Q(c.Value))) + ")" : "";
            bool alter = vb is AlterViewStatement || vb is CreateOrAlterViewStatement;
            if (ObjectType(name) != null)
            {
                if (!alter) throw new TsqlError(2714, 16, $"There is already an object named '{name}' in the database.");
                Exec("DROP VIEW IF EXISTS " + Gen.Q(name));
            }
            Exec("CREATE VIEW " + Gen.Q(name) + cols + " AS " + sql);
            SchemaChanged();
        }

        // ---------- EXEC ----------
        public class Arg { public string Name; public object Value; public bool Output; public string OutVar; public SqlT Type; }

        void DoExec(ExecuteStatement ex, Frame f) => DoExecSpec(ex.ExecuteSpecification, f);

        void DoExecSpec(ExecuteSpecification spec, Frame f)
        {
            switch (spec.ExecutableEntity)
            {
                case ExecutableStringList sl:
                    {
                        var sb = new StringBuilder();
                        foreach (var s in sl.Strings) sb.Append(Val.Str(Eval(s, f)));
                        RunNested(sb.ToString(), new Frame { InProc = true, ProcName = f.ProcName });
                        return;
                    }
                case ExecutableProcedureReference pr:
                    {
                        string name = pr.ProcedureReference.ProcedureReference != null
                            ? pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value
                            : Val.Str(f.GetVar(pr.ProcedureReference.ProcedureVariable.Name));
                        var args = new List<Arg>();
                        foreach (var p in pr.Parameters)
                        {
                            var a = new Arg { Name = p.Variable?.Name, Output = p.IsOutput };
                            if (p.ParameterValue is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null) a.Value = string.Join(".", cr.MultiPartIdentifier.Identifiers.Select(i => i.Value));
                            else if (p.ParameterValue is DefaultLiteral) a.Value = DefaultMarker;
                            else a.Value = Eval(p.ParameterValue, f);
                            if (p.IsOutput && p.ParameterValue is VariableReference vr) { a.OutVar = vr.Name; a.Type = f.TypeOfVar(vr.Name); }
                            args.Add(a);
                        }
                        var ret = CallProc(name, args, f);
                        foreach (var a in args) if (a.OutVar != null) SetVar(f, a.OutVar, a.Value);
                        if (spec.Variable != null) SetVar(f, spec.Variable.Name, ret);
                        return;
                    }
            }
            throw new TsqlError(40000, 16, "Unsupported EXEC form");
        }
        static readonly object DefaultMarker = new();

        void RunNested(string sql, Frame f)
        {
            var tree = Parse(sql, out var errs);
            // Parse errors are reported as error 102 with the parser's line and message. This
            // differs from SQL Server's own 102 text, which names the token near the error.
            if (errs.Count > 0) throw new TsqlError(102, 15, $"Incorrect syntax near line {errs[0].Line}: {errs[0].Message}", true);
            nest++;
            try
            {
                foreach (var b in ((TSqlScript)tree).Batches) ExecList(b.Statements, f);
            }
            finally { nest--; DropTableVars(f); }
        }

        static string ProcName(string n)
        {
            var parts = n.Split('.');
            return parts[^1].Trim().Trim('[', ']');
        }

        /// <summary>执行存储过程 (内置的或 CREATE PROCEDURE 存下的), 返回返回值; 输出参数写回 args</summary>
        long CallProc(string rawName, List<Arg> args, Frame caller)
        {
            var name = ProcName(rawName);
            switch (name.ToLowerInvariant())
            {
                case "sp_executesql":
                    {
                        // The statement argument is taken as any value and turned into a string,
                        // unlike SQL Server, which raises an error unless @statement is an nchar,
                        // nvarchar or ntext value.
                        var sql = Val.Str(args[0].Value);
                        var decl = args.Count > 1 && args[1].Name == null ? Val.Str(args[1].Value) : args.Count > 1 && args[1].Name?.Equals("@params", StringComparison.OrdinalIgnoreCase) == true ? Val.Str(args[1].Value) : null;
                        var f = new Frame { InProc = true, ProcName = caller.ProcName };
                        var decls = ParseParamDecl(decl);
                        foreach (var d in decls) f.Vars[d.name] = new Var { Type = d.type };
                        var rest = args.Skip(decl != null ? 2 : 1).ToList();
                        for (int i = 0; i < rest.Count; i++)
                        {
                            var pn = rest[i].Name ?? (i < decls.Count ? decls[i].name : null);
                            if (pn == null) continue;
                            if (!f.Vars.TryGetValue(pn, out var v)) f.Vars[pn] = v = new Var { Type = rest[i].Type ?? SqlT.Of("nvarchar", -1) };
                            v.Value = Val.To(rest[i].Value == DefaultMarker ? null : rest[i].Value, v.Type);
                        }
                        RunNested(sql, f);
                        for (int i = 0; i < rest.Count; i++)
                        {
                            var pn = rest[i].Name ?? (i < decls.Count ? decls[i].name : null);
                            if (rest[i].Output && pn != null) rest[i].Value = f.Vars[pn].Value;
                        }
                        return 0;
                    }
                case "sp_procedure_params_100_managed": case "sp_procedure_params_managed": case "sp_procedure_params_rowset": case "sp_procedure_params_90_rowset":
                    ProcParamsRowset(Val.Str(args.FirstOrDefault(a => a.Name == null || a.Name.Equals("@procedure_name", StringComparison.OrdinalIgnoreCase))?.Value), caller);
                    return 0;
                // These procedures do nothing here and return 0. In SQL Server, sp_getapplock and
                // sp_releaseapplock take and release application locks, the extended property
                // procedures store metadata, sp_settriggerorder changes firing order, and
                // sp_recompile and sp_refreshview act on cached plans and view metadata.
                case "sp_getapplock": case "sp_releaseapplock": case "sp_addextendedproperty": case "sp_updateextendedproperty": case "sp_dropextendedproperty": case "sp_settriggerorder": case "sp_recompile": case "sp_refreshview":
                    return 0;
                // The rename is done silently, unlike SQL Server, whose sp_rename prints a caution
                // message that renaming objects can break scripts and stored procedures.
                case "sp_rename":
                    {
                        var from = Val.Str(args[0].Value); var to = Val.Str(args[1].Value);
                        var kind = args.Count > 2 ? Val.Str(args[2].Value) : null;
                        var parts = from.Split('.').Select(p => p.Trim('[', ']')).ToArray();
                        if (kind != null && kind.Equals("column", StringComparison.OrdinalIgnoreCase))
                            Exec("ALTER TABLE " + Gen.Q(parts[^2]) + " RENAME COLUMN " + Gen.Q(parts[^1]) + " TO " + Gen.Q(to));
                        else if (ObjectType(parts[^1]) is "P" or "FN" or "TR")
                            Query("UPDATE main.__tsql_procs SET name = @t WHERE name = @n", new() { ["@t"] = to, ["@n"] = parts[^1] });
                        else Exec("ALTER TABLE " + Gen.Q(parts[^1]) + " RENAME TO " + Gen.Q(to));
                        SchemaChanged();
                        return 0;
                    }
                case "sp_tablecollations_100": case "sp_tablecollations_90": case "sp_tablecollations":
                    {
                        var t = Functions.ObjName(Val.Str(args[0].Value));
                        // Every char or text column reports the same fixed collation name and
                        // collation bytes, whatever it was declared with, unlike SQL Server, which
                        // reports each column's actual collation. Other columns give null in both
                        // fields.
                        var rs = Query("SELECT cid + 1 AS colid, name, CASE WHEN type LIKE '%char%' OR type LIKE '%text%' THEN X'0408D00000' END AS tds_collation_100, CASE WHEN type LIKE '%char%' OR type LIKE '%text%' THEN 'Chinese_PRC_CI_AS' END AS collation_name FROM pragma_table_info(@t)",
                            new() { ["@t"] = t }, new[] { SqlT.Of("int"), SqlT.Of("nvarchar", 128), SqlT.Of("varbinary", 5), SqlT.Of("nvarchar", 128) });
                        o.Result(rs); Done(caller, rs.Rows.Count); return 0;
                    }
                case "sp_help": case "sp_columns":
                    {
                        var t = ProcName(Val.Str(args[0].Value));
                        // Both procedures return one result set with just column name, declared
                        // type and a nullable flag. SQL Server's sp_help returns several result
                        // sets describing the object, and its sp_columns returns many more columns
                        // per row.
                        var rs = Query("SELECT c.name AS COLUMN_NAME, c.type AS TYPE_NAME, CASE WHEN c.\"notnull\" THEN 0 ELSE 1 END AS NULLABLE FROM pragma_table_info(@t) c", new() { ["@t"] = t });
                        o.Result(rs); Done(caller, rs.Rows.Count); return 0;
                    }
                case "sp_tables":
                    {
                        var rs = Query("SELECT @db AS TABLE_QUALIFIER, 'dbo' AS TABLE_OWNER, name AS TABLE_NAME, CASE type WHEN 'table' THEN 'TABLE' ELSE 'VIEW' END AS TABLE_TYPE, NULL AS REMARKS FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_tsql%' ESCAPE '\\'", new() { ["@db"] = Database });
                        o.Result(rs); Done(caller, rs.Rows.Count); return 0;
                    }
            }
            var st = LoadModule(name) as ProcedureStatementBody;
            if (st == null) throw new TsqlError(2812, 16, $"Could not find stored procedure '{name}'.");
            var frame = new Frame { InProc = true, ProcName = name };
            var ps = st.Parameters;
            var bound = new Arg[ps.Count];
            int pos = 0;
            foreach (var a in args)
            {
                int idx;
                // Positional arguments are still accepted after named ones, taking the next free
                // position counted only over positional arguments. SQL Server raises an error
                // instead: once one parameter is passed as @name = value, all later ones must be
                // named too.
                if (a.Name != null)
                {
                    idx = ps.ToList().FindIndex(p => p.VariableName.Value.TrimStart('@').Equals(a.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                    if (idx < 0) throw new TsqlError(8145, 16, $"{a.Name} is not a parameter for procedure {name}.");
                }
                else
                {
                    idx = pos++;
                    if (idx >= ps.Count) throw new TsqlError(8144, 16, $"Procedure or function {name} has too many arguments specified.");
                }
                // A parameter named twice is silently bound to the later argument, unlike SQL
                // Server, which raises an error when a parameter is supplied more than once.
                bound[idx] = a;
            }
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                var t = SqlT.From(p.DataType);
                object v;
                if (bound[i] != null && bound[i].Value != DefaultMarker) v = bound[i].Value;
                else if (p.Value != null) v = Eval(p.Value, frame);
                else if (p.Modifier == ParameterModifier.Output && bound[i] != null) v = null;
                else throw new TsqlError(201, 16, $"Procedure or function '{name}' expects parameter '{p.VariableName.Value}', which was not supplied.") { Proc = name };
                frame.Vars[p.VariableName.Value] = new Var { Type = t, Value = Val.To(v, t) };
            }
            var savedNoCount = NoCount;
            nest++;
            try
            {
                ExecList(st.StatementList?.Statements ?? new List<TSqlStatement>(), frame);
            }
            finally { nest--; NoCount = savedNoCount; DropTableVars(frame); }
            for (int i = 0; i < ps.Count; i++)
                if (bound[i] != null && bound[i].Output) bound[i].Value = frame.Vars[ps[i].VariableName.Value].Value;
            return frame.ReturnValue == null ? 0 : Convert.ToInt64(Val.To(frame.ReturnValue, SqlT.Of("int")));
        }

        /// <summary>标量用户函数 (CREATE FUNCTION ... RETURNS 类型): 在 SQLite 函数回调里执行其函数体</summary>
        public object CallFunction(string name, List<object> args)
        {
            var fn = LoadModule(name) as FunctionStatementBody;
            if (fn == null || fn.ReturnType is not ScalarFunctionReturnType rt) throw new TsqlError(4121, 16, $"Cannot find either column or the user-defined function or aggregate \"dbo.{name}\", or the name is ambiguous.");
            var frame = new Frame { InProc = true, ProcName = name };
            for (int i = 0; i < fn.Parameters.Count; i++)
            {
                var p = fn.Parameters[i];
                var t = SqlT.From(p.DataType);
                // Missing trailing arguments fall back to the parameter default, or null if there
                // is none, and extra arguments are ignored. SQL Server instead raises an error
                // when a scalar function call has too few or too many arguments.
                frame.Vars[p.VariableName.Value] = new Var { Type = t, Value = Val.To(i < args.Count ? args[i] : p.Value != null ? Eval(p.Value, frame) : null, t) };
            }
            var savedOut = o; var savedRc = RowCount; var savedErr = LastError;
            o = new CaptureOut();
            nest++;
            try { ExecList(fn.StatementList?.Statements ?? new List<TSqlStatement>(), frame); }
            finally { nest--; o = savedOut; RowCount = savedRc; LastError = savedErr; DropTableVars(frame); }
            return Val.To(frame.ReturnValue, SqlT.From(rt.DataType));
        }

        /// <summary>sys.parameters 用: 过程/函数的参数 (JSON)</summary>
        public string ParamsJson(string name)
        {
            IList<ProcedureParameter> ps = null;
            try
            {
                var m = LoadModule(name);
                ps = m is ProcedureStatementBody pb ? pb.Parameters : m is FunctionStatementBody fb ? fb.Parameters : null;
            }
            catch (TsqlError) { }
            if (ps == null) return "[]";
            return "[" + string.Join(",", ps.Select((p, i) => "{\"name\":\"" + p.VariableName.Value + "\",\"id\":" + (i + 1) + ",\"type\":\"" + SqlT.From(p.DataType) + "\",\"out\":" + (p.Modifier == ParameterModifier.Output ? 1 : 0) + "}")) + "]";
        }

        TSqlFragment LoadModule(string name)
        {
            var rs = Query("SELECT definition FROM main.__tsql_procs WHERE name = @n", new() { ["@n"] = name });
            if (rs.Rows.Count == 0) return null;
            var text = (string)rs.Rows[0][0];
            lock (procCache)
            {
                if (procCache.TryGetValue(text, out var cached)) return cached;
            }
            var tree = Parse(text, out var errs);
            if (errs.Count > 0) throw new TsqlError(102, 15, $"Stored module '{name}' does not parse: {errs[0].Message}", true);
            var st = ((TSqlScript)tree).Batches[0].Statements[0];
            lock (procCache) procCache[text] = st;
            return st;
        }

        static List<(string name, SqlT type, bool output)> ParseParamDecl(string decl)
        {
            var res = new List<(string, SqlT, bool)>();
            if (string.IsNullOrWhiteSpace(decl)) return res;
            int depth = 0, start = 0;
            var parts = new List<string>();
            for (int i = 0; i < decl.Length; i++)
            {
                if (decl[i] == '(') depth++;
                else if (decl[i] == ')') depth--;
                else if (decl[i] == ',' && depth == 0) { parts.Add(decl.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(decl.Substring(start));
            foreach (var p in parts)
            {
                var m = Regex.Match(p.Trim(), @"^(@\w+)\s+(?:as\s+)?(.+?)(?:\s*=\s*.+?)?(\s+(?:out|output|readonly))?\s*$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                res.Add((m.Groups[1].Value, SqlT.Parse(m.Groups[2].Value) ?? SqlT.Of("nvarchar", -1), m.Groups[3].Success));
            }
            return res;
        }

        /// <summary>SqlCommandBuilder.DeriveParameters 要的参数信息</summary>
        void ProcParamsRowset(string procName, Frame f)
        {
            var name = ProcName(procName ?? "");
            var st = LoadModule(name) as ProcedureStatementBody;
            var rs = new Rs();
            void Col(string n, SqlT t) { rs.Names.Add(n); rs.Types.Add(t); }
            Col("PROCEDURE_CATALOG", SqlT.Of("nvarchar", 128)); Col("PROCEDURE_SCHEMA", SqlT.Of("nvarchar", 128)); Col("PROCEDURE_NAME", SqlT.Of("nvarchar", 134));
            Col("PARAMETER_NAME", SqlT.Of("nvarchar", 128)); Col("ORDINAL_POSITION", SqlT.Of("smallint")); Col("PARAMETER_TYPE", SqlT.Of("smallint"));
            Col("PARAMETER_HASDEFAULT", SqlT.Of("bit")); Col("PARAMETER_DEFAULT", SqlT.Of("nvarchar", 255)); Col("IS_NULLABLE", SqlT.Of("bit"));
            Col("DATA_TYPE", SqlT.Of("smallint")); Col("CHARACTER_MAXIMUM_LENGTH", SqlT.Of("int")); Col("CHARACTER_OCTET_LENGTH", SqlT.Of("int"));
            Col("NUMERIC_PRECISION", SqlT.Of("smallint")); Col("NUMERIC_SCALE", SqlT.Of("smallint")); Col("DESCRIPTION", SqlT.Of("nvarchar", 1));
            Col("TYPE_NAME", SqlT.Of("nvarchar", 128)); Col("LOCAL_TYPE_NAME", SqlT.Of("nvarchar", 128)); Col("SS_DATA_TYPE", SqlT.Of("tinyint"));
            Col("MANAGED_DATA_TYPE", SqlT.Of("smallint"));
            Col("TYPE_CATALOG_NAME", SqlT.Of("nvarchar", 128)); Col("TYPE_SCHEMA_NAME", SqlT.Of("nvarchar", 128));
            Col("XML_CATALOGNAME", SqlT.Of("nvarchar", 128)); Col("XML_SCHEMANAME", SqlT.Of("nvarchar", 128)); Col("XML_SCHEMACOLLECTIONNAME", SqlT.Of("nvarchar", 128));
            Col("UDT_CATALOG_NAME", SqlT.Of("nvarchar", 128)); Col("UDT_SCHEMA_NAME", SqlT.Of("nvarchar", 128)); Col("UDT_NAME", SqlT.Of("nvarchar", 128));
            Col("SS_DATETIME_PRECISION", SqlT.Of("smallint"));
            if (st != null)
            {
                void Row(string pn, int ord, int dir, SqlT t)
                {
                    var (ole, managed) = TypeCodes(t);
                    int? len = t.IsString || t.IsBinary ? (t.Len < 0 ? 0 : t.Len) : null;
                    rs.Rows.Add(new object[] { Database, "dbo", name + ";1", pn, (long)ord, (long)dir, 0L, null, 1L, (long)ole, len.HasValue ? (long)len.Value : null, len.HasValue ? (long)(len.Value * 2) : null,
                        t.IsNum ? (long)(t.Name == "decimal" ? t.Prec : 10) : null, t.Name == "decimal" ? (long)t.Scale : null, null, t.Name, t.Name, 0L, (long)managed, null, null, null, null, null, null, null, null, t.IsDate ? 3L : null });
                }
                Row("@RETURN_VALUE", 0, 4, SqlT.Of("int"));
                int i = 1;
                foreach (var p in st.Parameters) Row(p.VariableName.Value, i++, p.Modifier == ParameterModifier.Output ? 2 : 1, SqlT.From(p.DataType));
            }
            o.Result(rs);
            Done(f, rs.Rows.Count);
        }

        static (int ole, int managed) TypeCodes(SqlT t) => t.Name switch
        {
            "int" => (3, 8), "bigint" => (20, 0), "smallint" => (2, 16), "tinyint" => (17, 20), "bit" => (11, 2), "decimal" => (131, 5), "float" => (5, 6), "real" => (4, 13),
            "money" => (6, 9), "datetime" => (135, 4), "datetime2" => (135, 33), "date" => (133, 31), "time" => (145, 32), "uniqueidentifier" => (72, 14),
            "varchar" => (129, 22), "char" => (129, 3), "nchar" => (130, 10), "text" => (129, 18), "ntext" => (130, 11), "varbinary" => (128, 21), "binary" => (128, 1), "image" => (128, 7),
            _ => (130, 12)
        };

        // ---------- RPC ----------
        public void RunRpc(string name, List<RpcParam> pars, TdsWriter w)
        {
            o = w;
            var top = new Frame { InProc = true };
            var args = pars.Select(p => new Arg { Name = string.IsNullOrEmpty(p.Name) ? null : p.Name, Value = p.Value, Output = p.Output, Type = p.Type }).ToList();
            long ret = 0;
            bool err = false;
            try { ret = CallProc(name, args, top); }
            catch (TsqlError e) { Report(e); err = true; }
            catch (Microsoft.Data.Sqlite.SqliteException se) { Report(SqliteErr(se.Message)); err = true; }
            catch (Exception ex) { Console.Error.WriteLine("stand-in internal error: " + ex); Report(new TsqlError(50000, 16, "SQL Server stand-in internal error: " + ex.Message)); err = true; }
            finally { DropTableVars(top); }
            bool isExecSql = ProcName(name).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            if (!err || !isExecSql)
            {
                w.B(0x79); w.I32((int)ret);
                for (int i = 0; i < pars.Count; i++)
                {
                    if (!pars[i].Output) continue;
                    var p = pars[i];
                    var t = p.Type;
                    w.B(0xAC); w.U16(i); w.BVarchar(p.Name); w.B(1); w.U32(0); w.U16(0x0009);
                    w.TypeInfo(t);
                    w.Value(t, err ? null : args[i].Value);
                }
            }
            w.DoneTok(0xFE, (ushort)(w.HadError ? 0x02 : 0), 0);
        }
    }

    /// <summary>INSERT ... EXEC: 收集过程的结果集</summary>
    class CaptureOut : IOut
    {
        public List<Rs> Results = new();
        public void Result(Rs rs) => Results.Add(rs);
        public void Done(bool inProc, long count, bool counted, int cmd = 0xC1) { }
        public void Error(TsqlError e) => throw e;
        public void Info(string msg, int number = 0) { }
        public void Tran(int kind, long id) { }
    }
}
