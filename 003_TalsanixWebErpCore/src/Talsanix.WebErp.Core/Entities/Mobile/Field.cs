/*
 * Exposes one field-definition DataRow as a mobile field whose getters read columns on demand,
 * with Newtonsoft.Json attributes shaping the payload: members marked to ignore nulls drop out
 * when their column is missing, and JsonIgnore members are not serialized at all. Read-only and
 * hidden states are built in layers. They start from column flags and are then narrowed by
 * per-user operation and read purview lists; read-only is also narrowed by the owning module's
 * kind. Purview results, the read-only and hidden flags and the resolved default are cached in
 * nullable fields, and setters can preset them before a getter first runs.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.Web.Core.Entities.Enums;
using Newtonsoft.Json;
using System.Data;
using System.Linq;

namespace Talsanix.WebErp.Core.Entities.Mobile {

    /// <summary>
    /// 字段定义
    /// </summary>
    public class Field : RowComponent {
        /// <summary>
        /// Owning module, used by isreadonly and passed to default-value resolution; with the
        /// one-argument constructor it stays null, so the module type checks in isreadonly are
        /// false.
        /// </summary>
        private Module module;

        public Field(DataRow row) : base(row) { }

        public Field(DataRow row, IPublicUtil util, Module module) : base(row, util) {
            this.module = module;
        }

        /// <summary>
        /// Always null, and null is omitted from JSON, so a mobile field never emits an xtype;
        /// assignments are discarded.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public override string xtype {
            get { return null; }
            set { }
        }

        /// <summary>
        /// 字段Id
        /// </summary>
        public int id {
            get { return DataTableUtil.GetRowVal(_row, "id", 0).ToInt32(); }
        }

        /// <summary>
        /// 字段类型
        /// </summary>
        public int fieldtype {
            // A missing column falls back to the string "0", so fieldtype reads as 0.
            get { return DataTableUtil.GetRowVal(_row, "fieldtype", "0").ToInt32(); }
        }

        /// <summary>
        /// 字段名称
        /// </summary>
        public string fieldname {
            // A null column becomes an empty string before lowercasing, so the name is never null
            // and comparisons against it need lowercase names.
            get { return ((DataTableUtil.GetRowVal(_row, "fieldname", "") ?? "").ToString()).ToLower(); }
        }

        /// <summary>
        /// 字段标题
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fieldcaption {
            get { return DataTableUtil.GetRowVal(_row, "fieldcaption") as string; }
        }

        private bool? _readOnly;
        /// <summary>
        /// 只读
        /// </summary>
        public bool isreadonly {
            get {
                // The Edit column is read only on first access; later reads keep whatever
                // _readOnly holds, including a value set through the setter.
                _readOnly = _readOnly ?? DataTableUtil.GetRowVal(_row, "Edit", false).ToBoolean();
                // A field not yet read-only becomes read-only when the user lacks operation
                // purview, e.g. Edit false, OperPurview "a,b", user "c" gives true.
                if (!_readOnly ?? false) {
                    _readOnly = !OperPurview;
                }
                if (!_readOnly ?? false) {
                    // Report modules and detail modules force every still-editable field to
                    // read-only; this getter never turns a true flag back to false.
                    if (module is BaseModule && ((BaseModule)module).IsReport || module is BaseDetailModule) {
                        _readOnly = true;
                    }
                }
                return _readOnly.Value;
            }
            // Setting false does not guarantee an editable field, because the purview and module
            // checks run again on the next read.
            set { _readOnly = value; }
        }

        /// <summary>
        /// 是否允许复制
        /// </summary>
        public bool iscopy {
            get { return DataTableUtil.GetRowVal(_row, "copy", false).ToBoolean(); }
        }

        /// <summary>
        /// 是否允许为空
        /// </summary>
        public bool isempty {
            get { return DataTableUtil.GetRowVal(_row, "nullable", true).ToBoolean(); }
        }

        /// <summary>
        /// 非空时的提示
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string nulltipmsg {
            get { return DataTableUtil.GetRowVal(_row, "nulltipmsg") as string; }
        }


        /// <summary>
        /// 是否查询条件控件
        /// </summary>
        public bool issearchcontrol {
            get {
                // Any positive layout coordinate or size marks a search control; all four missing
                // or non-positive means it is not one.
                int left = DataTableUtil.Get(_row, "ControlLeft", "").ToInt32();
                int top = DataTableUtil.Get(_row, "ControlTop", "").ToInt32();
                int width = DataTableUtil.Get(_row, "ControlWidth", "").ToInt32();
                int height = DataTableUtil.Get(_row, "ControlHeight", "").ToInt32();
                return left > 0 || top > 0 || width > 0 || height > 0;
            }
        }

        [JsonIgnore]
        public string fieldsql {
            get { return DataTableUtil.GetRowVal(_row, "fieldsql") as string; }
        }

        /// <summary>
        /// 键值
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string valuemember {
            get { return DataTableUtil.GetRowVal(_row, "valuemember") as string; }
        }

        /// <summary>
        /// 显示成员
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string displaymember {
            get { return DataTableUtil.GetRowVal(_row, "displaymember") as string; }
        }

        /// <summary>
        /// 附加
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string othermember {
            get { return DataTableUtil.GetRowVal(_row, "othermember") as string; }
        }

        /// <summary>
        /// 计算公式
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string calcexpress {
            get { return DataTableUtil.GetRowVal(_row, "calcexpress") as string; }
        }

        /// <summary>
        /// 排序编号
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string calcorderid {
            get { return DataTableUtil.GetRowVal(_row, "calcorderid") as string; }
        }

        /// <summary>
        /// 模块字段排序
        /// </summary>
        [JsonIgnore]
        public int orderid {
            get { return DataTableUtil.GetRowVal(_row, "orderid").ToInt32(); }
        }

        /// <summary>
        /// 数据联合查询SQL
        /// </summary>
        [JsonIgnore]
        public string unionsql {
            get { return DataTableUtil.GetRowVal(_row, "unionsql") as string; }
        }

        /// <summary>
        /// 联合查询表中要显示的字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string unionfield {
            get { return DataTableUtil.GetRowVal(_row, "unionfield") as string; }
        }

        /// <summary>
        /// 数据格式化
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string dataformat {
            get { return DataTableUtil.GetRowVal(_row, "dataformat") as string; }
        }

        /// <summary>
        /// 弹出添加模块
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string addmodule {
            get { return (DataTableUtil.GetRowVal(_row, "AddModule") as string); }
        }

        /// <summary>
        /// 弹出添加模块加载附加数据
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string addmodulespec {
            get { return (DataTableUtil.GetRowVal(_row, "AddModuleSpec") as string); }
        }

        /// <summary>
        /// textbox输入框提示
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string hinttext {
            get { return DataTableUtil.GetRowVal(_row, "hinttext") as string; }
        }

        /// <summary>
        /// 文本颜色
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fontcolor {
            get { return DataTableUtil.GetRowVal(_row, "fontcolor") as string; }
        }

        public override bool? disabled {
            // The setter stores into base.disabled, and the getter passes that stored value plus
            // false to the row lookup.
            get { return DataTableUtil.GetRowVal(_row, "disabled", base.disabled, false).ToBoolean(); }
            set {
                base.disabled = value;
            }
        }

        private bool? _hidden = null;
        /// <summary>
        /// 隐藏
        /// </summary>
        public bool disabled2 {
            get {
                // Search controls are never hidden, whatever the disabled2 column, width or
                // purview say.
                if(issearchcontrol) return false;
                // Hidden when disabled2 is true or width is 0; since width falls back to "0" when
                // neither width nor ControlWidth is set, a field with no width is hidden.
                _hidden = (DataTableUtil.GetRowVal(_row, "disabled2", _hidden, false).ToBoolean() || width == 0);
                if (!_hidden ?? false) {
                    // A still-visible field is hidden only when the user has neither operation nor
                    // read purview; either one keeps it shown.
                    _hidden = !OperPurview && !ReadPurview;
                }
                return _hidden ?? false;
            }
            set {
                _hidden = value;
            }
        }

        /// <summary>
        /// 宽度
        /// </summary>
        [JsonIgnore]
        public override int? width {
            // Tries the width column, then ControlWidth, then "0".
            get { return DataTableUtil.GetRowVal(_row, new string[] { "width", "ControlWidth" }, "0").ToInt32(); }
        }

        /// <summary>
        /// 默认值
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual string defaultsource {
            get { return DataTableUtil.GetRowVal(_row, "defaultvalue") as string; }
        }

        private object _defaultvalue;
        public virtual object defaultvalue {
            get {
                // Stores the raw result of resolving defaultsource for the mobile platform. The
                // first read returns it concatenated with an empty string, so null comes back as
                // ""; later reads return the stored object itself. A null result is not cached, so
                // resolution runs again on each read.
                return _defaultvalue ?? ((_defaultvalue = util.GetDefaultValue(defaultsource, module, PmType.Mobile)) + "" ?? "");
            }
            set {
                _defaultvalue = value;
            }
        }
        
        /// <summary>
        /// 字段数据
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object fielddata { get; set; }
        
        /// <summary>
        /// Null until first evaluated; the setter can preset it so the column is never checked.
        /// </summary>
        private bool? _operPurview = null;
        /// <summary>
        /// 操作权限
        /// </summary>
        [JsonIgnore]
        public bool OperPurview {
            get {
                if(_operPurview != null) {
                    return _operPurview ?? true;
                }
                string val = (DataTableUtil.Get(_row, "OperPurview", "") + "");
                // An empty OperPurview column grants everyone; otherwise the comma-split list must
                // contain the exact user id, e.g. "u1,u2" grants u2, but "u1, u2" splits to " u2"
                // and does not.
                _operPurview = string.IsNullOrEmpty(val) || val.Split(',').Contains(User.UserId);
                return _operPurview ?? true;
            }
            set { _operPurview = value; }
        }

        private bool? _readPurview = null;
        /// <summary>
        /// 只读权限
        /// </summary>
        [JsonIgnore]
        public bool ReadPurview {
            get {
                if(_readPurview != null) {
                    return _readPurview ?? true;
                }
                string val = (DataTableUtil.Get(_row, "ReadPurview", "") + "");
                // Same rule as OperPurview, applied to ReadPurview; the cached result feeds
                // disabled2.
                _readPurview = string.IsNullOrEmpty(val) || val.Split(',').Contains(User.UserId);
                return _readPurview ?? true;
            }
            set { _readPurview = value; }
        }
    }
}
