/*
 * An image field whose source path defaults to the field's default value.
 */
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class Image : Field
    {
        public Image(DataRow row) : base(row)
        {
            defaultXtype = "img";
        }

        private string _src;

        /// <summary>
        /// An empty src is replaced by defaultval on read and then cached.
        /// </summary>
        public string src
        {
            get
            {
                if (string.IsNullOrEmpty(_src))
                    _src = defaultval?.ToString() ?? "";
                return _src;
            }
            set { _src = value; }
        }
    }
}
