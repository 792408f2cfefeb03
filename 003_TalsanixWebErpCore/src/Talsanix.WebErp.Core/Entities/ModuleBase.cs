/*
 * Exposes a module's configuration, read from a database row held by the base Module, as typed
 * properties, and adds a detail-bill module keyed on "id". Each ModuleBase getter reads its column
 * through DataTableUtil.Get, passing a settable backing field and a fallback value. Many nullable
 * getters turn false, empty or non-positive values into null, so Newtonsoft's
 * NullValueHandling.Ignore leaves them out of the serialized JSON. Properties marked JsonIgnore,
 * such as the task, count and rollback SQL text, are for server-side use only. A few getters cache
 * their result in the backing field, so later changes to the row are not seen by them.
 */
using System;
using System.Data;
using System.Collections;
using Talsanix.Data.ADO;
using Talsanix.Web.Core.Util;
using System.Data.Common;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    public class ModuleBase : Module
    {
        /// <summary>
        /// Master switch for import and export: when false, ImportAble and ExportAble return false
        /// whatever the row or their own setters say.
        /// </summary>
        public bool OperAble = true;
        [JsonIgnore]
        public bool CondSelect = true;

        public ModuleBase()
        {}

        public ModuleBase(DataRow row) : base(row)
        {}

        private bool? _applyFlag;
        public bool ApplyAble
        {
            get
            {
                // Reads SaveApplyFlag, passing true as the fallback and the setter's value as the
                // backing field.
                return DataTableUtil.Get(_row, "SaveApplyFlag", _applyFlag, true).ToBoolean();
            }
            set { _applyFlag = value; }
        }

        private bool? _backSelected;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? BackSelected
        {
            get
            {
                _backSelected = DataTableUtil.Get(_row, "BackSelected", _backSelected, null).ToBoolean();
                // Only true is returned; false becomes null, so the property is left out of the
                // JSON instead of being sent as false.
                return _backSelected.Value ? _backSelected : null;
            }
            set { _backSelected = value; }
        }

        private bool? _muitlAudit;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? MuitlAudit
        {
            get
            {
                _muitlAudit = DataTableUtil.Get(_row, "MuitlAudit", _muitlAudit, null).ToBoolean();
                // As with BackSelected, false maps to null so that only a true flag is serialized.
                return _muitlAudit.Value ? _muitlAudit : null;
            }
            set { _muitlAudit = value; }
        }

        private bool? _NoFastAudit;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? NoFastAudit
        {
            get
            {
                // The property name differs from its column: NoFastAudit reads the disAppFastAudit
                // column.
                _NoFastAudit = DataTableUtil.Get(_row, "disAppFastAudit", _NoFastAudit, null).ToBoolean();
                return _NoFastAudit.Value ? _NoFastAudit : null;
            }
            set { _NoFastAudit = value; }
        }

        private string _taskSql;
        [JsonIgnore]
        //支持附加条件 与 候补日期,需递进查询的情况
        public string TaskSql
        {
            get
            {
                return DataTableUtil.Get(_row, "taskSql", _taskSql, null) as string;
            }
            set { _taskSql = value; }
        }

        private string _countSql;
        [JsonIgnore]
        public string CountSql
        {
            get
            {
                return DataTableUtil.Get(_row, "countSql", _countSql, null) as string;
            }
            set { _countSql = value; }
        }
        /// <summary>
        /// Callers can use this to decide whether a count query is run; any non-empty CountSql,
        /// even whitespace, makes it true.
        /// </summary>
        public bool NeedCount { get { return !string.IsNullOrEmpty(CountSql); } }

        private string _overBackCond;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string OverBackCond
        {
            get
            {
                return DataTableUtil.Get(_row, "OverBackCond", _overBackCond, null) as string;
            }
            set { _overBackCond = value; }
        }

        private string _attatchModifyCond;
        [JsonIgnore]
        public string AttatchModifyCond
        {
            get
            {
                return DataTableUtil.Get(_row, "attatchModifyCond", _attatchModifyCond, null) as string;
            }
            set { _attatchModifyCond = value; }
        }

        private string _overBackSql;
        [JsonIgnore]
        public string OverBackSql
        {
            get
            {
                return DataTableUtil.Get(_row, "OverBackSql", _overBackSql, null) as string;
            }
            set { _overBackSql = value; }
        }
        private string _overBackKey;
        [JsonIgnore]
        public string OverBackKey
        {
            get
            {
                // Appending "" turns a null result into an empty string, so callers always receive
                // a string.
                return (DataTableUtil.Get(_row, "OverBackKey", _overBackKey, null) + "") ?? "";
            }
            set { _overBackKey = value; }
        }

        private string _overBackOper;
        [JsonIgnore]
        public string OverBackOper
        {
            get
            {
                return DataTableUtil.Get(_row, "OverBackOper", _overBackOper) as string;
            }
            set { _overBackOper = value; }
        }

        private bool? _importFlag;
        public bool ImportAble
        {
            get
            {
                if (!OperAble) return false;
                // A value set through the setter wins over the row column, because of the
                // null-coalescing operator.
                return _importFlag ?? DataTableUtil.Get(_row, "ImportFlag", _importFlag, true).ToBoolean();
            }
            set { _importFlag = value; }
        }

        private string _importCond;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ImportCond 
        {
            get { return DataTableUtil.Get(_row, "ImportCond", _importCond, null) as string; }
            set { _importCond = value; }
        }

        private string _exportCond;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExportCond
        {
            get {return DataTableUtil.Get(_row, "ExportCond", _exportCond, null) as string;}
            set { _exportCond = value; }
        }

        private bool? _exportFlag;
        public bool ExportAble
        {
            get
            {
                if (!OperAble) return false;
                // On a second read, the value cached at the end of the previous read is used here,
                // so ExportCond is evaluated only once per instance.
                var eb = _exportFlag ?? DataTableUtil.Get(_row, "ExportFlag", _exportFlag, true).ToBoolean();
                if (!eb) return false;
                // ExportCond is trimmed only for the emptiness test; the untrimmed text is what
                // gets searched and evaluated below.
                var expCond = (ExportCond ?? "").Trim();
                // 无条件，直接返回 true
                if (string.IsNullOrEmpty(expCond)) return eb;

                // Conditions containing "{" are not evaluated here, and eb stays true; other
                // conditions are converted by PublicUtil.SqlToCode and evaluated by
                // PublicUtil.EvalCond with a true fallback.
                if (ExportCond.IndexOf("{", StringComparison.Ordinal) < 0)
                {
                    eb = PublicUtil.EvalCond(PublicUtil.SqlToCode(ExportCond), null, true).ToBoolean();
                }
                // Caching the outcome means that after a condition evaluates to false, later reads
                // return false at the check on eb without evaluating again.
                _exportFlag = eb;
                return _exportFlag ?? true;
            }
            set { _exportFlag = value; }
        }

        [JsonIgnore]
        public string ModuleName
        {
            //{"xtype": "rptsumvisits_box", "dllfilename": "rptsumvisits_box.dll"}
            get {
                bool existsClientOjbFunc;
                // The dllfilename column is converted with mode 1, and the out flag reporting a
                // client object function is discarded.
                return SystemMenu.ConvertToModuleName(DataTableUtil.Get(_row, "dllfilename", _overBackOper) as string, 1, out existsClientOjbFunc);
            }
        }

        [JsonIgnore]
        public string AddDllName
        {
            get
            {
                // Returns the raw adddllname text; AddXtype below returns the same column trimmed
                // and converted.
                return DataTableUtil.Get(_row, "adddllname", null) as string;
            }
        }

        private string _addXtype;
        public string AddXtype
        {
            get
            {
                // The result is cached only when it is non-empty; an empty or missing column is
                // read again on every call.
                if (string.IsNullOrEmpty(_addXtype))
                {
                    _addXtype = DataTableUtil.Get(_row, "adddllname", null) as string;
                    if (!string.IsNullOrEmpty(_addXtype))
                    {
                        _addXtype = _addXtype.Trim();
                        bool dmp;
                        // Mode 0 is used here, where ModuleName uses mode 1 for the dllfilename
                        // column.
                        _addXtype = SystemMenu.ConvertToModuleName(_addXtype, 0, out dmp);
                    }

                    return _addXtype;
                }

                return _addXtype;
            }
        }

        [JsonIgnore]
        public string ContextMenuId { get; set; }

        [JsonIgnore]
        public SysPoPupMenuBtn PopBtn { get; set; }

        /// <summary>
        /// Set by callers rather than read from the row; omitted from JSON while null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? BillType { get; set; }

        private string _dirId;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DirId
        {
            get { return DataTableUtil.Get(_row, "dirid", _dirId, null) as string; }
            set { _dirId = value; }
        }
        
        private int? _editType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? EditType
        {
            get { return DataTableUtil.Get(_row, "editType", _editType) as int?; }
            set { _editType = value; }
        }

        private bool? _cellTplflag;
        /// <summary>
        /// 是否使用 模板化的格式
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? CellTplflag
        {
            get
            {
                // Any true value yields true; anything else yields null, so the flag appears in
                // JSON only when set.
                bool noFastAudit = DataTableUtil.Get(_row, "cellTplflag", _cellTplflag).ToBoolean();
                if (noFastAudit)
                    return true;
                return null;
            }
            set { _cellTplflag = value; }
        }

        private bool? _cardTplflag;
        /// <summary>
        /// 表单是否使用 模板化的格式
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? WebCardTpl
        {
            get
            {
                // Reads the WebCardflag column; like CellTplflag, false is reported as null so it
                // drops out of the JSON.
                var noFastAudit = DataTableUtil.Get(_row, "WebCardflag", _cardTplflag).ToBoolean();
                if (noFastAudit)
                    return true;
                return null;
            }
            set { _cardTplflag = value; }
        }

        private string _speciesNo;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FileSpeciesNo
        {
            // The "" concatenation guarantees a non-null string, so an absent species number
            // serializes as "" rather than being omitted.
            get { return (DataTableUtil.Get(_row, "FileSpeciesNo", _speciesNo, null) + "") ?? "" ; }
            set { _speciesNo = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? AttcViewType { get; set; }

        private string _ftype;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FType
        {
            get
            {
                // The first read caches the column text in _ftype, an empty string included, so
                // the row is read at most once unless the setter assigns null.
                _ftype = _ftype ?? ((DataTableUtil.Get(_row, "ftype", "")) + "") ?? "";
                // An empty type is reported as null so NullValueHandling.Ignore omits it.
                if (string.IsNullOrEmpty(_ftype))
                    return null;
                return _ftype;
            }
            set { _ftype = value; }
        }

        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string CusAddTpl { get; set; }

        private string _addHint;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AddHint
        {
            // As with FileSpeciesNo, a missing hint becomes "" and is therefore still written to
            // the JSON.
            get { return ( DataTableUtil.Get(_row, "addhint",_addHint,null) +"") ?? ""; }
            set { _addHint = value; }
        }

        private int? _rowHeight;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? RowHeight
        {
            get
            {// 表格行 高度
                // Zero counts as unset, so a stored 0 causes the row to be read again on each
                // call.
                if (!_rowHeight.HasValue || _rowHeight == 0)
                {
                    var v = DataTableUtil.Get(_row, "rowHeight", _rowHeight, null);
                    // A null column returns null without caching, leaving the field unset for the
                    // next read.
                    if (v == null) return null;
                    _rowHeight = v.ToInt32();
                }
                return _rowHeight;
            }
            set { _rowHeight = value; }
        }

        private int? _refreshInterval;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 刷新间隔 ( 单位秒, -1 则不刷新)
        /// </summary>
        public int? RefreshInterval
        {
            get
            {
                // The value is not cached for reuse: each read goes back to the row and then
                // overwrites _refreshInterval.
                var v = DataTableUtil.Get(_row, "RefreshInterval", _refreshInterval, null);
                if (v == null) return null;
                _refreshInterval = v.ToInt32();
                // Only positive intervals are returned; for example 30 gives 30, while 0 or -1
                // give null and the property is omitted, meaning no refresh.
                return _refreshInterval.HasValue && _refreshInterval.Value > 0 ? _refreshInterval : null;
            }
            set { _refreshInterval = value; }
        }

        private int? _attcLeafOnly;
        /// <summary>
        /// 是否 仅叶子节点 可拖拽附件
        /// </summary>
        public int AttcLeafOnly
        {
            // The assignment inside the expression caches the converted bmpSpecIsMJ value, so
            // later reads skip the row lookup.
            get { return _attcLeafOnly ?? (_attcLeafOnly = DataTableUtil.Get(_row, "bmpSpecIsMJ", true).ToInt32()).Value; }
            set { _attcLeafOnly = value; }
        }

        private int? _accInfoWidth;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? AccInfow
        {
            // A column that is not already an int gives null through the "as" cast and is omitted
            // from the JSON.
            get { return DataTableUtil.Get(_row, "attInfow", _accInfoWidth, null) as int?; }
            set { _accInfoWidth = value; }
        }

        public bool defaultSearch
        {
            get
            {
                // Has no setter, so the value always comes from the defaultSearch column.
                return DataTableUtil.Get(_row, "defaultSearch", true).ToBoolean();
            }
        }

        [JsonIgnore]
        public Hashtable MasterData { get; set; }

        [JsonIgnore]
        public ArrayList DetailData { get; set; }

        [JsonIgnore]
        /// <summary>
        /// 是否使用v2 新版本
        /// </summary>
        public bool NewVer
        {
            // Read-only: the value comes from the newver column, with false passed as the
            // fallback.
            get { return DataTableUtil.Get(_row, "newver", false).ToBoolean(); }
        }

        [JsonIgnore]
        /// <summary>
        /// 是否使用v2 新版本
        /// </summary>
        public bool NewWFVer
        {
            // Same pattern as NewVer, but for the newwfver column.
            get { return DataTableUtil.Get(_row, "newwfver", false).ToBoolean(); }
        }

        [JsonIgnore]
        public string AttcField1
        {
            // Concatenating "" means each AttcField property returns a string, never null.
            get { return DataTableUtil.Get(_row, "attcfield1", false) + ""; }
        }

        [JsonIgnore]
        public string AttcField2
        {
            get { return DataTableUtil.Get(_row, "attcfield2", false) + ""; }
        }

        [JsonIgnore]
        public string AttcField3
        {
            get { return DataTableUtil.Get(_row, "attcfield3", false) + ""; }
        }

        private bool? _addCopyFlag;
        public bool AddCopyAble
        {
            get
            {
                // Reads the addCopy column with true as the fallback and the setter's value as the
                // backing field.
                return DataTableUtil.Get(_row, "addCopy", _addCopyFlag, true).ToBoolean();
            }
            set { _addCopyFlag = value; }
        }

        private string _desp;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string desp
        {
            get
            {
                    // A missing description becomes "", which is still serialized because it is
                    // not null.
                    return (DataTableUtil.Get(_row, "desp", _desp, null) + "") ?? "";
            }
            set { _desp = value; }
        }

        private string _noDataMsg;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string noDataMsg
        {
            get
            {
                return (DataTableUtil.Get(_row, "noDataMsg", _noDataMsg, null) + "") ?? "";
            }
            set { _noDataMsg = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StepApplyText { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StepBackText { get; set; }

        /// <summary>
        /// An untyped menu object assigned by callers and serialized as-is when present.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object rightMenus { get; set; }

        private string _bmpSourceType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string bmpSourceType
        {
            get
            {
                // Same caching as FType: the first read stores the column text, and an empty
                // result is reported as null.
                _bmpSourceType = _bmpSourceType ?? ((DataTableUtil.Get(_row, "bmpsourcetype", "")) + "") ?? "";
                if (string.IsNullOrEmpty(_bmpSourceType))
                    return null;
                return _bmpSourceType;
            }
            set { _bmpSourceType = value; }
        }
    }

    /// <summary>
    /// A module for bill detail rows that keeps the base Module behaviour but fixes the identifying
    /// field.
    /// </summary>
    public class BillDetailModule : Module //模块
    {
        public BillDetailModule()
        {}

        public BillDetailModule(DataRow row)
            : base(row)
        {
        }

        public override string IdField
        {
            get
            {
                // The key column is always "id", regardless of the module's row data.
                return "id";
            }
        }
    }
}
