/*
 * Holds one embedded migration script as an immutable value: its numeric id, script name,
 * checksum, SQL text and resource name.
 */
namespace Talsanix.WebErp.Core.BI2.Database
{
    // 一个内嵌的 BI2 数据库迁移脚本（Database/BI2/NNN_name.sql），由 BigScreenSchemaMigrationCatalog.Load 生成。
    public sealed class BigScreenSchemaMigration
    {
        /// <summary>
        /// Every property is assigned only here, because the setters are private. Values are stored
        /// as given, with no checks.
        /// </summary>
        public BigScreenSchemaMigration(int migrationId, string scriptName, string checksum, string sql, string resourceName)
        {
            MigrationId = migrationId;
            ScriptName = scriptName;
            Checksum = checksum;
            Sql = sql;
            ResourceName = resourceName;
        }

        public int MigrationId { get; private set; }
        public string ScriptName { get; private set; }
        public string Checksum { get; private set; }
        public string Sql { get; private set; }
        public string ResourceName { get; private set; }
    }
}
