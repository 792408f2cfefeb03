/*
 * Shapes for media assets and templates. They cover asset metadata returned to callers, the
 * internal storage record with its storage key, and thumbnail requests for screens and templates.
 * They also cover the global template catalog with paging, search, sort and storage-mode fields.
 * Summary and detail template types both carry StorageMode, and the catalog adds CenterAvailable,
 * CanManage and a status message beside the page of items. Types that hold lists initialize them
 * to empty in the constructor.
 */
using System;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    /// <summary>
    /// 资源元数据响应。
    /// 外部媒体访问统一通过资源标识换取短期候选地址，避免暴露服务端文件或对象存储的横纵目录。
    /// </summary>
    public sealed class AssetDto
    {
        public Guid AssetId { get; set; }
        public string OriginalFileName { get; set; }
        public string MediaType { get; set; }
        public string Extension { get; set; }
        public long FileSizeBytes { get; set; }
        /// <summary>
        /// Carried as a string; its encoding is whatever the producer writes.
        /// </summary>
        public string Sha256 { get; set; }
        /// <summary>
        /// Width and Height are nullable, so assets with no pixel dimensions can leave them null.
        /// </summary>
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string Purpose { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ArchivedAt { get; set; }
        /// <summary>GET /media/assets/{id} 返回 302 到短期候选地址。</summary>
        public string Url { get; set; }
    }

    /// <summary>
    /// 写入媒体存储的受控内部结果。
    /// 它通常被传给 local/MinIO/dual，不能直接当作前端响应对象返回。
    /// </summary>
    public sealed class AssetContentDto
    {
        public Guid AssetId { get; set; }
        public string OriginalFileName { get; set; }
        /// <summary>
        /// StorageKey appears only on this type; AssetDto has no such member, so a response built
        /// from AssetDto cannot carry it.
        /// </summary>
        public string StorageKey { get; set; }
        public string MediaType { get; set; }
        public long FileSizeBytes { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class ArchiveAssetCommand
    {
        public Guid AssetId { get; set; }
    }

    public sealed class GenerateScreenThumbnailCommand
    {
        public Guid ScreenId { get; set; }
        public Guid AssetId { get; set; }
    }

    public sealed class GenerateTemplateThumbnailCommand
    {
        public Guid TemplateId { get; set; }
        public Guid AssetId { get; set; }
        /// <summary>
        /// Holds the template version the caller worked from, as an int like the version numbers on
        /// the template DTOs.
        /// </summary>
        public int ExpectedVersionNo { get; set; }
    }

    /// <summary>
    /// Wraps a plain item list with no total or paging fields, unlike
    /// TemplateCatalogQueryResultDto.
    /// </summary>
    public sealed class TemplateListDto
    {
        public TemplateListDto()
        {
            Items = new List<TemplateSummaryDto>();
        }
        public IList<TemplateSummaryDto> Items { get; set; }
    }

    public sealed class GlobalTemplateSummaryDto
    {
        public Guid TemplateId { get; set; }
        public string Name { get; set; }
        public string SourceType { get; set; }
        public int CurrentVersionNo { get; set; }
        public string ThumbnailPath { get; set; }
        /// <summary>
        /// GlobalTemplateDto repeats this flag together with the full DocumentJson and Checksum.
        /// </summary>
        public bool RequiresConfiguration { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ArchivedAt { get; set; }
        public string StorageMode { get; set; }
    }

    public sealed class GlobalTemplateDto
    {
        public Guid TemplateId { get; set; }
        public string Name { get; set; }
        public string SourceType { get; set; }
        public int VersionNo { get; set; }
        public int SchemaVersion { get; set; }
        public string DocumentJson { get; set; }
        public string Checksum { get; set; }
        public string ThumbnailPath { get; set; }
        public bool RequiresConfiguration { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string StorageMode { get; set; }
        /// <summary>
        /// Nullable, unlike VersionNo, so it can stay null when no specific version number was
        /// asked for.
        /// </summary>
        public int? RequestedVersionNo { get; set; }
    }

    public sealed class GlobalTemplateCatalogDto
    {
        public GlobalTemplateCatalogDto()
        {
            Items = new List<GlobalTemplateSummaryDto>();
        }

        public IList<GlobalTemplateSummaryDto> Items { get; set; }
        /// <summary>
        /// Kept apart from Items.Count, so it can count all matches while Items holds only one
        /// page.
        /// </summary>
        public int Total { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public string StorageMode { get; set; }
        public bool CenterAvailable { get; set; }
        public bool CanManage { get; set; }
        public string StatusMessage { get; set; }
    }

    public sealed class QueryGlobalTemplatesCommand
    {
        public string Search { get; set; }
        public string State { get; set; }
        public string SortBy { get; set; }
        public string SortDirection { get; set; }
        /// <summary>
        /// Page and PageSize get no defaults here, so both are 0 when omitted.
        /// </summary>
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    public sealed class PublishGlobalTemplateCommand
    {
        public Guid SourceTemplateId { get; set; }
        /// <summary>
        /// SourceTemplateId is required while GlobalTemplateId is nullable, so the command can be
        /// sent with or without an existing global template id.
        /// </summary>
        public Guid? GlobalTemplateId { get; set; }
        public int ExpectedVersionNo { get; set; }
        public string Name { get; set; }
        public string ThumbnailPath { get; set; }
    }

    public sealed class ImportGlobalTemplateCommand
    {
        public Guid TemplateId { get; set; }
        /// <summary>
        /// The import, rename and id-only global template commands all pair the template id with a
        /// StorageMode string.
        /// </summary>
        public string StorageMode { get; set; }
        public string Name { get; set; }
    }

    public sealed class RenameGlobalTemplateCommand
    {
        public Guid TemplateId { get; set; }
        public string StorageMode { get; set; }
        public string Name { get; set; }
    }

    public sealed class GlobalTemplateCommand
    {
        public Guid TemplateId { get; set; }
        public string StorageMode { get; set; }
    }
}
