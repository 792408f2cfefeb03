/*
 * Lists files for UEditor's browse dialogs, paged by the start and size request parameters.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.BLL.Impl.UEditor
{
    /// <summary>
    /// listimage/listfile: 列出目录 (含子目录) 下允许扩展名的文件, 按请求参数 start、size 分页
    /// </summary>
    public class ListFileManager : Handler
    {
        private readonly string pathToList;
        private readonly string[] searchExtensions;

        public ListFileManager(HttpContext context, string pathToList, string[] searchExtensions) : base(context)
        {
            this.pathToList = pathToList;
            this.searchExtensions = searchExtensions;
        }

        public override void Process()
        {
            int start, size;
            // Both must be integers, with start ≥ 0 and size ≥ 1; otherwise only an error state is
            // returned.
            if (!int.TryParse(Request["start"], out start) || !int.TryParse(Request["size"], out size) || start < 0 || size < 1)
            {
                WriteJson(new Hashtable { { "state", "参数不正确: start, size" } });
                return;
            }
            var root = WebConfigUtil.ServerPath;
            // The leading slash is trimmed so Path.Combine doesn't treat the configured path as
            // rooted and drop the site root.
            var dir = Path.Combine(root, pathToList.TrimStart('/'));
            // A missing directory gives an empty list, not an error. Ordinal sorting keeps page
            // boundaries stable between calls.
            var files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => searchExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .ToArray()
                : new string[0];
            var list = files.Skip(start).Take(size)
                .Select(f => new Hashtable { { "url", "/" + f.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/') } })
                .ToArray();
            WriteJson(new Hashtable
            {
                { "state", "SUCCESS" },
                { "list", list },
                { "start", start },
                { "size", size },
                { "total", files.Length }
            });
        }
    }
}
