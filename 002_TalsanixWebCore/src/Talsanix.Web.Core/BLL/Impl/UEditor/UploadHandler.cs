/*
 * Saves a UEditor upload under the site root. The data comes from a form file or, for base64
 * configs, from a text field. It is checked for emptiness, extension and size in that order. The
 * result state, url, title and original name are then written back as JSON.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.BLL.Impl.UEditor
{
    /// <summary>
    /// 上传 (uploadimage/uploadfile/uploadvideo 为表单文件, uploadscrawl 为 base64 文本):
    /// 检查扩展名与大小后按 PathFormat 存到网站目录下, 返回 state (成功为 SUCCESS)、url、title、original
    /// </summary>
    public class UploadHandler : Handler
    {
        /// <summary>
        /// Shared across requests, so every use is locked in FormatPath.
        /// </summary>
        private static readonly Random rand = new Random();

        public UploadConfig UploadConfig { get; private set; }

        public UploadHandler(HttpContext context, UploadConfig config) : base(context)
        {
            UploadConfig = config;
        }

        public override void Process()
        {
            var result = new Hashtable();
            byte[] data;
            string originalName;
            if (UploadConfig.Base64)
            {
                originalName = UploadConfig.Base64Filename;
                try
                {
                    // Invalid base64 falls to null and is reported as "no file received".
                    data = Convert.FromBase64String(Request[UploadConfig.UploadFieldName] ?? "");
                }
                catch (FormatException)
                {
                    data = null;
                }
            }
            else
            {
                var file = Request.Files[UploadConfig.UploadFieldName];
                originalName = file == null ? "" : Path.GetFileName(file.FileName);
                // Reads exactly ContentLength bytes from the posted stream.
                data = file == null ? null : new BinaryReader(file.InputStream).ReadBytes(file.ContentLength);
            }
            result["original"] = originalName;

            // The extension comes from the original name, so for base64 uploads it comes from
            // Base64Filename.
            var ext = Path.GetExtension(originalName ?? "").ToLower();
            if (data == null || data.Length == 0)
            {
                result["state"] = "没有收到上传的文件";
            }
            else if (!UploadConfig.AllowExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            {
                result["state"] = "不允许的文件格式";
            }
            else if (data.Length > UploadConfig.SizeLimit)
            {
                result["state"] = "文件大小超出限制";
            }
            else
            {
                // The extension is appended after formatting, so PathFormat must not contain one.
                var savePath = FormatPath(originalName, UploadConfig.PathFormat) + ext;
                var localPath = Path.Combine(WebConfigUtil.ServerPath, savePath.TrimStart('/'));
                try
                {
                    // Missing folders in the formatted path are created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                    File.WriteAllBytes(localPath, data);
                    result["state"] = "SUCCESS";
                    result["url"] = savePath;
                    result["title"] = Path.GetFileName(savePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    result["state"] = "文件保存失败:" + ex.Message;
                }
            }
            WriteJson(result);
        }

        /// <summary>
        /// 按格式生成保存路径: {filename} 原文件名, {rand:n} n位随机数, {time} 毫秒时间戳, {yyyy}{yy}{mm}{dd}{hh}{ii}{ss} 日期时间
        /// </summary>
        private static string FormatPath(string originalName, string pathFormat)
        {
            var now = DateTime.Now;
            // Characters not allowed in file names are replaced with "_" before {filename} is
            // substituted.
            var name = Regex.Replace(Path.GetFileNameWithoutExtension(originalName), @"[\\/:*?""<>|]", "_");
            var path = Regex.Replace(pathFormat, @"\{rand:(\d+)\}", m =>
            {
                // Digits are capped at 9 because 10^10 overflows int. For example, {rand:6} yields
                // a number from 100000 to 999999.
                var n = Math.Min(int.Parse(m.Groups[1].Value), 9);
                lock (rand) return rand.Next((int)Math.Pow(10, n - 1), (int)Math.Pow(10, n)).ToString();
            });
            // {mm} is the month and {ii} the minute. {time} is UTC milliseconds while the date
            // parts use local time.
            return path.Replace("{filename}", name)
                .Replace("{time}", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString())
                .Replace("{yyyy}", now.ToString("yyyy"))
                .Replace("{yy}", now.ToString("yy"))
                .Replace("{mm}", now.ToString("MM"))
                .Replace("{dd}", now.ToString("dd"))
                .Replace("{hh}", now.ToString("HH"))
                .Replace("{ii}", now.ToString("mm"))
                .Replace("{ss}", now.ToString("ss"));
        }
    }
}
