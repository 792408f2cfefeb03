/*
 * Reads the MinIO settings from the application configuration and checks them before a
 * MinioS3Client is built. IsMinioEnabled decides whether MinIO storage is active. TryCreate then
 * checks the required keys one at a time and normalizes them into an object whose properties only
 * this class can set.
 */
using System;

namespace Talsanix.Web.Core.Util.Storage
{
    /// <summary>
    /// MinIO的Web.config配置映射。
    /// </summary>
    public class MinioStorageConfig
    {
        public string Endpoint { get; private set; }
        public bool UseSSL { get; private set; }
        public string AccessKey { get; private set; }
        public string SecretKey { get; private set; }
        public string Bucket { get; private set; }
        public string PublicBaseUrl { get; private set; }
        public string Region { get; private set; }

        /// <summary>
        /// True only when AttachmentStorage equals "Minio", ignoring case; when the setting is
        /// absent the "Local" default applies.
        /// </summary>
        public static bool IsMinioEnabled
        { get { return string.Equals(WebConfigUtil.Get("AttachmentStorage", "Local"), "Minio", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// 读取并校验MinIO配置；返回false时message可直接作为接口错误信息。
        /// </summary>
        public static bool TryCreate(out MinioStorageConfig config, out string message)
        {
            config = null;
            message = "";
            // When MinIO is disabled this returns true with config still null, so callers must
            // check config as well as the result.
            if (!IsMinioEnabled) { return true; }
            string endpoint = (WebConfigUtil.Get("MinioEndpoint", "") ?? "").Trim();
            string accessKey = (WebConfigUtil.Get("MinioAccessKey", "") ?? "").Trim();
            // The secret key is not trimmed, unlike the other values, so any surrounding spaces
            // stay part of it.
            string secretKey = WebConfigUtil.Get("MinioSecretKey", "") ?? "";
            string bucket = (WebConfigUtil.Get("MinioBucket", "") ?? "").Trim();
            string publicBaseUrl = (WebConfigUtil.Get("MinioPublicBaseUrl", "") ?? "").Trim();
            // The checks stop at the first missing value, so only one message is reported at a
            // time.
            if (string.IsNullOrEmpty(endpoint)) { message = "MinIO服务地址未配置：MinioEndpoint"; return false; }
            if (string.IsNullOrEmpty(accessKey)) { message = "MinIO访问账号未配置：MinioAccessKey"; return false; }
            if (string.IsNullOrEmpty(secretKey)) { message = "MinIO访问密钥未配置：MinioSecretKey"; return false; }
            if (string.IsNullOrEmpty(bucket)) { message = "MinIO存储桶未配置：MinioBucket"; return false; }
            if (string.IsNullOrEmpty(publicBaseUrl)) { message = "MinIO公开访问地址未配置：MinioPublicBaseUrl"; return false; }
            config = new MinioStorageConfig();
            config.Endpoint = endpoint;
            // Only "true" in any case, or exactly "1", turns SSL on; any other value leaves it
            // off.
            config.UseSSL = string.Equals(WebConfigUtil.Get("MinioUseSSL", "false"), "true", StringComparison.OrdinalIgnoreCase) || WebConfigUtil.Get("MinioUseSSL", "false") == "1";
            config.AccessKey = accessKey;
            config.SecretKey = secretKey;
            // Slashes are stripped from both ends of the bucket and from the end of the public
            // URL, so later code can join them with a single "/".
            config.Bucket = bucket.Trim('/');
            config.PublicBaseUrl = publicBaseUrl.TrimEnd('/');
            // An empty region falls back to us-east-1; the region feeds both the credential scope
            // and the signing key.
            config.Region = string.IsNullOrEmpty(WebConfigUtil.Get("MinioRegion", "")) ? "us-east-1" : WebConfigUtil.Get("MinioRegion", "").Trim();
            return true;
        }
    }
}
