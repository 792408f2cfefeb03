/*
 * Runs a dataset query definition and returns its fields and rows, either for a stored dataset
 * version found under the current team or for an unsaved draft being previewed. Both entry points
 * go through ExecuteDefinition. It parses the JSON and clamps the timeout, row and byte limits. It
 * then loads the data source config and validates the definition against the allowed databases,
 * registered procedures and modules. The erp and erpDetail modes are handed to
 * ErpModuleDatasetAdapter. The sql, storedProcedure and file modes build a SqlCommand, bind the
 * declared parameters and read the results through Read under the limits.
 */
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.WebErp.Core.BI2.Security;
using Talsanix.WebErp.Core.BI2.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BI2.Data
{
    public sealed class DatasetQueryGateway
    {
        /// <summary>
        /// Accepts a bare identifier or one schema-qualified identifier such as dbo.GetSales;
        /// brackets, spaces and three-part names do not match, and only a matching name is placed
        /// in CommandText in stored procedure mode.
        /// </summary>
        private static readonly Regex SafeProcedureName = new Regex("^(?:[A-Za-z_][A-Za-z0-9_]*\\.)?[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
        private readonly DataCatalogRepository _repository;
        private readonly IDataSourceSecretProtector _secretProtector;
        private readonly string _erpConnectionString;
        /// <summary>
        /// Passed to every repository lookup, so dataset versions, data source secrets and file
        /// import tables are always resolved within this team.
        /// </summary>
        private readonly string _teamId;
        /// <summary>
        /// May be null; only the erp and erpDetail modes use it, and both reject the request when
        /// it is missing.
        /// </summary>
        private readonly ErpModuleDatasetAdapter _erpModules;

        public DatasetQueryGateway(
            DataCatalogRepository repository,
            IDataSourceSecretProtector secretProtector,
            string erpConnectionString,
            string teamId,
            ErpModuleDatasetAdapter erpModules)
        {
            // Only the repository and protector are checked here; a missing ERP connection string
            // surfaces later, in ResolveConnectionString, when a query or test needs it.
            if (repository == null) throw new ArgumentNullException("repository");
            if (secretProtector == null) throw new ArgumentNullException("secretProtector");
            _repository = repository;
            _secretProtector = secretProtector;
            _erpConnectionString = erpConnectionString;
            _teamId = teamId;
            _erpModules = erpModules;
        }

        /// <summary>
        /// Looks up the stored version for the current team and runs its saved definition, passing
        /// the real version id, which file mode later uses to locate its import table.
        /// </summary>
        public DatasetQueryResult Execute(DatasetQueryRequest request)
        {
            Guid versionId;
            if (!Guid.TryParse(request.DatasetVersionId, out versionId))
            {
                throw new BigScreenValidationException("数据集版本 UUID 无效。");
            }

            var version = _repository.GetDatasetVersion(versionId, _teamId);
            if (version == null)
            {
                throw new BigScreenNotFoundException("数据集版本不存在或不属于当前团队。");
            }
            return ExecuteDefinition(version.DataSourceId, version.DefinitionJson, versionId, request.Parameters, request.ParentKeyValue);
        }

        public DatasetQueryResult Preview(
            DatasetDraftDto draft,
            string definitionJson,
            IDictionary<string, object> parameters,
            object parentKeyValue)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // Runs an unsaved definition against the draft's data source with Guid.Empty as
            // version id, through the same validation and limits as a stored version.
            return ExecuteDefinition(draft.DataSourceId, definitionJson, Guid.Empty, parameters, parentKeyValue);
        }

        private DatasetQueryResult ExecuteDefinition(
            Guid? dataSourceId,
            string definitionJson,
            Guid versionId,
            IDictionary<string, object> parameters,
            object parentKeyValue)
        {
            var definition = JObject.Parse(definitionJson);
            var query = definition["query"] as JObject;
            if (query == null)
            {
                throw new BigScreenValidationException("数据集缺少查询定义。");
            }

            // Each limit is clamped into a fixed range and falls back to the maximum when absent:
            // timeoutSeconds 30 becomes 10, 0 becomes 1, and a missing byteLimit gives 5 MiB,
            // 5,242,880 bytes.
            var timeout = Math.Min(10, Math.Max(1, (int?)query["timeoutSeconds"] ?? 10));
            var rowLimit = Math.Min(10000, Math.Max(1, (int?)query["rowLimit"] ?? 10000));
            var byteLimit = Math.Min(5L * 1024L * 1024L, Math.Max(1L, (long?)query["byteLimit"] ?? (5L * 1024L * 1024L)));
            // Without a data source id no secret is loaded and the config is an empty object, so
            // the database and procedure allow-lists are empty and the connection later falls back
            // to the ERP string.
            var source = dataSourceId.HasValue ? _repository.GetDataSourceSecret(dataSourceId.Value, _teamId) : null;
            var sourceConfig = source == null
                ? new JObject()
                : JObject.Parse(source.ConfigJson ?? "{}");
            var allowedDatabases = sourceConfig["allowedDatabases"] == null
                ? new string[0]
                : sourceConfig["allowedDatabases"].Values<string>().ToArray();
            var procedures = sourceConfig["registeredProcedures"] == null
                ? new string[0]
                : sourceConfig["registeredProcedures"].Values<string>().ToArray();
            // Modules are flattened to "ModuleId|MenuId" strings, the form passed to the
            // validator.
            var allowedModules = ErpModuleDatasetAdapter.AllowedModules(source)
                .Select(item => item.ModuleId + "|" + item.MenuId).ToArray();
            // Validation runs before mode dispatch and before any connection, so every mode, the
            // ERP ones included, must pass the same definition check.
            var validation = new DatasetDefinitionValidator().Validate(definitionJson, allowedDatabases, procedures, allowedModules);
            if (!validation.IsValid)
            {
                throw new BigScreenValidationException(string.Join("；", validation.Errors.ToArray()));
            }
            var mode = (string)query["mode"];
            // ERP modes return here; they receive the row and byte limits but not the clamped
            // timeout.
            if (string.Equals(mode, "erp", StringComparison.OrdinalIgnoreCase))
            {
                if (_erpModules == null || source == null || !string.Equals(source.SourceType, "ERP", StringComparison.OrdinalIgnoreCase))
                {
                    throw new BigScreenValidationException("ERP 模块数据集必须选择 ERP 数据连接。");
                }
                return _erpModules.Execute(source, definition, parameters, rowLimit, byteLimit);
            }
            if (string.Equals(mode, "erpDetail", StringComparison.OrdinalIgnoreCase))
            {
                if (_erpModules == null || source == null || !string.Equals(source.SourceType, "ERP", StringComparison.OrdinalIgnoreCase))
                {
                    throw new BigScreenValidationException("ERP 模块明细数据集必须选择 ERP 数据连接。");
                }
                return ExecuteErpDetail(source, definition, parameters, parentKeyValue, rowLimit, byteLimit);
            }
            // Only SQL Server modes reach this point; ConfigureCommand rejects any mode other than
            // sql, storedProcedure and file.
            var connection = ResolveConnectionString(source);

            using (var db = new SqlConnection(connection))
            using (var command = db.CreateCommand())
            {
                command.CommandTimeout = timeout;
                // Command text and parameters are set before Open, so a bad mode, procedure name
                // or parameter value fails without opening a connection.
                ConfigureCommand(command, mode, query, versionId);
                BindParameters(command, definition["parameters"] as JArray, parameters);
                db.Open();
                return Read(command, rowLimit, byteLimit);
            }
        }

        /// <summary>
        /// Runs a detail query for one parent record: the parent dataset is executed again with the
        /// same parameters, one of its rows is chosen, and the adapter builds the detail result
        /// from that row.
        /// </summary>
        private DatasetQueryResult ExecuteErpDetail(
            DataSourceSecretDto source,
            JObject detailDefinition,
            IDictionary<string, object> parameters,
            object parentKeyValue,
            int rowLimit,
            long byteLimit)
        {
            var query = detailDefinition["query"] as JObject ?? new JObject();
            Guid parentId;
            if (!Guid.TryParse((string)query["parentDatasetVersionId"], out parentId))
            {
                throw new BigScreenValidationException("ERP 模块明细主数据集版本 UUID 无效。");
            }
            var parent = _repository.GetDatasetVersion(parentId, _teamId);
            if (parent == null)
            {
                throw new BigScreenNotFoundException("ERP 模块明细主数据集版本不存在或不属于当前团队。");
            }
            // The parent must be an ERP dataset on the same data source as the detail, so both
            // queries run against one connection.
            if (!string.Equals(parent.DatasetType, "ERP", StringComparison.OrdinalIgnoreCase) ||
                parent.DataSourceId != source.DataSourceId)
            {
                throw new BigScreenValidationException("ERP 模块明细必须引用同一连接的 ERP 主数据集。");
            }
            var parentDefinition = JObject.Parse(parent.DefinitionJson);
            var parentQuery = parentDefinition["query"] as JObject ?? new JObject();
            // The parent query must be mode erp with the same moduleId and menuId, a missing
            // menuId on both sides counting as equal; because the parent is erp and not erpDetail,
            // the nested ExecuteDefinition below cannot recurse further.
            if (!string.Equals((string)parentQuery["mode"], "erp", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((string)parentQuery["moduleId"], (string)query["moduleId"], StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((string)parentQuery["menuId"] ?? string.Empty, (string)query["menuId"] ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                throw new BigScreenValidationException("ERP 模块明细主数据集必须是同一模块的主查询。");
            }
            // The parent runs under its own stored limits and with no parent key value of its own.
            var parentResult = ExecuteDefinition(
                parent.DataSourceId, parent.DefinitionJson, parentId, parameters, null);
            if (parentResult.Rows.Count == 0)
            {
                throw new BigScreenValidationException("ERP 主数据集没有可用主记录。");
            }
            var keyField = ((string)query["parentKeyField"] ?? string.Empty).Trim();
            IDictionary<string, object> parentRow = null;
            // With no chosen key value the first parent row is used; otherwise the row whose key
            // field matches through SameValue, so a row key 42 stored as int matches a supplied
            // "42".
            if (parentKeyValue == null)
            {
                parentRow = parentResult.Rows[0];
            }
            else
            {
                parentRow = parentResult.Rows.FirstOrDefault(
                    row => SameValue(Value(row, keyField), parentKeyValue));
                if (parentRow == null)
                {
                    throw new BigScreenValidationException("所选 ERP 主记录已不存在或不在当前查询结果中。");
                }
            }
            // Checked after selection, so a first row lacking the key field still fails here
            // instead of reaching the adapter.
            if (!HasKey(parentRow, keyField))
            {
                throw new BigScreenValidationException("ERP 主数据集缺少主键字段 " + keyField + "。");
            }
            return _erpModules.ExecuteDetail(
                source, detailDefinition, parentRow, rowLimit, byteLimit);
        }

        /// <summary>
        /// Keys match case-insensitively regardless of the row dictionary's own comparer.
        /// </summary>
        private static bool HasKey(IDictionary<string, object> row, string name)
        {
            return row != null && row.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first case-insensitive match, or null when the row is null or has no such
        /// key; a key present with a null value also gives null.
        /// </summary>
        private static object Value(IDictionary<string, object> row, string name)
        {
            if (row == null)
            {
                return null;
            }
            var item = row.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault yields a default pair with null key and value when nothing matches,
            // which this comparison detects.
            return item.Equals(default(KeyValuePair<string, object>)) ? null : item.Value;
        }

        /// <summary>
        /// Unwraps JValue on either side, then compares invariant string forms ordinally, so 1.5
        /// and "1.5" are equal but "abc" and "ABC" are not; two nulls both become empty strings and
        /// compare equal.
        /// </summary>
        private static bool SameValue(object left, object right)
        {
            var leftValue = left as JValue;
            var rightValue = right as JValue;
            var normalizedLeft = leftValue == null ? left : leftValue.Value;
            var normalizedRight = rightValue == null ? right : rightValue.Value;
            return string.Equals(
                Convert.ToString(normalizedLeft, System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToString(normalizedRight, System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Measures only the time to open the connection; a failed open propagates as an exception
        /// rather than returning Connected = false.
        /// </summary>
        public DataSourceTestDto TestConnection(DataSourceSecretDto source)
        {
            if (source == null)
            {
                throw new BigScreenNotFoundException("数据连接不存在或未启用。");
            }

            var timer = System.Diagnostics.Stopwatch.StartNew();
            using (var db = new SqlConnection(ResolveConnectionString(source)))
            {
                db.Open();
                timer.Stop();
                return new DataSourceTestDto
                {
                    Connected = true,
                    ElapsedMilliseconds = timer.ElapsedMilliseconds,
                    ServerVersion = db.ServerVersion,
                };
            }
        }

        /// <summary>
        /// A null source or an ERP or FILE source uses the shared ERP string; other types need a
        /// stored encrypted secret whose key version matches the protector's current one, compared
        /// case-insensitively, before it is decrypted into a connection string.
        /// </summary>
        private string ResolveConnectionString(DataSourceSecretDto source)
        {
            if (source == null || string.Equals(source.SourceType, "ERP", StringComparison.OrdinalIgnoreCase) || string.Equals(source.SourceType, "FILE", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(_erpConnectionString))
                {
                    throw new BigScreenValidationException("ERP 数据库连接不可用。");
                }
                return _erpConnectionString;
            }

            if (source.EncryptedSecret == null || source.EncryptedSecret.Length == 0)
            {
                throw new BigScreenValidationException("数据连接缺少加密凭据。");
            }
            if (!string.Equals(source.KeyVersion, _secretProtector.KeyVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new BigScreenValidationException("数据连接密钥版本不匹配，需要管理员重新保存凭据。");
            }
            return _secretProtector.Unprotect(source.EncryptedSecret);
        }

        /// <summary>
        /// Mode names match case-insensitively, and a null or unknown mode throws.
        /// </summary>
        private void ConfigureCommand(
            SqlCommand command,
            string mode,
            JObject query,
            Guid versionId)
        {
            if (string.Equals(mode, "sql", StringComparison.OrdinalIgnoreCase))
            {
                command.CommandType = CommandType.Text;
                // The SQL text is used as stored, after the definition passed validation in
                // ExecuteDefinition.
                command.CommandText = (string)query["sql"];
                return;
            }
            if (string.Equals(mode, "storedProcedure", StringComparison.OrdinalIgnoreCase))
            {
                var procedure = (string)query["procedureName"];
                if (!SafeProcedureName.IsMatch(procedure ?? string.Empty))
                {
                    throw new BigScreenValidationException("存储过程名称格式无效。");
                }
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = procedure;
                return;
            }
            if (string.Equals(mode, "file", StringComparison.OrdinalIgnoreCase))
            {
                Guid fileImportId;
                if (!Guid.TryParse((string)query["fileImportId"], out fileImportId))
                {
                    throw new BigScreenValidationException("文件导入 UUID 无效。");
                }
                // The lookup also takes the version id, which is Guid.Empty during Preview.
                var tableName = _repository.GetFileImportTable(fileImportId, versionId, _teamId);
                // The table name must be P_BI2_F_ followed by 32 hex digits, an underscore and
                // digits before it is put into SQL text.
                if (string.IsNullOrEmpty(tableName) || !Regex.IsMatch(tableName, "^P_BI2_F_[A-Fa-f0-9]{32}_[0-9]+$", RegexOptions.CultureInvariant))
                {
                    throw new BigScreenValidationException("文件数据集物理表不存在或名称无效。");
                }
                command.CommandType = CommandType.Text;
                // Bracket-quoted with any ] doubled, the SQL Server identifier escape.
                command.CommandText = "SELECT * FROM dbo.[" + tableName.Replace("]", "]]") + "]";
                return;
            }
            throw new BigScreenValidationException("不支持的数据集查询模式。");
        }

        /// <summary>
        /// Binds one parameter per declared name: the supplied value first, then defaultValue,
        /// where JSON null means NULL; otherwise required declarations throw and optional ones bind
        /// DBNull. Declarations with blank names are skipped.
        /// </summary>
        private static void BindParameters(
            SqlCommand command,
            JArray declarations,
            IDictionary<string, object> values)
        {
            var supplied = values ?? new Dictionary<string, object>();
            var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries that are not JSON objects are ignored.
            foreach (var item in (declarations ?? new JArray()).OfType<JObject>())
            {
                var name = ((string)item["name"] ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                declared.Add(name);
                object value;
                if (!supplied.TryGetValue(name, out value))
                {
                    var defaultValue = item["defaultValue"];
                    if (defaultValue != null)
                    {
                        value = defaultValue.Type == JTokenType.Null ? null : ((JValue)defaultValue).Value;
                    }
                    else if ((bool?)item["required"] == true)
                    {
                        throw new BigScreenValidationException("缺少必填数据集参数 @" + name + "。");
                    }
                }
                var parameter = command.Parameters.Add("@" + name, ParameterType((string)item["type"]));
                parameter.Value = ConvertParameter(value, (string)item["type"]) ?? (object)DBNull.Value;
            }
            // Runs after binding, so an undeclared supplied name throws even when every declared
            // one is bound; with no declarations, any supplied value is rejected.
            foreach (var suppliedName in supplied.Keys)
            {
                if (!declared.Contains(suppliedName))
                {
                    throw new BigScreenValidationException("传入了未声明的数据集参数 @" + suppliedName + "。");
                }
            }
        }

        /// <summary>
        /// number maps to Decimal, date and datetime to DateTime2, boolean to Bit, and anything
        /// else, null included, to NVarChar.
        /// </summary>
        private static SqlDbType ParameterType(string type)
        {
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case "number": return SqlDbType.Decimal;
                case "date":
                case "datetime": return SqlDbType.DateTime2;
                case "boolean": return SqlDbType.Bit;
                default: return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// Every value is first converted to its invariant string form, so JSON and CLR inputs
        /// parse the same way; unparseable values throw instead of binding.
        /// </summary>
        private static object ConvertParameter(object value, string type)
        {
            if (value == null)
            {
                return null;
            }
            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case "number":
                    decimal number;
                    // NumberStyles.Number allows a sign, thousands separators and a decimal point,
                    // so "1,234.5" becomes 1234.5, while an exponent form such as "1e3" fails.
                    if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number))
                    {
                        throw new BigScreenValidationException("数值参数格式无效。");
                    }
                    return number;
                case "date":
                case "datetime":
                    DateTime date;
                    // AssumeLocal treats a string without an offset as local time.
                    if (!DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date))
                    {
                        throw new BigScreenValidationException("日期参数格式无效。");
                    }
                    return date;
                case "boolean":
                    bool boolean;
                    // bool.TryParse accepts true and false in any letter case; values such as "1"
                    // or "yes" fail.
                    if (!bool.TryParse(text, out boolean))
                    {
                        throw new BigScreenValidationException("布尔参数格式无效。");
                    }
                    return boolean;
                default:
                    return text;
            }
        }

        /// <summary>
        /// Records the field names and types first, then reads rows one by one, throwing as soon as
        /// either limit is exceeded rather than returning a truncated result.
        /// </summary>
        private static DatasetQueryResult Read(
            SqlCommand command,
            int rowLimit,
            long byteLimit)
        {
            var result = new DatasetQueryResult();
            long accumulatedBytes = 0;
            using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
            {
                for (var index = 0; index < reader.FieldCount; index++)
                {
                    result.Fields.Add(new DatasetField
                    {
                        Name = reader.GetName(index),
                        Type = TypeName(reader.GetFieldType(index)),
                    });
                }
                while (reader.Read())
                {
                    // Checked before the row is added, so exactly rowLimit rows succeed: with
                    // rowLimit 2, the third Read throws.
                    if (result.Rows.Count >= rowLimit)
                    {
                        throw new BigScreenValidationException("查询结果超过 " + rowLimit + " 行上限。");
                    }
                    // Case-insensitive rows match the lookups in Value and HasKey; with duplicate
                    // column names the last column's value wins.
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        row[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
                    }
                    // The byte total is the running sum of each row's UTF-8 JSON size, field
                    // metadata excluded; the row that crosses the limit throws before being added.
                    accumulatedBytes += Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(row));
                    if (accumulatedBytes > byteLimit)
                    {
                            throw new BigScreenValidationException("查询结果超过 " + byteLimit + " 字节上限。");
                    }
                    result.Rows.Add(row);
                }
            }
            // Set only after every row was read within the limits.
            result.LastSuccessAt = DateTime.UtcNow;
            return result;
        }

        /// <summary>
        /// Integral and floating CLR types become number, DateTime becomes datetime and bool
        /// becomes boolean; every other type, such as Guid or DateTimeOffset, becomes string.
        /// </summary>
        private static string TypeName(Type type)
        {
            if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                return "number";
            }
            if (type == typeof(DateTime))
            {
                return "datetime";
            }
            if (type == typeof(bool))
            {
                return "boolean";
            }
            return "string";
        }
    }
}
