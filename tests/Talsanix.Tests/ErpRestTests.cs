/*
 * Tests for module event dispatch, attachment download tickets and zip packing. Two IModuleEvent
 * classes are declared here so that ModuleEventImpl finds them among the loaded assemblies: one
 * records each call it gets into a shared static list, and the other throws from
 * AfterModuleDataChange, so the first test can show that dispatch still reaches the recorder. The
 * ticket test issues a ticket for one path and checks that it holds only for that path and only
 * while unaltered. The zip test writes two files with the same name into a temporary folder and
 * checks the entry names in the archive.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>测试用的模块事件处理类: 由 ModuleEventImpl 在已加载的程序集中找到</summary>
    public class RecordingModuleEvent : IModuleEvent
    {
        /// <summary>
        /// Static, so every instance writes to it, including FailingModuleEvent instances. Entries
        /// build up until a test clears it.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        public void BeforeModuleDataLoad(ModuleBase module) { }
        public void BeforeModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response) { Calls.Add("before:" + aType); }
        /// <summary>
        /// response may be null; the null-conditional then records an empty success part.
        /// </summary>
        public void AfterModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response) { Calls.Add("after:" + aType + ":" + response?.success); }
        public void BeforeModuleDataDelete(ModuleBase module, ActionType aType, BaseResponse response) { Calls.Add("beforedelete:" + aType); }
        public void AfterModuleDataDelete(ModuleBase module, ActionType aType, BaseResponse response) { }
        public void BeforeModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response) { }
        public void AfterModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response) { }
        public void BeforeModuleAuditStateChange(ModuleBase module, BillStateEn stateEn, BaseResponse response) { }
        public void AfterModuleAuditStateChange(ModuleBase module, BillStateEn stateEn, BaseResponse response) { }
        public void BeforeModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response) { }
        public void AfterModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response) { }
        public void BeforeUploadFile(FileUtil.PathInfo info, BaseResponse response) { }
        public void AfterUploadFile(FileUtil.PathInfo info, BaseResponse response) { }
        public void OnModuleDetail(ModuleBase module) { }
        /// <summary>
        /// FailingModuleEvent inherits this method, so a single App_Start dispatch adds "start"
        /// once for each registered instance of either class.
        /// </summary>
        public void App_Start(object sender, EventArgs e) { Calls.Add("start"); }
        public void App_End(object sender, EventArgs e) { }
    }

    /// <summary>测试用: 事件中出错的处理类</summary>
    public class FailingModuleEvent : RecordingModuleEvent, IModuleEvent
    {
        /// <summary>
        /// Because the class lists IModuleEvent again, this explicit implementation replaces the
        /// inherited one for calls made through the interface; calls made through
        /// RecordingModuleEvent still reach the non-throwing base method.
        /// </summary>
        void IModuleEvent.AfterModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response) { throw new InvalidOperationException("处理类出错"); }
    }

    public class ErpRestTests
    {
        [Fact]
        public void 模块事件分发给已加载程序集中的处理类_一个处理类出错不影响其它()
        {
            RecordingModuleEvent.Calls.Clear();
            // The recorder must be among the handlers without any explicit registration.
            Assert.Contains(ModuleEventImpl.Instance.Handlers, h => h.GetType() == typeof(RecordingModuleEvent));

            // A null module is passed; the handlers here never read it.
            ModuleEventImpl.Instance.CallAfterModuleDataChange(null, ActionType.Add, new BaseResponse(true, ""));
            // No action type is passed; the expected entry "beforedelete:Delete" shows that the
            // dispatcher supplies Delete itself.
            ModuleEventImpl.Instance.CallBeforeModuleDataDelete(null, null);
            ModuleEventImpl.Instance.App_Start(this, EventArgs.Empty);

            // Present even though FailingModuleEvent throws during the same dispatch, so an
            // exception in one handler must not stop the others.
            Assert.Contains("after:Add:True", RecordingModuleEvent.Calls);
            Assert.Contains("beforedelete:Delete", RecordingModuleEvent.Calls);
            // At least two entries: one from RecordingModuleEvent and one from FailingModuleEvent,
            // which inherits the same App_Start.
            Assert.True(RecordingModuleEvent.Calls.Count(c => c == "start") >= 2);
        }

        [Fact]
        public void 附件下载票据只对签发的路径有效()
        {
            var user = new LoginUserInfo { UserId = "7", UserName = "zhangsan" };
            // The address already has a query (?v=1), so the ticket is expected to be appended
            // with & rather than ?.
            string url = SecureAttachmentTicketUtil.AppendTicketIfNeeded("/fileRoot/BM01/1/合同.pdf?v=1", 3, user, 0);
            Assert.Contains("&" + SecureAttachmentTicketUtil.TicketKey + "=", url);
            // The ticket is everything after "key=", up to the end of the URL, because it is the
            // last parameter.
            string ticket = url.Substring(url.IndexOf(SecureAttachmentTicketUtil.TicketKey + "=") + SecureAttachmentTicketUtil.TicketKey.Length + 1);

            // Validation compares against the path without its query string.
            Assert.True(SecureAttachmentTicketUtil.TryValidate(ticket, "/fileRoot/BM01/1/合同.pdf"));
            Assert.False(SecureAttachmentTicketUtil.TryValidate(ticket, "/fileRoot/BM01/1/other.pdf"));
            // Changing the last two characters must make the ticket invalid.
            Assert.False(SecureAttachmentTicketUtil.TryValidate(ticket.Substring(0, ticket.Length - 2) + "xx", "/fileRoot/BM01/1/合同.pdf"));
            //公开目录和附件目录以外的地址不加票据
            Assert.Equal("/fileRoot/WebUpload/a.png", SecureAttachmentTicketUtil.AppendTicketIfNeeded("/fileRoot/WebUpload/a.png", 1, user, 0));
            Assert.Equal("/Scripts/a.js", SecureAttachmentTicketUtil.AppendTicketIfNeeded("/Scripts/a.js", 1, user, 0));
        }

        [Fact]
        public void 打包下载的同名文件加序号()
        {
            // A unique folder name per run keeps runs apart; the finally block removes the folder.
            string dir = Path.Combine(Path.GetTempPath(), "zip_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            Directory.CreateDirectory(Path.Combine(dir, "b"));
            File.WriteAllText(Path.Combine(dir, "a", "x.txt"), "A");
            File.WriteAllText(Path.Combine(dir, "b", "x.txt"), "B");
            string zipPath = Path.Combine(dir, "all.zip");
            try
            {
                // Paths are joined with ';' and the third one does not exist. The expected names
                // show that it is skipped without an error, and that the second x.txt is stored as
                // x(1).txt because entries keep only the file name.
                ZipUtil.GoZip(Path.Combine(dir, "a", "x.txt") + ";" + Path.Combine(dir, "b", "x.txt") + ";" + Path.Combine(dir, "none.txt"), zipPath, "");
                using (var zip = new ZipFile(zipPath))
                {
                    // Sorted so the comparison does not depend on the order of entries in the
                    // archive.
                    var names = zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray();
                    Assert.Equal(new[] { "x(1).txt", "x.txt" }, names);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
