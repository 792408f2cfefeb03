/*
 * Stages an uploaded file in a temporary file named after its upload token, then moves it into the
 * site's save folder. SaveChunk appends client chunks and SaveDownloadedFile fetches a whole
 * remote file, and both write to the path BuildTempPath derives from the token. CommitTempFile
 * must be called afterwards with the same token: it moves that file to its final place and runs
 * thumbnail and video processing. Remote fetches follow redirects by hand, so the host of every
 * hop is resolved and checked against private and local address ranges. Locked files get short
 * retry loops, and a temp file that cannot be deleted is deleted again later.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util.safety;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Talsanix.Web.Core.Util
{
    public static class FileUploadSafeUtil
    {
        /// <summary>
        /// Paths built from one upload token by BuildTempPath. Token is the sanitized token,
        /// TempDir is the two-character shard folder under TempRoot, and TempFilePath is the
        /// staging file inside it.
        /// </summary>
        private sealed class TempPathInfo
        {
            public string Token { get; set; }

            public string TempRoot { get; set; }

            public string TempDir { get; set; }

            public string TempFilePath { get; set; }
        }

        /// <summary>
        /// Retry policy shared by OpenTempStream and RetryAction: up to 6 attempts with 250 ms
        /// between them, so about 1.25 s of waiting in total before a locked file is given up on.
        /// </summary>
        private const int RetryCount = 6;
        private const int RetryDelayMs = 250;
        private const string TempSuffix = ".uploading";
        private const int MaxRemoteRedirects = 5;
        private const int RemoteConnectTimeoutMs = 30000;
        /// <summary>
        /// Five minutes. Used as the read timeout for remote bodies, and also as the delay before
        /// the second delete attempt in TryDeleteTempFile.
        /// </summary>
        private const int RemoteReadTimeoutMs = 300000;
        private const int DefaultRemoteMaxFileMb = 200;
        /// <summary>
        /// 80 KB copy buffer for the remote download loop.
        /// </summary>
        private const int RemoteDownloadBufferSize = 80 * 1024;

        /// <summary>
        /// Returns the token stripped to letters, digits, '-' and '_', so "ab/../c" becomes "abc".
        /// If nothing is left, it returns the MD5 hash of fallbackKey instead. The result is always
        /// usable as a file name.
        /// </summary>
        public static string BuildUploadToken(string uploadToken, string fallbackKey)
        {
            string token = SanitizeToken(uploadToken);
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }

            // With no fallback key a new GUID is hashed. BuildTempPath passes null, so an empty
            // upload token maps to a fresh random temp file on every call, and a later call cannot
            // find it again.
            fallbackKey = string.IsNullOrEmpty(fallbackKey) ? Guid.NewGuid().ToString("N") : fallbackKey;
            return MD5Util.StringToMD5Hash(fallbackKey);
        }

        /// <summary>
        /// Writes one chunk at byte offset position into the token's temp file. The file name and
        /// extension are checked first. The temp file's current length, compared with position,
        /// then decides whether to append, skip a repeat, restart or refuse.
        /// </summary>
        public static BaseResponse SaveChunk(byte[] buffer, long position, long totalSize, string uploadToken, string fileName)
        {
            BaseResponse response = new BaseResponse { success = false };
            fileName = NormalizeFileName(fileName);
            // A null buffer counts as an empty chunk. No bytes are written, but the temp file is
            // still created by OpenTempStream and success is returned.
            buffer = buffer ?? new byte[0];
            if (string.IsNullOrEmpty(fileName))
            {
                response.msg = "上传文件名无效！";
                return response;
            }

            // Lower-cased extension without its dot, so "Report.PDF" gives "pdf", which
            // FileUtil.CheckFileType then accepts or rejects.
            string ext = Path.GetExtension(fileName).ToLower().Trim().Trim(new char[] { '.' });
            if (!FileUtil.CheckFileType(ext))
            {
                response.msg = "非法文件！";
                return response;
            }

            try
            {
                TempPathInfo pathInfo = BuildTempPath(uploadToken);
                EnsureDirectory(pathInfo.TempDir);

                using (FileStream fs = OpenTempStream(pathInfo.TempFilePath))
                {
                    long currentLength = fs.Length;
                    if (buffer.Length > 0)
                    {
                        // Normal append: the file is exactly as long as the offset. For example,
                        // length 1048576 with position 1048576 writes the chunk at the end.
                        if (currentLength == position)
                        {
                            fs.Seek(position, SeekOrigin.Begin);
                            fs.Write(buffer, 0, buffer.Length);
                            fs.Flush();
                        }
                        else if (currentLength >= position + buffer.Length && ChunkAlreadyWritten(fs, position, buffer))
                        {
                            // The bytes already stored at this offset match the buffer, so the
                            // chunk is a resend and nothing is written. This case is tested before
                            // the position-0 case, so a resent first chunk does not truncate a
                            // file that has already grown.
                            LoggerHandler.Debug(typeof(FileUploadSafeUtil), $"Skip duplicated chunk. token={pathInfo.Token}, position={position}");
                        }
                        else if (position == 0)
                        {
                            // A first chunk that differs from what is stored means the client
                            // started over. The file is cut to zero length and the chunk is
                            // written fresh.
                            LoggerHandler.Debug(typeof(FileUploadSafeUtil), $"Restart temp upload file. token={pathInfo.Token}, oldLength={currentLength}, chunkLength={buffer.Length}");
                            fs.SetLength(0);
                            fs.Seek(0, SeekOrigin.Begin);
                            fs.Write(buffer, 0, buffer.Length);
                            fs.Flush();
                        }
                        else
                        {
                            // Any gap or mismatched overlap is refused, for example length 2 MB
                            // with position 3 MB. The message reports both numbers so the client
                            // can resume from the current length.
                            response.msg = $"上传进度不一致，请重试该文件！当前长度：{currentLength}，期望起点：{position}";
                            return response;
                        }
                    }
                }

                response.success = true;
                // On success, data points at the temp file, not the final location. The final
                // location exists only after CommitTempFile.
                response.data = new FileUtil.PathInfo
                {
                    SavePath = pathInfo.TempFilePath,
                    OldFileName = fileName,
                    FileName = fileName
                };
                return response;
            }
            catch (Exception ex)
            {
                LoggerHandler.Error(typeof(FileUploadSafeUtil), $"Write temp upload file failed: {ex.Message}", ex);
                // IsLockException counts every IOException or UnauthorizedAccessException as a
                // lock. Data -1 marks an exception, while validation failures leave data unset.
                response.msg = IsLockException(ex) ? "上传临时文件被占用，请稍后再试！" : $"保存上传临时文件失败：{ex.GetErrMsg(false)}";
                response.data = -1;
                return response;
            }
        }

        /// <summary>
        /// Downloads a remote URL into the token's temp file. When fileName is empty, the name
        /// comes from the URL's last path segment without its query string. The extension check is
        /// on that name only, not on anything in the response.
        /// </summary>
        public static BaseResponse SaveDownloadedFile(string downLoadUrl, string uploadToken, string fileName)
        {
            BaseResponse response = new BaseResponse { success = false };
            fileName = NormalizeFileName(string.IsNullOrEmpty(fileName) ? downLoadUrl : fileName);
            if (string.IsNullOrEmpty(fileName))
            {
                response.msg = "远程文件名无效！";
                return response;
            }

            string ext = Path.GetExtension(fileName).ToLower().Trim().Trim(new char[] { '.' });
            if (!FileUtil.CheckFileType(ext))
            {
                response.msg = "非法文件！";
                return response;
            }

            try
            {
                TempPathInfo pathInfo = BuildTempPath(uploadToken);
                EnsureDirectory(pathInfo.TempDir);
                // Clears any earlier temp file for this token, such as chunks from an earlier
                // upload, so no stale content stays behind if the download fails before the file
                // is created.
                TryDeleteTempFile(pathInfo.TempFilePath);
                string downloadError;
                if (!TryDownloadRemoteFile(downLoadUrl, pathInfo.TempFilePath, out downloadError))
                {
                    // Removes a partial download. The message comes from TryDownloadRemoteFile.
                    TryDeleteTempFile(pathInfo.TempFilePath);
                    response.msg = downloadError;
                    return response;
                }

                response.success = true;
                response.data = new FileUtil.PathInfo
                {
                    SavePath = pathInfo.TempFilePath,
                    OldFileName = fileName,
                    FileName = fileName
                };
                return response;
            }
            catch (Exception ex)
            {
                LoggerHandler.Error(typeof(FileUploadSafeUtil), $"Download remote file to temp folder failed: {ex.Message}", ex);
                response.msg = $"下载远程文件失败：{ex.GetErrMsg(false)}";
                response.data = -1;
                return response;
            }
        }

        /// <summary>
        /// Moves the token's temp file to its final save path and post-processes it. Steps run in
        /// order: name check, temp file present, final path built, length and path-authority
        /// checks, overwrite decision, move, thumbnail, video conversion, and finally web paths
        /// rebuilt from the possibly renamed file. Every early return leaves the temp file in
        /// place, so the caller can commit again.
        /// </summary>
        public static BaseResponse CommitTempFile(string uploadToken, string fileName, string fileRelativeDir, string appDomain, bool toThum, bool cover, string absBasePath, bool waitForImageProcessing = false)
        {
            BaseResponse response = new BaseResponse { success = false };
            fileName = NormalizeFileName(fileName);
            if (string.IsNullOrEmpty(fileName))
            {
                response.msg = "目标文件名无效！";
                return response;
            }

            string ext = Path.GetExtension(fileName).ToLower().Trim().Trim(new char[] { '.' });
            if (!FileUtil.CheckFileType(ext))
            {
                response.msg = "非法文件！";
                return response;
            }

            TempPathInfo pathInfo = BuildTempPath(uploadToken);
            if (!File.Exists(pathInfo.TempFilePath))
            {
                response.msg = "未找到上传临时文件，请重新上传！";
                return response;
            }

            // For images with toThum, the target folder becomes a "_high" sibling, for example
            // "upload/img/" becomes "upload/img_high/".
            string finalRelativeDir = NormalizeFinalDir(fileRelativeDir, fileName, toThum);
            string relativePath;
            string physicalPath;
            string realFileName = fileName;
            // FileUtil.GetFileSavePath may change realFileName through ref. The extension and
            // names used after the move come from that changed value.
            string savePath = FileUtil.GetFileSavePath(finalRelativeDir, null, appDomain, absBasePath, ref realFileName, out relativePath, out physicalPath);
            string saveFolder = Path.GetDirectoryName(savePath);

            string lengthMsg;
            if (!FileUtil.CheckSaveViewFolderLength(savePath, out lengthMsg))
            {
                response.msg = lengthMsg;
                return response;
            }

            // The target must pass FileUtil.CheckFileAuthory against absBasePath before any folder
            // is created or any file is written.
            if (!FileUtil.CheckFileAuthory(savePath, absBasePath))
            {
                response.msg = "非法路径！";
                return response;
            }

            try
            {
                EnsureDirectory(saveFolder);
                if (File.Exists(savePath))
                {
                    if (!cover)
                    {
                        response.msg = "文件已存在，是否覆盖？";
                        // Data 9 tells the caller the target exists and asks whether to overwrite.
                        // Nothing is touched, so a repeat call with cover=true can still commit
                        // the same temp file.
                        response.data = 9;
                        return response;
                    }

                    // The existing target is deleted, with retries, before the move, because
                    // File.Move does not overwrite.
                    if (!RetryDelete(savePath))
                    {
                        response.msg = "目标文件被占用，请关闭预览或同步后重试！";
                        return response;
                    }
                }

                Exception moveError;
                if (!MoveOrCopyToTarget(pathInfo.TempFilePath, savePath, out moveError))
                {
                    response.msg = IsLockException(moveError) ? "目标文件被占用，请关闭预览或同步后重试！" : $"提交上传文件失败：{(moveError == null ? "未知错误" : moveError.GetErrMsg(false))}";
                    return response;
                }

                string extension = Path.GetExtension(realFileName).ToLower().Trim().Trim(new char[] { '.' });
                string tempFileName = realFileName;
                string savePath1 = savePath;
                // The "ComprAttImg" setting is read as a boolean and passed on with toThum and
                // waitForImageProcessing.
                FileUtil.ToThumImg(savePath1, toThum, WebConfigUtil.Get("ComprAttImg", "").ToBoolean(), waitForImageProcessing);
                // ConvertVideo returns the path to report and may change tempFileName. The
                // result's SavePath and FileName use those returned values.
                string savePath2 = FileUtil.ConvertVideo(savePath1, extension, ref tempFileName);
                string webRelPath;
                string webPath;
                string webFileName = tempFileName;
                // Called a second time only to build web paths for the name that may have changed.
                // Its returned save path is not used.
                FileUtil.GetFileSavePath(finalRelativeDir, null, appDomain, absBasePath, ref webFileName, out webRelPath, out webPath);

                response.success = true;
                response.data = new FileUtil.PathInfo
                {
                    WebPath = webPath,
                    WebRelPath = webRelPath.Replace("//", "/"),
                    RelativePath = webRelPath.Replace("//", "/"),
                    SavePath = savePath2,
                    OldFileName = fileName,
                    FileName = tempFileName
                };

                return response;
            }
            catch (Exception ex)
            {
                LoggerHandler.Error(typeof(FileUploadSafeUtil), $"Commit temp upload file failed: {ex.Message}", ex);
                response.msg = IsLockException(ex) ? "目标文件被占用，请关闭预览或同步后重试！" : $"提交上传文件失败：{ex.GetErrMsg(false)}";
                response.data = -1;
                return response;
            }
        }

        private static string NormalizeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            bool isHttpUrl = fileName.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            fileName = fileName.Replace("\\", "/");
            if (fileName.IndexOf("/") > -1)
            {
                fileName = fileName.Split(new char[] { '/' }).Last();
            }

            if (isHttpUrl)
            {
                fileName = fileName.Split(new char[] { '/' }).Last().Split(new char[] { '?' }).First();
            }

            return fileName;
        }

        /// <summary>
        /// Downloads remoteUrl to savePath with at most 5 redirects, so at most 6 requests. The URI
        /// of each hop passes IsSafeRemoteUri before any request is made. On WebException,
        /// IOException or UnauthorizedAccessException the partial file is deleted and error keeps
        /// the generic default message.
        /// </summary>
        internal static bool TryDownloadRemoteFile(string remoteUrl, string savePath, out string error)
        {
            error = "远程文件下载失败！";
            if (!Uri.TryCreate(remoteUrl, UriKind.Absolute, out Uri currentUri))
            {
                error = "远程文件地址无效！";
                return false;
            }

            try
            {
                for (int redirectCount = 0; redirectCount <= MaxRemoteRedirects; redirectCount++)
                {
                    string uriError;
                    if (!IsSafeRemoteUri(currentUri, out uriError))
                    {
                        error = uriError;
                        return false;
                    }

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(currentUri);
                    request.Method = "GET";
                    // Redirects are not followed automatically, so each Location target loops back
                    // through IsSafeRemoteUri.
                    request.AllowAutoRedirect = false;
                    request.Timeout = RemoteConnectTimeoutMs;
                    request.ReadWriteTimeout = RemoteReadTimeoutMs;
                    // 连接时再核对实际连接的地址：域名在检查后改解析到本机或内网时拒绝连接
                    request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
                    {
                        if (IsPrivateOrLocalAddress(remoteEndPoint.Address)) throw new WebException("禁止访问本机或内网文件地址！");
                        return null;
                    };
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        int statusCode = (int)response.StatusCode;
                        if (IsRedirectStatus(statusCode))
                        {
                            // A redirect received on the sixth request (redirectCount 5) ends the
                            // download.
                            if (redirectCount >= MaxRemoteRedirects)
                            {
                                error = "远程文件重定向次数过多！";
                                return false;
                            }

                            string location = response.Headers[HttpResponseHeader.Location];
                            Uri redirectUri;
                            // Location is resolved against the current URI, so a relative redirect
                            // such as "/files/a.pdf" is kept on the same host.
                            if (string.IsNullOrEmpty(location) || !Uri.TryCreate(currentUri, location, out redirectUri))
                            {
                                error = "远程文件重定向地址无效！";
                                return false;
                            }

                            currentUri = redirectUri;
                            continue;
                        }

                        if (statusCode < 200 || statusCode >= 300)
                        {
                            error = "远程文件服务返回异常状态！";
                            return false;
                        }

                        long maxFileBytes = GetRemoteMaxFileBytes();
                        // ContentLength is -1 when the server sends no length. This check
                        // therefore rejects only declared oversize bodies; the read loop enforces
                        // the real byte count.
                        if (response.ContentLength > maxFileBytes)
                        {
                            error = "远程文件超过允许的大小！";
                            return false;
                        }

                        Stream input = response.GetResponseStream();
                        if (input == null)
                        {
                            error = "远程文件响应内容为空！";
                            return false;
                        }

                        bool exceeded = false;
                        using (input)
                        using (FileStream output = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[RemoteDownloadBufferSize];
                            long totalBytes = 0;
                            int bytesRead;
                            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                totalBytes += bytesRead;
                                // The read stops as soon as the running total passes the limit,
                                // and the chunk that crosses it is not written. The file is then
                                // deleted below.
                                if (totalBytes > maxFileBytes)
                                {
                                    exceeded = true;
                                    break;
                                }

                                output.Write(buffer, 0, bytesRead);
                            }
                        }

                        if (exceeded)
                        {
                            TryDeleteTempFile(savePath);
                            error = "远程文件超过允许的大小！";
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (WebException)
            {
                TryDeleteTempFile(savePath);
                return false;
            }
            catch (IOException)
            {
                TryDeleteTempFile(savePath);
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                TryDeleteTempFile(savePath);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Accepts only absolute http or https URIs with a host and no user info. It then resolves
        /// the host and rejects the URI if resolution fails, returns nothing, or returns any
        /// private or local address, even if other addresses are public.
        /// </summary>
        private static bool IsSafeRemoteUri(Uri uri, out string error)
        {
            error = "远程文件地址无效！";
            if (uri == null || !uri.IsAbsoluteUri ||
                (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                 !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) ||
                !string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrEmpty(uri.DnsSafeHost))
            {
                return false;
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(uri.DnsSafeHost);
            }
            catch
            {
                error = "远程文件域名解析失败！";
                return false;
            }

            if (addresses == null || addresses.Length == 0 || addresses.Any(IsPrivateOrLocalAddress))
            {
                error = "禁止访问本机或内网文件地址！";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true for null and loopback addresses. For IPv4 it also returns true for 0/8,
        /// 10/8, 127/8, 100.64/10, 169.254/16, 172.16/12, 192.0.0/24, 192.0.2/24, 192.168/16,
        /// 198.18/15, 198.51.100/24, 203.0.113/24 and every first byte from 224 up. For IPv6 it
        /// returns true for the unspecified address, link-local, multicast, site-local and
        /// fc00::/7.
        /// </summary>
        private static bool IsPrivateOrLocalAddress(IPAddress address)
        {
            if (address == null || IPAddress.IsLoopback(address))
            {
                return true;
            }

            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return bytes[0] == 0 ||
                       bytes[0] == 10 ||
                       bytes[0] == 127 ||
                       (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) ||
                       (bytes[0] == 169 && bytes[1] == 254) ||
                       (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                       (bytes[0] == 192 && bytes[1] == 0 && (bytes[2] == 0 || bytes[2] == 2)) ||
                       (bytes[0] == 192 && bytes[1] == 168) ||
                       (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19)) ||
                       (bytes[0] == 198 && bytes[1] == 51 && bytes[2] == 100) ||
                       (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113) ||
                       bytes[0] >= 224;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                bool isIpv4Mapped = bytes.Length == 16 && bytes.Take(10).All(value => value == 0) && bytes[10] == 255 && bytes[11] == 255;
                if (isIpv4Mapped)
                {
                    return IsPrivateOrLocalAddress(new IPAddress(bytes.Skip(12).Take(4).ToArray()));
                }

                return address.Equals(IPAddress.IPv6Any) ||
                       address.Equals(IPAddress.IPv6None) ||
                       address.IsIPv6LinkLocal ||
                       address.IsIPv6Multicast ||
                       address.IsIPv6SiteLocal ||
                       (bytes[0] & 0xfe) == 0xfc;
            }

            // Address families other than IPv4 and IPv6 are treated as blocked.
            return true;
        }

        /// <summary>
        /// Only these five codes are followed. Codes such as 300 or 304 fall through to the non-2xx
        /// error.
        /// </summary>
        private static bool IsRedirectStatus(int statusCode)
        {
            return statusCode == 301 ||
                   statusCode == 302 ||
                   statusCode == 303 ||
                   statusCode == 307 ||
                   statusCode == 308;
        }

        /// <summary>
        /// Reads "SafeUploadRemoteMaxFileMb" in megabytes. A missing, non-numeric, zero or negative
        /// value gives 200 MB. The product is computed as long, so 4096 MB gives 4294967296 bytes
        /// without int overflow.
        /// </summary>
        private static long GetRemoteMaxFileBytes()
        {
            int maxFileMb;
            if (!int.TryParse(WebConfigUtil.Get("SafeUploadRemoteMaxFileMb", ""), out maxFileMb) || maxFileMb <= 0)
            {
                maxFileMb = DefaultRemoteMaxFileMb;
            }

            return maxFileMb * 1024L * 1024L;
        }

        /// <summary>
        /// Only image names with toThum get a different folder. Trailing slashes are trimmed before
        /// "_high/" is added, and a null folder becomes just "_high/".
        /// </summary>
        private static string NormalizeFinalDir(string fileRelativeDir, string fileName, bool toThum)
        {
            if (ImageUtil.IsImg(fileName) && toThum)
            {
                return (fileRelativeDir ?? string.Empty).TrimEnd(new char[] { '/' }) + "_high/";
            }

            return fileRelativeDir;
        }

        /// <summary>
        /// Builds the temp path from the sanitized token, using its first two characters as a shard
        /// folder. Token "a1b2c3" maps to &lt;root&gt;/a1/a1b2c3.uploading. The same token
        /// therefore resolves to the same file in SaveChunk, SaveDownloadedFile and CommitTempFile.
        /// </summary>
        private static TempPathInfo BuildTempPath(string uploadToken)
        {
            uploadToken = BuildUploadToken(uploadToken, null);
            string tempRoot = GetTempRoot();
            string tempDir = Path.Combine(tempRoot, uploadToken.Substring(0, Math.Min(2, uploadToken.Length)));
            return new TempPathInfo
            {
                Token = uploadToken,
                TempRoot = tempRoot,
                TempDir = tempDir,
                TempFilePath = Path.Combine(tempDir, uploadToken + TempSuffix)
            };
        }

        private static string GetTempRoot()
        {
            string customPath = WebConfigUtil.Get("SafeUploadTempPath", "");
            if (!string.IsNullOrEmpty(customPath))
            {
                customPath = HttpUtility.UrlDecode(customPath).Trim();
                if (!Path.IsPathRooted(customPath))
                {
                    string domainBase = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
                    customPath = Path.Combine(domainBase, customPath.TrimStart(new char[] { '~', '/', '\\' }).Replace("/", "\\"));
                }

                return customPath;
            }

            // Without that setting, each application gets its own folder under the system temp
            // path. The folder is keyed by the app-domain id, or failing that the app path, with
            // ':', '\' and '/' replaced by '_'.
            string domainKey = (HttpRuntime.AppDomainAppId ?? HttpRuntime.AppDomainAppPath ?? "default").Replace(":", "_").Replace("\\", "_").Replace("/", "_");
            return Path.Combine(Path.GetTempPath(), "TalsanixWebErp", "SafeUpload", domainKey);
        }

        /// <summary>
        /// char.IsLetterOrDigit keeps Unicode letters and digits, not only ASCII. Empty input gives
        /// empty output, and results longer than 64 characters are replaced by their MD5 hash.
        /// </summary>
        private static string SanitizeToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(token.Length);
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    builder.Append(c);
                }
            }

            string result = builder.ToString();
            if (result.Length > 64)
            {
                result = MD5Util.StringToMD5Hash(result);
            }

            return result;
        }

        private static void EnsureDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Opens or creates the temp file for reading and writing, sharing read, write and delete,
        /// so other requests on the same token can open it and deletes are not blocked. Only
        /// lock-type errors are retried; any other error is rethrown at once.
        /// </summary>
        private static FileStream OpenTempStream(string path)
        {
            Exception lastError = null;
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (!IsLockException(ex) || i >= RetryCount - 1)
                    {
                        throw;
                    }

                    Thread.Sleep(RetryDelayMs);
                }
            }

            throw lastError ?? new IOException("Open temp upload file failed.");
        }

        /// <summary>
        /// Compares the bytes stored at position with buffer. A single Read that returns fewer
        /// bytes than the buffer counts as not written.
        /// </summary>
        private static bool ChunkAlreadyWritten(FileStream fs, long position, byte[] buffer)
        {
            byte[] existing = new byte[buffer.Length];
            fs.Seek(position, SeekOrigin.Begin);
            int read = fs.Read(existing, 0, existing.Length);
            return read == buffer.Length && existing.SequenceEqual(buffer);
        }

        /// <summary>
        /// Uses File.Move only when source and target share a path root. Otherwise, or if the move
        /// still fails after retries, it copies with overwrite and then deletes the source.
        /// lastError holds the last failure.
        /// </summary>
        private static bool MoveOrCopyToTarget(string sourcePath, string targetPath, out Exception lastError)
        {
            lastError = null;
            bool sameDrive = string.Equals(Path.GetPathRoot(sourcePath), Path.GetPathRoot(targetPath), StringComparison.OrdinalIgnoreCase);
            if (sameDrive && RetryAction(() => File.Move(sourcePath, targetPath), out lastError))
            {
                return true;
            }

            if (RetryAction(() => File.Copy(sourcePath, targetPath, true), out lastError))
            {
                TryDeleteTempFile(sourcePath);
                return true;
            }

            return false;
        }

        private static bool RetryDelete(string filePath)
        {
            Exception error;
            return RetryAction(() => File.Delete(filePath), out error);
        }

        /// <summary>
        /// Runs action up to RetryCount times, sleeping RetryDelayMs after each lock-type failure.
        /// Any other exception returns false at once, with that exception in lastError.
        /// </summary>
        private static bool RetryAction(Action action, out Exception lastError)
        {
            lastError = null;
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (!IsLockException(ex) || i >= RetryCount - 1)
                    {
                        return false;
                    }

                    Thread.Sleep(RetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the file with retries. If that fails, one more delete runs after
        /// RemoteReadTimeoutMs and logs its own error. DeleteEmptyDir is then called on the shard
        /// folder even if the file is still there.
        /// </summary>
        private static void TryDeleteTempFile(string tempFilePath)
        {
            if (string.IsNullOrEmpty(tempFilePath) || !File.Exists(tempFilePath))
            {
                return;
            }

            if (!RetryDelete(tempFilePath))
            {
                DateTimeUtil.SetTimeOut(o =>
                {
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerHandler.Error(typeof(FileUploadSafeUtil), $"Delete temp upload file later failed: {ex.Message}", ex);
                    }
                }, RemoteReadTimeoutMs);
            }

            string tempDir = Path.GetDirectoryName(tempFilePath);
            if (!string.IsNullOrEmpty(tempDir))
            {
                FileUtil.DeleteEmptyDir(tempDir);
            }
        }

        /// <summary>
        /// Any IOException counts as a lock, including its subclasses such as
        /// FileNotFoundException, so a missing file is also retried.
        /// </summary>
        private static bool IsLockException(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException;
        }
    }
}
