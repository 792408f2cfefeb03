/*
 * Handles chunked attachment uploads for a document. Check reports whether the final file or its
 * ".temp" partial exists, Save writes a chunk into the ".temp" file, and AddFileInfo moves that
 * file to its final name and inserts a T_SystemFileTab row. All three build the same folder by
 * formatting PubModelAccFilePath with menucode, value and fileNo. They reject any of those values,
 * or the file name, that is "." or ".." or that contains invalid file-name characters.
 */
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using System;
using System.Collections;
using System.Data;
using System.IO;
using Talsanix.Data.ADO;
using Talsanix.WebErp.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using WebConfigUtil = Talsanix.Web.Core.Util.WebConfigUtil;

namespace Zalrabex.WebErp.Core.BLL.Impl
{
    public class FileImpl : OptBaseImpl
    {
        /// <summary>
        /// Appends ".temp" unless the name already ends in "temp". For example, "a.pdf" becomes
        /// "a.pdf.temp", while "a.pdf.temp" and an empty name are returned as they are.
        /// </summary>
        private string toTempFileName(string filename)
        {
            if (!string.IsNullOrEmpty(filename) && !filename.EndsWith("temp"))
            {
                return string.Format("{0}.{1}", filename, "temp");
            }
            return filename;
        }
        /// <summary>
        /// Null and empty values pass. Rejecting invalid file-name characters, which include the
        /// path separators, keeps each value to a single folder level.
        /// </summary>
        private static bool IsPathSegment(string value)
        {
            value = value ?? "";
            return value != "." && value != ".." && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        private static BaseResponse InvalidPathResponse()
        {
            return new BaseResponse { success = false, msg = "附件路径参数无效" };
        }
        public BaseResponse Check(Hashtable fInfos)
        {
            string menuCode = fInfos["menucode"]?.ToString() ?? "";
            string keyvalue = fInfos["value"]?.ToString() ?? "";
            // GetFileName strips any directory part from the client-supplied name before it is
            // validated.
            string fn = Path.GetFileName(fInfos["filename"]?.ToString() ?? "");
            string fileNo = fInfos["fileNo"]?.ToString() ?? "";
            if (!IsPathSegment(menuCode) || !IsPathSegment(keyvalue) || !IsPathSegment(fileNo) || !IsPathSegment(fn))
            {
                return InvalidPathResponse();
            }

            BaseResponse response = FileUtil.CheckExistsFile(String.Format(WebConfigUtil.PubModelAccFilePath, menuCode, keyvalue, fileNo), toTempFileName(fn));
            BaseResponse response1 = FileUtil.CheckExistsFile(String.Format(WebConfigUtil.PubModelAccFilePath, menuCode, keyvalue, fileNo), fn);
            // other is set to 1 when either the ".temp" check or the final-name check reported
            // "1", and to 0 otherwise. The rest of the response comes from the final-name check.
            response1.other = (response.other?.ToString() ?? "") == "1" || (response1.other?.ToString() ?? "") == "1" ? 1 : 0;
            return response1;
        }
        public BaseResponse Save(byte[] buffer, Hashtable fInfos)
        {
            string username = fInfos["username"]?.ToString() ?? "";//用户名
            string userid = fInfos["userid"]?.ToString() ?? "";//用户id
            string menuCode = fInfos["menucode"]?.ToString() ?? "";//单据编码
            string key = fInfos["key"]?.ToString() ?? "";//单据唯一主键
            string keyvalue = fInfos["value"]?.ToString() ?? "";//单据id
            string fn = toTempFileName(Path.GetFileName(fInfos["filename"]?.ToString() ?? ""));//上传文件名
            string filesize = fInfos["filesize"]?.ToString() ?? "";//文件大小
            string fileNo = fInfos["fileNo"]?.ToString() ?? "";//文件类型(附件种类)
            // Passed to SaveFile as the start position of this chunk.
            int beginInt = fInfos["position"].ToInt32();//开始位置
            if (!IsPathSegment(menuCode) || !IsPathSegment(keyvalue) || !IsPathSegment(fileNo) || !IsPathSegment(fn))
            {
                return InvalidPathResponse();
            }

            // Chunks go to the ".temp" name, so the final name appears only after AddFileInfo
            // moves the file.
            return FileUtil.SaveFile(buffer, beginInt, 0, String.Format(WebConfigUtil.PubModelAccFilePath, menuCode, keyvalue, fileNo), fn, AppDomain, true, 0, null);

        }
        public BaseResponse AddFileInfo(Hashtable fInfos)
        {
            BaseResponse response = new BaseResponse();

            string menuCode = fInfos["menucode"]?.ToString() ?? "";
            string keyvalue = fInfos["value"]?.ToString() ?? "";
            string fileNo = fInfos["fileNo"]?.ToString() ?? "";
            if (!IsPathSegment(menuCode) || !IsPathSegment(keyvalue) || !IsPathSegment(fileNo) || !IsPathSegment(Path.GetFileName(fInfos["filename"]?.ToString() ?? "")))
            {
                return InvalidPathResponse();
            }
            //临时文件上传目录
            string fileDirectory = String.Format(WebConfigUtil.PubModelAccFilePath, menuCode, keyvalue, fileNo);
            // The same GetFileName reduction is applied again for @FileName, so the moved file and
            // the inserted row carry the same name.
            string fileName = Path.GetFileName(fInfos["filename"]?.ToString() ?? "");
            string filetempname = toTempFileName(fileName);
            string filepath = Path.Combine(fileDirectory, filetempname);
            //移动文件
            FileUtil.MoveTo(filepath, fileDirectory, fileName, AttcPath);

            // The insert and SELECT @@identity run as one batch, so ExecuteScalar returns the new
            // row's id. FileState starts at 0, and CreateDate comes from the database clock.
            string sql = @"insert into T_SystemFileTab ([FileName]
                      ,[FileSize]
                      ,[FilePath]
                      ,[SpeciesNo]
                      ,[MenuCode]
                      ,[PrimaryKey]
                      ,[PrimaryValue]
                      ,[CreateID]
                      ,[CreateName]
                      ,[CreateDate],FileState) values(@FileName,@FileSize,@FilePath,@SpeciesNo,@MenuCode,@PrimaryKey,@PrimaryValue,@CreateID,@CreateName,getdate(),0);select @@identity;";

            try
            {
                var val = dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@FileName", Path.GetFileName(fInfos["filename"]?.ToString() ?? ""), DbType.String),
                    dbOperator.GetParameter("@FileSize", fInfos["filesize"], DbType.String),
                    dbOperator.GetParameter("@FilePath", string.Format(WebConfigUtil.PubModelAccFilePath, fInfos["menucode"], fInfos["value"], fInfos["fileNo"]), DbType.String),
                    dbOperator.GetParameter("@SpeciesNo", fInfos["fileNo"], DbType.String),
                    dbOperator.GetParameter("@MenuCode", fInfos["menucode"], DbType.String),
                    dbOperator.GetParameter("@PrimaryKey", fInfos["key"], DbType.String),
                    dbOperator.GetParameter("@PrimaryValue", fInfos["value"], DbType.String),
                    dbOperator.GetParameter("@CreateID", fInfos["userid"], DbType.Int32),
                    dbOperator.GetParameter("@CreateName", fInfos["username"], DbType.String)
                    );
                int id = val.ToInt32();
                // Success requires a positive id. On an exception only msg is set, and the file
                // has already been moved to its final name by then.
                response.success = id > 0;
                response.other = id;
            }
            catch (Exception ex)
            {
                response.msg = ex.Message;
            }
            return response;
        }
        /// <summary>
        /// Removes the rows that match both the path and the name, with single quotes in each value
        /// doubled. Returns true when at least one row was deleted.
        /// </summary>
        private bool DeleteFileInfo(string fileName, string filePath)
        {
            string sql = string.Format("delete T_SystemFileTab where filePath='{0}' and fileName='{1}'", (filePath ?? "").Replace("'", "''"), (fileName ?? "").Replace("'", "''"));
            return dbOperator.ExecuteNonQuery(sql, true) > 0;
        }
    }
}
