/*
 * Publishes BI modules into the ERP menu system and reads their stored queries back, using plain
 * ADO.NET against SQL Server. Publish runs in one serializable transaction. It locks and loads the
 * module, screen, draft, lease and component rows, then validates the assembled configuration.
 * Next it creates or repairs the ERP menu row and writes a screen version, a publication row and
 * one query snapshot per query. Last it either ensures or revokes the menu share link, syncs the
 * menu caption and player URL, and marks the module published. RefreshMenuEntry repeats that
 * share-and-sync tail for an already published module, and Archive soft-deletes a module in one
 * T-SQL batch. Every private helper takes the caller's connection and transaction, so its locks
 * and writes commit or roll back with the public call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Talsanix.Data.ADO.Abstract;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.WebErp.Core.BI2.Security;
using Talsanix.WebErp.Core.BI2.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// Holds only a connection string and a validator. Each public method opens and disposes its
    /// own SqlConnection, so no connection or transaction outlives a call.
    /// </summary>
    public sealed class BiModulePublicationRepository
    {
        /// <summary>
        /// Read once from the AdsOperater at construction. Later changes to that object's
        /// connection string are not seen here.
        /// </summary>
        private readonly string _connectionString;
        private readonly BiModulePublicationValidator _validator;

        public BiModulePublicationRepository(AdsOperater db)
        {
            // A null operator is rejected up front, so no method ever runs with a missing
            // connection string.
            if (db == null) throw new ArgumentNullException("db");
            _connectionString = db.ConnectionString;
            _validator = new BiModulePublicationValidator();
        }

        /// <summary>
        /// Lists ERP menu rows that can serve as placement templates for a module. The module row
        /// only gates the result: it must belong to teamId and not be archived, otherwise the inner
        /// join yields an empty list. Menus are matched by server (a null serverId matches any),
        /// must be enabled and must have a non-blank MenuStruct. MenuPath is built as "subsystem
        /// name (or a fallback label) / parent caption / caption", and the parent segment is
        /// dropped when there is no parent. Two specific captions sort first and second, then rows
        /// follow subsystem, structure code and id.
        /// </summary>
        public IList<BiModuleMenuTemplateDto> ListMenuTemplates(
            Guid moduleId,
            string teamId)
        {
            DataTable table;
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SELECT t.MenuId,t.MenuCaption,t.MenuStruct,t.SubSysId,t.ParentMenuId,
       COALESCE(NULLIF(s.SubSysName,''),N'未分组')+
       CASE WHEN p.MenuCaption IS NULL THEN N'' ELSE N' / '+p.MenuCaption END+
       N' / '+ISNULL(t.MenuCaption,N'') MenuPath
FROM dbo.P_BI2_Module m
JOIN dbo.P_FormMenuConfigTab t
  ON ISNULL(t.useFlag,1)=1
 AND ISNULL(t.serverId,m.ServerId)=m.ServerId
LEFT JOIN dbo.P_SubSystemTab s ON s.SubSysId=t.SubSysId
LEFT JOIN dbo.P_FormMenuConfigTab p ON p.MenuId=t.ParentMenuId
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND m.ArchivedAt IS NULL
  AND NULLIF(LTRIM(RTRIM(t.MenuStruct)),'') IS NOT NULL
ORDER BY CASE
           WHEN t.MenuCaption=N'配置工具' THEN 0
           WHEN t.MenuCaption=N'模块开发设计' THEN 1
           ELSE 2
         END,
         t.SubSysId,t.MenuStruct,t.MenuId;", connection))
            using (var adapter = new SqlDataAdapter(command))
            {
                // Parameters are typed explicitly so the GUID and the 64-character team id match
                // the column types and no literal text is spliced into the SQL.
                command.Parameters.Add("@moduleId", SqlDbType.UniqueIdentifier).Value = moduleId;
                command.Parameters.Add("@teamId", SqlDbType.NVarChar, 64).Value = teamId;
                table = new DataTable();
                // SqlDataAdapter.Fill opens the closed connection itself and closes it again. That
                // is why there is no explicit Open here.
                adapter.Fill(table);
            }
            // Mapping runs after the connection is disposed, working only on the filled DataTable.
            // NullableInt turns DBNull parent or subsystem ids into null.
            return table.Rows.Cast<DataRow>()
                .Select(row => new BiModuleMenuTemplateDto
                {
                    MenuId = Convert.ToInt32(row["MenuId"]),
                    MenuCaption = Convert.ToString(row["MenuCaption"]),
                    MenuPath = Convert.ToString(row["MenuPath"]),
                    SubSysId = NullableInt(row["SubSysId"]),
                    ParentMenuId = NullableInt(row["ParentMenuId"]),
                    MenuStruct = Convert.ToString(row["MenuStruct"])
                })
                .ToList();
        }

        /// <summary>
        /// Publishes the current draft of a module as a new numbered version. anonymousShare
        /// chooses between keeping a tokenized share link and revoking it. enforceEditLease
        /// requires the caller to still hold the designer's edit lease. On success it returns the
        /// new publication's ids and numbers. Any exception rolls back every write, including menu
        /// creation and permission changes.
        /// </summary>
        public BiModulePublicationDto Publish(
            BigScreenActor actor,
            PublishBiModuleCommand command,
            bool anonymousShare,
            bool enforceEditLease)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                // Serializable isolation, together with the UPDLOCK,HOLDLOCK hints in the helpers,
                // keeps every row and range read during the publish locked until commit. Two
                // publishes of the same module therefore run one after the other, and the
                // MAX(VersionNo)+1 numbering cannot hand out the same number twice.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Loading comes first because it also enforces the revision and lease
                        // checks. Nothing is written if the draft changed or the lease was lost.
                        var loaded = LoadPublication(
                            connection,
                            transaction,
                            actor,
                            command,
                            enforceEditLease);
                        // The validator gets the assembled configuration plus the current database
                        // name. All of its errors are joined into one message for a single
                        // validation exception.
                        var validation = _validator.Validate(
                            loaded.Configuration,
                            connection.Database);
                        if (!validation.IsValid)
                        {
                            throw new BigScreenValidationException(
                                string.Join("；", validation.Errors.ToArray()));
                        }
                        int menuId;
                        // A module published before already has a menu, which may only need a
                        // structural repair. A first publish must create one from the caller's
                        // template choice.
                        if (loaded.Header.MenuId.HasValue)
                        {
                            menuId = loaded.Header.MenuId.Value;
                            RepairLegacyRootLeafMenu(
                                connection,
                                transaction,
                                loaded.Header,
                                menuId);
                        }
                        else
                        {
                            menuId = CreateMenu(
                                connection,
                                transaction,
                                loaded.Header,
                                command.MenuTemplateId);
                        }
                        // One UTC timestamp is shared by the screen version, publication, share
                        // revocation and completion rows so they all carry the same publish time.
                        var now = DateTime.UtcNow;
                        var screenVersionId = Guid.NewGuid();
                        // The screen version is written before the publication, because the
                        // publication row refers to screenVersionId and the share link records
                        // screenVersionNo.
                        var screenVersionNo = InsertScreenVersion(
                            connection,
                            transaction,
                            loaded,
                            actor,
                            command,
                            screenVersionId,
                            now);
                        // The public GUID is generated here. The internal bigint id and the
                        // per-module version number come back from the insert.
                        var publicationId = Guid.NewGuid();
                        long publicationInternalId;
                        int publicationVersionNo;
                        InsertPublication(
                            connection,
                            transaction,
                            loaded.Header,
                            actor,
                            command,
                            menuId,
                            screenVersionId,
                            publicationId,
                            now,
                            out publicationInternalId,
                            out publicationVersionNo);
                        // Snapshots hang off the publication's internal identity value, so they
                        // can only be inserted after InsertPublication.
                        InsertQuerySnapshots(
                            connection,
                            transaction,
                            loaded,
                            publicationInternalId);
                        string shareToken = null;
                        if (anonymousShare)
                        {
                            // forceRotate is false, so a still-valid token already present in the
                            // menu URL is kept across publishes and only its version number is
                            // moved forward.
                            var share = EnsureMenuShareLink(
                                connection,
                                transaction,
                                loaded.Header,
                                menuId,
                                screenVersionNo,
                                actor.UserId,
                                false);
                            shareToken = share.Token;
                        }
                        else
                        {
                            // Without anonymous sharing, any active share link of the module is
                            // revoked and detached, so old tokenized URLs stop resolving.
                            DisableMenuShareLink(
                                connection,
                                transaction,
                                loaded.Header.ModuleInternalId,
                                now);
                        }
                        // The player URL carries the share token when one exists and none
                        // otherwise. The menu entry therefore always matches the share state
                        // chosen above.
                        SynchronizePublishedMenu(
                            connection,
                            transaction,
                            loaded.Header,
                            menuId,
                            BiModuleMenuSharePolicy.BuildPlayerUrl(
                                loaded.Header.ScreenId,
                                shareToken));
                        // Marking the module published is the last write, so PublishedVersionNo
                        // only points at a publication whose snapshots and menu are already in
                        // place within this transaction.
                        CompletePublication(
                            connection,
                            transaction,
                            loaded.Header,
                            actor.UserId,
                            menuId,
                            publicationVersionNo,
                            screenVersionNo,
                            now);
                        transaction.Commit();
                        return new BiModulePublicationDto
                        {
                            PublicationId = publicationId,
                            ModuleId = loaded.Header.ModuleId,
                            VersionNo = publicationVersionNo,
                            ScreenVersionId = screenVersionId,
                            MenuId = menuId,
                            PublishedAt = now,
                            PublishedBy = actor.UserId,
                            ReleaseNote = command.ReleaseNote
                        };
                    }
                    catch
                    {
                        // Rollback undoes every step above, and the bare throw rethrows the
                        // original exception with its stack trace.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored DETAIL query for one component of the module's currently published
        /// version, or null when nothing matches. The module must belong to teamId, and both module
        /// and screen must be active (Status=1) and not archived. The linked menu must also still
        /// be enabled. The snapshot's ComponentBindingId column holds the component's internal id,
        /// which is why the public binding GUID is matched through P_BI2_ModuleComponent.
        /// </summary>
        public BiModulePublishedQuery GetPublishedQuery(
            Guid screenId,
            string teamId,
            Guid componentBindingId)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SELECT q.SqlText,q.ParameterSchemaJson
FROM dbo.P_BI2_Module m
JOIN dbo.P_BI2_Screen s ON s.ScreenId=m.ScreenId
JOIN dbo.P_BI2_ModulePublication p
  ON p.ModuleId=m.Id AND p.VersionNo=m.PublishedVersionNo
JOIN dbo.P_BI2_ModuleQuerySnapshot q
  ON q.PublicationId=p.Id AND q.QueryKind=N'DETAIL'
JOIN dbo.P_BI2_ModuleComponent c
  ON c.Id=q.ComponentBindingId
JOIN dbo.P_FormMenuConfigTab menu ON menu.MenuId=m.MenuId
WHERE m.ScreenId=@screenId AND m.TeamId=@teamId
  AND m.Status=1 AND m.ArchivedAt IS NULL
  AND s.Status=1 AND s.ArchivedAt IS NULL
  AND ISNULL(menu.useFlag,1)=1
  AND c.ComponentBindingId=@bindingId;", connection))
            {
                command.Parameters.Add("@screenId", SqlDbType.UniqueIdentifier).Value = screenId;
                command.Parameters.Add("@teamId", SqlDbType.NVarChar, 64).Value = teamId;
                command.Parameters.Add("@bindingId", SqlDbType.UniqueIdentifier).Value = componentBindingId;
                connection.Open();
                // SingleRow tells the provider only the first row is wanted. The joins on the
                // published version and the binding normally narrow the result to one row.
                using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!reader.Read()) return null;
                    return new BiModulePublishedQuery
                    {
                        SqlText = reader.GetString(0),
                        Parameters = Deserialize<List<BiModuleParameterDto>>(
                            reader.GetString(1),
                            new List<BiModuleParameterDto>())
                    };
                }
            }
        }

        /// <summary>
        /// Same lookup as GetPublishedQuery, but authorised by a share token hash instead of a team
        /// id. The link must be unrevoked and either open-ended or not yet expired. The module must
        /// still point at this exact link through MenuShareLinkId, so a replaced link stops working
        /// even if it was never revoked. The publication is chosen by the screen version stored on
        /// the link, not by the module's PublishedVersionNo.
        /// </summary>
        public BiModulePublishedQuery GetSharedPublishedQuery(
            Guid screenId,
            byte[] tokenHash,
            Guid componentBindingId)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SELECT q.SqlText,q.ParameterSchemaJson
FROM dbo.P_BI2_ShareLink l
JOIN dbo.P_BI2_Screen s ON s.Id=l.ScreenId
JOIN dbo.P_BI2_Module m
  ON m.ScreenId=s.ScreenId
 AND m.TeamId=s.TeamId
 AND m.MenuShareLinkId=l.ShareLinkId
JOIN dbo.P_BI2_ScreenVersion sv
  ON sv.ScreenId=s.Id AND sv.VersionNo=l.VersionNo
JOIN dbo.P_BI2_ModulePublication p
  ON p.ModuleId=m.Id AND p.ScreenVersionId=sv.VersionId
JOIN dbo.P_BI2_ModuleQuerySnapshot q
  ON q.PublicationId=p.Id AND q.QueryKind=N'DETAIL'
JOIN dbo.P_BI2_ModuleComponent c
  ON c.Id=q.ComponentBindingId AND c.ModuleId=m.Id
JOIN dbo.P_FormMenuConfigTab menu ON menu.MenuId=m.MenuId
WHERE l.TokenHash=@tokenHash
  AND l.RevokedAt IS NULL
  AND (l.ExpiresAt IS NULL OR l.ExpiresAt>SYSUTCDATETIME())
  AND s.ScreenId=@screenId AND s.Status=1 AND s.ArchivedAt IS NULL
  AND m.Status=1 AND m.ArchivedAt IS NULL
  AND ISNULL(menu.useFlag,1)=1
  AND c.ComponentBindingId=@bindingId;", connection))
            {
                command.Parameters.Add("@screenId", SqlDbType.UniqueIdentifier).Value = screenId;
                // The hash is passed as fixed 32-byte binary, the same width EnsureMenuShareLink
                // writes into TokenHash.
                command.Parameters.Add("@tokenHash", SqlDbType.Binary, 32).Value = tokenHash;
                command.Parameters.Add("@bindingId", SqlDbType.UniqueIdentifier).Value = componentBindingId;
                connection.Open();
                using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!reader.Read()) return null;
                    return new BiModulePublishedQuery
                    {
                        SqlText = reader.GetString(0),
                        Parameters = Deserialize<List<BiModuleParameterDto>>(
                            reader.GetString(1),
                            new List<BiModuleParameterDto>())
                    };
                }
            }
        }

        /// <summary>
        /// Re-applies menu access settings for a module that is already published, without creating
        /// a new version. forceRotate replaces a still-valid share token with a new one. The share
        /// link is tied to the screen version of the currently published publication. The whole
        /// refresh runs in one serializable transaction that is rolled back on any error.
        /// </summary>
        public BiModuleMenuAccessDto RefreshMenuEntry(
            BigScreenActor actor,
            Guid moduleId,
            bool anonymousShare,
            bool forceRotate)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        int screenVersionNo;
                        // This loader only finds modules with an active published publication, so
                        // an unpublished module fails here with not-found before any menu work.
                        var header = LoadPublishedMenuHeader(
                            connection,
                            transaction,
                            actor,
                            moduleId,
                            out screenVersionNo);
                        // A published module without a menu id cannot be refreshed. The first
                        // publish is the only path that creates the menu.
                        if (!header.MenuId.HasValue)
                        {
                            throw new BigScreenValidationException(
                                "该模块尚未创建 ERP 菜单，请先完成首次发布。");
                        }
                        var menuId = header.MenuId.Value;
                        // Running the legacy repair here lets a refresh also move an old
                        // root-level menu under a proper container.
                        RepairLegacyRootLeafMenu(
                            connection,
                            transaction,
                            header,
                            menuId);
                        string shareToken = null;
                        if (anonymousShare)
                        {
                            var share = EnsureMenuShareLink(
                                connection,
                                transaction,
                                header,
                                menuId,
                                screenVersionNo,
                                actor.UserId,
                                forceRotate);
                            shareToken = share.Token;
                        }
                        else
                        {
                            DisableMenuShareLink(
                                connection,
                                transaction,
                                header.ModuleInternalId,
                                DateTime.UtcNow);
                        }
                        SynchronizePublishedMenu(
                            connection,
                            transaction,
                            header,
                            menuId,
                            BiModuleMenuSharePolicy.BuildPlayerUrl(
                                header.ScreenId,
                                shareToken));
                        // This timestamp is only reported back to the caller. The revocation above
                        // used its own DateTime.UtcNow.
                        var now = DateTime.UtcNow;
                        transaction.Commit();
                        return new BiModuleMenuAccessDto
                        {
                            ModuleId = moduleId,
                            MenuId = menuId,
                            AccessMode = anonymousShare ? "anonymous-share" : "session",
                            RefreshedAt = now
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
        /// Soft-archives a module and everything hanging off it in one server-side batch.
        /// XACT_ABORT makes any runtime error roll back the whole batch. The module row is locked
        /// before any update. The module and screen go to Status 2, enabled components are
        /// disabled, their ERP detail rows get isVisible=1, and the datasets are archived. The menu
        /// is switched off and the share link revoked. Earlier DisabledAt, ArchivedAt and RevokedAt
        /// values are kept by ISNULL.
        /// </summary>
        public void Archive(BigScreenActor actor, Guid moduleId)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @module bigint,@screen uniqueidentifier,@menu int,@share uniqueidentifier;
SELECT @module=Id,@screen=ScreenId,@menu=MenuId,@share=MenuShareLinkId
FROM dbo.P_BI2_Module WITH (UPDLOCK,HOLDLOCK)
WHERE ModuleId=@moduleId AND TeamId=@teamId AND ArchivedAt IS NULL;
IF @module IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    RETURN;
END;
UPDATE dbo.P_BI2_Module
   SET Status=2,ArchivedAt=@now,UpdatedAt=@now,UpdatedBy=@userId
 WHERE Id=@module;
UPDATE dbo.P_BI2_Screen
   SET Status=2,ArchivedAt=@now,UpdatedAt=@now,UpdatedBy=@userId
 WHERE ScreenId=@screen AND TeamId=@teamId;
UPDATE dbo.P_BI2_ModuleComponent
   SET BindingState=2,DisabledAt=ISNULL(DisabledAt,@now),
       UpdatedAt=@now,UpdatedBy=@userId
 WHERE ModuleId=@module AND DisabledAt IS NULL;
UPDATE d SET isVisible=1
FROM dbo.p_systemDlltabDetail d
JOIN dbo.P_BI2_ModuleComponent c ON c.DetailId=d.id
WHERE c.ModuleId=@module;
UPDATE dbo.P_BI2_Dataset
   SET ArchivedAt=ISNULL(ArchivedAt,@now),UpdatedAt=@now,UpdatedBy=@userId
WHERE DatasetId IN(
    SELECT DatasetId FROM dbo.P_BI2_ModuleComponent WHERE ModuleId=@module
);
IF @menu IS NOT NULL
    UPDATE dbo.P_FormMenuConfigTab SET useFlag=0 WHERE MenuId=@menu;
IF @share IS NOT NULL
    UPDATE dbo.P_BI2_ShareLink
       SET RevokedAt=ISNULL(RevokedAt,@now)
     WHERE ShareLinkId=@share;
COMMIT TRANSACTION;
SELECT 1;", connection))
            {
                // The team id limits the lookup, so a module of another team is treated exactly
                // like a missing one.
                command.Parameters.Add("@moduleId", SqlDbType.UniqueIdentifier).Value = moduleId;
                command.Parameters.Add("@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                command.Parameters.Add("@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                command.Parameters.Add("@now", SqlDbType.DateTime2).Value = DateTime.UtcNow;
                connection.Open();
                // The batch ends with SELECT 1 only on success. The not-found branch rolls back
                // and returns before any result set, so ExecuteScalar yields null and the method
                // reports not-found.
                var row = command.ExecuteScalar();
                if (row == null || row == DBNull.Value)
                {
                    throw new BigScreenNotFoundException("BI 模块不存在或已归档。");
                }
            }
        }

        /// <summary>
        /// Builds everything the validator and the writers need. First the locked header, which
        /// also checks the revision and lease. Then the module's main parameters and output fields,
        /// then its enabled components and their grid fields. configuration.Components and
        /// Components share the same binding objects, so output fields added by LoadComponentFields
        /// show up in both.
        /// </summary>
        private static LoadedPublication LoadPublication(
            SqlConnection connection,
            SqlTransaction transaction,
            BigScreenActor actor,
            PublishBiModuleCommand command,
            bool enforceEditLease)
        {
            var header = LoadHeader(connection, transaction, actor, command, enforceEditLease);
            var configuration = new BiModulePublicationConfiguration
            {
                ModuleId = header.ModuleId,
                ScreenId = header.ScreenId,
                ModuleCode = header.ModuleCode,
                MainQuerySql = header.MainQuerySql,
                DocumentJson = header.DocumentJson
            };
            LoadMainMetadata(connection, transaction, header.ModuleCode, configuration);
            var components = LoadComponents(connection, transaction, header.ModuleInternalId);
            LoadComponentFields(connection, transaction, components);
            configuration.Components = components.Select(item => item.Binding).ToList();
            return new LoadedPublication
            {
                Header = header,
                Configuration = configuration,
                Components = components
            };
        }

        /// <summary>
        /// Reads and locks in one query the module, its screen, the screen draft, the ERP tool row
        /// and any edit lease, limited to the actor's team and excluding archived module or screen.
        /// A draft revision that differs from command.ExpectedRevision is rejected as a conflict.
        /// So is a lost lease when enforceEditLease is set.
        /// </summary>
        private static PublicationHeader LoadHeader(
            SqlConnection connection,
            SqlTransaction transaction,
            BigScreenActor actor,
            PublishBiModuleCommand command,
            bool enforceEditLease)
        {
            using (var sql = new SqlCommand(@"
SELECT m.Id,m.ModuleId,m.ScreenId,m.DllCoid,m.ServerId,m.MenuId,
       s.Id ScreenInternalId,s.Name,d.Revision,d.SchemaVersion,
       d.DocumentJson,d.Checksum,erp.ToolsName,erp.[SQL],
       l.LeaseToken,l.HolderUserId,l.ExpiresAt,m.MenuShareLinkId
FROM dbo.P_BI2_Module m WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
  ON s.ScreenId=m.ScreenId
JOIN dbo.P_BI2_ScreenDraft d WITH (UPDLOCK,HOLDLOCK)
  ON d.ScreenId=s.Id
JOIN dbo.p_systemDlltab erp WITH (UPDLOCK,HOLDLOCK)
  ON erp.DllCoid=m.DllCoid
LEFT JOIN dbo.P_BI2_EditLease l WITH (UPDLOCK,HOLDLOCK)
  ON l.ScreenId=s.Id
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND m.ArchivedAt IS NULL AND s.ArchivedAt IS NULL;", connection, transaction))
            {
                sql.Parameters.Add("@moduleId", SqlDbType.UniqueIdentifier).Value = command.ModuleId;
                sql.Parameters.Add("@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                using (var reader = sql.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!reader.Read())
                    {
                        throw new BigScreenNotFoundException("BI 模块不存在、已归档或不属于当前团队。");
                    }
                    // Revision and lease columns are read first so both checks run before the
                    // header object is built.
                    var revision = reader.GetInt64(8);
                    var lease = NullableString(reader, 14);
                    var holder = NullableString(reader, 15);
                    var expires = NullableDate(reader, 16);
                    // Optimistic concurrency check: if the caller validated revision 7 but the
                    // draft is now at 8, the publish fails with REVISION_CONFLICT and nothing is
                    // written.
                    if (revision != command.ExpectedRevision)
                    {
                        throw new BigScreenConflictException(
                            "REVISION_CONFLICT",
                            "发布前草稿已变化，请重新校验。");
                    }
                    // With enforcement on, the lease must satisfy all of these: a non-blank token
                    // in the command, an ordinal match with the stored token, the actor as holder,
                    // and an expiry later than the current UTC time. A missing lease row gives
                    // null values here, so it fails as well.
                    if (enforceEditLease && (string.IsNullOrWhiteSpace(command.LeaseToken)
                        || !string.Equals(lease, command.LeaseToken, StringComparison.Ordinal)
                        || !string.Equals(holder, actor.UserId, StringComparison.Ordinal)
                        || !expires.HasValue
                        || expires.Value <= DateTime.UtcNow))
                    {
                        throw new BigScreenConflictException(
                            "EDIT_LEASE_LOST",
                            "编辑租约已失效，请重新进入设计器。");
                    }
                    return new PublicationHeader
                    {
                        ModuleInternalId = reader.GetInt64(0),
                        ModuleId = reader.GetGuid(1),
                        ScreenId = reader.GetGuid(2),
                        ModuleCode = reader.GetString(3),
                        ServerId = reader.GetInt32(4),
                        MenuId = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                        ScreenInternalId = reader.GetInt64(6),
                        ModuleName = string.IsNullOrEmpty(NullableString(reader, 12)) ? reader.GetString(7) : reader.GetString(12),
                        Revision = revision,
                        SchemaVersion = reader.GetInt32(9),
                        DocumentJson = reader.GetString(10),
                        DocumentChecksum = (byte[])reader.GetValue(11),
                        MainQuerySql = NullableString(reader, 13),
                        MenuShareLinkId = reader.IsDBNull(17)
                            ? (Guid?)null : reader.GetGuid(17)
                    };
                }
            }
        }

        /// <summary>
        /// Variant of LoadHeader for menu refresh. It needs no draft or lease, but requires an
        /// active, unarchived module and screen and a publication matching PublishedVersionNo. The
        /// published screen version number is returned through the out parameter. Revision, schema,
        /// document, checksum and main SQL stay at their defaults because the refresh path never
        /// reads them.
        /// </summary>
        private static PublicationHeader LoadPublishedMenuHeader(
            SqlConnection connection,
            SqlTransaction transaction,
            BigScreenActor actor,
            Guid moduleId,
            out int screenVersionNo)
        {
            using (var sql = new SqlCommand(@"
SELECT m.Id,m.ModuleId,m.ScreenId,m.DllCoid,m.ServerId,m.MenuId,
       s.Id,COALESCE(NULLIF(erp.ToolsName,''),s.Name),
       sv.VersionNo,m.MenuShareLinkId
FROM dbo.P_BI2_Module m WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_Screen s WITH (UPDLOCK,HOLDLOCK)
  ON s.ScreenId=m.ScreenId
JOIN dbo.p_systemDlltab erp WITH (UPDLOCK,HOLDLOCK)
  ON erp.DllCoid=m.DllCoid
JOIN dbo.P_BI2_ModulePublication p WITH (UPDLOCK,HOLDLOCK)
  ON p.ModuleId=m.Id AND p.VersionNo=m.PublishedVersionNo
JOIN dbo.P_BI2_ScreenVersion sv WITH (UPDLOCK,HOLDLOCK)
  ON sv.VersionId=p.ScreenVersionId AND sv.ScreenId=s.Id
WHERE m.ModuleId=@moduleId AND m.TeamId=@teamId
  AND m.Status=1 AND m.ArchivedAt IS NULL
  AND s.Status=1 AND s.ArchivedAt IS NULL;", connection, transaction))
            {
                sql.Parameters.Add("@moduleId", SqlDbType.UniqueIdentifier).Value = moduleId;
                sql.Parameters.Add("@teamId", SqlDbType.NVarChar, 64).Value = actor.TeamId;
                using (var reader = sql.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!reader.Read())
                    {
                        throw new BigScreenNotFoundException(
                            "BI 模块尚未发布、已归档或不属于当前团队。");
                    }
                    // The out value is set before the header is built, since the caller passes it
                    // on to the share link as its version number.
                    screenVersionNo = reader.GetInt32(8);
                    return new PublicationHeader
                    {
                        ModuleInternalId = reader.GetInt64(0),
                        ModuleId = reader.GetGuid(1),
                        ScreenId = reader.GetGuid(2),
                        ModuleCode = reader.GetString(3),
                        ServerId = reader.GetInt32(4),
                        MenuId = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                        ScreenInternalId = reader.GetInt64(6),
                        ModuleName = reader.GetString(7),
                        MenuShareLinkId = reader.IsDBNull(9)
                            ? (Guid?)null : reader.GetGuid(9)
                    };
                }
            }
        }

        /// <summary>
        /// Reads the module's field dictionary rows in orderid,id order and splits them in two.
        /// Rows flagged ifSearch=1 become main query parameters, with the title falling back to the
        /// field name, the type to "string" and Required always false. All other rows become main
        /// output fields with type "text" when none is stored.
        /// </summary>
        private static void LoadMainMetadata(
            SqlConnection connection,
            SqlTransaction transaction,
            string moduleCode,
            BiModulePublicationConfiguration configuration)
        {
            using (var metadata = new SqlCommand(@"
SELECT fieldname,sysname,username1,ISNULL(ifSearch,0),
       defaultdate,DataFormat
FROM dbo.p_systemwordbooktab WITH (UPDLOCK,HOLDLOCK)
WHERE tab=@code
ORDER BY orderid,id;", connection, transaction))
            {
                metadata.Parameters.Add("@code", SqlDbType.VarChar, 50).Value = moduleCode;
                using (var reader = metadata.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = NullableString(reader, 0);
                        var title = NullableString(reader, 2);
                        var type = NullableString(reader, 5);
                        // ISNULL in the query maps a missing flag to 0, and Convert.ToInt32
                        // accepts whatever numeric type the column has, so only an explicit 1
                        // makes a parameter.
                        if (Convert.ToInt32(reader.GetValue(3)) == 1)
                        {
                            configuration.MainParameters.Add(new BiModuleParameterDto
                            {
                                Name = name,
                                Title = string.IsNullOrWhiteSpace(title) ? name : title,
                                Type = string.IsNullOrWhiteSpace(type) ? "string" : type,
                                DefaultValue = reader.IsDBNull(4) ? null : reader.GetValue(4),
                                Required = false
                            });
                        }
                        else
                        {
                            configuration.MainOutputFields.Add(new DatasetField
                            {
                                Name = name,
                                Type = string.IsNullOrWhiteSpace(type) ? "text" : type
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads every enabled component of the module with its dataset draft and ERP detail row,
        /// in internal id order. Inner joins mean a component whose dataset or detail row is
        /// missing is left out of the publication entirely. The component library comes from the
        /// detail row when that is non-empty, otherwise from the component.
        /// </summary>
        private static IList<LoadedComponent> LoadComponents(
            SqlConnection connection,
            SqlTransaction transaction,
            long moduleInternalId)
        {
            var result = new List<LoadedComponent>();
            using (var sql = new SqlCommand(@"
SELECT c.Id,c.ComponentBindingId,c.ComponentId,
       COALESCE(NULLIF(ld.library,''),c.ComponentLibrary) ComponentLibrary,
       c.DetailId,c.DatasetId,c.BindingState,c.RequiresPreview,
       c.LastPreviewedAt,c.DisabledAt,d.DraftRevision,
       d.DraftDefinitionJson,ld.detailName,ld.detailSQL
FROM dbo.P_BI2_ModuleComponent c WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_Dataset d WITH (UPDLOCK,HOLDLOCK)
  ON d.DatasetId=c.DatasetId
JOIN dbo.p_systemDlltabDetail ld WITH (UPDLOCK,HOLDLOCK)
  ON ld.id=c.DetailId
WHERE c.ModuleId=@module AND c.DisabledAt IS NULL
ORDER BY c.Id;", connection, transaction))
            {
                sql.Parameters.Add("@module", SqlDbType.BigInt).Value = moduleInternalId;
                using (var reader = sql.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ParseObject never throws. Null or invalid JSON becomes an empty object,
                        // so the indexer lookups below return null and the defaults apply.
                        var definition = ParseObject(NullableString(reader, 11));
                        result.Add(new LoadedComponent
                        {
                            InternalId = reader.GetInt64(0),
                            Binding = new BiModuleComponentBindingDto
                            {
                                ComponentBindingId = reader.GetGuid(1),
                                ComponentId = reader.GetString(2),
                                ComponentLibrary = reader.GetString(3),
                                DetailId = reader.GetInt32(4),
                                DatasetId = reader.GetGuid(5),
                                BindingState = reader.GetByte(6),
                            RequiresPreview = reader.GetBoolean(7) ||
                                    !string.Equals(
                                        ((string)definition["query"]?["sql"] ?? string.Empty).Trim(),
                                        NullableString(reader, 13).Trim(),
                                        StringComparison.Ordinal),
                                LastPreviewedAt = NullableDate(reader, 8),
                                DisabledAt = NullableDate(reader, 9),
                                DatasetRevision = reader.GetInt64(10),
                                Name = NullableString(reader, 12),
                                QuerySql = NullableString(reader, 13),
                                RefreshSeconds = (int?)definition["refreshSeconds"] ?? 60,
                                Parameters = Deserialize<List<BiModuleParameterDto>>(
                                    definition["parameters"],
                                    new List<BiModuleParameterDto>()),
                                FieldRoles = Deserialize<List<BiModuleFieldRoleDto>>(
                                    definition["fieldRoles"],
                                    new List<BiModuleFieldRoleDto>()),
                                MasterRelation = definition["masterRelation"] == null
                                    || definition["masterRelation"].Type == JTokenType.Null
                                    ? null
                                    : definition["masterRelation"].ToObject<BiModuleMasterRelationDto>(),
                                OutputFields = new List<DatasetField>()
                            }
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Attaches output fields from the ERP detail grids to each loaded component, keeping grid
        /// order, and typing them from the component's field roles. The module id is re-read from
        /// the first component's row, since all loaded components share one module.
        /// </summary>
        private static void LoadComponentFields(
            SqlConnection connection,
            SqlTransaction transaction,
            IList<LoadedComponent> components)
        {
            // With no components there is no row to read the module id from, so the method stops
            // here.
            if (components.Count == 0) return;
            long moduleId;
            using (var moduleQuery = new SqlCommand(
                "SELECT ModuleId FROM dbo.P_BI2_ModuleComponent WHERE Id=@id;",
                connection,
                transaction))
            {
                moduleQuery.Parameters.Add("@id", SqlDbType.BigInt).Value = components[0].InternalId;
                moduleId = Convert.ToInt64(moduleQuery.ExecuteScalar());
            }
            // Keyed by DetailId. Two enabled components with the same DetailId make ToDictionary
            // throw, which fails the publish.
            var byDetail = components.ToDictionary(
                item => item.Binding.DetailId,
                item => item.Binding);
            using (var fields = new SqlCommand(@"
SELECT g.detailId,g.fieldName,g.sysName
FROM dbo.p_systemDlltabDetailGrid g WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.P_BI2_ModuleComponent c ON c.DetailId=g.detailId
WHERE c.ModuleId=@module AND c.DisabledAt IS NULL
ORDER BY g.detailId,g.orderid,g.id;", connection, transaction))
            {
                fields.Parameters.Add("@module", SqlDbType.BigInt).Value = moduleId;
                using (var reader = fields.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BiModuleComponentBindingDto component;
                        // Rows for details not among the loaded components are skipped, for
                        // example a component dropped by the inner joins in LoadComponents.
                        if (!byDetail.TryGetValue(reader.GetInt32(0), out component)) continue;
                        component.OutputFields.Add(new DatasetField
                        {
                            Name = NullableString(reader, 1),
                            Type = FieldTypeFromRole(component, NullableString(reader, 1))
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Creates the module's ERP menu on first publish. It loads the chosen template, lets the
        /// placement policy pick parent, structure prefix and permission template, and allocates a
        /// free structure code. Then it inserts the menu as a copy of the permission template row
        /// and adds the new menu id wherever the template's id appears in the permission lists.
        /// </summary>
        private static int CreateMenu(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            int? menuTemplateId)
        {
            // A null, zero or negative template id means no placement was chosen, and that is
            // rejected for a first publish.
            if (!menuTemplateId.HasValue || menuTemplateId.Value <= 0)
            {
                throw new BigScreenValidationException(
                    "首次发布必须选择 ERP 菜单位置和权限模板。");
            }
            var template = LoadMenuTemplate(
                connection,
                transaction,
                menuTemplateId.Value,
                header.ServerId);
            if (template == null)
            {
                throw new BigScreenValidationException(
                    "ERP 菜单模板不存在、已停用或不属于当前账套。");
            }
            BiModuleMenuPlacement placement;
            try
            {
                placement = BiModuleMenuPlacementPolicy.Resolve(
                    template.MenuId,
                    template.MenuStruct,
                    template.ParentMenuId,
                    template.FirstChildPermissionTemplateId);
            }
            catch (Exception exception)
            {
                // Policy errors are rethrown as validation errors carrying the same message, so
                // callers see one exception type for bad placement.
                throw new BigScreenValidationException(exception.Message);
            }
            var menuStruct = AllocateMenuStruct(
                connection,
                transaction,
                template.SubSysId,
                placement.ParentMenuId,
                placement.StructurePrefix);
            var menuId = InsertMenu(
                connection,
                transaction,
                header,
                template.SubSysId,
                placement.ParentMenuId,
                menuStruct,
                placement.PermissionTemplateId);
            InheritMenuPermissions(
                connection,
                transaction,
                template.SubSysId,
                placement.PermissionTemplateId,
                menuId);
            return menuId;
        }

        /// <summary>
        /// Loads an enabled template menu on the module's server, where a null serverId matches any
        /// server. A missing parent becomes -1. It also finds the first enabled direct child in the
        /// same subsystem whose code extends the parent's by exactly two characters, for example
        /// parent "03" and child "0301". The two named captions are preferred, then code order.
        /// OUTER APPLY keeps the template even when no such child exists, leaving
        /// FirstChildPermissionTemplateId null.
        /// </summary>
        private static MenuTemplateRow LoadMenuTemplate(
            SqlConnection connection,
            SqlTransaction transaction,
            int menuTemplateId,
            int moduleServer)
        {
            using (var command = new SqlCommand(@"
SELECT t.MenuId,RTRIM(t.MenuStruct) MenuStruct,t.SubSysId,
       ISNULL(t.ParentMenuId,-1) ParentMenuId,
       child.MenuId FirstChildPermissionTemplateId
FROM dbo.P_FormMenuConfigTab t WITH (UPDLOCK,HOLDLOCK)
OUTER APPLY(
    SELECT TOP 1 c.MenuId
    FROM dbo.P_FormMenuConfigTab c WITH (UPDLOCK,HOLDLOCK)
    WHERE c.SubSysId=t.SubSysId
      AND c.ParentMenuId=t.MenuId
      AND ISNULL(c.useFlag,1)=1
      AND LEN(RTRIM(c.MenuStruct))=LEN(RTRIM(t.MenuStruct))+2
      AND LEFT(RTRIM(c.MenuStruct),LEN(RTRIM(t.MenuStruct)))=
          RTRIM(t.MenuStruct)
    ORDER BY CASE
               WHEN c.MenuCaption=N'配置工具' THEN 0
               WHEN c.MenuCaption=N'模块开发设计' THEN 1
               ELSE 2
             END,
             c.MenuStruct,c.MenuId
) child
WHERE t.MenuId=@templateId AND ISNULL(t.useFlag,1)=1
  AND ISNULL(t.serverId,@moduleServer)=@moduleServer;", connection, transaction))
            {
                command.Parameters.Add("@templateId", SqlDbType.Int).Value = menuTemplateId;
                command.Parameters.Add("@moduleServer", SqlDbType.Int).Value = moduleServer;
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    return new MenuTemplateRow
                    {
                        MenuId = reader.GetInt32(0),
                        MenuStruct = NullableString(reader, 1),
                        SubSysId = Convert.ToInt32(reader.GetValue(2)),
                        ParentMenuId = Convert.ToInt32(reader.GetValue(3)),
                        FirstChildPermissionTemplateId = reader.IsDBNull(4)
                            ? (int?)null : reader.GetInt32(4)
                    };
                }
            }
        }

        /// <summary>
        /// Finds the lowest two-digit suffix from 01 to 99 that no sibling under the same subsystem
        /// and parent already uses. For example, prefix "0301" with "030101" and "030102" taken
        /// returns "030103". When all 99 are taken the query returns nothing and a validation error
        /// is thrown. The range locks are held until commit, so a concurrent allocation under the
        /// same parent has to wait.
        /// </summary>
        private static string AllocateMenuStruct(
            SqlConnection connection,
            SqlTransaction transaction,
            int subSysId,
            int parentMenuId,
            string prefix)
        {
            // The recursive CTE produces the numbers 1 to 99, which needs 98 recursion steps.
            // MAXRECURSION 100 lifts the default limit just enough for that.
            using (var command = new SqlCommand(@"
;WITH n AS(
    SELECT 1 value
    UNION ALL SELECT value+1 FROM n WHERE value<99
)
SELECT TOP 1 @prefix+RIGHT('00'+CAST(value AS varchar(2)),2)
FROM n
WHERE NOT EXISTS(
    SELECT 1
    FROM dbo.P_FormMenuConfigTab WITH (UPDLOCK,HOLDLOCK)
    WHERE ISNULL(SubSysId,-1)=@subsys
      AND ISNULL(ParentMenuId,-1)=@parent
      AND MenuStruct=@prefix+RIGHT('00'+CAST(value AS varchar(2)),2)
)
ORDER BY value OPTION(MAXRECURSION 100);", connection, transaction))
            {
                command.Parameters.Add("@subsys", SqlDbType.Int).Value = subSysId;
                command.Parameters.Add("@parent", SqlDbType.Int).Value = parentMenuId;
                // Prefix (up to 28 characters) plus two digits fits the 30-character MenuStruct
                // parameter used by InsertMenu and the repair update.
                command.Parameters.Add("@prefix", SqlDbType.VarChar, 28).Value = prefix;
                var result = command.ExecuteScalar();
                if (result == null || result == DBNull.Value)
                {
                    throw new BigScreenValidationException(
                        "所选 ERP 菜单位置没有可用的同级编码。");
                }
                return Convert.ToString(result);
            }
        }

        /// <summary>
        /// Inserts the menu by copying display, permission and layout columns from the permission
        /// template row via INSERT…SELECT. DLLid, PurviewId and PurviewId_DLLCoid are overridden
        /// with the module code, the caption is cut to 30 characters and the player DLL name is
        /// set. The page and DLL URLs are cleared and the row is enabled. serverId comes from the
        /// template.
        /// </summary>
        private static int InsertMenu(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            int subSysId,
            int parentMenuId,
            string menuStruct,
            int copyTemplateId)
        {
            using (var command = new SqlCommand(@"
INSERT dbo.P_FormMenuConfigTab
    (DLLid,SubSysId,MenuCaption,TRCReport,BRCReport,MenuStruct,MenuType,
     ParentMenuId,ShowMode,PurviewId,TagId,MouseOutImg,MouseOverImg1,
     DllFileName,ImageUrl,PageUrl,TargetFrame,UrlParams,
     Purview1,Purview2,Purview3,Purview4,PurviewTag,MobileIcon,
     ShowPlatform,WebMouseOutImg,WebMouseOverImg,useFlag,StepCodeCond,
     DllFileName1,MenuMode_Mobile,TargetMode,BillSourceIds,BillFlag,
     fdid,menumode,menuRow,DllFileUrl,GroupCaption,SeriesId,Word_Checkid,
     DllInfo,ShowPurviewStepFlag,PurviewId_DLLCoid,serverId)
SELECT
     @moduleCode,@subsys,LEFT(@moduleName,30),TRCReport,BRCReport,
     @newStruct,MenuType,@parent,ShowMode,@moduleCode,TagId,
     MouseOutImg,MouseOverImg1,N'Talsanix.PubBrower.dll',ImageUrl,NULL,
     TargetFrame,@url,Purview1,Purview2,Purview3,Purview4,PurviewTag,
     MobileIcon,ShowPlatform,WebMouseOutImg,WebMouseOverImg,1,
     StepCodeCond,NULL,MenuMode_Mobile,TargetMode,BillSourceIds,
     BillFlag,fdid,menumode,menuRow,NULL,GroupCaption,SeriesId,
     Word_Checkid,DllInfo,ShowPurviewStepFlag,@moduleCode,serverId
FROM dbo.P_FormMenuConfigTab WHERE MenuId=@copyTemplateId;
SELECT CAST(SCOPE_IDENTITY() AS int);", connection, transaction))
            {
                command.Parameters.Add("@copyTemplateId", SqlDbType.Int).Value = copyTemplateId;
                command.Parameters.Add("@subsys", SqlDbType.Int).Value = subSysId;
                command.Parameters.Add("@parent", SqlDbType.Int).Value = parentMenuId;
                command.Parameters.Add("@newStruct", SqlDbType.VarChar, 30).Value = menuStruct;
                command.Parameters.Add("@moduleCode", SqlDbType.VarChar, 50).Value = header.ModuleCode;
                command.Parameters.Add("@moduleName", SqlDbType.VarChar, 50).Value = header.ModuleName;
                // The first URL carries no share token. Publish rewrites UrlParams afterwards in
                // SynchronizePublishedMenu.
                command.Parameters.Add("@url", SqlDbType.VarChar, 200).Value =
                    BiModuleMenuSharePolicy.BuildPlayerUrl(header.ScreenId, null);
                var value = command.ExecuteScalar();
                // If the template row vanished, INSERT…SELECT inserts nothing, SCOPE_IDENTITY is
                // null and the creation is reported as failed.
                if (value == null || value == DBNull.Value)
                {
                    throw new BigScreenValidationException("ERP 菜单创建失败。");
                }
                return Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Checks the module's existing menu, which must match the module code, the player DLL and
        /// be enabled. If the placement policy says its structure code and child state need repair,
        /// the menu is moved under a top-level container chosen by FindRepairContainer. It gets a
        /// freshly allocated code and inherits the container's permissions. When no repair is
        /// needed, the method returns after a single read.
        /// </summary>
        private static void RepairLegacyRootLeafMenu(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            int menuId)
        {
            string menuStruct;
            int subSysId;
            bool hasChildren;
            string groupCaption;
            int? seriesId;
            using (var command = new SqlCommand(@"
SELECT RTRIM(m.MenuStruct),m.SubSysId,
       CASE WHEN EXISTS(
           SELECT 1
           FROM dbo.P_FormMenuConfigTab child WITH (UPDLOCK,HOLDLOCK)
           WHERE child.SubSysId=m.SubSysId
             AND child.ParentMenuId=m.MenuId
             AND ISNULL(child.useFlag,1)=1
       ) THEN 1 ELSE 0 END HasChildren,
       ISNULL(m.GroupCaption,N''),m.SeriesId
FROM dbo.P_FormMenuConfigTab m WITH (UPDLOCK,HOLDLOCK)
WHERE m.MenuId=@menuId AND m.DLLid=@moduleCode
  AND m.DllFileName=N'Talsanix.PubBrower.dll'
  AND ISNULL(m.useFlag,1)=1;", connection, transaction))
            {
                command.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                command.Parameters.Add("@moduleCode", SqlDbType.VarChar, 50)
                    .Value = header.ModuleCode;
                using (var reader = command.ExecuteReader())
                {
                    // A menu that was deleted, disabled or repointed to another DLL stops both
                    // publish and refresh here.
                    if (!reader.Read())
                    {
                        throw new BigScreenValidationException(
                            "模块关联的 ERP 菜单不存在或已停用。");
                    }
                    menuStruct = NullableString(reader, 0);
                    subSysId = Convert.ToInt32(reader.GetValue(1));
                    hasChildren = reader.GetInt32(2) == 1;
                    groupCaption = NullableString(reader, 3);
                    seriesId = reader.IsDBNull(4)
                        ? (int?)null
                        : Convert.ToInt32(reader.GetValue(4));
                }
            }
            // The decision rests only on the trimmed structure code and whether enabled children
            // exist.
            if (!BiModuleMenuPlacementPolicy.NeedsLegacyRepair(menuStruct, hasChildren))
            {
                return;
            }
            var template = FindRepairContainer(
                connection,
                transaction,
                header.ServerId,
                subSysId,
                menuId,
                groupCaption,
                seriesId);
            if (template == null)
            {
                throw new BigScreenValidationException(
                    "无法为旧版 BI2 菜单找到可见的 ERP 一级菜单容器。");
            }
            BiModuleMenuPlacement placement;
            try
            {
                placement = BiModuleMenuPlacementPolicy.Resolve(
                    template.MenuId,
                    template.MenuStruct,
                    template.ParentMenuId,
                    template.FirstChildPermissionTemplateId);
            }
            catch (Exception exception)
            {
                throw new BigScreenValidationException(exception.Message);
            }
            var newStruct = AllocateMenuStruct(
                connection,
                transaction,
                subSysId,
                placement.ParentMenuId,
                placement.StructurePrefix);
            // Moves the menu and fills only empty GroupCaption and null SeriesId, TargetMode and
            // ShowPlatform from the permission template row. Values already set on the menu are
            // kept.
            using (var command = new SqlCommand(@"
UPDATE target
   SET target.MenuStruct=@menuStruct,
       target.ParentMenuId=@parent,
       target.GroupCaption=CASE
           WHEN NULLIF(target.GroupCaption,N'') IS NULL
             THEN source.GroupCaption
           ELSE target.GroupCaption
       END,
       target.SeriesId=ISNULL(target.SeriesId,source.SeriesId),
       target.TargetMode=ISNULL(target.TargetMode,source.TargetMode),
       target.ShowPlatform=ISNULL(target.ShowPlatform,source.ShowPlatform)
FROM dbo.P_FormMenuConfigTab target
JOIN dbo.P_FormMenuConfigTab source ON source.MenuId=@sourceMenuId
WHERE target.MenuId=@menuId;", connection, transaction))
            {
                command.Parameters.Add("@menuStruct", SqlDbType.VarChar, 30).Value = newStruct;
                command.Parameters.Add("@parent", SqlDbType.Int).Value = placement.ParentMenuId;
                command.Parameters.Add("@sourceMenuId", SqlDbType.Int).Value = placement.PermissionTemplateId;
                command.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                // The inner join on the source row means a missing permission template updates
                // nothing, and that is reported as a failed repair.
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new BigScreenValidationException("旧版 BI2 菜单层级修复失败。");
                }
            }
            InheritMenuPermissions(
                connection,
                transaction,
                subSysId,
                placement.PermissionTemplateId,
                menuId);
        }

        /// <summary>
        /// Picks the best top-level menu (two-character code) in the same subsystem and server as
        /// the new parent, excluding the menu being repaired. CROSS APPLY keeps only containers
        /// that have at least one enabled four-character child under their code. That child becomes
        /// the permission template, so FirstChildPermissionTemplateId is never null here. Ranking
        /// goes: the named captions first, then a matching GroupCaption, then a matching SeriesId,
        /// then code and id.
        /// </summary>
        private static MenuTemplateRow FindRepairContainer(
            SqlConnection connection,
            SqlTransaction transaction,
            int moduleServer,
            int subSysId,
            int menuId,
            string groupCaption,
            int? seriesId)
        {
            using (var command = new SqlCommand(@"
SELECT TOP 1 t.MenuId,RTRIM(t.MenuStruct),t.SubSysId,
       ISNULL(t.ParentMenuId,-1),child.MenuId
FROM dbo.P_FormMenuConfigTab t WITH (UPDLOCK,HOLDLOCK)
CROSS APPLY(
    SELECT TOP 1 c.MenuId
    FROM dbo.P_FormMenuConfigTab c WITH (UPDLOCK,HOLDLOCK)
    WHERE c.SubSysId=t.SubSysId
      AND c.ParentMenuId=t.MenuId
      AND ISNULL(c.useFlag,1)=1
      AND LEN(RTRIM(c.MenuStruct))=4
      AND LEFT(RTRIM(c.MenuStruct),2)=RTRIM(t.MenuStruct)
    ORDER BY CASE
               WHEN c.MenuCaption=N'配置工具' THEN 0
               WHEN c.MenuCaption=N'模块开发设计' THEN 1
               ELSE 2
             END,
             c.MenuStruct,c.MenuId
) child
WHERE t.SubSysId=@subsys AND t.MenuId<>@menuId
  AND LEN(RTRIM(t.MenuStruct))=2
  AND ISNULL(t.useFlag,1)=1
  AND ISNULL(t.serverId,@moduleServer)=@moduleServer
ORDER BY CASE
           WHEN t.MenuCaption=N'配置工具' THEN 0
           WHEN t.MenuCaption=N'模块开发设计' THEN 1
           ELSE 2
         END,
         CASE WHEN ISNULL(t.GroupCaption,N'')=@groupCaption
              THEN 0 ELSE 1 END,
         CASE WHEN ISNULL(t.SeriesId,-1)=ISNULL(@seriesId,-1)
              THEN 0 ELSE 1 END,
         t.MenuStruct,t.MenuId;", connection, transaction))
            {
                command.Parameters.Add("@moduleServer", SqlDbType.Int).Value = moduleServer;
                command.Parameters.Add("@subsys", SqlDbType.Int).Value = subSysId;
                command.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                // A null group caption is sent as an empty string to match
                // ISNULL(t.GroupCaption,N'').
                command.Parameters.Add("@groupCaption", SqlDbType.NVarChar, 50)
                    .Value = groupCaption ?? string.Empty;
                // A null series id becomes DBNull, which the ISNULL(…,-1) on both sides treats as
                // equal to a container without a series.
                command.Parameters.Add("@seriesId", SqlDbType.Int).Value = DbValue(seriesId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    return new MenuTemplateRow
                    {
                        MenuId = reader.GetInt32(0),
                        MenuStruct = NullableString(reader, 1),
                        SubSysId = Convert.ToInt32(reader.GetValue(2)),
                        ParentMenuId = Convert.ToInt32(reader.GetValue(3)),
                        FirstChildPermissionTemplateId = reader.GetInt32(4)
                    };
                }
            }
        }

        /// <summary>
        /// Copies menu permissions in the subsystem's comma-separated purview column. The column
        /// name is SubSysCode + "Purview", looked up in sys.columns. Severity 16 RAISERROR surfaces
        /// as a SqlException when it is missing, rolling back the caller's transaction. For every
        /// row listing the template id either plain or followed by '|', the matching new-id entries
        /// are appended if absent. Example: "12,12|,40" with template 12 and new 57 becomes
        /// "12,12|,40,57,57|,". Running it again adds nothing.
        /// </summary>
        private static void InheritMenuPermissions(
            SqlConnection connection,
            SqlTransaction transaction,
            int subSysId,
            int templateMenuId,
            int menuId)
        {
            // The column name can only be injected through QUOTENAME, and the ids are passed to
            // sp_executesql as parameters. Wrapping both the list and the id in commas makes "12"
            // not match inside "112".
            using (var command = new SqlCommand(@"
DECLARE @purviewColumn sysname;
SELECT TOP 1 @purviewColumn=columnInfo.name
FROM dbo.P_SubSystemTab subsystem
JOIN sys.columns columnInfo
  ON columnInfo.object_id=OBJECT_ID(N'dbo.p_SubsysPurviewTab')
 AND columnInfo.name=RTRIM(subsystem.SubSysCode)+N'Purview'
WHERE subsystem.SubSysId=@subsys;
IF @purviewColumn IS NULL
BEGIN
    RAISERROR(N'ERP 菜单权限字段不存在，无法继承菜单权限范围。',16,1);
    RETURN;
END;
DECLARE @statement nvarchar(max);
DECLARE @templateFull nvarchar(20);
DECLARE @templateRead nvarchar(21);
DECLARE @newFull nvarchar(20);
DECLARE @newRead nvarchar(21);
SET @templateFull=CONVERT(nvarchar(20),@templateMenuId);
SET @templateRead=@templateFull+N'|';
SET @newFull=CONVERT(nvarchar(20),@menuId);
SET @newRead=@newFull+N'|';
SET @statement=N'
UPDATE permissionRow
SET '+QUOTENAME(@purviewColumn)+N'=
    ISNULL('+QUOTENAME(@purviewColumn)+N',N'''')+
    CASE
      WHEN NULLIF(RTRIM(ISNULL('+QUOTENAME(@purviewColumn)+
                     N',N'''')),N'''') IS NULL
        OR RIGHT(RTRIM(ISNULL('+QUOTENAME(@purviewColumn)+
                     N',N'''')),1)=N'',''
      THEN N'''' ELSE N'','' END+
    CASE
      WHEN CHARINDEX(N'',''+@templateFull+N'','',
                     N'',''+ISNULL('+QUOTENAME(@purviewColumn)+
                     N',N'''')+N'','')>0
       AND CHARINDEX(N'',''+@newFull+N'','',
                     N'',''+ISNULL('+QUOTENAME(@purviewColumn)+
                     N',N'''')+N'','')=0
      THEN @newFull+N'','' ELSE N'''' END+
    CASE
      WHEN CHARINDEX(N'',''+@templateRead+N'','',
                     N'',''+ISNULL('+QUOTENAME(@purviewColumn)+
                     N',N'''')+N'','')>0
       AND CHARINDEX(N'',''+@newRead+N'','',
                     N'',''+ISNULL('+QUOTENAME(@purviewColumn)+
                     N',N'''')+N'','')=0
      THEN @newRead+N'','' ELSE N'''' END
FROM dbo.p_SubsysPurviewTab permissionRow
WHERE CHARINDEX(N'',''+@templateFull+N'','',
                N'',''+ISNULL('+QUOTENAME(@purviewColumn)+
                N',N'''')+N'','')>0
   OR CHARINDEX(N'',''+@templateRead+N'','',
                N'',''+ISNULL('+QUOTENAME(@purviewColumn)+
                N',N'''')+N'','')>0;';
EXEC sys.sp_executesql
    @statement,
    N'@templateFull nvarchar(20),@templateRead nvarchar(21),
      @newFull nvarchar(20),@newRead nvarchar(21)',
    @templateFull=@templateFull,
    @templateRead=@templateRead,
    @newFull=@newFull,
    @newRead=@newRead;", connection, transaction))
            {
                command.Parameters.Add("@subsys", SqlDbType.Int).Value = subSysId;
                command.Parameters.Add("@templateMenuId", SqlDbType.Int).Value = templateMenuId;
                command.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns a share token for the module's menu, reusing the current one when possible. Only
        /// the token hash is stored on the link, so the plain token can only be recovered from the
        /// menu's UrlParams. Reuse needs all of the following: no forced rotation, an existing
        /// unrevoked link with a hash, a token in the URL that targets this server, and a token
        /// that verifies against the stored hash. Otherwise the old link is revoked and a new one
        /// is created and attached to the module.
        /// </summary>
        private static MenuShareResult EnsureMenuShareLink(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            int menuId,
            int screenVersionNo,
            string userId,
            bool forceRotate)
        {
            Guid? shareId = null;
            byte[] currentHash = null;
            DateTime? revokedAt = null;
            string currentUrlParams = null;
            using (var command = new SqlCommand(@"
SELECT l.ShareLinkId,l.TokenHash,l.RevokedAt,menu.UrlParams
FROM dbo.P_BI2_Module m WITH (UPDLOCK,HOLDLOCK)
LEFT JOIN dbo.P_BI2_ShareLink l WITH (UPDLOCK,HOLDLOCK)
  ON l.ShareLinkId=m.MenuShareLinkId
LEFT JOIN dbo.P_FormMenuConfigTab menu WITH (UPDLOCK,HOLDLOCK)
  ON menu.MenuId=@menuId
WHERE m.Id=@moduleId;", connection, transaction))
            {
                command.Parameters.Add("@moduleId", SqlDbType.BigInt).Value = header.ModuleInternalId;
                command.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // Both joins are LEFT, so a row comes back whenever the module exists, even
                    // without a link or menu.
                    if (!reader.Read())
                    {
                        throw new BigScreenNotFoundException("BI 模块不存在或已归档。");
                    }
                    shareId = reader.IsDBNull(0) ? (Guid?)null : reader.GetGuid(0);
                    currentHash = reader.IsDBNull(1) ? null : (byte[])reader.GetValue(1);
                    revokedAt = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2);
                    currentUrlParams = NullableString(reader, 3);
                }
            }

            var codec = new ShareTokenCodec();
            var currentToken = BiModuleMenuSharePolicy.ExtractShareToken(currentUrlParams);
            var reusable = !forceRotate
                && shareId.HasValue
                && currentHash != null
                && !revokedAt.HasValue
                && !string.IsNullOrWhiteSpace(currentToken)
                && BiModuleMenuSharePolicy.TokenTargetsServer(
                    currentToken,
                    header.ServerId)
                && codec.VerifyToken(
                    currentToken,
                    Convert.ToBase64String(currentHash));
            if (reusable)
            {
                // A reused link is moved to the new screen version, and its expiry and password
                // are cleared so the menu link stays open-ended and needs no password.
                using (var command = new SqlCommand(@"
UPDATE dbo.P_BI2_ShareLink
   SET VersionNo=@version,ExpiresAt=NULL,
       PasswordHash=NULL,PasswordSalt=NULL
 WHERE ShareLinkId=@shareId AND RevokedAt IS NULL;", connection, transaction))
                {
                    command.Parameters.Add("@version", SqlDbType.Int).Value = screenVersionNo;
                    command.Parameters.Add("@shareId", SqlDbType.UniqueIdentifier)
                        .Value = shareId.Value;
                    // Zero rows here means the link was revoked in between, which aborts the
                    // transaction.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new BigScreenValidationException("BI2 菜单分享版本更新失败。");
                    }
                }
                return new MenuShareResult
                {
                    ShareLinkId = shareId.Value,
                    Token = currentToken
                };
            }
            // Only an active link is revoked. An already revoked one keeps its original RevokedAt.
            if (shareId.HasValue && !revokedAt.HasValue)
            {
                using (var revoke = new SqlCommand(
                    "UPDATE dbo.P_BI2_ShareLink SET RevokedAt=SYSUTCDATETIME() WHERE ShareLinkId=@shareId AND RevokedAt IS NULL;",
                    connection,
                    transaction))
                {
                    revoke.Parameters.Add("@shareId", SqlDbType.UniqueIdentifier)
                        .Value = shareId.Value;
                    revoke.ExecuteNonQuery();
                }
            }
            // The new token is tied to the server route id from the share policy, which the reuse
            // check later verifies with TokenTargetsServer.
            var created = codec.Create(
                null,
                BiModuleMenuSharePolicy.RouteServerId(header.ServerId));
            var newShareId = Guid.NewGuid();
            using (var command = new SqlCommand(@"
INSERT dbo.P_BI2_ShareLink
    (ShareLinkId,ScreenId,VersionNo,TokenHash,PasswordHash,PasswordSalt,
     ExpiresAt,RevokedAt,CreatedBy)
VALUES
    (@shareId,@screen,@version,@tokenHash,NULL,NULL,NULL,NULL,@userId);
UPDATE dbo.P_BI2_Module
   SET MenuShareLinkId=@shareId
 WHERE Id=@moduleId;", connection, transaction))
            {
                command.Parameters.Add("@shareId", SqlDbType.UniqueIdentifier).Value = newShareId;
                command.Parameters.Add("@screen", SqlDbType.BigInt).Value = header.ScreenInternalId;
                command.Parameters.Add("@version", SqlDbType.Int).Value = screenVersionNo;
                command.Parameters.Add("@tokenHash", SqlDbType.Binary, 32)
                    .Value = Convert.FromBase64String(created.TokenHash);
                command.Parameters.Add("@userId", SqlDbType.NVarChar, 64).Value = userId;
                command.Parameters.Add("@moduleId", SqlDbType.BigInt)
                    .Value = header.ModuleInternalId;
                // One row from the insert plus one from the module update gives exactly 2.
                if (command.ExecuteNonQuery() != 2)
                {
                    throw new BigScreenValidationException("BI2 菜单分享 Token 创建失败。");
                }
            }
            return new MenuShareResult { ShareLinkId = newShareId, Token = created.Token };
        }

        /// <summary>
        /// Revokes the module's current share link, keeping an earlier RevokedAt, and clears the
        /// module's pointer so no token resolves through it. Does nothing when the module has no
        /// link.
        /// </summary>
        private static void DisableMenuShareLink(
            SqlConnection connection,
            SqlTransaction transaction,
            long moduleInternalId,
            DateTime now)
        {
            using (var command = new SqlCommand(@"
DECLARE @share uniqueidentifier;
SELECT @share=MenuShareLinkId
FROM dbo.P_BI2_Module WITH (UPDLOCK,HOLDLOCK)
WHERE Id=@moduleId;
IF @share IS NOT NULL
BEGIN
    UPDATE dbo.P_BI2_ShareLink
       SET RevokedAt=ISNULL(RevokedAt,@now)
     WHERE ShareLinkId=@share;
    UPDATE dbo.P_BI2_Module SET MenuShareLinkId=NULL WHERE Id=@moduleId;
END;", connection, transaction))
            {
                command.Parameters.Add("@moduleId", SqlDbType.BigInt).Value = moduleInternalId;
                command.Parameters.Add("@now", SqlDbType.DateTime2).Value = now;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the current module name (cut to 30 characters) and player URL onto the menu. The
        /// update only touches the module's own enabled menu for the player DLL. Anything other
        /// than exactly one updated row throws and rolls back the whole publish or refresh.
        /// </summary>
        private static void SynchronizePublishedMenu(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            int menuId,
            string playerUrl)
        {
            using (var command = new SqlCommand(@"
UPDATE dbo.P_FormMenuConfigTab
   SET MenuCaption=LEFT(@moduleName,30),
       UrlParams=@url
 WHERE MenuId=@menuId
   AND DLLid=@moduleCode
   AND DllFileName=N'Talsanix.PubBrower.dll'
   AND ISNULL(useFlag,1)=1;", connection, transaction))
            {
                command.Parameters.Add("@moduleName", SqlDbType.VarChar, 50)
                    .Value = header.ModuleName;
                command.Parameters.Add("@url", SqlDbType.VarChar, 200).Value = playerUrl;
                command.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                command.Parameters.Add("@moduleCode", SqlDbType.VarChar, 50)
                    .Value = header.ModuleCode;
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new BigScreenValidationException("ERP 菜单名称或播放器地址同步失败。");
                }
            }
        }

        /// <summary>
        /// Freezes the draft as the screen's next numbered version and returns that number, for
        /// example 4 when versions 1 to 3 exist or 1 for the first. The draft document, schema
        /// version, source revision and checksum are stored together with a JSON manifest of each
        /// component's binding, component, dataset and detail ids. The locked MAX read keeps
        /// concurrent publishes from taking the same number.
        /// </summary>
        private static int InsertScreenVersion(
            SqlConnection connection,
            SqlTransaction transaction,
            LoadedPublication loaded,
            BigScreenActor actor,
            PublishBiModuleCommand command,
            Guid screenVersionId,
            DateTime now)
        {
            var manifest = JsonConvert.SerializeObject(loaded.Components.Select(item => new
            {
                item.Binding.ComponentBindingId,
                item.Binding.ComponentId,
                item.Binding.DatasetId,
                item.Binding.DetailId
            }));
            using (var sql = new SqlCommand(@"
DECLARE @next int;
SELECT @next=ISNULL(MAX(VersionNo),0)+1
FROM dbo.P_BI2_ScreenVersion WITH (UPDLOCK,HOLDLOCK)
WHERE ScreenId=@screen;
INSERT dbo.P_BI2_ScreenVersion
    (VersionId,ScreenId,VersionNo,SchemaVersion,SourceRevision,
     DocumentJson,DatasetManifestJson,Checksum,PublishedBy,PublishedAt,
     ReleaseNote)
VALUES
    (@versionId,@screen,@next,@schemaVersion,@revision,@document,@manifest,
     @checksum,@userId,@now,@releaseNote);
SELECT @next;", connection, transaction))
            {
                sql.Parameters.Add("@versionId", SqlDbType.UniqueIdentifier).Value = screenVersionId;
                sql.Parameters.Add("@screen", SqlDbType.BigInt).Value = loaded.Header.ScreenInternalId;
                sql.Parameters.Add("@schemaVersion", SqlDbType.Int).Value = loaded.Header.SchemaVersion;
                sql.Parameters.Add("@revision", SqlDbType.BigInt).Value = loaded.Header.Revision;
                sql.Parameters.Add("@document", SqlDbType.NVarChar, -1).Value = loaded.Header.DocumentJson;
                sql.Parameters.Add("@manifest", SqlDbType.NVarChar, -1).Value = manifest;
                sql.Parameters.Add("@checksum", SqlDbType.Binary, 32)
                    .Value = loaded.Header.DocumentChecksum;
                sql.Parameters.Add("@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                sql.Parameters.Add("@now", SqlDbType.DateTime2).Value = now;
                sql.Parameters.Add("@releaseNote", SqlDbType.NVarChar, 500)
                    .Value = DbValue(command.ReleaseNote);
                // The batch's only result is SELECT @next, so ExecuteScalar returns the new
                // version number.
                return Convert.ToInt32(sql.ExecuteScalar());
            }
        }

        /// <summary>
        /// Adds the module's next publication version, numbered per module the same way as screen
        /// versions. It links the publication to the new screen version and menu, and stores the
        /// draft checksum. Both the identity value and the version number come back through the out
        /// parameters.
        /// </summary>
        private static void InsertPublication(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            BigScreenActor actor,
            PublishBiModuleCommand command,
            int menuId,
            Guid screenVersionId,
            Guid publicationId,
            DateTime now,
            out long publicationInternalId,
            out int publicationVersionNo)
        {
            using (var sql = new SqlCommand(@"
DECLARE @next int;
SELECT @next=ISNULL(MAX(VersionNo),0)+1
FROM dbo.P_BI2_ModulePublication WITH (UPDLOCK,HOLDLOCK)
WHERE ModuleId=@module;
INSERT dbo.P_BI2_ModulePublication
    (PublicationId,ModuleId,VersionNo,ScreenVersionId,MenuId,Checksum,
     PublishedBy,PublishedAt,ReleaseNote)
VALUES
    (@publicationId,@module,@next,@screenVersionId,@menuId,@checksum,
     @userId,@now,@releaseNote);
SELECT CAST(SCOPE_IDENTITY() AS bigint) InternalId,@next VersionNo;", connection, transaction))
            {
                sql.Parameters.Add("@publicationId", SqlDbType.UniqueIdentifier).Value = publicationId;
                sql.Parameters.Add("@module", SqlDbType.BigInt).Value = header.ModuleInternalId;
                sql.Parameters.Add("@screenVersionId", SqlDbType.UniqueIdentifier).Value = screenVersionId;
                sql.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                sql.Parameters.Add("@checksum", SqlDbType.Binary, 32).Value = header.DocumentChecksum;
                sql.Parameters.Add("@userId", SqlDbType.NVarChar, 64).Value = actor.UserId;
                sql.Parameters.Add("@now", SqlDbType.DateTime2).Value = now;
                sql.Parameters.Add("@releaseNote", SqlDbType.NVarChar, 500)
                    .Value = DbValue(command.ReleaseNote);
                using (var reader = sql.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // The trailing SELECT always yields one row, so the read result is not
                    // checked.
                    reader.Read();
                    publicationInternalId = reader.GetInt64(0);
                    publicationVersionNo = reader.GetInt32(1);
                }
            }
        }

        /// <summary>
        /// Writes the query snapshots that players read later. A MAIN snapshot keyed "__main__" is
        /// written only when the main SQL is non-blank, with no component, empty field roles and a
        /// 60-second refresh. Each loaded component gets a DETAIL snapshot keyed by its binding
        /// GUID in "D" format, and its internal id goes into the ComponentBindingId column.
        /// </summary>
        private static void InsertQuerySnapshots(
            SqlConnection connection,
            SqlTransaction transaction,
            LoadedPublication loaded,
            long publicationInternalId)
        {
            if (!string.IsNullOrWhiteSpace(loaded.Configuration.MainQuerySql))
            {
                InsertQuerySnapshot(
                    connection,
                    transaction,
                    publicationInternalId,
                    "__main__",
                    "MAIN",
                    null,
                    null,
                    null,
                    null,
                    loaded.Configuration.MainQuerySql,
                    loaded.Configuration.MainParameters,
                    loaded.Configuration.MainOutputFields,
                    new List<BiModuleFieldRoleDto>(),
                    null,
                    60);
            }
            foreach (var item in loaded.Components)
            {
                InsertQuerySnapshot(
                    connection,
                    transaction,
                    publicationInternalId,
                    item.Binding.ComponentBindingId.ToString("D"),
                    "DETAIL",
                    item.InternalId,
                    item.Binding.ComponentId,
                    item.Binding.DetailId,
                    item.Binding.DatasetId,
                    item.Binding.QuerySql,
                    item.Binding.Parameters,
                    item.Binding.OutputFields,
                    item.Binding.FieldRoles,
                    item.Binding.MasterRelation,
                    item.Binding.RefreshSeconds);
            }
        }

        /// <summary>
        /// Serialises the parameters, output fields, roles and master relation to JSON. A null
        /// master is stored as the JSON text null. A SHA-256 checksum is computed over the query
        /// kind, SQL and those four JSON strings, joined by newlines, so any change in them yields
        /// a different checksum.
        /// </summary>
        private static void InsertQuerySnapshot(
            SqlConnection connection,
            SqlTransaction transaction,
            long publicationInternalId,
            string queryKey,
            string queryKind,
            long? componentInternalId,
            string componentId,
            int? detailId,
            Guid? datasetId,
            string sqlText,
            object parameters,
            object output,
            object roles,
            object master,
            int refreshSeconds)
        {
            var parameterJson = JsonConvert.SerializeObject(parameters);
            var outputJson = JsonConvert.SerializeObject(output);
            var roleJson = JsonConvert.SerializeObject(roles);
            var masterJson = JsonConvert.SerializeObject(master);
            var checksum = Checksum(queryKind + "\n" + sqlText + "\n" + parameterJson
                + "\n" + outputJson + "\n" + roleJson + "\n" + masterJson);
            using (var sql = new SqlCommand(@"
INSERT dbo.P_BI2_ModuleQuerySnapshot
    (QuerySnapshotId,PublicationId,QueryKey,QueryKind,ComponentBindingId,
     ComponentId,DetailId,DatasetId,SqlText,ParameterSchemaJson,
     OutputSchemaJson,FieldRolesJson,MasterRelationJson,RefreshSeconds,
     Checksum)
VALUES
    (NEWID(),@publication,@queryKey,@queryKind,@componentBinding,
     @componentId,@detailId,@datasetId,@sqlText,@parameters,@output,
     @roles,@master,@refresh,@checksum);", connection, transaction))
            {
                sql.Parameters.Add("@publication", SqlDbType.BigInt).Value = publicationInternalId;
                sql.Parameters.Add("@queryKey", SqlDbType.NVarChar, 128).Value = queryKey;
                sql.Parameters.Add("@queryKind", SqlDbType.NVarChar, 16).Value = queryKind;
                // Null optional ids become DBNull, which is the case for the MAIN snapshot.
                sql.Parameters.Add("@componentBinding", SqlDbType.BigInt).Value = DbValue(componentInternalId);
                sql.Parameters.Add("@componentId", SqlDbType.NVarChar, 128).Value = DbValue(componentId);
                sql.Parameters.Add("@detailId", SqlDbType.Int).Value = DbValue(detailId);
                sql.Parameters.Add("@datasetId", SqlDbType.UniqueIdentifier).Value = DbValue(datasetId);
                sql.Parameters.Add("@sqlText", SqlDbType.NVarChar, -1).Value = sqlText;
                sql.Parameters.Add("@parameters", SqlDbType.NVarChar, -1).Value = parameterJson;
                sql.Parameters.Add("@output", SqlDbType.NVarChar, -1).Value = outputJson;
                sql.Parameters.Add("@roles", SqlDbType.NVarChar, -1).Value = roleJson;
                sql.Parameters.Add("@master", SqlDbType.NVarChar, -1).Value = masterJson;
                sql.Parameters.Add("@refresh", SqlDbType.Int).Value = refreshSeconds;
                sql.Parameters.Add("@checksum", SqlDbType.Binary, 32).Value = checksum;
                sql.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the module and screen published at the new version numbers and sets every enabled
        /// component's BindingState to 1. The module's PublishedVersionNo is what GetPublishedQuery
        /// joins on, so this switches session readers to the new snapshots once committed.
        /// </summary>
        private static void CompletePublication(
            SqlConnection connection,
            SqlTransaction transaction,
            PublicationHeader header,
            string userId,
            int menuId,
            int publicationVersionNo,
            int screenVersionNo,
            DateTime now)
        {
            using (var sql = new SqlCommand(@"
UPDATE dbo.P_BI2_Module
   SET MenuId=@menuId,Status=1,PublishedVersionNo=@publicationVersion,
       UpdatedAt=@now,UpdatedBy=@userId
 WHERE Id=@module;
UPDATE dbo.P_BI2_Screen
   SET Status=1,PublishedVersionNo=@screenVersion,
       UpdatedAt=@now,UpdatedBy=@userId
 WHERE Id=@screen;
UPDATE dbo.P_BI2_ModuleComponent
   SET BindingState=1,UpdatedAt=@now,UpdatedBy=@userId
 WHERE ModuleId=@module AND DisabledAt IS NULL;", connection, transaction))
            {
                sql.Parameters.Add("@menuId", SqlDbType.Int).Value = menuId;
                sql.Parameters.Add("@publicationVersion", SqlDbType.Int).Value = publicationVersionNo;
                sql.Parameters.Add("@screenVersion", SqlDbType.Int).Value = screenVersionNo;
                sql.Parameters.Add("@module", SqlDbType.BigInt).Value = header.ModuleInternalId;
                sql.Parameters.Add("@screen", SqlDbType.BigInt).Value = header.ScreenInternalId;
                sql.Parameters.Add("@now", SqlDbType.DateTime2).Value = now;
                sql.Parameters.Add("@userId", SqlDbType.NVarChar, 64).Value = userId;
                sql.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the DataType of the first field role whose Field matches the name, ignoring
        /// case. Null entries and a null list are skipped, and "text" is returned when there is no
        /// match or the type is blank.
        /// </summary>
        private static string FieldTypeFromRole(
            BiModuleComponentBindingDto component,
            string fieldName)
        {
            var role = (component.FieldRoles ?? new List<BiModuleFieldRoleDto>())
                .FirstOrDefault(item => item != null
                    && string.Equals(
                        item.Field,
                        fieldName,
                        StringComparison.OrdinalIgnoreCase));
            return role != null && !string.IsNullOrWhiteSpace(role.DataType)
                ? role.DataType : "text";
        }

        /// <summary>
        /// A null input parses as "{}". Invalid JSON, or JSON that is not an object such as an
        /// array, gives an empty object instead of an exception.
        /// </summary>
        private static JObject ParseObject(string json)
        {
            try { return JObject.Parse(json ?? "{}"); }
            catch { return new JObject(); }
        }

        /// <summary>
        /// A null token or any conversion error yields the supplied fallback.
        /// </summary>
        private static T Deserialize<T>(JToken token, T fallback)
        {
            try { return token == null ? fallback : token.ToObject<T>(); }
            catch { return fallback; }
        }

        /// <summary>
        /// Any exception, including on null input, and a null result both yield the fallback, so
        /// callers always get a usable value.
        /// </summary>
        private static T Deserialize<T>(string json, T fallback)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<T>(json);
                return result == null ? fallback : result;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// DBNull maps to an empty string rather than null, which lets callers call Trim or compare
        /// without null checks.
        /// </summary>
        private static string NullableString(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal)
                ? string.Empty
                : Convert.ToString(reader.GetValue(ordinal));
        }

        private static DateTime? NullableDate(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (DateTime?)null : reader.GetDateTime(ordinal);
        }

        /// <summary>
        /// Works on DataRow values, which hold DBNull rather than null for database nulls.
        /// </summary>
        private static int? NullableInt(object value)
        {
            return value == null || value == DBNull.Value
                ? (int?)null
                : Convert.ToInt32(value);
        }

        /// <summary>
        /// Boxed nulls, including empty nullable values, become DBNull.Value, which ADO.NET needs
        /// to send SQL NULL.
        /// </summary>
        private static object DbValue(object value)
        {
            return value ?? DBNull.Value;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, with null treated as empty. The 32-byte result fits the
        /// Binary(32) checksum columns.
        /// </summary>
        private static byte[] Checksum(string value)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
            }
        }

        /// <summary>
        /// Module and screen data carried through a publish or refresh. The internal ids are the
        /// bigint keys used in joins, while ModuleId and ScreenId are the public GUIDs. Revision
        /// through MainQuerySql are filled only by LoadHeader.
        /// </summary>
        private sealed class PublicationHeader
        {
            public long ModuleInternalId { get; set; }
            public long ScreenInternalId { get; set; }
            public Guid ModuleId { get; set; }
            public Guid ScreenId { get; set; }
            public string ModuleCode { get; set; }
            public string ModuleName { get; set; }
            public int ServerId { get; set; }
            public int? MenuId { get; set; }
            public Guid? MenuShareLinkId { get; set; }
            public long Revision { get; set; }
            public int SchemaVersion { get; set; }
            public string DocumentJson { get; set; }
            public byte[] DocumentChecksum { get; set; }
            public string MainQuerySql { get; set; }
        }

        /// <summary>
        /// Pairs a binding with the component's internal row id, which snapshots store in their
        /// ComponentBindingId column.
        /// </summary>
        private sealed class LoadedComponent
        {
            public long InternalId { get; set; }
            public BiModuleComponentBindingDto Binding { get; set; }
        }

        /// <summary>
        /// Result of LoadPublication. Configuration.Components and Components refer to the same
        /// binding objects.
        /// </summary>
        private sealed class LoadedPublication
        {
            public PublicationHeader Header { get; set; }
            public BiModulePublicationConfiguration Configuration { get; set; }
            public IList<LoadedComponent> Components { get; set; }
        }

        /// <summary>
        /// Placement source for menu creation or repair. ParentMenuId is -1 for a root menu.
        /// FirstChildPermissionTemplateId is null only from LoadMenuTemplate.
        /// </summary>
        private sealed class MenuTemplateRow
        {
            public int MenuId { get; set; }
            public string MenuStruct { get; set; }
            public int SubSysId { get; set; }
            public int ParentMenuId { get; set; }
            public int? FirstChildPermissionTemplateId { get; set; }
        }

        /// <summary>
        /// Token is the plain share token placed in the player URL. Only its hash is stored in the
        /// database.
        /// </summary>
        private sealed class MenuShareResult
        {
            public Guid ShareLinkId { get; set; }
            public string Token { get; set; }
        }
    }
}
