/*
 * Builds and parses bigscreen player links for session mode or anonymous-share mode. Server id 0
 * means "no server" both when routing and when matching the "s<id>." prefix that ShareTokenCodec
 * puts in a share token. Mode checks ignore case and surrounding whitespace.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Security
{
    /// <summary>BI 与系统菜单共用的匿名共享地址和路由策略。</summary>
    public static class BiModuleMenuSharePolicy
    {
        public const string SessionMode = "session";
        public const string AnonymousShareMode = "anonymous-share";
        private const string ShareMarker = "#/share/";

        public static bool UsesAnonymousShare(string mode)
        {
            return string.Equals((mode ?? string.Empty).Trim(), AnonymousShareMode,
                StringComparison.OrdinalIgnoreCase);
        }

        public static string BuildPlayerUrl(Guid screenId, string shareToken)
        {
            // A blank token falls back to the session player route, keyed by the screen id in "D"
            // format (hyphenated, no braces).
            if (string.IsNullOrWhiteSpace(shareToken)) return "pages/bigscreen/index.html#/player/" + screenId.ToString("D");
            return "pages/bigscreen/index.html#/share/" + shareToken.Trim();
        }

        /// <summary>从 URL 中提取 #/share/ 之后的共享令牌片段。</summary>
        public static string ExtractShareToken(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            int markerIndex = url.IndexOf(ShareMarker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0) return null;
            // Keeps the text after the marker and cuts it at the first '?', '&' or '#'. For
            // example, ".../#/share/abc?x=1" gives "abc".
            string token = url.Substring(markerIndex + ShareMarker.Length);
            int delimiterIndex = token.IndexOfAny(new char[] { '?', '&', '#' });
            if (delimiterIndex >= 0) token = token.Substring(0, delimiterIndex);
            token = token.Trim();
            return token.Length == 0 ? null : token;
        }

        /// <summary>Server 为 0 时不绑定 Server，否则绑定所选 Server。</summary>
        public static int? RouteServerId(int serverId)
        {
            if (serverId < 0) throw new ArgumentOutOfRangeException("serverId");
            // Negative ids are rejected above. Zero maps to null, meaning unbound.
            return serverId == 0 ? (int?)null : serverId;
        }

        public static bool TokenTargetsServer(string token, int serverId)
        {
            if (serverId < 0) return false;
            var codec = new ShareTokenCodec();
            int targetServerId;
            bool hasTargetServer = codec.TryGetServerId(token, out targetServerId);
            // Server 0 matches only tokens with no "s<id>." prefix. Any other id needs an exact
            // prefix match, so "s5.xyz" matches 5 only. Negative ids never match.
            return serverId == 0
                ? !hasTargetServer
                : hasTargetServer && serverId == targetServerId;
        }
    }
}
