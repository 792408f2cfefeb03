/*
 * Wraps a DataRow of menu and module settings as an object whose properties read columns from the
 * row on demand, and most of them cache what they read in private fields that the setters also
 * write. Most getters pass their cached field to DataTableUtil.Get along with the column name, so
 * setter values and row values meet in that call. Editing state such as IdValue, Updrow, the
 * left-record table and the parent and detail links lives in plain properties. The JSON attributes
 * decide which properties are serialized, and several skip null values.
 */
using Talsanix.Web.Core.Util;
using System;
using System.Data;
using System.Collections;

namespace Talsanix.WebErp.Core.Entities
{
    public class Module
    {
        [Newtonsoft.Json.JsonIgnore]
        public virtual string Fromkey
        {
            get
            {
                // Non-empty text is cached in _fromkey and returned. A null or empty result gives
                // null and leaves _fromkey unchanged.
                object fromkey = DataTableUtil.Get(_row, "fromkey", _fromkey);
                if (fromkey != null && !string.IsNullOrEmpty(fromkey.ToString()))
                    return (_fromkey = fromkey.ToString());
                return null;
            }
            set
            {

                // The assigned value only reaches callers through the next DataTableUtil.Get call
                // in the getter, which receives it as the third argument.
                _fromkey = value;
            }
        }

        /// <summary>
        /// This row is the source for every column-backed getter, and it is protected, so derived
        /// classes can read it too.
        /// </summary>
        protected System.Data.DataRow _row;
        private string _fromkey;
        private string _menuName;
        private string _toolsName;
        private string _moduleId;
        private string _menuPrefix;
        private string _menuId;
        private Hashtable _leftRecord;
        
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MenuName
        {
            get
            { 
                // Looks up the columns menuname and menucaption. Once a non-null name is cached,
                // the row is not read again, and assigning null makes the next read go back to the
                // row.
                return _menuName ?? (_menuName = DataTableUtil.Get(_row, new string[] { "menuname", "menucaption" }, _menuName) as string);
            }
            set
            {
                _menuName = value;
            }
        }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ToolsName
        {
            get
            {
                // Cached like MenuName, but a tools name equal to the menu name is reported as
                // null. For example, both being "Orders" gives null, so the property is left out
                // of JSON.
                _toolsName = _toolsName ?? (_toolsName = DataTableUtil.Get(_row, new string[] { "ToolsName" }, _toolsName) as string);
                if (_toolsName == MenuName) return null;
                return _toolsName;
            }
        }
        public string ModuleId
        {
            get
            {
                // The module id comes from the MenuCode column and is cached after the first
                // non-null read.
                return _moduleId ?? (_moduleId = DataTableUtil.Get(_row, "MenuCode", _moduleId) as string);
            }
            set
            {
                _moduleId = value;
            }
        }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MenuPrefix
        {
            get
            {
                // The row is read on every call. A non-empty result is lowercased and stored, so
                // "SAL" becomes "sal" and replaces any value given to the setter. An empty result
                // returns the stored field unchanged.
                var prefix = DataTableUtil.Get(_row, "MenuPrefix", _menuPrefix) as string;
                if (!string.IsNullOrEmpty(prefix)) {
                    _menuPrefix = prefix.ToLower();
                }
                return _menuPrefix;
            }
            set
            {
                _menuPrefix = value;
            }
        }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MenuId
        {
            get
            {
                // Nothing is cached here. Each read goes back to the row, and the setter's value
                // only reaches callers through the argument passed to DataTableUtil.Get.
                return DataTableUtil.Get(_row, "MenuId", _menuId) as string;
            }
            set
            {
                _menuId = value;
            }
        }

        public virtual string MasterTable { get; set; }

        public virtual string IdField { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string IdValue { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string IdentityId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        protected internal DataRow Updrow { get; set; }
        
        [Newtonsoft.Json.JsonIgnore]
        public Hashtable LeftRecord
        {
            get
            {
                // SLeftRecord is decoded only once. Later changes to SLeftRecord are not seen
                // until LeftRecord is set to null.
                if (_leftRecord == null && !string.IsNullOrEmpty(SLeftRecord))
                {
                    _leftRecord = (Hashtable)JSON.Decode(SLeftRecord);
                }
                return _leftRecord;
            }
            set
            {
                _leftRecord = value;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public Hashtable PopPms { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string SLeftRecord { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Module ParentModule { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public BaseDetailModule DetailModule { get; set; }

        /// <summary>
        /// 是否新增
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsAdd { get { return string.IsNullOrWhiteSpace(IdValue); } }

        private bool? _noGridLine = default(bool?);
        /// <summary>
        /// grid 是否画网格标记
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool? NoGridLine
        {
            get
            {
                // The noGridLine column is converted to a boolean only while no value is stored,
                // so assigning null forces a fresh read.
                if (!_noGridLine.HasValue)
                {
                    _noGridLine = StructUtil.ToBoolean(DataTableUtil.Get(_row, "noGridLine"));
                }
                // The getter yields true or null, never false. A column value of false is stored
                // as false yet returned as null.
                if (_noGridLine.Value) return true;
                return default(bool?);
            }
            set
            {
                _noGridLine = value;
            }
        }

        private bool? _hideColumnHeader = default(bool?);
        /// <summary>
        /// grid 是否画标题
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool? HideColumnHeader
        {
            get
            {
                if (!_hideColumnHeader.HasValue)
                {
                    // Same tri-state rule as NoGridLine, driven by the hideColumnHeader column.
                    _hideColumnHeader = StructUtil.ToBoolean(DataTableUtil.Get(_row, "hideColumnHeader"));
                }
                if (_hideColumnHeader.Value) return true;
                return default(bool?);
            }
            set
            {
                _hideColumnHeader = value;
            }
        }

        private bool? _noRownumber = default(bool?);
        /// <summary>
        /// grid 是否有行号标记
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool? NoRownumber
        {
            get
            {
                if (!_noRownumber.HasValue)
                {
                    // Same tri-state rule again, driven by the noRownumber column: true when set,
                    // otherwise null.
                    _noRownumber = StructUtil.ToBoolean(DataTableUtil.Get(_row, "noRownumber"));
                }
                if (_noRownumber.Value) return true;
                return default(bool?);
            }
            set
            {
                _noRownumber = value;
            }
        }
        public Module()
        {
        }

        /// <summary>
        /// The row is kept and read at access time, so later column changes show up in getters that
        /// do not cache, such as MenuId and MenuPrefix.
        /// </summary>
        public Module(DataRow row)
        {
            this._row = row;
        }
    }
}
