/*
 * Turns HTTP requests into calls on module, bill, audit, attachment, desktop, print, export, map,
 * role and login logic. Handlers read named parameters through bImpl.Request, convert them with
 * StructUtil, and delegate to a lazily built IModule, IPublicUtil or IMap instance. The result
 * lands in the inherited response, either replaced wholesale by the implementation's BaseResponse
 * or filled in field by field. Some handlers rework the JSON they receive before delegating: they
 * merge poppms into record, add a "$isPms" flag to leftRecord, or add a deleted flag to rows.
 * GetExportData splits large main result sets into blocks of 2000 rows to fetch their detail rows
 * block by block.
 */
using Talsanix.Web.Core.Attributes;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Talsanix.WebErp.Core.Api
{
    /// <summary>
    /// Request handler class built on OptBaseHandler, which supplies ModuleId, MenuId, bImpl,
    /// dbOperator, user, response and notFindModuleMsg. Each public parameterless method reads its
    /// input from the request and reports back only by setting response.
    /// </summary>
    public class ModuleAjaxApi : OptBaseHandler
    {
        /// <summary>
        /// Backing field for moduleImpl; it stays null until the first handler reads the property.
        /// </summary>
        IModule _moduleImpl;

        /// <summary>
        /// Lazily created module logic shared by nearly every handler in the class. Assigning a
        /// value through the setter replaces the default, so the getter then never builds a
        /// ModuleImpl.
        /// </summary>
        protected IModule moduleImpl
        {
            get
            {
                // The ?? assignment creates the ModuleImpl only once per handler instance. It
                // hands over the dbOperator current at that moment, so later handlers reuse that
                // same connection object.
                return _moduleImpl ?? (_moduleImpl = new ModuleImpl() { dbOperator = dbOperator });
            }
            set
            {
                _moduleImpl = value;
            }
        }

        /// <summary>
        /// 私有工具方法
        /// </summary>
        IPublicUtil _util;

        /// <summary>
        /// Virtual, so a derived handler can supply a different IPublicUtil. Here only EvalCond
        /// uses it. The default instance is built on first read with the shared dbOperator.
        /// </summary>
        public virtual IPublicUtil util
        {
            get
            {
                return _util ?? (_util = new PublicUtilImpl() { dbOperator = dbOperator });
            }
        }

        IMap _mapImpl;

        /// <summary>
        /// Lazily created map logic used by the area handlers. Unlike the other two helpers, the
        /// MapImpl is built without a dbOperator assignment.
        /// </summary>
        IMap mapImpl
        {
            get
            {
                if (_mapImpl == null)
                    _mapImpl = new MapImpl();
                return _mapImpl;
            }
        }

        #region 基础查询

        /// <summary>
        /// 获取moduleIniParams
        /// </summary>
        [RequestCheck(CheckLogin = false, CheckParams = "ModuleId", Cache = true)]
        public void GetModuleIniParams()
        {
            // The target module matters in two places: it is passed to GetModuleIniParams, and the
            // attachment module uses it to check authority on the record.
            string _targetModuleId = bImpl.Request("targetModuleId", "");

            int sourceId = StructUtil.ToInt32(bImpl.Request("sourceId", ""));
            // A positive sourceId switches to bill-source mode. For example, sourceId=12 asks
            // GetBillSourceModule for source "12" and returns its first match, or null data when
            // there is no match. The normal init parameters are skipped in that case.
            if (sourceId > 0)
            {
                response.data = moduleImpl.GetBillSourceModule(ModuleId, sourceId + "", "", false).FirstOrDefault();
            }
            else
            {
                // loadDetail and loadLeft default to "1", so a request that omits them still loads
                // the detail items and the left panel. The mFields value is null-coalesced to an
                // empty string before the call.
                response.data = moduleImpl.GetModuleIniParams(ModuleId, MenuId, _targetModuleId, bImpl.Request("detailId", ""),
                    StructUtil.ToBoolean(bImpl.Request("isCard", "")), StructUtil.ToBoolean(bImpl.Request("isChart", "")), bImpl.Request("mFields", "") ?? "",
                    StructUtil.ToBoolean(bImpl.Request("atts", "")), StructUtil.ToBoolean(bImpl.Request("loadDetail", "1")), StructUtil.ToBoolean(bImpl.Request("loadLeft", "1")));//为了加快加载速度，loadDetail为0的时候不加载明细项
                // Only the attachment-management module gets an extra authority flag in
                // response.other.
                if (ModuleId == "2005_1")//附件管理特殊处理
                {
                    string id = bImpl.Request("idValue", "") ?? "";
                    // The flag is 1 only when CheckAttcAuthory returns exactly 1. Any other
                    // result, such as 0 or 2, is reported as 0.
                    response.other = moduleImpl.CheckAttcAuthory(moduleImpl.GetModule(_targetModuleId), id) == 1 ? 1 : 0;
                }
            }
            // Success is set in both branches, even when the bill-source lookup found nothing and
            // data is null.
            response.success = true;
        }

        /// <summary>
        /// 获取模块配置
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId", Cache = true)]
        public void GetModuleCfg()
        {
            response.data = moduleImpl.GetModule(ModuleId);
            response.success = true;
        }

        /// <summary>
        /// 模块的右键菜单
        /// </summary>
        [RequestCheck(CheckLogin = false, CheckParams = "ModuleId")]
        public void GetModuleRightMenu()
        {
            List<object> collect = null;
            // collect starts as null and is passed by reference for GetRightMenu to use. The
            // handler keeps only the returned menu and ignores whatever is left in collect.
            response.data = moduleImpl.GetRightMenu(ModuleId, 0, ref collect, "rightclick");
            response.success = true;
        }

        /// <summary>
        /// 获取查询窗口配置
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetCondition()
        {
            // The whole response comes from the implementation, including success and msg.
            response = moduleImpl.GetCondition(ModuleId, bImpl.Request("detailId", ""));
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetModuleData()
        {
            // The record, detailId, contextMenuId and sourceId values are null-coalesced so the
            // later IsNullOrEmpty checks and conversions see a string.
            string record = bImpl.Request("record", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            string detailId = bImpl.Request("detailId", "") ?? "";
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            string sourceId = bImpl.Request("sourceId", "") ?? "";
            int attcId = StructUtil.ToInt32(bImpl.Request("attcId", ""));
            // other defaults to "1". Only an explicit false-like value makes the handler strip
            // response.other after the main data call.
            bool other = StructUtil.ToBoolean(bImpl.Request("other", "1"));
            // Branch priority: a source id wins first, then a positive detail id, then plain
            // module data. For example, sourceId="" and detailId="3" runs GetModuleDetailData,
            // which re-reads its own parameters. detailId="0" falls through to main module data.
            if (!string.IsNullOrEmpty(sourceId))// 有传入单据源
            {
                // The bill-source path reads the w and detail parameters directly. It ignores
                // record, contextMenuId and attcId.
                response = moduleImpl.GetBillSourceData(ModuleId, sourceId, pms, bImpl.Request("w", ""), lrecord, StructUtil.ToBoolean(bImpl.Request("detail", "")));
            }
            else if (!string.IsNullOrEmpty(detailId) && StructUtil.ToInt32(detailId) > 0)
            {
                // 有detailId  调用此接口的前端是必须的，执行GetModuleDetailData
                GetModuleDetailData();
            }
            else
            {
                // Main-grid data call. The contextMenuId string is converted to an int here, and
                // attcId is passed through as an attachment filter.
                response = moduleImpl.GetModuleData(ModuleId, record, lrecord, pms, bImpl.Request("w", ""), StructUtil.ToBoolean(bImpl.Request("multi", "")), StructUtil.ToBoolean(bImpl.Request("grid", "")), StructUtil.ToInt32(contextMenuId), attcId);
                if (!other)
                {
                    // Clearing other after the call leaves only the data and status fields in the
                    // reply.
                    response.other = null;
                }
            }
        }

        /// <summary>
        /// 获取模块的多明细数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetModuleDetailsData()
        {   // pms是模块权限控制用的   isPms是明细权限控制用的  注：2个单词既相同又不同
            // The leftRecord default is pms itself, so when no leftRecord is sent the permission
            // JSON becomes the record that receives the flag.
            string pms = bImpl.Request("pms", "");// 从主数据里获取的明细权限控制信息，由快捷菜单权限传入
            string leftRecord = bImpl.Request("leftRecord", pms);
            string ids = bImpl.Request("ids", "");
            if (!string.IsNullOrEmpty(pms))
            {
                // The last character is treated as the closing brace and replaced. For example,
                // '{"a":1}' becomes '{"a":1,"$isPms":1}', which tells the implementation that the
                // detail permission check applies.
                leftRecord = leftRecord.Trim();
                leftRecord = leftRecord.Substring(0, leftRecord.Length - 1) + ",\"$isPms\":1}";
            }
            bool isAttc = StructUtil.ToBoolean(bImpl.Request("isAttc", ""));
            // ids is passed through as received, in whatever list format the implementation
            // expects.
            response = moduleImpl.GetModuleDetailsData(ModuleId, leftRecord, ids);
        }

        /// <summary>
        /// 获取模块的明细数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,detailId")]
        public void GetModuleDetailData()
        {
            string detailId = bImpl.Request("detailId", "") ?? "";
            string pms = bImpl.Request("pms", "");
            string leftRecord = bImpl.Request("leftRecord", pms);
            // Stricter than the multi-detail variant: pms must contain something besides braces
            // and whitespace. For example, pms "{}" or "{ }" leaves leftRecord untouched.
            if (!string.IsNullOrEmpty(pms) && !string.IsNullOrEmpty(pms.Trim(new char[] { '{', '}' }).Trim()))
            {
                leftRecord = leftRecord.Trim();
                // An empty or brace-only leftRecord is replaced by a fresh object holding only the
                // flag. Otherwise the flag is spliced in before the last character. For example,
                // '{"x":2}' becomes '{"x":2,"$isPms":1}'.
                if (string.IsNullOrEmpty(leftRecord) || string.IsNullOrEmpty(leftRecord.Trim(new char[] { '{', '}' }).Trim()))
                {
                    leftRecord = "{\"$isPms\":1}";
                }
                else
                {
                    leftRecord = leftRecord.Substring(0, leftRecord.Length - 1) + ",\"$isPms\":1}";
                }
            }
            bool isAttc = StructUtil.ToBoolean(bImpl.Request("isAttc", ""));
            // detailId becomes an int. multi and grid choose the result shape, and isAttc is
            // passed through unchanged.
            response = moduleImpl.GetModuleDetailData(ModuleId, StructUtil.ToInt32(detailId), leftRecord, StructUtil.ToBoolean(bImpl.Request("multi", "")), StructUtil.ToBoolean(bImpl.Request("grid", "")), isAttc);
        }

        /// <summary>
        /// 获取模块的审核历史记录
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void GetAuditHistory()
        {
            // isBase is handed over as the raw request string, not as a parsed boolean.
            response = moduleImpl.GetAuditHistory(ModuleId, bImpl.Request("idValue", ""), bImpl.Request("isBase", ""));
        }

        /// <summary>
        /// 获取addForm fields
        /// </summary>
        public void GetAddOrUpdFields()
        {
            string idValue = bImpl.Request("idValue", "");
            string detailId = bImpl.Request("detailId", "");
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            // details asks the implementation to include detail-table configuration along with the
            // form fields.
            bool dtls = StructUtil.ToBoolean(bImpl.Request("details", ""));//是否要明细的配置
            bool isTpl = StructUtil.ToBoolean(bImpl.Request("tpl", ""));
            // contextMenuId arrives as a string and is converted to int. detailId and idValue stay
            // strings.
            response = moduleImpl.GetAddOrUpdFields(ModuleId, detailId, idValue, lrecord, StructUtil.ToInt32(contextMenuId), dtls, isTpl);
        }

        /// <summary>
        /// 获取弹窗编辑的数据
        /// </summary>
        public void GetAddOrUpdData()
        {
            string idValue = bImpl.Request("idValue", "");
            string detailId = bImpl.Request("detailId", "");
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            // Counterpart of GetAddOrUpdFields that returns the record values for the popup editor
            // instead of its field layout.
            response = moduleImpl.GetAddOrUpdData(ModuleId, detailId, idValue, lrecord, StructUtil.ToInt32(contextMenuId));
        }

        #endregion

        #region 数据操作

        /// <summary>
        /// 保存界面
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void AddOrUpd()
        {
            // isadd is tri-state. It stays null when the parameter is missing or empty, so the
            // implementation decides add versus update itself. Any non-empty value is parsed into
            // true or false.
            bool? isadd = null;
            string isaddStr = bImpl.Request("isadd", "") ?? "";
            int comfirmFlag = StructUtil.ToInt32(bImpl.Request("comfirm", "") ?? "");//1确认，2取消确认，3弃审核
            if (!string.IsNullOrEmpty(isaddStr))
            {
                isadd = StructUtil.ToBoolean(isaddStr);
            }
            // datas, details and leftRecord are null-coalesced to empty strings. apply and batch
            // are parsed as booleans and passed along with the confirm flag.
            response = moduleImpl.AddOrUpd(ModuleId, bImpl.Request("datas", "") ?? "",
               bImpl.Request("details", "") ?? "", bImpl.Request("leftRecord", "") ?? "", StructUtil.ToBoolean(bImpl.Request("apply", "")), isadd, comfirmFlag, StructUtil.ToBoolean(bImpl.Request("batch", "")));
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void Delete()
        {
            // The ids string is forwarded as received, and the implementation's response replaces
            // this handler's response.
            response = moduleImpl.Delete(ModuleId, bImpl.Request("ids", ""));
        }

        /// <summary>
        /// 获取初始化参数
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetModuleDetail()
        {
            // The base module is looked up with an empty menu id, and its detail models are
            // returned. Success depends on the result being non-null.
            response.data = moduleImpl.GetModelDetails(moduleImpl.GetBaseModule(ModuleId, ""));
            response.success = response.data != null;
        }

        #endregion

        #region 附件

        /// <summary>
        /// 获取移动附件打开的模块
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetMobileAttachModules()
        {
            // Mobile variant: the card flag is fixed to true instead of being read from iscard.
            response = moduleImpl.GetAttachModules(ModuleId, true);
        }
        /// <summary>
        /// 获取附件打开的模块
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetAttachModules()
        {
            response = moduleImpl.GetAttachModules(ModuleId, StructUtil.ToBoolean(bImpl.Request("iscard", "")));
        }

        /// <summary>
        /// 获取附件打开的模块(特殊附件，不受是否共享的约束)
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetSpecificAttachModules()
        {
            response = moduleImpl.GetSpecificAttachModules(ModuleId);
        }

        #endregion

        /// <summary>
        /// 获取分组
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetModuleCardGroup()
        {
            string main = bImpl.Request("main", "");
            string isBase = bImpl.Request("isBase", "");
            string detailId = bImpl.Request("detailId", "");
            // main and isBase are tri-state: an empty value becomes null, anything else a parsed
            // boolean. The final false argument is fixed for this handler.
            response.data = moduleImpl.GetModuleCardGroup(ModuleId, string.IsNullOrEmpty(main) ? (bool?)null : StructUtil.ToBoolean(main), string.IsNullOrEmpty(isBase) ? (bool?)null : StructUtil.ToBoolean(isBase), StructUtil.ToInt32(detailId), false);
            response.success = true;
        }

        #region 页面方案

        /// <summary>
        /// 模块交叉表方案
        /// </summary>
        [RequestCheck(CheckParams = "MenuId")]
        public void ModuleSchemes()
        {
            // Schemes are stored per MenuId, not per ModuleId, so two menus on the same module
            // keep separate scheme lists.
            response.data = moduleImpl.GetSchemesList(MenuId);
            response.success = true;
        }
        /// <summary>
        /// 删除交叉表方案
        /// </summary>
        [RequestCheck(CheckParams = "MenuId,name")]
        public void DeleteSchemes()
        {
            // A scheme is identified by MenuId plus its name.
            response = moduleImpl.DeleteProject(MenuId, bImpl.Request("name", ""));
        }

        /// <summary>
        /// 保存交叉表方案
        /// </summary>
        [RequestCheck(CheckParams = "MenuId,name,vals")]
        public void SaveSchemes()
        {
            // Argument order differs from DeleteProject: name and vals come first, then MenuId.
            response = moduleImpl.SaveProject(bImpl.Request("name", ""), bImpl.Request("vals", ""), MenuId);
        }

        /// <summary>
        ///获取交叉分析的方案内容
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetTaskIniParams()
        {
            response = moduleImpl.GetTaskIniParams(ModuleId);
        }

        #endregion

        #region 表格任务

        /// <summary>
        /// 获取交叉分析结果数据
        /// </summary>
        public void GetTaskData()
        {   // pms是模块权限控制用的   isPms是明细权限控制用的  注：2个单词既相同又不同
            string record = bImpl.Request("record", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            string taskModuleId = bImpl.Request("TaskModuleId", "");

            // With no TaskModuleId the handler reports success with null data and does not call
            // the implementation at all.
            if (string.IsNullOrEmpty(taskModuleId))
            {
                response.data = null;
                response.success = true;
            }
            else
            {
                // taskType defaults to "0". leftRecord and pms go to the implementation unchanged.
                response = moduleImpl.GetTaskData(ModuleId, taskModuleId, lrecord, pms, StructUtil.ToInt32(bImpl.Request("taskType", "0")));
            }
        }

        /// <summary>
        /// 获取指定交叉分析的列
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,TaskModuleId")]
        public void GetTaskColumns()
        {
            response = moduleImpl.GetTaskColumns(ModuleId, bImpl.Request("TaskModuleId", ""));
        }

        #endregion

        #region 弹窗数据弹窗下拉数据

        /// <summary>
        /// 获取关联数据 ,根据字段关联ID
        /// </summary>
        [RequestCheck(CheckParams = "_fId|id")]
        public void GetFieldData()
        {   // leftrecord : 模块的/明细的 左数据   record:卡片  之间同列的字段来源于record   $left$当前模块的左数据   $record$当前模块的右数据
            int fdtype = StructUtil.ToInt32(bImpl.Request("fdtype", "")); //字段关联类型
            // The field id is read from _fId, falling back to Id when _fId is absent, which
            // matches the either-or parameter check on the attribute.
            int fid = StructUtil.ToInt32(bImpl.Request("_fId", bImpl.Request("Id", "")));
            string record = bImpl.Request("record", "") ?? "";//部分字段数据
            string lrecord = bImpl.Request("leftRecord", "");//整行数据
            string poppms = bImpl.Request("poppms", "");//弹窗参数$1$
            string pms = bImpl.Request("pms", "");
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            string textField = bImpl.Request("textField", "");
            // Indirect lookup: the value of textField names another request parameter. For
            // example, textField="name" makes textValue the value of the request's name parameter.
            string textValue = bImpl.Request(textField, "");
            bool isReadOnly = StructUtil.ToBoolean(bImpl.Request("readonly", ""));
            bool isDim = StructUtil.ToBoolean(bImpl.Request("dim", ""));

            // 把弹窗参数当做主模块数据发送后台
            if (!string.IsNullOrEmpty(poppms) && poppms.StartsWith("{"))
            {
                if (string.IsNullOrEmpty(record) || !record.StartsWith("{"))//没有传参
                {
                    // When record is absent or not an object, the popup parameters become the
                    // whole record.
                    record = poppms;
                }
                else
                {
                    // When both decode to objects, poppms keys overwrite record keys. For example,
                    // record {"a":1,"b":2} plus poppms {"b":9,"c":3} gives {"a":1,"b":9,"c":3}.
                    Hashtable recordModel = JSON.Decode(record) as Hashtable;
                    if (recordModel != null)//有传参  getpopdata会判断，所以并非全部给主模块的数据
                    {
                        foreach (DictionaryEntry item in JSON.Decode(poppms) as Hashtable)
                        {
                            recordModel[item.Key] = item.Value;
                        }
                        record = JSON.Encode(recordModel);
                    }
                    else//record！=null是来自于cardview
                    {
                        // If record starts with "{" but does not decode to a Hashtable, poppms
                        // replaces it entirely.
                        record = poppms;
                    }

                }
            }
            // The merged record, the raw leftRecord, fdtype and the read-only flag go to
            // GetFieldData together.
            response = moduleImpl.GetFieldData(ModuleId, fid, record, lrecord, pms, textField, textValue, fdtype, contextMenuId, isReadOnly);
        }

        /// <summary>
        /// 获取联合模块数据
        /// </summary>
        [RequestCheck(CheckParams = "id")]
        public void GetFieldUnionData()
        {
            // The union variant takes its field id only from id, not from _fId.
            int fid = StructUtil.ToInt32(bImpl.Request("id", ""));

            int fdtype = StructUtil.ToInt32(bImpl.Request("fdtype", ""));

            string record = bImpl.Request("record", "") ?? "";
            string poppms = bImpl.Request("poppms", "");
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            /**
             * gridtree树点击获取数据 需要主表的参数
             */
            if (!string.IsNullOrEmpty(poppms) && poppms.StartsWith("{"))
            {
                if (string.IsNullOrEmpty(record) || !record.StartsWith("{"))//没有传参
                {
                    record = poppms;
                }
                else
                {
                    Hashtable recordModel = JSON.Decode(record) as Hashtable;
                    if (recordModel != null)//有传参  getpopdata会判断，所以并非全部给主模块的数据
                    {
                        foreach (DictionaryEntry item in JSON.Decode(poppms) as Hashtable)
                        {
                            recordModel[item.Key] = item.Value;
                        }
                        record = JSON.Encode(recordModel);
                    }
                    else//record！=null是来自于cardview
                    {
                        record = poppms;
                    }

                }
            }
            // Unlike GetFieldData, no module id, text filter or context menu is passed here.
            response = moduleImpl.GetFieldUnionData(fid, record, lrecord, pms, fdtype);
        }

        /// <summary>
        /// 快捷菜单执行方案
        /// </summary>
        [RequestCheck(CheckParams = "mid")]
        public void ContextMenuClick()
        {
            // mid identifies the context-menu entry to run. data and leftRecord are null-coalesced
            // before the call.
            response = moduleImpl.ContextMenuClick(StructUtil.ToInt32(bImpl.Request("mid", "")), ModuleId
                , bImpl.Request("data", "") ?? "", bImpl.Request("leftRecord", "") ?? "");
        }

        /// <summary>
        /// 执行查询/执行数据
        /// </summary>
        public void ExcAuQuerySql()
        {
            string s = bImpl.Request("s", "") ?? "";
            string record = bImpl.Request("record", "") ?? "";
            string leftrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            string textField = bImpl.Request("textField", "");
            // Same indirect lookup as GetFieldData: textField names the parameter that holds the
            // typed filter text.
            string textValue = bImpl.Request(textField, "");
            // s is passed to ExcQuerySql as the statement to run, together with the record values
            // it is evaluated against.
            response = moduleImpl.ExcQuerySql(s, record, leftrecord, pms, textField, textValue);
        }

        /// <summary>
        /// 获取默认值
        /// </summary>
        public void GetDefaultVal()
        {
            // 直接sql语句取值
            string val = bImpl.Request("val", "");
            string pmsRecord = bImpl.Request("record", "");
            Hashtable pms = null;
            // The record JSON is optional. When it is missing, a null Hashtable is passed, so val
            // is resolved without record values.
            if (!string.IsNullOrEmpty(pmsRecord))
            {
                pms = (Hashtable)JSON.Decode(pmsRecord);
            }
            // Resolved through the static PublicUtil helper with PmType.Base, not through the util
            // instance.
            response.data = PublicUtil.ReqSqlPms(pms, null, val, PmType.Base, null);
            response.success = true;
        }

        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void GetBillState()
        {
            ModuleBase module = null;
            ModuleType mtype;
            // TryParse ignores case and also accepts numeric strings. When parsing fails, mtype
            // holds the enum's default value, so unless that value is BillModule the base-module
            // branch runs.
            Enum.TryParse(bImpl.Request("mtype", ""), true, out mtype);
            switch (mtype)
            {
                case ModuleType.BillModule:
                    module = moduleImpl.GetBillModule(ModuleId, MenuId);
                    break;
                default:
                    module = moduleImpl.GetBaseModule(ModuleId, MenuId);
                    break;
            }
            // The record id must be set on the module before GetBillState, because the state is
            // read for that record.
            module.IdValue = bImpl.Request("idValue", "");
            response.data = moduleImpl.GetBillState(module, bImpl.Request("stepCode", ""));
            // Success only reports whether a state object was returned.
            response.success = response.data != null;
        }
        #endregion

        #region 功能对象属性


        /// <summary>
        /// 保存模块内置模板
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,tpl")]
        public void SaveModuleAddTpl()
        {
            string tpl = bImpl.Request("tpl", "");
            // Looks up any existing template row for this module. Its id decides between insert
            // and update.
            int id = new DataImpl() { dbOperator = dbOperator }.GetModuleAddTplId(ModuleId);
            Hashtable data = new Hashtable();
            data["modulecontent"] = tpl;
            data["id"] = id;
            data["tab"] = ModuleId;
            data["ban"] = 1;
            // The template is written into P_pubrpsettab keyed on id. A non-positive id, for
            // example 0, means no template exists yet, so the row is inserted. A positive id, for
            // example 15, updates row 15.
            response = moduleImpl.AddOrUpdTable(JSON.Encode(data), "P_pubrpsettab", "id", id <= 0);
        }

        /// <summary>
        /// Log=false asks the request check not to log this handler.
        /// </summary>
        [RequestCheck(CheckParams = "ModuleIds", Log = false)]
        public void GetModuleCountData()
        {
            string pms = bImpl.Request("pms", "");
            string moduleIds = bImpl.Request("ModuleIds", "");
            Hashtable result = new Hashtable();
            // Only the data part of the implementation's reply is kept. Its success flag and
            // message are dropped and success is forced to true.
            response.data = moduleImpl.GetModuleCountData(moduleIds, pms, bImpl.Request("w", "")).data;
            response.success = true;
        }

        #endregion

        #region 单据公共


        /// <summary>
        /// 获取单据初始化参数
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBillIniParams()
        {
            BillModule module = moduleImpl.GetBillModule(ModuleId, MenuId);
            // Only source bills in state "2" are fetched here, while GetBillSource asks for "0,1".
            List<BillSourceModule> sourceModule = moduleImpl.GetBillSourceModule(ModuleId, module.BillSourceIds, "2", false);// 单据初始化只能从未执行的来源单获取
            response.data = sourceModule;
            // The bill module configuration rides along in other, so the client gets both the
            // config and its sources in one reply.
            response.other = module;
            // A bill with no source modules is reported as a failure with the inherited not-found
            // message. Otherwise the entry is written to the system log under the current user's
            // name.
            if (sourceModule.Count == 0)
            {
                response.success = false;
                response.msg = notFindModuleMsg;
            }
            else
            {
                response.success = true;
                bImpl.SysLog(string.Format("{0}进入{1}模块", user.UserName, module.ModuleName), "进入模块");
            }

        }
        /// <summary>
        /// 获取单据的master字段配置
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBillMasterFields()
        {
            response.data = moduleImpl.GetBillMasterFields(ModuleId, bImpl.Request("idValue", ""), bImpl.Request("leftRecord", ""));
            response.success = true;
        }

        /// <summary>
        /// 进来单据保存更新界面 获取初始单据配置信息 add_obj HasSub
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBillAddOrUpdInfo()
        {
            string lrecord = bImpl.Request("leftRecord", "");
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            response.data = moduleImpl.GetBillAddOrUpdInfo(bImpl.Request("idValue", ""), ModuleId, MenuId, contextMenuId, lrecord);

            response.success = response.data != null;
            if (!response.success)
            {
                // The failure message appends the module id that could not be resolved.
                response.msg = "无效模块编号" + ModuleId;
            }

        }

        /// <summary>
        /// 获取单据明细
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void GetBillDetailData()
        {
            response = moduleImpl.GetBillDetailData(ModuleId, bImpl.Request("idValue", ""));
            // Success is forced to true after the implementation's response replaces this one,
            // whatever that response reported.
            response.success = true;
        }

        /// <summary>
        /// 获取单据的来源单
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBillSource()
        {
            List<BillSourceModule> sourceModule = moduleImpl.GetBillSourceModule(ModuleId, "", "0,1", false);
            response.data = sourceModule;
            response.success = true;
        }

        /// <summary>
        /// 获取来源单数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,sourceId")]
        public void GetBillSourceData()
        {
            response = moduleImpl.GetBillSourceData(ModuleId, bImpl.Request("sourceId", ""), bImpl.Request("pms", ""), bImpl.Request("w", ""), bImpl.Request("leftRecord", ""), StructUtil.ToBoolean(bImpl.Request("detail", "")));
        }

        /// <summary>
        /// 保存单据，需要时保存后申请
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,master,detail")]
        public void SaveBill()
        {
            bool apply = StructUtil.ToBoolean(bImpl.Request("apply", ""));
            int applyType = StructUtil.ToInt32(bImpl.Request("applyType", "1"));
            int SelectConfirmFlag = StructUtil.ToInt32(bImpl.Request("selectConfirmFlag", ""));
            string idValue = bImpl.Request("idValue", "");
            // The save is skipped only when a node-selection flag is non-zero, apply is requested
            // and an id is already known. In that case the known id stands in for the save result.
            if (SelectConfirmFlag == 0 || !apply || string.IsNullOrEmpty(idValue))
            {
                // SaveBill is expected to put the saved record's id in response.other, because the
                // apply step below reads the id from there.
                response = moduleImpl.SaveBill(ModuleId, bImpl.Request("master", ""), bImpl.Request("detail", ""), bImpl.Request("leftRecord", ""),
                    StructUtil.ToBoolean(bImpl.Request("add", "")), StructUtil.ToInt32(bImpl.Request("rtagid", "")), StructUtil.ToInt32(bImpl.Request("comfirm", "")),
                    StructUtil.ToInt32(bImpl.Request("auditFlag", "")), bImpl.Request("remark", ""));
            }
            else
            {
                response.success = true;
                // Treating the existing idValue as the save result lets an apply after node
                // selection reuse the saved bill. For example, apply=1, selectConfirmFlag=1,
                // idValue="100" applies bill 100 without saving it again.
                response.other = idValue;
            }
            // Apply runs only after a successful save, or the skipped save above, when apply was
            // requested and an id is available. With apply=0 the handler stops after saving.
            if (response.success && apply && !string.IsNullOrEmpty(response.other?.ToString() ?? ""))
            {
                string nextSelectStepCode = bImpl.Request("nextSelectStepCode", "");
                string nextSelectStepOper = bImpl.Request("nextSelectStepOper", "");
                BillStateEn state = new BillStateEn()
                {
                    selectConfirmFlag = SelectConfirmFlag,
                    nextSelectStepCode = nextSelectStepCode,
                    nextSelectStepOper = nextSelectStepOper
                };
                // The apply response replaces the save response, so the client sees the apply
                // outcome.
                response = moduleImpl.BillApply(ModuleId, response.other?.ToString() ?? "", state, applyType);
                // An "other" value of "9" from BillApply is treated as success even when the apply
                // reply reported failure.
                if ((response.other?.ToString() ?? "") == "9")
                {
                    response.success = true;
                }
            }
        }

        /// <summary>
        /// 单据申请
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void BillApply()
        {
            // applyType defaults to "1". The node-selection fields and confirm flag are bundled
            // into a BillStateEn for the implementation.
            int applyType = StructUtil.ToInt32(bImpl.Request("applyType", "1"));
            string idValue = bImpl.Request("idValue", "");
            string nextSelectStepCode = bImpl.Request("nextSelectStepCode", "");
            string nextSelectStepOper = bImpl.Request("nextSelectStepOper", "");
            int SelectConfirmFlag = StructUtil.ToInt32(bImpl.Request("selectConfirmFlag", ""));
            int comfirmFlag = StructUtil.ToInt32(bImpl.Request("comfirm", "") ?? "");
            BillStateEn state = new BillStateEn()
            {
                selectConfirmFlag = SelectConfirmFlag,
                nextSelectStepCode = nextSelectStepCode,
                nextSelectStepOper = nextSelectStepOper,
                comfirmFlag = comfirmFlag
            };
            response = moduleImpl.BillApply(ModuleId, idValue, state, applyType);
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void BillAudit()
        {
            string idValue = bImpl.Request("idValue", "");
            string master = bImpl.Request("master", "");
            string detail = bImpl.Request("detail", "");
            int comfirmFlag = StructUtil.ToInt32(bImpl.Request("comfirm", ""));//1确认，2取消确认，3弃审核,4取消回退
            // The bill module is loaded with the current MenuId. Its id and confirm flag are set
            // before GetAuditRequest, which reads the bill state for that record.
            BillModule module = moduleImpl.GetBillModule(ModuleId, MenuId);
            module.IdValue = idValue;
            module.ComfirmFlag = comfirmFlag;
            BillStateEn state = GetAuditRequest(module);
            // state can be null when GetBillState found no state, and is passed on to BillAudit as
            // it is.
            response = moduleImpl.BillAudit(module, master, detail, state);

        }
        #endregion

        #region 审核


        /// <summary>
        /// 获取审核初始化参数
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBaseAuditIniParams()
        {
            // Base-module flavour (true). The full BaseResponse is nested in data, and on failure
            // its message is copied to the top-level msg.
            BaseResponse resp = moduleImpl.GetAuditIniParams(ModuleId, true);
            response.data = resp;
            if (resp.success)//审核初始化回来时，响应异常内容，没有节点地址
            {
                response.success = true;
            }
            else
            {
                response.success = false;
                response.msg = resp.msg;
            }

        }

        /// <summary>
        /// 获取审核的step列表
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBaseAuditStepData()
        {
            string record = bImpl.Request("record", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            int stepId = StructUtil.ToInt32(bImpl.Request("stepId", ""));
            // The final true selects base-module audit steps. GetBillAuditStepData passes false.
            response = moduleImpl.GetAuditStepData(ModuleId, stepId, record, lrecord, pms, true);
        }

        /// <summary>
        /// 获取个步骤的数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetStepDataCounts()
        {
            response.success = true;
            response.data = moduleImpl.GetStepDataCounts(ModuleId);
        }

        /// <summary>
        /// 获取需要审核意见填写情况
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void GetBaseAuditInfo()
        {
            int stepId = StructUtil.ToInt32(bImpl.Request("stepId", ""));
            // The base variant reads the version from the request, while GetBillAuditInfo fixes it
            // at 2.
            int ver = StructUtil.ToInt32(bImpl.Request("ver", ""));//版本
            string idValue = bImpl.Request("idValue", "");
            string lrecord = bImpl.Request("leftRecord", "");
            string stepCode = bImpl.Request("stepCode", "");
            bool isTpl = StructUtil.ToBoolean(bImpl.Request("tpl", "")); //需要编辑模块内置意见HTML

            response = moduleImpl.GetAuditInfo(ModuleId, stepId, idValue, lrecord, true, stepCode, ver, isTpl);
        }

        /// <summary>
        /// 审核获取明细表数据
        /// </summary>
        [RequestCheck(CheckParams = "detailId")]
        public void GetAuditDetailData()
        {
            int detailId = StructUtil.ToInt32(bImpl.Request("detailId", ""));
            string record = bImpl.Request("record", "");
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            // Only the detail id, record, leftRecord and pms are sent, with no module id.
            response = moduleImpl.GetAuditDetailData(detailId, record, lrecord, pms);
        }


        /// <summary>
        /// 审核 栏目审核  审核需要获取需要填写的明细信息数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue,stepId|stepCode")]
        public void BaseAudit()
        {
            string idValue = bImpl.Request("idValue", "") ?? "";
            string datas = bImpl.Request("datas", "");
            string subdatas = bImpl.Request("details", "") ?? "";
            // The base module is loaded with MenuId, and its IdValue is set before the audit state
            // is built.
            BaseModule module = moduleImpl.GetBaseModule(ModuleId, MenuId);
            module.IdValue = idValue;
            BillStateEn state = GetAuditRequest(module);
            response = moduleImpl.BaseAudit(module, datas, subdatas, state);
        }

        /// <summary>
        /// Builds the audit state from request fields. The audit code is mapped to a direction
        /// letter, the current state for the module and stepCode is fetched, and the client's
        /// choices are laid over it. Callers must set module.IdValue first. A null state is
        /// returned unchanged.
        /// </summary>
        private BillStateEn GetAuditRequest(ModuleBase module)
        {
            string remark = bImpl.Request("remark", "");
            string stepCode = bImpl.Request("stepCode", "");

            string backStepCode = bImpl.Request("backStepCode", "");
            string nextSelectStepCode = bImpl.Request("nextSelectStepCode", "");
            string nextSelectStepOper = bImpl.Request("nextSelectStepOper", "");
            string comfirmOpers = bImpl.Request("comfirmOpers", "");

            int SelectConfirmFlag = StructUtil.ToInt32(bImpl.Request("selectConfirmFlag", ""));//select confirm 
            int confirm = StructUtil.ToInt32(bImpl.Request("comfirm", ""));

            bool back = StructUtil.ToBoolean(bImpl.Request("back", ""));
            // audit defaults to "1". The switch maps codes -1 to 5 onto single letters, and any
            // unlisted code keeps the initial "F". For example, audit="0" gives "R" and audit="9"
            // gives "F".
            string directstepstr = bImpl.Request("audit", "1") ?? "";
            string directstep = "F";
            switch (directstepstr)
            {
                case "-1":
                    directstep = "Q";
                    break;
                case "0":
                    directstep = "R"; //不通过
                    break;
                case "1":
                    directstep = "F";
                    break;
                case "2":
                    directstep = "C"; //挂起
                    break;
                case "3":
                    directstep = "P";
                    break;
                case "4":
                    directstep = "Z";
                    break;
                case "5":
                    directstep = "J";
                    break;
            }
            // The state lookup uses the module's IdValue and the requested step code.
            BillStateEn state = moduleImpl.GetBillState(module, stepCode);
            if (state != null)
            {
                state.Direction = directstep;// 直接走下一步骤
                state.IsBack = back;//是否退回来了
                state.comfirmFlag = confirm;
                state.Remark = remark;//审核备注
                state.BackStepCode = backStepCode;//退回节点
                // 选择下一节点配置
                state.selectConfirmFlag = SelectConfirmFlag;//默认0  1|2    
                // When no next step is chosen, the back-step code is used. For example,
                // nextSelectStepCode="" with backStepCode="S2" sets nextSelectStepCode to "S2".
                state.nextSelectStepCode = string.IsNullOrEmpty(nextSelectStepCode) ? backStepCode : nextSelectStepCode;
                state.nextSelectStepOper = nextSelectStepOper;
                state.comfirmOpers = comfirmOpers;
            }
            return state;
        }

        /// <summary>
        /// 核通用入口
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue,stepCode")]
        public void CommonAudit()
        {
            // Routes to the bill or base audit depending on whether the module resolves as a bill
            // module. The lookup uses an empty menu id, while BillAudit then loads the module
            // again with MenuId.
            BillModule module = moduleImpl.GetBillModule(ModuleId, "");
            if (module != null)
            {
                BillAudit();
            }
            else
            {
                BaseAudit();
            }
        }

        [RequestCheck(CheckParams = "ModuleId,datas")]
        public void BatchAudit()
        {
            // Same code-to-letter mapping as GetAuditRequest. Both switches have to change
            // together, or batch and single audits would read the same audit code differently.
            string directstepstr = bImpl.Request("audit", "1") ?? "";
            string directstep = "F";
            switch (directstepstr)
            {
                case "-1":
                    directstep = "Q";
                    break;
                case "0":
                    directstep = "R"; //不通过
                    break;
                case "1":
                    directstep = "F";
                    break;
                case "2":
                    directstep = "C"; //挂起
                    break;
                case "3":
                    directstep = "P";
                    break;
                case "4":
                    directstep = "Z";
                    break;
                case "5":
                    directstep = "J";
                    break;
            }
            // All selected records in datas get the same direction letter.
            response = moduleImpl.BatchAudit(ModuleId, directstep, bImpl.Request("datas", ""));
        }

        /// <summary>
        /// 获取当前审核步骤能回退的步骤
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,stepCode,idValue")]
        public void GetAuditBackSteps()
        {
            string stepCode = bImpl.Request("stepCode", "");
            string idValue = bImpl.Request("idValue", "") ?? "";
            bool isBase = StructUtil.ToBoolean(bImpl.Request("isBase", ""));

            // isBase tells the implementation whether the record belongs to a base module or a
            // bill.
            response = moduleImpl.GetAuditBackSteps(ModuleId, idValue, stepCode, isBase);
        }
        /// <summary>
        /// 普通模块申请
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void BaseApply()
        {
            // 按照已定的方案走下一步骤
            string nextSelectStepCode = bImpl.Request("nextSelectStepCode", "");
            string nextSelectStepOper = bImpl.Request("nextSelectStepOper", "");
            int SelectConfirmFlag = StructUtil.ToInt32(bImpl.Request("selectConfirmFlag", ""));//select confirm 

            int comfirmFlag = StructUtil.ToInt32(bImpl.Request("comfirm", "") ?? "");//1确认，2取消确认，3弃审核,4取消回退
            BillStateEn state = new BillStateEn()
            {
                selectConfirmFlag = SelectConfirmFlag,
                nextSelectStepCode = nextSelectStepCode,
                nextSelectStepOper = nextSelectStepOper,
                comfirmFlag = comfirmFlag
            };

            // The type parameter defaults to "1" and is passed as the apply type.
            response = moduleImpl.BaseApply(ModuleId, bImpl.Request("idValue", "") ?? "", state, StructUtil.ToInt32(bImpl.Request("type", "1")));
        }
        #endregion

        #region 单据审核



        /// <summary>
        /// 获取单据审核初始化参数
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBillAuditIniParams()
        {
            // Bill flavour (false) of the init call. As in the base version, the full reply sits
            // in data and its message is copied on failure.
            BaseResponse resp = moduleImpl.GetAuditIniParams(ModuleId, false);
            response.data = resp;
            if (resp.success)//单据可能没有审核步骤,单据初始化没有节点地址
            {
                response.success = true;
            }
            else
            {
                response.success = false;
                response.msg = resp.msg;
            }

        }

        /// <summary>
        /// 获取单据审核的step列表
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetBillAuditStepData()
        {
            string record = bImpl.Request("record", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            int stepId = StructUtil.ToInt32(bImpl.Request("stepId", ""));
            // Same request fields as the base step-data handler, with false selecting bill steps.
            response = moduleImpl.GetAuditStepData(ModuleId, stepId, record, lrecord, pms, false);
        }



        /// <summary>
        /// 获取需要审核意见填写情况
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void GetBillAuditInfo()
        {
            int stepId = StructUtil.ToInt32(bImpl.Request("stepId", ""));
            string idValue = bImpl.Request("idValue", "");
            string lrecord = bImpl.Request("leftRecord", "");
            string stepCode = bImpl.Request("stepCode", "");
            bool isTpl = StructUtil.ToBoolean(bImpl.Request("tpl", "")); //需要编辑模块内置意见HTML
            // Bill audit info always asks for version 2, unlike the base variant, which takes the
            // version from the request.
            response = moduleImpl.GetAuditInfo(ModuleId, stepId, idValue, lrecord, false, stepCode, 2, isTpl);
        }



        #endregion



        #region 附件管理接口
        /// <summary>
        /// 获取附件列表（on:10.10.119.17:6*1&on:10.10.119.18:6$att$1$jpg&att$1$bpm.jpg@off:10.10.119.17:6$att$2$jpg&att$2$bpm.jpg|if:0:1%1）
        /// </summary>
        [RequestCheck(CheckParams = "moduleId,idValue")]
        public void GetAttcFiles()
        {
            // dot is the separator used when listing the attachment paths, and defaults to "&".
            string dot = bImpl.Request("dot", "&");
            response = moduleImpl.GetAttcFilePaths(ModuleId, bImpl.Request("idValue", ""), bImpl.Request("specNo", ""), bImpl.Request("stepCode", ""), dot);
        }


        /// <summary>
        /// 获取附件分类管理树
        /// </summary>
        [RequestCheck(CheckParams = "moduleId")]
        public void GetAttcTreeData()
        {
            response = moduleImpl.GetAcctTreeData(ModuleId, bImpl.Request("specNo", ""));
        }

        /// <summary>
        /// 获取附件数据
        /// </summary>
        [RequestCheck(CheckParams = "moduleId")]
        public void GetAttcData()
        {
            // specNo defaults to "01" when the client does not name an attachment category.
            response = moduleImpl.GetAttcList(ModuleId, bImpl.Request("idValue", ""), bImpl.Request("specNo", "01"), bImpl.Request("stepCode", ""));
        }
        #endregion

        //审核流程图
        /// <summary>
        ///获取审核流程图数据信息
        /// </summary>
        [RequestCheck(CheckLogin = false, CheckParams = "ModuleId,ModuleType")]
        public void GetFlowChartData()
        {
            // int.Parse, unlike StructUtil.ToInt32 used elsewhere, throws a FormatException for a
            // non-numeric ModuleType.
            int ModuleType = int.Parse(bImpl.Request("ModuleType", ""));
            string billType = bImpl.Request("billType", "") ?? "";
            string idValue = bImpl.Request("idValue", "") ?? "";
            // autostep asks the implementation to include the automatic states in the chart data.
            bool autostep = StructUtil.ToBoolean(bImpl.Request("autostep", ""));//流程图有自动状态，自动状态的显示是智能的，由不同单据决定的
            response = moduleImpl.GetFlowChartData(ModuleId, ModuleType, billType, idValue, autostep);
        }
        //审核流程图
        /// <summary>
        ///获取审核流程图初始化配置
        /// </summary>
        [RequestCheck(CheckLogin = false, CheckParams = "ModuleId,ModuleType,billType")]
        public void GetFlowChartOption()
        {
            // Same int.Parse conversion as GetFlowChartData, so ModuleType must be a valid integer
            // string.
            int ModuleType = int.Parse(bImpl.Request("ModuleType", ""));
            string billType = bImpl.Request("billType", "") ?? "";
            response = moduleImpl.GetFlowChartOption(ModuleId, ModuleType, billType);
        }
        //审核流程图
        /// <summary>
        ///保存审核流程图配置
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,ModuleType,billType")]
        public void UpdateFlowChartOption()
        {
            int ModuleType = int.Parse(bImpl.Request("ModuleType", "")); //单据还是审核
            string billType = bImpl.Request("billType", "") ?? "";//当前需要是单据类型
            string options = bImpl.Request("options", "") ?? "";
            // options is the chart configuration sent by the client. It is stored for this module,
            // module type and bill type.
            response = moduleImpl.UpdateFlowChartOption(ModuleId, ModuleType, billType, options);
        }

        [RequestCheck(CheckParams = "ModuleId,ModuleType,billType")]
        public void UpdatePartFlowChartOption()
        {
            int ModuleType = int.Parse(bImpl.Request("ModuleType", "")); //单据还是审核
            string billType = bImpl.Request("billType", "") ?? "";//当前需要是单据类型
            string options = bImpl.Request("options", "") ?? "";
            // Same inputs as UpdateFlowChartOption, routed to the partial update on the
            // implementation.
            response = moduleImpl.UpdatePartFlowChartOption(ModuleId, ModuleType, billType, options);
        }
        [RequestCheck(CheckLogin = false)]
        public void GetUpdFlowChartList()
        {
            response = moduleImpl.GetUpdFlowChartList();
        }

        //BS桌面代码

        [RequestCheck(CheckLogin = true)]
        public void GetBSDesktopData()
        {
            response = moduleImpl.GetBSDesktopData();
        }

        [RequestCheck(CheckLogin = true, CheckParams = "dllcoid")]
        public void GetBSDesktopModuleData()
        {
            // dllcoid selects the desktop module, and queryVal is an optional filter.
            string dllcoid = bImpl.Request("dllcoid", "");
            string queryVal = bImpl.Request("queryVal", "");
            response = moduleImpl.GetBSDesktopModuleData(dllcoid, queryVal);
        }

        [RequestCheck(CheckLogin = true)]
        public void GetBSDesktopAdminBase()
        {
            // Only the account whose user name equals the fixed administrator name gets the admin
            // desktop data. Everyone else gets a failure message.
            if (user.UserName != "管理员")
            {
                response.msg = "没有权限访问！";
                response.success = false;
            }
            else
            {
                response = moduleImpl.GetBSDesktopAdminBase();
            }
        }

        [RequestCheck(CheckLogin = true)]
        public void GetBSDesktopExtend()
        {
            response = moduleImpl.GetBSDesktopExtend();
        }

        [RequestCheck(CheckLogin = true, CheckParams = "dllcoid")]
        public void GetDesktopModuleOper()
        {
            string dllcoid = bImpl.Request("dllcoid", "");
            response = moduleImpl.GetDesktopModuleOper(dllcoid);
        }

        [RequestCheck(CheckParams = "datas,table")]
        public void UpdBSDesktop()
        {
            string datas = bImpl.Request("datas", "");
            // Only the exact string "1" means insert. Values such as "true" are treated as update.
            bool isAdd = bImpl.Request("isAdd", "0") == "1";
            string idField = bImpl.Request("idField", "");
            string table = bImpl.Request("table", "") ?? "";
            // Whitelist that maps short client names to table names. A table value outside these
            // four keys is rejected below and never reaches the database.
            Dictionary<string, string> tableMap = new Dictionary<string, string>()
            {
                {"admin","P_SystemFirstPageSetTab" },
                {"extend","P_SystemOperFirstPageTab" },
                {"module","P_SystemDllFirstPageTab" },
                {"moduleOper","P_SystemDllOperFirstPageTab" }
            };
            // The admin table needs the administrator account. The other three tables accept any
            // logged-in user.
            if (table == "admin" && user.UserName != "管理员")
            {
                response.msg = "没有权限访问！";
                response.success = false;
            }
            else if (tableMap.Keys.Contains(table))
            {
                if (table == "extend" || table == "module")
                {
                    // Rows for the extend and module tables get deleted=false. Hashtable.Add
                    // throws if a row already has a deleted key, so clients must not send one for
                    // these tables.
                    ArrayList dataList = (ArrayList)JSON.Decode(datas);
                    foreach (Hashtable item in dataList)
                    {
                        item.Add("deleted", false);
                    }
                    datas = JSON.Encode(dataList);
                }

                // The key list for the upsert is the table's primary keys plus its identity field
                // when it is not already present. For example, keys ["dllcoid"] and identity "id"
                // become "dllcoid,id".
                List<string> keys = moduleImpl.GetPrimaryKeysArray(tableMap[table]);
                string identityField = moduleImpl.GetIdentityField(tableMap[table]);//主键
                if (keys.IndexOf(identityField)<0)
                {
                    keys.Add(identityField);//加上主键作为检测项
                }
                // The key list is joined with commas and lowercased, then passed as the fields
                // AddOrUpdTable matches rows on.
                response = moduleImpl.AddOrUpdTable(datas, tableMap[table], ListUtil.SJoin(keys, ",").ToLower(), isAdd);
            }
            else
            {
                response.success = false;
                response.msg = "错误的table参数";
            }
        }

        [RequestCheck(CheckParams = "table,ids")]
        public void DeleteBSDesktop()
        {
            string id = bImpl.Request("ids", "") ?? "";
            // Each comma-separated id has single quotes doubled and is then wrapped in quotes. For
            // example, "3,4" becomes '3','4' for the IN list.
            string[] idsArr = id.Split(',').Select(item => item.Replace("'", "''")).ToArray();
            string ids = "'" + ListUtil.SJoin(idsArr, "','") + "'";
            string table = bImpl.Request("table", "") ?? "";
            // Unlike the update map, moduleOper is absent here, so a delete for that table falls
            // into the error branch.
            Dictionary<string, string> tableMap = new Dictionary<string, string>()
            {
                {"admin","P_SystemFirstPageSetTab" },
                {"extend","P_SystemOperFirstPageTab" },
                {"module","P_SystemDllFirstPageTab" }
            };
            if (table == "admin" && user.UserName != "管理员")
            {
                response.msg = "没有权限访问！";
                response.success = false;
            }
            else if (tableMap.Keys.Contains(table))
            {
                if (table == "extend")
                {
                    // Extend rows are soft-deleted by setting their deleted column, which matches
                    // the deleted=false flag written on save.
                    response.data = dbOperator.ExecuteNonQuery(string.Format("update {0} set [deleted]='True' where {1} in ({2})", tableMap[table], "id", ids)) > 0;
                }
                else if (table == "admin")
                {
                    // Admin rows are removed outright, matched on id.
                    response.data = dbOperator.ExecuteNonQuery(string.Format("delete {0} where {1} in ({2})", tableMap[table], "id", ids)) > 0;
                }
                else if (table == "module")
                {
                    // Module rows are matched on dllcoid rather than id, so ids must carry dllcoid
                    // values for this table.
                    response.data = dbOperator.ExecuteNonQuery(string.Format("delete {0} where {1} in ({2})", tableMap[table], "dllcoid", ids)) > 0;
                }
                // data says whether any row changed, but success and the message report a
                // successful delete even when no row matched.
                response.success = true;
                response.msg = "删除成功";
            }
            else
            {
                response.success = false;
                response.msg = "错误的table参数";
            }
        }

        public void GetDeskQueryResult()
        {
            string textField = bImpl.Request("textField", "");
            // textField names the request parameter that holds the search text, as in
            // GetFieldData.
            string textValue = bImpl.Request(textField, "");
            response = moduleImpl.GetDeskQueryResult(textValue);
        }

        public void CheckModuleOrBill()
        {
            // Reads the lowercase moduleId parameter directly instead of the inherited ModuleId.
            string moduleId = bImpl.Request("moduleId", "");
            response = moduleImpl.CheckModuleOrBill(moduleId);
        }

        public void ConvertDllName()
        {
            string dllName = bImpl.Request("dllName", "");
            response = moduleImpl.ConvertDllName(dllName);
        }

        [RequestCheck(CheckLogin = true)]
        public void GetDesktopModuleLeft()
        {
            response = moduleImpl.GetDesktopModuleLeft();
        }

        [RequestCheck(CheckLogin = true)]
        public void GetDesktopModuleMain()
        {
            string leftRecord = bImpl.Request("leftRecord", "");
            if (!string.IsNullOrEmpty(leftRecord))
            {
                // The left record must decode to a Hashtable. Only its dllcoid entry is used, with
                // an empty string when the key is missing.
                Hashtable lrModel = (Hashtable)JSON.Decode(leftRecord);
                string dllcoid = lrModel["dllcoid"]?.ToString() ?? "";
                response = moduleImpl.GetDesktopModuleMain(dllcoid);
            }
            else
            {
                // With no left selection the client gets an empty list and success instead of an
                // error.
                response.data = new ArrayList();
                response.success = true;
            }

        }

        [RequestCheck(CheckLogin = true)]
        public void GetDeskTopCommonUse()
        {
            string id = bImpl.Request("id", "") ?? "";
            // A comma-separated id list returns a Hashtable keyed by each raw id piece. For
            // example, "5,7" gives {"5": result, "7": result}. A single id returns its result
            // directly.
            if (id.IndexOf(",") > -1)
            {
                Hashtable result = new Hashtable();
                foreach (string item in id.Split(','))
                {
                    result[item] = moduleImpl.GetDeskTopCommonUse(StructUtil.ToInt32(item));
                }
                response.data = result;
            }
            else
            {
                response.data = moduleImpl.GetDeskTopCommonUse(StructUtil.ToInt32(id));
            }
            // In the list case data is always a Hashtable, so success is true there. For a single
            // id it depends on the implementation's result.
            response.success = response.data != null;
        }

        [RequestCheck(CheckLogin = true)]
        public void UpdCommonUse()
        {
            string adds = bImpl.Request("adds", "");
            string dels = bImpl.Request("dels", "");
            // The id parameter is read as the user whose common-use list is changed. adds and dels
            // are passed on as received.
            int userId = StructUtil.ToInt32(bImpl.Request("id", ""));
            response = moduleImpl.UpdCommonUse(userId, adds, dels);

        }

        [RequestCheck(CheckLogin = false)]
        public void GetTimeEvent()
        {
            response = moduleImpl.GetTimeEvent();
        }

        public void GanttGetModuleData()
        {
            string record = bImpl.Request("record", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            string detailId = bImpl.Request("detailId", "") ?? "";
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            string sourceId = bImpl.Request("sourceId", "") ?? "";
            // An empty string is passed where GetModuleData takes the w parameter, and no
            // attachment id is sent.
            response = moduleImpl.GanttGetModuleData(ModuleId, record, lrecord, pms, "", StructUtil.ToBoolean(bImpl.Request("multi", "")), StructUtil.ToBoolean(bImpl.Request("grid", "")), StructUtil.ToInt32(contextMenuId));
        }

        [RequestCheck(CheckLogin = false)]
        public void EvalCond()
        {
            string cond = bImpl.Request("cond", "");
            // The condition string is evaluated by the util helper, and its result is returned
            // with success forced to true.
            response.data = util.EvalCond(cond);
            response.success = true;
        }

        [RequestCheck(CheckLogin = false)]
        public void GetTimeChangeList()
        {
            string sql = "select * from BI_TimeChangeList";
            // The whole table is returned as a DataTable, with no filter and no parameters.
            response.data = dbOperator.ExecuteDataTable(sql);
            response.success = true;
        }

        #region 打印模板

        /// <summary>
        /// 获取模板内容,预览
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,name")]
        public void GetPrintInfo()
        {
            string name = bImpl.Request("name", "") ?? "";
            string record = bImpl.Request("record", "") ?? "";
            bool loadBase = StructUtil.ToBoolean(bImpl.Request("base", ""));//是否加载基本内容
            // Only module, name and record are sent. The base flag read above does not take part
            // in this call.
            response = moduleImpl.GetPrintInfo( ModuleId, name, record);
        }

        public void GetPrintSta()
        {
            int pid = StructUtil.ToInt32(bImpl.Request("pid", ""));
            response = moduleImpl.GetPrintSta(pid);
        }

        #endregion



        #region Word打印模板

        /// <summary>
        /// 获取模板内容,预览
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,name")]
        public void GetWebPrintInfo()
        {
            string name = bImpl.Request("name", "") ?? "";
            string record = bImpl.Request("record", "") ?? "";
            bool loadBase = StructUtil.ToBoolean(bImpl.Request("base", ""));//是否加载基本内容
            // printId defaults to "0". loadBase asks the implementation to include the base
            // content.
            response = moduleImpl.GetWebPrintInfo( ModuleId, name, record, StructUtil.ToInt32(bImpl.Request("printId", "0")), loadBase);
        }
        /// <summary>
        /// 更新Word打印模板
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void AddOrUpdWebPrint()
        {
            string idValue = bImpl.Request("idValue", "");
            string content = bImpl.Request("content", "");
            string name = bImpl.Request("name", "");
            response.data = moduleImpl.AddOrUpdWebPrint(ModuleId, name, content, idValue);
            // Success means the save returned a value whose string form is not empty.
            response.success = !string.IsNullOrEmpty(response.data?.ToString() ?? "");
        }

        /// <summary>
        /// 更新下载次数
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void UpdDownLoadCount()
        {
            // The idValue parameter carries the name whose download count is incremented. Success
            // is reported without checking the call.
            string name = bImpl.Request("idValue", "");
            moduleImpl.AddDownloadCount(ModuleId, name);
            response.success = true;
        }
        #endregion

        #region 模块导出

        /// <summary>
        /// 获取模块导出数据
        /// </summary>
        [RequestCheck(CheckParams = "ModuleId")]
        public void GetExportData()
        {   // pms是模块权限控制用的   isPms是明细权限控制用的  注：2个单词既相同又不同
            string record = bImpl.Request("record", "") ?? "";
            string lrecord = bImpl.Request("leftRecord", "");
            string pms = bImpl.Request("pms", "");
            string detailId = bImpl.Request("detailId", "") ?? "";
            string contextMenuId = bImpl.Request("contextMenuId", "") ?? "";
            string sourceId = bImpl.Request("sourceId", "") ?? "";
            // midAnddids is a JSON object mapping each detail key to a detail id. Each value also
            // keys that detail's rows in the result.
            string midAnddids = bImpl.Request("midAnddids","");
            // The main rows are fetched as for the grid, with attachment id 0, and response.data
            // is expected to be a List<Hashtable>.
            response = moduleImpl.GetModuleData(ModuleId, record, lrecord, pms, bImpl.Request("w", ""), StructUtil.ToBoolean(bImpl.Request("multi", "")), StructUtil.ToBoolean(bImpl.Request("grid", "")), StructUtil.ToInt32(contextMenuId), 0);
            List<Hashtable> mainData = (List<Hashtable>)response.data;
            Hashtable data = new Hashtable();
            Hashtable hsubdatas = (JSON.Decode(midAnddids, typeof(Hashtable))) as Hashtable;
            Hashtable sdata = new Hashtable();
            Hashtable mdata = new Hashtable();
            bool stopExport = false;
            // More than 2000 main rows with details requested goes through the block path. 1 to
            // 2000 rows are handled in a single pass, and no details means the main rows are
            // returned alone.
            if (mainData.Count > 2000 && hsubdatas!=null && hsubdatas.Count>0)
            {
                List<Hashtable> subdataa;
                List<Hashtable> lista = new List<Hashtable>();
                // Integer division happens before the conversion to double. For example, 4500 rows
                // gives 2.
                double pagesize = mainData.Count/2000;
                int currentPage = 1;
                for (int i = 0; i < mainData.Count; i++)
                {
                    lista.Add(mainData[i]);
                    // A block is flushed when its 2000th row is reached or at the last row. For
                    // 4500 rows the flushes happen after indexes 1999, 3999 and 4499, and the last
                    // block holds 500 rows.
                    if (i == currentPage*2000-1 || i==mainData.Count-1)
                    {
                        foreach (string key in hsubdatas.Keys)
                        {
                            // Each detail key is fetched for the current block's main rows. The
                            // block number and the multi, grid and isAttc flags go with it.
                            response = moduleImpl.GetExportData(key, StructUtil.ToInt32(hsubdatas[key]), lista, currentPage,StructUtil.ToBoolean(bImpl.Request("multi", "")), StructUtil.ToBoolean(bImpl.Request("grid", "")), StructUtil.ToBoolean(bImpl.Request("isAttc", "")));
                            // A non-null other means data is a Hashtable with mainData and
                            // detailData. Otherwise data is the detail list itself.
                            if (response.other != null)
                            {
                                Hashtable allsubdata = (Hashtable)response.data;
                                // A reply that lacks either list but carries stopexport stops the
                                // export. The inner break ends this block's detail loop.
                                if ((!allsubdata.Contains("detailData") || !allsubdata.Contains("mainData")) && allsubdata.Contains("stopexport"))
                                {
                                    stopExport = true;
                                    break;
                                }
                                subdataa = (List<Hashtable>)allsubdata["detailData"];
                                List<Hashtable> mmmdata = (List<Hashtable>)allsubdata["mainData"];
                                // Main rows returned with each block are gathered under the "main"
                                // key of mdata, so they can replace the original main rows at the
                                // end.
                                if (mdata.Contains("main"))
                                {
                                    mdata["main"] = mmmdata.Concat((List<Hashtable>)mdata["main"]).ToList();
                                }
                                else {
                                    mdata["main"] = mmmdata;
                                }
                            } else
                            {
                                subdataa = (List<Hashtable>)response.data;
                            }

                            // Detail rows for the same detail id are appended block by block into
                            // one list.
                            if (sdata.Contains(hsubdatas[key]))
                            {
                                List<Hashtable> valuelist = subdataa;
                                List<Hashtable> oldvaluelist = (List<Hashtable>)sdata[hsubdatas[key]];
                                sdata[hsubdatas[key]] = (oldvaluelist.Concat(valuelist)).ToList();
                            }
                            else
                            {
                                sdata[hsubdatas[key]] = subdataa;
                            }
                        }
                        // Ends the row loop as well, so no further blocks are requested once a
                        // stop is signalled.
                        if (stopExport)
                        {
                            break;
                        }
                        // Clears the block buffer so the next block starts empty. The page number
                        // only advances while it is below pagesize.
                        lista.Clear();
                        if(currentPage < pagesize)
                        {
                             currentPage++;
                        }
                    }
                }
            }
            else if(mainData.Count>0 && hsubdatas != null && hsubdatas.Count>0)
            {
                foreach (string key in hsubdatas.Keys)
                {
                    // Single pass: all main rows go to each detail export at block number 0.
                    response = moduleImpl.GetExportData(key, StructUtil.ToInt32(hsubdatas[key]), mainData, 0, StructUtil.ToBoolean(bImpl.Request("multi", "")), StructUtil.ToBoolean(bImpl.Request("grid", "")), StructUtil.ToBoolean(bImpl.Request("isAttc", "")));
                    if (response.other != null)
                    {
                        Hashtable allsubdata = (Hashtable)response.data;
                        if ((!allsubdata.Contains("detailData") || !allsubdata.Contains("mainData")) && allsubdata.Contains("stopexport"))
                        {
                            stopExport = true;
                            break;
                        }
                        // In the single pass, each detail reply with other set replaces
                        // mdata["main"], so the last such reply decides the main rows.
                        mdata["main"] = (List<Hashtable>)allsubdata["mainData"];
                        sdata[hsubdatas[key]] = (List<Hashtable>)allsubdata["detailData"];
                    }
                    else
                    {
                        sdata[hsubdatas[key]] = response.data;
                    }
                }
            }
            // After a stop, response keeps the implementation's reply that carried the stopexport
            // marker, so the client sees it instead of assembled data.
            if (!stopExport)
            {
                // The main rows returned by the detail exports are preferred over the originally
                // fetched ones when any were returned.
                data["mainData"] = mdata.Contains("main") ? mdata["main"] : mainData;
                data["detailData"] = sdata;
                response.data = data;
            }
            // Success is reported in every case, including a stopped export.
            response.success = true;
        }
        /// <summary>
        /// 类型转换
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static  DataTable ConvertToDataTable(List<Hashtable> list)
        {
            // Columns come from the first row's keys, which must be strings. Each row's values are
            // added in the order of its Values. An empty list gives a table with no columns.
            DataTable table = new DataTable();
            if (list.Count == 0)
                return table;
            foreach (var key in list[0].Keys)
                table.Columns.Add((string)key);
            // A Hashtable enumerates its keys and values in matching order. So a row built from
            // the same keys as the first row lines its values up with the matching columns.
            foreach (Hashtable item in list)
                table.Rows.Add(new ArrayList(item.Values).ToArray());
            return table;
        }

        #endregion

        #region 地图
        [RequestCheck(CheckParams = "cityname")]
        public void GetArea()
        {
            // cityname is the only input to this and the next two handlers, which differ only in
            // the shape of the result.
            response = mapImpl.GetArea(bImpl.Request("cityname", ""));
        }

        [RequestCheck(CheckParams = "cityname")]
        public void GetAreas()
        {
            response = mapImpl.GetAreas(bImpl.Request("cityname", ""));
        }

        [RequestCheck(CheckParams = "cityname")]
        public void GetAreasToTree()
        {
            response = mapImpl.GetAreasToTree(bImpl.Request("cityname", ""));
        }

        [RequestCheck(CheckParams = "id")]
        public void GetAreaChildren()
        {
            response = mapImpl.GetAreaChildren(bImpl.Request("id", ""));
        }

        [RequestCheck(CheckParams = "id,data")]
        public void UpdateArea()
        {
            // success is set directly from the bool returned by UpdateArea. id and data are
            // null-coalesced first.
            response.success = mapImpl.UpdateArea(bImpl.Request("id", "") ?? "", bImpl.Request("data", "") ?? "");
        }

        #endregion

        #region 审核消息
        [RequestCheck(Log = false)]
        public void GetAuditMsgTab()
        {
            // Messages are fetched for the logged-in user's id.
            response = moduleImpl.GetAuditMsgTab(user.UserId);
        }

        [RequestCheck(CheckParams = "ModuleId,idValue")]
        public void SeeOneAuditMsg()
        {
            string idValue = bImpl.Request("idValue", "");
            string remark = bImpl.Request("remark", "");
            // The record id and remark go to ComfirmMsg. Its return value is placed in data, with
            // success forced to true.
            response.data = moduleImpl.ComfirmMsg(ModuleId, idValue, remark);
            response.success = true;
        }
        [RequestCheck(CheckParams = "record")]
        public void SeeOveOneMsg()
        {
            string record = bImpl.Request("record", "");
            // The record JSON is cast straight to Hashtable, so it must decode to a JSON object.
            Hashtable rmodel = (Hashtable)JSON.Decode(record);
            response = moduleImpl.SeeOneAuditMsg(user.UserId, rmodel);
        }
        public void SeeAllAuditMsg()
        {
            //更新标识为已阅
            response = moduleImpl.SeeAllAuditMsg();
        }

        /// <summary>
        /// 审核消息详情
        /// </summary>
        [RequestCheck(CheckLogin = false)]
        public void GetMsg()
        {
            // The message id is read from id, falling back to msgid.
            int id = StructUtil.ToInt32(bImpl.Request("id", bImpl.Request("msgid", "")));

            /**记录说明
             * 此参数表示消息读取的模式
             * 0 表示所有消息模式，同时更改信息的状态，编辑界面要用到
             * 1 通知消息模式
             * 2 审批消息模式，手机查看异常内容需求
             * 4 所有消息模式，但是不更改信息的状态，miniui要用到*/
            int type = StructUtil.ToInt32(bImpl.Request("t", "4"));
            // t defaults to "4". Per the mode list above, that reads messages without changing
            // their status.
            response = moduleImpl.GetMsg(id, type);
        }
        #endregion

        [RequestCheck(CheckLogin = true)]
        public void GetRoles()
        {
            // The user-management handlers that set data themselves report success only when the
            // result is non-null.
            response.data = moduleImpl.GetRoles();
            response.success = response.data != null;
        }

        [RequestCheck(CheckLogin = true, CheckParams = "roleId")]
        public void GetRoleUsers()
        {
            response.data = moduleImpl.GetRoleUsers(bImpl.Request("roleId", ""));
            response.success = response.data != null;
        }

        [RequestCheck(CheckLogin = true)]
        public void GetUsers()
        {
            string name = bImpl.Request("name", "");
            string code = bImpl.Request("code", "");
            // name and code filter the user list, and an empty value is passed on as it is.
            response.data = moduleImpl.GetUsers(name, code);
            response.success = response.data != null;
        }

        [RequestCheck(CheckLogin = true, CheckParams = "userId")]
        public void GetUserPrev()
        {
            // The implementation receives the userid value read here as a string.
            string userid = bImpl.Request("userid", "");
            response = moduleImpl.GetUserPrev(userid);
        }

        [RequestCheck(CheckLogin = true, CheckParams = "datas")]
        public void SaveRoles()
        {
            // Adding a role writes the row straight into the role table keyed on id. Otherwise
            // datas is saved as role permissions through SaveRolePrev.
            bool isAdd = StructUtil.ToBoolean(bImpl.Request("add", ""));
            if (!isAdd)
            {
                response = moduleImpl.SaveRolePrev(bImpl.Request("datas", "") ?? "");
            }
            else
            {
                response = moduleImpl.AddOrUpdTable(bImpl.Request("datas", "") ?? "", "p_systemRoleSetTab", "id");
            }
        }
        public void SaveUserPrev()
        {
            response = moduleImpl.SaveUserPrev(bImpl.Request("datas", "") ?? "");
        }

        [RequestCheck(CheckLogin = true, CheckParams = "idValue")]
        public void DelRole()
        {
            response = moduleImpl.DelRoles(bImpl.Request("idValue", ""));
        }

        [RequestCheck(CheckLogin = true, CheckParams = "idValue")]
        public void DelRoleUser()
        {
            response = moduleImpl.DelRoleUser(bImpl.Request("idValue", ""));
        }

        [RequestCheck(CheckLogin = true, CheckParams = "datas")]
        public void SaveRoleUser()
        {
            response = moduleImpl.SaveRoleUser(bImpl.Request("datas", ""));
        }

        public void SaveComment()
        {
            // The comment record is written into the comment table with an empty key-field list.
            response = moduleImpl.AddOrUpdTable(bImpl.Request("record", ""), "P_SystemCheckCommentTab", "");
        }

        public void GetCommentList()
        {
            // Comments are listed for the module, record id and step code, and success is forced
            // to true.
            response.data = moduleImpl.GetCommentList(ModuleId, bImpl.Request("idValue", ""), bImpl.Request("stepCode", ""));
            response.success = true;
        }

        /// <summary>
        /// 登录: 账号与密码交给 ISysUser.Login, 成功后登录信息在会话与令牌缓存中 (BaseImpl.user 从这里读取)
        /// </summary>
        [RequestCheck(CheckLogin = false, CheckParams = "LoginAccount,Pwd")]
        public void Login()
        {
            // The login implementation is built with the shared dbOperator. serverId defaults to
            // "0", and the client type comes from bImpl.LgType.
            ISysUser sysUser = new SysUserImpl() { dbOperator = dbOperator };
            response = sysUser.Login(bImpl.Request("LoginAccount", ""), bImpl.Request("Pwd", ""), bImpl.Request("seriesId", ""),
                bImpl.Request("serverId", "0").ToInt32(), bImpl.LgType, null, bImpl.Request("osClinetInfo", ""));
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        [RequestCheck(CheckLogin = false)]
        public void LoginOut()
        {
            // Logout uses a fresh SysUserImpl without a dbOperator, and success is reported
            // without inspecting the result.
            new SysUserImpl().LoginOut();
            response.success = true;
        }
    }
}
