/*
 * Serves attachment requests: checking, uploading in chunks, registering, moving, zipping for
 * download and deleting files, plus saving a per-user picture view mode. Each action reads its
 * parameters through bImpl.Request, often gathers them into a Hashtable, and passes them to
 * FileImpl, ModuleImpl, DataImpl or FileUtil, leaving the outcome in the inherited response field.
 * When a module id is present, DoWebUpload checks upload permission on the first chunk or form
 * post, writes each chunk at its offset, and only on the last chunk hands the file to the
 * attachment storage helper and registers it. DownLoadFiels checks download permission per URL,
 * zips the permitted files into a temporary folder and schedules the zip for deletion.
 */
using Zalrabex.WebErp.Core.BLL.Impl;

using Talsanix.Web.Core.Attributes;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;

using MediaToolkit;
using MediaToolkit.Model;

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Talsanix.WebErp.Core.Api
{
    public class FileUploadApi : OptBaseHandler
    {

        /// <summary>
        /// Returns the shared ModuleEventImpl.Instance on every access; it is used only to raise
        /// the before-upload event in DoWebUpload.
        /// </summary>
        private static ModuleEventImpl eventManager
        {
            get { return ModuleEventImpl.Instance; }
        }
        /// <summary>
        /// Backing field for Fimpl, created on first access with the handler's dbOperator; a later
        /// change to dbOperator does not reach an instance that already exists, and the setter
        /// allows another FileImpl to be supplied.
        /// </summary>
        private FileImpl _fimpl;
        /// <summary>
        /// 文件操作实现
        /// </summary>
        protected FileImpl Fimpl
        {
            get
            {
                return _fimpl ?? (_fimpl = new FileImpl() { dbOperator = this.dbOperator });
            }
            set
            {
                this._fimpl = value;
            }
        }

        /// <summary>
        /// Same lazy pattern as Fimpl, but typed as IModule so any implementation can be assigned;
        /// DoWebUpload, MoveFileTo and DoDelete use it for attachment records.
        /// </summary>
        private IModule _moduleImpl;
        /// <summary>
        /// 模块实现
        /// </summary>
        protected IModule moduleImpl
        {
            get
            {
                return _moduleImpl ?? (_moduleImpl = new ModuleImpl() { dbOperator = this.dbOperator });
            }
            set
            {
                this._moduleImpl = value;
            }
        }

        /// <summary>
        /// Lazily created DataImpl; only ToAttcStorage uses it, while other methods build their own
        /// DataImpl instances.
        /// </summary>
        private DataImpl _dataImpl;
        /// <summary>
        /// 数据实现
        /// </summary>
        protected DataImpl dataImpl
        {
            get
            {
                return _dataImpl ?? (_dataImpl = new DataImpl() { dbOperator = this.dbOperator });
            }
            set
            {
                this._dataImpl = value;
            }
        }
        /**
         * 功能：检查上传文件
         * */
        [RequestCheck(CheckLogin = false, CheckParams = "filename,menucode,key,value,fileNo")]
        public void DoCheck()
        {
            // Login is not required here; any missing parameter becomes an empty string, and the
            // map is handed to Fimpl.Check, whose result becomes the response.
            Hashtable hs = new Hashtable { 
                { "filename",bImpl.Request("filename", "") },
                { "menucode",bImpl.Request("menucode", "") },
                { "key",bImpl.Request("key", "") },
                { "value",bImpl.Request("value", "") } ,
                { "fileNo",bImpl.Request("fileNo", "") } 
            };
            response = Fimpl.Check(hs);
        }

        /**
         * 功能：保存上传文件数据
         * */
        [RequestCheck(CheckLogin = true, CheckParams = "username,userid,menucode,key,value,filename,filesize,position")]
        public void DoData()
        {
            // Parameters come from the query or form, while the request body carries the raw bytes
            // of the chunk; position tells Fimpl.Save where the chunk belongs.
            Hashtable hs = new Hashtable { 
                { "username",bImpl.Request("username", "") },
                { "userid",bImpl.Request("userid", "") },
                { "key",bImpl.Request("key", "") },
                { "value",bImpl.Request("value", "") } ,
                { "filename",bImpl.Request("filename", "") } ,
                { "filesize",bImpl.Request("filesize", "") },
                { "fileNo",bImpl.Request("fileNo", "") },
                { "position",bImpl.Request("position", "") },
                { "menucode",bImpl.Request("menucode", "") }
            };

            HttpRequest request = HttpContext.Current.Request;
            Stream myStream = request.InputStream;
            // The array is sized from the input stream length, so the whole body is handled as one
            // chunk in memory.
            byte[] bFile = new byte[myStream.Length];
            myStream.Read(bFile, 0, bFile.Length);
            // Only the save result is returned; the file record is written separately by
            // DoComplete, which takes the same keys apart from position.
            response = Fimpl.Save(bFile, hs);

        }


        /// <summary>
        /// Finishes an upload sent through DoData by registering the file with Fimpl.AddFileInfo;
        /// nothing is written to disk here.
        /// </summary>
        [RequestCheck(CheckLogin = true, CheckParams = "username,userid,menucode,key,value,filename,filesize")]
        public void DoComplete()
        {
            Hashtable hs = new Hashtable { 
                { "username",bImpl.Request("username", "") },
                { "userid",bImpl.Request("userid", "") },
                { "key",bImpl.Request("key", "") },
                { "value",bImpl.Request("value", "") } ,
                { "filename",bImpl.Request("filename", "") } ,
                { "filesize",bImpl.Request("filesize", "") },
                { "fileNo",bImpl.Request("fileNo", "") },
                { "menucode",bImpl.Request("menucode", "") }
            };
            response = Fimpl.AddFileInfo(hs);
        }

        /// <summary>
        /// Saves and registers in one call; user name and id come from the logged-in user and
        /// menucode from ModuleId, not from the request values that CheckParams still requires, and
        /// filesize is stored as a long.
        /// </summary>
        [RequestCheck(CheckLogin = true, Name = "app文件上传", CheckParams = "username,userid,menucode,key,value,filename,filesize")]
        public void DoUpload()
        {
            string filename = bImpl.Request("filename", "");
            long filesize = StructUtil.ToInt64(bImpl.Request("filesize", ""));
            string idValue = bImpl.Request("value", "");
            string fileNo = bImpl.Request("fileNo", "");
            Hashtable hs = new Hashtable { 
                { "username",this.user.UserName },
                { "userid",this.user.UserId },
                { "key",bImpl.Request("key", "") },
                { "value",idValue },
                { "filename",filename } ,
                { "filesize", filesize } ,
                { "fileNo", fileNo } ,
                { "menucode",this.ModuleId }
            };
            HttpRequest request = HttpContext.Current.Request;
            Stream myStream = request.InputStream;
            byte[] bFile = new byte[myStream.Length];
            myStream.Read(bFile, 0, bFile.Length);
            // AddFileInfo runs only after a successful save; when the save fails, response is not
            // reassigned.
            if (Fimpl.Save(bFile, hs).success)
            {
                response = Fimpl.AddFileInfo(hs);
            }
        }

        /// <summary>
        /// 检测上传权限及文件是否存在
        /// </summary>
        /// <param name="oper">操作类型：1上传，2 下载，3 删除 ，...</param>
        /// <param name="filename">文件名称</param>
        /// <param name="totsize">总大小</param>
        /// <param name="specNo">规格</param>
        /// <param name="fileId">如果是下载/删除操作，则传文件ID(att_file.autoid)</param>
        protected virtual void CheckAttcOper(int oper, string filename, long totsize, string specNo, int fileId = 0)
        {
            // Client users get success without a database check; only this overload has that
            // shortcut, while the overloads taking moduleId always query GetAttcOperInfo.
            if (this.user.IsClientUser)
            {
                //匿名客户获取文件，不需要验证
                response.success = true;
                return;
            }
            DataImpl pImpl = new DataImpl();
            // The third argument, which DownLoadFiels fills from GetAttcParentId, is left empty
            // here.
            response = pImpl.GetAttcOperInfo(oper, filename, "", totsize, user.UserId, user.UserName, specNo, fileId);
        }

        /// <summary>
        /// 检测上传权限及文件是否存在
        /// </summary>
        /// <param name="oper">操作类型：1上传，2 下载，3 删除 ，...</param>
        /// <param name="filename">文件名称</param>
        /// <param name="totsize">总大小</param>
        /// <param name="specNo">规格</param>
        /// <param name="moduleId">模块ID</param>
        /// <param name="idValue">模块主键值</param>
        protected virtual void CheckAttcOper(int oper, string filename, long totsize, string specNo, int fileId = 0, string moduleId = "", string idValue = "")
        {
            // DoDelete binds to this overload (oper 3), because its named arguments match every
            // parameter without needing the comfirm default.
            DataImpl pImpl = new DataImpl();
            response = pImpl.GetAttcOperInfo(oper, filename, "", totsize, user.UserId, user.UserName, specNo, fileId, moduleId, idValue);
        }

        /// <summary>
        /// 检测上传权限及文件是否存在
        /// </summary>
        /// <param name="oper">操作类型：1上传，2 下载，3 删除 ，...</param>
        /// <param name="filename">文件名称</param>
        /// <param name="totsize">总大小</param>
        /// <param name="specNo">规格</param>
        /// <param name="moduleId">模块ID</param>
        /// <param name="idValue">模块主键值</param>
        protected virtual void CheckAttcOper(int oper, string filename, long totsize, string specNo, int fileId = 0, string moduleId = "", string idValue = "", int comfirm = 0)
        {
            DataImpl pImpl = new DataImpl();
            // DoWebUpload binds here (oper 1) because it passes comfirm, which is forwarded to
            // GetAttcOperInfo.
            response = pImpl.GetAttcOperInfo(oper, filename, "", totsize, user.UserId, user.UserName, specNo, fileId, moduleId, idValue, comfirm);
        }

        /// <summary>
        /// Accepts either multipart files or a single file body in one of four encodings; the body
        /// may be one chunk of a larger file, located by position and totsize.
        /// </summary>
        [RequestCheck(CheckLogin = true)]
        public void DoWebUpload()
        {
            // Plus signs, spaces, percent signs and non-breaking spaces are removed, so "my
            // report+v2.pdf" becomes "myreportv2.pdf"; the multipart branch later replaces this
            // with the posted file name.
            string filename = bImpl.Request("filename", "").
                Replace("+", "").Replace(" ", "").Replace("%", "").Replace("\u00A0", "");
            string folder = bImpl.Request("folder", "file"); ;//对应WEB路径下注册的目录名
            string uFolder = bImpl.Request("uFolder", "");//自定义目录，需要写到表中，方便重命名操作
            // When uname is true, SaveFile receives a null name instead of the client file name.
            bool uname = StructUtil.ToBoolean(bImpl.Request("uname", ""));
            bool gzip = StructUtil.ToBoolean(bImpl.Request("gzip", ""));
            int comfirm = StructUtil.ToInt32(bImpl.Request("comfirm", ""));
            int encode = StructUtil.ToInt32(bImpl.Request("encode", ""));
            // Number of seconds after the last chunk before the saved file is deleted; 0 or less
            // disables the deletion.
            int existDelay = StructUtil.ToInt32(bImpl.Request("existDelay", ""));//多少秒之后删除
            long position = StructUtil.ToInt64(bImpl.Request("position", ""));
            // totsize takes precedence, with filesize as the fallback; a missing value goes
            // through StructUtil.ToInt64.
            long totSize = StructUtil.ToInt64(bImpl.Request("totsize", bImpl.Request("filesize", "")));

            string idValue = bImpl.Request("idValue", "");
            string specNo = bImpl.Request("speciesno", "");
            string stepCode = bImpl.Request("stepCode", "");
            string fileNo = bImpl.Request("fileNo", "");//否则文件标识为编号1的文件

            // An empty specNo or the text "false" in any case falls back to the module's
            // configured spec, and then to "01" if none is configured.
            if (string.IsNullOrEmpty(specNo) || specNo.ToLower() == "false")
            {
                specNo = new DataImpl().GetAttcBmpSpec(this.ModuleId);
                specNo = string.IsNullOrEmpty(specNo) ? "01" : specNo;
            }
            // An idValue wrapped in braces is rejected with a message; success is not changed
            // here.
            if (!string.IsNullOrEmpty(idValue) && idValue.StartsWith("{") && idValue.EndsWith("}"))
            {
                response.msg = "请选择一条记录进行上传！";
                return;
            }

            Hashtable hs = new Hashtable { 
                { "username",user.UserName },
                { "userid",user.UserId },
                { "key",bImpl.Request("key", "") },
                { "filename",filename } ,
                { "filesize",totSize } ,
                { "specNo",specNo },
                { "fileNo",fileNo },
                { "stepCode",stepCode } ,
                { "value",idValue },
                { "menucode",this.ModuleId }//模块路径
            };


            //目录，回到表格后根据目录及Menucode访问预览
            bool isModuleAttc = !string.IsNullOrEmpty(this.ModuleId);
            // Module attachments use PubModelAccFilePath filled with ModuleId, idValue and fileNo;
            // otherwise a folder that starts with "/" is used as it is, else PubModelFilePath gets
            // folder, ModuleId and an eight-digit date, with "/uFolder" appended when uFolder is
            // given.
            string fileVPath = isModuleAttc ? string.Format(Talsanix.Web.Core.Util.WebConfigUtil.PubModelAccFilePath, this.ModuleId, idValue, fileNo) : (folder.StartsWith("/") ? folder : string.Format(WebConfigUtil.PubModelFilePath, folder, this.ModuleId, DateTime.Now.ToString("yyyyMMdd") + (string.IsNullOrEmpty(uFolder) ? "" : ("/" + uFolder))));
            //相对目录+模块ID+yyyyMMdd

            if (isModuleAttc)
            {
                // Raised for every module upload request, chunk by chunk, and before the
                // permission check; the second argument is null.
                eventManager.CallBeforeUploadFile(new FileUtil.PathInfo() {
                    ModuleId = this.ModuleId, 
                    IdValue=idValue, SpecNo=specNo, TotSize=totSize,StepCode=stepCode,
                    FileName=filename,
                    OldFileName=filename
                }, null);
            }
            // Permission is checked only for form posts or the first chunk (position 0 with a
            // known total); later chunks skip the check, and so does a body with no files and
            // totsize 0.
            if (isModuleAttc && (Request.Files.Count > 0 || ((position == 0 && totSize > 0))))
            {
                //base64位using form提交，无上传长度参数
                //先判断是否有权限
                CheckAttcOper(1, filename, totSize, specNo, moduleId: this.ModuleId, idValue: idValue, comfirm: comfirm);
                // On denial the method returns with the check's own response, so nothing is
                // written.
                if (!response.success)
                {
                    return;
                }
            }
            try
            {
                // Form branch: every posted file is saved and, for module attachments, registered
                // on its own; failures are skipped and only successes are reported.
                if (Request.Files.Count > 0)
                {
                    ArrayList fs = new ArrayList();
                    for (int i = 0; i < Request.Files.Count; i++)
                    {
                        HttpPostedFile file = Request.Files[i];
                        #region 普通表单提交
                        // The file is saved under fileVPath with the client file name, or with a
                        // null name when uname is set.
                        BaseResponse res = FileUtil.SaveFile(file,
                            fileVPath,
                            uname ? null : file.FileName
                            , "", true);
                        if (res.success)
                        {
                            // The map is updated per file before registration, so each record gets
                            // its own path and name.
                            hs["fPath"] = ((FileUtil.PathInfo)res.data).RelativePath;
                            filename = file.FileName;
                            hs["filename"] = filename;
                            if (isModuleAttc)
                            {
                                // Module attachments pass through the storage helper first and are
                                // registered only when it succeeds.
                                res = ToAttcStorage((FileUtil.PathInfo)res.data, hs);
                                if (res.success) res = moduleImpl.AddAttcFileInfo(hs);
                            }
                            if (res.success)
                            {
                                fs.Add(res.data);
                                //删除文件预览图
                                string vUrl = "/DocHtml/" + new Regex(string.Format("{0}$", filename.Split(new char[] { '.' }).Last()), RegexOptions.Compiled).Replace(filename.Replace("#", ""), "").Replace(filename.Replace(" ", ""), "") + ".html";
                                string VPath = System.Web.HttpContext.Current.Server.MapPath(vUrl);
                                if (File.Exists(VPath))
                                {
                                    System.IO.File.Delete(VPath);
                                }
                            }
                            else
                            {
                                // Registration failed, so the saved copy under fileVPath is
                                // deleted.
                                FileUtil.DeleteFile(Path.Combine(fileVPath, filename), "");
                            }
                        }
                        #endregion
                    }
                    // One success returns its data directly and several return the list; if none
                    // succeed, the upload fails with a message.
                    if (fs.Count > 0)
                    {
                        response.success = true;
                        response.data = fs.Count > 1 ? fs : fs[0];
                    }
                    else
                    {
                        response.success = false; response.msg = "上传失败！";
                    }
                }
                else
                {
                    string data = "";
                    byte[] bFile = null;
                    // encode 1: the form field "data" holds Base64; with gzip it is
                    // Base64-decoded, unzipped to text, and that text is Base64-decoded again into
                    // the bytes.
                    if (encode == 1)
                    {
                        data = bImpl.Request("data", "");
                        if (gzip)
                        {
                            byte[] buffer = Convert.FromBase64String(data);
                            data = GZipUtil.UnZip(buffer);
                        }
                        bFile = Convert.FromBase64String(data);
                    }
                    else if (encode == 2)
                    {
                        // encode 2: raw bytes in the body; a body larger than totsize is read as
                        // text and reported as an error, and bFile stays null.
                        int buffsize = Request.TotalBytes;
                        Stream myStream = Request.InputStream;
                        if (buffsize > totSize)
                        {
                            StreamReader sr1 = new StreamReader(myStream, Request.ContentEncoding);
                            data = sr1.ReadToEnd();

                            response.msg = "上传数据流错误，请联系开发者并提供web地址！";
                            response.success = false;
                        }
                        else
                        {
                            bFile = new byte[buffsize];
                            myStream.Read(bFile, 0, bFile.Length);
                        }
                    }
                    else if (encode == 3)
                    {
                        //逗号字节
                        Stream myStream = Request.InputStream;
                        StreamReader sr1 = new StreamReader(myStream, Request.ContentEncoding);
                        data = sr1.ReadToEnd();
                        // encode 3: the body is comma-separated decimal byte values, so "72,105"
                        // becomes the two bytes 72 and 105; a value above 255 or a non-number
                        // throws and ends up in the catch below.
                        bFile = data.Split(new char[] { ',' }).Select(c => Convert.ToByte(c)).ToArray();
                    }
                    else
                    {
                        // Any other encode value: the whole body is Base64 text.
                        Stream myStream = Request.InputStream;
                        StreamReader sr1 = new StreamReader(myStream, Request.ContentEncoding);
                        data = sr1.ReadToEnd();
                        bFile = Convert.FromBase64String(data);
                    }

                    // Empty or missing bytes skip the save, and response keeps whatever the
                    // permission check or encoding step set.
                    if (bFile != null && bFile.Length > 0)
                    {
                        // Writes the chunk at position within a file of totSize bytes; non-module
                        // uploads pass true and AttcPath, while module uploads pass false and an
                        // empty root.
                        response = FileUtil.SaveFile(bFile, position, totSize,
                                    fileVPath,
                                    filename,
                                    this.AppDomain, !isModuleAttc, comfirm, isModuleAttc ? "" : AttcPath);
                        FileUtil.PathInfo pInfo = response.data as FileUtil.PathInfo;
                        // Stamps the uploader's name on the returned path info.
                        if (pInfo != null) pInfo.UserName = user.UserName;
                    }
                    if (isModuleAttc && response.success)
                    {
                        // This is the last chunk once position plus its length reaches totsize;
                        // for example, totsize 10, position 6 and 4 bytes gives 10 >= 10, so the
                        // file is finished and registered.
                        if ((position + bFile.Length) >= totSize)
                        {
                            FileUtil.PathInfo saved = (FileUtil.PathInfo)response.data;
                            hs["fPath"] = saved.RelativePath;//总数据
                            // totTime records the video length in seconds, or 0 for files that are
                            // not video.
                            hs["totTime"] = GetVideoInfo(saved.SavePath);
                            response = ToAttcStorage(saved, hs);
                            if (response.success) response = moduleImpl.AddAttcFileInfo(hs);
                            if (!response.success)
                            {
                                // If storing or registering fails, the saved file is deleted so no
                                // file is left without a record.
                                FileUtil.DeleteFile(saved.SavePath, this.AttcPath);
                            }
                            else
                            {
                                //删除文件预览图
                                string tile = string.Empty;
                                // The preview path is derived from the registered file's save
                                // path; an existing preview is removed.
                                string VPath = WebConfigUtil.GetViewDocHtmlPath(((FileUtil.PathInfo)response.data).SavePath, out tile);
                                if (File.Exists(VPath))
                                {
                                    System.IO.File.Delete(VPath);
                                }
                            }
                        }
                    }
                    // The delayed deletion is scheduled only after a successful last chunk; for
                    // example, existDelay 30 gives 30000 ms.
                    if (response.success && existDelay > 0 && (position + bFile.Length) >= totSize)
                    {
                        DateTimeUtil.SetTimeOut((object o) =>
                        {
                            FileUtil.DeleteFile(Path.Combine(fileVPath, filename), AttcPath);
                        },
                            existDelay * 1000);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full error detail goes to the log, while the client gets the shorter message
                // with data -1 and success false.
                LoggerHandler.Error(this, "上传错误：" + ex.GetErrMsg(true));
                response.data = -1;
                response.msg = "上传错误！" + ex.GetErrMsg(false);
                response.success = false;
            }
        }

        /// <summary>
        /// 移动文件到系统添加附件处理目录
        /// </summary>
        public void MoveFileTo()
        {
            // Same file name cleanup as DoWebUpload; this action has no RequestCheck attribute.
            string filename = bImpl.Request("filename", "")
                 .Replace("+", "")
                 .Replace(" ", "")
                 .Replace("%", "")
                 .Replace("\u00A0", "");
            // Defaults to "file"; it is passed on as "filepath".
            string filepath = bImpl.Request("filepath", "file");//对应WEB路径下注册的目录名
            //文件位置
            string newdir = bImpl.Request("newdir", "");//自定义目录，需要写到表中，方便重命名操作,
            string newname = bImpl.Request("newname", "");

            string specNo = bImpl.Request("specno", "");//仅附件有
            string sid = bImpl.Request("sid", "");
            string tid = bImpl.Request("tid", "");

            // typeid defaults to "1", and sid and tid are passed as svalue and tvalue;
            // ModuleImpl.MoveAttcFileInfo does the move and writes the record.
            Hashtable hs = new Hashtable {
                { "filepath",filepath },
                { "newdir",newdir },
                { "newname",newname } ,
                { "filename",filename } ,
                { "typeid",bImpl.Request("typeid", "1") },//1本地，2临时文件
                { "ver",bImpl.Request("ver", "") },//强制打版
                { "specno",specNo },
                { "svalue",sid },
                { "tvalue",tid } ,
                { "menucode",this.ModuleId }//模块路径
            };

            response = moduleImpl.MoveAttcFileInfo(hs);
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        [RequestCheck(CheckLogin = true, CheckParams = "ModuleId,idValue,urls")]
        public void DownLoadFiels()
        {
            // urls is a semicolon-separated list; each entry is URL-decoded, stripped of its query
            // string and reduced to its last path segment for the permission check.
            string[] urls = bImpl.Request("urls", "").Split(new char[] { ';' });
            string idValue = bImpl.Request("idValue", "");
            string specNo = bImpl.Request("speciesno", "");
            //去掉目录，只保留文件名称

            ArrayList fls = new ArrayList();
            ArrayList temps = new ArrayList();
            string path = string.Format("{0}/downLoadTemp", WebConfigUtil.FilePath);
            DataImpl d = new DataImpl() { dbOperator = this.dbOperator };
            // Set to false when any URL fails the permission check, so the final message can
            // mention the missing download permission.
            bool hasAut = true;
            for (int i = 0; i < urls.Length; i++)
            {
                string url = HttpUtility.UrlDecode(urls[i]).Split(new char[] { '?' })[0];
                if (string.IsNullOrEmpty(url)) continue;
                string fileName = url.Replace("/", "\\").Split(new char[] { '\\' }).Last();
                // Download permission (oper 2) is checked per URL only when a module other than
                // "-1" and a record id are given, using the record's parent id.
                if (!string.IsNullOrEmpty(this.ModuleId) && !string.IsNullOrEmpty(idValue) && this.ModuleId != "-1")
                {
                    response = d.GetAttcOperInfo(2, fileName
                        , d.GetAttcParentId(this.ModuleId, idValue), 0
                        , user.UserId, user.UserName, specNo,
                        0, this.ModuleId, idValue);
                    if (!response.success)
                    {
                        hasAut = false;
                        continue;
                    }
                }
                // The storage helper returns true when it handled the URL itself; its temp file is
                // zipped and later deleted, and a failed fetch just skips the URL.
                if (AttachmentStorageUtil.TryDownloadToTemp(d, url, path, out string minioTemp, out BaseResponse minioRes))
                {
                    //MinIO 的附件先下载到临时文件再打包
                    if (minioRes.success)
                    {
                        fls.Add(minioTemp);
                        temps.Add(minioTemp);
                    }
                    continue;
                }
                string fPath;
                // Other URLs are turned into absolute paths under AttcPath and kept only if
                // CheckFileAuthory accepts them.
                string turl =  FileUtil.ToAbsPath(url,this.AttcPath, out fPath) ;
                if (FileUtil.CheckFileAuthory(turl, this.AttcPath))
                {
                    fls.Add(turl);
                }
            }

            // The zip name joins a timestamp with a GUID without dashes, so simultaneous downloads
            // do not collide.
            string vPath = string.Format("/downLoadTemp/{0}_{1}.zip", DateTime.Now.ToString("yyyyMMddhhmmss"), Guid.NewGuid().ToString("N"));
            string zipPath = string.Format("{0}/{1}", WebConfigUtil.FilePath, vPath);
            // path and zipPath point to the same downLoadTemp folder, so it is created before
            // zipping.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            if (fls.Count > 0)
            {
                // GoZip takes the file list joined with semicolons; the temporary copies are
                // deleted once the zip exists.
                ZipUtil.GoZip(fls.SJoin(";"), zipPath, "");
                foreach (string temp in temps) File.Delete(temp);
                // The zip is removed after 600000 ms, which is ten minutes.
                DateTimeUtil.SetTimeOut((obj) =>
                {
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                }, 600000);
                // The returned URL is built from FileVPath and the zip's virtual path, then passed
                // to the ticket helper.
                response.data = SecureAttachmentTicketUtil.AppendTicketIfNeeded(string.Format("/{0}{1}", WebConfigUtil.FileVPath, vPath), 0, user, user.ServerId);//受控下载时带票据
                response.success = true;
            }
            else
            {
                // The permission hint naming the module is added only when at least one URL was
                // refused.
                response.success = false; response.msg = string.Format("没有可下载的文件{0}", hasAut ? "" : "，人员对模块" + ModuleId + "的下载权限不足，请检查！");
            }
        }
        /**
         * 功能：删除附件
         * */
        [RequestCheck(CheckLogin = true, Name = "删除附件", CheckParams = "filename|fileid")]
        public void DoDelete()
        {
            // CheckParams accepts either filename or fileid; folder defaults to "file" and is
            // URL-decoded.
            string folder = HttpUtility.UrlDecode(bImpl.Request("folder", "file")); //空间子目录名
            string idValue = bImpl.Request("idValue", "");
            string fileNo = bImpl.Request("fileNo", "");
            string filename = HttpUtility.UrlDecode(bImpl.Request("filename", ""));
            string specNo = bImpl.Request("speciesno", "");
            string fileId = bImpl.Request("fileId", ""); //附件ID，数据中心的附件数据
            // Only the last "/" segment of the decoded name is used for the permission check and
            // for deletion.
            string tfilename = (HttpUtility.UrlDecode(filename ?? "").Split(new char[] { '/' }).Last());
            // Delete permission is checked first (oper 3); fileId is converted to int for the
            // check.
            CheckAttcOper(3, tfilename, 0, specNo, StructUtil.ToInt32(fileId), moduleId: this.ModuleId, idValue: idValue);
            if (!response.success)
            {
                // If the check gave no message, a generic "no permission" message is used.
                response.msg = string.IsNullOrEmpty(response.msg) ? "没有操作权限！" : response.msg;
                return;
            }
            //删除文件附件
            folder = string.IsNullOrEmpty(folder) ? filename.Replace(tfilename, "") : folder;
            if (!string.IsNullOrEmpty(this.AppDomain))
            {
                folder = folder.Replace(this.AppDomain, "");
            }
            Hashtable hs = new Hashtable {{ "filename",filename} ,{ "menucode",this.ModuleId },
                                 { "key",bImpl.Request("key", "") },
                                { "value",idValue } ,{ "fileNo",fileNo }
            };
            // Deletion goes through attachment records whenever a module id or a file id is
            // present.
            bool isAttc = !string.IsNullOrEmpty(this.ModuleId) || !string.IsNullOrEmpty(fileId);
            if (isAttc)
            {
                if(!string.IsNullOrEmpty(fileId)){
                    // Delete by id first; when the result carries no "other" value and a name is
                    // known, it retries by module, record, spec, folder and name.
                    response = moduleImpl.DelAttcFile(fileId);
                    if (string.IsNullOrEmpty(response.other?.ToString() ?? "") && !string.IsNullOrEmpty(tfilename))
                    {
                        response = moduleImpl.DelAttcFile(this.ModuleId, idValue, specNo, folder, tfilename);
                    }
                }else{
                     response = moduleImpl.DelAttcFile(this.ModuleId, idValue, specNo, folder, tfilename);
                }
               
            } 
            else if (!string.IsNullOrEmpty(tfilename.Trim()))
            {
                response = FileUtil.DeleteFile(Path.Combine(folder, tfilename), this.AttcPath);
            }
            else
            {
                response.success = true;
            }
        }

        /**
         * 功能：保存图片浏览模式
         * */
        [RequestCheck(Name = "保存显示模式", CheckParams = "ModuleId")]
        public void SaveViewModule()
        {
            // Saves the vtype view mode for this module and user; success is the boolean returned
            // by SaveAttcViewModule.
            DataImpl d = new DataImpl() { dbOperator = this.dbOperator };
            response.success = d.SaveAttcViewModule(this.ModuleId, this.UserId, StructUtil.ToInt32(bImpl.Request("vtype", "")));
        }

        /// <summary>
        /// 附件存到 MinIO 时(AttachmentStorage=Minio)把已存的本地文件传上去, 登记 MinIO 标记路径; 本地副本登记后由 AddAttcFileInfo 删除
        /// </summary>
        private BaseResponse ToAttcStorage(FileUtil.PathInfo saved, Hashtable hs)
        {
            // The storage helper's result is returned as it is, while fPath and savePath are
            // written into the map either way, read after the helper has run, for AddAttcFileInfo
            // to use.
            BaseResponse res;
            AttachmentStorageUtil.TryUploadPathInfo(dataImpl, saved, out res);
            hs["fPath"] = saved.RelativePath;
            hs["savePath"] = saved.SavePath;
            return res;
        }

        /// <summary>
        /// Returns a video's length in whole seconds, and 0 for other extensions; the extension
        /// check is a case-sensitive substring search, so ".MP4" returns 0.
        /// </summary>
        public static long GetVideoInfo(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            string extType = ".avi,.wmv,.mpeg,.mp4,.m4v,.mov,.asf,.flv,.f4v,.rmvb,.rm,.3gp,.vob";
            if (!string.IsNullOrEmpty(fileInfo.Extension) && extType.IndexOf(fileInfo.Extension) > -1)
            {
                MediaFile inputMediaFile = new MediaFile { Filename = filePath };
                using (var engine = new Engine())
                {
                    // GetMetadata fills inputMediaFile.Metadata, and the engine is disposed once
                    // it returns.
                    engine.GetMetadata(inputMediaFile);
                }
                TimeSpan ts = inputMediaFile.Metadata.Duration;
                // Integer division truncates, so a 95.7-second video gives 95.
                return Convert.ToInt32(ts.Ticks / TimeSpan.TicksPerSecond);
            }
            else
            {
                return 0;
            }
        }
    }
}
