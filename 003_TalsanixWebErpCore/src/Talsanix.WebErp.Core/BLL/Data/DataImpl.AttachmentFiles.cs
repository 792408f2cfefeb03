/*
 * Handles attachment-file data for the partial DataImpl. GetAttcOperInfo asks the stored procedure
 * p_SystemAttachOperation whether an attachment operation may go ahead. Other methods list, look
 * up and delete rows of P_fm_FileTab, and read or save a per-user view mode in P_fm_WebCusSetTab.
 * Every query goes through the shared dbOperator with named parameters, and null string arguments
 * become empty strings first. GetAttcOperInfo keeps OperStoreHasMPms and OperStoreHasComfirmPms,
 * which record whether the procedure accepts optional parameters, so it inspects the procedure
 * once and reuses the answer. When the NAttcOper setting reads as true, the operation check is
 * skipped and file listing is not filtered by permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data;
using System.Web;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        //取附件操作脚本
        public virtual BaseResponse GetAttcOperInfo(int operType, string fileName, string dirTabId, long fileSize, string userId, string userName,
            string specNo, int fileId, string moduleId, string idValue, int comfirm, bool forceStoreCheck)
        {
            var resp = new BaseResponse();

            // The procedure is consulted when forceStoreCheck is set, or when there is a user id
            // other than "0", the user name is not "管理员", and NAttcOper is not true; in every
            // other case the else branch returns success without touching the database.
            if (forceStoreCheck || (!string.IsNullOrEmpty(userId) && userName != "管理员" && userId != "0" && !Web.Core.Util.WebConfigUtil.Get("NAttcOper", "").ToBoolean()))
            {
                // Without forceStoreCheck, an empty specNo means there is no node to check, so
                // success is returned early; with forceStoreCheck the check goes on even for an
                // empty specNo.
                if (!forceStoreCheck && string.IsNullOrEmpty(specNo))
                {
                    resp.success = true;
                    return resp;
                }

                // Nulls become empty strings so every parameter gets a value and the failure
                // message can append specNo.
                fileName = fileName ?? "";
                dirTabId = dirTabId ?? "";
                userName = userName ?? "";
                specNo = specNo ?? "";
                moduleId = moduleId ?? "";
                idValue = idValue ?? "";

                //因为上传不能取到fileid，故通过文件名查询fileid
                try
                {
                    // For operType 2 or 3 with no fileId, the id is looked up by shown name
                    // (vname, else sName) under a speciesno prefix, so specNo "A01" also matches
                    // rows with "A0102".
                    if (fileId == 0 && (operType == 2 || operType == 3))
                    {
                        var sql1 = "select fileId from P_fm_FileTab f where isnull(f.vname, f.sName)=@fileName and f.speciesno like @speciesNo";
                        fileId = dbOperator.ExecuteScalar(sql1, dbOperator.GetParameter("@fileName", fileName, DbType.String),
                            dbOperator.GetParameter("@speciesNo", specNo + "%", DbType.String)).ToInt32();
                    }

                    // The output parameter carries the procedure's message, up to 2000 characters,
                    // and the return-value parameter carries the status read after the call.
                    var msgPm = dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
                    var returnPm = dbOperator.GetParameter("@return", 0, DbType.Int32, 4, ParameterDirection.ReturnValue);

                    var pms = new List<DbParameter>() {
                        dbOperator.GetParameter("@opertype", operType, DbType.Int32),
                        dbOperator.GetParameter("@fileSpecisNo", specNo, DbType.String),
                        dbOperator.GetParameter("@fileid", fileId, DbType.Int32),
                        dbOperator.GetParameter("@filename", fileName, DbType.String),
                        dbOperator.GetParameter("@filesize", fileSize, DbType.Int32),
                        dbOperator.GetParameter("@operatorid", userId, DbType.Int32),
                        dbOperator.GetParameter("@operatorname", userName, DbType.String, 50),
                        msgPm,
                        returnPm
                    };

                    //检查是否有 模块编号、业务值参数
                    if (OperStoreHasMPms == null)
                    {
                        // The procedure's parameter list is read only while OperStoreHasMPms is
                        // null; both flags are set together here, so later calls skip this lookup.
                        var storePms = dbOperator.GetStoreParams("p_SystemAttachOperation");
                        OperStoreHasMPms = storePms.Any(pm => pm.ParameterName.ToLower() == "@dllcoid");
                        OperStoreHasComfirmPms = storePms.Any(pm => pm.ParameterName.ToLower() == "@comfirmflag");
                    }

                    // The flags are nullable, so only an explicit true adds the module id and
                    // business value parameters.
                    if (OperStoreHasMPms == true)
                    {
                        pms.Add(dbOperator.GetParameter("@dllcoid", moduleId, DbType.String));
                        pms.Add(dbOperator.GetParameter("@idValue", idValue, DbType.String));
                    }

                    if (OperStoreHasComfirmPms == true)
                    {
                        pms.Add(dbOperator.GetParameter("@comfirmflag", comfirm, DbType.String));
                    }

                    // The DataSet returned by the procedure is decoded by DecodeSaveResult only
                    // when the status is 1.
                    var ds = dbOperator.ExecuteDataSet("p_SystemAttachOperation", CommandType.StoredProcedure, pms.ToArray(), "attachoper", true);

                    // A return value of 1 means the operation is allowed; any other value is a
                    // failure and is also stored in data.
                    var result = Convert.ToInt32(returnPm.Value.ToString());
                    resp.data = result;

                    if (result == 1)
                    {
                        resp.success = true;
                        resp.msg = LanguageUtil.Success;
                        resp.other = DecodeSaveResult(ds);
                    }
                    else
                    {
                        var msg = msgPm.Value.ToString();
                        resp.success = false;
                        // The failure text ends with the node number, and carriage returns become
                        // HTML line breaks, e.g. "denied\r" with specNo "A01" gives "denied<br
                        // />,节点编号：A01".
                        resp.msg = (msg + ",节点编号：" + specNo).Replace("\r", "<br />");
                        resp.data = result;
                    }
                }
                catch (Exception ex)
                {
                    resp.success = false;
                    // An exception becomes a failure with data 0; the node number is added after
                    // each carriage return in the error text, so a message with no carriage return
                    // carries no node number.
                    resp.msg = ex.GetErrMsg(false).Replace("\r", "<br />节点编号：" + specNo);
                    resp.data = 0;
                }
            }
            else
            {
                resp.success = true;
            }

            return resp;
        }
        //已经重构的获取附件挡墙模块的所有附件方法
        public DataTable GetAttcFiles(string moduleId, string idValue, string dirTabId, string speciesNo = "", string stepCode = "")
        {
            dirTabId = dirTabId ?? "";
            speciesNo = speciesNo ?? "";
            stepCode = stepCode ?? "";

            // Each optional filter is added to the SQL only when its value is given, and its
            // parameter is added in step. Null stepcode counts as 0, so stepCode "0" also matches
            // rows with no step.
            var sqlStep = string.IsNullOrEmpty(stepCode) ? "" : "and isnull(f.stepcode,0)=@stepCode";
            var sqlSpeciesNo = string.IsNullOrEmpty(speciesNo) ? "" : "and (f.speciesno like @speciesNo)";

            var pms = new List<DbParameter>() {
                dbOperator.GetParameter("@parentid", dirTabId, DbType.String),
            };

            if (!string.IsNullOrEmpty(stepCode))
            {
                pms.Add(dbOperator.GetParameter("@stepCode", stepCode, DbType.String));
            }

            if (!string.IsNullOrEmpty(speciesNo))
            {
                // speciesNo is a prefix, e.g. "A01" becomes "A01%" and also lists files of deeper
                // nodes.
                pms.Add(dbOperator.GetParameter("@speciesNo", speciesNo + "%", DbType.String));
            }

            var sql = string.Format(@"select p.EmployeeName username ,f.* from P_fm_FileTab f
                    left join p_employeetab p on f.creator=p.employeeid
                    where f.parentid=@parentid {0} {1}", sqlStep, sqlSpeciesNo);

            //根据文件操作规则过滤 【有操作人员权限才显示该附件】
            if (!string.IsNullOrEmpty(speciesNo) && !Web.Core.Util.WebConfigUtil.Get("NAttcOper", "").ToBoolean()
                && dbOperator.ExecuteScalar("select 1 from bmp_ProductSpeciesTab where speciesno=@speciesNo", 
                    dbOperator.GetParameter("@speciesNo", speciesNo, DbType.String)).ToBoolean())
            {
                // Reached only when speciesNo is given, NAttcOper is not true, and
                // bmp_ProductSpeciesTab has a row with exactly that speciesno. Spaces are stripped
                // from the user name to match the space-stripped operator lists.
                pms.Add(dbOperator.GetParameter("@userName", user.UserName.Replace(" ", ""), DbType.String));
                pms.Add(dbOperator.GetParameter("@userId", user.UserId, DbType.String));
                // The inner join keeps a file if the user appears in any of the upload, download,
                // delete or preview operator lists, if any of those lists is empty, or if the user
                // created it. Commas around both sides force whole-name matches: ",li," is not
                // found in ",wang,lili,". Files whose speciesno has no row of its own in
                // bmp_ProductSpeciesTab are dropped by this join.
                sql = string.Format(@"select p.EmployeeName username ,f.* from P_fm_FileTab f
                    inner join bmp_ProductSpeciesTab op on f.speciesno=op.speciesno and 
                        (charIndex(','+@userName+',',','+replace(op.uploadOper,' ','')+',')>0  or isnull(op.uploadOper,'')='' 
                        or charIndex(','+@userName+',',','+replace(op.downloadOper,' ','')+',')>0  or isnull(op.downloadOper,'')='' 
                        or charIndex(','+@userName+',',','+replace(op.deleteOper,' ','')+',')>0 or isnull(op.deleteOper,'')='' 
                        or charIndex(','+@userName+',',','+replace(op.previewOper,' ','')+',')>0 or isnull(op.previewOper,'')=''
                        or f.creator=@userId)
                    left join p_employeetab p on f.creator=p.employeeid
                    where f.parentid=@parentid {0} {1}", sqlStep, sqlSpeciesNo);
            }

            // Column names are lowercased so callers can read fields by lowercase keys.
            var dt = dbOperator.ExecuteDataTable(sql, pms.ToArray()).ToLowerColumnName();

            return dt;
        }

        public DataTable GetAttcFileInfo(string parntId, string moduleId, string name, int fileId)
        {
            parntId = parntId ?? "";
            moduleId = moduleId ?? "";
            name = name ?? "";

            // By default the first row with this module, parent directory and shown name is
            // returned.
            var sql = "select top 1 * from P_fm_FileTab where dllcoid=@moduleId and parentid=@parentid and isnull(vname, sname)=@name";

            // A positive fileId takes priority, and the other three arguments are then ignored.
            if (fileId > 0)
            {
                sql = "select * from P_fm_FileTab where fileId=@fileId";
                return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@fileId", fileId, System.Data.DbType.Int32));
            }
            else
                return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                    dbOperator.GetParameter("@parentid", parntId, DbType.String), dbOperator.GetParameter("@name", name, DbType.String));
        }

        //通过文件路径获取附件信息
        public DataTable GetAttcFileInfoByWebPath(string requestPath, string relativePath, string absoluteUrl)
        {
            // Backslashes become forward slashes, and each input is matched both as given and
            // URL-decoded.
            requestPath = (requestPath ?? "").Replace("\\", "/");
            var decodedPath = HttpUtility.UrlDecode(requestPath) ?? requestPath;
            relativePath = (relativePath ?? "").Replace("\\", "/").TrimStart('/');
            var fileVPath = WebConfigUtil.FileVPath;
            if (string.IsNullOrEmpty(fileVPath))
            {
                // With no configured virtual path, the web root folder defaults to "fileRoot".
                fileVPath = "fileRoot";
            }
            // E.g. FileVPath "/files/" and relativePath "a/b.pdf" give "/files/a/b.pdf".
            var webPath = "/" + fileVPath.Trim('/').Replace("\\", "/") + "/" + relativePath;
            var decodedWebPath = HttpUtility.UrlDecode(webPath) ?? webPath;
            absoluteUrl = (absoluteUrl ?? "").Replace("\\", "/");
            var decodedAbsoluteUrl = HttpUtility.UrlDecode(absoluteUrl) ?? absoluteUrl;
            // The stored webpath is normalised (backslash to slash, %23 to #). A match on any of
            // the six full-path candidates ranks 0. A match of its tail on "/" + relativePath
            // ranks 1; the leading slash keeps "a/b.pdf" from matching "/x/aa/b.pdf". A row with
            // no webpath whose computed absolute path equals relativePath ranks 2. Up to 20 rows
            // come back, best rank first and then highest fileId. securespeciesno takes the file's
            // speciesno, or the directory's when it is empty.
            var sql = @"
select top 20 f.*, d.pid idvalue, d.dirid dirtabid, isnull(nullif(f.speciesno,''), d.speciesno) securespeciesno,
    case
        when replace(replace(isnull(f.webpath,''),'\','/'), '%23', '#') in (@requestPath, @decodedPath, @webPath, @decodedWebPath, @absoluteUrl, @decodedAbsoluteUrl) then 0
        when @relativePath <> '' and right(replace(replace(isnull(f.webpath,''),'\','/'), '%23', '#'), len(@relativePath) + 1)='/' + @relativePath then 1
        when isnull(f.webpath,'')='' and replace(dbo.fun_fm_getAbsolutePath(f.fileId),'\','/')=@relativePath then 2
        else 9
    end matchrank
from P_fm_FileTab f
left join P_fm_DirectoryTab d on f.ParentID=d.dirId
where
    replace(replace(isnull(f.webpath,''),'\','/'), '%23', '#') in (@requestPath, @decodedPath, @webPath, @decodedWebPath, @absoluteUrl, @decodedAbsoluteUrl)
    or (
        @relativePath <> ''
        and (
            right(replace(replace(isnull(f.webpath,''),'\','/'), '%23', '#'), len(@relativePath) + 1)='/' + @relativePath
            or (
                isnull(f.webpath,'')=''
                and replace(dbo.fun_fm_getAbsolutePath(f.fileId),'\','/')=@relativePath
            )
        )
    )
order by
    case
        when replace(replace(isnull(f.webpath,''),'\','/'), '%23', '#') in (@requestPath, @decodedPath, @webPath, @decodedWebPath, @absoluteUrl, @decodedAbsoluteUrl) then 0
        when @relativePath <> '' and right(replace(replace(isnull(f.webpath,''),'\','/'), '%23', '#'), len(@relativePath) + 1)='/' + @relativePath then 1
        when isnull(f.webpath,'')='' then 2
        else 9
    end,
    f.fileId desc";

            return dbOperator.ExecuteDataTable(sql,
                dbOperator.GetParameter("@requestPath", requestPath, DbType.String),
                dbOperator.GetParameter("@decodedPath", decodedPath, DbType.String),
                dbOperator.GetParameter("@webPath", webPath, DbType.String),
                dbOperator.GetParameter("@decodedWebPath", decodedWebPath, DbType.String),
                dbOperator.GetParameter("@absoluteUrl", absoluteUrl, DbType.String),
                dbOperator.GetParameter("@decodedAbsoluteUrl", decodedAbsoluteUrl, DbType.String),
                dbOperator.GetParameter("@relativePath", relativePath, DbType.String)).ToLowerColumnName();
        }

        public DataTable GetTempAttcFiles(string tempId)
        {
            // Returns files in every directory whose PID equals tempId.
            tempId = tempId ?? "";
            var sql = @"select f.* from P_fm_FileTab f
                   inner join P_fm_DirectoryTab d on f.ParentId=d.dirId where d.PID=@tempId";

            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@tempId", tempId, DbType.String)).ToLowerColumnName();
        }

        public int DelAttcFileInfo(string dirTabId, string moduelId, string specNo, string fileName, string fileId = "")
        {
            dirTabId = dirTabId ?? "";
            moduelId = moduelId ?? "";
            specNo = specNo ?? "";
            fileName = fileName ?? "";
            fileId = fileId ?? "";

            // When a fileId is given, only that row is deleted and the other arguments are
            // ignored.
            if (!string.IsNullOrEmpty(fileId))
            {
                return dbOperator.ExecuteNonQuery("delete from P_fm_FileTab where fileId=@fileId",
                dbOperator.GetParameter("@fileId", fileId, DbType.String));
            }
            else
            {
                //删除文件
                var res = dbOperator.ExecuteNonQuery("delete from P_fm_FileTab where parentid=@parentid and isnull(vname, sname)=@fileName", dbOperator.GetParameter("@parentid", dirTabId, DbType.String),
                    dbOperator.GetParameter("@fileName", fileName, DbType.String));

                // If nothing was deleted by directory and name, and both module and specNo are
                // given, rows are deleted by exact speciesno, module and name. That can remove
                // several rows; the count of affected rows is returned.
                if (res <= 0 && !string.IsNullOrEmpty(moduelId) && !string.IsNullOrEmpty(specNo))
                {
                    res = dbOperator.ExecuteNonQuery("delete from P_fm_FileTab where speciesno=@speciesNo and dllcoid=@moduleId and isnull(vname, sname)=@fileName",
                        dbOperator.GetParameter("@speciesNo", specNo, DbType.String), dbOperator.GetParameter("@moduleId", moduelId, DbType.String),
                        dbOperator.GetParameter("@fileName", fileName, DbType.String));
                }

                return res;
            }
        }

        //取阅览模式
        public int GetAttcViewModule(string moduleId, string userId)
        {
            moduleId = moduleId ?? "";
            userId = userId ?? "";

            // A stored null viewType reads as 0.
            var type = dbOperator.ExecuteScalar("select isnull(viewType,0) from P_fm_WebCusSetTab where dllcoid=@dllcoid and operatorId=@userid",
                dbOperator.GetParameter("@dllcoid", moduleId, DbType.String),
                dbOperator.GetParameter("@userId", userId, DbType.String));

            return StructUtil.ToInt32(type);
        }

        //保存阅览模式
        public bool SaveAttcViewModule(string moduleId, string userId, int viewType)
        {
            moduleId = moduleId ?? "";
            userId = userId ?? "";

            // Update first; a row is inserted only when the update changed nothing, and true means
            // one of the two statements changed a row.
            var ok = dbOperator.ExecuteNonQuery("update P_fm_WebCusSetTab set viewType=@type where dllcoid=@dllcoid and operatorId=@userid",
                dbOperator.GetParameter("@dllcoid", moduleId, DbType.String),
                dbOperator.GetParameter("@userId", userId, DbType.String),
                dbOperator.GetParameter("@type", viewType, DbType.Int32)) > 0;

            if (!ok)
            {
                ok = dbOperator.ExecuteNonQuery("insert into P_fm_WebCusSetTab(dllcoid,operatorId,viewType)values(@dllcoid,@userid,@type)",
                    dbOperator.GetParameter("@dllcoid", moduleId, DbType.String),
                    dbOperator.GetParameter("@userId", userId, DbType.String),
                    dbOperator.GetParameter("@type", viewType, DbType.Int32)) > 0;
            }
            return ok;
        }

        /// <summary>
        /// 根据模式取获取对应的流程图配置表名
        /// </summary>
        private static string GetFlowChartStepCfgTable(int moduleType)
        {
            // moduleType 0 selects the dll flow step table and 1 the bill table; any other value
            // gives an empty string.
            switch (moduleType)
            {
                case 0:
                    return "P_Systemdlltabflowtypestepcfg";
                case 1:
                    return "p_systembillflowtypestepcfg";
            }
            return "";
        }
    }
}
