/*
 * Loads the data an ERP approval (audit) screen needs for base modules and bill modules.
 * GetAuditStepData resolves the module, merges the JSON inputs into one parameter table and picks
 * a SQL by stepId: a configured step's SQL, the flow-step history (-1), the module's override SQL,
 * or a generated query of completed records visible to the current user. It then runs that SQL as
 * a paged query. GetAuditInfo resolves the module, reads the bill's current state and audit step,
 * and marks main fields editable or required. It also builds the detail tabs, menus, window size
 * and action-button texts, with GetAuditDetails and GetAuditMainCols as helpers. Both methods rely
 * on shared members such as MenuId, user, dataImpl, dbOperator and the paging fields startsize,
 * pageSize and tot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Audit;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region Audit

        /// <summary>
        /// 审核步骤单据数据
        /// </summary>
        [Log]
        public BaseResponse GetAuditStepData(string moduleId, int stepId, string _record, string _leftRecord, string _pams, bool isBase)
        {
            BaseResponse reponse = new BaseResponse();
            ModuleBase module = null;
            Hashtable record = null;
            Hashtable leftRecord = null;
            Hashtable _pamsHt = null;
            // The base-module lookup is tried only when the caller asks for it; in every other
            // case, and when that lookup finds nothing, the bill-module lookup below is used.
            if (isBase)
            {
                module = GetBaseModule(moduleId, MenuId);
            }
            if (module == null)
            {
                module = GetBillModule(moduleId, MenuId);
                // isBase is reset so the later choice between p_* and wms_* flow tables matches
                // the module that was actually found.
                isBase = false;//如果为空，则不是基本单
            }
            if (module == null)
            {
                // Returns without setting success or data when neither lookup finds the module.
                reponse.msg = LanguageUtil.GetString("InvalidCode");
                return reponse;
            }
            if (!string.IsNullOrEmpty(_record))
            {
                // This is an explicit cast, unlike the `as` used for _pams, so a decoded value
                // that is not a Hashtable throws here.
                record = (Hashtable)JSON.Decode(_record);
            }
            if (!string.IsNullOrEmpty(_leftRecord))
            {
                leftRecord = (Hashtable)JSON.Decode(_leftRecord);
            }
            if (!string.IsNullOrEmpty(_pams))
            {
                _pamsHt = JSON.Decode(_pams) as Hashtable;
                // Merges _pams into record, and _pams wins on duplicate keys: record {a:1} with
                // _pams {a:2,b:3} becomes {a:2,b:3}. When _record is empty, record becomes the
                // _pams table itself.
                if (record == null)
                    record = _pamsHt;
                else if (_pamsHt != null)
                    foreach (DictionaryEntry de in _pamsHt)
                    {
                        record[de.Key] = de.Value;
                    }
            }

            string sql = "";
            // A positive stepId uses that step's configured StepSql. If no step is found, sql
            // stays empty and no query runs.
            if (stepId> 0&& stepId != -999)//如果是审核
            {
                AuditStep detail = GetAuditStep((int)stepId, isBase, "", "");
                if (detail != null)
                {
                    sql = detail.StepSql;
                }
            }
            else if (stepId == -1)        //如果是审核记录
            {
                // Doubled braces survive string.Format as literal placeholders. For an IdField of
                // billId, the filter reads '{parent.billId}', which ReqSqlPms below fills from the
                // record tables.
                sql =
                    string.Format(
                        @"select stepCode,stepName,happenTime,operatorName,operTime,
	                    case when operDirection='F' then
		                    '审核'
		                    else '返退' end as operDirectionName,
		                    applyTime,operAdvice,
		                    case when autoStep=1 then '自动' else '' end as autoStep
		                     from {1} a
		                     where a.flowSourceKey='{{parent.{0}}}' or a.flowSourceKey='{{parent.billdocument_id}}' order by operTime",
                        module.IdField,(isBase?"p_baseflowstep":"wms_billflowstep")
                        );
            }
            else if (!string.IsNullOrEmpty(module.OverBackSql))
            {
                // The module's own SQL is used unchanged here. Its placeholders are resolved
                // below, and with stepId -999 the search conditions are applied as well.
                sql = module.OverBackSql;
            }
            else//获取已审核单据数据
            {
                string cond = module.OverBackCond;
                if (!string.IsNullOrEmpty(cond))
                {
                    // The condition is resolved against the record tables now, because the -2
                    // marker below skips the later resolution step.
                    cond = "and " + PublicUtil.ReqSqlPms(record, leftRecord, cond, PmType.Normal, user);
                }

                // Marks the query as already complete, so the placeholder pass at the end is
                // skipped for it.
                stepId = -2;//不需要进一步处理

                StringBuilder searchCond = new StringBuilder();
                //自动拼条件的字段，PDA调用的，条件需要尽量精简化
                if (_pamsHt != null && _pamsHt.Count > 0)
                {
                    foreach (DictionaryEntry de in _pamsHt)
                    {
                        // Blank values add no filter, and keys are matched case-insensitively.
                        if (string.IsNullOrEmpty(de.Value?.ToString() ?? "")) continue;
                        switch ((de.Key?.ToString()??"").ToLower())
                        {
                            case "stepovername":
                                // Single quotes are doubled so the value stays inside its SQL
                                // literal, for example O'Neil becomes O''Neil.
                                searchCond.Append(string.Format(" AND a.{2}{0} like '%{1}%'", de.Key, de.Value.ToString().Replace("'", "''"), module.MenuPrefix));
                                break;
                            case "bdate":
                                searchCond.Append(string.Format(" AND a.{1}StepOverTime >= '{0}' ", de.Value.ToString().Replace("'", "''"), module.MenuPrefix));
                                break;
                            case "edate":
                                // One day is added so that records from the whole end day are
                                // included: an end date at midnight becomes midnight of the next
                                // day. Convert.ToDateTime throws if the value is not a date.
                                searchCond.AppendFormat(" AND a.{1}StepOverTime <= '{0}' ", Convert.ToDateTime(de.Value).AddDays(1), module.MenuPrefix);
                                break;
                            case "billcode":
                                searchCond.AppendFormat(" AND a.{1} like '%{0}%'", de.Value.ToString().Replace("'", "''"), module.IdField);
                                break;
                        }
                    }
                }

                // Selects finished records (stepover = 1) that the user may see. The user must
                // appear in the flow's browsers or operators list, or in the module's OverBackOper
                // list. Each list is wrapped in commas so only whole names match: ",bob," is found
                // in ",alice,bob," but not in ",alice,bobby,".
                sql =
                    string.Format(
                        @"select a.{3},convert(varchar(25),a.{4}Operatedate,120) as {4}OperateDate,
	                    dbo.P_GetOperator(a.{4}operatorid) as {4}OperatorName,a.{4}stepCode,
	                    convert(varchar(25),a.{4}AffirmDate,120) as {4}AffirmDate,dbo.P_GetOperator(a.{4}affirmer) as {4}AffirmerName,
	                    a.{4}StepOverName,convert(varchar(25),a.{4}StepOverTime,120) as {4}StepOverTime
                    from {0} a 
                    inner join {5} w on w.keyvalue=a.{3} 
                    and ((charindex(',{6},',','+browsers+',')>0 or charindex(',{6},',','+operators+',')>0) or (select count(1) from {8} c where c.{9}='{7}' and charindex(',{6},',','+c.OverBackOper+',')>0)>0 )
                    where isnull(a.{4}stepover,0)=1  {1} {2}",
                        module.MasterTable, searchCond, cond, module.IdField, module.MenuPrefix,
                        isBase ? "p_baseflowoper" : "wms_billflowoper", user.UserName, moduleId, isBase ? "p_systemdlltab" : "p_systembilltype", isBase ? "DllCoid" : "typecode"
                    );
            }

            // Resolves {..} placeholders for every SQL except the generated completed-records
            // query.
            if (!string.IsNullOrEmpty(sql) && stepId != -2)
            {
                sql = PublicUtil.ReqSqlPms(record, leftRecord, sql, PmType.Normal, user);
                // A stepId of -999 reaches this point only through the override-SQL branch,
                // because it is neither positive nor -1.
                if (!string.IsNullOrEmpty(module.OverBackSql) && stepId == -999)
                    //覆盖SQL特殊条件，如查询某个时间之后的 
                    sql = ReqSearchCondition(module.OverBackKey, sql, _pamsHt, leftRecord, false);
            }

            if (!string.IsNullOrEmpty(sql))
            {
                // Runs the query as a paged query using the shared startsize and pageSize, and
                // writes the total row count into tot.
                reponse.data =
                    dbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot, true).ToHashTable();
            }
            // success is set even when no SQL was chosen. In that case data stays null and tot
            // keeps its current value.
            reponse.success = true;
            reponse.tot = tot;
            return reponse;
        }

        /// <summary>
        /// 获取审核记录
        /// </summary>
        /// <param name="moduleId">模块Id</param>
        /// <param name="stepId">-1为审核记录，否则为目标步骤的审核数据</param>
        /// <param name="idValue">单据ID</param>
        /// <param name="leftRecord">存储过程Sql参数数据</param>
        /// <param name="isBase">是否基本单滋</param>
        /// <param name="stepCode">Null:系统根据单据主表的终止条件自动判断</param>
        /// <param name="ver">审核方式 1:旧方式 2.新方式</param>
        /// <param name="tpl">是否需要处理审核添加模板</param>
        [Log]
        public BaseResponse GetAuditInfo(string moduleId, int stepId, string idValue, string leftRecord, bool isBase, string stepCode = "", int ver = 2, bool tpl = false)
        {
            BaseResponse reponse = new BaseResponse();
            ModuleBase module = null;
            AuditStep detail = null;
            IList<Field> mainCols = null;

            List<object> bbItems = null;

            if (isBase)
                module = GetBaseModule(moduleId, MenuId);
            if (module == null)
            {
                module = GetBillModule(moduleId, MenuId);
                isBase = false;//如果为空，则不是基本单
            }

            if (module == null)
            {
                reponse.msg = LanguageUtil.GetString("ModuleNotFound");
                return reponse;
            }

            if (tpl)
            {
                // Loads the module's custom add template only on request.
                module.CusAddTpl = dataImpl.GetModuleAddTpl(module.ModuleId, module is BaseModule);
            }
            // The record id and left-record parameters are stored on the module before the state
            // and field lookups run.
            module.IdValue = idValue;
            if (!string.IsNullOrEmpty(leftRecord))
            {
                module.LeftRecord = (Hashtable)JSON.Decode(leftRecord);
            }

            // Any caller-supplied step code is discarded, so the step code always comes from the
            // bill state.
            stepCode = "";
            var stateEn = GetBillState(module, stepCode);

            if (string.IsNullOrEmpty(stepCode) && stateEn != null)
            {
                stepCode = stateEn.StepCode;
            }
            // Looks up the step's configuration from the given stepId and the step code read from
            // the state.
            detail = GetAuditStep(stepId, isBase, moduleId, stepCode);
            mainCols = GetAuditMainCols(detail, module, isBase, idValue);
            // Updrow is checked after the main-field lookup. A null value means no record could be
            // loaded for this id and step.
            if (module.Updrow == null)
            {
                reponse.msg = $"未找到编号为【{idValue}】的审核数据，请确认是否拥有审核权限、模板编号为【{moduleId}】的审核步骤【{stepCode}】的SQL是否配置正确！";
                reponse.success = false;
                return reponse;
            }

            // A non-positive stepId is replaced by the step the bill is actually at.
            if (stepId <= 0&&stateEn != null)
            {
                stepId = stateEn.StepId;
            }
            string editFields = "";
            string detailReadFields = "";
            string requireFields = "";
            string requireDetailFields = "";
            module.BillType = stateEn?.BillType ;
            if (stateEn != null&&stateEn.Finished)//如果是已完成，则为查看，审核终止状态的单据，终止状态是已完成
            {
                // Finished bills are view-only, so no edit or required lists are built for them.
                stepCode = "999";//没有设置数值，默认为999
                stateEn.StepCode = stepCode;
            }
            else
            {
                if (stateEn != null && stepCode != stateEn.StepCode && detail != null)//当前步骤类型的跳转（如依次递进的跳转），但是跳转的步骤可能不属性红色终止的审核步骤类型，又没有设置当前步骤信息
                                                                                       //如不剔除，若应该红色终止的步骤却使用了下一个步骤的SQL，此时就要重新获取审核步骤信息
                {
                    detail = GetAuditStep(stepId, isBase, moduleId, stateEn.StepCode);
                }

                // The lists are wrapped in commas and lowercased for whole-name matching. Required
                // fields are appended to the editable list, so RequiredFields "Qty" with
                // BillModifyFields "Name" gives ",name,qty,,".
                requireFields = detail == null ? "" : ("," + detail.RequiredFields + ",").ToLower();
                editFields = detail == null ? "" : (detail.BillModifyFields + (string.IsNullOrEmpty(requireFields) ? "" : requireFields));
                editFields = string.IsNullOrEmpty(editFields) ? "" : "," + editFields.Trim().ToLower() + ",";

                // The required-detail list is not lowercased, while the combined detail-edit list
                // is.
                requireDetailFields = detail == null ? "" : ("," + detail.RequiredDetailFields + ",");
                detailReadFields = detail == null ? "" : ("," + detail.DetailModifyFields + requireDetailFields + ",");
                detailReadFields = string.IsNullOrEmpty(detailReadFields) ? "" : "," + detailReadFields.Trim().ToLower() + ",";


                // Uses code 999 when no step configuration was found.
                stepCode = detail == null ? "999" : detail.StepCode;//如果没有设置数值，默认为999
            }
            if (mainCols != null)
            {
                // Every main field starts read-only. A field becomes editable only when it is in
                // the edit list and the bill is unfinished, and becomes required only when it is
                // also editable.
                mainCols = mainCols.Select(com =>
                {
                    com.readOnly = true;
                    if (((editFields.Contains("," + com.name + ",")) && (stateEn != null && !stateEn.Finished)))
                    {
                        com.readOnly = false;
                        if (requireFields.Contains("," + com.name + ","))
                        {
                            com.allowBlank = false;
                        }
                    }
                    return com;
                }).ToList();
            }
            object formPanel = mainCols;
            
            object detailTabs;
            // ver 2 or higher builds the tabs through GetAuditDetails. Older versions build one
            // grid tab per configured detail row, and bbItems is passed by reference so every menu
            // call shares it.
            if (ver > 1)
            {
                detailTabs = GetAuditDetails(module, stepCode);
            }
            else
            {
                detailTabs = dataImpl.GetAuditInfoDetails(moduleId, stepCode, 0).
                AsEnumerable().
                Select(row => new
                {
                    title = row["attachname"]?.ToString() ?? "",
                    items = new List<Component> {
                    new GridPanel()
                    {
                        columns =
                            dataImpl.GetAuditInfoDetailColumns(row["id"]?.ToString() ?? "")
                                .AsEnumerable().Select(colRow => new RowColumn(colRow, true, util))
                                .ToList<Component>(),
                        store  = new DataStore() { extraParams = new { id = row["id"] } },
                            RightMenu= GetRightMenu(row["formkey"]?.ToString()??"",0,ref bbItems)
                        }
                    }
                }).
                ToList();
            }
            List<Component> rightTabs = new List<Component>();
            if (!isBase)
            {
                GridPanel grid = null;
                // For bill modules, the detail grid replaces the form, and the main fields move
                // into its toolbar. "-null" is passed for the field lists when the bill cannot be
                // edited.
                grid = GetBillDetail((BillModule)module, "", stateEn != null && !stateEn.Finished,
                (stateEn != null && !stateEn.Finished) ? detailReadFields : "-null", (stateEn != null && !stateEn.Finished) ? requireDetailFields : "-null");
                grid.TbarItems = mainCols;
                formPanel = grid;
            }
            else
            {
                // For base modules, each configured detail key becomes a right-hand tab carrying
                // that detail's modify fields, display mode and add-show mode.
                DataTable dt = dataImpl.GetAuditBaseDetails(moduleId, stepCode);
                if (dt != null && dt.Rows.Count > 0)
                {
                    var ds = dataImpl.GetBaesModuleDetailsByFromkey(dt.AsEnumerable().Select(row => row["detailKey"]?.ToString() ?? "").ToList().SJoin("','"));
                    foreach (DataRow baseRow in ds.Rows)
                    {
                        Hashtable hash = new Hashtable();
                        // Matches the configuration row to the detail definition by lowercased
                        // detailKey against formkey.
                        var row = dt.AsEnumerable().Where(item => (item["detailKey"]?.ToString()??"").ToLower() == (baseRow["formkey"]?.ToString()??"")).FirstOrDefault();
                        string modifyFields = row["modifyFields"]?.ToString() ?? "";
                        var displayMode = StructUtil.ToInt32(DataTableUtil.Get(row, "displayMode"));
                        var addShowMode = StructUtil.ToInt32(DataTableUtil.Get(row, "addShowMode"));
                        // A lone comma stands in for an empty modify list, so no field name
                        // matches it.
                        modifyFields = string.IsNullOrEmpty(modifyFields) ? "," : modifyFields;
                        hash.Add("modifyFields", modifyFields);
                        hash.Add("displayMode", displayMode);
                        hash.Add("addShowMode", addShowMode);
                        var grid = GetOneModelDetail(baseRow, (BaseModule)module, hash, false);
                        if (grid != null)
                            rightTabs.Add(grid);
                    }
                }
            }

            var wsDT = dataImpl.GetAuditWindowSize(module.ModuleId);
            object width = null, height = null;
            // Width and height stay null when no window size is configured.
            if (wsDT.Rows.Count > 0)
            {
                width = wsDT.Rows[0]["width"];
                height = wsDT.Rows[0]["height"];
            }
            IList<string> changeColFields = GetAuditChangeFields(idValue);
            object topMenu = GetRightMenu(module.ModuleId, 1, ref bbItems);//顶部右键菜单
            // Base modules get a separate bottom menu tied to toolClick, while bill modules reuse
            // the top menu object.
            object bottomMenu = isBase ? GetRightMenu(module.ModuleId, 0, ref bbItems,"toolClick") : topMenu;
            reponse.data = new
            {
                module,
                formPanel,
                bottomMenu,
                detailTabs,
                rightTabs,
                stepId,
                stepCode,
                stepName = detail?.StepName,
                idValue,
                width,
                height,
                changeColFields
            };
            // The action buttons and their texts are filled only when the current state can be
            // operated on. Without a step configuration, default texts are used.
            var isOper = stateEn != null && stateEn.OperAble;

            var disJCP = detail != null && detail.DisJCP;

            reponse.other = new
            {
                remData = new DataStore() { data = dataImpl.GetAuditRemark() },
                history = new DataStore() { data = GetAuditStepAndHis(module, module.ModuleId, idValue, stateEn == null ? 0 : StructUtil.ToInt32(stateEn.StepCode), isBase, module.BillType) },
                topMenu,
                saveFlagName = isOper ? (string.IsNullOrEmpty(editFields) ? "" : "保存") : "",
                applyText = isOper ? (detail == null ? "审核" : detail.StepApplyText) : "",
                backText = isOper ? (detail == null ? "反退" : detail.StepBackText) : "",
                stepClosed = isOper ? ((stateEn?.StepClosed) ?? false) : false,
                closeText = isOper ? (detail == null ? "关闭" : detail.StepCloseText) : "",
                closeContent = isOper ? (detail == null ? "关闭" : detail.StepCloseContent) : "",
                closeTip = isOper ? (detail == null ? "是否关闭？" : detail.StepCloseTip) : "",
                auditContent = detail == null ? "" : detail.AuditContent,
                isSign = dataImpl.HasAuditSignatureParameter(isBase),
                disJCP, //是否禁用审核记录点击功能
                isBase
            };
            // Logs that the user entered the module before reporting success.
            SysLog(string.Format("{0}进入{1}模块", user.UserName, module.MenuName), "进入模块");
            reponse.success = true;
            return reponse;
        }

        /// <summary>
        /// Turns each configured detail row for the step into a component and drops rows that yield
        /// none. A null module gives an empty list.
        /// </summary>
        [Log]
        protected virtual IList<Component> GetAuditDetails(ModuleBase module,string stepCode)
        {
            var dt = module == null ? null : dataImpl.GetAuditInfoDetails(module.ModuleId, stepCode, 0);
            return dt == null ? new List<Component>() : 
                dt.AsEnumerable()
                 .Select(row=> 
                 GetOneModelDetail(row, module, null, true))
                 .Where(component=>component!=null)
                 .ToList() as IList<Component>;
        }

        /// <summary>
        /// Returns the main form fields, always looked up with an empty step code. Base modules
        /// read them from the add/update response, where a non-list value gives null. Bill modules
        /// read them from the bill master fields.
        /// </summary>
        [Log]
        IList<Field> GetAuditMainCols(AuditStep detail, ModuleBase module, bool isBase, string idValue)
        {
            string stepCode = "";
            if (isBase)
            {
                var respon = GetAddOrUpdFields(module, idValue, 0, stepCode);
                return respon.data as IList<Field>;
            }
            else
            {
                return GetBillMasterFields((BillModule)module, stepCode);
            }
        }
        #endregion
    }
}
