using System;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talsanix.Web.Core.Util
{
    public static class StructUtil
    {
        /// <summary>
        /// 转换为int   与int.parse 不同，可以转换为浮点数的int,也可以单位，例如：100元
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static int ToInt16(this object obj)
        {
            // The value is narrowed to short and then widened back to int, so fractions truncate
            // toward zero and values beyond the short range wrap, for example 40000 becomes
            // -25536.
            return (short)ToDouble(obj);
        }
        /// <summary>
        /// 转换为int, 同 ToInt32
        /// </summary>
        public static int ToInt(object obj)
        {
            return ToInt32(obj);
        }
        /// <summary>
        /// 转换为字符串, null 为空串
        /// </summary>
        public static string ToStr(this object obj)
        {
            return obj?.ToString() ?? "";
        }
        /// <summary>
        /// 转换为字符串, null 与 DBNull 为空串
        /// </summary>
        public static string ToString(object obj)
        {
            return obj == null || obj is DBNull ? "" : obj.ToString();
        }
        /// <summary>
        /// 转换为int32   与int.parse 不同，可以转换为浮点数的int,也可以单位，例如：100元
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static int ToInt32(this object obj)
        {
            // Truncates toward zero: "3.9元" gives 3.9 and then 3, and "-2.5" gives -2.
            return (int)ToDouble(obj);
        }
        /// <summary>
        /// 转换为long   与int.parse 不同，可以转换为浮点数的int,也可以单位，例如：100元
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static long ToInt64(this object obj)
        {
            return (long)ToDouble(obj);
        }
        /// <summary>
        /// 转换为浮点数 与double.parse 不同，可以转换为浮点数的int,也可以单位，例如：100元
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static double ToDouble(this object obj)
        {
            string str = obj?.ToString()?? "";
            str = str.Trim();
            if (string.IsNullOrEmpty(str))
                return 0;
            // Stripped text is converted only when some characters were removed and some remain,
            // for example "1,000元" becomes "1000". "abc" strips to nothing and gives 0. "1-2"
            // keeps both digits and the minus, fails to convert, and the catch returns 0. Input
            // with nothing to strip converts the original obj directly.
            var reg = new Regex("[^\\d\\.\\-]");
            try
            {
                if (reg.IsMatch(str))
                {
                    var len = str.Length;
                    var str2 = reg.Replace(str, "");
                    if (str2.Length > 0 && str2.Length < len)
                    {
                        return Convert.ToDouble(str2);
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return Convert.ToDouble(obj);
                }
            }
            catch
            {
                return 0;
            }
        }

        public static decimal ToDecimal(this object obj)
        {
            string str = obj?.ToString()?? "";
            str = str.Trim();
            if (string.IsNullOrEmpty(str))
                return 0;
            // Booleans map to 1 or 0 before any stripping. The text "true" in any case gives 1,
            // while "false" strips to empty and gives 0.
            if (obj is bool)
            {
                return (bool)obj == true ? 1 : 0;
            }
            if ((obj?.ToString()??"").ToLower() == "true")
            {
                return 1;
            }
            var reg = new Regex("[^\\d\\.\\-]");
            try
            {
                if (reg.IsMatch(str))
                {
                    var len = str.Length;
                    var str2 = reg.Replace(str, "");
                    if (str2.Length > 0 && str2.Length < len)
                    {
                        return Convert.ToDecimal(str2);
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return Convert.ToDecimal(obj);
                }
            }
            catch
            {
                return 0;
            }
        }

        public static bool ToBoolean(this object obj)
        {
            string str = obj?.ToString() ?? "";
            if (string.IsNullOrEmpty(str))
                return false;
            try
            {
                if (obj is bool)
                    return Convert.ToBoolean(obj);
                // Only "1", "true" or "on" count as true, the last two in any case. Everything
                // else, including "yes", is false, and the catch repeats the same test.
                if (obj.ToString().Equals("1") || obj.ToString().ToLower().Equals("true") || obj.ToString().ToLower().Equals("on"))
                    return true;
                return false;
            }
            catch
            {
                if (obj.ToString().Equals("1") || obj.ToString().ToLower().Equals("true") || obj.ToString().ToLower().Equals("on"))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// 转换值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this object obj)
        {
            string str = obj?.ToString() ?? "";
            if (string.IsNullOrEmpty(str))
                return DateTime.MinValue;
            try
            {
                if (obj is DateTime)
                    return Convert.ToDateTime(obj);
                // DateTime.TryParse uses the current culture. Text it cannot parse returns
                // DateTime.MinValue, the same as null or empty input.
                if (DateTime.TryParse(obj?.ToString() ?? "", out var datetime))
                {
                    return datetime;
                }
                return DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
