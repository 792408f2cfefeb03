/*
 * Wraps one DataRow that describes a form or grid control and exposes its settings as properties,
 * most read lazily through DataTableUtil from named columns and cached in backing fields. Many
 * properties are marked to drop nulls from the JSON output, and several boolean getters return
 * true or null so that false is left out too. Whether the control is visible or editable comes
 * from row flags combined with per-user checks: OperPurview and ReadPurview match User.UserId
 * against comma-separated lists, and a PurviewWidth of 0 hides the control. Condition and
 * expression strings go through PublicUtil.ReqSqlPms and SqlToCode before they are exposed.
 * Because ControlHidden caches its answer, PopupWidth and PopupHeight must be set before it is
 * first read.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class Field : RowComponent
    {
        /// <summary>
        /// The base constructor takes the row, and every column-backed property reads from it; a
        /// field created this way starts with a "textfield" xtype.
        /// </summary>
        public Field(DataRow row) : base(row)
        {
            defaultXtype = "textfield";
        }

        /// <summary>
        /// Chains to the row constructor and then stores util, which LimitMaxValue and
        /// LimitMinValue call when they resolve their bounds.
        /// </summary>
        public Field(DataRow row, IPublicUtil util) : this(row)
        {
            this.util = util;
        }

        public int FieldId => DataTableUtil.Get(_row, "id", 0).ToInt32();
        /// <summary>
        /// Clamps the label font size to at least 12, so FontSize 10 gives 12 and FontSize 14 gives
        /// 14.
        /// </summary>
        protected internal int labelfontsize => FontSize == null ? 12 : Math.Max(FontSize.Value, 12);

        private string _ftype;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ftype
        {
            get
            {
                // An absent column is cached as "", so the row is read only once, but the getter
                // returns null so the property is left out of the JSON.
                _ftype = _ftype ?? DataTableUtil.Get(_row, "ftype", "")?.ToString() ?? "";
                return string.IsNullOrEmpty(_ftype) ? null : _ftype;
            }
            set { _ftype = value; }
        }
        private string _name;
        public string name
        {
            // A value set through the setter is returned exactly as set; otherwise GetRowVal tries
            // FieldName and then id, and the result is lowercased and not cached.
            get { return _name ?? (DataTableUtil.GetRowVal(_row, new[] { "FieldName", "id" }, _name)?.ToString() ?? "").ToLower(); }
            set { _name = value; }
        }
        private string _fieldLabel;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fieldLabel
        {
            get
            {
                // FieldCaption is read on every call, with the set value as the fallback. A
                // caption holding a pipe is split as a side effect: "Qty|pcs" returns "Qty" and
                // sets LabelSuffix to "pcs", and "a|b|c" returns "a" with suffix "b".
                var fieldLabel = DataTableUtil.Get(_row, "FieldCaption", (object)_fieldLabel) as string;
                if (!string.IsNullOrEmpty(fieldLabel))
                {
                    if (fieldLabel.IndexOf("|", StringComparison.Ordinal) > -1)
                    {
                        var item = fieldLabel.Split('|');
                        LabelSuffix = item[1];
                        return item[0];
                    }
                }

                return fieldLabel;
            }
            set { _fieldLabel = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DataStore store { set; get; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LabelSuffix { get; set; }
        private int _labelfontsize = 12;

        private int? _labelWidth;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? labelWidth
        {
            get
            {
                // Resolution order is the explicit or cached value, then the labelWidth column,
                // then the estimate below.
                if (_labelWidth != null)
                    return _labelWidth;

                _labelWidth = DataTableUtil.Get(_row, "labelWidth") as int?;
                if (_labelWidth != null)
                    return _labelWidth;

                if (string.IsNullOrEmpty(fieldLabel))
                    return null;
                // A field with no name falls back to the control width, and that result is not
                // cached.
                if (string.IsNullOrEmpty(name))
                    return width;
                // The pattern matches characters above 0xFF, so halfChar counts only the
                // characters in the 0x00-0xFF range.
                var regex = new Regex("[^\\x00-\\xFF]");
                var fullChar = fieldLabel.Length;
                var halfChar = regex.Replace(fieldLabel, "").Length;
                // Wide characters count as one unit each, two narrow characters count as one unit,
                // and one unit is added. "Name" gives 0+2+1=3 units, and at size 12 the width is
                // 36+6=42. Two wide plus three narrow characters give 2+1+1=4 units, so 48, plus 6
                // for the odd half, plus 6, which is 60.
                var trueCharCount = fullChar - halfChar + halfChar / 2 + 1;
                return this._labelWidth = trueCharCount * labelfontsize + (halfChar % 2 > 0 ? 6 : 0) + 6;
            }
            set { _labelWidth = value; }
        }

        private string _labelAlign;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string labelAlign
        {
            get
            {
                if (_labelAlign != null)
                    return _labelAlign;
                // An empty column value is stored as null, so the column is looked up again on the
                // next read.
                _labelAlign = DataTableUtil.Get(_row, "labelAlign")?.ToString() ?? "";
                _labelAlign = string.IsNullOrEmpty(_labelAlign) ? null : _labelAlign;
                return _labelAlign;
            }
            set { _labelAlign = value; }
        }
        private int? _width;
        public override int? width
        {
            // A missing ControlWidth leaves the cache null, so the column is re-read on each
            // access.
            get => _width ?? (_width = DataTableUtil.Get(_row, "ControlWidth", _width) as int?);
            set { _width = value; }
        }
        private int? _height;

        public override int? height
        {
            get => _height ?? (_height = DataTableUtil.Get(_row, "ControlHeight") as int?);
            set { _height = value; }
        }

        /// <summary>
        /// The serialized hidden flag reports the full ControlHidden rule set, not just one column.
        /// </summary>
        public override bool? hidden => ControlHidden;
        [JsonIgnore]
        public int? PopupWidth;
        [JsonIgnore]
        public int? PopupHeight;
        private bool? _Hidden;

        public bool Hidden
        {
            get
            {
                // Disabled2 is cached; while it is false the result is replaced by PurviewWidth ==
                // 0, and because PurviewWidth returns -1 for an empty column, a missing permission
                // width never hides the field.
                _Hidden = _Hidden ?? DataTableUtil.Get(_row, "Disabled2", false).ToBoolean();
                if (_Hidden == false)
                    _Hidden = PurviewWidth == 0;
                return _Hidden.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Reads the searchcontrol flag once and caches it; the expression evaluates to that cached
        /// value, or to whatever the setter stored.
        /// </summary>
        [JsonIgnore]
        public bool issearchcontrol { set { _issearchcontrol = value; } get => ((_issearchcontrol ?? (_issearchcontrol = DataTableUtil.GetRowVal(_row, "searchcontrol", false).ToBoolean())).GetValueOrDefault() == true || _issearchcontrol.Value); }

        private bool? _canCopy;
        /// <summary>
        /// Yields true or null, so a false cancopy flag is left out of the JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? CanCopy => (_canCopy ?? (_canCopy = DataTableUtil.GetRowVal(_row, "cancopy", false).ToBoolean())) == true ? true : (bool?)null;

        private bool? _issearchcontrol;
        public bool? ColHidden
        {
            get
            {
                // Not cached, and it uses the Disabled column rather than Disabled2, so
                // grid-column hiding is separate from control hiding.
                return DataTableUtil.GetRowVal(_row, "Disabled", false).ToBoolean() || PurviewWidth == 0;
            }
        }

        [JsonIgnore]
        public bool disabled2 => DataTableUtil.Get(_row, "Disabled2", false).ToBoolean();
        private bool? _hidden;
        public bool ControlHidden
        {
            get
            {
                // Search controls check only Disabled2 and a zero width, are never cached, and
                // skip both the position rules and the PurviewWidth check.
                if (issearchcontrol)
                    return disabled2 || width == 0;
                // Hides on Disabled2, zero width, a top or left below -3, or a position outside a
                // popup larger than 30. For example, PopupWidth 400 with left 420 hides the field.
                // A null top or left compares false and never hides.
                _hidden = _hidden ?? (DataTableUtil.Get(_row, "Disabled2", false).ToBoolean()
                                      || width == 0
                                      || top < -3
                                      || left < -3
                                      || (PopupWidth != null && PopupWidth > 30 && left > PopupWidth)
                                      || (PopupHeight != null && PopupHeight > 30 && top > PopupHeight));
                // The permission width is checked only when none of the layout rules hid the
                // field; after that the value is non-null and stays cached.
                if (_hidden == false)
                    _hidden = PurviewWidth == 0;
                return _hidden.GetValueOrDefault();
            }
        }
        /// <summary>
        /// 可用(显示)类型 0展示 1可用
        /// </summary>
        [JsonIgnore]
        public int FieldType => DataTableUtil.Get(_row, "FieldType", 0).ToInt32();
        /// <summary>
        /// 值类型
        /// </summary>
        public int FieldDataType => DataTableUtil.Get(_row, "FieldDataType", 0).ToInt32();
        private int? _top;
        /// <summary>
        /// "as int?" yields null when the stored object is not a boxed int, and a null position
        /// never triggers the offset rules in ControlHidden.
        /// </summary>
        public override int? top { get => _top = _top ?? DataTableUtil.Get(_row, "ControlTop") as int?; set { _top = value; } }
        private int? _left;
        public override int? left { get => _left = _left ?? DataTableUtil.Get(_row, "ControlLeft") as int?; set { _left = value; } }
        private int? _tabIndex;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual int? tabIndex { get => _tabIndex = _tabIndex ?? DataTableUtil.Get(_row, "TabOrderId") as int?; set { _tabIndex = value; } }

        private bool? _allowblank = null;

        /// <summary>
        /// The result is true when the Nullable column converts to false, and it is cached after
        /// the first read.
        /// </summary>
        public bool allowBlank { get => (_allowblank ?? (_allowblank = !DataTableUtil.Get(_row, "Nullable").ToBoolean())).Value; set { _allowblank = value; } }
        private string _enableCond;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string EnableCond
        {
            get
            {
                // A non-empty cached condition is returned directly. Otherwise disableCond is
                // converted with SqlToCode, and PublicUtil.ReqSqlPms then resolves it for
                // PmType.Purview. An empty result is worked out again on every call.
                if (!string.IsNullOrEmpty(_enableCond))
                    return _enableCond;
                _enableCond = DataTableUtil.Get(_row, "disableCond", _enableCond) as string;
                _enableCond = PublicUtil.ReqSqlPms(null, null, _enableCond.SqlToCode(), PmType.Purview, null);
                return _enableCond;
            }
            set { _enableCond = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? CondEnableType
        {
            get
            {
                // A disableType of 0 is reported as null, so the property is left out of the JSON.
                var tmp = DataTableUtil.Get(_row, "disableType").ToInt32();
                return (tmp == 0 ? (int?)null : (int?)tmp);
            }
        }
        public bool enableDisValue { get; set; }
        public bool readOnly
        {
            get
            {
                // Reads the Edit flag once. When that flag is false, or a setter stored false, the
                // field still becomes read-only if the user lacks OperPurview.
                _readOnly = _readOnly ?? DataTableUtil.GetRowVal(_row, "Edit", false).ToBoolean();

                if (_readOnly == false)
                {
                    _readOnly = !OperPurview;
                }
                return _readOnly.Value;
            }
            set { _readOnly = value; }
        }

        private bool? _readOnly = null;
        private bool? _copyable;
        public bool CopyAble { get => (_copyable ?? (_copyable = DataTableUtil.GetRowVal(_row, "copy", false).ToBoolean())).Value; set { _copyable = value; } }

        private bool? _scanClear;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? scanClear { get => (_scanClear = _scanClear ?? DataTableUtil.GetRowVal(_row, "scanClear", false).ToBoolean()) == true ? true : (bool?)null; set { _scanClear = value; } }

        private bool? _multiple;
        /// <summary>
        /// The column default is the string "0", so a missing value converts to false.
        /// </summary>
        public bool Multiple { get => (_multiple ?? (_multiple = DataTableUtil.GetRowVal(_row, "Multiple", "0").ToBoolean())).Value; set { _multiple = value; } }

        private bool? _sum;
        [JsonIgnore]
        public bool IsSum { get => (_sum ?? (_sum = DataTableUtil.GetRowVal(_row, "Sum", "0").ToBoolean())).Value; set { _sum = value; } }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string summaryType { get { return IsSum ? "sum" : null; } }
        private string _sumText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SumText { get => DataTableUtil.Get(_row, "SumText", _sumText) as string; set { _sumText = value; } }
        private string _sumCond;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SumCond { get { var tmp = DataTableUtil.Get(_row, "SumCond", _sumCond) as string; return !string.IsNullOrEmpty(tmp) ? tmp.ToLower().SqlToCode() : null; } set { _sumCond = value; } }
        private string _sumCalc;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sumCalc { get { var tmp = DataTableUtil.Get(_row, "sumCalc", _sumCalc) as string; return !string.IsNullOrEmpty(tmp) ? tmp.ToLower().SqlToCode() : null; } set { _sumCalc = value; } }
        private string _dataSource;
        [JsonIgnore]
        public string DataSource
        {
            // A missing FieldSQL is cached as "", so DataSource is never null after the first
            // read.
            get => _dataSource = _dataSource ?? DataTableUtil.Get(_row, "FieldSQL", "")?.ToString() ?? "";
            set { _dataSource = value; }
        }
        private string _valueField;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string valueField
        {
            get
            {
                // A set value is lowercased on the way out; otherwise ValueMember is used, and
                // "dm" is returned when neither is present.
                if (!string.IsNullOrEmpty(_valueField))
                    return _valueField.ToLower();
                _valueField = _valueField ?? DataTableUtil.Get(_row, "ValueMember") as string;
                return !string.IsNullOrEmpty(_valueField) ? _valueField.ToLower() : "dm";
            }

            set { _valueField = value; }
        }
        private string _displayField;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string displayField
        {
            get
            {
                // A set value is returned as stored; a value read from DisplayMember is lowercased
                // and cached, and "mc" is the fallback.
                if (!string.IsNullOrEmpty(_displayField))
                    return _displayField;
                _displayField = _displayField ?? DataTableUtil.Get(_row, "DisplayMember") as string;
                return !string.IsNullOrEmpty(_displayField) ? (_displayField = _displayField.ToLower()) : "mc";
            }
            set { _displayField = value; }
        }
        private string _calcExpr;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string calcExpr
        {
            get
            {
                // The raw CalcExpress text is cached, but each read lowercases it, runs ReqSqlPms,
                // and then applies SqlToCode. That is the reverse of the order EnableCond uses.
                if (!string.IsNullOrEmpty((_calcExpr ?? (_calcExpr = DataTableUtil.Get(_row, "CalcExpress") as string))))
                {
                    return PublicUtil.ReqSqlPms(null, null, _calcExpr.ToLower(), PmType.Purview, null).SqlToCode();
                }
                return _calcExpr;
            }
        }
        /// <summary>
        /// 计算顺序
        /// </summary>
        public int calcOrder => DataTableUtil.Get(_row, "CalcOrderId", 0).ToInt32();

        private string _unionSQL;
        private string _unionFields;

        [JsonIgnore]
        public string UnionSQL
        {
            get { _unionSQL = _unionSQL ?? DataTableUtil.Get(_row, "UnionSQL") as string; return _unionSQL; }
            set { _unionSQL = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UnionFields
        {
            get
            {
                _unionFields = _unionFields ?? DataTableUtil.Get(_row, "UnionField") as string;
                // Non-empty union field lists are lowercased, while null or empty values pass
                // through unchanged.
                return !string.IsNullOrEmpty(_unionFields) ? _unionFields.ToLower() : _unionFields;
            }
            set { _unionFields = value; }
        }

        /// <summary>
        /// 数据格式
        /// </summary>
        protected internal string dataFormat => format;
        /// <summary>
        /// 数据格式
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual string format
        {
            get
            {
                // The dataformat column comes first, then the default for FieldType via
                // GetFormatByCType.
                _format = _format ?? DataTableUtil.Get(_row, "dataformat") as string;

                if (string.IsNullOrEmpty(_format))
                {
                    _format = FieldType.GetFormatByCType();
                }
                // A grouped format has everything up to its first comma replaced with a wider
                // grouping prefix, so on a read "#,##0.00" becomes "###,###,###,###,##0.00", and
                // the result is written back to _format.
                if (!string.IsNullOrEmpty(_format) && _format.IndexOf("#,", StringComparison.Ordinal) > -1)
                {
                    _format = "###,###,###,###," + _format.Substring(_format.IndexOf(",", StringComparison.Ordinal) + 1);
                }

                return _format;
            }
            set { _format = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AddModule
        {
            // These string getters cache only non-null lookups, so a missing column is queried
            // again on each access.
            get { _addModule = _addModule ?? DataTableUtil.Get(_row, "addModuleId") as string; return _addModule; }
            set { _addModule = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object enterBind
        {
            // The IsAddControl value is exposed as the raw object from the row, with no
            // conversion.
            get { _enterBind = _enterBind ?? DataTableUtil.Get(_row, "IsAddControl"); return _enterBind; }
            set { _enterBind = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AddModuleSpec
        {
            get { _addModuleSpec = _addModuleSpec ?? DataTableUtil.Get(_row, "AddModuleSpec") as string; return _addModuleSpec; }
            set { _addModuleSpec = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BandTitle
        {
            get { return _bandTitle = _bandTitle ?? DataTableUtil.Get(_row, "BandTitle") as string; }

            set { _bandTitle = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BandField
        {
            get { return _bandField = _bandField ?? DataTableUtil.Get(_row, "BandField") as string; }

            set { _bandField = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PlaceHolder
        {
            get { return _hintText = _hintText ?? DataTableUtil.Get(_row, "HintText") as string; }

            set { _hintText = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string HolderColor
        {
            get { return _hintColor = _hintColor ?? DataTableUtil.Get(_row, "HintColor") as string; }

            set { _hintColor = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LabelColor
        {
            get
            {
                _fontColor = _fontColor ?? DataTableUtil.Get(_row, "FontColor") as string;
                // A stored color of "0" means no color and is returned as null.
                return _fontColor == "0" ? null : _fontColor;
            }

            set { _fontColor = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? FontSize
        {
            // While the stored size is 0 or negative, the FontSize column is read again; the
            // setter converts its argument with ToInt32.
            get { _fontSize = (_fontSize <= 0 ? DataTableUtil.Get(_row, "FontSize").ToInt32() : _fontSize); return _fontSize; }

            set { _fontSize = value.ToInt32(); }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FColor
        {
            get { return _fcolor = _fcolor ?? DataTableUtil.Get(_row, "FColor") as string; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BColor
        {
            get { return _bcolor = _bcolor ?? DataTableUtil.Get(_row, "bcolor") as string; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Bold
        {
            // Yields true or null, so non-bold fields omit the flag.
            get { return (_bold = _bold ?? DataTableUtil.Get(_row, "bold").ToBoolean()) == false ? (bool?)null : _bold; }
        }

        private string _addModule;

        private object _enterBind;

        private string _addModuleSpec;

        private string _bandTitle;
        private string _bandField;

        private string _hintText;

        private string _hintColor;

        private string _fontColor;

        private int _fontSize;

        public string _fcolor;

        public string _bcolor;

        private string _format;

        public bool? _bold;
        private bool? _operPurview;

        [JsonIgnore]
        public bool OperPurview
        {
            set
            {
                _operPurview = value;
            }
            get
            {
                // A set or cached value wins. Otherwise an empty OperPurview list grants access to
                // everyone, and a non-empty list grants it only when User.UserId matches an entry
                // exactly; entries are not trimmed, so "1, 2" does not match "2". The result is
                // cached.
                if (_operPurview != null)
                    return _operPurview ?? true;
                var tmp = DataTableUtil.Get(_row, "OperPurview", "")?.ToString() ?? "";
                _operPurview = string.IsNullOrEmpty(tmp) || tmp.Split(',').Contains(User.UserId);
                return _operPurview ?? true;
            }
        }

        [JsonIgnore]
        public int? PurviewWidth
        {
            get
            {
                // An empty or missing value becomes -1, which keeps "no restriction" apart from 0;
                // the visibility properties treat 0 as hidden.
                var tmp = DataTableUtil.Get(_row, "PurviewWidth", null)?.ToString() ?? "";
                if (string.IsNullOrEmpty(tmp))
                    return -1;

                return tmp.ToInt32();
            }
        }

        private bool? _readPurview;
        [JsonIgnore]
        public bool ReadPurview
        {
            set { _readPurview = value; }
            get
            {
                // Uses the same comma-separated user rule as OperPurview, but reads the
                // ReadPurview column.
                if (_readPurview != null)
                    return _readPurview ?? true;

                var tmp = DataTableUtil.Get(_row, "ReadPurview", "")?.ToString() ?? "";

                _readPurview = string.IsNullOrEmpty(tmp) || tmp.Split(',').Contains(User.UserId);
                return _readPurview ?? true;
            }
        }

        private string _whereCond;

        [JsonIgnore]
        public string WhereCond
        {
            get { _whereCond = _whereCond ?? DataTableUtil.Get(_row, "WhereCond") as string; return _whereCond; }
            set { _whereCond = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] linknames { get; set; }
        private Hashtable _popPms;

        /// <summary>
        /// 需要替代的参数
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Hashtable PopPms
        {
            get
            {
                // The stored parameter table is exposed only when UnionSQL, DataSource or
                // EnableCond contains a "{#p" placeholder, or when one of the linknames is a key
                // in it; otherwise null keeps it out of the JSON. Reading EnableCond here may
                // trigger its ReqSqlPms resolution.
                return (!string.IsNullOrEmpty(UnionSQL) && UnionSQL.IndexOf("{#p") > -1) ||
                       (!string.IsNullOrEmpty(DataSource) && DataSource.IndexOf("{#p") > -1) ||
                       (!string.IsNullOrEmpty(EnableCond) && EnableCond.IndexOf("{#p") > -1) ||
                       (_popPms != null && linknames != null && linknames.Length > 0 && linknames.Any(name => _popPms.ContainsKey(name))) ? _popPms : null;
            }
            set { _popPms = value; }
        }

        private object _value;

        [JsonIgnore]
        public object LimitMaxValue
        {
            get
            {
                // The column value is formatted as text, so null becomes "", and then resolved
                // through util.GetDefaultValue with PmType.Select. A null result is cached as "",
                // so the lookup runs once and an empty bound is reported as null.
                var limitMaxValue = DataTableUtil.GetRowVal(_row, "LimitMaxValue");
                _limitMaxValue =
                    _limitMaxValue ?? util.GetDefaultValue($"{limitMaxValue}", null, PmType.Select) ?? "";
                return string.IsNullOrEmpty(_limitMaxValue) ? null : _limitMaxValue;
            }
        }

        private string _limitMaxValue;

        [JsonIgnore]
        public object LimitMinValue
        {
            get
            {
                // Follows the same resolve-once rule as LimitMaxValue, but uses the LimitMinValue
                // column.
                var limitMinValue = DataTableUtil.GetRowVal(_row, "LimitMinValue");
                _limitMinValue =
                    _limitMinValue ?? util.GetDefaultValue($"{limitMinValue}", null, PmType.Select) ?? "";
                return string.IsNullOrEmpty(_limitMinValue) ? null : _limitMinValue;
            }
        }

        private string _limitMinValue;

        public virtual object value
        {
            get
            {
                // An assigned value wins. Otherwise, when defaultsource starts with "{#p_" (any
                // case) and defaultval is empty, the placeholder text itself is returned: a
                // defaultvalue of "{#p_dept}" with no defaultval yields "{#p_dept}".
                if (_value != null)
                    return _value;
                return defaultsource != null && defaultsource.StartsWith("{#p_", StringComparison.OrdinalIgnoreCase) &&
                       string.IsNullOrEmpty((defaultval ?? "").ToString())
                    ? defaultsource
                    : defaultval;
            }
            set { _value = value; }
        }
        [JsonIgnore]
        public virtual string defaultsource => DataTableUtil.Get(_row, "defaultvalue") as string;

        protected internal string pspec { set; get; }
        private object _defaultval;

        public virtual object defaultval { set { _defaultval = value; } get => _defaultval; }

        public virtual void SetDefaultVal(DataRow updrow)
        {
            // Takes the default from the column of updrow named by this field's name, using ""
            // when no value is found.
            defaultval = DataTableUtil.GetRowVal(updrow, name, "");
        }
    }
}
