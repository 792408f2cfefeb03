/*
 * Extension helpers that read values out of DataRow and Hashtable objects by column or key name,
 * and convert rows to and from Hashtable and Dictionary forms. GetRowVal does the lookups: the Get
 * overloads forward to it, and its array form tries several names in turn. The ToHashTable
 * overloads all lead to the single DataRow overload taking format, fillColor, fillStyle and
 * convert, which decides for each column whether to keep its value and how to key it. ToDataTable
 * goes the other way, building string columns from every key it meets. Row lookups and the
 * ignoreNull filters treat DBNull and empty text alike as missing, since both print as an empty
 * string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// DataTable与HashTable提供的扩张累方法
    /// </summary>
    public static class DataTableUtil
    {

        /// <summary>
        /// Returns the named column's value, or defaultval when the row or name is missing, no
        /// column matches, or the value prints as empty text; DBNull.ToString() gives an empty
        /// string, so a DBNull cell also yields defaultval.
        /// </summary>
        public static object GetRowVal(this DataRow row, string name, object defaultval = null)
        {
            if (string.IsNullOrEmpty(name) || row == null) return defaultval;
            // A direct hit on the given name is read first, and an empty value there still falls
            // back to defaultval.
            if (row.Table.Columns.Contains(name)) return string.IsNullOrEmpty(row[name]?.ToString() ?? "") ? defaultval : row[name];
            // Fallback compares lowercased names, so for example "userid" finds a column named
            // "UserId"; the first match in column order wins.
            var _name = name.ToLower();
            var col = row.Table.Columns.Cast<DataColumn>()
                .Where(c => c.ColumnName.ToLower().Equals(_name))
                .FirstOrDefault();
            if (col != null)
            {
                _name = col.ColumnName;
                return string.IsNullOrEmpty(row[_name]?.ToString() ?? "") ? defaultval : row[_name];
            }
            return defaultval;
        }
        /// <summary>
        /// Returns firstVal untouched when it is non-null, even if it is an empty string, and only
        /// looks up the column when firstVal is null.
        /// </summary>
        public static object GetRowVal(DataRow row, string name, object firstVal, object defaultval)
        {
            var obj = firstVal;
            if (firstVal == null)
            {
                obj = GetRowVal(row, name, defaultval);
                firstVal = obj;
            }
            return obj;
        }

        public static object GetRowVal(DataRow row, string[] names, object firstVal, object defaultval)
        {
            var obj = firstVal;
            if (firstVal == null)
            {
                obj = GetRowVal(row, names, defaultval);
                firstVal = obj;
            }
            return obj;
        }

        /// <summary>
        /// Tries each name in order and returns the first value whose text is not empty; e.g. names
        /// {"code","id"} on a row whose code is DBNull and id is 7 returns 7.
        /// </summary>
        public static object GetRowVal(this DataRow row, string[] names, object defaultval)
        {
            if (names == null || names.Length == 0 || row == null) return defaultval;
            object obj = defaultval;
            foreach (var name in names)
            {
                // Passing "" as the fallback makes a missing column and an empty value look the
                // same, so the loop can test one condition.
                obj = GetRowVal(row, name, "");
                if (!string.IsNullOrEmpty(obj?.ToString() ?? "")) return obj;
            }
            // Reaching this line means no name produced non-empty text, so defaultval is returned.
            return string.IsNullOrEmpty(obj?.ToString() ?? "") ? defaultval : obj;
        }

        public static object Get(this DataRow row, string names, object defaultval = null)
        {
            return GetRowVal(row, names, defaultval);
        }

        public static object Get(this DataRow row, string names, object firstVal, object defaultval)
        {
            return GetRowVal(row, names, firstVal, defaultval);
        }

        public static object Get(this DataRow row, string[] names, object defaultval)
        {
            return GetRowVal(row, names, defaultval);
        }

        public static object Get(this DataRow row, string[] names, object firstVal, object defaultval)
        {
            return GetRowVal(row, names, firstVal, defaultval);
        }

        /// <summary>
        /// Matches keys case-insensitively and takes the first match in enumeration order; a miss
        /// returns defaultval, or "" when defaultval is null, while a present key returns its value
        /// as stored, null included. Every key must be a string for the Cast to succeed, and name
        /// must not be null.
        /// </summary>
        public static object Get(this Hashtable tab, string name, object defaultval = null)
        {
            var key = tab.Keys.Cast<string>().Where(key => key.ToLower() == name.ToLower()).FirstOrDefault();
            if (string.IsNullOrEmpty(key)) return defaultval ?? "";
            return tab[key];
        }

        /// <summary>
        /// 把表格列名变成小写
        /// </summary>
        /// <param name="tab">要处理的表</param>
        public static DataTable ToLowerColumnName(this DataTable tab)
        {
            // Renames the columns of the given table in place and returns that same instance; a
            // null table comes back as null.
            if (tab != null)
            {
                foreach (DataColumn c in tab.Columns)
                {
                    c.ColumnName = c.ColumnName.ToLower();
                }
            }
            return tab;
        }

        public static IList<Hashtable> ToHashTable(this DataTable table)
        {
            // A null literal cannot bind to bool, so this call resolves to the IDictionary
            // overload with all its defaults.
            return ToHashTable(table, null);
        }

        public static IList<Hashtable> ToHashTable(this DataTable table, bool ignoreNull = true)
        {
            return ToHashTable(table, null, ignoreNull);
        }

        public static IList<Hashtable> ToHashTable(this DataTable table, bool ignoreNull = true, bool lowerCase = true, bool nullToNullStr = false)
        {
            return ToHashTable(table, null, ignoreNull, lowerCase, nullToNullStr);
        }

        public static IList<Hashtable> ToHashTable(this DataTable table, IDictionary format, bool ignoreNull = true, bool lowerCase = true, bool nullToNullStr = false)
        {
            if (table == null) return null;
            // Converts each row in table order and materialises the list with ToList, so the
            // result does not change if the table changes later.
            return table.Rows.Cast<DataRow>().Select(row => row.ToHashTable(format, ignoreNull, lowerCase, nullToNullStr)).ToList();
        }

        public static IList<Hashtable> ToHashTable(this DataTable table, IDictionary format, Func<DataRow, Hashtable> fillColor, Func<DataRow, Hashtable> fillStyle)
        {
            return table.Rows.Cast<DataRow>().Select(row => row.ToHashTable(format, fillColor, fillStyle, true)).ToList();
        }

        public static IList<Hashtable> ToHashTable(this DataTable table, IDictionary format, Func<DataRow, Hashtable> fillColor, Func<DataRow, Hashtable> fillStyle, bool ignoreNull = true)
        {
            if (table == null) return null;
            return table.Rows.Cast<DataRow>().Select(row => row.ToHashTable(format, fillColor, fillStyle, ignoreNull)).ToList();
        }

        public static IList<Hashtable> ToHashTable(this DataTable table, IDictionary format, Func<DataRow, Hashtable> fillColor, Func<DataRow, Hashtable> fillStyle, bool ignoreNull = true, bool lowerCase = true, bool nullToNullStr = false, Func<DataRow, string, object, object> convert = null)
        {
            if (table == null) return null;
            return table.Rows.Cast<DataRow>().Select(row => row.ToHashTable(format, fillColor, fillStyle, ignoreNull, lowerCase, nullToNullStr, convert)).ToList();
        }

        public static Hashtable ToHashTable(this DataRow row)
        {
            return ToHashTable(row, null);
        }

        public static Hashtable ToHashTable(this DataRow row, bool ignoreNull, bool lowerCase)
        {
            return ToHashTable(row, null, ignoreNull, lowerCase);
        }

        public static Hashtable ToHashTable(this DataRow row, bool ignoreNull = true, bool lowerCase = true, bool nullToNullStr = false)
        {
            return ToHashTable(row, null, ignoreNull, lowerCase, nullToNullStr);
        }

        public static Hashtable ToHashTable(this DataRow row, IDictionary format, bool ignoreNull = true, bool lowerCase = true, bool nullToNullStr = false)
        {
            return ToHashTable(row, format, null, null, ignoreNull, lowerCase, nullToNullStr);
        }

        /// <summary>
        /// Builds a new Hashtable with one entry per kept column, then adds optional per-row colour
        /// and style tables under reserved keys; a null row returns null.
        /// </summary>
        public static Hashtable ToHashTable(this DataRow row, IDictionary format, Func<DataRow, Hashtable> fillColor, Func<DataRow, Hashtable> fillStyle, bool ignoreNull = true, bool lowerCase = true, bool nullToNullStr = false, Func<DataRow, string, object, object> convert = null)
        {
            if (row == null) return null;
            Hashtable result = new Hashtable();
            foreach (DataColumn col in row.Table.Columns)
            {
                // && binds tighter than ||: a column is kept when ignoreNull is false, or when its
                // value prints as non-empty text, so with ignoreNull a DBNull or "" cell produces
                // no key at all.
                if (ignoreNull && !string.IsNullOrEmpty(row[col.ColumnName]?.ToString() ?? "") || !ignoreNull)
                {
                    // With lowerCase, columns whose names differ only in case map to one key, and
                    // the later column's value overwrites the earlier one.
                    var name = lowerCase ? col.ColumnName.ToLower() : col.ColumnName;
                    var rowVal = row[col.ColumnName];
                    // Empty values reach this point only when ignoreNull is false; DBNull is
                    // turned into "" so the key holds a string.
                    if (nullToNullStr && string.IsNullOrEmpty(rowVal?.ToString() ?? ""))
                    {
                        rowVal = "";
                    }
                    // Values whose text is exponent-form zero, such as a decimal that prints as
                    // 0E-8, are replaced by the int 0.
                    if ((rowVal?.ToString() ?? "").StartsWith("0E-"))
                    {
                        rowVal = 0;
                    }
                    if (convert != null)
                    {
                        // convert receives the final key, already lowercased when lowerCase is
                        // set, and the value after the two substitutions above; whatever it
                        // returns is stored, null included.
                        rowVal = convert.Invoke(row, name, rowVal);
                    }
                    result[name] = rowVal;
                }
            }
            if (fillColor != null)
            {
                // The callbacks run once per row after the columns are filled, so their entries
                // replace any column named $fontcolor or $styles; a null or empty result adds
                // nothing.
                var colorObj = fillColor(row);
                if (colorObj != null && colorObj.Count > 0)
                {
                    result["$fontcolor"] = colorObj;
                }
            }
            if (fillStyle != null)
            {
                var styleObj = fillStyle(row);
                if (styleObj != null && styleObj.Count > 0)
                {
                    result["$styles"] = styleObj;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a table whose columns are every key in first-seen order; Columns.Add(name)
        /// creates string columns, so each value is stored as its ToString() text and null becomes
        /// DBNull. A null or empty array gives an empty table with no columns.
        /// </summary>
        public static DataTable ToDataTable(this Hashtable[] tabs)
        {
            DataTable tab = new DataTable();
            if (tabs == null || tabs.Length == 0) return tab;
            foreach (Hashtable t in tabs)
            {
                // Columns must exist before the row is created; rows added earlier hold DBNull in
                // columns introduced by later hashtables, and keys absent from a hashtable leave
                // DBNull in its row.
                foreach (DictionaryEntry de in t)
                {
                    var key = de.Key.ToString();
                    if (!tab.Columns.Contains(key))
                    {
                        tab.Columns.Add(de.Key.ToString());
                    }
                }
                DataRow row = tab.NewRow();
                foreach (DictionaryEntry de in t)
                {
                    row[de.Key.ToString()] = de.Value?.ToString() ?? (object)DBNull.Value;
                }
                tab.Rows.Add(row);
            }
            return tab;
        }
        /// <summary>
        /// 把DataRow变换成Dictionary
        /// </summary>
        public static Dictionary<string, object> ToDict(this DataRow row, bool ignoreNull = true)
        {
            return ToDict(row, null, ignoreNull);
        }

        /// <summary>
        /// Works like the row ToHashTable, except keys are always lowercased and format supplies
        /// per-column format strings looked up by the lowercased column name; a null row returns
        /// null.
        /// </summary>
        public static Dictionary<string, object> ToDict(this DataRow row, IDictionary format, bool ignoreNull = true)
        {
            if (row == null) return null;
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (DataColumn col in row.Table.Columns)
            {
                if (ignoreNull && !string.IsNullOrEmpty(row[col.ColumnName]?.ToString() ?? "") || !ignoreNull)
                {
                    var name = col.ColumnName.ToLower();
                    var rowVal = row[col.ColumnName];
                    // Empty values are never formatted, and the format dictionary only matches if
                    // it is keyed by lowercase names.
                    if (!string.IsNullOrEmpty(rowVal?.ToString() ?? "") && format != null && format.Contains(name))
                    {
                        var dateFormat = (format[name]?.ToString() ?? "");
                        // Reflection picks any public ToString(string) overload, so types such as
                        // DateTime, decimal and int take the pattern; e.g. a DateTime with
                        // "yyyy-MM-dd" becomes a string in that shape, while types without such an
                        // overload keep their raw value.
                        MethodInfo mt = rowVal.GetType().GetMethod("ToString", new Type[] { typeof(string) });
                        rowVal = mt == null ? rowVal : mt.Invoke(rowVal, new object[] { dateFormat });
                    }
                    result[name] = rowVal;
                }
            }
            return result;
        }

    }
}
