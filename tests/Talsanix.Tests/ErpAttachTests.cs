/*
 * Drives the web ERP attachment endpoints end to end: chunked and single-piece uploads, web
 * uploads in several body encodings, moving, zip download, deletion, the saved view type,
 * ticket-gated downloads and MinIO storage. Each test signs in through the shared ErpSite fixture
 * and sends requests to FileUploadApi.ashx or ModuleAjaxApi.ashx. It then checks the JSON reply,
 * the files under the site's fileRoot folder, and database values read through site.Exec. Tests
 * that need other web settings build their own ErpSite in a using block and wrap it in a new
 * ErpAttachTests, so the private helpers act on that site instead. ErpAttachInSite is run inside
 * the site through InSite to ask the MinIO client whether an object key exists.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Storage;
using Talsanix.WebErp.Core.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>附件: FileUploadApi (上传/移动/打包下载/删除/阅览模式), 受控下载, MinIO 存储</summary>
    [Collection("Erp")]
    public class ErpAttachTests
    {
        /// <summary>
        /// Every Call request goes to this handler; only the query and body change between tests.
        /// </summary>
        private const string Api = "/Api/FileUploadApi.ashx";
        /// <summary>
        /// The shared payload. Tests compare files read back against the same literal, so the
        /// literal and these bytes must change together.
        /// </summary>
        private static readonly byte[] Text = Encoding.UTF8.GetBytes("合同正文 v1");
        /// <summary>
        /// Fixture shared by the "Erp" collection, so data a test leaves behind is seen by other
        /// test classes; EachRecordKeepsItsOwnAttachments removes its customer row for that reason.
        /// </summary>
        private readonly ErpSite site;

        public ErpAttachTests(ErpSite site)
        {
            this.site = site;
        }

        private Hashtable Call(string query, string contentType = null, byte[] body = null)
        {
            // The raw reply text is kept so it can be shown if the reply is not JSON.
            var text = site.SendRaw(Api, query, contentType, body);
            // The raw text is the failure message, so an error page shows up in the test output
            // instead of a later cast or parse error.
            Assert.True(text.StartsWith("{"), text);
            return (Hashtable)JSON.Decode(text);
        }

        /// <summary>表单上传一个文件 (multipart)</summary>
        private Hashtable Upload(string token, string query, string fileName, byte[] content)
        {
            // A fresh GUID in "N" form (32 hex digits) gives each request its own boundary, so the
            // boundary cannot clash with the file bytes.
            var b = "----attc" + Guid.NewGuid().ToString("N");
            // Builds one form part named "f" that carries the file name and an octet-stream
            // content type, followed by the blank line that ends the part headers.
            var head = Encoding.UTF8.GetBytes("--" + b + "\r\nContent-Disposition: form-data; name=\"f\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            var tail = Encoding.UTF8.GetBytes("\r\n--" + b + "--\r\n");
            // The method and token come first, so callers pass only the target, either
            // ModuleId/idValue/speciesno or folder. The body is head, then the raw content, then
            // the closing boundary.
            return Call("method=DoWebUpload&token=" + token + "&" + query, "multipart/form-data; boundary=" + b, head.Concat(content).Concat(tail).ToArray());
        }

        private string FileAt(string relPath)
        {
            // relPath uses forward slashes, for example "Attachment/BM01/71/01/a.txt", under
            // site.Dir/fileRoot.
            var path = Path.Combine(site.Dir, "fileRoot", relPath);
            // Returns null for a missing file, so tests check that uploads were refused or deletes
            // worked with Assert.Null.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>ModuleAjaxApi 的应答</summary>
        private Hashtable Erp(string query, string token)
        {
            // query is the method name plus any extra parameters. For example,
            // "GetAttcData&ModuleId=BM01" becomes method=GetAttcData&ModuleId=BM01&token=….
            return site.Send("/Api/ModuleAjaxApi.ashx", "method=" + query + "&token=" + token);
        }

        /// <summary>记录的附件名 (GetAttcData)</summary>
        private string AttcNames(string idValue, string token)
        {
            // Lists the sname of each row for module BM01 and species 0101, sorted so upload order
            // does not matter. A record with no attachments gives "".
            return string.Join(",", ((ArrayList)Erp("GetAttcData&ModuleId=BM01&specNo=0101&idValue=" + idValue, token)["data"]).Cast<Hashtable>().Select(h => h["sname"]).OrderBy(n => n));
        }

        /// <summary>DownLoadFiels 给出的 zip 里各文件的内容 (排序)</summary>
        private string[] ZipTexts(string link)
        {
            // The link may carry a query string, such as a download ticket. That part is cut off
            // and the leading '/' removed, so the path resolves under site.Dir.
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.Combine(site.Dir, link.Split('?')[0].TrimStart('/'))))
            {
                // Each entry is read as UTF-8 text and the texts are sorted ordinally, so the
                // result does not depend on zip order. "合同正文 v1" (U+5408) sorts before "第二份"
                // (U+7B2C), which matches the expected arrays.
                return zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().Select(e => new StreamReader(zip.GetInputStream(e)).ReadToEnd()).OrderBy(t => t, StringComparer.Ordinal).ToArray();
            }
        }

        /// <summary>附件存到 s3 替身的网站设置</summary>
        private static string MinioSettings(OutsideStandIn s3)
        {
            // {0} fills both the endpoint and the public base URL. The bucket "talsanix" and the
            // keys ak/sk match the arguments the tests give OutsideStandIn.
            return string.Format("<add key=\"AttachmentStorage\" value=\"Minio\" /><add key=\"MinioEndpoint\" value=\"{0}\" /><add key=\"MinioAccessKey\" value=\"ak\" />"
                + "<add key=\"MinioSecretKey\" value=\"sk\" /><add key=\"MinioPublicBaseUrl\" value=\"{0}/talsanix\" />", s3.Url);
        }

        [Fact]
        public void AppChunkedUploadJoinsTheChunksAndRegistersTheFile()
        {
            var token = site.SignIn();
            // q starts with '&' so it can follow any method. filesize=9 is the 4 plus 5 bytes of
            // the two chunks.
            var q = "&token=" + token + "&menucode=BM01&key=id&value=71&fileNo=01&filename=a.txt&username=zhangsan&userid=2&filesize=9";
            // "other" is 0 before any data arrives and 1 once the temporary file exists (checked
            // below).
            Assert.Equal(0, Convert.ToInt32(Call("method=DoCheck" + q)["other"]));
            // position is the byte offset of the chunk: "abcd" goes at 0 and "efghi" goes at 4.
            Assert.True((bool)Call("method=DoData&position=0" + q, "application/octet-stream", Encoding.UTF8.GetBytes("abcd"))["success"]);
            Assert.True((bool)Call("method=DoData&position=4" + q, "application/octet-stream", Encoding.UTF8.GetBytes("efghi"))["success"]);
            Assert.Equal(1, Convert.ToInt32(Call("method=DoCheck" + q)["other"]));//临时文件已在
            // DoComplete joins the chunks into the final file at
            // Attachment/menucode/value/fileNo/filename.
            Assert.True((bool)Call("method=DoComplete" + q)["success"]);
            Assert.Equal("abcdefghi", FileAt("Attachment/BM01/71/01/a.txt"));
            // Once the final file exists, DoCheck answers with the overwrite question instead of a
            // flag.
            Assert.Equal("文件已存在,您确定要覆盖？", Call("method=DoCheck" + q)["msg"]);

            // The same query sent to record 72, as one DoUpload body.
            var r = Call("method=DoUpload&ModuleId=BM01" + q.Replace("value=71", "value=72"), "application/octet-stream", Encoding.UTF8.GetBytes("one piece"));
            Assert.True((bool)r["success"], (string)r["msg"]);
            Assert.Equal("one piece", FileAt("Attachment/BM01/72/01/a.txt"));
            // Each record, 71 and 72, gives one T_SystemFileTab row.
            Assert.Equal(2, site.Exec("select count(1) from T_SystemFileTab where MenuCode='BM01' and PrimaryValue in ('71','72')"));
        }

        [Fact]
        public void WebUploadReadsEveryBodyFormMeasuresVideosAndChecksTheUploadRight()
        {
            var token = site.SignIn();
            // q carries totsize and the token for the non-multipart bodies below. Those uploads go
            // straight into Attachment/BM01/81 with no species folder.
            var q = "ModuleId=BM01&idValue=81&speciesno=0101&totsize=" + Text.Length + "&token=" + token;
            Assert.True((bool)Upload(token, "ModuleId=BM01&idValue=81&speciesno=0101", "form.txt", Text)["success"]);
            var gz = new MemoryStream();
            var b64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(Text));
            // The GZipStream is disposed before gz.ToArray(), so the compressed data is complete.
            using (var z = new GZipStream(gz, CompressionMode.Compress)) z.Write(b64, 0, b64.Length);
            // For encode=1&gzip=1, the Base64 text is gzipped, Base64-encoded again and
            // URL-encoded into the form field "data".
            var form = "data=" + HttpUtility.UrlEncode(Convert.ToBase64String(gz.ToArray()));
            Assert.True((bool)Call("method=DoWebUpload&encode=1&gzip=1&filename=gz.txt&" + q, "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(form))["success"]);
            // encode=3 sends the bytes as a comma-separated list of decimal values.
            Assert.True((bool)Call("method=DoWebUpload&encode=3&filename=bytes.txt&" + q, "text/plain", Encoding.ASCII.GetBytes(string.Join(",", Text)))["success"]);
            // With no encode parameter, the body is plain Base64 text.
            Assert.True((bool)Call("method=DoWebUpload&filename=b64.txt&" + q, "text/plain", Encoding.ASCII.GetBytes(Convert.ToBase64String(Text)))["success"]);
            foreach (var f in new[] { "form.txt", "gz.txt", "bytes.txt", "b64.txt" }) Assert.Equal("合同正文 v1", FileAt("Attachment/BM01/81/" + f));

            //原始字节的视频: 时长经 MediaToolkit (ffprobe) 量出
            var mp4 = Path.Combine(site.Dir, "clip.mp4");
            // Makes a 3-second 64x48 test video at 10 fps. It needs ffmpeg on the PATH, and
            // WaitForExit makes sure the file is written before it is read.
            Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=3:size=64x48:rate=10 -pix_fmt yuv420p " + mp4) { UseShellExecute = false }).WaitForExit();
            var video = File.ReadAllBytes(mp4);
            // encode=2 sends the raw video bytes with an octet-stream content type.
            var r = Call("method=DoWebUpload&encode=2&filename=clip.mp4&ModuleId=BM01&idValue=81&speciesno=0101&totsize=" + video.Length + "&token=" + token, "application/octet-stream", video);
            Assert.True((bool)r["success"], (string)r["msg"]);
            // The measured duration, 3, is stored in tottime for that row.
            Assert.Equal(3, site.Exec("select tottime from p_fm_filetab where sname='clip.mp4' and webpath='/fileRoot/Attachment/BM01/81/clip.mp4'"));

            //自由目录
            var free = (Hashtable)Upload(token, "folder=docs", "free.txt", Text)["data"];
            Assert.StartsWith("/fileRoot/WebUpload/docs/", (string)free["RelativePath"]);
            //lisi 没有上传 0201 类附件的权限
            var refused = Upload(site.SignIn("lisi"), "ModuleId=BM01&idValue=82&speciesno=0201", "po.txt", Text);
            Assert.False((bool)refused["success"]);
            Assert.StartsWith("您没有上传该类附件的权限", (string)refused["msg"]);
            // The refused upload leaves no file behind.
            Assert.Null(FileAt("Attachment/BM01/82/po.txt"));
        }

        [Fact]
        public void MoveFileToMovesARecordsAttachmentToAnotherRecord()
        {
            var token = site.SignIn();
            Upload(token, "ModuleId=BM01&idValue=91&speciesno=0101", "mv.txt", Text);
            // sid is the source record, tid the target, specno the species and newname the new
            // file name.
            var r = Call("method=MoveFileTo&ModuleId=BM01&filename=mv.txt&sid=91&tid=92&specno=0101&newname=mv2.txt&token=" + token);
            Assert.True((bool)r["success"], (string)r["msg"]);
            Assert.Null(FileAt("Attachment/BM01/91/mv.txt"));
            // The target path has a species folder (0101), while the source upload had none.
            Assert.Equal("合同正文 v1", FileAt("Attachment/BM01/92/0101/mv2.txt"));
            // The database row's webpath follows the file.
            Assert.Equal("/fileRoot/Attachment/BM01/92/0101/mv2.txt", site.Exec("select webpath from p_fm_filetab where sname='mv2.txt'"));
        }

        [Fact]
        public void DownLoadFielsZipsTheSelectedFiles()
        {
            var token = site.SignIn();
            Upload(token, "ModuleId=BM01&idValue=101&speciesno=0101", "z1.txt", Text);
            Upload(token, "ModuleId=BM01&idValue=101&speciesno=0101", "z2.txt", Text);
            // The urls are separated by ';'. The third path leads out of fileRoot, and the zip
            // checked below holds only the two attachments.
            const string q = "method=DownLoadFiels&ModuleId=BM01&idValue=101&speciesno=0101&urls=/fileRoot/Attachment/BM01/101/z1.txt;/fileRoot/Attachment/BM01/101/z2.txt;/fileRoot/../Web.config&token=";
            // Making zhangsan the only download operator for species 0101 is what gets lisi
            // refused.
            site.Exec("update bmp_productspeciestab set downloadOper='zhangsan' where SpeciesNo='0101'");
            try
            {
                Assert.Equal("没有可下载的文件，人员对模块BM01的下载权限不足，请检查！", Call(q + site.SignIn("lisi"))["msg"]);
            }
            finally
            {
                // The reset runs in finally, so a failed assertion does not leave the restriction
                // on for other tests.
                site.Exec("update bmp_productspeciestab set downloadOper='' where SpeciesNo='0101'");
            }
            var r = Call(q + token);
            Assert.True((bool)r["success"], (string)r["msg"]);
            // data is the site-relative path of the zip that was built.
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.Combine(site.Dir, ((string)r["data"]).TrimStart('/'))))
            {
                Assert.Equal(new[] { "z1.txt", "z2.txt" }, zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void DoDeleteRemovesByIdAndByPathAndRefusesWithoutTheRight()
        {
            var token = site.SignIn();
            var q = "ModuleId=BM01&idValue=111&speciesno=0201";
            // The upload reply's data.fileId is the key DoDelete takes.
            var id = (string)((Hashtable)Upload(token, q, "d1.txt", Text)["data"])["fileId"];
            Upload(token, q, "d2.txt", Text);

            var refused = Call("method=DoDelete&" + q + "&fileId=" + id + "&token=" + site.SignIn("lisi"));//0201 类只有管理员可删
            // The refusal message names the species node.
            Assert.Equal("您没有删除该类附件的权限,节点编号：0201", refused["msg"]);
            Assert.True((bool)Call("method=DoDelete&" + q + "&fileId=" + id + "&token=" + token)["success"]);//上传人可删
            // Deletes by folder plus file name instead of by fileId.
            Assert.True((bool)Call("method=DoDelete&" + q + "&folder=/fileRoot/Attachment/BM01/111/&filename=d2.txt&token=" + token)["success"]);
            Assert.Null(FileAt("Attachment/BM01/111/d1.txt"));
            Assert.Null(FileAt("Attachment/BM01/111/d2.txt"));
            // Both database rows are gone, not only the files.
            Assert.Equal(0, site.Exec("select count(1) from p_fm_filetab where sname in ('d1.txt','d2.txt')"));
        }

        [Fact]
        public void EachRecordKeepsItsOwnAttachments()
        {
            var token = site.SignIn();
            // q ends with idValue= so each call appends its record id.
            const string q = "ModuleId=BM01&speciesno=0101&idValue=";
            Upload(token, q + "141", "a.txt", Text);
            Upload(token, q + "141", "b.txt", Text);
            // The same name on record 142 but different text, so the copies can be told apart.
            Upload(token, q + "142", "b.txt", Encoding.UTF8.GetBytes("记录 142"));
            Assert.Equal("a.txt,b.txt", AttcNames("141", token));
            Assert.Equal("b.txt", AttcNames("142", token));
            // GetAttcFiles may add a query to the link, so only the path is compared.
            Assert.EndsWith("/Attachment/BM01/142/b.txt", ((string)Erp("GetAttcFiles&ModuleId=BM01&idValue=142", token)["data"]).Split('?')[0]);
            Assert.Contains("a.txt", string.Join(",", ((ArrayList)Erp("GetAttcTreeData&ModuleId=BM01", token)["data"]).Cast<Hashtable>().Select(h => h["sVName"])));

            //同名文件: 只移动/删除所指记录的
            Assert.True((bool)Call("method=MoveFileTo&ModuleId=BM01&filename=b.txt&sid=142&tid=143&specno=0101&token=" + token)["success"]);
            // With no newname, the file keeps its name and lands under the target's species
            // folder.
            Assert.Equal("记录 142", FileAt("Attachment/BM01/143/0101/b.txt"));
            Assert.Equal("b.txt", AttcNames("143", token));
            Assert.Equal("a.txt,b.txt", AttcNames("141", token));
            // Deleting by folder removes only record 141's b.txt; 143's copy stays.
            Assert.True((bool)Call("method=DoDelete&" + q + "141&folder=/fileRoot/Attachment/BM01/141/&filename=b.txt&token=" + token)["success"]);
            Assert.Equal("a.txt", AttcNames("141", token));
            Assert.Equal("b.txt", AttcNames("143", token));

            //删除记录只删它的附件
            Assert.True((bool)Erp("Delete&ModuleId=BM01&ids=141", token)["success"]);
            Assert.Equal("", AttcNames("141", token));
            Assert.Null(FileAt("Attachment/BM01/141/a.txt"));
            Assert.Equal("b.txt", AttcNames("143", token));
            Assert.Equal("记录 142", FileAt("Attachment/BM01/143/0101/b.txt"));

            //删除被拒绝 (已提交审核) 时附件留下
            var id = (string)Erp("AddOrUpd&ModuleId=BM01&isadd=1&datas=" + Uri.EscapeDataString("{\"custcode\":\"F144\",\"custname\":\"附件保留\"}"), token)["other"];
            // Submitting for review is what makes the Delete below fail.
            Erp("BaseApply&ModuleId=BM01&idValue=" + id, token);
            Upload(token, q + id, "c.txt", Text);
            Assert.False((bool)Erp("Delete&ModuleId=BM01&ids=" + id, token)["success"]);
            Assert.Equal("c.txt", AttcNames(id, token));
            // The row is removed directly because the module's Delete refused it.
            site.Exec("delete bas_customer where id=" + id);//其他测试列出全部客户
        }

        [Fact]
        public void AttachModulesAreTheModulesAttachmentRows()
        {
            var token = site.SignIn();
            Assert.Equal("客户档案,联系人", string.Join(",", ((ArrayList)Erp("GetAttachModules&ModuleId=BM01", token)["data"]).Cast<Hashtable>().Select(h => h["Title"])));
            // Assert.Single fails unless exactly one specific attachment module comes back.
            Assert.Equal("联系人", ((Hashtable)Assert.Single((ArrayList)Erp("GetSpecificAttachModules&ModuleId=BM01", token)["data"]))["title"]);
        }

        [Fact]
        public void DownLoadFielsZipsTheFilesWithATicketAndFromMinio()
        {
            var expected = new[] { "合同正文 v1", "第二份" };
            using (var secure = new ErpSite("<add key=\"SecureAttachmentDownload\" value=\"1\" />"))
            {
                // A helper instance bound to the secure site, so Upload and Call hit that site.
                var t = new ErpAttachTests(secure);
                var token = secure.SignIn();
                t.Upload(token, "ModuleId=BM01&idValue=161&speciesno=0101", "y1.txt", Text);
                t.Upload(token, "ModuleId=BM01&idValue=161&speciesno=0101", "y2.txt", Encoding.UTF8.GetBytes(expected[1]));
                var link = (string)t.Call("method=DownLoadFiels&ModuleId=BM01&idValue=161&speciesno=0101&urls=/fileRoot/Attachment/BM01/161/y1.txt;/fileRoot/Attachment/BM01/161/y2.txt&token=" + token)["data"];
                // With secure download on, the zip link carries a ticket parameter.
                Assert.Contains("?" + SecureAttachmentTicketUtil.TicketKey + "=", link);
                // Path and query are sent separately; "PK" is the start of a zip local file
                // header.
                Assert.StartsWith("PK", secure.SendRaw(link.Split('?')[0], link.Split('?')[1]));//票据放行 zip
                Assert.Equal(expected, t.ZipTexts(link));
            }
            using (var s3 = new OutsideStandIn("s3", "--access-key ak --secret-key sk --bucket talsanix"))
            using (var minio = new ErpSite(MinioSettings(s3)))
            {
                var t = new ErpAttachTests(minio);
                var token = minio.SignIn();
                t.Upload(token, "ModuleId=BM01&idValue=162&speciesno=0101", "y1.txt", Text);
                t.Upload(token, "ModuleId=BM01&idValue=162&speciesno=0101", "y2.txt", Encoding.UTF8.GetBytes(expected[1]));
                // GetAttcFiles returns links separated by commas. DownLoadFiels expects ';', hence
                // the replace and URL encoding.
                var links = (string)t.Erp("GetAttcFiles&ModuleId=BM01&idValue=162", token)["data"];
                var r = t.Call("method=DownLoadFiels&ModuleId=BM01&idValue=162&speciesno=0101&urls=" + HttpUtility.UrlEncode(links.Replace(',', ';')) + "&token=" + token);
                Assert.True((bool)r["success"], (string)r["msg"]);
                Assert.Equal(expected, t.ZipTexts((string)r["data"]));
            }
        }

        [Fact]
        public void SaveViewModuleKeepsTheUsersViewType()
        {
            // Without a token, the save is refused.
            Assert.Equal("没有访问权限", Call("method=SaveViewModule&ModuleId=BM01&vtype=2")["msg"]);
            var token = site.SignIn();
            Assert.True((bool)Call("method=SaveViewModule&ModuleId=BM01&vtype=2&token=" + token)["success"]);
            Assert.True((bool)Call("method=SaveViewModule&ModuleId=BM01&vtype=3&token=" + token)["success"]);
            // The value read is 3, the later of the two saves.
            Assert.Equal(3, site.Exec("select viewType from p_fm_webcussettab where dllcoid='BM01' and operatorId=2"));
        }

        [Fact]
        public void SecureDownloadServesAttachmentsOnlyWithAValidTicket()
        {
            using (var secure = new ErpSite("<add key=\"SecureAttachmentDownload\" value=\"1\" />"))
            {
                var t = new ErpAttachTests(secure);
                var token = secure.SignIn();
                t.Upload(token, "ModuleId=BM01&idValue=121&speciesno=0101", "s.txt", Text);
                var pub = (string)((Hashtable)t.Upload(token, "folder=pub", "p.txt", Text)["data"])["RelativePath"];
                const string url = "/fileRoot/Attachment/BM01/121/s.txt";
                // With no ticket the file is refused even though it exists.
                Assert.Equal("没有下载该附件的权限", secure.SendRaw(url, ""));
                Assert.Equal("没有下载该附件的权限", secure.SendRaw(url, "token=" + token));//已登录也要票据
                var files = (string)secure.Send("/Api/ModuleAjaxApi.ashx", "method=GetAttcFiles&ModuleId=BM01&idValue=121&speciesno=0101&token=" + token)["data"];
                var link = files.Split(',').First(u => u.StartsWith(url));
                // Everything from the ticket key to the end of the link becomes the whole query of
                // the download.
                var ticket = link.Substring(link.IndexOf(SecureAttachmentTicketUtil.TicketKey + "="));
                Assert.Equal("合同正文 v1", secure.SendRaw(url, ticket));
                // A valid ticket for s.txt does not open another path.
                Assert.Equal("没有下载该附件的权限", secure.SendRaw("/fileRoot/Attachment/BM01/121/z.txt", ticket));
                Assert.Equal("合同正文 v1", secure.SendRaw(pub, ""));//公开目录 WebUpload/ 不要票据
            }
        }

        [Fact]
        public void MinioStorageKeepsUploadsInS3AndDeletesThem()
        {
            using (var s3 = new OutsideStandIn("s3", "--access-key ak --secret-key sk --bucket talsanix"))
            using (var minio = new ErpSite(MinioSettings(s3)))
            {
                var t = new ErpAttachTests(minio);
                var token = minio.SignIn();
                var r = t.Upload(token, "ModuleId=BM01&idValue=131&speciesno=0101", "m.txt", Text);
                Assert.True((bool)r["success"], (string)r["msg"]);
                const string key = "fileRoot/Attachment/BM01/131/m.txt";
                Assert.Equal("minio://" + key, minio.Exec("select webpath from p_fm_filetab where sname='m.txt'"));
                // The reply's WebPath is the public base URL, /talsanix, plus the same key.
                Assert.Equal(s3.Url + "/talsanix/" + key, ((Hashtable)r["data"])["WebPath"]);
                Assert.Null(t.FileAt("Attachment/BM01/131/m.txt"));//本地副本已删
                // Exists runs inside the site, so it reads the site's MinIO settings.
                Assert.Equal("True", minio.InSite(typeof(ErpAttachInSite), "Exists", key));
                var link = (string)t.Erp("GetAttcFiles&ModuleId=BM01&idValue=131", token)["data"];
                Assert.Equal(Text, new WebClient().DownloadData(link));//公开下载的桶: 链接不带签名也能打开

                Assert.True((bool)t.Call("method=DoDelete&ModuleId=BM01&idValue=131&speciesno=0101&fileId=" + ((Hashtable)r["data"])["fileId"] + "&token=" + token)["success"]);
                // After DoDelete the object is gone from the bucket.
                Assert.Equal("False", minio.InSite(typeof(ErpAttachInSite), "Exists", key));
            }
        }
    }

    /// <summary>在网站的应用域里执行: 查 MinIO 对象</summary>
    public static class ErpAttachInSite
    {
        /// <summary>
        /// Reads the MinIO settings of the app domain it runs in and reports whether the key
        /// exists. The key is relative to the bucket, such as "fileRoot/Attachment/BM01/131/m.txt",
        /// and the bool comes back as "True" or "False" for string comparison.
        /// </summary>
        public static string Exists(string key)
        {
            MinioStorageConfig cfg;
            string msg;
            MinioStorageConfig.TryCreate(out cfg, out msg);
            return new MinioS3Client(cfg).ObjectExists(key).ToString();
        }
    }
}
