using System;
using Talsanix.Data.ADO.Template;
using Talsanix.WebErp.Core.BI2.Database;
using Talsanix.WebErp.Core.BLL.Impl.ADO;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>升级步骤 1148 (UpdateImpl.CheckUpdate) 执行内嵌的 Database/BI2 脚本</summary>
    public class BI2SchemaMigrationTests
    {
        /// <summary>
        /// Counts user tables (xtype 'U') named with the P_BI2_ prefix; the brackets make each
        /// underscore literal, since a bare _ in LIKE matches any one character.
        /// </summary>
        static int Bi2Tables(DbTemplate db)
        {
            return Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(1) FROM sysobjects WHERE xtype='U' AND name LIKE 'P[_]BI2[_]%'"));
        }

        [Fact]
        public void CatalogLoadsTheEmbeddedScriptsInOrder()
        {
            var migrations = BigScreenSchemaMigrationCatalog.Load();
            Assert.Equal(5, migrations.Count);
            for (int i = 0; i < migrations.Count; i++)
            {
                Assert.Equal(i + 1, migrations[i].MigrationId);
                // Script names carry the id zero-padded to three digits, so migration 3 must start
                // with "003_".
                Assert.StartsWith((i + 1).ToString("000") + "_", migrations[i].ScriptName);
                Assert.Equal(64, migrations[i].Checksum.Length);
            }
        }

        [Fact]
        public void Step1148PassesOnAFreshAndOnAnUpgradedDatabase()
        {
            using (var host = new SqlServerStandInHost())
            {
                var db = new DbTemplate(host.ConnectionString, "System.Data.SqlClient");
                // Only p_SystemTab with one version row exists beforehand, so the check must build
                // every BI2 table from nothing.
                db.ExecuteNonQuery("CREATE TABLE p_SystemTab (WebVersion varchar(100))");
                db.ExecuteNonQuery("INSERT INTO p_SystemTab (WebVersion) VALUES ('1.1.4.7')");

                Assert.True(new UpdateImpl { dbOperator = db }.CheckUpdate());
                Assert.Equal("1.1.4.8", db.ExecuteScalar("SELECT TOP 1 WebVersion FROM p_SystemTab"));
                Assert.Equal(22, Bi2Tables(db));
                // 默认值与唯一索引 (BigScreenDataService.MapUniqueName 依赖 duplicate 错误)
                const string insert = "INSERT dbo.P_BI2_DataSource (DataSourceId,TeamId,Name,SourceType,CreatedBy,UpdatedBy) VALUES (NEWID(),N'1',N'erp',N'sqlServer',N'u',N'u')";
                // The insert leaves out IsEnabled and UpdatedAt, so the count below passes only if
                // the script's defaults fill them.
                db.ExecuteNonQuery(insert);
                Assert.Equal(1, Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(1) FROM dbo.P_BI2_DataSource WHERE IsEnabled=1 AND UpdatedAt IS NOT NULL")));
                // DataSourceId is a new NEWID() on each run, so the expected duplicate error must
                // come from a unique index over the repeated values, and its message must contain
                // "duplicate" in any case.
                var duplicate = Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery(insert));
                Assert.Contains("duplicate", (duplicate.InnerException ?? duplicate).Message, StringComparison.OrdinalIgnoreCase);

                // 已升级的库再跑一次: 脚本可重复执行, 数据保留
                db.ExecuteNonQuery("UPDATE p_SystemTab SET WebVersion='1.1.4.7'");
                Assert.True(new UpdateImpl { dbOperator = db }.CheckUpdate());
                Assert.Equal(22, Bi2Tables(db));
                // After the second upgrade the row inserted earlier must still be there.
                Assert.Equal(1, Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(1) FROM dbo.P_BI2_DataSource")));
            }
        }
    }
}
