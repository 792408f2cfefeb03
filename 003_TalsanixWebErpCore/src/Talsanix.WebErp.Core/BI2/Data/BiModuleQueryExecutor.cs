/*
 * Runs a user-written SQL query for a module preview and returns column metadata and up to 200
 * rows. Preview normalizes the declared parameters, has BigScreenSqlValidator check the text, and
 * requires the SQL's parameter names to match the declared set before it opens a connection. On
 * that one connection it sets the isolation level, binds typed values and reads rows under row and
 * byte caps. Rule violations throw BigScreenValidationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.WebErp.Core.BI2.Security;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// 运行模块预览查询。此服务是 ERP 连接上的受控边界，不应向前端暴露任意 SQL 执行能力。
    /// </summary>
    public sealed class BiModuleQueryExecutor
    {
        /// <summary>
        /// Rows kept in the preview; rows past this count are not added, and no error is raised.
        /// </summary>
        private const int MaximumRows = 200;
        /// <summary>
        /// Cap of 1 MiB (1024 × 1024) on the summed UTF-8 size of value text across kept rows;
        /// going over it throws instead of truncating.
        /// </summary>
        private const int MaximumBytes = 1048576;
        private readonly string _connectionString;
        private readonly BigScreenSqlValidator _validator;

        public BiModuleQueryExecutor(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("ERP connection string is required.", "connectionString");
            }

            _connectionString = connectionString;
            _validator = new BigScreenSqlValidator();
        }

        public BiModuleQueryPreviewDto Preview(string sql, IList<BiModuleParameterDto> parameters, IDictionary<string, object> values)
        {
            var safeParameters = NormalizeParameters(parameters);
            var builder = new SqlConnectionStringBuilder(_connectionString);
            // The validator gets the connection's initial catalog as the only array entry, or an
            // empty array when the connection string names none.
            var validation = _validator.Validate(sql, string.IsNullOrWhiteSpace(builder.InitialCatalog) ? new string[0] : new[] { builder.InitialCatalog });
            if (!validation.IsValid)
            {
                throw new BigScreenValidationException(string.Join("；", validation.Errors.ToArray()));
            }

            var declared = new HashSet<string>(safeParameters.Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
            var unknown = validation.ParameterNames.FirstOrDefault(name => !declared.Contains(name));
            if (!string.IsNullOrEmpty(unknown))
            {
                throw new BigScreenValidationException("SQL 参数 @" + unknown + " 未声明。");
            }

            // With the previous check, this makes the SQL's parameter set and the declared set
            // equal, ignoring case; a declared parameter that the SQL never references also fails.
            var unused = safeParameters.Select(item => item.Name)
                .FirstOrDefault(name => !validation.ParameterNames.Contains(name, StringComparer.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(unused))
            {
                throw new BigScreenValidationException("参数 @" + unused + " 未在 SQL 中使用。");
            }

            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                // The isolation statement runs as its own command on the same open connection
                // before the query; the setting holds for the session, so it must stay on this
                // connection.
                using (var isolation = connection.CreateCommand())
                {
                    isolation.CommandText = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;";
                    isolation.CommandTimeout = 5;
                    isolation.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.CommandTimeout = 10;
                    BindParameters(command, safeParameters, values);
                    return Read(command);
                }
            }
        }

        /// <summary>
        /// Builds cleaned copies and does not modify the caller's objects; a null list yields an
        /// empty result.
        /// </summary>
        private static IList<BiModuleParameterDto> NormalizeParameters(IList<BiModuleParameterDto> parameters)
        {
            var result = new List<BiModuleParameterDto>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in parameters ?? new List<BiModuleParameterDto>())
            {
                // Surrounding spaces and leading @ signs are removed, so " @StartDate" becomes
                // StartDate. The name must then be 1 to 64 letters, digits or underscores, and
                // names.Add rejects duplicates that differ only in case.
                var name = (item.Name ?? string.Empty).Trim().TrimStart('@');
                if (name.Length == 0 || name.Length > 64 || name.Any(character => !char.IsLetterOrDigit(character) && character != '_') || !names.Add(name))
                {
                    throw new BigScreenValidationException("查询参数名称为空、重复或格式无效。");
                }

                var type = (item.Type ?? "string").Trim().ToLowerInvariant();
                if (type != "string" && type != "number" && type != "date" && type != "datetime" && type != "boolean")
                {
                    throw new BigScreenValidationException("查询参数 @" + name + " 的类型无效。");
                }
                result.Add(new BiModuleParameterDto
                {
                    Name = name,
                    Title = string.IsNullOrWhiteSpace(item.Title) ? name : item.Title.Trim(),
                    Type = type,
                    Required = item.Required,
                    DefaultValue = item.DefaultValue
                });
            }
            return result;
        }

        private static void BindParameters(SqlCommand command, IEnumerable<BiModuleParameterDto> declarations, IDictionary<string, object> values)
        {
            var suppliedValues = values ?? new Dictionary<string, object>();
            var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var declaration in declarations)
            {
                declared.Add(declaration.Name);
                object value;
                // The default applies only when no key matches; a key that is present with a null
                // value stays null.
                if (!TryValue(suppliedValues, declaration.Name, out value))
                {
                    value = declaration.DefaultValue;
                }

                // Null or whitespace counts as missing only for required parameters; an optional
                // parameter is bound as DBNull.
                if ((value == null || string.IsNullOrWhiteSpace(Convert.ToString(value))) && declaration.Required)
                {
                    throw new BigScreenValidationException("缺少必填查询参数 @" + declaration.Name + "。");
                }

                var parameter = command.Parameters.Add("@" + declaration.Name, ParameterType(declaration.Type));
                parameter.Value = ConvertValue(value, declaration.Type) ?? DBNull.Value;
            }

            // Runs after binding, so a supplied key, with or without @, that matches no
            // declaration still fails before the query runs.
            var extra = suppliedValues.Keys.FirstOrDefault(name => !declared.Contains(name.TrimStart('@')));
            if (!string.IsNullOrEmpty(extra))
            {
                throw new BigScreenValidationException("传入了未声明查询参数 @" + extra.TrimStart('@') + "。");
            }
        }

        private static bool TryValue(IDictionary<string, object> values, string name, out object value)
        {
            foreach (var pair in values)
            {
                if (string.Equals(pair.Key.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Both date kinds map to DateTime2; string and any unlisted type map to NVarChar.
        /// </summary>
        private static SqlDbType ParameterType(string type)
        {
            switch (type)
            {
                case "number": return SqlDbType.Decimal;
                case "date":
                case "datetime": return SqlDbType.DateTime2;
                case "boolean": return SqlDbType.Bit;
                default: return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// Parses the value's invariant-culture text into the CLR type for its SqlDbType; null or
        /// whitespace text returns null, which the caller binds as DBNull.
        /// </summary>
        private static object ConvertValue(object value, string type)
        {
            if (value == null)
            {
                return null;
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            decimal number;
            DateTime date;
            bool boolean;
            switch (type)
            {
                case "number":
                    // NumberStyles.Any accepts group separators, signs and currency symbols, so
                    // "1,234.50" parses to 1234.50.
                    if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                    {
                        throw new BigScreenValidationException("数值查询参数格式无效。");
                    }
                    return number;
                case "date":
                case "datetime":
                    if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
                    {
                        throw new BigScreenValidationException("日期查询参数格式无效。");
                    }
                    return date;
                case "boolean":
                    // bool.TryParse accepts only true or false in any letter case, so 1 or yes
                    // fails.
                    if (!bool.TryParse(text, out boolean))
                    {
                        throw new BigScreenValidationException("布尔查询参数格式无效。");
                    }
                    return boolean;
                default:
                    return text;
            }
        }

        private static BiModuleQueryPreviewDto Read(SqlCommand command)
        {
            var result = new BiModuleQueryPreviewDto();
            long bytes = 0;
            // SequentialAccess requires columns in ordinal order, which the inner loop keeps by
            // calling IsDBNull and then GetValue for each index in turn; SingleResult ignores any
            // later result sets.
            using (var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
            {
                // Columns come from the schema before any row is read, so an empty result still
                // reports its fields.
                for (var index = 0; index < reader.FieldCount; index++)
                {
                    result.Fields.Add(new DatasetField { Name = reader.GetName(index), Type = FieldType(reader.GetFieldType(index)) });
                }
                // The count check runs after reader.Read, so one extra row is fetched before the
                // loop stops at 200.
                while (reader.Read() && result.Rows.Count < MaximumRows)
                {
                    // Keys ignore case, so two columns whose names differ only in case leave one
                    // entry holding the later value.
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        var value = reader.IsDBNull(index) ? null : reader.GetValue(index);
                        row[reader.GetName(index)] = value;
                        // Counts the UTF-8 bytes of each value's invariant text; nulls add 0, and
                        // column names are not counted.
                        bytes += Encoding.UTF8.GetByteCount(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                    }
                    if (bytes > MaximumBytes)
                    {
                        throw new BigScreenValidationException("查询预览结果超过 1MB 上限。");
                    }
                    result.Rows.Add(row);
                }
            }
            result.PreviewedAt = DateTime.UtcNow;
            return result;
        }

        /// <summary>
        /// Nullable types are unwrapped first; integer, floating and decimal types become number,
        /// and any type not listed, such as Guid, becomes string.
        /// </summary>
        private static string FieldType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return "datetime";
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return "number";
            return "string";
        }
    }
}
