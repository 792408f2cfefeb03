/*
 * Parses the text of a Set-Cookie or Cookie header into name/value pairs and adds them to a
 * CookieContainer under the given host. It makes two passes over the same split parts: the first
 * finds the path attribute, and the second adds every pair that is not an attribute, using that
 * path.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// Cookie 工具
    /// </summary>
    public static class CookieUtil
    {
        private static readonly Regex _attrReg = new Regex("^(expires|path|domain|max-age|secure|httponly|samesite|version|comment)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// 把 Set-Cookie / Cookie 头的文本并入 CookieContainer
        /// </summary>
        /// <param name="container">cookie容器(为空不处理)</param>
        /// <param name="setCookie">如 "a=1; path=/, b=2" 或 "a=1; b=2"</param>
        /// <param name="host">cookie所属主机</param>
        public static void UpdateCookie(CookieContainer container, string setCookie, string host)
        {
            if (container == null || string.IsNullOrEmpty(setCookie) || string.IsNullOrEmpty(host)) return;
            // expires=Thu, 01-Jan-2026 中的逗号不是分隔符
            var parts = Regex.Split(setCookie, @"[;,](?!\s*\d{2}[-\s])");
            var uri = new Uri("http://" + host + "/");
            string path = "/";
            foreach (var p in parts)
            {
                var kv = p.Trim();
                var idx = kv.IndexOf('=');
                // If several parts set a path, the last one wins, and it applies to every cookie
                // in the header.
                if (idx > 0 && kv.Substring(0, idx).Trim().Equals("path", StringComparison.OrdinalIgnoreCase))
                    path = kv.Substring(idx + 1).Trim();
            }
            foreach (var p in parts)
            {
                var kv = p.Trim();
                var idx = kv.IndexOf('=');
                // Parts without '=' (such as "secure") or starting with '=' are skipped.
                if (idx <= 0) continue;
                var name = kv.Substring(0, idx).Trim();
                if (_attrReg.IsMatch(name)) continue;
                container.Add(uri, new Cookie(name, kv.Substring(idx + 1).Trim(), path));
            }
        }
    }
}
