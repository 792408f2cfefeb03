/*
 * Serves camera playback details and PTZ commands from a JSON configuration whose "devices" array
 * is read once in the constructor. Resolve and InvokePtz both locate a device through DemandDevice
 * by its key plus the caller's server id, so devices on other servers are not found. Resolve
 * checks the playback and poster URLs before returning them. InvokePtz fills an endpoint template
 * and hands it, with configured credentials, to an injectable invoker whose default sends an HTTP
 * POST.
 */
using System;
using System.Linq;
using System.Net;
using Talsanix.WebErp.Core.BI2.Contracts;
using Newtonsoft.Json.Linq;
namespace Talsanix.WebErp.Core.BI2.Services
{
    public sealed class LegacyVideoGatewayService
    {
        private readonly JArray _devices;
        private readonly Action<string, string, string> _ptzInvoker;
        private static readonly string[] SensitiveQueryNames = new[]
        {
            "username", "user", "password", "passwd", "pwd", "secret"
        };
        private static readonly string[] SupportedPtzActions = new[]
        {
            "up", "down", "left", "right", "zoom-in", "zoom-out", "stop", "goto-preset"
        };
        public LegacyVideoGatewayService(string configurationJson) : this(configurationJson, InvokePtzRequest) { }
        public LegacyVideoGatewayService(string configurationJson, Action<string, string, string> ptzInvoker)
        {
            if (string.IsNullOrWhiteSpace(configurationJson))
                throw new BigScreenConflictException("VIDEO_CONFIG_UNAVAILABLE", "Legacy 视频服务尚未配置。");
            // Malformed JSON or a non-object root gives VIDEO_CONFIG_INVALID. A missing or
            // non-array "devices" gives the same code with a different message below.
            try { var root = JObject.Parse(configurationJson); _devices = root["devices"] as JArray; }
            catch (Exception) { throw new BigScreenConflictException("VIDEO_CONFIG_INVALID", "Legacy 视频服务配置无效。"); }
            if (_devices == null) throw new BigScreenConflictException("VIDEO_CONFIG_INVALID", "Legacy 视频服务配置缺少 devices。");
            // A null invoker falls back to the real HTTP call, as the single-argument constructor
            // does.
            _ptzInvoker = ptzInvoker ?? new Action<string, string, string>(InvokePtzRequest);
        }
        /// <summary>
        /// The PTZ username and password stay in configuration and are not returned. The DTO only
        /// reports whether a "ptz" object exists.
        /// </summary>
        public LegacyVideoPlaybackDto Resolve(string deviceKey, string serverId)
        {
            var device = DemandDevice(deviceKey, serverId);
            var playback = device["playback"] as JObject;
            if (playback == null) throw new BigScreenConflictException("VIDEO_PLAYBACK_UNAVAILABLE", "设备未配置安全播放地址。");
            var rawUrl = Convert.ToString(playback["url"]);
            DemandBrowserSafeUrl(rawUrl, "播放");
            var poster = Convert.ToString(playback["posterUrl"]);
            if (!string.IsNullOrWhiteSpace(poster)) DemandBrowserSafeUrl(poster, "封面");
            // Transport is trimmed and lower-cased before the check, so "HLS " is accepted as
            // "hls", and any value outside the three is refused.
            var transport = (Convert.ToString(playback["transport"]) ?? string.Empty).Trim().ToLowerInvariant();
            var supportedTransports = new[] { "video", "hls", "iframe" };
            if (!supportedTransports.Contains(transport)) throw new BigScreenConflictException("VIDEO_TRANSPORT_UNSUPPORTED", "设备播放协议必须由安全网关转换为 video、hls 或 iframe。");
            return new LegacyVideoPlaybackDto
            {
                DeviceKey = Convert.ToString(device["key"]),
                Provider = Convert.ToString(device["provider"]),
                Transport = transport,
                PlayUrl = rawUrl,
                PosterUrl = poster,
                PtzEnabled = device["ptz"] is JObject
            };
        }
        public LegacyVideoPtzResultDto InvokePtz(string deviceKey, string serverId, string action, int preset)
        {
            var normalizedAction = (action ?? string.Empty).Trim().ToLowerInvariant();
            if (!SupportedPtzActions.Contains(normalizedAction))
                throw new BigScreenValidationException("不支持的视频 PTZ 动作。");
            // The 1–255 range is enforced only for goto-preset. Other actions still substitute
            // whatever preset value is passed.
            if (normalizedAction == "goto-preset" && (preset < 1 || preset > 255))
                throw new BigScreenValidationException("预置点必须介于 1 和 255 之间。");
            var device = DemandDevice(deviceKey, serverId);
            var ptz = device["ptz"] as JObject;
            if (ptz == null) throw new BigScreenConflictException("VIDEO_PTZ_UNAVAILABLE", "设备未配置服务端 PTZ 代理。");
            var rawEndpoint = Convert.ToString(ptz["url"]);
            var endpointText = (rawEndpoint ?? string.Empty)
                .Replace("{preset}", preset.ToString())
                .Replace("{action}", normalizedAction);
            Uri endpoint;
            // Unlike the playback URLs, plain http is accepted for the PTZ endpoint.
            if (!Uri.TryCreate(endpointText, UriKind.Absolute, out endpoint) || endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps)
                throw new BigScreenConflictException("VIDEO_PTZ_CONFIG_INVALID", "设备 PTZ 服务端地址无效。");
            _ptzInvoker(endpoint.AbsoluteUri, Convert.ToString(ptz["username"]), Convert.ToString(ptz["password"]));
            return new LegacyVideoPtzResultDto { DeviceKey = Convert.ToString(device["key"]), Action = normalizedAction, Preset = preset, Invoked = true };
        }

        /// <summary>
        /// Both key and server id must be 1–100 characters after trimming. Matching ignores case,
        /// and the first matching device wins if entries repeat.
        /// </summary>
        private JObject DemandDevice(string deviceKey, string serverId)
        {
            var normalized = (deviceKey ?? string.Empty).Trim();
            if (normalized.Length == 0 || normalized.Length > 100)
                throw new BigScreenValidationException("视频设备标识无效。");
            var normalizedServerId = (serverId ?? string.Empty).Trim();
            if (normalizedServerId.Length == 0 || normalizedServerId.Length > 100)
                throw new BigScreenValidationException("ERP ServerId 无效。");
            var device = _devices.OfType<JObject>().FirstOrDefault(item => string.Equals(Convert.ToString(item["key"]), normalized, StringComparison.OrdinalIgnoreCase) && string.Equals(Convert.ToString(item["serverId"]), normalizedServerId, StringComparison.OrdinalIgnoreCase));
            if (device == null) throw new BigScreenNotFoundException("未找到当前团队配置的视频设备。");
            return device;
        }

        private static void DemandBrowserSafeUrl(string rawUrl, string purpose)
        {
            Uri uri;
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new BigScreenConflictException("VIDEO_URL_INVALID", purpose + "地址必须是安全网关提供的 HTTP(S) URL。");
            if (!string.IsNullOrEmpty(uri.UserInfo))
                throw new BigScreenConflictException("VIDEO_URL_CONTAINS_CREDENTIALS", purpose + "地址不得包含设备凭据。");
            var query = uri.Query.TrimStart('?');
            if (query.Length == 0) return;
            foreach (var item in query.Split('&'))
            {
                var name = Uri.UnescapeDataString(item.Split('=')[0] ?? string.Empty);
                if (SensitiveQueryNames.Contains(name.Trim().ToLowerInvariant()))
                    throw new BigScreenConflictException("VIDEO_URL_CONTAINS_CREDENTIALS", purpose + "地址不得包含设备凭据。");
            }
        }

        /// <summary>
        /// POSTs an empty body with 10-second timeouts and without following redirects. Basic
        /// authentication is added only when the username is not blank.
        /// </summary>
        private static void InvokePtzRequest(string endpoint, string username, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.AllowAutoRedirect = false;
            request.ContentLength = 0;
            if (!string.IsNullOrWhiteSpace(username))
            {
                var raw = System.Text.Encoding.UTF8.GetBytes(username + ":" + (password ?? string.Empty));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(raw);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var statusCode = (int)response.StatusCode;
                // Any status outside 2xx that comes back as a response, such as an unfollowed
                // redirect, is turned into VIDEO_PTZ_FAILED.
                if (statusCode < 200 || statusCode >= 300)
                    throw new BigScreenConflictException("VIDEO_PTZ_FAILED", "设备 PTZ 服务调用失败。");
            }
        }
    }
}
