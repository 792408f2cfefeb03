/*
 * Wraps one workflow step row together with the history rows recorded for that step and shapes
 * them for JSON output. Plain values come through GetVal, which RowBase and PropertyBase resolve
 * from the row and cache per name, so a value stored with SetVal takes precedence over the row.
 * HisRec condenses the history into one Hashtable, and stepName uses it to add operator and timing
 * lines below the step name. Properties marked NullValueHandling.Ignore are left out of the JSON
 * when null, which is why several getters turn empty or false results into null.
 */
using Talsanix.Web.Core.Util;
using System;
using System.Data;
using System.Linq;

namespace Talsanix.WebErp.Core.Entities
{
    public class FlowStepInfo : RowBase
    {
        protected DataRow[] _his;
        /// <summary>
        /// The history array is kept by reference and read again on every HisRec access; null or
        /// empty means the step has no history.
        /// </summary>
        public FlowStepInfo(DataRow row, DataRow[] his) : base(row)
        {
            this._his = his;
        }
        public int id { get { return GetVal("id").ToInt32(); } }
        /// <summary>
        /// A null column becomes an empty string, and the text is trimmed with its newlines
        /// removed, so the name is one line before stepName adds its own line breaks.
        /// </summary>
        public string StepName { get { return (GetVal("stepName") ?? "").ToString().Trim().Replace("\n", ""); } }
        public string stepName
        {
            get
            {
                if (HisRec != null)
                {
                    // The duration is measured from the last history record's happentime to its
                    // opertime.
                    var dates = DateTimeUtil.GetDateDiff(HisRec["happentime"].ToDateTime(), HisRec["opertime"].ToDateTime());
                    // The label is the operator names in parentheses, an arrow, then the duration
                    // or, when that is empty, a fixed text; opertime follows on a new line with
                    // its spaces turned into tabs.
                    string date = $"({HisRec["operatorname"]})→{(string.IsNullOrEmpty(dates) ? "秒速通过" : dates)}\n" + (HisRec["opertime"] + "").Replace(" ", "\t");
                    return StepName + "\n" + date;
                }
                return StepName;
            }
        }
        public int stepCode { get { return GetVal("stepcode").ToInt32(); } }
        private int? _stepOver;
        /// <summary>
        /// Read from the stepover column once and cached; the setter replaces the cache, so later
        /// reads return the assigned number.
        /// </summary>
        public int stepOver { get { if (!_stepOver.HasValue) { _stepOver = GetVal("stepover").ToInt32(); } return _stepOver.Value; } set { _stepOver = value; } }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string operUser { get { string o = GetVal("operUser") as string; if (!string.IsNullOrEmpty(o)) return o.Trim(','); return null; } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string viewUser { get { return GetVal("viewUser") as string; } }
        private bool? _mulitAudit;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? multiAudit { get { if (!_mulitAudit.HasValue) { _mulitAudit = GetVal("multiAudit").ToBoolean(); } return _mulitAudit == false ? new bool?() : _mulitAudit; } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object stepTime { get { return GetVal("stepTime"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object AffirmBak { get { return GetVal("AffirmBak"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object flowcharTagId { get { return GetVal("flowcharTagId"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object flowcharWidth { get { return GetVal("flowcharWidth"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object flowcharHeght { get { return GetVal("flowcharHeght"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object FlowCharfillcolor { get { return GetVal("FlowCharfillcolor"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFlowCharfillcolor { get { return GetVal("LeftFlowCharfillcolor"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFlowCharWidth { get { return GetVal("LeftFlowCharWidth"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object fontSize { get { return GetVal("fontSize"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object fontColor { get { return GetVal("fontColor"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFlowCharTagId { get { return GetVal("LeftFlowCharTagId"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object fontWeight { get { return GetVal("fontWeight"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object fontFamily { get { return GetVal("fontFamily"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFontFamily { get { return GetVal("LeftFontFamily"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFontSize { get { return GetVal("LeftFontSize"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFontColor { get { return GetVal("LeftFontColor"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFontWeight { get { return GetVal("LeftFontWeight"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object LeftFlowCharHeight { get { return GetVal("LeftFlowCharHeight"); } }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object FlowCharScale { get { return GetVal("FlowCharScale"); } }


        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object flowcharLineHeght { get { return GetVal("flowcharLineHeght"); } }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Hashtable HisRec
        {
            get
            {
                // The last history row supplies the base fields of the combined record.
                var dict = _his == null || _his.Length == 0 ? null : _his.Last().ToHashTable();
                // With more than one row, operator ids and names become comma-joined lists over
                // all rows, e.g. operators A then B give "A,B", and advice becomes name：advice
                // entries joined with </br>.
                if (dict != null && _his.Length > 1)
                {
                    dict["operatorid"] = _his.Select(row => row["operatorid"]).ToArray().SJoin(",");
                    dict["operatorname"] = _his.Select(row => row["operatorname"]).ToArray().SJoin(",");
                    dict["operAdvice"] = _his.Select(row => row["operatorname"] + "：" + row["operAdvice"]).ToArray().SJoin("</br>");
                }
                return dict;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string NextSteps
        {
            get { return GetVal("NextStepCode") + ""; }
            // Stores the value in the property cache, so later reads return it instead of the
            // row's NextStepCode column for as long as it is non-null.
            set { SetVal("NextStepCode", value); }
        }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int[] NextStepCode
        {
            get
            {
                // Empty pieces are dropped, so "3,5,,7" gives [3, 5, 7]; an empty string yields no
                // codes, and the property then returns null, which leaves it out of the JSON.
                var res = NextSteps.Split(',').Where(code => !string.IsNullOrEmpty(code)).Select(code => code.ToInt32()).ToArray();
                if (res == null || res.Length == 0) return null; return res;
            }
        }
    }
}
