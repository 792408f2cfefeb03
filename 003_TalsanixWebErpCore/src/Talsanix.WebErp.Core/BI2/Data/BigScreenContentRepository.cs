/*
 * Reads and writes BI2 templates, template versions, template groups and assets in SQL Server
 * through one injected AdsOperater, mapping the returned DataTable rows into contract DTOs.
 * Templates carry a public GUID TemplateId and an internal bigint Id; each batch looks rows up by
 * the GUID and then links versions, groups and thumbnails through internal ids. Visibility is
 * enforced inside the SQL by team, SourceType (BUILTIN, TEAM, PERSONAL), creator and an admin
 * flag, so a hidden or missing row gives null, 0 or no rows rather than an exception. Most
 * multi-step writes run in one XACT_ABORT transaction that locks the rows it changes, and template
 * saves check CurrentVersionNo against an expected version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Contracts;

namespace Talsanix.WebErp.Core.BI2.Data
{
    // 模板/素材仓储：关联查询模板当前版本（CurrentVersionNo）、素材的缩略图，
    // 使用实例化 AdsOperater 执行参数化 SQL。
    public sealed class BigScreenContentRepository
    {
        /// <summary>
        /// Shared executor for every query here; it is the only field, so each method's consistency
        /// rests on its own SQL batch and transaction.
        /// </summary>
        private readonly AdsOperater _db;

        /// <summary>
        /// Rejects a null executor up front, so the failure happens at construction rather than at
        /// the first query.
        /// </summary>
        public BigScreenContentRepository(AdsOperater db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        public IList<TemplateSummaryDto> ListTemplates(
            string teamId,
            string userId,
            string scope,
            bool includeArchived,
            bool admin = false)
        {
            // The thumbnail falls back in two steps. It is the template's own asset if that asset
            // is an unarchived webp or png; otherwise it is the unarchived webp or png thumbnail
            // of the template's origin screen in the same team. When neither qualifies, it is
            // NULL. Rows are ordered BUILTIN first, TEAM second and every other type last, then by
            // newest UpdatedAt, with Id descending breaking ties.
            const string sql = @"
SELECT t.TemplateId,t.Name,t.SourceType,t.CurrentVersionNo,
       COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,
       t.CreatedAt,t.UpdatedBy,t.UpdatedAt,t.ArchivedAt
FROM dbo.P_BI2_Template t
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
WHERE
(
    (@scope='mine' AND t.TeamId=@teamId
        AND t.SourceType IN ('PERSONAL','TEAM') AND t.CreatedBy=@userId)
    OR
    (@scope='private' AND t.TeamId=@teamId
        AND
        (
            t.SourceType='TEAM'
            OR
            (t.SourceType='PERSONAL'
             AND (@admin=1 OR t.CreatedBy=@userId))
        ))
    OR
    (@scope='market' AND
        ((t.TeamId=@teamId AND t.SourceType='TEAM')
         OR (t.TeamId IS NULL AND t.SourceType='BUILTIN')))
    OR
    (@scope='all' AND
        ((t.TeamId=@teamId AND
            (t.SourceType<>'PERSONAL' OR t.CreatedBy=@userId))
         OR (t.TeamId IS NULL AND t.SourceType='BUILTIN')))
)
AND (@includeArchived=1 OR t.ArchivedAt IS NULL)
ORDER BY CASE t.SourceType WHEN 'BUILTIN' THEN 0 WHEN 'TEAM' THEN 1 ELSE 2 END,
         t.UpdatedAt DESC,t.Id DESC;";

            // Booleans are sent as DbType.Boolean and compared with =1 in SQL, so
            // includeArchived=false keeps only rows whose ArchivedAt is NULL.
            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@scope", scope, DbType.String),
                Parameter("@includeArchived", includeArchived, DbType.Boolean),
                Parameter("@admin", admin, DbType.Boolean)));

            var results = new List<TemplateSummaryDto>();
            foreach (DataRow row in table.Rows)
            {
                // This query selects no GroupId or GroupName columns, so the mapper leaves both
                // null.
                results.Add(MapTemplateSummary(row));
            }
            return results;
        }

        /// <summary>
        /// Lists the team's unarchived groups by SortOrder, with Id breaking ties between equal
        /// sort values.
        /// </summary>
        public IList<TemplateGroupDto> ListTemplateGroups(string teamId)
        {
            const string sql = @"
SELECT GroupId,Name,SortOrder,CreatedAt,UpdatedBy,UpdatedAt
FROM dbo.P_BI2_TemplateGroup
WHERE TeamId=@teamId AND ArchivedAt IS NULL
ORDER BY SortOrder,Id;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String)));

            var results = new List<TemplateGroupDto>();
            foreach (DataRow row in table.Rows)
            {
                results.Add(MapTemplateGroup(row));
            }
            return results;
        }

        /// <summary>
        /// Returns one page of the template catalog together with the total match count, using two
        /// round trips. Both round trips use the same FROM/WHERE text and the same filter
        /// parameters, so Total and Items describe the same set. Only unarchived TEAM templates of
        /// this team and BUILTIN templates are in scope; PERSONAL templates never appear here.
        /// </summary>
        public TemplateCatalogQueryResultDto QueryTemplateCatalog(
            string teamId,
            QueryTemplateCatalogCommand command,
            string groupMode,
            Guid? groupId)
        {
            // groupMode picks the slice. 'all' keeps everything, 'system' keeps only BUILTIN,
            // 'ungrouped' keeps TEAM templates with no group, and 'group' keeps templates whose
            // unarchived group of this team has the public GroupId given in groupId. Any other
            // groupMode matches nothing. An empty search string turns off the name filter;
            // otherwise the name must contain the search text.
            const string baseFrom = @"
FROM dbo.P_BI2_Template t
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_TemplateGroup g
  ON g.Id=t.GroupId AND g.TeamId=@teamId AND g.ArchivedAt IS NULL
WHERE t.ArchivedAt IS NULL
  AND ((t.TeamId=@teamId AND t.SourceType='TEAM')
       OR (t.TeamId IS NULL AND t.SourceType='BUILTIN'))
  AND (@search='' OR t.Name LIKE @searchPattern)
  AND (
      @groupMode='all'
      OR (@groupMode='system' AND t.SourceType='BUILTIN')
      OR (@groupMode='ungrouped' AND t.SourceType='TEAM' AND t.GroupId IS NULL)
      OR (@groupMode='group' AND g.GroupId=@groupId)
  )";

            // The count runs first with the same filters. It needs no sort or paging parameters,
            // because baseFrom does not reference them.
            object countResult = _db.ExecuteScalar(
                "SELECT COUNT(1) " + baseFrom,
                Parameters(
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@search", command.Search, DbType.String),
                    Parameter("@searchPattern", "%" + command.Search + "%", DbType.String),
                    Parameter("@groupMode", groupMode, DbType.String),
                    Parameter("@groupId", groupId, DbType.Guid)));

            // Converts the 1-based page into an inclusive ROW_NUMBER range. Page 3 with PageSize
            // 20 gives rows 41 through 60. Page 0 with PageSize 20 gives -19 through 0, which no
            // row number matches because numbering starts at 1.
            int from = (command.Page - 1) * command.PageSize + 1;
            int to = command.Page * command.PageSize;
            // Only one CASE pair in the ROW_NUMBER order is active; every other CASE yields NULL
            // for all rows and leaves the order unchanged. An unrecognized sortBy or sortDirection
            // leaves only t.Id DESC, which is also the tiebreak for equal names or timestamps. The
            // outer query keeps the requested range and sorts again by RowNo, because a derived
            // table does not keep its order.
            string sql = @"
SELECT TemplateId,Name,SourceType,CurrentVersionNo,ThumbnailAssetId,
       RequiresConfiguration,CreatedBy,CreatedAt,UpdatedBy,UpdatedAt,
       ArchivedAt,GroupId,GroupName
FROM
(
    SELECT t.TemplateId,t.Name,t.SourceType,t.CurrentVersionNo,
           COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
           t.RequiresConfiguration,t.CreatedBy,
           t.CreatedAt,t.UpdatedBy,t.UpdatedAt,t.ArchivedAt,
           g.GroupId,g.Name GroupName,
           ROW_NUMBER() OVER (ORDER BY
               CASE WHEN @sortBy='name' AND @sortDirection='asc'
                    THEN t.Name END ASC,
               CASE WHEN @sortBy='name' AND @sortDirection='desc'
                    THEN t.Name END DESC,
               CASE WHEN @sortBy='created' AND @sortDirection='asc'
                    THEN t.CreatedAt END ASC,
               CASE WHEN @sortBy='created' AND @sortDirection='desc'
                    THEN t.CreatedAt END DESC,
               CASE WHEN @sortBy='updated' AND @sortDirection='asc'
                    THEN t.UpdatedAt END ASC,
               CASE WHEN @sortBy='updated' AND @sortDirection='desc'
                    THEN t.UpdatedAt END DESC,
               t.Id DESC) RowNo
" + baseFrom + @"
) catalog
WHERE RowNo BETWEEN @first AND @last
ORDER BY RowNo;";

            // Sort and page values are sent as parameters and never placed into the SQL text, so
            // sortBy can only switch which CASE branch is active.
            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@search", command.Search, DbType.String),
                Parameter("@searchPattern", "%" + command.Search + "%", DbType.String),
                Parameter("@groupMode", groupMode, DbType.String),
                Parameter("@groupId", groupId, DbType.Guid),
                Parameter("@sortBy", command.SortBy, DbType.String),
                Parameter("@sortDirection", command.SortDirection, DbType.String),
                Parameter("@first", from, DbType.Int32),
                Parameter("@last", to, DbType.Int32)));

            var items = new List<TemplateSummaryDto>();
            foreach (DataRow row in table.Rows)
            {
                items.Add(MapTemplateSummary(row));
            }
            // Total counts every matching row, not only this page, and Page and PageSize repeat
            // the request.
            return new TemplateCatalogQueryResultDto
            {
                Items = items,
                Total = Convert.ToInt32(countResult),
                Page = command.Page,
                PageSize = command.PageSize
            };
        }

        /// <summary>
        /// Counts active screens whose draft is not on schema version 2, that have no P_BI2_Module
        /// rows, and that are not yet the origin of any template in the same team.
        /// MigrateStandaloneV2Screens does not convert these screens, because it only picks drafts
        /// with SchemaVersion 2.
        /// </summary>
        public int CountPendingLegacyScreens(string teamId)
        {
            // The draft joins through the screen's internal Id, while the module and template
            // checks compare the screen's public ScreenId.
            const string sql = @"
SELECT COUNT(1)
FROM dbo.P_BI2_Screen s
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
WHERE s.TeamId=@teamId AND s.ArchivedAt IS NULL AND d.SchemaVersion<>2
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Template t
      WHERE t.TeamId=s.TeamId AND t.OriginScreenId=s.ScreenId);";

            return Convert.ToInt32(_db.ExecuteScalar(
                sql,
                Parameters(Parameter("@teamId", teamId, DbType.String))));
        }

        /// <summary>
        /// Inside one transaction, turns each active, module-less screen of the team whose draft is
        /// on schema 2 into a TEAM template with version 1. Screens that are already a template
        /// origin are skipped.
        /// </summary>
        public void MigrateStandaloneV2Screens(string teamId)
        {
            // The first INSERT creates the template rows, copying the screen's name, creator and
            // thumbnail id and storing the screen GUID as OriginScreenId. The second INSERT finds
            // templates of this team that have an OriginScreenId but no version yet, and gives
            // each a version 1 with the draft's document and checksum. It reaches the new rows
            // through OriginScreenId, since no internal ids are captured from the first INSERT.
            // The NOT EXISTS guards make a repeated call insert nothing for screens already
            // converted, and XACT_ABORT rolls back both steps if either fails.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
INSERT dbo.P_BI2_Template
    (TemplateId,TeamId,Name,SourceType,CurrentVersionNo,ThumbnailAssetId,
     RequiresConfiguration,CreatedBy,CreatedAt,UpdatedBy,UpdatedAt,
     ArchivedAt,GroupId,OriginScreenId)
SELECT NEWID(),s.TeamId,s.Name,N'TEAM',1,s.ThumbnailAssetId,0,
       s.CreatedBy,s.CreatedAt,d.UpdatedBy,d.UpdatedAt,NULL,NULL,s.ScreenId
FROM dbo.P_BI2_Screen s
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id
WHERE s.TeamId=@teamId AND s.ArchivedAt IS NULL AND d.SchemaVersion=2
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Module m WHERE m.ScreenId=s.ScreenId)
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_Template t
      WHERE t.TeamId=s.TeamId AND t.OriginScreenId=s.ScreenId);

INSERT dbo.P_BI2_TemplateVersion
    (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
     CreatedBy,CreatedAt,ReleaseNote)
SELECT NEWID(),t.Id,1,2,d.DocumentJson,d.Checksum,d.UpdatedBy,d.UpdatedAt,
       N'独立大屏自动转换为团队模板'
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_Screen s
  ON s.TeamId=t.TeamId AND s.ScreenId=t.OriginScreenId
JOIN dbo.P_BI2_ScreenDraft d ON d.ScreenId=s.Id AND d.SchemaVersion=2
WHERE t.TeamId=@teamId AND t.OriginScreenId IS NOT NULL
  AND NOT EXISTS(
      SELECT 1 FROM dbo.P_BI2_TemplateVersion v WHERE v.TemplateId=t.Id);
COMMIT TRANSACTION;";

            _db.ExecuteNonQuery(
                sql,
                Parameters(Parameter("@teamId", teamId, DbType.String)));
        }

        /// <summary>
        /// Loads a template with its current version's document for viewing. A template is visible
        /// if it is an unarchived non-PERSONAL template of the team, a PERSONAL template the caller
        /// created, or a BUILTIN template with no team. Anything else gives null. The inner join
        /// also gives null when no version row matches CurrentVersionNo.
        /// </summary>
        public TemplateDto GetTemplate(Guid templateId, string teamId, string userId)
        {
            const string sql = @"
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt,
       g.GroupId,g.Name GroupName,t.OriginScreenId
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_TemplateGroup g
  ON g.Id=t.GroupId AND g.ArchivedAt IS NULL
WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL
  AND (
      (t.TeamId=@teamId AND
       (t.SourceType<>'PERSONAL' OR t.CreatedBy=@userId))
      OR (t.TeamId IS NULL AND t.SourceType='BUILTIN')
  );";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String)));
            return table.Rows.Count == 0 ? null : MapTemplate(table.Rows[0]);
        }

        /// <summary>
        /// Works like GetTemplate but returns the version named by versionNo instead of the current
        /// one. Here admin also opens other users' PERSONAL templates in the team. A versionNo that
        /// does not exist returns null.
        /// </summary>
        public TemplateDto GetTemplateVersion(
            Guid templateId,
            int versionNo,
            string teamId,
            string userId,
            bool admin = false)
        {
            // The version comes from @versionNo in the join, so the document can be older than
            // CurrentVersionNo while the name, thumbnail and group still show the template's
            // current state.
            const string sql = @"
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt,
       g.GroupId,g.Name GroupName,t.OriginScreenId
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=@versionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_TemplateGroup g
  ON g.Id=t.GroupId AND g.ArchivedAt IS NULL
WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL
   AND ((t.TeamId=@teamId AND
         (t.SourceType<>'PERSONAL' OR t.CreatedBy=@userId OR @admin=1))
        OR (t.TeamId IS NULL AND t.SourceType='BUILTIN'));";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@versionNo", versionNo, DbType.Int32),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean)));
            return table.Rows.Count == 0 ? null : MapTemplate(table.Rows[0]);
        }

        /// <summary>
        /// Loads the current version only for templates the caller may edit: PERSONAL or TEAM rows
        /// of this team, created by the caller unless admin is true. BUILTIN templates never
        /// qualify, so null covers missing, archived, foreign and not-editable templates alike.
        /// </summary>
        public TemplateDto GetEditableTemplate(
            Guid templateId,
            string teamId,
            string userId,
            bool admin)
        {
            const string sql = @"
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt,
       g.GroupId,g.Name GroupName,t.OriginScreenId
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_TemplateGroup g ON g.Id=t.GroupId
WHERE t.TemplateId=@templateId AND t.TeamId=@teamId
  AND t.SourceType IN ('PERSONAL','TEAM') AND t.ArchivedAt IS NULL
  AND (t.CreatedBy=@userId OR @admin=1);";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean)));
            return table.Rows.Count == 0 ? null : MapTemplate(table.Rows[0]);
        }

        /// <summary>
        /// Saves a screen draft as a new PERSONAL template owned by userId. Version 1 holds
        /// draft.SchemaVersion, draft.DocumentJson and the given checksum. Returns null when the
        /// screen is not an unarchived screen of this team.
        /// </summary>
        public TemplateDto CreateTemplate(
            ScreenDraftDto draft,
            string teamId,
            string userId,
            string name,
            byte[] checksum)
        {
            // The screen's thumbnail id is read first and reused on the template, and @@ROWCOUNT
            // right after that SELECT tells whether the screen exists. SCOPE_IDENTITY gives the
            // new template's internal Id, which the version row needs as its TemplateId. The
            // result row is built from variables instead of being read back, with timestamps from
            // a fresh SYSUTCDATETIME call. The one-row seed keeps the result at exactly one row
            // even when the asset join finds nothing.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @templateId uniqueidentifier=NEWID(),@internalId bigint,
        @versionId uniqueidentifier=NEWID(),@thumbnailAssetId bigint;
SELECT @thumbnailAssetId=ThumbnailAssetId
FROM dbo.P_BI2_Screen
WHERE ScreenId=@screenId AND TeamId=@teamId AND ArchivedAt IS NULL;
IF @@ROWCOUNT=0
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) TemplateId;
    RETURN;
END;
INSERT dbo.P_BI2_Template
    (TemplateId,TeamId,Name,SourceType,CurrentVersionNo,ThumbnailAssetId,
     RequiresConfiguration,CreatedBy,UpdatedBy)
VALUES
    (@templateId,@teamId,@name,'PERSONAL',1,@thumbnailAssetId,0,@userId,@userId);
SET @internalId=SCOPE_IDENTITY();
INSERT dbo.P_BI2_TemplateVersion
    (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
     CreatedBy,ReleaseNote)
VALUES
    (@versionId,@internalId,1,@schemaVersion,@documentJson,@checksum,
     @userId,N'从大屏保存为个人模板');
COMMIT TRANSACTION;
SELECT @templateId TemplateId,@name Name,'PERSONAL' SourceType,
       1 VersionNo,@schemaVersion SchemaVersion,@documentJson DocumentJson,
       @checksum Checksum,a.AssetId ThumbnailAssetId,
       CAST(0 AS bit) RequiresConfiguration,@userId CreatedBy,
       SYSUTCDATETIME() CreatedAt,@userId UpdatedBy,SYSUTCDATETIME() UpdatedAt
FROM (SELECT 1 Marker) seed
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=@thumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png');";

            // Only ScreenId, SchemaVersion and DocumentJson are taken from the draft; the checksum
            // comes in separately as raw bytes.
            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@screenId", draft.ScreenId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String),
                Parameter("@schemaVersion", draft.SchemaVersion, DbType.Int32),
                Parameter("@documentJson", draft.DocumentJson, DbType.String),
                Parameter("@checksum", checksum, DbType.Binary)));
            // A missing screen still produces one row, whose TemplateId is NULL. The DBNull check,
            // not the row count, is what turns that case into null.
            return table.Rows.Count != 0 && table.Rows[0]["TemplateId"] != DBNull.Value
                ? MapTemplate(table.Rows[0])
                : null;
        }

        /// <summary>
        /// Creates a new screen and its draft from the current version of a template the caller can
        /// see, using the same visibility as GetTemplate. It copies the document, checksum and
        /// schema version, and the new screen starts with Status 0 and draft Revision 0. Returns
        /// null when the template is hidden, archived or missing.
        /// </summary>
        public ScreenDraftDto CreateScreenFromTemplate(
            Guid templateId,
            string teamId,
            string userId,
            string name)
        {
            // HOLDLOCK on the template read keeps the rows it read in place until commit, so the
            // copied document still matches what was selected. The thumbnail uses the same
            // template-then-origin-screen fallback as the read queries, but stores the internal
            // asset Id, which is what the screen's ThumbnailAssetId column holds.
            // @templateInternalId stays NULL when the SELECT matches nothing, and that is the
            // signal to roll back.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @templateInternalId bigint,@documentJson nvarchar(max),
        @checksum binary(32),@schemaVersion int,@screenId uniqueidentifier=NEWID(),
        @screenInternalId bigint,@thumbnailAssetId bigint;
SELECT @templateInternalId=t.Id,@documentJson=v.DocumentJson,
       @checksum=v.Checksum,@schemaVersion=v.SchemaVersion,
       @thumbnailAssetId=COALESCE(a.Id,oa.Id)
FROM dbo.P_BI2_Template t WITH (HOLDLOCK)
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL
  AND (
      (t.TeamId=@teamId AND
       (t.SourceType<>'PERSONAL' OR t.CreatedBy=@userId))
      OR (t.TeamId IS NULL AND t.SourceType='BUILTIN')
  );
IF @templateInternalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) ScreenId;
    RETURN;
END;
INSERT dbo.P_BI2_Screen
    (ScreenId,TeamId,Name,Status,ThumbnailAssetId,CreatedBy,UpdatedBy)
VALUES
    (@screenId,@teamId,@name,0,@thumbnailAssetId,@userId,@userId);
SET @screenInternalId=SCOPE_IDENTITY();
INSERT dbo.P_BI2_ScreenDraft
    (ScreenId,Revision,SchemaVersion,DocumentJson,Checksum,UpdatedBy)
VALUES
    (@screenInternalId,0,@schemaVersion,@documentJson,@checksum,@userId);
COMMIT TRANSACTION;
SELECT @screenId ScreenId,@name Name,CAST(0 AS bigint) Revision,
       @schemaVersion SchemaVersion,@documentJson DocumentJson,@checksum Checksum,
       CAST(NULL AS int) PublishedVersionNo,SYSUTCDATETIME() UpdatedAt;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String)));
            // PublishedVersionNo comes back null, since a new screen has no published version.
            return table.Rows.Count != 0 && table.Rows[0]["ScreenId"] != DBNull.Value
                ? MapScreenDraft(table.Rows[0])
                : null;
        }

        /// <summary>
        /// Lists every version of a visible template, newest VersionNo first, using the same team,
        /// PERSONAL and BUILTIN rules as GetTemplate.
        /// </summary>
        public IList<TemplateVersionDto> ListTemplateVersions(Guid templateId, string teamId, string userId)
        {
            const string sql = @"
SELECT v.VersionId,t.TemplateId,v.VersionNo,v.SchemaVersion,v.Checksum,
       v.CreatedBy,v.CreatedAt,v.ReleaseNote
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v ON v.TemplateId=t.Id
WHERE t.TemplateId=@templateId
  AND (
      (t.TeamId=@teamId AND
       (t.SourceType<>'PERSONAL' OR t.CreatedBy=@userId))
      OR (t.TeamId IS NULL AND t.SourceType='BUILTIN')
  )
ORDER BY v.VersionNo DESC;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String)));
            var results = new List<TemplateVersionDto>();
            foreach (DataRow row in table.Rows)
            {
                // Checksum is cast straight to byte[] before Hex formats it as lowercase text, so
                // each version row needs a checksum value.
                results.Add(new TemplateVersionDto
                {
                    VersionId = (Guid)row["VersionId"],
                    TemplateId = (Guid)row["TemplateId"],
                    VersionNo = Convert.ToInt32(row["VersionNo"]),
                    SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                    Checksum = Hex((byte[])row["Checksum"]),
                    CreatedBy = Convert.ToString(row["CreatedBy"]),
                    CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                    ReleaseNote = NullableString(row["ReleaseNote"])
                });
            }
            return results;
        }

        /// <summary>
        /// Renames a non-BUILTIN template of the team when the caller created it or admin is true.
        /// Returns the affected row count; 0 means not found, archived or not permitted.
        /// </summary>
        public int RenameTemplate(
            Guid templateId,
            string teamId,
            string userId,
            string name,
            bool admin)
        {
            const string sql = @"
UPDATE dbo.P_BI2_Template
SET Name=@name,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE TemplateId=@templateId AND TeamId=@teamId
  AND SourceType<>'BUILTIN' AND ArchivedAt IS NULL
  AND (CreatedBy=@userId OR @admin=1);";

            return _db.ExecuteNonQuery(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String),
                Parameter("@admin", admin, DbType.Boolean)));
        }

        /// <summary>
        /// Makes a PERSONAL template into a TEAM template by copying its current version into a new
        /// version and switching SourceType, then returns the template. A template that is already
        /// TEAM passes the checks, skips the copy and comes back unchanged. Null means not found,
        /// archived, BUILTIN, or not created by a caller who is not admin.
        /// </summary>
        public TemplateDto PublishTeamTemplate(
            Guid templateId,
            string teamId,
            string userId,
            bool admin)
        {
            // UPDLOCK with HOLDLOCK on the template row makes a concurrent publish or save wait,
            // so two batches cannot pick the same next VersionNo. For example, a PERSONAL template
            // on version 3 gets a version 4 with the same document and checksum, and
            // CurrentVersionNo becomes 4. The final SELECT has no group or origin-screen columns,
            // so GroupId, GroupName and OriginScreenId map to null and the thumbnail has no
            // origin-screen fallback.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint,@current int,@next int,@document nvarchar(max),
        @checksum binary(32),@schemaVersion int,@sourceType nvarchar(16),
        @versionId uniqueidentifier=NEWID();
SELECT @internalId=t.Id,@current=t.CurrentVersionNo,@sourceType=t.SourceType
FROM dbo.P_BI2_Template t WITH (UPDLOCK,HOLDLOCK)
WHERE t.TemplateId=@templateId AND t.TeamId=@teamId
  AND t.SourceType IN ('PERSONAL','TEAM') AND t.ArchivedAt IS NULL
  AND (t.CreatedBy=@userId OR @admin=1);
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) TemplateId;
    RETURN;
END;
IF @sourceType='PERSONAL'
BEGIN
    SELECT @document=DocumentJson,@checksum=Checksum,@schemaVersion=SchemaVersion
    FROM dbo.P_BI2_TemplateVersion
    WHERE TemplateId=@internalId AND VersionNo=@current;
    SET @next=@current+1;
    INSERT dbo.P_BI2_TemplateVersion
        (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
         CreatedBy,ReleaseNote)
    VALUES
        (@versionId,@internalId,@next,@schemaVersion,@document,@checksum,@userId,
         N'发布为团队模板');
    UPDATE dbo.P_BI2_Template
    SET SourceType='TEAM',CurrentVersionNo=@next,UpdatedBy=@userId,
        UpdatedAt=SYSUTCDATETIME()
    WHERE Id=@internalId;
END;
COMMIT TRANSACTION;
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,a.AssetId ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
WHERE t.Id=@internalId;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean)));
            // The rollback path returns a row with a NULL TemplateId, which this check maps to
            // null.
            return table.Rows.Count != 0 && table.Rows[0]["TemplateId"] != DBNull.Value
                ? MapTemplate(table.Rows[0])
                : null;
        }

        /// <summary>
        /// Creates a TEAM template with version 1, optionally inside a group. A null groupId leaves
        /// the template ungrouped. A groupId that is not an unarchived group of this team returns
        /// null and inserts nothing.
        /// </summary>
        public TemplateDto CreateTeamTemplate(
            string teamId,
            string userId,
            string name,
            Guid? groupId,
            int schemaVersion,
            string documentJson,
            byte[] checksum)
        {
            // The group row stays locked until commit, so DeleteTemplateGroup, which locks the
            // same row, cannot archive it between the check and the insert that points at its
            // internal Id. The new template has no thumbnail and no origin screen, so the reread
            // returns a NULL ThumbnailAssetId.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @templateId uniqueidentifier=NEWID(),@internalId bigint,
        @versionId uniqueidentifier=NEWID(),@groupInternalId bigint=NULL;
IF @groupId IS NOT NULL
BEGIN
    SELECT @groupInternalId=Id
    FROM dbo.P_BI2_TemplateGroup WITH (UPDLOCK,HOLDLOCK)
    WHERE GroupId=@groupId AND TeamId=@teamId AND ArchivedAt IS NULL;
    IF @groupInternalId IS NULL
    BEGIN
        ROLLBACK TRANSACTION;
        SELECT CAST(NULL AS uniqueidentifier) TemplateId;
        RETURN;
    END;
END;
INSERT dbo.P_BI2_Template
    (TemplateId,TeamId,Name,SourceType,CurrentVersionNo,ThumbnailAssetId,
     RequiresConfiguration,CreatedBy,UpdatedBy,GroupId)
VALUES
    (@templateId,@teamId,@name,'TEAM',1,NULL,0,@userId,@userId,
     @groupInternalId);
SET @internalId=SCOPE_IDENTITY();
INSERT dbo.P_BI2_TemplateVersion
    (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
     CreatedBy,ReleaseNote)
VALUES
    (@versionId,@internalId,1,@schemaVersion,@documentJson,@checksum,
     @userId,N'新建团队模板');
COMMIT TRANSACTION;
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt,
       g.GroupId,g.Name GroupName,t.OriginScreenId
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_TemplateGroup g ON g.Id=t.GroupId
WHERE t.Id=@internalId;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String),
                Parameter("@groupId", groupId, DbType.Guid),
                Parameter("@schemaVersion", schemaVersion, DbType.Int32),
                Parameter("@documentJson", documentJson, DbType.String),
                Parameter("@checksum", checksum, DbType.Binary)));
            return table.Rows.Count != 0 && table.Rows[0]["TemplateId"] != DBNull.Value
                ? MapTemplate(table.Rows[0])
                : null;
        }

        /// <summary>
        /// Adds a new group at the end of the team's order. SortOrder is the highest unarchived
        /// value plus one, or 0 for the team's first group, so existing values 0, 1 and 4 give 5.
        /// The row is read back and passed through SingleRow, so a missing row throws instead of
        /// returning null.
        /// </summary>
        public TemplateGroupDto CreateTemplateGroup(string teamId, string userId, string name)
        {
            const string sql = @"
DECLARE @groupId uniqueidentifier=NEWID(),@sortOrder int;
SELECT @sortOrder=ISNULL(MAX(SortOrder),-1)+1
FROM dbo.P_BI2_TemplateGroup WITH (UPDLOCK,HOLDLOCK)
WHERE TeamId=@teamId AND ArchivedAt IS NULL;
INSERT dbo.P_BI2_TemplateGroup
    (GroupId,TeamId,Name,SortOrder,CreatedBy,UpdatedBy)
VALUES(@groupId,@teamId,@name,@sortOrder,@userId,@userId);
SELECT GroupId,Name,SortOrder,CreatedAt,UpdatedBy,UpdatedAt
FROM dbo.P_BI2_TemplateGroup WHERE GroupId=@groupId;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String)));
            return MapTemplateGroup(SingleRow(table));
        }

        /// <summary>
        /// Returns 1 when an unarchived group of this team was renamed, and 0 otherwise.
        /// </summary>
        public int RenameTemplateGroup(Guid groupId, string teamId, string userId, string name)
        {
            const string sql = @"
UPDATE dbo.P_BI2_TemplateGroup
SET Name=@name,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE GroupId=@groupId AND TeamId=@teamId AND ArchivedAt IS NULL;";

            return _db.ExecuteNonQuery(sql, Parameters(
                Parameter("@groupId", groupId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String)));
        }

        /// <summary>
        /// Applies each SortOrder with a separate UPDATE and returns the total number of rows
        /// changed. Ids that are missing, archived or from another team add 0, and an empty list
        /// returns 0 without any query.
        /// </summary>
        public int ReorderTemplateGroups(
            string teamId,
            string userId,
            IList<TemplateGroupOrderDto> groups)
        {
            const string sql = @"
UPDATE dbo.P_BI2_TemplateGroup
SET SortOrder=@sortOrder,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE GroupId=@groupId AND TeamId=@teamId AND ArchivedAt IS NULL;";

            int affected = 0;
            foreach (TemplateGroupOrderDto group in groups)
            {
                affected += _db.ExecuteNonQuery(sql, Parameters(
                    Parameter("@sortOrder", group.SortOrder, DbType.Int32),
                    Parameter("@userId", userId, DbType.String),
                    Parameter("@groupId", group.GroupId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String)));
            }
            return affected;
        }

        /// <summary>
        /// Soft-deletes a group. Its unarchived templates are first moved to ungrouped, and then
        /// the group gets an ArchivedAt stamp. Returns 1 on success, and 0 when the group is not an
        /// unarchived group of this team.
        /// </summary>
        public int DeleteTemplateGroup(Guid groupId, string teamId, string userId)
        {
            // Locking the group row first means a concurrent CreateTeamTemplate cannot attach a
            // template to it between the ungrouping and the archive stamp.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint;
SELECT @internalId=Id
FROM dbo.P_BI2_TemplateGroup WITH (UPDLOCK,HOLDLOCK)
WHERE GroupId=@groupId AND TeamId=@teamId AND ArchivedAt IS NULL;
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(0 AS int);
    RETURN;
END;
UPDATE dbo.P_BI2_Template
SET GroupId=NULL,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE GroupId=@internalId AND TeamId=@teamId AND ArchivedAt IS NULL;
UPDATE dbo.P_BI2_TemplateGroup
SET ArchivedAt=SYSUTCDATETIME(),UpdatedBy=@userId,
    UpdatedAt=SYSUTCDATETIME()
WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT CAST(1 AS int);";

            // ExecuteScalar reads the first column of the first row, which is the literal 0 or 1
            // that each path selects.
            return Convert.ToInt32(_db.ExecuteScalar(sql, Parameters(
                Parameter("@groupId", groupId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String))));
        }

        /// <summary>
        /// Moves a TEAM template into a group, or out of any group when groupId is null. Returns 0
        /// when the given group is missing or archived. Otherwise it returns the UPDATE's row
        /// count, which is 0 for anything that is not an unarchived TEAM template of this team.
        /// </summary>
        public int MoveTemplateToGroup(
            Guid templateId,
            Guid? groupId,
            string teamId,
            string userId)
        {
            // SELECT @@ROWCOUNT comes right after the UPDATE, so it reports that statement's count
            // before anything else can reset it.
            const string sql = @"
DECLARE @groupInternalId bigint=NULL;
IF @groupId IS NOT NULL
BEGIN
    SELECT @groupInternalId=Id
    FROM dbo.P_BI2_TemplateGroup
    WHERE GroupId=@groupId AND TeamId=@teamId AND ArchivedAt IS NULL;
    IF @groupInternalId IS NULL
    BEGIN
        SELECT CAST(0 AS int);
        RETURN;
    END;
END;
UPDATE dbo.P_BI2_Template
SET GroupId=@groupInternalId,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE TemplateId=@templateId AND TeamId=@teamId AND SourceType='TEAM'
  AND ArchivedAt IS NULL;
SELECT @@ROWCOUNT;";

            return Convert.ToInt32(_db.ExecuteScalar(sql, Parameters(
                Parameter("@groupId", groupId, DbType.Guid),
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String))));
        }

        /// <summary>
        /// Creates a PERSONAL template with version 1 directly from a document instead of a screen,
        /// so it has no thumbnail, no group and no origin screen.
        /// </summary>
        public TemplateDto CreatePersonalTemplate(
            string teamId,
            string userId,
            string name,
            int schemaVersion,
            string documentJson,
            byte[] checksum)
        {
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @templateId uniqueidentifier=NEWID(),@internalId bigint,
        @versionId uniqueidentifier=NEWID();
INSERT dbo.P_BI2_Template
    (TemplateId,TeamId,Name,SourceType,CurrentVersionNo,ThumbnailAssetId,
     RequiresConfiguration,CreatedBy,UpdatedBy)
VALUES
    (@templateId,@teamId,@name,'PERSONAL',1,NULL,0,@userId,@userId);
SET @internalId=SCOPE_IDENTITY();
INSERT dbo.P_BI2_TemplateVersion
    (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
     CreatedBy,ReleaseNote)
VALUES
    (@versionId,@internalId,1,@schemaVersion,@documentJson,@checksum,
     @userId,N'新建私人模板');
COMMIT TRANSACTION;
SELECT @templateId TemplateId,@name Name,'PERSONAL' SourceType,
       1 VersionNo,@schemaVersion SchemaVersion,@documentJson DocumentJson,
       @checksum Checksum,CAST(NULL AS uniqueidentifier) ThumbnailAssetId,
       CAST(0 AS bit) RequiresConfiguration,@userId CreatedBy,
       SYSUTCDATETIME() CreatedAt,@userId UpdatedBy,SYSUTCDATETIME() UpdatedAt;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@name", name, DbType.String),
                Parameter("@schemaVersion", schemaVersion, DbType.Int32),
                Parameter("@documentJson", documentJson, DbType.String),
                Parameter("@checksum", checksum, DbType.Binary)));
            // The batch's last statement always selects one row built from its variables, and
            // SingleRow throws if that row is absent.
            return MapTemplate(SingleRow(table));
        }

        /// <summary>
        /// Saves a new version of a template the caller may edit, PERSONAL or TEAM, and renames it
        /// in the same step. expectedVersionNo is an optimistic-concurrency check. With expected 5
        /// and CurrentVersionNo 5, the document is stored as version 6 and CurrentVersionNo becomes
        /// 6. If someone else has already saved version 6, no row matches and the method returns
        /// null.
        /// </summary>
        public TemplateDto SavePersonalTemplate(
            Guid templateId,
            string teamId,
            string userId,
            bool admin,
            int expectedVersionNo,
            string name,
            int schemaVersion,
            string documentJson,
            byte[] checksum)
        {
            // The locking read checks the expected version and computes the next number in one
            // step. If two saves carry the same expected version, the second waits on the lock and
            // then finds CurrentVersionNo changed, so both cannot insert the same VersionNo.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint,@nextVersionNo int,
        @versionId uniqueidentifier=NEWID();
SELECT @internalId=t.Id,@nextVersionNo=t.CurrentVersionNo+1
FROM dbo.P_BI2_Template t WITH (UPDLOCK,HOLDLOCK)
WHERE t.TemplateId=@templateId AND t.TeamId=@teamId
  AND t.SourceType IN ('PERSONAL','TEAM') AND t.ArchivedAt IS NULL
  AND t.CurrentVersionNo=@expectedVersionNo
  AND (t.CreatedBy=@userId OR @admin=1);
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) TemplateId;
    RETURN;
END;
INSERT dbo.P_BI2_TemplateVersion
    (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
     CreatedBy,ReleaseNote)
VALUES
    (@versionId,@internalId,@nextVersionNo,@schemaVersion,@documentJson,
     @checksum,@userId,N'设计器保存');
UPDATE dbo.P_BI2_Template
SET Name=@name,CurrentVersionNo=@nextVersionNo,UpdatedBy=@userId,
    UpdatedAt=SYSUTCDATETIME()
WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,COALESCE(a.AssetId,oa.AssetId) ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt,
       g.GroupId,g.Name GroupName,t.OriginScreenId
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_Screen os
  ON os.ScreenId=t.OriginScreenId AND os.TeamId=t.TeamId
  AND os.ArchivedAt IS NULL
LEFT JOIN dbo.P_BI2_Asset oa
  ON oa.Id=os.ThumbnailAssetId AND oa.ArchivedAt IS NULL
  AND oa.MediaType IN ('image/webp','image/png')
LEFT JOIN dbo.P_BI2_TemplateGroup g ON g.Id=t.GroupId
WHERE t.Id=@internalId;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean),
                Parameter("@expectedVersionNo", expectedVersionNo, DbType.Int32),
                Parameter("@name", name, DbType.String),
                Parameter("@schemaVersion", schemaVersion, DbType.Int32),
                Parameter("@documentJson", documentJson, DbType.String),
                Parameter("@checksum", checksum, DbType.Binary)));
            return table.Rows.Count != 0 && table.Rows[0]["TemplateId"] != DBNull.Value
                ? MapTemplate(table.Rows[0])
                : null;
        }

        /// <summary>
        /// Turns a TEAM template back into a PERSONAL one without adding a version; its group and
        /// current document stay as they are. Null means the row is not an unarchived TEAM template
        /// of this team, or the caller is neither its creator nor admin.
        /// </summary>
        public TemplateDto UnpublishTeamTemplate(
            Guid templateId,
            string teamId,
            string userId,
            bool admin)
        {
            // The template row is locked while its SourceType is checked and changed, so a
            // concurrent publish or save on the same row waits for this one.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint;
SELECT @internalId=t.Id
FROM dbo.P_BI2_Template t WITH (UPDLOCK,HOLDLOCK)
WHERE t.TemplateId=@templateId AND t.TeamId=@teamId
  AND t.SourceType='TEAM' AND t.ArchivedAt IS NULL
  AND (t.CreatedBy=@userId OR @admin=1);
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) TemplateId;
    RETURN;
END;
UPDATE dbo.P_BI2_Template
SET SourceType='PERSONAL',UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT t.TemplateId,t.Name,t.SourceType,v.VersionNo,v.SchemaVersion,
       v.DocumentJson,v.Checksum,a.AssetId ThumbnailAssetId,
       t.RequiresConfiguration,t.CreatedBy,t.CreatedAt,t.UpdatedBy,t.UpdatedAt
FROM dbo.P_BI2_Template t
JOIN dbo.P_BI2_TemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
LEFT JOIN dbo.P_BI2_Asset a
  ON a.Id=t.ThumbnailAssetId AND a.ArchivedAt IS NULL
  AND a.MediaType IN ('image/webp','image/png')
WHERE t.Id=@internalId;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean)));
            return table.Rows.Count != 0 && table.Rows[0]["TemplateId"] != DBNull.Value
                ? MapTemplate(table.Rows[0])
                : null;
        }

        /// <summary>
        /// Soft-archives a non-BUILTIN template by stamping ArchivedAt and leaves its versions in
        /// place. Returns the row count, which is 0 when the template is already archived, missing
        /// or not permitted.
        /// </summary>
        public int ArchiveTemplate(
            Guid templateId,
            string teamId,
            string userId,
            bool admin)
        {
            const string sql = @"
UPDATE dbo.P_BI2_Template
SET ArchivedAt=SYSUTCDATETIME(),UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE TemplateId=@templateId AND TeamId=@teamId
  AND SourceType<>'BUILTIN' AND ArchivedAt IS NULL
  AND (CreatedBy=@userId OR @admin=1);";

            return _db.ExecuteNonQuery(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean)));
        }

        /// <summary>
        /// Inserts the metadata row for an uploaded file, including the caller-supplied assetId and
        /// storageKey. It then reads the row back so that database-filled columns such as CreatedAt
        /// are returned.
        /// </summary>
        public AssetDto CreateAsset(
            string teamId,
            string userId,
            Guid assetId,
            string originalFileName,
            string storageKey,
            string mediaType,
            string extension,
            long fileSizeBytes,
            byte[] sha256,
            int? width,
            int? height,
            string purpose)
        {
            const string sql = @"
INSERT dbo.P_BI2_Asset
    (AssetId,TeamId,OriginalFileName,StorageKey,MediaType,Extension,
     FileSizeBytes,Sha256,Width,Height,Purpose,CreatedBy)
VALUES
    (@assetId,@teamId,@originalFileName,@storageKey,@mediaType,@extension,
     @fileSizeBytes,@sha256,@width,@height,@purpose,@userId);
SELECT AssetId,OriginalFileName,MediaType,Extension,FileSizeBytes,Sha256,
       Width,Height,Purpose,CreatedAt,ArchivedAt
FROM dbo.P_BI2_Asset WHERE AssetId=@assetId;";

            // A null width or height is sent as SQL NULL through Parameter, so files without pixel
            // dimensions can be stored.
            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@assetId", assetId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@originalFileName", originalFileName, DbType.String),
                Parameter("@storageKey", storageKey, DbType.String),
                Parameter("@mediaType", mediaType, DbType.String),
                Parameter("@extension", extension, DbType.String),
                Parameter("@fileSizeBytes", fileSizeBytes, DbType.Int64),
                Parameter("@sha256", sha256, DbType.Binary),
                Parameter("@width", width, DbType.Int32),
                Parameter("@height", height, DbType.Int32),
                Parameter("@purpose", purpose, DbType.String)));
            return MapAsset(SingleRow(table));
        }

        /// <summary>
        /// Lists the team's assets newest first. Assets whose TeamId is NULL are not included,
        /// unlike in GetAsset.
        /// </summary>
        public IList<AssetDto> ListAssets(string teamId, bool includeArchived)
        {
            const string sql = @"
SELECT AssetId,OriginalFileName,MediaType,Extension,FileSizeBytes,Sha256,
       Width,Height,Purpose,CreatedAt,ArchivedAt
FROM dbo.P_BI2_Asset
WHERE TeamId=@teamId AND (@includeArchived=1 OR ArchivedAt IS NULL)
ORDER BY CreatedAt DESC,Id DESC;";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@includeArchived", includeArchived, DbType.Boolean)));
            var results = new List<AssetDto>();
            foreach (DataRow row in table.Rows)
            {
                results.Add(MapAsset(row));
            }
            return results;
        }

        /// <summary>
        /// Resolves an asset for reading its content, including the StorageKey that list results
        /// leave out. Assets with a NULL TeamId can be read from any team; SetTemplateThumbnail
        /// puts assets into that state for BUILTIN templates.
        /// </summary>
        public AssetContentDto GetAsset(Guid assetId, string teamId)
        {
            const string sql = @"
SELECT AssetId,OriginalFileName,StorageKey,MediaType,FileSizeBytes,Sha256
FROM dbo.P_BI2_Asset
WHERE AssetId=@assetId AND ArchivedAt IS NULL
  AND (TeamId=@teamId OR TeamId IS NULL);";

            DataTable table = _db.ExecuteDataTable(sql, Parameters(
                Parameter("@assetId", assetId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String)));
            // Null means no unarchived asset with this id exists for this team or among the
            // team-less assets.
            if (table.Rows.Count == 0) return null;
            DataRow row = table.Rows[0];
            return new AssetContentDto
            {
                AssetId = (Guid)row["AssetId"],
                OriginalFileName = Convert.ToString(row["OriginalFileName"]),
                StorageKey = Convert.ToString(row["StorageKey"]),
                MediaType = Convert.ToString(row["MediaType"]),
                FileSizeBytes = Convert.ToInt64(row["FileSizeBytes"]),
                Sha256 = Hex((byte[])row["Sha256"])
            };
        }

        /// <summary>
        /// Archives an asset only when nothing refers to it. Returns -1 if it is referenced, 1 if
        /// it was archived, and 0 if it is missing, already archived or belongs to another team.
        /// </summary>
        public int ArchiveAsset(Guid assetId, string teamId, string userId)
        {
            // A reference is a thumbnail column on any screen or template, or the asset id's
            // 36-character text inside a screen draft, screen version or template version document
            // of the same team, found with LIKE. The reference check sits inside IF EXISTS on the
            // asset itself, so a missing asset skips the check and falls through to an UPDATE that
            // changes nothing.
            const string referencedSql = @"
IF EXISTS
(
    SELECT 1
    FROM dbo.P_BI2_Asset a
    WHERE a.AssetId=@assetId AND a.TeamId=@teamId AND a.ArchivedAt IS NULL
      AND
      (
          EXISTS(SELECT 1 FROM dbo.P_BI2_Screen s WHERE s.ThumbnailAssetId=a.Id)
          OR EXISTS(SELECT 1 FROM dbo.P_BI2_Template t WHERE t.ThumbnailAssetId=a.Id)
          OR EXISTS(
              SELECT 1
              FROM dbo.P_BI2_ScreenDraft d
              JOIN dbo.P_BI2_Screen s ON s.Id=d.ScreenId
              WHERE s.TeamId=a.TeamId
                AND d.DocumentJson LIKE
                    '%' + CONVERT(nvarchar(36),@assetId) + '%')
          OR EXISTS(
              SELECT 1
              FROM dbo.P_BI2_ScreenVersion v
              JOIN dbo.P_BI2_Screen s ON s.Id=v.ScreenId
              WHERE s.TeamId=a.TeamId
                AND v.DocumentJson LIKE
                    '%' + CONVERT(nvarchar(36),@assetId) + '%')
          OR EXISTS(
              SELECT 1
              FROM dbo.P_BI2_TemplateVersion tv
              JOIN dbo.P_BI2_Template t ON t.Id=tv.TemplateId
              WHERE t.TeamId=a.TeamId
                AND tv.DocumentJson LIKE
                    '%' + CONVERT(nvarchar(36),@assetId) + '%')
      )
)
BEGIN
    SELECT CAST(-1 AS int);
    RETURN;
END;
UPDATE dbo.P_BI2_Asset
SET ArchivedAt=SYSUTCDATETIME(),ArchivedBy=@userId
WHERE AssetId=@assetId AND TeamId=@teamId AND ArchivedAt IS NULL;
SELECT @@ROWCOUNT;";

            return Convert.ToInt32(_db.ExecuteScalar(referencedSql, Parameters(
                Parameter("@assetId", assetId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String))));
        }

        /// <summary>
        /// Points a screen at a thumbnail asset. Joining on the asset means the update happens only
        /// when the asset is an unarchived webp or png of the screen's own team; otherwise the
        /// method returns 0.
        /// </summary>
        public int SetScreenThumbnail(Guid screenId, Guid assetId, string teamId, string userId)
        {
            const string sql = @"
UPDATE s
SET ThumbnailAssetId=a.Id,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
FROM dbo.P_BI2_Screen s
JOIN dbo.P_BI2_Asset a
  ON a.AssetId=@assetId AND a.TeamId=s.TeamId
  AND a.ArchivedAt IS NULL AND a.MediaType IN ('image/webp','image/png')
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId AND s.ArchivedAt IS NULL;";

            return _db.ExecuteNonQuery(sql, Parameters(
                Parameter("@screenId", screenId, DbType.Guid),
                Parameter("@assetId", assetId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String)));
        }

        /// <summary>
        /// Sets a template's thumbnail. Returns 1 on success, 0 when the template or asset fails
        /// its checks, and -1 when a BUILTIN template is given an asset that is already referenced.
        /// TEAM and PERSONAL templates need the caller to be the creator or admin, and BUILTIN
        /// templates need admin. expectedVersionNo must still equal CurrentVersionNo, so an editor
        /// holding a stale version gets 0.
        /// </summary>
        public int SetTemplateThumbnail(
            Guid templateId,
            Guid assetId,
            int expectedVersionNo,
            string teamId,
            string userId,
            bool admin)
        {
            // The asset must belong to this team, have been created by the caller, be unarchived,
            // have purpose 'thumbnail', and be webp or png. For a BUILTIN template the asset's
            // TeamId is cleared, which removes it from the team's asset list and makes it readable
            // from every team through GetAsset. The reference check before that refuses to detach
            // an asset that screens, templates or documents still use. Both rows stay locked, so
            // the checks still hold at the final UPDATE.
            const string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @templateInternalId bigint,@assetInternalId bigint,
        @sourceType nvarchar(20);
SELECT @templateInternalId=t.Id,@sourceType=t.SourceType
FROM dbo.P_BI2_Template t WITH (UPDLOCK,HOLDLOCK)
WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL
  AND t.CurrentVersionNo=@expectedVersionNo
  AND
  (
      (t.TeamId=@teamId AND t.SourceType IN ('PERSONAL','TEAM')
       AND (t.CreatedBy=@userId OR @admin=1))
      OR (t.TeamId IS NULL AND t.SourceType='BUILTIN' AND @admin=1)
  );
IF @templateInternalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(0 AS int);
    RETURN;
END;
SELECT @assetInternalId=a.Id
FROM dbo.P_BI2_Asset a WITH (UPDLOCK,HOLDLOCK)
WHERE a.AssetId=@assetId AND a.TeamId=@teamId AND a.CreatedBy=@userId
  AND a.ArchivedAt IS NULL AND a.Purpose='thumbnail'
  AND a.MediaType IN ('image/webp','image/png');
IF @assetInternalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(0 AS int);
    RETURN;
END;
IF @sourceType='BUILTIN'
BEGIN
    IF EXISTS(
        SELECT 1 FROM dbo.P_BI2_Screen s
        WHERE s.ThumbnailAssetId=@assetInternalId
        UNION ALL
        SELECT 1 FROM dbo.P_BI2_Template t
        WHERE t.ThumbnailAssetId=@assetInternalId
        UNION ALL
        SELECT 1
        FROM dbo.P_BI2_ScreenDraft d
        JOIN dbo.P_BI2_Screen s ON s.Id=d.ScreenId
        WHERE s.TeamId=@teamId
          AND d.DocumentJson LIKE '%' + CONVERT(nvarchar(36),@assetId) + '%'
        UNION ALL
        SELECT 1
        FROM dbo.P_BI2_ScreenVersion v
        JOIN dbo.P_BI2_Screen s ON s.Id=v.ScreenId
        WHERE s.TeamId=@teamId
          AND v.DocumentJson LIKE '%' + CONVERT(nvarchar(36),@assetId) + '%'
        UNION ALL
        SELECT 1
        FROM dbo.P_BI2_TemplateVersion tv
        JOIN dbo.P_BI2_Template t ON t.Id=tv.TemplateId
        WHERE t.TeamId=@teamId
          AND tv.DocumentJson LIKE '%' + CONVERT(nvarchar(36),@assetId) + '%'
    )
    BEGIN
        ROLLBACK TRANSACTION;
        SELECT CAST(-1 AS int);
        RETURN;
    END;
    UPDATE dbo.P_BI2_Asset SET TeamId=NULL WHERE Id=@assetInternalId;
END;
UPDATE dbo.P_BI2_Template
SET ThumbnailAssetId=@assetInternalId,UpdatedBy=@userId,
    UpdatedAt=SYSUTCDATETIME()
WHERE Id=@templateInternalId;
COMMIT TRANSACTION;
SELECT CAST(1 AS int);";

            return Convert.ToInt32(_db.ExecuteScalar(sql, Parameters(
                Parameter("@templateId", templateId, DbType.Guid),
                Parameter("@assetId", assetId, DbType.Guid),
                Parameter("@expectedVersionNo", expectedVersionNo, DbType.Int32),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String),
                Parameter("@admin", admin, DbType.Boolean))));
        }

        private DbParameter Parameter(string name, object value, DbType type)
        {
            return _db.GetParameter(name, value ?? DBNull.Value, type);
        }

        /// <summary>
        /// Only gathers the params arguments into an array, so each call site reads as a single
        /// list.
        /// </summary>
        private static DbParameter[] Parameters(params DbParameter[] parameters)
        {
            return parameters;
        }

        /// <summary>
        /// Used after batches whose last statement selects the new row; an empty result is treated
        /// as an error rather than as null.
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
        /// GroupId and GroupName are read only when the query selected them. QueryTemplateCatalog
        /// selects them; ListTemplates does not, so both come back null there.
        /// </summary>
        private static TemplateSummaryDto MapTemplateSummary(DataRow row)
        {
            return new TemplateSummaryDto
            {
                TemplateId = (Guid)row["TemplateId"],
                Name = Convert.ToString(row["Name"]),
                SourceType = Convert.ToString(row["SourceType"]),
                CurrentVersionNo = Convert.ToInt32(row["CurrentVersionNo"]),
                ThumbnailAssetId = NullableGuid(row["ThumbnailAssetId"]),
                RequiresConfiguration = Convert.ToBoolean(row["RequiresConfiguration"]),
                CreatedBy = Convert.ToString(row["CreatedBy"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                ArchivedAt = NullableDateTime(row["ArchivedAt"]),
                GroupId = row.Table.Columns.Contains("GroupId")
                    ? NullableGuid(row["GroupId"])
                    : null,
                GroupName = row.Table.Columns.Contains("GroupName")
                    ? NullableString(row["GroupName"])
                    : null
            };
        }

        /// <summary>
        /// Shared by every single-template read and write. The column checks let results without
        /// group or origin-screen columns, such as those from CreateTemplate or
        /// PublishTeamTemplate, map with those fields set to null. The checksum is turned into
        /// lowercase hex.
        /// </summary>
        private static TemplateDto MapTemplate(DataRow row)
        {
            return new TemplateDto
            {
                TemplateId = (Guid)row["TemplateId"],
                Name = Convert.ToString(row["Name"]),
                SourceType = Convert.ToString(row["SourceType"]),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                Checksum = Hex((byte[])row["Checksum"]),
                ThumbnailAssetId = NullableGuid(row["ThumbnailAssetId"]),
                RequiresConfiguration = Convert.ToBoolean(row["RequiresConfiguration"]),
                CreatedBy = Convert.ToString(row["CreatedBy"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                GroupId = row.Table.Columns.Contains("GroupId")
                    ? NullableGuid(row["GroupId"])
                    : null,
                GroupName = row.Table.Columns.Contains("GroupName")
                    ? NullableString(row["GroupName"])
                    : null,
                OriginScreenId = row.Table.Columns.Contains("OriginScreenId")
                    ? NullableGuid(row["OriginScreenId"])
                    : null
            };
        }

        private static TemplateGroupDto MapTemplateGroup(DataRow row)
        {
            return new TemplateGroupDto
            {
                GroupId = (Guid)row["GroupId"],
                Name = Convert.ToString(row["Name"]),
                SortOrder = Convert.ToInt32(row["SortOrder"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        /// <summary>
        /// Maps the row returned by CreateScreenFromTemplate. PublishedVersionNo is set to null
        /// without reading the column.
        /// </summary>
        private static ScreenDraftDto MapScreenDraft(DataRow row)
        {
            return new ScreenDraftDto
            {
                ScreenId = (Guid)row["ScreenId"],
                Name = Convert.ToString(row["Name"]),
                Revision = Convert.ToInt64(row["Revision"]),
                SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                Checksum = Hex((byte[])row["Checksum"]),
                PublishedVersionNo = null,
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
            };
        }

        /// <summary>
        /// Width and Height may be NULL and then map to null, and Sha256 is turned into lowercase
        /// hex.
        /// </summary>
        private static AssetDto MapAsset(DataRow row)
        {
            return new AssetDto
            {
                AssetId = (Guid)row["AssetId"],
                OriginalFileName = Convert.ToString(row["OriginalFileName"]),
                MediaType = Convert.ToString(row["MediaType"]),
                Extension = Convert.ToString(row["Extension"]),
                FileSizeBytes = Convert.ToInt64(row["FileSizeBytes"]),
                Sha256 = Hex((byte[])row["Sha256"]),
                Width = NullableInt(row["Width"]),
                Height = NullableInt(row["Height"]),
                Purpose = Convert.ToString(row["Purpose"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                ArchivedAt = NullableDateTime(row["ArchivedAt"])
            };
        }

        /// <summary>
        /// Formats bytes as lowercase hex with no separators. BitConverter gives "AB-01" for {0xAB,
        /// 0x01}, which becomes "ab01". A null array gives an empty string.
        /// </summary>
        private static string Hex(byte[] value)
        {
            return value == null ? string.Empty : BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Treats both a null reference and DBNull as missing, and the other Nullable helpers
        /// follow the same rule.
        /// </summary>
        private static string NullableString(object value)
        {
            return value == null || value == DBNull.Value ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Casts directly, so a non-NULL value must already be a Guid, as a uniqueidentifier column
        /// provides.
        /// </summary>
        private static Guid? NullableGuid(object value)
        {
            return value == null || value == DBNull.Value ? (Guid?)null : (Guid)value;
        }

        private static int? NullableInt(object value)
        {
            return value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
        }

        private static DateTime? NullableDateTime(object value)
        {
            return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
        }
    }
}
