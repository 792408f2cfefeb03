/*
 * Resolves the database connection string, provider name and command timeout from static state
 * shared by all callers. Values set through SetConStr win, then the "ConnectionString" entry under
 * connectionStrings, then appSettings. The connection string is also split into a lowercase-keyed
 * dictionary that is cached until SetConStr replaces the string.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Talsanix.Data.ADO.Util
{
    /// <summary>
    /// 数据库配置使用工具类
    /// </summary>
    public static class ConfigUtil
    {
        /// <summary>
        /// 设置的数据库链接字符串
        /// </summary>
        private static string seteedconstr;

        /// <summary>
        /// 设置的数据库提供程序名称
        /// </summary>
        private static string seteedProvider;

        private static ConnectionStringSettings _defaultsetting = null;
        private static int _timeOut = 0;
        private static Dictionary<string, string> _connecctionKeyVal;

        /// <summary>
        /// 设置数据链接配置
        /// </summary>
        /// <param name="constr"></param>
        public static void SetConStr(string constr)
        {
            seteedconstr = constr;
            // Drops the cached key/value dictionary so ConnecctionKeyVal rebuilds it from the new
            // string.
            _connecctionKeyVal = null;
        }
        public static void SetConStr(string constr,string provider)
        {
            seteedconstr = constr;
            seteedProvider = provider;
            _connecctionKeyVal = null;
        }

        public static ConnectionStringSettings defaultsetting
        {
            get
            {
                // Cached after the first successful lookup; if the entry is absent the field stays
                // null and the lookup repeats on each access.
                if (_defaultsetting == null)
                    _defaultsetting = ConfigurationManager.ConnectionStrings["ConnectionString"];
                return _defaultsetting;
            }
        }

        public static string ConnectionString
        {
            get
            {
                // An empty set value counts as unset and falls through to configuration.
                if (!string.IsNullOrEmpty(seteedconstr))
                    return seteedconstr;
                if (defaultsetting == null) 
                    return ConfigurationManager.AppSettings["ConnectionString"];
                return defaultsetting.ConnectionString; 
            }
        }

        public static string providerName
        {
            get
            {
                if (!string.IsNullOrEmpty(seteedProvider))
                    return seteedProvider;
                if (defaultsetting == null)
                    return ConfigurationManager.AppSettings["Provider"];
                return defaultsetting.ProviderName; 
            }
        }

        public static int TimeOut
        {
            get
            {
                // Any value of zero or less is recomputed from configuration on each access.
                if (_timeOut <= 0)
                {
                    var _timeOuts = ConfigurationManager.AppSettings["dbTimeout"];
                    if (_timeOuts == null)
                    {
                        _timeOut = 120;
                    }
                    else
                    {
                        // Strips every non-digit before parsing, so "30s" becomes 30.
                        var re = new System.Text.RegularExpressions.Regex("\\D");
                        _timeOut = System.Convert.ToInt32(re.Replace(_timeOuts?.ToString() ?? "", ""));
                    }
                }
                return _timeOut;
            }
        }

        public static Dictionary<string, string> ConnecctionKeyVal
        {
            get{
                // Stays null while the connection string is empty, and is rebuilt on the next
                // access after SetConStr.
                if (_connecctionKeyVal == null && !string.IsNullOrEmpty(ConnectionString))
                {
                    _connecctionKeyVal = ToConDict(ConnectionString);
                }
                return _connecctionKeyVal;
            }
        }

        public static Dictionary<string, string> ToConDict(string conStr)
        {
            if (string.IsNullOrEmpty(conStr)) return null;
            // Pieces without '=' are skipped, so "Server=a;Database=b;" yields
            // {"server":"a","database":"b"}. Keys repeated after lowercasing make ToDictionary
            // throw, and a value holding '=' keeps only its text up to the next '='.
            return
                conStr.Split(';')
                    .Where(str => !string.IsNullOrEmpty(str) && (str.IndexOf('=') > -1))
                    .Select(str => str.Split('='))
                    .ToDictionary(strs => strs[0].ToLower(), strs => strs[1]);
        }
    }
}
