/*
 * Hidden form field whose client type is fixed to hidden.
 */
using Talsanix.WebErp.Core.Entities.Enums;
using System.Data;
namespace Talsanix.WebErp.Core.Entities.Control
{
    public class Hidden : Field
    {
        public Hidden(DataRow row):base(row) {
            xtype = "hidden";
        }
    }
}
