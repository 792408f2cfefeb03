/*
 * Screens plain-text SQL commands for destructive or server-level statements before they run,
 * logging a warning and, in Block mode, throwing CusSqlException. Check blanks out string
 * literals, quoted and bracketed identifiers and comments so their contents cannot match, and
 * collapses whitespace. Configured allow patterns tested on that text can skip the check entirely.
 * Two built-in exemptions are then cut out before the fixed dangerous patterns are tried in order.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Common.Logging;

namespace Talsanix.Data.ADO.Util
{
    public static class SqlDangerousOperationGuard
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SqlDangerousOperationGuard));

        /// <summary>
        /// Only the first matching pattern is reported, so array order decides the logged pattern
        /// but not whether a command is flagged.
        /// </summary>
        private static readonly Regex[] DangerousPatterns = new[]
        {
            new Regex(@"\bdrop\s+(table|database|schema|view|procedure|proc|function|trigger|index|service|queue|login|user|role|assembly|credential|endpoint|certificate)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\btruncate\s+table\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bwaitfor\s+(delay|time)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\b(sleep|benchmark|pg_sleep)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\balter\s+(database|server|login|assembly|endpoint|credential)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bcreate\s+assembly\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\b(exec|execute)?\s*(master\.\.)?xp_cmdshell\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bsp_configure\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\b(backup|restore)\s+database\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bopenrowset\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bopendatasource\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bshutdown\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };

        /// <summary>
        /// Exempts dropping #__tempdata only; in "drop table #__tempdata; drop table users" the
        /// second drop is still flagged, and #__tempdata2 is not exempt because of the word
        /// boundary.
        /// </summary>
        private static readonly Regex AllowedTempDataDropPattern =
            new Regex(@"\bdrop\s+table\s+#__tempdata\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex AllowedTruncateLogTabPattern =
            new Regex(@"\btruncate\s+table\s+p_sysWebProLogTab\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void Check(CommandType cmdType, string cmdText)
        {
            // Stored procedure and table-direct commands pass through unchecked, as do null or
            // whitespace-only text.
            if (cmdType != CommandType.Text || string.IsNullOrWhiteSpace(cmdText))
            {
                return;
            }

            var config = SqlDangerousOperationConfig.Load();
            if (!config.Enabled)
            {
                return;
            }

            // For example "select 'drop table t' -- drop database x" reduces to "select", so
            // nothing matches.
            var normalizedSql = NormalizeSql(RemoveIgnoredSqlParts(cmdText));
            // Allow patterns must be written against this blanked, normalized form, and any match
            // exempts the whole batch, including other statements in it.
            if (string.IsNullOrWhiteSpace(normalizedSql) || IsAllowed(normalizedSql, config.AllowPatterns))
            {
                return;
            }

            // The temp-table drop becomes a space and the log truncation disappears, and
            // normalizing again collapses the resulting gaps.
            var normalizedForCheck = NormalizeSql(AllowedTruncateLogTabPattern.Replace(
                AllowedTempDataDropPattern.Replace(normalizedSql, " "), ""));
            // A batch made only of exempt statements ends up empty here and is let through.
            if (string.IsNullOrWhiteSpace(normalizedForCheck))
            {
                return;
            }

            Regex matchedPattern = null;
            foreach (var pattern in DangerousPatterns)
            {
                if (pattern.IsMatch(normalizedForCheck))
                {
                    matchedPattern = pattern;
                    break;
                }
            }

            if (matchedPattern == null)
            {
                return;
            }

            // The summary uses normalizedSql, so the logged text has literals and comments blanked
            // but still includes any exempt statements.
            var message = string.Format("SQL dangerous operation blocked. pattern:{0}, sql:{1}",
                matchedPattern, BuildSqlSummary(normalizedSql));
            if (Log.IsWarnEnabled)
            {
                Log.Warn(message);
            }

            // In LogOnly mode the command proceeds after the warning.
            if (config.Action == SqlDangerousOperationAction.Block)
            {
                throw new CusSqlException(message);
            }
        }

        /// <summary>
        /// A null or empty list allows nothing; otherwise the first pattern matching anywhere in
        /// the text allows the command.
        /// </summary>
        private static bool IsAllowed(string normalizedSql, System.Collections.Generic.IList<Regex> allowPatterns)
        {
            if (allowPatterns == null || allowPatterns.Count == 0)
            {
                return false;
            }

            foreach (var pattern in allowPatterns)
            {
                if (pattern.IsMatch(normalizedSql))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans with at most one state flag set at a time, replacing each character inside a
        /// literal, identifier or comment, delimiters included, with a space. Output length equals
        /// input length; line breaks ending a line comment are kept, and an unterminated literal or
        /// comment blanks everything to the end.
        /// </summary>
        private static string RemoveIgnoredSqlParts(string sql)
        {
            var result = new StringBuilder(sql.Length);
            var inSingleQuote = false;
            var inDoubleQuote = false;
            var inBracket = false;
            var inLineComment = false;
            var inBlockComment = false;

            for (var i = 0; i < sql.Length; i++)
            {
                var ch = sql[i];
                // At the last character next is '\0', which matches none of the two-character
                // tokens.
                var next = i + 1 < sql.Length ? sql[i + 1] : '\0';

                if (inLineComment)
                {
                    if (ch == '\r' || ch == '\n')
                    {
                        inLineComment = false;
                        result.Append(ch);
                    }
                    else
                    {
                        result.Append(' ');
                    }

                    continue;
                }

                if (inBlockComment)
                {
                    if (ch == '*' && next == '/')
                    {
                        inBlockComment = false;
                        result.Append("  ");
                        i++;
                    }
                    else
                    {
                        result.Append(' ');
                    }

                    continue;
                }

                if (inSingleQuote)
                {
                    // A doubled quote is an escaped quote, so both characters are blanked and the
                    // literal stays open, as in 'it''s'.
                    if (ch == '\'' && next == '\'')
                    {
                        result.Append("  ");
                        i++;
                    }
                    else
                    {
                        if (ch == '\'')
                        {
                            inSingleQuote = false;
                        }

                        result.Append(' ');
                    }

                    continue;
                }

                if (inDoubleQuote)
                {
                    if (ch == '"' && next == '"')
                    {
                        result.Append("  ");
                        i++;
                    }
                    else
                    {
                        if (ch == '"')
                        {
                            inDoubleQuote = false;
                        }

                        result.Append(' ');
                    }

                    continue;
                }

                if (inBracket)
                {
                    // Here ]] is an escaped closing bracket, so [a]]b] is one identifier.
                    if (ch == ']' && next == ']')
                    {
                        result.Append("  ");
                        i++;
                    }
                    else
                    {
                        if (ch == ']')
                        {
                            inBracket = false;
                        }

                        result.Append(' ');
                    }

                    continue;
                }

                // Comment openers count only outside literals and identifiers, so "--" inside a
                // string starts no comment.
                if (ch == '-' && next == '-')
                {
                    inLineComment = true;
                    result.Append("  ");
                    i++;
                    continue;
                }

                if (ch == '/' && next == '*')
                {
                    inBlockComment = true;
                    result.Append("  ");
                    i++;
                    continue;
                }

                if (ch == '\'')
                {
                    inSingleQuote = true;
                    result.Append(' ');
                    continue;
                }

                if (ch == '"')
                {
                    inDoubleQuote = true;
                    result.Append(' ');
                    continue;
                }

                if (ch == '[')
                {
                    inBracket = true;
                    result.Append(' ');
                    continue;
                }

                result.Append(ch);
            }

            return result.ToString();
        }

        private static string NormalizeSql(string sql)
        {
            // Each whitespace run, line breaks included, becomes one space before trimming; null
            // becomes empty.
            return Regex.Replace(sql ?? "", @"\s+", " ").Trim();
        }

        private static string BuildSqlSummary(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return "";
            }

            // Text over 500 characters keeps its first 500 plus "...", so 620 characters log as
            // 503.
            return sql.Length <= 500 ? sql : sql.Substring(0, 500) + "...";
        }
    }
}
