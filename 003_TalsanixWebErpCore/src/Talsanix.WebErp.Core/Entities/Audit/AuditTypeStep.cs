/*
 * Exposes one audit-step record held in a DataRow as typed properties, reading the column on every
 * access with a default for missing values; all are JsonIgnore, so Newtonsoft skips them when
 * serializing.
 */
using System;
using System.Data;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Audit
{
    /// <summary>
    /// Properties using "as string" return null when the value is not a string, while those
    /// appending "" always return a non-null string.
    /// </summary>
    public class AuditTypeStep : AuditBase
    {
        /// <summary>
        /// The row goes to the base, whose row field every property reads.
        /// </summary>
        public AuditTypeStep(DataRow row) : base(row) {}
        /// <summary>
        /// 单据类型
        /// </summary>
        [JsonIgnore]
        public Int32 BillType { get { return DataTableUtil.Get(row, "billType", "0").ToInt32(); } }
        /// <summary>
        /// 退回步骤
        /// </summary>
        [JsonIgnore]
        public string StepBackCode { get { return DataTableUtil.Get(row, "stepBackCode", "") as string; } }
        /// <summary>
        /// 审批期限
        /// </summary>
        [JsonIgnore]
        public string StepTime { get { return DataTableUtil.Get(row, "StepTime", "") + ""; } }
        /// <summary>
        /// 自动到下一步骤
        /// </summary>
        [JsonIgnore]
        public bool AutoStep { get { return DataTableUtil.Get(row, "AutoStep", "").ToBoolean(); } }
        /// <summary>
        /// 类型编号
        /// </summary>
        [JsonIgnore]
        public string TypeKey { get { return DataTableUtil.Get(row, "typeKey", "") + ""; } }
        /// <summary>
        /// 步骤符合条件
        /// </summary>
        [JsonIgnore]
        public string StepOverCond { get { return DataTableUtil.Get(row, "StepOverCond", "") as string; } }
        /// <summary>
        /// 自动到下一步骤条件
        /// </summary>
        [JsonIgnore]
        public string AutoStepCond { get { return DataTableUtil.Get(row, "AutoStepCond", "") as string; } }
    }
}
