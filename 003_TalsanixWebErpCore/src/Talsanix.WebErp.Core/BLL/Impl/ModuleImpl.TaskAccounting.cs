/*
 * Builds the task list for a module and resolves attachment names and duplicates, on the shared
 * ModuleImpl partial class. GetTaskData picks the task module definition, then a task query from
 * three sources in turn: the module's TaskSql, a generated pending-audit query over the bill flow
 * views, or the base module's master query through GetModuleData. The task query is narrowed by
 * the request's filters and, for a foreign task module, by the base module's search condition.
 * TaskModuleCondCache remembers per module whether that condition ran, so a module whose condition
 * once failed keeps skipping it. The accounting and attachment methods mostly hand off to
 * dataImpl.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Data.ADO;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {

        #region 任务

        #region 任务相关方法

        /// <summary>
        /// Returns a paged result, with tot set from the query. In web mode it also carries column
        /// definitions in other and card groups in attc.
        /// </summary>
        public BaseResponse GetTaskData(string moduleId, string taskModuleId, String _leftRecord, String _pms, int taskType)
        {
            BaseResponse r = new BaseResponse();
            BaseModule baseMd = GetBaseModule(moduleId, "");
            bool isBase = true;
            ModuleBase taskMd = null;
            //待处理模块基础表查询
            if (moduleId == taskModuleId && baseMd != null && taskType <= 0)
            {
                taskMd = baseMd;
            }
            else
            {
                TaskType tpEnm = TaskType.DB;
                // If parsing fails, TryParse sets tpEnm to default(TaskType), not to the DB value
                // assigned above. A numeric string such as "5" parses even when no member has that
                // value.
                Enum.TryParse(taskType + "", out tpEnm);
                DataTable dtMd = dataImpl.GetTaskModuleInfo(taskModuleId, tpEnm);
                if (dtMd != null && dtMd.Rows.Count > 0)
                {
                    // The isbase flag of the first row decides, later, whether card groups are
                    // built for a base module.
                    isBase = Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.Get(dtMd.Rows[0], "isbase", null));
                    taskMd = new ModuleBase(dtMd.Rows[0]);
                }
            }

            if (taskMd == null)
            {
                r.msg = string.Format("未找到待办模块{0}，请检查！", taskModuleId);
                return r;
            }

            string taskSql = taskMd.TaskSql;
            bool isDefTask = false;//是否系统待办
            if (string.IsNullOrEmpty(taskSql) && moduleId == taskModuleId)
            {
                #region 查询是否存在需要审核的任务
                // The first test repeats the outer one and is always true here. So the audit query
                // is built when baseMd is null, baseMd.LeftUnionField is set, or the driver is not
                // WindowsDirver.
                if (string.IsNullOrEmpty(taskSql) && (!(baseMd != null && string.IsNullOrEmpty(baseMd.LeftUnionField)) || !WindowsDirver))
                {
                    string nedOper = "";
                    string servicId = "0";
                    // Quotes are doubled because both values are pasted into SQL string literals.
                    string userName = (user.UserName ?? "").Replace("'", "''");
                    string safeModuleId = (moduleId ?? "").Replace("'", "''");
                    if (dataImpl.CheckIsMulitAudit())
                    {
                        //model审核
                        nedOper = "and CHARINDEX(','+'" + userName + "'+',',','+isnull(a.auditoperators,'')+',')<=0";
                    }
                    if (BLL.Data.DataImpl.HasServerIdCol == true)
                    {
                        // Without a serverId column the literal 0 is selected, so the result
                        // always has a serverId column.
                        servicId = "a.serverId";
                    }
                    // Lists flow items whose operators list contains the user, for this module's
                    // type code, still open (stepover null or 0). The newest items come first, and
                    // endflow holds the next step's name.
                    taskSql = @"select a.*,case when a.stepover=1 then '已终审' else  '需：'+dbo.P_GetFlowNextName(a.typeCode,a.stepcode) end  as endflow from ( 
	                            select po.employeename,a.keyvalue Billdocument_Id,a.stepcode,1 lx ,a.OperatorId,a.operatedate,
                                isnull(a1.stepover,a2.stepover) stepover,isnull( a1.billtype,a2.billtype) billtype,REPLACE(a.operators,'管理员,','') oper,a.typeCode, " + servicId + @" serverId
                                from wms_billflowOperView a
	                            left join wms_billflowOper a1 on a.modid=a1.modid and a.keyvalue=a1.keyvalue
	                            left join p_baseflowOper a2 on a.modid=a2.modid and a.keyvalue=a2.keyvalue 
                                left join P_employeetab  po on a.OperatorId=po.employeeid
	                            where CHARINDEX(','+'" + userName + "'+',',','+a.operators+',')>0 " + nedOper + @" and typecode = '" + safeModuleId + @"'
                            ) a 
                            where isnull(stepover,0)=0 order by operatedate desc";
                    isDefTask = true;
                }
                #endregion
            }

            if (string.IsNullOrEmpty(taskSql))
            {
                // The fallback needs the base module's own master query. A task module that only
                // exists in the task table has none, so the error is returned.
                if (baseMd == null || string.IsNullOrEmpty(baseMd.MasterSql))
                {
                    r.msg = "未配置模块任务语句，请检查！";
                    return r;
                }
                r = this.GetModuleData(baseMd, null, _leftRecord, _pms, null, false, false, 0, 0, true);
            }
            else
            {
                IDictionary pmsDic = null;
                Hashtable ht = null, rowParamData = null;
                ArrayList paraDataArray = null;
                var mdl = taskSql;

                #region 查询条件构建

                if (!string.IsNullOrEmpty(_pms))
                {
                    ht = JSON.Decode(_pms) as Hashtable;
                }

                string whereStr = BuildDefaultWhere(ht);

                if (!string.IsNullOrEmpty(_leftRecord))
                {
                    //导航数据中的键值代表查询来源，模块首先解析用户传递数据参数
                    _leftRecord = _leftRecord.StartsWith("[") ? _leftRecord : string.Format("[{0}]", _leftRecord);
                    paraDataArray = (ArrayList)JSON.Decode(_leftRecord);
                    if (paraDataArray != null && paraDataArray.Count > 0)
                    {
                        rowParamData = (Hashtable)paraDataArray[0];
                    }
                }
                mdl = DealQuerySql(mdl, pmsDic, rowParamData, null, null, null, false, false, false);

                #endregion

                if (!string.IsNullOrEmpty(whereStr))
                {
                    Dictionary<string, string> paraProp = new Dictionary<string, string>() { { "$where", whereStr } };
                    SqlAnalyzer parseUtil = new SqlAnalyzer(mdl);
                    // The filter built from the request's parameters is spliced into the query's
                    // $where slot by the SQL analyzer, not appended as text.
                    mdl = parseUtil.InsertWhere(paraProp, false, false);
                }

                // Kept before any search condition is added, so the catch below can rerun the
                // query without it.
                string initSql = mdl;

                // The base module's search condition applies only when the task module differs
                // from moduleId. It is also skipped once the cache holds false for moduleId. A
                // module with no cache entry gets the condition.
                mdl = !(baseMd != null && taskModuleId != moduleId) ? mdl : !(TaskModuleCondCache.ContainsKey(moduleId) && !TaskModuleCondCache[moduleId]) ? ReqSearchCondition(baseMd.CondKey, mdl, ht, rowParamData) : mdl;
                try
                {
                    r.data = DataTableUtil.ToHashTable(dbOperator.ExecuteDataTable(mdl, startsize, pageSize, out tot, true));
                    // Only reached after success, so a later success sets the flag back to true
                    // even if the condition was skipped that time.
                    TaskModuleCondCache[moduleId] = true;
                }
                catch (Exception ex)
                {
                    // Any failure is taken as a condition mismatch, and the unconditioned query is
                    // run. An error from that second run is not caught here.
                    TaskModuleCondCache[moduleId] = false;
                    LoggerHandler.Error(this, string.Format("待办sql执行错误，预计为条件字段不匹配!已尝试执行无条件sql!"), ex);
                    r.data = DataTableUtil.ToHashTable(dbOperator.ExecuteDataTable(initSql, startsize, pageSize, out tot, true));
                }

            }

            r.success = true;
            #region 网页模式需要构造返回数据
            if (WindowsDirver)
            {
                //本模块的待办不处理表格
                if (!string.IsNullOrEmpty(taskSql))
                {
                    var cols = GetTaskColumns(moduleId, taskModuleId);
                    r.other = cols.data;
                }
                // Card groups are sent only with the first page. A WebCardTpl of null counts as
                // not true, so cards are built.
                if (currPage == 1 && taskMd.WebCardTpl != true)
                {
                    r.attc = GetTaskCardGroup(taskModuleId, isBase, true);
                }

            }
            #endregion
            r.tot = tot;
            return r;

        }

        /// <summary>
        /// 获取任务表头定义
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="taskModuleId"></param>
        /// <returns></returns>
        public BaseResponse GetTaskColumns(string moduleId, string taskModuleId)
        {
            BaseResponse r = new BaseResponse();
            // The literal "998" is passed as the step code for task column layouts.
            r.data = GetAuditStepColumns(taskModuleId, "", "998", dataImpl.IsBaseModule(taskModuleId));
            r.success = true;
            return r;
        }

        #endregion

        #endregion

        #region 会计模块

        /// <summary>
        /// 会计模块使用的公共参数
        /// </summary>
        /// <returns></returns>
        public virtual BaseResponse GetAcctIniParams()
        {
            // Base class has no accounting parameters and returns null. Overriding classes supply
            // them.
            return null;
        }

        /// <summary>
        /// 会计模块生成会计树
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="specNo"></param>
        /// <returns></returns>
        public virtual BaseResponse GetAcctTreeData(string moduleId, string specNo)
        {
            BaseResponse r = new BaseResponse();
            r.data = dataImpl.GetAttTreeData(moduleId, specNo);
            r.success = true;
            return r;
        }

        #endregion

        #region 附件相关
        /// <summary>
        /// 获取附件名
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idVal"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetAttcFileName(string moduleId, string idVal, string fileName)
        {
            BaseResponse r = new BaseResponse();
            string pName = "p_GetAttcName";
            // Without the stored procedure the name is never resolved, and the caller gets the
            // empty string.
            if (dataImpl.IsExitPro(pName))
            {
                // Argument order must match the procedure: module, record id, file name, current
                // user id.
                object[] parms = new object[]{
                moduleId,idVal,fileName,user.UserId
            };

                r = dataImpl.ExcuteStore(pName, parms);
                if (r.data != null)
                {
                    DataSet data = r.data as DataSet;
                    if (data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0)
                    {
                        // Column "n" of the first row is preferred. When it is missing or empty,
                        // the first column is used, whatever its name.
                        var fnObj = DataTableUtil.Get(data.Tables[0].Rows[0], "n");//pro 查询的第一个返回值列
                        string firstCol = fnObj == null ? "" : fnObj.ToString();
                        if (string.IsNullOrEmpty(firstCol))
                        {
                            firstCol = DataTableUtil.Get(data.Tables[0].Rows[0], data.Tables[0].Columns[0].ColumnName) == null ? "" : DataTableUtil.Get(data.Tables[0].Rows[0], data.Tables[0].Columns[0].ColumnName).ToString();
                        }
                        return firstCol;
                    }
                }


            }
            
            return "";

        }

        /// <summary>
        /// 判断附件是否已经存在
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="specNo"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool CheckHasAttcFile(string moduleId, string idValue, string specNo, string filename)
        {
            // Duplicate checks run only when NAttcReName is enabled. It defaults to "0", so by
            // default every file is treated as new.
            if (!StructUtil.ToBoolean(WebConfigUtil.Get("NAttcReName", "0"))) return false;
            // idValue is replaced through the out parameter, and the lookup below uses this
            // resolved id, not the one passed in.
            string rootPath = dataImpl.GetAcFileFolder(moduleId, idValue, specNo, out idValue, false);//获取附件文件夹
            string saveFileName = filename;

            string folderPath, newFileName;
            // saveFileName may be rewritten by ref. The existence check searches for the name the
            // file would be saved under, not the uploaded name.
            FileUtil.GetFileSavePath(rootPath, null, AppDomain, AttcPath, ref saveFileName, out folderPath, out newFileName);

            DataTable dt = dataImpl.GetAttcFileInfo(idValue, moduleId, saveFileName, 0);
            return dt != null && dt.Rows.Count > 0;
        }

        #endregion
    }
}
