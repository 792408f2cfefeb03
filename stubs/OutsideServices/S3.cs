// 替身: S3 对象存储服务 (MinIO), 供 MinioS3Client 使用. 路径式地址 /桶/对象键, 对象只存在内存.
// 每个请求查 AWS SigV4 签名 (Authorization: AWS4-HMAC-SHA256 Credential=.., SignedHeaders=.., Signature=..):
// 按收到的方法、原样路径、查询串、签名头重算规范请求与签名, 核对 x-amz-content-sha256 与请求体, x-amz-date 与本机时间相差不超过 15 分钟.
// 支持 PUT (存对象; 带 x-amz-copy-source 时复制), GET, HEAD, DELETE; 不支持分段上传、列表、建桶 (桶由 --bucket 给出).
// 桶按允许公开下载的桶回答 (MinIO 的 download 策略): 不带 Authorization 的 GET/HEAD 不查签名, 其它不带签名的请求 403.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace OutsideServices
{
    public class S3
    {
        private readonly string accessKey, secretKey, region;
        private readonly HashSet<string> buckets;
        private readonly ConcurrentDictionary<string, (byte[] data, string contentType, string etag, DateTime modified)> objects = new();

        public S3(string accessKey, string secretKey, IEnumerable<string> buckets, string region)
        {
            this.accessKey = accessKey;
            this.secretKey = secretKey;
            this.buckets = new HashSet<string>(buckets);
            this.region = region;
        }

        public async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            var body = await Program.ReadBody(req);
            var raw = req.RawUrl ?? "/";
            var q = raw.IndexOf('?');
            var rawPath = q < 0 ? raw : raw.Substring(0, q);
            //公开下载的桶: MinioPublicBaseUrl 的地址由浏览器直接打开
            var publicRead = req.Headers["Authorization"] == null && (req.HttpMethod == "GET" || req.HttpMethod == "HEAD");
            var authError = publicRead ? null : CheckSignature(req, rawPath, q < 0 ? "" : raw.Substring(q + 1), body);
            if (authError != null)
            {
                await Error(res, 403, authError.Value.code, authError.Value.msg, rawPath);
                return;
            }
            var path = Uri.UnescapeDataString(rawPath).TrimStart('/');
            var slash = path.IndexOf('/');
            var bucket = slash < 0 ? path : path.Substring(0, slash);
            var key = slash < 0 ? "" : path.Substring(slash + 1);
            if (!buckets.Contains(bucket))
            {
                await Error(res, 404, "NoSuchBucket", "The specified bucket does not exist", rawPath);
                return;
            }
            if (key.Length == 0)
            {
                await Error(res, 501, "NotImplemented", "Bucket operations are not implemented", rawPath);
                return;
            }
            var id = bucket + "/" + key;
            switch (req.HttpMethod)
            {
                case "PUT":
                    var copySource = req.Headers["x-amz-copy-source"];
                    if (copySource != null)
                    {
                        var src = Uri.UnescapeDataString(copySource).TrimStart('/');
                        if (!objects.TryGetValue(src, out var so))
                        {
                            await Error(res, 404, "NoSuchKey", "The specified key does not exist.", "/" + src);
                            return;
                        }
                        objects[id] = (so.data, so.contentType, so.etag, DateTime.UtcNow);
                        await Program.Write(res, 200, "application/xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CopyObjectResult><LastModified>"
                            + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</LastModified><ETag>" + so.etag + "</ETag></CopyObjectResult>");
                        return;
                    }
                    var etag = "\"" + Convert.ToHexStringLower(MD5.HashData(body)) + "\"";
                    // Only the body, content type and ETag are kept. x-amz-meta-* headers are
                    // dropped and never returned on GET or HEAD, unlike S3, which stores and
                    // returns user metadata.
                    objects[id] = (body, req.ContentType ?? "application/octet-stream", etag, DateTime.UtcNow);
                    res.Headers["ETag"] = etag;
                    res.StatusCode = 200;
                    return;
                case "GET":
                case "HEAD":
                    // Range, If-Match and If-None-Match headers are not read, so a GET always
                    // returns the whole object with 200. S3 answers these with 206, 412 or 304.
                    if (!objects.TryGetValue(id, out var o))
                    {
                        await Error(res, 404, "NoSuchKey", "The specified key does not exist.", rawPath, req.HttpMethod == "HEAD");
                        return;
                    }
                    res.StatusCode = 200;
                    res.ContentType = o.contentType;
                    res.Headers["ETag"] = o.etag;
                    res.Headers["Last-Modified"] = o.modified.ToString("R");
                    res.ContentLength64 = o.data.Length;
                    if (req.HttpMethod == "GET") await res.OutputStream.WriteAsync(o.data);
                    return;
                case "DELETE":
                    objects.TryRemove(id, out _);
                    res.StatusCode = 204;
                    return;
                default:
                    await Error(res, 405, "MethodNotAllowed", "The specified method is not allowed against this resource.", rawPath);
                    return;
            }
        }

        private (string code, string msg)? CheckSignature(HttpListenerRequest req, string rawPath, string rawQuery, byte[] body)
        {
            var authz = req.Headers["Authorization"] ?? "";
            const string alg = "AWS4-HMAC-SHA256 ";
            // Only a signature in the Authorization header is checked. A presigned URL with
            // X-Amz-Signature in the query and no Authorization header is rejected here unless it
            // is a GET or HEAD, though S3 and MinIO accept query-string signatures.
            if (!authz.StartsWith(alg)) return ("AccessDenied", "Missing or unsupported Authorization header");
            var parts = authz.Substring(alg.Length).Split(',').Select(p => p.Trim().Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            if (!parts.TryGetValue("Credential", out var cred) || !parts.TryGetValue("SignedHeaders", out var signedHeaders) || !parts.TryGetValue("Signature", out var signature))
                return ("AuthorizationHeaderMalformed", "The authorization header is malformed");
            var scope = cred.Split('/');
            if (scope.Length != 5 || scope[3] != "s3" || scope[4] != "aws4_request") return ("AuthorizationHeaderMalformed", "The credential scope is malformed");
            if (scope[0] != accessKey) return ("InvalidAccessKeyId", "The Access Key Id you provided does not exist in our records.");
            if (scope[2] != region) return ("AuthorizationHeaderMalformed", "The region '" + scope[2] + "' is wrong; expecting '" + region + "'");
            var amzDate = req.Headers["x-amz-date"] ?? "";
            if (!DateTime.TryParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
                || !amzDate.StartsWith(scope[1]))
                return ("AccessDenied", "x-amz-date is missing or does not match the credential date");
            if (Math.Abs((DateTime.UtcNow - when).TotalMinutes) > 15) return ("RequestTimeTooSkewed", "The difference between the request time and the current time is too large.");
            var payloadHash = req.Headers["x-amz-content-sha256"] ?? "";
            // Besides UNSIGNED-PAYLOAD, only the SHA-256 hex of the whole body passes. A streaming
            // chunked upload, whose header is STREAMING-AWS4-HMAC-SHA256-PAYLOAD, fails here with
            // a hash mismatch, though S3 accepts it.
            if (payloadHash != "UNSIGNED-PAYLOAD" && payloadHash != Convert.ToHexStringLower(SHA256.HashData(body)))
                return ("XAmzContentSHA256Mismatch", "The provided 'x-amz-content-sha256' header does not match what was computed.");
            var names = signedHeaders.Split(';');
            if (!names.Contains("host") || !names.Contains("x-amz-date")) return ("AccessDenied", "host and x-amz-date must be signed");
            var canonicalHeaders = new StringBuilder();
            foreach (var name in names)
            {
                var value = name == "host" ? req.Headers["Host"] : req.Headers[name];
                if (value == null) return ("AccessDenied", "signed header " + name + " is missing");
                canonicalHeaders.Append(name).Append(':').Append(string.Join(" ", value.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))).Append('\n');
            }
            var query = string.Join("&", rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Contains('=') ? p : p + "=").OrderBy(p => p, StringComparer.Ordinal));
            var canonicalRequest = req.HttpMethod + "\n" + rawPath + "\n" + query + "\n" + canonicalHeaders + "\n" + signedHeaders + "\n" + payloadHash;
            var stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + string.Join("/", scope.Skip(1)) + "\n" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
            var key = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), scope[1]);
            key = Hmac(Hmac(Hmac(key, scope[2]), "s3"), "aws4_request");
            var expected = Convert.ToHexStringLower(Hmac(key, stringToSign));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
                return ("SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided. Check your key and signing method.");
            return null;
        }

        private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

        private static Task Error(HttpListenerResponse res, int status, string code, string msg, string resource, bool noBody = false)
        {
            return Program.Write(res, status, "application/xml", noBody ? null : "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>" + code + "</Code><Message>"
                + WebUtility.HtmlEncode(msg) + "</Message><Resource>" + WebUtility.HtmlEncode(resource) + "</Resource></Error>");
        }
    }
}
