/*
 * Text box paired with a button that runs the OpenEditor client handler, both created lazily on
 * the first read of items. tabIndex and SetDefaultVal address the text box as items[0], so it must
 * stay first in the list.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities.Enums;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class TextAreaEditor : Field
    {
        public TextAreaEditor(DataRow row) : base(row) {
            xtype = "fields.textareaeditor";
        }

        protected internal string icon { get; set; }
        protected internal string glyph { get; set; }

        public override int? tabIndex
        {
            set { ((TextField)items[0]).tabIndex = value; }
        }

        private List<Component> _items;
        public override IList<Component> items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<Component>();
                    // Built from the same row and 30 units narrower than this control. With width
                    // 250, the text box is 220 wide and the 25-wide icon button sits at 221 with
                    // matching height.
                    TextField textField = new TextField(_row)
                    {
                        top = 0,
                        left = 0,
                        width = width - 30
                    };
                    Button btn = new Button()
                    {
                        xtype="button.IconTextButton",
                        width = 25,
                        top= 1,
                        left=textField.width+1,
                        height=textField.height,
                        handler = "OpenEditor"
                    };
                    _items.Add(textField);
                    _items.Add(btn);
                }
                return _items;
            }
        }
        /// <summary>
        /// Puts the row's value under this field's name into the text box, defaulting to an empty
        /// string.
        /// </summary>
        public override void SetDefaultVal(DataRow updrow)
        {
            ((TextField)items[0]).defaultval = DataTableUtil.GetRowVal(updrow,name,"");
        }
    }
}
