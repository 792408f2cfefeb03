/*
 * Splits a SQL Server query into clause texts (select list, FROM, WHERE, GROUP BY, HAVING, ORDER
 * BY) and rebuilds variants from them: the query with extra condition fragments, paging batches
 * and a row-count query. The constructor normalizes comments and whitespace in a private copy. It
 * then finds keywords in a version where parenthesized groups are overwritten with '1', so
 * subquery keywords are ignored while positions still match the real text. InsertWhere first runs
 * DoAnalyzeSelPms to classify the select-list columns. Text containing exec is not split, and the
 * paging and count builders return empty strings for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talsanix.Data.ADO.Util
{
    public class SqlAnalyzer
    {
        /// <summary>
        /// Takes the select list between "select " and the nearest following "from"; the lookbehind
        /// needs the single space that normalization leaves after select.
        /// </summary>
        private static readonly Regex QueryPartReg = new Regex(@"(?is)(?<=select\ ).*?(?=from)",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Takes the select list after a "top N " prefix; a match replaces the plain result so the
        /// TOP count is not read as a column.
        /// </summary>
        private static readonly Regex TopQueryPartReg = new Regex(@"(?is)(?<=top (\d)+ ).*?(?=from)",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        private static readonly Regex UnionQueryPartReg = new Regex(@"(?is)(?<=select\ ).*?(?=union)",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Greedy up to the last space or ')' before any ')': on "select a from t " it yields "t",
        /// and with joins it keeps the whole join chain.
        /// </summary>
        private static readonly Regex FromPartReg = new Regex(@"(?is)(?<=from\ )[^\)]+(?=\ |\))",
           RegexOptions.Multiline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Removes each "select * from (" run, extra opening parens included, so MainPart keeps the
        /// inner query of a wrapped derived table.
        /// </summary>
        private static readonly Regex SelXFromReg = new Regex(@"select(\ ){1,}\*(\ ){1,}from(\ ){0,}(\r\n){0,}\(+", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private readonly bool _isSelect;
        private string _cmdText;
        /// <summary>
        /// Position of the main SELECT in _cmdText; with a WITH clause it points at the ')' closing
        /// the CTE just before that select.
        /// </summary>
        private int _sIndex;
        /// <summary>
        /// -1 when there is no WITH; otherwise both paging builders return an empty string.
        /// </summary>
        private int _withIndex;
        /// <summary>
        /// Last "select top" in the masked text, or -1; BuildTopText adds its own TOP only when
        /// this is negative.
        /// </summary>
        private int _tIndex;
        /// <summary>
        /// First FROM at or after _sIndex in the masked text; BuildCoutCmdText wraps the query when
        /// _sIndex is greater.
        /// </summary>
        private int _fIndex;
        /// <summary>
        /// Set for UNION queries; InsertWhere then adds no "where 1=1" and puts every condition in
        /// the alias group.
        /// </summary>
        private bool _isUnion;

        private bool _analyzedPms = false;
        public SqlAnalyzer(string source)
        {
            CmdText = source;
            // The appended space lets keyword patterns that need a trailing delimiter match at the
            // very end; a null source ends up as an empty string.
            _cmdText = (source + " ").TrimStart();

            // A standalone exec followed by whitespace marks the text as a procedure call, which
            // is then not split.
            _isSelect = !Regex.IsMatch(_cmdText, @"\bexec\s", RegexOptions.IgnoreCase);
            // Every clause starts empty so later concatenation and Length arithmetic work when a
            // clause is absent.
            FromPart = QueryPart = OldWhere = Having = GroupBy = OrderBy = MainPart = AllMainPart = "";
            DoAnalyze();
        }

        public bool IsSelectString
        {
            get { return _isSelect; }
        }
        public string CmdText { get; private set; }
        public string MainPart { get; private set; }
        public string AllMainPart { get; private set; }
        public string OrderBy { get; private set; }
        public string GroupBy { get; private set; }
        public string Having { get; private set; }
        public string OldWhere { get; private set; }
        public string FromPart { get; private set; }
        public string QueryPart { get; private set; }
        /// <summary>
        /// Bare column names of the select list; null until DoAnalyzeSelPms has run.
        /// </summary>
        public ArrayList InnerPms { get; private set; }
        /// <summary>
        /// Maps a dotted column's name to the text before its first dot, so "t.id" gives id → t.
        /// </summary>
        public Dictionary<string, string> DotPms { get; private set; }
        public ArrayList DotPmNames { get; private set; }
        /// <summary>
        /// Names ending a select-list item after ')' or a space, such as cnt in "count(1) cnt".
        /// </summary>
        public ArrayList AliasPms { get; private set; }
        private void DoAnalyze()
        {
            // Empty or exec text keeps everything as MainPart and leaves the other clauses empty.
            if (string.IsNullOrEmpty(_cmdText) || !_isSelect)
            {
                MainPart = _cmdText;
                return;
            }
            // Later searches look for lowercase "order by" with one space, some of them
            // case-sensitive, so every spelling is folded to that form first.
            _cmdText = new Regex(@"ORDER\ +BY", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(_cmdText, "order by");
            _cmdText = new Regex(@"\/\*[^\/\*]+\*\/", RegexOptions.Multiline).Replace(_cmdText, "");
            _cmdText = new Regex(@"--[^\r\n].*\r?\n", RegexOptions.Multiline).Replace(_cmdText, "\r\n");
            _cmdText = new Regex(@"\r\n", RegexOptions.Multiline).Replace(_cmdText, " ");
            _cmdText = new Regex(@"[\r\n]", RegexOptions.Multiline).Replace(_cmdText, " ");
            _cmdText = new Regex(@"\ +", RegexOptions.Multiline).Replace(_cmdText, " ");
            _cmdText = new Regex(@"\t+", RegexOptions.Multiline).Replace(_cmdText, " ");
            // Spaces around commas are removed so select-list items are separated by bare commas,
            // which the column patterns in DoAnalyzeSelPms rely on.
            _cmdText = new Regex(@",\ ", RegexOptions.Multiline).Replace(_cmdText, ",");
            _cmdText = new Regex(@"\ ,", RegexOptions.Multiline).Replace(_cmdText, ",");
            _cmdText = new Regex(@"(\ |\r\n)*\,(\ |\r\n)*").Replace(_cmdText, ",").TrimStart();//只保留一个空格

            // Runs first because the index and select-list steps below read MainPart.
            DoAnalyzePart();
            _withIndex = GetRegIndex(_cmdText, "with");
            _sIndex = GetRegIndex(_cmdText, _withIndex >= 0 ? @"\)\ +select" : "select");
            // Searches the masked text so a FROM inside a parenthesized subquery is skipped.
            _fIndex = GetRegIndex(dealCmdStr(), "from", false, _sIndex);
            // MaskParens keeps the length, so match positions in maskedMain serve directly as
            // substring positions in MainPart.
            var maskedMain = MaskParens(MainPart ?? "");
            var qPart = QueryPartReg.Match(maskedMain);
            if (qPart.Length == 0) qPart = QueryPartReg.Match(MainPart);
            // If no "from" is found at all, the select list runs up to the first union.
            if (qPart.Length > 0 || (qPart = UnionQueryPartReg.Match(MainPart)).Length > 0)
            {
                QueryPart = MainPart.Substring(qPart.Index, qPart.Length);
            }
            // A TOP clause overrides: "select top 10 a,b from t" gives "a,b " rather than "top 10
            // a,b ".
            if ((qPart = TopQueryPartReg.Match(maskedMain)).Length > 0)
                QueryPart = MainPart.Substring(qPart.Index, qPart.Length);
            if ((qPart = FromPartReg.Match(maskedMain)).Length >0)
            {
                FromPart = MainPart.Substring(qPart.Index, qPart.Length);
            }
        }
        /// <summary>
        /// Finds regText, a regex fragment, as a whole word bounded by spaces, CRLFs or '('
        /// (ignoring case). The space prepended to source makes the index point at the keyword
        /// itself: "where" in "select a from t where x=1 " gives 16. Returns -1 when absent and 0
        /// when either argument is empty.
        /// </summary>
        private int GetRegIndex(string source, string regText, bool last = false, int startIndex = 0)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(regText))
            {
                return 0;
            }

            var matches = Regex.Matches(" " + source, @"(\ |\r\n|\(){1,}" + regText + @"(\ |\r\n|\(){1,}", RegexOptions.IgnoreCase);
            var _index = matches.Count > 0 ? matches[last ? matches.Count - 1 : 0].Index : -1;
            // Without last, moves on to the first match at or after startIndex; if none qualifies,
            // the final match is returned even though it lies before startIndex.
            for (var i = 1; _index < startIndex && _index != -1 && !last && i < matches.Count; _index = matches[i++].Index) { }
            return _index;
        }

        private string dealCmdStr()
        {
            return MaskParens(_cmdText);
        }
        /// <summary>
        /// Repeatedly overwrites innermost parenthesized groups with as many '1' characters, so
        /// "(select b from (t))" becomes 19 ones over two passes while text outside keeps its
        /// positions.
        /// </summary>
        private static string MaskParens(string source)
        {
            var pars = new Regex(@"\(([^\(|\)]){0,}\)");
            var ss = source;
            MatchCollection mc;
            while ((mc = pars.Matches(ss)).Count > 0)
            {
                foreach (Match cc in mc)
                {
                    ss = ss.Replace(cc.Value, new string('1', cc.Value.Length));
                }
            }
            return ss;
        }
        /// <summary>
        /// Locates clause keywords in the masked text and cuts the normalized text at them. Order
        /// by, group by, having and where use their last top-level occurrence and union its first,
        /// and a clause counts only when it lies after the last standalone "on".
        /// </summary>
        private void DoAnalyzePart()
        {
            var ss = dealCmdStr();
            var orderByIndex = GetRegIndex(ss, "order by", true); //最可能在语句后面
            var groupByIndex = GetRegIndex(ss, "group by", true);
            var unionAllIndex = GetRegIndex(ss, "union");
            var havingIndex = GetRegIndex(ss, "having", true);
            var onIndex = GetRegIndex(ss, "on", true); //最可能在语句后面
            var rIIndex = GetRegIndex(ss, @"\)", false, unionAllIndex);
            var whereIndex = GetRegIndex(ss, "where", true);
            _tIndex = GetRegIndex(ss, @"select top", true);
            // Treated as a union only when the first union follows both the last on and the last
            // where.
            if (unionAllIndex > 0 && unionAllIndex > onIndex && unionAllIndex > whereIndex && (rIIndex <= 0 || !(whereIndex > rIIndex)))
            {
                DoAnalyzeUnion();
            }
            else
            {
                if (groupByIndex > onIndex && groupByIndex > whereIndex)
                {
                    GroupBy = _cmdText.Substring(groupByIndex);//group by 放在 order by 前面
                    if (orderByIndex > groupByIndex)
                    {
                        GroupBy = _cmdText.Substring(groupByIndex, orderByIndex - groupByIndex);
                    }
                    // HAVING ends GROUP BY, and Having runs to order by or the end: "group by a
                    // having count(1)>1 order by a" splits into "group by a ", "having count(1)>1
                    // " and the order by.
                    if (havingIndex > groupByIndex)
                    {
                        GroupBy = _cmdText.Substring(groupByIndex, havingIndex - groupByIndex);
                        Having = _cmdText.Substring(havingIndex, orderByIndex > havingIndex
                            ? orderByIndex - havingIndex
                            : _cmdText.Length - havingIndex);
                    }
                }

                if (orderByIndex > onIndex && orderByIndex > whereIndex)
                {
                    OrderBy = _cmdText.Substring(orderByIndex);
                }
                // OldWhere keeps the where keyword and ends at group by if present, else at order
                // by; MainPart is everything before it.
                if (whereIndex > 0 && whereIndex > onIndex)
                {
                    OldWhere = _cmdText.Substring(whereIndex);
                    if (orderByIndex > 0 && orderByIndex > whereIndex)
                    {
                        OldWhere = _cmdText.Substring(whereIndex, orderByIndex - whereIndex);
                    }
                    if (groupByIndex > 0 && groupByIndex > whereIndex)
                    {
                        OldWhere = _cmdText.Substring(whereIndex, groupByIndex - whereIndex);
                    }
                    var mIndex = whereIndex;
                    MainPart = _cmdText.Substring(0, mIndex);
                }
                else
                {
                    // Without a top-level where, MainPart is cut at group by if present, else at
                    // order by.
                    MainPart = _cmdText;
                    if (!string.IsNullOrEmpty(OrderBy))
                    {
                        MainPart = _cmdText.Substring(0, orderByIndex);
                    }
                    if (!string.IsNullOrEmpty(GroupBy))
                    {
                        MainPart = _cmdText.Substring(0, groupByIndex);
                    }
                }
                // AllMainPart keeps the unstripped prefix for rebuilding, while the select list
                // and FromPart are read from the stripped MainPart.
                AllMainPart = MainPart;
                if (MainPart.Trim().StartsWith("select * from"))
                {
                    MainPart = SelXFromReg.Replace(MainPart, "");
                }
            }

        }
        private void DoAnalyzeUnion()
        {
            // The whole text stays one main part, so OrderBy, GroupBy and OldWhere remain empty.
            AllMainPart = MainPart = _cmdText;
            _isUnion = true;
        }
        /// <summary>
        /// Classifies QueryPart after dropping " as ": dotted names go to DotPms and DotPmNames,
        /// aliases to AliasPms, and a bare word standing alone between commas to InnerPms unless it
        /// is an alias. An empty QueryPart leaves all lists null.
        /// </summary>
        public void DoAnalyzeSelPms()
        {
            if (string.IsNullOrEmpty(QueryPart)) return;
            _analyzedPms = true;//已分析
            var tempCmd = new Regex(" as ", RegexOptions.Multiline).Replace(QueryPart, " ");
            InnerPms = new ArrayList();
            AliasPms = new ArrayList();
            DotPms = new Dictionary<string, string>();
            DotPmNames = new ArrayList();
            var r = new Regex(@"[^|\(|\)|\+|\-|\*|\/|\,|\ |\.]+?\.[^|\(|\)|\+|\-|\*|\/|\,|\ |\.|\=]{0,}");
            var r1 = new Regex(@"(\,){1}\w+(\,){1}");
            var r2 = new Regex(@"(\)|\ )+\w+(\,)");
            var zd = "zw_field_name";//虚拟字段名
            var ms = r.Matches(tempCmd); var ms1 = r1.Matches("," + tempCmd + ",");
            // r1 consumes each match's trailing comma, so ",a,b,c," yields only a and c; scanning
            // again behind a dummy leading item shifts the pairing and catches b, and the dummy is
            // removed at the end.
            var ms2 = r1.Matches("," + zd + "," + tempCmd + ",");
            // The appended comma lets the last item's alias match.
            var ms3 = r2.Matches(tempCmd + ",");
            foreach (Match m0 in ms)
            {
                string[] a = m0.Value.Split('.');
                // Only the first dotted column with a given name is kept.
                if (!DotPms.ContainsKey(a.Last()))
                {
                    DotPms.Add(a.Last(), a.First());
                    DotPmNames.Add(m0.Value);
                }
            }
            foreach (Match m0 in ms3)
            {
                AliasPms.Add(m0.Value.Trim(new char[] { ' ', ')', ',' }));
            }
            foreach (Match m0 in ms1)
            {
                string a = m0.Value.Trim(',');
                if (!InnerPms.Contains(a) && !AliasPms.Contains(a))
                {
                    InnerPms.Add(a);
                }
            }
            foreach (Match m0 in ms2)
            {
                string a = m0.Value.Trim(',');
                if (!InnerPms.Contains(a) && !AliasPms.Contains(a))
                {
                    InnerPms.Add(a);
                }
            }
            // A bare * contains no word characters, so the comma patterns never find it.
            if (tempCmd == "*")//如果是select * from则需添加
            {
                InnerPms.Add("*");
            }
            InnerPms.Remove(zd);
        }
        /// <summary>
        /// True when str contains a recorded dotted name, or any dotted name whose prefix is a
        /// recorded prefix; DoAnalyzeSelPms must have filled the lists first.
        /// </summary>
        private bool HasDottPms(string str)
        {
            foreach (string t in DotPmNames)
            {
                if (str.ToLower().Contains(t))
                    return true;
            }
            var r = new Regex(@"[^|\(|\)|\+|\-|\*|\/|\,|\ |\.]+?\.[^|\(|\)|\+|\-|\*|\/|\,|\ |\.|\=]{0,}");
            var ms = r.Matches(str);
            if (ms.Count > 0)
            {
                foreach (Match m0 in ms)
                {
                    var a = m0.Value.Split('.');
                    if (DotPms.ContainsValue(a.FirstOrDefault()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A condition refers to a computed column when its key is an alias or its text, cut before
        /// any "order by", contains an alias between spaces, such as "and cnt &gt; 1" for alias
        /// cnt.
        /// </summary>
        private bool AliasContains(string key, string val)
        {
            if (AliasPms.Contains(key))
                return true;
            var tempVal = val;
            if (val.IndexOf("order by", StringComparison.Ordinal) > -1)
            {
                tempVal = val.Substring(0, val.IndexOf("order by", StringComparison.Ordinal));
            }
            foreach (string aliasPm in AliasPms)
            {
                if (tempVal.IndexOf(" " + aliasPm + " ", StringComparison.Ordinal) > -1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each value is a ready SQL fragment with its own connector, since values are joined by
        /// single spaces. Keys are lowercased, so keys differing only in case throw on Add. Alias
        /// conditions, or all of them when ot is set, go to a wrapping "select * from (...)
        /// PM_TEMP" query; the rest join the existing WHERE. inner puts both groups in that WHERE,
        /// and removeOldWhere replaces its old condition with "where 1=1 ".
        /// </summary>
        public string InsertWhere(Dictionary<string, string> where, bool inner = false, bool ot = false, bool removeOldWhere = false)
        {
            string strSql;
            if (where == null || where.Count == 0)
            {
                strSql = _cmdText;
            }
            else
            {
                // Without a select list, aliases cannot be told apart, so the normalized text
                // comes back without the conditions.
                if (string.IsNullOrEmpty(QueryPart)) return _cmdText;//查询列为空时无法分析列
                if (!_analyzedPms)
                {
                    DoAnalyzeSelPms();
                }
                var outerPms = new Dictionary<string, string>();
                var innerPms = new Dictionary<string, string>();
                foreach (var item in where)
                {
                    var key = item.Key.ToLower();
                    if (!_isUnion)
                    {
                        // Queries starting with "select * from" skip the alias check and keep
                        // every condition in the original WHERE.
                        if ((AliasContains(key, item.Value) || ot) && !_cmdText.StartsWith("select * from"))
                        {
                            innerPms.Add(key, item.Value);
                        }
                        else
                        {
                            outerPms.Add(key, item.Value);
                        }
                    }
                    else
                    {
                        innerPms.Add(key, item.Value);
                    }
                }
                var oldWhere = (string.IsNullOrEmpty(OldWhere) || (OldWhere.Trim().Equals("where"))) ? "" : OldWhere;
                var outerSql = string.Join(" ", outerPms.Select(d => d.Value).ToArray()).Trim();
                var innerSql = string.Join(" ", innerPms.Select(d => d.Value).ToArray()).Trim();
                // "where 1=1 " is added only when the text has no where at all and some condition
                // will go there, so each fragment can begin with its connector.
                if ((removeOldWhere || (string.IsNullOrEmpty(oldWhere) && GetRegIndex(_cmdText, "where", true) < 0 && (!string.IsNullOrEmpty(outerSql) || (inner && !string.IsNullOrEmpty(innerSql))))) && !_isUnion)
                {
                    oldWhere = "where 1=1 ";//有条件才加上1=1
                }
                // An order by in the added text must come after every condition, so both groups go
                // into the WHERE, outer last, unless the query uses TOP.
                if (outerSql.IndexOf("order by", StringComparison.Ordinal) > -1 && AllMainPart.IndexOf(" top ", StringComparison.Ordinal) < 0)
                {
                    oldWhere = string.Format("{0} {1} {2}", oldWhere, innerSql, outerSql);
                    inner = true;
                }
                else
                {
                    if (string.IsNullOrEmpty(innerSql) && GetRegIndex(GroupBy + OrderBy, "where", true) > -1 && GetRegIndex(_cmdText, "join", true) > -1)
                    {
                        return string.Format("{0}\r\n {1}\r\n {2}\r\n {3}\r\n {4} {5}", AllMainPart, oldWhere, GroupBy, Having, OrderBy, outerSql);
                    }
                    oldWhere = string.Format("{0} {1} {2}", oldWhere, outerSql, inner ? innerSql : "");
                }
                // When the where text now carries an order by, the keyword is dropped from the
                // original ORDER BY so its columns follow the added ones; this changes OrderBy for
                // later calls.
                OrderBy = oldWhere.IndexOf("order by") > -1 ? OrderBy.Replace("order by", "") : OrderBy;
                // Otherwise the query, with TOP forced so its ORDER BY stays allowed in a derived
                // table, is wrapped and the alias conditions are appended after "where 1=1".
                if (string.IsNullOrEmpty(innerSql) | inner)
                {
                    strSql = string.Format("{0}\r\n {1}\r\n {2}\r\n {3}\r\n {4}", AllMainPart, oldWhere, GroupBy, Having, OrderBy);
                }
                else if (_cmdText.StartsWith("select * from "))
                {
                    // For "select * from" queries with GROUP BY or ORDER BY, alias conditions go
                    // straight after the WHERE text, ahead of those clauses.
                    if (!string.IsNullOrEmpty(OrderBy) || !string.IsNullOrEmpty(GroupBy))//带条件且带子句走新逻辑
                    {
                        strSql = string.Format("{0}\r\n {1}\r\n {2}\r\n {3}\r\n {4}\r\n{5}", AllMainPart,
                            (string.IsNullOrEmpty(OldWhere) || string.IsNullOrEmpty(oldWhere)) ? "where 1=1 " : oldWhere,
                            innerSql, GroupBy, Having, OrderBy);
                    }
                    else
                        strSql = string.Format("{0} {1} {2}", _cmdText, (string.IsNullOrEmpty(OldWhere) || string.IsNullOrEmpty(oldWhere)) ? "where 1=1 " : "", innerSql);
                }
                else
                    strSql = string.Format("select * from ({0}\r\n {1}\r\n {2}\r\n {3}\r\n{4}\r\n) PM_TEMP where 1=1 {5}", BuildTopText(AllMainPart, ""), oldWhere, GroupBy, Having, OrderBy, innerSql);
            }
            return strSql;
        }
        /// <summary>
        /// Builds a batch that copies the query with a __RowIndex number into #__tempdata and
        /// returns the total count. It then returns pageSize rows whose index exceeds start and
        /// drops the table, so start=20 and pageSize=10 give rows 21 to 30. Numbering is over
        /// getdate(), not over any column.
        /// </summary>
        public string BuildSplitPageCmdText(int start, int pageSize, out string indexColName)
        {
            indexColName = "__RowIndex";
            if (_withIndex >= 0)
            {
                return "";
            }
            if (!_isSelect)
                return "";
            var strOrderBy = "select *,ROW_NUMBER() over(order by getdate()) {3} into #__tempdata from({0}) __temp;\r\n" +
                               "select count(1) from #__tempdata;\r\n" +
                               "select top {1} * from #__tempdata where {3}>{2};" +
                               "drop table #__tempdata;";
            // TOP is forced so an ORDER BY stays allowed inside the derived table.
            var newSql = BuildTopText();
            // A negative pageSize means all rows.
            if (pageSize < 0) pageSize = 1000000000;
            return string.Format(strOrderBy, newSql.TrimEnd(';'), pageSize, start, indexColName);
        }
        /// <summary>
        /// Pages without a temp table: the count query from BuildCoutCmdText runs first, then the
        /// page is read from the query with the row number inserted after its select and any TOP.
        /// </summary>
        public string BuildSplitPageCmdText1(int start, int pageSize, out string indexColName)
        {
            indexColName = "__RowIndex";
            if (_withIndex >= 0)
            {
                return "";
            }
            if (!_isSelect)
                return "";
            var strOrderBy = "{0}" +
                             "select top  {2} * from({1}) __temp where {4}>{3}";
            var newSql = BuildTopText(null,"ROW_NUMBER() over(order by getdate()) __RowIndex,");
            if (pageSize < 0) pageSize = 1000000000;
            return string.Format(strOrderBy, BuildCoutCmdText("count(1) tot",false), newSql.TrimEnd(';'), pageSize, start, indexColName);
        }

        /// <summary>
        /// Rewrites the main select at _sIndex. For "select * from" text, or an ORDER BY without a
        /// top-level select top, it becomes "select top 1000000000" plus otherQuery; otherwise
        /// otherQuery goes after select and any "top N ". _sIndex indexes _cmdText, so cmdText must
        /// be a prefix of it, as AllMainPart is.
        /// </summary>
        public string BuildTopText(string cmdText = null, string otherQuery = "")
        {
            var cmdT = cmdText ?? _cmdText;
            if (_sIndex < 0) return cmdT;
            if (cmdT.StartsWith("select * from") || (!string.IsNullOrEmpty(OrderBy) && _tIndex < 0))
            {
                cmdT = cmdT.Substring(0, _sIndex) + " select top 1000000000 " + otherQuery + " " + cmdT.Substring(_sIndex + "select".Length);
            }
            else if (!string.IsNullOrEmpty(otherQuery))
            {
                // For "select top 5 a from t", rest is " top 5 a from t" and topLen is 7, so
                // otherQuery lands between " select  top 5 " and " a from t".
                var rest = cmdT.Substring(_sIndex + "select".Length);
                var topLen = Regex.Match(rest, @"^\s*top\s+\d+\s", RegexOptions.IgnoreCase).Length;
                cmdT = cmdT.Substring(0, _sIndex) + " select " + rest.Substring(0, topLen) + otherQuery + " " + rest.Substring(topLen);
            }
            return cmdT;
        }

        /// <summary>
        /// Unions, grouped queries, a main select after the first from, or outer=true are counted
        /// by wrapping the text minus its ORDER BY as derived table "a". Other queries reuse
        /// FromPart and OldWhere, dropping the select list and ORDER BY.
        /// </summary>
        public string BuildCoutCmdText(string aggCmd = "count(1) tot", bool outer = false)
        {
            if (!_isSelect) return "";
            if ((_isUnion || !string.IsNullOrEmpty(GroupBy) || _sIndex > _fIndex) | outer)
            {
                var countBody = _cmdText.Substring(0, _cmdText.Length - OrderBy.Length);
                var maskedCmd = dealCmdStr();
                var unionOrderIndex = GetRegIndex(maskedCmd, "order by", true);
                // A union keeps its trailing order by in the text, so the text is cut at the last
                // top-level order by when that follows the last union.
                if (_isUnion && unionOrderIndex > GetRegIndex(maskedCmd, "union", true))
                    countBody = _cmdText.Substring(0, unionOrderIndex);
                var otherSql = string.Format("select {0}  from ({1} \r\n) a;", aggCmd, countBody);
                return otherSql;
            }
            return string.Format("select {0}\r\n from {1}\r\n {2}\r\n {3}\r\n {4};",
                aggCmd, FromPart, OldWhere, GroupBy, Having);
        }
    }

}
