/*
 * Reads and writes team-scoped external origin records in dbo.P_BI2_ExternalOrigin through the
 * injected AdsOperater, and also looks up which team owns a screen. Every statement on that table
 * is limited to the caller's TeamId, and the writes record the acting user. Reads and updates skip
 * rows that have ArchivedAt set, so archived rows behave as gone. Update uses the Revision column
 * for optimistic concurrency. Each row-returning method turns its rows into ExternalOriginDto
 * through Map, and the method and header lists are stored as JSON text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.Data.ADO.Abstract;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.BI2.Data
{
    public sealed class BigScreenExternalOriginRepository
    {
        /// <summary>
        /// Every SQL call goes through this operator, and Parameter also uses it to build each
        /// DbParameter.
        /// </summary>
        private readonly AdsOperater _db;

        public BigScreenExternalOriginRepository(AdsOperater db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Returns the team's unarchived origins, disabled ones included, sorted by Name with Id
        /// breaking ties so the order is stable; returns an empty list when there are none.
        /// </summary>
        public IList<ExternalOriginDto> List(string teamId)
        {
            DataTable table = _db.ExecuteDataTable(@"
SELECT ExternalOriginId,Name,Origin,AllowedMethodsJson,AllowedHeadersJson,
       Enabled,Revision,CreatedAt,UpdatedAt,UpdatedBy,ArchivedAt
FROM dbo.P_BI2_ExternalOrigin
WHERE TeamId=@teamId AND ArchivedAt IS NULL
ORDER BY Name,Id;", Parameter("@teamId", teamId, DbType.String));
            List<ExternalOriginDto> items = new List<ExternalOriginDto>();
            foreach (DataRow row in table.Rows) items.Add(Map(row));
            return items;
        }

        /// <summary>
        /// Returns the team's row for this exact origin only when it is enabled and not archived,
        /// and null otherwise; if several rows match, only the first row returned is mapped.
        /// </summary>
        public ExternalOriginDto FindEnabledByOrigin(string teamId, string origin)
        {
            DataTable table = _db.ExecuteDataTable(@"
SELECT ExternalOriginId,Name,Origin,AllowedMethodsJson,AllowedHeadersJson,
       Enabled,Revision,CreatedAt,UpdatedAt,UpdatedBy,ArchivedAt
FROM dbo.P_BI2_ExternalOrigin
WHERE TeamId=@teamId AND Origin=@origin
  AND Enabled=1 AND ArchivedAt IS NULL;",
                Parameter("@teamId", teamId, DbType.String),
                Parameter("@origin", origin, DbType.String));
            return table.Rows.Count == 0 ? null : Map(table.Rows[0]);
        }

        /// <summary>
        /// Inserts a row under a fresh NEWID and reads it back in the same batch, so the result
        /// carries the stored Revision, CreatedAt and the other columns the insert does not set. A
        /// null AllowedMethods list is stored as the JSON text null, which Map later turns into an
        /// empty list.
        /// </summary>
        public ExternalOriginDto Create(BigScreenActor actor, CreateExternalOriginCommand command)
        {
            DataTable table = _db.ExecuteDataTable(@"
DECLARE @id uniqueidentifier=NEWID();
INSERT dbo.P_BI2_ExternalOrigin
    (ExternalOriginId,TeamId,Name,Origin,AllowedMethodsJson,
     AllowedHeadersJson,Enabled,CreatedBy,UpdatedBy)
VALUES
    (@id,@teamId,@name,@origin,@methods,@headers,@enabled,@userId,@userId);
SELECT ExternalOriginId,Name,Origin,AllowedMethodsJson,AllowedHeadersJson,
       Enabled,Revision,CreatedAt,UpdatedAt,UpdatedBy,ArchivedAt
FROM dbo.P_BI2_ExternalOrigin WHERE ExternalOriginId=@id;",
                Parameter("@teamId", actor.TeamId, DbType.String),
                Parameter("@name", command.Name, DbType.String),
                Parameter("@origin", command.Origin, DbType.String),
                Parameter("@methods", JsonConvert.SerializeObject(command.AllowedMethods), DbType.String),
                Parameter("@headers", JsonConvert.SerializeObject(command.AllowedHeaders), DbType.String),
                Parameter("@enabled", command.Enabled, DbType.Boolean),
                Parameter("@userId", actor.UserId, DbType.String));
            return Map(table.Rows[0]);
        }

        /// <summary>
        /// Applies the change only when the stored Revision equals ExpectedRevision, then tells the
        /// outcomes apart by pairing the row count with a re-read. Example: stored 4, expected 3:
        /// the update matches nothing, so Affected is 0 while the row is still found, and a
        /// conflict is thrown. A missing, archived or other-team row yields no row at all and a
        /// not-found error. On success, Revision becomes the expected value plus one.
        /// </summary>
        public ExternalOriginDto Update(BigScreenActor actor, UpdateExternalOriginCommand command)
        {
            DataTable table = _db.ExecuteDataTable(@"
DECLARE @affected int;
UPDATE dbo.P_BI2_ExternalOrigin
SET Name=@name,Origin=@origin,AllowedMethodsJson=@methods,
    AllowedHeadersJson=@headers,Enabled=@enabled,
    Revision=Revision+1,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE ExternalOriginId=@id AND TeamId=@teamId
  AND Revision=@revision AND ArchivedAt IS NULL;
SET @affected=@@ROWCOUNT;
SELECT ExternalOriginId,Name,Origin,AllowedMethodsJson,AllowedHeadersJson,
       Enabled,Revision,CreatedAt,UpdatedAt,UpdatedBy,ArchivedAt,
       @affected AS Affected
FROM dbo.P_BI2_ExternalOrigin
WHERE ExternalOriginId=@id AND TeamId=@teamId AND ArchivedAt IS NULL;",
                Parameter("@id", command.ExternalOriginId, DbType.Guid),
                Parameter("@teamId", actor.TeamId, DbType.String),
                Parameter("@revision", command.ExpectedRevision, DbType.Int64),
                Parameter("@name", command.Name, DbType.String),
                Parameter("@origin", command.Origin, DbType.String),
                Parameter("@methods", JsonConvert.SerializeObject(command.AllowedMethods), DbType.String),
                Parameter("@headers", JsonConvert.SerializeObject(command.AllowedHeaders), DbType.String),
                Parameter("@enabled", command.Enabled, DbType.Boolean),
                Parameter("@userId", actor.UserId, DbType.String));
            if (table.Rows.Count == 0)
            {
                throw new BigScreenNotFoundException("外部 origin 不存在。");
            }
            DataRow row = table.Rows[0];
            // @@ROWCOUNT is captured straight after the UPDATE, before the SELECT replaces it.
            // Zero here can only mean the revision did not match, since the same id, team and
            // archive filters found the row.
            if (Convert.ToInt32(row["Affected"]) == 0)
            {
                throw new BigScreenConflictException(
                    "EXTERNAL_ORIGIN_REVISION_CONFLICT",
                    "外部 origin 已被其他管理员修改，请刷新后重试。");
            }
            return Map(row);
        }

        /// <summary>
        /// Soft delete: clears Enabled, stamps ArchivedAt and bumps Revision, with no revision
        /// check. Archiving an unknown id, or one that is already archived, affects no row and
        /// throws not found.
        /// </summary>
        public void Archive(BigScreenActor actor, Guid id)
        {
            int affected = _db.ExecuteNonQuery(@"
UPDATE dbo.P_BI2_ExternalOrigin
SET Enabled=0,ArchivedAt=SYSUTCDATETIME(),
    Revision=Revision+1,UpdatedBy=@userId,UpdatedAt=SYSUTCDATETIME()
WHERE ExternalOriginId=@id AND TeamId=@teamId AND ArchivedAt IS NULL;",
                Parameter("@id", id, DbType.Guid),
                Parameter("@teamId", actor.TeamId, DbType.String),
                Parameter("@userId", actor.UserId, DbType.String));
            if (affected == 0)
            {
                throw new BigScreenNotFoundException("外部 origin 不存在。");
            }
        }

        /// <summary>
        /// Finds the team that owns a screen and throws not found when the screen id has no row. No
        /// team filter applies here, so the answer comes from the screen alone.
        /// </summary>
        public string GetTeamIdForScreen(Guid screenId)
        {
            DataTable table = _db.ExecuteDataTable(@"
SELECT TeamId FROM dbo.P_BI2_Screen WHERE ScreenId=@screenId;",
                Parameter("@screenId", screenId, DbType.Guid));
            if (table.Rows.Count == 0)
            {
                throw new BigScreenNotFoundException("大屏不存在。");
            }
            return Convert.ToString(table.Rows[0]["TeamId"]);
        }

        /// <summary>
        /// Every query selects the column list this reads; the extra Affected column in Update is
        /// ignored. JSON lists that deserialize to null become empty lists, and a DBNull ArchivedAt
        /// becomes a null DateTime.
        /// </summary>
        private static ExternalOriginDto Map(DataRow row)
        {
            return new ExternalOriginDto
            {
                ExternalOriginId = (Guid)row["ExternalOriginId"],
                Name = Convert.ToString(row["Name"]),
                Origin = Convert.ToString(row["Origin"]),
                AllowedMethods = JsonConvert.DeserializeObject<IList<string>>(
                    Convert.ToString(row["AllowedMethodsJson"])) ?? new List<string>(),
                AllowedHeaders = JsonConvert.DeserializeObject<IList<string>>(
                    Convert.ToString(row["AllowedHeadersJson"])) ?? new List<string>(),
                Enabled = Convert.ToBoolean(row["Enabled"]),
                Revision = Convert.ToInt64(row["Revision"]),
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                UpdatedAt = Convert.ToDateTime(row["UpdatedAt"]),
                UpdatedBy = Convert.ToString(row["UpdatedBy"]),
                ArchivedAt = row["ArchivedAt"] == DBNull.Value
                    ? null
                    : (DateTime?)Convert.ToDateTime(row["ArchivedAt"])
            };
        }

        /// <summary>
        /// A null value is replaced with DBNull.Value so it reaches SQL as NULL.
        /// </summary>
        private DbParameter Parameter(string name, object value, DbType type)
        {
            return _db.GetParameter(name, value ?? DBNull.Value, type);
        }

        private static DbParameter[] Parameters(params DbParameter[] values)
        {
            return values;
        }
    }
}
