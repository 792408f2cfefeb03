/*
 * Turns one DataRow of display settings into a list of inline-style entries, and then into a
 * brace-wrapped style string. The row is kept and read on demand. The string properties cache
 * their first non-null value, while the size and flag properties reread the row on every access.
 * Callers build the list with ToSArray and pass it to the static ToStyleStr.
 */
using System.Collections;
using System.Data;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities
{
    public class ModuleColor
    {
        DataRow row;
        public ModuleColor(DataRow row)
        {
            this.row = row;
        }

        /// <summary>
        /// _cond caches Cond, and a value set through the setter wins over the row. A null result
        /// is looked up in the row again on the next read.
        /// </summary>
        string _cond;
        public string Cond
        {
            get
            {
                _cond = _cond ?? DataTableUtil.Get(row, "Cond", null) as string;
                return _cond;
            }
            set { _cond = value; }
        }
		
        string _fontColor;
        string FontColor
        {
            get
            {
                _fontColor = _fontColor ?? DataTableUtil.Get(row, "FontColor", null) as string;
                return _fontColor;
            }
            set { _fontColor = value; }
        }
		
        /// <summary>
        /// Not cached; a size of zero or less adds no font-size entry in ToSArray.
        /// </summary>
        int FontSize
        {
            get
            {
                return StructUtil.ToInt32(DataTableUtil.Get(row, "fontsize", null));
            }
        }

        string _backColor;
        string BackColor
        {
            get
            {
                _backColor = _backColor ?? DataTableUtil.Get(row, "BackColor", null) as string;
                return _backColor;
            }
            set { _backColor = value; }
        }

        /// <summary>
        /// The flags pass "0" as the default to DataTableUtil.Get and convert the result with
        /// StructUtil.ToBoolean.
        /// </summary>
        bool Bold
        {
            get
            {
                return StructUtil.ToBoolean(DataTableUtil.Get(row, "Bold", "0"));
            }
        }

        bool IncLine
        {
            get
            {
                return StructUtil.ToBoolean(DataTableUtil.Get(row, "IncLine", "0"));
            }
        }

        bool DeleteLine
        {
            get
            {
                return StructUtil.ToBoolean(DataTableUtil.Get(row, "DeleteLine", "0"));
            }
        }

        bool UnderLine
        {
            get
            {
                return StructUtil.ToBoolean(DataTableUtil.Get(row, "UnderLine", "0"));
            }
        }

        /// <summary>
        /// Each set attribute adds one entry in a fixed order. For example, FontColor red, Bold
        /// true and fontsize 12 give color:'red', 'font-weight':600 and 'font-size':'12px'.
        /// </summary>
        public ArrayList ToSArray()
        {
            var styles = new ArrayList();
            if (!string.IsNullOrEmpty(FontColor))
            {
                styles.Add(string.Format("color:'{0}'", FontColor));
            }
            if (!string.IsNullOrEmpty(BackColor))
            {
                styles.Add(string.Format("'background-color':'{0}'", BackColor));
            }
            if (Bold)
            {
                styles.Add("'font-weight':600");
            }
            if (FontSize > 0)
            {
                styles.Add(string.Format("'font-size':'{0}px'", FontSize));
            }
            if (IncLine)
            {
                styles.Add("'font-style':'italic'");
            }
            // DeleteLine takes precedence: when both it and UnderLine are set, only line-through
            // is added, so the list never holds two text-decoration entries.
            if (DeleteLine)
            {
                styles.Add("'text-decoration':'line-through'");
            }
            else if (UnderLine)
            {
                styles.Add("'text-decoration':'underline'");
            }
            return styles;
        }
        /// <summary>
        /// Joins the entries with commas through ListUtil.SJoin and wraps them in one pair of
        /// braces, e.g. {color:'red','font-weight':600}. A null or empty list gives null rather
        /// than "{}".
        /// </summary>
        public static string ToStyleStr(ArrayList styles)
        {
            if (styles != null && styles.Count > 0)
            {
                return string.Format("{{{0}}}", ListUtil.SJoin(styles, ","));
            }
            else
            {
                return null;
            }
        }
    }
}
