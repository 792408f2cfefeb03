/*
 * Stores, locates, moves and deletes attachment files under a root directory, and post-processes
 * images and videos. Both save methods reject forbidden extensions, build the physical and web
 * paths with GetFileSavePath, and check the path length and root containment. They then write the
 * file and run ToThumImg; the chunked save also runs ConvertVideo. DeleteFile and MoveTo accept
 * physical, web or relative paths, resolve them with ToAbsPath, and recheck containment with
 * IsPathInRoot before touching disk. Images saved for thumbnails go to a "xxx_high" folder, and
 * their PNG thumbnails go to the sibling "xxx_thum". No mutable state is shared; only constants
 * and WebConfigUtil settings are read.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 附件文件工具: 保存路径、保存(整块/分块)、移动、删除、缩略图、视频转码、路径校验
    /// 相对目录都相对于附件根目录 (absBasePath, 为空时 WebConfigUtil.FilePath), Web 路径为 /{FileVPath}/相对目录/文件名
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// 文件保存信息
        /// </summary>
        [Serializable]
        public class PathInfo
        {
            /// <summary>物理路径</summary>
            public string SavePath { get; set; }
            /// <summary>
            /// The client-side file name as uploaded.
            /// </summary>
            public string OldFileName { get; set; }
            public string FileName { get; set; }
            /// <summary>带域名的 Web 路径</summary>
            public string WebPath { get; set; }
            /// <summary>站内 Web 路径</summary>
            public string WebRelPath { get; set; }
            /// <summary>
            /// Both save methods set it to the same value as WebRelPath.
            /// </summary>
            public string RelativePath { get; set; }
            public string UserName { get; set; }
            public string ModuleId { get; set; }
            public string IdValue { get; set; }
            public string SpecNo { get; set; }
            /// <summary>
            /// Set only by the chunked save, to the full expected file size.
            /// </summary>
            public long TotSize { get; set; }
            public string StepCode { get; set; }
            /// <summary>附件记录的 id (登记附件后回填)</summary>
            public string fileId { get; set; }
            /// <summary>附件所属记录的数据 (供上传事件使用)</summary>
            public Hashtable Datas { get; set; }
        }

        /// <summary>
        /// 不允许上传的扩展名 (可执行文件与服务端脚本)
        /// </summary>
        private static readonly string[] ForbidTypes = { "exe", "bat", "cmd", "com", "msi", "dll", "vbs", "ps1", "sh", "asp", "aspx", "ashx", "asmx", "asa", "cer", "cdx", "php", "jsp", "cshtml", "config" };

        /// <summary>保存路径长度上限 (Windows 路径上限260, 给预览文件留余量)</summary>
        private const int MaxSavePathLength = 240;

        /// <summary>缩略图宽度</summary>
        private const int ThumWidth = 800;

        /// <summary>
        /// Formats that ConvertVideo turns into mp4. mp4 is not listed, so mp4 files are never
        /// converted.
        /// </summary>
        private static readonly string[] VideoTypes = { "avi", "mov", "wmv", "flv", "mkv", "3gp", "mpeg", "mpg", "rmvb" };

        /// <summary>
        /// An empty or null base path means the configured default root.
        /// </summary>
        private static string Root(string absBasePath)
        {
            return string.IsNullOrEmpty(absBasePath) ? WebConfigUtil.FilePath : absBasePath;
        }

        /// <summary>
        /// 扩展名(不带点)是否允许上传
        /// </summary>
        public static bool CheckFileType(string ext)
        {
            // Normalizes before the lookup, so ".PNG " becomes "png". An empty extension is
            // rejected.
            ext = (ext ?? "").ToLower().Trim().Trim('.');
            return ext.Length > 0 && !ForbidTypes.Contains(ext);
        }

        /// <summary>
        /// 文件保存的物理路径, 同时给出站内 Web 路径与带域名的 Web 路径
        /// </summary>
        /// <param name="relDir">相对附件根目录的目录</param>
        /// <param name="subDir">其下的子目录(可空)</param>
        /// <param name="appDomain">文件访问域名</param>
        /// <param name="absBasePath">附件根目录(空为 WebConfigUtil.FilePath)</param>
        /// <param name="fileName">文件名, 去掉其中的目录部分</param>
        public static string GetFileSavePath(string relDir, string subDir, string appDomain, string absBasePath, ref string fileName, out string webRelPath, out string webPath)
        {
            // Backslashes are turned into "/" first so that GetFileName strips directory parts on
            // any platform. For example, "..\x\a.png" becomes "a.png".
            fileName = Path.GetFileName((fileName ?? "").Replace("\\", "/"));
            // Joins the non-empty parts with their slashes trimmed. For example, relDir
            // "/att/img/", no subDir and file "a b.png" give "att/img/a b.png".
            var rel = string.Join("/", new[] { relDir, subDir, fileName }.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Replace("\\", "/").Trim('/')));
            // With FileVPath "files", this gives "/files/att/img/a b.png".
            webRelPath = "/" + WebConfigUtil.FileVPath.Trim('/') + "/" + rel;
            // Segments are encoded with spaces as %20 and the slashes kept, so the result ends in
            // "/files/att/img/a%20b.png".
            webPath = (appDomain ?? "").TrimEnd('/') + UrlEncode(webRelPath, false, true);
            return Path.Combine(Root(absBasePath), rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// 保存路径长度是否在 Windows 路径上限内 (预览文件放在 DocHtml 下, 留出余量)
        /// </summary>
        public static bool CheckSaveViewFolderLength(string savePath, out string msg)
        {
            msg = "";
            int max = MaxSavePathLength;
            // For example, a 241-character path is rejected.
            if ((savePath ?? "").Length > max)
            {
                msg = string.Format("文件路径过长({0}个字符),请缩短目录或文件名,上限{1}个字符！", savePath.Length, max);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 路径是否在根目录内
        /// </summary>
        public static bool IsPathInRoot(string path, string root)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return false;
            // GetFullPath resolves ".." first, so a path that climbs out of the root is caught.
            // The separator check stops a root "D:\att" from matching "D:\att2\x".
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var r = Path.GetFullPath(root).TrimEnd('\\', '/');
            // Matching ignores case on Windows-style file systems.
            var cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.Equals(r, cmp) || full.StartsWith(r + Path.DirectorySeparatorChar, cmp);
        }

        /// <summary>
        /// 是否可以访问该文件: 在附件根目录内, 且不是禁止的文件类型
        /// </summary>
        public static bool CheckFileAuthory(string path, string absBasePath)
        {
            if (!IsPathInRoot(path, Root(absBasePath))) return false;
            var ext = Path.GetExtension(path);
            // Files with no extension are allowed.
            return string.IsNullOrEmpty(ext) || CheckFileType(ext);
        }

        /// <summary>
        /// Web 路径(或相对路径)转为附件根目录下的物理路径; relPath 返回相对根目录的 Web 形式路径(/开头)
        /// </summary>
        public static string ToAbsPath(string url, string absBasePath, out string relPath)
        {
            var root = Path.GetFullPath(Root(absBasePath));
            // The path is URL-decoded and its separators normalized. A full URL is reduced to its
            // decoded path part.
            var path = HttpUtility.UrlDecode(url ?? "").Replace("\\", "/");
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out var uri))
                path = HttpUtility.UrlDecode(uri.AbsolutePath);
            // Anything after "?" is dropped.
            path = path.Split('?')[0];
            // A physical path that is already inside the root is used as it is. relPath becomes
            // its part below the root.
            if (Path.IsPathRooted(path) && IsPathInRoot(path, root))
            {
                relPath = "/" + Path.GetFullPath(path).Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/').Replace("\\", "/");
                return Path.GetFullPath(path);
            }
            // Otherwise a leading "/{FileVPath}/" is stripped and the rest is placed under the
            // root. With FileVPath "files", "/files/att/a.png" gives "root\att\a.png" and relPath
            // "/att/a.png". The result can still lie outside the root, which is why callers check
            // again.
            var vroot = "/" + WebConfigUtil.FileVPath.Trim('/') + "/";
            if (path.StartsWith(vroot, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(vroot.Length);
            relPath = "/" + path.TrimStart('/');
            return Path.GetFullPath(Path.Combine(root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// 路径按段做 URL 编码
        /// </summary>
        /// <param name="spaceToPlus">空格是否编为 +</param>
        /// <param name="keepSlash">是否保留路径分隔符 /</param>
        public static string UrlEncode(this string str, bool spaceToPlus, bool keepSlash)
        {
            if (string.IsNullOrEmpty(str)) return str;
            // HttpUtility.UrlEncode turns a space into "+", and EscapeDataString turns it into
            // "%20".
            Func<string, string> enc = s => spaceToPlus ? HttpUtility.UrlEncode(s) : Uri.EscapeDataString(s);
            if (!keepSlash) return enc(str);
            int idx = str.IndexOf("://", StringComparison.Ordinal);
            string head = "";
            if (idx > 0)
            {
                int p = str.IndexOf('/', idx + 3);
                head = p < 0 ? str : str.Substring(0, p);
                str = p < 0 ? "" : str.Substring(p);
            }
            // Empty segments stay empty, so leading and doubled slashes survive.
            return head + string.Join("/", str.Split('/').Select(s => s.Length == 0 ? s : enc(s)));
        }

        /// <summary>
        /// 相对目录下是否已有该文件: other=1 为已存在
        /// </summary>
        public static BaseResponse CheckExistsFile(string relDir, string fileName)
        {
            // Always uses the default root, and only the last component of fileName.
            var path = Path.Combine(WebConfigUtil.FilePath, (relDir ?? "").Replace('/', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar), Path.GetFileName(fileName ?? ""));
            var exists = File.Exists(path);
            // other is 1 when the file exists, with the overwrite-confirm text, and 0 otherwise.
            return new BaseResponse(true, exists ? LanguageUtil.FileExistCover : "") { other = exists ? 1 : 0 };
        }

        /// <summary>
        /// 目录中不重名的文件名: 名称(序号).扩展名, 序号从 index 起
        /// </summary>
        public static string CreateAttcFileName(string fullDir, string fileName, int index)
        {
            // For example, if "a.png" exists and index is 1, the result is "a(1).png", or
            // "a(2).png" if that is taken too.
            if (!File.Exists(Path.Combine(fullDir, fileName))) return fileName;
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            string newName;
            while (File.Exists(Path.Combine(fullDir, newName = string.Format("{0}({1}){2}", name, index, ext)))) index++;
            return newName;
        }

        /// <summary>
        /// 图片处理: 按 EXIF 方向摆正; toThum 时原图在 xxx_high 目录, 在 xxx_thum 目录生成宽 ThumWidth 的 png 缩略图;
        /// compress 时把图片按 JPEG 重新压缩; wait 为否时在后台处理
        /// </summary>
        public static void ToThumImg(string savePath, bool toThum, bool compress, bool wait)
        {
            // Files that are not images are left untouched.
            if (!ImageUtil.IsImg(savePath)) return;
            Action work = () =>
            {
                try
                {
                    // The orientation is fixed first, so the thumbnail and the compressed copy are
                    // already the right way up.
                    ImageUtil.TranslateImageByTag(savePath);
                    var dir = Path.GetDirectoryName(savePath);
                    if (toThum && dir.EndsWith("_high"))
                    {
                        //缩略图: 原图目录 xxx_high 旁的 xxx_thum/同名.png (附件存储与删除按此查找)
                        var target = Path.Combine(dir.Substring(0, dir.Length - 5) + "_thum", Path.GetFileNameWithoutExtension(savePath) + ".png");
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Width 800 with a height cap of 100000.
                        using (var bmp = ImageUtil.ReSize(savePath, ThumWidth, 100000))
                        {
                            bmp.Format(target, ImageFormat.Png);
                        }
                    }
                    else if (compress)
                    {
                        // Written to a temporary file and copied back, so the source bitmap is
                        // closed before its file is overwritten. The original file name and
                        // extension are kept even though the content is now JPEG.
                        var temp = savePath + ".temp";
                        using (var bmp = new System.Drawing.Bitmap(savePath))
                        {
                            bmp.Format(temp, ImageFormat.Jpeg);
                        }
                        File.Copy(temp, savePath, true);
                        File.Delete(temp);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged. The caller is not told.
                    LoggerHandler.Error(typeof(FileUtil), "图片处理失败:" + savePath, ex);
                }
            };
            // Both save methods pass true, so the processing finishes before they return.
            if (wait) work();
            else Task.Run(work);
        }

        /// <summary>
        /// 浏览器不能直接播放的视频用 ffmpeg (appSettings ffmpeg, 缺省为 PATH 中的 ffmpeg) 转为 mp4,
        /// 成功时返回新路径并改 fileName, 否则返回原路径
        /// </summary>
        public static string ConvertVideo(string savePath, string extension, ref string fileName)
        {
            if (!VideoTypes.Contains((extension ?? "").ToLower().Trim('.'))) return savePath;
            var target = Path.ChangeExtension(savePath, ".mp4");
            try
            {
                // The ffmpeg path comes from the "ffmpeg" setting, with "ffmpeg" as the default.
                // -y overwrites an existing mp4, and the streams are encoded as H.264 video and
                // AAC audio.
                var psi = new ProcessStartInfo(WebConfigUtil.Get("ffmpeg", "ffmpeg"), string.Format("-y -i \"{0}\" -c:v libx264 -c:a aac \"{1}\"", savePath, target))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    // stderr is drained before waiting, so a full pipe cannot block ffmpeg and
                    // hang WaitForExit.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // A non-zero exit code or a missing output file keeps the original file and
                    // path.
                    if (p.ExitCode != 0 || !File.Exists(target)) return savePath;
                }
                // The source is deleted only after a successful conversion, and the caller's file
                // name is changed to .mp4.
                File.Delete(savePath);
                fileName = Path.ChangeExtension(fileName, ".mp4");
                return target;
            }
            catch (Exception ex)
            {
                LoggerHandler.Error(typeof(FileUtil), "视频转码失败:" + savePath, ex);
                return savePath;
            }
        }

        /// <summary>
        /// 删除空目录 (含其下的空子目录)
        /// </summary>
        public static void DeleteEmptyDir(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // Subfolders are cleaned first, so a parent whose children were all removed is empty
            // and can be deleted too.
            foreach (var sub in Directory.GetDirectories(dir)) DeleteEmptyDir(sub);
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }

        /// <summary>
        /// 删除根目录下满足条件的子目录(连同内容)
        /// </summary>
        public static void DeleteFloder(string root, Func<DirectoryInfo, bool> where)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            // Deletes all matching subfolders at any depth, longest paths first, so nested matches
            // go before their parents.
            foreach (var dir in new DirectoryInfo(root).GetDirectories("*", SearchOption.AllDirectories).Where(where).OrderByDescending(d => d.FullName.Length))
            {
                if (dir.Exists) dir.Delete(true);
            }
        }

        /// <summary>
        /// 删除附件根目录内的文件 (路径可为物理路径、Web 路径或相对路径)
        /// </summary>
        public static BaseResponse DeleteFile(string path, string absBasePath)
        {
            string rel;
            var full = ToAbsPath(path, absBasePath, out rel);
            // A resolved path outside the root is refused.
            if (!IsPathInRoot(full, Root(absBasePath)))
                return new BaseResponse(false, LanguageUtil.NoAuthory);
            if (!File.Exists(full))
                return new BaseResponse(true, "") { data = 0 };
            File.Delete(full);
            return new BaseResponse(true, LanguageUtil.Success) { data = 1 };
        }

        /// <summary>
        /// 把文件(物理/Web/相对路径)移到附件根目录下的 relDir/newName; 目标已存在且不覆盖时 data=9
        /// 成功时 data 为新的站内 Web 路径
        /// </summary>
        public static BaseResponse MoveTo(string srcPath, string relDir, string newName, string absBasePath, bool cover = false)
        {
            string rel;
            // The source is resolved and must lie inside the root and exist.
            var src = ToAbsPath(srcPath, absBasePath, out rel);
            if (!IsPathInRoot(src, Root(absBasePath)))
                return new BaseResponse(false, LanguageUtil.NoAuthory);
            if (!File.Exists(src))
                return new BaseResponse(false, LanguageUtil.LoadFailed + ":" + Path.GetFileName(src));
            string webRelPath, webPath;
            // newName is reduced to a bare file name, and the target is built under relDir.
            var target = GetFileSavePath(relDir, null, "", absBasePath, ref newName, out webRelPath, out webPath);
            if (!CheckFileAuthory(target, Root(absBasePath)))
                return new BaseResponse(false, LanguageUtil.NoAuthory);
            // Moving a file onto itself reports success without touching the disk.
            if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(target), Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return new BaseResponse(true, "") { data = webRelPath };
            if (File.Exists(target))
            {
                // Without cover, an existing target is left alone and data 9 is returned. With
                // cover, it is deleted and replaced.
                if (!cover) return new BaseResponse(false, LanguageUtil.FileExistCover) { data = 9 };
                File.Delete(target);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Move(src, target);
            return new BaseResponse(true, "") { data = webRelPath };
        }

        /// <summary>
        /// 保存表单上传的文件到 relDir; fileName 为空时用 Guid 命名 (保留扩展名)
        /// </summary>
        public static BaseResponse SaveFile(HttpPostedFile file, string relDir, string fileName, string appDomain, bool toThum)
        {
            var ext = Path.GetExtension(file.FileName);
            if (!CheckFileType(ext)) return new BaseResponse(false, LanguageUtil.NoAuthory + ":" + ext);
            // With no name given, the file is saved as a 32-character GUID in "N" format plus the
            // uploaded extension.
            var name = string.IsNullOrEmpty(fileName) ? Guid.NewGuid().ToString("N") + ext : fileName;
            var oldName = Path.GetFileName(file.FileName);
            // When thumbnails are wanted, images go to a "_high" folder, for example "att/img"
            // becomes "att/img_high/".
            var dir = ImageUtil.IsImg(name) && toThum ? relDir.TrimEnd('/') + "_high/" : relDir;
            string webRelPath, webPath;
            // A null base path means files are always saved under the default root.
            var savePath = GetFileSavePath(dir, null, appDomain, null, ref name, out webRelPath, out webPath);
            string msg;
            if (!CheckSaveViewFolderLength(savePath, out msg)) return new BaseResponse(false, msg);
            if (!CheckFileAuthory(savePath, Root(null))) return new BaseResponse(false, LanguageUtil.NoAuthory);
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            file.SaveAs(savePath);
            // The ComprAttImg setting turns on JPEG recompression.
            ToThumImg(savePath, toThum, WebConfigUtil.Get("ComprAttImg", "").ToBoolean(), true);
            return new BaseResponse(true, "")
            {
                data = new PathInfo { SavePath = savePath, OldFileName = oldName, FileName = name, WebPath = webPath, WebRelPath = webRelPath, RelativePath = webRelPath }
            };
        }

        /// <summary>
        /// 分块保存: 把 buffer 写到文件的 position 处; 写完 (position+长度>=totSize) 后做图片/视频处理
        /// comfirm 为0且文件已存在(从头上传)时返回 data=9 由前台确认覆盖
        /// </summary>
        public static BaseResponse SaveFile(byte[] buffer, long position, long totSize, string relDir, string fileName, string appDomain, bool toThum, int comfirm, string absBasePath)
        {
            var ext = Path.GetExtension(fileName ?? "");
            if (!CheckFileType(ext)) return new BaseResponse(false, LanguageUtil.NoAuthory + ":" + ext);
            var oldName = fileName;
            var dir = ImageUtil.IsImg(fileName) && toThum ? relDir.TrimEnd('/') + "_high/" : relDir;
            string webRelPath, webPath;
            // fileName is reduced to its bare name here, and that name is saved in the returned
            // info.
            var savePath = GetFileSavePath(dir, null, appDomain, absBasePath, ref fileName, out webRelPath, out webPath);
            string msg;
            if (!CheckSaveViewFolderLength(savePath, out msg)) return new BaseResponse(false, msg);
            if (!CheckFileAuthory(savePath, Root(absBasePath))) return new BaseResponse(false, LanguageUtil.NoAuthory);
            // The overwrite check runs only for the first chunk. A confirmed overwrite deletes the
            // old file, so no leftover bytes remain past the new content.
            if (position == 0 && File.Exists(savePath))
            {
                if (comfirm == 0) return new BaseResponse(false, LanguageUtil.FileExistCover) { data = 9 };
                File.Delete(savePath);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            // OpenOrCreate does not truncate the file, so each chunk can be written at its own
            // offset in any order.
            using (var fs = new FileStream(savePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                fs.Seek(position, SeekOrigin.Begin);
                fs.Write(buffer, 0, buffer.Length);
            }
            var info = new PathInfo { SavePath = savePath, OldFileName = oldName, FileName = fileName, WebPath = webPath, WebRelPath = webRelPath, RelativePath = webRelPath, TotSize = totSize };
            // The last chunk is the one that reaches totSize. For example, an 8 MB offset with a 2
            // MB chunk reaches a 10 MB total and triggers the image and video processing.
            if (position + buffer.Length >= totSize)
            {
                ToThumImg(savePath, toThum, WebConfigUtil.Get("ComprAttImg", "").ToBoolean(), true);
                var newName = fileName;
                info.SavePath = ConvertVideo(savePath, ext, ref newName);
                if (newName != fileName)
                {
                    // After a conversion to mp4, the web paths are rebuilt in the same folder for
                    // the new name.
                    GetFileSavePath(dir, null, appDomain, absBasePath, ref newName, out webRelPath, out webPath);
                    info.FileName = newName;
                    info.WebPath = webPath;
                    info.WebRelPath = info.RelativePath = webRelPath;
                }
            }
            return new BaseResponse(true, "") { data = info };
        }
    }
}
