/*
 * Turns module lifecycle hooks into one event call. Each hook in ModuleEventBase builds a
 * ModuleEventPms naming its OperateEvent and wrapping the module, context-menu button, bill state,
 * response or upload path info it was given. It then passes that object to OnEvent, which
 * subclasses override. Each JSON-named property's getter derives a value from whichever source
 * object is present and hands it to GetVal with a key, and its setter writes that same key through
 * SetVal. The source objects are set only by the longest constructor.
 */
using System;
using System.Collections;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Newtonsoft.Json;
namespace Talsanix.WebErp.Core.BLL.Abstract
{
    public class ModuleEventPms : PropertyBase
    {
        /// <summary>
        /// Every constructor chains here, so each instance gets a new GUID as Id; the private
        /// setter keeps it fixed.
        /// </summary>
        public ModuleEventPms()
        {
            Id = System.Guid.NewGuid().ToString();
        }
        public ModuleEventPms(OperateEvent ev, ActionType aType)
            : this()
        {
            OperEvent = ev;
            if (aType != ActionType.None) AcType = aType;//审核事件不给类型, 由 AuditDirection 得出
        }
        /// <summary>
        /// This is the only constructor that stores source objects. The optional ones default to
        /// null, and each hook below passes only those relevant to its event.
        /// </summary>
        public ModuleEventPms(OperateEvent ev, ActionType aType, ModuleBase module, SysPoPupMenuBtn btn = null, BillStateEn stateEn = null, BaseResponse response = null, FileUtil.PathInfo fInfo = null)
            : this(ev, aType)
        {
            this.module = module;
            this.btn = btn;
            this.stateEn = stateEn;
            this.response = response;
            this.fInfo = fInfo;
        }
        public string loginid { get; set; }
        public string loginname { get; set; }

        [JsonProperty("id")]
        public string Id
        {
            get; private set;
        }
        [JsonProperty("operevent")]
        public OperateEvent OperEvent { get; set; }
        /// <summary>
        /// The derived value maps the audit direction letter case-insensitively: Q gives
        /// AuditClose, R AuditBack, F Audit, C AuditPress, P AuditPause, Z AuditForward and J
        /// AuditHand. Any other letter, empty or null gives None. Example: a bill state Direction
        /// of "r" derives AuditBack.
        /// </summary>
        [JsonProperty("actype")]
        public ActionType AcType { get
            {
                ActionType _acType = ActionType.None ;
                if (!String.IsNullOrEmpty(AuditDirection))
                {
                    switch (AuditDirection.ToUpper())
                    {
                        case "Q":
                            _acType = ActionType.AuditClose;
                            break;
                        case "R":
                            _acType = ActionType.AuditBack;
                            break;
                        case "F":
                            _acType = ActionType.Audit;
                            break;
                        case "C":
                            _acType = ActionType.AuditPress;
                            break;
                        case "P":
                            _acType = ActionType.AuditPause;
                            break;
                        case "Z":
                            _acType = ActionType.AuditForward;
                            break;
                        case "J":
                            _acType = ActionType.AuditHand;
                            break;
                    }
                }
                // The GetVal result goes through ToString and Enum.TryParse, so either an
                // ActionType or its name comes back as ActionType. If parsing fails, TryParse
                // leaves the default ActionType value.
                Enum.TryParse<ActionType>(GetVal("_acType", _acType).ToString(), out _acType);
                return _acType;
            } set {
                SetVal("_acType", value);
            } }
        /// <summary>
        /// The derived value is true when no response was given, otherwise response.success.
        /// ToBoolean converts what GetVal returns.
        /// </summary>
        public Boolean ActionSuccess {
            get
            {
                return GetVal("_actionSuccess", response==null || response.success).ToBoolean();
            }
            set
            {
                SetVal("_actionSuccess", value);
            }
        }

        /// <summary>
        /// Derived from the module first, then the button, then the upload info; null when all
        /// three are absent.
        /// </summary>
        [JsonProperty("moduleid")]
        public String ModuleId
        {
            get
            {
                return GetVal("_moduleId", module == null ? ((btn == null) ? (fInfo == null ? null : fInfo.ModuleId) : btn.ModuleId) : module.ModuleId) as String;
            }
            set
            {
                SetVal("_moduleId", value);
            }
        }

        /// <summary>
        /// Only a module supplies this; button and upload events derive null.
        /// </summary>
        [JsonProperty("identityid")]
        public String IdentityId
        {
            get
            {
                return GetVal("_identityId", module == null ? null : module.IdentityId) as String;
            }
            set
            {
                SetVal("_identityId", value);
            }
        }

        /// <summary>
        /// Same precedence as ModuleId: module, then button, then upload info.
        /// </summary>
        [JsonProperty("idvalue")]

        public String IdValue
        {
            get
            {
                return GetVal("_idValue", module == null ? ((btn == null) ? (fInfo == null ? null : fInfo.IdValue) : btn.IdValue) : module.IdValue) as String;
            }
            set
            {
                SetVal("_idValue", value);
            }
        }
        /// <summary>
        /// Private and read-only; it derives only from the module's LeftRecord and is merged into
        /// MasterData below.
        /// </summary>
        Hashtable LeftRecord
        {
            get
            {
                return GetVal("_leftRecord", module == null ? null : module.LeftRecord) as Hashtable;
            }
        }
        /// <summary>
        /// The base table comes from module.MasterData, else the button's Record, else the upload
        /// info's Datas.
        /// </summary>
        [JsonProperty("masterdata")]
        public Hashtable MasterData
        {
            get
            {
                Hashtable ht = GetVal("_masterData", module == null ? ((btn == null) ? (fInfo == null ? null : fInfo.Datas) : btn.Record) : module.MasterData) as Hashtable;
                // With no base table, the left record is returned as is, which may also be null.
                if (ht == null) return LeftRecord;
                if (LeftRecord != null)
                {
                    // Fills in only keys the base table lacks, writing into the Hashtable GetVal
                    // returned rather than a copy. Base {a:1} with left {a:2, b:3} gives {a:1,
                    // b:3}.
                    foreach(DictionaryEntry de in LeftRecord)
                    {
                        if (!ht.ContainsKey(de.Key))
                            ht[de.Key] = de.Value;
                    }
                }
                return ht;

            }
            set
            {
                SetVal("_masterData", value);
            }
        }
        /// <summary>
        /// Detail rows derive only from a module.
        /// </summary>
        [JsonProperty("detaildata")]
        public ArrayList DetailData
        {
            get
            {
                return GetVal("_detailData", module == null ? null : module.DetailData) as ArrayList;
            }
            set
            {
                SetVal("_detailData", value);
            }
        }
        /// <summary>
        /// The button's MenuBtnId, or 0 with no button; ToInt32 converts the GetVal result.
        /// </summary>
        [JsonProperty("contextmenuid")]
        public int ContextMenuId
        {
            get
            {
                return GetVal("_contextMenuId", (btn == null ? 0 : btn.MenuBtnId)).ToInt32();
            }
            set
            {
                SetVal("_contextMenuId", value);
            }
        }
        /// <summary>
        /// ContextMenuPar1 through ContextMenuPar10 each mirror the button's dllpar field of the
        /// same number, and derive null when no button was given.
        /// </summary>
        [JsonProperty("contextmenupar1")]
        public String ContextMenuPar1
        {
            get
            {
                return GetVal("_contextMenuPar1", (btn == null ? null : btn.dllpar1)) as String;
            }
            set
            {
                SetVal("_contextMenuPar1", value);
            }
        }
        [JsonProperty("contextmenupar2")]
        public String ContextMenuPar2
        {
            get
            {
                return GetVal("_contextMenuPar2", (btn == null ? null : btn.dllpar2)) as String;
            }
            set
            {
                SetVal("_contextMenuPar2", value);
            }
        }
        [JsonProperty("contextmenupar3")]
        public String ContextMenuPar3
        {
            get
            {
                return GetVal("_contextMenuPar3", (btn == null ? null : btn.dllpar3)) as String;
            }
            set
            {
                SetVal("_contextMenuPar3", value);
            }
        }
        [JsonProperty("contextmenupar4")]
        public String ContextMenuPar4
        {
            get
            {
                return GetVal("_contextMenuPar4", (btn == null ? null : btn.dllpar4)) as String;
            }
            set
            {
                SetVal("_contextMenuPar4", value);
            }
        }
        [JsonProperty("contextmenupar5")]
        public String ContextMenuPar5
        {
            get
            {
                return GetVal("_contextMenuPar5", (btn == null ? null : btn.dllpar5)) as String;
            }
            set
            {
                SetVal("_contextMenuPar5", value);
            }
        }
        [JsonProperty("contextmenupar6")]
        public String ContextMenuPar6
        {
            get
            {
                return GetVal("_contextMenuPar6", (btn == null ? null : btn.dllpar6)) as String;
            }
            set
            {
                SetVal("_contextMenuPar6", value);
            }
        }
        [JsonProperty("contextmenupar7")]
        public String ContextMenuPar7
        {
            get
            {
                return GetVal("_contextMenuPar7", (btn == null ? null : btn.dllpar7)) as String;
            }
            set
            {
                SetVal("_contextMenuPar7", value);
            }
        }
        [JsonProperty("contextmenupar8")]
        public String ContextMenuPar8
        {
            get
            {
                return GetVal("_contextMenuPar8", (btn == null ? null : btn.dllpar8)) as String;
            }
            set
            {
                SetVal("_contextMenuPar8", value);
            }
        }
        [JsonProperty("contextmenupar9")]
        public String ContextMenuPar9
        {
            get
            {
                return GetVal("_contextMenuPar9", (btn == null ? null : btn.dllpar9)) as String;
            }
            set
            {
                SetVal("_contextMenuPar9", value);
            }
        }
        [JsonProperty("contextmenupar10")]
        public String ContextMenuPar10
        {
            get
            {
                return GetVal("_contextMenuPar10", (btn == null ? null : btn.dllpar10)) as String;
            }
            set
            {
                SetVal("_contextMenuPar10", value);
            }
        }
        /// <summary>
        /// The bill state's Direction letter. AcType reads this property, so setting it also
        /// changes the audit action that AcType derives.
        /// </summary>
        [JsonProperty("auditdirection")]
        public String AuditDirection
        {
            get
            {
                return GetVal("_auditDirection", (stateEn == null ? null : stateEn.Direction)) as String;
            }
            set
            {
                SetVal("_auditDirection", value);
            }
        }

        /// <summary>
        /// Source objects, assigned only by the longest constructor; they stay null for the other
        /// constructors.
        /// </summary>
        SysPoPupMenuBtn btn = null;
        BillStateEn stateEn = null;
        BaseResponse response = null;
        FileUtil.PathInfo fInfo = null;
        public ModuleBase module;

    }

    /// <summary>
    /// Every hook builds its parameters and calls OnEvent. A subclass can override OnEvent alone
    /// and branch on OperEvent, or override an individual virtual hook, which then skips the
    /// OnEvent call unless it calls base.
    /// </summary>
    public abstract class ModuleEventBase : ModuleImpl, IModuleEvent
    {
        /// <summary>
        /// The load hook passes only the module, so ActionSuccess derives true.
        /// </summary>
        public virtual void BeforeModuleDataLoad(ModuleBase module)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeModuleDataLoad, ActionType.Load, module));
        }
        /// <summary>
        /// Data, delete and state hooks pass the caller's action type and response. ActionSuccess
        /// then reflects response.success.
        /// </summary>
        public virtual void BeforeModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeModuleDataChange, aType, module, null, null, response));
        }
        public virtual void AfterModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.AfterModuleDataChange, aType, module, null, null, response));
        }
        public virtual void BeforeModuleDataDelete(ModuleBase module, ActionType aType, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeModuleDataDelete, aType, module, null, null, response));
        }
        public virtual void AfterModuleDataDelete(ModuleBase module, ActionType aType, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.AfterModuleDataDelete, aType, module, null, null, response));
        }
        public virtual void BeforeModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeModuleStateChange, aType, module, null, null, response));
        }
        public virtual void AfterModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.AfterModuleStateChange, aType, module, null, null, response));
        }
        /// <summary>
        /// Audit hooks pass ActionType.None, leaving AcType to derive from the Direction of
        /// stateEn.
        /// </summary>
        public virtual void BeforeModuleAuditStateChange(ModuleBase module, Entities.BillStateEn stateEn, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeModuleAuditStateChange, ActionType.None, module, null, stateEn, response));
        }
        public virtual void AfterModuleAuditStateChange(ModuleBase module, Entities.BillStateEn stateEn, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.AfterModuleAuditStateChange, ActionType.None, module, null, stateEn, response));
        }
        /// <summary>
        /// Context-menu hooks pass no module, so ModuleId, IdValue and MasterData come from the
        /// button.
        /// </summary>
        public virtual void BeforeModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeModuleContextMenu, ActionType.None, null, btn, null, response));
        }
        public virtual void AfterModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.AfterModuleContextMenu, ActionType.None, null, btn, null, response));
        }
        /// <summary>
        /// Upload hooks are not virtual. The path info becomes fInfo, the last fallback for
        /// ModuleId, IdValue and MasterData.
        /// </summary>
        public void BeforeUploadFile(FileUtil.PathInfo info, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.BeforeUploadFile, ActionType.None, null, null, null, response, info));
        }
        public void AfterUploadFile(FileUtil.PathInfo info, BaseResponse response)
        {
            OnEvent(new ModuleEventPms(OperateEvent.AfterUploadFile, ActionType.None, null, null, null, response, info));
        }
        /// <summary>
        /// No response is passed, so ActionSuccess derives true.
        /// </summary>
        public void OnModuleDetail(ModuleBase module)
        {
            OnEvent(new ModuleEventPms(OperateEvent.OnModuleDetail, ActionType.None, module));
        }

        /// <summary>
        /// Empty application start and end handlers for subclasses to override.
        /// </summary>
        public virtual void App_Start(Object sender, EventArgs e)
        {
        }
        public virtual void App_End(Object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Receives the ModuleEventPms built by each hook, typed as Object; the base version does
        /// nothing.
        /// </summary>
        public virtual void OnEvent(Object pms)
        {
        }
    }
}
