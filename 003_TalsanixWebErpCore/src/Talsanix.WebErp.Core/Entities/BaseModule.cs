/*
 * Wraps one module configuration row, which the DataRow constructor hands to ModuleBase and the
 * getters read back as the inherited _row, and exposes its columns as typed properties for
 * Newtonsoft.Json serialization. Most properties look up a column through DataTableUtil.Get
 * together with a backing field that their setter fills, and several cache the first result in
 * that field. The add, update and delete conditions are converted through PublicUtil, default to
 * "1==1" when empty, and are then evaluated by AddAble, UpdateAble and DeleteAble, which also
 * check OperAble, flag columns and IsReport. Several boolean and integer options return null when
 * off, so that NullValueHandling.Ignore leaves them out of the JSON.
 */
using System;
using System.Data;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// Module settings backed by a DataRow. Getters combine the row lookup with values set in code,
    /// and permission getters derive their answer from several of these settings at once.
    /// </summary>
    [Serializable]
    public class BaseModule : ModuleBase
    {
        /// <summary>
        /// Backing fields, each written by its property's setter and passed into that property's
        /// DataTableUtil.Get call. For the nullable ones that cache, null means the row has not
        /// been read yet.
        /// </summary>
        private string _condKey;
        private bool _selfEdit;
        private string _unionBillCode;
        private string _masterTab;
        private string _masterSql;
        private string _apiDataNode;
        private string _apiSuccNode;
        private string _apiSuccVal;
        private int? _menuType;
        private bool? _isReport;
        private string _addCond;
        private bool? _updateAble;
        private string _updateCond;
        private string _deleteCond;
        private string _applyCond;
        private string _copyCond;
        private bool? _addFlag;
        private bool? _saveFlag;
        private bool? _deleteFlag;
        private bool? _batchDownloadFlag;
        private bool? _searchFlag;
        private bool? _saveApplyFlag;
        private string _saveCaption;
        private string _addCaption;
        private string _modifyCaption;
        private string _applyCaption;
        private string _delCaption;
        private string _printFile;
        private int? _printType;
        private string _printSql;
        private string _printSql2;
        private string _printSql3;
        private int? _leftWidth;
        private int? _topHeight;
        private int? _popupWidth;
        private int? _popupHeight;
        private int? _winWidth;
        private int? _winpHeight;
        private string _operPurview;
        private string _readPurview;
        private string _addModuleId;
        private bool? _closeAfterModify;
        private bool? _closeAfterAdd;
        private bool? _saveAfterNew;
        private bool? _noDetail;
        private int? _scanMode;
        private int? _scanNoRepet;
        private int? _scanUnique;
        private bool? _disMobileTpl;
        private int? _bottomHeight;
        private int? _detailPageAlign;
        private int? _appAutoSave;
        private bool? _multCheck;
        private bool? _refreshAll;
        private bool? _appPrint;
        private int? _appPrintType;
        private int? _scanReadOnly;
        private int? _appFastScan;
        /// <summary>
        /// Plain public fields that are not read from the row. ModuleType starts at 0 and IsBase at
        /// true.
        /// </summary>
        public int ModuleType = 0;

        public bool IsBase = true;
        
        /// <summary>
        /// Backing value for BatchSave. Because it is public, it can be set without going through
        /// the property.
        /// </summary>
        public bool? _batchSave = null;

        public BaseModule() { }
        public BaseModule(DataRow row) : base(row) { }

        /// <summary>
        /// A module with a non-empty UnionBillCode is keyed on the fixed column "billid". Otherwise
        /// the base key field is used.
        /// </summary>
        public override string IdField
        {
            get
            {
                if (string.IsNullOrEmpty(UnionBillCode))
                    return base.IdField;
                return "billid";
            }
            // The setter always writes the base value. So while UnionBillCode is non-empty, a
            // value assigned here is not what the getter returns.
            set { base.IdField = value; }
        }
        public bool IsSpecModule { get; set; }
       
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]  
		public string detailId { get; set; }


        /// <summary>
        /// Kept out of JSON. It returns null rather than an empty string when the condkey lookup
        /// gives nothing.
        /// </summary>
        [JsonIgnore]
        public string CondKey
        {
            get
            {
                var ck = DataTableUtil.Get(_row, "condkey", _condKey, null)?.ToString() ?? "";
                if (!string.IsNullOrEmpty(ck))
                {
                    // A non-empty result is stored in _condKey, which is then passed into the next
                    // lookup.
                    return _condKey = ck;
                }
                return null;
            }
            set { _condKey = value; }
        }
        /// <summary>
        /// PageAble, PageSize and SelectLeaf have no backing field or setter. They are read from
        /// the row on every call and cannot be overridden in code.
        /// </summary>
        public bool PageAble { get { return StructUtil.ToBoolean(DataTableUtil.Get(_row, "pagerflag", true)); } }
        public int PageSize { get { return StructUtil.ToInt32(DataTableUtil.Get(_row, "pagesize", true)); } }
        public int SelectLeaf { get { return StructUtil.ToInt32(DataTableUtil.Get(_row, "selectLeaf", true)); } }
        public bool SelfEdit
        {
            // Inline editing needs all three conditions: saving allowed, updating or adding
            // allowed, and the EditFlag column on (default false). Example: SaveFlag true,
            // UpdateAble false, AddAble true and EditFlag true give true; with EditFlag false, the
            // result is false.
            get
            {
                return SaveAble && (UpdateAble || AddAble) &&
                       StructUtil.ToBoolean(DataTableUtil.Get(_row, "EditFlag", false));
            }
            set { _selfEdit = value; }
        }
        /// <summary>
        /// Alias of the inherited MenuName, serialized under the name Title.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]  
        public string Title
        {
            get { return MenuName; }
            set { MenuName = value; }
        }
        public string UnionBillCode
        {
            // The ?? caches a non-null string in _unionBillCode. A null or non-string result
            // leaves the field null, so the row is looked up again on the next call. IdField
            // depends on this value.
            get { return _unionBillCode ?? (_unionBillCode = DataTableUtil.Get(_row, "UnionBillCode", _unionBillCode) as string); }
            set { _unionBillCode = value; }
        }
        [JsonIgnore]
        public override string MasterTable
        {
            // Overrides the base table name with the TableName column. This and the SQL and api
            // properties below are kept out of JSON.
            get { return DataTableUtil.Get(_row, "TableName", _masterTab, null) as string; }
            set { _masterTab = value; }
        }
        [JsonIgnore]
        public string MasterSql
        {
            // A null lookup becomes an empty string, so callers can test the length without a null
            // check. The three api properties below follow the same rule.
            get { return (DataTableUtil.Get(_row, "TableSQL", _masterSql, null)?.ToString() ?? ""); }
            set { _masterSql = value; }
        }
        [JsonIgnore]
        public string ApiDataNode
        {
            get { return (DataTableUtil.Get(_row, "apiDataNode", _apiDataNode, null)?.ToString() ?? ""); }
            set { _apiDataNode = value; }
        }
        [JsonIgnore]
        public string ApiSuccNode
        {
            get { return  (DataTableUtil.Get(_row, "apiSuccNode", _apiSuccNode, null)?.ToString() ?? ""); }
            set { _apiSuccNode = value; }
        }
        [JsonIgnore]
        public string ApiSuccVal
        {
            get { return (DataTableUtil.Get(_row, "apiSuccVal", _apiSuccVal, null)?.ToString() ?? ""); }
            set { _apiSuccVal = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int MenuType
        {
            // Falls back to 0 when neither the column nor _menuType gives a value.
            get { return StructUtil.ToInt32(DataTableUtil.Get(_row, "MenuType", _menuType, 0)); }
            set { _menuType = value; }
        }
        public bool IsReport
        {
            // When this is true, AddAble, DeleteAble and the computed paths of UpdateAble return
            // false.
            get { return StructUtil.ToBoolean(DataTableUtil.Get(_row, "ReportFlag", _isReport, false));  }
            set { _isReport = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]  
        public string AddCond
        {
            get
            {
                // A non-empty value, whether set in code or cached by an earlier call, is returned
                // without touching the row.
                if (!string.IsNullOrEmpty(_addCond)) return _addCond;
                _addCond = DataTableUtil.Get(_row, "AddCond", _addCond, null) as string;
                // The raw column text goes through SqlToCode first and then through ReqSqlPmsByRow
                // with PmType.获得SQL语句 and no row.
                _addCond = PublicUtil.ReqSqlPmsByRow(null, null, PublicUtil.SqlToCode(_addCond), PmType.获得SQL语句);

                // The default applies only when no "{" remains, since a result containing "{"
                // cannot be empty. That braced text is returned as is, and AddAble skips
                // evaluating it.
                if (_addCond.IndexOf("{", StringComparison.Ordinal) < 0)
                {
                    if (string.IsNullOrEmpty(_addCond))
                    {
                        // The non-empty default is cached like any other result, so later calls
                        // return "1==1" at the first check.
                        _addCond = "1==1";
                    }
                }
                return _addCond;
            }
            set { _addCond = value; }
        }
        public bool UpdateAble
        {
            // Checks run in a fixed order, and the first one that decides returns. After that,
            // SaveFlag must be on, an empty condition leaves IsReport to decide, and a braceless
            // condition is evaluated once.
            get
            {
                // OperAble is inherited. False here wins even over a value set through the setter.
                if (!OperAble) return false;
                // Holds either a value set from outside or the cached result of an earlier
                // evaluation below. Either way, SaveAble is not rechecked on later calls.
                if (_updateAble != null) return _updateAble.Value; 
                if (!SaveAble) return false;
                if (string.IsNullOrEmpty(UpdateCond))
                {
                    return !IsReport;
                }
                // A condition containing "{" is not evaluated here. Only IsReport decides, and
                // nothing is cached, so the next call comes back to this point.
                if (UpdateCond.IndexOf("{", StringComparison.Ordinal) < 0)
                {
                    // Runs the condition once and caches the result combined with !IsReport.
                    // Example: on a non-report module where Eval returns true, _updateAble becomes
                    // true, and later calls stop at the cache check.
                    _updateAble = StructUtil.ToBoolean(JsEngine.Eval(UpdateCond, null)) && !IsReport;
                }
                else
                {
                    return !IsReport;
                }
                return _updateAble != null && _updateAble.Value && !IsReport;
            }
            set { _updateAble = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]  
        public string UpdateCond
        {
            get
            {
                // Same steps as AddCond, applied to the UpdateCond column. UpdateAble later
                // evaluates the result with JsEngine.Eval.
                if (!string.IsNullOrEmpty(_updateCond)) return _updateCond;
                _updateCond = DataTableUtil.Get(_row, "UpdateCond", _updateCond, null) as string;
                _updateCond = PublicUtil.ReqSqlPmsByRow(null, null, PublicUtil.SqlToCode(_updateCond), PmType.获得SQL语句);
               
              
                if (_updateCond.IndexOf("{", StringComparison.Ordinal)<0)
                {

                    if (string.IsNullOrEmpty(_updateCond))
                    {
                        _updateCond = "1==1";
                    }
                }
               
                return _updateCond;
            }
            set { _updateCond = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]  
        public string DeleteCond
        {
            get
            {
                // Same steps as AddCond, applied to the DeleteCond column. DeleteAble evaluates
                // the result with PublicUtil.EvalCond without another SqlToCode pass.
                if (!string.IsNullOrEmpty(_deleteCond)) return _deleteCond;
                _deleteCond = DataTableUtil.Get(_row, "DeleteCond", _deleteCond, null) as string;
                _deleteCond = PublicUtil.ReqSqlPmsByRow(null, null, PublicUtil.SqlToCode(_deleteCond), PmType.获得SQL语句);
                if (_deleteCond.IndexOf("{", StringComparison.Ordinal)<0)
                {
                    if (string.IsNullOrEmpty(_deleteCond))
                    {
                        _deleteCond = "1==1";
                    }
                }
                return _deleteCond;
            }
            set { _deleteCond = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ApplyCond
        {
            // Unlike the three conditions above, ApplyCond and CopyCond are returned straight from
            // the lookup, with no conversion, default or caching.
            get { return DataTableUtil.Get(_row, "ApplyCond", _applyCond, null) as string; }
            set { _applyCond = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CopyCond
        {
            get { return DataTableUtil.Get(_row, "CopyCond", _copyCond, null) as string; }
            set { _copyCond = value; }
        }
        public bool AddAble
        {
            // Requires OperAble and the AddFlag column (default false), then the AddCond check.
            // Nothing is cached, so EvalCond runs on every call. The setter changes only the
            // AddFlag input, not the final answer. SaveAble is not consulted here.
            get
            {
                if (!OperAble) return false;
                var a = StructUtil.ToBoolean(DataTableUtil.Get(_row, "AddFlag", _addFlag, false));

                if (!a) return false;
                if (string.IsNullOrEmpty(AddCond))
                {
                    return !IsReport;
                }
                // A braced condition skips evaluation and keeps the flag value. Otherwise the text
                // goes through SqlToCode again before PublicUtil.EvalCond, with true as its third
                // argument.
                if (AddCond.IndexOf("{", StringComparison.Ordinal)<0)
                {
                    a = StructUtil.ToBoolean(PublicUtil.EvalCond(PublicUtil.SqlToCode(AddCond), null, true));
                }
                return a && !IsReport;
            }
            set { _addFlag = value; }
        }
        public bool SaveAble
        {
            // Defaults to true when nothing is found. It gates SelfEdit and UpdateAble.
            get { return StructUtil.ToBoolean(DataTableUtil.Get(_row, "SaveFlag", _saveFlag, true)); }
            set { _saveFlag = value; }
        }
        public bool DeleteAble
        {
            // Same shape as AddAble, using the DeleteFlag column and DeleteCond, and also
            // re-evaluated on every call.
            get
            {
                if (!OperAble) return false;
                var a = StructUtil.ToBoolean(DataTableUtil.Get(_row, "DeleteFlag", _deleteFlag, false));
                if (!a) return false;
                if (string.IsNullOrEmpty(DeleteCond))
                {
                    return !IsReport;
                }
                if (DeleteCond.IndexOf("{", StringComparison.Ordinal)<0)
                {
                    a = StructUtil.ToBoolean(PublicUtil.EvalCond(DeleteCond, null, true));
                }
                return a && !IsReport;
            }
            set { _deleteFlag = value; }
        }
        public bool BatchDownloadAble
        {
            // Defaults: batch download is off, while search and save-apply are on.
            get { return StructUtil.ToBoolean(DataTableUtil.Get(_row, "BatchDownloadFlag", _batchDownloadFlag, false)); }   
            set { _batchDownloadFlag = value; }
        }
        public bool SearchAble
        {
            get { return StructUtil.ToBoolean(DataTableUtil.Get(_row, "searchable", _searchFlag, true)); }
            set { _searchFlag = value; }
        }
        public bool SaveApplyAble
        {
            get { return StructUtil.ToBoolean(DataTableUtil.Get(_row, "SaveApplyFlag", _saveApplyFlag, true)); }
            set { _saveApplyFlag = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string saveText
        {
            // Optional button captions. A null caption leaves the property out of the JSON,
            // because of NullValueHandling.Ignore.
            get { return DataTableUtil.Get(_row, "saveCaption", _saveCaption, null) as string; }
            set { _saveCaption = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string addText
        {
            get { return DataTableUtil.Get(_row, "addCaption", _addCaption, null) as string; }
            set { _addCaption = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string modifyText
        {
            get { return DataTableUtil.Get(_row, "modifyCaption", _modifyCaption, null) as string; }
            set { _modifyCaption = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string applyText
        {
            get { return DataTableUtil.Get(_row, "applyCaption", _applyCaption, null) as string; }
            set { _applyCaption = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string delText
        {
            get { return DataTableUtil.Get(_row, "delCaption", _delCaption , null) as string; }
            set { _delCaption = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrintFile
        {
            // Print settings. The file name and type are serialized, but the three print queries
            // below are kept out of JSON.
            get { return DataTableUtil.Get(_row, "PrintFile", _printFile, null) as string; }
            set { _printFile = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? PrintType
        {
            // The as int? cast yields null for any result that is not a boxed int, for example a
            // long. The property is then omitted from JSON. All int? layout properties below use
            // the same cast.
            get { return DataTableUtil.Get(_row, "PrintType", _printType, null) as int?; }
            set { _printType = value; }
        }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string PrintSql
        {
            get { return DataTableUtil.Get(_row, "PrintSQL", _printSql, null) as string; }
            set { _printSql = value; }
        }
        [JsonIgnore]
        public string PrintSql2
        {
            get { return DataTableUtil.Get(_row, "PrintSQL2", _printSql2, null) as string; }
            set { _printSql2 = value; }
        }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string PrintSql3
        {
            get { return DataTableUtil.Get(_row, "PrintSQL3", _printSql3, null) as string; }
            set { _printSql3 = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? LeftWidth
        {
            // Layout sizes read with the same int? cast. PopupWidth and PopupHeight read the
            // pWidth and pHeight columns, and WinHeight uses the _winpHeight field.
            get { return DataTableUtil.Get(_row, "LeftWidth", _leftWidth, null) as int?; }
            set { _leftWidth = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? TopHeight
        {
            get { return DataTableUtil.Get(_row, "TopHeight", _topHeight, null) as int?; }
            set { _topHeight = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? PopupWidth
        {
            get { return DataTableUtil.Get(_row, "pWidth", _popupWidth, null) as int?; }
            set { _popupWidth = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? PopupHeight
        {
            get { return DataTableUtil.Get(_row, "pHeight", _popupHeight, null) as int?; }
            set { _popupHeight = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? WinWidth
        {
            get { return DataTableUtil.Get(_row, "winWidth", _winWidth, null) as int?; }
            set { _winWidth = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? WinHeight
        {
            get { return DataTableUtil.Get(_row, "winHeight", _winpHeight, null) as int?; }
            set { _winpHeight = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? OrderId { get;set; }

        /// <summary>
        /// The purview columns are kept out of serialized output.
        /// </summary>
        [JsonIgnore]  
        public string OperPurview
        {
            get { return DataTableUtil.Get(_row, "OperPurview", _operPurview, null) as string; }
            set { _operPurview = value; }
        }

        [JsonIgnore]  
        public string ReadPurview
        {
            get { return DataTableUtil.Get(_row, "ReadPurview", _readPurview, null) as string; }
            set { _readPurview = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AddModuleId
        {
            // Read from the addmodid column.
            get { return DataTableUtil.Get(_row, "addmodid", _addModuleId, null) as string; }
            set { _addModuleId = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? UpdClose
        {
            get
            {
                // The first read stores ToBoolean of the lookup, so later reads skip the row. Only
                // true is returned; false becomes null and is dropped from JSON. Setting false
                // therefore reads back as null, and setting null forces a fresh lookup.
                _closeAfterModify = _closeAfterModify ?? StructUtil.ToBoolean(DataTableUtil.Get(_row, "CloseAfterModify",_closeAfterModify, null));
                return _closeAfterModify == true ? _closeAfterModify : null;
            }
            set { _closeAfterModify = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? AddClose
        {
            get
            {
                // Same cache-and-true-or-null steps as UpdClose, for the closeAfterAdd column.
                _closeAfterAdd = _closeAfterAdd ?? StructUtil.ToBoolean(DataTableUtil.Get(_row, "closeAfterAdd", _closeAfterAdd, null));  
                return _closeAfterAdd == true ? _closeAfterAdd : null;
            }
            set { _closeAfterAdd = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? saveAfterNew
        {
            get
            {
                // Same cache-and-true-or-null steps as UpdClose, for the saveAfterNew column.
                _saveAfterNew = _saveAfterNew ?? StructUtil.ToBoolean(DataTableUtil.Get(_row, "saveAfterNew", _saveAfterNew, null));
                return _saveAfterNew == true ? _saveAfterNew : null;
            }
            set { _saveAfterNew = value; }
        } 
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? NoDetail
        {
            get
            {
                // Same steps as UpdClose, but it reads the disableDetail column.
                _noDetail = _noDetail ?? StructUtil.ToBoolean(DataTableUtil.Get(_row, "disableDetail", _noDetail, null));
                return _noDetail == true ? _noDetail : null;
            }
            set { _noDetail = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? ScanMode
        {
            get
            {
                // Caches ToInt32 of scanMode and maps 0 to null. Example: a stored 2 returns 2,
                // while 0 returns null and is omitted. A value set in code is returned without a
                // lookup.
                _scanMode = _scanMode ?? StructUtil.ToInt32(DataTableUtil.Get(_row, "scanMode", null));
                return _scanMode != 0 ? _scanMode : null;
            }
            set { _scanMode = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? ScanNoRepet
        {
            // Read through the same int? cast as PrintType.
            get { return DataTableUtil.Get(_row, "scanNoRepet", _scanNoRepet, null) as int?; }
            set { _scanNoRepet = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? ScanUnique
        {
            get { return DataTableUtil.Get(_row, "ScanUnique", _scanUnique, null) as int?; }
            set { _scanUnique = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ScanChar
        {
            // Read-only, with no backing field. A null result is omitted from JSON, and ScanFields
            // below behaves the same way.
            get { return DataTableUtil.Get(_row, "scanChar", null) as string; }
        } 
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ScanFields
        {
            get { return DataTableUtil.Get(_row, "scanFields", null) as string; }
        }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool DisMobileTpl
        {
            get
            {
                // Caches the DisMobileCard column after the first read. The cast is safe from null
                // because the ?? always leaves a value.
                _disMobileTpl = _disMobileTpl ?? StructUtil.ToBoolean(DataTableUtil.Get(_row, "DisMobileCard", false));
                return (bool)_disMobileTpl;
            }
            set { _disMobileTpl = value; }
        }

        /// <summary>
        /// 联合字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UnionField
        {
            // Taken from the inherited DetailModule. It is null, and therefore dropped from JSON,
            // when there is no detail module.
            get { return DetailModule == null ? null : DetailModule.UnionField; }
        }
        /// <summary>
        /// 联合父字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UnionParentField
        {
            get { return DetailModule == null ? null : DetailModule.UnionParentField; }
        }
        /// <summary>
        /// 联合下拉的字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LeftUnionField { get; set; }
        /// <summary>
        /// 联合下拉的字段查询Sql
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string LeftUnionFieldSql { get; set; }

        /// <summary>
        /// 左侧列表Grid
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Component Left { get; set; }

        /// <summary>
        /// 主表单
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Component Main { get; set; }

        /// <summary>
        /// 明细
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public dynamic Details { get; set; }
      
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? BottomHeight
        {
            // Same int? cast as the other layout sizes.
            get { return DataTableUtil.Get(_row, "bottomHeight", _bottomHeight, null) as int?; }
            set { _bottomHeight = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? DetailPageAlign
        {
            get { return DataTableUtil.Get(_row, "detailPageAlign", _detailPageAlign, null) as int?; }
            set { _detailPageAlign = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? scanAutoSave
        {
            // Serialized as scanAutoSave but read from the appAutoSave column through
            // _appAutoSave.
            get { return DataTableUtil.Get(_row, "appAutoSave", _appAutoSave, null) as int?; }
            set { _appAutoSave = value; }
        }

        /// <summary>
        /// Json型式的字段集合
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public dynamic MainDataColumns { set; get; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public dynamic AttCfgs { get; set; }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool IsCard { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? MultCheck
        {
            get
            {
                // The first read caches ToBoolean of the MultCheck column and returns null for
                // false. A later read returns the cache at this check, so false then comes back as
                // false rather than null.
                if (_multCheck != null) return _multCheck;
                _multCheck =StructUtil.ToBoolean(DataTableUtil.Get(_row, "MultCheck", null));
                if (!_multCheck.Value) return null;
                return _multCheck;
            }
            set { _multCheck = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? RefreshAll
        {
            get
            {
                // Same first-read and cached behavior as MultCheck, for the RefreshAll column.
                if (_refreshAll != null) return _refreshAll;
                _refreshAll = StructUtil.ToBoolean(DataTableUtil.Get(_row, "RefreshAll", null));
                if (!_refreshAll.Value) return null;
                return _refreshAll;
            }
            set { _refreshAll = value; }
        }
        public bool IsChart { get; set; }
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string MainModifyFields { get; set; } 
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public dynamic ModuleTabs { set; get; }
        public bool? AppPrint
        {
            get
            {
                // Same true-or-null caching as UpdClose. It has no JsonProperty attribute, so a
                // null is written unless the serializer settings drop it.
                _appPrint = _appPrint ?? StructUtil.ToBoolean(DataTableUtil.Get(_row, "appPrint", _appPrint, null));
                return _appPrint == true ? _appPrint : null;
            }
            set { _appPrint = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? appPrintType
        {
            get
            {
                // Not cached: every read converts the lookup with ToInt32 and keeps only positive
                // values. Example: 3 returns 3, while 0 or -1 returns null and the property is
                // omitted.
                var t = StructUtil.ToInt32(DataTableUtil.Get(_row, "appPrintType",_appPrintType , null));
                if (t > 0)
                    return t;
                return null;
            }
            set { _appPrintType = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? scanReadOnly
        {
            get
            {
                // Same positive-only rule as appPrintType, for the scanReadOnly column.
                var t = StructUtil.ToInt32(DataTableUtil.Get(_row, "scanReadOnly", _scanReadOnly, null)); 
                if (t > 0)
                    return t;
                return null;
            }
            set { _scanReadOnly = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? appFastScan
        {
            get
            {
                // Same positive-only rule as appPrintType, for the appFastScan column.
                var t = StructUtil.ToInt32(DataTableUtil.Get(_row, "appFastScan", _appFastScan, null));
                if (t > 0)
                    return t;
                return null;
            }
            set { _appFastScan = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? mrpType { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool BatchSave
        {
            get
            {
                // Not cached. It passes the public _batchSave field with the batchSave lookup and
                // falls back to false.
                var t = StructUtil.ToBoolean(DataTableUtil.Get(_row, "batchSave", _batchSave, false)); 
                return t;
            }
            set { _batchSave = value; }
        }
    }
}
