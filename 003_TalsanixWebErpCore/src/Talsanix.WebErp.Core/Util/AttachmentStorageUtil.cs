/*
 * Stores attachments as MinIO objects when MinIO is enabled and otherwise leaves callers on local
 * files. Operations build a StorageContext (config, S3 client and the prefix read through
 * DataImpl), then turn a relative path, a stored marker or a public URL into an object key that
 * must lie under that prefix. For the move, download and key-lookup methods, the bool says whether
 * the path was handled as MinIO, while response.success and msg carry the actual outcome. Objects
 * in a "_high" folder have a matching "_thum" PNG that is uploaded, copied and deleted alongside
 * them.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Web;
using Talsanix.Data.ADO;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Storage;

namespace Talsanix.WebErp.Core.Util
{
    public static class AttachmentStorageUtil
    {
        public static bool IsMinioEnabled => MinioStorageConfig.IsMinioEnabled;

        /// <summary>
        /// With MinIO off, the method returns true and success without touching the file. On
        /// success, response.data holds the PathInfo with RelativePath and WebRelPath set to the
        /// MinIO marker and WebPath set to the public URL. The local file is not deleted here.
        /// </summary>
        public static bool TryUploadPathInfo(DataImpl dataImpl, FileUtil.PathInfo pathInfo, out BaseResponse response)
        {
            response = new BaseResponse { success = true };
            if (!IsMinioEnabled)
                return true;

            StorageContext context;
            if (!TryGetContext(dataImpl, out context, out response))
                return false;

            if (pathInfo == null || string.IsNullOrEmpty(pathInfo.SavePath) || !File.Exists(pathInfo.SavePath))
            {
                response.success = false;
                response.msg = "MinIO附件上传失败：本地临时文件不存在";
                return false;
            }

            string objectKey;
            if (!TryBuildObjectKey(context, pathInfo.RelativePath, out objectKey, out response))
                return false;

            try
            {
                context.Client.PutObject(objectKey, pathInfo.SavePath);
                // An exception from the thumbnail upload is caught below and reported as a failed
                // upload, even though the main object has already been put.
                UploadRelatedImageFile(context, objectKey, pathInfo.SavePath);
                FileUtil.PathInfo nextPathInfo = pathInfo;
                nextPathInfo.RelativePath = MinioPathUtil.ToMarker(objectKey);
                nextPathInfo.WebRelPath = nextPathInfo.RelativePath;
                nextPathInfo.WebPath = MinioPathUtil.BuildPublicUrl(context.Config, objectKey);
                response.success = true;
                response.data = nextPathInfo;
                return true;
            }
            catch (Exception ex)
            {
                response.success = false;
                response.msg = "MinIO附件上传失败：" + ex.GetErrMsg();
                return false;
            }
        }

        /// <summary>
        /// Answers only for paths that IsMinioPath accepts. It gives false when MinIO is off, when
        /// the context cannot be built, or when the key falls outside the current prefix.
        /// </summary>
        public static bool Exists(DataImpl dataImpl, string storedPath)
        {
            if (!IsMinioEnabled || !MinioPathUtil.IsMinioPath(storedPath))
                return false;

            BaseResponse response;
            StorageContext context;
            string objectKey;
            if (!TryGetMinioObjectKey(dataImpl, storedPath, out context, out objectKey, out response) || !response.success)
                return false;

            return context.Client.ObjectExists(objectKey);
        }

        /// <summary>
        /// Turns a MinIO marker into its public URL. Empty paths, non-MinIO paths and paths that
        /// fail to resolve, including every path while MinIO is disabled, come back unchanged.
        /// </summary>
        public static string ResolveWebPath(DataImpl dataImpl, string storedPath)
        {
            if (string.IsNullOrEmpty(storedPath))
                return storedPath;

            if (!MinioPathUtil.IsMinioPath(storedPath))
                return storedPath;

            BaseResponse response;
            StorageContext context;
            string objectKey;
            if (!TryGetMinioObjectKey(dataImpl, storedPath, out context, out objectKey, out response) || !response.success)
                return storedPath;

            return MinioPathUtil.BuildPublicUrl(context.Config, objectKey);
        }

        /// <summary>
        /// A path not handled as MinIO (MinIO off, empty input, or neither a marker nor this
        /// bucket's URL) falls back to deleting the local file under attcPath.
        /// </summary>
        public static BaseResponse DeleteStoredPath(DataImpl dataImpl, string storedPath, string attcPath)
        {
            BaseResponse response = new BaseResponse { success = true };
            string objectKey;
            StorageContext context;
            if (!TryGetMinioObjectKey(dataImpl, storedPath, out context, out objectKey, out response))
                return FileUtil.DeleteFile(storedPath, attcPath);

            // A MinIO path whose context or prefix check failed returns that failure without
            // touching local files.
            if (!response.success)
                return response;

            try
            {
                DeleteObjectAndRelated(context, objectKey);
                response.success = true;
                return response;
            }
            catch (Exception ex)
            {
                response.success = false;
                response.msg = "MinIO附件删除失败：" + ex.GetErrMsg();
                return response;
            }
        }

        /// <summary>
        /// Copies the object to the key built from targetRelativePath and returns the new marker in
        /// both targetStoredPath and response.data; the source object is not removed. A false
        /// result means the caller should treat the path as local. A true result with success false
        /// carries a MinIO error.
        /// </summary>
        public static bool TryMoveStoredPath(DataImpl dataImpl, string sourceStoredPath, string targetRelativePath, out string targetStoredPath, out BaseResponse response)
        {
            targetStoredPath = "";
            response = new BaseResponse { success = true };
            string sourceObjectKey;
            StorageContext context;
            if (!TryGetMinioObjectKey(dataImpl, sourceStoredPath, out context, out sourceObjectKey, out response))
                return false;

            if (!response.success)
                return true;

            string targetObjectKey;
            // An invalid target path still returns true, with the failure in response, so the
            // source is not mistaken for a local file.
            if (!TryBuildObjectKey(context, targetRelativePath, out targetObjectKey, out response))
                return true;

            try
            {
                // When source and target keys are equal, the copy is skipped and the marker is
                // still returned as a success.
                if (!sourceObjectKey.Equals(targetObjectKey, StringComparison.Ordinal))
                {
                    context.Client.CopyObject(sourceObjectKey, targetObjectKey);
                    CopyRelatedImageFile(context, sourceObjectKey, targetObjectKey);
                }
                targetStoredPath = MinioPathUtil.ToMarker(targetObjectKey);
                response.success = true;
                response.data = targetStoredPath;
                return true;
            }
            catch (Exception ex)
            {
                response.success = false;
                response.msg = "MinIO附件移动失败：" + ex.GetErrMsg();
                return true;
            }
        }

        public static bool TryDownloadToTemp(DataImpl dataImpl, string storedOrPublicPath, string tempDirectory, out string tempFilePath, out BaseResponse response)
        {
            tempFilePath = "";
            response = new BaseResponse { success = true };
            string objectKey;
            StorageContext context;
            if (!TryGetMinioObjectKey(dataImpl, storedOrPublicPath, out context, out objectKey, out response))
                return false;

            if (!response.success)
                return true;

            try
            {
                if (!Directory.Exists(tempDirectory))
                    Directory.CreateDirectory(tempDirectory);

                // The last key segment is URL-decoded and cleaned. For example, the key
                // "p/a/my%20doc.pdf" gives "my doc.pdf".
                string fileName = SafeFileName(HttpUtility.UrlDecode(objectKey.Replace("\\", "/").Split('/')[objectKey.Replace("\\", "/").Split('/').Length - 1]));
                // A GUID in "N" format keeps concurrent downloads of the same name apart, for
                // example "minio_<32 hex digits>_my doc.pdf".
                tempFilePath = Path.Combine(tempDirectory, string.Format("minio_{0}_{1}", Guid.NewGuid().ToString("N"), fileName));
                context.Client.DownloadObject(objectKey, tempFilePath);
                response.success = true;
                return true;
            }
            catch (Exception ex)
            {
                response.success = false;
                response.msg = "MinIO附件下载失败：" + ex.GetErrMsg();
                return true;
            }
        }

        /// <summary>
        /// Computes the marker a relative path would receive without uploading anything. On failure
        /// it returns an empty string with the reason in response. It does not check IsMinioEnabled
        /// itself.
        /// </summary>
        public static string BuildStoredPathForRelative(DataImpl dataImpl, string targetRelativePath, out BaseResponse response)
        {
            response = new BaseResponse { success = true };
            StorageContext context;
            if (!TryGetContext(dataImpl, out context, out response))
                return "";

            string objectKey;
            if (!TryBuildObjectKey(context, targetRelativePath, out objectKey, out response))
                return "";

            return MinioPathUtil.ToMarker(objectKey);
        }

        public static bool TryResolveCurrentMinioObjectKey(DataImpl dataImpl, string storedOrPublicPath, out string objectKey, out BaseResponse response)
        {
            StorageContext context;
            return TryGetMinioObjectKey(dataImpl, storedOrPublicPath, out context, out objectKey, out response);
        }

        /// <summary>
        /// A new config and S3 client are created on every call. The call fails with the helper's
        /// message when the MinIO settings or the prefix from dataImpl cannot be normalized.
        /// </summary>
        private static bool TryGetContext(DataImpl dataImpl, out StorageContext context, out BaseResponse response)
        {
            context = null;
            response = new BaseResponse { success = true };
            MinioStorageConfig config;
            string errMsg;
            if (!MinioStorageConfig.TryCreate(out config, out errMsg))
            {
                response.success = false;
                response.msg = errMsg;
                return false;
            }

            string prefix;
            if (!MinioPathUtil.TryNormalizePrefix(dataImpl.GetSystemMinioAttachPrefix(), out prefix, out errMsg))
            {
                response.success = false;
                response.msg = errMsg;
                return false;
            }

            context = new StorageContext
            {
                Config = config,
                Client = new MinioS3Client(config),
                Prefix = prefix
            };
            return true;
        }

        private static bool TryBuildObjectKey(StorageContext context, string relativePath, out string objectKey, out BaseResponse response)
        {
            response = new BaseResponse { success = true };
            objectKey = "";
            string normalizedRelativePath;
            string errMsg;
            if (!MinioPathUtil.TryNormalizeRelativePath(relativePath, out normalizedRelativePath, out errMsg))
            {
                response.success = false;
                response.msg = errMsg;
                return false;
            }

            // Every key built here starts with context.Prefix, which is what the prefix check in
            // TryGetMinioObjectKey expects.
            objectKey = MinioPathUtil.CombineObjectKey(context.Prefix, normalizedRelativePath);
            return true;
        }

        /// <summary>
        /// False means the path is not MinIO: MinIO is off, the input is empty, or the path is
        /// neither a marker nor this bucket's public URL. True means MinIO owns the path, and
        /// response.success tells whether objectKey is usable. If the context cannot be built, the
        /// result follows IsMinioPath alone, so a marker still yields true with the config error.
        /// </summary>
        private static bool TryGetMinioObjectKey(DataImpl dataImpl, string storedOrPublicPath, out StorageContext context, out string objectKey, out BaseResponse response)
        {
            context = null;
            objectKey = "";
            response = new BaseResponse { success = true };
            if (!IsMinioEnabled || string.IsNullOrEmpty(storedOrPublicPath))
                return false;

            bool looksLikeMinio = MinioPathUtil.IsMinioPath(storedOrPublicPath);
            if (!TryGetContext(dataImpl, out context, out response))
                return looksLikeMinio;

            // Decoding lets URL-escaped links match the marker and URL parsers; a null decode
            // result keeps the original text.
            storedOrPublicPath = HttpUtility.UrlDecode(storedOrPublicPath) ?? storedOrPublicPath;
            if (MinioPathUtil.TryGetObjectKeyFromMarker(storedOrPublicPath, out objectKey) ||
                MinioPathUtil.TryGetObjectKeyFromPublicUrl(context.Config, storedOrPublicPath, out objectKey))
            {
                string normalizedObjectKey;
                string errMsg;
                if (!MinioPathUtil.TryNormalizeObjectKey(objectKey, out normalizedObjectKey, out errMsg))
                {
                    response.success = false;
                    response.msg = errMsg;
                    objectKey = "";
                    return true;
                }
                objectKey = normalizedObjectKey;
                // An ordinal prefix check confines access to the current prefix. A key outside it
                // is blanked and reported as a failure, while the method still returns true.
                if (!objectKey.StartsWith(context.Prefix, StringComparison.Ordinal))
                {
                    response.success = false;
                    response.msg = "MinIO附件不属于当前账套前缀，禁止访问";
                    objectKey = "";
                    return true;
                }
                return true;
            }

            return false;
        }

        private static void UploadRelatedImageFile(StorageContext context, string objectKey, string filePath)
        {
            string thumbPath;
            string thumbObjectKey;
            if (!TryGetRelatedThumb(filePath, objectKey, out thumbPath, out thumbObjectKey))
                return;

            // Polls up to ten times at 100 ms intervals, about one second in all, for the local
            // thumbnail. If it never appears, no thumbnail is uploaded and no error is raised.
            for (int i = 0; i < 10; i++)
            {
                if (File.Exists(thumbPath))
                {
                    context.Client.PutObject(thumbObjectKey, thumbPath);
                    return;
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        private static void CopyRelatedImageFile(StorageContext context, string sourceObjectKey, string targetObjectKey)
        {
            string sourceThumbObjectKey = GetRelatedThumbObjectKey(sourceObjectKey);
            string targetThumbObjectKey = GetRelatedThumbObjectKey(targetObjectKey);
            if (string.IsNullOrEmpty(sourceThumbObjectKey) || string.IsNullOrEmpty(targetThumbObjectKey))
                return;

            if (context.Client.ObjectExists(sourceThumbObjectKey))
                context.Client.CopyObject(sourceThumbObjectKey, targetThumbObjectKey);
        }

        private static void DeleteObjectAndRelated(StorageContext context, string objectKey)
        {
            context.Client.DeleteObject(objectKey);
            string thumbObjectKey = GetRelatedThumbObjectKey(objectKey);
            if (!string.IsNullOrEmpty(thumbObjectKey))
            {
                context.Client.DeleteObject(thumbObjectKey);
            }
        }

        private static bool TryGetRelatedThumb(string filePath, string objectKey, out string thumbPath, out string thumbObjectKey)
        {
            thumbPath = "";
            thumbObjectKey = GetRelatedThumbObjectKey(objectKey);
            if (string.IsNullOrEmpty(thumbObjectKey) || string.IsNullOrEmpty(filePath))
                return false;

            FileInfo fileInfo = new FileInfo(filePath);
            if (fileInfo.Directory == null)
                return false;

            // Every "_high" in the directory path is removed and "_thum" is appended. For example,
            // C:\f\x_high\a.jpg maps to C:\f\x_thum\a.png.
            string thumbDir = fileInfo.DirectoryName.Replace("_high", "") + "_thum";
            thumbPath = Path.Combine(thumbDir, Path.GetFileNameWithoutExtension(fileInfo.Name) + ".png");
            return true;
        }

        /// <summary>
        /// Only keys containing "_high/" (case-insensitive) get a thumbnail key. For example,
        /// "p/doc_high/a.jpg" maps to "p/doc_thum/a.png". Keys without that folder return an empty
        /// string.
        /// </summary>
        private static string GetRelatedThumbObjectKey(string objectKey)
        {
            objectKey = MinioPathUtil.NormalizeObjectKey(objectKey);
            if (objectKey.IndexOf("_high/", StringComparison.OrdinalIgnoreCase) < 0)
                return "";

            string directory = objectKey.Substring(0, objectKey.LastIndexOf('/'));
            string fileName = objectKey.Substring(objectKey.LastIndexOf('/') + 1);
            string thumbDirectory = directory.Replace("_high", "_thum");
            return thumbDirectory + "/" + Path.GetFileNameWithoutExtension(fileName) + ".png";
        }

        /// <summary>
        /// An empty name becomes "download", and each character invalid in file names becomes "_".
        /// </summary>
        private static string SafeFileName(string fileName)
        {
            fileName = string.IsNullOrEmpty(fileName) ? "download" : fileName;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }
            return fileName;
        }

        /// <summary>
        /// Per-call bundle of config, client and normalized prefix; Prefix is the start that every
        /// resolved key must share.
        /// </summary>
        private class StorageContext
        {
            public MinioStorageConfig Config;
            public MinioS3Client Client;
            public string Prefix;
        }
    }
}
