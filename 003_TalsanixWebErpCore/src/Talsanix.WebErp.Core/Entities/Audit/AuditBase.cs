/*
 * Wraps one DataRow that describes an approval-flow step and exposes its columns as read-only
 * properties. Each property reads the row again on every access through DataTableUtil.Get, with a
 * default value, and caches nothing, so a later change to the row shows up at once. The
 * JsonProperty settings drop null strings from serialized output, and PStepCode is never
 * serialized.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Audit
{
    public class AuditBase
    {
        /// <summary>
        /// Shared with subclasses: AuditStep reads its own extra columns from this same row
        /// reference.
        /// </summary>
        protected readonly DataRow row;
        public AuditBase(DataRow row)
        {
            this.row = row;
        }
        /// <summary>
        /// 流程步骤编号
        /// </summary>
        public int ItemId { get { return DataTableUtil.Get(row, "id", "0").ToInt32(); } }
        /// <summary>
        /// 单据名键
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TypeCode { get { return DataTableUtil.Get(row, "typecode", "") as string; } }
        /// <summary>
        /// 步骤名称
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StepName { get { return DataTableUtil.Get(row, "stepname", "") as string; } }
        /// <summary>
        /// 步骤编号
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StepCode { get { var s = DataTableUtil.Get(row, "stepcode", "") + ""; if (string.IsNullOrEmpty(s)) return null; return s; } }

        /// <summary>
        /// Unlike StepCode, which turns an empty value into null so that JSON omits it, the `as
        /// string` getters return an empty string as it is and give null only when the stored value
        /// is not a string.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StepGroup { get { return DataTableUtil.Get(row, "StepGroup", "") as string; } }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ViewUser { get { return DataTableUtil.Get(row, "ViewUser", "") as string; } }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string OperUser { get { return DataTableUtil.Get(row, "OperUser", "") as string; } }

        [JsonIgnore]
        public string PStepCode { get { return DataTableUtil.Get(row, "PStepCode", "") as string; } }
    }
}
