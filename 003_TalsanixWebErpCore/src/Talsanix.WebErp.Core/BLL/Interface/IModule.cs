/*
 * Declares the business contract for configurable function modules. It covers loading module
 * definitions and settings, querying and counting data, saving and deleting rows, applying and
 * auditing records and bills, and bill conversion. It also covers attachments, flow charts, the
 * desktop, printing, messages, roles, export, scanning, label templates and schemes. Most methods
 * take records, left-side records, parameters and where clauses as serialized strings and return a
 * BaseResponse. A few take Hashtable or entity objects. The interface holds no state and imposes
 * no call order; that belongs to the implementation.
 */
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.Web.Core.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    #region  功能模块接口
    /// <summary>
    /// Members are grouped by region; several names appear as overloads, so check the parameter
    /// list rather than the name when wiring a call.
    /// </summary>
    public interface IModule
    {     

        #region 功能模块信息
        /// <summary>
        /// Looks a module up by its code alone; GetBaseModule also takes a menu id and returns the
        /// richer BaseModule type.
        /// </summary>
        ModuleBase GetModule(string moduleCode);
        BaseModule GetBaseModule(string moduleCode, string menuId);
        /// <summary>
        /// Returns object, so callers must know the runtime shape they expect.
        /// </summary>
        object GetModelDetails(BaseModule module);

        /// <summary>
        /// loadDetail and loadLeft are nullable, so null is a third value distinct from true and
        /// false; callers can leave those choices open.
        /// </summary>
        BaseModule GetModuleIniParams(string moduleId, string menuid, string targetModuleId, string detailId = "", bool isCard = false, bool isChart = false, string mFields = null, bool atts = false
            , bool? loadDetail = null, bool? loadLeft = null, bool isAttc = false, bool isMrp = false);

        /// <summary>
        /// Takes the same module and menu ids as GetModuleIniParams but none of its optional flags.
        /// </summary>
        BaseModule GetModuleCfgs(string moduleId, string menuid);

        /// <summary>
        /// Returns an int code rather than a bool; this overload resolves the module from its id
        /// string.
        /// </summary>
        int CheckAttcAuthory(string moduleId, string idValue);
        /// <summary>
        /// Same check for a caller that already holds the resolved ModuleBase.
        /// </summary>
        int CheckAttcAuthory(ModuleBase module, string idValue);

        /// <summary>
        /// Detail id is an int here, while GetCondition and GetAddOrUpdData take it as a string.
        /// </summary>
        object GetModuleDetailParams(int detailId);       

        /// <summary>
        /// 获取模块右键菜单，菜单调用的接口地址（在module的handler里面）、是否级联刷新父窗口（有exec方法为了产生事件后续处理）、是否级联刷新子窗口
        /// </summary>
        /// <returns></returns>
        object GetRightMenu(string fromkey, int menutype, ref List<object> bbarItmes, string menuhandler = "rightclick");
        /// <summary>
        /// Takes the current and left-side records as Hashtable, not as the serialized strings used
        /// by the data methods.
        /// </summary>
        object EvalRightMenuCond(int menuId, Hashtable record, Hashtable leftRecord);


        /// <summary>
        /// 获取自定义查询条件
        /// </summary>
        /// <returns></returns>
        BaseResponse GetCondition(string moduleId, string detailId);
        /// <summary>
        /// Overload keyed by a condition key; it returns object instead of BaseResponse, and
        /// auditFlag defaults to 0.
        /// </summary>
        object GetCondition(string conkey, int auditFlag = 0);

        /// <summary>
        /// 获取模块数据（分页查询、名称转换、计算字段表达式）
        /// </summary>
        /// <returns></returns>
        BaseResponse GetModuleData(string moduleId, string _record, string _leftRecord, string _pams, string _where, bool multi = false, bool grid = false, int contextMenuId = 0,int attcId=0);
        /// <summary>
        /// 获取模块数据行数
        /// </summary>
        /// <returns></returns>
        BaseResponse GetModuleCountData(string moduleId, string _pams, string _where);
        /// <summary>
        /// 获取模块明细行数据（透视模块检查明细数量为0）
        /// </summary>
        /// <returns></returns>
        BaseResponse GetModuleDetailsData(string moduleId, string idOrPRow, string detailIds);
        /// <summary>
        /// 获取详细数据
        /// </summary>
        /// <returns></returns>
        BaseResponse GetModuleDetailData(string moduleId, int detailId, string idOrPRow, bool multi = false, bool grid = false, bool isAuditAttc = false, string pms = "");
        /// <summary>
        /// 获取附属模块信息
        /// </summary>
        /// <returns></returns>
        BaseResponse GetAttachModules(string moduleId, bool isCard);

        /// <summary>
        /// 获取模块卡片组
        /// </summary>
        /// <returns></returns>
        object GetModuleCardGroup(string moduleId, bool? isMain, bool? isBase, int mxId = 0, bool cellTpl = false);

        /// <summary>
        /// 获取数据详情
        /// </summary>
        /// <returns></returns>
        BaseResponse GetAddOrUpdData(string moduleId, string detailId, string idValue, string pIdOrPRow, int contextMenuId = 0, bool isAttc = false);

        /// <summary>
        /// 获取单据字段
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        BaseResponse GetAddOrUpdFields(string moduleId, string idValue, string _leftRecord = "");

        /// <summary>
        /// Detail-level overload; details, tpl, isAttc and atts all default to false, and
        /// contextMenuId to 0.
        /// </summary>
        BaseResponse GetAddOrUpdFields(string moduleId, string detailId, string idValue, string pIdOrPRow, int contextMenuId = 0, bool details = false, bool tpl = false, bool isAttc = false, bool atts = false);
        /// <summary>
        /// Overload for a caller that already holds a ModuleBase; stepSql defaults to an empty
        /// string.
        /// </summary>
        BaseResponse GetAddOrUpdFields(ModuleBase module, string idValue, int contextMenuId = 0, string stepSql = "", bool details = false, bool tpl = false);

        /// <summary>
        /// 获取特殊附属模块信息列表（待处理、扫描填写、批量操作、产品详情）
        /// </summary>
        /// <returns></returns>
        BaseResponse GetSpecificAttachModules(string moduleId);

        /// <summary>
        /// 获取客户端校验条件
        /// </summary>
        /// <returns></returns>
        BaseResponse GetClientSaveConds(string moduleId);

        #endregion

        #region 功能模块操作

        /// <summary>
        /// isAdd is nullable, so the caller can pass null instead of stating whether this is an
        /// insert or an update; comfirmFlag defaults to 0.
        /// </summary>
        BaseResponse AddOrUpd(string moduleId, string _data, string _details, string _leftRecord, bool apply = false, bool? isAdd = null, int comfirmFlag = 0, bool batch = false);

    
        /// <summary>
        /// 获取自增长字段
        /// </summary>
        /// <returns></returns>
        string GetIdentityField(string tabname);

        /// <summary>
        /// 获取主键列表
        /// </summary>
        /// <returns></returns>
        string GetPrimaryKeys(string tabname);

        /// <summary>
        /// 获取主键列表
        /// </summary>
        /// <returns></returns>
        List<string> GetPrimaryKeysArray(string tabname);

        /// <summary>
        /// Saves rows given as one serialized string straight into a named table; onFinish is
        /// optional and receives a Hashtable and a bool.
        /// </summary>
        BaseResponse AddOrUpdTable(string data, string tabName, string idFields = "",bool? isAdd = null, Action< Hashtable,bool> onFinish = null);
        /// <summary>
        /// Same save for rows already held in an IList.
        /// </summary>
        BaseResponse AddOrUpdTable(IList datas, string tabName, string idFields = "", bool? isAdd = null, Action<Hashtable, bool> onFinish = null);

        /// <summary>
        /// Deletes by module; DeleteTabData below deletes by raw table name and an explicit id
        /// field.
        /// </summary>
        BaseResponse Delete(string moduleId, string ids);
        BaseResponse DeleteTabData(string tabName, string idField, string ids);


        #endregion

        #region 功能模块审核

        /// <summary>
        /// Base-module audit that takes the target BillStateEn directly; BillAudit over a
        /// BillModule has the same shape for bills.
        /// </summary>
        BaseResponse BaseAudit(BaseModule module, string data, string details, BillStateEn stateEn);
        BaseResponse GetAuditBackSteps(string moduleId, string idValue, string stepCode, bool isBase);

        /// <summary>
        /// stateEn defaults to null, so BillStateEn is a reference type; applyType defaults to 1.
        /// </summary>
        BaseResponse BaseApply(string moduleId, string idValue, BillStateEn stateEn=null, int applyType = 1);

        #endregion

        #region 功能模块其它

        /// <summary>
        /// 执行sql语句
        /// </summary>
        /// <returns></returns>
        BaseResponse ExcQuerySql(string enSql, string record, string leftRecord, string pams, string keyField, string keyValue);

        /// <summary>
        /// 获取参照数据
        /// </summary>
        /// <returns></returns>
        BaseResponse GetFieldData(string moduleId, int fieldId, string record, string leftRecord, string pams, string keyField, string keyValue, int fdtype, string contextMenuId = "", bool readOnly = false);
        /// <summary>
        /// Overload without a left-side record; the next line adds one.
        /// </summary>
        SysPoPupMenuBtn GetContextMenuBtn(int menuid, Hashtable record);
        SysPoPupMenuBtn GetContextMenuBtn(int menuid, Hashtable record, Hashtable leftRecord);
        /// <summary>
        /// Records arrive as serialized strings here, unlike the Hashtable overloads above.
        /// </summary>
        BaseResponse ContextMenuClick(int menuid, string moduleId, string rec, string leftRec);
        BaseResponse GetFieldUnionData(int fieldId, string record, string leftRecord, string pams, int fdtype);
        IList<Hashtable> GetSchemesList(string menuId);
        /// <summary>
        /// Takes moduleId first, while SaveProject takes it last; positional calls must follow each
        /// order.
        /// </summary>
        BaseResponse DeleteProject(string moduleId, string projectName);
        /// <summary>
        /// Parameter order is projectName, projectValue, moduleId.
        /// </summary>
        BaseResponse SaveProject(string projectName, string projectValue, string moduleId);


        #endregion

        #region 单据模块
        /// <summary>
        /// Bill counterpart of GetBaseModule, taking the same code and menu id.
        /// </summary>
        BillModule GetBillModule(string moduleCode, string menuId);
        #endregion

        #region 单据转换
        object GetBillAddOrUpdInfo(string idVal, string moduleId, string menuid, string contextMenuId = "", string leftRecord = "");

        /// <summary>
        /// stepCode defaults to an empty string.
        /// </summary>
        BillStateEn GetBillState(Module module, string stepCode = "");

        /// <summary>
        /// Entity overload that returns fields directly; the overload below works from ids and
        /// wraps the result in BaseResponse.
        /// </summary>
        List<Field> GetBillMasterFields(BillModule module, string rowSql = "");

        BaseResponse GetBillMasterFields(string moduleId, string idValue, string _leftRecord = "");

        /// <summary>
        /// moduleOnly defaults to false.
        /// </summary>
        List<BillSourceModule> GetBillSourceModule(string moduleId, string id, String sourceType, bool moduleOnly = false);

        /// <summary>
        /// Returns a GridPanel; selfEdit defaults to true, and the edit and required field lists
        /// default to empty strings.
        /// </summary>
        GridPanel GetBillDetail(BillModule module, string idVal, bool selfEdit = true, string editFields = "", string requireFields = "");

        BaseResponse GetBillDetailData(string moduleId, string idValue);

        BaseResponse GetBillDetailScanData(string moduleId, string scanValue);

        BaseResponse GetBillReferList(string moduleId);

        BaseResponse GetBillReferData(int detailId, string pams, string where);
        #endregion

        #region 单据审核
        BaseResponse GetAuditData(string moduleId, string pams, string where);

        /// <summary>
        /// isBase is a string here, while most other members take it as a bool.
        /// </summary>
        BaseResponse GetAuditHistory(string moduleId, string idValue, string isBase);

        #endregion

        #region 单据操作
        /// <summary>
        /// Parameter w stands where other query methods take a where string.
        /// </summary>
        BaseResponse GetBillSourceData(String moduleId, String sourceId, string pams, string w, string leftRecords, bool isDetail = false);

        /// <summary>
        /// isAdd is a plain bool here, unlike the nullable flag on AddOrUpd.
        /// </summary>
        BaseResponse SaveBill(string moduleId, string master, string detail, string leftRecord, bool isAdd, int rtagid = 0, int comfirmFlag = 0, int auditFlag = 0, string comfirmRemark = "");
        BaseResponse BillApply(string moduleId, string idValue, BillStateEn stateEn = null, int applyType = 1);

        /// <summary>
        /// Id-based bill audit; backStepCode defaults to "-1" and stepCode to an empty string.
        /// </summary>
        BaseResponse BillAudit(string moduleId, string idValue, string master, string detail, string direction, string auditRemark, bool isBack, string stepCode = "", string backStepCode = "-1");

        /// <summary>
        /// Entity-based overload that takes the target state directly.
        /// </summary>
        BaseResponse BillAudit(BillModule module, string master, string detail, BillStateEn state);


        #endregion

        #region 任务操作
        /// <summary>
        ///  获取任务模块右键菜单、日历默认参数
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        BaseResponse GetTaskIniParams(string moduleId);

        /// <summary>
        ///  获取任务模块数据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="taskType"> 0 待审核 1 已审核</param>
        /// <returns></returns>
        BaseResponse GetTaskData(string moduleId, string taskModuleId, string _leftRecord, string _pms, int taskType);

        BaseResponse GetTaskColumns(string moduleId, string taskModuleId);

        #endregion

 

        #region 审核操作

        /// <summary>
        /// isBase defaults to true.
        /// </summary>
        BaseResponse GetAuditIniParams(string moduleId, bool isBase = true);

        /// <summary>
        /// Returns counts keyed by a string key.
        /// </summary>
        Dictionary<string, int> GetStepDataCounts(string moduleId);
        ArrayList GetAuditHistoryInfo(ModuleBase module);

        /// <summary>
        /// ver defaults to 2 and tpl to false.
        /// </summary>
        BaseResponse GetAuditInfo(string moduleId, int stepId, string idValue, string leftRecord, bool isBase,string stepCode ="",int ver=2,bool tpl=false);

        BaseResponse GetAuditStepData(string moduleId, int stepId, string _record, string _leftRecord, string _pams, bool isBase);

        BaseResponse GetAuditDetailData(int detailId, string record, string leftRecord, string pams);

        /// <summary>
        /// All records to audit arrive as one serialized string.
        /// </summary>
        BaseResponse BatchAudit(string moduleId, string direction, string datas);

        #endregion

        #region 附件操作
        BaseResponse GetAcctTreeData(string moduleId, string specNo);


        BaseResponse AddAttcFileInfo(Hashtable fInfos);

        BaseResponse MoveAttcFileInfo(Hashtable fInfos);

        /// <summary>
        /// Returns a bool rather than a BaseResponse.
        /// </summary>
        bool CheckHasAttcFile(string moduleId, string idValue, string specNo, string filename);

        /// <summary>
        /// The dot parameter defaults to an ampersand.
        /// </summary>
        BaseResponse GetAttcFilePaths(string moduleId, string idValue, string specNo, string stepCode, string dot = "&");

        /// <summary>
        /// Deletes by file id; the two overloads below identify the file by module and record
        /// fields.
        /// </summary>
        BaseResponse DelAttcFile(string fileId);

        BaseResponse DelAttcFile(string moduleId, string idValue, string specno, string folder, string fileName);
        /// <summary>
        /// Overload that takes only module and record ids.
        /// </summary>
        BaseResponse DelAttcFile(string moduleId, string idValue);

        BaseResponse GetAttcList(string moduleId, string idValue, string specNo, string stepCode);

        string GetAttcFileName(string moduleId, string idVal, string fileName);

        BaseResponse GetAttch(int id);

        #endregion

        #region 资金余量折线图
        BaseResponse GetFlowChartData(string moduleId, int moduleType, string billType, string idValue, bool autoStep = false);

        BaseResponse GetFlowChartOption(String moduleId, int moduleType, string billType);

        /// <summary>
        /// UpdateFlowChartOption and UpdatePartFlowChartOption share one signature and differ only
        /// by name.
        /// </summary>
        BaseResponse UpdateFlowChartOption(String moduleId, int moduleType, string billType, String options);

        BaseResponse UpdatePartFlowChartOption(String moduleId, int moduleType, string billType, String options);

        BaseResponse GetUpdFlowChartList();
        #endregion

        #region 桌面
        BaseResponse GetBSDesktopData();

        /// <summary>
        /// queryVal defaults to an empty string.
        /// </summary>
        BaseResponse GetBSDesktopModuleData(string dllcoid, string queryVal = "");

        BaseResponse GetBSDesktopAdminBase();

        BaseResponse GetBSDesktopExtend();

        BaseResponse GetDesktopModuleOper(string dllcoid);

        BaseResponse GetDeskQueryResult(string queryText);

        BaseResponse CheckModuleOrBill(string moduleId);

        BaseResponse ConvertDllName(string dllName);

        BaseResponse GetDesktopModuleLeft();

        BaseResponse GetDesktopModuleMain(string dllcoid);

        /// <summary>
        /// Returns a non-generic IList.
        /// </summary>
        IList GetDeskTopCommonUse(int cardId);

        /// <summary>
        /// Additions and removals are passed as separate strings in one call.
        /// </summary>
        BaseResponse UpdCommonUse(int cardId, string adds, string dels);

        string GetAttcPathByOAUrl(string url);

        BaseResponse GetTimeEvent();

        /// <summary>
        /// Takes the same parameters as GetModuleData except attcId.
        /// </summary>
        BaseResponse GanttGetModuleData(string ModuleId, string _record, string _leftRecord, string _pams, string _where, bool multi = false, bool grid = false, int contextMenuId = 0);
        #endregion

        #region 打印
        BaseResponse GetPrintInfo(string moduleId, string printName, string recStr);

        BaseResponse GetPrintSta(int pid);

        BaseResponse GetWebPrintInfo(string moduleId, string printName, string recStr, int printId, bool isBase = true);

        /// <summary>
        /// Returns a string rather than a BaseResponse.
        /// </summary>
        string AddOrUpdWebPrint(string moduleId, string printName, string content, string id);

        void AddDownloadCount(string moduleId, string ids);
        #endregion

        #region 消息
        BaseResponse GetAuditMsgTab(string userid);

        BaseResponse SeeOneAuditMsg(string userid, Hashtable record);

        BaseResponse SeeAllAuditMsg();

        /// <summary>
        /// Returns a bool rather than a BaseResponse.
        /// </summary>
        bool ComfirmMsg(string moduleId, string idValue, string remark);

        BaseResponse GetMsg(int id, int type);
        #endregion

        #region 角色权限
        /// <summary>
        /// Role and user reads return DataTable, while writes return BaseResponse.
        /// </summary>
        DataTable GetRoles();

        BaseResponse DelRoles(string ids);

        BaseResponse SaveRoleUser(string data);

        BaseResponse DelRoleUser(string ids);

        DataTable GetRoleUsers(string roleId);

        DataTable GetUsers(string name, string code);

        BaseResponse GetUserPrev(string userId);

        BaseResponse SaveRolePrev(string data);

        BaseResponse SaveUserPrev(string data);
        #endregion

        #region 导出、评论
        /// <summary>
        /// v1 to v4 are positional; callers must match the order exactly.
        /// </summary>
        BaseResponse GetExportData(string mid, int v1, List<Hashtable> mainData, int index, bool v2, bool v3, bool v4);

        IList<Hashtable> GetCommentList(string moduleId, string idVal, string stepCode);
        #endregion

        #region 扫描
        /// <summary>
        /// repeat and dataIndex are required.
        /// </summary>
        BaseResponse CheckScanRepeat(string moduleId, string scanVal, string idValue, bool repeat, int dataIndex);

        BaseResponse ScanAfterCheck(string moduleId, string scanVal, string idValue, string record);

        BaseResponse GetScanDatas(string moduleId, string scanVal, string idValue);

        BaseResponse AppFastScan(string moduleId, string idValue, string scanVal);
        #endregion

        #region App打印、标签模板
        BaseResponse GetAppPrintData(string _recs, string moduleId, int printType);

        BaseResponse GetAppLabelTemplateList(string moduleId, int menuId);

        BaseResponse GetAppLabelTemplate(string moduleId, int menuId, int templateId, string record);

        /// <summary>
        /// expectedDraftVersion carries the draft version the caller expects to be current.
        /// </summary>
        BaseResponse SaveAppLabelTemplateDraft(string moduleId, int templateId, string printName, int orderId, int printCount, bool visible, string content, int expectedDraftVersion, int menuId);

        /// <summary>
        /// Publishing also takes expectedDraftVersion along with a serialized record.
        /// </summary>
        BaseResponse PublishAppLabelTemplate(string moduleId, int templateId, string record, int expectedDraftVersion, int menuId);

        BaseResponse SetAppLabelTemplateEnabled(string moduleId, int menuId, int templateId, bool enabled);

        BaseResponse DeleteAppLabelTemplateDraft(string moduleId, int menuId, int templateId);

        BaseResponse GetAppLabelPrintData(string recs, string moduleId, int printType);
        #endregion

        #region 方案
        IList<Hashtable> GetTreeScheme(string moduleId, string _leftRecord);

        BaseResponse GetSchemeRule(int groupId);
        #endregion
    }
    #endregion

}
