/*
 * Request and response shapes for datasets: a mutable draft tracked by a long revision, numbered
 * versions with definition, schema and checksum, previews of a draft or a version, file imports
 * into a version, and batched queries of published versions for a screen. DatasetDraftDto extends
 * the summary with the definition JSON. The preview and query types share DatasetSelectionContext
 * to pass a parent key value. The batch command's list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using Talsanix.WebErp.Core.BI2.Data;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    public sealed class DatasetSelectionContext
    {
        /// <summary>
        /// Typed as object, so a key of any type can pass through, and null is allowed.
        /// </summary>
        public object ParentKeyValue { get; set; }
    }

    public class DatasetSummaryDto
    {
        public Guid DatasetId { get; set; }
        /// <summary>
        /// Nullable, so a dataset can exist with no data source attached; CreateDatasetCommand and
        /// DatasetVersionDto use the same nullable id.
        /// </summary>
        public Guid? DataSourceId { get; set; }
        public string Name { get; set; }
        public string DatasetType { get; set; }
        public long DraftRevision { get; set; }
        /// <summary>
        /// Both published fields are nullable, so an unpublished dataset can leave them null while
        /// DraftRevision still holds a value.
        /// </summary>
        public int? PublishedVersionNo { get; set; }
        public Guid? PublishedDatasetVersionId { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }
    }

    public sealed class DatasetDraftDto : DatasetSummaryDto
    {
        public string DefinitionJson { get; set; }
    }

    public sealed class DatasetVersionDto
    {
        public Guid DatasetVersionId { get; set; }
        public Guid DatasetId { get; set; }
        public Guid? DataSourceId { get; set; }
        public string DatasetType { get; set; }
        public int VersionNo { get; set; }
        public string DefinitionJson { get; set; }
        public string SchemaJson { get; set; }
        public string ParameterSchemaJson { get; set; }
        public string Checksum { get; set; }
        public string PublishedBy { get; set; }
        public DateTime PublishedAt { get; set; }
    }

    public sealed class CreateDatasetCommand
    {
        public Guid? DataSourceId { get; set; }
        public string Name { get; set; }
        public string DatasetType { get; set; }
        public string DefinitionJson { get; set; }
    }

    public sealed class SaveDatasetDraftCommand
    {
        public Guid DatasetId { get; set; }
        /// <summary>
        /// Carries the draft revision the caller last saw, with the same long type as
        /// DatasetSummaryDto.DraftRevision.
        /// </summary>
        public long ExpectedRevision { get; set; }
        public string DefinitionJson { get; set; }
    }

    public sealed class DatasetCommand
    {
        public Guid DatasetId { get; set; }
    }

    /// <summary>
    /// Preview is explicitly a draft operation.  The browser-facing backend
    /// contract is always DefinitionJson.
    /// </summary>
    public sealed class PreviewDatasetCommand
    {
        /// <summary>
        /// Unlike PreviewDatasetVersionCommand, this targets a dataset id and carries the
        /// definition JSON to preview rather than a version id.
        /// </summary>
        public Guid DatasetId { get; set; }
        public string DefinitionJson { get; set; }
        /// <summary>
        /// Maps parameter names to object values; nothing here restricts the value types, and the
        /// property itself may be null.
        /// </summary>
        public IDictionary<string, object> Parameters { get; set; }
        public DatasetSelectionContext Selection { get; set; }
    }

    public sealed class PreviewDatasetVersionCommand
    {
        public Guid DatasetVersionId { get; set; }
        public IDictionary<string, object> Parameters { get; set; }
        public DatasetSelectionContext Selection { get; set; }
    }

    public sealed class PublishDatasetCommand
    {
        public Guid DatasetId { get; set; }
        public long ExpectedRevision { get; set; }
    }

    /// <summary>
    /// Links an import to both the dataset and the specific version, with VersionNo repeating that
    /// version's number; RowCount is an int while FileSizeBytes is a long.
    /// </summary>
    public sealed class FileImportDto
    {
        public Guid FileImportId { get; set; }
        public Guid DatasetId { get; set; }
        public Guid DatasetVersionId { get; set; }
        public int VersionNo { get; set; }
        public string OriginalFileName { get; set; }
        public string PhysicalTableName { get; set; }
        public int RowCount { get; set; }
        public long FileSizeBytes { get; set; }
        public DateTime ImportedAt { get; set; }
        public string ImportedBy { get; set; }
    }

    public sealed class UploadFileDatasetResultDto
    {
        public DatasetVersionDto Version { get; set; }
        public FileImportDto Import { get; set; }
    }

    public sealed class PublishedDatasetQuery
    {
        public Guid DatasetVersionId { get; set; }
        public IDictionary<string, object> Parameters { get; set; }
        public DatasetSelectionContext Selection { get; set; }
    }

    public sealed class QueryPublishedDatasetsCommand
    {
        /// <summary>
        /// Starts Queries as an empty list so callers can add entries without a null check; a
        /// caller or deserializer can still set it to null.
        /// </summary>
        public QueryPublishedDatasetsCommand()
        {
            Queries = new List<PublishedDatasetQuery>();
        }

        public Guid ScreenId { get; set; }
        public IList<PublishedDatasetQuery> Queries { get; set; }
        /// <summary>
        /// The share token and password sit beside ScreenId, so one command shape serves both
        /// screen and share access.
        /// </summary>
        public string ShareToken { get; set; }
        public string SharePassword { get; set; }
    }

    /// <summary>
    /// Row-set result whose column names are the ones expected by charts.
    /// </summary>
    public sealed class PublishedDatasetResultDto
    {
        public Guid DatasetVersionId { get; set; }
        public IList<IDictionary<string, object>> Rows { get; set; }
        public IList<DatasetField> Fields { get; set; }
        /// <summary>
        /// Stale, LastSuccessAt and ErrorCode travel with the rows; LastSuccessAt is not nullable,
        /// so it is DateTime.MinValue when never set.
        /// </summary>
        public bool Stale { get; set; }
        public DateTime LastSuccessAt { get; set; }
        public string ErrorCode { get; set; }
    }
}
