/*
 * Commands and results for screen templates. They cover a paged catalog query and its result,
 * version records, and the create, save, rename and create-screen commands. They also cover group
 * management, including reordering groups and moving templates between them. The save command
 * carries an expected version number next to the new document and schema version. Lists on the
 * catalog result and the reorder command start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    public sealed class TemplateCatalogQueryResultDto
    {
        public TemplateCatalogQueryResultDto()
        {
            Items = new List<TemplateSummaryDto>();
        }
        public IList<TemplateSummaryDto> Items { get; set; }
        public int Total { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Returned with each catalog page, apart from the item list and the paging numbers.
        /// </summary>
        public int PendingLegacyScreenCount { get; set; }
    }

    public sealed class QueryTemplateCatalogCommand
    {
        public string Search { get; set; }
        public string Group { get; set; }
        public string SortBy { get; set; }
        public string SortDirection { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    public sealed class TemplateVersionDto
    {
        public Guid VersionId { get; set; }
        public Guid TemplateId { get; set; }
        public int VersionNo { get; set; }
        public int SchemaVersion { get; set; }
        public string Checksum { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public string ReleaseNote { get; set; }
    }

    public sealed class ListTemplatesCommand
    {
        public string Scope { get; set; }
        public bool IncludeArchived { get; set; }
    }

    public sealed class CreateTemplateFromScreenCommand
    {
        public Guid ScreenId { get; set; }
        public string Name { get; set; }
    }

    public sealed class CreatePersonalTemplateCommand
    {
        public string Name { get; set; }
    }

    public sealed class CreateTeamTemplateCommand
    {
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a team template can be created without a group.
        /// </summary>
        public Guid? GroupId { get; set; }
    }

    public sealed class SavePersonalTemplateCommand
    {
        public Guid TemplateId { get; set; }
        /// <summary>
        /// Holds the version the caller edited, as an int like TemplateVersionDto.VersionNo.
        /// </summary>
        public int ExpectedVersionNo { get; set; }
        public string Name { get; set; }
        public int SchemaVersion { get; set; }
        public string DocumentJson { get; set; }
    }

    public sealed class CreateScreenFromTemplateCommand
    {
        public Guid TemplateId { get; set; }
        public string Name { get; set; }
    }

    public sealed class RenameTemplateCommand
    {
        public Guid TemplateId { get; set; }
        public string Name { get; set; }
    }

    public sealed class TemplateCommand
    {
        public Guid TemplateId { get; set; }
    }

    public sealed class CreateTemplateGroupCommand
    {
        public string Name { get; set; }
    }

    public sealed class RenameTemplateGroupCommand
    {
        public Guid GroupId { get; set; }
        public string Name { get; set; }
    }

    public sealed class TemplateGroupOrderDto
    {
        public Guid GroupId { get; set; }
        /// <summary>
        /// Each entry gives one group's sort position; nothing here prevents duplicate orders or
        /// duplicate group ids in one request.
        /// </summary>
        public int SortOrder { get; set; }
    }

    public sealed class ReorderTemplateGroupsCommand
    {
        public ReorderTemplateGroupsCommand()
        {
            Groups = new List<TemplateGroupOrderDto>();
        }
        public IList<TemplateGroupOrderDto> Groups { get; set; }
    }

    public sealed class TemplateGroupCommand
    {
        public Guid GroupId { get; set; }
    }

    public sealed class MoveTemplateToGroupCommand
    {
        public Guid TemplateId { get; set; }
        /// <summary>
        /// Nullable, so a move request may name no target group.
        /// </summary>
        public Guid? GroupId { get; set; }
    }
}
