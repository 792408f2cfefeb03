/*
 * Talks to a MinIO or other S3-compatible server through HttpWebRequest and signs every request
 * with AWS Signature Version 4. The public methods upload a local file, download to a local file,
 * test existence, delete, and copy objects on the server inside the configured bucket. Byte-array
 * bodies go through Send and file bodies through SendStream. Both pass a payload hash and a body
 * writer to SendRequest, which builds the URL, canonical request, signing key and Authorization
 * header, then sends the request and checks the response. Each method lists the status codes it
 * counts as success; any other status becomes an InvalidOperationException holding the start of
 * the reply body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;

namespace Talsanix.Web.Core.Util.Storage
{
    public class MinioS3Client
    {
        private const string Algorithm = "AWS4-HMAC-SHA256";
        /// <summary>
        /// Endpoint, bucket, region and keys are read on every request; this is the only instance
        /// state.
        /// </summary>
        private readonly MinioStorageConfig config;

        public MinioS3Client(MinioStorageConfig config)
        {
            this.config = config;
        }

        public void PutObject(string objectKey, string filePath)
        {
            //S3 v4要求先计算完整payload哈希，大文件需额外读取一次本地文件。
            string payloadHash = ComputeFileHash(filePath);
            // The file is opened a second time for the body, and its length at this point is sent
            // as Content-Length.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Only 200 counts as success, and the response is disposed at once because nothing
                // in it is used.
                using (SendStream("PUT", objectKey, fs, fs.Length, payloadHash, null, HttpStatusCode.OK))
                {
                }
            }
        }

        public void DownloadObject(string objectKey, string filePath)
        {
            // Send throws on any status other than 200, so a failed download never creates or
            // truncates the target file.
            using (HttpWebResponse response = Send("GET", objectKey, new byte[0], null, HttpStatusCode.OK))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                if (input != null)
                {
                    input.CopyTo(output);
                }
            }
        }

        public bool ObjectExists(string objectKey)
        {
            // 404 is listed as a success code, so a missing object returns a response instead of
            // throwing; other statuses still throw.
            using (HttpWebResponse response = Send("HEAD", objectKey, new byte[0], null, HttpStatusCode.OK, HttpStatusCode.NotFound))
            {
                return response.StatusCode == HttpStatusCode.OK;
            }
        }

        public void DeleteObject(string objectKey)
        {
            // 200, 204 and 404 are all accepted, so deleting a key that does not exist completes
            // without error.
            using (Send("DELETE", objectKey, new byte[0], null, HttpStatusCode.NoContent, HttpStatusCode.OK, HttpStatusCode.NotFound))
            {
            }
        }

        public void CopyObject(string sourceObjectKey, string targetObjectKey)
        {
            //复制与普通请求共用签名流程，避免源对象地址编码规则不一致。
            string copySource = "/" + config.Bucket + "/" + MinioPathUtil.EncodeObjectKey(sourceObjectKey);
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers["x-amz-copy-source"] = copySource;
            // This is an empty-body PUT on the target key; the copy-source header is signed along
            // with the standard headers.
            using (Send("PUT", targetObjectKey, new byte[0], headers, HttpStatusCode.OK))
            {
            }
        }

        /// <summary>
        /// Sends an in-memory body: it hashes the body for x-amz-content-sha256 and passes a writer
        /// that writes only when there are bytes. A null payload counts as empty, so GET, HEAD and
        /// DELETE sign the SHA-256 of zero bytes.
        /// </summary>
        private HttpWebResponse Send(string method, string objectKey, byte[] payload, IDictionary<string, string> extraHeaders, params HttpStatusCode[] successCodes)
        {
            payload = payload ?? new byte[0];
            string payloadHash = ToHex(SHA256.Create().ComputeHash(payload));
            // A body is declared for a non-empty payload and for every PUT, so an empty PUT such
            // as a copy still sends Content-Length 0, while GET, HEAD and DELETE never open a
            // request stream.
            return SendRequest(method, objectKey, payload.Length, payloadHash, extraHeaders, delegate(Stream stream)
            {
                if (payload.Length > 0)
                {
                    stream.Write(payload, 0, payload.Length);
                }
            }, payload.Length > 0 || method == "PUT", successCodes);
        }

        /// <summary>
        /// Streams the body without buffering it, so the caller must supply the hash and length
        /// beforehand; the signature is computed before any byte is sent.
        /// </summary>
        private HttpWebResponse SendStream(string method, string objectKey, Stream payloadStream, long contentLength, string payloadHash, IDictionary<string, string> extraHeaders, params HttpStatusCode[] successCodes)
        {
            return SendRequest(method, objectKey, contentLength, payloadHash, extraHeaders, delegate(Stream stream)
            {
                payloadStream.CopyTo(stream);
            }, contentLength > 0 || method == "PUT", successCodes);
        }

        /// <summary>
        /// The steps are fixed in order: build the URL, sign the headers, configure the request,
        /// write the body, read the response. Headers cannot change once the request stream is
        /// open, so Authorization must be set before the body is written.
        /// </summary>
        private HttpWebResponse SendRequest(string method, string objectKey, long contentLength, string payloadHash, IDictionary<string, string> extraHeaders, Action<Stream> writePayload, bool hasRequestBody, params HttpStatusCode[] successCodes)
        {
            Uri uri = BuildUri(objectKey);
            //AWS签名使用UTC时间，amzDate与credentialScope中的dateStamp必须来自同一个时间点。
            DateTime now = DateTime.UtcNow;
            string amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'");
            string dateStamp = now.ToString("yyyyMMdd");
            // Keyed without regard to case, so an extra header cannot add a second entry that
            // differs only in case.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers["host"] = GetHostHeader(uri);
            headers["x-amz-content-sha256"] = payloadHash;
            headers["x-amz-date"] = amzDate;
            if (extraHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in extraHeaders)
                {
                    headers[header.Key.ToLowerInvariant()] = header.Value;
                }
            }

            // Names are lowercased and sorted: a copy gives
            // "host;x-amz-content-sha256;x-amz-copy-source;x-amz-date".
            string signedHeaders = string.Join(";", headers.Keys.Select(k => k.ToLowerInvariant()).OrderBy(k => k));
            string canonicalHeaders = string.Join("", headers.OrderBy(h => h.Key.ToLowerInvariant()).Select(h => h.Key.ToLowerInvariant() + ":" + NormalizeHeaderValue(h.Value) + "\n"));
            // The empty line between the path and the headers is the empty canonical query string,
            // since no query is built here.
            string canonicalRequest = method + "\n" + uri.AbsolutePath + "\n\n" + canonicalHeaders + "\n" + signedHeaders + "\n" + payloadHash;
            // The scope is dateStamp/region/s3/aws4_request and must match the date and region
            // used in GetSigningKey.
            string credentialScope = dateStamp + "/" + config.Region + "/s3/aws4_request";
            string stringToSign = Algorithm + "\n" + amzDate + "\n" + credentialScope + "\n" + ToHex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(canonicalRequest)));
            string signature = ToHex(HmacSha256(GetSigningKey(dateStamp), stringToSign));
            string authorization = Algorithm + " Credential=" + config.AccessKey + "/" + credentialScope + ", SignedHeaders=" + signedHeaders + ", Signature=" + signature;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.AllowAutoRedirect = false;
            // Timeout in milliseconds from MinioTimeoutMs, default 100000, never below 30000: a
            // configured 5000 becomes 30000. The same value bounds each read and write.
            req.Timeout = Math.Max(30000, StructUtil.ToInt32(WebConfigUtil.Get("MinioTimeoutMs", "100000")));
            req.ReadWriteTimeout = req.Timeout;
            req.Headers["x-amz-content-sha256"] = payloadHash;
            req.Headers["x-amz-date"] = amzDate;
            if (extraHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in extraHeaders)
                {
                    // Sent under the caller's original key; header names are case-insensitive in
                    // HTTP, so this matches the lowercased name that was signed.
                    req.Headers[header.Key] = header.Value;
                }
            }
            //host头由HttpWebRequest按请求地址自动生成，与参与签名的host值一致。
            req.Headers["Authorization"] = authorization;
            if (hasRequestBody)
            {
                req.ContentLength = contentLength;
                using (Stream stream = req.GetRequestStream())
                {
                    if (writePayload != null && contentLength > 0)
                    {
                        writePayload(stream);
                    }
                }
            }

            try
            {
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                // With no success codes listed, any response that arrives without an exception is
                // returned. A 2xx outside the list is disposed and thrown as
                // InvalidOperationException, which the WebException catch below does not
                // intercept.
                if (successCodes == null || successCodes.Length == 0 || successCodes.Contains(response.StatusCode))
                {
                    return response;
                }
                using (response)
                {
                    throw BuildRequestException(method, objectKey, response.StatusCode, ReadBody(response));
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest reports 4xx and 5xx statuses as WebException with the response
                // attached, and this is how a HEAD 404 reaches the caller as a normal response.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    if (successCodes != null && successCodes.Contains(errorResponse.StatusCode))
                    {
                        return errorResponse;
                    }
                    using (errorResponse)
                    {
                        throw BuildRequestException(method, objectKey, errorResponse.StatusCode, ReadBody(errorResponse));
                    }
                }
                // Failures with no HTTP response, such as timeouts or connection errors, are
                // rethrown unchanged.
                throw;
            }
        }

        private Uri BuildUri(string objectKey)
        {
            string endpoint = config.Endpoint.Trim().TrimEnd('/');
            //允许在Web.config中维护不带协议的MinIO域名，这里按配置的MinioUseSSL补全。
            if (!endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                endpoint = (config.UseSSL ? "https://" : "http://") + endpoint;
            }
            //对象key里的斜杠必须原样保留为路径段，否则会被编码为一个文件名。
            string url = endpoint + "/" + config.Bucket.Trim('/') + "/" + MinioPathUtil.EncodeObjectKey(objectKey);
            return new Uri(url);
        }

        private static string GetHostHeader(Uri uri)
        {
            // The port is added only when it is not the scheme default: http on 9000 gives
            // "host:9000", and https on 443 gives "host".
            return uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
        }

        private static string NormalizeHeaderValue(string value)
        {
            // Trims the value and collapses inner whitespace runs to one space, so " a  b\t c "
            // becomes "a b c"; null becomes empty.
            return string.Join(" ", (value ?? "").Trim().Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string ComputeFileHash(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ToHex(sha256.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Derives the SigV4 key by chaining HMAC-SHA256: "AWS4" plus the secret signs the date,
        /// that result signs the region, then "s3", then "aws4_request". The key therefore changes
        /// with each UTC day.
        /// </summary>
        private byte[] GetSigningKey(string dateStamp)
        {
            byte[] kDate = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + config.SecretKey), dateStamp);
            byte[] kRegion = HmacSha256(kDate, config.Region);
            byte[] kService = HmacSha256(kRegion, "s3");
            return HmacSha256(kService, "aws4_request");
        }

        private static byte[] HmacSha256(byte[] key, string data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // Two lowercase digits per byte, so 10 becomes "0a" and a 32-byte SHA-256 gives 64
                // characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        private static string ReadBody(HttpWebResponse response)
        {
            // Any failure while reading the body yields an empty string, so the exception based on
            // the status code is still built.
            try
            {
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream ?? Stream.Null))
                {
                    string body = reader.ReadToEnd();
                    // Capped at 1000 characters to keep the exception message bounded.
                    return body.Length > 1000 ? body.Substring(0, 1000) : body;
                }
            }
            catch { return ""; }
        }

        private static Exception BuildRequestException(string method, string objectKey, HttpStatusCode statusCode, string body)
        {
            // The message holds the method, the object key and the numeric status such as 404; the
            // body is added only when it is non-empty.
            string message = string.Format("MinIO请求失败：{0} {1}，状态码：{2}", method, objectKey, (int)statusCode);
            if (!string.IsNullOrEmpty(body))
            {
                message += "，返回：" + body;
            }
            return new InvalidOperationException(message);
        }
    }
}
