/*
 * Inserts a field-to-value WHERE map into a query through SqlAnalyzer.InsertWhere. The two middle
 * flags are fixed to false, and removeOldWhere is passed through unchanged.
 */
using System.Collections.Generic;
using Talsanix.Data.ADO.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 多字段搜索 WHERE 语义统一入口。
    /// </summary>
    internal static class FieldSearchWhereBuilder
    {
        internal static string Insert(
            string querySql,
            Dictionary<string, string> where,
            bool removeOldWhere)
        {
            SqlAnalyzer analyzer = new SqlAnalyzer(querySql);
            return analyzer.InsertWhere(where, false, false, removeOldWhere);
        }
    }
}
