/*
 * Describes one grid column built from a configuration DataRow and serialized to JSON for the
 * client grid. The control type, column xtype, caption and band header are all derived from row
 * values, and many getters cache their first result in private fields. Editing is delegated to
 * util.GetGridColumnEditType, whose out flag fills valeqkey and decides whether a combo editor is
 * kept as the read-only uneditor instead. xtype, uneditor and valeqkey all read editor, so the
 * editor getter is where that shared state gets filled. StoreField packs the column into a store
 * field definition.
 */
using System;
using System.Data;
using System.Linq;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    /// <summary>
    /// 具有行的字段
    /// </summary>
    public class RowColumn : Field
    {

        /// <summary>
        /// Cached xtype; empty until the first read computes it.
        /// </summary>
        private string _xtype;

        private bool? _locked;

        private bool? _scanAble;

        private object _scanField;
        /// <summary>
        /// Module passed on to util when building editors and scan controls; not serialized.
        /// </summary>
        [JsonIgnore] public Module module;
        /// <summary>
        /// Cache for the parsed control type, before the per-read overrides in FdType.
        /// </summary>
        private ControlType? _FieldType;

        /// <summary>
        /// selfEdit says whether this column may be edited at all; editable also requires readOnly
        /// to be false.
        /// </summary>
        public RowColumn(DataRow row, bool selfEdit) : base(row)
        {
            this.selfEdit = selfEdit;
        }

        public RowColumn(DataRow row, bool selfEdit, IPublicUtil util) : base(row, util)
        {
            this.selfEdit = selfEdit;
        }

        public override string xtype
        {
            get
            {
                // Computed only once; an explicitly set value or an earlier result is kept.
                if (string.IsNullOrEmpty(_xtype))
                {
                    _xtype = PublicUtil.GetEColumnTypeByCType(FdType);
                    // Reading editor first fills _valekey through util, so the valeqkey check that
                    // follows sees the util result. Columns whose editor does not keep its own
                    // value use editColumn, and read-only combos use comboboxColumn. Both fall
                    // back to gridcolumn when DataSource is empty.
                    if (editor != null && !valeqkey)
                    {
                        _xtype = "editor.editColumn";
                        if (string.IsNullOrEmpty(DataSource))
                            _xtype = "gridcolumn";
                    }
                    else if (!editable && uneditor != null)
                    {
                        _xtype = "editor.comboboxColumn";
                        if (string.IsNullOrEmpty(DataSource))
                            _xtype = "gridcolumn";
                    }
                    else if (_xtype == "gridcolumn" && FieldDbType > 0)
                    {
                        // A plain gridcolumn is refined from the SQL column type when one is set.
                        _xtype = PublicUtil.TypeToColumnType(PublicUtil.SqlxtypeToProType(FieldDbType));
                    }
                    // Read-only picture fields are shown as image columns, whatever branch ran
                    // above.
                    if (FdType == ControlType.LabPic && readOnly)
                    {
                        _xtype = "imgcolumn";
                    }
                    if (editor != null && valeqkey)
                    {
                        format = "";
                    }
                }
                return _xtype;
            }
            set => _xtype = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] linknames { get; set; }
        /// <summary>
        /// Hides the base member. It is read once from the row, then false is turned into null, so
        /// only true reaches the JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public new bool? locked
        {
            get
            {
                if (!_locked.HasValue)
                {
                    _locked = _row.Get("locked", (object) null).ToBoolean();
                }

                return _locked.Value ? (bool?) true : null;
            }
            set => _locked = value;
        }

        /// <summary>
        /// 是否可扫描
        /// </summary>
        [JsonIgnore]
        public bool? scanAble
        {
            get
            {
                if (!_scanAble.HasValue)
                {
                    _scanAble = _row.Get("scanAble", (object)null).ToBoolean();
                }

                return _scanAble.Value ? (bool?)true : null;
            }
            set => _scanAble = value;
        }

        /// <summary>
        /// 扫描初始默认字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object scanField
        {
            // While scanAble is true, each read builds a new control through util.CreateControl
            // and replaces the cached one; otherwise the field keeps its earlier value, which
            // starts as null.
            get
            {
                var k = this.scanAble;
                if (k==true)
                {
                    _scanField = util.CreateControl(_row, module, false);
                }
                return _scanField;
            }
        }

        /// <summary>
        /// Row width with 100 as the default; height and disabled are always null, and hidden
        /// follows ColHidden.
        /// </summary>
        public override int? width => _row.GetRowVal("width", 100).ToInt32();

        public override int? height => null;

        public override bool? hidden => ColHidden;

        /// <summary>
        /// True when the rowspan value is truthy, otherwise null.
        /// </summary>
        public bool? autoRowspan => _row.Get("rowspan", (object) null).ToBoolean() == true ? true : default(bool?);

        public int ControlTabIndex { get; set; }

        [JsonIgnore]
        public new ControlType FdType
        {
            // The FieldType name is parsed into ControlType once; any exception while parsing
            // gives LabText. The two overrides below run on every read and are stored. A SQL type
            // that maps to bool forces LabCheckBox. A summed, non-money column whose dataFormat
            // has no yy forces LabTextInt, for example a summed quantity with format 0.00.
            get
            {
                if (!_FieldType.HasValue)
                {
                    try
                    {
                        var k = Enum.Parse(typeof(ControlType), FieldType.ToString() ?? "");
                        if (k != null)
                        {
                            _FieldType = (ControlType) k;
                        }
                    }
                    catch
                    {
                        _FieldType = ControlType.LabText;
                    }
                }

                if (PublicUtil.SqlxtypeToProType(FieldDbType) == typeof(bool))
                {
                    _FieldType = ControlType.LabCheckBox;
                }
                else if (_FieldType != ControlType.LabMoney && IsSum &&
                         (dataFormat ?? "").ToLower().IndexOf("yy") < 0)
                {
                    _FieldType = ControlType.LabTextInt;
                }

                return _FieldType ?? ControlType.LabText;
            }
        }

        /// <summary>
        /// SQL type code from the row; xtype and FdType only use it when it maps to a type.
        /// </summary>
        [JsonIgnore]
        public int FieldDbType => _row.GetRowVal(new[] {"FieldDbType"}, "").ToInt32();


        /// <summary>
        /// Only varchar and datetime map to an editor kind; anything else gives an empty string,
        /// which is still serialized.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DataType
        {
            get
            {
                var dtE = _row.GetRowVal(new[] {"datatype"}, "")?.ToString() ?? "";
                switch (dtE.ToLower())
                {
                    case "varchar":
                        return "textfield";
                    case "datetime":
                        return "datefield";
                    default:
                        return "";
                }
            }
        }

        public override bool? disabled => null;

        /// <summary>
        /// Lowercased field name, also used as dataIndex.
        /// </summary>
        [JsonIgnore]
        protected internal string fieldName => _row.GetRowVal(new[] {"fieldname"}, "").ToString().ToLower();

        /// <summary>
        /// 对应gridPanel的dataIndex
        /// </summary>
        public string dataIndex => fieldName;

        /// <summary>
        /// left and top are overridden only to keep the position out of the grid column JSON.
        /// </summary>
        [JsonIgnore]
        public override int? left
        {
            get => base.left;
            set => base.left = value;
        }

        [JsonIgnore]
        public override int? top
        {
            get => base.top;
            set => base.top = value;
        }

        /// <summary>
        /// 列名称
        /// </summary>
        public string text => string.IsNullOrEmpty(fieldLabel) ? dataIndex : fieldLabel;

        public int? TextAlign
        {
            get
            {
                // A TextAlign of 0 means unset and gives null.
                var k = _row.Get("TextAlign", _fieldLabel, 0).ToInt32();
                if (k == 0)
                {
                    return null;
                }

                return k;
            }
        }


        private string _fieldLabel;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public new string fieldLabel
        {
            // Line breaks are removed from FieldCaption. When it holds a pipe, the second
            // pipe-separated part is the column caption and the first is the band header, so
            // Sales|Qty gives Qty here and Sales in bandTitle.
            get
            {
                var k = _row.Get("FieldCaption", _fieldLabel, null) as string;
                if (!string.IsNullOrEmpty(k))
                {
                    k = k.Replace("\r\n", "");
                    if (k.IndexOf("|", StringComparison.Ordinal) > -1)
                    {
                        var ck = k.Split('|');
                        return ck[1];
                    }
                }

                return k;
            }
            set => _fieldLabel = value;
        }


        private bool? _editable;

        private bool selfEdit { get; set; }

        /// <summary>
        /// 是否可编辑的字段
        /// </summary>
        /// <returns></returns>
        public bool editable
        {
            // The value is cached on first read, so it reflects readOnly and selfEdit at that
            // moment.
            get { return _editable ?? (_editable = !readOnly && selfEdit) ?? false; } set
            {
                // Setting it also clears readOnly on a Field editor; reading editor here may call
                // util to build it.
                _editable = value;
                if (editor != null && editor is Field)
                {
                    ((Field) editor).readOnly = false;
                }
            }
        }

        private object _uneditor;

        /// <summary>
        /// 编辑模式下，编辑器不可编辑时，用于下拉框时显示的不可编辑下拉框
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object uneditor
        {
            get
            {
                // Reading editor runs its getter, which may store a combo in _uneditor. That value
                // is only kept when the column is not editable, because a read that returns the
                // editor clears it.
                if (_uneditor == null)
                {
                    var k = editor;
                }
                return _uneditor;
            }
            set { _uneditor = value; }
        }

        private object _editor;

        /// <summary>
        /// 可编辑的字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object editor
        {
            get
            {
                // Built once per instance for every type except checkbox and link columns; if util
                // returns null, the call is repeated on later reads. The out flag becomes
                // valeqkey, and a ComboBox returned with the flag false is also kept as uneditor.
                if (FdType != ControlType.LabCheckBox && FdType!=ControlType.LabModuleLink && FdType!=ControlType.LabLink && _editor == null && disabled != true)
                {
                    var k = true;
                    _editor = util.GetGridColumnEditType(this, _row, module, out k);
                    _valekey = k;
                    if (k == false)
                    {
                        if (_editor != null && _editor is ComboBox)
                        {
                            _uneditor = _editor;
                        }
                    }
                }
                // A non-editable column serializes no editor, and an editable one clears uneditor,
                // so only one of the two is sent.
                if (editable == false)
                    return null;
                _uneditor = null;
                return _editor;
            }
        }

        /// <summary>
        /// Marks editable cells with the editable CSS class.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string tdCls => editable ? "editable" : null;

        private bool? _valekey;

        public bool valeqkey
        {
            get
            {
                // With no editor and no flag from util, valeqkey defaults to true.
                if (!_valekey.HasValue && editor == null)
                {
                    var k = true;
                    _valekey = k;
                }
                return _valekey ?? true;
            }
            set => _valekey = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? TagId
        {
            get
            {
                // Only positive tag ids are serialized; 0 or a missing value gives null.
                var k = _row.GetRowVal("tagid", 0).ToInt32();
                if (k > 0)
                {
                    return k;
                }

                return null;
            }
        }

        private object _fDefaultVal = null;

        public object fDefaultVal
        {
            get
            {
                if (_fDefaultVal == null)
                {
                    // Values starting with @ become an empty string; a null result is not cached
                    // and is read again next time.
                    _fDefaultVal = _row.Get("defaultValue", _fDefaultVal, null);
                    if ((_fDefaultVal?.ToString() ?? "").StartsWith("@"))
                    {
                        _fDefaultVal = "";
                    }
                }

                return _fDefaultVal;
            }
        }

        public string StoreFieldType => PublicUtil.GetEFieldTypeByCType(FdType,format);

        protected internal object StoreField
        {
            get
            {
                // An empty defaultval is replaced by the per-type default for FdType.
                var dv = defaultval;
                if (string.IsNullOrEmpty(defaultval?.ToString() ?? ""))
                {

                    dv = PublicUtil.GetDefaultValByCType(FdType);
                }
                object validate = null;
                // A column that does not allow blanks gets a Presence validator; otherwise
                // validate stays null.
                if (!allowBlank)
                {
                    validate = new[]
                    {
                         new VBase()
                        {
                            type ="Presence"
                        }
                    };
                }

                // The anonymous object uses text as its name and the store type derived from
                // FdType and format.
                return new
                {
                    name = text,
                    dataIndex,
                    storeType = StoreFieldType,
                    defaultVal = dv,
                    format,
                    validate
                };
            }
        }
        /// <summary>
        /// 属于构件字段时构件头部描述
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string bandTitle
        {
            get
            {
                // The part before the first pipe of FieldCaption when it holds one; otherwise the
                // bandtitle value.
                var k = _row.Get("FieldCaption", _fieldLabel, null) as string;
                if (!string.IsNullOrEmpty(k))
                {
                    k = k.Replace("\r\n", "");
                    if (k.IndexOf("|", StringComparison.Ordinal) > -1)
                    {
                        var ck = k.Split('|');
                        return ck[0];
                    }
                }
                return _row.GetRowVal("bandtitle", "") as string;
            }
        }
        /// <summary>
        ///  属于构件字段时，构件包含字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] bandFields
        {
            get
            {
                // A title taken from the caption pipe names only this column. A bandtitle value
                // instead lists its members in bandfield, split on | or , and lowercased, so
                // A|B,,C gives a, b, c. An empty bandfield or no title gives null.
                if (!string.IsNullOrEmpty(bandTitle))
                {
                    if (string.IsNullOrEmpty(_row.GetRowVal("bandtitle", "") as string))
                    {
                        return new string[] { dataIndex };
                    }
                    else
                    {
                        var k = _row.GetRowVal("bandfield", null) as string;
                        if (!string.IsNullOrEmpty(k))
                        {
                            return k.ToLower().Split("|,".ToCharArray()).Where(str => !string.IsNullOrEmpty(str)).ToArray();
                        }
                    }
                }
                return null;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string href
        {
            get
            {
                // Link columns send valueField as href, with dm giving an empty string; handCode
                // does the same for module link columns, and other types give null.
                if (FdType == ControlType.LabLink)
                {
                    return valueField == "dm" ? "" : valueField;
                }
                return null;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string handCode
        {
            get
            {
                if (FdType == ControlType.LabModuleLink)
                {
                    return valueField == "dm" ? "" : valueField;
                }
                return null;
            }
        }
    }
}
