/*
 * Reads application settings and derives web paths for the running ASP.NET site. Static fields
 * take their appSettings values once, when the type is initialized, some with built-in defaults.
 * FilePath, ServerPath and FileDomian are computed lazily and cached in static fields.
 * GetViewDocHtmlPath maps an uploaded file's path to the physical path of its converted preview,
 * and GetViewDocPreviewArtifactPaths widens that into the preview files and folder to consider
 * when the upload is deleted. Several members read HttpContext.Current and so need a current
 * request.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;

namespace Talsanix.Web.Core.Util
{
    public class WebConfigUtil
    {
        /// <summary>
        /// These appSettings values are read once, at type initialization, so a later configuration
        /// change has no effect while the app domain keeps running.
        /// </summary>
        public static readonly string language = System.Configuration.ConfigurationManager.AppSettings["Language"] ?? LanguageUtil._defaultLanguage;//使用语言
        public static readonly string APPName = System.Configuration.ConfigurationManager.AppSettings["appname"];
        public static readonly string JPAppKey = System.Configuration.ConfigurationManager.AppSettings["jpappkey"];
        public static readonly string JPSecret = System.Configuration.ConfigurationManager.AppSettings["jpsecret"];
        public static readonly string SysTabAppCacheName = "SysTabAppCache";
        public static readonly string Session_Purview = "Session_Purview";
        public static string Session_LoginUsersSessionName = "Session_LoginUsersSessionName";
        /// <summary>
        /// These expression-bodied properties return the same literal on every read and cannot be
        /// reassigned, unlike the settable Session_LoginUsersSessionName field.
        /// </summary>
        public static string Session_Users => "Session_Users";//注册用户
        public static string Session_LoginUser => "Session_LoginUsers";
        public static readonly string Session_ConStr = "Session_ConStr";
        public static readonly string Session_Request = "Session_Request";
        public static readonly string weburl_bs_web = "";
        public static string PubModelImgPath = System.Configuration.ConfigurationManager.AppSettings["updImgPath"] ?? "WebUpload/Image/{0}/{1}/";
        public static string PubModelFilePath = System.Configuration.ConfigurationManager.AppSettings["updFilePath"] ?? "WebUpload/{0}/{1}/{2}/";
        public static string PubModelAccFilePath = System.Configuration.ConfigurationManager.AppSettings["updAccFilePath"] ?? "WebUpload/Attachment/{0}/{1}/{2}/";//模块附件目录: 模块编号/记录值/文件编号
        public static readonly string SMSUserName = System.Configuration.ConfigurationManager.AppSettings["SMSUserName"];
        public static readonly string SMSPwd = System.Configuration.ConfigurationManager.AppSettings["SMSPwd"];
        public static string FileVPath = System.Configuration.ConfigurationManager.AppSettings["fileVPath"] ?? "fileRoot";
        private static string _cfgFilePath;
        private static string _filePath;
        /// <summary>
        /// Public, so it can be assigned directly, and ServerPath then returns any non-empty value
        /// set here without asking HttpRuntime.
        /// </summary>
        public static string _serverPath;
        private static string _fileDomian;


        public static string CfgFilePath
        {
            get { return _cfgFilePath; }
            set { _cfgFilePath = value; }
        }

        public static string FilePath
        {
            get
            {
                // A missing leading "/" is added, so "fileRoot" is mapped as "/fileRoot" from the
                // site root. The first result stays cached for the life of the app domain.
                if (string.IsNullOrEmpty(_filePath))
                    _filePath = HttpContext.Current.Server.MapPath(FileVPath.StartsWith("/") ? FileVPath : "/" + FileVPath);
                return _filePath;
            }
        }

        public static string ServerPath
        {
            get
            {
				if (!string.IsNullOrEmpty(_serverPath))
					return _serverPath;

				// Trailing separators are trimmed so callers can append a separator and a name
				// without doubling it, for example "C:\site\" becomes "C:\site". Throws
				// InvalidOperationException when the runtime reports no physical root.
				var webRootPath = HttpRuntime.AppDomainAppPath;
				if (string.IsNullOrWhiteSpace(webRootPath))
				{
					throw new System.InvalidOperationException("无法获取当前 Web 应用的物理根目录。");
				}

				_serverPath = webRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				return _serverPath;
            }
        }

        public static string WebUrl
        {
            get
            {
                if (HttpContext.Current.Request != null && HttpContext.Current.Request.Url != null)
                {
                    return $"{HttpContext.Current.Request.Url.Scheme}://{HttpContext.Current.Request.Url.Authority}";
                }
                return "";
            }
        }
        /// <summary>
        /// 预览html路径
        /// </summary>
        /// <param name="filePath">文件路劲</param>
        /// <param name="vHtmlPath">返回的html路径</param>
        /// <returns></returns>
        public static string GetViewDocHtmlPath(string filePath, out string vHtmlPath)
        {
            // FileVPath is used as a case-insensitive regex pattern. With FileVPath "fileRoot",
            // "/fileRoot/mod/a.docx" becomes "/DocHtml/mod/a.docx". The last segment "a.docx"
            // loses its dots to give "adocx", so the result is "/DocHtml/mod/adocx.html". Replace
            // changes every occurrence of the file name in the path, not only the last segment.
            // vHtmlPath keeps the part starting at the character before "DocHtml", so a path that
            // begins with "DocHtml" is kept whole.
            var vpath = new Regex(FileVPath, RegexOptions.IgnoreCase).Replace(filePath, "DocHtml");
            var fileName = vpath.Split('/').Last();//带有.docx后缀的文件名
            var vfileName = fileName.Replace(".", "");//去掉后缀中“.”
            vpath = vpath.Replace(fileName, vfileName);
            vpath += ".html";
            vHtmlPath = (vpath.IndexOf("DocHtml") > 0 ? vpath.Substring(vpath.IndexOf("DocHtml") - 1) : vpath).Replace("\\", "/");

            // Unless AttcViewType is "html" or "img" in any case, the target is a PDF. An unset
            // setting reads as "", so PDF is the default.
            var viewType = WebConfigUtil.Get("AttcViewType", "").ToLower();
            if (viewType != "html" && viewType != "img")
            {
                vHtmlPath = vHtmlPath.Replace(".html", ".pdf");
            }

            return HttpContext.Current.Request.PhysicalApplicationPath + vHtmlPath;
        }

        /// <summary>
        /// 获取文档预览转换产物路径，用于文件删除时判断是否仍被其他记录引用。
        /// </summary>
        public static string[] GetViewDocPreviewArtifactPaths(string filePath)
        {
            var paths = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(filePath))
            {
                return paths.ToArray();
            }

            // The result of GetViewDocHtmlPath is a physical path under PhysicalApplicationPath,
            // so every entry here is physical too.
            var htmlPath = GetViewDocHtmlPath(filePath, out _);
            AddPreviewArtifactPath(paths, htmlPath);

            var extension = Path.GetExtension(htmlPath);
            var baseHtmlPath = string.IsNullOrEmpty(extension)
                ? htmlPath
                : htmlPath.Substring(0, htmlPath.Length - extension.Length);

            // The .pdf, .html and _imgs names are all added whatever the view mode is. The
            // case-insensitive Distinct then drops the repeat of the first entry, so in PDF mode
            // four adds give three paths.
            AddPreviewArtifactPath(paths, $"{baseHtmlPath}.pdf");
            AddPreviewArtifactPath(paths, $"{baseHtmlPath}.html");
            AddPreviewArtifactPath(paths, $"{baseHtmlPath}_imgs");

            return paths.Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static void AddPreviewArtifactPath(System.Collections.Generic.List<string> paths, string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                paths.Add(path);
            }
        }

        /// <summary>
        /// 文件服务器域名
        /// </summary>
        public static string FileDomian
        {
            get
            {
                // A configured fileDomain wins. Otherwise the domain of the current request, from
                // WebUtil, is cached, so the first request that reads it fixes the value for all
                // later ones. An empty result is not cached and is looked up again next time.
                if (string.IsNullOrEmpty(_fileDomian))
                    _fileDomian = ConfigurationManager.AppSettings["fileDomain"];
                if (string.IsNullOrEmpty(_fileDomian))
                    _fileDomian = WebUtil.GetRequestDomain();
                return _fileDomian;
            }
        }


        public static string Get(string key, string defaultVal = "")
        {
            // Only a missing key falls back to defaultVal. A key that is present with an empty
            // value returns "".
            return ConfigurationManager.AppSettings[key] ?? defaultVal;
        }
    }
}
