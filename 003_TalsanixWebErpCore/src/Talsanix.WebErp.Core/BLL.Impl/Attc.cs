/*
 * Moves stored attachments between records, lists a record's attachment URLs, and turns temporary
 * attachments into permanent ones, for files kept either on local disk or in MinIO. Each move
 * first relocates the file, through AttachmentStorageUtil for MinIO paths and FileUtil.MoveTo for
 * local ones, and only afterwards writes the new location to P_fm_FileTab. A MinIO source object
 * is deleted by DeleteMinioSourceAfterMove only once that row update has gone through. Target
 * folders come from dataImpl.GetAcFileFolder, which also yields the parent directory id stored
 * with each file row. Local web paths are rebuilt segment by segment by BuildLocalAttcWebPath.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Storage;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;
using NPOI.HSSF.Util;
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 附件类
    /// </summary>
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// Moves one attachment of record svalue in module menucode into the folder of record
        /// tvalue and returns the move or table-update response. The file row is found by the
        /// source parent id and fileName. When the BOM_TDPR procedure exists, it supplies the new
        /// file number and stored name; otherwise the file keeps newName. If no row matches, a
        /// plain file move of filepath into newdir is tried instead.
        /// </summary>
        public BaseResponse MoveAttcFileInfo(Hashtable fInfos)
        {
            BaseResponse res = new BaseResponse();
            var menucode = fInfos["menucode"]?.ToString() ?? "";
            var svalue = fInfos["svalue"]?.ToString() ?? "";
            var tvalue = fInfos["tvalue"]?.ToString() ?? "";
            var fileName = fInfos["filename"]?.ToString() ?? "";
            var filePath = fInfos["filepath"]?.ToString() ?? "";
            var newdir = fInfos["newdir"]?.ToString() ?? "";
            var newName = !string.IsNullOrEmpty(fInfos["newname"]?.ToString() ?? "") ? fInfos["newname"]?.ToString() ?? "" : fileName;
            var ver = fInfos["ver"]?.ToString() ?? "";
            var specno = fInfos["specno"]?.ToString() ?? "";
            // Rejected before any lookup or move when a segment of the path, folder or name is
            // made only of dots, for example "..".
            if (HasParentSegment(filePath) || HasParentSegment(newdir) || HasParentSegment(newName))
            {
                res.success = false;
                res.msg = "文件路径无效！";
                return res;
            }
            var parentId = dataImpl.GetAttcParentId(menucode, svalue, false);
            // Type ids below 1 are raised to 1, so 0 or -3 both give 1.
            var typeId = Math.Max(StructUtil.ToInt32(fInfos["typeid"]), 1);
            var attcDt = dataImpl.GetAttcFileInfo(parentId, menucode, fileName, 0);
            if (attcDt == null || attcDt.Rows.Count == 0)
            {
                res.msg = "未找到文件！";
                // Without a file row the message stays "not found" unless both a source path and a
                // target folder were passed; in that case the plain move's result replaces it.
                if (!string.IsNullOrEmpty(filePath) && !string.IsNullOrEmpty(newdir))
                {
                    res = FileUtil.MoveTo(filePath, newdir, newName, AttcPath);
                }
            }
            else
            {
                var fileId = DataTableUtil.Get(attcDt.Rows[0], "fileid")?.ToString() ?? "";
                // The stored webpath is URL-decoded so the MinIO check and the move work on the
                // raw path.
                var filePath2 = System.Web.HttpUtility.UrlDecode(DataTableUtil.Get(attcDt.Rows[0], "webpath")?.ToString() ?? "");
                var isMinioPath = MinioPathUtil.IsMinioPath(filePath2);
                // The caller's newdir is replaced by tvalue's folder, and parentId is overwritten
                // with the target directory id that the updated row will point to.
                newdir = dataImpl.GetAcFileFolder(menucode, tvalue, specno, out parentId, false);
                // Prefixes the virtual file root when it is missing (case-insensitive); if
                // FileVPath were "files", "a/b" would become "/files/a/b" and "/files/a/b" would
                // stay as is.
                if (!newdir.TrimStart('/').StartsWith(WebConfigUtil.FileVPath, StringComparison.OrdinalIgnoreCase))
                {
                    newdir = "/" + WebConfigUtil.FileVPath + "/" + newdir.TrimStart('/');
                }
                // newRelDir, the folder relative to AttcPath, is what local moves use, while
                // newdir stays the virtual path used for web paths and MinIO targets.
                FileUtil.ToAbsPath(newdir, AttcPath, out var newRelDir);//本地移动用附件根目录下的目录
                var functionCode = "BOM_TDPR";
                if (dataImpl.IsExitPro(functionCode))
                {
                    DbParameter[] dbParams = {
                        dbOperator.GetParameter("@productid", tvalue, System.Data.DbType.String, 100),
                        dbOperator.GetParameter("@hz", "."+fileName.Split('.').Last(), System.Data.DbType.String,200),
                        dbOperator.GetParameter("@typeid", typeId,System.Data.DbType.Int32),
                        dbOperator.GetParameter("@ver", ver,System.Data.DbType.String,100)
                    };

                    DataSet ds = dbOperator.ExecuteDataSet(functionCode, System.Data.CommandType.StoredProcedure, dbParams, "fileInfo", true);
                    // Only the first row of the first table is used; with no rows nothing is moved
                    // or updated and res keeps the value it was created with.
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        var fileInfo = DataTableUtil.ToHashTable(ds.Tables[0].Rows[0]);
                        string fileNo = fileInfo["v"]?.ToString() ?? "";
                        // Backslashes become slashes so "p" can be appended to newdir as a
                        // web-style path.
                        string fileLocalPath = (fileInfo["p"]?.ToString() ?? "").Replace("\\", "/");
                        LoggerHandler.Debug(this, string.Format("生成文件版本{0},{1},{2},{3},{4},{5},{6}",
                            JSON.Encode(fileInfo), fileName, typeId, tvalue, fileName.Split('.').Last(),
                            JSON.Encode(fInfos), Request("typeid", "")));
                        string webPath;
                        if (isMinioPath)
                        {
                            // A false return means the storage configuration could not be used;
                            // the failure is returned before the table is touched.
                            if (!AttachmentStorageUtil.TryMoveStoredPath(dataImpl, filePath2, newdir + "/" + fileLocalPath,
                                out webPath, out var minioMoveRes))
                            {
                                minioMoveRes.success = false;
                                minioMoveRes.msg = "MinIO附件移动失败：当前存储配置不可用";
                            }
                            if (!minioMoveRes.success)
                            {
                                return minioMoveRes;
                            }
                        }
                        else
                        {
                            // On a failed local move the method exits without writing the table.
                            var localMoveRes = FileUtil.MoveTo(filePath2, newRelDir, fileLocalPath, AttcPath);
                            if (!localMoveRes.success)
                            {
                                return localMoveRes;
                            }
                            webPath = BuildLocalAttcWebPath(newdir, fileLocalPath);
                        }
                        // Only vname is changed here; sname keeps its stored value while fileno
                        // records the procedure's number.
                        var item = new Hashtable {
                            { "fileid",  fileId},
                            {"vname",  fileLocalPath},
                            { "parentid" ,parentId},
                            { "fileno" ,fileNo},
                            { "creator" ,user.UserId},
                            { "createtime",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},
                            { "webpath" ,webPath}
                        };
                        res = AddOrUpdTable(new ArrayList { item }, "P_fm_FileTab", "fileid", false);
                        // The MinIO source is removed only after the row points at the new object,
                        // so a failed update leaves the original still referenced and present.
                        if (res.success && isMinioPath)
                        {
                            DeleteMinioSourceAfterMove(filePath2, webPath);
                        }
                        SysLog($"{user.UserName}在模块{menucode}记录{svalue}上传附件{fileLocalPath}", "上传附件");
                    }
                }
                else
                {
                    // Without the procedure, the file is moved under newName and both sname and
                    // vname take that name.
                    if (isMinioPath)
                    {
                        if (!AttachmentStorageUtil.TryMoveStoredPath(dataImpl, filePath2, newdir + "/" + newName,
                            out var storedTargetPath, out var minioMoveRes))
                        {
                            minioMoveRes.success = false;
                            minioMoveRes.msg = "MinIO附件移动失败：当前存储配置不可用";
                        }
                        if (!minioMoveRes.success)
                        {
                            // A failed MinIO move becomes the result and no row is updated.
                            res = minioMoveRes;
                        }
                        else
                        {
                            var logicalWebPath = storedTargetPath;
                            var item = new Hashtable {
                                { "fileid",  fileId},
                                { "sname" ,newName},
                                {"vname",  newName},
                                { "parentid" ,parentId},
                                { "creator" ,user.UserId},
                                { "createtime",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},
                                { "webpath" ,logicalWebPath}
                            };
                            res = AddOrUpdTable(new ArrayList { item }, "P_fm_FileTab", "fileid", false);
                            if (res.success)
                            {
                                DeleteMinioSourceAfterMove(filePath2, logicalWebPath);
                            }
                        }
                    }
                    else
                    {
                        // Local move first; on failure the table is left unchanged.
                        res = FileUtil.MoveTo(filePath2, newRelDir, newName, AttcPath);
                        if (!res.success)
                        {
                            return res;
                        }
                        var item = new Hashtable {
                            { "fileid",  fileId},
                            { "sname" ,newName},
                            {"vname",  newName},
                            { "parentid" ,parentId},
                            { "creator" ,user.UserId},
                            { "createtime",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},
                            { "webpath" , BuildLocalAttcWebPath(newdir, newName) }
                        };
                        res = AddOrUpdTable(new ArrayList { item }, "P_fm_FileTab", "fileid", false);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Deletes the original MinIO object after a recorded move. Nothing happens for non-MinIO
        /// sources or when the target is the same path (ordinal compare), since deleting then would
        /// remove the moved object itself. A failed delete is only written to the debug log and
        /// does not change the caller's result.
        /// </summary>
        private void DeleteMinioSourceAfterMove(string sourceStoredPath, string targetStoredPath)
        {
            if (!MinioPathUtil.IsMinioPath(sourceStoredPath) ||
                sourceStoredPath.Equals(targetStoredPath, StringComparison.Ordinal))
            {
                return;
            }

            var res = AttachmentStorageUtil.DeleteStoredPath(dataImpl, sourceStoredPath, AttcPath);
            if (!res.success)
            {
                LoggerHandler.Debug(this, "MinIO移动附件清理源对象失败：" + res.msg);
            }
        }

        /// <summary>
        /// True when any segment split on '/' or '\', in either the raw path or its URL-decoded
        /// form, is at least two characters and consists only of dots and whitespace. "a/../b",
        /// "a/%2e%2e/b" and ". ." give true; a single "." or "a..b" gives false, and null or empty
        /// gives false.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            return new[] { path, System.Web.HttpUtility.UrlDecode(path) ?? "" }
                .SelectMany(p => p.Split('/', '\\'))
                .Select(s => s.Trim())
                .Any(s => s.Length > 1 && s.Trim('.').Trim().Length == 0);
        }

        /// <summary>
        /// Joins folder and name and URL-encodes each segment on its own, so the '/' separators
        /// stay literal while characters inside names are encoded. Empty segments from leading,
        /// trailing or doubled slashes are dropped, so "/files//a" plus "b.txt" gives
        /// "/files/a/b.txt" with each part encoded. The result starts with "/", or is "" when every
        /// segment is empty.
        /// </summary>
        private string BuildLocalAttcWebPath(string fileDir, string fileName)
        {
            var encodedPath = string.Empty;
            var pathParts = (fileDir + "/" + fileName).Split('/');
            foreach (var part in pathParts)
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }

                encodedPath += "/" + FileUtil.UrlEncode(part, false, true);
            }

            return encodedPath;
        }

        /// <summary>
        /// 根据模块的附件编号获取记录对应的附件路径，以,分割
        /// </summary>
        public BaseResponse GetAttcFilePaths(string moduleId, string idValue, string specNo, string stepCode, string dot = "&")
        {
            BaseResponse res = new BaseResponse();
            // pValue, the record's directory id, is what the file query below filters on.
            var fileFolder = dataImpl.GetAcFileFolder(moduleId, idValue, specNo, out var pValue, false);
            var dt = dataImpl.GetAttcFiles(moduleId, idValue, pValue, specNo, stepCode);
            var urls = new ArrayList();
            foreach (DataRow row in dt.Rows)
            {
                // The display name prefers vname and falls back to sname.
                var fileName = (DataTableUtil.Get(row, "vname", DataTableUtil.Get(row, "sname", ""))?.ToString() ?? "");
                var localFileName = fileName;
                var filePath = row["webpath"]?.ToString() ?? "";
                string fileDir = "";
                var creatTime = DataTableUtil.Get(row, "CreateTime")?.ToString() ?? "";
                var creatName = DataTableUtil.Get(row, "username")?.ToString() ?? "";
                // MinIO paths are resolved to a web URL; rows with no webpath get one computed
                // from the record folder.
                if (MinioPathUtil.IsMinioPath(filePath))
                {
                    filePath = AttachmentStorageUtil.ResolveWebPath(dataImpl, filePath);
                }
                else if (string.IsNullOrEmpty(filePath))
                {
                    FileUtil.GetFileSavePath(fileFolder, null, AppDomain,
                        AttcPath, ref fileName, out fileDir, out filePath);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // Needs a current HTTP request: its scheme and host are stripped to make
                        // the URL site-relative, and '#' is escaped so it is not read as a
                        // fragment.
                        filePath = filePath
                            .Replace($"{System.Web.HttpContext.Current.Request.Url.Scheme}://{System.Web.HttpContext.Current.Request.Url.Authority}", "")
                            .Replace("#", "%23");
                    }
                }
                if (fileName != null)
                {
                    // GetFileSavePath can change fileName through ref; when the original name has
                    // a space, the encoded changed name in the URL is swapped back for the encoded
                    // original.
                    if (localFileName.IndexOf(" ", StringComparison.Ordinal) > -1)
                    {
                        filePath = filePath.Replace(FileUtil.UrlEncode(fileName,false,true),
                            FileUtil.UrlEncode(localFileName, false, true));
                    }
                }
                // Creator and creation time are appended as a query using the given separator;
                // with the default "&" this gives "path?&name&time".
                filePath = $"{filePath}?{dot}{creatName}{dot}{creatTime}";
                filePath = SecureAttachmentTicketUtil.AppendTicketIfNeeded(filePath,
                    StructUtil.ToInt32(DataTableUtil.Get(row, "fileid")), user, GetAttachmentServerId());
                urls.Add(filePath);
            }
            // URLs are joined with commas, and res.other carries the result of CheckAttcAuthory
            // for the record.
            res.data = ListUtil.SJoin(urls, ',');
            res.success = true;
            res.other= CheckAttcAuthory(moduleId, idValue);
            return res;
        }

        /// <summary>
        /// 保存附件，并且转正式附件
        /// </summary>
        private void UpdateTempAttcInfo(string moduleId, string tempId, string newId)
        {
            // Any exception is logged and swallowed, so the caller gets no failure signal and a
            // partly finished move may remain.
            try
            {
                var dt = dataImpl.GetTempAttcFiles(tempId);//临时附件列表
                // With no temporary files nothing runs, including the cleanup at the end.
                if (dt.Rows.Count > 0)
                {
                    // The species number of the first row is used for both the temporary and the
                    // new folder.
                    var specNo = DataTableUtil.Get(dt.Rows[0], "speciesno")?.ToString() ?? "";
                    var tempFileFolder = dataImpl.GetAcFileFolder(moduleId, tempId, specNo, out string pValue, false);
                    // Single quotes are doubled because these ids are spliced into SQL text.
                    var escapedNewId = (newId ?? "").Replace("'", "''");
                    var escapedTempId = (tempId ?? "").Replace("'", "''");
                    // Directory rows under the temporary id are re-pointed to the new id before
                    // the new folder is looked up.
                    dbOperator.ExecuteNonQuery($"update  P_fm_DirectoryTab set sname='{escapedNewId}',pid='{escapedNewId}' where pid='{escapedTempId}'", true);
                    var newFileFolder = dataImpl.GetAcFileFolder(moduleId, newId,specNo, out var newpValue, false);
                    // A placeholder name makes GetFileSavePath return the temporary folder's disk
                    // path; each local source path is later built by replacing that name with the
                    // row's stored name.
                    string fileName = "temp.temp";
                    var tempFileDir = FileUtil.GetFileSavePath(tempFileFolder, null, AppDomain,
                        AttcPath, ref fileName, out var dirPath, out var webPath);
                    //文件系统中移动位置
                    SysLog($"{user.UserName}在模块{moduleId}记录{newId}移动附件{fileName}", "移动临时附件");
                    foreach (DataRow row in dt.Rows)
                    {
                        string fileSrcPath = row["sname"]?.ToString() ?? "";
                        var fileNewName = fileSrcPath;
                        var webpath = System.Web.HttpUtility.UrlDecode(row["webpath"]?.ToString() ?? "");
                        BaseResponse moveRes;
                        // A non-empty name from GetAttcFileName replaces the stored name as the
                        // target name.
                        var tempFileName = GetAttcFileName(moduleId, newId, fileSrcPath);
                        if (!string.IsNullOrEmpty(tempFileName))
                        {
                            fileNewName = tempFileName;
                        }
                        if (MinioPathUtil.IsMinioPath(webpath))
                        {
                            // The moved MinIO path is put in moveRes.data so the update below
                            // treats both storage kinds alike.
                            if (!AttachmentStorageUtil.TryMoveStoredPath(dataImpl, webpath, newFileFolder + "/" + fileNewName,
                                out var movedWebPath, out moveRes))
                            {
                                moveRes.success = false;
                                moveRes.msg = "MinIO临时附件转正式附件失败：当前存储配置不可用";
                            }
                            if (moveRes.success)
                            {
                                moveRes.data = movedWebPath;
                            }
                        }
                        else
                        {
                            moveRes = FileUtil.MoveTo(dirPath.Replace(fileName, fileSrcPath), newFileFolder, fileNewName, AttcPath, true);
                        }
                        // The file row is updated only when the move returned a non-empty value
                        // other than "9".
                        if (!string.IsNullOrEmpty(moveRes.data?.ToString() ?? "") && (moveRes.data?.ToString() ?? "") !=  "9")
                        {
                            var escapedData = (moveRes.data?.ToString() ?? "").Replace("'", "''");
                            var escapedParentId = (newpValue ?? "").Replace("'", "''");
                            var escapedFileId = (DataTableUtil.Get(row, "fileId")?.ToString() ?? "").Replace("'", "''");
                            var updatedRows=dbOperator.ExecuteNonQuery($"update  P_fm_FileTab set parentid='{escapedParentId}', webpath='{escapedData}' where fileId='{escapedFileId}'", true);
                            // The MinIO source is deleted only when at least one row took the new
                            // path.
                            if (updatedRows > 0 && MinioPathUtil.IsMinioPath(webpath))
                            {
                                DeleteMinioSourceAfterMove(webpath, moveRes.data?.ToString() ?? "");
                            }
                        }
                    }
                    // Removes file rows, then directories, whose pid starts with "temp_" and that
                    // were created over a day before the database clock; files go first because
                    // they are matched through their directory.
                    dbOperator.ExecuteNonQuery($@"delete f from P_fm_FileTab f inner join P_fm_DirectoryTab p on f.parentid=p.dirId where CHARINDEX( 'temp_',p.pid)=1 and p.CreateTime<DATEADD (day,-1, GETDATE());delete  P_fm_DirectoryTab  where CHARINDEX( 'temp_',pid)=1 and CreateTime<DATEADD (day,-1, GETDATE());", true);
                    // Deletes folders under FilePath named "temp_..." created more than a day ago
                    // by the server clock.
                    FileUtil.DeleteFloder(WebConfigUtil.FilePath, dirInfo => dirInfo.Name.StartsWith("temp_") && dirInfo.CreationTime < DateTime.Now.AddDays(-1));
                }
            }
            catch (Exception ex)
            {
                log.Error("附件上传时出错", ex);
            }
        }
    }
}
