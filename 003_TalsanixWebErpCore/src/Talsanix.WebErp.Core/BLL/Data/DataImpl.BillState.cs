/*
 * Works out the workflow step state of a bill or other module record for the current user, and
 * supplies SQL text and data reads for saved query schemes and report projects. GetBillState reads
 * the record's flow row through a local query function, can re-read it for the record's own step,
 * and, when exitFlowExOper is set, scans open extended operator rows to pick a step the user may
 * operate or view. It then builds a BillStateEn whose view and operate flags come from
 * CheckUserAble. CheckUserAble expands user lists through GetSqlUser, and CheckPrivilegeAgentAble
 * adds delegated rights when exitSystemPrivilegeAgentTab is set. The scheme and project methods
 * each run or return a single statement through dbOperator.
 */
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using System;
using System.Collections;
using System.Data;
using System.Linq;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// Returns null when the module or its id value is missing, or when no flow row can be
        /// read. An empty stepCode means the record's own current step is used.
        /// </summary>
        [Interface]
        #region 单据步骤相关
        /// <summary>
        /// 获取单据状态信息
        /// </summary>
        public virtual BillStateEn GetBillState(Module module, string stepCode = "")
        {
            // Without an id value the queries below would match no record, so the method stops
            // here.
            if (module == null || string.IsNullOrEmpty(module.IdValue))
                return null;

            // Builds and runs the flow query for one step code and returns its first row as a
            // Hashtable, or null when there is no row. With an empty code, the flow row f is
            // joined through the step row g on group, step and type, and the step comes from the
            // record's own step column, with '0' when that is null. With a code, f is matched
            // directly on @stepCode and @typeCode.
            Func<string, Hashtable> fun = (currentStepCode) =>
            {
                var joinStr = "";
                var curStepCode = "";
                if (string.IsNullOrEmpty(currentStepCode))
                {
                    joinStr = "g.stepgroup=f.stepgroup and g.stepcode=f.stepcode and g.typecode=f.typecode";
                    curStepCode = string.Format("isnull(m.{0}stepcode,'0')", module.MenuPrefix);
                }
                else
                {
                    joinStr = "f.stepcode=@stepCode and f.typeCode=@typeCode";
                    curStepCode = "@stepCode";
                }

                var sql = "";
                // Both branches return the same columns and differ only in table names. {0} is the
                // master table, {1} the id column, {2} the column prefix (prefix "po" gives
                // m.pocancelFlag), {4} the join, {6} the step expression, and {7} adds the "ex"
                // suffix that selects the extended operator table.
                if (module is BillModule)
                {
                    // The step row g joins only while stepover is 0, so a finished record yields
                    // null nextStepCode, StepClosed and default users. Per-record operator rows o
                    // take precedence over g's viewuser and operuser through isnull.
                    sql = string.Format(@"select m.{2}cancelFlag cancelflag,{6} stepcode,m.{2}stepcode billstepcode,m.{2}billtype billtype,m.{2}stepover stepover,g.nextStepCode,g.StepClosed,
                                        f.id stepid,isnull(o.browsers, g.viewuser) viewuser,isnull(o.operators, g.operuser) operuser from {0} m
                                        left join P_systembillflowtypestep g on m.{2}billtype=g.billtype and isnull(m.{2}stepover, 0)=0 and g.typecode=@typeCode and g.stepcode={6}
                                        left join P_systembillflow f on {4}
                                        left join wms_billflowOper{7} o on o.modid=@typeCode and o.keyvalue=m.{1} and o.billtype=m.{2}billtype and o.stepcode={6}
                                        where m.{1}=@billno",
                        module.MasterTable, module.IdField, module.MenuPrefix, module.ModuleId, joinStr, currentStepCode, curStepCode, exitFlowExOper?"ex":"");
                }
                else
                {
                    sql = string.Format(@"select m.{2}cancelFlag cancelflag,{6} stepcode,m.{2}stepcode billstepcode,m.{2}billtype billtype,m.{2}stepover stepover,g.nextstepcode,g.StepClosed,
                                        f.id stepid,isnull(o.browsers, g.viewuser) viewuser,isnull(o.operators, g.operuser) operuser from {0} m
                                        left join p_systemdlltabflowtypestep g on m.{2}billtype=g.billtype and isnull(m.{2}stepover, 0)=0 and g.typecode=@typeCode and g.stepcode={6}
                                        left join p_systemdlltabflow f on {4}
                                        left join p_baseflowOper{7} o on o.modid=@typeCode and o.keyvalue=m.{1} and o.billtype=m.{2}billtype and o.stepcode={6}
                                        where m.{1}=@billno",
                        module.MasterTable, module.IdField, module.MenuPrefix, module.ModuleId, joinStr, currentStepCode, curStepCode, exitFlowExOper ? "ex" : "");
                }
                // @stepCode is always supplied, but the SQL only references it when a code was
                // given.
                return dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@billno", module.IdValue, DbType.String),
                        dbOperator.GetParameter("@typeCode", module.ModuleId, DbType.String),
                        dbOperator.GetParameter("@stepCode", currentStepCode, DbType.String)
                    ).ToHashTable().FirstOrDefault();
            };
            Hashtable drStepFlow = null;
            // The first read uses the requested code, or the record's own step when none is given.
            drStepFlow = fun(stepCode);
            // A requested step other than the record's own is re-read at the record's step. For
            // example, a request for "3" on a record at step "2" triggers a second call with "2".
            // Codes 999 and 998 keep the first result.
            if (!string.IsNullOrEmpty(stepCode)
                && StructUtil.ToInt32(stepCode) != 999
                && StructUtil.ToInt32(stepCode) != 998 
                && drStepFlow != null && stepCode != (drStepFlow["billstepcode"]?.ToString() ?? ""))//转到其他步骤出来的
            {
                drStepFlow = fun(drStepFlow["billstepcode"]?.ToString() ?? "");
            }

            //获取单据表面步骤编码,需要处理一种情况，单据已经到下一个步骤了
            var dt = (module as BillModule) != null ?
                                            (exitFlowExOper ? dbOperator.ExecuteDataTable("select stepcode,browsers,operators from wms_billflowOperEx where stepover=0 and modid=@modid and keyvalue=@billno",
                                                    dbOperator.GetParameter("@billno", module.IdValue, DbType.String),
                                                    dbOperator.GetParameter("@modid", module.ModuleId, DbType.String)) : null) : (exitFlowExOper ? dbOperator.ExecuteDataTable("select stepcode,browsers,operators from p_baseflowOperex where stepover=0 and modid=@modid and keyvalue=@billno",
                                                        dbOperator.GetParameter("@billno", module.IdValue, DbType.String),
                                                        dbOperator.GetParameter("@modid", module.ModuleId, DbType.String)) : null);
            // dt holds the open (stepover=0) extended operator rows of this record only when
            // exitFlowExOper is set. Otherwise it is null and the selection block is skipped.
            // users and agents take the expanded browser and operator lists of a chosen row and
            // later override the flow row's defaults.
            var users = ""; var agents = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                #region
                // The extended rows are searched when there is no flow row or no requested step.
                // With a requested step, they are searched only if the user cannot operate that
                // step.
                var al = (drStepFlow == null || string.IsNullOrEmpty(stepCode));
                if (!al && drStepFlow != null)
                {
                    // _agents receives the expanded operator list and is passed on for the
                    // delegation check.
                    var cav = CheckUserAble(drStepFlow["operuser"]?.ToString() ?? "", user.UserName, module.Updrow, out string _agents);
                    if (!cav && exitSystemPrivilegeAgentTab && !string.IsNullOrEmpty(_agents))
                    {
                        //处理超级代办，看是否是待办人的代理，那么也属于自己的单据
                        cav = CheckPrivilegeAgentAble(module.ModuleId, user.UserName, _agents);
                    }
                    // A user who can operate the requested step keeps it, so the search below is
                    // skipped.
                    al = !cav;
                }
                if (al)
                {
                    // Rows are taken in table order. The first row where the user is an operator,
                    // a delegate of an operator, or (while stepCode is still empty) a browser
                    // decides the step, and the loop stops there.
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (CheckUserAble(dr["operators"]?.ToString() ?? "", user.UserName, module.Updrow, out string _agents))
                        {
                            stepCode = dr["stepcode"]?.ToString() ?? "";
                            // Only the out value matters here: users receives the expanded browser
                            // list.
                            CheckUserAble(dr["browsers"]?.ToString() ?? "", user.UserName, module.Updrow, out users);
                            agents = _agents;
                            // If the chosen step has no flow row, the earlier row is kept rather
                            // than losing the state.
                            drStepFlow = fun(stepCode) ?? drStepFlow;
                            break;
                        }
                        else
                        {
                            //处理超级代办
                            if (exitSystemPrivilegeAgentTab && !string.IsNullOrEmpty(_agents)) 
                            {
                                // A delegate of any listed operator is treated like an operator of
                                // that step.
                                if (CheckPrivilegeAgentAble(module.ModuleId, user.UserName, _agents))
                                {
                                    stepCode = dr["stepcode"]?.ToString() ?? "";
                                    CheckUserAble(dr["browsers"]?.ToString() ?? "", user.UserName, module.Updrow, out users);
                                    agents = _agents;
                                    drStepFlow = fun(stepCode) ?? drStepFlow;
                                    break;
                                }
                            }
                            // The browser match is used only while no step is set. A
                            // caller-supplied step therefore never switches to a merely viewable
                            // row.
                            if (string.IsNullOrEmpty(stepCode))
                            {
                                if (CheckUserAble(dr["browsers"]?.ToString() ?? "", user.UserName, module.Updrow, out var _users))
                                {
                                    stepCode = dr["stepcode"]?.ToString() ?? "";
                                    users = _users;
                                    // agents gets the expanded operator list through the out
                                    // value, whatever the check returns.
                                    CheckUserAble(dr["operators"]?.ToString() ?? "", user.UserName, module.Updrow, out agents);
                                    drStepFlow = fun(stepCode) ?? drStepFlow;
                                    break;
                                }
                            }
                        }
                    }
                }
                #endregion
            }
            {
                // When no flow row was found at any stage, the result is null.
                if (drStepFlow != null)
                {
                    var model = new BillStateEn
                    {
                        billid = module.IdValue,
                        Canceled = StructUtil.ToBoolean(drStepFlow["cancelflag"]),
                    };

                    model.NextStepCode = drStepFlow["nextstepcode"]?.ToString() ?? "";
                    // The requested or chosen step code wins over the step column read from the
                    // flow query.
                    model.StepCode = !string.IsNullOrEmpty(stepCode) ? stepCode : (drStepFlow["stepcode"]?.ToString() ?? "");
                    model.BillType = StructUtil.ToInt32(drStepFlow["billtype"]);
                    model.Finished = StructUtil.ToBoolean(drStepFlow["stepover"]);
                    model.StepId = StructUtil.ToInt32(drStepFlow["stepid"]);
                    model.StepClosed = StructUtil.ToBoolean(drStepFlow["stepclosed"]);
                    // Lists from a chosen extended row replace the flow row's viewuser and
                    // operuser. An empty list makes CheckUserAble return true.
                    model.ViewAble = CheckUserAble(!string.IsNullOrEmpty(users) ? users : (drStepFlow["viewuser"]?.ToString() ?? ""), user.UserName, module.Updrow, out string _agents);
                    model.OperAble = CheckUserAble(!string.IsNullOrEmpty(agents) ? agents : (drStepFlow["operuser"]?.ToString() ?? ""), user.UserName, module.Updrow, out string _agents2);
                    // Operating rights can also come from an active delegation for any of the
                    // expanded operators.
                    if (!model.OperAble && exitSystemPrivilegeAgentTab && !string.IsNullOrEmpty(_agents2))
                    {
                        //处理超级代办
                        model.OperAble = CheckPrivilegeAgentAble(module.ModuleId, user.UserName, _agents2);
                    }
                    return model;
                }
                else return null;
            }
        }

        /// <summary>
        /// 超级代办
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="targetUser"></param>
        /// <param name="sourceUsers"></param>
        /// <returns></returns>
        bool CheckPrivilegeAgentAble(string moduleId, string targetUser, string sourceUsers)
        {
            // Returns true only when an enabled (ban=1) delegation row exists for the module,
            // names targetUser as the delegate of one of sourceUsers, and covers the current time.
            // Empty inputs give false without a query.
            if (string.IsNullOrEmpty(targetUser))
                return false;
            if (string.IsNullOrEmpty(sourceUsers))
                return false;
            // Both sides are wrapped in commas so whole names are compared. For example,
            // sourceUsers "u1,u2" becomes ",u1,u2,", which contains ",u2," but not ",u," for a
            // sourceuser "u".
            return StructUtil.ToBoolean(dbOperator.ExecuteScalar(@"select top 1 1 from p_systemPrivilegeAgentTab x
                                    where modid=@moduleId and targetuser=@targetUser and charindex(','+sourceuser+',',','+@sourceUsers+',')>0
                                    and ban=1 and x.starttime<=getdate() and x.endtime>=getdate()",
                dbOperator.GetParameter("@moduleId", moduleId, DbType.String),
                dbOperator.GetParameter("@targetUser", targetUser, DbType.String),
                dbOperator.GetParameter("@sourceUsers", sourceUsers, DbType.String)));
        }

        /// <summary>
        /// 检查用户权限是否可操作
        /// </summary>
        /// <param name="users"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        bool CheckUserAble(string users, string userName, DataRow updRow, out string _users)
        {
            // An empty list grants access and is returned unchanged in _users. Otherwise _users
            // receives the expanded list.
            _users = users;
            if (!string.IsNullOrEmpty(users))
            {
                _users = GetSqlUser(users, "0", userName, updRow);
                // Semicolons count as separators and the list is wrapped in commas. For example,
                // "u1;u2" becomes ",u1,u2,", so user "u2" matches but "u" does not. The user named
                // 管理员 passes any non-empty list.
                return string.Format(",{0},", _users.Replace(";", ",")).Contains(string.Format(",{0},", userName)) || userName == "管理员";
            }
            return true;
        }
        /// <summary>
        /// 获取自定义sql值，resource可以是sql，也可以是1587这样的参数索引
        /// </summary>
        /// <returns></returns>
        public string GetSqlUser(string users, string userId, string userName, DataRow updRow)
        {
            // Empty or null input returns an empty string.
            if (!string.IsNullOrEmpty(users))
            {
                users = users.Trim();
                //sql语句形式
                if (users.StartsWith("@"))
                {
                    // A leading "@" marks a condition, not a name list. Doubled quotes are
                    // collapsed, and the rest is resolved against updRow by
                    // PublicUtil.ReqSqlPmsByRow before it filters p_employeetab.
                    users = users.Replace("''", "'").Trim();
                    var sql = string.Format("SELECT EmployeeName+',' FROM p_employeetab where ({0}) and EmployeeName<>'管理员' FOR XML PATH('')", PublicUtil.ReqSqlPmsByRow(updRow, null, users.TrimStart('@'), Web.Core.Entities.Enums.PmType.SysGetUserName));
                    // FOR XML PATH joins the matching names as "A,B,", which is trimmed to "A,B".
                    // 管理员 is excluded by the query.
                    users = dbOperator.ExecuteScalar(sql, true)?.ToString() ?? "";
                    return users.Trim(',');
                }
                else
                {
                    //角色名称组合  处理角色情况，存在{&角色名称&}形式
                    if (users.IndexOf("{&") > -1)
                    {
                        // Each {&name&} token is replaced by the operator names of the role with
                        // that name. For example, "u1,{&R&}" becomes "u1,u2,u3" when role R has u2
                        // and u3. A role with no operators leaves an empty entry.
                        var regex = new System.Text.RegularExpressions.Regex(@"{&([^{])+&}");
                        foreach (System.Text.RegularExpressions.Match m in regex.Matches(users))
                        {
                            var sql = "select aa.operatorname+',' from p_systemRoleSetTab a join p_systemRoleOperSetTab aa on a.id=aa.roleid where a.roleName=@roleName FOR XML PATH('')";
                            var otheruser = dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@roleName", m.Value.Replace("{&", "").Replace("&}", ""), DbType.String))?.ToString() ?? "";
                            users = users.Replace(m.Value, otheruser.Trim(','));
                        }
                    }//去掉重复，去掉管理员
                    // Only a "管理员" entry followed by a comma is removed here. The parts then pass
                    // through RemoveSameObj and are joined with commas by SJoin.
                    return users.Replace("管理员,", "").Split(',').RemoveSameObj().SJoin(",");
                }
            }
            return "";
        }
        #endregion

        #region
        [Interface, Api]
        public string GetTreeSchemeSql(string moduleCode)
        {
            return "SELECT '' parentId,id,title,'' text,'' data,'' value,'' icon,'' iconCls,isnull(leaf,0) leaf,'0' checked,'0' expanded FROM P_SystemModuleSchemeTab where modCode=@modCode and moduleId=@moduleId order by title";
        }
        /// <summary>
        /// The integer id is embedded directly in the returned text, so no parameter is needed.
        /// </summary>
        [Interface, Api]
        public string GetSchemeFieldDataSourceSql(int id)
        {
            return "select sql from P_SystemModuleFieldDataSourceTab where id=" + id;
        }
        [Interface, Api]
        public string GetSchemeUnionSql(int id)
        {
            return "select vSql from P_SystemModuleFieldDataSourceTab where id=@id";
        }

        /// <summary>
        /// A fieldId of 0 returns every list row of the group, and any other value returns only
        /// that row. Only rows whose enable is null or 0 and whose scheme has isEnable=1 are
        /// included. enName overrides the field's form name, reportType defaults to 2, and width
        /// defaults to 100 and is returned as char(10) text.
        /// </summary>
        [Interface, Api]
        public DataTable GetDynamicSchemeFields(int groupId, int fieldId = 0)
        {
            return dbOperator.ExecuteDataTable(@"select 0 src, a.schemeCn,b.modCode,b.schemeFieldCn,b.useDictionaryData,b.schemeField, isnull(a.enName,b.formFieldName) formFieldName, c.title,isnull(c.reportType,2) reportType,CAST(isnull(a.width,100) AS char(10)) width,d.MouldAttr from P_SystemModuleSchemeListTab a
                                left join P_SystemModuleSchemeTab c on a.groupId=c.id
                                left join P_SystemModuleSchemeFieldTab b on a.schemeFieldId=b.id
                                left join dbo.P_systemModuleDynamicFormTab d on a.dynamicformid=d.id
                                where a.groupid=@groupId and (@fieldId=0 or a.id=@fieldId) and isnull(a.enable, 0)=0 and c.isEnable=1
                                order by a.id",
                            dbOperator.GetParameter("@groupId", groupId, DbType.Int32),
                            dbOperator.GetParameter("@fieldId", fieldId, DbType.Int32)
                            );
        }
        /// <summary>
        /// Returns every rule column and row of the group, in no stated order.
        /// </summary>
        [Interface, Api]
        public DataTable GetDynamicSchemeRule(int groupId)
        {
            return dbOperator.ExecuteDataTable(@"select * from P_SystemModuleSchemeRuleTab where groupId=@groupId",
                dbOperator.GetParameter("@groupId", groupId, DbType.Int32)
                );
        }

        /// <summary>
        /// Lists mode-1 projects of the module that are shared (OperatorId '0') or owned by userid,
        /// ordered by id. SaveProject writes rows that this method returns.
        /// </summary>
        [Interface, Api]
        public DataTable GetSchemesList(string menuId, string userid)
        {
            return dbOperator.ExecuteDataTable(@"select b.ProjectName,b.SearchValue value,b.OperatorId from P_SystemReportProjectTab b where b.ModuleId=@ModuleId and b.ProjectMode=1 and (b.OperatorId='0' or b.OperatorId=@Userid) order by id",
                dbOperator.GetParameter("@ModuleId", menuId, DbType.String),
                            dbOperator.GetParameter("@Userid", userid, DbType.String)
                            );
        }

        /// <summary>
        /// Deletes only projects of this user, name and module. A shared '0' project is removed
        /// only when userid is "0". success is true when at least one row was deleted.
        /// </summary>
        [Interface, Api]
        public BaseResponse DeleteProject(string menuId, string projectName, string userid)
        {
            var response = new BaseResponse();
            var sql = @"delete P_SystemReportProjectTab where ModuleId=@ModuleId and OperatorId=@Userid and ProjectName=@ProjectName";
            response.success = dbOperator.ExecuteNonQuery(sql,
                                    dbOperator.GetParameter("@ModuleId", menuId, DbType.String),
                                        dbOperator.GetParameter("@Userid", userid, DbType.String),
                                        dbOperator.GetParameter("@ProjectName", projectName, DbType.String)) > 0;
            return response;
        }

        /// <summary>
        /// Blank name, value or module leaves the response as constructed, with no database access.
        /// userid is not checked.
        /// </summary>
        [Interface, Api]
        public BaseResponse SaveProject(string projectName, string projectValue, string menuId, string userid)
        {
            var response = new BaseResponse();
            if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(projectValue) ||
                string.IsNullOrWhiteSpace(menuId))
            {
                return response;
            }
            var sql = @"select 1 from P_SystemReportProjectTab where ProjectName=@ProjectName and operatorId=@UserId and moduleId=@menuid";
            int count = dbOperator.ExecuteDataTable(sql,
                                dbOperator.GetParameter("@ProjectName", projectName, DbType.String),
                                dbOperator.GetParameter("@UserId", userid, DbType.String),
                                dbOperator.GetParameter("@menuid", menuId, DbType.String)).Rows.Count;
            // A name already used by this user in this module is rejected with a message, and
            // nothing is inserted.
            if (count > 0)
            {
                response.msg = "名称已存在！";
                return response;
            }
            // ProjectMode 1 makes the new row visible to GetSchemesList, and OperateDate takes the
            // database server's time.
            sql = @"insert into P_SystemReportProjectTab(OperatorId,OperateDate,ProjectName,ProjectMode,SearchValue,ModuleId)
                         values(@userid,getdate(),@projectName,1,@projectValue,@menuId)";
            response.success = dbOperator.ExecuteNonQuery(sql,
                        dbOperator.GetParameter("@userid", userid, DbType.String),
                        dbOperator.GetParameter("@projectName", projectName, DbType.String),
                        dbOperator.GetParameter("@projectValue", projectValue, DbType.String),
                        dbOperator.GetParameter("@menuId", menuId, DbType.String)) > 0;
            return response;
        }
        #endregion
    }
}
