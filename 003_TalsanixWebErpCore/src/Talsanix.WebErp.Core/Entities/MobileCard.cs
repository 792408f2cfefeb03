/*
 * Holds display settings for a card element taken from a DataRow: position, size, fonts, colours,
 * flags and an optional display condition. Each property reads its column through _row.Get once,
 * with a fixed second argument, and caches the result in its own field. Setters overwrite that
 * cache, so an assigned value wins over the row. Values read with as string stay null when the
 * column is not a string, and because a null cache counts as empty they are read again on the next
 * access.
 */
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Util;
using System.Data;

namespace Talsanix.WebErp.Core.Entities
{
    public class MobileCard
    {
        private System.Data.DataRow _row;
        public MobileCard()
        {

        }
        public MobileCard(DataRow row)
            : this()
        {
            this._row = row;
        }
        private string _groupName;
        [Newtonsoft.Json.JsonIgnore]
        public string GroupName { get { return _groupName ?? (_groupName = _row.Get("groupname", "") as string); } set { _groupName = value; } }
        private string _colName;
        [Newtonsoft.Json.JsonIgnore]
        public string ColName { get { return _colName ?? (_colName = _row.Get("colname", "") as string); } set { _colName = value; } }

        private string _groupVisible;
        [Newtonsoft.Json.JsonIgnore]
        public bool GroupVisible { get { if (_groupVisible == null) { _groupVisible = _row.Get("groupvisible", "") + ""; } return _groupVisible != "0"; } }

        private string _groupDetail;
        [Newtonsoft.Json.JsonIgnore]
        public string GroupDetail { get { if (_groupDetail == null) { _groupDetail = _row.Get("groupdetail", "") + ""; } return _groupDetail; } }

        private int? _rowId;
        public int RowId
        {
            get
            {
                // The assignment inside ?? both caches the converted number and yields it, so the
                // column is converted only on the first read. RowId, ColId, MxId, RowHeight,
                // FontSize and LineHeight work the same way.
                return (_rowId ?? (_rowId = _row.Get("rowid", "").ToInt32())).Value;
            }
            set { _rowId = value; }
        }
        private int? _colId;
        public int ColId
        {
            get
            {
                return (_colId ?? (_colId = _row.Get("colid", "").ToInt32())).Value;
            }
            set { _colId = value; }
        }
        private int? _mxId;
        [Newtonsoft.Json.JsonIgnore]
        public int MxId
        {
            get
            {
                return (_mxId ?? (_mxId = _row.Get("mxid", "").ToInt32())).Value;
            }
            set { _mxId = value; }
        }
        private int? _rowHeight;
        public int RowHeight
        {
            get
            {
                return (_rowHeight ?? (_rowHeight = _row.Get("rowheight", "").ToInt32())).Value;
            }
            set { _rowHeight = value; }
        }

        private string _width;
        public string width { get { return _width ?? (_width = _row.Get("width", "") + ""); } set { _width = value; } }
        private bool? _splitLine;
        /// <summary>
        /// SplitLine, Bold, Fitalic, FStrikeLine and RightAlign pass "0" to Get, convert the result
        /// with ToBoolean and cache it after the first read.
        /// </summary>
        public bool SplitLine { get { return (_splitLine ?? (_splitLine = _row.Get("splitline", "0").ToBoolean())).Value; } set { _splitLine = value; } }
        private string _displayText;
        /// <summary>
        /// Content is backed by the displaytext column.
        /// </summary>
        public string Content { get { return _displayText ?? (_displayText = _row.Get("displaytext", "") as string); } set { _displayText = value; } }
        private string _fontFamilyt;
        public string FontFamily { get { return _fontFamilyt ?? (_fontFamilyt = _row.Get("fontname", "") as string); } set { _fontFamilyt = value; } }

        private int? _fontSize;
        public int FontSize
        {
            get
            {
                return (_fontSize ?? (_fontSize = _row.Get("fontsize", "").ToInt32())).Value;
            }
            set { _fontSize = value; }
        }

        private int? _lineHeight;
        public int LineHeight
        {
            get
            {
                return (_lineHeight ?? (_lineHeight = _row.Get("lineHeight", "").ToInt32())).Value;
            }
            set { _lineHeight = value; }
        }
        private string _fColor;
        public string FColor { get { return _fColor ?? (_fColor = _row.Get("fcolor", "") as string); } set { _fColor = value; } }

        private string _bgColor;
        public string BgColor { get { return _bgColor ?? (_bgColor = _row.Get("bcolor", "") as string); } set { _bgColor = value; } }

        private string _dbColor;
        public string DbColor { get { return _dbColor ?? (_dbColor = _row.Get("dbcolor", "") as string); } set { _dbColor = value; } }

        private string _dfColor;
        public string DfColor { get { return _dfColor ?? (_dfColor = _row.Get("dfcolor", "") as string); } set { _dfColor = value; } }
        private bool? _bold;
        public bool Bold { get { return (_bold ?? (_bold = _row.Get("fbold", "0").ToBoolean())).Value; } set { _bold = value; } }
        private bool? _fitalic;
        public bool Fitalic { get { return (_fitalic ?? (_fitalic = _row.Get("fitalic", "0").ToBoolean())).Value; } set { _fitalic = value; } }
        private bool? _fstrikeline;
        public bool FStrikeLine { get { return (_fstrikeline ?? (_fstrikeline = _row.Get("fstrikeline", "0").ToBoolean())).Value; } set { _fstrikeline = value; } }
        private bool? _rightAlign;
        public bool RightAlign { get { return (_rightAlign ?? (_rightAlign = _row.Get("RightAlign", "0").ToBoolean())).Value; } set { _rightAlign = value; } }
        private int? _displayType;
        public int DType { get { return (_displayType ?? (_displayType = _row.Get("displayType", "").ToInt32())).Value; } set { _displayType = value; } }
        private string _displayCond;
        /// <summary>
        /// Only a non-empty condition is cached. On a miss the displayCond column is read, and
        /// non-empty text goes through SqlToCode and then ReqSqlPmsByRow with null first arguments
        /// before it is cached. An empty result is looked up again on the next read, and assigning
        /// an empty string also falls back to the row.
        /// </summary>
        public string Cond { get { if (!string.IsNullOrEmpty(_displayCond)) return _displayCond; _displayCond = _row.Get("displayCond", _displayCond, null) as string; if (!string.IsNullOrEmpty(_displayCond)) { _displayCond = PublicUtil.ReqSqlPmsByRow(null, null, PublicUtil.SqlToCode(_displayCond)); } return _displayCond; } set { _displayCond = value; } }
        private int? _align;
        /// <summary>
        /// Passes "1" to Get as the second argument before the ToInt32 conversion, unlike the other
        /// numbers, which pass an empty string.
        /// </summary>
        public int Align { get { return (_align ?? (_align = _row.Get("textAlign", "1").ToInt32())).Value; } set { _align = value; } }
    }
}
