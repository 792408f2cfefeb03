/*
 * Checks a BI module publication configuration before it is published. It runs the document
 * validator over the draft JSON, then cross-checks the module's main query and each component
 * binding against the "bi2" section of that same JSON. Errors accumulate in one
 * DocumentValidationResult instead of stopping at the first problem. Checking ends early only for
 * a null configuration, JSON that fails to parse, or a missing bi2.bindings or bi2.componentTypes
 * object. Master-detail relations between components are checked for fields and parameters, and a
 * final pass looks for dependency cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.WebErp.Core.BI2.Data;
using Talsanix.WebErp.Core.BI2.Security;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Validation
{
    /// <summary>
    /// Holds no per-call state, so one instance can validate many configurations in turn; its two
    /// helper validators are created in the constructor rather than passed in.
    /// </summary>
    public sealed class BiModulePublicationValidator
    {
        private readonly BigScreenDocumentValidator _documents;
        private readonly BigScreenSqlValidator _sql;

        public BiModulePublicationValidator()
        {
            _documents = new BigScreenDocumentValidator();
            _sql = new BigScreenSqlValidator();
        }

        /// <summary>
        /// Produces an empty Errors list when everything matches. Every failed rule appends its own
        /// message, so a single configuration can yield many errors.
        /// </summary>
        public DocumentValidationResult Validate(BiModulePublicationConfiguration configuration, string initialCatalog)
        {
            var result = new DocumentValidationResult();
            if (configuration == null)
            {
                result.Errors.Add("BI 模块发布配置不能为空。");
                return result;
            }

            // Document-level errors are copied first, so they are kept even when the binding
            // checks below are skipped.
            var documentResult = _documents.ValidateForPublication(configuration.DocumentJson);
            foreach (var error in documentResult.Errors)
            {
                result.Errors.Add(error);
            }

            JObject document;
            // The JSON is parsed again here to read bi2. A parse failure returns the errors
            // gathered so far and skips every module-specific check.
            try
            {
                document = JObject.Parse(configuration.DocumentJson);
            }
            catch
            {
                return result;
            }

            // The "as JObject" casts yield null when a property is absent or is not an object. For
            // example, "bindings": [] stops validation at this point.
            var bi2 = document["bi2"] as JObject;
            var bindings = bi2 == null ? null : bi2["bindings"] as JObject;
            var componentTypes = bi2 == null ? null : bi2["componentTypes"] as JObject;
            if (bindings == null || componentTypes == null)
            {
                return result;
            }

            // The main query is optional, so empty SQL adds no error. When SQL is present, it must
            // still come with saved output fields.
            ValidateQuery(
                "模块主查询",
                configuration.MainQuerySql,
                configuration.MainParameters,
                initialCatalog,
                optional: true,
                result: result);
            if (!string.IsNullOrWhiteSpace(configuration.MainQuerySql) &&
                (configuration.MainOutputFields == null ||
                 configuration.MainOutputFields.Count == 0))
            {
                result.Errors.Add("模块主查询没有已识别的 SQL 输出字段，请重新预览并保存。");
            }

            // Components are keyed case-insensitively, with a null ComponentId treated as an empty
            // string, and the first of any duplicates kept. For example, "Chart1" and "chart1"
            // collapse into one entry holding the first item.
            var components = (configuration.Components ?? new List<BiModuleComponentBindingDto>())
                .Where(component => component != null)
                .GroupBy(component => component.ComponentId ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            // Repeats the same grouping to report ids that are blank, whitespace-only, or used
            // more than once. Only the group key is reported, so the message shows the first
            // spelling that was seen.
            foreach (var invalid in (configuration.Components ??
                    new List<BiModuleComponentBindingDto>())
                .Where(component => component != null)
                .GroupBy(component => component.ComponentId ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .Where(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
            {
                result.Errors.Add("模块控件标识为空或重复：" + invalid.Key + "。");
            }

            // Only the surviving first entry of each id is validated in detail. Later duplicates
            // contribute only the duplicate-id error above.
            foreach (var component in components.Values)
            {
                ValidateComponent(configuration.ModuleId, component, components,
                    bindings, componentTypes, initialCatalog, result);
            }

            // The set tests whether a binding id belongs to this module. The dictionary maps each
            // binding id to its component id; if two components share a ComponentBindingId, the
            // first one wins.
            var expectedComponentByBindingId = new HashSet<Guid>(
                components.Values.Select(component => component.ComponentBindingId));
            var componentIdByBindingId = components.Values
                .GroupBy(component => component.ComponentBindingId)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().ComponentId);

            // Records binding ids already claimed by a document entry, so that a second entry
            // pointing at the same id is reported as reuse.
            var seen = new HashSet<Guid>();
            // Each document binding is keyed by its component id. Entries whose value is not an
            // object are skipped without an error.
            foreach (var property in bindings.Properties())
            {
                var binding = property.Value as JObject;
                if (binding == null)
                {
                    continue;
                }

                Guid bindingComponentId;
                if (!Guid.TryParse((string)binding["componentBindingId"],
                        out bindingComponentId))
                {
                    result.Errors.Add("控件 " + property.Name + " 的模块绑定标识无效。");
                    continue;
                }

                // An unknown binding id is reported once. A known id must belong to the component
                // with the same name, compared case-insensitively.
                if (!expectedComponentByBindingId.Contains(bindingComponentId))
                {
                    result.Errors.Add("控件 " + property.Name +
                        " 引用了不属于当前模块的明细绑定。");
                }
                else
                {
                    var expectedComponentId = componentIdByBindingId[bindingComponentId];
                    if (!string.Equals(expectedComponentId, property.Name,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        result.Errors.Add("控件 " + property.Name +
                            " 复用了其他控件的模块明细绑定。");
                    }

                    if (!seen.Add(bindingComponentId))
                    {
                        result.Errors.Add("模块明细绑定 " + bindingComponentId +
                            " 被多个控件复用。");
                    }
                }

                // This check runs for every entry whose binding id parsed, including ids not in
                // this module. Any non-blank datasetVersionId is rejected.
                var datasetVersionId = (string)binding["datasetVersionId"];
                if (!string.IsNullOrWhiteSpace(datasetVersionId))
                {
                    result.Errors.Add("模块控件 " + property.Name +
                        " 不能引用独立大屏数据集版本。");
                }
            }

            // Runs last, over the deduplicated components only.
            ValidateMasterCycles(components, result);
            return result;
        }

        private void ValidateComponent(
            Guid moduleId,
            BiModuleComponentBindingDto component,
            IDictionary<string, BiModuleComponentBindingDto> components,
            JObject bindings,
            JObject componentTypes,
            string initialCatalog,
            DocumentValidationResult result)
        {
            var componentId = component.ComponentId ?? string.Empty;
            // Either flag marks the component as stale: an explicit RequiresPreview, or no preview
            // timestamp at all.
            if (component.RequiresPreview || !component.LastPreviewedAt.HasValue)
            {
                result.Errors.Add("控件 " + componentId + " 修改后尚未重新预览。");
            }

            // Unlike the main query, component SQL is mandatory.
            ValidateQuery(
                "控件 " + componentId,
                component.QuerySql,
                component.Parameters,
                initialCatalog,
                optional: false,
                result: result);

            var fields = component.OutputFields ?? new List<DatasetField>();
            if (fields.Count == 0)
            {
                result.Errors.Add("控件 " + componentId + " 没有已识别的 SQL 输出字段。");
            }
            // Null field entries are dropped from the set, so they also make the counts differ.
            // For example, fields "Id" and "id" give a set of 1 against a count of 2, which is
            // reported as duplicate.
            var fieldNames = new HashSet<string>(
                fields.Where(field => field != null).Select(field => field.Name ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            if (fieldNames.Contains(string.Empty) || fieldNames.Count != fields.Count)
            {
                result.Errors.Add("控件 " + componentId + " 的 SQL 输出字段为空或重复。");
            }

            // The bounds are inclusive: 5 and 86400 are both accepted.
            if (component.RefreshSeconds < 5 || component.RefreshSeconds > 86400)
            {
                result.Errors.Add("控件 " + componentId + " 的刷新频率必须在 5–86400 秒之间。");
            }

            var fieldRoles = component.FieldRoles ?? new List<BiModuleFieldRoleDto>();
            if (fieldRoles.Count == 0)
            {
                result.Errors.Add("控件 " + componentId + " 尚未配置字段角色。");
            }
            // Each bad role adds its own error, so several bad roles produce repeated identical
            // messages. A role is bad if it is null, blank, or names a field the SQL does not
            // output.
            foreach (var role in fieldRoles)
            {
                if (role == null || string.IsNullOrWhiteSpace(role.Role) ||
                    string.IsNullOrWhiteSpace(role.Field) || !fieldNames.Contains(role.Field))
                {
                    result.Errors.Add("控件 " + componentId + " 的字段角色映射无效。");
                }
            }

            // JObject property lookup uses exact case. A document key that differs only in case
            // from the ComponentId is therefore treated as deleted.
            var detailBinding = bindings[componentId] as JObject;
            if (detailBinding == null)
            {
                result.Errors.Add("控件 " + componentId + " 已从 GoView 草稿删除，但服务端仍存在活动明细，请保存草稿后重试。");
            }
            else
            {
                // The chain short-circuits and reuses "id" for each parsed GUID. Any missing or
                // unparsable GUID, or any mismatched value, makes matches false.
                var detailId = (int?)detailBinding["detailId"];
                Guid id;
                var matches = Guid.TryParse((string)detailBinding["moduleId"], out id) &&
                    id == moduleId &&
                    Guid.TryParse((string)detailBinding["componentBindingId"], out id) &&
                    id == component.ComponentBindingId &&
                    Guid.TryParse((string)detailBinding["datasetId"], out id) &&
                    id == component.DatasetId &&
                    detailId == component.DetailId;
                if (!matches)
                {
                    result.Errors.Add("控件 " + componentId + " 的 GoView 绑定与 ERP 明细不一致。");
                }

                // A missing componentTypes entry casts to null, which becomes an empty string and
                // is reported as unrecorded.
                var documentType = (string)componentTypes[componentId] ?? string.Empty;
                if (string.IsNullOrWhiteSpace(documentType))
                {
                    result.Errors.Add("控件 " + componentId + " 的 GoView 文档未记录控件类型。");
                }
                else if (!MatchesLibrary(documentType, component.ComponentLibrary))
                {
                    result.Errors.Add("控件 " + componentId + " 的类型与 ERP 明细 library 不一致。");
                }
            }

            // The remaining checks apply only to components that declare a master.
            var relation = component.MasterRelation;
            if (relation == null)
            {
                return;
            }

            BiModuleComponentBindingDto master;
            // The master must be one of the deduplicated components, looked up case-insensitively.
            // Without it, the field checks below cannot run, so the method returns.
            if (string.IsNullOrWhiteSpace(relation.MasterComponentId) ||
                !components.TryGetValue(relation.MasterComponentId, out master))
            {
                result.Errors.Add("控件 " + componentId + " 的主控件不存在或未绑定。");
                return;
            }

            // The master's output names are collected the same way as the component's own, with
            // null entries dropped and null names treated as empty.
            var masterFields = new HashSet<string>(
                (master.OutputFields ?? new List<DatasetField>())
                    .Where(field => field != null)
                    .Select(field => field.Name ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            if (!masterFields.Contains(relation.MasterField ?? string.Empty))
            {
                result.Errors.Add("控件 " + componentId + " 的主从关联字段未由主控件输出。");
            }
            if (!fieldNames.Contains(relation.DetailField ?? string.Empty))
            {
                result.Errors.Add("控件 " + componentId + " 的关联字段未由明细 SQL 输出。");
            }

            // The detail field must also appear as a declared parameter, with any leading '@'
            // ignored. For example, a parameter "@OrderId" satisfies DetailField "OrderId".
            var hasRelationParameter = (component.Parameters ??
                    new List<BiModuleParameterDto>())
                .Any(parameter => parameter != null &&
                    string.Equals(
                        (parameter.Name ?? string.Empty).TrimStart('@'),
                        relation.DetailField,
                        StringComparison.OrdinalIgnoreCase));
            if (!hasRelationParameter)
            {
                result.Errors.Add("控件 " + componentId + " 的明细关联字段未声明为 SQL 参数。");
            }
        }

        /// <summary>
        /// Reports SQL validator errors prefixed with the title. It also checks in both directions
        /// that the parameters used by the SQL and the declared parameters agree.
        /// </summary>
        private void ValidateQuery(string title, string sql,
            IList<BiModuleParameterDto> parameters, string initialCatalog,
            bool optional, DocumentValidationResult result)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                if (!optional)
                {
                    result.Errors.Add(title + " SQL 不能为空。");
                }
                return;
            }

            // A non-blank initial catalog is passed as a one-element array; otherwise an empty
            // array is passed.
            var sqlResult = _sql.Validate(sql, string.IsNullOrWhiteSpace(initialCatalog)
                ? new string[0]
                : new[] { initialCatalog });
            foreach (var error in sqlResult.Errors)
            {
                result.Errors.Add(title + "：" + error);
            }

            // Declared names are normalized by stripping leading '@' characters and compared
            // case-insensitively. A null name becomes an empty string.
            var declared = new HashSet<string>((parameters ??
                    new List<BiModuleParameterDto>())
                .Where(parameter => parameter != null)
                .Select(parameter => (parameter.Name ?? string.Empty).TrimStart('@')),
                StringComparer.OrdinalIgnoreCase);
            // Every parameter the SQL uses must appear among the stripped declared names.
            foreach (var name in sqlResult.ParameterNames)
            {
                if (!declared.Contains(name))
                {
                    result.Errors.Add(title + " 的 SQL 参数 @" + name + " 未声明。");
                }
            }
            // This is the reverse direction. A declared name that is blank, or that the SQL never
            // uses, is reported; a blank name is shown simply as "@".
            foreach (var name in declared)
            {
                if (string.IsNullOrWhiteSpace(name) || !sqlResult.ParameterNames.Contains(
                        name, StringComparer.OrdinalIgnoreCase))
                {
                    result.Errors.Add(title + " 声明了未使用或无效的 SQL 参数 @" + name + "。");
                }
            }
        }

        /// <summary>
        /// Library names starting with "cusChart." accept a "legacy:" prefix on the document type.
        /// For example, library "cusChart.Bar" matches "legacy:cusChart.Bar" or "cusChart.Bar".
        /// Other libraries require an exact case-insensitive match, and blank input never matches.
        /// </summary>
        private static bool MatchesLibrary(string documentType, string library)
        {
            if (string.IsNullOrWhiteSpace(documentType) ||
                string.IsNullOrWhiteSpace(library))
            {
                return false;
            }
            if (library.StartsWith("cusChart.", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(documentType, "legacy:" + library,
                    StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(documentType, library, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(documentType, library, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs a depth-first search from each component. "visiting" holds the current path and
        /// "visited" holds nodes already cleared. Only one cycle error is added, because the loop
        /// stops at the first cycle found.
        /// </summary>
        private static void ValidateMasterCycles(
            IDictionary<string, BiModuleComponentBindingDto> components,
            DocumentValidationResult result)
        {
            var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in components.Keys)
            {
                if (HasCycle(id, components, visiting, visited))
                {
                    result.Errors.Add("模块控件主从关联存在依赖环。");
                    break;
                }
            }
        }

        /// <summary>
        /// Each component has at most one master, so the search follows a single chain of master
        /// ids. Tracing A→B, B→A: A and B enter "visiting", the walk returns to A, Add fails, and
        /// true is returned. A master id not present in components simply ends the chain.
        /// </summary>
        private static bool HasCycle(string componentId,
            IDictionary<string, BiModuleComponentBindingDto> components,
            ISet<string> visiting, ISet<string> visited)
        {
            if (visited.Contains(componentId))
            {
                return false;
            }
            if (!visiting.Add(componentId))
            {
                return true;
            }

            BiModuleComponentBindingDto component;
            if (components.TryGetValue(componentId, out component) &&
                component.MasterRelation != null &&
                !string.IsNullOrWhiteSpace(component.MasterRelation.MasterComponentId) &&
                HasCycle(component.MasterRelation.MasterComponentId,
                    components, visiting, visited))
            {
                return true;
            }

            // A cleared node moves from the path to the finished set, so later walks that reach it
            // return false at once instead of walking the chain again.
            visiting.Remove(componentId);
            visited.Add(componentId);
            return false;
        }
    }
}
