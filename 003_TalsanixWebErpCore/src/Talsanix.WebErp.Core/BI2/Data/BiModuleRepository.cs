/*
 * Stores and reads BI2 modules for a team across the legacy module tables (p_systemDlltab,
 * p_systemDlltabDetail, p_systemDlltabDetailGrid, p_systemwordbooktab) and the BI2 tables
 * (P_BI2_Module, Screen, ScreenDraft, Dataset, ModuleComponent). Reads go through the AdsOperater
 * helper with DbParameters. Create, SaveMainQuery, SaveComponent, CopyComponent and
 * RemoveComponent open their own SqlConnection from its connection string and run all their
 * statements in one transaction, rolling back and rethrowing on any exception. A module's code
 * (DllCoid) links its legacy rows to its BI2 rows, and each bound component owns one detail row,
 * one dataset and its grid rows. Create, SaveComponent and CopyComponent re-read their result
 * through GetSummary or GetComponent only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Contracts;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// Holds no state besides the data helper, so one instance can serve many calls; the write
    /// methods rely on UPDLOCK/HOLDLOCK hints rather than in-memory locking for concurrent edits.
    /// </summary>
    public sealed class BiModuleRepository
    {
        /// <summary>
        /// Used directly for the single-statement reads, and as the source of ConnectionString for
        /// the transactional writes.
        /// </summary>
        private readonly AdsOperater _db;
        public BiModuleRepository(AdsOperater db)
        {
            // Rejects a missing helper up front rather than failing at the first query.
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Returns the distinct MenuId values of menu configuration rows whose caption is one of
        /// the two listed captions. A NULL useFlag counts as enabled because ISNULL turns it into
        /// 1.
        /// </summary>
        public IList<int> ListConfigurationMenuIds()
        {
            var dt = _db.ExecuteDataTable(@"
SELECT MenuId
FROM dbo.P_FormMenuConfigTab
WHERE ISNULL(useFlag,1)=1
  AND MenuCaption IN (N'模块开发设计',N'配置工具');", true);
            // Distinct collapses several matching rows that share one MenuId; when no rows match,
            // the result is an empty list, not null.
            return dt.Rows.Cast<DataRow>().Select(row => Convert.ToInt32(row["MenuId"])).Distinct().ToList();
        }

        /// <summary>
        /// Suggests the first free module code for a server, of the form BI2_{serverId}_{index}.
        /// The code is only suggested, not reserved, so Create checks it again under locks before
        /// inserting.
        /// </summary>
        public string SuggestCode(int serverId)
        {
            // Invariant culture keeps the digits plain ASCII whatever the thread culture is;
            // serverId 7 gives the prefix "BI2_7_".
            var prefix = "BI2_" + serverId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_";
            // Gathers the codes that already start with the prefix from both the legacy table and
            // the module table, so a code taken in either one is skipped. In LIKE, "_" matches any
            // single character, so the set can hold extra codes, but the check below compares
            // candidates exactly.
            var used = _db.ExecuteDataTable(@"
SELECT DllCoid
FROM dbo.p_systemDlltab
WHERE DllCoid LIKE @prefix + '%'
UNION
SELECT DllCoid
FROM dbo.P_BI2_Module
WHERE DllCoid LIKE @prefix + '%';", Parameter("@prefix", prefix, DbType.String));
            // Case-insensitive, so "bi2_7_0001" already stored blocks the candidate "BI2_7_0001".
            var codes = new HashSet<string>(
                used.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["DllCoid"])),
                StringComparer.OrdinalIgnoreCase);
            // Tries indexes in ascending order; with BI2_7_0001 and BI2_7_0002 taken, the loop
            // returns BI2_7_0003.
            for (int index = 1; index <= 999999; index++)
            {
                // "D4" pads to at least four digits: 1 becomes "0001", and 12345 stays "12345".
                string candidate = prefix + index.ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
                // Candidates longer than 20 characters are skipped. With prefix "BI2_7_" (6
                // characters), indexes up to 14 digits would fit, so the 999999 limit of the loop
                // decides first.
                if (candidate.Length <= 20 && !codes.Contains(candidate)) return candidate;
            }
            // Reached only when every index up to 999999 is either taken or too long.
            throw new BigScreenConflictException(
                "MODULE_CODE_EXHAUSTED",
                "当前 ServerId 的 BI2 模块编码已用尽。");
        }

        /// <summary>
        /// Returns one page of a team's modules plus the total count that matches the same filters.
        /// </summary>
        public BiModuleQueryResultDto Query(string teamId, QueryBiModulesCommand command)
        {
            // Revision falls back to 0 when the screen has no draft row. HasMainQuery is 1 only
            // when the stored SQL is non-blank after trimming. The two subqueries count active
            // component bindings and the active ones still flagged for preview. Inner joins mean a
            // module without its screen or legacy row is not listed. State must be 'all', 'draft',
            // 'published' or 'archived'; any other value matches no rows. Only 'archived' returns
            // archived modules. Sorting by UpdatedAt and then Id keeps the paging stable when
            // timestamps are equal.
            const string sql = @"
SELECT m.ModuleId,d.ToolsName Name,m.DllCoid ModuleCode,m.ScreenId,
       a.AssetId ThumbnailAssetId,ISNULL(sd.Revision,0) Revision,
       m.ServerId,m.MenuId,m.Status,m.PublishedVersionNo,
       CASE WHEN NULLIF(LTRIM(RTRIM(d.[SQL])), '') IS NULL
            THEN 0 ELSE 1 END HasMainQuery,
       (SELECT COUNT(1) FROM dbo.P_BI2_ModuleComponent c
        WHERE c.ModuleId=m.Id AND c.DisabledAt IS NULL) BoundComponentCount,
       (SELECT COUNT(1) FROM dbo.P_BI2_ModuleComponent c
        WHERE c.ModuleId=m.Id AND c.DisabledAt IS NULL
          AND c.RequiresPreview=1) PendingPreviewCount,
       m.CreatedAt,m.UpdatedAt,m.UpdatedBy,
       m.TemplateSourceScope,m.TemplateSourceId,m.TemplateSourceVersionNo 
FROM dbo.P_BI2_Module m
JOIN dbo.P_BI2_Screen s ON s.ScreenId=m.ScreenId
LEFT JOIN dbo.P_BI2_ScreenDraft sd ON sd.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
JOIN dbo.p_systemDlltab d ON d.DllCoid=m.DllCoid
WHERE m.TeamId=@teamId
  AND (@search='' OR d.ToolsName LIKE @pattern OR m.DllCoid LIKE @pattern)
  AND (
      (@state='all' AND m.ArchivedAt IS NULL)
      OR (@state='draft' AND m.Status=0 AND m.ArchivedAt IS NULL)
      OR (@state='published' AND m.Status=1 AND m.ArchivedAt IS NULL)
      OR (@state='archived' AND m.ArchivedAt IS NOT NULL)
  )
ORDER BY m.UpdatedAt DESC,m.Id DESC
OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY;";
            // Page is 1-based: page 3 with PageSize 20 gives offset 40, so rows 41 to 60 come
            // back. SQL Server raises an error for a negative OFFSET or a FETCH count of zero, so
            // Page must be at least 1 and PageSize at least 1. Characters such as % and _ in
            // Search act as LIKE wildcards. A null Search becomes DBNull, so the @search='' test
            // is not true, but the pattern "%%" still matches any non-null name or code.
            var parameters = Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@search", command.Search, DbType.String),
                Parameter("@pattern", "%" + command.Search + "%", DbType.String),
                Parameter("@state", command.State, DbType.String),
                Parameter("@offset", (command.Page - 1) * command.PageSize, DbType.Int32),
                Parameter("@pageSize", command.PageSize, DbType.Int32));
            // Runs the paged query; it and the count below are separate round trips, not one
            // snapshot.
            var table = _db.ExecuteDataTable(sql, parameters);
            // Repeats the joins and WHERE clause of the page query without the paging, so Total
            // counts all matching rows. The two filters have to be changed together or Total and
            // the items will disagree.
            int total = Convert.ToInt32(_db.ExecuteScalar(@"SELECT COUNT(1) 
FROM dbo.P_BI2_Module m
JOIN dbo.P_BI2_Screen s ON s.ScreenId=m.ScreenId
LEFT JOIN dbo.P_BI2_ScreenDraft sd ON sd.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
JOIN dbo.p_systemDlltab d ON d.DllCoid=m.DllCoid
WHERE m.TeamId=@teamId
  AND (@search='' OR d.ToolsName LIKE @pattern OR m.DllCoid LIKE @pattern)
  AND (
      (@state='all' AND m.ArchivedAt IS NULL)
      OR (@state='draft' AND m.Status=0 AND m.ArchivedAt IS NULL)
      OR (@state='published' AND m.Status=1 AND m.ArchivedAt IS NULL)
      OR (@state='archived' AND m.ArchivedAt IS NOT NULL)
  )",
                Parameters(
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@search", command.Search, DbType.String),
                    Parameter("@pattern", "%" + command.Search + "%", DbType.String),
                    Parameter("@state", command.State, DbType.String))));
            // Page and PageSize are echoed from the command, not recomputed from the rows.
            return new BiModuleQueryResultDto
            {
                Items = table.Rows.Cast<DataRow>().Select(MapSummary).ToList(),
                Total = total,
                Page = command.Page,
                PageSize = command.PageSize
            };
        }

        /// <summary>
        /// Reads one module with the same projection as Query. There is no ArchivedAt filter, so
        /// archived modules are returned too, which lets the write methods re-read after their
        /// changes.
        /// </summary>
        public BiModuleSummaryDto GetSummary(Guid moduleId, string teamId)
        {
            const string sql = @"
SELECT m.ModuleId,d.ToolsName Name,m.DllCoid ModuleCode,m.ScreenId,
       a.AssetId ThumbnailAssetId,ISNULL(sd.Revision,0) Revision,
       m.ServerId,m.MenuId,m.Status,m.PublishedVersionNo,
       CASE WHEN NULLIF(LTRIM(RTRIM(d.[SQL])), '') IS NULL
            THEN 0 ELSE 1 END HasMainQuery,
       (SELECT COUNT(1) FROM dbo.P_BI2_ModuleComponent c
        WHERE c.ModuleId=m.Id AND c.DisabledAt IS NULL) BoundComponentCount,
       (SELECT COUNT(1) FROM dbo.P_BI2_ModuleComponent c
        WHERE c.ModuleId=m.Id AND c.DisabledAt IS NULL
          AND c.RequiresPreview=1) PendingPreviewCount,
       m.CreatedAt,m.UpdatedAt,m.UpdatedBy,
       m.TemplateSourceScope,m.TemplateSourceId,m.TemplateSourceVersionNo
FROM dbo.P_BI2_Module m
JOIN dbo.P_BI2_Screen s ON s.ScreenId=m.ScreenId
LEFT JOIN dbo.P_BI2_ScreenDraft sd ON sd.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
JOIN dbo.p_systemDlltab d ON d.DllCoid=m.DllCoid
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId;";
            var table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@moduleId", moduleId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String)));
            // Null means no module with this id belongs to the team.
            return table.Rows.Count == 0 ? null : MapSummary(table.Rows[0]);
        }

        /// <summary>
        /// Returns the module's code only while the module is not archived; otherwise the result is
        /// null.
        /// </summary>
        public string GetModuleCode(Guid moduleId, string teamId)
        {
            // ExecuteScalar yields null when no row matches and DBNull when the column is NULL;
            // both map to a null code.
            var value = _db.ExecuteScalar(@"
SELECT DllCoid
FROM dbo.P_BI2_Module
WHERE ModuleId=@moduleId AND TeamId=@teamId AND ArchivedAt IS NULL;",
                Parameters(
                    Parameter("@moduleId", moduleId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String)));
            return value == null || value == DBNull.Value ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Builds the editor view: the summary, the main SQL when includeSql is set, and the active
        /// component bindings.
        /// </summary>
        public BiModuleEditorDto GetEditor(Guid moduleId, string teamId, bool includeSql)
        {
            var summary = GetSummary(moduleId, teamId);
            // Returns null before any further query when the module is missing for this team.
            if (summary == null) return null;
            string mainSql = null;
            // When includeSql is false, MainQuerySql stays null; when it is true and no SQL is
            // stored, it becomes an empty string, so callers can tell "hidden" apart from "empty".
            if (includeSql)
            {
                var value = _db.ExecuteScalar(@"
SELECT d.[SQL]
FROM dbo.P_BI2_Module m
JOIN dbo.p_systemDlltab d ON d.DllCoid=m.DllCoid
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId;",
                    Parameters(
                        Parameter("@moduleId", moduleId, DbType.Guid),
                        Parameter("@teamId", teamId, DbType.String)));
                mainSql = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            }
            // Lists active bindings in Id order, which is the order they were inserted. The inner
            // joins drop a binding whose dataset or detail row is missing. The same column list
            // feeds MapComponent in GetComponent.
            var table = _db.ExecuteDataTable(@"
SELECT c.ComponentBindingId,c.ComponentId,c.ComponentLibrary,c.DetailId,
       c.DatasetId,c.BindingState,c.RequiresPreview,c.LastPreviewedAt,
       c.DisabledAt,d.DraftRevision,d.DraftDefinitionJson,
       ld.detailName,ld.detailSQL
FROM dbo.P_BI2_ModuleComponent c
JOIN dbo.P_BI2_Module m ON m.Id=c.ModuleId
JOIN dbo.P_BI2_Dataset d ON d.DatasetId=c.DatasetId
JOIN dbo.p_systemDlltabDetail ld ON ld.id=c.DetailId
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND c.DisabledAt IS NULL
ORDER BY c.Id;",
                Parameters(
                    Parameter("@moduleId", moduleId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String)));
            // CanConfigureSql mirrors includeSql, so a view without SQL is also marked as not
            // editable.
            return new BiModuleEditorDto
            {
                Module = summary,
                MainQuerySql = mainSql,
                Components = table.Rows.Cast<DataRow>()
                    .Select(row => MapComponent(row, includeSql)).ToList(),
                CanConfigureSql = includeSql
            };
        }

        /// <summary>
        /// Registers a new module in one serializable transaction. It inserts the legacy row, the
        /// main-query field rows, the screen, its initial draft and the module row, then re-reads
        /// the summary. A code that already exists in either table raises MODULE_CODE_EXISTS.
        /// </summary>
        public BiModuleSummaryDto Create(
            BigScreenActor actor,
            string name,
            string moduleCode,
            int serverId,
            string mainSql,
            string documentJson,
            byte[] checksum,
            IEnumerable<DatasetField> mainFields,
            string templateSourceScope,
            Guid? templateSourceId,
            int? templateSourceVersionNo)
        {
            // Ids are generated in C#, so they are known before the inserts. moduleId is needed
            // for the final GetSummary, screenId for the module row, and formKey to tie the legacy
            // row to its wordbook field rows.
            var moduleId = Guid.NewGuid();
            var screenId = Guid.NewGuid();
            var formKey = Guid.NewGuid();
            // A separate SqlConnection is used so that all the statements below can share one
            // SqlTransaction.
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                connection.Open();
                // Serializable isolation together with UPDLOCK,HOLDLOCK on the existence check
                // keeps range locks until commit. Two concurrent creates of the same code
                // therefore cannot both see "free" and both insert.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Looks for the code in both the legacy table and the module table,
                        // matching the two sources SuggestCode reads from.
                        using (var check = Command(connection, transaction, @"
SELECT CASE WHEN EXISTS(
    SELECT 1 FROM dbo.p_systemDlltab WITH (UPDLOCK,HOLDLOCK)
    WHERE DllCoid=@code
) OR EXISTS(
    SELECT 1 FROM dbo.P_BI2_Module WITH (UPDLOCK,HOLDLOCK)
    WHERE DllCoid=@code
) THEN 1 ELSE 0 END;"))
                        {
                            Add(check, "@code", SqlDbType.VarChar, 50).Value = moduleCode;
                            // The conflict exception is caught by the catch below, which rolls
                            // back before rethrowing.
                            if (Convert.ToInt32(check.ExecuteScalar()) != 0)
                                throw new BigScreenConflictException("MODULE_CODE_EXISTS", "BI 模块编码已存在。");
                        }
                        // The legacy row gets empty DllName and SQLDT1, TAGID 0, and 1 for
                        // isReport, refreshDetail and selectLeaf.
                        using (var command = Command(connection, transaction, @"
INSERT dbo.p_systemDlltab
    (DllCoid,DllName,ToolsName,TAGID,[SQL],SQLDT1,formKey,isReport,
     refreshDetail,selectLeaf)
VALUES
    (@code,'',@name,0,@sql,'',@formKey,1,1,1);"))
                        {
                            Add(command, "@code", SqlDbType.VarChar, 50).Value = moduleCode;
                            Add(command, "@name", SqlDbType.VarChar, 50).Value = name;
                            // A null main SQL is stored as an empty string, which Query and
                            // GetSummary then report as HasMainQuery = 0.
                            Add(command, "@sql", SqlDbType.VarChar, 8000).Value = mainSql ?? string.Empty;
                            Add(command, "@formKey", SqlDbType.UniqueIdentifier).Value = formKey;
                            command.ExecuteNonQuery();
                        }
                        // Field rows are numbered from 1 in the order the caller gives them; a
                        // null mainFields is treated as no fields.
                        int order = 1;
                        foreach (var field in mainFields ?? Enumerable.Empty<DatasetField>())
                        {
                            // Each main-query field uses its name as both field name and title, is
                            // not searchable, and has no default value.
                            InsertWorkbookField(connection, transaction, moduleCode, formKey, field.Name, field.Name, order++, false, null, field.Type);
                        }
                        // The screen's identity value, not its Guid, is what
                        // P_BI2_ScreenDraft.ScreenId stores. That matches the sd.ScreenId=s.Id
                        // join in the summary queries.
                        long screenPrimaryId;
                        // SCOPE_IDENTITY returns the identity created by this INSERT in this
                        // batch, unaffected by inserts in other sessions.
                        using (var command = Command(connection, transaction, @"
INSERT dbo.P_BI2_Screen
    (ScreenId,TeamId,Name,Status,CreatedBy,UpdatedBy)
VALUES
    (@screenId,@teamId,@name,0,@userId,@userId);
SELECT CAST(SCOPE_IDENTITY() AS bigint);"))
                        {
                            Add(command, "@screenId", SqlDbType.UniqueIdentifier).Value = screenId;
                            Add(command, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            Add(command, "@name", SqlDbType.NVarChar, 200).Value = name;
                            Add(command, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            screenPrimaryId = Convert.ToInt64(command.ExecuteScalar());
                        }
                        // The first draft starts at Revision 0 with SchemaVersion 2, so a new
                        // module reports Revision 0 either way.
                        using (var command = Command(connection, transaction, @"
INSERT dbo.P_BI2_ScreenDraft
    (ScreenId,Revision,SchemaVersion,DocumentJson,Checksum,UpdatedBy)
VALUES
    (@screen,0,2,@document,@checksum,@userId);"))
                        {
                            Add(command, "@screen", SqlDbType.BigInt).Value = screenPrimaryId;
                            Add(command, "@document", SqlDbType.NVarChar, -1).Value = documentJson;
                            // The checksum parameter is fixed-length binary(32).
                            Add(command, "@checksum", SqlDbType.Binary, 32).Value = checksum;
                            Add(command, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            command.ExecuteNonQuery();
                        }
                        // Status 0 is what Query's 'draft' filter selects; the module links to the
                        // screen by its Guid.
                        using (var command = Command(connection, transaction, @"
INSERT dbo.P_BI2_Module
    (ModuleId,TeamId,DllCoid,ScreenId,ServerId,Status,
     CreatedBy,UpdatedBy,TemplateSourceScope,TemplateSourceId,
     TemplateSourceVersionNo)
VALUES
    (@moduleId,@teamId,@code,@screenId,@serverId,0,
     @userId,@userId,@templateSourceScope,@templateSourceId,
     @templateSourceVersionNo);"))
                        {
                            Add(command, "@moduleId", SqlDbType.UniqueIdentifier).Value = moduleId;
                            Add(command, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            Add(command, "@code", SqlDbType.VarChar, 50).Value = moduleCode;
                            Add(command, "@screenId", SqlDbType.UniqueIdentifier).Value = screenId;
                            Add(command, "@serverId", SqlDbType.Int).Value = serverId;
                            Add(command, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            // Missing template-source values are stored as SQL NULL, which
                            // MapSummary maps back to null.
                            Add(command, "@templateSourceScope", SqlDbType.NVarChar, 16).Value = templateSourceScope ?? (object)DBNull.Value;
                            Add(command, "@templateSourceId", SqlDbType.UniqueIdentifier).Value = templateSourceId ?? (object)DBNull.Value;
                            Add(command, "@templateSourceVersionNo", SqlDbType.Int).Value = templateSourceVersionNo ?? (object)DBNull.Value;
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        // Any failure, including the code conflict, undoes all inserts made so far
                        // before the exception propagates.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            // Runs after the using blocks have closed the write connection, through the helper, so
            // it reads the committed rows.
            return GetSummary(moduleId, actor.TeamId);
        }

        /// <summary>
        /// Replaces the module's main SQL and rebuilds its wordbook field rows from the given
        /// fields and parameters in one transaction. It throws BigScreenNotFoundException when the
        /// module is missing, belongs to another team, or is archived.
        /// </summary>
        public void SaveMainQuery(
            BigScreenActor actor,
            Guid moduleId,
            string sql,
            IEnumerable<BiModuleParameterDto> parameters,
            IEnumerable<DatasetField> fields)
        {
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                connection.Open();
                // Default isolation is used; the UPDLOCK,HOLDLOCK read below serializes concurrent
                // saves on the same module row.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        string code;
                        Guid formKey;
                        // Reads the code and form key that the field rows must carry, and locks
                        // the module row until commit.
                        using (var read = Command(connection, transaction, @"
SELECT m.DllCoid,d.formKey
FROM dbo.P_BI2_Module m WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.p_systemDlltab d ON d.DllCoid=m.DllCoid
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND m.ArchivedAt IS NULL;"))
                        {
                            Add(read, "@moduleId", SqlDbType.UniqueIdentifier).Value = moduleId;
                            Add(read, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            using (var reader = read.ExecuteReader())
                            {
                                if (!reader.Read())
                                    throw new BigScreenNotFoundException("BI 模块不存在或已归档。");
                                code = reader.GetString(0);
                                formKey = reader.GetGuid(1);
                            }
                        }
                        // Deletes all wordbook rows of the code, including those Create inserted,
                        // so the inserts below fully replace the field list rather than add to it.
                        // The module's UpdatedAt is set to the server's UTC time.
                        using (var update = Command(connection, transaction, @"
UPDATE d SET [SQL]=@sql
FROM dbo.p_systemDlltab d
JOIN dbo.P_BI2_Module m ON m.DllCoid=d.DllCoid
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId;
DELETE dbo.p_systemwordbooktab WHERE tab=@code;
UPDATE dbo.P_BI2_Module
   SET UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE ModuleId=@moduleId AND TeamId=@teamId;"))
                        {
                            // A null SQL is stored as an empty string, the same as in Create.
                            Add(update, "@sql", SqlDbType.VarChar, 8000).Value = sql ?? string.Empty;
                            Add(update, "@moduleId", SqlDbType.UniqueIdentifier).Value = moduleId;
                            Add(update, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            Add(update, "@code", SqlDbType.VarChar, 50).Value = code;
                            Add(update, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            update.ExecuteNonQuery();
                        }
                        // Fields and parameters share one running order: 3 fields and 2 parameters
                        // give orders 1 to 3 for the fields and 4 to 5 for the parameters.
                        int order = 1;
                        // fields must not be null; a null sequence throws inside the try, and the
                        // transaction is rolled back.
                        foreach (var field in fields)
                        {
                            InsertWorkbookField(
                                connection,
                                transaction,
                                code,
                                formKey,
                                field.Name,
                                field.Name,
                                order++,
                                false,
                                null,
                                field.Type);
                        }
                        // parameters must not be null either. Parameter rows are marked searchable
                        // and carry the parameter's title, default value and type.
                        foreach (var parameter in parameters)
                        {
                            InsertWorkbookField(
                                connection,
                                transaction,
                                code,
                                formKey,
                                parameter.Name,
                                parameter.Title,
                                order++,
                                true,
                                parameter.DefaultValue,
                                parameter.Type);
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Creates or updates the binding of one screen component to a detail query and a dataset,
        /// replaces its grid fields, and marks the module as updated, all in one transaction. It
        /// returns the binding re-read with its SQL.
        /// </summary>
        public BiModuleComponentBindingDto SaveComponent(
            BigScreenActor actor,
            BindBiModuleComponentCommand command,
            string definitionJson,
            IList<DatasetField> fields,
            DateTime previewedAt)
        {
            Guid bindingId = Guid.Empty;
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // This is the module's bigint primary key, which
                        // P_BI2_ModuleComponent.ModuleId references, not the Guid from the
                        // command.
                        long moduleId;
                        string code;
                        Guid formKey;
                        // Same locked lookup as in SaveMainQuery: a missing or archived module
                        // raises BigScreenNotFoundException, and the row lock serializes saves on
                        // one module.
                        using (var read = Command(connection, transaction, @"
SELECT m.Id,m.DllCoid,d.formKey
FROM dbo.P_BI2_Module m WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.p_systemDlltab d ON d.DllCoid=m.DllCoid
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND m.ArchivedAt IS NULL;"))
                        {
                            Add(read, "@moduleId", SqlDbType.UniqueIdentifier).Value = command.ModuleId;
                            Add(read, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            using (var reader = read.ExecuteReader())
                            {
                                if (!reader.Read())
                                    throw new BigScreenNotFoundException("BI 模块不存在或已归档。");
                                moduleId = reader.GetInt64(0);
                                code = reader.GetString(1);
                                formKey = reader.GetGuid(2);
                            }
                        }

                        // A value of 0 after the lookup means the component has no active binding,
                        // and selects the insert path below.
                        long bindingPrimaryId = 0;
                        int detailId = 0;
                        Guid datasetKey = Guid.Empty;
                        // Finds the active binding for this component under UPDLOCK,HOLDLOCK, so
                        // two concurrent saves of the same component cannot both take the insert
                        // path.
                        using (var lookup = Command(connection, transaction, @"
SELECT Id,ComponentBindingId,DetailId,DatasetId
FROM dbo.P_BI2_ModuleComponent WITH (UPDLOCK,HOLDLOCK)
WHERE ModuleId=@module AND ComponentId=@component
  AND DisabledAt IS NULL;"))
                        {
                            Add(lookup, "@module", SqlDbType.BigInt).Value = moduleId;
                            Add(lookup, "@component", SqlDbType.NVarChar, 128).Value = command.ComponentId;
                            using (var reader = lookup.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    bindingPrimaryId = reader.GetInt64(0);
                                    bindingId = reader.GetGuid(1);
                                    detailId = reader.GetInt32(2);
                                    datasetKey = reader.GetGuid(3);
                                }
                            }
                        }

                        // Without a master relation, all four link columns are written as NULL.
                        object unionModule = DBNull.Value;
                        object unionSource = DBNull.Value;
                        object unionField = DBNull.Value;
                        object unionTarget = DBNull.Value;
                        // With a master relation, the detail row records the module code, the
                        // master component id, the master field and the detail field in
                        // UnionModule, unionCond, unionParentField and unionValue.
                        if (command.MasterRelation != null)
                        {
                            unionModule = code;
                            unionSource = command.MasterRelation.MasterComponentId;
                            unionField = command.MasterRelation.MasterField;
                            unionTarget = command.MasterRelation.DetailField;
                        }
                        if (bindingPrimaryId == 0)
                        {
                            // New binding and dataset Guids are created only here; the update path
                            // keeps the ones read above.
                            bindingId = Guid.NewGuid();
                            datasetKey = Guid.NewGuid();
                            // Gives the new detail row its own form key and the next orderId for
                            // this module's code; existing orders 1, 2 and 5 give 6. The lock hint
                            // keeps concurrent inserts from taking the same number. isVisible
                            // starts at 0, and RemoveComponent sets it to 1 on a soft removal.
                            using (var detailCommand = Command(connection, transaction, @"
DECLARE @detailFormKey uniqueidentifier=NEWID();
DECLARE @nextOrder int=(
    SELECT ISNULL(MAX(orderId),0)+1
    FROM dbo.p_systemDlltabDetail WITH (UPDLOCK,HOLDLOCK)
    WHERE tab=@code
);
INSERT dbo.p_systemDlltabDetail
    (tab,tabKey,detailName,detailSQL,detailType,isVisible,formKey,
     orderId,UnionModule,unionValue,autoRefresh,library,
     unionParentField,unionCond)
VALUES
    (@code,@tabKey,@name,@sql,0,0,@detailFormKey,@nextOrder,
     @unionModule,@detailField,1,@library,@masterField,@masterComponent);
SELECT CAST(SCOPE_IDENTITY() AS int);"))
                            {
                                Add(detailCommand, "@code", SqlDbType.VarChar, 20).Value = code;
                                // tabKey is the module's form key, which links the detail row to
                                // the legacy module row.
                                Add(detailCommand, "@tabKey", SqlDbType.UniqueIdentifier).Value = formKey;
                                Add(detailCommand, "@name", SqlDbType.VarChar, 30).Value = command.Name;
                                Add(detailCommand, "@sql", SqlDbType.VarChar, 8000).Value = command.QuerySql;
                                Add(detailCommand, "@unionModule", SqlDbType.VarChar, 20).Value = unionModule;
                                Add(detailCommand, "@detailField", SqlDbType.VarChar, 200).Value = unionTarget;
                                Add(detailCommand, "@library", SqlDbType.VarChar, 100).Value = command.ComponentLibrary;
                                Add(detailCommand, "@masterField", SqlDbType.VarChar, 50).Value = unionField;
                                Add(detailCommand, "@masterComponent", SqlDbType.VarChar, 2000).Value = unionSource;
                                detailId = Convert.ToInt32(detailCommand.ExecuteScalar());
                            }
                            long datasetPrimaryId;
                            // The dataset has no data source, type SQL, and a name built from the
                            // module code and component id, for example
                            // "__BI2_MODULE__:BI2_7_0003:chart1".
                            using (var datasetCommand = Command(connection, transaction, @"
INSERT dbo.P_BI2_Dataset
    (DatasetId,TeamId,DataSourceId,Name,DatasetType,
     DraftDefinitionJson,CreatedBy,UpdatedBy)
VALUES
    (@datasetId,@teamId,NULL,@datasetName,N'SQL',
     @definition,@userId,@userId);
SELECT CAST(SCOPE_IDENTITY() AS bigint);"))
                            {
                                Add(datasetCommand, "@datasetId", SqlDbType.UniqueIdentifier).Value = datasetKey;
                                Add(datasetCommand, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                                Add(datasetCommand, "@datasetName", SqlDbType.NVarChar, 200).Value =
                                    "__BI2_MODULE__:" + code + ":" + command.ComponentId;
                                Add(datasetCommand, "@definition", SqlDbType.NVarChar, -1).Value = definitionJson;
                                Add(datasetCommand, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                                datasetPrimaryId = Convert.ToInt64(datasetCommand.ExecuteScalar());
                            }
                            // A new binding starts with BindingState 0, RequiresPreview 0 and
                            // LastPreviewedAt set to the given preview time, so it is not counted
                            // as pending preview.
                            using (var insert = Command(connection, transaction, @"
INSERT dbo.P_BI2_ModuleComponent
    (ComponentBindingId,ModuleId,ComponentId,ComponentLibrary,
     DetailId,DatasetId,BindingState,RequiresPreview,LastPreviewedAt,
     CreatedBy,UpdatedBy)
VALUES
    (@bindingId,@module,@component,@library,@detailId,@datasetId,
     0,0,@previewedAt,@userId,@userId);
SELECT CAST(SCOPE_IDENTITY() AS bigint);"))
                            {
                                Add(insert, "@bindingId", SqlDbType.UniqueIdentifier).Value = bindingId;
                                Add(insert, "@module", SqlDbType.BigInt).Value = moduleId;
                                Add(insert, "@component", SqlDbType.NVarChar, 128).Value = command.ComponentId;
                                Add(insert, "@library", SqlDbType.NVarChar, 160).Value = command.ComponentLibrary;
                                Add(insert, "@detailId", SqlDbType.Int).Value = detailId;
                                Add(insert, "@datasetId", SqlDbType.UniqueIdentifier).Value = datasetKey;
                                Add(insert, "@previewedAt", SqlDbType.DateTime2).Value = previewedAt;
                                Add(insert, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                                bindingPrimaryId = Convert.ToInt64(insert.ExecuteScalar());
                            }
                        }
                        else
                        {
                            // The update path rewrites the existing detail row only where its tab
                            // is still this module's code. It raises the dataset's DraftRevision
                            // by one, but only while the dataset is not archived. It resets the
                            // binding to state 0 with no pending preview.
                            using (var update = Command(connection, transaction, @"
UPDATE dbo.p_systemDlltabDetail
   SET detailName=@name,detailSQL=@sql,UnionModule=@unionModule,
       unionValue=@detailField,autoRefresh=1,library=@library,
       unionParentField=@masterField,unionCond=@masterComponent,
       isVisible=0
 WHERE id=@detailId AND tab=@code;
UPDATE dbo.P_BI2_Dataset
   SET DraftRevision=DraftRevision+1,DraftDefinitionJson=@definition,
       UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE DatasetId=@datasetId AND TeamId=@teamId AND ArchivedAt IS NULL;
UPDATE dbo.P_BI2_ModuleComponent
   SET ComponentLibrary=@componentLibrary,BindingState=0,
       RequiresPreview=0,LastPreviewedAt=@previewedAt,
       UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE Id=@binding;"))
                            {
                                Add(update, "@name", SqlDbType.VarChar, 30).Value = command.Name;
                                Add(update, "@sql", SqlDbType.VarChar, 8000).Value = command.QuerySql;
                                Add(update, "@unionModule", SqlDbType.VarChar, 20).Value = unionModule;
                                Add(update, "@detailField", SqlDbType.VarChar, 200).Value = unionTarget;
                                Add(update, "@library", SqlDbType.VarChar, 100).Value = command.ComponentLibrary;
                                Add(update, "@masterField", SqlDbType.VarChar, 50).Value = unionField;
                                Add(update, "@masterComponent", SqlDbType.VarChar, 2000).Value = unionSource;
                                Add(update, "@detailId", SqlDbType.Int).Value = detailId;
                                Add(update, "@code", SqlDbType.VarChar, 20).Value = code;
                                Add(update, "@definition", SqlDbType.NVarChar, -1).Value = definitionJson;
                                Add(update, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                                Add(update, "@datasetId", SqlDbType.UniqueIdentifier).Value = datasetKey;
                                Add(update, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                                Add(update, "@componentLibrary", SqlDbType.NVarChar, 160).Value = command.ComponentLibrary;
                                Add(update, "@previewedAt", SqlDbType.DateTime2).Value = previewedAt;
                                Add(update, "@binding", SqlDbType.BigInt).Value = bindingPrimaryId;
                                update.ExecuteNonQuery();
                            }
                        }

                        // Both paths end with the grid field rows of the detail replaced by the
                        // given fields.
                        ReplaceDetailFields(connection, transaction, detailId, fields);
                        // Sets the module's UpdatedBy and UpdatedAt, which decide its place in
                        // Query's ordering.
                        using (var touch = Command(connection, transaction, @"
UPDATE dbo.P_BI2_Module
   SET UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE Id=@module;"))
                        {
                            Add(touch, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            Add(touch, "@module", SqlDbType.BigInt).Value = moduleId;
                            touch.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            // Re-reads after commit by component id; this returns null if the binding is no longer
            // active.
            return GetComponent(command.ModuleId, actor.TeamId, command.ComponentId, true);
        }

        /// <summary>
        /// True only when an active binding exists for the component in a module of this team. The
        /// module's archive state is not checked.
        /// </summary>
        public bool HasActiveComponent(Guid moduleId, string teamId, string componentId)
        {
            return Convert.ToInt32(_db.ExecuteScalar(@"
SELECT CASE WHEN EXISTS(
    SELECT 1
    FROM dbo.P_BI2_ModuleComponent c
    JOIN dbo.P_BI2_Module m ON m.Id=c.ModuleId
    WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
      AND c.ComponentId=@componentId AND c.DisabledAt IS NULL
) THEN 1 ELSE 0 END;",
                Parameters(
                    Parameter("@moduleId", moduleId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@componentId", componentId, DbType.String)))) == 1;
        }

        /// <summary>
        /// Duplicates an active component binding onto another component id in a single T-SQL
        /// batch, together with its detail row, dataset and grid rows. It raises
        /// COMPONENT_COPY_CONFLICT when the source is missing or the target is already bound.
        /// </summary>
        public BiModuleComponentBindingDto CopyComponent(
            BigScreenActor actor,
            CopyBiModuleComponentCommand command)
        {
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // The batch looks up the module row and the source binding under locks. If
                        // the module is missing, archived or of another team, @module stays NULL,
                        // no source is found, and the batch returns a NULL BindingId before any
                        // insert. The copied detail and dataset get a suffix on their names, cut
                        // to 30 and 200 characters, new keys, orderId max+1 and DraftRevision 0.
                        // The new binding has RequiresPreview 1, so it counts in
                        // PendingPreviewCount until SaveComponent clears the flag.
                        using (var copy = Command(connection, transaction, @"
DECLARE @module bigint,@sourceBinding bigint,@sourceDetail int,
        @sourceDataset bigint,@sourceDatasetId uniqueidentifier,
        @newDetail int,@newDatasetId uniqueidentifier=NEWID(),
        @newDataset bigint,@newBindingId uniqueidentifier=NEWID(),
        @code varchar(20),@library nvarchar(160);
SELECT @module=m.Id,@code=m.DllCoid
FROM dbo.P_BI2_Module m WITH (UPDLOCK,HOLDLOCK)
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND m.ArchivedAt IS NULL;
SELECT @sourceBinding=c.Id,@sourceDetail=c.DetailId,
       @sourceDataset=d.Id,@sourceDatasetId=d.DatasetId,
       @library=c.ComponentLibrary
FROM dbo.P_BI2_ModuleComponent c WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_Dataset d ON d.DatasetId=c.DatasetId
WHERE c.ModuleId=@module AND c.ComponentId=@source
  AND c.DisabledAt IS NULL;
IF @sourceBinding IS NULL OR EXISTS(
    SELECT 1 FROM dbo.P_BI2_ModuleComponent
    WHERE ModuleId=@module AND ComponentId=@target
      AND DisabledAt IS NULL)
BEGIN
    SELECT CAST(NULL AS uniqueidentifier) BindingId;
    RETURN;
END;
INSERT dbo.p_systemDlltabDetail
    (tab,tabKey,detailName,detailSQL,detailType,isVisible,formKey,
     orderId,UnionModule,unionValue,autoRefresh,library,
     unionParentField,unionCond)
SELECT tab,tabKey,LEFT(ISNULL(detailName,'')+N' 副本',30),
       detailSQL,detailType,0,NEWID(),
       (SELECT ISNULL(MAX(orderId),0)+1
        FROM dbo.p_systemDlltabDetail WHERE tab=@code),
       UnionModule,unionValue,autoRefresh,library,
       unionParentField,unionCond
FROM dbo.p_systemDlltabDetail WHERE id=@sourceDetail;
SET @newDetail=SCOPE_IDENTITY();
INSERT dbo.P_BI2_Dataset
    (DatasetId,TeamId,DataSourceId,Name,DatasetType,DraftRevision,
     DraftDefinitionJson,CreatedBy,UpdatedBy)
SELECT @newDatasetId,TeamId,DataSourceId,LEFT(Name+N' 副本',200),
       DatasetType,0,DraftDefinitionJson,@userId,@userId
FROM dbo.P_BI2_Dataset WHERE Id=@sourceDataset;
SET @newDataset=SCOPE_IDENTITY();
INSERT dbo.P_BI2_ModuleComponent
    (ComponentBindingId,ModuleId,ComponentId,ComponentLibrary,DetailId,
     DatasetId,BindingState,RequiresPreview,CreatedBy,UpdatedBy)
VALUES
    (@newBindingId,@module,@target,@library,@newDetail,@newDatasetId,
     0,1,@userId,@userId);
INSERT dbo.p_systemDlltabDetailGrid
    (detailId,fieldName,sysName,userName,width,orderid,isVisible,
     detailKey,TM_tagID)
SELECT @newDetail,fieldName,sysName,userName,width,orderid,isVisible,
       NEWID(),TM_tagID
FROM dbo.p_systemDlltabDetailGrid
WHERE detailId=@sourceDetail;
UPDATE dbo.P_BI2_Module
   SET UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE Id=@module;
SELECT @newBindingId BindingId;"))
                        {
                            Add(copy, "@moduleId", SqlDbType.UniqueIdentifier).Value = command.ModuleId;
                            Add(copy, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            Add(copy, "@source", SqlDbType.NVarChar, 128).Value = command.SourceComponentId;
                            Add(copy, "@target", SqlDbType.NVarChar, 128).Value = command.TargetComponentId;
                            Add(copy, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            // The batch's last SELECT holds the new binding Guid; NULL signals the
                            // early RETURN, which happens before any insert.
                            object value = copy.ExecuteScalar();
                            if (value == null || value == DBNull.Value)
                                throw new BigScreenConflictException(
                                    "COMPONENT_COPY_CONFLICT",
                                    "源控件不存在或目标控件已绑定。");
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            // Re-reads the new binding by its target component id, with SQL included.
            return GetComponent(command.ModuleId, actor.TeamId, command.TargetComponentId, true);
        }

        /// <summary>
        /// Removes one active component binding. If query snapshots reference the binding, it is
        /// only disabled; otherwise its rows are deleted outright.
        /// </summary>
        public BiModuleComponentRemovalDto RemoveComponent(
            BigScreenActor actor,
            RemoveBiModuleComponentCommand command)
        {
            using (var connection = new SqlConnection(_db.ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        long bindingId;
                        int detailId;
                        long datasetId;
                        bool published;
                        // Reads the binding, its detail and dataset ids, and whether any row in
                        // P_BI2_ModuleQuerySnapshot references the binding, locking the binding
                        // row until commit.
                        using (var read = Command(connection, transaction, @"
SELECT c.Id,c.DetailId,d.Id,
       CASE WHEN EXISTS(
           SELECT 1 FROM dbo.P_BI2_ModuleQuerySnapshot q
           WHERE q.ComponentBindingId=c.Id
       ) THEN 1 ELSE 0 END Published
FROM dbo.P_BI2_ModuleComponent c WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_Module m ON m.Id=c.ModuleId
JOIN dbo.P_BI2_Dataset d ON d.DatasetId=c.DatasetId
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND c.ComponentId=@component AND c.DisabledAt IS NULL;"))
                        {
                            Add(read, "@moduleId", SqlDbType.UniqueIdentifier).Value = command.ModuleId;
                            Add(read, "@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                            Add(read, "@component", SqlDbType.NVarChar, 128).Value = command.ComponentId;
                            using (var reader = read.ExecuteReader())
                            {
                                // A component with no active binding, or one in another team's
                                // module, raises BigScreenNotFoundException.
                                if (!reader.Read())
                                    throw new BigScreenNotFoundException("控件尚未绑定或已停用。");
                                bindingId = reader.GetInt64(0);
                                detailId = reader.GetInt32(1);
                                datasetId = reader.GetInt64(2);
                                published = reader.GetInt32(3) == 1;
                            }
                        }

                        // When published, the binding is set to state 2 with DisabledAt, the
                        // detail row to isVisible 1, and the dataset to ArchivedAt, so snapshot
                        // rows still find them. Otherwise the grid rows and the binding, which
                        // reference the detail and dataset, are deleted before the detail and
                        // dataset themselves.
                        string sql = published
                            ? @"
UPDATE dbo.P_BI2_ModuleComponent
   SET BindingState=2,DisabledAt=SYSUTCDATETIME(),
       UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE Id=@binding;
UPDATE dbo.p_systemDlltabDetail SET isVisible=1 WHERE id=@detail;
UPDATE dbo.P_BI2_Dataset
   SET ArchivedAt=SYSUTCDATETIME(),UpdatedBy=@userId,
       UpdatedAt=SYSUTCDATETIME()
 WHERE Id=@dataset;"
                            : @"
DELETE dbo.p_systemDlltabDetailGrid WHERE detailId=@detail;
DELETE dbo.P_BI2_ModuleComponent WHERE Id=@binding;
DELETE dbo.p_systemDlltabDetail WHERE id=@detail;
DELETE dbo.P_BI2_Dataset WHERE Id=@dataset;";
                        using (var write = Command(connection, transaction, sql))
                        {
                            // Both scripts receive the same four parameters; the delete script
                            // does not use @userId.
                            Add(write, "@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                            Add(write, "@binding", SqlDbType.BigInt).Value = bindingId;
                            Add(write, "@detail", SqlDbType.Int).Value = detailId;
                            Add(write, "@dataset", SqlDbType.BigInt).Value = datasetId;
                            write.ExecuteNonQuery();
                        }
                        transaction.Commit();
                        // The two flags are always opposites: exactly one of them is true.
                        return new BiModuleComponentRemovalDto
                        {
                            PhysicallyDeleted = !published,
                            Disabled = published
                        };
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Reads one active binding with the same columns as GetEditor's component list; it returns
        /// null when none matches.
        /// </summary>
        private BiModuleComponentBindingDto GetComponent(
            Guid moduleId,
            string teamId,
            string componentId,
            bool includeSql)
        {
            var table = _db.ExecuteDataTable(@"
SELECT c.ComponentBindingId,c.ComponentId,c.ComponentLibrary,c.DetailId,
       c.DatasetId,c.BindingState,c.RequiresPreview,c.LastPreviewedAt,
       c.DisabledAt,d.DraftRevision,d.DraftDefinitionJson,
       ld.detailName,ld.detailSQL
FROM dbo.P_BI2_ModuleComponent c
JOIN dbo.P_BI2_Module m ON m.Id=c.ModuleId
JOIN dbo.P_BI2_Dataset d ON d.DatasetId=c.DatasetId
JOIN dbo.p_systemDlltabDetail ld ON ld.id=c.DetailId
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND c.ComponentId=@componentId AND c.DisabledAt IS NULL;",
                Parameters(
                    Parameter("@moduleId", moduleId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@componentId", componentId, DbType.String)));
            return table.Rows.Count == 0 ? null : MapComponent(table.Rows[0], includeSql);
        }

        /// <summary>
        /// Replaces all grid rows of a detail with one row per field, inside the caller's
        /// transaction.
        /// </summary>
        private static void ReplaceDetailFields(
            SqlConnection connection,
            SqlTransaction transaction,
            int detailId,
            IEnumerable<DatasetField> fields)
        {
            // Deleting first makes the result depend only on the given fields, not on earlier
            // saves.
            using (var delete = Command(connection, transaction,
                "DELETE dbo.p_systemDlltabDetailGrid WHERE detailId=@detail;"))
            {
                Add(delete, "@detail", SqlDbType.Int).Value = detailId;
                delete.ExecuteNonQuery();
            }
            // Orders start at 1 in the caller's field order; fields must not be null.
            int order = 1;
            foreach (var field in fields)
            {
                // Each row uses the field name as both sysName and userName, width 120, isVisible
                // 0 and TM_tagID 0, and gets a fresh detailKey.
                using (var insert = Command(connection, transaction, @"
INSERT dbo.p_systemDlltabDetailGrid
    (detailId,fieldName,sysName,userName,width,orderid,isVisible,
     detailKey,TM_tagID)
VALUES
    (@detail,@field,@name,@name,120,@order,0,NEWID(),0);"))
                {
                    Add(insert, "@detail", SqlDbType.Int).Value = detailId;
                    Add(insert, "@field", SqlDbType.VarChar, 30).Value = field.Name;
                    Add(insert, "@name", SqlDbType.VarChar, 50).Value = field.Name;
                    Add(insert, "@order", SqlDbType.Int).Value = order++;
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one wordbook row for a module's field or parameter, inside the caller's
        /// transaction.
        /// </summary>
        private static void InsertWorkbookField(
            SqlConnection connection,
            SqlTransaction transaction,
            string code,
            Guid formKey,
            string name,
            string title,
            int order,
            bool search,
            object defaultValue,
            string dataType)
        {
            using (var insert = Command(connection, transaction, @"
INSERT dbo.p_systemwordbooktab
    (tab,orderid,fieldname,sysname,username1,vislble,tagid,ifSearch,
     addVisible,formKey,defaultdate,DataFormat)
VALUES
    (@tab,@order,@field,@title,@title,0,0,@search,0,@formKey,
     @defaultValue,@dataType);"))
            {
                Add(insert, "@tab", SqlDbType.VarChar, 50).Value = code;
                // The order is sent as a decimal parameter even though it is computed as an int.
                Add(insert, "@order", SqlDbType.Decimal).Value = order;
                Add(insert, "@field", SqlDbType.VarChar, 200).Value = name;
                Add(insert, "@title", SqlDbType.VarChar, 200).Value = title;
                Add(insert, "@search", SqlDbType.Int).Value = search ? 1 : 0;
                // The form key is stored as its string text, not as a uniqueidentifier.
                Add(insert, "@formKey", SqlDbType.VarChar, 50).Value = formKey.ToString();
                // A null default is stored as SQL NULL, while a null data type below is stored as
                // an empty string.
                Add(insert, "@defaultValue", SqlDbType.VarChar, 2000).Value = defaultValue ?? (object)DBNull.Value;
                Add(insert, "@dataType", SqlDbType.VarChar, 50).Value = dataType ?? string.Empty;
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a row of the summary projection. The Guid columns are cast directly and must be
        /// non-null. Nullable columns go through DBNull checks, NullableInt or NullableDate.
        /// </summary>
        private static BiModuleSummaryDto MapSummary(DataRow row)
        {
            return new BiModuleSummaryDto
            {
                ModuleId = (Guid)row["ModuleId"],
                Name = Convert.ToString(row["Name"]),
                ModuleCode = Convert.ToString(row["ModuleCode"]),
                ScreenId = (Guid)row["ScreenId"],
                ThumbnailAssetId = row["ThumbnailAssetId"] is DBNull ? null : (Guid?)row["ThumbnailAssetId"],
                Revision = Convert.ToInt64(row["Revision"]),
                ServerId = Convert.ToInt32(row["ServerId"]),
                MenuId = NullableInt(row["MenuId"]),
                Status = (BiModuleStatus)Convert.ToByte(row["Status"]),
                PublishedVersionNo = NullableInt(row["PublishedVersionNo"]),
                HasMainQuery = Convert.ToBoolean(row["HasMainQuery"]),
                BoundComponentCount = Convert.ToInt32(row["BoundComponentCount"]),
                PendingPreviewCount = Convert.ToInt32(row["PendingPreviewCount"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                TemplateSourceScope = row["TemplateSourceScope"] is DBNull ? null : Convert.ToString(row["TemplateSourceScope"]),
                TemplateSourceId = row["TemplateSourceId"] is DBNull ? null : (Guid?)row["TemplateSourceId"],
                TemplateSourceVersionNo = NullableInt(row["TemplateSourceVersionNo"])
            };
        }

        /// <summary>
        /// Maps a row of the component projection. Refresh seconds, parameters, field roles and the
        /// master relation come from the dataset's draft definition JSON rather than from columns.
        /// </summary>
        private static BiModuleComponentBindingDto MapComponent(DataRow row, bool includeSql)
        {
            JObject definition;
            try
            {
                // Convert.ToString turns a DBNull column into an empty string, which JObject.Parse
                // rejects. The catch below therefore turns a NULL definition, as well as malformed
                // JSON, into an empty object.
                definition = JObject.Parse(Convert.ToString(row["DraftDefinitionJson"]) ?? "{}");
            }
            catch
            {
                definition = new JObject();
            }
            // Only the parse is guarded: a present but malformed "parameters" or "fieldRoles"
            // value still throws from ToObject.
            return new BiModuleComponentBindingDto
            {
                ComponentBindingId = (Guid)row["ComponentBindingId"],
                ComponentId = Convert.ToString(row["ComponentId"]),
                ComponentLibrary = Convert.ToString(row["ComponentLibrary"]),
                Name = Convert.ToString(row["detailName"]),
                DetailId = Convert.ToInt32(row["DetailId"]),
                DatasetId = (Guid)row["DatasetId"],
                BindingState = Convert.ToByte(row["BindingState"]),
                RequiresPreview = Convert.ToBoolean(row["RequiresPreview"]),
                LastPreviewedAt = NullableDate(row["LastPreviewedAt"]),
                DisabledAt = NullableDate(row["DisabledAt"]),
                DatasetRevision = Convert.ToInt64(row["DraftRevision"]),
                RefreshSeconds = (int?)definition["refreshSeconds"] ?? 60,
                QuerySql = includeSql ? Convert.ToString(row["detailSQL"]) : null,
                Parameters = definition["parameters"] == null
                    ? new List<BiModuleParameterDto>()
                    : definition["parameters"].ToObject<List<BiModuleParameterDto>>(),
                FieldRoles = definition["fieldRoles"] == null
                    ? new List<BiModuleFieldRoleDto>()
                    : definition["fieldRoles"].ToObject<List<BiModuleFieldRoleDto>>(),
                OutputFields = new List<DatasetField>(),
                MasterRelation = definition["masterRelation"] != null && definition["masterRelation"].Type != JTokenType.Null ? definition["masterRelation"].ToObject<BiModuleMasterRelationDto>() : null
            };
        }

        /// <summary>
        /// Binds each command to the caller's connection and transaction with a 30-second timeout.
        /// </summary>
        private static SqlCommand Command(SqlConnection connection, SqlTransaction transaction, string text)
        {
            return new SqlCommand(text, connection, transaction) { CommandTimeout = 30 };
        }

        /// <summary>
        /// A size of 0 means no size is set; callers pass -1 for NVarChar parameters of unlimited
        /// length.
        /// </summary>
        private static SqlParameter Add(SqlCommand command, string name, SqlDbType type, int size = 0)
        {
            return size == 0 ? command.Parameters.Add(name, type) : command.Parameters.Add(name, type, size);
        }

        /// <summary>
        /// Converts a null value to DBNull so the helper always receives a database value.
        /// </summary>
        private DbParameter Parameter(string name, object value, DbType type)
        {
            return _db.GetParameter(name, value ?? DBNull.Value, type);
        }

        /// <summary>
        /// Lets the helper-based calls pass their parameters as one array.
        /// </summary>
        private static DbParameter[] Parameters(params DbParameter[] parameters) { return parameters; }

        /// <summary>
        /// Null and DBNull both map to null; anything else goes through Convert.ToInt32.
        /// </summary>
        private static int? NullableInt(object value)
        {
            return value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
        }

        /// <summary>
        /// Same rule as NullableInt, for date columns such as LastPreviewedAt and DisabledAt.
        /// </summary>
        private static DateTime? NullableDate(object value)
        {
            return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
        }
    }
}
