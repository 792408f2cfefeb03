/*
 * Plain text input whose maximum length comes from the LimitMaxValue column and whose client type
 * switches to displayfield when it has no name.
 */
using Newtonsoft.Json;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class TextField : Field
    {
        /// <summary> 
        /// 文本框
        /// </summary>
        public TextField(DataRow row):base(row) {
            defaultXtype = "textfield";
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? maxLength
        {
            get
            {
                // Only a boxed int from the row becomes a limit. 0 is turned into null, and null
                // is left out of the JSON, so no length cap is sent.
                int? limit = DataTableUtil.GetRowVal(_row, "LimitMaxValue", null) as int?;
                return limit == 0 ? null : limit;
            }
        }
        private string _emptyText;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string emptyText
        {
            get
            {
                return _emptyText ;
            }
            set { _emptyText = value; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string type { get; set; }

        public override string xtype
        {
            get
            {
                // Writes displayfield into the base xtype, so once read without a name the type
                // stays displayfield even if a name is set later.
                if (string.IsNullOrEmpty(this.name))
                {
                    base.xtype = "displayfield";
                }
                return base.xtype;
            }
            set
            {
                base.xtype = value;
            }
        }
    }
}
