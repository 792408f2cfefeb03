/*
 * Exposes a module's detail-link settings, read from its row. Each getter asks _row.Get for a
 * named column and passes the value kept by the matching setter as Get's second argument. A setter
 * only supplies that argument and does not write to the row. Results built with + "" come back as
 * empty strings rather than null, while those read with as string, as int? or as bool? can be
 * null.
 */
using System;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    public class BaseDetailModule : Module
    {
        public BaseDetailModule() { }
        public BaseDetailModule(System.Data.DataRow row)
            : base(row)
        {
        }

        [Newtonsoft.Json.JsonIgnore]
        public string DetailId { get { return _row.Get("id", null, null) + ""; } }


        private string _unionKey;
        [Newtonsoft.Json.JsonIgnore]
        public string UnionKey { get { return _row.Get("unionkey", _unionKey, null) + ""; } set { _unionKey = value; } }
        private string _unionMenuCode;
        public string UnionMenuCode { get { return _row.Get("UnionMenuCode", _unionMenuCode, null) as string; } set { _unionMenuCode = value; } }
        private string _unionField;
        /// <summary>
        /// The + "" before ToLower keeps ToLower from running on null; UnionParentField and
        /// UnionValue follow the same pattern, so all three come back lowercase and never null.
        /// </summary>
        public string UnionField { get { return (_row.Get("UnionField", _unionField, null) + "").ToLower(); } set { _unionField = value; } }
        private string _unionParentField;
        public string UnionParentField { get { return (_row.Get("UnionParentField", _unionParentField, null) + "").ToLower(); } set { _unionParentField = value; } }
        private string _unionValue;
        public string UnionValue { get { return (_row.Get("UnionValue", _unionValue, null) + "").ToLower(); } set { _unionValue = value; } }
        private string _unionSql;
        public string UnionSql { get { return _row.Get("UnionSQL", _unionSql, null) as string; } set { _unionSql = value; } }
        private string _unionCond;
        public string UnionCond { get { return _row.Get("unionCond", _unionCond, null) as string; } set { _unionCond = value; } }

        private int? _unionType;
        /// <summary>
        /// Reads the detailType column; as int? yields null unless the stored value is a boxed int.
        /// </summary>
        public int? UnionType { get { return _row.Get("detailType", _unionType, null) as int?; } set { _unionType = value; } }

        private bool? _refresh;
        public bool? Refresh { get { return _row.Get("Refresh", _refresh, null) as bool?; } set { _refresh = value; } }

        private bool? _addFlag;
        public bool? AddFlag { get { return _row.Get("AddFlag", _addFlag, null) as bool?; } set { _addFlag = value; } }

        private int? _displayrows;
        public int? DisPlayRows { get { return _row.Get("displayrows", _displayrows, null) as int?; } set { _displayrows = value; } }
    }
}
