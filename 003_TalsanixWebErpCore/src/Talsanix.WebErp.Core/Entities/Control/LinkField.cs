/*
 * Link control whose value field name comes from the ValueMember column, lower-cased, with
 * optional href and handCode passed to the client.
 */
using System;
using Newtonsoft.Json;
using System.Data;
using Talsanix.Web.Core.Util;
namespace Talsanix.WebErp.Core.Entities.Control
{
    public class LinkField : Field
    {
        public LinkField(DataRow row)
            : base(row)
        {
            xtype = "linkfield";
        }
        private string _valueField;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string valueField
        {
            get
            {
                // Because of ??, only a null backing field triggers the row lookup; an empty
                // string stays empty and yields "". The backing field keeps the original case and
                // only the returned name is lower-cased, so OrderNo comes back as orderno.
                if (string.IsNullOrEmpty(_valueField))
                {
                    _valueField = _valueField ?? DataTableUtil.Get(_row, "ValueMember", null) as string;
                    if (!string.IsNullOrEmpty(_valueField))
                    {
                        return _valueField.ToLower();
                    }                                        
                    return "";                    
                }
                return _valueField.ToLower();
            }
            set
            {
                _valueField = value;
            }
        }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string href { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string handCode { get; set; }
        public string _href;
    }
}
