/*
 * Reads ERP legacy metadata: one helper turns two known SQL date default expressions into concrete
 * dates, the other reads text columns of a metadata DataRow by case-insensitive column name.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BI2.Data
{
    public static class ErpLegacyDateDefaultResolver
    {
        private const string CurrentDateExpression = "@selectgetdate()";

        private const string CurrentYearStartExpression =
            "@selectdateadd(year,datediff(year,0,getdate()),0)";

        public static bool TryResolve(string value, DateTime now, out DateTime result)
        {
            result = default(DateTime);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var normalized = Regex.Replace(value, "\\s+", string.Empty)
                .TrimEnd(';').ToLowerInvariant();
            if (string.Equals(normalized, CurrentDateExpression, StringComparison.Ordinal))
            {
                result = now;
                return true;
            }
            if (string.Equals(normalized, CurrentYearStartExpression, StringComparison.Ordinal))
            {
                result = new DateTime(now.Year, 1, 1);
                return true;
            }
            return false;
        }
    }

    public static class ErpLegacyDetailRowResolver
    {
        public static string DetailSql(DataRow row)
        {
            return Text(row, "detailsql");
        }

        public static string UnionModule(DataRow row)
        {
            return Text(row, "unionmodule");
        }

        private static string Text(DataRow row, string name)
        {
            if (row == null || row.Table == null)
            {
                return string.Empty;
            }
            var column = row.Table.Columns.Cast<DataColumn>()
                .FirstOrDefault(item => string.Equals(
                    item.ColumnName, name, StringComparison.OrdinalIgnoreCase));
            // A null row or table, a missing column or a DBNull value all give an empty string
            // instead of null.
            return column == null || Equals(row[column], DBNull.Value)
                ? string.Empty : Convert.ToString(row[column]);
        }
    }
}
