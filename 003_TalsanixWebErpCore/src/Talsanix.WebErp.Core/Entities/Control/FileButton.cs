/*
 * A file button field that sets xtype directly instead of defaultXtype and carries a caption text.
 */
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class FileButton : Field
    {
        public FileButton(DataRow row) : base(row)
        {
            xtype = "filebutton";
        }

        public string text { get; set; }
    }
}
