/*
 * Declares three service contracts for big-screen dashboards. The first covers the screen
 * lifecycle: drafts, edit leases, validation, publishing, versions and archiving. The second
 * covers reusable content: templates, template groups, assets and thumbnails. The third covers
 * data: data sources, ERP modules, datasets, share links and audit records. Almost every member
 * takes a BigScreenActor first. QuerySharedDatasets and ResolveShareLink take only a command
 * object, and WriteAudit takes a request id ahead of the actor. Several members take an explicit
 * bool admin or canManage flag, so the caller decides elevated access and passes it in.
 */
using System;
using System.Collections.Generic;
using Talsanix.Web.Core.Attributes;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.WebErp.Core.BI2.Data;

namespace Talsanix.WebErp.Core.BI2.Services
{
    /// <summary>
    /// Most operations that change a screen take a command object, while read calls such as
    /// GetDraft, ListVersions and GetPublishedScreen take the screen Guid directly.
    /// </summary>
    public interface IBigScreenService
    {
        IList<ScreenSummaryDto> ListScreens(BigScreenActor actor);

        ScreenQueryResultDto QueryScreens(BigScreenActor actor, QueryScreensCommand command);

        ProjectCatalogQueryResultDto QueryProjectCatalog(BigScreenActor actor, QueryScreensCommand command);

        ScreenDraftDto CreateScreen(BigScreenActor actor, CreateScreenCommand command);

        ScreenDraftDto DuplicateScreen(BigScreenActor actor, DuplicateScreenCommand command);

        void RenameScreen(BigScreenActor actor, RenameScreenCommand command);

        void RestoreArchivedScreen(BigScreenActor actor, RestoreScreenCommand command);

        ScreenDraftDto GetDraft(BigScreenActor actor, Guid screenId);

        /// <summary>
        /// Acquiring a lease returns an EditLeaseDto, and renewing one returns the same type.
        /// </summary>
        EditLeaseDto AcquireEditLease(BigScreenActor actor, AcquireLeaseCommand command);

        /// <summary>
        /// Unlike acquisition, renewal takes the screen id and a Guid lease token as bare arguments
        /// rather than a command.
        /// </summary>
        EditLeaseDto RenewEditLease(BigScreenActor actor, Guid screenId, Guid leaseToken);

        /// <summary>
        /// Release returns nothing and takes an admin flag from the caller alongside the lease
        /// token.
        /// </summary>
        void ReleaseEditLease(BigScreenActor actor, Guid screenId, Guid leaseToken, bool admin);

        long SaveDraft(BigScreenActor actor, SaveDraftCommand command);

        /// <summary>
        /// Migration and the restore of the pre-migration draft share one result type,
        /// ScreenMigrationResultDto.
        /// </summary>
        ScreenMigrationResultDto MigrateDraftToGoView(BigScreenActor actor, MigrateDraftCommand command);

        ScreenMigrationResultDto RestorePreMigrationDraft(BigScreenActor actor, RestoreMigrationCommand command);

        ValidationDto ValidateDraft(BigScreenActor actor, Guid screenId);

        PublishResultDto PublishDraft(BigScreenActor actor, PublishDraftCommand command);

        IList<ScreenVersionDto> ListVersions(BigScreenActor actor, Guid screenId);

        /// <summary>
        /// Rollback targets a version by its integer number and returns the same PublishResultDto
        /// as PublishDraft.
        /// </summary>
        PublishResultDto RollbackVersion(BigScreenActor actor, Guid screenId, int versionNo, string releaseNote);

        void ArchiveScreen(BigScreenActor actor, Guid screenId);

        ScreenVersionDto GetPublishedScreen(BigScreenActor actor, Guid screenId);
    }

    public interface IBigScreenContentService
    {
        /// <summary>
        /// Here the elevated-access flag is called admin, while QueryTemplateCatalog receives a
        /// canManage flag instead.
        /// </summary>
        IList<TemplateSummaryDto> ListTemplates(BigScreenActor actor, ListTemplatesCommand command, bool admin);

        TemplateCatalogQueryResultDto QueryTemplateCatalog(BigScreenActor actor, QueryTemplateCatalogCommand command, bool canManage);

        IList<TemplateGroupDto> ListTemplateGroups(BigScreenActor actor);

        /// <summary>
        /// Because admin defaults to false, a call that leaves it out is made without the admin
        /// flag.
        /// </summary>
        TemplateDto GetTemplate(BigScreenActor actor, Guid templateId, bool admin = false);

        TemplateDto CreateTemplateFromScreen(BigScreenActor actor, CreateTemplateFromScreenCommand command);

        TemplateDto CreatePersonalTemplate(BigScreenActor actor, CreatePersonalTemplateCommand command);

        TemplateDto CreateTeamTemplate(BigScreenActor actor, CreateTeamTemplateCommand command);

        TemplateDto SavePersonalTemplate(BigScreenActor actor, SavePersonalTemplateCommand command, bool admin);

        ScreenDraftDto CreateScreenFromTemplate(BigScreenActor actor, CreateScreenFromTemplateCommand command);

        IList<TemplateVersionDto> ListTemplateVersions(BigScreenActor actor, Guid templateId);

        void RenameTemplate(BigScreenActor actor, RenameTemplateCommand command, bool admin);

        TemplateDto PublishTeamTemplate(BigScreenActor actor, TemplateCommand command, bool admin);

        TemplateDto UnpublishTeamTemplate(BigScreenActor actor, TemplateCommand command, bool admin);

        void ArchiveTemplate(BigScreenActor actor, TemplateCommand command, bool admin);

        TemplateGroupDto CreateTemplateGroup(BigScreenActor actor, CreateTemplateGroupCommand command);

        void RenameTemplateGroup(BigScreenActor actor, RenameTemplateGroupCommand command);

        void ReorderTemplateGroups(BigScreenActor actor, ReorderTemplateGroupsCommand command);

        void DeleteTemplateGroup(BigScreenActor actor, TemplateGroupCommand command);

        void MoveTemplateToGroup(BigScreenActor actor, MoveTemplateToGroupCommand command);

        /// <summary>
        /// The file name and declared size arrive as separate arguments next to the content stream,
        /// and the signature does not link fileSizeBytes to the stream's length.
        /// </summary>
        AssetDto UploadAsset(BigScreenActor actor, string fileName, long fileSizeBytes, string purpose, System.IO.Stream input);

        IList<AssetDto> ListAssets(BigScreenActor actor, bool includeArchived);

        AssetContentDto GetAsset(BigScreenActor actor, Guid assetId);

        void ArchiveAsset(BigScreenActor actor, Guid assetId);

        /// <summary>
        /// Screen thumbnails take no admin flag, whereas GenerateTemplateThumbnail does.
        /// </summary>
        void GenerateScreenThumbnail(BigScreenActor actor, GenerateScreenThumbnailCommand command);

        void GenerateTemplateThumbnail(BigScreenActor actor, GenerateTemplateThumbnailCommand command, bool admin);
    }

    public interface IBigScreenDataService
    {
        IList<DataSourceDto> ListDataSources(BigScreenActor actor);

        DataSourceDto CreateDataSource(BigScreenActor actor, CreateDataSourceCommand command);

        DataSourceDto UpdateDataSource(BigScreenActor actor, UpdateDataSourceCommand command);

        DataSourceTestDto TestDataSource(BigScreenActor actor, Guid dataSourceId);

        void DeleteDataSource(BigScreenActor actor, Guid dataSourceId);

        IList<ErpModuleDto> ListErpModules(BigScreenActor actor, Guid dataSourceId);

        ErpModuleDescriptionDto DescribeErpModule(BigScreenActor actor, ErpModuleCommand command);

        IList<ErpModuleDetailDto> ListErpModuleDetails(BigScreenActor actor, ErpModuleCommand command);

        IList<DatasetSummaryDto> ListDatasets(BigScreenActor actor);

        DatasetDraftDto GetDatasetDraft(BigScreenActor actor, Guid datasetId);

        IList<DatasetVersionDto> ListDatasetVersions(BigScreenActor actor, Guid datasetId);

        IList<FileImportDto> ListFileImports(BigScreenActor actor, Guid datasetId);

        DatasetDraftDto CreateDataset(BigScreenActor actor, CreateDatasetCommand command);

        long SaveDatasetDraft(BigScreenActor actor, SaveDatasetDraftCommand command);

        ValidationDto ValidateDataset(BigScreenActor actor, Guid datasetId);

        DatasetQueryResult PreviewDataset(BigScreenActor actor, PreviewDatasetCommand command);

        DatasetQueryResult PreviewDatasetVersion(BigScreenActor actor, PreviewDatasetVersionCommand command);

        DatasetVersionDto PublishDataset(BigScreenActor actor, PublishDatasetCommand command);

        /// <summary>
        /// Besides the stream, name and size, a dataset file upload carries an expectedRevision of
        /// type long.
        /// </summary>
        UploadFileDatasetResultDto UploadFileDataset(BigScreenActor actor, Guid datasetId, long expectedRevision, string fileName, long fileSizeBytes, System.IO.Stream input);

        void ArchiveDataset(BigScreenActor actor, Guid datasetId);

        IList<PublishedDatasetResultDto> QueryPublishedDatasets(BigScreenActor actor, QueryPublishedDatasetsCommand command);

        /// <summary>
        /// No actor is passed, unlike QueryPublishedDatasets, which takes the same command type
        /// together with an actor.
        /// </summary>
        IList<PublishedDatasetResultDto> QuerySharedDatasets(QueryPublishedDatasetsCommand command);

        ShareLinkDto CreateShareLink(BigScreenActor actor, CreateShareLinkCommand command);

        ShareLinkDto UpdateShareLink(BigScreenActor actor, UpdateShareLinkCommand command);

        void RevokeShareLink(BigScreenActor actor, Guid shareLinkId);

        /// <summary>
        /// Resolving a share link also takes no actor, only the command.
        /// </summary>
        ResolvedShareDto ResolveShareLink(ResolveShareLinkCommand command);

        /// <summary>
        /// The resource id is nullable, so an audit entry can record an action that has no
        /// resource. The outcome is given as a success flag plus an error code and a JSON detail
        /// string.
        /// </summary>
        void WriteAudit(Guid requestId, BigScreenActor actor, string action, string resourceType, Guid? resourceId, bool success, string errorCode, string detailJson, string ipAddress);
    }
}
