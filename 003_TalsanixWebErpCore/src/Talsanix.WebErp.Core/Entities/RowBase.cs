/*
 * Feeds row values into the PropertyBase cache: GetVal passes the row's result for a name as the
 * default, so non-null SetVal values override the row.
 */
using System.Data;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    public class RowBase : PropertyBase
    {
        protected System.Data.DataRow _row;
        public RowBase(System.Data.DataRow row)
        {
            this._row = row;
        }
        protected override object GetVal(string name, object defautVal = null)
        {
            return base.GetVal(name, _row.Get(name, defautVal) ?? defautVal);
        }
    }
}
