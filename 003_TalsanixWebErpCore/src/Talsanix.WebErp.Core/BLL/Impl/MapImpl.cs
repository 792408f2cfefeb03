/*
 * Serves map region data from P_Area and a marker icon value from p_systemdlltab, running each
 * query with parameters through the inherited dbOperator. Area lookups match a given name against
 * either name or short_name. GetAreas and GetAreasToTree widen one matched row to related rows:
 * GetAreas follows parent links, and GetAreasToTree matches an id prefix made by trimming trailing
 * zeros. Read results come back in a BaseResponse. UpdateArea builds a SET clause from a JSON
 * object, limited to a fixed set of columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public class MapImpl : OptBaseImpl, IMap
    {
        /// <summary>
        /// Aliases id as code and parent_id as parentcode, which GetAreas relies on when it reads
        /// the matched row.
        /// </summary>
        private const string QueryColumns = "id code,parent_id parentcode,name,longitude,latitude,boundaries,level,desp";

        /// <summary>
        /// Maps incoming JSON keys, ignoring case, to P_Area columns. Only these column names can
        /// reach the generated UPDATE text.
        /// </summary>
        private static readonly IDictionary<string, string> AreaUpdateFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "name", "name" },
            { "short_name", "short_name" },
            { "longitude", "longitude" },
            { "latitude", "latitude" },
            { "boundaries", "boundaries" },
            { "level", "level" },
            { "desp", "desp" },
            { "parent_id", "parent_id" }
        };

        public string GetMarkerIcon(string dllcoid)
        {
            var obj = dbOperator.ExecuteScalar("select locationimg from p_systemdlltab where dllcoid=@dllcoid"
                , dbOperator.GetParameter("@dllcoid", dllcoid ?? "", DbType.String));
            // No matching row gives an empty string rather than null.
            return obj?.ToString() ?? "";
        }

        public BaseResponse GetArea(string cityname)
        {
            BaseResponse data = new BaseResponse();

            // Unlike QueryColumns, this query aliases longitude and latitude as lng and lat.
            string sql = @"select id code,parent_id parentcode,name,longitude lng,latitude lat,boundaries,level,desp from P_Area where name=@cityName or short_name=@cityName";

            DataTable ds = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@cityName", cityname ?? "", DbType.String));
            // Success is set even when no row matches, so callers must check the row count.
            data.data = ds;
            data.success = true;
            return data;
        }

        public BaseResponse GetAreas(string cityname)
        {
            BaseResponse data = new BaseResponse();
            
            string sql = $@"select {QueryColumns} from P_Area where name=@cityName or short_name=@cityName";

            DataTable ds = dbOperator.ExecuteDataTable(sql,  dbOperator.GetParameter("@cityName", cityname ?? "", DbType.String));
            // An unmatched name returns a response whose success and data were never set.
            if (ds.Rows.Count > 0)
            {
                var coid = ds.Rows[0]["code"]?.ToString() ?? "";
                // Only the first matching row is used when several areas share the name.
                var parentcoid = ds.Rows[0]["parentcode"]?.ToString() ?? "";
                var strParent = coid.TrimEnd(new char[] { '0' });
                // Returns the matched area's siblings (rows under its parent), then the parent's
                // siblings (rows under the grandparent). For example, a district under city 3201
                // yields every district under 3201 plus every city under 3201's own parent.
                var querysql = $@"select {QueryColumns} from P_Area
                                                where parent_id=@parentId
                                                union all
                                                select {QueryColumns} from P_area where parent_id=(
                                                select parent_id from P_area
                                                where id=@parentId)";
                DataTable dstemp = dbOperator.ExecuteDataTable(querysql, dbOperator.GetParameter("@parentId", parentcoid, DbType.String));

                data.data = dstemp;
                data.success = true;
            }
            return data;
        }

        public BaseResponse GetAreaChildren(string id)
        {
            BaseResponse data = new BaseResponse();

            string sql = $@"select {QueryColumns} from P_Area where parent_id=@parentId";

            // A null id becomes an empty string, so only rows whose parent_id is empty would
            // match.
            data.data = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@parentId", id ?? "", DbType.String));
            data.success = true;
            return data;
        }

        public BaseResponse GetAreasToTree(string name)
        {
            BaseResponse data = new BaseResponse();
            var code = dbOperator.ExecuteScalar(@"select id from P_Area where name=@areaName", 
                dbOperator.GetParameter("@areaName", name ?? "", DbType.String))?.ToString() ?? "";
            // An unknown name returns an empty response with success unset.
            if (string.IsNullOrEmpty(code)) return data;
            // Dropping trailing zeros gives the prefix shared by descendant codes. For example,
            // 320100 becomes 3201, and LIKE '3201%' matches 320100 itself, 320102 and 32010201.
            var treecode = code.TrimEnd(new char[] { '0' });
            DataTable ds = dbOperator.ExecuteDataTable(
                "select id code,parent_id parentcode,name,level,desp from P_Area where id like @codePrefix",
                dbOperator.GetParameter("@codePrefix", treecode + "%", DbType.String));
            if (ds.Rows.Count > 0)
            {
                List<TreeNode> nodes = ds.AsEnumerable().Select(row => new TreeNode
                {
                    speciesno = row["code"]?.ToString() ?? "",
                    speciesname = row["name"]?.ToString() ?? "",
                    parentno = row["parentcode"]?.ToString() ?? "",
                    checkbox = false
                }).ToList();
                // Children are the same node objects from the list, so the whole subtree is
                // reachable from the root. The cost grows with the square of the row count.
                foreach (var node in nodes)
                {
                    node.children = nodes.Where(no => no.parentno == node.speciesno).ToList();
                }
                // Returns a one-element list holding only the node whose id equals the matched
                // code.
                data.data = nodes.Where(no => no.speciesno == code).ToList();
                data.success = true;
            }
            return data;
        }

        public bool UpdateArea(string id, string _datas)
        {
            // Input that is not a JSON object, or is an empty one, returns false without touching
            // the database.
            var dict = JSON.Decode(_datas) as Hashtable;
            if (dict == null || dict.Count == 0)
            {
                return false;
            }

            StringBuilder sb = new StringBuilder();
            List<DbParameter> paramList = new List<DbParameter>();
            foreach (DictionaryEntry de in dict)
            {
                if (!AreaUpdateFields.TryGetValue(de.Key?.ToString() ?? "", out var column))
                {
                    // Any key outside the allowed set aborts the whole update, so no partial
                    // statement is run.
                    return false;
                }
                // Parameters are numbered in order (@areaValue0, @areaValue1, and so on), and
                // every value is sent as a string.
                var paramName = "@areaValue" + paramList.Count;
                sb.Append($"[{column}]={paramName}");
                sb.Append(",");
                paramList.Add(dbOperator.GetParameter(paramName, de.Value?.ToString() ?? "", DbType.String));
            }

            if (sb.Length > 0)
            {
                // Removes the trailing comma. For example, two keys yield
                // "[name]=@areaValue0,[level]=@areaValue1".
                sb.Remove(sb.Length - 1, 1);
                paramList.Add(dbOperator.GetParameter("@areaId", id ?? "", DbType.String));
                // Returns true only when at least one row with that id was changed.
                return dbOperator.ExecuteNonQuery(
                    $@"update P_Area set {sb} where id=@areaId",
                    paramList.ToArray()) > 0;
            }
            return false;
        }
    }
}
