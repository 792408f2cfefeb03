/*
 * A checkbox field whose value is a nullable bool, falling back to defaultval as a boolean until
 * one is set.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class Checkbox : Field
    {
        public Checkbox(DataRow row) : base(row)
        {
            defaultXtype = "checkbox";
        }

        private bool? _value;

        public override object value
        {
            get
            {
                if (!_value.HasValue)
                    return defaultval.ToBoolean();

                return _value.Value;
            }
            // Every assigned value is converted, so once set the stored value is never null.
            set => _value = value.ToBoolean();
        }
    }
}
