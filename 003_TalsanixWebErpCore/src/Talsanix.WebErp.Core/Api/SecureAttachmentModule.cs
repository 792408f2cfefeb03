/*
 * Controls downloads from the attachment root when the SecureAttachmentDownload setting is on. On
 * each request the module takes the app-relative path and checks that its first segment is the
 * configured root, or that root followed by "_" and digits. It then drops paths under a configured
 * public prefix, marks the request in Items and swaps in a SecureAttachmentHandler. The handler
 * factory makes the same decision for requests routed to it by handler mappings, and otherwise
 * returns a handler that serves the static file. The physical-path helpers check whether a mapped
 * file lies under the attachment root or a public folder of the request's own root.
 */
using System;
using System.IO;
using System.Web;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Api
{
    /// <summary>
    /// fileRoot 下载受控入口。默认关闭以保持当前站点兼容；开启后只拦截除公开目录外的附件路径。
    /// </summary>
    public class SecureAttachmentModule : IHttpModule
    {
        /// <summary>
        /// StructUtil.ToBoolean parses this setting, with "0" as the default, so the module stays
        /// inactive unless the setting turns it on.
        /// </summary>
        private const string EnableKey = "SecureAttachmentDownload";
        private const string PublicPrefixesKey = "SecureAttachmentPublicPrefixes";
        /// <summary>
        /// Relative entries are placed under the file root by NormalizePrefix. With root fileRoot,
        /// "tinymce/" becomes "/fileRoot/tinymce/".
        /// </summary>
        private const string DefaultPublicPrefixes = "tinymce/,Editor/,WebUpload/";
        /// <summary>
        /// Set to true only when this module remaps the handler. No code in this file reads it
        /// back.
        /// </summary>
        private const string RequestItemKey = "Talsanix.SecureAttachmentModule.Matched";

        public void Init(HttpApplication context)
        {
            // The handler set by RemapHandler during this event is used in place of the one the
            // configured handler mappings would choose.
            context.PostResolveRequestCache += OnPostResolveRequestCache;
        }

        public void Dispose()
        {
        }

        private static void OnPostResolveRequestCache(object sender, EventArgs e)
        {
            HttpApplication app = sender as HttpApplication;
            HttpContext context = app == null ? HttpContext.Current : app.Context;
            // When the setting is off or there is no context, the request goes on untouched.
            if (context == null || !IsEnabled())
            {
                return;
            }

            string requestPath = GetRequestPath(context);
            // Only paths that are inside an attachment root and match no public prefix are
            // intercepted.
            if (!IsAttachmentPath(requestPath) || IsPublicPath(requestPath))
            {
                return;
            }

            context.Items[RequestItemKey] = true;
            context.RemapHandler(new SecureAttachmentHandler(requestPath));
        }

        internal static bool IsEnabled()
        {
            return StructUtil.ToBoolean(WebConfigUtil.Get(EnableKey, "0"));
        }

        internal static string GetRequestPath(HttpContext context)
        {
            // For example, "~/fileRoot/a.pdf" becomes "/fileRoot/a.pdf". If the execution path is
            // empty, Request.Path is used instead. Backslashes are turned into slashes.
            string executionPath = context.Request.AppRelativeCurrentExecutionFilePath;
            if (!string.IsNullOrEmpty(executionPath) && executionPath.StartsWith("~/", StringComparison.Ordinal))
            {
                executionPath = "/" + executionPath.Substring(2);
            }
            if (string.IsNullOrEmpty(executionPath))
            {
                executionPath = context.Request.Path;
            }
            return (executionPath ?? "").Replace('\\', '/');
        }

        internal static bool IsAttachmentPath(string requestPath)
        {
            string rootName;
            return TryGetAttachmentRootName(requestPath, out rootName);
        }

        internal static bool IsPublicPath(string requestPath)
        {
            // An empty setting means no path is public. Entries are split on commas, empty entries
            // are dropped, and the first match decides.
            string publicPrefixes = WebConfigUtil.Get(PublicPrefixesKey, DefaultPublicPrefixes);
            if (string.IsNullOrEmpty(publicPrefixes))
            {
                return false;
            }

            string[] parts = publicPrefixes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (IsPublicPrefixMatch(requestPath, part))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The root is taken from the request when it is an attachment path, so "/fileRoot_2/x"
        /// maps "~/fileRoot_2/". Otherwise the configured root is used. Without a context or Server
        /// the root is empty and the result is false.
        /// </summary>
        internal static bool IsFileRootPhysicalPath(HttpContext context, string physicalPath)
        {
            string rootName;
            if (context == null || !TryGetAttachmentRootName(GetRequestPath(context), out rootName))
            {
                rootName = GetFileVPath();
            }

            string rootPath = context == null || context.Server == null
                ? ""
                : context.Server.MapPath("~/" + rootName + "/");
            return IsPhysicalPathUnder(physicalPath, rootPath);
        }

        /// <summary>
        /// The first prefix that matches decides the result. Its physical folder is built for the
        /// request's own root, so "tinymce/" on a request under fileRoot_3 is checked against
        /// "~/fileRoot_3/tinymce/".
        /// </summary>
        internal static bool IsPublicPhysicalPath(HttpContext context, string requestPath, string physicalPath)
        {
            string publicPrefixes = WebConfigUtil.Get(PublicPrefixesKey, DefaultPublicPrefixes);
            if (string.IsNullOrEmpty(publicPrefixes))
            {
                return false;
            }

            string[] parts = publicPrefixes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (!IsPublicPrefixMatch(requestPath, part))
                {
                    continue;
                }

                string rootPath = context == null || context.Server == null
                    ? ""
                    : context.Server.MapPath("~" + BuildPublicPathForRequestRoot(requestPath, part));
                return IsPhysicalPathUnder(physicalPath, rootPath);
            }
            return false;
        }

        private static bool IsPhysicalPathUnder(string physicalPath, string rootPath)
        {
            if (string.IsNullOrEmpty(physicalPath) || string.IsNullOrEmpty(rootPath))
            {
                return false;
            }

            try
            {
                // GetFullPath resolves ".." segments before the comparison. The added separator
                // stops "C:\site\fileRoot2\x" from counting as under "C:\site\fileRoot", and it
                // also means the root folder itself is not under itself.
                string fullPath = Path.GetFullPath(physicalPath);
                string fullRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception from GetFullPath, such as one caused by an invalid path, results
                // in false.
                return false;
            }
        }

        /// <summary>
        /// Examples: "~/Scripts" gives "/Scripts/", "/abs" gives "/abs/", "tinymce" gives
        /// "/fileRoot/tinymce/", and blank input gives "".
        /// </summary>
        private static string NormalizePrefix(string prefix)
        {
            prefix = (prefix ?? "").Trim().Replace('\\', '/');
            if (prefix.Length == 0)
            {
                return "";
            }

            if (prefix.StartsWith("~/", StringComparison.Ordinal))
            {
                prefix = "/" + prefix.Substring(2);
            }
            else if (!prefix.StartsWith("/", StringComparison.Ordinal))
            {
                prefix = "/" + GetFileVPath() + "/" + prefix.TrimStart('/');
            }

            if (!prefix.EndsWith("/", StringComparison.Ordinal))
            {
                prefix += "/";
            }
            return prefix;
        }

        private static bool IsPublicPrefixMatch(string requestPath, string configuredPrefix)
        {
            requestPath = (requestPath ?? "").Replace('\\', '/');
            string normalizedPrefix = NormalizePrefix(configuredPrefix);
            if (string.IsNullOrEmpty(normalizedPrefix))
            {
                return false;
            }

            // A direct prefix hit is tried first. Otherwise a prefix under the configured root is
            // tried again against the request's root, so "/fileRoot_3/tinymce/a.js" matches
            // "tinymce/" through "/fileRoot_3/" + "tinymce/".
            if (requestPath.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string rootPath;
            string relativePrefix;
            return TryGetAttachmentRootPath(requestPath, out rootPath) &&
                   TryGetPublicRelativePrefix(normalizedPrefix, out relativePrefix) &&
                   requestPath.StartsWith(rootPath + relativePrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildPublicPathForRequestRoot(string requestPath, string configuredPrefix)
        {
            string normalizedPrefix = NormalizePrefix(configuredPrefix);
            string rootPath;
            string relativePrefix;
            if (TryGetAttachmentRootPath(requestPath, out rootPath) &&
                TryGetPublicRelativePrefix(normalizedPrefix, out relativePrefix))
            {
                return rootPath + relativePrefix;
            }
            // Prefixes outside the configured root, or requests outside any attachment root, fall
            // back to the normalized prefix unchanged.
            return normalizedPrefix;
        }

        private static bool TryGetPublicRelativePrefix(string prefix, out string relativePrefix)
        {
            relativePrefix = "";
            string configuredRootPrefix = "/" + GetFileVPath() + "/";
            if (!prefix.StartsWith(configuredRootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // For "/fileRoot/tinymce/" this gives "tinymce/". A prefix equal to the root leaves an
            // empty remainder and returns false.
            relativePrefix = prefix.Substring(configuredRootPrefix.Length);
            return !string.IsNullOrEmpty(relativePrefix);
        }

        internal static bool TryGetAttachmentRootPath(string requestPath, out string rootPath)
        {
            rootPath = "";
            string rootName;
            if (!TryGetAttachmentRootName(requestPath, out rootName))
            {
                return false;
            }

            rootPath = "/" + rootName + "/";
            return true;
        }

        private static bool TryGetAttachmentRootName(string requestPath, out string rootName)
        {
            rootName = "";

            // The path is URL-decoded and stripped of leading slashes before its first segment is
            // taken, so "/fileRoot/a/b.pdf" yields "fileRoot". An empty path yields false.
            requestPath = HttpUtility.UrlDecode(requestPath ?? "") ?? "";
            requestPath = requestPath.Replace('\\', '/').TrimStart('/');
            string[] segments = requestPath.Split('/');
            if (segments.Length == 0 || string.IsNullOrEmpty(segments[0]))
            {
                return false;
            }
            if (!IsAttachmentRootName(segments[0]))
            {
                return false;
            }
            rootName = segments[0];
            return true;
        }

        private static bool IsAttachmentRootName(string rootName)
        {
            string configuredRoot = GetFileVPath();
            if (string.Equals(rootName, configuredRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // With root fileRoot, "FileRoot" and "fileRoot_12" are accepted. "fileRoot_",
            // "fileRoot_1a" and "fileRootX" are rejected.
            string sliceRootPrefix = configuredRoot + "_";
            if (!rootName.StartsWith(sliceRootPrefix, StringComparison.OrdinalIgnoreCase) ||
                rootName.Length == sliceRootPrefix.Length)
            {
                return false;
            }

            string suffix = rootName.Substring(sliceRootPrefix.Length);
            for (int i = 0; i < suffix.Length; i++)
            {
                if (!char.IsDigit(suffix[i]))
                {
                    return false;
                }
            }
            return true;
        }

        internal static string GetFileVPath()
        {
            string configured = WebConfigUtil.FileVPath;
            if (string.IsNullOrEmpty(configured))
            {
                // When no path is configured, "fileRoot" is used. Surrounding slashes are trimmed,
                // so "/files/" becomes "files".
                configured = "fileRoot";
            }

            return configured.Trim('/').Replace('\\', '/');
        }
    }

    /// <summary>
    /// 当 Web 配置把 fileRoot 映射到 HttpForbiddenHandler 时，将配置改为本工厂；非拦截路径仍回退到 IIS 静态文件处理。
    /// </summary>
    public class SecureAttachmentHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            string requestPath = SecureAttachmentModule.GetRequestPath(context);
            // This repeats the module's test, so either entry point intercepts the same paths.
            if (SecureAttachmentModule.IsEnabled() &&
                SecureAttachmentModule.IsAttachmentPath(requestPath) &&
                !SecureAttachmentModule.IsPublicPath(requestPath))
            {
                return new SecureAttachmentHandler(requestPath);
            }
            // Paths that are not intercepted still get a new handler that writes the static file.
            // ReleaseHandler does nothing.
            return new SecureAttachmentStaticHandler();
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }

    public class SecureAttachmentStaticHandler : IHttpHandler
    {
        public bool IsReusable
        {
            // Not reusable, so ASP.NET creates a new instance for each request.
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            SecureAttachmentHandler.WriteStaticFile(context);
        }
    }
}
