/*
 * Carries one published screen version as plain settable properties: identifiers, version and
 * schema numbers, the source revision, the document and dataset-manifest JSON, the checksum and
 * who published it, when and why. It has no behaviour.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    // 大屏已发布版本（P_BI2_ScreenVersion）；Checksum 为 SHA-256 十六进制串。
    public sealed class ScreenVersionDto
    {
        public Guid VersionId { get; set; }
        public Guid ScreenId { get; set; }
        public int VersionNo { get; set; }
        public int SchemaVersion { get; set; }
        public long SourceRevision { get; set; }
        public string DocumentJson { get; set; }
        public string DatasetManifestJson { get; set; }
        public string Checksum { get; set; }
        public string PublishedBy { get; set; }
        public DateTime PublishedAt { get; set; }
        public string ReleaseNote { get; set; }
    }
}
