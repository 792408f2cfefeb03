using System;
using System.Linq;

namespace Talsanix.Web.Core.Util.Storage
{
    /// <summary>
    /// MinIO 对象键与附件路径的互换: 库中以标记 "minio://对象键" 保存 MinIO 附件
    /// </summary>
    public static class MinioPathUtil
    {
        public const string MarkerPrefix = "minio://";

        /// <summary>
        /// 是否 MinIO 附件路径 (标记形式, 或已配置的公开访问地址下的 URL)
        /// </summary>
        public static bool IsMinioPath(this string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.StartsWith(MarkerPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            MinioStorageConfig cfg;
            string msg;
            string key;
            // A URL counts only when MinIO is enabled and a config can be built. The config error
            // text is discarded, so a broken configuration simply yields false.
            return MinioStorageConfig.IsMinioEnabled && MinioStorageConfig.TryCreate(out cfg, out msg) && cfg != null
                && TryGetObjectKeyFromPublicUrl(cfg, path, out key);
        }

        public static string ToMarker(string objectKey)
        {
            return MarkerPrefix + NormalizeObjectKey(objectKey);
        }

        public static bool TryGetObjectKeyFromMarker(string path, out string objectKey)
        {
            // objectKey is "" on every false return, because TryNormalize clears it on each
            // failure path.
            objectKey = "";
            if (string.IsNullOrEmpty(path) || !path.StartsWith(MarkerPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            string err;
            // The prefix was matched ignoring case, but it has the same length in any case, so
            // cutting MarkerPrefix.Length characters is exact.
            return TryNormalizeObjectKey(path.Substring(MarkerPrefix.Length), out objectKey, out err);
        }

        /// <summary>
        /// 公开访问地址 (MinioPublicBaseUrl/对象键) 中取出对象键
        /// </summary>
        public static bool TryGetObjectKeyFromPublicUrl(MinioStorageConfig config, string url, out string objectKey)
        {
            objectKey = "";
            if (config == null || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(config.PublicBaseUrl)) return false;
            var baseUrl = config.PublicBaseUrl.TrimEnd('/') + "/";
            if (!url.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase)) return false;
            // The query and fragment are cut off before unescaping. For example,
            // ".../b/a%20c/d.png?v=1" gives "a%20c/d.png", and then "a c/d.png".
            var rest = url.Substring(baseUrl.Length).Split('?', '#')[0];
            string err;
            // Unescaping happens after the split, so an escaped "%3F" or "%23" inside a key stays
            // part of the key.
            return TryNormalizeObjectKey(Uri.UnescapeDataString(rest), out objectKey, out err);
        }

        public static string BuildPublicUrl(MinioStorageConfig config, string objectKey)
        {
            return config.PublicBaseUrl.TrimEnd('/') + "/" + EncodeObjectKey(objectKey);
        }

        /// <summary>
        /// 对象键按段做 URL 编码 (保留 /)
        /// </summary>
        public static string EncodeObjectKey(string objectKey)
        {
            // Each segment is escaped on its own, so the "/" separators stay while spaces, "?" and
            // "#" inside a segment are encoded.
            return string.Join("/", NormalizeObjectKey(objectKey).Split('/').Select(Uri.EscapeDataString));
        }

        public static string CombineObjectKey(string prefix, string relativePath)
        {
            var p = NormalizeObjectKey(prefix);
            var r = NormalizeObjectKey(relativePath);
            // An empty side is dropped so there is no leading or doubled slash. ("", "x/y") gives
            // "x/y", ("att/", "") gives "att", and ("att/", "/x") gives "att/x".
            return string.IsNullOrEmpty(p) ? r : (string.IsNullOrEmpty(r) ? p : p + "/" + r);
        }

        /// <summary>
        /// 反斜杠转 /, 去掉首尾及重复的 /
        /// </summary>
        public static string NormalizeObjectKey(string objectKey)
        {
            // Trace: " a\\ b //c/ " becomes " a/ b //c/ ". The split yields " a", " b ", " ", "c",
            // " ". Trimming and filtering leave "a/b/c". A null value gives "".
            return string.Join("/", (objectKey ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        public static bool TryNormalizeObjectKey(string objectKey, out string normalized, out string errMsg)
        {
            return TryNormalize(objectKey, false, "对象键", out normalized, out errMsg);
        }

        /// <summary>
        /// 附件前缀, 可为空
        /// </summary>
        public static bool TryNormalizePrefix(string prefix, out string normalized, out string errMsg)
        {
            return TryNormalize(prefix, true, "附件前缀", out normalized, out errMsg);
        }

        public static bool TryNormalizeRelativePath(string relativePath, out string normalized, out string errMsg)
        {
            return TryNormalize(relativePath, false, "附件路径", out normalized, out errMsg);
        }

        private static bool TryNormalize(string value, bool allowEmpty, string name, out string normalized, out string errMsg)
        {
            normalized = NormalizeObjectKey(value);
            errMsg = "";
            // The check runs on the normalized segments, so " . " is trimmed to "." and rejected
            // too. It also runs before the emptiness check.
            if (normalized.Split('/').Any(s => s == "." || s == ".."))
            {
                errMsg = string.Format("MinIO{0}不能包含.或..：{1}", name, value);
                normalized = "";
                return false;
            }
            // Only TryNormalizePrefix passes allowEmpty = true. Object keys and relative paths
            // must keep at least one segment.
            if (!allowEmpty && normalized.Length == 0)
            {
                errMsg = string.Format("MinIO{0}不能为空", name);
                return false;
            }
            // The 1024 limit applies to the normalized form, not to the raw input.
            if (normalized.Length > 1024)
            {
                errMsg = string.Format("MinIO{0}超过1024个字符", name);
                normalized = "";
                return false;
            }
            return true;
        }
    }
}
