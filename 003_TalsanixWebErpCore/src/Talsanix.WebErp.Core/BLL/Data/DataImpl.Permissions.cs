/*
 * Provides data access for roles, user permissions, check comments, BI nodes, sub-system menus,
 * web update records and password resets, all run through the shared dbOperator with parameterized
 * SQL or stored procedures. Most methods return a BaseResponse whose success and msg come from
 * either the affected row count or an output @msg parameter read after execution. ExcuteStore
 * binds caller values to a procedure's discovered parameters by position, and DoResetPwd uses it
 * when the external password procedure exists. The one static flag used here is computed once and
 * shared by every instance.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Talsanix.WebErp.Core.BLL.Data
{

    public partial class DataImpl:Impl.OptBaseImpl
    {

        #region 【系统权限设置】
        /// <summary>
        /// Static cache of whether the multi-level audit table exists; it is filled on the first
        /// CheckIsAudit call and never refreshed, so a table created later is not seen until the
        /// process restarts.
        /// </summary>
        private static bool? _exitFlowExOper = null;
        //多级审核是否存在
        protected bool CheckIsAudit()
        {
            // The query runs only while the cache is still null, so later calls cost nothing.
            if (!(_exitFlowExOper.HasValue))
            {
                // Looks the table up in sysobjects restricted to type 'U' (user tables), so a view
                // or procedure of the same name does not count.
                _exitFlowExOper = dataImpl.IsExitRow("select name from sysobjects where name='p_systemFlowExOper' and type='U'",new List<DbParameter>());
            }
            return _exitFlowExOper.Value;
        }

        private static bool? _exitSystemPrivilegeAgentTab = null;

        /// <summary>
        /// 删除角色信息
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public BaseResponse DelRoles(string ids)
        {
            // When ids is empty or produces no clause, r is returned as constructed and no SQL
            // runs.
            BaseResponse r=new BaseResponse();
            if (!string.IsNullOrEmpty(ids))
            {
                List<DbParameter> ps = new List<DbParameter>();
                // The clause text and the parameters added to ps are produced together, so ps must
                // go to the same ExecuteNonQuery call as the formatted SQL.
                string inClause = BuildCsvInClause(ids, "roleId", ps);
                if (!string.IsNullOrEmpty(inClause))
                {
                    // Rows are flagged through enableflag rather than removed; success is true
                    // only when at least one row changed.
                    r.success = dbOperator.ExecuteNonQuery(string.Format("update p_systemRoleSetTab set enableflag=1 where id in ({0});",inClause),ps.ToArray()) > 0;
                }
            }
            return r;

        }

        /// <summary>
        /// 获取某个角色下的用户信息
        /// </summary>
        /// <param name="roleId"></param>
        /// <returns></returns>
        public DataTable GetRoleUsers(string roleId)
        {
            string sql = @"select id, ro.roleId, roleOperatorId userId,jobNumber userCode,emp.employeename userName, department from p_systemRoleOperSetTab ro
                           left join p_employeetab emp on ro.roleOperatorId=emp.employeeid where ro.roleId=@roleId";
            // The left join keeps role members that have no matching employee row, so their name
            // and code come back null.
            DataTable dt = dbOperator.ExecuteDataTable(sql, new DbParameter[] { dbOperator.GetParameter("@roleId", roleId, DbType.Int32) }).ToLowerColumnName();
            return dt;
        }
        /// <summary>
        /// 删除角色用户
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public BaseResponse DelRoleUser(string ids)
        {
            BaseResponse r = new BaseResponse();
            //退出参数判断
            if (!string.IsNullOrEmpty(ids))
            {
                List<DbParameter> ps = new List<DbParameter>();
                // Leading and trailing commas are trimmed first, e.g. ",5,7," becomes "5,7", so no
                // empty entries sit at the edges of the list.
                string inClause = BuildCsvInClause(ids.Trim(new char[] { ',' }), "roleUserId", ps);
                if (!string.IsNullOrEmpty(inClause))
                {
                    // Unlike DelRoles, this physically deletes the membership rows.
                    r.success = dbOperator.ExecuteNonQuery(string.Format("delete p_systemRoleOperSetTab where id in ({0});",inClause), ps.ToArray()) > 0;
                }

            }
            return r;
        }

        /// <summary>
        /// 用户权限更新角色用户是否有权限处理
        /// </summary>
        /// <param name="roleId">角色ID</param>
        public BaseResponse UpdRolePurview(string roleId)
        {
            BaseResponse r = new BaseResponse();
            // Output parameter sized 2000 that receives the procedure's message; its value is only
            // available after execution.
            DbParameter pMsg = dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
            List<DbParameter> list = new List<DbParameter>();
            list.Add(dbOperator.GetParameter("@roleid", roleId));
            list.Add(pMsg);
            string sql = "p_SystemSetRoleUserPurview";
            DataSet ds = dbOperator.ExecuteDataSet(sql, CommandType.StoredProcedure, list.ToArray());
            // A DBNull output turns into an empty string through ToString, so msg may be empty.
            r.msg = pMsg.Value.ToString();
            // Success is set whenever the call returns, whatever the message says; database errors
            // propagate because there is no try block here.
            r.success = true;
            return r;
        }

        /// <summary>
        /// 用户权限更新用户是 哪个是否有权限的处理
        /// </summary>
        /// <param name="userId">用户ID</param>
        public BaseResponse UpdUserPurview(string userId)
        {
            BaseResponse r = new BaseResponse();
            // Same pattern as UpdRolePurview, with the output @msg read back into r.msg once the
            // procedure has run.
            DbParameter pMsg = dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
            List<DbParameter> list = new List<DbParameter>();
            list.Add(dbOperator.GetParameter("@operatorid", userId));
            list.Add(pMsg);
            string sql = "p_SystemSetUserPurview";
            DataSet ds = dbOperator.ExecuteDataSet(sql, CommandType.StoredProcedure, list.ToArray());
            r.msg = pMsg.Value.ToString();
            r.success = true;
            return r;
        }

        /// <summary>
        /// 权限分配-ISO菜单保存
        /// </summary>
        public BaseResponse SaveRolePurv(string roleId)
        {
            BaseResponse r = new BaseResponse();
            try {
                //退出参数判断
                DbParameter pMsg = dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
                List<DbParameter> list = new List<DbParameter>();
                // The role id is bound under the name @operatorid when calling the same procedure
                // UpdRolePurview calls with @roleid.
                list.Add(dbOperator.GetParameter("@operatorid", roleId));
                list.Add(pMsg);
                string sql = "p_SystemSetRoleUserPurview";
                DataSet ds = dbOperator.ExecuteDataSet(sql, CommandType.StoredProcedure, list.ToArray());
                string message = pMsg.Value.ToString();
                r.success = true;
                // An empty procedure message is replaced by the standard success text.
                r.msg = string.IsNullOrEmpty(message) ? LanguageUtil.Success : message;
                // r.other carries whatever DecodeSaveResult derives from the returned tables.
                r.other = DecodeSaveResult(ds);
            }
            catch (System.Exception ex)
            {
                r.success = false;
                // Carriage returns become HTML breaks so the message can be shown in a page; data
                // is set to 0 to mark the failure.
                r.msg = ex.Message.Replace("\r", "<br />");
                r.data = 0;
            }
            return r;
        }

        public BaseResponse GetUserPrev(string userId, int type)
        {
            BaseResponse r = new BaseResponse();
            try
            {
                // Type 0 is a combined request that calls this method for types 1 and 2 and merges
                // their results into one Hashtable.
                if (type == 0)
                {
                    Hashtable ht = new Hashtable();
                    // r is overwritten by each call, so the final success and msg are those of the
                    // type 2 call.
                    r = this.GetUserPrev(userId, 1);
                    if (r.data != null) ht["operview"] = ((Hashtable)r.data)["operview"];
                    r = this.GetUserPrev(userId, 2);
                    if (r.data != null) ht["redview"] = ((Hashtable)r.data)["redview"];
                    // The merged table has up to two keys, "operview" and "redview", each present
                    // only when its call returned data.
                    r.data = ht;
                }
                else
                {
                    //获取权限参数
                    DbParameter pMsg = dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
                    List<DbParameter> list=new List<DbParameter>();
                    list.Add(dbOperator.GetParameter("@typeId", type));
                    list.Add(dbOperator.GetParameter("@empid", userId));
                    // Null user values are replaced by empty strings so the procedure always
                    // receives a value.
                    list.Add(dbOperator.GetParameter("@operatorId", user.UserId ?? ""));
                    list.Add(dbOperator.GetParameter("@operatorName", user.UserName ?? ""));
                    list.Add(pMsg);                                                          
                    string sql = "p_getAuthorityByEmpid";
                    DataSet ds = dbOperator.ExecuteDataSet(sql, CommandType.StoredProcedure, list.ToArray());                  
                    string message = pMsg.Value.ToString();
                    r.success=true;
                    r.msg = string.IsNullOrEmpty(message) ? LanguageUtil.Success : message;
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        // Only the first row's pid is used; concatenating with "" turns a null
                        // into an empty string.
                        string pid = (DataTableUtil.Get(ds.Tables[0].Rows[0], "pid", null) + "");
                        // Type 1 maps to "operview" and any other non-zero type maps to "redview",
                        // e.g. type 3 also yields "redview".
                        string key = type == 1 ? "operview" : "redview";
                        // When the procedure returns no rows, r.data stays unset while success is
                        // still true.
                        r.data = new System.Collections.Hashtable() { { key, pid } };
                    }
                    
                }
            }
            catch (System.Exception ex)
            {
                r.success=false;
                r.msg = ex.Message.Replace("\r", "<br />");
                r.data = 0;
            }
            return r;
        }
        #endregion

        /// <summary>
        /// 获取提示信息
        /// </summary>
        /// <param name="moduleIdOrGuid">功能模块ID 或者业务流程配置ID</param>
        /// <param name="idVal">业务ID</param>
        /// <returns></returns>
        public DataTable GetCommentList(string moduleIdOrGuid, string idVal, string stepCode)
        {
            // Returns null rather than an empty table when no business id is given, so callers
            // must check for null.
            if (string.IsNullOrEmpty(idVal)) return null; 
            // The same first argument is matched either as a module id together with the key
            // value, or alone against pdataguid, which is why it can carry either kind of id.
            string sql = @"select a.atts,a.operatorname,a.commenttype,a.comment_text content,a.operatedate operatedate,a.c_address address,a.c_address_itude itude,e.webbmp from P_SystemCheckCommentTab a
                            left join  p_employeetab e on a.operatorid=e.employeeid 
                            where (moduleid=@moduleIdOrGuid and keyValue=@idVal ) or pdataguid=@moduleIdOrGuid ";

            return dbOperator.ExecuteDataTable(sql, new DbParameter[] {
                dbOperator.GetParameter("@moduleIdOrGuid",moduleIdOrGuid),
                dbOperator.GetParameter("@idVal",idVal)
            });
        }
        public DataTable GetBINodeInfo(int nid)
        {
            // Returns only enabled structure rows for the given tag id, joined with the tag's
            // navigate type and name, ordered by orderid.
            string sql = "select a.*,b.navigatetype ntype,b.nodename nname from BI_StructureTab a\r\n                            inner join BI_NodeTagTab b on a.tagid=b.id\r\n                            where b.id=@nid and a.enableflag=1 order by a.orderid";
            return dbOperator.ExecuteDataTable(sql, new DbParameter[] {
                         this.dbOperator.GetParameter("@nid", nid, DbType.Int32)
            });
        }

        /// <summary>
        /// //获取系统子菜单数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DataTable GetSubMenuEx(int id)
        {
            // With id 0 or less no filter is added and every used, visible sub-system is listed;
            // with id 3 the SQL gains "and SubSysId=@id" and returns only that one.
            string where = "";
            List<DbParameter> dbpList=new List<DbParameter>();
            if (id > 0) {
                where="and SubSysId=@id";
                dbpList.Add(dbOperator.GetParameter("@id", id, DbType.Int32));
            }
            string sql = string.Format( "select SubSysName MenuCaption ,SubSysId ID ,'' Library from P_SubSystemTab where isnull(UseEd,0)=1 and ISNULL(visible,0)=0  {0} order by orderid",where);
            return dbOperator.ExecuteDataTable(sql, dbpList.ToArray()); ;
        }

        #region 系统升级
        /// <summary>
        /// 获取系统需要更新的信息
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetWebUpdateInfo(int code)
        {
            // Picks the earliest-created, non-ignored row with a higher version code whose range
            // admits the current code; a null or 0 maximum means no upper bound. Example: with
            // code 10, a row with versioncode 12, min 5 and max 0 matches, while one with max 8 is
            // excluded.
            return dbOperator.ExecuteDataTable(@"select top 1 version ver,versioncode vcode,note,download url,force from [P_SystemWebUpdateTab] where versioncode>@code and @code>=isnull(minUpdVerCode,0) and (isnull(maxUpdVerCode,0)=0 or @code<=maxUpdVerCode) and isnull(ignore,0)=0 order by createDate asc", new DbParameter[] {
                        this.dbOperator.GetParameter("@code",code, DbType.Int32)
                    });
        }
        /// <summary>
        /// 忽略系统升级
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public int IgnoreWebUpdateInfo(int code)
        {
            // Flags every row with exactly this version code so GetWebUpdateInfo skips it; returns
            // the affected row count.
            return dbOperator.ExecuteNonQuery("update [P_SystemWebUpdateTab] set ignore=1 where versioncode=@code", this.dbOperator.GetParameter("@code", code, DbType.Int32));
        }
        #endregion

        /// <summary>
        /// 消息计数缓存
        /// </summary>
        static DataTable MsgCacheTab = null;
        /// <summary>
        /// 最后计数时间
        /// </summary>
        static System.DateTime LastGetTime = System.DateTime.Now;
        static object lockObj = new object();
        /// <summary>
        /// 正在获取最新消息数据
        /// </summary>
        static bool isGetting = false;

        /// <summary>
        /// 平板调取存储过程
        /// </summary>
        /// <param name="proName"></param>
        /// <param name="vals"></param>
        /// <returns></returns>
        public BaseResponse ExcuteStore(string proName, object[] vals)
        {
            BaseResponse r = new BaseResponse() { success=false};
            // The parameter list is discovered from the procedure itself, so vals must follow its
            // declared order.
            DbParameter[] param = dbOperator.GetStoreParams(proName);
            DbParameter pMsg = dbOperator.GetParameter("@msg", "", DbType.String, 5000, ParameterDirection.Output);
            DbParameter pReturn = dbOperator.GetParameter("@return", -1, DbType.Int32, 4, ParameterDirection.ReturnValue);
            int i = 0;
            //操作系统日志入这篇o的规则一样 替换标识msg 和 return
            for (int j = 0; j < param.Length; j++)
            {
                DbParameter p = param[j];
                // The return value and @msg slots are swapped for local objects so their values
                // can be read after execution; every other slot takes the next entry of vals.
                // Example: for @return, @userId, @pwd, @msg, vals[0] goes to @userId and vals[1]
                // to @pwd.
                if (p.Direction == ParameterDirection.ReturnValue)
                {
                    param[j] = pReturn;
                }
                else if (param[j].ParameterName == "@msg")
                {
                    param[j] = pMsg;
                }
                else
                {
                    // vals must hold at least as many entries as there are ordinary parameters,
                    // otherwise indexing fails here.
                    p.Value = vals[i];
                    i++;
                }
            }

            DataSet ds = dbOperator.ExecuteDataSet(proName, CommandType.StoredProcedure, param, proName);
            // Only a return code of 1 counts as success; the -1 default or any other value is a
            // failure, and r.other keeps the code either way.
            int code = StructUtil.ToInt32(pReturn.Value);
            string message = pMsg.Value.ToString();
            r.other = code;
            if (code==1)
            {
                r.success = true;
                r.msg = string.IsNullOrEmpty(message) ? LanguageUtil.Success : message;
                if (ds != null && ds.Tables.Count > 0)
                {
                    // The DataSet is attached only when it contains at least one table.
                    r.data = ds;
                }
            }
            else
            {
                // The null-conditional guards against a missing output value before the HTML break
                // replacement.
                r.msg = (pMsg.Value?.ToString()??"").Replace("\r","<br />");
            }
            return r;
        }
        /// <summary>
        /// 系统密码重置
        /// </summary>
        /// <param name="userId">职员ID</param>
        /// <param name="enNewPwd">加密后的密码</param>
        /// <returns></returns>
        public BaseResponse DoResetPwd(string userId, string enNewPwd)
        {
            BaseResponse r = new BaseResponse();
            string pName = "pr_sytemchangepsw";
            // When the external procedure exists it takes over the reset, receiving the user id
            // and encrypted password positionally through ExcuteStore.
            if (dataImpl.IsExitPro(pName))
            {
                //密码修改外部调用存储过程
                object[] vals = new object[] { userId, enNewPwd }; ;
                r = dataImpl.ExcuteStore(pName, vals);
                if (r.success)
                {
                    // A successful procedure message is replaced by the standard text; on failure
                    // the procedure's own message and code are kept.
                    r.msg = LanguageUtil.Success;
                    r.success = true;
                }
            }
            else
            {
                // The direct update only touches an employee whose sign is null or 0; if no row
                // matches, r is returned without success being set.
                string sql = "update P_EmployeeTab set [Password]=@password where EmployeeId=@userId and isnull(sign,0)=0";
                int flag = dbOperator.ExecuteNonQuery(sql, new DbParameter[] { dbOperator.GetParameter("@password", enNewPwd), dbOperator.GetParameter("@userId", userId) });
                if (flag > 0)
                {
                    r.msg = LanguageUtil.Success;
                    r.success = true;
                }
            }
            return r;
        }

    }
}
