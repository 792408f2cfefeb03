/*
 * Declares the BI module service: configuration access, code suggestion, querying, editing,
 * previews, component binding, menu entries, publishing and archiving. Most members take both a
 * BigScreenActor and a LoginUserInfo, with a typed command or a module Guid.
 * HasConfigurationAccess takes only the user. Query and QueryPublishedComponent take only the
 * actor. QuerySharedComponent takes neither and receives just its command.
 */
using System;
using System.Collections.Generic;
using Talsanix.Web.Core.Entities;
using Talsanix.WebErp.Core.BI2.Contracts;

namespace Talsanix.WebErp.Core.BI2.Services
{
    public interface IBiModuleService
    {
        /// <summary>
        /// Returns a plain bool computed from the LoginUserInfo alone, with no actor involved.
        /// </summary>
        bool HasConfigurationAccess(LoginUserInfo user);

        BiModuleCodeSuggestionDto SuggestCode(BigScreenActor actor, LoginUserInfo user, SuggestBiModuleCodeCommand command);

        BiModuleQueryResultDto Query(BigScreenActor actor, QueryBiModulesCommand command);

        BiModuleEditorDto GetEditor(BigScreenActor actor, LoginUserInfo user, Guid moduleId);

        BiModuleSummaryDto Create(BigScreenActor actor, LoginUserInfo user, CreateBiModuleCommand command);

        BiModuleQueryPreviewDto Preview(BigScreenActor actor, LoginUserInfo user, PreviewBiModuleQueryCommand command);

        BiModuleQueryPreviewDto QueryComponentDraft(BigScreenActor actor, LoginUserInfo user, QueryBiModuleComponentDraftCommand command);

        BiModuleSummaryDto SaveMainQuery(BigScreenActor actor, LoginUserInfo user, SaveBiModuleMainQueryCommand command);

        /// <summary>
        /// Saving and binding return a BiModuleComponentBindingDto, the same type CopyComponent
        /// returns.
        /// </summary>
        BiModuleComponentBindingDto SaveAndBind(BigScreenActor actor, LoginUserInfo user, BindBiModuleComponentCommand command);

        BiModuleComponentBindingDto CopyComponent(BigScreenActor actor, LoginUserInfo user, CopyBiModuleComponentCommand command);

        BiModuleComponentRemovalDto RemoveComponent(BigScreenActor actor, LoginUserInfo user, RemoveBiModuleComponentCommand command);

        IList<BiModuleMenuTemplateDto> ListMenuTemplates(BigScreenActor actor, LoginUserInfo user, Guid moduleId);

        BiModulePublicationDto Publish(BigScreenActor actor, LoginUserInfo user, PublishBiModuleCommand command);

        BiModuleQueryPreviewDto QueryPublishedComponent(BigScreenActor actor, QueryPublishedBiModuleComponentCommand command);

        BiModuleQueryPreviewDto QuerySharedComponent(QuerySharedBiModuleComponentCommand command);

        /// <summary>
        /// RefreshMenuEntry and RotateMenuToken accept the same BiModuleMenuCommand and both return
        /// a BiModuleMenuAccessDto.
        /// </summary>
        BiModuleMenuAccessDto RefreshMenuEntry(BigScreenActor actor, LoginUserInfo user, BiModuleMenuCommand command);

        BiModuleMenuAccessDto RotateMenuToken(BigScreenActor actor, LoginUserInfo user, BiModuleMenuCommand command);

        void Archive(BigScreenActor actor, LoginUserInfo user, ArchiveBiModuleCommand command);
    }
}
