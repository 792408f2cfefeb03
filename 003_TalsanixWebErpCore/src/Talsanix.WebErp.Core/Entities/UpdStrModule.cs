/*
 * Reads one row that names an update target (a guid key, table name, id field and either an id
 * value or an identity id) under short column names kept in static fields. Those names are static
 * and writable, so changing one affects every instance.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Entities;

namespace Talsanix.WebErp.Core.Entities
{
    public class UpdStrModule
    {
        protected DataRow Row;

        public static string GuidKeyName = "fk";
        public static string TableNameName = "bn";
        public static string IdFieldName = "k";
        public static string IdValueName = "v";
        public static string IdentityIdName = "Id";

        public UpdStrModule(DataRow row)
        {
            Row = row;
        }

        public string GuidKey
        {
            get { return DataTableUtil.Get(Row, GuidKeyName, "") + ""; }
        }
        public string TableName
        {
            get { return DataTableUtil.Get(Row, TableNameName, "") + ""; }
        }

        public string IdField
        {
            get { return DataTableUtil.Get(Row, IdFieldName, "") + ""; }
        }

        public string IdValue
        {
            // Read once and then cached; the setter can override it, and Valide sees the
            // overridden value.
            get { return _idValue ?? (_idValue = DataTableUtil.Get(Row, IdValueName, "") + ""); }
            set { _idValue = value; }
        }
        public string IdentityId
        {
            get { return _identityId ?? (_identityId = DataTableUtil.Get(Row, IdentityIdName, "") + ""); }
            set { _identityId = value; }
        }

        private string _idValue, _identityId;

        public bool Valide()
        {
            // True only when the key, table and id field are non-blank and at least one of IdValue
            // and IdentityId is non-blank. For example, a blank "v" is accepted if "Id" holds 7.
            return !(string.IsNullOrWhiteSpace(GuidKey) || string.IsNullOrWhiteSpace(TableName) || string.IsNullOrWhiteSpace(IdField) || (string.IsNullOrWhiteSpace(IdValue) && string.IsNullOrWhiteSpace(IdentityId)));
        }
    }
}
