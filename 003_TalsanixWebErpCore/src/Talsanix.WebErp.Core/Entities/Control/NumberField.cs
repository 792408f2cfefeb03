/*
 * Text field variant whose default client type is numberfield; everything else is inherited from
 * TextField.
 */
using Talsanix.WebErp.Core.Entities.Enums;
using System.Data;
using Newtonsoft.Json;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class NumberField : TextField
    {
        public NumberField(DataRow row):base(row) {
            defaultXtype = "numberfield";
        }
    }
}
