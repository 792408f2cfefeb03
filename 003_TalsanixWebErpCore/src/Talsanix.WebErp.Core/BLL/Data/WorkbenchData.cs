using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Security;
using Talsanix.WebErp.Core.Database.Workbench;
using Talsanix.WebErp.Core.Entities.Workbench;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// Holds no state besides dbOperator; the static regexes are shared by all instances.
    /// </summary>
    public sealed class WorkbenchData
    {
        /// <summary>
        /// Allows an ASCII letter or underscore followed by letters, digits or underscores, so
        /// P_System_TT_DllCoid passes while names with spaces, dots or brackets fail.
        /// </summary>
        private static readonly Regex SafeIdentifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches any leftover {name} or #name# token after ReplacePlaceholder has run, e.g.
        /// '{deptid}' or '#today#'; ExecuteMetricSql refuses to run a query where one remains.
        /// </summary>
        private static readonly Regex UnresolvedPlaceholder = new Regex(@"\{[^{}]+\}|#[^#]+#", RegexOptions.CultureInvariant);
        /// <summary>
        /// Whole-word, case-insensitive keyword screen used by ExecuteMetricSql; because of the \b
        /// boundaries a column named 'updated' does not match, but the word 'into' anywhere, even
        /// inside a string literal, does.
        /// </summary>
        private static readonly Regex UnsafeReadSql = new Regex(@"\b(insert|update|delete|merge|drop|alter|create|truncate|grant|revoke|deny|backup|restore|execute|exec|into|openrowset|opendatasource|xp_)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Used by every instance method without a null check, so it has to be assigned first.
        /// </summary>
        public AdsOperater dbOperator { get; set; }
        public void EnsureSchema(){WorkbenchSchemaMigrator.Migrate(dbOperator);}

        /// <summary>
        /// OBJECT_ID with type N'U' counts only user tables, so a view or an unknown name returns
        /// false; the name is sent as a parameter rather than concatenated.
        /// </summary>
        public bool TableExists(string tableName)
        {
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(
                "SELECT CASE WHEN OBJECT_ID(@tableName,N'U') IS NULL THEN 0 ELSE 1 END",
                dbOperator.GetParameter("@tableName", tableName, DbType.String))) == 1;
        }

        /// <summary>
        /// Returns shared card and tab items from the list table joined to its master table,
        /// skipping masters whose enableFlag is 0 (a null flag counts as enabled).
        /// </summary>
        public IList<WorkbenchItemDto> GetSharedItems()
        {
            // ISNULL to int.MaxValue puts rows with no itemOrder or ORDERID after all ordered
            // ones, and l.ID breaks remaining ties so the order is stable.
            DataTable table = dbOperator.ExecuteDataTable(
                "SELECT l.ID,l.ORDERID,l.title,l.title1,l.countenable,l.MODID,l.dllname,l.EXE_TYPE,m.itemtype\r\n" +
                "FROM P_SystemOperFirstPageSetListTab l\r\n" +
                "INNER JOIN P_SystemOperFirstPageSetTab m ON m.ID=l.MID\r\n" +
                "WHERE ISNULL(m.enableFlag,1)=1\r\n" +
                "ORDER BY ISNULL(m.itemOrder,2147483647),ISNULL(l.ORDERID,2147483647),l.ID",
                true);
            var result = new List<WorkbenchItemDto>();
            // Keeps only the first row for each list ID in sort order if the join yields it more
            // than once.
            var seen = new HashSet<int>();
            foreach (DataRow row in table.Rows)
            {
                int id = StructUtil.ToInt32(DataTableUtil.Get(row, "ID"));
                string itemType = NormalizeItemType(DataTableUtil.Get(row, "itemtype")?.ToString() ?? "");
                // Drops rows with a non-positive ID or an itemtype NormalizeItemType does not
                // recognise; a master itemtype of '1' becomes card and '2' becomes tab.
                if (id <= 0 || itemType == null || !seen.Add(id)) continue;
                // An empty or whitespace title falls back to a fixed default text that differs for
                // cards and tabs; description comes from title1, and moduleId and dllName are
                // trimmed.
                result.Add(new WorkbenchItemDto
                {
                    id = id,
                    itemType = itemType,
                    orderId = StructUtil.ToInt32(DataTableUtil.Get(row, "ORDERID")),
                    title = !string.IsNullOrWhiteSpace(DataTableUtil.Get(row, "title")?.ToString() ?? "") ? DataTableUtil.Get(row, "title")?.ToString() ?? "" : (itemType == "card" ? "未命名卡片" : "未命名页签"),
                    description = DataTableUtil.Get(row, "title1")?.ToString() ?? "",
                    countEnabled = StructUtil.ToBoolean(DataTableUtil.Get(row, "countenable")),
                    moduleId = (DataTableUtil.Get(row, "MODID")?.ToString() ?? "").Trim(),
                    dllName = (DataTableUtil.Get(row, "dllname")?.ToString() ?? "").Trim(),
                    executeType = StructUtil.ToInt32(DataTableUtil.Get(row, "EXE_TYPE"))
                });
            }
            return result;
        }

        /// <summary>
        /// Builds a case-insensitive lookup keyed "type:id" from the operator's saved card and tab
        /// rows, e.g. a row card/12/3 yields "card:12" -&gt; 3; meta and shortcut-state rows are
        /// excluded by the query.
        /// </summary>
        public IDictionary<string, int> GetLayoutOrder(int operatorId)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            DataTable table = dbOperator.ExecuteDataTable(
                "SELECT ItemType,ItemId,OrderId\r\n" +
                "FROM P_SystemOperFirstPageUserLayoutTab\r\n" +
                "WHERE OperatorId=@operatorId AND ItemType IN (N'card',N'tab')\r\n" +
                "ORDER BY ItemType,OrderId,ItemId",
                dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32));
            foreach (DataRow row in table.Rows)
            {
                string type = DataTableUtil.Get(row, "ItemType")?.ToString() ?? "";
                int id = StructUtil.ToInt32(DataTableUtil.Get(row, "ItemId"));
                // Only the exact strings 'card' or 'tab' with a positive id are kept; if two rows
                // share a key, the later row overwrites the earlier one.
                if ((type == "card" || type == "tab") && id > 0)
                {
                    result[type + ":" + id] = StructUtil.ToInt32(DataTableUtil.Get(row, "OrderId"));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the revision of the operator's single meta row (ItemType 'meta', ItemId 0); with
        /// no such row ISNULL gives 0, which is also the expectedRevision a first save must pass.
        /// </summary>
        public long GetCurrentRevision(int operatorId)
        {
            object scalar = dbOperator.ExecuteScalar(
                "SELECT ISNULL(MAX(Revision),0) FROM P_SystemOperFirstPageUserLayoutTab\r\n" +
                "WHERE OperatorId=@operatorId AND ItemType=N'meta' AND ItemId=0",
                dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32));
            long revision;
            // Any scalar that does not parse as a long also gives 0.
            return long.TryParse(scalar != null ? scalar.ToString() : "", out revision) ? revision : 0L;
        }

        /// <summary>
        /// Maps each trimmed DllCoid to its configured count query, reading only rows whose
        /// CountSql has non-zero length.
        /// </summary>
        public IDictionary<string, string> GetCountSqlByModule()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DataTable table = dbOperator.ExecuteDataTable(
                "SELECT DllCoid,CAST(CountSql AS nvarchar(max)) CountSql\r\n" +
                "FROM P_SystemDllTab\r\n" +
                "WHERE ISNULL(DATALENGTH(CountSql),0)>0",
                true);
            foreach (DataRow row in table.Rows)
            {
                string moduleId = (DataTableUtil.Get(row, "DllCoid")?.ToString() ?? "").Trim();
                // Keys compare case-insensitively and the first row for a key wins; the query has
                // no ORDER BY, so the server decides which duplicate comes first.
                if (!string.IsNullOrEmpty(moduleId) && !result.ContainsKey(moduleId))
                {
                    result[moduleId] = DataTableUtil.Get(row, "CountSql")?.ToString() ?? "";
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a configured count query for the current user and returns its scalar as a long.
        /// Empty SQL or a result that is not an integer gives 0. Checks run in a fixed order: a
        /// shape and keyword screen, placeholder binding, a leftover-placeholder check, then
        /// BigScreenSqlValidator. Any failure throws InvalidOperationException instead of returning
        /// 0.
        /// </summary>
        public long ExecuteMetricSql(string configuredSql, LoginUserInfo userInfo)
        {
            if (string.IsNullOrWhiteSpace(configuredSql)) return 0L;
            string sql = configuredSql.Trim();
            // One trailing semicolon is tolerated and stripped, e.g. 'select count(1) from t;'
            // becomes 'select count(1) from t'; any other semicolon fails the next test.
            if (sql.EndsWith(";", StringComparison.Ordinal)) sql = sql.Substring(0, sql.Length - 1).TrimEnd();
            if (!(sql.StartsWith("select", StringComparison.OrdinalIgnoreCase) || sql.StartsWith("with", StringComparison.OrdinalIgnoreCase)) || sql.IndexOf(';') >= 0 || UnsafeReadSql.IsMatch(sql))
            {
                throw new InvalidOperationException("The configured metric query is not read-only.");
            }
            var parameters = new List<DbParameter>();
            // Each known {name} token is replaced case-insensitively by a fixed parameter, which
            // is added only when the token occurs, e.g. 'where emp={LoginId}' becomes 'where
            // emp=@wbLoginId' with UserId bound as a string.
            sql = ReplacePlaceholder(sql, "loginid", "@wbLoginId", userInfo.UserId, DbType.String, parameters);
            sql = ReplacePlaceholder(sql, "loginname", "@wbLoginName", userInfo.UserName, DbType.String, parameters);
            sql = ReplacePlaceholder(sql, "groupid", "@wbGroupId", userInfo.DepCode, DbType.String, parameters);
            sql = ReplacePlaceholder(sql, "SeriesId", "@wbSeriesId", userInfo.SeriesId, DbType.String, parameters);
            sql = ReplacePlaceholder(sql, "loginaccount", "@wbLoginAccount", userInfo.UserCode, DbType.String, parameters);
            // ServerId is the only value bound as Int32; the other placeholders bind as strings.
            sql = ReplacePlaceholder(sql, "lserpAccountBook", "@wbAccountBook", userInfo.ServerId, DbType.Int32, parameters);
            // Runs after every replacement, so any token not in the list above, such as a misspelt
            // name, stops the query here before it reaches the server.
            if (UnresolvedPlaceholder.IsMatch(sql)) throw new InvalidOperationException("The configured metric query contains unresolved placeholders.");
            var validator = new BigScreenSqlValidator();
            SqlValidationResult validation = validator.Validate(sql);
            // The validator's reported parameter names are compared case-insensitively against the
            // bound names with their leading @ removed; a reference to any other parameter rejects
            // the query.
            var allowedParameters = new HashSet<string>(parameters.Select(parameter => parameter.ParameterName.TrimStart('@')), StringComparer.OrdinalIgnoreCase);
            if (!validation.IsValid || validation.ParameterNames.Any(name => !allowedParameters.Contains(name)))
                throw new InvalidOperationException("The configured metric query failed the read-only syntax validation.");
            object value = dbOperator.ExecuteScalar(sql, parameters.ToArray());
            long result;
            // A null or DBNull scalar, or a decimal such as '3.5', fails long.TryParse and yields
            // 0.
            return long.TryParse(value != null ? value.ToString() : "", out result) ? result : 0L;
        }

        /// <summary>
        /// Calls p_getBaseModuleField with the module id and operator name and returns its result
        /// set unchanged.
        /// </summary>
        public DataTable GetModuleColumns(string moduleId, string userName)
        {
            return dbOperator.ExecuteDataTable(
                "p_getBaseModuleField",
                CommandType.StoredProcedure,
                new DbParameter[]
                {
                    dbOperator.GetParameter("@modid", moduleId, DbType.String),
                    dbOperator.GetParameter("@operatorname", userName, DbType.String)
                },
                true);
        }

        /// <summary>
        /// Returns ids of enabled menus (UseFlag null or 1, TargetMode null, 0 or 3) whose
        /// UrlParams equals moduleId; ids are filtered to positive values and deduplicated again in
        /// memory.
        /// </summary>
        public IList<int> GetMenuIdsForModule(string moduleId)
        {
            DataTable table = dbOperator.ExecuteDataTable(
                "SELECT DISTINCT MenuId\r\nFROM P_FormMenuConfigTab\r\nWHERE ISNULL(UseFlag,1)=1\r\n  AND (ISNULL(TargetMode,0)=0 OR TargetMode=3)\r\n  AND ISNULL(UrlParams,'')=@moduleId",
                dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
            return table.Rows.Cast<DataRow>()
                .Select(row => StructUtil.ToInt32(DataTableUtil.Get(row, "MenuId")))
                .Where(id => id > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Returns at most 16 of the operator's shortcuts, one per menu, ordered by ItemTagid then
        /// ID. It includes only enabled menus with TargetMode null, 0 or 3, a non-empty UrlParams
        /// and at least one dll file name.
        /// </summary>
        public DataTable GetShortcutRows(int operatorId)
        {
            // The cardId=-88 filter applies only once the operator has a shortcut-state row, which
            // SaveShortcuts writes; before that, every link row of the operator is eligible. The
            // && skips the count query when the layout table is absent.
            bool hasCardFilter = TableExists("P_SystemOperFirstPageUserLayoutTab")
                && StructUtil.ToInt32(dbOperator.ExecuteScalar(
                    "SELECT COUNT(1) FROM P_SystemOperFirstPageUserLayoutTab\r\nWHERE OperatorId=@operatorId AND ItemType=N'shortcut-state' AND ItemId=0",
                    dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32))) > 0;
            string sql =
                "WITH RankedShortcuts AS\r\n" +
                "(\r\n" +
                "    SELECT p.ID,p.LMenuid MenuId,p.Lsubsysid SubSystemId,\r\n" +
                "           ISNULL(p.ItemTagid,2147483647) OrderId,\r\n" +
                "           COALESCE(NULLIF(p.DllShowCaption,''),m.MenuCaption,N'未命名功能') Title,\r\n" +
                "           m.UrlParams ModuleId,\r\n" +
                "           COALESCE(NULLIF(m.DllFileName1,''),m.DllFileName,'') DllName,\r\n" +
                "           CASE WHEN p.ObjDll LIKE 'http://%' OR p.ObjDll LIKE 'https://%' THEN p.ObjDll ELSE '' END Href,\r\n" +
                "           ISNULL(m.ServerId,0) ServerId,\r\n" +
                "           ROW_NUMBER() OVER(PARTITION BY p.LMenuid ORDER BY ISNULL(p.ItemTagid,2147483647),p.ID) MenuRank\r\n" +
                "    FROM P_MessageToolLinkDllTab p\r\n" +
                "    INNER JOIN P_FormMenuConfigTab m ON m.MenuId=p.LMenuid\r\n" +
                "    WHERE p.EmployeeID=@operatorId" + (hasCardFilter ? " AND p.cardId=-88" : string.Empty) + "\r\n" +
                "      AND ISNULL(m.UseFlag,1)=1\r\n" +
                "      AND (ISNULL(m.TargetMode,0)=0 OR m.TargetMode=3)\r\n" +
                "      AND ISNULL(m.UrlParams,'')<>''\r\n" +
                "      AND (ISNULL(m.DllFileName1,'')<>'' OR ISNULL(m.DllFileName,'')<>'')\r\n" +
                ")\r\n" +
                "SELECT TOP 16 ID,MenuId,SubSystemId,OrderId,Title,ModuleId,DllName,Href,ServerId\r\n" +
                "FROM RankedShortcuts\r\n" +
                "WHERE MenuRank=1\r\n" +
                "ORDER BY OrderId,ID";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32));
        }

        /// <summary>
        /// Lists menus the operator may pick as shortcuts, using the same menu filters as
        /// GetShortcutRows. Menus the operator already links come first, by their smallest
        /// ItemTagid; the rest follow in SubSysId, MenuStruct, MenuId order.
        /// </summary>
        public DataTable GetShortcutCandidates(int operatorId)
        {
            // OUTER APPLY with MIN always yields one row, which is NULL when there is no link. A
            // linked menu therefore gets ExistingOrder 0 and sorts first. BaseOrder numbers every
            // qualifying menu, and the WHERE keeps all linked menus plus the first 500 by
            // BaseOrder, so a linked menu ranked 700 still appears.
            string sql =
                "WITH MenuCandidates AS\r\n" +
                "(\r\n" +
                "    SELECT m.MenuId,m.MenuCaption,m.UrlParams,m.DllFileName1,m.DllFileName,m.SubSysId,m.MenuStruct,\r\n" +
                "           CASE WHEN p.ExistingItemOrder IS NULL THEN 1 ELSE 0 END ExistingOrder,\r\n" +
                "           ISNULL(p.ExistingItemOrder,2147483647) ExistingItemOrder,\r\n" +
                "           ROW_NUMBER() OVER(ORDER BY SubSysId,MenuStruct,MenuId) BaseOrder\r\n" +
                "    FROM P_FormMenuConfigTab m\r\n" +
                "    OUTER APPLY\r\n" +
                "    (\r\n" +
                "        SELECT MIN(ISNULL(ItemTagid,2147483647)) ExistingItemOrder\r\n" +
                "        FROM P_MessageToolLinkDllTab old\r\n" +
                "        WHERE old.EmployeeID=@operatorId AND old.LMenuid=m.MenuId\r\n" +
                "    ) p\r\n" +
                "    WHERE ISNULL(m.UseFlag,1)=1\r\n" +
                "      AND (ISNULL(m.TargetMode,0)=0 OR m.TargetMode=3)\r\n" +
                "      AND ISNULL(m.UrlParams,'')<>''\r\n" +
                "      AND (ISNULL(m.DllFileName1,'')<>'' OR ISNULL(m.DllFileName,'')<>'')\r\n" +
                ")\r\n" +
                "SELECT MenuId,MenuCaption Title,ISNULL(UrlParams,'') ModuleId,\r\n" +
                "       COALESCE(NULLIF(DllFileName1,''),DllFileName,'') DllName,ExistingItemOrder OrderId\r\n" +
                "FROM MenuCandidates\r\n" +
                "WHERE ExistingOrder=0 OR BaseOrder<=500\r\n" +
                "ORDER BY ExistingOrder,ExistingItemOrder,BaseOrder";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32));
        }

        public ISet<string> GetSelectedTodoModules(int operatorId)
        {
            string column = ResolveTodoModuleColumn();
            string sql = "SELECT " + QuoteIdentifier(column) + " ModuleId FROM P_SystemTodoTaskTab WHERE P_System_TT_OperatorId=@operatorId";
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DataTable table = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32));
            foreach (DataRow row in table.Rows)
            {
                string moduleId = (DataTableUtil.Get(row, "ModuleId")?.ToString() ?? "").Trim();
                if (!string.IsNullOrEmpty(moduleId)) result.Add(moduleId);
            }
            return result;
        }

        /// <summary>
        /// Lists every module with a non-empty CountSql, sorted by title. The title is the smallest
        /// caption among enabled menus whose UrlParams matches the module, or the module id when
        /// none exists or the caption is empty.
        /// </summary>
        public DataTable GetTodoCandidates()
        {
            return dbOperator.ExecuteDataTable(
                "SELECT d.DllCoid ModuleId,\r\n       COALESCE(NULLIF(MIN(m.MenuCaption),''),d.DllCoid) Title\r\nFROM P_SystemDllTab d\r\nLEFT JOIN P_FormMenuConfigTab m ON m.UrlParams=d.DllCoid AND ISNULL(m.UseFlag,1)=1\r\nWHERE ISNULL(DATALENGTH(d.CountSql),0)>0\r\nGROUP BY d.DllCoid\r\nORDER BY COALESCE(NULLIF(MIN(m.MenuCaption),''),d.DllCoid)",
                true);
        }

        /// <summary>
        /// Replaces the operator's card and tab order in one revision-checked batch; positions come
        /// from list index, so cardIds [7,3] store card 7 at 0 and card 3 at 1.
        /// </summary>
        public long SaveLayout(int operatorId, IList<int> cardIds, IList<int> tabIds, long expectedRevision)
        {
            var parameters = new List<DbParameter>();
            StringBuilder sql = BeginRevisionBatch(operatorId, expectedRevision, out parameters);
            // The delete runs inside the transaction opened by BeginRevisionBatch with XACT_ABORT
            // ON, so a failing insert after it rolls the delete back as well.
            sql.AppendLine("DELETE FROM P_SystemOperFirstPageUserLayoutTab WHERE OperatorId=@operatorId AND ItemType IN (N'card',N'tab');");
            AppendLayoutRows(sql, parameters, operatorId, "card", cardIds);
            AppendLayoutRows(sql, parameters, operatorId, "tab", tabIds);
            EndRevisionBatch(sql);
            return ExecuteRevisionBatch(sql, parameters);
        }

        public long SaveTodoModules(int operatorId, IList<string> moduleIds, long expectedRevision)
        {
            string column = ResolveTodoModuleColumn();
            string quoted = QuoteIdentifier(column);
            var parameters = new List<DbParameter>();
            StringBuilder sql = BeginRevisionBatch(operatorId, expectedRevision, out parameters);
            sql.AppendLine("DELETE FROM P_SystemTodoTaskTab WHERE P_System_TT_OperatorId=@operatorId;");
            for (int index = 0; index < moduleIds.Count; index++)
            {
                string parameter = "@todo" + index;
                sql.AppendLine("INSERT P_SystemTodoTaskTab(P_System_TT_OperatorId," + quoted + ") VALUES(@operatorId," + parameter + ");");
                parameters.Add(dbOperator.GetParameter(parameter, moduleIds[index], DbType.String));
            }
            EndRevisionBatch(sql);
            return ExecuteRevisionBatch(sql, parameters);
        }

        /// <summary>
        /// Replaces the operator's cardId -88 shortcut rows with one row per menu id in list order.
        /// Each insert copies subsystem, ObjDll, caption and dllcoid from the operator's earliest
        /// other link row for that menu, falling back to the menu configuration. A menu that fails
        /// the menu filters inserts nothing, leaving a gap in ItemTagid.
        /// </summary>
        public long SaveShortcuts(int operatorId, IList<int> menuIds, long expectedRevision)
        {
            var parameters = new List<DbParameter>();
            StringBuilder sql = BeginRevisionBatch(operatorId, expectedRevision, out parameters);
            sql.AppendLine("DELETE FROM P_MessageToolLinkDllTab WHERE EmployeeID=@operatorId AND cardId=-88;");
            for (int index = 0; index < menuIds.Count; index++)
            {
                string menu = "@menu" + index;
                string order = "@shortcutOrder" + index;
                // GroupTagid 2 and LinkModeTag 1 are written as fixed values, and ItemTagid takes
                // the list index from the @shortcutOrderN parameter.
                sql.AppendLine(
                    "INSERT P_MessageToolLinkDllTab\r\n" +
                    "(cardId,EmployeeID,LMenuid,Lsubsysid,ObjDll,DllShowCaption,dllcoid,GroupTagid,ItemTagid,LinkModeTag)\r\n" +
                    "SELECT -88,@operatorId,m.MenuId,COALESCE(p.Lsubsysid,m.SubSysId),\r\n" +
                    "       COALESCE(NULLIF(p.ObjDll,''),NULLIF(m.DllFileName1,''),m.DllFileName,''),\r\n" +
                    "       COALESCE(NULLIF(p.DllShowCaption,''),m.MenuCaption),\r\n" +
                    "       COALESCE(NULLIF(p.dllcoid,''),m.UrlParams),2," + order + ",1\r\n" +
                    "FROM P_FormMenuConfigTab m\r\n" +
                    "OUTER APPLY\r\n" +
                    "(\r\n" +
                    "    SELECT TOP 1 old.Lsubsysid,old.ObjDll,old.DllShowCaption,old.dllcoid\r\n" +
                    "    FROM P_MessageToolLinkDllTab old\r\n" +
                    "    WHERE old.EmployeeID=@operatorId AND old.LMenuid=m.MenuId AND ISNULL(old.cardId,0)<>-88\r\n" +
                    "    ORDER BY ISNULL(old.ItemTagid,2147483647),old.ID\r\n" +
                    ") p\r\n" +
                    "WHERE m.MenuId=" + menu + " AND ISNULL(m.UseFlag,1)=1\r\n" +
                    "  AND (ISNULL(m.TargetMode,0)=0 OR m.TargetMode=3)\r\n" +
                    "  AND ISNULL(m.UrlParams,'')<>''\r\n" +
                    "  AND (ISNULL(m.DllFileName1,'')<>'' OR ISNULL(m.DllFileName,'')<>'');");
                parameters.Add(dbOperator.GetParameter(menu, menuIds[index], DbType.Int32));
                parameters.Add(dbOperator.GetParameter(order, index, DbType.Int32));
            }
            // Writing the shortcut-state row makes GetShortcutRows read only cardId -88 rows from
            // then on.
            sql.AppendLine(
                "IF EXISTS(SELECT 1 FROM P_SystemOperFirstPageUserLayoutTab WHERE OperatorId=@operatorId AND ItemType=N'shortcut-state' AND ItemId=0)\r\n" +
                "    UPDATE P_SystemOperFirstPageUserLayoutTab SET Revision=@nextRevision,UpdateTime=SYSUTCDATETIME() WHERE OperatorId=@operatorId AND ItemType=N'shortcut-state' AND ItemId=0;\r\n" +
                "ELSE\r\n" +
                "    INSERT P_SystemOperFirstPageUserLayoutTab(OperatorId,ItemType,ItemId,OrderId,Revision,UpdateTime) VALUES(@operatorId,N'shortcut-state',0,0,@nextRevision,SYSUTCDATETIME());");
            EndRevisionBatch(sql);
            return ExecuteRevisionBatch(sql, parameters);
        }

        private StringBuilder BeginRevisionBatch(int operatorId, long expectedRevision, out List<DbParameter> parameters)
        {
            parameters = new List<DbParameter>
            {
                dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32),
                dbOperator.GetParameter("@expectedRevision", expectedRevision, DbType.Int64),
                dbOperator.GetParameter("@lockResource", "V8Workbench.User." + operatorId, DbType.String)
            };
            var sql = new StringBuilder();
            // XACT_ABORT ON makes a runtime error in any appended statement roll back the whole
            // transaction.
            sql.AppendLine("SET NOCOUNT ON; SET XACT_ABORT ON; BEGIN TRANSACTION;");
            sql.AppendLine("DECLARE @lockResult int,@currentRevision bigint,@nextRevision bigint;");
            sql.AppendLine("EXEC @lockResult=sys.sp_getapplock @Resource=@lockResource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;");
            sql.AppendLine("IF @lockResult<0 BEGIN ROLLBACK TRANSACTION; RAISERROR('V8 workbench user lock failed.',16,1); RETURN; END;");
            // UPDLOCK and HOLDLOCK keep the meta row, or its key range when absent, locked until
            // commit. A mismatch rolls back and selects -1, e.g. expected 4 with stored 5 returns
            // -1, while expected 5 sets @nextRevision to 6.
            sql.AppendLine("SELECT @currentRevision=ISNULL(MAX(Revision),0) FROM P_SystemOperFirstPageUserLayoutTab WITH(UPDLOCK,HOLDLOCK) WHERE OperatorId=@operatorId AND ItemType=N'meta' AND ItemId=0;");
            sql.AppendLine("IF @currentRevision<>@expectedRevision BEGIN ROLLBACK TRANSACTION; SELECT CAST(-1 AS bigint); RETURN; END;");
            sql.AppendLine("SET @nextRevision=@currentRevision+1;");
            return sql;
        }

        private static void EndRevisionBatch(StringBuilder sql)
        {
            sql.AppendLine(
                "IF EXISTS(SELECT 1 FROM P_SystemOperFirstPageUserLayoutTab WHERE OperatorId=@operatorId AND ItemType=N'meta' AND ItemId=0)\r\n" +
                "    UPDATE P_SystemOperFirstPageUserLayoutTab SET Revision=@nextRevision,UpdateTime=SYSUTCDATETIME() WHERE OperatorId=@operatorId AND ItemType=N'meta' AND ItemId=0;\r\n" +
                "ELSE\r\n" +
                "    INSERT P_SystemOperFirstPageUserLayoutTab(OperatorId,ItemType,ItemId,OrderId,Revision,UpdateTime) VALUES(@operatorId,N'meta',0,0,@nextRevision,SYSUTCDATETIME());\r\n" +
                "COMMIT TRANSACTION;\r\nSELECT @nextRevision;");
        }

        private void AppendLayoutRows(StringBuilder sql, List<DbParameter> parameters, int operatorId, string type, IList<int> ids)
        {
            for (int index = 0; index < ids.Count; index++)
            {
                string parameter = "@layout" + type + index;
                sql.AppendLine("INSERT P_SystemOperFirstPageUserLayoutTab(OperatorId,ItemType,ItemId,OrderId,Revision,UpdateTime) VALUES(@operatorId,N'" + type + "'," + parameter + "," + index + ",@nextRevision,SYSUTCDATETIME());");
                parameters.Add(dbOperator.GetParameter(parameter, ids[index], DbType.Int32));
            }
        }

        /// <summary>
        /// Returns the batch's scalar: the new revision on success, -1 from the conflict branch,
        /// and -1 when nothing parsable comes back.
        /// </summary>
        private long ExecuteRevisionBatch(StringBuilder sql, List<DbParameter> parameters)
        {
            object scalar = dbOperator.ExecuteScalar(sql.ToString(), parameters.ToArray());
            long revision;
            return long.TryParse(scalar != null ? scalar.ToString() : "", out revision) ? revision : -1L;
        }

        /// <summary>
        /// Returns the first of the listed column names, in order and ignoring case, that exists on
        /// P_SystemTodoTaskTab. A table with both P_System_TT_DllCoid and ModuleId uses
        /// P_System_TT_DllCoid. It throws when the table or every candidate is missing.
        /// </summary>
        private string ResolveTodoModuleColumn()
        {
            if (!TableExists("P_SystemTodoTaskTab"))
            {
                throw new InvalidOperationException("P_SystemTodoTaskTab is not available.");
            }
            string[] candidates = { "P_System_TT_DllCoid", "P_System_TT_ModuleId", "P_System_TT_MODID", "DllCoid", "ModuleId", "MODID" };
            DataTable table = dbOperator.ExecuteDataTable(
                "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@tableName,N'U')",
                dbOperator.GetParameter("@tableName", "P_SystemTodoTaskTab", DbType.String));
            var columns = new HashSet<string>(table.Rows.Cast<DataRow>().Select(row => DataTableUtil.Get(row, "name")?.ToString() ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in candidates)
            {
                if (columns.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException("P_SystemTodoTaskTab has no supported module column.");
        }

        /// <summary>
        /// Null or empty input fails the pattern and throws; a passing name is wrapped in square
        /// brackets.
        /// </summary>
        private static string QuoteIdentifier(string value)
        {
            if (!SafeIdentifier.IsMatch(value ?? string.Empty)) throw new InvalidOperationException("Unsafe database identifier.");
            return "[" + value + "]";
        }

        /// <summary>
        /// Matches only the {name} form, so #name# tokens stay for the unresolved check. The
        /// parameter is bound once even when the token occurs several times, and a null value binds
        /// as an empty string.
        /// </summary>
        private string ReplacePlaceholder(string sql, string placeholder, string parameterName, object value, DbType type, IList<DbParameter> parameters)
        {
            string pattern = @"\{" + Regex.Escape(placeholder) + @"\}";
            if (!Regex.IsMatch(sql, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return sql;
            parameters.Add(dbOperator.GetParameter(parameterName, value ?? string.Empty, type));
            return Regex.Replace(sql, pattern, parameterName, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Trims and lower-cases before matching: '1', 'card' or its localized label give card;
        /// '2', 'tab' or its label give tab. Anything else, including empty, gives null and the row
        /// is dropped.
        /// </summary>
        private static string NormalizeItemType(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "1" || normalized == "card" || normalized == "卡片") return "card";
            if (normalized == "2" || normalized == "tab" || normalized == "页签") return "tab";
            return null;
        }
    }
}
