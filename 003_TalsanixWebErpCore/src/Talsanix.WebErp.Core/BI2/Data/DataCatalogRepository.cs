/*
 * Stores and reads SQL Server rows for a BI catalog: data sources with encrypted secret bytes,
 * datasets whose drafts use a revision counter and whose published versions are only appended,
 * file imports copied into one physical table per version, and share links for screen versions.
 * Most methods send one parameterized T-SQL batch through the injected AdsOperater and turn the
 * resulting DataTable rows into DTOs with the private Map helpers. ImportFilePending instead opens
 * its own SqlConnection so that its checks, DDL and bulk copy share one transaction. For file
 * datasets the calls must come in order: ImportFilePending stages a table for the next version
 * number, then PublishDataset claims that staged import. Every team-facing query filters by
 * teamId, and secrets, token hashes and password hashes are stored exactly as the caller passes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Contracts;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// 管理数据源、数据集、文件导入和只读分享。
    /// 发布只追加不可变的正式版本。
    /// </summary>
    public sealed class DataCatalogRepository
    {
        /// <summary>
        /// Data access object behind every query; it also supplies the connection string that
        /// ImportFilePending uses to open its own connection.
        /// </summary>
        private readonly AdsOperater _db;

        public DataCatalogRepository(AdsOperater db)
        {
            // Rejecting null here is what lets every later method use _db without checking it.
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        #region Data source

        /// <summary>
        /// Returns the team's non-archived sources sorted by name. The CASE column reduces the
        /// stored ciphertext to 0 or 1, so this listing reports only whether a secret exists and
        /// never returns its bytes. A team with no sources gets an empty list, not null.
        /// </summary>
        public IList<DataSourceDto> ListDataSources(String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT DataSourceId,Name,SourceType,ConfigJson,IsEnabled,
       CASE WHEN EncryptedSecret IS NULL THEN 0 ELSE 1 END HasSecret,
       KeyVersion,UpdatedAt,UpdatedBy
FROM dbo.P_BI2_DataSource
WHERE TeamId=@teamId AND ArchivedAt IS NULL
ORDER BY Name;",
                Parameter("@teamId", teamId, DbType.String));
            List<DataSourceDto> result = new List<DataSourceDto>();
            foreach (DataRow row in t.Rows) result.Add(MapDataSource(row));
            return result;
        }

        /// <summary>
        /// Inserts a source under a server-generated NEWID and then re-reads it with the same
        /// column list the listing uses, so MapDataSource can map it. A null encryptedSecret
        /// becomes DBNull through Parameter, which leaves the source without a secret and makes
        /// HasSecret 0. The new row gets the same userId for CreatedBy and UpdatedBy.
        /// </summary>
        public DataSourceDto CreateDataSource(
            String teamId,
            String userId,
            CreateDataSourceCommand command,
            Byte[] encryptedSecret,
            String keyVersion)
        {
            DataTable t = _db.ExecuteDataTable(@"
DECLARE @id uniqueidentifier=NEWID();
INSERT dbo.P_BI2_DataSource
    (DataSourceId,TeamId,Name,SourceType,ConfigJson,EncryptedSecret,
     KeyVersion,IsEnabled,CreatedBy,UpdatedBy)
VALUES
    (@id,@teamId,@name,@type,@config,@secret,@keyVersion,@enabled,@userId,@userId);
SELECT DataSourceId,Name,SourceType,ConfigJson,IsEnabled,
       CASE WHEN EncryptedSecret IS NULL THEN 0 ELSE 1 END HasSecret,
       KeyVersion,UpdatedAt,UpdatedBy
FROM dbo.P_BI2_DataSource WHERE DataSourceId=@id;",
                Parameters(
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@userId", userId, DbType.String),
                    Parameter("@name", command.Name, DbType.String),
                    Parameter("@type", command.SourceType, DbType.String),
                    Parameter("@config", command.ConfigJson, DbType.String),
                    Parameter("@secret", encryptedSecret, DbType.Binary),
                    Parameter("@keyVersion", keyVersion, DbType.String),
                    Parameter("@enabled", command.IsEnabled, DbType.Boolean)));
            // The trailing SELECT normally yields one row; if it yields none, the caller gets
            // null.
            return t.Rows.Count == 0 ? null : MapDataSource(t.Rows[0]);
        }

        /// <summary>
        /// Rewrites name, type, config and enabled state. The secret and key version change only
        /// when command.ReplaceSecret is true. With ReplaceSecret false, the encryptedSecret and
        /// keyVersion arguments are ignored and the stored values stay. With it true and
        /// encryptedSecret null, the stored secret is set to NULL. The update and the trailing
        /// SELECT share the same id, team and not-archived filter, so a missing, foreign or
        /// archived source yields null.
        /// </summary>
        public DataSourceDto UpdateDataSource(
            String teamId,
            String userId,
            UpdateDataSourceCommand command,
            Byte[] encryptedSecret,
            String keyVersion)
        {
            DataTable t = _db.ExecuteDataTable(@"
UPDATE dbo.P_BI2_DataSource
   SET Name=@name,SourceType=@type,ConfigJson=@config,IsEnabled=@enabled,
       EncryptedSecret=CASE WHEN @replace=1 THEN @secret ELSE EncryptedSecret END,
       KeyVersion=CASE WHEN @replace=1 THEN @keyVersion ELSE KeyVersion END,
       UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
 WHERE DataSourceId=@id AND TeamId=@teamId AND ArchivedAt IS NULL;
SELECT DataSourceId,Name,SourceType,ConfigJson,IsEnabled,
       CASE WHEN EncryptedSecret IS NULL THEN 0 ELSE 1 END HasSecret,
       KeyVersion,UpdatedAt,UpdatedBy
FROM dbo.P_BI2_DataSource
WHERE DataSourceId=@id AND TeamId=@teamId AND ArchivedAt IS NULL;",
                Parameters(
                    Parameter("@id", command.DataSourceId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@userId", userId, DbType.String),
                    Parameter("@name", command.Name, DbType.String),
                    Parameter("@type", command.SourceType, DbType.String),
                    Parameter("@config", command.ConfigJson, DbType.String),
                    Parameter("@enabled", command.IsEnabled, DbType.Boolean),
                    Parameter("@replace", command.ReplaceSecret, DbType.Boolean),
                    Parameter("@secret", encryptedSecret, DbType.Binary),
                    Parameter("@keyVersion", keyVersion, DbType.String)));
            return t.Rows.Count == 0 ? null : MapDataSource(t.Rows[0]);
        }

        /// <summary>
        /// Hands out the ciphertext and its KeyVersion only for sources that are enabled and not
        /// archived; a disabled source yields null even though its row exists. Decryption is left
        /// to the caller.
        /// </summary>
        public DataSourceSecretDto GetDataSourceSecret(Guid id, String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT DataSourceId,SourceType,ConfigJson,EncryptedSecret,KeyVersion
FROM dbo.P_BI2_DataSource
WHERE DataSourceId=@id AND TeamId=@teamId
  AND ArchivedAt IS NULL AND IsEnabled=1;",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            if (t.Rows.Count == 0) return null;
            DataRow row = t.Rows[0];
            return new DataSourceSecretDto
            {
                DataSourceId = (Guid)row["DataSourceId"],
                SourceType = Convert.ToString(row["SourceType"]),
                ConfigJson = Convert.ToString(row["ConfigJson"]),
                EncryptedSecret = row["EncryptedSecret"] == DBNull.Value
                    ? null : (Byte[])row["EncryptedSecret"],
                KeyVersion = Convert.ToString(row["KeyVersion"])
            };
        }

        /// <summary>
        /// Soft archive: sets ArchivedAt and disables the source. The NOT EXISTS blocks this while
        /// any non-archived dataset still points at the source's internal Id. It returns the
        /// affected row count: 1 when archived, and 0 when the source is missing, belongs to
        /// another team, is already archived or is still in use. The caller cannot tell these 0
        /// cases apart.
        /// </summary>
        public Int32 ArchiveDataSource(Guid id, String teamId, String userId)
        {
            return _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_DataSource
   SET ArchivedAt=SYSUTCDATETIME(),IsEnabled=0,UpdatedBy=@userId,
       UpdatedAt=SYSUTCDATETIME()
 WHERE DataSourceId=@id AND TeamId=@teamId AND ArchivedAt IS NULL
   AND NOT EXISTS(
       SELECT 1 FROM dbo.P_BI2_Dataset d
       WHERE d.DataSourceId=P_BI2_DataSource.Id AND d.ArchivedAt IS NULL);",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String));
        }

        #endregion

        #region Datasets

        /// <summary>
        /// Lists the team's active datasets, most recently updated first. The LEFT JOINs turn the
        /// internal source key and the published version number into public ids, and both are null
        /// when there is no source or no published version. Datasets that have a ModuleComponent
        /// row are left out. The same exclusion appears in GetDatasetDraft, SaveDatasetDraft,
        /// PublishDataset, GetDatasetVersion, ListDatasetVersions and ArchiveDataset, so none of
        /// those methods can reach such datasets.
        /// </summary>
        public IList<DatasetSummaryDto> ListDatasets(String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT d.DatasetId,s.DataSourceId,d.Name,d.DatasetType,d.DraftRevision,
       d.PublishedVersionNo,pv.DatasetVersionId PublishedDatasetVersionId,
       d.UpdatedAt,d.UpdatedBy
FROM dbo.P_BI2_Dataset d
LEFT JOIN dbo.P_BI2_DataSource s ON s.Id=d.DataSourceId
LEFT JOIN dbo.P_BI2_DatasetVersion pv
  ON pv.DatasetId=d.Id AND pv.VersionNo=d.PublishedVersionNo
WHERE d.TeamId=@teamId AND d.ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1
      FROM dbo.P_BI2_ModuleComponent mc
      WHERE mc.DatasetId=d.DatasetId)
ORDER BY d.UpdatedAt DESC;",
                Parameter("@teamId", teamId, DbType.String));
            // An empty team yields an empty list, not null.
            List<DatasetSummaryDto> result = new List<DatasetSummaryDto>();
            foreach (DataRow row in t.Rows) result.Add(MapDatasetSummary(row));
            return result;
        }

        public DatasetDraftDto CreateDataset(
            String teamId,
            String userId,
            CreateDatasetCommand command)
        {
            DataTable t = _db.ExecuteDataTable(@"
DECLARE @source bigint=NULL,@id uniqueidentifier=NEWID();
IF @sourceId IS NOT NULL
    SELECT @source=Id FROM dbo.P_BI2_DataSource
    WHERE DataSourceId=@sourceId AND TeamId=@teamId
      AND ArchivedAt IS NULL AND IsEnabled=1;
IF @sourceId IS NOT NULL AND @source IS NULL
BEGIN
    SELECT CAST(NULL AS uniqueidentifier) DatasetId;
    RETURN;
END;
INSERT dbo.P_BI2_Dataset
    (DatasetId,TeamId,DataSourceId,Name,DatasetType,DraftDefinitionJson,
     CreatedBy,UpdatedBy)
VALUES
    (@id,@teamId,@source,@name,@type,@definition,@userId,@userId);
SELECT d.DatasetId,s.DataSourceId,d.Name,d.DatasetType,d.DraftRevision,
       d.PublishedVersionNo,pv.DatasetVersionId PublishedDatasetVersionId,
       d.UpdatedAt,d.UpdatedBy,d.DraftDefinitionJson
FROM dbo.P_BI2_Dataset d
LEFT JOIN dbo.P_BI2_DataSource s ON s.Id=d.DataSourceId
LEFT JOIN dbo.P_BI2_DatasetVersion pv
  ON pv.DatasetId=d.Id AND pv.VersionNo=d.PublishedVersionNo
WHERE d.DatasetId=@id;",
                Parameters(
                    Parameter("@sourceId", command.DataSourceId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@userId", userId, DbType.String),
                    Parameter("@name", command.Name, DbType.String),
                    Parameter("@type", command.DatasetType, DbType.String),
                    Parameter("@definition", command.DefinitionJson, DbType.String)));
            // Both "no row" and the NULL-id row from a failed source lookup map to null.
            return t.Rows.Count == 0 || t.Rows[0]["DatasetId"]==DBNull.Value
                ? null : MapDatasetDraft(t.Rows[0]);
        }

        /// <summary>
        /// Same filters as ListDatasets, plus the draft definition JSON, which the summary shape
        /// leaves out. A missing, foreign, archived or module-bound dataset yields null.
        /// </summary>
        public DatasetDraftDto GetDatasetDraft(Guid id, String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT d.DatasetId,s.DataSourceId,d.Name,d.DatasetType,d.DraftRevision,
       d.PublishedVersionNo,pv.DatasetVersionId PublishedDatasetVersionId,
       d.UpdatedAt,d.UpdatedBy,d.DraftDefinitionJson
FROM dbo.P_BI2_Dataset d
LEFT JOIN dbo.P_BI2_DataSource s ON s.Id=d.DataSourceId
LEFT JOIN dbo.P_BI2_DatasetVersion pv
  ON pv.DatasetId=d.Id AND pv.VersionNo=d.PublishedVersionNo
WHERE d.DatasetId=@id AND d.TeamId=@teamId AND d.ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1
      FROM dbo.P_BI2_ModuleComponent mc
      WHERE mc.DatasetId=d.DatasetId);",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            return t.Rows.Count == 0 ? null : MapDatasetDraft(t.Rows[0]);
        }

        /// <summary>
        /// Optimistic concurrency: the row updates only when its DraftRevision still equals
        /// ExpectedRevision, and the update raises the revision by one. For example, with expected
        /// 4 and stored 4, the row becomes 5 and the method returns 5. If another save already
        /// moved it to 5, no row matches and the method returns -1. A missing, foreign, archived or
        /// module-bound dataset also returns -1.
        /// </summary>
        public Int64 SaveDatasetDraft(
            SaveDatasetDraftCommand command,
            String teamId,
            String userId)
        {
            // The SELECT must come right after the UPDATE, because any statement between them
            // would reset @@ROWCOUNT and break the success check.
            Object r = _db.ExecuteScalar(@"
UPDATE d
   SET DraftRevision=DraftRevision+1,DraftDefinitionJson=@definition,
       UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
  FROM dbo.P_BI2_Dataset d
 WHERE d.DatasetId=@id AND d.TeamId=@teamId AND d.ArchivedAt IS NULL
   AND d.DraftRevision=@revision
   AND NOT EXISTS(
       SELECT 1
       FROM dbo.P_BI2_ModuleComponent mc
       WHERE mc.DatasetId=d.DatasetId);
SELECT CASE WHEN @@ROWCOUNT=1 THEN @revision+1 ELSE -1 END;",
                Parameters(
                    Parameter("@definition", command.DefinitionJson, DbType.String),
                    Parameter("@userId", userId, DbType.String),
                    Parameter("@id", command.DatasetId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@revision", command.ExpectedRevision, DbType.Int64)));
            // The caller must read -1 as a conflict or not-found result, and any other value as
            // the new revision to send on the next save or publish.
            return Convert.ToInt64(r);
        }

        /// <summary>
        /// Freezes the current draft as a new immutable version with the caller-computed schema
        /// JSON, parameter schema JSON and checksum, then points PublishedVersionNo at it. It
        /// returns null if the revision no longer matches, the dataset is missing, foreign,
        /// archived or module-bound, or a FILE dataset has no staged import for the new number. In
        /// each of these cases nothing is committed.
        /// </summary>
        public DatasetVersionDto PublishDataset(
            Guid id,
            Int64 expectedRevision,
            String teamId,
            String userId,
            String schemaJson,
            String parameterSchemaJson,
            Byte[] checksum)
        {
            // XACT_ABORT rolls back the whole transaction on any runtime error. UPDLOCK and
            // HOLDLOCK keep the dataset row and its version range locked until commit, which
            // serialises concurrent publishes of the same dataset. The next number is
            // MAX(VersionNo)+1, where the ISNULL turns "no versions" into 0. For example, versions
            // 1 and 2 give 3, and a first publish gives 1. SCOPE_IDENTITY yields the internal key
            // that the FILE step writes into P_BI2_FileImport. The FILE step must claim exactly
            // one unlinked import staged for @next, or everything rolls back. The result row is
            // built from variables after commit. Joining through a one-row derived table keeps a
            // row even when the dataset has no source.
            DataTable t = _db.ExecuteDataTable(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @internalId bigint,@sourceId bigint,@type nvarchar(32),
        @definition nvarchar(max),@revision bigint,@next int,
        @versionId uniqueidentifier=NEWID(),@versionInternal bigint,
        @now datetime2(3)=SYSUTCDATETIME();
SELECT @internalId=Id,@sourceId=DataSourceId,@type=DatasetType,
       @definition=DraftDefinitionJson,@revision=DraftRevision
FROM dbo.P_BI2_Dataset WITH (UPDLOCK,HOLDLOCK)
WHERE DatasetId=@id AND TeamId=@teamId AND ArchivedAt IS NULL
  AND DraftRevision=@expectedRevision
  AND NOT EXISTS(
      SELECT 1
      FROM dbo.P_BI2_ModuleComponent mc
      WHERE mc.DatasetId=P_BI2_Dataset.DatasetId);
IF @internalId IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    SELECT CAST(NULL AS uniqueidentifier) DatasetVersionId;
    RETURN;
END;
SELECT @next=ISNULL(MAX(VersionNo),0)+1
FROM dbo.P_BI2_DatasetVersion WITH (UPDLOCK,HOLDLOCK)
WHERE DatasetId=@internalId;
INSERT dbo.P_BI2_DatasetVersion
    (DatasetVersionId,DatasetId,VersionNo,DefinitionJson,SchemaJson,
     ParameterSchemaJson,Checksum,PublishedBy,PublishedAt)
VALUES
    (@versionId,@internalId,@next,@definition,@schema,@parameters,
     @checksum,@userId,@now);
SET @versionInternal=SCOPE_IDENTITY();
IF @type=N'FILE'
BEGIN
    UPDATE dbo.P_BI2_FileImport
       SET DatasetVersionId=@versionInternal
     WHERE DatasetId=@internalId AND IntendedVersionNo=@next
       AND DatasetVersionId IS NULL;
    IF @@ROWCOUNT<>1
    BEGIN
        ROLLBACK TRANSACTION;
        SELECT CAST(NULL AS uniqueidentifier) DatasetVersionId;
        RETURN;
    END;
END;
UPDATE dbo.P_BI2_Dataset
   SET PublishedVersionNo=@next,UpdatedBy=@userId,UpdatedAt=@now
 WHERE Id=@internalId;
COMMIT TRANSACTION;
SELECT @versionId DatasetVersionId,@id DatasetId,s.DataSourceId,
       @type DatasetType,@next VersionNo,@definition DefinitionJson,
       @schema SchemaJson,@parameters ParameterSchemaJson,@checksum Checksum,
       @userId PublishedBy,@now PublishedAt
FROM (SELECT @sourceId Id) x
LEFT JOIN dbo.P_BI2_DataSource s ON s.Id=x.Id;",
                Parameters(
                    Parameter("@id", id, DbType.Guid),
                    Parameter("@expectedRevision", expectedRevision, DbType.Int64),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@schema", schemaJson, DbType.String),
                    Parameter("@parameters", parameterSchemaJson, DbType.String),
                    Parameter("@checksum", checksum, DbType.Binary),
                    Parameter("@userId", userId, DbType.String)));
            // A missing row and the NULL sentinel row both map to null.
            return t.Rows.Count == 0 || t.Rows[0]["DatasetVersionId"]==DBNull.Value
                ? null : MapDatasetVersion(t.Rows[0]);
        }

        /// <summary>
        /// Looks up one published version by its public id, limited to the caller's team. The
        /// stored checksum bytes come back as a lowercase hex string through MapDatasetVersion.
        /// </summary>
        public DatasetVersionDto GetDatasetVersion(Guid id, String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT v.DatasetVersionId,d.DatasetId,s.DataSourceId,d.DatasetType,
       v.VersionNo,v.DefinitionJson,v.SchemaJson,v.ParameterSchemaJson,
       v.Checksum,v.PublishedBy,v.PublishedAt
FROM dbo.P_BI2_DatasetVersion v
JOIN dbo.P_BI2_Dataset d ON d.Id=v.DatasetId
LEFT JOIN dbo.P_BI2_DataSource s ON s.Id=d.DataSourceId
WHERE v.DatasetVersionId=@id AND d.TeamId=@teamId AND d.ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1
      FROM dbo.P_BI2_ModuleComponent mc
      WHERE mc.DatasetId=d.DatasetId);",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            return t.Rows.Count == 0 ? null : MapDatasetVersion(t.Rows[0]);
        }

        /// <summary>
        /// Returns every version of a dataset, newest number first. A dataset that is not visible
        /// to the team gives an empty list.
        /// </summary>
        public IList<DatasetVersionDto> ListDatasetVersions(Guid datasetId, String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT v.DatasetVersionId,d.DatasetId,s.DataSourceId,d.DatasetType,
       v.VersionNo,v.DefinitionJson,v.SchemaJson,v.ParameterSchemaJson,
       v.Checksum,v.PublishedBy,v.PublishedAt
FROM dbo.P_BI2_DatasetVersion v
JOIN dbo.P_BI2_Dataset d ON d.Id=v.DatasetId
LEFT JOIN dbo.P_BI2_DataSource s ON s.Id=d.DataSourceId
WHERE d.DatasetId=@datasetId AND d.TeamId=@teamId
  AND d.ArchivedAt IS NULL
  AND NOT EXISTS(
      SELECT 1
      FROM dbo.P_BI2_ModuleComponent mc
      WHERE mc.DatasetId=d.DatasetId)
ORDER BY v.VersionNo DESC;",
                Parameter("@datasetId", datasetId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            List<DatasetVersionDto> result = new List<DatasetVersionDto>();
            foreach (DataRow row in t.Rows) result.Add(MapDatasetVersion(row));
            return result;
        }

        /// <summary>
        /// Returns the physical table name only when the import has been linked to the given
        /// published version. The inner join on f.DatasetVersionId drops staged imports whose link
        /// is still NULL. A mismatch of import id, version id or team, or an archived dataset, also
        /// yields null.
        /// </summary>
        public String GetFileImportTable(Guid fileImportId, Guid datasetVersionId, String teamId)
        {
            Object r = _db.ExecuteScalar(@"
SELECT f.PhysicalTableName
FROM dbo.P_BI2_FileImport f
JOIN dbo.P_BI2_DatasetVersion v ON v.Id=f.DatasetVersionId
JOIN dbo.P_BI2_Dataset d ON d.Id=v.DatasetId
WHERE f.FileImportId=@fileId AND v.DatasetVersionId=@versionId
  AND d.TeamId=@teamId AND d.ArchivedAt IS NULL;",
                Parameter("@fileId", fileImportId, DbType.Guid),
                Parameter("@versionId", datasetVersionId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            return r == null || r == DBNull.Value ? null : Convert.ToString(r);
        }

        /// <summary>
        /// Stages an uploaded file as a new physical table for the dataset's next version. The
        /// method locks the dataset row and checks its revision and its FILE type, then derives the
        /// target number and the table name. It refuses when a table or import already exists for
        /// that number. It then creates the table, bulk-copies the rows and records a FileImport
        /// row whose DatasetVersionId is NULL. PublishDataset later fills in that DatasetVersionId.
        /// Every step runs in one transaction.
        /// </summary>
        public void ImportFilePending(
            Guid fileImportId,
            DatasetDraftDto dataset,
            Int64 expectedRevision,
            FileDatasetTable file,
            String originalFileName,
            Int64 fileSizeBytes,
            Byte[] fileChecksum,
            String teamId,
            String userId)
        {
            // This check runs before any connection is opened, so a null file costs no database
            // work.
            if (file == null) throw new ArgumentNullException("file");
            // A dedicated SqlConnection and SqlTransaction let the locking read, the CREATE TABLE,
            // the SqlBulkCopy and the bookkeeping insert commit or roll back together.
            using (SqlConnection c = new SqlConnection(_db.ConnectionString))
            {
                c.Open();
                using (SqlTransaction tx = c.BeginTransaction())
                {
                    try
                    {
                        Int64 datasetId;
                        Int32 version;
                        // UPDLOCK and HOLDLOCK hold the dataset row until commit, so two imports
                        // for the same dataset run one after the other. The second import then
                        // sees the first one's FileImport row in the later check. The target is
                        // PublishedVersionNo+1, so a dataset published at 2 stages version 3, and
                        // one never published stages version 1.
                        using (SqlCommand command = new SqlCommand(@"
SELECT Id,ISNULL(PublishedVersionNo,0)+1
FROM dbo.P_BI2_Dataset WITH (UPDLOCK,HOLDLOCK)
WHERE DatasetId=@id AND TeamId=@teamId AND ArchivedAt IS NULL
  AND DraftRevision=@revision AND DatasetType=N'FILE';", c, tx))
                        {
                            command.Parameters.Add("@id", SqlDbType.UniqueIdentifier)
                                .Value = dataset.DatasetId;
                            command.Parameters.Add("@teamId", SqlDbType.NVarChar, 64)
                                .Value = teamId;
                            command.Parameters.Add("@revision", SqlDbType.BigInt)
                                .Value = expectedRevision;
                            using (SqlDataReader r = command.ExecuteReader())
                            {
                                // No row covers several cases that are all reported as the same
                                // conflict: the revision moved, or the dataset is missing,
                                // foreign, archived or not of type FILE.
                                if (!r.Read())
                                    throw new BigScreenConflictException(
                                        "FILE_IMPORT_CONFLICT",
                                        "文件导入时数据集 revision 已变化。");
                                datasetId = r.GetInt64(0);
                                version = r.GetInt32(1);
                            }
                        }
                        // Format "N" prints the public GUID as 32 hex digits without hyphens.
                        // Version 3 therefore gives P_BI2_F_ followed by those 32 digits, then _3.
                        String tableName = "P_BI2_F_" + dataset.DatasetId.ToString("N")
                            + "_" + version.ToString();
                        // The name is concatenated into DDL, which cannot take it as a parameter,
                        // so it is checked against the exact expected shape before use.
                        if (!Regex.IsMatch(tableName, "^P_BI2_F_[A-Fa-f0-9]{32}_[0-9]+$"))
                            throw new BigScreenValidationException(
                                "服务端生成的文件表名无效。");
                        // Rejects the import if a user table with this name already exists, or if
                        // any FileImport row, staged or linked, already targets this version
                        // number. Because the target is always published+1, one unpublished staged
                        // import blocks further imports until it is published.
                        using (SqlCommand command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.'+@tableName,N'U') IS NOT NULL
   OR EXISTS(
       SELECT 1 FROM dbo.P_BI2_FileImport
       WHERE DatasetId=@dataset AND IntendedVersionNo=@version)
    SELECT 1 ELSE SELECT 0;", c, tx))
                        {
                            command.Parameters.Add("@tableName", SqlDbType.NVarChar, 128)
                                .Value = tableName;
                            command.Parameters.Add("@dataset", SqlDbType.BigInt)
                                .Value = datasetId;
                            command.Parameters.Add("@version", SqlDbType.Int)
                                .Value = version;
                            if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                                throw new BigScreenConflictException(
                                    "FILE_IMPORT_PENDING",
                                    "该数据集已有待发布的文件版本。");
                        }
                        // Builds one nullable column per field, in field order, with SqlType
                        // choosing the column type. The field names are spliced into SQL, so each
                        // must be C followed by exactly three digits. For example, fields C001
                        // "number" and C002 "text" produce ([C001] decimal(38,10) NULL,[C002]
                        // nvarchar(max) NULL).
                        StringBuilder create = new StringBuilder();
                        create.Append("CREATE TABLE dbo.[").Append(tableName).Append("](");
                        for (int i = 0; i < file.Fields.Count; i++)
                        {
                            if (i > 0) create.Append(',');
                            FileDatasetField f = file.Fields[i];
                            if (!Regex.IsMatch(f.Name, "^C[0-9]{3}$"))
                                throw new BigScreenValidationException("文件字段物理名称无效。");
                            create.Append('[').Append(f.Name).Append("] ")
                                .Append(SqlType(f.Type)).Append(" NULL");
                        }
                        create.Append(");");
                        using (SqlCommand command = new SqlCommand(create.ToString(), c, tx))
                            command.ExecuteNonQuery();
                        // The bulk copy runs on the same connection and transaction, and rolling
                        // back also drops the new table. CheckConstraints enforces any table
                        // constraints during the load, and TableLock takes a bulk table lock. Rows
                        // are sent in batches of 1000, with a 30-second timeout. Each DataTable
                        // column maps to the table column of the same name, so file.Rows must use
                        // the same C### names as file.Fields.
                        using (SqlBulkCopy bulk = new SqlBulkCopy(c,
                            SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.TableLock,
                            tx))
                        {
                            bulk.DestinationTableName = "dbo.[" + tableName + "]";
                            bulk.BatchSize = 1000;
                            bulk.BulkCopyTimeout = 30;
                            foreach (DataColumn column in file.Rows.Columns)
                                bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                            bulk.WriteToServer(file.Rows);
                        }
                        using (SqlCommand command = new SqlCommand(@"
INSERT dbo.P_BI2_FileImport
    (FileImportId,DatasetId,DatasetVersionId,IntendedVersionNo,
     OriginalFileName,StoredFileName,PhysicalTableName,[RowCount],
     FileSizeBytes,FileChecksum,ImportedBy)
VALUES
    (@fileId,@dataset,NULL,@version,@original,@stored,@tableName,@rows,
     @bytes,@checksum,@userId);", c, tx))
                        {
                            command.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier)
                                .Value = fileImportId;
                            command.Parameters.Add("@dataset", SqlDbType.BigInt)
                                .Value = datasetId;
                            command.Parameters.Add("@version", SqlDbType.Int)
                                .Value = version;
                            command.Parameters.Add("@original", SqlDbType.NVarChar, 260)
                                .Value = originalFileName;
                            command.Parameters.Add("@stored", SqlDbType.NVarChar, 260)
                                .Value = "database://" + tableName;
                            command.Parameters.Add("@tableName", SqlDbType.NVarChar, 128)
                                .Value = tableName;
                            command.Parameters.Add("@rows", SqlDbType.Int)
                                .Value = file.Rows.Rows.Count;
                            command.Parameters.Add("@bytes", SqlDbType.BigInt)
                                .Value = fileSizeBytes;
                            command.Parameters.Add("@checksum", SqlDbType.Binary, 32)
                                .Value = fileChecksum;
                            command.Parameters.Add("@userId", SqlDbType.NVarChar, 64)
                                .Value = userId;
                            command.ExecuteNonQuery();
                        }
                        // Commit happens only after every step has succeeded.
                        tx.Commit();
                    }
                    catch
                    {
                        // The bare throw rethrows the original exception, after the rollback has
                        // undone the table, the rows and the bookkeeping row.
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The inner join to P_BI2_DatasetVersion finds only imports that a publish has linked, so
        /// a staged import returns null here. This lookup filters by team only and does not check
        /// archive state.
        /// </summary>
        public FileImportDto GetFileImport(Guid fileImportId, String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT f.FileImportId,d.DatasetId,v.DatasetVersionId,v.VersionNo,
       f.OriginalFileName,f.PhysicalTableName,f.[RowCount],f.FileSizeBytes,
       f.ImportedAt,f.ImportedBy
FROM dbo.P_BI2_FileImport f
JOIN dbo.P_BI2_Dataset d ON d.Id=f.DatasetId
JOIN dbo.P_BI2_DatasetVersion v ON v.Id=f.DatasetVersionId
WHERE f.FileImportId=@id AND d.TeamId=@teamId;",
                Parameter("@id", fileImportId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            if (t.Rows.Count == 0) return null;
            return MapFileImport(t.Rows[0]);
        }

        /// <summary>
        /// Lists the dataset's linked imports, newest import first. Staged imports are left out
        /// because of the same inner join on the version.
        /// </summary>
        public IList<FileImportDto> ListFileImports(Guid datasetId, String teamId)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT f.FileImportId,d.DatasetId,v.DatasetVersionId,v.VersionNo,
       f.OriginalFileName,f.PhysicalTableName,f.[RowCount],f.FileSizeBytes,
       f.ImportedAt,f.ImportedBy
FROM dbo.P_BI2_FileImport f
JOIN dbo.P_BI2_Dataset d ON d.Id=f.DatasetId
JOIN dbo.P_BI2_DatasetVersion v ON v.Id=f.DatasetVersionId
WHERE d.DatasetId=@datasetId AND d.TeamId=@teamId
  AND d.ArchivedAt IS NULL
ORDER BY f.ImportedAt DESC;",
                Parameter("@datasetId", datasetId, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
            List<FileImportDto> result = new List<FileImportDto>();
            foreach (DataRow row in t.Rows) result.Add(MapFileImport(row));
            return result;
        }

        /// <summary>
        /// Soft archive that returns 1 on success and 0 otherwise. It does not touch published
        /// versions or file tables.
        /// </summary>
        public Int32 ArchiveDataset(Guid id, String teamId, String userId)
        {
            return _db.ExecuteNonQuery(@"
UPDATE d
   SET ArchivedAt=SYSUTCDATETIME(),UpdatedBy=@userId,
       UpdatedAt=SYSUTCDATETIME()
  FROM dbo.P_BI2_Dataset d
 WHERE d.DatasetId=@id AND d.TeamId=@teamId AND d.ArchivedAt IS NULL
   AND NOT EXISTS(
       SELECT 1
       FROM dbo.P_BI2_ModuleComponent mc
       WHERE mc.DatasetId=d.DatasetId);",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@userId", userId, DbType.String));
        }

        #endregion

        #region Share

        /// <summary>
        /// Creates a link to one published screen version. The batch first requires that the screen
        /// belongs to the team, is not archived and has that VersionNo, and otherwise returns the
        /// NULL sentinel row. Only the hash of the token is stored. A null passwordHash leaves the
        /// link without a password, so PasswordProtected is 0. A null ExpiresAt makes
        /// GetSharedScreen treat the link as never expiring.
        /// </summary>
        public ShareLinkDto CreateShareLink(
            String teamId,
            String userId,
            CreateShareLinkCommand command,
            Byte[] tokenHash,
            Byte[] passwordHash,
            Byte[] passwordSalt)
        {
            DataTable t = _db.ExecuteDataTable(@"
DECLARE @id uniqueidentifier=NEWID(),@internal bigint;
SELECT @internal=s.Id
FROM dbo.P_BI2_Screen s
JOIN dbo.P_BI2_ScreenVersion v
  ON v.ScreenId=s.Id AND v.VersionNo=@version
WHERE s.ScreenId=@screenId AND s.TeamId=@teamId
  AND s.ArchivedAt IS NULL;
IF @internal IS NULL
BEGIN
    SELECT CAST(NULL AS uniqueidentifier) ShareLinkId;
    RETURN;
END;
INSERT dbo.P_BI2_ShareLink
    (ShareLinkId,ScreenId,VersionNo,TokenHash,PasswordHash,PasswordSalt,
     ExpiresAt,CreatedBy)
VALUES
    (@id,@internal,@version,@tokenHash,@passwordHash,@passwordSalt,
     @expiresAt,@userId);
SELECT l.ShareLinkId,s.ScreenId,l.VersionNo,l.ExpiresAt,l.RevokedAt,
       l.CreatedAt,l.AccessCount,
       CASE WHEN l.PasswordHash IS NULL THEN 0 ELSE 1 END PasswordProtected
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE l.ShareLinkId=@id;",
                Parameters(
                    Parameter("@screenId", command.ScreenId, DbType.Guid),
                    Parameter("@version", command.VersionNo, DbType.Int32),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@tokenHash", tokenHash, DbType.Binary),
                    Parameter("@passwordHash", passwordHash, DbType.Binary),
                    Parameter("@passwordSalt", passwordSalt, DbType.Binary),
                    Parameter("@expiresAt", command.ExpiresAt, DbType.DateTime2),
                    Parameter("@userId", userId, DbType.String)));
            // Sentinel row or empty result both map to null.
            return t.Rows.Count == 0 || t.Rows[0]["ShareLinkId"]==DBNull.Value
                ? null : MapShareLink(t.Rows[0]);
        }

        /// <summary>
        /// Always overwrites ExpiresAt, so passing null removes the expiry. The password hash and
        /// salt change only when ReplacePassword is true, and replacing them with nulls removes the
        /// password. Revoked links are not updated. The trailing SELECT has no RevokedAt filter, so
        /// a revoked link is still returned, unchanged.
        /// </summary>
        public ShareLinkDto UpdateShareLink(
            String teamId,
            UpdateShareLinkCommand command,
            Byte[] passwordHash,
            Byte[] passwordSalt)
        {
            DataTable t = _db.ExecuteDataTable(@"
UPDATE l
   SET ExpiresAt=@expiresAt,
       PasswordHash=CASE WHEN @replace=1 THEN @passwordHash ELSE PasswordHash END,
       PasswordSalt=CASE WHEN @replace=1 THEN @passwordSalt ELSE PasswordSalt END
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE l.ShareLinkId=@id AND s.TeamId=@teamId AND l.RevokedAt IS NULL;
SELECT l.ShareLinkId,s.ScreenId,l.VersionNo,l.ExpiresAt,l.RevokedAt,
       l.CreatedAt,l.AccessCount,
       CASE WHEN l.PasswordHash IS NULL THEN 0 ELSE 1 END PasswordProtected
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE l.ShareLinkId=@id AND s.TeamId=@teamId;",
                Parameters(
                    Parameter("@id", command.ShareLinkId, DbType.Guid),
                    Parameter("@teamId", teamId, DbType.String),
                    Parameter("@expiresAt", command.ExpiresAt, DbType.DateTime2),
                    Parameter("@replace", command.ReplacePassword, DbType.Boolean),
                    Parameter("@passwordHash", passwordHash, DbType.Binary),
                    Parameter("@passwordSalt", passwordSalt, DbType.Binary)));
            return t.Rows.Count == 0 ? null : MapShareLink(t.Rows[0]);
        }

        /// <summary>
        /// Sets RevokedAt once and returns 1, or 0 when the link is missing, belongs to another
        /// team or is already revoked.
        /// </summary>
        public Int32 RevokeShareLink(Guid id, String teamId)
        {
            return _db.ExecuteNonQuery(@"
UPDATE l SET RevokedAt=SYSUTCDATETIME()
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE l.ShareLinkId=@id AND s.TeamId=@teamId AND l.RevokedAt IS NULL;",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", teamId, DbType.String));
        }

        /// <summary>
        /// Looks up a link by token hash alone, with no team filter, and requires only that the
        /// screen is not archived. Expiry, revocation and the password hash and salt come back
        /// unchecked, so the caller decides whether access is allowed. If more than one row matches
        /// the hash, only the first is used.
        /// </summary>
        public ShareLinkRecord ResolveShareLink(Byte[] tokenHash)
        {
            DataTable t = _db.ExecuteDataTable(@"
SELECT l.ShareLinkId,s.ScreenId,s.TeamId,l.VersionNo,l.TokenHash,l.PasswordHash,
       l.PasswordSalt,l.ExpiresAt,l.RevokedAt
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
WHERE l.TokenHash=@hash AND s.ArchivedAt IS NULL;",
                Parameter("@hash", tokenHash, DbType.Binary));
            if (t.Rows.Count == 0) return null;
            DataRow row = t.Rows[0];
            return new ShareLinkRecord
            {
                ShareLinkId = (Guid)row["ShareLinkId"],
                ScreenId = (Guid)row["ScreenId"],
                TeamId = Convert.ToString(row["TeamId"]),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                TokenHash = (Byte[])row["TokenHash"],
                PasswordHash = Bytes(row["PasswordHash"]),
                PasswordSalt = Bytes(row["PasswordSalt"]),
                ExpiresAt = NullableDate(row["ExpiresAt"]),
                RevokedAt = NullableDate(row["RevokedAt"])
            };
        }

        public ScreenVersionDto GetSharedScreen(Guid shareLinkId, Byte[] tokenHash)
        {
            DataTable t = _db.ExecuteDataTable(@"
UPDATE dbo.P_BI2_ShareLink
   SET LastAccessAt=SYSUTCDATETIME(),AccessCount=AccessCount+1
WHERE ShareLinkId=@id AND TokenHash=@hash
  AND RevokedAt IS NULL
  AND (ExpiresAt IS NULL OR ExpiresAt>SYSUTCDATETIME());
IF @@ROWCOUNT=1
BEGIN
    INSERT dbo.P_BI2_AuditLog
        (RequestId,TeamId,UserId,UserName,Action,ResourceType,ResourceId,
         Success,DetailJson)
    SELECT NEWID(),s.TeamId,NULL,N'匿名分享访问',N'Share.Access',
           N'Screen',s.ScreenId,1,
           N'{""shareLinkId"":""'+CONVERT(nvarchar(36),l.ShareLinkId)+N'""}'
    FROM dbo.P_BI2_ShareLink l
    JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
    WHERE l.ShareLinkId=@id;
END;
SELECT v.VersionId,s.ScreenId,v.VersionNo,v.SourceRevision,v.DocumentJson,
       v.DatasetManifestJson,v.Checksum,v.PublishedBy,v.PublishedAt,v.ReleaseNote
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
JOIN dbo.P_BI2_ScreenVersion v
  ON v.ScreenId=s.Id AND v.VersionNo=l.VersionNo
WHERE l.ShareLinkId=@id AND l.TokenHash=@hash
  AND l.RevokedAt IS NULL
  AND (l.ExpiresAt IS NULL OR l.ExpiresAt>SYSUTCDATETIME());",
                Parameters(
                    Parameter("@id", shareLinkId, DbType.Guid),
                    Parameter("@hash", tokenHash, DbType.Binary)));
            return t.Rows.Count == 0 ? null : MapScreenVersion(t.Rows[0]);
        }

        #endregion

        /// <summary>
        /// Writes one audit row. A null actor stores NULL team, user and user name, and a null
        /// resourceId or errorCode stores NULL through Parameter. Database errors propagate to the
        /// caller.
        /// </summary>
        public void WriteAudit(
            Guid requestId,
            BigScreenActor actor,
            String action,
            String resourceType,
            Guid? resourceId,
            Boolean success,
            String errorCode,
            String detailJson,
            String ipAddress)
        {
            _db.ExecuteNonQuery(@"
INSERT dbo.P_BI2_AuditLog
    (RequestId,TeamId,UserId,UserName,Action,ResourceType,ResourceId,
     Success,ErrorCode,DetailJson,IpAddress)
VALUES
    (@requestId,@teamId,@userId,@userName,@action,@resourceType,@resourceId,
     @success,@errorCode,@detail,@ip);",
                Parameters(
                    Parameter("@requestId", requestId, DbType.Guid),
                    Parameter("@teamId", actor == null ? null : actor.TeamId, DbType.String),
                    Parameter("@userId", actor == null ? null : actor.UserId, DbType.String),
                    Parameter("@userName", actor == null ? null : actor.UserName, DbType.String),
                    Parameter("@action", action, DbType.String),
                    Parameter("@resourceType", resourceType, DbType.String),
                    Parameter("@resourceId", resourceId, DbType.Guid),
                    Parameter("@success", success, DbType.Boolean),
                    Parameter("@errorCode", errorCode, DbType.String),
                    Parameter("@detail", detailJson, DbType.String),
                    Parameter("@ip", ipAddress, DbType.String)));
        }

        /// <summary>
        /// Turns a C# null, including a boxed empty Guid? or DateTime?, into DBNull.Value so that
        /// ADO.NET sends SQL NULL for it.
        /// </summary>
        private DbParameter Parameter(String name, Object value, DbType type)
        {
            return _db.GetParameter(name, value == null ? (Object)DBNull.Value : value, type);
        }

        /// <summary>
        /// Returns the params array unchanged, so call sites can pass many parameters as one
        /// argument.
        /// </summary>
        private static DbParameter[] Parameters(params DbParameter[] values)
        {
            return values;
        }

        /// <summary>
        /// Expects the column set that both the data source listing and the update batches select.
        /// HasSecret comes in as 0 or 1 and becomes a bool.
        /// </summary>
        private static DataSourceDto MapDataSource(DataRow row)
        {
            return new DataSourceDto
            {
                DataSourceId = (Guid)row["DataSourceId"],
                Name = Convert.ToString(row["Name"]),
                SourceType = Convert.ToString(row["SourceType"]),
                ConfigJson = Convert.ToString(row["ConfigJson"]),
                IsEnabled = Convert.ToBoolean(row["IsEnabled"]),
                HasSecret = Convert.ToBoolean(row["HasSecret"]),
                KeyVersion = Convert.ToString(row["KeyVersion"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"])
            };
        }

        /// <summary>
        /// Nullable columns go through helpers, because a dataset may lack a source or a published
        /// version.
        /// </summary>
        private static DatasetSummaryDto MapDatasetSummary(DataRow row)
        {
            return new DatasetSummaryDto
            {
                DatasetId = (Guid)row["DatasetId"],
                DataSourceId = NullableGuid(row["DataSourceId"]),
                Name = Convert.ToString(row["Name"]),
                DatasetType = Convert.ToString(row["DatasetType"]),
                DraftRevision = Convert.ToInt64(row["DraftRevision"]),
                PublishedVersionNo = NullableInt(row["PublishedVersionNo"]),
                PublishedDatasetVersionId = NullableGuid(row["PublishedDatasetVersionId"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"])
            };
        }

        /// <summary>
        /// Reuses the summary mapping, then adds DraftDefinitionJson, which only the draft-shaped
        /// queries select.
        /// </summary>
        private static DatasetDraftDto MapDatasetDraft(DataRow row)
        {
            DatasetSummaryDto summary = MapDatasetSummary(row);
            return new DatasetDraftDto
            {
                DatasetId = summary.DatasetId,
                DataSourceId = summary.DataSourceId,
                Name = summary.Name,
                DatasetType = summary.DatasetType,
                DraftRevision = summary.DraftRevision,
                PublishedVersionNo = summary.PublishedVersionNo,
                PublishedDatasetVersionId = summary.PublishedDatasetVersionId,
                UpdatedAt = summary.UpdatedAt,
                UpdatedBy = summary.UpdatedBy,
                DefinitionJson = Convert.ToString(row["DraftDefinitionJson"])
            };
        }

        /// <summary>
        /// The stored checksum bytes are converted to lowercase hex. VersionNo is read as Int32 and
        /// DraftRevision elsewhere as Int64.
        /// </summary>
        private static DatasetVersionDto MapDatasetVersion(DataRow row)
        {
            return new DatasetVersionDto
            {
                DatasetVersionId = (Guid)row["DatasetVersionId"],
                DatasetId = (Guid)row["DatasetId"],
                DataSourceId = NullableGuid(row["DataSourceId"]),
                DatasetType = Convert.ToString(row["DatasetType"]),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                DefinitionJson = Convert.ToString(row["DefinitionJson"]),
                SchemaJson = Convert.ToString(row["SchemaJson"]),
                ParameterSchemaJson = Convert.ToString(row["ParameterSchemaJson"]),
                Checksum = Hex((Byte[])row["Checksum"]),
                PublishedBy = Convert.ToString(row["PublishedBy"]),
                PublishedAt = Convert.ToDateTime(row["PublishedAt"])
            };
        }

        /// <summary>
        /// DatasetVersionId is cast directly because both queries that use this mapper inner-join
        /// the version, so it is never DBNull there.
        /// </summary>
        private static FileImportDto MapFileImport(DataRow row)
        {
            return new FileImportDto
            {
                FileImportId = (Guid)row["FileImportId"],
                DatasetId = (Guid)row["DatasetId"],
                DatasetVersionId = (Guid)row["DatasetVersionId"],
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                OriginalFileName = Convert.ToString(row["OriginalFileName"]),
                PhysicalTableName = Convert.ToString(row["PhysicalTableName"]),
                RowCount = Convert.ToInt32(row["RowCount"]),
                FileSizeBytes = Convert.ToInt64(row["FileSizeBytes"]),
                ImportedAt = Convert.ToDateTime(row["ImportedAt"]),
                ImportedBy = Convert.ToString(row["ImportedBy"])
            };
        }

        /// <summary>
        /// PasswordProtected arrives as the 0/1 CASE column, so no password bytes reach this DTO.
        /// </summary>
        private static ShareLinkDto MapShareLink(DataRow row)
        {
            return new ShareLinkDto
            {
                ShareLinkId = (Guid)row["ShareLinkId"],
                ScreenId = (Guid)row["ScreenId"],
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                ExpiresAt = NullableDate(row["ExpiresAt"]),
                RevokedAt = NullableDate(row["RevokedAt"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                AccessCount = Convert.ToInt64(row["AccessCount"]),
                PasswordProtected = Convert.ToBoolean(row["PasswordProtected"])
            };
        }

        /// <summary>
        /// Maps the screen version row selected through a share link, with its checksum converted
        /// to hex.
        /// </summary>
        private static ScreenVersionDto MapScreenVersion(DataRow row)
        {
            return new ScreenVersionDto
            {
                VersionId = (Guid)row["VersionId"],
                ScreenId = (Guid)row["ScreenId"],
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                SourceRevision = Convert.ToInt64(row["SourceRevision"]),
                DocumentJson = Convert.ToString(row["DocumentJson"]),
                DatasetManifestJson = Convert.ToString(row["DatasetManifestJson"]),
                Checksum = Hex((Byte[])row["Checksum"]),
                PublishedBy = Convert.ToString(row["PublishedBy"]),
                PublishedAt = Convert.ToDateTime(row["PublishedAt"]),
                ReleaseNote = Convert.ToString(row["ReleaseNote"])
            };
        }

        /// <summary>
        /// Maps SQL NULL to a null array for the optional password columns.
        /// </summary>
        private static Byte[] Bytes(Object value)
        {
            return value == DBNull.Value ? null : (Byte[])value;
        }

        /// <summary>
        /// Accepts both null and DBNull.Value as "no value".
        /// </summary>
        private static Guid? NullableGuid(Object value)
        {
            return value == null || value == DBNull.Value ? (Guid?)null : (Guid)value;
        }

        /// <summary>
        /// Accepts both null and DBNull.Value, and converts any other numeric type through
        /// Convert.ToInt32.
        /// </summary>
        private static Int32? NullableInt(Object value)
        {
            return value == null || value == DBNull.Value ? (Int32?)null : Convert.ToInt32(value);
        }

        /// <summary>
        /// Used for expiry and revocation times, where NULL means never expires and not revoked.
        /// </summary>
        private static DateTime? NullableDate(Object value)
        {
            return value == null || value == DBNull.Value
                ? (DateTime?)null : Convert.ToDateTime(value);
        }

        /// <summary>
        /// BitConverter writes bytes as hyphen-separated pairs; removing the hyphens and
        /// lowercasing turns {0x0A,0x1B} into "0a1b". A null array gives null.
        /// </summary>
        private static String Hex(Byte[] value)
        {
            return value == null ? null : BitConverter.ToString(value)
                .Replace("-", String.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Maps a file field type to a column type. Any other string, including null, falls back to
        /// nvarchar(max), so for example "text" becomes nvarchar(max). decimal(38,10) keeps 10
        /// fractional digits and leaves 28 digits before the point.
        /// </summary>
        private static String SqlType(String type)
        {
            switch (type)
            {
                case "number": return "decimal(38,10)";
                case "datetime": return "datetime2(3)";
                case "boolean": return "bit";
                default: return "nvarchar(max)";
            }
        }
    }
}
