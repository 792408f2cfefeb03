/*
 * Runs a bill's audit or forced-return stored procedure, and reads and writes attachment rows in
 * P_fm_FileTab and related database functions. AuditBill builds the procedure's parameters from
 * the module and its state, and adds optional ones only when the chosen procedure declares them.
 * Folder lookups chain together: GetAcFileFolder resolves a folder id through GetAttcParentId. It
 * then asks fun_fm_getRelativePath for the path, picking its arguments from that function's
 * parameter count, which is cached in a static property shared by all instances. GetAttTreeData
 * builds one of three SQL dialects to list files and folders for a tree, and SaveAttcFileInfo
 * inserts a file row and returns its new identity.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using Talsanix.Data.ADO.Operate;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Newtonsoft.Json.Linq;
using Talsanix.WebErp.Core.BLL.Impl;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl:OptBaseImpl
    {
        /// <summary>
        /// Static, so any value set on these is shared by every DataImpl instance in the process;
        /// null is a state separate from true and false.
        /// </summary>
        private static bool? OperStoreHasMPms { get; set; }
        private static bool? OperStoreHasComfirmPms { get; set; }

        #region 审核
        //modulecode 单据模块标识 单据id isBack（退回）
        public BaseResponse AuditBill(BillModule module, BillStateEn stateEn)
        {
            // A null state returns at once with only msg set; success keeps whatever default
            // BaseResponse gives it.
            var result = new BaseResponse();
            if (stateEn == null)
            {
                result.msg = "未找到单据！";
                return result;
            }
            bool isForward = stateEn.Direction.ToUpper().Equals("F");//审核操作
            // IsBack alone picks the procedure, p_BillAuditBack for a forced return and
            // p_BillAudit otherwise; Direction is still passed as @Direction in both cases.
            string SpName = stateEn.IsBack ? "p_BillAuditBack" : "p_BillAudit";
            if (stateEn.IsBack)
            {
                // On a return any remark from the caller is overwritten, so @auditAdvice carries
                // the forced-return text with the current user's name.
                stateEn.Remark = String.Format("由【{0}】强制退回", user.UserName);
            }
            #region 审核操作
            // Parameters sent on every call; @Direction is declared with size 1, so a single
            // character such as F is expected.
            var parameters = new List<DbParameter> {
                dbOperator.GetParameter("@typeCode", module.ModuleId, DbType.String, 10),
                dbOperator.GetParameter("@stepCode", stateEn.StepCode, DbType.Int32, 4),
                dbOperator.GetParameter("@billDocumentId", module.IdValue, DbType.String, 100),
                dbOperator.GetParameter("@operatorid", user.UserId.ToInt32(), DbType.Int32),
                dbOperator.GetParameter("@operatorName", user.UserName, DbType.String),
                dbOperator.GetParameter("@auditAdvice", stateEn.Remark, DbType.String),
                dbOperator.GetParameter("@Direction", stateEn.Direction,DbType.String,1)
            };
            // Reads the procedure's declared parameters so that @auditSignature is sent only when
            // the procedure accepts it; the match ignores case, so @AuditSignature also counts.
            // Size -1 declares an unbounded string.
            var paraArray = dbOperator.GetStoreParams(SpName);
            if (paraArray.Any(pm => string.Equals(pm.ParameterName, "@auditSignature", StringComparison.OrdinalIgnoreCase)))
            {
                parameters.Add(
                    dbOperator.GetParameter("@auditSignature", stateEn.AuditSignature, DbType.String, -1));
            }
            // Only the forward audit procedure gets these three; a blank BackStepCode becomes -1
            // before conversion, e.g. "" gives -1 and "3" gives 3, and @hint_opers is always sent
            // empty.
            if (!stateEn.IsBack)
            {
                parameters.Add(dbOperator.GetParameter("@backStepCode", (string.IsNullOrWhiteSpace(stateEn.BackStepCode) ? "-1" : stateEn.BackStepCode).ToInt32(), DbType.Int32));
                parameters.Add(dbOperator.GetParameter("@hint_opers", "", DbType.String));
                parameters.Add(dbOperator.GetParameter("@comfirm_opers", stateEn.comfirmOpers, DbType.String));
            }
            // The response from ExecSelectOperStore replaces the local one, and its msg is then
            // rewritten below according to success.
            result = this.ExecSelectOperStore(SpName, module, stateEn, parameters);
            #endregion
            if (result.success)
            {
                result.msg = "操作成功";
            }
            else
            {
                // On failure the message from the procedure call is kept after the failure prefix,
                // e.g. a msg of X becomes 操作失败,错误原因：X.
                result.msg = string.Format("操作失败,错误原因：{0}", result.msg);
            }
            return result;
        }
        #endregion

        #region 获取单据附件树
        [AopFilter]
        public DataTable GetAttTreeData(string moduleCode, string specNo)
        {
            string sqlPrimary = "";
            // Each database type gets its own dialect of the same query; any type other than
            // SqlServer or MySql falls to the default branch, which uses nvl, || and LISTAGG.
            switch (dbOperator.DataBase)
            {
                case DatabaseType.SqlServer:
                    // The inner query unions file rows of the module from P_fm_FileTab (top-level
                    // rows excluded except one whose sName is diningFile) joined to their parent,
                    // with undeleted sl_rate_sheet_bill rows of the module, which are skipped
                    // altogether when moduleCode is dining_order. The outer query calls a row a
                    // file when namec holds a dot and a folder otherwise: a bill row whose
                    // pathname is a.b gets namec rapid. plus its filename, so it is a file, while
                    // a pathname without a dot yields rapid and a folder.
                    sqlPrimary = @"
                         SELECT 
                                id,pId,
                                 case when namec like '%.%' THEN replace(namec,sName+'.',sVName+'.') ELSE sVname END namec,
                                 case when namec like '%.%' THEN 'file' ELSE 'folder' end [type],
                                 sName,sVName,[filesize],creator,CreateTime,PhotoID,istrue,ParentID,owner_dept_id,owner_body_id,pathname,
                                 fileNo,source,fileLock,stepcode,isnull(speciesno,'') speciesno
                         FROM
                         (  select tf.id,tf.dllcoid as pId,
	                         isnull(px.sName,'') +'.'+tf.vname namec,tf.sName,tf.vname as sVName,tf.fileSize,tf.creator,tf.CreateTime,tf.ID as PhotoID,1 as istrue,isnull(px.ID,0)as ParentID,
	                         0 as owner_dept_id,px.owner_body_id as owner_body_id,
	                         pathname=stuff((select '.'+ti.sname from P_fm_FileTab ti where ti.parentid=0 and px.dllcoid like ti.dllcoid+'%'  for xml path('')),1,0,'')+
                             case WHEN px.pathname IS not NULL THEN '.'+px.sName end+'.'+tf.vname,
                      tf.fileNo,tf.source,tf.fileLock,tf.stepcode,tf.speciesno
                       from P_fm_FileTab tf(nolock)
                       left join  P_fm_FileTab px (nolock) on px.id=tf.parentid
                       where tf.dllcoid=@moduleCode and  (tf.parentid<>0 or tf.sName='diningFile')
                           {0}
                    union all
                    select dt.bill_id as id,dt.owner_la_rela_id as pId,
                      case when substring(dt.pathname,0,CHARINDEX('.',dt.pathname))='driving' then 'driving' 
						 ELSE ''end+
                      case when CHARINDEX('.',ltrim(dt.pathname))<>0 then 'rapid.'+dt.filename ELSE   'rapid'  end
                      as namec,isnull(dt.sName,'') as sName,dt.filename sVName,0 as fileSize,creator,
                      CONVERT(datetime,dt.date_created,120) as CreateTime,0,
                    1 as istrue,isnull(dt.owner_la_rela_id,-1),0,owner_body_id,
                   
                     case when substring(dt.pathname,0,CHARINDEX('.',dt.pathname))='driving' then 'driving' 
						 ELSE ''end+
                     case when CHARINDEX('.',ltrim(dt.pathname))<>0 then 'rapid.'+dt.pathname ELSE   'rapid'  END
                      as pathname,
                      '' as fileNo,'' as source,-1 as filelock,-1 as stepcode,'' as speciesno
                    from sl_rate_sheet_bill dt
                    
                    where deleted=0 and (dt.owner_la_rela_id =@moduleCode or sl_account_no in (@moduleCode)) and @moduleCode <> 'dining_order'
                    ) as tab
                    ";
                    // {0} receives the speciesno filter only when specNo is non-blank, so a blank
                    // specNo lists files of every species; the inserted text is fixed and specNo
                    // itself travels as a parameter.
                    sqlPrimary = string.Format(sqlPrimary, !string.IsNullOrWhiteSpace(specNo) ? " and isnull(tf.speciesno,'')=@specNo " : "");
                    break;
                case DatabaseType.MySql:
                    sqlPrimary = @"
                         SELECT 
                                id,pId,
                                 case when namec like '%.%' THEN replace(namec,concat(sName,'.'),concat(sVName,'.')) ELSE sVname END namec,
                                 case when namec like '%.%' THEN 'file' ELSE 'folder' end `type`,
                                 sName,sVName,filesize,creator,CreateTime,PhotoID,istrue,ParentID,owner_dept_id,owner_body_id,pathname,
                                 fileNo,source,fileLock,stepcode,ifnull(speciesno,'') as speciesno
                         FROM
                         (  select tf.id,tf.dllcoid as pId,concat(
	                         ifnull(px.sName,''),'.',vname) as namec,tf.sName,vname as sVName,tf.fileSize,tf.creator,tf.CreateTime,tf.ID as PhotoID,1 as istrue,ifnull(px.ID,0)as ParentID,
	                         0 as owner_dept_id,px.owner_body_id as owner_body_id,
	                         concat(group_concat(ti.sname SEPARATOR '.'),'.',px.sName,'.',tf.vname) as pathname,
                             tf.fileNo,tf.source,tf.fileLock,tf.stepcode,ifnull(tf.speciesno,'') as speciesno
                       from P_fm_FileTab tf
                       left join  P_fm_FileTab px on px.id=tf.parentid
                       left join  P_fm_FileTab ti on ti.parentid=0 and locate(ti.dllcoid,px.dllcoid)>0
                       where tf.dllcoid=@moduleCode and  (tf.parentid<>0 or tf.sName='diningFile')
                           {0}
                       group by tf.id,tf.dllcoid,px.sName,tf.vname,tf.sName,tf.fileSize,tf.creator,tf.CreateTime,px.ID,px.owner_body_id,tf.fileNo,tf.source,tf.fileLock,tf.stepcode,tf.speciesno
                    union all
                    select dt.bill_id as id,dt.owner_la_rela_id as pId,
                      concat(case when substr(dt.pathname,0,instr(dt.pathname,'.'))='driving' then 'driving' 
						 ELSE ''end,
                      case when instr(trim(dt.pathname),'.')<>0 then concat('rapid.',dt.filename) ELSE   'rapid'  end)
                      as namec,ifnull(dt.sName,'') as sName,dt.filename as sVName,1,0,0,creator,
                      CONVERT(dt.date_created,datetime) as CreateTime,0,
                    1 as istrue,ifnull(dt.owner_la_rela_id,-1),0,owner_body_id,
                    concat('',case when substring(dt.pathname,0,instr(dt.pathname,'.'))='driving' then 'driving' else '' end,
                     case when instr(trim(dt.pathname),'.')<>0 then concat('rapid.',dt.pathname) ELSE   'rapid'  END)  as pathname,
                      '' as fileNo,'' as source,-1 as filelock,-1 as stepcode,'' as speciesno
                    from sl_rate_sheet_bill dt
                    
                    where deleted=0 and (dt.owner_la_rela_id =@moduleCode or sl_account_no in (@moduleCode)) and @moduleCode != 'dining_order'
                    ) as tab
                    ";
                    // Same conditional filter as the SqlServer branch, written with ifnull; in
                    // this dialect the root-to-parent path is built with group_concat under the
                    // GROUP BY.
                    sqlPrimary = string.Format(sqlPrimary, !string.IsNullOrWhiteSpace(specNo) ? " and ifnull(tf.speciesno,'')=@specNo " : "");
                    break;
                default:
                    // Here the joins to the parent and root rows are inner joins, so a file row
                    // without a matching parent and root is not listed, and the classification
                    // column comes back as tb_type rather than type.
                    sqlPrimary = @"
                         SELECT 
                                id,pId,
                                 case when namec like '%.%' THEN replace(namec,sName||'.',sVName||'.') ELSE sVname END namec,
                                 case when namec like '%.%' THEN 'file' ELSE 'folder' end tb_type ,
                                 sName,sVName,filesize,creator,CreateTime,PhotoID,istrue,ParentID,owner_dept_id,owner_body_id,pathname,
                                 fileNo,source,fileLock,stepcode,nvl(speciesno,'') as speciesno
                         FROM
                         (  select tf.id,tf.dllcoid as pId,px.sName|| '.' ||vname as namec,tf.sName,vname as sVName,tf.fileSize,tf.creator,tf.CreateTime,tf.ID as PhotoID,1 as istrue,nvl(px.ID,0) as ParentID,
	                         0 as owner_dept_id,px.owner_body_id as owner_body_id,
                             LISTAGG(ti.sname,'.') WITHIN GROUP (ORDER BY ti.sname)||'.'||px.sName||'.'||tf.vname as pathname,
                             tf.fileNo,tf.source,tf.fileLock,tf.stepcode,tf.speciesno
                       from P_fm_FileTab tf
                       inner join  P_fm_FileTab px  on px.id=tf.parentid
                       inner join  P_fm_FileTab ti  on ti.parentid=0 and instr(px.dllcoid, ti.dllcoid)>0
                       where tf.dllcoid=@moduleCode and ( tf.parentid<>0 or tf.sName='diningFile') {0}
                       group by tf.id,tf.dllcoid,px.sName,tf.vname,tf.sName,tf.fileSize,tf.creator,tf.CreateTime,px.ID,px.owner_body_id,px.sName,tf.fileNo,tf.source,tf.fileLock,tf.stepcode,tf.speciesno
                    union all
                    select dt.bill_id as id,dt.owner_la_rela_id as pId,
                      case when substr(dt.pathname,0,instr(dt.pathname,'.'))='driving' then 'driving' 
						 ELSE ''end||
                      case when instr(trim(dt.pathname),'.')<>0 then 'rapid.'||dt.filename ELSE   'rapid'  end
                      as namec,nvl(dt.sName,'') as sName,dt.filename as sVName,1,0,0,creator,
                      dt.date_created as CreateTime,0,
                    1 as istrue,nvl(dt.owner_la_rela_id,-1),0,owner_body_id,
                     case when substr(dt.pathname,0,instr(dt.pathname,'.'))='driving' then 'driving' 
						 ELSE ''end||
                     case when instr(trim(dt.pathname),'.')<>0 then 'rapid.'||dt.pathname ELSE   'rapid'  END
                       as pathname,
                      '' as fileNo,'' as source,-1 as filelock,-1 as stepcode,'' as speciesno
                    from sl_rate_sheet_bill dt
                    
                    where deleted=0 and (dt.owner_la_rela_id =@moduleCode or sl_account_no in (@moduleCode)) and @moduleCode != 'dining_order'
                    ) tab
                    ";
                    // Same conditional speciesno filter, written with nvl.
                    sqlPrimary = string.Format(sqlPrimary, !string.IsNullOrWhiteSpace(specNo) ? " and nvl(tf.speciesno,'')=@specNo " : "");
                    break;
            }


            // Both parameters are always bound, with null turned into an empty string; @specNo is
            // sent even when the query text holds no filter that reads it.
            return dbOperator.GetDataTable(sqlPrimary,
                dbOperator.GetParameter("@moduleCode", moduleCode ?? ""),
                dbOperator.GetParameter("@specNo", specNo ?? ""));

        }
        #endregion

        #region 获取ppt样式
        [AopFilter]
        public string GetAttcBmpSpec (string moduleCode)
        {
            // Written in SQL Server syntax whatever the configured database type; without ORDER
            // BY, top 1 returns an unspecified row when the module has several, and the result is
            // that row's speciesno.
            string sql = @"select top 1 h.speciesno speciesNo
                             from P_fm_FileTab h(nolock) 
                            where dllcoid = @moduleCode";
         
            return StructUtil.ToString(
                dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@moduleCode", moduleCode))
                );
        }
        #endregion

        #region 根据id  附件文件夹

        //modulecode 单据模块标识 单据id
        //freturn 模块父Id
        [AopFilter]
        public string GetAttcParentId(string moduleCode,string moduleCodeOrIdValue, bool isUpload=false)
        {
            // Looks for the module's root folder row, recognised by stepcode 0 and ParentID 0.
            string sql = @"select top 1 h.ID
                             from P_fm_FileTab h(nolock) 
                            where dllcoid = @moduleCode and stepcode=0 and ParentID=0";
            string dirId = StructUtil.ToString(
                dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@moduleCode", moduleCode))
                );

            // An empty result sends the call to GetAlbumDirId with all three arguments unchanged,
            // so the returned id can come from either source.
            return string.IsNullOrEmpty(dirId) ? GetAlbumDirId(moduleCode, moduleCodeOrIdValue, isUpload) : dirId;//记录的附件目录 (P_fm_DirectoryTab, PID=记录值)
        }
        public int GetPmsCount(string name)
        {
            // A null name becomes empty, so OBJECT_ID finds no object and the count is 0.
            name = name ?? "";
            // Reads SQL Server's catalog; the unnamed row that a scalar function's return value
            // has in sys.parameters is excluded, so the count is the number of declared arguments,
            // e.g. 3 for a function taking three.
            string sql = "SELECT count(1) FROM sys.parameters p WHERE p.object_id = OBJECT_ID(@objectName) and isnull(p.name,'')<>''";
            return StructUtil.ToInt32(
                dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@objectName", name))
                );
        }
        /// <summary>
        /// Cached argument count of fun_fm_getRelativePath, shared by every instance; 0 means not
        /// yet read, so if the lookup itself yields 0 it is repeated on each call.
        /// </summary>
        public static int RelativePathPmsCount { get; private set; }
        [AopFilter]
        public string GetAcFileFolder(string moduleCode, string moduleCodeOrIdValue,string specNo, out string dirTabId, bool isUpload = false)
        {
            
            // The out value is set first, so callers get the folder id alongside the path that
            // follows.
            dirTabId = GetAttcParentId(moduleCode, moduleCodeOrIdValue, isUpload);
            if (RelativePathPmsCount == 0)
            {
                RelativePathPmsCount = GetPmsCount("fun_fm_getRelativePath");
            }
            string dirname = "";
            // With more than one declared argument the function receives the real specNo,
            // otherwise an empty string fills that slot; e.g. a count of 3 passes specNo and a
            // count of 1 passes "". Three arguments are sent either way.
            if (RelativePathPmsCount > 1)
            {
                dirname = getRelativePath(dirTabId, moduleCodeOrIdValue, specNo);
            }
            else
            {
                dirname = getRelativePath(dirTabId, moduleCodeOrIdValue, "");
            }
           
            return dirname;
        }

        [AopFilter]
        private string getRelativePath(string dirTabId, string moduleOrId,string specNo)
        {
            // Calls the scalar function fun_fm_getRelativePath with folder id, module or id value
            // and species number, and returns its value as a string.
            var dirname = StructUtil.ToString(
                dbOperator.ExecuteScalar("SELECT dbo.fun_fm_getRelativePath(@id,@moduleOrId,@specNo)",
                    dbOperator.GetParameter("@id", dirTabId),
                    dbOperator.GetParameter("@moduleOrId", moduleOrId),
                    dbOperator.GetParameter("@specNo", specNo)

                    ));
            return dirname;
        }
        [AopFilter]
        public string GetAcFileFolder(string dirTabId)
        {
            // Resolves a path from a folder id alone through fun_getRelativePath, without the
            // parent lookup or species argument of the other overload.
            var dirname = StructUtil.ToString(
                dbOperator.ExecuteScalar("SELECT dbo.fun_getRelativePath(@id)",
                    dbOperator.GetParameter("@id", dirTabId)
                    ));
            return dirname;
        }

        [AopFilter]
        public string GetAbsFilePath(string fileId)
        {
            // Asks fun_fm_getAbsFilePath for the absolute path of one file id.
            var dirname = StructUtil.ToString(
                dbOperator.ExecuteScalar("SELECT [dbo].[fun_fm_getAbsFilePath](@fileId)",
                    dbOperator.GetParameter("@fileId", fileId)
                ));
            return dirname;
        }
        #endregion

        #region 保存附件信息
        //moduleid 模块id
        //filename 文件名
        //filevername 文件虚拟名
        //filesize 文件大小
        //userid 上传用户
        public BaseResponse SaveAttcFileInfo(string moduleId, string fileName, string fileVerName, string dirTabId, string fileSize, string userId, string specNo, string fileNo, string stepCode, string webPath)
        {
            var result = new BaseResponse();
            try
            {
                // The batch inserts the row and then selects @@identity, so the scalar returned is
                // the new row's identity; CreateTime takes the database server's clock through
                // getdate().
                var sql = @"INSERT INTO P_fm_FileTab(dllcoid,sName,vname,ParentID,fileSize,creator,speciesno,CreateTime,fileNo,stepcode,webPath)
                                    VALUES(@moduleId,@fileName,@vname,@dirTabId,@fileSize,@userId,@specNo,getdate(),@fileNo,@stepCode,@webPath);select @@identity;";
                // vname falls back to fileName when no virtual name is given; success requires a
                // positive id, and other hands that id back to the caller.
                var insertedRc = StructUtil.ToInt32(dbOperator.ExecuteScalar(sql,
                    dbOperator.GetParameter("@moduleId", moduleId),
                    dbOperator.GetParameter("@fileName", fileName),
                    dbOperator.GetParameter("@vname", string.IsNullOrEmpty(fileVerName) ? fileName : fileVerName),
                    dbOperator.GetParameter("@dirTabId", dirTabId),
                    dbOperator.GetParameter("@fileSize", fileSize),
                    dbOperator.GetParameter("@userId", userId),
                    dbOperator.GetParameter("@specNo", specNo),
                    dbOperator.GetParameter("@fileNo", fileNo),
                    dbOperator.GetParameter("@stepCode", stepCode),
                    dbOperator.GetParameter("@webPath", webPath)
                ));
                result.success = insertedRc > 0;
                result.other = insertedRc;
            }
            catch (Exception e)
            {
                // Any exception leaves success at its default and puts only the exception text in
                // msg; nothing is rethrown.
                result.msg = e.Message;
            }
            return result;
        }
        #endregion

        #region 获取单据附件操作的信息


        [AopFilter]
        public virtual BaseResponse GetAttcOperInfo(int operType, string fileName, string dirTabId,
            long fileSize, string userId, string userName, string specNo, int fileId = 0)
        {
            // Short form that sends empty moduleId and idValue and comfirm 0 to the fuller
            // overload.
            return GetAttcOperInfo(operType, fileName, dirTabId, fileSize, userId, userName, specNo, fileId, "", "", 0);
        }

        /// <summary>
        /// 获取单据附件操作的信息
        /// </summary>
        /// <param name="operType">操作类型 0数据库插入1新修改的文件复制2覆盖原件3另存为,4新建单据提交</param>
        /// <param name="fileName">文件名</param>
        /// <param name="dirTabId">父Id</param>
        /// <param name="fileSize">文件大小</param>
        /// <param name="userId">tb_users主键</param>
        /// <param name="userName">用户名</param>
        /// <param name="specNo">种类编号</param>
        /// <returns></returns>
        [AopFilter]
        public virtual BaseResponse GetAttcOperInfo(int operType, string fileName, string dirTabId, 
            long fileSize, string userId, string userName, string specNo,int fileId,string moduleId, string idValue,int comfirm = 0)
        {
            // Forwards every argument with false appended as the last one; both overloads are
            // virtual, so a subclass can replace either.
            return GetAttcOperInfo(operType, fileName, dirTabId, fileSize, userId, userName, specNo, fileId, moduleId, idValue, comfirm, false);
        }
        #endregion

    }
}
