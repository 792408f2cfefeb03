/*
 * Image upload field that reads an upload count and an image source setting from its configuration
 * row.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities.Enums;
using Newtonsoft.Json;
namespace Talsanix.WebErp.Core.Entities.Control
{ 
    public class ImageFiled : Field
    {
        public ImageFiled(DataRow row):base(row)
        {
            defaultXtype = "field.imgupload";
        }
        public int fNums
        {
            get
            {
                // A null LimitMaxValue counts as "1", so fNums is 1 when no limit is set.
                return StructUtil.ToInt32(LimitMaxValue ?? "1");
            }
        }
        
        public bool uFolder = true;

        private string _sourceType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sourceType
        {
            get {
                // Reads the bmpsource column only while the backing field is null. An empty result
                // is returned as null and left out of the JSON.
                _sourceType=_sourceType ?? (DataTableUtil.Get(_row, "bmpsource","") ?? "").ToString();
                if (string.IsNullOrEmpty(_sourceType)) return null;
                return _sourceType;
            }
            set
            {
                _sourceType = value;
            }
        }
    }
}
