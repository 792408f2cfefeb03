using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Talsanix.WebErp.Core.Util
{
    /// <summary>
    /// 压缩工具
    /// </summary>
    public static class ZipUtil
    {
        /// <summary>
        /// 把多个文件压缩成一个zip(包内只保留文件名，重名时加序号)
        /// </summary>
        /// <param name="files">文件物理路径，分号分隔</param>
        /// <param name="zipPath">zip文件物理路径</param>
        /// <param name="password">压缩密码，为空不加密</param>
        public static void GoZip(string files, string zipPath, string password)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ZipOutputStream(File.Create(zipPath)))
            {
                zip.SetLevel(6);
                if (!string.IsNullOrEmpty(password)) zip.Password = password;
                foreach (var file in (files ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!File.Exists(file)) continue;
                    string name = Path.GetFileName(file);
                    for (int i = 1; !names.Add(name); i++)
                        name = Path.GetFileNameWithoutExtension(file) + "(" + i + ")" + Path.GetExtension(file);
                    zip.PutNextEntry(new ZipEntry(name) { DateTime = File.GetLastWriteTime(file) });
                    using (var fs = File.OpenRead(file))
                    {
                        fs.CopyTo(zip);
                    }
                    zip.CloseEntry();
                }
            }
        }
    }
}
