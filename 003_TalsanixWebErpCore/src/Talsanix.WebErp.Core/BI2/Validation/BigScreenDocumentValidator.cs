/*
 * Checks a big-screen dashboard JSON document and collects every problem found as message strings
 * in a DocumentValidationResult instead of stopping at the first one. Schema version 1 documents
 * are checked directly: canvas size, element ids, layout, bindings, per-type configuration, and
 * interaction rules. Interaction rules also feed a dependency graph that is searched for cycles.
 * Schema version 2 documents have their engine pin and workspace checked first. Their nested
 * components are then flattened and rebuilt as a version 1 document, which is passed back through
 * the same version 1 checks. The publication path additionally requires complete data bindings
 * whose field roles, counts, data types and aggregates match each component type's role
 * specification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Validation
{
    public sealed class BigScreenDocumentValidator
    {
        /// <summary>
        /// Subset of Actions whose rules add an edge to the dependency graph searched by HasCycle;
        /// drillDown, navigate and openDialog targets are checked for existence but never create
        /// edges.
        /// </summary>
        private static readonly HashSet<string> SynchronousActions = new HashSet<string>(StringComparer.Ordinal)
        {
            "setParameter", "refreshDataset", "setVisibility", "setComponentState", "resetFilters", "switchTab"
        };
        /// <summary>
        /// Allowed values of an interaction rule's trigger, matched case-sensitively; a missing
        /// trigger is tested as an empty string and so always fails.
        /// </summary>
        private static readonly HashSet<string> Triggers = new HashSet<string>(StringComparer.Ordinal)
        {
            "load", "click", "doubleClick", "valueChange", "timer"
        };
        /// <summary>
        /// Allowed values of an interaction rule's action, matched case-sensitively.
        /// </summary>
        private static readonly HashSet<string> Actions = new HashSet<string>(StringComparer.Ordinal)
        {
            "setParameter", "refreshDataset", "drillDown", "navigate", "openDialog",
            "switchTab", "setVisibility", "setComponentState", "resetFilters"
        };
        /// <summary>
        /// Field-role specifications per internal component type, built once; RolesFor consults it
        /// for every type except scatter, whose roles depend on its props.
        /// </summary>
        private static readonly IDictionary<string, IList<RoleSpec>> ComponentRoles = BuildComponentRoles();
        /// <summary>
        /// Accepts exactly one comparison of value or parameters.&lt;identifier&gt; against a
        /// quoted string, an optionally negative decimal number, true, false or null, e.g.
        /// parameters.region == "east" or value &gt;= 10; compound forms such as value &gt; 1
        /// &amp;&amp; value &lt; 5 do not match.
        /// </summary>
        private static readonly Regex SafeCondition = new Regex(
            "^(value|parameters\\.[A-Za-z_][A-Za-z0-9_]*)\\s*(==|!=|>=|<=|>|<)\\s*(\"[^\"]*\"|'[^']*'|-?\\d+(?:\\.\\d+)?|true|false|null)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Draft-level check: bindings are only checked for well-formed identifiers, not for
        /// presence or field roles.
        /// </summary>
        public DocumentValidationResult Validate(string json)
        {
            return Validate(json, false);
        }

        /// <summary>
        /// Same checks as Validate plus the publication rules: components whose manifest entry
        /// requires a data binding must have one, and each binding's fields are checked against the
        /// type's role specification.
        /// </summary>
        public DocumentValidationResult ValidateForPublication(string json)
        {
            return Validate(json, true);
        }

        /// <summary>
        /// Shared entry for both public paths and for the rebuilt document produced by ValidateV2.
        /// Structural failures (unparseable JSON, bad schemaVersion, elements not an array) return
        /// at once. Everything else is accumulated so one call reports all element and interaction
        /// errors.
        /// </summary>
        private DocumentValidationResult Validate(string json, bool requireCompleteBindings)
        {
            DocumentValidationResult result = new DocumentValidationResult();
            JObject document;
            // A null input is parsed as an empty string, and a root that is not an object also
            // throws, so both end up as the single invalid-JSON error.
            try { document = JObject.Parse(json ?? string.Empty); }
            catch { result.Errors.Add("大屏文档不是有效 JSON。"); return result; }

            int? schemaVersion = (int?)document["schemaVersion"];
            // Version 2 documents are handled entirely by ValidateV2, which later calls back here
            // with a rebuilt version 1 document, so that recursion ends.
            if (schemaVersion == 2) return ValidateV2(document, requireCompleteBindings);
            if (schemaVersion != 1) { result.Errors.Add("schemaVersion 必须为 1 或 2。"); return result; }
            JObject canvas = document["canvas"] as JObject;
            // The logical canvas must be exactly 1920 by 1080; a missing canvas object fails the
            // same way.
            if (canvas == null || (int?)canvas["width"] != 1920 || (int?)canvas["height"] != 1080)
            {
                result.Errors.Add("画布逻辑尺寸必须为 1920×1080。");
            }
            JArray elements = document["elements"] as JArray;
            if (elements == null) { result.Errors.Add("elements 必须为数组。"); return result; }
            // The limit is checked but validation still continues, so every element is still
            // examined.
            if (elements.Count > 100) result.Errors.Add("单个大屏最多允许 100 个控件。");

            // Only elements with a non-blank, unique id are stored here; skipped elements get no
            // layout or binding checks and take no part in interaction validation or the cycle
            // graph.
            Dictionary<string, JObject> byId = new Dictionary<string, JObject>(StringComparer.Ordinal);
            // Array entries that are not JSON objects are passed over silently.
            foreach (JObject element in elements.OfType<JObject>())
            {
                string id = (string)element["id"];
                string type = (string)element["type"];
                if (string.IsNullOrWhiteSpace(id)) { result.Errors.Add("控件 id 不能为空。"); continue; }
                if (byId.ContainsKey(id)) { result.Errors.Add("控件 id 重复：" + id + "。"); continue; }
                byId.Add(id, element);
                // Unknown types are still checked below; ValidateBinding and
                // ValidateComponentConfiguration then see a type that matches none of their known
                // cases.
                if (!IsKnownComponentType(type)) result.Errors.Add("未知控件类型：" + (type ?? string.Empty) + "。");

                ValidateLayout(element["layout"] as JObject, id, result);
                JObject binding = element["dataBinding"] as JObject;
                if (binding == null)
                {
                    // With no binding object, only the publication path complains, and only for
                    // types the migrated manifest marks as needing data.
                    if (requireCompleteBindings && BigScreenMigratedComponentManifest.RequiresDataBinding(type))
                        result.Errors.Add("控件 " + id + " 缺少数据绑定。");
                }
                else
                {
                    // Identifier format is checked whenever a binding exists, even for drafts;
                    // role checks come only at publication.
                    ValidateBindingIdentity(binding, id, result);
                    if (requireCompleteBindings) ValidateBinding(type, element, binding, id, result);
                }
                ValidateComponentConfiguration(type, element, id, result);
            }

            // Nodes are all accepted element ids, and edges point from a rule's owner to its
            // target for synchronous actions only. Example: A's setParameter targets B and B's
            // refreshDataset targets A, giving A→B→A, which HasCycle reports.
            Dictionary<string, IList<string>> graph = byId.Keys.ToDictionary(
                id => id, id => (IList<string>)new List<string>(), StringComparer.Ordinal);
            foreach (KeyValuePair<string, JObject> pair in byId)
            {
                var interactions = pair.Value["interactions"] as JArray;
                // Every element must carry an interactions array, even an empty one; the version 2
                // rebuild always supplies one.
                if (interactions == null) { result.Errors.Add("控件 " + pair.Key + " 的 interactions 必须为数组。"); continue; }
                foreach (JObject rule in interactions.OfType<JObject>())
                {
                    string targetId = (string)rule["targetId"];
                    string action = (string)rule["action"];
                    string trigger = (string)rule["trigger"];
                    string condition = (string)rule["condition"];
                    // Trigger and action are looked up independently, so a rule with both wrong
                    // yields two errors.
                    if (!Triggers.Contains(trigger ?? string.Empty)) result.Errors.Add("交互规则触发器无效：" + (trigger ?? string.Empty) + "。");
                    if (!Actions.Contains(action ?? string.Empty)) result.Errors.Add("交互规则动作无效：" + (action ?? string.Empty) + "。");
                    // A blank condition means unconditional; a non-blank one is trimmed and must
                    // match SafeCondition in full.
                    if (!string.IsNullOrWhiteSpace(condition)
                        && !SafeCondition.IsMatch(condition.Trim()))
                        result.Errors.Add("交互条件不是受支持的安全表达式：" + pair.Key + "。");
                    // These three actions act on another component, so they are rejected without a
                    // target; other actions may omit it and then skip the existence and graph
                    // steps below.
                    if ((action == "setVisibility" || action == "setComponentState"
                         || action == "switchTab") && string.IsNullOrWhiteSpace(targetId))
                        result.Errors.Add("交互动作 " + action + " 必须选择目标组件。");
                    JObject options = rule["options"] as JObject;
                    // Reported even when the action needs no options; the setParameter and timer
                    // checks below treat a null options object separately.
                    if (options == null) result.Errors.Add("交互规则 options 必须为对象。");
                    if (action == "setParameter"
                        && (options == null || string.IsNullOrWhiteSpace((string)options["name"])))
                        result.Errors.Add("设置参数动作必须声明参数名称。");
                    // A missing intervalSeconds is taken as 60 and passes; e.g. 3 fails and 5 is
                    // accepted. A timer rule without options only gets the options error above.
                    if (trigger == "timer" && options != null
                        && ((int?)options["intervalSeconds"] ?? 60) < 5)
                        result.Errors.Add("定时交互周期不能少于 5 秒。");
                    if (string.IsNullOrWhiteSpace(targetId)) continue;
                    // A target that names no accepted element is an error and adds no edge, so
                    // HasCycle only sees existing nodes.
                    if (!byId.ContainsKey(targetId)) result.Errors.Add("交互规则目标不存在：" + pair.Key + " → " + targetId + "。");
                    else if (SynchronousActions.Contains(action ?? string.Empty)) graph[pair.Key].Add(targetId);
                }
            }
            if (HasCycle(graph)) result.Errors.Add("交互规则存在同步依赖环。");
            return result;
        }

        /// <summary>
        /// Two binding shapes are accepted. If none of componentBindingId, moduleId or detailId is
        /// present, the binding must carry a GUID datasetVersionId. Otherwise componentBindingId,
        /// moduleId and datasetId must all be GUIDs and detailId a positive integer. Example: a
        /// binding with only a valid moduleId gets three errors, for componentBindingId, datasetId
        /// and detailId.
        /// </summary>
        private static void ValidateBindingIdentity(
            JObject binding,
            string elementId,
            DocumentValidationResult result)
        {
            string componentBindingId = (string)binding["componentBindingId"];
            string moduleId = (string)binding["moduleId"];
            string datasetId = (string)binding["datasetId"];
            bool complete = !string.IsNullOrWhiteSpace(componentBindingId)
                            || !string.IsNullOrWhiteSpace(moduleId)
                            || binding["detailId"] != null;
            // None of the module-binding keys is present, so this is the dataset-version shape;
            // the module fields are not examined.
            if (!complete)
            {
                Guid fallback;
                if (!Guid.TryParse((string)binding["datasetVersionId"], out fallback))
                    result.Errors.Add("控件 " + elementId + " 的数据集版本 UUID 无效。");
                return;
            }

            Guid id;
            if (!Guid.TryParse(componentBindingId, out id))
                result.Errors.Add("控件 " + elementId + " 的模块绑定 UUID 无效。");
            if (!Guid.TryParse(moduleId, out id))
                result.Errors.Add("控件 " + elementId + " 的 BI 模块 UUID 无效。");
            if (!Guid.TryParse(datasetId, out id))
                result.Errors.Add("控件 " + elementId + " 的内部数据集 UUID 无效。");
            // A missing detailId gives null and fails; zero and negatives fail too.
            int? detailId = (int?)binding["detailId"];
            if (!detailId.HasValue || detailId.Value <= 0)
                result.Errors.Add("控件 " + elementId + " 的 ERP 明细标识无效。");
        }

        /// <summary>
        /// Checks the version 2 envelope: the engine pin, the workspace sections, the canvas
        /// background references, the component count, the bi2 sections and the asset ids. It then
        /// converts the workspace into a version 1 document and appends that document's errors. A
        /// missing workspace section or bi2 section returns early, so no element-level checks run
        /// in that case.
        /// </summary>
        private DocumentValidationResult ValidateV2(JObject document, bool requireCompleteBindings)
        {
            DocumentValidationResult result = new DocumentValidationResult();
            JObject engine = document["engine"] as JObject;
            // Engine kind, version and source commit must all match the fixed strings exactly,
            // compared ordinally.
            if (engine == null
                || !string.Equals((string)engine["kind"], "goview", StringComparison.Ordinal)
                || !string.Equals((string)engine["version"], "1.3.2", StringComparison.Ordinal)
                || !string.Equals((string)engine["sourceCommit"],
                    "2c047155188e9c4eb2456f670d52d89362d86033", StringComparison.Ordinal))
                result.Errors.Add("V2 文档必须使用固定的 GoView 1.3.2 引擎版本。");
            JObject workspace = document["workspace"] as JObject;
            JObject editCanvas = workspace == null ? null : workspace["editCanvasConfig"] as JObject;
            JObject request = workspace == null ? null : workspace["requestGlobalConfig"] as JObject;
            JArray components = workspace == null ? null : workspace["componentList"] as JArray;
            if (editCanvas == null || request == null || components == null)
            {
                result.Errors.Add("V2 workspace 必须包含画布、请求配置和组件列表。");
                return result;
            }

            // Both the top-level backgroundImage and a bi2Canvas background of type image are
            // screened, since either can supply the background.
            JObject nativeCanvas = editCanvas["bi2Canvas"] as JObject;
            JObject background = nativeCanvas == null
                ? null
                : nativeCanvas["background"] as JObject;
            string topLevelBackground = (string)editCanvas["backgroundImage"];
            string declaredBackground = background != null
                    && string.Equals((string)background["type"], "image", StringComparison.OrdinalIgnoreCase)
                ? (string)background["value"]
                : null;
            if (IsLocalCanvasBackgroundReference(topLevelBackground)
                || IsLocalCanvasBackgroundReference(declaredBackground))
                result.Errors.Add("V2 画布背景不能使用 blob、file 或本地文件路径，必须上传为 BI2 资产。");

            JArray flattened = new JArray();
            // Group containers are replaced by their members recursively, so only leaf components
            // are counted and turned into elements.
            FlattenV2Components(components, flattened);
            if (flattened.Count > 100) result.Errors.Add("单个大屏最多允许 100 个控件。");

            JObject bi2 = document["bi2"] as JObject;
            JObject bindings = bi2 == null ? null : bi2["bindings"] as JObject;
            JObject interactions = bi2 == null ? null : bi2["interactions"] as JObject;
            JObject componentTypes = bi2 == null ? null : bi2["componentTypes"] as JObject;
            JArray assetIds = bi2 == null ? null : bi2["assetIds"] as JArray;
            if (bindings == null || interactions == null || componentTypes == null || assetIds == null)
            {
                result.Errors.Add("V2 bi2 必须包含 bindings、interactions、componentTypes 和 assetIds。");
                return result;
            }
            // Only scalar entries are checked; an entry with a null value converts to an empty
            // string and fails as a non-GUID.
            foreach (JValue asset in assetIds.OfType<JValue>())
            {
                Guid ignored;
                if (!Guid.TryParse(Convert.ToString(asset.Value), out ignored))
                    result.Errors.Add("V2 资产标识必须为 UUID。");
            }

            // Without bi2Canvas, a canvas is synthesized from the workspace size, defaulting to
            // 1920×1080; the version 1 check then enforces that size, so e.g. an editCanvas width
            // of 1280 yields the canvas-size error.
            JObject canvas = nativeCanvas == null
                ? new JObject
                {
                    ["width"] = (int?)editCanvas["width"] ?? 1920,
                    ["height"] = (int?)editCanvas["height"] ?? 1080,
                    ["grid"] = 8,
                    ["background"] = new JObject
                    {
                        ["type"] = "solid",
                        ["value"] = (string)editCanvas["background"] ?? "#08101f"
                    },
                    ["theme"] = new JObject()
                }
                : (JObject)nativeCanvas.DeepClone();
            JArray elements = new JArray();
            foreach (JObject component in flattened.OfType<JObject>())
            {
                // Working on a clone keeps the caller's document unchanged while type, dataBinding
                // and interactions are overwritten.
                JObject cleaned = (JObject)component.DeepClone();
                string id = (string)cleaned["id"];
                // componentTypes maps a component id to "namespace:type". Example:
                // "goview:Charts:Bar" gives engine kind goview and type "Charts:Bar". The native
                // key after the last colon is "Bar", so the element type becomes "goview-Bar". A
                // value with no colon has an empty namespace and falls to the invalid-namespace
                // branch. A component with no entry keeps whatever type it already carried.
                string encodedType = id == null ? null : (string)componentTypes[id];
                if (!string.IsNullOrWhiteSpace(encodedType))
                {
                    int separator = encodedType.IndexOf(':');
                    string engineKind = separator < 0 ? string.Empty : encodedType.Substring(0, separator);
                    string type = separator < 0 ? encodedType : encodedType.Substring(separator + 1);
                    if (string.Equals(engineKind, "goview", StringComparison.Ordinal))
                    {
                        string nativeKey = type;
                        int nativeSeparator = type.LastIndexOf(':');
                        // A trailing colon leaves nativeKey as the whole remainder rather than an
                        // empty string.
                        if (nativeSeparator >= 0 && nativeSeparator < type.Length - 1)
                            nativeKey = type.Substring(nativeSeparator + 1);
                        if (!BigScreenNativeComponentManifest.Contains(nativeKey))
                            result.Errors.Add("未知 GoView 原生控件：" + nativeKey + "。");
                        cleaned["type"] = "goview-" + nativeKey;
                    }
                    else if (string.Equals(engineKind, "bi2", StringComparison.Ordinal)
                             || string.Equals(engineKind, "legacy", StringComparison.Ordinal))
                    {
                        // Legacy aliases are normalised to the manifest's internal legacy- names;
                        // bi2 types are expected to be internal names already.
                        string internalType = string.Equals(engineKind, "legacy", StringComparison.Ordinal)
                            ? LegacyAliasToInternalType(type)
                            : type;
                        if (!BigScreenMigratedComponentManifest.ContainsInternalType(internalType))
                            result.Errors.Add("未知 " + engineKind + " 迁移控件：" + type + "。");
                        cleaned["type"] = internalType;
                    }
                    else
                    {
                        result.Errors.Add("控件 " + id + " 的类型命名空间无效。");
                        cleaned["type"] = type;
                    }
                }
                // Bindings and interactions come from the bi2 maps keyed by component id. A
                // component with no binding gets null, which Validate treats as unbound. One with
                // no interactions gets an empty array, which avoids the
                // interactions-must-be-an-array error.
                cleaned["dataBinding"] = id != null && bindings[id] != null
                    ? bindings[id].DeepClone() : null;
                cleaned["interactions"] = id != null && interactions[id] != null
                    ? interactions[id].DeepClone() : new JArray();
                elements.Add(cleaned);
            }
            JObject native = new JObject
            {
                ["schemaVersion"] = 1,
                ["canvas"] = canvas,
                ["variables"] = document["variables"] == null ? new JArray() : document["variables"].DeepClone(),
                ["elements"] = elements
            };
            // The rebuilt document goes through the full version 1 path with the same publication
            // flag, and its errors are appended after the version 2 envelope errors.
            DocumentValidationResult nativeResult = Validate(native.ToString(Formatting.None), requireCompleteBindings);
            foreach (string error in nativeResult.Errors) result.Errors.Add(error);
            return result;
        }

        /// <summary>
        /// Flags values that point outside uploaded assets: blob: and file: URLs, UNC paths
        /// (\\server\share), anything starting with //, and drive paths such as C:\img.png or
        /// C:/img.png. Blank values are allowed.
        /// </summary>
        private static bool IsLocalCanvasBackgroundReference(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            return trimmed.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                   || trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                   || trimmed.StartsWith(@"\\", StringComparison.Ordinal)
                   || trimmed.StartsWith("//", StringComparison.Ordinal)
                   || Regex.IsMatch(trimmed, "^[A-Za-z]:[\\\\/]");
        }

        /// <summary>
        /// Maps a legacy alias to a kebab-case internal name. Example: "cusChart.HTMLText" drops
        /// the prefix to "HTMLText". The first pattern splits the acronym run to "HTML-Text", the
        /// second finds nothing, and lowercasing gives "legacy-html-text". Names already starting
        /// with legacy-, and blank input, are returned unchanged.
        /// </summary>
        private static string LegacyAliasToInternalType(string rawType)
        {
            if (string.IsNullOrWhiteSpace(rawType) || rawType.StartsWith("legacy-", StringComparison.Ordinal))
                return rawType;
            string value = rawType.StartsWith("cusChart.", StringComparison.Ordinal)
                ? rawType.Substring("cusChart.".Length) : rawType;
            value = Regex.Replace(value, "([A-Z]+)([A-Z][a-z])", "$1-$2", RegexOptions.CultureInvariant);
            value = Regex.Replace(value, "([a-z0-9])([A-Z])", "$1-$2", RegexOptions.CultureInvariant);
            // Any run of other characters becomes a single hyphen, and hyphens at either end are
            // trimmed off before lowercasing.
            value = Regex.Replace(value, "[^a-zA-Z0-9]+", "-", RegexOptions.CultureInvariant);
            return "legacy-" + value.Trim('-').ToLowerInvariant();
        }

        /// <summary>
        /// Depth-first, in order: members of a group with isGroup true are added in their place,
        /// and a group whose groupList is missing or not an array contributes nothing.
        /// </summary>
        private static void FlattenV2Components(JArray source, JArray target)
        {
            foreach (JObject component in source.OfType<JObject>())
            {
                if ((bool?)component["isGroup"] == true)
                {
                    JArray inner = component["groupList"] as JArray;
                    if (inner != null) FlattenV2Components(inner, target);
                }
                else target.Add(component);
            }
        }

        /// <summary>
        /// Role specs per internal type. Each Dimension or Measure pair gives the inclusive minimum
        /// and maximum field count, with null meaning no upper bound. Filters take exactly one
        /// value field of the named data type. Types not listed get no roles, and scatter is built
        /// per element by RolesFor.
        /// </summary>
        private static IDictionary<string, IList<RoleSpec>> BuildComponentRoles()
        {
            Dictionary<string, IList<RoleSpec>> roles = new Dictionary<string, IList<RoleSpec>>(StringComparer.Ordinal);
            Add(roles, "table-detail", Dimension(1, null), Measure(0, null));
            Add(roles, "table-grouped", Dimension(1, null), Measure(1, null));
            Add(roles, "bar-partitioned", Dimension(1, null), Measure(1, null));
            Add(roles, "bar-stacked", Dimension(1, null), Measure(2, null));
            Add(roles, "bar-multi-series", Dimension(1, null), Measure(2, null));
            Add(roles, "bar-comparison", Dimension(1, 1), Measure(2, 2));
            Add(roles, "waterfall", Dimension(1, 1), Measure(2, 6));
            Add(roles, "line-partitioned", Dimension(1, null), Measure(1, null));
            Add(roles, "line-multi-series", Dimension(1, null), Measure(2, null));
            Add(roles, "line-radar", Dimension(1, null), Measure(1, null));
            Add(roles, "range-area", Dimension(1, 1), Measure(2, 2));
            Add(roles, "pie", Dimension(1, 1), Measure(1, 1));
            Add(roles, "rose", Dimension(1, 1), Measure(1, 4));
            Add(roles, "funnel", Dimension(1, 1), Measure(1, 1));
            Add(roles, "gauge", Measure(1, 5));
            Add(roles, "filter-number-range", Value("number"));
            Add(roles, "filter-number-select", Value("number"));
            Add(roles, "filter-number-slider", Value("number"));
            Add(roles, "filter-text-select", Value("text"));
            Add(roles, "filter-text-search", Value("text"));
            Add(roles, "filter-year", Value("date"));
            Add(roles, "filter-year-month", Value("date"));
            Add(roles, "filter-date", Value("date"));
            Add(roles, "filter-date-range", Value("date"));
            Add(roles, "filter-year-month-range", Value("date"));
            return roles;
        }

        /// <summary>
        /// Overwrites any earlier entry for the same type, so a repeated type keeps its last
        /// registration.
        /// </summary>
        private static void Add(IDictionary<string, IList<RoleSpec>> target, string type, params RoleSpec[] roles)
        {
            target[type] = new List<RoleSpec>(roles);
        }

        private static RoleSpec Dimension(int min, int? max)
        {
            return Spec("dimension", "维度", min, max, new[] { "text", "number", "date" },
                new[] { "none", "count", "countDistinct" });
        }

        private static RoleSpec Measure(int min, int? max)
        {
            return Spec("measure", "指标", min, max, new[] { "number" },
                new[] { "none", "sum", "avg", "min", "max", "count", "countDistinct" });
        }

        /// <summary>
        /// An axis role needing exactly one numeric field, with the same aggregates as a measure;
        /// used only for scatter.
        /// </summary>
        private static RoleSpec NumericAxis(string role, string title)
        {
            return Spec(role, title, 1, 1, new[] { "number" },
                new[] { "none", "sum", "avg", "min", "max", "count", "countDistinct" });
        }

        private static RoleSpec Value(string fieldType)
        {
            return Spec("value", "过滤字段", 1, 1, new[] { fieldType }, new[] { "none", "count", "countDistinct" });
        }

        private static RoleSpec Spec(string role, string title, int min, int? max,
            IEnumerable<string> fieldTypes, IEnumerable<string> aggregates)
        {
            return new RoleSpec
            {
                Role = role,
                Title = title,
                Min = min,
                Max = max,
                FieldTypes = new HashSet<string>(fieldTypes, StringComparer.OrdinalIgnoreCase),
                Aggregates = new HashSet<string>(aggregates, StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Scatter roles depend on props.scatter.mode. With legacy-category it needs exactly one
        /// dimension and at least one measure. Otherwise, including when the mode is absent and
        /// defaults to xy, it takes an optional dimension plus one numeric x and one numeric y
        /// field. Unknown types get an empty list, so any field they carry is reported as an
        /// unsupported role.
        /// </summary>
        private static IList<RoleSpec> RolesFor(string type, JObject element)
        {
            if (string.Equals(type, "scatter", StringComparison.Ordinal))
            {
                string mode = (string)element.SelectToken("$.props.scatter.mode") ?? "xy";
                if (string.Equals(mode, "legacy-category", StringComparison.OrdinalIgnoreCase))
                    return new List<RoleSpec> { Dimension(1, 1), Measure(1, null) };
                return new List<RoleSpec>
                {
                    Dimension(0, 1),
                    NumericAxis("x", "X 轴"),
                    NumericAxis("y", "Y 轴")
                };
            }

            IList<RoleSpec> roles;
            return ComponentRoles.TryGetValue(type ?? string.Empty, out roles)
                ? roles
                : new List<RoleSpec>();
        }

        private static void ValidateBinding(string type, JObject element, JObject binding, string elementId, DocumentValidationResult result)
        {
            // Native and legacy components define their own data shapes, so they skip role
            // checking.
            if (IsNativeComponentType(type) || IsLegacyComponentType(type)) return;
            JArray fields = binding["fields"] as JArray;
            if (fields == null) { result.Errors.Add("控件 " + elementId + " 的 fields 必须为数组。"); return; }

            IList<RoleSpec> specs = RolesFor(type, element);
            HashSet<string> allowedRoles = new HashSet<string>(specs.Select(spec => spec.Role), StringComparer.Ordinal);
            // First pass rejects fields whose role the type does not define; the second pass below
            // enforces counts and per-field rules for each defined role.
            foreach (JObject field in fields.OfType<JObject>())
            {
                string role = (string)field["role"] ?? string.Empty;
                if (!allowedRoles.Contains(role)) result.Errors.Add("控件 " + elementId + " 包含不支持的字段角色：" + role + "。");
            }

            foreach (RoleSpec spec in specs)
            {
                IList<JObject> selected = fields.OfType<JObject>()
                    .Where(field => string.Equals((string)field["role"], spec.Role, StringComparison.Ordinal))
                    .ToList();
                // Counts are per role. Example: a pie with two dimension fields fails the
                // dimension maximum of 1, and a gauge with no measure fails its minimum of 1.
                if (selected.Count < spec.Min)
                    result.Errors.Add("控件 " + elementId + " 的 " + spec.Title + "至少需要 " + spec.Min.ToString() + " 个字段。");
                if (spec.Max.HasValue && selected.Count > spec.Max.Value)
                    result.Errors.Add("控件 " + elementId + " 的 " + spec.Title + "最多允许 " + spec.Max.Value.ToString() + " 个字段。");
                foreach (JObject field in selected)
                {
                    string fieldName = (string)field["field"] ?? string.Empty;
                    string dataType = (string)field["dataType"] ?? string.Empty;
                    // A missing dataType is tested as an empty string and always fails; matching
                    // is case-insensitive because Spec builds the sets that way.
                    if (!spec.FieldTypes.Contains(dataType))
                        result.Errors.Add("控件 " + elementId + " 的字段 " + fieldName + " 字段类型不适用于" + spec.Title + "。");
                    // A missing aggregate counts as none, which every role accepts.
                    string aggregate = (string)field["aggregate"] ?? "none";
                    if (!spec.Aggregates.Contains(aggregate))
                        result.Errors.Add("控件 " + elementId + " 的字段 " + fieldName + " 不支持聚合 " + aggregate + "。");
                }
            }
        }

        /// <summary>
        /// Checks applied to every element: refreshSeconds must lie in 5–3600, defaulting to 60,
        /// and style opacity in 0–1, defaulting to 1. Native components then get their engine
        /// checks. Gauges get range and threshold checks, and all other types stop there.
        /// </summary>
        private static void ValidateComponentConfiguration(string type, JObject element, string elementId, DocumentValidationResult result)
        {
            JObject props = element["props"] as JObject ?? new JObject();
            double refreshSeconds = (double?)props["refreshSeconds"] ?? 60;
            if (refreshSeconds < 5 || refreshSeconds > 3600)
                result.Errors.Add("控件 " + elementId + " 的刷新周期必须在 5–3600 秒之间。");
            JObject style = element["style"] as JObject;
            double opacity = style == null ? 1 : ((double?)style["opacity"] ?? 1);
            if (opacity < 0 || opacity > 1)
                result.Errors.Add("控件 " + elementId + " 的透明度必须在 0–1 之间。");

            if (IsNativeComponentType(type))
            {
                ValidateNativeComponentConfiguration(type, props, elementId, result);
                return;
            }
            if (!string.Equals(type, "gauge", StringComparison.Ordinal)) return;
            // Missing bounds default to 0–100, so the thresholds default to 60% and 85% of the
            // range, i.e. 60 and 85. With min 50 and max 40, both errors fire: min ≥ max, and the
            // derived warning 44 lies below min.
            JObject gauge = props["gauge"] as JObject ?? new JObject();
            double min = (double?)gauge["min"] ?? 0;
            double max = (double?)gauge["max"] ?? 100;
            double warningAt = (double?)gauge["warningAt"] ?? min + (max - min) * 0.6;
            double dangerAt = (double?)gauge["dangerAt"] ?? min + (max - min) * 0.85;
            if (min >= max) result.Errors.Add("控件 " + elementId + " 的仪表盘最大值必须大于最小值。");
            if (warningAt < min || dangerAt > max || warningAt >= dangerAt)
                result.Errors.Add("控件 " + elementId + " 的仪表盘阈值必须位于量程内并按预警、危险递增。");
        }

        private static bool IsKnownComponentType(string type)
        {
            return BigScreenMigratedComponentManifest.ContainsInternalType(type)
                   || IsNativeComponentType(type);
        }

        /// <summary>
        /// Requires the goview- prefix and that the remainder is a key listed in the native
        /// manifest.
        /// </summary>
        private static bool IsNativeComponentType(string type)
        {
            return !string.IsNullOrWhiteSpace(type)
                   && type.StartsWith("goview-", StringComparison.Ordinal)
                   && BigScreenNativeComponentManifest.Contains(type.Substring("goview-".Length));
        }

        /// <summary>
        /// Requires both the legacy- prefix and an entry in the migrated manifest.
        /// </summary>
        private static bool IsLegacyComponentType(string type)
        {
            return !string.IsNullOrWhiteSpace(type)
                   && type.StartsWith("legacy-", StringComparison.Ordinal)
                   && BigScreenMigratedComponentManifest.ContainsInternalType(type);
        }

        /// <summary>
        /// Props.goview must exist and its engineKey must both equal the element type's suffix and
        /// be in the native manifest; otherwise only that one error is reported. The other checks
        /// follow: source mode, the data pool for dataPond, dataJson and optionJson parsing
        /// (missing ones read as "{}"), filter script support and length, asset support, and
        /// external request rules.
        /// </summary>
        private static void ValidateNativeComponentConfiguration(string type, JObject props, string elementId, DocumentValidationResult result)
        {
            JObject native = props["goview"] as JObject;
            string engineKey = native == null ? null : (string)native["engineKey"];
            if (native == null
                || !string.Equals(type, "goview-" + engineKey, StringComparison.Ordinal)
                || !BigScreenNativeComponentManifest.Contains(engineKey))
            {
                result.Errors.Add("控件 " + elementId + " 的 GoView 引擎键无效。");
                return;
            }

            string sourceMode = (string)native["sourceMode"] ?? "static";
            if (Array.IndexOf(new[] { "static", "dataPond", "bi2", "external" }, sourceMode) < 0)
                result.Errors.Add("控件 " + elementId + " 的 GoView 数据来源无效。");
            if (string.Equals(sourceMode, "dataPond", StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace((string)native["dataPondId"]))
                result.Errors.Add("控件 " + elementId + " 必须指定 GoView 数据池。");
            foreach (string json in new[] { "dataJson", "optionJson" })
            {
                try { JToken.Parse((string)native[json] ?? "{}"); }
                catch { result.Errors.Add("控件 " + elementId + " 的 " + json + " 不是有效 JSON。"); }
            }
            string filter = (string)native["filter"] ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(filter) && !BigScreenNativeComponentManifest.SupportsScript(engineKey))
                result.Errors.Add("控件 " + elementId + " 不支持 GoView 数据过滤脚本。");
            // The length limit applies whether or not the component supports scripts, so an
            // oversized unsupported script gets both errors.
            if (filter.Length > 20000)
                result.Errors.Add("控件 " + elementId + " 的 GoView 数据过滤脚本过长。");
            string assetId = (string)native["assetId"] ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(assetId) && !BigScreenNativeComponentManifest.SupportsAsset(engineKey))
                result.Errors.Add("控件 " + elementId + " 不支持 GoView 媒体资产。");

            // Only external sources need further checks; the component must support external
            // requests before its URL is examined.
            if (!string.Equals(sourceMode, "external", StringComparison.Ordinal)) return;
            if (!BigScreenNativeComponentManifest.SupportsExternalRequest(engineKey))
            {
                result.Errors.Add("控件 " + elementId + " 不支持 GoView 外部请求。");
                return;
            }
            JObject request = native["request"] as JObject;
            Uri endpoint;
            if (request == null || !Uri.TryCreate((string)request["url"], UriKind.Absolute, out endpoint)
                || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(endpoint.UserInfo))
                result.Errors.Add("控件 " + elementId + " 的外部请求必须使用无凭据 HTTPS 地址。");
        }

        /// <summary>
        /// Each of the six layout properties must be a JSON integer token, so 10.0 or "10" fails.
        /// Width and height must then be positive.
        /// </summary>
        private static void ValidateLayout(JObject layout, string elementId, DocumentValidationResult result)
        {
            if (layout == null) { result.Errors.Add("控件 " + elementId + " 缺少 layout。"); return; }
            foreach (string name in new[] { "x", "y", "width", "height", "rotate", "zIndex" })
            {
                JToken value = layout[name];
                if (value == null || value.Type != JTokenType.Integer) result.Errors.Add("控件 " + elementId + " 的 " + name + " 必须为整数。");
            }
            // A missing or null width or height compares as false here, so it is reported only by
            // the integer check above.
            if ((int?)layout["width"] <= 0 || (int?)layout["height"] <= 0)
                result.Errors.Add("控件 " + elementId + " 的宽高必须大于 0。");
        }

        /// <summary>
        /// Depth-first search from every node, sharing the visited set so each node is fully
        /// explored at most once; returns on the first cycle found.
        /// </summary>
        private static bool HasCycle(Dictionary<string, IList<string>> graph)
        {
            HashSet<string> visiting = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            foreach (string node in graph.Keys) if (Visit(node, graph, visiting, visited)) return true;
            return false;
        }

        /// <summary>
        /// visiting holds the nodes on the current recursion path, so reaching one of them again
        /// closes a cycle. visited holds nodes already proven cycle-free, which are skipped. A
        /// self-targeting synchronous rule (A→A) is therefore a cycle.
        /// </summary>
        private static bool Visit(string node, Dictionary<string, IList<string>> graph, HashSet<string> visiting, HashSet<string> visited)
        {
            if (visiting.Contains(node)) return true;
            if (visited.Contains(node)) return false;
            visiting.Add(node);
            foreach (string next in graph[node]) if (Visit(next, graph, visiting, visited)) return true;
            visiting.Remove(node); visited.Add(node);
            return false;
        }

        /// <summary>
        /// One field role a component type accepts. Min and Max bound how many fields may carry the
        /// role, with a null Max meaning unbounded. FieldTypes and Aggregates list the allowed data
        /// types and aggregates, compared case-insensitively.
        /// </summary>
        private sealed class RoleSpec
        {
            public string Role { get; set; }
            public string Title { get; set; }
            public int Min { get; set; }
            public int? Max { get; set; }
            public HashSet<string> FieldTypes { get; set; }
            public HashSet<string> Aggregates { get; set; }
        }
    }
}
