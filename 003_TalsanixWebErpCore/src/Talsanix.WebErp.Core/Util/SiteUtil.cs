/*
 * Reports whether a directory of the given name exists under the site root. Under ASP.NET hosting
 * the name is mapped through HostingEnvironment; otherwise it is joined to the app base directory.
 */
using System;
using System.IO;
using System.Web.Hosting;

namespace Talsanix.WebErp.Core.Util
{
    /// <summary>
    /// 站点信息
    /// </summary>
    public static class SiteUtil
    {
        /// <summary>
        /// 站点下是否有该虚拟目录 (如账套附件目录 fileRoot_1): 按站点根目录下的同名目录判断
        /// </summary>
        /// <param name="virtualDirectory">虚拟目录名</param>
        public static bool ContainsVirtualDirectory(string virtualDirectory)
        {
            // Example: " ~/fileRoot_1/ " becomes "fileRoot_1", while null or "~/" trims to empty
            // and returns false.
            string name = (virtualDirectory ?? "").Trim().Trim('~', '/', '\\');
            if (name == "") return false;
            string path = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/" + name)
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }
    }
}
