/*
 * Records uploaded attachment files against module records in the file table P_fm_FileTab.
 * AddAttcFileInfo registers a file that is already stored, either as a MinIO object or as a local
 * file under the attachment root. AddAttcFileInfo1 first moves a temporary file into the record's
 * attachment folder and then registers it. Both build the same column hashtable, copy key values
 * from the module's current row, and insert or update depending on the comfirm flag. Both also
 * write a system log entry, raise the after-upload event and delete the stored file if the
 * database save fails. DeleteLocalMinioUploadCopy removes the local copy and PNG thumbnail that
 * remain after a MinIO upload.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Storage;
using Talsanix.WebErp.Core.Aop.ModuleAop;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    { 
        /// <summary>
        /// Registers an already-saved attachment. The storage path comes from one of three sources:
        /// a MinIO object path in fPath, a local path in fPath, or a save path built from the
        /// record's attachment folder.
        /// </summary>
        [ModuleAspect]
        public BaseResponse AddAttcFileInfo(Hashtable fInfos)
        {
            var result = new BaseResponse();
            var startTime = DateTime.Now;
            var menucode = fInfos["menucode"]?.ToString() ?? "";
            var value = fInfos["value"]?.ToString() ?? "";
            var fileNo = fInfos["fileNo"]?.ToString() ?? "";
            var specNo = fInfos["specNo"]?.ToString() ?? "";
            var stepCode = fInfos["stepCode"]?.ToString() ?? "";
            var dirTabId = fInfos["dirTabId"]?.ToString() ?? "";
            var fileName = fInfos["filename"]?.ToString() ?? "";
            var attcdate = fInfos["attcdate"]?.ToString() ?? "";
            var totTime = fInfos["totTime"]?.ToString() ?? "";
            var filePath = fInfos["filePath"]?.ToString() ?? "";
            var comfirm = fInfos["comfirm"].ToInt32();
            // Without a caller-supplied spec number, the module's default attachment spec is used,
            // so the row and the folder lookup share the same spec.
            specNo = string.IsNullOrEmpty(specNo) ? dataImpl.GetAttcBmpSpec(menucode) : specNo;
            // The folder and its parent directory id must be known together, so if either is
            // missing both are re-derived from module, record value and spec.
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(dirTabId))
            {
                filePath = dataImpl.GetAcFileFolder(menucode, value, specNo, out dirTabId, false);
            }
            var fPath = fInfos["fPath"]?.ToString() ?? "";
            // This flag selects the storage branch and also decides later whether existence and
            // path-length checks and local cleanup apply.
            var minioPath = MinioPathUtil.IsMinioPath(fPath);
            var newFileName = fileName;
            var fileSize = fInfos["filesize"]?.ToString() ?? "";
            string webRelPath;
            string webPath;
            string savePath;
            if (minioPath)
            {
                // For MinIO the stored object path is kept as the relative web path, and the
                // caller must supply savePath, which may be empty.
                webRelPath = fPath;
                webPath = AttachmentStorageUtil.ResolveWebPath(dataImpl, fPath);
                savePath = fInfos["savePath"]?.ToString() ?? "";
            }
            else if (!string.IsNullOrWhiteSpace(fPath))
            {
                try
                {
                    string inferredRoot;
                    // Resolves fPath to an absolute path against the attachment root, then
                    // normalises it so that the root containment check compares full paths.
                    savePath = Path.GetFullPath(FileUtil.ToAbsPath(fPath, AttcPath, out inferredRoot));
                    var attRoot = Path.GetFullPath(AttcPath).TrimEnd('\\', '/');
                    // Rejects any resolved path outside the attachment root, for example one
                    // reached through ".." segments, before anything is written to the table.
                    if (!FileUtil.IsPathInRoot(savePath, attRoot))
                    {
                        result.success = false;
                        result.msg = "保存失败，附件路径不在允许目录内！";
                        return result;
                    }
                    // The resolved path is passed back through ToAbsPath only to get its
                    // root-relative part.
                    FileUtil.ToAbsPath(savePath, AttcPath, out string effectiveTempRoot);
                    if (string.IsNullOrEmpty(effectiveTempRoot) || effectiveTempRoot == "/")
                    {
                        // Fallback relative part, for example attRoot "D:\att" and savePath
                        // "D:\att\m1\a.pdf" give "/m1/a.pdf".
                        effectiveTempRoot = "/" + savePath.Substring(attRoot.Length).TrimStart('\\', '/').Replace("\\", "/");
                    }
                    // Prefixes the configured virtual file directory, so FileVPath "files" turns
                    // "/m1/a.pdf" into "/files/m1/a.pdf".
                    webRelPath = "/" + WebConfigUtil.FileVPath.Trim('/') + effectiveTempRoot.Replace("\\", "/");
                    // The absolute URL uses the configured AppDomain when set, otherwise the
                    // domain of the current request.
                    webPath = string.IsNullOrEmpty(AppDomain)
                        ? $"{WebUtil.GetRequestDomain()}{FileUtil.UrlEncode(webRelPath, false, true)}"
                        : $"{AppDomain}{FileUtil.UrlEncode(webRelPath, false, true)}";
                }
                catch (Exception ex)
                {
                    // Any failure while resolving the path ends the call with a failure response
                    // instead of throwing to the caller.
                    LoggerHandler.Error(typeof(ModuleImpl), $"解析附件实际保存路径失败：{ex.Message}", ex);
                    result.success = false;
                    result.msg = "保存失败，附件路径无效！";
                    return result;
                }
            }
            else
            {
                // GetFileSavePath may rename the file through the ref argument, so newFileName,
                // not fileName, is what gets recorded.
                savePath = FileUtil.GetFileSavePath(filePath, null, AppDomain, AttcPath, ref newFileName, out webRelPath, out webPath);
            }
            // The path-length limit is checked only for local files, because a MinIO object has no
            // local folder path.
            if (!minioPath && !FileUtil.CheckSaveViewFolderLength(savePath, out var pathLimitMsg))
            {
                result.success = false;
                result.msg = pathLimitMsg;
                return result;
            }
            // A MinIO file is taken as present, while a local file must exist on disk or the
            // request fails with the "target file missing" message.
            result.success = minioPath || File.Exists(savePath);
            var fileExists = result.success;
            if (result.success)
            {
                // Only local web paths are URL-encoded, and MinIO object paths are stored
                // unchanged.
                var webSrcPath = minioPath ? webRelPath : FileUtil.UrlEncode(webRelPath, false, true);
                var fInfosNew = new Hashtable();
                fInfosNew.Add("dllcoid", menucode);
                fInfosNew.Add("sname", newFileName);
                fInfosNew.Add("vname", newFileName);
                fInfosNew.Add("parentid", dirTabId);
                fInfosNew.Add("filesize", fileSize);
                fInfosNew.Add("creator", user.UserId);
                fInfosNew.Add("speciesno", specNo);
                // The file number is the text before the first underscore, so "F01_a.pdf" gives
                // "F01" and a name without an underscore is used whole.
                fInfosNew.Add("fileno", newFileName.Split('_').FirstOrDefault());
                fInfosNew.Add("stepcode", stepCode);
                fInfosNew.Add("webpath", webSrcPath);
                fInfosNew.Add("attcdate", attcdate);
                fInfosNew.Add("tottime", totTime);
                var module = GetModule(menucode);
                // The module's current row is loaded only when a record value is given.
                if (module != null && !string.IsNullOrEmpty(value))
                {
                    SetUpdateRow(module, null, value);
                    if (module.Updrow != null)
                    {
                        // Each configured field name is read with its braces stripped, so
                        // "{billno}" reads column "billno", and an unconfigured field stores an
                        // empty string.
                        fInfosNew["keyvalue1"] = string.IsNullOrEmpty(module.AttcField1) ? "" : (object)DataTableUtil.Get(module.Updrow, module.AttcField1.Trim('{').Trim('}'), null);
                        fInfosNew["keyvalue2"] = string.IsNullOrEmpty(module.AttcField2) ? "" : (object)DataTableUtil.Get(module.Updrow, module.AttcField2.Trim('{').Trim('}'), null);
                        fInfosNew["keyvalue3"] = string.IsNullOrEmpty(module.AttcField3) ? "" : (object)DataTableUtil.Get(module.Updrow, module.AttcField3.Trim('{').Trim('}'), null);
                    }
                }
                var fileId = 0;
                // When comfirm is 1, an existing row with the same directory, module and file name
                // is reused by its id, so the save updates it rather than adding a duplicate.
                if (comfirm == 1)
                {
                    var dt = dataImpl.GetAttcFileInfo(dirTabId, menucode, newFileName, 0);
                    if (dt.Rows.Count > 0)
                    {
                        fileId = ((object)DataTableUtil.Get(dt.Rows[0], "fileId", null)).ToInt32();
                        fInfosNew["fileid"] = fileId;
                    }
                }
                // fileId 0 means no existing row was found, and that value decides the
                // insert-or-update flag.
                result = AddOrUpdTable(new ArrayList { fInfosNew }, "P_fm_FileTab", "fileid", fileId == 0, null);
                SysLog($"{user.UserName}在模块{menucode}记录{value}上传附件{newFileName} {(result.success ? "成功" : "失败")}", "上传附件");
                if (result.success)
                {
                    // The new row's id is read from result.other as returned by AddOrUpdTable, and
                    // it is empty when result.other is null.
                    result.data = new FileUtil.PathInfo()
                    {
                        WebPath = webPath,
                        WebRelPath = webSrcPath,
                        RelativePath = webRelPath,
                        SavePath = savePath,
                        OldFileName = fileName,
                        FileName = newFileName,
                        UserName = user.UserName,
                        fileId = ((object)result.other)?.ToString() ?? ""
                    };
                    // The after-upload event receives the same result object, so handlers can see
                    // or change what is returned.
                    eventHandler.CallAfterUploadFile(new FileUtil.PathInfo()
                    {
                        WebPath = webPath,
                        SavePath = savePath,
                        fileId = ((object)result.other)?.ToString() ?? "",
                        ModuleId = menucode,
                        IdValue = value,
                        SpecNo = specNo,
                        TotSize = ((object)fileSize).ToInt64(),
                        StepCode = stepCode,
                        FileName = newFileName,
                        OldFileName = fileName
                    }, result);
                    // Once the MinIO object is recorded, the local upload copy and its thumbnail
                    // are no longer needed.
                    if (minioPath)
                    {
                        DeleteLocalMinioUploadCopy(savePath);
                    }
                }
                else
                {
                    // On a failed database save the stored file is deleted so that no file remains
                    // without a table row.
                    if (fileExists)
                    {
                        if (minioPath)
                        {
                            AttachmentStorageUtil.DeleteStoredPath(dataImpl, webSrcPath, AttcPath);
                            DeleteLocalMinioUploadCopy(savePath);
                        }
                        else
                        {
                            FileUtil.DeleteFile(savePath, AttcPath);
                        }
                    }
                }
            }
            else
            {
                result.msg = "保存失败，目标文件不存在！";
            }
            return result;
        }

        /// <summary>
        /// Moves a temporary upload at fPath into the record's attachment folder, then registers it
        /// the same way as AddAttcFileInfo.
        /// </summary>
        [ModuleAspect]
        public BaseResponse AddAttcFileInfo1(Hashtable fInfos)
        {
            var result = new BaseResponse();
             var startTime =DateTime.Now;
            var menucode = fInfos["menucode"]?.ToString() ?? "";
            var value = fInfos["value"]?.ToString() ?? "";
            var fileNo = fInfos["fileNo"]?.ToString() ?? "";
            var specNo = fInfos["specNo"]?.ToString() ?? "";
            var stepCode = fInfos["stepCode"]?.ToString() ?? "";
            var fileName = fInfos["filename"]?.ToString() ?? "";
            var attcdate = fInfos["attcdate"]?.ToString() ?? "";
            var totTime = fInfos["totTime"]?.ToString() ?? "";
            // The folder and its parent directory id are always derived here, and no
            // caller-supplied path is accepted.
            var filePath = dataImpl.GetAcFileFolder(menucode, value, specNo, out string parentId, false);
            var comfirm = fInfos["comfirm"].ToInt32();
            // The length check uses the incoming file name because the final name is chosen only
            // afterwards.
            var fullPath = Path.Combine( AttcPath, filePath, Path.GetFileName(fileName));
            if (!FileUtil.CheckSaveViewFolderLength(fullPath, out string pathVLimitMsg))
            {
                result.success = false;
                result.msg = pathVLimitMsg;
                return result;
            }
            // The incoming name is kept if the caller marked it renamed or NAttcReName is on.
            // Otherwise, without fileNo, a folder-specific name is generated, and with fileNo
            // "F01" and "a.pdf" the result is "F01_a.pdf".
            var newFileName = (fInfos["renamed"].ToBoolean() || ((object)WebConfigUtil.Get("NAttcReName", "0")).ToBoolean())  ? fileName : (string.IsNullOrEmpty(fileNo) ? FileUtil.CreateAttcFileName(Path.Combine(WebConfigUtil.FilePath, filePath), Path.GetFileName(fileName), 1) : string.Format("{0}_{1}", fileNo, Path.GetFileName(fileName)));
            var fPath = fInfos["fPath"]?.ToString() ?? "";
            var fileSize = fInfos["filesize"]?.ToString() ?? "";
            specNo = string.IsNullOrEmpty(specNo) ? dataImpl.GetAttcBmpSpec(menucode) : specNo;
            // webPath receives the relative web path and fullWebPath the absolute URL, which is
            // the reverse of how the names read.
            var savePath = FileUtil.GetFileSavePath(filePath, null, AppDomain, AttcPath, ref newFileName, out string webPath, out string fullWebPath);
            // MoveTo performs the move and its response becomes the result, with comfirm == 1
            // passed as its final flag.
            result = FileUtil.MoveTo(fPath, filePath, newFileName, AttcPath, comfirm == 1);
            // startTime is reset here, so the logged duration covers only the steps after the
            // move.
            startTime = DateTime.Now;
            var movefileIsOk = result.success;
            if (result.success)
            {
                // Removes the temporary source directory if the move left it empty.
                FileUtil.DeleteEmptyDir(fPath);
                var webSrcPath = FileUtil.UrlEncode(webPath, false, true);

                var fInfosNew = new Hashtable();
                fInfosNew.Add("dllcoid", menucode);
                fInfosNew.Add("sname", newFileName);
                fInfosNew.Add("vname", newFileName);
                fInfosNew.Add("parentid", parentId);
                fInfosNew.Add("filesize", fileSize);
                fInfosNew.Add("creator", user.UserId);
                fInfosNew.Add("speciesno", specNo);
                fInfosNew.Add("fileno", newFileName.Split('_').FirstOrDefault());
                fInfosNew.Add("stepcode", stepCode);
                fInfosNew.Add("webpath", webSrcPath);
                fInfosNew.Add("attcdate", attcdate);
                fInfosNew.Add("tottime", totTime);
                var module = GetModule(menucode);
                if (module != null && !string.IsNullOrEmpty(value))
                {
                    SetUpdateRow(module, null, value);
                    if (module.Updrow != null)
                    {
                        fInfosNew["keyvalue1"] = string.IsNullOrEmpty(module.AttcField1) ? "" : (object)DataTableUtil.Get(module.Updrow, module.AttcField1.Trim('{').Trim('}'), null);
                        fInfosNew["keyvalue2"] = string.IsNullOrEmpty(module.AttcField2) ? "" : (object)DataTableUtil.Get(module.Updrow, module.AttcField2.Trim('{').Trim('}'), null);
                        fInfosNew["keyvalue3"] = string.IsNullOrEmpty(module.AttcField3) ? "" : (object)DataTableUtil.Get(module.Updrow, module.AttcField3.Trim('{').Trim('}'), null);
                    }
                }
                var fileId = 0;
                if (comfirm == 1)
                {
                    var dt = dataImpl.GetAttcFileInfo(parentId, menucode, newFileName, 0);
                    if (dt.Rows.Count > 0)
                    {
                        fileId = ((object)DataTableUtil.Get(dt.Rows[0], "fileId", null)).ToInt32();
                        fInfosNew["fileid"] = fileId;
                    }
                }

                result = AddOrUpdTable(new ArrayList { fInfosNew }, "P_fm_FileTab", "fileid", fileId == 0, null);
                SysLog($"{user.UserName}在模块{menucode}记录{value}上传附件{newFileName} {(result.success ? "成功" : "失败")}", "上传附件");
                if (result.success)
                {
                    result.data = new FileUtil.PathInfo()
                    {
                        WebPath = fullWebPath,
                        WebRelPath = webSrcPath,
                        RelativePath = webPath,
                        SavePath = savePath,
                        OldFileName = fileName,
                        FileName = newFileName,
                        UserName = user.UserName,
                        fileId = ((object)result.other)?.ToString() ?? ""
                    };
                    eventHandler.CallAfterUploadFile(new FileUtil.PathInfo()
                    {
                        WebPath = fullWebPath,
                        SavePath = savePath,
                        fileId = ((object)result.other)?.ToString() ?? "",
                        ModuleId = menucode,
                        IdValue = value,
                        SpecNo = specNo,
                        TotSize = ((object)fileSize).ToInt64(),
                        StepCode = stepCode,
                        FileName = newFileName,
                        OldFileName = fileName
                    }, result);
                }
                else
                {
                    // Undoes the move by deleting the placed file when the database save fails.
                    if (movefileIsOk)
                        FileUtil.DeleteFile(Path.Combine(filePath, newFileName), AttcPath);
                }
            }
            var timeSpan = DateTime.Now - startTime;
            LoggerHandler.Debug(this, $"保存附件耗时{timeSpan.TotalMilliseconds}ms");
            return result;
        }
        /// <summary>
        /// The thumbnail is assumed to sit in a sibling folder named after the file's folder with
        /// "_high" removed and "_thum" appended, under the same base name with a .png extension.
        /// </summary>
        private void DeleteLocalMinioUploadCopy(string savePath)
        {
            // An empty savePath, which the MinIO branch allows, has no local copy to remove.
            if (string.IsNullOrEmpty(savePath))
            {
                return;
            }
            try
            {
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }

                var file = new FileInfo(savePath);
                if (file.Directory == null)
                {
                    return;
                }

                // For example "D:\att\img_high\a.jpg" leads to "D:\att\img_thum\a.png".
                var thumbDir = file.DirectoryName.Replace("_high", "") + "_thum";
                var thumbName = Path.GetFileNameWithoutExtension(file.Name) + ".png";
                var thumbPath = Path.Combine(thumbDir, thumbName);
                if (File.Exists(thumbPath))
                {
                    File.Delete(thumbPath);
                }
            }
            catch (Exception ex)
            {
                // Cleanup failures are only logged at debug level and never affect the upload
                // result.
                LoggerHandler.Debug(this, "MinIO附件本地副本清理失败：" + ex.GetErrMsg(false));
            }
        }
 
    }
}
