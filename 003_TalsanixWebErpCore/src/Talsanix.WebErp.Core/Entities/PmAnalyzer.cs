/*
 * Finds parameter placeholders such as {name}, '{name}' or [{name}] in a configured text, rewrites
 * the text into a numbered format string, and fills it from a data row, a parent row or the
 * logged-in user. Analyzer parses once, lazily on the first read of Pms, collecting names in order
 * of discovery and recording which were quoted, bare or double-braced. PmAnalyzer wraps one
 * Analyzer per instance and looks each name up through its FillPms overloads. It applies quoting
 * and comma-list rules, falls back to user fields for empty values, and runs string.Format on the
 * rewritten text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    class Analyzer
    {
        /// <summary>
        /// Matches a placeholder inside square brackets, optionally padded with %, _ or commas;
        /// such a match is later replaced whole, brackets included.
        /// </summary>
        private static readonly Regex noDotPmReg = new Regex(@"\[([\%|_|,]){0,}([\{])([^\'|\{|\}|\&|\=|\>|\<|\ |\[|\]])+([\}])([\%|_|,]){0,}\]",
                                                        RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Same shape wrapped in single quotes instead of brackets; names found by this pattern are
        /// recorded as quoted.
        /// </summary>
        private static readonly Regex DotPmReg = new Regex(@"'([\%|_|,]){0,}([\{])([^\'|\{|\}|\&|\=|\>|\<|\ ])+([\}])([\%|_|,]){0,}'",
                                                        RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Matches an opening brace followed by name characters, with the closing brace optional;
        /// rightPmReg mirrors it with the opening brace optional.
        /// </summary>
        private static readonly Regex leftPmReg = new Regex(@"{([^\'\{\}\&\=\>\<\ \,])+([\}]?)",
                                                RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex rightPmReg = new Regex(@"([\{]?)([^\'\{\}\&\=\>\<\ \,])+}",
                                                RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>
        /// _sourcestr keeps the input unchanged, while _analyerstr is rewritten as each match is
        /// replaced by its {index} placeholder.
        /// </summary>
        public string _sourcestr;
        public string _analyerstr;
        PmType pmtype = PmType.Pub;
        public Analyzer(string analyestr)
        {
            _sourcestr = analyestr;
            _analyerstr = _sourcestr;
        }

        public Analyzer(string analyestr, PmType pmtype)
            : this(analyestr)
        {
            this.pmtype = pmtype;
        }
        /// <summary>
        /// _dotPms and _noDotPms stay null when the source has no braces, because Pms returns
        /// before creating them.
        /// </summary>
        List<string> _pms = null;
        List<string> _dotPms = null;
        public List<string> _noDotPms = null;
        /// <summary>
        /// pmDicts records every matched text, so the same text is handled once across all four
        /// patterns.
        /// </summary>
        public Dictionary<string, string> pmDicts = new Dictionary<string, string>();
        public ArrayList ignorePms = new ArrayList();
        /// <summary>
        /// Runs the four patterns in order over the text as it is being rewritten, so later
        /// patterns see placeholders written by earlier ones. The list is cached in _pms, and later
        /// reads return it unchanged.
        /// </summary>
        public List<string> Pms
        {
            get
            {
                if (_pms == null)
                {
                    _pms = new List<string>();
                    if (string.IsNullOrEmpty(_sourcestr)) return _pms;
                    if (_sourcestr.IndexOf("{") < 0 && _sourcestr.IndexOf("}") < 0) return _pms;

                    _dotPms = new List<string>();
                    _noDotPms = new List<string>();

                    var regs = new[] { noDotPmReg, DotPmReg, leftPmReg, rightPmReg };
                    foreach (var reg in regs)
                    {
                        var ms = reg.Matches(_analyerstr);
                        foreach (var m in ms)
                        {
                            // The | is escaped because non-bracket matches are later used as a
                            // regex pattern to replace themselves.
                            var mval = ((Match)m).Value.Replace("|", "\\|");
                            if (pmDicts.ContainsKey(mval)) continue;
                            pmDicts.Add(mval, "1");
                            if (mval.IndexOf("{") < 0 && mval.IndexOf("}") < 0)
                            {
                                continue;
                            }
                            // Strips padding, quotes, braces and brackets and lowercases, so
                            // '%{Name}%' and [{name}] both yield name.
                            var pm = mval.Trim("%_,\'#".ToCharArray()).Replace("{", "").Replace("}", "").
                                                                                    Replace("[", "").Replace("]", "").ToLower();
                            // The {index} placeholders written by earlier passes also reach this
                            // check; whatever RegexUtil.NumberReg matches is skipped.
                            if (RegexUtil.NumberReg.IsMatch(pm))
                            {
                                continue;
                            }
                            if (!_pms.Contains(pm))
                            {
                                _pms.Add(pm);
                            }
                            // A match wrapped in one more pair of braces, as in {{name}}, marks
                            // the name as ignorable for fillpms.
                            if (_analyerstr.IndexOf("{" + mval + "}") > -1)
                            {
                                ignorePms.Add(pm);
                            }
                            bool noDot = false;
                            // Bracketed matches count as neither quoted nor bare. Quoted ones go
                            // to _dotPms. Bare ones go to _noDotPms unless the whole source is
                            // that one match, the name is already listed, or the type is
                            // EasyReport or ClientOnly.
                            noDot = mval.StartsWith("[") && mval.EndsWith("]");
                            if (!noDot)
                            {
                                if (mval.StartsWith("'"))
                                {
                                    if (!_dotPms.Contains(pm))
                                    {
                                        _dotPms.Add(pm);
                                    }
                                }
                                else
                                {
                                    if (_sourcestr != mval && !_dotPms.Contains(pm) && !_noDotPms.Contains(pm) && pmtype != PmType.EasyReport && pmtype != PmType.ClientOnly)
                                    {
                                        _noDotPms.Add(pm);
                                    }
                                }
                            }

                            // The index is the name's position in _pms, so repeated uses share one
                            // index. Only the core of a quoted or bare match is swapped:
                            // '%{name}%' at index 0 becomes '%{0}%', and {id} at index 1 becomes
                            // {1}. A bracketed match such as [%{name}%] is replaced whole by {0}.
                            var pmIdx = _pms.IndexOf(pm);
                            var tmpPm = string.Format("{{{0}}}", pmIdx);
                            tmpPm = string.Format(_dotPms.Contains(pm) ? "'{0}'" : "{0}", mval.Replace(mval.Trim("%_,#\'".ToCharArray()),
                                                                            tmpPm).Trim(new char[] { '\'' }));
                            // Bracketed matches use a plain string replace; the others are applied
                            // as a case-insensitive regex, relying on the escaping above.
                            if (noDot)
                            {
                                _analyerstr = _analyerstr.Replace(mval, tmpPm);
                            }
                            else
                            {
                                _analyerstr = new Regex(mval, RegexOptions.IgnoreCase).Replace(_analyerstr, tmpPm);
                            }

                        }
                    }
                }
                return _pms;
            }
        }
    }
    /// <summary>
    /// Holds the source text and one lazily built Analyzer. Pms, ignorePms and the rewritten text
    /// all come from that instance, so parsing happens once per PmAnalyzer.
    /// </summary>
    public class PmAnalyzer
    {
        private string sourcestr;
        private Analyzer _analyzer;

        private string analyerstr
        {
            get
            {
                return analyzer._analyerstr;
            }
        }
        /// <summary>
        /// This pmtype, set by the constructor, decides how the Analyzer classifies bare names. The
        /// pmtype argument of FillPms only affects the ClientOnly check in fillpms.
        /// </summary>
        PmType pmtype = PmType.Pub;

        public PmAnalyzer(LoginUserInfo user, string analyestr)
        {
            this.user = user;
            // A null text is stored as empty, so Pms is empty and fillpms returns the empty
            // string.
            sourcestr = analyestr ?? "";
        }

        public PmAnalyzer(LoginUserInfo user, string analyestr, PmType pmtype)
            : this(user, analyestr)
        {
            this.pmtype = pmtype;
        }
        static IList<Analyzer> analyzers = new List<Analyzer>();
        Analyzer analyzer
        {
            get
            {
                if (_analyzer == null)
                {
                    _analyzer = new Analyzer(sourcestr, pmtype);
                }
                return _analyzer;
            }
        }
        public List<string> Pms
        {
            get
            {
                return analyzer.Pms;
            }
        }
        public ArrayList ignorePms
        {
            get
            {
                return analyzer.ignorePms;
            }
        }
        LoginUserInfo _user;
        /// <summary>
        /// Falls back to a new default LoginUserInfo when none was supplied, so fillpms can read
        /// user fields without a null check.
        /// </summary>
        public LoginUserInfo user
        {
            get
            {
                if (_user == null)
                {
                    if (_user == null) _user = new LoginUserInfo();
                }
                return _user;
            }
            set { _user = value; }
        }
        /// <summary>
        /// Matches any character other than a digit, dot or minus; a value containing one is not
        /// taken as a plain number and gets quoted.
        /// </summary>
        static readonly Regex NDReg = new Regex(@"[^\d\.\-]");
        /// <summary>
        /// A name containing "parent." is looked up by its last dot-separated segment, e.g.
        /// parent.deptid checks leftRow["deptid"]. Other names are checked as columns of the row's
        /// table.
        /// </summary>
        bool ContainsKey(string pm, DataRow row, Hashtable leftRow)
        {
            if (pm.IndexOf("parent.", StringComparison.Ordinal) > -1)
            {
                return leftRow != null && leftRow.ContainsKey(pm.Split('.').Last());
            }
            else
                return row != null && row.Table.Columns.Contains(pm);
        }
        bool ContainsKey(string pm, IDictionary row, Hashtable leftRow)
        {
            if (pm.IndexOf("parent.", StringComparison.Ordinal) > -1)
            {
                return leftRow != null && leftRow.ContainsKey(pm.Split('.').Last());
            }
            else
                return row != null && row.Contains(pm);
        }
        /// <summary>
        /// Dates are written as yyyy-MM-dd HH:mm:ss, null gives the empty string, and other values
        /// use ToString.
        /// </summary>
        string DealVal(object val)
        {
            if (val is DateTime)
            {
                return ((DateTime)val).ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                return (val == null ? null : val.ToString()) ?? "";
            }
        }
        /// <summary>
        /// Single quotes are normalised by collapsing '' to ' and then doubling every ', so O'Neil
        /// and O''Neil both become O''Neil.
        /// </summary>
        public string FillPms(DataRow row, Hashtable leftRow, PmType pmtype = PmType.Pub)
        {
            return fillpms(pm =>
            {
                string ret = "";
                if (ContainsKey(pm, row, leftRow))
                {
                    if (pm.IndexOf("parent.", StringComparison.Ordinal) > -1)
                    {
                        ret = DealVal(leftRow[pm.Split('.').Last()]);
                    }
                    else
                    {
                        ret = row == null ? "" : DealVal(row[pm]);
                    }
                }
                // When the source has ('{pm}') and the value contains a comma, the value is split
                // into quoted items. For example, a,b becomes a','b, so the text reads ('a','b'),
                // and the number quoting below is skipped.
                if (ret.IndexOf(",", StringComparison.Ordinal) > -1)
                {
                    if (sourcestr.IndexOf("('{" + pm + "}')", StringComparison.Ordinal) > -1)
                    {
                        ret = ret.Replace("''", "'").Replace("'", "''");
                        ret = ret.Replace(",", "','");
                        return ret;
                    }
                }
                ret = ret.Replace("''", "'").Replace("'", "''");
                // Bare names are quoted unless the value looks numeric: abc becomes 'abc', empty
                // becomes '', and 12.5 stays as is.
                if (analyzer._noDotPms.Contains(pm))
                {
                    if (string.IsNullOrEmpty(ret) || NDReg.IsMatch(ret))
                    {
                        return string.Format("'{0}'", ret);
                    }
                }
                return ret;
            }, pm =>
            {
                return ContainsKey(pm, row, leftRow);
            }, pmtype);
        }

        /// <summary>
        /// Same lookup for a dictionary row, but quotes are normalised before the comma test. The
        /// list split applies when the source matches in ('{pm}' with one or more spaces before in,
        /// ignoring case.
        /// </summary>
        public string FillPms(IDictionary row, Hashtable leftRow, PmType pmtype = PmType.Pub)
        {
            return fillpms(pm =>
            {
                string ret = "";
                if (ContainsKey(pm, row, leftRow))
                {
                    if (pm.IndexOf("parent.", StringComparison.Ordinal) > -1)
                    {
                        ret = DealVal(leftRow[pm.Split('.').Last()]);
                    }
                    else
                    {
                        ret = row == null ? "" : DealVal(row[pm]);
                    }
                }
                ret = ret.Replace("''", "'").Replace("'", "''");
                if (ret.IndexOf(",", StringComparison.Ordinal) > -1)
                {
                    var regx = new Regex(@"\ +in\ ?\('{" + pm + "}'", RegexOptions.IgnoreCase);
                    if (regx.IsMatch(sourcestr))
                    {
                        ret = ret.Replace(",", "','");
                        return ret;
                    }
                }
                if (analyzer._noDotPms.Contains(pm))
                {
                    if (string.IsNullOrEmpty(ret) || NDReg.IsMatch(ret))
                    {
                        return string.Format("'{0}'", ret);
                    }
                }
                return ret;
            }, pm =>
            {
                return ContainsKey(pm, row, leftRow);
            }, pmtype);
        }
        /// <summary>
        /// Builds one value per name in Pms order, so pmvals[i] fills the {i} placeholder written
        /// by Analyzer. getval supplies the row value, and containskey says whether the row has the
        /// name.
        /// </summary>
        private string fillpms(Func<string, string> getval, Func<string, bool> containskey, PmType pmtype = PmType.Pub)
        {
            if (Pms == null || Pms.Count == 0) return sourcestr;
            var pmvals = new Object[Pms.Count];
            for (int i = 0; i < Pms.Count; i++)
            {
                var rwpm = Pms[i].Replace("\\|", "|");
                string pmval = "";
                string retval = "";
                // A name the row lacks is kept as literal {name} when the call is ClientOnly or
                // the name was double-braced. retval stays empty, so the user fallback below can
                // still replace it.
                if (!containskey(rwpm) && (pmtype.Equals(PmType.ClientOnly) || (ignorePms != null && ignorePms.Contains(rwpm))))
                {
                    pmval = string.Format("{{{0}}}", rwpm);
                }
                else retval = pmval = getval(rwpm);

                // Empty results, including the '' that bare names get, fall back to the logged-in
                // user, and known names map to user fields. A matching key in user.Other overrides
                // them, taking its value entry when the entry is a Hashtable.
                if (string.IsNullOrEmpty(retval) || retval == "''")
                {
                    switch (rwpm)
                    {
                        case "loginid":
                            pmval = user.UserId;
                            break;
                        case "lginname":
                        case "loginname":
                            pmval = user.UserName;
                            break;
                        case "loginaccount":
                            pmval = user.UserCode;
                            break;
                        case "lserpusercode":
                            pmval = user.UserCode;
                            break;
                        case "logintype":
                            pmval = user.LoginType.ToString() ?? "";
                            break;
                        case "seriesid":
                            pmval = user.SeriesId;
                            break;
                        case "server":
                        case "serverid":
                            pmval = user.SeriesId;
                            break;
                        case "pwd":
                            pmval = user.Pwd;
                            break;
                        case "inpassword":
                            pmval = user.InPwd;
                            break;
                        case "password":
                            pmval = user.Pwd;
                            break;
                        case "clientid":
                        case "loginclientid":
                            pmval = user.ClientId.ToString() ?? "";
                            break;
                    }
                    if (!(user.Other == null) && user.Other.ContainsKey(rwpm))
                    {
                        if (user.Other[rwpm] is Hashtable && ((Hashtable)user.Other[rwpm]).ContainsKey("value"))
                        {
                            pmval = ((Hashtable)user.Other[rwpm])["value"]?.ToString() ?? "";
                        }
                        else
                        {
                            pmval = user.Other[rwpm]?.ToString() ?? "";
                        }
                    }
                }
                // A null taken from a user field is acceptable here, because string.Format writes
                // a null argument as empty text.
                pmvals[i] = pmval;
            }
            try
            {
                // Doubled braces are collapsed first, so a {{name}} rewritten to {{i}} becomes an
                // ordinary format item. A leftover brace that is not a valid item makes
                // string.Format throw, which is rethrown with the configured and processed text in
                // the message.
                return string.Format(analyzer._analyerstr.Replace("{{", "{").Replace("}}", "}"), pmvals);
            }
            catch (Exception ex)
            {
                string msg = "请检查配置是否正确，字段配置值：【" + sourcestr + "】，处理后：【" + analyerstr + "】。";
                throw new Exception(msg + ex.Message);
            }
        }
    }
}
