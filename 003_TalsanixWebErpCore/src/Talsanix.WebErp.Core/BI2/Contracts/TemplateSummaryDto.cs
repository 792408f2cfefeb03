/*
 * Carries one template row for listing as plain settable properties: identity, name, source type,
 * current version number, thumbnail, configuration flag, audit fields and optional group. It has
 * no behaviour.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    // 模板列表项（P_BI2_Template，可带分组）。
    public sealed class TemplateSummaryDto
    {
        public Guid TemplateId { get; set; }
        public string Name { get; set; }
        public string SourceType { get; set; }
        public int CurrentVersionNo { get; set; }
        public Guid? ThumbnailAssetId { get; set; }
        public bool RequiresConfiguration { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Stays null while no archive time is recorded.
        /// </summary>
        public DateTime? ArchivedAt { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
    }
}
