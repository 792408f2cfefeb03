/*
 * Read-only label control whose text is the fieldLabel from its configuration row; xtype is fixed
 * to label.
 */
using Newtonsoft.Json;
using Talsanix.Web.Core.Util;
using System.Data;
namespace Talsanix.WebErp.Core.Entities.Control
{
    public class LabelField : Field
    {
        public LabelField(DataRow row):base(row)
        {
            xtype = "label";
        }

        public string text
        {
            get {
                return fieldLabel;
            }
        }

    }
}
