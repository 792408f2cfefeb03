/*
 * Reads and writes shared templates in two SQL Server tables: a template row holding the name,
 * current version number and archive time, and one version row per published document. Query pages
 * and filters summaries, and Get and GetVersion return one document. Save publishes a new version
 * in one transaction, while Rename and Archive change the template row in place. Every statement
 * runs through the injected AdsOperater with arguments bound by Parameter, and MapSummary or
 * MapTemplate turn result rows into DTOs marked GLOBAL and center-stored. Archived templates are
 * never returned by the single-template reads and cannot be renamed, re-archived or versioned by
 * id.
 */
using System;
using System.Data;
using System.Data.Common;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Contracts;

namespace Talsanix.WebErp.Core.BI2.Data
{
    public sealed class GlobalTemplateRepository
    {
        private readonly AdsOperater _db;
        public GlobalTemplateRepository(AdsOperater database)
        {
            // Rejecting null here lets every method use _db without further checks.
            if (database == null) throw new ArgumentNullException("database");
            _db = database;
        }

        public GlobalTemplateCatalogDto Query(
            QueryGlobalTemplatesCommand command)
        {
            // ROW_NUMBER numbers every filtered row in the chosen order, and COUNT(1) OVER()
            // counts those rows before the outer WHERE keeps the requested page, so each returned
            // row carries the full filtered total. A CASE becomes active only for 'name' or
            // 'updatedAt' together with 'asc' or 'desc'. Any other pair leaves every CASE NULL, so
            // the order falls back to t.Id DESC, which also breaks ties. An empty search matches
            // every name, and a state other than all, active or archived matches nothing.
            DataTable data = _db.ExecuteDataTable(@"
WITH filtered AS
(
    SELECT t.TemplateId,t.Name,t.CurrentVersionNo,t.ThumbnailPath,
           t.RequiresConfiguration,t.CreatedAt,t.UpdatedAt,t.ArchivedAt,
           ROW_NUMBER() OVER
           (
               ORDER BY
                 CASE WHEN @sortBy='name' AND @sortDirection='asc'
                      THEN t.Name END ASC,
                 CASE WHEN @sortBy='name' AND @sortDirection='desc'
                      THEN t.Name END DESC,
                 CASE WHEN @sortBy='updatedAt' AND @sortDirection='asc'
                      THEN t.UpdatedAt END ASC,
                 CASE WHEN @sortBy='updatedAt' AND @sortDirection='desc'
                      THEN t.UpdatedAt END DESC,
                 t.Id DESC
           ) RowNo,
           COUNT(1) OVER() TotalCount
    FROM dbo.P_BI2_GlobalTemplate t
    WHERE (@search='' OR t.Name LIKE N'%' + @search + N'%')
      AND
      (
          @state='all'
          OR (@state='active' AND t.ArchivedAt IS NULL)
          OR (@state='archived' AND t.ArchivedAt IS NOT NULL)
      )
)
SELECT TemplateId,Name,CurrentVersionNo,ThumbnailPath,
       RequiresConfiguration,CreatedAt,UpdatedAt,ArchivedAt,TotalCount
FROM filtered
WHERE RowNo BETWEEN @startRow AND @endRow
ORDER BY RowNo;",
                Parameters(
                    Parameter("@search", command.Search, DbType.String),
                    Parameter("@state", command.State, DbType.String),
                    Parameter("@sortBy", command.SortBy, DbType.String),
                    Parameter("@sortDirection", command.SortDirection,
                        DbType.String),
                    Parameter("@startRow",
                        (command.Page - 1) * command.PageSize + 1,
                        DbType.Int32),
                    Parameter("@endRow", command.Page * command.PageSize,
                        DbType.Int32)));
            GlobalTemplateCatalogDto result =
                new GlobalTemplateCatalogDto
                {
                    Page = command.Page,
                    PageSize = command.PageSize,
                    StorageMode = "center",
                    CenterAvailable = true
                };
            foreach (DataRow row in data.Rows) result.Items.Add(MapSummary(row));
            // The total is read from the first row, so when the page lies past the last match no
            // row comes back and Total reports 0 rather than the filtered count.
            result.Total = data.Rows.Count == 0 ? 0 :
                Convert.ToInt32(data.Rows[0]["TotalCount"]);
            return result;
        }

        /// <summary>
        /// The join uses only the version named by CurrentVersionNo, so this returns the latest
        /// published document, or null for a missing or archived template.
        /// </summary>
        public GlobalTemplateDto Get(Guid templateId)
        {
            DataTable data = _db.ExecuteDataTable(@"
SELECT t.TemplateId,t.Name,v.VersionNo,v.SchemaVersion,v.DocumentJson,
       v.Checksum,t.ThumbnailPath,t.RequiresConfiguration,
       t.CreatedAt,t.UpdatedAt
FROM dbo.P_BI2_GlobalTemplate t
JOIN dbo.P_BI2_GlobalTemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL;",
                Parameters(Parameter(
                    "@templateId", templateId, DbType.Guid)));
            return data.Rows.Count == 0 ? null : MapTemplate(data.Rows[0]);
        }

        /// <summary>
        /// Has the same shape as Get but reads any stored version number. It returns null when the
        /// template is missing or archived, or has no such version.
        /// </summary>
        public GlobalTemplateDto GetVersion(Guid templateId, int versionNo)
        {
            DataTable data = _db.ExecuteDataTable(@"
SELECT t.TemplateId,t.Name,v.VersionNo,v.SchemaVersion,v.DocumentJson,
       v.Checksum,t.ThumbnailPath,t.RequiresConfiguration,
       t.CreatedAt,t.UpdatedAt
FROM dbo.P_BI2_GlobalTemplate t
JOIN dbo.P_BI2_GlobalTemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=@versionNo
WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL;",
                Parameters(
                    Parameter("@templateId", templateId, DbType.Guid),
                    Parameter("@versionNo", versionNo, DbType.Int32)));
            return data.Rows.Count == 0 ? null : MapTemplate(data.Rows[0]);
        }

        /// <summary>
        /// A null templateId means publish from a source: the non-archived template with the same
        /// sourceTeamId and sourceTemplateId gets its next version, or a new template starts at
        /// version 1, and expectedVersionNo is unused. A non-null templateId is an optimistic
        /// check. With expectedVersionNo 4 and a stored CurrentVersionNo of 4, version 5 is
        /// written. If another save already moved it to 5, nothing is written and null is returned.
        /// </summary>
        public GlobalTemplateDto Save(Guid? templateId,
            int expectedVersionNo, string name, int schemaVersion,
            string documentJson, byte[] checksum, string thumbnailPath,
            bool requiresConfiguration, string sourceTeamId,
            Guid sourceTemplateId, string actorKey)
        {
            // XACT_ABORT ON makes any runtime error roll back the whole transaction. UPDLOCK with
            // HOLDLOCK keeps the looked-up row locked until commit, so two concurrent saves cannot
            // both read the same CurrentVersionNo. The version row gets a fixed release note, then
            // the template row is pointed at it, and the closing SELECT returns the stored result
            // after commit.
            DataTable data = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint,@nextVersionNo int,@actualTemplateId uniqueidentifier;
IF @templateId IS NULL
BEGIN
    SELECT @internalId=t.Id,@actualTemplateId=t.TemplateId,
           @nextVersionNo=t.CurrentVersionNo+1
    FROM dbo.P_BI2_GlobalTemplate t WITH (UPDLOCK,HOLDLOCK)
    WHERE t.SourceTeamId=@sourceTeamId
      AND t.SourceTemplateId=@sourceTemplateId
      AND t.ArchivedAt IS NULL;
    IF @internalId IS NULL
    BEGIN
        SET @actualTemplateId=NEWID();
        SET @nextVersionNo=1;
        INSERT dbo.P_BI2_GlobalTemplate
            (TemplateId,Name,CurrentVersionNo,ThumbnailPath,
             RequiresConfiguration,SourceTeamId,SourceTemplateId,
             CreatedBy,UpdatedBy)
        VALUES
            (@actualTemplateId,@name,1,@thumbnailPath,
             @requiresConfiguration,@sourceTeamId,@sourceTemplateId,
             @actorKey,@actorKey);
        SET @internalId=SCOPE_IDENTITY();
    END;
END
ELSE
BEGIN
    SELECT @internalId=t.Id,@actualTemplateId=t.TemplateId,
           @nextVersionNo=t.CurrentVersionNo+1
    FROM dbo.P_BI2_GlobalTemplate t WITH (UPDLOCK,HOLDLOCK)
    WHERE t.TemplateId=@templateId AND t.ArchivedAt IS NULL
      AND t.CurrentVersionNo=@expectedVersionNo;
    IF @internalId IS NULL
    BEGIN
        ROLLBACK TRANSACTION;
        SELECT CAST(NULL AS uniqueidentifier) TemplateId;
        RETURN;
    END;
END;
INSERT dbo.P_BI2_GlobalTemplateVersion
    (VersionId,TemplateId,VersionNo,SchemaVersion,DocumentJson,Checksum,
     CreatedBy,ReleaseNote)
VALUES
    (NEWID(),@internalId,@nextVersionNo,@schemaVersion,@documentJson,
     @checksum,@actorKey,N'由当前账套自定义模板发布');
UPDATE dbo.P_BI2_GlobalTemplate
SET Name=@name,CurrentVersionNo=@nextVersionNo,
    ThumbnailPath=@thumbnailPath,RequiresConfiguration=@requiresConfiguration,
    SourceTeamId=@sourceTeamId,SourceTemplateId=@sourceTemplateId,
    UpdatedBy=@actorKey,UpdatedAt=SYSUTCDATETIME()
WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT t.TemplateId,t.Name,v.VersionNo,v.SchemaVersion,v.DocumentJson,
       v.Checksum,t.ThumbnailPath,t.RequiresConfiguration,
       t.CreatedAt,t.UpdatedAt
FROM dbo.P_BI2_GlobalTemplate t
JOIN dbo.P_BI2_GlobalTemplateVersion v
  ON v.TemplateId=t.Id AND v.VersionNo=t.CurrentVersionNo
WHERE t.Id=@internalId;",
                Parameters(
                    Parameter("@templateId", templateId == null ?
                        DBNull.Value : (object)templateId.Value, DbType.Guid),
                    Parameter("@expectedVersionNo", expectedVersionNo,
                        DbType.Int32),
                    Parameter("@name", name, DbType.String),
                    Parameter("@schemaVersion", schemaVersion, DbType.Int32),
                    Parameter("@documentJson", documentJson, DbType.String),
                    Parameter("@checksum", checksum, DbType.Binary),
                    Parameter("@thumbnailPath", thumbnailPath,
                        DbType.String),
                    Parameter("@requiresConfiguration",
                        requiresConfiguration, DbType.Boolean),
                    Parameter("@sourceTeamId", sourceTeamId, DbType.String),
                    Parameter("@sourceTemplateId", sourceTemplateId,
                        DbType.Guid),
                    Parameter("@actorKey", actorKey, DbType.String)));
            // The conflict branch returns a single NULL TemplateId, which is how a rejected save
            // is told apart from a written one.
            return data.Rows.Count == 0 || data.Rows[0]["TemplateId"] ==
                DBNull.Value ? null : MapTemplate(data.Rows[0]);
        }

        /// <summary>
        /// Changes only the name and audit columns of a non-archived template, leaves the version
        /// history untouched, and passes on ExecuteNonQuery's result.
        /// </summary>
        public int Rename(Guid templateId, string name, string actorKey)
        {
            return _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_GlobalTemplate
SET Name=@name,UpdatedBy=@actorKey,UpdatedAt=SYSUTCDATETIME()
WHERE TemplateId=@templateId AND ArchivedAt IS NULL;",
                Parameters(
                    Parameter("@templateId", templateId, DbType.Guid),
                    Parameter("@name", name, DbType.String),
                    Parameter("@actorKey", actorKey, DbType.String)));
        }

        /// <summary>
        /// The ArchivedAt IS NULL filter keeps an existing archive time from being overwritten, so
        /// a repeat call matches no row.
        /// </summary>
        public int Archive(Guid templateId, string actorKey)
        {
            return _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_GlobalTemplate
SET ArchivedAt=SYSUTCDATETIME(),UpdatedBy=@actorKey,
    UpdatedAt=SYSUTCDATETIME()
WHERE TemplateId=@templateId AND ArchivedAt IS NULL;",
                Parameters(
                    Parameter("@templateId", templateId, DbType.Guid),
                    Parameter("@actorKey", actorKey, DbType.String)));
        }

        /// <summary>
        /// Substitutes DBNull.Value for null because ADO.NET treats a null Value as a missing
        /// parameter rather than SQL NULL. This is how a null thumbnailPath or search text reaches
        /// the SQL.
        /// </summary>
        private DbParameter Parameter(string name, object value, DbType type)
        {
            return _db.GetParameter(name, value ?? DBNull.Value, type);
        }

        /// <summary>
        /// Only gathers the params arguments into the array handed to the data calls.
        /// </summary>
        private static DbParameter[] Parameters(
            params DbParameter[] parameters)
        {
            return parameters;
        }

        /// <summary>
        /// Maps a Query row: ThumbnailPath and ArchivedAt keep NULL as null, and the other columns
        /// are converted directly.
        /// </summary>
        private static GlobalTemplateSummaryDto MapSummary(DataRow row)
        {
            return new GlobalTemplateSummaryDto
            {
                TemplateId = (Guid)row["TemplateId"],
                Name = Convert.ToString(row["Name"]),
                SourceType = "GLOBAL",
                CurrentVersionNo = Convert.ToInt32(row["CurrentVersionNo"]),
                ThumbnailPath = NullableString(row["ThumbnailPath"]),
                RequiresConfiguration =
                    Convert.ToBoolean(row["RequiresConfiguration"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                ArchivedAt = NullableDateTime(row["ArchivedAt"]),
                StorageMode = "center"
            };
        }

        /// <summary>
        /// Shared by Get, GetVersion and Save, whose rows carry no ArchivedAt column, so this DTO
        /// has none.
        /// </summary>
        private static GlobalTemplateDto MapTemplate(DataRow row)
        {
            return new GlobalTemplateDto
            {
                TemplateId = (Guid)row["TemplateId"],
                Name = Convert.ToString(row["Name"]),
                SourceType = "GLOBAL",
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                SchemaVersion = Convert.ToInt32(row["SchemaVersion"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                Checksum = Hex((byte[])row["Checksum"]),
                ThumbnailPath = NullableString(row["ThumbnailPath"]),
                RequiresConfiguration =
                    Convert.ToBoolean(row["RequiresConfiguration"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                StorageMode = "center"
            };
        }

        private static string NullableString(object value)
        {
            return value == null || value == DBNull.Value ? null :
                Convert.ToString(value);
        }

        private static DateTime? NullableDateTime(object value)
        {
            return value == null || value == DBNull.Value ? (DateTime?)null :
                Convert.ToDateTime(value);
        }

        /// <summary>
        /// Turns the stored checksum into lowercase hex without separators. For example, bytes 0xAB
        /// 0x01 give BitConverter's AB-01 and then ab01, and null gives an empty string.
        /// </summary>
        private static string Hex(byte[] value)
        {
            return value == null ? string.Empty :
                BitConverter.ToString(value).Replace("-", string.Empty)
                    .ToLowerInvariant();
        }
    }
}
