/*
 * Holds the configuration of a bill (document) module on top of ModuleBase: its tables, SQL, print
 * setup, layout sizes and audit flags. Most properties look up a named column in the module's
 * DataRow through DataTableUtil.Get, passing their backing field and a default, and their setters
 * store into that field. A few properties cache the first result, or let a value that was set win
 * over the row. MasterSql and UpdateCond derive their values, and the Newtonsoft attributes keep
 * SQL and table settings out of serialized JSON and omit null values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 单据模块
    /// </summary>
    public class BillModule : ModuleBase
    {
        /// <summary>
        /// Public field set to 1 for every instance; Json.NET serializes public fields by default,
        /// so it appears in the output alongside the properties.
        /// </summary>
        public int ModuleType = 1;
        public BillModule()
        {            
        }

        /// <summary>
        /// Passes the configuration row to ModuleBase; the getters below look up their columns in
        /// _row.
        /// </summary>
        public BillModule(DataRow row) : base(row)
        {
        }

        private string _detailKey;
        /// <summary>
        /// 明细表与
        /// </summary>        
        [JsonIgnore]
        public string DetailKey
        {
            // The row is read on every access; the setter only changes the backing field handed to
            // DataTableUtil.Get, so the choice between the row value and the field is made there.
            get { return DataTableUtil.Get(_row, "DetailKey", _detailKey, null) as string; }
            set { _detailKey = value; }
        }

        private string _redMenuName;
        /// <summary>
        /// 对应红单的功能名称
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RedMenuName
        {
            // The first non-null result is cached, so later reads skip the row entirely; setting
            // null makes the next read look the row up again.
            get { return _redMenuName ?? (_redMenuName = DataTableUtil.Get(_row, "RedMenuName", _redMenuName) as string); }
            set { _redMenuName = value; }
        }

        /// <summary>
        /// 是否有源单
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? HasSource { get; set; }

        /// <summary>
        /// 表头表头明细
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DataTable SourceTab { get; set; }


        private string _billSourceIds;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BillSourceIds
        {
            // Unlike most getters, this passes null rather than the backing field to
            // DataTableUtil.Get, so a set value is only seen because the ?? returns it first.
            get { return _billSourceIds ?? (_billSourceIds = DataTableUtil.Get(_row, "BillSourceIds", null, null) as string); }
            set { _billSourceIds = value; }
        }

        /// <summary>
        /// 主表主键
        /// </summary>
        public override string IdField
        {
            // Falls back to the menu prefix plus a fixed suffix, e.g. MenuPrefix "po_" gives
            // "po_billdocument_id"; a null prefix concatenates as empty, giving "billdocument_id".
            get { return (base.IdField ?? (MenuPrefix + "billdocument_id")); }
            set { base.IdField = value; }
        }

        private string _masterTab;
        /// <summary>
        /// 主表表名
        /// </summary>
        [JsonIgnore]
        public override string MasterTable
        {
            get { return DataTableUtil.Get(_row, "MasterTable", _masterTab, null) as string; }
            set { _masterTab = value; }
        }

        private string _masterSql;
        /// <summary>
        /// 主表查询SQL
        /// </summary>
        [JsonIgnore]
        public string MasterSql
        {
            get
            {
                // The backing field is overwritten with the raw SQL on each read, while the text
                // with the inserted condition is only returned and never stored, so repeated reads
                // do not insert OtherCond twice.
                _masterSql = DataTableUtil.Get(_row, "MasterSql", _masterSql, null) as string;
                if (!string.IsNullOrEmpty(_masterSql) && !string.IsNullOrEmpty(OtherCond))
                {
                    // The map sends OtherCond to SqlAnalyzer.InsertWhere under the "$other" key;
                    // when either the SQL or OtherCond is empty, the raw SQL comes back unchanged.
                    var condMap = new Dictionary<string, string> { { "$other", OtherCond } };
                    return new Talsanix.Data.ADO.Util.SqlAnalyzer(_masterSql).InsertWhere(condMap);
                }
                return _masterSql;
            }
            set { _masterSql = value; }
        }

        private string _detailTable;
        /// <summary>
        /// 明细主表
        /// </summary>
        [JsonIgnore]
        public string DetailTable
        {
            get { return DataTableUtil.Get(_row, "DetailTable", _detailTable, null) as string; }
            set { _detailTable = value; }
        }

        private string _detailSql;
        /// <summary>
        /// 明细sql
        /// </summary>
        [JsonIgnore]
        public string DetailSql
        {
            // The column name is spelled "DetailSQL"; keep that spelling when renaming the
            // property.
            get { return DataTableUtil.Get(_row, "DetailSQL", _detailSql, null) as string; }
            set { _detailSql = value; }
        }

        private string _scanSql;
        /// <summary>
        /// 扫描sql
        /// </summary>
        [JsonIgnore]
        public string ScanSql
        {
            get { return DataTableUtil.Get(_row, "ScanSql", _scanSql, null) as string; }
            set { _scanSql = value; }
        }

        private int? _leftWidth;
        /// <summary>
        /// 左边宽度
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? LeftWidth
        {
            // The result is cast with as, so a value that is not a boxed int comes back as null.
            get { return DataTableUtil.Get(_row, "LeftWidth", _leftWidth, null) as int?; }
            set { _leftWidth = value; }
        }

        private int? _topHeight;
        /// <summary>
        /// 顶部高度
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? TopHeight
        {
            get { return DataTableUtil.Get(_row, "TopHeight", _topHeight, null) as int?; }
            set { _topHeight = value; }
        }

        private string _updateCond;
        /// <summary>
        /// 编辑条件
        /// </summary>        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UpdateCond
        {
            get
            {
                // Checked before the cache on every read, so a module that is not operable returns
                // the always-false "1<>1" even after a condition was cached; that string is never
                // stored.
                if (!OperAble)
                {
                    return "1<>1";
                }
                // Empty results are replaced by "1==1" further down, so once a condition is
                // stored, the row lookup and conversion do not run again for this instance.
                if (!string.IsNullOrEmpty(_updateCond))
                    return _updateCond;
                _updateCond = DataTableUtil.Get(_row, "UpdateCond", _updateCond, null) as string;
                // The row text goes through SqlToCode first and then through ReqSqlPmsByRow,
                // called with null for its first two arguments, and the result replaces the cached
                // field.
                _updateCond = PublicUtil.ReqSqlPmsByRow(null, null, PublicUtil.SqlToCode(_updateCond));
                // Only a result without "{" can take the fallback; an empty result becomes the
                // always-true "1==1", so an unset condition places no limit on editing.
                if (_updateCond.IndexOf("{", System.StringComparison.Ordinal) < 0)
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

        private string _otherCond;
        /// <summary>
        /// 其他条件
        /// </summary>
        [JsonIgnore]
        public string OtherCond
        {
            // Read fresh on every access; MasterSql reads it on each of its own reads to decide
            // whether to insert a condition.
            get { return DataTableUtil.Get(_row, "OtherCond", _otherCond, null) as string; }
            set { _otherCond = value; }
        }

        private string _printFile;
        /// <summary>
        /// 打印文件
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrintFile
        {
            get { return DataTableUtil.Get(_row, "PrintFile", _printFile, null) as string; }
            set { _printFile = value; }
        }

        private int? _printType;
        /// <summary>
        /// 套打类型(0-无套打 1-消费打印模板 2-微软报表  3-表连接)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? PrintType
        {
            get { return DataTableUtil.Get(_row, "PrintType", _printType, null) as int?; }
            set { _printType = value; }
        }

        private string _printSql;
        /// <summary>
        /// 套打SQL
        /// </summary>
        [JsonIgnore]
        public string PrintSql
        {
            // Like PrintSql2 and PrintSql3 below, this reads an upper-case "SQL" column name that
            // differs from the property name.
            get { return DataTableUtil.Get(_row, "PrintSQL", _printSql, null) as string; }
            set { _printSql = value; }
        }

        private string _printSql2;
        /// <summary>
        /// 明细套打SQL
        /// </summary>
        [JsonIgnore]
        public string PrintSql2
        {
            get { return DataTableUtil.Get(_row, "PrintSQL2", _printSql2, null) as string; }
            set { _printSql2 = value; }
        }

        private string _printSql3;
        /// <summary>
        /// 附件套打SQL
        /// </summary>
        [JsonIgnore]
        public string PrintSql3
        {
            get { return DataTableUtil.Get(_row, "PrintSQL3", _printSql3, null) as string; }
            set { _printSql3 = value; }
        }

        private int? _billFlag;
        /// <summary>
        /// 单据销售配置标志（针对系统单）：1 采购单；2 采购退单；3 销售单；4 销售退单；5 采购订单，6 销售订单
        /// </summary>
        public int BillFlag
        {
            // A set value is returned without touching the row; otherwise "BillFlag" is read with
            // default 0 and converted by ToInt32, with no caching, so each read repeats the
            // lookup.
            get { return _billFlag ?? DataTableUtil.Get(_row, "BillFlag", _billFlag, 0).ToInt32(); }
            set { _billFlag = value; }
        }

        /// <summary>
        /// 单据销售配置标志（针对自定义功能）：0或空 正常单据；1 红字单据
        /// </summary>
        public int RedBill
        {
            // Read-only with no backing field, so only the row's lower-case "redbill" column
            // decides it, defaulting to 0.
            get { return DataTableUtil.Get(_row, "redbill", 0).ToInt32(); }
        }

        private bool? _emptyDetailFlag;
        /// <summary>
        /// 是否允许保存空明细
        /// </summary>
        [JsonIgnore]
        public bool EmptyDetailSaveAble
        {
            // Reads the "EmptyDetailFlag" column, with false as the default, and converts it with
            // ToBoolean.
            get { return DataTableUtil.Get(_row, "EmptyDetailFlag", _emptyDetailFlag, false).ToBoolean(); }
            set { _emptyDetailFlag = value; }
        }

        private string _detailPrefix;
        /// <summary>
        /// 单据明细添加作废字段前缀
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DetailPrefix
        {
            get
            {
                // A non-empty row value is lowercased and stored, e.g. "ZF_" becomes "zf_"; if the
                // row gives nothing, the backing field is returned as it was set, without
                // lowercasing.
                var detailPrefix = DataTableUtil.Get(_row, "detailprefix", _detailPrefix, null) as string;
                if (!string.IsNullOrEmpty(detailPrefix))
                {
                    _detailPrefix = detailPrefix.ToLower(); 
                }
                return _detailPrefix;
            }
            set { _detailPrefix = value; }
        }

        private string _billSeq;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BillSeq
        {
            // Reads the lower-case "billseq" column on every access.
            get { return DataTableUtil.Get(_row, "billseq", _billSeq, null) as string; }
            set { _billSeq = value; }
        }

        private string _typeCode;
        /// <summary>
        /// 功能编码
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TypeCode
        {
            // Reads the "MenuCode" column, not one named after the property.
            get { return DataTableUtil.Get(_row, "MenuCode", _typeCode, null) as string; }
            set { _typeCode = value; }
        }

        private bool? _emptyRow;
        /// <summary>
        /// 是否初始插入空白行 
        /// </summary>
        public bool EmptyRow
        {
            // Same precedence as BillFlag: a set value wins, otherwise "addEmptyRow" is read with
            // default false, without caching.
            get { return _emptyRow ?? DataTableUtil.Get(_row, "addEmptyRow", _emptyRow, false).ToBoolean(); }
            set { _emptyRow = value; }
        }

        public bool CopyAble
        {
            // Read-only alias of the base AddCopyAble, so the value serializes under the name
            // CopyAble.
            get { return AddCopyAble; }
        }

        private string _printCond;
        /// <summary>
        /// 打印条件(空为无条件，如：checked=1)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrintCond
        {
            get { return DataTableUtil.Get(_row, "PrintCond", _printCond, null) as string; }
            set { _printCond = value; }
        }

        /// <summary>
        /// 记录标识
        /// </summary>
        [JsonIgnore]
        public int Rtagid { get; set; }

        private int? _comfirmFlag;
        /// <summary>
        /// 单据状态无审核；1：必须审核；4：已审核（自动生成一级审核);8.必须上传影像附件审核;9.必须下载影像附件审核
        /// </summary>
        [JsonIgnore]
        public int? ComfirmFlag
        {
            // Caches its first non-null result like RedMenuName; the as cast yields null for
            // anything that is not a boxed int.
            get { return _comfirmFlag ?? (_comfirmFlag = DataTableUtil.Get(_row, "ComfirmFlag", _printCond, null) as int?); }
            set { _comfirmFlag = value; }
        }

        /// <summary>
        /// 单据状态(所有功能都有默认值) 0 无审核； 1 需审核 4 已审核（自动生成一级审核； 要求有主管级以上权限才能修改）8 上传影像附件，9 下载影像附件
        /// </summary>
        [JsonIgnore]
        public int AuditFlag { get; set; }

        /// <summary>
        /// 明细表的GUID
        /// </summary>
        [JsonIgnore]
        public string DetailGuid { get; set; }

        private string _popupUnionCode;
        /// <summary>
        /// 需要统一的功能唯一编码
        /// </summary>
        public string PopupUnionCode
        {
            // Read on every access; the setter only feeds the backing field to DataTableUtil.Get.
            get { return DataTableUtil.Get(_row, "PopupUnionCode", _popupUnionCode, null) as string; }
            set { _popupUnionCode = value; }
        }

        /// <summary>
        /// 查询弹出窗体
        /// </summary>
        public DataTable PopupFields { get; set; }

        /// <summary>
        /// 是否需要审核/弃审/完成,存储审核/弃审/完成备注(默认为空值)
        /// </summary>
        [JsonIgnore]
        public string ComfirmRemark { get; set; }

        /// <summary>
        /// 表头表面(包括配置)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<Field> Main { get; set; }

        /// <summary>
        /// 获取明细表头数据
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Detail { get; set; }

        /// <summary>
        /// 审核状态明细表头头
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "details")]
        public IList<Component> AuditDetails { get; set; }
    };
}
