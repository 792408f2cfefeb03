/*
 * Reads event-API configuration from p_systemEventApiTab and its parameter and action tables. It
 * formats SQL text, runs it through the inherited dbOperator and returns raw DataTables. An API is
 * found by id, by action type, or by matching an event name and a module or context menu against
 * comma-separated list columns. Its parameters and actions are then fetched by API id.
 */
using System.Data;

namespace Talsanix.Data.Api
{
    public class DataImpl : WebErp.Core.BLL.Data.DataImpl
    {
        public DataImpl()
        {
        }

        /// <summary>
        /// 根据类型查找系统指定事件的API
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public DataTable GetApiByType(int actionType, int ver = 1)
        {
            // A row with a null ver counts as version 1, so the default argument also returns rows
            // that have no version.
            var sql = string.Format("select * from p_systemEventApiTab where actionType='{0}' and isnull(ver,1)='{1}' order by orderValue", actionType, ver);

            return dbOperator.ExecuteDataTable(sql, true);
        }

        /// <summary>
        /// 根据API表ID获取API
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable GetApiById(int id)
        {
            var sql = string.Format("select * from p_systemEventApiTab where id='{0}' ", id);

            return dbOperator.ExecuteDataTable(sql, true);
        }

        /// <summary>
        /// 根据系统事件名称查找【p_systemEventApiTab】
        /// </summary>
        /// <param name="eventName"></param>
        /// <returns></returns>
        public DataTable GetApi(string eventName, string moduleId, string contextmenuId)
        {
                // A context menu id that is neither empty nor "0" selects rows by menu; otherwise
                // rows are selected by module.
                if (!string.IsNullOrEmpty(contextmenuId) && !contextmenuId.Equals("0"))
                {
                    // The commas added on both sides make charIndex match whole list items. The
                    // row's eType must be one item of eventName, and the menu id must be one item
                    // of the row's contextMenuId. So menu id 12 matches "3,12" but not "123".
                    var sql = string.Format("select * from p_systemEventApiTab where actionType=0 and isnull(ver,1)=1 and charIndex(','+eType+',',',{0},')>0 and charIndex(',{2},',','+convert(varchar(1000),contextMenuId)+',')>0 order by orderValue", EscapeSqlValue(eventName), EscapeSqlValue(moduleId), EscapeSqlValue(contextmenuId));

                    return dbOperator.ExecuteDataTable(sql, true);
                }
                else 
                {
                    // dllcoid is matched the same way, and a row whose dllcoid is -1 matches any
                    // module.
                    var sql = string.Format("select * from p_systemEventApiTab where actionType=0 and isnull(ver,1)=1 and charIndex(','+eType+',',',{0},')>0 and (charIndex(',{1},',','+convert(varchar(1000),dllcoid)+',')>0 or convert(varchar(1000),dllcoid)='-1') order by orderValue", EscapeSqlValue(eventName), EscapeSqlValue(moduleId));

                    return dbOperator.ExecuteDataTable(sql, true);
                }
        }

        public DataTable GetEventApi(string eventName, string moduleId, int contextmenuId, int eTypeCode, int ver)
        {
                // Here dllcoid and contextMenuId must equal the arguments exactly, and a null menu
                // counts as 0. A dllcoid of -1 still matches any module. Passing eTypeCode -1
                // skips the type test, and rows with an empty eTypeCode match any code. Only rows
                // whose disableTag is 1 or null are kept.
                var sql = string.Format("select * from p_systemEventApiTab where actionType=0 and isnull(ver,1)='{0}' and charIndex(','+eType+',',',{1},')>0 and (isnull(dllcoid,'')='{2}' or isnull(dllcoid,'')='-1') and isnull(contextMenuId,0)='{3}' and ('{4}'='-1' or isnull(eTypeCode,'')='' or isnull(eTypeCode,'')='{5}') and isnull(disableTag,1)=1 order by orderValue", ver, EscapeSqlValue(eventName), EscapeSqlValue(moduleId), contextmenuId,eTypeCode,eTypeCode);

                return dbOperator.ExecuteDataTable(sql, true);
        }

        /// <summary>
        /// 根据API表ID获取参数，ID为0时获取全部
        /// </summary>
        /// <param name="apiId"></param>
        /// <returns></returns>
        public DataTable GetApiPms(int apiId)
        {
            var sql = string.Format("select * from P_systemEventApiPmsTab where apiId='{0}'", apiId);

            // apiId 0 swaps in a query that returns every parameter row.
            if (apiId == 0)
            {
                sql = "select * from P_systemEventApiPmsTab";
            }

            return dbOperator.ExecuteDataTable(sql, true);
        }

        /// <summary>
        /// 根据API表ID获取启用的Action，ID为0时获取全部
        /// </summary>
        /// <param name="apiId"></param>
        /// <returns></returns>
        public DataTable GetApiAction(int apiId)
        {
            // A null disable counts as enabled, so only rows with a non-zero disable are left out.
            var sql = string.Format("select * from p_systemEventApiActionTab where apiId='{0}' and isnull([disable],0)=0 order by ordervalue", apiId);

            if (apiId == 0)
            {
                sql = "select * from p_systemEventApiActionTab where isnull([disable],0)=0 order by ordervalue";
            }

            return dbOperator.ExecuteDataTable(sql, true);
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value cannot close the quoted literal it is
            // formatted into; null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
