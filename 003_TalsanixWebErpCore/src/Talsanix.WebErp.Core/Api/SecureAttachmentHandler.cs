/*
 * HTTP handler that serves one attachment path, given when it is built. It passes the query-string
 * ticket and that path to SecureAttachmentTicketUtil.TryValidate and answers 403 with a message if
 * validation fails. The path is then mapped to a physical file, which
 * SecureAttachmentModule.IsFileRootPhysicalPath must accept, or a bare 403 is returned. WriteFile
 * sends the file or answers 404. WriteStaticFile reuses it for requests outside control, serving
 * the request's own physical path with no ticket check.
 */
using System;
using System.IO;
using System.Web;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.Api
{
    /// <summary>
    /// 受控附件下载：凭有效的下载票据(SecureAttachmentTicketUtil, 附件列表给出的地址带票据)放行，否则返回403
    /// </summary>
    public class SecureAttachmentHandler : IHttpHandler
    {
        private readonly string requestPath;

        public SecureAttachmentHandler(string requestPath)
        {
            this.requestPath = requestPath;
        }

        /// <summary>
        /// Not reusable, because each instance is bound to a single requestPath.
        /// </summary>
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            bool allowed = SecureAttachmentTicketUtil.TryValidate(context.Request.QueryString[SecureAttachmentTicketUtil.TicketKey], requestPath);
            if (!allowed)
            {
                context.Response.StatusCode = 403;
                context.Response.Write("没有下载该附件的权限");
                return;
            }

            // "~" makes the path app-relative, so requestPath is expected to start with "/".
            string physicalPath = context.Server.MapPath("~" + requestPath);
            // The root check runs on the mapped physical path, after the ticket check. A path that
            // maps outside the accepted root gets 403 even when it has a valid ticket.
            if (!SecureAttachmentModule.IsFileRootPhysicalPath(context, physicalPath))
            {
                context.Response.StatusCode = 403;
                return;
            }
            WriteFile(context, physicalPath);
        }

        /// <summary>
        /// 非受控的路径按静态文件输出
        /// </summary>
        public static void WriteStaticFile(HttpContext context)
        {
            WriteFile(context, context.Request.PhysicalPath);
        }

        private static void WriteFile(HttpContext context, string physicalPath)
        {
            // A null, empty or missing path gives 404 with no body.
            if (string.IsNullOrEmpty(physicalPath) || !File.Exists(physicalPath))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var info = new FileInfo(physicalPath);
            // The content type is guessed from the file name's extension, and Last-Modified comes
            // from the file's UTC write time.
            context.Response.ContentType = MimeMapping.GetMimeMapping(info.Name);
            context.Response.Cache.SetLastModified(info.LastWriteTimeUtc);
            context.Response.AddHeader("Content-Length", info.Length.ToString());
            // TransmitFile streams the file from disk without loading it into managed memory.
            // Content-Length is set from FileInfo just before.
            context.Response.TransmitFile(physicalPath);
        }
    }
}
