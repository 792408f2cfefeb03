/*
 * Wraps another field behind a checkbox. The checkbox is ticked when the wrapped field has a
 * default or current value, and the wrapped field is disabled while the box is unticked. The child
 * list is built lazily, and defaultval and tabIndex forward into it by position.
 */
using System.Collections.Generic;
using Talsanix.Web.Core.Util;
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class LabelCheckBox : Field
    {
        public LabelCheckBox(DataRow row,Field field) : base(row) {
            defaultXtype = "CheckFieldContainer";
            mainfield = field;
        }

        private Field mainfield;
        public bool hideLabel = true;



        public override object defaultval
        {
            get
            {
                return base.defaultval;
            }
            set
            {
                // Touching items builds the child list first, so index 0 must stay the checkbox
                // and index 1 the wrapped field. A null or empty value unticks the box and
                // disables the field, while "abc" ticks it and enables it.
                base.defaultval = value;
                Checkbox ckbox = (Checkbox)items[0];
                ckbox.value = !string.IsNullOrEmpty((value??"").ToString());
                Field ff=(Field)items[1];
                ff.defaultval = (value ?? "").ToString();
                Field ff1 = (Field)items[1];
                ff1.disabled = string.IsNullOrEmpty(( value ?? "").ToString());
            }
        }

        public override int? tabIndex
        {
            set { ((Field)items[1]).tabIndex =value ; }
        }

        private List<Component> _items;
        public override IList<Component> items
        {
            get {
                if (_items == null) {
                    _items = new List<Component>();
                    // Shifts the wrapped field 18 units right to make room for the checkbox, so a
                    // width of 200 leaves it 182. width is read only on the first build.
                    mainfield.top = 0;
                    mainfield.left = 18;
                    mainfield.width = width - 18;
                    Checkbox ckbox = new Checkbox(null)
                    {
                        name = name + "_ckbox",
                        xtype = "labelCheckBox",
                        value=(string.IsNullOrEmpty((mainfield.defaultval??"").ToString())&& string.IsNullOrEmpty((mainfield.value??"").ToString()))?false:true,
                        top = 3
                    };
                    mainfield.disabled = !ckbox.value.ToBoolean();
                    _items.Add(ckbox);
                    _items.Add(mainfield);
                }
                return _items;
            }
        }
    }
}
