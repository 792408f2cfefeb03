/*
 * Holds plain data contracts for BI modules: publishing, menu mapping, published and shared
 * component reads, draft design commands and query previews. None of them carry logic apart from
 * two constructors that start their lists empty. Every other collection property is null until a
 * caller sets it. Command types identify the module by a Guid and the components inside it by
 * strings.
 */
using System;
using System.Collections.Generic;
using Talsanix.WebErp.Core.BI2.Data;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    /// <summary>
    /// 智报模块发布记录。
    /// </summary>
    public sealed class BiModulePublicationDto
    {
        public Guid PublicationId { get; set; }
        public Guid ModuleId { get; set; }
        public int VersionNo { get; set; }
        /// <summary>
        /// This is a Guid reference to the ScreenVersion frozen at publish time, next to the int
        /// VersionNo of this publication.
        /// </summary>
        public Guid ScreenVersionId { get; set; }
        public int MenuId { get; set; }
        public DateTime PublishedAt { get; set; }
        public string PublishedBy { get; set; }
        public string ReleaseNote { get; set; }
    }

    public sealed class BiModuleMenuTemplateDto
    {
        public int MenuId { get; set; }
        public string MenuCaption { get; set; }
        public string MenuPath { get; set; }
        /// <summary>
        /// SubSysId and ParentMenuId are nullable, so a template can leave either unset.
        /// </summary>
        public int? SubSysId { get; set; }
        public int? ParentMenuId { get; set; }
        public string MenuStruct { get; set; }
    }

    /// <summary>
    /// 发布把当前草稿冻结为新的 ScreenVersion。
    /// </summary>
    public sealed class PublishBiModuleCommand
    {
        public Guid ModuleId { get; set; }
        public string LeaseToken { get; set; }
        /// <summary>
        /// The revision is a long and is carried together with the lease token. This type does not
        /// check either value.
        /// </summary>
        public long ExpectedRevision { get; set; }
        /// <summary>
        /// Nullable, so a publish command can name no menu template.
        /// </summary>
        public int? MenuTemplateId { get; set; }
        public string ReleaseNote { get; set; }
    }

    /// <summary>
    /// 已发布组件读取请求。
    /// </summary>
    public sealed class QueryPublishedBiModuleComponentCommand
    {
        public Guid ScreenId { get; set; }
        public Guid ComponentBindingId { get; set; }
        /// <summary>
        /// Parameter values are keyed by name. The dictionary has no default and is null unless
        /// supplied.
        /// </summary>
        public IDictionary<string, object> Values { get; set; }
    }

    /// <summary>匿名分享的组件读取只凭 token 证明读取上下文，不使用系统登录态。</summary>
    public sealed class QuerySharedBiModuleComponentCommand
    {
        /// <summary>
        /// A plain string with no validation here. Whatever reads the command has to verify it.
        /// </summary>
        public string ShareToken { get; set; }
        public Guid ScreenId { get; set; }
        public Guid ComponentBindingId { get; set; }
        public IDictionary<string, object> Values { get; set; }
    }

    /// <summary>查询模块菜单映射时只需要智报模块身份。</summary>
    public sealed class BiModuleMenuCommand
    {
        public Guid ModuleId { get; set; }
    }
    public sealed class BiModuleMenuAccessDto
    {
        public Guid ModuleId { get; set; }
        public int MenuId { get; set; }
        /// <summary>
        /// AccessMode is free text. Nothing in this type limits its values.
        /// </summary>
        public string AccessMode { get; set; }
        public DateTime RefreshedAt { get; set; }
    }

    /// <summary>已发布查询的 SQL 与参数契约。</summary>
    public sealed class BiModulePublishedQuery
    {
        public string SqlText { get; set; }
        /// <summary>
        /// This uses the same parameter contract as drafts, so published queries and designs
        /// describe parameters the same way.
        /// </summary>
        public IList<BiModuleParameterDto> Parameters { get; set; }
    }

    /// <summary>
    /// 智报模块发布配置。
    /// </summary>
    public sealed class BiModulePublicationConfiguration
    {
        public BiModulePublicationConfiguration()
        {
            // The lists start empty so callers can add items straight away. Setters can still
            // replace them with null.
            MainParameters = new List<BiModuleParameterDto>();
            MainOutputFields = new List<DatasetField>();
            Components = new List<BiModuleComponentBindingDto>();
        }
        public Guid ModuleId { get; set; }
        public Guid ScreenId { get; set; }
        public string ModuleCode { get; set; }
        public string MainQuerySql { get; set; }
        public IList<BiModuleParameterDto> MainParameters { get; set; }
        public IList<DatasetField> MainOutputFields { get; set; }
        public string DocumentJson { get; set; }
        public IList<BiModuleComponentBindingDto> Components { get; set; }
    }

    /// <summary>参数保留用户填写的契约，不接收或持久化前端可变 SQL。</summary>
    public sealed class BiModuleParameterDto
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// DefaultValue is typed object, so its kind is not tied to the Type string and is not
        /// checked against it.
        /// </summary>
        public object DefaultValue { get; set; }
    }

    /// <summary>组件字段角色只描述已验证字段的绑定关系，不携带渲染尺寸。</summary>
    public sealed class BiModuleFieldRoleDto
    {
        public string Role { get; set; }
        /// <summary>
        /// Role, Field and DataType are all plain strings. Nothing here checks that the field
        /// exists.
        /// </summary>
        public string Field { get; set; }
        public string DataType { get; set; }
    }

    /// <summary>组件联动来源的字段映射。</summary>
    public sealed class BiModuleMasterRelationDto
    {
        /// <summary>
        /// Components are named by string ids here, while published reads use Guid
        /// ComponentBindingId values.
        /// </summary>
        public string MasterComponentId { get; set; }
        public string MasterField { get; set; }
        public string DetailField { get; set; }
    }

    /// <summary>
    /// 模块查询的只读预览请求。
    /// </summary>
    public sealed class PreviewBiModuleQueryCommand
    {
        public Guid ModuleId { get; set; }
        public string QuerySql { get; set; }
        public IList<BiModuleParameterDto> Parameters { get; set; }
        /// <summary>
        /// Values carries the run-time input for the preview, kept separate from the parameter
        /// definitions in Parameters.
        /// </summary>
        public IDictionary<string, object> Values { get; set; }
    }

    /// <summary>使用已验证参数刷新当前设计态组件。</summary>
    public sealed class QueryBiModuleComponentDraftCommand
    {
        public Guid ModuleId { get; set; }
        public string ComponentId { get; set; }
        public IDictionary<string, object> Values { get; set; }
    }

    /// <summary>主查询或组件查询的表格化预览，可直接映射到设计器数据面板。</summary>
    public sealed class BiModuleQueryPreviewDto
    {
        public BiModuleQueryPreviewDto()
        {
            // Rows and Fields start empty, so a preview with no data still exposes empty lists.
            Rows = new List<System.Collections.Generic.IDictionary<string, object>>();
            Fields = new List<DatasetField>();
        }
        public IList<System.Collections.Generic.IDictionary<string, object>> Rows { get; set; }
        public IList<DatasetField> Fields { get; set; }
        /// <summary>
        /// Holds default(DateTime) until a producer sets it.
        /// </summary>
        public DateTime PreviewedAt { get; set; }
    }

    /// <summary>
    /// 保存模块主查询的正确提交面。一个命令同时覆盖已有模块的 SQL 变更和
    /// 右上角参数面板的参数变更，并复用同一只读预览契约，避免 UI 再次为参数
    /// 变更维护一套独立保存命令或把计划 SQL 混入组件绑定。
    /// </summary>
    public sealed class SaveBiModuleMainQueryCommand
    {
        public Guid ModuleId { get; set; }
        public string QuerySql { get; set; }
        public IList<BiModuleParameterDto> Parameters { get; set; }
        /// <summary>
        /// PreviewValues feed the preview run only. The saved contract is QuerySql plus Parameters.
        /// </summary>
        public IDictionary<string, object> PreviewValues { get; set; }
    }

    /// <summary>绑定组件时同时保存组件查询与当前设计态的字段角色、联动关系。</summary>
    public sealed class BindBiModuleComponentCommand
    {
        public Guid ModuleId { get; set; }
        public string ComponentId { get; set; }
        public string ComponentLibrary { get; set; }
        public string Name { get; set; }
        public string QuerySql { get; set; }
        public IList<BiModuleParameterDto> Parameters { get; set; }
        public IDictionary<string, object> PreviewValues { get; set; }
        public IList<BiModuleFieldRoleDto> FieldRoles { get; set; }
        public BiModuleMasterRelationDto MasterRelation { get; set; }
        /// <summary>
        /// Defaults to 0 when not supplied.
        /// </summary>
        public int RefreshSeconds { get; set; }
    }

    /// <summary>复制组件的命令。</summary>
    public sealed class CopyBiModuleComponentCommand
    {
        public Guid ModuleId { get; set; }
        public string SourceComponentId { get; set; }
        /// <summary>
        /// Source and target are string component ids within the same ModuleId.
        /// </summary>
        public string TargetComponentId { get; set; }
    }

    /// <summary>拖出当前编辑面板的组件在服务边界上等同于删除绑定/设计态。</summary>
    public sealed class RemoveBiModuleComponentCommand
    {
        public Guid ModuleId { get; set; }
        public string ComponentId { get; set; }
    }

    /// <summary>
    /// 组件移除结果。
    /// </summary>
    public sealed class BiModuleComponentRemovalDto
    {
        public bool PhysicallyDeleted { get; set; }
        /// <summary>
        /// The two flags describe separate outcomes, and this type does not enforce which
        /// combinations are allowed.
        /// </summary>
        public bool Disabled { get; set; }
    }

    /// <summary>归档智报模块的命令。</summary>
    public sealed class ArchiveBiModuleCommand
    {
        public Guid ModuleId { get; set; }
    }
}
