/*
 * Stores and reads big-screen dashboards in SQL Server: the screen row, its single editable draft,
 * the edit lease, the published version history and the migration backups. Each public method
 * sends one SQL batch through the shared database operator and maps the returned rows to contract
 * DTOs with the private Map helpers. Writes that touch several tables run in one transaction, lock
 * the screen row with UPDLOCK,HOLDLOCK, and return a NULL key column when a precondition fails,
 * which the C# side turns into a null result. Screens are found by their public Guid ScreenId
 * together with TeamId, while child tables link to the screen's internal bigint Id. Draft writes
 * use optimistic concurrency on Revision and can also require a live edit lease.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Contracts;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// Stateless apart from the injected operator, so one instance can serve many calls. Screen
    /// Status values used below are 0 for draft, 1 for published and 2 for archived.
    /// </summary>
    public sealed class BigScreenRepository
    {
        /// <summary>
        /// Database operator that runs every query, builds every parameter and owns the connection
        /// handling.
        /// </summary>
        private readonly AdsOperater _db;

        /// <summary>
        /// Fails fast on a null operator so later calls can't fail with a NullReferenceException.
        /// </summary>
        public BigScreenRepository(AdsOperater db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Returns the team's unarchived screens, newest update first, with no paging. Screens that
        /// have a row in P_BI2_Module are excluded.
        /// </summary>
        public IList<ScreenSummaryDto> ListScreens(string teamId)
        {
            // The draft join uses the internal s.Id while the module check uses the Guid
            // s.ScreenId. ISNULL turns a missing draft into revision 0.
            var table = _db.ExecuteDataTable(@"
SELECT s.ScreenId, s.Name, s.Status, s.PublishedVersionNo,
       a.AssetId ThumbnailAssetId,
       ISNULL(d.Revision, 0) Revision, s.CreatedAt, s.UpdatedAt, s.UpdatedBy,
       s.ArchivedAt
FROM dbo.P_BI2_Screen s
LEFT JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
WHERE s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)
ORDER BY s.UpdatedAt DESC;",
                Parameter("@teamId", teamId, DbType.String));
            var result = new List<ScreenSummaryDto>();
            foreach (DataRow row in table.Rows)
            {
                result.Add(MapSummary(row));
            }
            return result;
        }

        /// <summary>
        /// Returns one page of the team's screens plus the unpaged total, filtered by name search
        /// and state. Page is 1-based: Page 3 with PageSize 20 gives offset 40, and Page 1 gives
        /// offset 0.
        /// </summary>
        public ScreenQueryResultDto QueryScreens(
            string teamId,
            QueryScreensCommand command)
        {
            // Column and direction names can't be SQL parameters, so only these fixed strings are
            // concatenated into ORDER BY. Any SortBy other than "name" sorts by UpdatedAt, and any
            // direction other than "asc" sorts descending.
            var sortColumn = command.SortBy == "name"
                ? "s.Name" : "s.UpdatedAt";
            var sortDirection = command.SortDirection == "asc"
                ? "ASC" : "DESC";
            // An empty Search skips the name filter. A null Search becomes NULL, so @search='' is
            // not true; the pattern then becomes "%%", which still matches every non-null name. %
            // and _ typed into the search act as LIKE wildcards. A State outside all, draft,
            // published and archived matches no row. The extra s.Id DESC breaks ties between equal
            // sort values so rows keep a fixed order across pages.
            var sql = @"
SELECT s.ScreenId, s.Name, s.Status, s.PublishedVersionNo,
       a.AssetId ThumbnailAssetId,
       ISNULL(d.Revision, 0) Revision, s.CreatedAt, s.UpdatedAt, s.UpdatedBy,
       s.ArchivedAt 
FROM dbo.P_BI2_Screen s
LEFT JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
WHERE s.TeamId=@teamId
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)
  AND (@search='' OR s.Name LIKE @searchPattern)
  AND (
      (@state='all' AND s.ArchivedAt IS NULL)
      OR (@state='draft' AND s.ArchivedAt IS NULL AND s.Status=0)
      OR (@state='published' AND s.ArchivedAt IS NULL AND s.Status=1)
      OR (@state='archived' AND s.ArchivedAt IS NOT NULL)
  )
ORDER BY " + sortColumn + " " + sortDirection + @", s.Id DESC
OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY;";
            // The offset is computed in C# from the 1-based page number. The same four filter
            // values are passed again to the count query below.
            var parameters = Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@search", command.Search, DbType.String),
                Parameter("@searchPattern", "%" + command.Search + "%", DbType.String),
                Parameter("@state", command.State, DbType.String),
                Parameter("@offset", (command.Page - 1) * command.PageSize, DbType.Int32),
                Parameter("@pageSize", command.PageSize, DbType.Int32));
            var table = _db.ExecuteDataTable(sql, parameters);
            var list = new List<ScreenSummaryDto>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(MapSummary(row));
            }

            // Repeats the page query's FROM and WHERE without ORDER BY or OFFSET. If one of the
            // two changes and the other doesn't, Total will disagree with the pages.
            var countSql = @"SELECT COUNT(1) 
FROM dbo.P_BI2_Screen s
LEFT JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
WHERE s.TeamId=@teamId
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)
  AND (@search='' OR s.Name LIKE @searchPattern)
  AND (
      (@state='all' AND s.ArchivedAt IS NULL)
      OR (@state='draft' AND s.ArchivedAt IS NULL AND s.Status=0)
      OR (@state='published' AND s.ArchivedAt IS NULL AND s.Status=1)
      OR (@state='archived' AND s.ArchivedAt IS NOT NULL)
  );";
            // The count runs as a separate statement, so a screen written between the two calls
            // can make Total differ by that row from what the pages show.
            var total = Convert.ToInt32(_db.ExecuteScalar(countSql,
                Parameters(
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@search", command.Search, DbType.String),
                    Parameter("@searchPattern", "%" + command.Search + "%", DbType.String),
                    Parameter("@state", command.State, DbType.String))));

            return new ScreenQueryResultDto
            {
                Items = list,
                Total = total,
                Page = command.Page,
                PageSize = command.PageSize
            };
        }

        /// <summary>
        /// Lists screens and templates together in one paged catalog, using the same command shape
        /// as QueryScreens. Each row's ItemType says which kind it is.
        /// </summary>
        public ProjectCatalogQueryResultDto QueryProjectCatalog(
            string teamId,
            QueryScreensCommand command)
        {
            // Sorting uses the derived catalog columns, so screens and templates interleave by
            // name or update time.
            var sortColumn = command.SortBy == "name"
                ? "catalog.Name" : "catalog.UpdatedAt";
            var sortDirection = command.SortDirection == "asc"
                ? "ASC" : "DESC";
            // The UNION ALL branches must have matching column types, so the missing columns are
            // cast NULLs and the template's fixed Status 1 and Revision 0 are cast literals.
            // Templates come from the team's own TEAM rows plus the BUILTIN rows that have no
            // TeamId, and archived templates are dropped inside the subquery. In the state filter,
            // draft and archived match only screens, while published matches every template plus
            // screens with Status 1. SortId carries each source table's Id as the tiebreaker.
            var sql = @"
SELECT catalog.ItemType,catalog.ScreenId,catalog.TemplateId,catalog.Name,
       catalog.SourceType,catalog.Status,catalog.PublishedVersionNo,
       catalog.CurrentVersionNo,catalog.ThumbnailAssetId,catalog.Revision,
       catalog.CreatedAt,catalog.UpdatedAt,catalog.UpdatedBy,catalog.ArchivedAt 
FROM
(
    SELECT CAST(N'SCREEN' AS nvarchar(16)) ItemType,
           s.ScreenId,CAST(NULL AS uniqueidentifier) TemplateId,
           s.Name,CAST(NULL AS nvarchar(16)) SourceType,s.Status,
           s.PublishedVersionNo,CAST(NULL AS int) CurrentVersionNo,
           a.AssetId ThumbnailAssetId,ISNULL(d.Revision,0) Revision,
           s.CreatedAt,s.UpdatedAt,s.UpdatedBy,s.ArchivedAt,s.Id SortId
    FROM dbo.P_BI2_Screen s
    LEFT JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
    LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
    WHERE s.TeamId=@teamId
      AND NOT EXISTS(
          SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)

    UNION ALL

    SELECT CAST(N'TEMPLATE' AS nvarchar(16)) ItemType,
           CAST(NULL AS uniqueidentifier) ScreenId,t.TemplateId,
           t.Name,t.SourceType,CAST(1 AS tinyint) Status,
           CAST(NULL AS int) PublishedVersionNo,t.CurrentVersionNo,
           a.AssetId ThumbnailAssetId,CAST(0 AS bigint) Revision,
           t.CreatedAt,t.UpdatedAt,t.UpdatedBy,
           CAST(NULL AS datetime2(3)) ArchivedAt,t.Id SortId
    FROM dbo.P_BI2_Template t
    LEFT JOIN dbo.P_BI2_Asset a ON a.Id=t.ThumbnailAssetId
    WHERE ((t.TeamId=@teamId AND t.SourceType='TEAM')
        OR (t.TeamId IS NULL AND t.SourceType='BUILTIN'))
      AND t.ArchivedAt IS NULL
) catalog
WHERE (@search='' OR catalog.Name LIKE @searchPattern)
  AND (
      (@state='all' AND catalog.ArchivedAt IS NULL)
      OR (@state='draft' AND catalog.ItemType='SCREEN'
          AND catalog.ArchivedAt IS NULL AND catalog.Status=0)
      OR (@state='published' AND catalog.ArchivedAt IS NULL
          AND (catalog.ItemType='TEMPLATE' OR catalog.Status=1))
      OR (@state='archived' AND catalog.ItemType='SCREEN'
          AND catalog.ArchivedAt IS NOT NULL)
  )
ORDER BY " + sortColumn + " " + sortDirection + @",catalog.SortId DESC
OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY;";
            // Same parameter set and offset arithmetic as QueryScreens.
            var parameters = Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@search", command.Search, DbType.String),
                Parameter("@searchPattern",
                    "%" + command.Search + "%", DbType.String),
                Parameter("@state", command.State, DbType.String),
                Parameter("@offset",
                    (command.Page - 1) * command.PageSize, DbType.Int32),
                Parameter("@pageSize", command.PageSize, DbType.Int32));
            var table = _db.ExecuteDataTable(sql, parameters);
            var items = new List<ProjectCatalogItemDto>();
            foreach (DataRow row in table.Rows)
            {
                items.Add(MapProjectCatalogItem(row));
            }

            // Copy of the page query's catalog subquery and filter; keep the two in step, as in
            // QueryScreens.
            const string countSql = @"SELECT COUNT(1) 
FROM
(
    SELECT CAST(N'SCREEN' AS nvarchar(16)) ItemType,
           s.ScreenId,CAST(NULL AS uniqueidentifier) TemplateId,
           s.Name,CAST(NULL AS nvarchar(16)) SourceType,s.Status,
           s.PublishedVersionNo,CAST(NULL AS int) CurrentVersionNo,
           a.AssetId ThumbnailAssetId,ISNULL(d.Revision,0) Revision,
           s.CreatedAt,s.UpdatedAt,s.UpdatedBy,s.ArchivedAt,s.Id SortId
    FROM dbo.P_BI2_Screen s
    LEFT JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
    LEFT JOIN dbo.P_BI2_Asset a ON a.Id=s.ThumbnailAssetId
    WHERE s.TeamId=@teamId
      AND NOT EXISTS(
          SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)

    UNION ALL

    SELECT CAST(N'TEMPLATE' AS nvarchar(16)) ItemType,
           CAST(NULL AS uniqueidentifier) ScreenId,t.TemplateId,
           t.Name,t.SourceType,CAST(1 AS tinyint) Status,
           CAST(NULL AS int) PublishedVersionNo,t.CurrentVersionNo,
           a.AssetId ThumbnailAssetId,CAST(0 AS bigint) Revision,
           t.CreatedAt,t.UpdatedAt,t.UpdatedBy,
           CAST(NULL AS datetime2(3)) ArchivedAt,t.Id SortId
    FROM dbo.P_BI2_Template t
    LEFT JOIN dbo.P_BI2_Asset a ON a.Id=t.ThumbnailAssetId
    WHERE ((t.TeamId=@teamId AND t.SourceType='TEAM')
        OR (t.TeamId IS NULL AND t.SourceType='BUILTIN'))
      AND t.ArchivedAt IS NULL
) catalog
WHERE (@search='' OR catalog.Name LIKE @searchPattern)
  AND (
      (@state='all' AND catalog.ArchivedAt IS NULL)
      OR (@state='draft' AND catalog.ItemType='SCREEN'
          AND catalog.ArchivedAt IS NULL AND catalog.Status=0)
      OR (@state='published' AND catalog.ArchivedAt IS NULL
          AND (catalog.ItemType='TEMPLATE' OR catalog.Status=1))
      OR (@state='archived' AND catalog.ItemType='SCREEN'
          AND catalog.ArchivedAt IS NOT NULL)
  );";
            var total = Convert.ToInt32(_db.ExecuteScalar(countSql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@search", command.Search, DbType.String),
                Parameter("@searchPattern",
                    "%" + command.Search + "%", DbType.String),
                Parameter("@state", command.State, DbType.String))));

            return new ProjectCatalogQueryResultDto
            {
                Items = items,
                Total = total,
                Page = command.Page,
                PageSize = command.PageSize
            };
        }

        /// <summary>
        /// Creates a screen with Status 0 and its first draft at revision 0 in one transaction,
        /// then returns that draft.
        /// </summary>
        public ScreenDraftDto CreateScreen(string teamId, string userId, string name,
            string documentJson, int schemaVersion, byte[] checksum)
        {
            // XACT_ABORT makes any failing statement roll back the whole transaction, so a screen
            // never lands without its draft. SCOPE_IDENTITY picks up the new screen's internal Id,
            // which the draft row references. The returned UpdatedAt is read by the final SELECT,
            // not from the stored draft row.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @screenId uniqueidentifier=NEWID();
INSERT dbo.P_BI2_Screen
    (ScreenId,TeamId,Name,Status,CreatedBy,UpdatedBy)
VALUES
    (@screenId,@teamId,@name,0,@userId,@userId);
DECLARE @internalId bigint=SCOPE_IDENTITY();
INSERT dbo.P_BI2_ScreenDraft
    (ScreenId,Revision,SchemaVersion,DocumentJson,Checksum,UpdatedBy)
VALUES
    (@internalId,0,@schemaVersion,@documentJson,@checksum,@userId);
COMMIT TRANSACTION;
SELECT @screenId ScreenId, @name Name, CAST(0 AS bigint) Revision,
       @schemaVersion SchemaVersion, @documentJson DocumentJson,
       @checksum Checksum, CAST(NULL AS int) PublishedVersionNo,
       SYSUTCDATETIME() UpdatedAt;",
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String),
                Parameter("@documentJson", documentJson, DbType.String),
                Parameter("@schemaVersion", schemaVersion, DbType.Int32),
                Parameter("@checksum", checksum, DbType.Binary));
            // SingleRow throws InvalidOperationException if the batch produced no row.
            return MapDraft(SingleRow(table));
        }

        /// <summary>
        /// Copies an unarchived screen of the same team into a new screen with the given name.
        /// Returns null if the source isn't found.
        /// </summary>
        public ScreenDraftDto DuplicateScreen(Guid sourceScreenId, string teamId,
            string userId, string name)
        {
            // The source row is locked until commit so it can't be archived halfway through. Only
            // the draft's schema version, document and checksum are copied: the copy starts at
            // revision 0 with Status 0 and no published versions, and UpdatedBy becomes the
            // caller.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @sourceId bigint,@screenId uniqueidentifier=NEWID(),@internalId bigint;
SELECT @sourceId=s.Id
FROM dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
WHERE s.ScreenId=@sourceScreenId AND s.TeamId=@teamId
  AND s.ArchivedAt IS NULL;
IF @sourceId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) ScreenId;
    RETURN;
END;
INSERT dbo.P_BI2_Screen
    (ScreenId,TeamId,Name,Status,CreatedBy,UpdatedBy)
VALUES
    (@screenId,@teamId,@name,0,@userId,@userId);
SET @internalId=SCOPE_IDENTITY();
INSERT dbo.P_BI2_ScreenDraft
    (ScreenId,Revision,SchemaVersion,DocumentJson,Checksum,UpdatedBy)
SELECT @internalId,0,d.SchemaVersion,d.DocumentJson,d.Checksum,@userId
FROM dbo.P_BI2_ScreenDraft d
WHERE d.ScreenId=@sourceId;
COMMIT TRANSACTION;
SELECT @screenId ScreenId,@name Name,CAST(0 AS bigint) Revision,
       d.SchemaVersion,d.DocumentJson,d.Checksum,
       CAST(NULL AS int) PublishedVersionNo,d.UpdatedAt
FROM dbo.P_BI2_ScreenDraft d
WHERE d.ScreenId=@internalId;",
                Parameter("@sourceScreenId", sourceScreenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String));
            // The early exit in the batch returns a single NULL ScreenId column, which is why this
            // checks DBNull before mapping.
            return table.Rows.Count == 0 || table.Rows[0]["ScreenId"] == DBNull.Value
                ? null : MapDraft(table.Rows[0]);
        }

        /// <summary>
        /// Returns the current draft of an unarchived screen, or null. The inner join also yields
        /// null for a screen that has no draft row.
        /// </summary>
        public ScreenDraftDto GetDraft(Guid screenId, string teamId)
        {
            var table = _db.ExecuteDataTable(@"
SELECT s.ScreenId, s.Name, d.Revision, d.SchemaVersion, d.DocumentJson,
       d.Checksum, s.PublishedVersionNo, d.UpdatedAt
FROM dbo.P_BI2_Screen s
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            return table.Rows.Count == 0 ? null : MapDraft(table.Rows[0]);
        }

        /// <summary>
        /// Tries to take or refresh the 60-second edit lease on a screen. The result is whoever
        /// holds the lease afterwards, so the caller checks OwnedByCurrentUser to learn whether it
        /// won.
        /// </summary>
        public EditLeaseDto AcquireLease(
            Guid screenId,
            string teamId,
            string userId,
            string userName,
            string clientInstanceId,
            bool forceTakeover)
        {
            // With no lease row, a new lease with a fresh token is inserted. An existing lease is
            // updated only if it has expired, belongs to this user and client instance, or
            // forceTakeover is set. Expiry or takeover issues the new token and a new AcquiredAt.
            // The same holder and client on a live lease keep the token and AcquiredAt and just
            // move ExpiresAt to now plus 60 seconds. Example: another user's lease expires at
            // 10:00:30 and a call comes at 10:00:10 without takeover, so nothing changes and the
            // final SELECT returns that user's lease. The same user from a different client
            // instance is also refused.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint;
SELECT @internalId=Id FROM dbo.P_BI2_Screen WITH (UPDLOCK,HOLDLOCK)
WHERE ScreenId=@screenId AND TeamId=@teamId AND ArchivedAt IS NULL;
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) LeaseToken;
    RETURN;
END;
DECLARE @now datetime2(3)=SYSUTCDATETIME();
DECLARE @token uniqueidentifier=NEWID();
IF EXISTS(SELECT 1 FROM dbo.P_BI2_EditLease WITH (UPDLOCK,HOLDLOCK)
          WHERE ScreenId=@internalId)
BEGIN
    UPDATE dbo.P_BI2_EditLease
       SET LeaseToken=CASE
               WHEN ExpiresAt<=@now OR @forceTakeover=1 THEN @token
               ELSE LeaseToken
           END,
           HolderUserId=@userId, HolderUserName=@userName,
           AcquiredAt=CASE
               WHEN ExpiresAt<=@now OR @forceTakeover=1 THEN @now
               ELSE AcquiredAt
           END,
           LastRenewedAt=@now, ExpiresAt=DATEADD(SECOND,60,@now),
           ClientInstanceId=@clientInstanceId
     WHERE ScreenId=@internalId
       AND (ExpiresAt<=@now OR
            (HolderUserId=@userId AND ClientInstanceId=@clientInstanceId) OR
            @forceTakeover=1);
END
ELSE
BEGIN
    INSERT dbo.P_BI2_EditLease
        (ScreenId,LeaseToken,HolderUserId,HolderUserName,AcquiredAt,
         LastRenewedAt,ExpiresAt,ClientInstanceId)
    VALUES
        (@internalId,@token,@userId,@userName,@now,@now,
         DATEADD(SECOND,60,@now),@clientInstanceId);
END;
COMMIT TRANSACTION;
SELECT s.ScreenId,l.LeaseToken,l.HolderUserId,l.HolderUserName,l.AcquiredAt,
       l.LastRenewedAt,l.ExpiresAt,l.ClientInstanceId
FROM dbo.P_BI2_EditLease l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE l.ScreenId=@internalId;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@userName", userName, DbType.String),
                Parameter("@clientInstanceId", clientInstanceId, DbType.String),
                Parameter("@forceTakeover", forceTakeover, DbType.Boolean));
            // A NULL LeaseToken marks the missing-screen exit. MapLease compares only the user id,
            // not the client instance.
            return table.Rows.Count == 0 || table.Rows[0]["LeaseToken"] == DBNull.Value
                ? null : MapLease(table.Rows[0], userId);
        }

        /// <summary>
        /// Extends the lease by 60 seconds from now when the token and the holder both match.
        /// </summary>
        public EditLeaseDto RenewLease(
            Guid screenId,
            Guid leaseToken,
            string teamId,
            string userId)
        {
            // The UPDATE does not look at ExpiresAt, so a token that is past its expiry but not
            // yet replaced is extended. The SELECT returns the screen's current lease whether or
            // not the UPDATE matched, so a stale token comes back with a different LeaseToken. The
            // result is null only when the screen has no lease row.
            var table = _db.ExecuteDataTable(@"
DECLARE @now datetime2(3)=SYSUTCDATETIME();
UPDATE l
   SET LastRenewedAt=@now, ExpiresAt=DATEADD(SECOND,60,@now)
FROM dbo.P_BI2_EditLease l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND l.LeaseToken=@leaseToken AND l.HolderUserId=@userId;
SELECT s.ScreenId,l.LeaseToken,l.HolderUserId,l.HolderUserName,l.AcquiredAt,
       l.LastRenewedAt,l.ExpiresAt,l.ClientInstanceId
FROM dbo.P_BI2_EditLease l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@leaseToken", leaseToken, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String));
            return table.Rows.Count == 0 ? null : MapLease(table.Rows[0], userId);
        }

        /// <summary>
        /// Deletes the screen's edit lease and returns the number of rows deleted, 0 when nothing
        /// matched.
        /// </summary>
        public int ReleaseLease(
            Guid screenId,
            Guid leaseToken,
            string teamId,
            string userId,
            bool admin)
        {
            // With @admin=1 the token and holder checks are skipped. The screen's ArchivedAt is
            // not checked here.
            return _db.ExecuteNonQuery(@"
DELETE l
FROM dbo.P_BI2_EditLease l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId
  AND (@admin=1 OR (l.LeaseToken=@leaseToken AND l.HolderUserId=@userId));",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@leaseToken", leaseToken, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean));
        }

        /// <summary>
        /// Saves a new draft document with optimistic concurrency. Returns the new revision, or -1
        /// when the screen, revision or lease check fails.
        /// </summary>
        public long SaveDraft(SaveDraftCommand command, string teamId,
            string userId, byte[] checksum, bool enforceEditLease)
        {
            // Example: ExpectedRevision 5 against a stored revision of 5 writes revision 6 and
            // returns 6. If another save already moved it to 6, no row matches and -1 is returned.
            // When enforceEditLease is set, the LEFT JOIN leaves the lease columns NULL for a
            // screen without a lease, so the save fails. The screen row is updated only after
            // exactly one draft row changed; a null @name keeps the current name.
            var scalar = _db.ExecuteScalar(@"
DECLARE @now datetime2(3)=SYSUTCDATETIME();
UPDATE d
   SET Revision=Revision+1, SchemaVersion=@schemaVersion,
       DocumentJson=@documentJson, Checksum=@checksum,
       UpdatedBy=@userId, UpdatedAt=@now
FROM dbo.P_BI2_ScreenDraft d
JOIN dbo.P_BI2_Screen s ON s.Id=d.ScreenId
LEFT JOIN dbo.P_BI2_EditLease l ON l.ScreenId=s.Id
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND d.Revision=@expectedRevision
  AND (@enforceEditLease=0 OR
       (l.LeaseToken=@leaseToken AND l.HolderUserId=@userId AND l.ExpiresAt>@now));
IF @@ROWCOUNT=1
BEGIN
    UPDATE dbo.P_BI2_Screen
       SET Name=CASE WHEN @name IS NULL THEN Name ELSE @name END,
           UpdatedBy=@userId, UpdatedAt=@now
     WHERE ScreenId=@screenId AND TeamId=@teamId;
    SELECT @expectedRevision+1;
END
ELSE
    SELECT CAST(-1 AS bigint);",
                Parameter("@documentJson", command.DocumentJson, DbType.String),
                Parameter("@schemaVersion", command.SchemaVersion, DbType.Int32),
                Parameter("@name", command.Name, DbType.String),
                Parameter("@checksum", checksum, DbType.Binary),
                Parameter("@userId", userId, DbType.String),
                Parameter("@screenId", command.ScreenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@expectedRevision", command.ExpectedRevision, DbType.Int64),
                Parameter("@leaseToken", command.LeaseToken, DbType.Guid),
                Parameter("@enforceEditLease", enforceEditLease, DbType.Boolean));
            // The batch always returns a bigint scalar, so the conversion gets either the new
            // revision or -1.
            return Convert.ToInt64(scalar);
        }

        /// <summary>
        /// Replaces a schema-1 draft with a schema-2 document the caller has already converted, and
        /// keeps the old document as a backup row. Returns null when any precondition fails.
        /// </summary>
        public ScreenMigrationResultDto MigrateDraftToGoView(
            MigrateDraftCommand command,
            string teamId,
            string userId,
            byte[] sourceChecksum,
            byte[] targetChecksum,
            bool enforceEditLease)
        {
            // All conditions must hold at once: schema version 1, the expected revision, the
            // stored checksum equal to sourceChecksum, and a live lease when one is enforced.
            // Example: a draft at revision 7 writes a backup with SourceRevision 7 and
            // MigratedRevision 8, and the draft becomes revision 8 with schema 2. The backup is
            // inserted before the draft update so that it captures the old values.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @now datetime2(3)=SYSUTCDATETIME(),@internalId bigint,
        @backupId uniqueidentifier=NEWID();
SELECT @internalId=s.Id
FROM dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_EditLease l ON l.ScreenId=s.Id
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND d.SchemaVersion=1 AND d.Revision=@expectedRevision
  AND d.Checksum=@sourceChecksum
  AND (@enforceEditLease=0 OR
       (l.LeaseToken=@leaseToken AND l.HolderUserId=@userId
        AND l.ExpiresAt>@now));
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) BackupId;
    RETURN;
END;
INSERT dbo.P_BI2_ScreenMigrationBackup
    (BackupId,ScreenId,SourceRevision,SourceSchemaVersion,SourceDocumentJson,
     SourceChecksum,MigratedRevision,CreatedBy,CreatedAt)
SELECT @backupId,@internalId,d.Revision,d.SchemaVersion,d.DocumentJson,
       d.Checksum,d.Revision+1,@userId,@now
FROM dbo.P_BI2_ScreenDraft d
WHERE d.ScreenId=@internalId;
UPDATE dbo.P_BI2_ScreenDraft
   SET Revision=Revision+1,SchemaVersion=2,DocumentJson=@documentJson,
       Checksum=@targetChecksum,UpdatedBy=@userId,UpdatedAt=@now
 WHERE ScreenId=@internalId;
UPDATE dbo.P_BI2_Screen
   SET UpdatedBy=@userId,UpdatedAt=@now
 WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT @backupId BackupId,@screenId ScreenId,@expectedRevision+1 Revision,
       CAST(2 AS int) SchemaVersion,@documentJson DocumentJson,
       @targetChecksum Checksum;",
                Parameter("@screenId", command.ScreenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@expectedRevision",
                    command.ExpectedRevision, DbType.Int64),
                Parameter("@leaseToken", command.LeaseToken, DbType.Guid),
                Parameter("@userId", userId, DbType.String),
                Parameter("@sourceChecksum", sourceChecksum, DbType.Binary),
                Parameter("@documentJson", command.DocumentJson, DbType.String),
                Parameter("@targetChecksum", targetChecksum, DbType.Binary),
                Parameter("@enforceEditLease", enforceEditLease, DbType.Boolean));
            // MapMigration treats a NULL BackupId as failure and returns null.
            return MapMigration(table);
        }

        /// <summary>
        /// Puts the most recent migration backup's schema-1 document back into the draft. Returns
        /// null when the checks fail or there is no backup.
        /// </summary>
        public ScreenMigrationResultDto RestorePreMigrationDraft(
            RestoreMigrationCommand command,
            string teamId,
            string userId,
            bool enforceEditLease)
        {
            // The revision moves forward rather than back: revision 8 becomes 9 and holds the
            // backed-up document. The newest backup is chosen by CreatedAt and then Id. The
            // draft's current schema version is not checked, and backup rows are left in place, so
            // a later restore picks the same backup again. The checksum variable is binary(32),
            // the same width as the other checksum columns in this class.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @now datetime2(3)=SYSUTCDATETIME(),@internalId bigint,
        @backupId uniqueidentifier,@document nvarchar(max),@checksum binary(32);
SELECT @internalId=s.Id
FROM dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_EditLease l ON l.ScreenId=s.Id
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND d.Revision=@expectedRevision
  AND (@enforceEditLease=0 OR
       (l.LeaseToken=@leaseToken AND l.HolderUserId=@userId
        AND l.ExpiresAt>@now));
IF @internalId IS NOT NULL
BEGIN
    SELECT TOP 1 @backupId=b.BackupId,@document=b.SourceDocumentJson,
           @checksum=b.SourceChecksum
    FROM dbo.P_BI2_ScreenMigrationBackup b WITH (UPDLOCK,HOLDLOCK)
    WHERE b.ScreenId=@internalId
    ORDER BY b.CreatedAt DESC,b.Id DESC;
END;
IF @internalId IS NULL OR @backupId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) BackupId;
    RETURN;
END;
UPDATE dbo.P_BI2_ScreenDraft
   SET Revision=Revision+1,SchemaVersion=1,DocumentJson=@document,
       Checksum=@checksum,UpdatedBy=@userId,UpdatedAt=@now
 WHERE ScreenId=@internalId;
UPDATE dbo.P_BI2_Screen
   SET UpdatedBy=@userId,UpdatedAt=@now
 WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT @backupId BackupId,@screenId ScreenId,@expectedRevision+1 Revision,
       CAST(1 AS int) SchemaVersion,@document DocumentJson,@checksum Checksum;",
                Parameter("@screenId", command.ScreenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@expectedRevision",
                    command.ExpectedRevision, DbType.Int64),
                Parameter("@leaseToken", command.LeaseToken, DbType.Guid),
                Parameter("@userId", userId, DbType.String),
                Parameter("@enforceEditLease", enforceEditLease, DbType.Boolean));
            return MapMigration(table);
        }

        /// <summary>
        /// Returns every published version of the screen, highest VersionNo first, or an empty
        /// list. Archived screens are included because ArchivedAt is not filtered.
        /// </summary>
        public IList<ScreenVersionDto> ListVersions(Guid screenId, string teamId)
        {
            var table = _db.ExecuteDataTable(@"
SELECT v.VersionId,s.ScreenId,v.VersionNo,v.SchemaVersion,
       v.SourceRevision,v.DocumentJson,
       v.DatasetManifestJson,v.Checksum,v.PublishedBy,v.PublishedAt,v.ReleaseNote
FROM dbo.P_BI2_ScreenVersion v
JOIN dbo.P_BI2_Screen s ON s.Id=v.ScreenId
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId
ORDER BY v.VersionNo DESC;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            var result = new List<ScreenVersionDto>();
            foreach (DataRow row in table.Rows)
            {
                result.Add(MapVersion(row));
            }
            return result;
        }

        /// <summary>
        /// Snapshots the current draft as the next version number and marks the screen published.
        /// Returns null when the screen, revision, lease or module check fails.
        /// </summary>
        public PublishResultDto Publish(PublishDraftCommand command, string teamId,
            string userId, string datasetManifestJson, bool enforceEditLease)
        {
            // The draft's document, checksum, schema version and revision are read while the
            // screen row is locked, so the stored snapshot is exactly the revision the caller
            // expected. The next number is MAX plus 1, or 1 for the first publish, so existing
            // versions 1 and 2 give 3. Locking the version range makes two concurrent publishes
            // get different numbers. The dataset manifest comes from the caller, not from the
            // draft.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint,@document nvarchar(max),@checksum binary(32),
        @schemaVersion int,
        @revision bigint,@now datetime2(3)=SYSUTCDATETIME(),@next int,
        @versionId uniqueidentifier=NEWID();
SELECT @internalId=s.Id,@document=d.DocumentJson,@checksum=d.Checksum,
       @schemaVersion=d.SchemaVersion,@revision=d.Revision
FROM dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
LEFT JOIN dbo.P_BI2_EditLease l ON l.ScreenId=s.Id
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND d.Revision=@expectedRevision
  AND (@enforceEditLease=0 OR
       (l.LeaseToken=@leaseToken AND l.HolderUserId=@userId
        AND l.ExpiresAt>@now))
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId
  );
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) VersionId;
    RETURN;
END;
SELECT @next=ISNULL(MAX(VersionNo),0)+1
FROM dbo.P_BI2_ScreenVersion WITH (UPDLOCK,HOLDLOCK)
WHERE ScreenId=@internalId;
INSERT dbo.P_BI2_ScreenVersion
    (VersionId,ScreenId,VersionNo,SchemaVersion,SourceRevision,DocumentJson,
     DatasetManifestJson,Checksum,PublishedBy,PublishedAt,ReleaseNote)
VALUES
    (@versionId,@internalId,@next,@schemaVersion,@revision,@document,@manifest,@checksum,
     @userId,@now,@releaseNote);
UPDATE dbo.P_BI2_Screen
   SET Status=1,PublishedVersionNo=@next,UpdatedBy=@userId,UpdatedAt=@now
 WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT @versionId VersionId,@screenId ScreenId,@next VersionNo,
       @revision SourceRevision,@now PublishedAt;",
                Parameter("@screenId", command.ScreenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@expectedRevision", command.ExpectedRevision, DbType.Int64),
                Parameter("@leaseToken", command.LeaseToken, DbType.Guid),
                Parameter("@userId", userId, DbType.String),
                Parameter("@manifest", datasetManifestJson, DbType.String),
                Parameter("@releaseNote", command.ReleaseNote, DbType.String),
                Parameter("@enforceEditLease", enforceEditLease, DbType.Boolean));
            // A NULL VersionId marks the early-exit row.
            if (table.Rows.Count == 0 || table.Rows[0]["VersionId"] == DBNull.Value) return null;
            var row = table.Rows[0];
            return new PublishResultDto
            {
                VersionId = (Guid)row["VersionId"],
                ScreenId = (Guid)row["ScreenId"],
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                SourceRevision = Convert.ToInt64(row["SourceRevision"]),
                PublishedAt = Convert.ToDateTime(row["PublishedAt"])
            };
        }

        /// <summary>
        /// Returns the version the screen's PublishedVersionNo points to. Returns null for
        /// unpublished or archived screens because Status must be 1.
        /// </summary>
        public ScreenVersionDto GetPublished(Guid screenId, string teamId)
        {
            var table = _db.ExecuteDataTable(@"
SELECT TOP 1 v.VersionId,s.ScreenId,v.VersionNo,v.SchemaVersion,
       v.SourceRevision,v.DocumentJson,
       v.DatasetManifestJson,v.Checksum,v.PublishedBy,v.PublishedAt,v.ReleaseNote
FROM dbo.P_BI2_Screen s
JOIN dbo.P_BI2_ScreenVersion v
  ON v.ScreenId=s.Id AND v.VersionNo=s.PublishedVersionNo
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId
  AND s.ArchivedAt IS NULL AND s.Status=1;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            return table.Rows.Count == 0 ? null : MapVersion(table.Rows[0]);
        }

        /// <summary>
        /// Republishes an earlier version by copying it as a new, higher version number rather than
        /// pointing back at the old one. Example: versions 1 to 4 with target 2 create version 5
        /// holding version 2's document, and PublishedVersionNo becomes 5.
        /// </summary>
        public PublishResultDto Rollback(Guid screenId, int targetVersionNo,
            string teamId, string userId, string releaseNote)
        {
            // The target version's SourceRevision, manifest and checksum are copied unchanged.
            // Unlike Publish, this checks neither a lease nor the draft revision. MAX(VersionNo)
            // can't be NULL here because the join already found the target row.
            var table = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint,@document nvarchar(max),@manifest nvarchar(max),
        @checksum binary(32),@schemaVersion int,@sourceRevision bigint,@next int,
        @now datetime2(3)=SYSUTCDATETIME(),@versionId uniqueidentifier=NEWID();
SELECT @internalId=s.Id,@document=v.DocumentJson,@manifest=v.DatasetManifestJson,
       @checksum=v.Checksum,@schemaVersion=v.SchemaVersion,
       @sourceRevision=v.SourceRevision
FROM dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_ScreenVersion v ON v.ScreenId=s.Id AND v.VersionNo=@target
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId
  );
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) VersionId;
    RETURN;
END;
SELECT @next=MAX(VersionNo)+1
FROM dbo.P_BI2_ScreenVersion WITH (UPDLOCK,HOLDLOCK)
WHERE ScreenId=@internalId;
INSERT dbo.P_BI2_ScreenVersion
    (VersionId,ScreenId,VersionNo,SchemaVersion,SourceRevision,DocumentJson,
     DatasetManifestJson,Checksum,PublishedBy,PublishedAt,ReleaseNote)
VALUES
    (@versionId,@internalId,@next,@schemaVersion,@sourceRevision,@document,@manifest,
     @checksum,@userId,@now,@releaseNote);
UPDATE dbo.P_BI2_Screen
   SET Status=1,PublishedVersionNo=@next,UpdatedBy=@userId,UpdatedAt=@now
 WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT @versionId VersionId,@screenId ScreenId,@next VersionNo,
       @sourceRevision SourceRevision,@now PublishedAt;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@target", targetVersionNo, DbType.Int32),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@releaseNote", releaseNote, DbType.String));
            if (table.Rows.Count == 0 || table.Rows[0]["VersionId"] == DBNull.Value) return null;
            var row = table.Rows[0];
            return new PublishResultDto
            {
                VersionId = (Guid)row["VersionId"],
                ScreenId = (Guid)row["ScreenId"],
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                SourceRevision = Convert.ToInt64(row["SourceRevision"]),
                PublishedAt = Convert.ToDateTime(row["PublishedAt"])
            };
        }

        /// <summary>
        /// Marks the screen archived with Status 2 and returns the rows affected: 0 if it is
        /// already archived, is a module screen or isn't found.
        /// </summary>
        public int Archive(Guid screenId, string teamId, string userId)
        {
            return _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_Screen
SET Status=2,ArchivedAt=SYSUTCDATETIME(),UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE ScreenId=@screenId AND TeamId=@teamId AND ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m
      WHERE m.ScreenId=dbo.P_BI2_Screen.ScreenId
  );",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String));
        }

        /// <summary>
        /// Renames an unarchived screen without any lease or revision check and returns the rows
        /// affected.
        /// </summary>
        public int Rename(Guid screenId, string teamId, string userId, string name)
        {
            return _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_Screen
SET Name=@name,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE ScreenId=@screenId AND TeamId=@teamId AND ArchivedAt IS NULL;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String));
        }

        /// <summary>
        /// Unarchives the screen. Status goes back to 1 if it was ever published, otherwise to 0,
        /// and the rows affected are returned.
        /// </summary>
        public int Restore(Guid screenId, string teamId, string userId)
        {
            return _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_Screen
SET Status=CASE WHEN PublishedVersionNo IS NULL THEN 0 ELSE 1 END,
    ArchivedAt=NULL,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE ScreenId=@screenId AND TeamId=@teamId AND ArchivedAt IS NOT NULL;",
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String));
        }

        /// <summary>
        /// ADO.NET treats a null parameter value as not supplied, so null becomes DBNull.Value and
        /// the SQL sees NULL.
        /// </summary>
        private DbParameter Parameter(string name, object value, DbType type)
        {
            return _db.GetParameter(name, value ?? DBNull.Value, type);
        }

        /// <summary>
        /// Lets call sites build the parameter array inline when it must be stored or passed as a
        /// single argument.
        /// </summary>
        private static DbParameter[] Parameters(params DbParameter[] parameters)
        {
            return parameters;
        }

        /// <summary>
        /// Used where the batch must return a row; throws InvalidOperationException on a null or
        /// empty table.
        /// </summary>
        private static DataRow SingleRow(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
            {
                throw new InvalidOperationException("数据库未返回预期记录。");
            }
            return table.Rows[0];
        }

        /// <summary>
        /// Maps both null and DBNull to null, otherwise converts the value to int.
        /// </summary>
        private static int? NullableInt(object value)
        {
            return value == null || value == DBNull.Value
                ? (int?)null : Convert.ToInt32(value);
        }

        private static DateTime? NullableDateTime(object value)
        {
            return value == null || value == DBNull.Value
                ? (DateTime?)null : Convert.ToDateTime(value);
        }

        /// <summary>
        /// Maps the column set shared by ListScreens and QueryScreens. A screen without a thumbnail
        /// gives a null ThumbnailAssetId.
        /// </summary>
        private static ScreenSummaryDto MapSummary(DataRow row)
        {
            return new ScreenSummaryDto
            {
                ScreenId = (Guid)row["ScreenId"],
                Name = Convert.ToString(row["Name"]),
                Status = Convert.ToByte(row["Status"]),
                PublishedVersionNo = NullableInt(row["PublishedVersionNo"]),
                ThumbnailAssetId = row["ThumbnailAssetId"] == DBNull.Value
                    ? (Guid?)null : (Guid)row["ThumbnailAssetId"],
                Revision = Convert.ToInt64(row["Revision"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                ArchivedAt = NullableDateTime(row["ArchivedAt"])
            };
        }

        /// <summary>
        /// Template rows arrive with a null ScreenId, Status 1, revision 0 and no ArchivedAt, while
        /// screen rows have a null TemplateId, SourceType and CurrentVersionNo, so the id and type
        /// columns are checked for DBNull.
        /// </summary>
        private static ProjectCatalogItemDto MapProjectCatalogItem(DataRow row)
        {
            return new ProjectCatalogItemDto
            {
                ItemType = Convert.ToString(row["ItemType"]),
                ScreenId = row["ScreenId"] == DBNull.Value
                    ? (Guid?)null : (Guid)row["ScreenId"],
                TemplateId = row["TemplateId"] == DBNull.Value
                    ? (Guid?)null : (Guid)row["TemplateId"],
                Name = Convert.ToString(row["Name"]),
                SourceType = row["SourceType"] == DBNull.Value
                    ? null : Convert.ToString(row["SourceType"]),
                Status = Convert.ToByte(row["Status"]),
                PublishedVersionNo = NullableInt(row["PublishedVersionNo"]),
                CurrentVersionNo = NullableInt(row["CurrentVersionNo"]),
                ThumbnailAssetId = row["ThumbnailAssetId"] == DBNull.Value
                    ? (Guid?)null : (Guid)row["ThumbnailAssetId"],
                Revision = Convert.ToInt64(row["Revision"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                ArchivedAt = NullableDateTime(row["ArchivedAt"])
            };
        }

        /// <summary>
        /// Turns checksum bytes into lowercase hex without separators: bytes 0x0A,0xFF become
        /// "0aff", and 32 bytes give 64 characters. A null array gives an empty string.
        /// </summary>
        private static string Hex(byte[] value)
        {
            return value == null
                ? string.Empty : BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Used by CreateScreen, DuplicateScreen and GetDraft, whose SELECTs all return these eight
        /// columns. The checksum is cast directly to byte[], so a NULL checksum would throw here.
        /// </summary>
        private static ScreenDraftDto MapDraft(DataRow row)
        {
            return new ScreenDraftDto
            {
                ScreenId = (Guid)row["ScreenId"],
                Name = Convert.ToString(row["Name"]),
                Revision = Convert.ToInt64(row["Revision"]),
                SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                Checksum = Hex((byte[])row["Checksum"]),
                PublishedVersionNo = NullableInt(row["PublishedVersionNo"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        /// <summary>
        /// currentUserId is the caller, so OwnedByCurrentUser tells it whether the returned lease
        /// is its own. The comparison is ordinal and case-sensitive.
        /// </summary>
        private static EditLeaseDto MapLease(DataRow row, string currentUserId)
        {
            var holderUserId = Convert.ToString(row["HolderUserId"]);
            return new EditLeaseDto
            {
                ScreenId = (Guid)row["ScreenId"],
                LeaseToken = (Guid)row["LeaseToken"],
                HolderUserId = holderUserId,
                HolderUserName = Convert.ToString(row["HolderUserName"]),
                ClientInstanceId = Convert.ToString(row["ClientInstanceId"]),
                AcquiredAt = Convert.ToDateTime(row["AcquiredAt"]),
                LastRenewedAt = Convert.ToDateTime(row["LastRenewedAt"]),
                ExpiresAt = Convert.ToDateTime(row["ExpiresAt"]),
                OwnedByCurrentUser = string.Equals(
                    holderUserId, currentUserId, StringComparison.Ordinal)
            };
        }

        /// <summary>
        /// Shared by ListVersions and GetPublished. Only ReleaseNote may be NULL.
        /// </summary>
        private static ScreenVersionDto MapVersion(DataRow row)
        {
            return new ScreenVersionDto
            {
                VersionId = (Guid)row["VersionId"],
                ScreenId = (Guid)row["ScreenId"],
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                SourceRevision = Convert.ToInt64(row["SourceRevision"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                DatasetManifestJson = Convert.ToString(row["DatasetManifestJson"]),
                Checksum = Hex((byte[])row["Checksum"]),
                PublishedBy = Convert.ToString(row["PublishedBy"]),
                PublishedAt = Convert.ToDateTime(row["PublishedAt"]),
                ReleaseNote = row["ReleaseNote"] == DBNull.Value
                    ? null : Convert.ToString(row["ReleaseNote"])
            };
        }

        /// <summary>
        /// Handles both migration methods: an empty table or a NULL BackupId from the early-exit
        /// row means failure and returns null.
        /// </summary>
        private static ScreenMigrationResultDto MapMigration(DataTable table)
        {
            if (table.Rows.Count == 0 || table.Rows[0]["BackupId"] == DBNull.Value)
            {
                return null;
            }
            var row = table.Rows[0];
            return new ScreenMigrationResultDto
            {
                BackupId = (Guid)row["BackupId"],
                ScreenId = (Guid)row["ScreenId"],
                Revision = Convert.ToInt64(row["Revision"]),
                SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                Checksum = Hex((byte[])row["Checksum"])
            };
        }
    }
}
