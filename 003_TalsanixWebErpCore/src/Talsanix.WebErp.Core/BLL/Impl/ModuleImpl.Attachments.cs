/*
 * Lists, deletes and resolves a module's attachments, and pushes bill-audit notices. GetAttcList
 * reads attachment rows through dataImpl and rewrites each webpath in place into a reachable URL
 * with an access ticket. The DelAttcFile overloads find a file by id, by module, record and name,
 * or all files of a record. Each removes the stored copy, in object storage or on disk, before the
 * database row, then writes a SysLog entry. All of them share dataImpl, user, AttcPath, AppDomain
 * and ServerId.
 */
#region
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Talsanix.Data.ADO;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.Storage;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;
using Enumerable = System.Linq.Enumerable;
#endregion

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 基础资料;最近操作。open创建附件用到文件精确定位。
        
        /// <summary>
        /// 基础资料;最近操作。open创建附件用到文件精确定位。
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="specNo"></param>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        public virtual BaseResponse GetAttcList(string moduleId, string idValue, string specNo, string stepCode)
        {
            var bs = new BaseResponse();
           // A null id becomes empty, and an id wrapped in braces is cleared to empty, so the
           // lookups below run with an empty record id.
           idValue = idValue ?? "";
           idValue = (idValue.StartsWith("{") && idValue.EndsWith("}")) ? "" : idValue;
           // Species "01" is swapped for the speciesno of the first row of the module's attachment
           // tree data, if that row yields a table.
           if(specNo == "01")
           {
               var datatable2 = dataImpl.GetAttTreeData(moduleId, specNo);
               var itemAttTableInfo2 = datatable2.Rows.Cast<DataRow>().FirstOrDefault().ToHashTable();
               if (itemAttTableInfo2 != null)
                   specNo = itemAttTableInfo2["speciesno"]?.ToString() ?? "";
           }
            // The parent id is looked up first because GetAttcFiles filters on it together with
            // the record, species and step.
            string parentId = dataImpl.GetAttcParentId(moduleId, idValue);
            var dt = dataImpl.GetAttcFiles( moduleId, idValue, parentId, specNo, stepCode);
            //转换成可访问的虚拟路径
            foreach (DataRow row in dt.Rows)
            {
                // The display name prefers vname, then sname, then empty; it is written back into
                // sname at the end of the loop.
                string fName = DataTableUtil.Get(row, "vname", DataTableUtil.Get(row, "sname", ""))?.ToString() ?? "";
                var shortName = fName;
                string fileId = row["fileid"]?.ToString() ?? "";
                string path = row["webpath"]?.ToString() ?? "";
                // Object-storage paths are resolved by AttachmentStorageUtil. Other rows with no
                // stored webpath get one built from the absolute file path, e.g. FileVPath "files"
                // gives "/files/<encoded path>".
                var isMinioPath = path.IsMinioPath();
                if (isMinioPath) path = AttachmentStorageUtil.ResolveWebPath(dataImpl,path);
                else
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        path = "/" + WebConfigUtil.FileVPath + "/" + FileUtil.UrlEncode(dataImpl.GetAbsFilePath(fileId), false, true);
                    }
                }
                // For a name with spaces, the encoded name inside the path has its "+" turned back
                // into spaces, so "a b.pdf" appears with a literal space.
                if (fName.IndexOf(" ", StringComparison.Ordinal) > -1)
                    path = path.Replace(FileUtil.UrlEncode(fName, false, true),FileUtil.UrlEncode(fName, false, true).Replace("+"," "));
                // Non-object-storage paths are redirected in two cases: database attachments are
                // enabled on a non-default server with a non-empty path, or an AppDomain is set.
                if (!isMinioPath
                    && ((WebConfigUtil.Get("useDbAttc", "").ToBoolean() && !dataImpl.IsDefaultServer &&
                        !string.IsNullOrEmpty(path))
                        || !string.IsNullOrEmpty(AppDomain)))
                {
                    // With FileVPath "files" and ServerId 2, a registered "files_2" virtual
                    // directory replaces the prefix. Otherwise the path is prefixed with
                    // AppDomain, without its trailing slash.
                    var domainVpath = $"{WebConfigUtil.FileVPath}_{ServerId}";
                    if (SiteUtil.ContainsVirtualDirectory(domainVpath))
                    {
                        path = path.Replace(WebConfigUtil.FileVPath, domainVpath);
                    }else if (AppDomain != null) path = AppDomain.TrimEnd('/') + path;
                }

                // The final URL gets a ticket built from the numeric fileid, the current user and
                // the attachment server id.
                row["webpath"] = SecureAttachmentTicketUtil.AppendTicketIfNeeded(path, DataTableUtil.Get(row, "fileid").ToInt32(), user, GetAttachmentServerId());

                row["sname"] = shortName;
            }

            bs.data = dt;
            // data is the rewritten table; other carries the permission result for this module and
            // record.
            bs.other = CheckAttcAuthory(moduleId, idValue);
            bs.success = true;
            return bs;
        }
        
        /// <summary>
        /// 软删除附件
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public BaseResponse DelAttcFile(string fileId)
        {
            var bs = new BaseResponse();
            string path = "";
            // Only the file id is used to find the row; the other filters are passed empty.
            var dt = dataImpl.GetAttcFileInfo("", "", "", fileId.ToInt32());
            // Only the path assignment depends on this check. With no row the path stays empty, so
            // the next check returns the not-found message with success unset.
            if(dt.Rows.Count>0) 
                path = DataTableUtil.Get(dt.Rows[0], "webpath")?.ToString() ?? "";
                if (string.IsNullOrEmpty(path))
                {
                    bs.msg = $"未找到文件的路径信息,id:【{fileId}】，请检查函数fun_fm_getAbsolutePath，确保返回正确的文件路径！";
                    return bs;
                }
                // The name after the last "/" is used only for the log. A slash at index 0 keeps
                // the whole path, e.g. "/a.pdf" stays "/a.pdf".
                int idx = path.LastIndexOf("/");
                var name = idx > 0 ? path.Substring(idx + 1) : path;
                string decodedPath = HttpUtility.UrlDecode(path);
                // The decoded path is deleted from storage. Only an object-storage failure stops
                // here and keeps the database row; other delete results are ignored and the row is
                // still removed.
                var deleteBs = AttachmentStorageUtil.DeleteStoredPath(dataImpl, decodedPath, AttcPath);
                if (decodedPath.IsMinioPath() && !deleteBs.success)
                {
                    return deleteBs;
                }
                bs.other = deleteBs.other;
                dataImpl.DelAttcFileInfo("", "", "", "", fileId);
                SysLog($"{user.UserName}删除附件【{name}】,附件id:{fileId}", "删除附件");
                bs.success = true;
            return bs;
        }

        /// <summary>
        /// Deletes one named file of a module record and species. The operation check at 134 must
        /// succeed first, or its response is returned unchanged.
        /// </summary>
        public BaseResponse DelAttcFile(string moduleId, string idValue, string specno, string folder, string fileName)
        {
            var bs = new BaseResponse();
           string fileId = "";
            //查询附件
            var fileFolder = dataImpl.GetAcFileFolder(moduleId, idValue, specno, out fileId);
            //folder为绝对路径，直接删除文件，并修改信息
            if (folder.StartsWith("/"))
            {
                fileFolder = folder;
            }
            bs = dataImpl.GetAttcOperInfo(3, fileName, fileId, 0, user.UserId, user.UserName, "", 0, moduleId, idValue);
            if (bs.success )
            {
                // If the first matching row is in object storage, it is deleted there, and a
                // failure aborts before the row is removed. Otherwise the file is deleted on disk
                // from the folder plus the name.
                var attRows = dataImpl.GetAttcFileInfo(fileId, moduleId, fileName, 0);
                if (attRows != null && attRows.Rows.Count > 0 && DataTableUtil.Get(attRows.Rows[0], "webpath")?.ToString()?.IsMinioPath() == true)
                {
                    var deleteBs = AttachmentStorageUtil.DeleteStoredPath(dataImpl, DataTableUtil.Get(attRows.Rows[0], "webpath")?.ToString() ?? "", AttcPath);
                    if (!deleteBs.success)
                    {
                        return deleteBs;
                    }
                }
                else
                {
                    FileUtil.DeleteFile(System.IO.Path.Combine(fileFolder, fileName), AttcPath);
                }

                // success is true even when no row was deleted; only msg tells the cases apart.
                var mCount = dataImpl.DelAttcFileInfo(fileId, moduleId, specno, fileName);
                SysLog($"{user.UserName}删除模块{moduleId}下{idValue}的附件{fileName}", "删除附件");
                bs.msg = mCount > 0 ? "操作成功" : "操作失败，未找到文件数据！";
                bs.success = true;

            }
            return bs;
        }
        /// <summary>
        /// Deletes every attachment of a record. success is set only when at least one named row is
        /// processed, so an empty list leaves it unset.
        /// </summary>
        public BaseResponse DelAttcFile(string moduleId, string idValue)
        {
            var bs = new BaseResponse();
            string fileId = "";
            //查询附件
            var fileFolder = dataImpl.GetAcFileFolder(moduleId, idValue,"",out fileId);
            var dt = dataImpl.GetAttcFiles(moduleId, idValue, fileId);
            foreach (DataRow row in dt.Rows)
            {
                var fName = DataTableUtil.Get(row, "vname", DataTableUtil.Get(row, "sname", ""))?.ToString()??"";
                var specNo = DataTableUtil.Get(row, "speciesno")?.ToString() ?? "";
                // When a row has a species and RelativePathPmsCount exceeds 1, the folder and
                // fileId are looked up again for that species. They stay changed for the rows
                // after it.
                if (!string.IsNullOrEmpty(specNo) && DataImpl.RelativePathPmsCount > 1)
                {
                    fileFolder = dataImpl.GetAcFileFolder(moduleId, idValue,specNo,out fileId);
                }
                // The webpath is URL-decoded before it is compared or deleted.
                var filePath = HttpUtility.UrlDecode(DataTableUtil.Get(row, "webPath")?.ToString() ?? "");
                // Rows with no name are skipped entirely: no file is deleted, no row is removed
                // and nothing is logged.
                if (!string.IsNullOrEmpty(fName))
                {
                    // An object-storage failure returns at once; files and rows removed for
                    // earlier rows stay removed.
                    if (filePath.IsMinioPath())
                    {
                        var deleteBs = AttachmentStorageUtil.DeleteStoredPath(dataImpl, filePath, AttcPath);
                        if (!deleteBs.success)
                        {
                            return deleteBs;
                        }
                    }
                    else
                    {
                        // Both the decoded webpath and the folder-plus-name location are passed to
                        // DeleteFile.
                        FileUtil.DeleteFile(filePath, AttcPath);
                        FileUtil.DeleteFile(System.IO.Path.Combine(fileFolder, fName), AttcPath);
                    }

                    dataImpl.DelAttcFileInfo(fileId, moduleId, "", fName, DataTableUtil.Get(row, "fileId")?.ToString() ?? "");
                    SysLog($"{user.UserName}删除模块{moduleId}下{idValue}的附件{fName}", "删除附件");
                    bs.success = true;
                }

            }

            return bs;
        }
       

        #endregion
        #region 获取处理事项
        /// <summary>
        /// 获取处理事项
        /// </summary>
        /// <param name="id">查询的组件类型，0-所有（经办、审批）,1-今日待办,2-今日待阅,3-明日待办,4-明日待阅,5-待办未超期,6-待办超期,7-待阅未超期,8-待阅超期</param>
        /// <returns></returns>
        public virtual BaseResponse GetAttch(int id)
        {
            // Returns a new response without filling it in; id is not read.
            var bs = new BaseResponse();
            
            
            return bs;
        }
		
		
        #endregion
		#region 推送所有工作范围内用户，app单号及单号描述显示
		/// <summary>
		/// 推送所有工作范围内用户，app单号及单号描述显示
		/// </summary>
		
		/// <param name="billid"></param>
		public void push_audit(string billid)
		{
			// Selects the bill's state rows with OverFlag, null taken as 0, below 4, together with
			// the menu image, title and a prebuilt description. Quotes in billid are doubled
			// before it is formatted into the SQL.
			string sql = string.Format(@"SELECT smt.*,bm.FileSpeciesNo fileno, sm.AppDefaultImage url, bv.MenuName ntitle,bv.BillID,bv.auditpurview,'您有一张'+bv.MenuName+'['+bv.billid+']需要审批！' ndesc,convert(varchar(20),bv.CreateDate,20) ndate  FROM V_GetBillStateView bv
                                            left join T_systemmenutab sm on bv.menucode=sm.menucode
                                            left join V_GetAppBaseModuleView smt on bv.menucode=smt.menucode
                                            left join T_SystemBillModuleTab bm on bv.menucode=bm.menucode
                                            WHERE ISNULL(OverFlag,0)<4 AND bv.Billid='{0}' order by bv.CreateDate desc", (billid ?? "").Replace("'", "''"));
			var tb = dbOperator.ExecuteDataTable(sql);
			if (tb.Rows.Count > 0)
			{
				foreach (DataRow row in tb.Rows)
                {
                    var extras = row.ToDict(true);
                    // AuditPurview is split on commas and blanks are dropped. Quotes are doubled
                    // so the names can form the username IN list.
                    var auditPurviews = (DataTableUtil.Get(row, "AuditPurview","").ToString()).Split(',').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Replace("'", "''")).ToArray();
                    // Each alias is clientCode + "_" + userid; the join on 1=1 pairs every matched
                    // user with each T_systemtab row.
                    var userTable = dbOperator.ExecuteDataTable($@"select s.clientCode+'_'+convert(varchar(10),u.userid) alias from T_systemusertab u 
                                       left join T_systemtab s on 1=1 where u.username in('{string.Join("','",auditPurviews)}')");
                    foreach (DataRow urow in userTable.Rows)
                    {
                        var alias= (DataTableUtil.Get(urow, "alias", "").ToString())??"";
                        // Each alias gets its own started Task that is not awaited, so push_audit
                        // returns before the pushes run; push_all_message currently has an empty
                        // body.
                        var thread = new Task(() =>
                        {
                            push_all_message(alias, extras);
                        });
                        thread.Start();
                    }
                }
			}
		}
		/// <summary>
		/// 推送消息
		/// </summary>
		/// <param name="alias"></param>
		/// <param name="extras"></param>
		public void push_all_message(string alias, Dictionary<string, object> extras)
		{
		}
		#endregion
		#region 判断进行设置，如果待修改里面有没有最后一步新版本的步骤，则进行添加动作。
		/// <summary>
		/// 判断进行设置，如果待修改里面有没有最后一步新版本的步骤，则进行添加动作。
		/// </summary>
		/// <param name="row">最后一行的ShowTableStepTab</param>
		/// <param name="autoRows"></param>
		/// <returns></returns>
		private ArrayList FindNewWFVerNotAutoNSteps(DataRow row, IEnumerable<DataRow> autoRows)
		{
			// Walks NextStepCode: a code that matches a step in autoRows is replaced by that
			// step's own next codes, found recursively, and any other code is collected. E.g. next
			// "A,B", with A in autoRows having next "C", gives [C, B].
			var nexts = (DataTableUtil.Get(row, "NextStepCode")?.ToString() ?? "").Split(',').Where(str => !string.IsNullOrEmpty(str)).ToArray();
			var arrayList = new ArrayList();
			foreach (var code in nexts)
			{
				var row1 = autoRows.FirstOrDefault(_row => (DataTableUtil.Get(_row, "stepcode")?.ToString() ?? "") == code);
				if (row1 != null)
				{
					arrayList.AddRange(FindNewWFVerNotAutoNSteps(row1, autoRows));
				}
				else
				{
					arrayList.Add(code);
				}
			}
			return arrayList;
		}
		#endregion

		
        
    }
}
