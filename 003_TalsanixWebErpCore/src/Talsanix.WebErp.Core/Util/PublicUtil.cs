/*
 * Static helpers for the ERP web layer: guarded evaluation of condition expressions, placeholder
 * extraction and substitution, menu purview checks, mappings from control types to formats, grid
 * column types, field types and defaults, date format conversion, URL parsing and packing into an
 * encrypted pms parameter, and captcha code and image generation. A condition goes through
 * EvalCond, which rejects blacklisted tokens, can rewrite SQL operators with SqlToCode, and fills
 * {…} placeholders through ReqSqlPmsByRow. EvalSafeExpression then rewrites doubled quotes,
 * repeats the blacklist and runs the whitelist tokenizer, and only after that passes the text to
 * JsEngine.Eval. The only shared state is the read-only token array. ReqSqlPmsByRow, ReqSqlPms and
 * CheckPurview fall back to the current user from BaseImpl when none is passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using BD = Talsanix.WebErp.Core.Entities;


namespace Talsanix.WebErp.Core.Util
{
    public static class PublicUtil
    {
        /// <summary>
        /// Substrings that make a condition fail outright. They are compared against the
        /// lower-cased, whitespace-free text, so they also match inside string literals: a
        /// condition containing the text "system." anywhere yields false.
        /// </summary>
        private static readonly string[] UnsafeEvalCondTokens = new[]
        {
            "activexobject",
            "createobject",
            "getobject",
            "wscript.shell",
            "scripting.filesystemobject",
            "shell.application",
            "cmd.exe",
            "powershell",
            "process.start",
            "system.",
            "microsoft.",
            "reflection",
            "runtime.interopservices"
        };

        /// <summary>
        /// True when the condition, stripped of all whitespace and lower-cased, contains any entry
        /// of UnsafeEvalCondTokens. Null or empty input counts as harmless here because both
        /// callers handle empty text before this point.
        /// </summary>
        private static bool IsUnsafeEvalCond(string cond)
        {
            if (string.IsNullOrEmpty(cond)) return false;

            // Removing every whitespace run first means split-up text such as "WScript . Shell"
            // still matches "wscript.shell".
            var normalized = Regex.Replace(cond, @"\s+", "").ToLowerInvariant();
            return UnsafeEvalCondTokens.Any(token => normalized.IndexOf(token, StringComparison.Ordinal) > -1);
        }

        /// <summary>
        /// Copies the expression unchanged except inside single-quoted literals, where a doubled
        /// quote in SQL style becomes a backslash escape: 'it''s' becomes 'it\'s', so the engine
        /// sees a single literal. Text outside quotes and an unterminated literal are copied as
        /// they are. The argument must not be null.
        /// </summary>
        private static string NormalizeEvalCondStringLiterals(string expression)
        {
            var sb = new StringBuilder(expression.Length);
            var inString = false;
            var quote = '\0';

            for (var i = 0; i < expression.Length; i++)
            {
                var ch = expression[i];

                if (!inString)
                {
                    sb.Append(ch);
                    if (ch == '\'' || ch == '"')
                    {
                        inString = true;
                        quote = ch;
                    }
                    continue;
                }

                // A backslash and the character after it are copied as a pair, so an escaped quote
                // such as \' does not end the literal.
                if (ch == '\\' && i + 1 < expression.Length)
                {
                    sb.Append(ch);
                    sb.Append(expression[++i]);
                    continue;
                }

                if (ch == quote)
                {
                    // Only single-quoted literals get the doubled-quote rewrite; inside a
                    // double-quoted literal, "" simply closes it and opens the next one.
                    if (quote == '\'' && i + 1 < expression.Length && expression[i + 1] == '\'')
                    {
                        sb.Append("\\'");
                        i++;
                        continue;
                    }

                    inString = false;
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Whitelist tokenizer that returns true only when the text consists of quoted literals,
        /// decimal numbers, balanced parentheses, ? and :, and the operators &amp;&amp; || == === !
        /// != !== &lt; &lt;= &gt; &gt;= + - * / %. The only words allowed are true, false, null,
        /// undefined, NaN and Infinity, in any letter case. Any other name, such as a variable or a
        /// function, fails the check, so placeholders must already be replaced. Length is capped at
        /// 4096 characters, tokens at 1024 and nesting depth at 64.
        /// </summary>
        private static bool IsSafeEvalCondExpression(string expression)
        {
            // Blank text and anything over 4096 characters are refused before scanning.
            if (string.IsNullOrWhiteSpace(expression) || expression.Length > 4096) return false;

            var depth = 0;
            var tokenCount = 0;
            var i = 0;

            while (i < expression.Length)
            {
                var ch = expression[i];

                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }

                // Each non-whitespace token start counts once, so the 1025th token makes the check
                // fail.
                if (++tokenCount > 1024) return false;

                // A literal must close with the same quote on the same line. A raw line break,
                // U+2028 or U+2029 inside it fails the check, and so does an escape that ends the
                // text or comes before a line break. A backslash skips exactly one following
                // character.
                if (ch == '\'' || ch == '"')
                {
                    var quote = ch;
                    var closed = false;
                    i++;
                    while (i < expression.Length)
                    {
                        var current = expression[i++];
                        if (current == '\r' || current == '\n' || current == '\u2028' || current == '\u2029') return false;
                        if (current == '\\')
                        {
                            if (i >= expression.Length || expression[i] == '\r' || expression[i] == '\n' || expression[i] == '\u2028' || expression[i] == '\u2029') return false;
                            i++;
                            continue;
                        }
                        if (current == quote)
                        {
                            closed = true;
                            break;
                        }
                    }
                    if (!closed) return false;
                    continue;
                }

                // A number is digits with at most one dot, so "12", "12.5", "5." and ".5" pass. An
                // optional exponent needs at least one digit, so "1e-3" passes and "1e" fails.
                // Signs are not part of the number and are read as separate operators.
                if (char.IsDigit(ch) || (ch == '.' && i + 1 < expression.Length && char.IsDigit(expression[i + 1])))
                {
                    var hasDigit = false;
                    var hasDot = false;
                    while (i < expression.Length)
                    {
                        var current = expression[i];
                        if (char.IsDigit(current))
                        {
                            hasDigit = true;
                            i++;
                            continue;
                        }
                        if (current == '.' && !hasDot)
                        {
                            hasDot = true;
                            i++;
                            continue;
                        }
                        break;
                    }
                    if (!hasDigit) return false;
                    if (i < expression.Length && (expression[i] == 'e' || expression[i] == 'E'))
                    {
                        i++;
                        if (i < expression.Length && (expression[i] == '+' || expression[i] == '-')) i++;
                        var exponentStart = i;
                        while (i < expression.Length && char.IsDigit(expression[i])) i++;
                        if (i == exponentStart) return false;
                    }
                    continue;
                }

                // A word is made of letters, digits, underscores and dollar signs. "TRUE" or "nan"
                // pass because the comparison ignores case, while "alert" or "x" fail.
                if (char.IsLetter(ch) || ch == '_' || ch == '$')
                {
                    var identifierStart = i++;
                    while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_' || expression[i] == '$'))
                    {
                        i++;
                    }
                    var identifier = expression.Substring(identifierStart, i - identifierStart);
                    if (!identifier.Equals("true", StringComparison.OrdinalIgnoreCase) &&
                        !identifier.Equals("false", StringComparison.OrdinalIgnoreCase) &&
                        !identifier.Equals("null", StringComparison.OrdinalIgnoreCase) &&
                        !identifier.Equals("undefined", StringComparison.OrdinalIgnoreCase) &&
                        !identifier.Equals("NaN", StringComparison.OrdinalIgnoreCase) &&
                        !identifier.Equals("Infinity", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    continue;
                }

                if (ch == '(')
                {
                    // Each opening parenthesis raises the depth; a 65th nested level fails.
                    if (++depth > 64) return false;
                    i++;
                    continue;
                }
                if (ch == ')')
                {
                    // A closing parenthesis with no open one before it fails at once, not at the
                    // end.
                    if (--depth < 0) return false;
                    i++;
                    continue;
                }
                // ? and : are each accepted on their own; their pairing is not checked.
                if (ch == '?' || ch == ':')
                {
                    i++;
                    continue;
                }
                // Only the doubled forms && and || pass; a single & or | fails.
                if (ch == '&' || ch == '|')
                {
                    if (i + 1 >= expression.Length || expression[i + 1] != ch) return false;
                    i += 2;
                    continue;
                }
                // = must start == or ===, so assignment fails. In "====" the first three are
                // consumed and the lone fourth fails.
                if (ch == '=')
                {
                    if (i + 1 >= expression.Length || expression[i + 1] != '=') return false;
                    i += i + 2 < expression.Length && expression[i + 2] == '=' ? 3 : 2;
                    continue;
                }
                // ! alone is logical not; followed by = it is read as != or !==.
                if (ch == '!')
                {
                    if (i + 1 < expression.Length && expression[i + 1] == '=')
                        i += i + 2 < expression.Length && expression[i + 2] == '=' ? 3 : 2;
                    else
                        i++;
                    continue;
                }
                if (ch == '<' || ch == '>')
                {
                    i += i + 1 < expression.Length && expression[i + 1] == '=' ? 2 : 1;
                    continue;
                }
                if (ch == '+' || ch == '-' || ch == '*' || ch == '/' || ch == '%')
                {
                    if (i + 1 < expression.Length &&
                        ((ch == '+' && expression[i + 1] == '+') ||
                         (ch == '-' && expression[i + 1] == '-') ||
                         (ch == '/' && (expression[i + 1] == '/' || expression[i + 1] == '*')) ||
                         (ch == '*' && expression[i + 1] == '/')))
                    {
                        return false;
                    }
                    i++;
                    continue;
                }

                // Any other character, such as a comma, semicolon, bracket, backtick or a dot not
                // followed by a digit, fails the check.
                return false;
            }

            // The text passes only if every opening parenthesis was closed.
            return depth == 0;
        }
        /// <summary>
        /// 求表达式值
        /// </summary>
        /// <param name="cond">表达式</param>
        /// <param name="onError">报错函数</param>
        /// <param name="replaceEd">是否替换ED，即键值是否使用ed替换，如果是则使用íç标识符</param>
        /// <returns></returns>
        public static object EvalCond(string cond, Web.Core.Util.OnEvalError onError = null, bool replaceEd = true)
        {
            // An empty condition counts as satisfied.
            if (string.IsNullOrEmpty(cond)) return true;
            // Conditions beginning with ! or @ are returned as true without being evaluated.
            if (cond.StartsWith("!") || cond.StartsWith("@")) return true;
            // The blacklist runs on the raw text before placeholders are filled, and runs again in
            // EvalSafeExpression after they are.
            if (IsUnsafeEvalCond(cond)) return false;
            var newExp = cond;
            // Placeholders are filled only when a brace is present. With replaceEd false,
            // SqlToCode first rewrites the SQL operators. Either way ReqSqlPmsByRow fills the
            // placeholders with no row and no left row, using the current user and PmType.参数字符.
            if (cond.IndexOf("{", StringComparison.Ordinal) > -1)
            {
                if (!replaceEd)
                {
                    newExp = SqlToCode(cond);
                }
                newExp = ReqSqlPmsByRow(null, null, newExp, Talsanix.Web.Core.Entities.Enums.PmType.参数字符);
            }
            // Text without braces reaches EvalSafeExpression unchanged, so it must already use
            // script operators such as == and &&.
            return EvalSafeExpression(newExp, onError);
        }

        /// <summary>
        /// Returns true for empty text and false when either check refuses it. Otherwise it returns
        /// whatever JsEngine.Eval produces, so callers get an object, not a guaranteed bool.
        /// </summary>
        public static object EvalSafeExpression(string expression, Web.Core.Util.OnEvalError onError = null)
        {
            if (string.IsNullOrEmpty(expression)) return true;
            // The normalized text is both the text checked and the text evaluated, so the checks
            // judge exactly what runs.
            expression = NormalizeEvalCondStringLiterals(expression);
            if (IsUnsafeEvalCond(expression) || !IsSafeEvalCondExpression(expression)) return false;
            return Web.Core.Util.JsEngine.Eval(expression, onError);
        }
        /// <summary>
        /// sql表达式转代码表达式
        /// and => &&
        /// or => ||
        /// = => ==
        /// <> => !=
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string SqlToCode(this string str)
        {
            // Null or empty input gives "". Text starting with @ or ! is returned untouched, the
            // same prefixes EvalCond skips.
            if (string.IsNullOrEmpty(str)) return "";
            if (str.StartsWith("@") || str.StartsWith("!")) return str;
            // Double quotes become single quotes first, so the later patterns only need to look
            // for one quote kind.
            str = str.Replace("\"", "'");
            // or and and are replaced only when they sit between spaces, line breaks, parentheses,
            // quotes or braces, so words such as "order" or "brand" stay intact. For example, "a=1
            // and (b=2 or c=3)" becomes "a=1 && (b=2 || c=3)".
            str = new Regex(@"(?is)(?<=\ |\r\n|\)|\'|\})or(?=\ |\r\n|\(|\'|\{)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(str, "||");
            str = new Regex(@"(?is)(?<=\ |\r\n|\)|\'|\})and(?=\ |\r\n|\(|\'|\{)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(str, "&&");
            // A run of = not preceded by >, <, ! or | becomes ==, so a=1 becomes a==1 and a==1
            // stays a==1. >=, <= and != are left alone because the character before the = is
            // excluded. The example above ends as "a==1 && (b==2 || c==3)".
            str = new Regex(@"(?is)(?<=(\ |\r\n|\)|\')?[^\>|\<|\!])=+(?=(\ |\r\n|\(|')?)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(str, "==");
            // <> becomes !=. This runs after the = step, which leaves <> untouched because it has
            // no =.
            str = new Regex(@"(?is)(?<=\ |\r\n|\)|\'?)<>(?=\ |\r\n|\(|'?)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(str, "!=");
            // This step and the next turn >== and <== back into >= and <= wherever they occur.
            str = new Regex(@"(?is)(?<=\ |\r\n|\)|\'?)>==(?=\ |\r\n|\(|'?)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(str, ">=");
            str = new Regex(@"(?is)(?<=\ |\r\n|\)|\'?)<==(?=\ |\r\n|\(|'?)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Replace(str, "<=");
            return str;
        }
        /// <summary>
        /// 条件表达式整理为代码表达式
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string EvalCondtionToCode(string str)
        {
            // Strips every space, even inside quoted text, then turns a comparison with an empty
            // literal into one with 0: "x > ''" becomes "x>''" and then "x>0".
            if (string.IsNullOrEmpty(str)) return str;
            str = str.Replace(" ", "").Replace("''<", "0<").Replace("''>", "0>").Replace(">''", ">0").Replace("<''", "<0");
            // A double minus becomes a plus, so "a--3" reads as "a+3" and avoids the tokenizer's
            // ban on --. The last three replacements collapse !===, >== and <== into !=, >= and
            // <=.
            str = str.Replace("--", "+").Replace("!===", "!=").Replace(">==", ">=").Replace("<==", "<=");
            return str;
        }

        /// <summary>
        /// 替换某行值到变量值
        /// </summary>
        /// <param name="row"></param>
        /// <param name="param"></param>
        /// <param name="pmType">如果为1时，返回参数直接为参数，如果为2，则以萃取内同，如果3，则为替换后的编码，如果4，则为前端表达式</param>
        /// <returns></returns>
        public static string ReqSqlPmsByRow(DataRow row, Hashtable leftRow, string param, PmType pmType = PmType.参数字符, LoginUserInfo user = null)
        {
            // Without an explicit user, the current one is taken from a new BaseImpl. The same
            // pmType goes to the PmAnalyzer constructor and to FillPms, and the result is whatever
            // FillPms builds from the template in param.
            if (user == null)
            {
                user = new BaseImpl().user;
            }
            return new PmAnalyzer(user, param, pmType).FillPms(row, leftRow, pmType);
        }

        /// <summary>
        /// Same as ReqSqlPmsByRow, but reads values from any IDictionary instead of a DataRow.
        /// </summary>
        public static string ReqSqlPms(IDictionary row, Hashtable leftRow, string param, PmType pmType = PmType.参数字符, LoginUserInfo user = null)
        {
            if (user == null)
            {
                user = new BaseImpl().user;
            }
            return new PmAnalyzer(user, param, pmType).FillPms(row, leftRow, pmType);
        }



        /// <summary>
        /// 获取所有参数{p} {p.id}
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public static List<string> GetParamValue(this string param)
        {
            // Returns each distinct {…} match with its braces, in order of first appearance:
            // "a={p} and b={p.id} or c={p}" gives {p} and {p.id}. The content may not contain {, }
            // or |, and empty braces do not match. param must not be null.
            List<string> pms = new List<string>();
            Regex reg = new Regex("{([^{|}])+}");
            MatchCollection mc = reg.Matches(param);
            foreach (Match item in mc)
            {
                if (!pms.Contains(item.Value)) pms.Add(item.Value);
            }
            return pms;
        }
        #region 权限相关数据操作

        #region 从权限表数据中获取权限编码
        /// <summary>
        /// 从权限表数据中获取权限编码,例如传入SELECT PurView1,PurView2,PurView3 FROM BS ……，返回PurView1,PurView2,PurView3
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string GetPurviews(DataTable dt)
        {
            // Reads only the first row, so dt needs at least one row. Each column whose name
            // contains "purview" in any case and has a non-empty value adds that value plus a
            // comma, for example "12,15|,". DBNull values give "" and are skipped.
            StringBuilder purView = new StringBuilder();
            foreach (DataColumn item in dt.Columns)
            {
                string pur = dt.Rows[0][item.ColumnName]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(pur))
                {
                    if (item.ColumnName.ToLower().IndexOf("purview") > -1)
                    {
                        purView.AppendFormat("{0},", pur);
                    }
                }
            }
            return purView.ToString();
        }

        public static string CheckPurview(LoginUserInfo user, string kcPurview, string menuid)
        {
            // When no user is passed and a session exists, the current one comes from BaseImpl.
            // HttpContext.Current has to exist for this check.
            if (user == null && HttpContext.Current.Session != null)
            {
                user = new BaseImpl().user;
            }
            // The user named 管理员 gets AllPurview before any other test, even when the other
            // arguments are empty.
            if (user != null && user.UserName == "管理员")
            {
                return "AllPurview";
            }

            if (string.IsNullOrEmpty(kcPurview)) return "";
            if (string.IsNullOrEmpty(menuid)) return "";
            // Wrapping both sides in commas makes matches exact. With kcPurview "12,15|", the text
            // is ",12,15|,": menuid "12" finds ",12," and gives AllPurview, menuid "15" only finds
            // ",15|," and gives ReadPurview, and menuid "1" gives "".
            kcPurview = string.Format(",{0},", kcPurview);
            var mId1 = string.Format(",{0},", menuid);
            var mId2 = string.Format(",{0}|,", menuid);
            if (!kcPurview.Contains(mId1))
            {
                if (!kcPurview.Contains(mId2))
                {
                    return "";
                }
                else
                {
                    return "ReadPurview";
                }
            }
            else
            {
                return "AllPurview";
            }
        }

        #endregion
        #endregion

        #region 从单据里获取数据处理
        /// <summary>
        /// 获取子单据数据表前缀
        /// </summary>
        /// <returns></returns>
        public static string GetBillConMenuKey(BillMenuEnum _enum)
        {

            // Only these three bill kinds have a prefix; every other value gives "".
            switch (_enum)
            {
                case BillMenuEnum.BillSource:
                    return "BILLSOURCE_";
                case BillMenuEnum.BillSourceDetail:
                    return "SOURCEDETAIL_";
                case BillMenuEnum.BillDetail:
                    return "BILLDETAIL_";
                default:
                    return "";

            }
        }
        #endregion



        /// <summary>
        ///  Extjs时间格式转换为C#时间格式
        /// </summary>
        /// <param name="sourceformat"></param>
        /// <returns></returns>
        public static string ExtDateFormatToPro(string sourceformat)
        {
            // Empty input gives null. Runs of y become yyyy and runs of m become MM, both ignoring
            // case. Then runs of d, D, s, h and H are doubled, and runs of i become mm last, so
            // that mm is not turned into MM. "Y-m-d H:i:s" becomes "yyyy-MM-dd HH:mm:ss".
            if (string.IsNullOrEmpty(sourceformat)) return null;
            var result = Regex.Replace(sourceformat, @"y+", @"yyyy", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"m+", "MM", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"d+", "dd");
            result = Regex.Replace(result, @"D+", "DD");
            result = Regex.Replace(result, @"s+", "ss");
            result = Regex.Replace(result, @"h+", "hh");
            result = Regex.Replace(result, @"H+", "HH");
            result = Regex.Replace(result, @"i+", "mm");
            return result;
        }
        /// <summary>
        ///  C#时间格式转换Extjs时间格式
        /// </summary>
        /// <param name="sourceformat"></param>
        /// <returns></returns>
        public static string ProDateFormatToExt(string sourceformat)
        {
            // Empty input gives null. Runs of lower-case m become i before runs of M become m, so
            // the month result is not turned into i. Other runs collapse to one letter.
            // "yyyy-MM-dd HH:mm:ss" becomes "Y-m-d H:i:s".
            if (string.IsNullOrEmpty(sourceformat)) return null;
            var result = Regex.Replace(sourceformat, @"y+", @"Y", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"m+", "i");
            result = Regex.Replace(result, @"M+", "m");
            result = Regex.Replace(result, @"d+", "d");
            result = Regex.Replace(result, @"D+", "D");
            result = Regex.Replace(result, @"s+", "s");
            result = Regex.Replace(result, @"h+", "h");
            result = Regex.Replace(result, @"H+", "H");
            return result;
        }

        /// <summary>
        /// Enum.Parse reads the number through its text, so an undefined value such as 999 still
        /// parses and then falls to the null default.
        /// </summary>
        public static string GetFormatByCType(this int ctype)
        {
            var stype = (BD.Enums.ControlType)Enum.Parse(typeof(BD.Enums.ControlType), ctype + "");
            return GetFormatByCType(stype);
        }

        /// <summary>
        /// 按文本类型获取通用格式化文本
        /// </summary>
        /// <param name="ctype"></param>
        /// <returns></returns>
        public static string GetFormatByCType(BD.Enums.ControlType ctype)
        {
            // result starts as null, so each case always picks its literal pattern. Non-date
            // control types give null.
            string result = null;
            switch (ctype)
            {
                case BD.Enums.ControlType.LabDate:
                    result = String.IsNullOrEmpty(result) ? "yyyy-MM-dd" : result;
                    break;
                case BD.Enums.ControlType.LabDateTime:
                case BD.Enums.ControlType.LabCheckDateTimeShort: 
                    result = String.IsNullOrEmpty(result) ? "yyyy-MM-dd HH:mm:ss" : result;
                    break;
                 case BD.Enums.ControlType.LabDateTimeShort:
                    result = String.IsNullOrEmpty(result) ? "yyyy-MM-dd HH:mm" : result;
                    break;
                case BD.Enums.ControlType.LabTime:
                case BD.Enums.ControlType.LabCheckTime:
                    result = String.IsNullOrEmpty(result) ? "HH:mm:ss" : result;
                    break;
                case BD.Enums.ControlType.LabShortTime:
                case BD.Enums.ControlType.LabCheckShortTime:
                    result = String.IsNullOrEmpty(result) ? "HH:mm" : result;
                    break;
                case BD.Enums.ControlType.LabYearTime:
                case BD.Enums.ControlType.LabLabYearTime:
                    result = String.IsNullOrEmpty(result) ? "yyyy-MM" : result;
                    break;
                default:
                    result = null;
                    break;
            }
            return result;
        }
        /// <summary>
        /// 获取自动工作类数据类型
        /// </summary>
        /// <returns></returns>
        public static FieldType GetProTypeByCType(BD.Enums.ControlType ctype)
        {
            // Text-like controls map to 字符型, date and time controls to 日期型, and LabTextInt and
            // LabPhone to 整数型. Everything else, including LabMoney, LabCheckBox and the year
            // controls, becomes 变量型.
            switch (ctype)
            {
                case BD.Enums.ControlType.LabText:
                case BD.Enums.ControlType.LabComboxValue:
                case BD.Enums.ControlType.LabComboxText:
                case BD.Enums.ControlType.LabRemark:
                case BD.Enums.ControlType.LabWWW:
                case BD.Enums.ControlType.LabQQ:
                case BD.Enums.ControlType.LabMultiSelectValue:
                case BD.Enums.ControlType.LabMultiSelectText:
                case BD.Enums.ControlType.LabComboxValueParam:
                case BD.Enums.ControlType.LabComboxTextParam:
                    return FieldType.字符型;
                case BD.Enums.ControlType.LabDate:
                case BD.Enums.ControlType.LabDateTime:
                case BD.Enums.ControlType.LabDateTimeShort:
                case BD.Enums.ControlType.LabCheckDateTimeShort:
                case BD.Enums.ControlType.LabTime:
                case BD.Enums.ControlType.LabCheckTime:
                case BD.Enums.ControlType.LabShortTime:
                case BD.Enums.ControlType.LabCheckShortTime:
                    return FieldType.日期型;
                case BD.Enums.ControlType.LabTextInt:
                case BD.Enums.ControlType.LabPhone:
                    return FieldType.整数型;
            }
            return FieldType.变量型;
        }

        /// <summary>
        /// The check variants and the plain date and time controls all map to datecolumn. Any
        /// control not listed, including the year controls, gets gridcolumn.
        /// </summary>
        public static string GetEColumnTypeByCType(BD.Enums.ControlType ctype)
        {
            switch (ctype)
            {
                case BD.Enums.ControlType.LabCheckDateTimeShort:
                case BD.Enums.ControlType.LabCheckTime:
                case BD.Enums.ControlType.LabCheckShortTime:
                    return "datecolumn";
                case BD.Enums.ControlType.LabDate:
                case BD.Enums.ControlType.LabDateTime:
                case BD.Enums.ControlType.LabDateTimeShort:
                case BD.Enums.ControlType.LabTime:
                case BD.Enums.ControlType.LabShortTime:
                    return "datecolumn";
                case BD.Enums.ControlType.LabPic:
                case BD.Enums.ControlType.LabPicEx:
                    return "filecolumn";
                case BD.Enums.ControlType.LabTextInt:
                    return "numbercolumn";
                case BD.Enums.ControlType.LabMoney:
                    return "moneyColumn";
                case BD.Enums.ControlType.LabProgress:
                    return "progresscolumn";
                case BD.Enums.ControlType.LabCheckBox:
                    return "checkcolumn";
                case BD.Enums.ControlType.LabWWW:
                case BD.Enums.ControlType.LabLink:
                case BD.Enums.ControlType.LabModuleLink:
                    return "linkcolumn";
            }
            return "gridcolumn";
        }

        /// <summary>
        /// Compares exact types, so DateTime? or short give gridcolumn. Only the five listed
        /// numeric types give numbercolumn.
        /// </summary>
        public static string TypeToColumnType(Type ctype)
        {
            if (ctype == typeof(DateTime)) return "datecolumn";
            if (ctype == typeof(int) || ctype == typeof(float) || ctype == typeof(double) || ctype == typeof(long) || ctype == typeof(decimal)) return "numbercolumn";
            if (ctype == typeof(bool)) return "checkcolumn";
            return "gridcolumn";
        }
        /// <summary>
        /// LabTextInt is float when format is null, empty or contains a dot: "0.00" gives float and
        /// "0" gives int.
        /// </summary>
        public static string GetEFieldTypeByCType(BD.Enums.ControlType ctype, string format)
        {
            switch (ctype)
            {
                case BD.Enums.ControlType.LabDate:
                case BD.Enums.ControlType.LabDateTime:
                case BD.Enums.ControlType.LabDateTimeShort:
                case BD.Enums.ControlType.LabCheckDateTimeShort:
                case BD.Enums.ControlType.LabTime:
                case BD.Enums.ControlType.LabCheckTime:
                case BD.Enums.ControlType.LabShortTime:
                case BD.Enums.ControlType.LabCheckShortTime:
                    return "date";
                case BD.Enums.ControlType.LabTextInt:
                    if ((format ?? "").IndexOf(".") > -1 || string.IsNullOrEmpty(format)) return "float";
                    return "int";
                case BD.Enums.ControlType.LabCheckBox:
                    return "bool";
            }
            return "auto";
        }
        /// <summary>
        /// DateTime.Now is read on each call. LabTextInt gives a boxed int 0, LabCheckBox gives
        /// true, and any other control gives "".
        /// </summary>
        public static object GetDefaultValByCType(BD.Enums.ControlType ctype)
        {
            switch (ctype)
            {
                case BD.Enums.ControlType.LabDate:
                case BD.Enums.ControlType.LabDateTime:
                case BD.Enums.ControlType.LabDateTimeShort:
                case BD.Enums.ControlType.LabCheckDateTimeShort:
                case BD.Enums.ControlType.LabTime:
                case BD.Enums.ControlType.LabCheckTime:
                case BD.Enums.ControlType.LabShortTime:
                case BD.Enums.ControlType.LabCheckShortTime:
                    return DateTime.Now;
                case BD.Enums.ControlType.LabTextInt:
                    return 0;
                case BD.Enums.ControlType.LabCheckBox:
                    return true;
            }
            return "";
        }

        /// <summary>
        /// Returns SQL literal text: "null" for date and time controls, "0" for LabTextInt and the
        /// empty literal '' for the rest.
        /// </summary>
        public static string GetSqlDefaultValByCType(BD.Enums.ControlType ctype)
        {
            switch (ctype)
            {
                case BD.Enums.ControlType.LabDate:
                case BD.Enums.ControlType.LabDateTime:
                case BD.Enums.ControlType.LabDateTimeShort:
                case BD.Enums.ControlType.LabCheckDateTimeShort:
                case BD.Enums.ControlType.LabTime:
                case BD.Enums.ControlType.LabCheckTime:
                case BD.Enums.ControlType.LabShortTime:
                case BD.Enums.ControlType.LabCheckShortTime:
                    return "null";
                case BD.Enums.ControlType.LabTextInt:
                    return "0";
            }
            return "''";
        }
        /// <summary>
        /// A null type gives ''. DateTime gives null when nullAble, otherwise the current local
        /// time quoted as 'yyyy-MM-dd HH:mm:ss'. Any other value type, such as int, bool, decimal
        /// or an enum, gives 0, and reference types give ''.
        /// </summary>
        public static string GetSqlDefaultValByType(Type type, bool nullAble)
        {
            if (type == null) return "''";
            if (type == typeof(DateTime) || type.IsSubclassOf(typeof(DateTime)))
            {
                if (nullAble)
                    return "null";
                else
                {
                    return string.Format("'{0}'", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            else
                if (type.IsValueType)
                return "0";
            return "''";
        }
        /// <summary>
        /// Maps the integer codes below to CLR types in fixed groups; any code not listed falls
        /// back to string.
        /// </summary>
        public static Type SqlxtypeToProType(int xtype)
        {
            switch (xtype)
            {
                case 59:
                case 62:
                    return typeof(float);
                case 167:
                case 231:
                case 175:
                case 239:
                case 165:
                case 173:
                    return typeof(string);
                case 60:
                case 106:
                case 108:
                case 122:
                    return typeof(double);
                case 40:
                case 41:
                case 42:
                case 43:
                case 58:
                case 61:
                case 189:
                    return typeof(DateTime);
                case 104:
                    return typeof(bool);
                case 56:
                case 52:
                case 48:
                    return typeof(int);
                case 127:
                    return typeof(long);
            }
            return typeof(string);
        }

        /// <summary>
        /// 解析URl数据成字典表
        /// 以便于后续更新菜单功能时可以对请求URL进行图标姓名等操作
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static Dictionary<string, string> UrlToDllInfo(string url)
        {

            // Only URLs containing "app.html" (case-sensitive) are parsed; others give null. url
            // must not be null.
            if (url.IndexOf("app.html") > -1)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                //对url进行处理
                var paramss = url.Split('?').Last().Split('&');
                // The query is the text after the last ?; if there is no ?, the whole url is split
                // on &.
                foreach (var item in paramss)
                {
                    // Each pair splits at its first =, so values may contain =. Pairs with no =
                    // are skipped, keys are lower-cased, username and password are dropped, and a
                    // repeated key keeps its last value.
                    var tmpArr = item.Split(new[] { '=' }, 2);
                    if (tmpArr.Length > 1 && tmpArr[0].ToLower() != "username" && tmpArr[0].ToLower() != "password")
                    {
                        data[tmpArr[0].ToLower()] = tmpArr[1];

                    }
                }
                if (data != null && data.ContainsKey("xtype"))
                {
                    // With an xtype present, moduleid falls back to dllcoid, and a mixed-case
                    // idValue key is added from idvalue or id. For example,
                    // "app.html?xtype=g&DllCoId=7&id=3" adds moduleid 7 and idValue 3.
                    data["moduleid"] = data.ContainsKey("moduleid") ? data["moduleid"] : data.ContainsKey("dllcoid") ? data["dllcoid"] : "";
                    data["idValue"] = data.ContainsKey("idvalue") ? data["idvalue"] : data.ContainsKey("id") ? data["id"] : "";
                }
                return data;
            }

            return null;
        }

        /// <summary>
        /// 将普通url转换为加密后可在手机上回掉系统的url地址
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string ToEnUrl(string url)
        {

            // Only the part after the first ? is read; any text after a second ? is dropped.
            var urlSp = url.Split('?');
            var enKey = "encrypt";
            var encrypt = "";
            var isEn = false;
            if (urlSp.Length > 1)
            {
                var parameters = urlSp[1].Split('&');
                List<string> otherPama = new List<string>();
                Hashtable datas = new Hashtable();

                // Encrypted mode is on when any parameter, trimmed, starts with "encrypt" in any
                // case. The key itself is taken only from a parameter named exactly encrypt.
                isEn = parameters.Any(str => str.Trim().StartsWith(enKey, StringComparison.OrdinalIgnoreCase));
                foreach (var item in parameters)
                {
                    var tmp = item.Split(new[] { '=' }, 2);
                    if (tmp.Length > 1)
                    {
                        //对加密段进行处理
                        if (isEn && tmp[0].ToLower() == enKey)
                        {
                            // In encrypted mode this value becomes the AES key and is not put in
                            // the payload.
                            encrypt = tmp[1];
                        }
                        //加密模式下的参数以及username、password放入加密段
                        else if (
                            (isEn || tmp[0].ToLower() == "username") ||
                             (tmp[0].ToLower() == "password"))

                        {
                            // In encrypted mode every other pair goes into the payload; otherwise
                            // only username and password do. Hashtable.Add throws on a repeated
                            // key.
                            datas.Add(tmp[0], tmp[1]);
                        }
                        else
                        {
                            // Remaining pairs are decoded and then encoded again, so each value
                            // ends up encoded exactly once whether or not it was encoded before.
                            otherPama.Add(string.Format("{0}={1}", tmp[0], HttpUtility.UrlEncode(HttpUtility.UrlDecode(tmp[1]))));
                        }
                    }
                }

                if (datas.Count > 0)
                {
                    System.DateTime dt = DateTime.Now.AddDays(1);
                    System.DateTime dt_1970 = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // exp is the number of whole seconds between the Unix epoch and one day past
                    // DateTime.Now, taken from tick differences. It is added only when the payload
                    // has entries.
                    long max_age = (dt.Ticks - dt_1970.Ticks) / 10000000;
                    datas.Add("exp", max_age);
                }

                // The payload is JSON-encoded and then encrypted: in encrypted mode with
                // AESUtil.Encrypt and the supplied key, otherwise with AESUtil.MobileEncrypt. The
                // result is URL-encoded into pms and followed by the plain pairs; pms is added
                // even when the payload is empty.
                return urlSp[0] + "?pms=" + HttpUtility.UrlEncode(isEn ? Web.Core.Util.safety.AESUtil.Encrypt(JSON.Encode(datas), encrypt) : Web.Core.Util.safety.AESUtil.MobileEncrypt(JSON.Encode(datas))) + "&" + ListUtil.SJoin(otherPama, "&");
            }
            // URLs without ? come back unchanged.
            return url;
        }

        /// <summary>
        /// 生成指定长度的随机验证码
        /// </summary>
        /// <param name="length">验证码长度</param>
        /// <returns>生成的随机验证码字符串</returns>
        public static string GenerateRandomCode(int length)
        {
            // The alphabet has 32 characters and no I, O, 0 or 1. Each character takes four bytes
            // from the cryptographic generator as an unsigned int modulo 32. Because 32 divides
            // 2^32, every character is equally likely: 70 gives 70 % 32 = 6, the letter G. ToArray
            // runs inside the using block, so the generator is still alive when the lambda uses
            // it. Length 0 gives "", and a negative length makes Enumerable.Repeat throw.
            using (var random = RandomNumberGenerator.Create()) // 随机数生成器
            {
                var buffer = new byte[4];
                return new string(   // 生成随机字符数组（使用安全字符集）
                    Enumerable.Repeat("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length)
                        .Select(s =>
                        {
                            random.GetBytes(buffer);
                            return s[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)s.Length)];
                        })
                        .ToArray());
            }
        }

        /// <summary>
        /// 生成验证码图片
        /// </summary>
        /// <param name="code">验证码文本</param>
        /// <param name="stream">输出流</param>
        public static void GenerateCaptchaImage(string code, MemoryStream stream)
        {
            // Draws in layers on a fixed 120×40 canvas: white background, 15 lines, 100 squares,
            // the text, then 50 dots. It then writes a PNG into stream at its current position.
            // The noise uses System.Random, not the cryptographic generator.
            using (var bitmap = new Bitmap(120, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.CompositingQuality = CompositingQuality.HighQuality;

                // 设置背景
                graphics.Clear(Color.White);

                // 添加噪点
                var random = new Random();
                // Line alpha is 150 to 254 and each color channel 0 to 99, since the upper bound
                // of Next is exclusive. Pen width is 1 or 2.
                for (int i = 0; i < 15; i++) // 添加15条随机干扰线
                {
                    int x1 = random.Next(bitmap.Width);
                    int y1 = random.Next(bitmap.Height);
                    int x2 = random.Next(bitmap.Width);
                    int y2 = random.Next(bitmap.Height);
                    var color = Color.FromArgb(random.Next(150, 255),
                                            random.Next(100),   // 较暗的颜色保证对比度
                                            random.Next(100),
                                            random.Next(100));
                    using (var pen = new Pen(color, random.Next(1, 3)))
                    {
                        graphics.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
                // 添加随机噪点
                for (int i = 0; i < 100; i++) // 增加噪点数量
                {
                    // These 2×2 squares use alpha 150 to 254 with any color.
                    int x = random.Next(bitmap.Width);
                    int y = random.Next(bitmap.Height);
                    var color = Color.FromArgb(random.Next(150, 255),
                                              random.Next(256),
                                              random.Next(256),
                                              random.Next(256));
                    using (var brush = new SolidBrush(color))
                    {
                        graphics.FillRectangle(brush, x, y, 2, 2); // 更大的噪点
                    }
                }

                // 绘制文本
                using (var font = new Font("Arial", 16, FontStyle.Bold))
                {
                    // Characters start at x=5 and advance 15 pixels each, so the eighth one starts
                    // at x=110, close to the 120-pixel edge.
                    int charWidth = 15; // 字符间距
                    int x = 5;
                    for (int i = 0; i < code.Length; i++)
                    {
                        // 添加倾斜效果
                        float dx = random.Next(-3, 4) * 0.1f;//X倾斜
                        // random.Next(-3, 4) gives -3 to 3, a shear factor of -0.3 to 0.3.
                        // Shear(dx, 0) moves each point sideways by dx times its y, so with dx 0.3
                        // a point at y=20 shifts 6 pixels.
                        var matrix = new Matrix();
                        matrix.Shear(dx, 0);
                        using (var skewFont = new Font(font.FontFamily, font.Size, font.Style))
                        using (var textBrush = new SolidBrush(Color.Black))
                        {
                            // The transform is set for each character and reset after it, so later
                            // characters and the final dots are not sheared by an earlier factor.
                            graphics.Transform = matrix;

                            graphics.DrawString(code[i].ToString(), skewFont, textBrush, x, 8);

                            // 添加阴影效果  
                            using (var shadowBrush = new SolidBrush(Color.FromArgb(100, Color.Gray)))
                            {
                                // The grey copies at alpha 100 are drawn after the black glyph,
                                // one pixel down-right and one up-left, so they lie over it.
                                graphics.DrawString(code[i].ToString(), skewFont, shadowBrush, x + 1, 9);
                                graphics.DrawString(code[i].ToString(), skewFont, shadowBrush, x - 1, 7);
                            }
                            graphics.ResetTransform();

                        }
                        x += charWidth; // 下一个字符位置
                    }
                }

                // 添加更多干扰点
                for (int i = 0; i < 50; i++) // 50个随机彩色点
                {
                    // These 1×1 ellipses use alpha 50 to 149, lighter than the earlier noise.
                    int x = random.Next(bitmap.Width);
                    int y = random.Next(bitmap.Height);
                    var color = Color.FromArgb(random.Next(50, 150), // 较浅的颜色
                                             random.Next(256),
                                             random.Next(256),
                                             random.Next(256));
                    using (var brush = new SolidBrush(color))
                    {
                        graphics.FillEllipse(brush, x, y, 1, 1); // 1px圆点
                    }
                }                // 保存为PNG格式（可保留透明度）
                // After the save, the stream's position sits after the written image, so a reader
                // has to seek back to the start.
                bitmap.Save(stream, ImageFormat.Png);
            }
        }
    }
}
