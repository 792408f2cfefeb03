/*
 * Checks what a logged-in ERP user may do in the BI big-screen module and screens outbound HTTP
 * targets before they are used. BigScreenPermissionPolicy turns a LoginUserInfo into an actor
 * whose TeamId is the ERP ServerId, and reads permission tokens from the user's PurviewStr.
 * BiModuleConfigurationPermission reads numeric menu ids from that same string, and
 * ErpAdministratorPolicy grants access by exact user name. BigScreenExternalRequestPolicy first
 * normalizes a whitelisted origin, then tests each request against that stored entry, resolving
 * the host through DNS both times. SqlValidationResult is a plain container whose validity follows
 * from its error list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.Web.Core.Entities;

namespace Talsanix.WebErp.Core.BI2.Security
{
    public sealed class BigScreenPermissionPolicy
    {
        /// <summary>
        /// Rejects a null user, a blank id or the id "0". The display name falls back from UserName
        /// to UserCode to UserId, so it is only empty if UserId is.
        /// </summary>
        public BigScreenActor CreateActor(LoginUserInfo user)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.UserId) || user.UserId == "0")
                throw new BigScreenForbiddenException("当前登录用户无效。");
            return new BigScreenActor { TeamId = user.ServerId.ToString(), UserId = user.UserId, UserName = user.UserName ?? user.UserCode ?? user.UserId };
        }

        /// <summary>
        /// Like the one-argument overload, but a ServerId of 0 is replaced by the resolver's result
        /// when that result is positive. Otherwise TeamId stays "0".
        /// </summary>
        public BigScreenActor CreateActor(LoginUserInfo user, Func<int> resolveDefaultServerId)
        {
            var actor = CreateActor(user);
            if (int.TryParse(actor.TeamId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var serverId) && serverId == 0 && resolveDefaultServerId != null)
            {
                var resolved = resolveDefaultServerId();
                if (resolved > 0) actor.TeamId = resolved.ToString(CultureInfo.InvariantCulture);
            }
            return actor;
        }

        /// <summary>
        /// Returns the server the caller may act on. Example: TeamId "0" with a resolver returning
        /// 7 gives 7 for a requested 0 or 7, but a requested 5 is forbidden. A requested 0 means
        /// "use my own server".
        /// </summary>
        public int ResolveServerId(BigScreenActor actor, int requestedServerId, Func<int> resolveDefaultServerId)
        {
            if (actor == null || !int.TryParse(actor.TeamId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actorServerId) || actorServerId < 0)
                throw new BigScreenValidationException("当前 ERP Session 的 ServerId 无效。");
            if (actorServerId == 0 && resolveDefaultServerId != null)
            {
                var defaultServerId = resolveDefaultServerId();
                if (defaultServerId > 0) actorServerId = defaultServerId;
            }
            if (requestedServerId < 0)
                throw new BigScreenValidationException("请求的 ERP ServerId 无效。");
            if (requestedServerId > 0 && requestedServerId != actorServerId)
                throw new BigScreenForbiddenException("不能跨 ERP ServerId 创建 BI 模块。");
            return actorServerId;
        }

        public void Demand(LoginUserInfo user, string permission)
        {
            if (!Has(user, permission)) throw new BigScreenForbiddenException("缺少权限：" + permission + "。");
        }

        /// <summary>
        /// BI2.Admin implies every permission. Tokens are matched ignoring case, so a PurviewStr of
        /// "bi2.view;BI2.Edit" grants View and Edit.
        /// </summary>
        public bool Has(LoginUserInfo user, string permission)
        {
            if (user == null) return false;
            var granted = Parse(user.PurviewStr);
            return granted.Contains(BigScreenPermissions.Admin) || granted.Contains(permission);
        }

        /// <summary>
        /// The result keeps the order of BigScreenPermissions.All. An admin gets all seven entries,
        /// and a null user gets an empty list.
        /// </summary>
        public IList<string> Granted(LoginUserInfo user)
        {
            return BigScreenPermissions.All.Where(permission => Has(user, permission)).ToList();
        }

        /// <summary>
        /// Splits on commas, semicolons, pipes, spaces and line breaks, and drops empty pieces. A
        /// null source yields an empty set.
        /// </summary>
        private static HashSet<string> Parse(string source)
        {
            return new HashSet<string>((source ?? string.Empty).Split(new[] { ',', ';', '|', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Decides whether a feature is on for a team from a single setting string.
    /// </summary>
    public sealed class BigScreenGoViewRolloutPolicy
    {
        /// <summary>
        /// The checks run in this order: bool text ("true"/"false"), then on-words, then off-words,
        /// a blank setting or a blank team, then an optional "teams:" list. Example: "teams: 12,
        /// 34" with teamId "34" is true, and with teamId "5" it is false.
        /// </summary>
        public bool IsEnabled(string setting, string teamId)
        {
            var normalized = (setting ?? string.Empty).Trim();
            bool parsed;
            if (bool.TryParse(normalized, out parsed)) return parsed;
            if (normalized.Equals("1", StringComparison.OrdinalIgnoreCase) || normalized.Equals("on", StringComparison.OrdinalIgnoreCase) || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase) || normalized.Equals("all", StringComparison.OrdinalIgnoreCase) || normalized.Equals("*", StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.Equals("0", StringComparison.OrdinalIgnoreCase) || normalized.Equals("off", StringComparison.OrdinalIgnoreCase) || normalized.Equals("no", StringComparison.OrdinalIgnoreCase) || normalized.Equals("none", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(normalized) || string.IsNullOrWhiteSpace(teamId)) return false;
            if (normalized.StartsWith("teams:", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring("teams:".Length);
            return normalized.Split(new[] { ',', ';', '|', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim()).Any(item => string.Equals(item, teamId.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class BigScreenPermissions
    {
        public const string View = "BI2.View"; public const string Edit = "BI2.Edit"; public const string Publish = "BI2.Publish";
        public const string EditDataset = "BI2.EditDataset";
        public const string DataSourceAdmin = "BI2.DataSourceAdmin";
        public const string Share = "BI2.Share"; public const string Admin = "BI2.Admin";
        /// <summary>
        /// Granted iterates this array, so a permission missing here never appears in its result.
        /// </summary>
        public static readonly string[] All = { View, Edit, Publish, EditDataset, DataSourceAdmin, Share, Admin };
    }

    public sealed class BiModuleConfigurationPermission
    {
        /// <summary>
        /// Administrators pass. Otherwise PurviewStr is wrapped in commas so that only whole ids
        /// match. Example: "12,305" becomes ",12,305,", which matches menu 305 but not 30. Ids of
        /// zero or less are ignored, and a null list denies.
        /// </summary>
        public bool HasFullAccess(LoginUserInfo user, IEnumerable<int> configurationMenuIds)
        {
            if (user == null) return false;
            if (ErpAdministratorPolicy.IsAdministrator(user)) return true;
            var source = "," + (user.PurviewStr ?? string.Empty) + ",";
            return (configurationMenuIds ?? Enumerable.Empty<int>())
                .Where(menuId => menuId > 0)
                .Any(menuId => source.IndexOf("," + menuId + ",", StringComparison.Ordinal) >= 0);
        }
    }

    public static class ErpAdministratorPolicy
    {
        /// <summary>ERP 系统设置只允许管理员账号维护。</summary>
        public static bool IsAdministrator(LoginUserInfo user)
        {
            // This is an ordinal comparison on the user name only, with no trimming or role
            // lookup.
            return user != null && string.Equals(user.UserName, "管理员", StringComparison.Ordinal);
        }

        public static void Demand(LoginUserInfo user)
        {
            if (!IsAdministrator(user))
                throw new BigScreenForbiddenException("TEMPLATE_LIBRARY_ADMIN_REQUIRED", "仅 ERP 超级管理员可以管理模板和分组。");
        }
    }

    /// <summary>
    /// Holds the canonical origin and the normalized method and header sets that NormalizeOrigin
    /// produces for storage.
    /// </summary>
    public sealed class ExternalOriginPolicy { public string Origin { get; set; } public ISet<string> AllowedMethods { get; set; } public ISet<string> AllowedHeaders { get; set; } }

    public sealed class BigScreenExternalRequestPolicy
    {
        private readonly Func<string, IPAddress[]> _resolveHost;
        /// <summary>
        /// Allows only the token characters of the HTTP header-name grammar. A name with a space or
        /// colon fails.
        /// </summary>
        private static readonly Regex HeaderName = new Regex("^[!#$%&'*+\\-.^_`|~0-9A-Za-z]+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// These names are rejected both when an origin is configured and on every request, even if
        /// they appear in a whitelist.
        /// </summary>
        private static readonly HashSet<string> ForbiddenHeaders = new HashSet<string>(new[] { "cookie", "host", "connection", "content-length", "transfer-encoding", "proxy-authorization", "forwarded", "x-forwarded-for", "x-forwarded-host", "x-forwarded-proto" }, StringComparer.OrdinalIgnoreCase);
        public BigScreenExternalRequestPolicy() : this(Dns.GetHostAddresses) { }
        /// <summary>
        /// The resolver can be injected so host lookups can be replaced. The parameterless
        /// constructor uses Dns.GetHostAddresses.
        /// </summary>
        public BigScreenExternalRequestPolicy(Func<string, IPAddress[]> resolveHost) { if (resolveHost == null) throw new ArgumentNullException("resolveHost"); _resolveHost = resolveHost; }

        /// <summary>
        /// Methods are trimmed and upper-cased, and an empty result defaults to GET. Example: ["
        /// post ", null] gives {"POST"}, and "PUT" fails. Headers are lower-cased and checked
        /// against the grammar and the forbidden list.
        /// </summary>
        public ExternalOriginPolicy NormalizeOrigin(string origin, IEnumerable<string> allowedMethods, IEnumerable<string> allowedHeaders)
        {
            var uri = ParseSafeHttpsUri(origin, originOnly: true);
            var methods = new HashSet<string>((allowedMethods ?? Enumerable.Empty<string>()).Select(value => (value ?? string.Empty).Trim().ToUpperInvariant()).Where(value => value.Length > 0), StringComparer.Ordinal);
            if (methods.Count == 0) methods.Add("GET");
            if (methods.Any(method => method != "GET" && method != "POST")) throw new BigScreenValidationException("外部请求只允许配置 GET 或 POST。");
            var headers = new HashSet<string>((allowedHeaders ?? Enumerable.Empty<string>()).Select(value => (value ?? string.Empty).Trim().ToLowerInvariant()).Where(value => value.Length > 0), StringComparer.OrdinalIgnoreCase);
            if (headers.Any(header => !HeaderName.IsMatch(header) || ForbiddenHeaders.Contains(header))) throw new BigScreenValidationException("外部请求允许头包含无效或受保护的名称。");
            return new ExternalOriginPolicy { Origin = CanonicalOrigin(uri), AllowedMethods = methods, AllowedHeaders = headers };
        }

        /// <summary>
        /// The full URL must be safe, and its origin must equal an enabled configured origin,
        /// ignoring case. A missing method means GET, and every supplied header name must be
        /// whitelisted. The parsed URI is returned for the caller to send.
        /// </summary>
        public Uri DemandAllowedRequest(ExternalRequestCommand command, ExternalOriginDto configured)
        {
            if (command == null) throw new BigScreenValidationException("外部请求不能为空。");
            var uri = ParseSafeHttpsUri(command.Url, originOnly: false);
            if (configured == null || !configured.Enabled || !string.Equals(configured.Origin, CanonicalOrigin(uri), StringComparison.OrdinalIgnoreCase)) throw new BigScreenForbiddenException("EXTERNAL_ORIGIN_DENIED", "外部请求地址不在团队白名单中。");
            var method = (command.Method ?? "GET").Trim().ToUpperInvariant();
            var methods = new HashSet<string>(configured.AllowedMethods ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            if (!methods.Contains(method)) throw new BigScreenForbiddenException("EXTERNAL_METHOD_DENIED", "外部请求方法未被白名单授权。");
            var allowedHeaders = new HashSet<string>(configured.AllowedHeaders ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var name in (command.Headers ?? new Dictionary<string, string>()).Keys)
                if (!HeaderName.IsMatch(name ?? string.Empty) || ForbiddenHeaders.Contains(name) || !allowedHeaders.Contains(name)) throw new BigScreenForbiddenException("EXTERNAL_HEADER_DENIED", "外部请求头未被白名单授权：" + name + "。");
            return uri;
        }

        public static string CanonicalOrigin(Uri uri) { return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/'); }
        private Uri ParseSafeHttpsUri(string value, bool originOnly)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(uri.UserInfo)) throw new BigScreenValidationException("外部地址必须是无用户名和密码的绝对 HTTPS 地址。");
            if (originOnly && (uri.AbsolutePath != "/" || !string.IsNullOrWhiteSpace(uri.Query) || !string.IsNullOrWhiteSpace(uri.Fragment))) throw new BigScreenValidationException("白名单地址必须是精确 origin，不能包含路径、查询或片段。");
            if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) || uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6) throw new BigScreenValidationException("外部地址不能使用 localhost 或 IP 地址。");
            IPAddress[] addresses;
            // Any resolver failure becomes a validation error rather than escaping to the caller.
            try { addresses = _resolveHost(uri.DnsSafeHost); } catch { throw new BigScreenValidationException("外部地址的主机名无法解析。"); }
            // Every resolved address must be public, so one private entry among several rejects
            // the host. No addresses also rejects it.
            if (addresses.Length == 0 || addresses.Any(IsPrivateAddress)) throw new BigScreenValidationException("外部地址不能解析到环回、链路本地或私网地址。");
            return uri;
        }
        private static bool IsPrivateAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address)) return true;
            var bytes = address.GetAddressBytes();
            // IPv4 rules apply to the first two bytes. Example: 172.20.x.x is private because 20
            // lies in 16–31, while 172.32.x.x is not. Everything from 224 upward is also rejected.
            if (address.AddressFamily == AddressFamily.InterNetwork) return bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127 || (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) || (bytes[0] == 169 && bytes[1] == 254) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 192 && bytes[1] == 168) || bytes[0] >= 224;
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6) return IsPrivateAddress(address.MapToIPv4());
            // (bytes[0] & 0xfe) == 0xfc catches first bytes fc and fd, the unique-local range.
            if (address.AddressFamily == AddressFamily.InterNetworkV6) return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || (bytes[0] & 0xfe) == 0xfc;
            // Any address family other than IPv4 or IPv6 counts as private and is refused.
            return true;
        }
    }

    public sealed class SqlValidationResult
    {
        public SqlValidationResult() { Errors = new List<string>(); ParameterNames = new List<string>(); }
        /// <summary>
        /// Validity is derived from Errors and never stored, so adding an error is enough to
        /// invalidate the result.
        /// </summary>
        public bool IsValid { get { return Errors.Count == 0; } }
        public IList<string> Errors { get; private set; }
        public IList<string> ParameterNames { get; private set; }
    }
}
