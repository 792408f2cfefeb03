/*
 * Describes UI components that Json.NET serializes into a client-side component tree, leaving out
 * layout values that are unset. Component holds layout fields and a child list, creates its
 * utility and database operator on first use, and orders components by position on screen.
 * RowComponent wraps a DataRow. Button reads most of its properties from that row on first access
 * and caches string results in backing fields, so a value set explicitly wins over the row.
 * SysPoPupMenuBtn turns dllname or action into a lowercase key, and that key decides which dllpar
 * slot supplies module id, server id, record id, union fields and popup parameters.
 * ChartContainer, Panel and Column set their default xtype and add a few serialized fields.
 */
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.WebErp.Core.BLL.Interface;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.Entities.Control
{
    /// <summary>
    /// Base of the component hierarchy. util and dbOperator are created lazily, so assigning util
    /// before the first read of dbOperator makes the operator come from that util.
    /// </summary>
    public class Component:Base
    {
        public Component()
        {

        }

        /// <summary>
        /// Stays null until util is first read or assigned.
        /// </summary>
        private IPublicUtil _util;
        /// <summary>
        /// Kept out of the JSON. The getter creates a PublicUtilImpl on first read if none was
        /// assigned, so reads never see null. Assigning null just makes the next read create a new
        /// default.
        /// </summary>
        [JsonIgnore]
        protected internal IPublicUtil util
        {
            get
            {
                return this._util ?? (_util = new BLL.Impl.PublicUtilImpl());
            }
            set
            {
                _util = value;
            }
        }
        private AdsOperater _dbOperator;
        [JsonIgnore]
        protected AdsOperater dbOperator
        {
            get
            {
                // Because util always yields an instance, the operator comes from
                // util.GetOperater() on first read and is then cached. Replacing util later does
                // not change a cached operator unless dbOperator is assigned again.
                return (this._dbOperator ?? (_dbOperator = (util != null ? util.GetOperater() : new DbTemplate())));
            }
            set
            {
                _dbOperator = value;
            }
        }
        /// <summary>
        /// With NullValueHandling.Ignore, a property left null is omitted from the output, so only
        /// layout values that were actually assigned reach the client.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual int? width { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual int? height { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual bool? hidden { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual bool? disabled { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual int? top { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual int? left { get; set; }
        /// <summary>
        /// Null until the first Add, so leaf components emit no items key at all.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual IList<Component> items { get; set; }
        /// <summary>
        ///默认数据带入
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object defaults { get; set; }
        /// <summary>
        /// Creates the list on first use. There is no duplicate check, so adding the same component
        /// twice puts it in the list twice.
        /// </summary>
        public void Add(Component com)
        {
            if (items == null)
            {
                items = new List<Component>();
            }
            items.Add(com);
        }

        #region 比较大小
        /// <summary>
        /// "Greater" means earlier in reading order. left is greater if its top is more than 5
        /// units above right's, or if the tops are within ±5 and left lies further left. Example:
        /// tops 100 and 103 with lefts 10 and 50 fail the first test (100 &lt; 98 is false) but
        /// pass the second, giving true. A null top or left makes every lifted comparison false, so
        /// the result is false.
        /// </summary>
        public static bool operator >(Component left, Component right)
        {
            if (left.top < right.top - 5) return true;
            else if (left.top >= right.top - 5 && left.top <= right.top + 5 && left.left < right.left) return true;
            else return false;
        }
        /// <summary>
        /// Defined as the negation of &gt;, so any pair where &gt; is false counts as &lt;. That
        /// includes two components at the same position and components with null tops.
        /// </summary>
        public static bool operator <(Component left, Component right)
        {
            return !(left > right);
        }
        #endregion
    }

    /// <summary>
    /// Holds the DataRow that Button's getters read from. Button's parameterless constructor passes
    /// a null row here.
    /// </summary>
    public class RowComponent : Component
    {
        public RowComponent(System.Data.DataRow row)
        {
            this._row = row;
        }
        /// <summary>
        /// Chains to the row constructor first, then assigns util, which replaces the lazily
        /// created default.
        /// </summary>
        public RowComponent(System.Data.DataRow row, IPublicUtil util)
            : this(row)
        {
            this.util = util;
        }
        /// <summary>
        /// A property despite its underscore name. Subclasses read every row-backed value through
        /// it.
        /// </summary>
        protected internal System.Data.DataRow _row { get; set; }
    }
    /// <summary>
    /// 菜单按钮
    /// </summary>
    public class Button : RowComponent
    {
        /// <summary>
        /// Each of the three constructors sets defaultXtype to button. This one supplies no row.
        /// </summary>
        public Button():base(null)
        {
            this.defaultXtype = "button";
        }
        public Button(System.Data.DataRow row)
            : base(row)
        {
            this.defaultXtype = "button";
        }
        public Button(System.Data.DataRow row, IPublicUtil util)
            : base(row, util)
        {
            this.defaultXtype = "button";
        }
        private int _toolId;
        public virtual int toolId
        {
            get
            {
                // The id is cached only when it is positive. A row id of 0 or below is read from
                // the "id" column again on every access. Setting toolId to 0 or a negative value
                // also makes the getter fall back to the row.
                return this._toolId > 0 ? this._toolId : (_toolId = (Talsanix.Web.Core.Util.StructUtil.ToInt32(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(_row, "id", 0))));
            }
            set
            {
                _toolId = value;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string cls { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string iconCls { get; set; }
        private string _text;
        public virtual string text
        {
            // Passes MenuCaption and text as candidate columns. The "as string" cast turns any
            // non-string result into null, and a null is not cached, so the row is read again on
            // the next access.
            get { return this._text ?? (_text = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, new string[] { "MenuCaption", "text" }, null) as string); }
            set { _text = value; }
        }
        private string _recordCond;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RecordCond
        {
            // Passes the current backing value, which is null at that point, as the fallback. Only
            // a string result is cached. A value assigned through the setter is returned without
            // touching the row.
            get { return this._recordCond ?? (_recordCond = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "MenuCond", this._recordCond) as string); }
            set { _recordCond = value; }
        }
        /// <summary>
        /// 重新赋值
        /// </summary>
        public override bool? hidden { get; set; }
        /// <summary>
        /// 按钮类型
        /// </summary>
        public int BType
        {
            // Read from the "Type" column on every access with no cache and no setter, so the row
            // is its only source.
            get { return Talsanix.Web.Core.Util.StructUtil.ToInt32(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Type", null)); }
        }
        /// <summary>
        /// 动作类型
        /// </summary>
        public int ActionType
        {
            // Like BType, this is read from the row on every access and cannot be assigned.
            get { return Talsanix.Web.Core.Util.StructUtil.ToInt32(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "ActionType", null)); }
        }
        private string _actionLib;
        [JsonIgnore]
        public string ActionLib
        {
            // Read from the "Library" column and kept out of the JSON. Once cached or assigned,
            // the row is no longer consulted.
            get { return this._actionLib ?? (_actionLib = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Library", null) as string); }
            set { _actionLib = value; }
        }
        private string _action;
        [JsonIgnore]
        public string Action
        {
            // Same pattern as ActionLib, reading the "Action" column.
            get { return this._action ?? (_action = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Action", null) as string); }
            set { _action = value; }
        }
        private string _beforeMsg;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BeforeMsg
        {
            // Cached the first time the "beforeMsg" column yields a string. Left null, it is
            // omitted from the output.
            get { return this._beforeMsg ?? (_beforeMsg = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(_row, "beforeMsg", _beforeMsg) as string); }
            set { _beforeMsg = value; }
        }
        private string _successMsg;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SuccessMsg
        {
            // Same lazy pattern, reading the "SuccessMsg" column.
            get { return this._successMsg ?? (_successMsg = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(_row, "SuccessMsg", _successMsg) as string); }
            set { _successMsg = value; }
        }
        private string _errorMsg;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMsg { get { return this._errorMsg ?? (_errorMsg = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(_row, "ErrorMsg", _errorMsg) as string); } set { _errorMsg = value; } }
        /// <summary>
        /// 双击
        /// </summary>
        public bool DoubleClick { get { return Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "DoubleClick", false)); } }
        /// <summary>
        /// 最大化
        /// </summary>
        public bool MaxWindow { get { return Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "MaxWindow", false)); } }
        /// <summary>
        /// 刷新
        /// </summary>
        public bool Refresh { get { return Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Refresh", false)); } }
        /// <summary>
        /// 多行选
        /// </summary>
        public bool MoreClick { get { return Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "MoreClick", false)); } }
        /// <summary>
        /// 多行选提示
        /// </summary>
        public bool MoreClickTip { get { return Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "MoreClickTip", false)); } }
        /// <summary>
        /// Has no row source and is serialized only when assigned.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual string handler { get; set; }
        /// <summary>
        /// 绑定表单
        /// </summary>
        public bool formBind { get; set; }
        /// <summary>
        /// Holds arbitrary data and is written only when non-null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object menu { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string href { get; set; }
        /// <summary>
        /// Reads the lowercase "refresh" column with a default of true. Refresh above reads
        /// "Refresh" with a default of false, so the two can differ for the same row.
        /// </summary>
        public bool refresh { get { return Talsanix.Web.Core.Util.StructUtil.ToBoolean(Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "refresh", true)); } }

        private string _pm1;
        /// <summary>
        /// 参数1
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm1
        {
            // Pm1 through Pm10 map to the columns Param1 through Param10. Each uses the same
            // read-once cache as text and can be overridden through its setter.
            get { return this._pm1 ?? (_pm1 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param1", _pm1) as string); }
            set { _pm1 = value; }
        }
        private string _pm2;
        /// <summary>
        /// 参数2
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm2
        {
            get { return this._pm2 ?? (_pm2 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param2", _pm2) as string); }
            set { _pm2 = value; }
        }
        private string _pm3;
        /// <summary>
        /// 参数3
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm3
        {
            get { return this._pm3 ?? (_pm3 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param3", _pm3) as string); }
            set { _pm3 = value; }
        }
        private string _pm4;
        /// <summary>
        /// 参数4
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm4
        {
            get { return this._pm4 ?? (_pm4 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param4", _pm4) as string); }
            set { _pm4 = value; }
        }
        private string _pm5;
        /// <summary>
        /// 参数5
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm5
        {
            get { return this._pm5 ?? (_pm5 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param5", _pm5) as string); }
            set { _pm5 = value; }
        }
        private string _pm6;
        /// <summary>
        /// 参数6
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm6
        {
            get { return this._pm6 ?? (_pm6 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param6", _pm6) as string); }
            set { _pm6 = value; }
        }
        private string _pm7;
        /// <summary>
        /// 参数7
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm7
        {
            get { return this._pm7 ?? (_pm7 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param7", _pm7) as string); }
            set { _pm7 = value; }
        }
        private string _pm8;
        /// <summary>
        /// 参数8
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm8
        {
            get { return this._pm8 ?? (_pm8 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param8", _pm8) as string); }
            set { _pm8 = value; }
        }
        private string _pm9;
        /// <summary>
        /// 参数9
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm9
        {
            get { return this._pm9 ?? (_pm9 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param9", _pm9) as string); }
            set { _pm9 = value; }
        }
        private string _pm10;
        /// <summary>
        /// 参数10
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Pm10
        {
            get { return this._pm10 ?? (_pm10 = Talsanix.Web.Core.Util.DataTableUtil.GetRowVal(this._row, "Param10", _pm10) as string); }
            set { _pm10 = value; }
        }
    }
    /// <summary>
    /// 菜单按钮
    /// </summary>
    public class SysPoPupMenuBtn : Button
    {
        /// <summary>
        /// The getter always returns null, so this class never reports an xtype, while the setter
        /// still stores into the base property.
        /// </summary>
        [JsonIgnore]
        public override string xtype
        {
            get
            {
                return null;
            }
            set
            {
                base.xtype = value;
            }
        }
        [JsonIgnore]
        public int MenuBtnId { get; set; }
        /// <summary>
        /// Dotted library name. _dllname takes its key from the second or third segment.
        /// </summary>
        protected internal string dllname { get; set; }
        private string __dllname;
        /// <summary>
        /// If dllname is empty and storeName is not, returns storeName in lowercase without
        /// caching. Otherwise it splits the lowercase dllname on dots and takes the second segment,
        /// or the third when that segment is one of the six listed names or dllname contains
        /// ".machine". Examples: "a.pubadd.x" gives pubadd, and "a.b.tpladd" gives tpladd. A
        /// non-empty result is cached and ignores later changes to dllname. An empty result, such
        /// as from a one-segment name, is recomputed on each read.
        /// </summary>
        public string _dllname
        {
            get
            {
                if (string.IsNullOrEmpty(dllname) && !string.IsNullOrEmpty(storeName))
                {
                    return this.storeName.ToLower();
                }
                else if (string.IsNullOrEmpty(this.__dllname))
                {
                    if (string.IsNullOrEmpty(dllname)) return "";
                    var strArray = this.dllname.ToLower().Split(new char[] { '.' });
                    this.__dllname = strArray.Length > 1 ? strArray[1] : "";
                    if (strArray.Length >= 3)
                    {
                        var nameLst = new object[] { "tplbatchadd", "tpladd", "wordadd", "batchadd", "tableadd", "tabadd" };
                        if (Talsanix.Web.Core.Util.ListUtil.IndexOf(nameLst, strArray[2]) > -1 || this.dllname.ToLower().IndexOf(".machine") > -1)
                        {
                            this.__dllname = strArray[2];
                        }
                    }
                    return this.__dllname;
                }
                else return this.__dllname;
            }
        }
        protected internal string action { get; set; }
        protected internal string storeName
        {
            get
            {
                // Only when actiontype is 1 is the first space-separated token of the trimmed
                // action used. For example, "Orders where x" gives "Orders", which _dllname then
                // lowercases.
                if (actiontype == 1 && !string.IsNullOrEmpty(this.action)) return this.action.Trim().Split(new char[] { ' ' })[0];
                else return "";
            }
        }
        public int actiontype { get; set; }

        [JsonIgnore]
        public System.Collections.Hashtable Record { get; set; }
        [JsonIgnore]
        public string dllpar1 { get; set; }
        [JsonIgnore]
        public string dllpar2 { get; set; }
        [JsonIgnore]
        public string dllpar3 { get; set; }
        [JsonIgnore]
        public string dllpar4 { get; set; }
        [JsonIgnore]
        public string dllpar5 { get; set; }
        [JsonIgnore]
        public string dllpar6 { get; set; }
        [JsonIgnore]
        public string dllpar7 { get; set; }
        [JsonIgnore]
        public string dllpar8 { get; set; }
        [JsonIgnore]
        public string dllpar9 { get; set; }
        [JsonIgnore]
        public string dllpar10 { get; set; }
        /// <summary>
        /// These members are protected internal and carry no JsonProperty, and Json.NET by default
        /// serializes only public members, so none of them appears in the output.
        /// </summary>
        protected internal string comfirm { get; set; }
        protected internal string selectConfirmFlag { get; set; }
        protected internal string nextSelectStepCode { get; set; }
        protected internal string nextSelectStepOper { get; set; }
        protected internal string comfirmOpers { get; set; }
        protected internal string remark { get; set; }
        protected internal string title { get; set; }
        protected internal bool maxWindow { get; set; }
        protected internal int showMode { get; set; }
        protected internal int toBar { get; set; }
        protected internal bool multi { get; set; }
        private string _moduleId;
        [JsonIgnore]
        public string ModuleId
        {
            get
            {
                // For the add, detail and chart kinds, dllpar1 wins and the assigned value is the
                // fallback. For module, report and bill kinds, dllpar2 wins, else dllpar1, and the
                // assigned value is never returned. Unlisted keys behave like the first group.
                // Example: report with dllpar1 "M1" and an empty dllpar2 gives "M1".
                switch (_dllname)
                {
                    case "pubadd":      //以下的dllpar都是表名
                    case "pubadd2":
                    case "pubadd3":
                    case "tplbatchadd":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "tabadd":
                    case "machine":
                    case "machine2":
                    case "machine3":
                    case "pubpagedetail":
                    case "pubbillinfo":
                    case "pubchart":
                    case "pubmoduletd":
                        return string.IsNullOrEmpty(this.dllpar1) ? this._moduleId : this.dllpar1;
                    case "pubmodule":
                    case "report":
                    case "baseinfo":
                    case "pubbill":
                    case "pubmoduledetailinfo":
                    case "pubmoduledetail":
                        return string.IsNullOrEmpty(this.dllpar2) ? this.dllpar1 : this.dllpar2;
                    case "photoview":
                        return this.dllpar4;
                    case "pubattachment":
                        return this.dllpar3;
                    case "pubaccraditation":
                    case "baseaccraditation":
                        return this.dllpar2;
                    default: return string.IsNullOrEmpty(this.dllpar1) ? this._moduleId : this.dllpar1;
                }
            }
            set { this._moduleId = value; }
        }
        private int _serverId;
        [JsonIgnore]
        public int ServerId
        {
            get
            {
                // Parses dllpar7 as an integer for the listed kinds and returns 0 for any other
                // key. tabadd is not in this list, so it yields 0.
                switch (_dllname)
                {
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tplbatchadd":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "machine":
                    case "machine2":
                    case "machine3":
                    case "pubpagedetail":
                    case "pubbillinfo":
                    case "pubchart":
                    case "pubmoduletd":
                    case "pubmodule":
                    case "report":
                    case "baseinfo":
                    case "pubbill":
                    case "pubmoduledetailinfo":
                    case "pubmoduledetail":
                    case "pubaccraditation":
                    case "baseaccraditation":
                        return Talsanix.Web.Core.Util.StructUtil.ToInt32(dllpar7);
                    default:
                        return 0;
                }
            }
            set { this._serverId = value; }
        }
        protected internal bool Updateable
        {
            get
            {
                // For add-style kinds and photoview, a true value in dllpar2 makes the button not
                // updateable. baseinfo uses dllpar1 instead. Every other kind is updateable.
                switch (_dllname)
                {
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tplbatchadd":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "tabadd":
                    case "machine":
                    case "machine2":
                    case "machine3":
                    case "photoview":
                        return !Talsanix.Web.Core.Util.StructUtil.ToBoolean(dllpar2);
                    case "baseinfo":
                        return !Talsanix.Web.Core.Util.StructUtil.ToBoolean(dllpar1);
                    default:
                        return true;
                }
            }
        }
        [JsonIgnore]
        public string IdValue
        {
            get
            {
                // Selects the slot holding the record id for each kind. Unlisted kinds use
                // dllpar2. PmStr and PopPms callers depend on this mapping.
                switch (_dllname)
                {
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tplbatchadd":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "tabadd":
                    case "machine":
                    case "machine2":
                    case "machine3":
                        return dllpar3;
                    case "pubbillinfo":
                        return dllpar2;
                    case "pubbill":
                        return dllpar10;
                    case "photoview":
                        return dllpar1;
                    case "windowwordcard":
                    case "windowcard":
                    case "windowcuscard":
                    case "pubaccraditation":
                    case "baseaccraditation":
                        return dllpar4;
                    case "baseinfo":
                        return dllpar3;
                    default:
                        return dllpar2;
                }
            }
        }
        [JsonIgnore]
        public string UnionCond
        {
            get
            {
                // Only the three detail-style kinds carry a join condition, in dllpar7. Every
                // other kind yields an empty string.
                switch (_dllname)
                {
                    case "pubpagedetail":
                    case "pubmodule":
                    case "pubmoduledetailinfo":
                        return dllpar7;
                    default:
                        return "";
                }
            }
        }
        protected internal string UnionValue
        {
            get
            {
                // For module and add kinds, the join value comes from dllpar5, paired with
                // UnionField's dllpar4. The other listed kinds take it from their own slot.
                switch (_dllname)
                {
                    case "pubpagedetail":
                        return dllpar2;
                    case "pubbillinfo":
                        return dllpar2;
                    case "photoview":
                    case "pubattachment":
                        return dllpar1;
                    case "baseinfo":
                        return dllpar3;
                    case "pubmodule":
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tplbatchadd":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "tabadd":
                    case "pubmoduledetailinfo":
                        return dllpar5;
                    default:
                        return "";
                }
            }
        }
        [JsonIgnore]
        protected internal string UnionField
        {
            get
            {
                // Covers the same module and add kinds as the dllpar5 branch of UnionValue. Other
                // kinds have no join field.
                switch (_dllname)
                {
                    case "pubmodule":
                    case "pubadd":
                    case "pubadd2":
                    case "pubadd3":
                    case "tplbatchadd":
                    case "tpladd":
                    case "wordadd":
                    case "batchadd":
                    case "tableadd":
                    case "tabadd":
                    case "pubmoduledetailinfo":
                        return dllpar4;
                    default:
                        return "";
                }
            }
        }
        [JsonIgnore]
        public string PmStr
        {
            get
            {
                // pubmoduledetailinfo returns dllpar3 and tplbatchadd returns dllpar6. Every other
                // kind returns dllpar6 only when IdValue is empty. Example: pubadd with dllpar3
                // "12" has IdValue "12", so the result is empty.
                if (_dllname == "pubmoduledetailinfo")
                {
                    return dllpar3;
                }
                else if (_dllname == "tplbatchadd")
                    return dllpar6;
                else if (!string.IsNullOrEmpty(IdValue))
                    return "";
                else return dllpar6;
            }
        }

        /// <summary>
        /// Extra parameters. PopPms copies them first and then adds the ten dllpar entries on top.
        /// </summary>
        protected internal System.Collections.Hashtable Pms { get; set; }
        /// <summary>
        /// Number subtracted from each parameter index when PopPms renames keys. It is 2 for
        /// pubbill, 3 for every other non-empty key and 0 when no key resolves.
        /// </summary>
        public int PmOffset
        {
            get
            {
                if (!string.IsNullOrEmpty(this._dllname))
                {
                    switch (this._dllname)
                    {
                        case "report":
                            return 3;
                        case "pubbill":
                            return 2;
                        default:
                            return 3;
                    }
                }
                else return 0;
            }
        }
        private System.Collections.Hashtable _popPms;
        [JsonIgnore]
        public System.Collections.Hashtable PopPms
        {
            get
            {
                if (_popPms != null) return _popPms; else
                {
                    // The collection initializer calls Hashtable.Add. Pms therefore must not
                    // already contain any key from p_1 to p_10, or an ArgumentException is thrown.
                    var p = new Hashtable(Pms ?? new Hashtable()) { { "p_1", dllpar1 }, { "p_2", dllpar2 }, { "p_3", dllpar3 }, { "p_4", dllpar4 }, { "p_5", dllpar5 }, { "p_6", dllpar6 }, { "p_7", dllpar7 }, { "p_8", dllpar8 }, { "p_9", dllpar9 }, { "p_10", dllpar10 } };

                    var ret = new System.Collections.Hashtable { };
                    foreach (DictionaryEntry elm in p)
                    {
                        // Null and empty values are skipped, so they never appear in the result.
                        if (!string.IsNullOrEmpty(elm.Value == null ? "" : elm.Value.ToString()))
                        {
                            // The key is converted by StructUtil.ToInt32, and the resulting index
                            // minus PmOffset forms the output key.
                            var index = Talsanix.Web.Core.Util.StructUtil.ToInt32(elm.Key);
                            // An index of 6 is dropped for pubadd, pubadd2, pubadd3, tplbatchadd
                            // and tpladd. For other kinds with offset 3, it would become p_3.
                            if (index == 6)
                            {
                                switch (this._dllname)
                                {
                                    case "pubadd":
                                    case "pubadd2":
                                    case "pubadd3":
                                    case "tplbatchadd":
                                    case "tpladd": break;
                                    default: ret[string.Format("p_{0}", index - PmOffset)] = elm.Value; break;
                                }
                            }
                            else
                            {
                                ret[string.Format("p_{0}", index - PmOffset)] = elm.Value;
                            }
                        }
                    }
                    // Cached on first read. Later changes to dllpar values, Pms or dllname are not
                    // reflected until something else replaces the field.
                    _popPms = ret; return ret;
                }
            }
        }
    }
    /// <summary>
    /// 图表
    /// </summary>
    public class ChartContainer:Panel
    {
        public ChartContainer()
        {
            // Sets only the client type. Layout is inherited from Panel.
            defaultXtype = "plugins.PubChart.ChartFormater";
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ModuleId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DetailId { get; set; }
        private string _s;
        private string _ens;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string s {
            get
            {
                // Encrypts the stored value with MD5Util.Encrypt once per assignment and caches
                // the result. The setter clears the cache, so the next read recomputes it. A null
                // or empty input returns null, and the key is then omitted.
                if (_ens == null && !string.IsNullOrEmpty(_s)) _ens = Talsanix.Web.Core.Util.safety.MD5Util.Encrypt(_s, "YOUR_ENCRYPTION_KEY");
                return _ens;
            }
            set
            {
                _s = value; _ens = null;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object ChartCfg { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object RightMenu { get; set; }
        /// <summary>
        /// Carries no JsonProperty, and Json.NET writes nulls by default, so this is emitted even
        /// when unset.
        /// </summary>
        public int? displayRows { get; set; }
    }
    /// <summary>
    /// 面板
    /// </summary>
    public class Panel : Component
    {
        /// <summary>
        /// Subclasses such as ChartContainer replace this defaultXtype in their own constructor
        /// bodies, which run after this one.
        /// </summary>
        public Panel() {
            defaultXtype = "panel";
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string title { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object ElseValue { get; set; }
    }
    /// <summary>
    /// 网格
    /// </summary>
    public class Column : Field
    {
        /// <summary>
        /// Passes null to the Field constructor and then sets the grid column type.
        /// </summary>
        public Column() : base(null) {
            defaultXtype = "gridcolumn";
        }
        /// <summary>
        /// Lacks the null-ignore attribute, so an unset header is written as null.
        /// </summary>
        public string text { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string dataIndex { get; set; }
    }
}
