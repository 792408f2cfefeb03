/*
 * Checks BI dataset definitions and screen bindings, gathering error messages into result objects
 * instead of throwing. DatasetDefinitionValidator parses a definition, checks that sourceType
 * matches query.mode, checks refresh and quota limits, then applies the rules for the chosen mode,
 * passing SQL text to the injected BigScreenSqlValidator and comparing its parameter names with
 * the declared ones. PublishedDatasetBindingValidator turns each screen binding into an element,
 * looks up its dataset version by id and compares the bound fields and parameters with that
 * version's schema JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.WebErp.Core.BI2.Security;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Validation {
    /// <summary>
    /// IsValid is derived from Errors, so it turns false as soon as any check appends a message;
    /// ParameterNames holds the declared parameter names in sorted order.
    /// </summary>
    public sealed class DatasetDefinitionValidationResult {
        public DatasetDefinitionValidationResult() { Errors = new List<string>(); ParameterNames = new List<string>(); }
        public bool IsValid { get { return Errors.Count == 0; } }
        public IList<string> Errors { get; private set; }
        public IList<string> ParameterNames { get; private set; }
    }

    public sealed class DatasetDefinitionValidator {
        private readonly BigScreenSqlValidator _sqlValidator;
        public DatasetDefinitionValidator() : this(new BigScreenSqlValidator()) { }
        public DatasetDefinitionValidator(BigScreenSqlValidator sqlValidator) {
            if (sqlValidator == null) throw new ArgumentNullException("sqlValidator");
            _sqlValidator = sqlValidator;
        }

        /// <summary>
        /// A null allowedErpModules skips the ERP whitelist check entirely; an empty list rejects
        /// every module. Only bad JSON or a missing query stop early; every other check runs and
        /// adds its own message.
        /// </summary>
        public DatasetDefinitionValidationResult Validate(string definitionJson, IEnumerable<string> allowedDatabases, IEnumerable<string> registeredProcedures, IEnumerable<string> allowedErpModules = null) {
            var result = new DatasetDefinitionValidationResult();
            JObject root;
            // Null input becomes an empty string, which fails to parse, so it reports the invalid
            // JSON message; a top-level array fails the same way.
            try { root = JObject.Parse(definitionJson ?? string.Empty); } catch { result.Errors.Add("数据集定义不是有效 JSON。"); return result; }
            if ((int?)root["schemaVersion"] != 1) result.Errors.Add("数据集 schemaVersion 必须为 1。");
            string sourceType = ((string)root["sourceType"] ?? string.Empty).Trim();
            string mode = (string)root.SelectToken("$.query.mode") ?? string.Empty;
            // Maps each non-ERP sourceType to the one query mode it allows; "erp" is handled
            // separately because it accepts either "erp" or "erpDetail". Example: sourceType
            // "sqlServer" with mode "storedProcedure" gives the mismatch error; an unknown
            // sourceType gives the unsupported-type error.
            var expectedModes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "file", "file" }, { "sqlServer", "sql" }, { "storedProcedure", "storedProcedure" } };
            string expectedMode;
            if (string.Equals(sourceType, "erp", StringComparison.OrdinalIgnoreCase)) {
                if (!string.Equals(mode, "erp", StringComparison.OrdinalIgnoreCase) && !string.Equals(mode, "erpDetail", StringComparison.OrdinalIgnoreCase)) result.Errors.Add("数据来源类型与查询模式不匹配。");
            }
            else if (!expectedModes.TryGetValue(sourceType, out expectedMode)) result.Errors.Add("不支持的数据集来源类型：" + sourceType + "。");
            else if (!string.Equals(mode, expectedMode, StringComparison.OrdinalIgnoreCase)) result.Errors.Add("数据来源类型与查询模式不匹配。");
            // A missing value becomes -1 and is rejected. 0 is accepted, 1 to 4 and negatives are
            // rejected, 5 and above pass.
            int refresh = (int?)root["refreshSeconds"] ?? -1;
            if (refresh != 0 && refresh < 5) result.Errors.Add("刷新周期不能少于 5 秒。");

            var query = root["query"] as JObject;
            // Without a query object no mode-specific check can run, so the errors found so far
            // are returned.
            if (query == null) { result.Errors.Add("数据集缺少 query。"); return result; }
            ValidateQuota(query, result);
            // Names are trimmed, blank names dropped and duplicates merged case-insensitively, so
            // "From" and "from" count once.
            var declaredParameters = new HashSet<string>(
                ((JArray)root["parameters"] ?? new JArray()).OfType<JObject>()
                    .Select(item => ((string)item["name"] ?? string.Empty).Trim())
                    .Where(value => value.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            foreach (string value in declaredParameters.OrderBy(value => value)) result.ParameterNames.Add(value);
            // The check runs both ways. Example: SQL using @from and @to with declared from and
            // shop reports @to as undeclared and @shop as unused.
            if (string.Equals(mode, "sql", StringComparison.OrdinalIgnoreCase)) {
                var sql = _sqlValidator.Validate((string)query["sql"], allowedDatabases);
                foreach (var error in sql.Errors) result.Errors.Add(error);
                foreach (var name in sql.ParameterNames) {
                    if (!declaredParameters.Contains(name)) result.Errors.Add("SQL 参数 @" + name + " 未在 parameters 中声明。");
                }
                foreach (var name in declaredParameters) {
                    if (!sql.ParameterNames.Contains(name, StringComparer.OrdinalIgnoreCase)) result.Errors.Add("已声明参数 @" + name + " 未在 SQL 中使用。");
                }
            }
            if (string.Equals(mode, "storedProcedure", StringComparison.OrdinalIgnoreCase)) {
                string procedure = ((string)query["procedureName"] ?? string.Empty).Trim();
                // A null registration list allows nothing, so every procedure fails; an empty name
                // also fails. Matching ignores case.
                var allowed = new HashSet<string>(registeredProcedures ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                if (procedure.Length == 0 || !allowed.Contains(procedure)) result.Errors.Add("存储过程未预登记：" + procedure + "。");
            }
            if (string.Equals(mode, "file", StringComparison.OrdinalIgnoreCase)) {
                Guid fileId;
                // A missing fileImportId parses as null and fails.
                if (!Guid.TryParse((string)query["fileImportId"], out fileId)) result.Errors.Add("文件数据集 fileImportId 必须为 UUID。");
            }
            if (string.Equals(mode, "erp", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "erpDetail", StringComparison.OrdinalIgnoreCase)) {
                string moduleId = ((string)query["moduleId"] ?? string.Empty).Trim();
                string menuId = ((string)query["menuId"] ?? string.Empty).Trim();
                // The pattern allows 1 to 128 characters starting with a letter, digit or
                // underscore, then letters, digits, underscore, dot or hyphen; "-99" is rejected
                // as well.
                if (moduleId == "-99" || !System.Text.RegularExpressions.Regex.IsMatch(moduleId, "^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                    result.Errors.Add("ERP 模块编号格式无效。");
                // menuId may be empty; otherwise it must be a positive integer of up to 19 digits
                // without leading zeros, so "12" passes and "012" fails.
                if (menuId.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(menuId, "^[1-9][0-9]{0,18}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                    result.Errors.Add("ERP 菜单 ID 必须为空或正整数。");
                if (allowedErpModules != null) {
                    var allowed = new HashSet<string>(allowedErpModules, StringComparer.OrdinalIgnoreCase);
                    // Whitelist entries are "moduleId|menuId" pairs compared case-insensitively; a
                    // module with no menu must appear as "SALES|", not "SALES".
                    if (!allowed.Contains(moduleId + "|" + menuId)) result.Errors.Add("ERP 模块不在数据连接白名单中。");
                }
                if (string.Equals(mode, "erpDetail", StringComparison.OrdinalIgnoreCase)) {
                    // A missing detailId becomes 0 and fails the positive check.
                    int detailId = ((int?)query["detailId"]).GetValueOrDefault();
                    Guid parentVersionId;
                    string parentKeyField = ((string)query["parentKeyField"] ?? string.Empty).Trim();
                    string library = ((string)query["library"] ?? string.Empty).Trim();
                    if (detailId <= 0) result.Errors.Add("ERP 模块明细 detailId 必须为正整数。");
                    if (!Guid.TryParse((string)query["parentDatasetVersionId"], out parentVersionId)) result.Errors.Add("ERP 模块明细 parentDatasetVersionId 必须为 UUID。");
                    if (!Regex.IsMatch(parentKeyField, "^[A-Za-z_][A-Za-z0-9_]{0,127}$", RegexOptions.CultureInvariant)) result.Errors.Add("ERP 模块明细主键字段格式无效。");
                    bool nativeChart = string.Equals(library, "goview.nativeChart", StringComparison.Ordinal);
                    // library must be exactly "goview.nativeChart" in that casing, or "cusChart."
                    // followed by 1 to 120 word characters; "cusChart.ImgAndText1" is refused in
                    // any casing.
                    if (!(nativeChart || Regex.IsMatch(library, "^cusChart\\.[A-Za-z0-9_]{1,120}$", RegexOptions.CultureInvariant)) || string.Equals(library, "cusChart.ImgAndText1", StringComparison.OrdinalIgnoreCase))
                        result.Errors.Add("ERP 模块明细控件类型无效。");
                    var forbiddenProperties = new[] { "sql", "detailSql", "detailsql", "unionSql", "parentRecord", "leftRecord" };
                    // GetValue ignores case, so any of these names in any casing is an error
                    // whatever its value.
                    if (forbiddenProperties.Any(property => query.GetValue(property, StringComparison.OrdinalIgnoreCase) != null))
                        result.Errors.Add("ERP 模块明细定义不能包含 SQL 或主记录内容。");
                }
            }
            return result;
        }

        /// <summary>
        /// A missing limit becomes -1 and fails its range. Allowed ranges: timeout 1–10 seconds,
        /// rowLimit 1–10,000 and byteLimit 1–5,242,880. Example: a byteLimit of 6,291,456 is
        /// rejected.
        /// </summary>
        private static void ValidateQuota(JObject query, DatasetDefinitionValidationResult result) {
            int timeout = (int?)query["timeoutSeconds"] ?? -1;
            int rowLimit = (int?)query["rowLimit"] ?? -1;
            long byteLimit = (long?)query["byteLimit"] ?? -1L;
            if (timeout < 1 || timeout > 10) result.Errors.Add("查询超时必须在 1–10 秒内。");
            if (rowLimit < 1 || rowLimit > 10000) result.Errors.Add("查询最多允许返回 10,000 行。");
            if (byteLimit < 1 || byteLimit > 5L * 1024L * 1024L) result.Errors.Add("查询结果最多允许 5MB。");
        }
    }

    public sealed class PublishedDatasetBindingValidator {
        /// <summary>
        /// A null versions dictionary makes every bound version count as missing.
        /// </summary>
        public DocumentValidationResult Validate(string documentJson, IDictionary<Guid, Contracts.DatasetVersionDto> versions) {
            var result = new DocumentValidationResult();
            JObject root;
            try { root = JObject.Parse(documentJson ?? string.Empty); } catch { result.Errors.Add("大屏文档不是有效 JSON。"); return result; }
            var elements = root["elements"] as JArray;
            // For V2 documents any elements array is ignored; each bi2.bindings entry becomes a
            // pseudo-element with the binding key as id and a deep copy as dataBinding, so both
            // layouts share the loop below. Example: bindings {"c1": {...}} becomes {"id": "c1",
            // "dataBinding": {...}}.
            if ((int?)root["schemaVersion"] == 2) {
                elements = new JArray();
                var bindings = root.SelectToken("$.bi2.bindings") as JObject;
                if (bindings != null) foreach (var property in bindings.Properties())
                    elements.Add(new JObject { ["id"] = property.Name, ["dataBinding"] = property.Value.DeepClone() });
            }
            foreach (JObject element in (elements ?? new JArray()).OfType<JObject>()) {
                var binding = element["dataBinding"] as JObject;
                if (binding == null) continue;
                string elementId = (string)element["id"] ?? string.Empty;
                Guid versionId;
                // Bindings without a parsable datasetVersionId are skipped without an error.
                if (!Guid.TryParse((string)binding["datasetVersionId"], out versionId)) continue;
                Contracts.DatasetVersionDto version;
                // A missing entry or a null entry counts as a missing version, and field and
                // parameter checks are skipped for that element.
                if (versions == null || !versions.TryGetValue(versionId, out version) || version == null) {
                    result.Errors.Add("控件 " + elementId + " 引用的数据集版本不存在。");
                    continue;
                }
                ValidateFields(elementId, binding, version, result);
                ValidateParameters(elementId, binding, version, result);
            }
            return result;
        }

        private static void ValidateFields(string elementId, JObject binding, Contracts.DatasetVersionDto version, DocumentValidationResult result) {
            // Schema names come from "name", else "field", and a later duplicate overwrites an
            // earlier type.
            var schema = ParseArray(version.SchemaJson, "数据集字段结构", result);
            if (schema == null) return;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in schema.OfType<JObject>()) {
                string name = ((string)item["name"] ?? (string)item["field"] ?? string.Empty).Trim();
                if (name.Length == 0) continue;
                fields[name] = NormalizeType((string)item["type"] ?? (string)item["dataType"]);
            }
            foreach (var field in (binding["fields"] as JArray ?? new JArray()).OfType<JObject>()) {
                string name = (string)field["field"] ?? string.Empty;
                string actual;
                // Lookup ignores case; a bound field with no "field" value is looked up as an
                // empty name and reported missing.
                if (!fields.TryGetValue(name, out actual)) { result.Errors.Add("控件 " + elementId + " 绑定的字段 " + name + " 在已发布数据集版本中不存在。"); continue; }
                string expected = NormalizeType((string)field["dataType"]);
                // Types are compared only when both are known after normalization. Example: "int"
                // against "decimal" both become number and pass; "varchar" against "datetime"
                // gives text against date and fails.
                if (expected.Length > 0 && actual.Length > 0 && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                    result.Errors.Add("控件 " + elementId + " 的字段 " + name + " 类型与已发布数据集版本不一致。");
            }
        }

        private static void ValidateParameters(string elementId, JObject binding, Contracts.DatasetVersionDto version, DocumentValidationResult result) {
            var schema = ParseArray(version.ParameterSchemaJson, "数据集参数结构", result);
            if (schema == null) return;
            var names = new HashSet<string>(schema.OfType<JObject>().Select(item => ((string)item["name"] ?? string.Empty).Trim()).Where(name => name.Length > 0), StringComparer.OrdinalIgnoreCase);
            var parameters = binding["parameters"] as JObject ?? new JObject();
            // Only bound parameters are checked; declared parameters that the binding leaves out
            // are not reported.
            foreach (var property in parameters.Properties()) if (!names.Contains(property.Name)) result.Errors.Add("控件 " + elementId + " 使用了数据集未声明的参数 " + property.Name + "。");
        }

        private static JArray ParseArray(string json, string title, DocumentValidationResult result) {
            // Null or blank JSON counts as an empty array, so every bound field is reported
            // missing; on a parse error it adds a message and returns null, and the caller skips
            // its check.
            try { return JArray.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json); } catch { result.Errors.Add(title + "不是有效 JSON 数组。"); return null; }
        }

        /// <summary>
        /// Synonyms collapse to text, number or date; other values come back trimmed and
        /// lowercased, and null becomes empty, which later comparisons treat as unknown.
        /// </summary>
        private static string NormalizeType(string value) {
            string type = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (type == "string" || type == "text" || type == "nvarchar" || type == "varchar") return "text";
            if (type == "number" || type == "int" || type == "integer" || type == "long" || type == "decimal" || type == "double" || type == "float") return "number";
            if (type == "date" || type == "datetime" || type == "datetime2") return "date";
            return type;
        }
    }
}
