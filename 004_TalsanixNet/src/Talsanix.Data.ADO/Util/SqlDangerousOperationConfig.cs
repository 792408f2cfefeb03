/*
 * Reads the talsanixSqlDangerCheck configuration section once and keeps the result as a
 * process-wide instance that the SQL danger guard consults on every check. Load returns the cached
 * instance and builds it, under a lock, only on the first call, so configuration edits made
 * afterwards are not seen for the lifetime of the process. When the section is missing or cannot
 * be read, the defaults apply: checking on, violations blocked, no allow patterns. Each allow
 * pattern is compiled case-insensitively, and one that fails to compile is dropped without
 * affecting the others.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;

namespace Talsanix.Data.ADO.Util
{
    /// <summary>
    /// Block throws after logging, while LogOnly only logs the match.
    /// </summary>
    public enum SqlDangerousOperationAction
    {
        Block = 0,
        LogOnly = 1
    }

    public class SqlDangerousOperationConfig
    {
        private static readonly object LockObj = new object();

        private static SqlDangerousOperationConfig _current;

        public bool Enabled { get; private set; }

        public SqlDangerousOperationAction Action { get; private set; }

        public IList<Regex> AllowPatterns { get; private set; }

        private SqlDangerousOperationConfig()
        {
            Enabled = true;
            Action = SqlDangerousOperationAction.Block;
            AllowPatterns = new List<Regex>();
        }

        public static SqlDangerousOperationConfig Load()
        {
            if (_current != null)
            {
                return _current;
            }

            lock (LockObj)
            {
                // The second check inside the lock stops two threads that both saw null from each
                // building and publishing a separate instance.
                if (_current != null)
                {
                    return _current;
                }

                _current = LoadFromConfiguration();
                return _current;
            }
        }

        private static SqlDangerousOperationConfig LoadFromConfiguration()
        {
            var config = new SqlDangerousOperationConfig();
            SqlDangerousOperationConfigSection section = null;
            try
            {
                section = ConfigurationManager.GetSection("talsanixSqlDangerCheck") as SqlDangerousOperationConfigSection;
            }
            catch
            {
                section = null;
            }

            if (section == null)
            {
                return config;
            }

            config.Enabled = section.Enabled;
            config.Action = ParseAction(section.Action);

            foreach (SqlDangerousOperationAllowPatternElement element in section.AllowPatterns)
            {
                if (element == null || string.IsNullOrWhiteSpace(element.Pattern))
                {
                    continue;
                }

                try
                {
                    config.AllowPatterns.Add(new Regex(element.Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled));
                }
                catch
                {
                    // 单条白名单规则错误时忽略该规则
                }
            }

            return config;
        }

        /// <summary>
        /// Only the text LogOnly, in any letter case, selects logging; null, empty or misspelled
        /// values fall back to Block.
        /// </summary>
        private static SqlDangerousOperationAction ParseAction(string action)
        {
            if (string.Equals(action, "LogOnly", StringComparison.OrdinalIgnoreCase))
            {
                return SqlDangerousOperationAction.LogOnly;
            }

            return SqlDangerousOperationAction.Block;
        }
    }
}
