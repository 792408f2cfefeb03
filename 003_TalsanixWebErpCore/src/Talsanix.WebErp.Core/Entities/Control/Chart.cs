/*
 * Describes a chart control built from a configuration DataRow and exposes its settings as JSON
 * properties for the client. Nearly every getter reads a column of _row through DataTableUtil and
 * also passes along the value last given to the setter, so a setter alone may not decide what is
 * read back. charttype drives both xtype and seriestype. Several getters cache what they first
 * read from the row in their backing field. They turn zero, false or empty into null, so
 * NullValueHandling.Ignore drops those settings from the output.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities.Enums;
using Newtonsoft.Json;
using System;
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class Chart : RowComponent
    {
        /// <summary>
        /// Maps charttype to the client component: 1 and 2 both give chart.Bar, 3 gives chart.Pie
        /// and 13 gives chart.Funnel. Any other value, including 0 when the row has no charttype,
        /// falls back to chart.Base.
        /// </summary>
        public override string xtype
        {
            get
            {
                switch (charttype)
                {
                    case 1: return "chart.Bar";
                    case 2: return "chart.Bar";
                    case 3: return "chart.Pie";
                    case 13: return "chart.Funnel";
                }
                return "chart.Base";
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string seriestype {
            get {
                if (Enum.IsDefined(typeof(ChartType),charttype))
                {
                    return Enum.Parse(typeof(ChartType),charttype.ToString()).ToString().ToLower();
                }
                return null;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Object option { set; get; }
        /// <summary>
        /// Reads the charttitle column and hands the public _charttile field to the lookup.
        /// </summary>
        public string charttitle
        {
            get { return DataTableUtil.GetRowVal(_row, "charttitle",_charttile) as string; }
            set { _charttile = value; }
        }
        [JsonIgnore]
        public int charttype
        {
            set { _charttype = value; }
            get { return DataTableUtil.GetRowVal(_row, "charttype", _charttype, 0).ToInt32(); }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string chartcolor
        {
            set { chartcolordf = value; }
            get { return DataTableUtil.GetRowVal(_row, "chartcolor") as string; }
        }
        [JsonIgnore]
        public string chartcolordf
        {
            set { _chartcolordf = value; }
            get { return DataTableUtil.GetRowVal(_row, "chartcolordf", _chartcolordf) as string; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string xlabelfield
        {
            set { _xlabelfield = value; }
            // Writes what the lookup returns back into _xlabelfield in its original case and
            // lower-cases only the returned copy. Null or empty is returned as is.
            get {
                _xlabelfield= DataTableUtil.GetRowVal(_row, "xlabelfield", _xlabelfield) as string;
                if (!string.IsNullOrEmpty(_xlabelfield))
                {
                    return _xlabelfield.ToLower();
                }
                return _xlabelfield;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string yvaluefield
        {
            set { _yvaluefield = value; }
            // Unlike xlabelfield, stores the lower-cased name back into _yvaluefield, so later
            // reads pass the lowered value to the lookup. yvaluefield1 and yvaluefield2 below
            // follow the same pattern for their own columns.
            get {
                _yvaluefield = DataTableUtil.GetRowVal(_row, "yvaluefield", _yvaluefield) as string;
                if (!string.IsNullOrEmpty(_yvaluefield))
                {
                    _yvaluefield =_yvaluefield.ToLower();
                }
                return _yvaluefield;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string yvaluefield1
        {
            set { _yvaluefield1 = value; }
            get
            {
                _yvaluefield1 = DataTableUtil.GetRowVal(_row, "yvaluefield1", _yvaluefield1) as string;
                if (!string.IsNullOrEmpty(_yvaluefield1))
                {
                    _yvaluefield1 = _yvaluefield1.ToLower();
                }
                return _yvaluefield1;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string yvaluefield2
        {
            set { _yvaluefield2 = value; }
            get
            {
                _yvaluefield2 = DataTableUtil.GetRowVal(_row, "yvaluefield2", _yvaluefield2) as string;
                if (!string.IsNullOrEmpty(_yvaluefield2))
                {
                    _yvaluefield2 = _yvaluefield2.ToLower();
                }
                return _yvaluefield2;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string xaxistitle
        {
            set { _xaxistitle = value; }
            get { return DataTableUtil.GetRowVal(_row, "xaxistitle", _xaxistitle) as string; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string yaxistitle
        {
            set { _yaxistitle = value; }
            get { return DataTableUtil.GetRowVal(_row, "yaxistitle", _yaxistitle) as string; }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string yaxisshared
        {
            set { _yaxisshared = value; }
            // A null from the lookup becomes an empty string, so this setting is serialized even
            // when it is absent from the row instead of being dropped.
            get { return (DataTableUtil.GetRowVal(_row, "yaxisshared", _yaxisshared) ??"").ToString(); }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? isabsolutely
        {
            set { _isabsolutely = value; }
            // Keeps null as null so the attribute omits it. Any other value goes through
            // StructUtil.ToInt32.
            get
            {
                object v = DataTableUtil.GetRowVal(_row, "isabsolutely", _isabsolutely);
                if (v == null) return null;
                return StructUtil.ToInt32(v);
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal? yscale
        {
            set { _yscale = value; }
            // As with isabsolutely, null stays null and anything else is converted with
            // StructUtil.ToDecimal.
            get {
                object v = DataTableUtil.GetRowVal(_row, "yscale", _yscale);
                if (v==null)return null;
                return StructUtil.ToDecimal(v);
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string valueVisible
        {
            set { _valueVisible = value; }
            // Like yaxisshared, a missing value is serialized as an empty string rather than
            // omitted.
            get { return (DataTableUtil.GetRowVal(_row, "valueVisible", _valueVisible)??"").ToString(); }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? xLabelFontSize {
            // Reads the row only while the backing field is null, then caches the result, so later
            // row changes are not seen until the setter resets it to null. Zero or negative sizes
            // return null: for example, 12 is sent as 12 and 0 is omitted.
            get {
                if (_xLabelFontSize == null)
                {
                    _xLabelFontSize = DataTableUtil.Get(_row, "xLabelFontSize", 0).ToInt32();
                }
                if (_xLabelFontSize <= 0 ) return null;
                return _xLabelFontSize;
            }
            set { _xLabelFontSize = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? xLabelRotate
        {
            get
            {
                // Uses the same caching as xLabelFontSize. A rotation of 45 is sent as 45, while 0
                // or any negative angle is omitted.
                if (_xLabelRotate==null)
                {
                    _xLabelRotate = DataTableUtil.Get(_row, "xLabelRotate", 0).ToInt32();
                }
                if (_xLabelRotate<= 0 ) return null;
                return _xLabelRotate;
            }
            set { _xLabelRotate = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? xLabelVisibel
        {
            // Reads the column spelled xLablVisibel. A stored true is sent as false, and false or
            // null is omitted, so the JSON can only carry false for this flag.
            get
            {
                if (_xLablVisibel == null)
                {
                    _xLablVisibel = DataTableUtil.Get(_row, "xLablVisibel", 0).ToBoolean();
                }
                if (_xLablVisibel == false || _xLablVisibel == null) return null;
                else if (_xLablVisibel == true) return false;
                return null;
            }
            set { _xLablVisibel = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? legendVisible
        {
            get
            {
                // Same shape as xLabelVisibel for the legendvisible column: true in the row
                // becomes an explicit false, and anything else is omitted.
                if (_legendVisible == null)
                {
                    _legendVisible = DataTableUtil.Get(_row, "legendvisible", 0).ToBoolean();
                }
                if (_legendVisible == false || _legendVisible == null) return null;
                else if(_legendVisible==true) return false;
                return null;
            }
            set { _legendVisible = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? xLabelInterval
        {
            get
            {
                // Fed by the labelSpaced column. Unlike the two flags above, true passes through
                // unchanged and false is omitted.
                if (_xLabelInterval == null)
                {
                    _xLabelInterval = DataTableUtil.Get(_row, "labelSpaced", 0).ToBoolean();
                }
                if (_xLabelInterval == false) return null;
                
                return _xLabelInterval;
            }
            set { _xLabelInterval = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? pieRadius
        {
            get
            {
                // Taken from the circlehollow column with the same caching. A value of 0 or less
                // is omitted; for example, 40 is sent as 40.
                if (_pieRadius == null)
                {
                    _pieRadius = DataTableUtil.Get(_row, "circlehollow", 0).ToInt32();
                }
                if (_pieRadius <= 0) return null;

                return _pieRadius;
            }
            set { _pieRadius = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string pieRoseType
        {
            get
            {
                // Reads circlejagge lower-cased and caches it. An empty result is cached as an
                // empty string, not null, so the row is not read again.
                if (_pieRoseType == null)
                {
                    _pieRoseType = (DataTableUtil.Get(_row, "circlejagge", 0) ?? "").ToString().ToLower();
                }

                // Only radius and area reach the client: "AREA" becomes area, any other non-empty
                // text such as "x" falls back to radius, and empty gives null.
                if (!string.IsNullOrEmpty(_pieRoseType))
                {
                    switch (_pieRoseType)
                    {
                        case "radius": return "radius";
                        case "area": return "area";
                        default: return "radius";
                    }
                }

                return null;
                
                
            }
            set { _pieRoseType = value; }
        }

        /// <summary>
        /// Only forwards the row to RowComponent; the getters above read it later through _row.
        /// </summary>
        public Chart(DataRow row) : base(row) { }
        /// <summary>
        /// Backing values for the setters above; each getter hands them to its row lookup instead
        /// of returning them outright.
        /// </summary>
        public string _charttile;
        private int? _charttype;
        private string _chartcolordf;
        private string _xlabelfield;
        private string _yvaluefield;
        private string _yvaluefield1;
        private string _yvaluefield2;
        private string _xaxistitle;
        private string _yaxistitle;
        private string _yaxisshared;
        private int? _isabsolutely;
        private decimal? _yscale;
        private string _valueVisible;

        /// <summary>
        /// Cache fields where null means not yet read from the row, so assigning null through a
        /// setter forces a fresh read.
        /// </summary>
        private int? _xLabelFontSize;
        private int? _xLabelRotate;
        private bool? _xLablVisibel;
        private bool? _legendVisible;
        private bool? _xLabelInterval;
        private int? _pieRadius;
        private string _pieRoseType;
    }
}
