/*
 * A fieldset container field whose title and collapsed state come from its configuration row.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.Entities.Control
{
    /// <summary>
    /// 字段集容器
    /// </summary>
    public class FieldSet : Field
    {
        public FieldSet(DataRow row) : base(row)
        {
            defaultXtype = "fieldset";
        }

        public FieldSet(DataRow row, IPublicUtil util) : base(row, util)
        {
            defaultXtype = "fieldset";
        }

        public string title => _row.Get(new[] {"FieldCaption", "GroupName"}, "").ToString();

        /// <summary>
        /// Inverts isexpand, which defaults to 1, so a row without that value is expanded.
        /// </summary>
        public bool collapsed => !(_row.Get("isexpand", "1")).ToBoolean();
    }
}
