/*
 * Turns a GoView V2 screen document into a reusable module template by removing bindings, query
 * and connection details and runtime state, while keeping layout and a small data sample. Sanitize
 * records each binding's field roles and types under bi2.fieldRoleRequirements, clears bindings,
 * interactions and global request settings, then strips listed property names from every object in
 * the component tree and trims sample rows. Empty builds a blank V2 template with the same bi2
 * sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talsanix.WebErp.Core.BI2.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Validation {
    public sealed class BiModuleTemplateSanitizer {
        /// <summary>
        /// Strip matches these names case-insensitively, so "SQL" or "Token" goes too; a match
        /// drops the whole property with its nested value, at any depth.
        /// </summary>
        private static readonly HashSet<string> RemovedPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "sql", "querySql", "connection", "connectionId", "dataSourceId", "datasetId", "datasetVersionId",
            "componentBindingId", "datasetVersionNo", "detailId", "moduleId", "moduleCode", "dllCoid", "menuId",
            "masterComponentId", "parentComponentId", "parentDatasetVersionId", "bi2DataBinding", "bi2DataState",
            "queryState", "runtimeData", "runtimeState", "lastQuery", "lastQueryAt", "previewRows", "url",
            "requestUrl", "requestOriginUrl", "requestParams", "headers", "connectionString", "token", "authorization"
        };

        /// <summary>
        /// Throws BigScreenValidationException on invalid JSON or when schemaVersion is not exactly
        /// 2; a missing version fails the same check.
        /// </summary>
        public string Sanitize(string documentJson, string projectName) {
            JObject root;
            try { root = JObject.Parse(documentJson); } catch (JsonException) { throw new BigScreenValidationException("模板文档不是有效 JSON。"); }
            if ((int?)root["schemaVersion"] != 2) throw new BigScreenValidationException("BI 模块模板必须是 GoView V2 文档。");
            JObject bi2 = EnsureObject(root, "bi2");
            JObject bindings = EnsureObject(bi2, "bindings");
            var fieldRoleRequirements = new JObject();
            // Requirements must be read before bindings are replaced below, or they would be lost.
            // Each binding with a fields array yields role and dataType pairs in field order, with
            // missing values as empty strings; bindings without a fields array get no entry.
            foreach (var binding in bindings.Properties()) {
                var fields = binding.Value["fields"] as JArray;
                if (fields == null) continue;
                fieldRoleRequirements[binding.Name] = new JArray(fields.OfType<JObject>().Select(field => new JObject { ["role"] = (string)field["role"] ?? string.Empty, ["dataType"] = (string)field["dataType"] ?? string.Empty }));
            }
            bi2["bindings"] = new JObject();
            bi2["interactions"] = new JObject();
            bi2["fieldRoleRequirements"] = fieldRoleRequirements;
            JObject workspace = EnsureObject(root, "workspace");
            JObject editCanvas = EnsureObject(workspace, "editCanvasConfig");
            editCanvas["projectName"] = projectName ?? string.Empty;
            editCanvas.Remove("bi2RuntimeMode");
            JObject requestGlobal = EnsureObject(workspace, "requestGlobalConfig");
            requestGlobal["requestDataPond"] = new JArray();
            requestGlobal["requestOriginUrl"] = string.Empty;
            requestGlobal["requestParams"] = new JObject();
            var components = workspace["componentList"] as JArray;
            // DescendantsAndSelf reaches every nested object, so grouped child components and
            // objects inside options are visited; the ToArray snapshot is needed because Strip and
            // the replacements below change the tree during the walk.
            if (components != null) foreach (var component in components.DescendantsAndSelf().OfType<JObject>().ToArray()) {
                Strip(component);
                // An existing request block, found in any casing, is replaced by one holding only
                // requestDataType 0; components without one get none.
                if (component.Property("request", StringComparison.OrdinalIgnoreCase) != null) component["request"] = new JObject { ["requestDataType"] = 0 };
                var option = component["option"] as JObject;
                var dataset = option == null ? null : option["dataset"] as JObject;
                if (dataset != null) dataset["source"] = NormalizeSampleSource(dataset["source"] as JArray);
            }
            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Properties are copied to an array first because removing them while enumerating would
        /// break the loop; recursion covers nested objects and objects directly inside arrays.
        /// </summary>
        private static void Strip(JObject value) {
            foreach (var property in value.Properties().ToArray()) {
                if (RemovedPropertyNames.Contains(property.Name)) { property.Remove(); continue; }
                var child = property.Value as JObject;
                if (child != null) Strip(child);
                var items = property.Value as JArray;
                if (items != null) foreach (var item in items.OfType<JObject>()) Strip(item);
            }
        }

        /// <summary>
        /// Only the first 100 entries are considered. Scalars are kept; objects and arrays are kept
        /// only if their compact JSON is at most 16,384 characters. Example: 150 rows where row 3
        /// serializes to 20,000 characters gives 99 rows.
        /// </summary>
        private static JArray NormalizeSampleSource(JArray source) {
            if (source == null) return new JArray();
            var samples = new JArray();
            int rowCount = 0;
            foreach (var token in source) {
                if (rowCount++ >= 100) break;
                if (token.Type != JTokenType.Object && token.Type != JTokenType.Array) { samples.Add(token.DeepClone()); continue; }
                var serialized = token.ToString(Formatting.None);
                if (serialized.Length <= 16 * 1024) samples.Add(token.DeepClone());
            }
            return samples;
        }

        /// <summary>
        /// Builds a blank 1920×1080 V2 document whose bi2 sections are all empty, matching the
        /// shape Sanitize leaves behind.
        /// </summary>
        public string Empty(string projectName) {
            JObject root = new JObject {
                ["schemaVersion"] = 2,
                ["engine"] = new JObject { ["kind"] = "goview", ["version"] = "1.3.2", ["sourceCommit"] = "2c047155188e9c4eb2456f670d52d89362d86033" },
                ["workspace"] = new JObject {
                    ["editCanvasConfig"] = new JObject { ["projectName"] = projectName ?? string.Empty, ["width"] = 1920, ["height"] = 1080, ["background"] = "#08101f", ["backgroundImage"] = null, ["selectColor"] = true, ["previewScaleType"] = "fit" },
                    ["requestGlobalConfig"] = new JObject { ["requestDataPond"] = new JArray(), ["requestOriginUrl"] = string.Empty, ["requestInterval"] = 30, ["requestIntervalUnit"] = "second", ["requestParams"] = new JObject() },
                    ["componentList"] = new JArray()
                },
                ["variables"] = new JArray(),
                ["bi2"] = new JObject { ["bindings"] = new JObject(), ["interactions"] = new JObject(), ["componentTypes"] = new JObject(), ["assetIds"] = new JArray(), ["fieldRoleRequirements"] = new JObject() }
            };
            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns the named child object, creating it when missing; a present value that is not an
        /// object, such as a string or array, is overwritten with an empty object.
        /// </summary>
        private static JObject EnsureObject(JObject parent, string name) {
            var child = parent[name] as JObject;
            if (child != null) return child;
            child = new JObject();
            parent[name] = child;
            return child;
        }
    }
}
