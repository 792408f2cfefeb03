/*
 * Location picker made of a text box, a button that runs the OpenLocationMap client handler, and
 * seven hidden fields named after this field with suffixes for coordinates and address parts. The
 * children are created on the first read of items and are later addressed only by index. tabIndex
 * and SetDefaultVal therefore depend on the order in which the children are added. SetDefaultVal
 * fills the text box and the three coordinate hiddens from a data row.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Talsanix.WebErp.Core.Entities.Enums;
using System.Data;
using Talsanix.Web.Core.Util;
namespace Talsanix.WebErp.Core.Entities.Control
{
    public class MapLocationField : Field
    {
        protected internal string icon { get; set; }
        protected internal string glyph { get; set; }

        public MapLocationField(DataRow row) : base(row) {
            defaultXtype = "maplocationfield";
        }

        public override int? tabIndex
        {
            set { ((TextField)items[0]).tabIndex = value; }
        }

        private List<Component> _items;
        public override IList<Component> items
        {
            get {
                if (_items == null) {
                    _items = new List<Component>();
                    Hidden latitude_hidden = new Hidden(null)
                    {
                        name = name+"_latitude"
                    };

                    Hidden longitude_hidden = new Hidden(null)
                    {
                        name = name + "_longitude"
                    };

                    Hidden txtItude_hidden = new Hidden(null)
                    {
                        name = name + "_itude"
                    };

                    Hidden province_hidden = new Hidden(null)
                    {
                        name = name + "_province"
                    };
                    Hidden city_hidden = new Hidden(null)
                    {
                        name = name + "_city"
                    };
                    Hidden district_hidden = new Hidden(null)
                    {
                        name = name + "_district"
                    };
                    Hidden street_hidden = new Hidden(null)
                    {
                        name = name + "_street"
                    };


                    // The text box reuses this field's row and leaves 30 units for the button.
                    // With width 300, the box is 270 wide and the 25-wide button starts at 271
                    // with the same height.
                    TextField textField = new TextField(_row)
                    {
                        top = 0,
                        left = 0,
                        width = width - 30,
                    };

                    Button btn = new Button()
                    {
                        width = 25,
                        top = 1,
                        left = textField.width + 1,
                        height = textField.height,
                        handler = "OpenLocationMap"
                    };

                    // Add order fixes the indexes: 0 text box, 1 button, 2 longitude, 3 latitude,
                    // 4 itude, then province, city, district and street at 5 to 8. Latitude is
                    // created first but added after longitude.
                    _items.Add(textField);
                    _items.Add(btn);
                    _items.Add(longitude_hidden);
                    _items.Add(latitude_hidden);
                    _items.Add(txtItude_hidden);
                    _items.Add(province_hidden);
                    _items.Add(city_hidden);
                    _items.Add(district_hidden);
                    _items.Add(street_hidden);

                }
                return _items;
            }
        }
        /// <summary>
        /// Reads the columns name, name_longitude, name_latitude and name_itude, defaulting each to
        /// an empty string. The province, city, district and street hiddens are not filled here.
        /// </summary>
        public override void SetDefaultVal(DataRow updrow)
        {
            ((TextField)items[0]).defaultval = DataTableUtil.GetRowVal(updrow, name, "");
            ((Hidden)items[2]).defaultval = DataTableUtil.GetRowVal(updrow, name + "_longitude", "");
            ((Hidden)items[3]).defaultval = DataTableUtil.GetRowVal(updrow, name + "_latitude", "");
            ((Hidden)items[4]).defaultval = DataTableUtil.GetRowVal(updrow, name + "_itude", "");
        }
        
    }
}
