/*
 * Normalizes one field value for use in SQL. Assigning FiledValue converts the input according to
 * ctype, enforces FieldLength on strings and fills two outputs: pmFiledValue for a database
 * parameter and SqlFieldVal as a quoted literal. The setter reads ctype, IsNullAble, FieldLength,
 * TrimSpec, dbType and FiledName, so these must be set first; changing them later does not
 * recompute the outputs. Problems are reported in ValidMsg, and values that contain a quote, '<',
 * a listed SQL keyword or a data: prefix set hasSpecVal and leave an empty literal. Pm wraps
 * pmFiledValue in a String-typed parameter named @FiledName.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 字段操作
    /// </summary>
    public class FieldModel
    {
        /// <summary>
        /// 是否允许为空
        /// </summary>
        public bool IsNullAble = false;
        /// <summary>
        /// Created on first use and reused by every later Pm read on this instance.
        /// </summary>
        protected AdsOperater dbOperator => _dbOperator ?? (_dbOperator = new DbTemplate());
        private AdsOperater _dbOperator;
        public Type ctype { get; set; }

        /// <summary>
        /// 数据库类型
        /// </summary>
        public int dbType { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        public DbParameter Pm => dbOperator.GetParameter("@" + FiledName, pmFiledValue, DbType.String);
        /// <summary>
        /// 参数名
        /// </summary>
        public string PmName => $"@{FiledName}";
        /// <summary>
        /// 字段名
        /// </summary>
        public string FiledName { get; set; }

        /// <summary>
        /// 字段标签
        /// </summary>
        public string FiledLabel { get; set; }

        /// <summary>
        /// Plain substrings that HasKeyWords checks before it tries the keyword regex.
        /// </summary>
        private static string[] keyWords = { "'", "<" };
        public int FieldLength { get; set; }
        /// <summary>
        /// 验证字符Length
        /// </summary>
        public bool ValidLength(out int valueLen)
        {
            // Non-string types report length 0 and always pass. For strings, the text is trimmed
            // of spaces, or of single quotes when TrimSpec is set, and then counted with
            // GetStringLen, so a non-ASCII character counts as 2. For example, "ab中" with
            // FieldLength 3 gives valueLen 4 and fails.
            valueLen = 0;
            if (ctype == typeof(string))
            {
                return (valueLen = GetStringLen((FiledValue + "" ?? "").Trim(TrimSpec ? '\'' : ' '))) <= FieldLength;
            }
            return true;
        }
        /// <summary>
        /// 验证信息
        /// </summary>
        public string ValidMsg { get; set; }

        /// <summary>
        /// A keyword matches only when each side is the string edge, whitespace or a character that
        /// is neither a word character nor a hyphen. So "select *" and "(or)" match, but "Orange",
        /// "order_id" and "and-or" do not.
        /// </summary>
        static readonly Regex RegexSqlKeyword = new Regex(@"(^|\s|[^\w-])(SELECT|UPDATE|DELETE|INSERT|FROM|WHERE|AND|OR|NOT|IN|LIKE|AS|CREATE|ALTER|DROP|TRUNCATE|CASCADE|COALESCE|IF|EXISTS|GRANT|REVOKE|LOCK|UNION|ALL|ANY|SOME|INTERSECT|EXCEPT)($|\s|[^\w-])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Returns true on the first listed substring it finds. Otherwise it checks the regex and a
        /// case-sensitive "data:" prefix.
        /// </summary>
        private static bool HasKeyWords(string input)
        {
            foreach (var keyword in keyWords)
            {
                if (input.Contains(keyword))
                    return true;
            }
            return RegexSqlKeyword.IsMatch(input) || input.StartsWith("data:");
        }

        /// <summary>
        /// 字符串长度
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static int GetStringLen(string text)
        {
            // ASCIIEncoding turns each non-ASCII character into byte 63, the '?' replacement, so
            // such characters count 2. A literal '?' is byte 63 too and also counts 2.
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            int len = 0;
            byte[] bytes = asciiEncoding.GetBytes(text);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 63)
                    len += 2;
                else
                    len++;
            }
            return len;
        }
        /// <summary>
        /// 处理后的SQL
        /// </summary>
        public object SqlFieldVal { get; private set; }

        /// <summary>
        /// When set, surrounding single quotes are removed from incoming values and ValidLength
        /// ignores them.
        /// </summary>
        public bool TrimSpec = false;
        /// <summary>
        /// 内部值
        /// </summary>
        public object FiledValue
        {
            get { return _filedvalue; }
            // Each assignment recomputes _filedvalue, pmFiledValue and SqlFieldVal from scratch.
            // ValidMsg and hasSpecVal are only ever set here, never cleared, so they keep the
            // results of earlier assignments.
            set
            {
                _filedvalue = value;
                // A null or empty input takes the type default from PublicUtil, which goes
                // unquoted into all three values.
                if (string.IsNullOrEmpty(_filedvalue + "" ?? ""))
                {
                    _filedvalue = PublicUtil.GetSqlDefaultValByType(ctype, IsNullAble);
                    pmFiledValue = _filedvalue;
                    SqlFieldVal = _filedvalue;
                }
                else if ((_filedvalue + "" ?? "").StartsWith("0E-"))
                {
                    _filedvalue = 0;
                    pmFiledValue = _filedvalue;
                    SqlFieldVal = _filedvalue;
                }
                else
                {
                    // Lists are joined into one string with SJoin before trimming.
                    if (_filedvalue is IList)
                    {
                        _filedvalue = (_filedvalue as IList).SJoin();
                    }
                    // From this point the value is handled as trimmed text, whatever type it came
                    // in as.
                    var tmpVal = (_filedvalue + "" ?? "").Trim();
                    _filedvalue = tmpVal;
                    if (TrimSpec)
                    {
                        // Runs only when both ends are quotes, and Trim then removes every leading
                        // and trailing quote, so "''a''" becomes "a".
                        if (tmpVal.StartsWith("'") && tmpVal.EndsWith("'"))
                        {
                            _filedvalue = tmpVal.Trim('\'');
                        }
                    }
                    if (!string.IsNullOrEmpty(_filedvalue + "" ?? ""))
                    {
                        if (ctype == typeof(int) || ctype == typeof(float) || ctype == typeof(double) ||
                            ctype == typeof(decimal) || ctype == typeof(long))
                        {
                            // Exponent form made only of digits, '.', '-' and 'E' is parsed with
                            // NumberStyles.Float, so "1.5E3" becomes 1500.
                            if ((_filedvalue + "" ?? "").IndexOf("E", StringComparison.OrdinalIgnoreCase) > -1 &&
                                !new Regex(@"[^\d\.\-E]", RegexOptions.IgnoreCase).IsMatch((_filedvalue + "" ?? "").Trim()))
                            {
                                _filedvalue = decimal.Parse(_filedvalue + "" ?? "", System.Globalization.NumberStyles.Float);
                            }
                            else
                            {
                                // Any character outside digits, '.', '-' and ',', or a lone "-" or
                                // ".", marks the input as non-numeric. Then "true" or "false" maps
                                // to 1 or 0, and anything else, such as "12a", records ValidMsg
                                // and becomes 0.
                                if (new Regex(@"[^\d\.\-\,]").IsMatch((_filedvalue + "" ?? "").Trim()) || (_filedvalue + "" ?? "").Trim() == "-" ||
                                    (_filedvalue + "" ?? "").Trim() == ".")
                                {
                                    if ((_filedvalue + "" ?? "").ToLower() == "true" || (_filedvalue + "" ?? "").ToLower() == "false")
                                    {
                                        _filedvalue = (_filedvalue + "" ?? "").ToBoolean() ? 1 : 0;
                                    }
                                    else
                                    {
                                        ValidMsg = $"字段{FiledName}输入字符串类型不正确，输入值为{_filedvalue}，应该为{ctype.FullName}类型！";
                                        _filedvalue = 0;
                                    }

                                }
                                else
                                {
                                    // Text made only of digits and separators, such as "1,234.5",
                                    // is converted by ToDecimal.
                                    _filedvalue = (_filedvalue + "" ?? "").ToDecimal();
                                }
                            }
                        }

                        else if (ctype == typeof(DateTime))
                        {
                            // Tests the original value, not the trimmed text, so a DateTime input
                            // keeps its trimmed ToString text. Other input is parsed and rewritten
                            // with milliseconds; a failed parse keeps the text and sets ValidMsg.
                            if (!(value is DateTime))
                            {
                                DateTime t;
                                if (DateTime.TryParse($"{value}", out t))
                                {
                                    _filedvalue = t.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                }
                                else
                                {
                                    ValidMsg = $"字段{FiledName}输入时间类型值格式不正确，输入值为{_filedvalue}，应该为标准时间类型！";
                                }
                            }
                        }
                        else if (ctype == typeof(Boolean))
                        {
                            _filedvalue = (_filedvalue + "" ?? "").ToBoolean();
                        }
                        else if (ctype == typeof(string))
                        {
                            // Counts characters, not GetStringLen units, and adds one per double
                            // quote when keywords are present. For example, FieldLength 5 with
                            // "abcdefg" keeps "abcde" and reports length 7. A FieldLength of 0 or
                            // less turns truncation off.
                            var strLen = (_filedvalue + "" ?? "").Length;
                            if (HasKeyWords(_filedvalue + "" ?? ""))
                            {
                                strLen += new Regex("\"").Matches(_filedvalue + "" ?? "").Count;
                            }
                            if (strLen > FieldLength && FieldLength > 0 && strLen > 0)
                            {
                                _filedvalue = (_filedvalue + "" ?? "").Substring(0, Math.Min(FieldLength, (_filedvalue + "" ?? "").Length));
                                ValidMsg = $"字段{FiledName}输入字符串长度过长，应该在{FieldLength}个字符范围内！现有长度{strLen}！";
                            }
                        }
                        // Captured before the keyword check, so the parameter keeps a value that
                        // the literal then drops.
                        pmFiledValue = _filedvalue;
                        // Text forms of converted numbers also pass through this check. For
                        // example, "O'Brien" leaves pmFiledValue "O'Brien", sets hasSpecVal and
                        // gives SqlFieldVal "''".
                        if (HasKeyWords(_filedvalue + "" ?? ""))
                        {
                            hasSpecVal = true;
                            _filedvalue = "";
                        }
                        SqlFieldVal = _filedvalue;
                        // dbType 231 gets the N'...' form and every other value gets plain quotes.
                        // Converted numbers are wrapped as well, so 1500 becomes '1500'.
                        if (dbType == 231) SqlFieldVal = $"N'{_filedvalue}'";
                        else SqlFieldVal = $"'{_filedvalue}'";
                    }
                    else
                    {
                        // Reached when trimming or quote removal left nothing, such as "   " or
                        // "''".
                        _filedvalue = PublicUtil.GetSqlDefaultValByType(ctype, IsNullAble);
                        pmFiledValue = _filedvalue;
                        SqlFieldVal = _filedvalue;
                    }
                }
            }
        }
        private object _filedvalue = null;
        /// <summary>
        /// 参数内部值
        /// </summary>
        public object pmFiledValue { get; private set; }

        /// <summary>
        /// 存在特殊字符
        /// </summary>
        public bool hasSpecVal = false;
    };
}
