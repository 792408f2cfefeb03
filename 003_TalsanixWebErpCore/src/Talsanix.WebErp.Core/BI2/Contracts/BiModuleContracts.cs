/*
 * Defines the serializable data shapes that a BI module API uses: a paged listing request and its
 * result of module summaries, the commands for creating a module and asking for a module code, the
 * editor state that pairs a module's main SQL with its component bindings, and a small runtime
 * payload. Every property carries an explicit DataMember name in lower camel case. The wire format
 * follows those names, not the C# property names. Renaming a property is harmless, but editing a
 * Name string breaks clients that read the old key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Talsanix.WebErp.Core.BI2.Data;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    /// <summary>
    /// BI模块列表项。
    /// 页面配置、模块主查询、组件绑定是同一份工程内容的三个层次，DTO 会同时显示它们的摘要，
    /// 避免用户保存页面时误以为数据绑定被单独发布。
    /// </summary>
    [DataContract]
    public sealed class BiModuleSummaryDto
    {
        [DataMember(Name = "moduleId")]
        public Guid ModuleId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "moduleCode")]
        public string ModuleCode { get; set; }

        /// <summary>
        /// ScreenId appears both here and in BiModuleRuntimeDto, so the summary and the runtime
        /// payload refer to the same screen by one identifier.
        /// </summary>
        [DataMember(Name = "screenId")]
        public Guid ScreenId { get; set; }

        /// <summary>
        /// Nullable, so a module can be listed without any thumbnail asset.
        /// </summary>
        [DataMember(Name = "thumbnailAssetId")]
        public Guid? ThumbnailAssetId { get; set; }

        [DataMember(Name = "revision")]
        public long Revision { get; set; }

        [DataMember(Name = "serverId")]
        public int ServerId { get; set; }

        /// <summary>
        /// Nullable here, while BiModuleRuntimeDto.MenuId is a plain int. A listed module may lack
        /// a menu, but a runtime payload always serializes a number.
        /// </summary>
        [DataMember(Name = "menuId")]
        public int? MenuId { get; set; }

        [DataMember(Name = "status")]
        public BiModuleStatus Status { get; set; }

        /// <summary>
        /// The wire key is "publishedVersionNo", while the runtime payload uses
        /// "publicationVersionNo". Clients must read each name exactly as declared.
        /// </summary>
        [DataMember(Name = "publishedVersionNo")]
        public int? PublishedVersionNo { get; set; }

        /// <summary>
        /// HasMainQuery, BoundComponentCount and PendingPreviewCount are plain values, not computed
        /// from anything in this type, so whoever fills the DTO must keep them in step with the
        /// editor data.
        /// </summary>
        [DataMember(Name = "hasMainQuery")]
        public bool HasMainQuery { get; set; }

        [DataMember(Name = "boundComponentCount")]
        public int BoundComponentCount { get; set; }

        [DataMember(Name = "pendingPreviewCount")]
        public int PendingPreviewCount { get; set; }

        [DataMember(Name = "createdAt")]
        public DateTime CreatedAt { get; set; }

        [DataMember(Name = "updatedAt")]
        public DateTime UpdatedAt { get; set; }

        [DataMember(Name = "updatedBy")]
        public string UpdatedBy { get; set; }
        /// <summary>BI2-038：应用级模板纳入来源标识。</summary>
        [DataMember(Name = "templateSourceScope")]
        public string TemplateSourceScope { get; set; }
        /// <summary>BI2-038：来源模板标识（团队/个人/全局）。</summary>
        [DataMember(Name = "templateSourceId")]
        public Guid? TemplateSourceId { get; set; }
        /// <summary>BI2-038：纳入时的来源版本号。</summary>
        [DataMember(Name = "templateSourceVersionNo")]
        public int? TemplateSourceVersionNo { get; set; }
    }

    [DataContract]
    public sealed class BiModuleQueryResultDto
    {
        /// <summary>
        /// A new result starts with an empty Items list, so code that builds a page can add to it
        /// directly. The setter still allows it to be replaced, including with null.
        /// </summary>
        public BiModuleQueryResultDto()
        {
            Items = new List<BiModuleSummaryDto>();
        }

        [DataMember(Name = "items")]
        public IList<BiModuleSummaryDto> Items { get; set; }

        /// <summary>
        /// Total is set independently of Items. For example, a page of 20 items can carry a Total
        /// of 45, so Total need not equal Items.Count.
        /// </summary>
        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "page")]
        public int Page { get; set; }

        [DataMember(Name = "pageSize")]
        public int PageSize { get; set; }
    }

    [DataContract]
    public sealed class QueryBiModulesCommand
    {
        [DataMember(Name = "search")]
        public string Search { get; set; }

        /// <summary>
        /// State is free text rather than the BiModuleStatus enum that the summary exposes, so any
        /// mapping between the two happens outside this type.
        /// </summary>
        [DataMember(Name = "state")]
        public string State { get; set; }

        /// <summary>
        /// Page and PageSize are 0 on an instance that is created without setting them.
        /// </summary>
        [DataMember(Name = "page")]
        public int Page { get; set; }

        [DataMember(Name = "pageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// 新建模块命令。
    /// 用户可以先选择全局模板或直接输入/接受服务器生成的模块编码；空编码表示请求服务端建议，
    /// New ERP 无 BI2.BiModule 时在量表最小空闲编号下生成候选编码。
    /// 即使名称重复，也不会影响模块编码的惟一性。
    /// </summary>
    [DataContract]
    public sealed class CreateBiModuleCommand
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "moduleCode")]
        public string ModuleCode { get; set; }

        [DataMember(Name = "serverId")]
        public int ServerId { get; set; }

        /// <summary>
        /// 用户提供的主查询。
        /// 它不是绑定组件的子 SQL，而是 frm_ReportEngine 的全局主查询；子查询合并在布置阶段完成。
        /// </summary>
        [DataMember(Name = "mainQuerySql")]
        public string MainQuerySql { get; set; }

        /// <summary>
        /// TemplateId, GlobalTemplateId and the three TemplateSource fields are all independent and
        /// nullable. This type does not enforce which combination is filled.
        /// </summary>
        [DataMember(Name = "templateId")]
        public Guid? TemplateId { get; set; }

        /// <summary>BI2-038：应用级模板纳入来源标识，例如 personal/team/global。</summary>
        [DataMember(Name = "templateSourceScope")]
        public string TemplateSourceScope { get; set; }

        /// <summary>BI2-038：应用级模板纳入的来源模板标识。</summary>
        [DataMember(Name = "templateSourceId")]
        public Guid? TemplateSourceId { get; set; }

        /// <summary>BI2-038：应用级模板纳入时的来源版本号。</summary>
        [DataMember(Name = "templateSourceVersionNo")]
        public int? TemplateSourceVersionNo { get; set; }

        [DataMember(Name = "globalTemplateId")]
        public Guid? GlobalTemplateId { get; set; }
    }

    /// <summary>
    /// Carries the same ServerId and Name pair that CreateBiModuleCommand carries, without a code
    /// or SQL.
    /// </summary>
    [DataContract]
    public sealed class SuggestBiModuleCodeCommand
    {
        [DataMember(Name = "serverId")]
        public int ServerId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }

    [DataContract]
    public sealed class BiModuleCodeSuggestionDto
    {
        [DataMember(Name = "moduleCode")]
        public string ModuleCode { get; set; }

        /// <summary>
        /// The flag is returned alongside the code, so the client learns whether the proposed value
        /// may still be changed before the module is created.
        /// </summary>
        [DataMember(Name = "editableBeforeCreate")]
        public bool EditableBeforeCreate { get; set; }
    }

    /// <summary>
    /// 组件绑定状态。
    /// Draft 可继续编辑；Previewable 表示存在可预览草稿；Enabled/ConflictDisabled/DetailMissing
    /// /IncompatibleComponent 共同决定是否允许发布。
    /// </summary>
    [DataContract]
    public sealed class BiModuleComponentBindingDto
    {
        [DataMember(Name = "componentBindingId")]
        public Guid ComponentBindingId { get; set; }

        [DataMember(Name = "componentId")]
        public string ComponentId { get; set; }

        [DataMember(Name = "componentLibrary")]
        public string ComponentLibrary { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// DetailId is a non-nullable int, so an unset binding serializes 0 rather than omitting
        /// the value.
        /// </summary>
        [DataMember(Name = "detailId")]
        public int DetailId { get; set; }

        [DataMember(Name = "datasetId")]
        public Guid DatasetId { get; set; }

        /// <summary>
        /// The state is a raw byte and goes over the wire as a number, with no enum to name it. Any
        /// mapping to the states in the class summary lives elsewhere.
        /// </summary>
        [DataMember(Name = "bindingState")]
        public byte BindingState { get; set; }

        [DataMember(Name = "requiresPreview")]
        public bool RequiresPreview { get; set; }

        [DataMember(Name = "lastPreviewedAt")]
        public DateTime? LastPreviewedAt { get; set; }

        [DataMember(Name = "disabledAt")]
        public DateTime? DisabledAt { get; set; }

        /// <summary>
        /// Uses long, like the module Revision, for the dataset's revision counter.
        /// </summary>
        [DataMember(Name = "datasetRevision")]
        public long DatasetRevision { get; set; }

        [DataMember(Name = "refreshSeconds")]
        public int RefreshSeconds { get; set; }

        [DataMember(Name = "querySql")]
        public string QuerySql { get; set; }

        /// <summary>
        /// Unlike the editor and result DTOs, this class has no constructor. Parameters, FieldRoles
        /// and OutputFields stay null until assigned, so readers must handle null as well as empty.
        /// </summary>
        [DataMember(Name = "parameters")]
        public IList<BiModuleParameterDto> Parameters { get; set; }

        [DataMember(Name = "fieldRoles")]
        public IList<BiModuleFieldRoleDto> FieldRoles { get; set; }

        /// <summary>
        /// 数据列预览。
        /// 预览查询会暂时绑定当前用户与新 sid 上下文，但发布动作不会自动改写 QuerySql，
        /// 客户端保存/发布完成后仍需调用真实动态组件列表取业务组件生成的最终字段声明。
        /// </summary>
        [DataMember(Name = "outputFields")]
        public IList<DatasetField> OutputFields { get; set; }

        [DataMember(Name = "masterRelation")]
        public BiModuleMasterRelationDto MasterRelation { get; set; }
    }

    /// <summary>
    /// BI 模块编辑器状态。
    /// 主 SQL 与组件绑定一起返回，便于设计页判断发布阻断；SQL 明细保持文本字段，
    /// 不在这个 DTO 中泄漏数据库连接或物理连接器实现细节。
    /// </summary>
    [DataContract]
    public sealed class BiModuleEditorDto
    {
        /// <summary>
        /// A new editor state starts with an empty Components list, so a module with no bindings
        /// serializes an empty array unless the list is replaced.
        /// </summary>
        public BiModuleEditorDto()
        {
            Components = new List<BiModuleComponentBindingDto>();
        }

        [DataMember(Name = "module")]
        public BiModuleSummaryDto Module { get; set; }

        [DataMember(Name = "mainQuerySql")]
        public string MainQuerySql { get; set; }

        [DataMember(Name = "components")]
        public IList<BiModuleComponentBindingDto> Components { get; set; }

        /// <summary>
        /// CanConfigureSql and CanPublish are flags set by whoever builds the DTO. Nothing in this
        /// class derives them from Components or MainQuerySql.
        /// </summary>
        [DataMember(Name = "canConfigureSql")]
        public bool CanConfigureSql { get; set; }

        [DataMember(Name = "canPublish")]
        public bool CanPublish { get; set; }
    }

    /// <summary>
    /// 模块运行时载荷。
    /// </summary>
    [DataContract]
    public sealed class BiModuleRuntimeDto
    {
        [DataMember(Name = "moduleId")]
        public Guid ModuleId { get; set; }

        [DataMember(Name = "screenId")]
        public Guid ScreenId { get; set; }

        /// <summary>
        /// Non-nullable, unlike the summary's PublishedVersionNo, so this payload always carries a
        /// version number.
        /// </summary>
        [DataMember(Name = "publicationVersionNo")]
        public int PublicationVersionNo { get; set; }

        [DataMember(Name = "menuId")]
        public int MenuId { get; set; }
    }
}
