/*
 * Checks a permission condition string against a length cap, a required CASE WHEN shape and two
 * reject patterns, and on success returns the text after the leading '@' as SQL. TryGetSql runs
 * these checks in order, and any failure leaves sql empty and returns false.
 */
using System.Text.RegularExpressions;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 动态权限条件校验器：只允许 @select CASE WHEN ... THEN 0/1 ELSE 0/1 END。
    /// </summary>
    public static class ConditionSqlValidator
    {
        private const int MaxConditionLength = 12000;

        private static readonly Regex ConditionShape = new Regex(
            @"^@select\s+case\s+when\b[\s\S]+\bthen\s+(0|1)\s+else\s+(0|1)\s+end\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex UnsafeSyntax = new Regex(
            @";|--|/\*|\*/",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Word boundaries match whole words only, so a column named 'settings' passes while 'set'
        /// is rejected.
        /// </summary>
        private static readonly Regex UnsafeKeyword = new Regex(
            @"\b(insert|update|delete|merge|drop|alter|create|truncate|exec|execute|grant|revoke|deny|backup|restore|dbcc|kill|waitfor|declare|set|use|into|openrowset|opendatasource|openquery|bulk|xp_cmdshell|sp_configure|shutdown|reconfigure|raiserror)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool TryGetSql(string condition, out string sql)
        {
            sql = "";

            if (string.IsNullOrWhiteSpace(condition) || condition.Length > MaxConditionLength)
            {
                return false;
            }

            var c = condition.Trim();
            if (!ConditionShape.IsMatch(c) || UnsafeSyntax.IsMatch(c) || UnsafeKeyword.IsMatch(c))
            {
                return false;
            }

            // Drops the '@' that the shape check guarantees is first, so '@select case ...'
            // becomes 'select case ...'.
            sql = c.Substring(1).TrimStart();
            return true;
        }
    }
}
