/*
 * Multi-line text field; autoHeight is backed by wk, starts null and is only serialized once
 * something sets it.
 */
using Talsanix.WebErp.Core.Entities.Enums;
using System.Data;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class TextareaField : TextField
    {
        public TextareaField(DataRow row):base(row) {
            defaultXtype = "textareafield";
        }
        private bool? wk=null;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? autoHeight { get => wk; set => wk = value; }
    }
}
