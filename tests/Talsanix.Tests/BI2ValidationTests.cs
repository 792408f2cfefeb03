/*
 * One shared BigScreenSqlValidator serves all SQL tests; a null database list stands for no
 * allowed cross-database names. The definition tests build their JSON through Definition, which
 * fixes timeout, row and byte limits at values the valid cases accept. Each definition test
 * therefore varies only source type, query mode, parameters, refresh period or registered
 * procedures. The share-token test checks that the server id can be read back from a token and
 * that token and password are verified against the stored hashes and salt.
 */
using System;
using System.Linq;
using Talsanix.WebErp.Core.BI2.Security;
using Talsanix.WebErp.Core.BI2.Validation;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>BI2 的 SQL 校验、数据集定义校验、分享令牌</summary>
    public class BI2ValidationTests
    {
        static readonly BigScreenSqlValidator Sql = new BigScreenSqlValidator();

        [Fact]
        public void SqlValidatorAcceptsOneReadOnlyQueryAndListsItsParameters()
        {
            // Parameter names are expected without the @ and in order of first appearance, dep
            // then name, including one used inside the CTE.
            var result = Sql.Validate("WITH t AS (SELECT id, name FROM p_employeetab WHERE dep=@dep) SELECT COUNT(1) FROM t WHERE name LIKE @name", null);
            // The validator's errors are joined into the assertion message so a failure shows why.
            Assert.True(result.IsValid, string.Join(";", result.Errors));
            Assert.Equal(new[] { "dep", "name" }, result.ParameterNames.ToArray());
        }

        /// <summary>
        /// The cases cover a two-statement batch, a write, EXEC, SELECT INTO a temp table,
        /// OPENROWSET, a four-part linked-server name, a three-part name to another database,
        /// broken syntax and an empty string.
        /// </summary>
        [Theory]
        [InlineData("SELECT 1; SELECT 2")]
        [InlineData("UPDATE p_employeetab SET name='x'")]
        [InlineData("EXEC sp_who")]
        [InlineData("SELECT * INTO #t FROM p_employeetab")]
        [InlineData("SELECT * FROM OPENROWSET('SQLNCLI','Server=x;','SELECT 1') AS r")]
        [InlineData("SELECT * FROM srv.erp.dbo.p_employeetab")]
        [InlineData("SELECT * FROM otherdb.dbo.p_employeetab")]
        [InlineData("SELECT FROM WHERE")]
        [InlineData("")]
        public void SqlValidatorRejectsWritesBatchesAndOutsideData(string sql)
        {
            Assert.False(Sql.Validate(sql, null).IsValid);
        }

        [Fact]
        public void SqlValidatorAllowsOnlyListedDatabases()
        {
            // The allowed database list is matched without regard to case: "ERP2" admits erp2,
            // while "erp1" does not.
            const string sql = "SELECT a.id FROM erp2.dbo.p_employeetab a";
            Assert.False(Sql.Validate(sql, new[] { "erp1" }).IsValid);
            Assert.True(Sql.Validate(sql, new[] { "ERP2" }).IsValid);
        }

        /// <summary>
        /// The query argument is a raw JSON fragment of query members placed ahead of the fixed
        /// limits, and parameters is a raw JSON array; for example Definition("file",
        /// "\"mode\":\"file\",…", refresh: 3) yields sourceType file with refreshSeconds 3.
        /// </summary>
        static string Definition(string sourceType, string query, string parameters = "[]", int refresh = 30)
        {
            return "{\"schemaVersion\":1,\"sourceType\":\"" + sourceType + "\",\"refreshSeconds\":" + refresh + ",\"parameters\":" + parameters
                + ",\"query\":{\"timeoutSeconds\":10,\"rowLimit\":10000,\"byteLimit\":5242880," + query + "}}";
        }

        [Fact]
        public void DatasetDefinitionChecksSqlParametersAgainstDeclaredOnes()
        {
            var validator = new DatasetDefinitionValidator();
            // The declared name "day" has no @ but must match @day in the SQL.
            var ok = validator.Validate(Definition("sqlServer", "\"mode\":\"sql\",\"sql\":\"SELECT id FROM t WHERE d=@day\"", "[{\"name\":\"day\"}]"), null, null);
            Assert.True(ok.IsValid, string.Join(";", ok.Errors));
            Assert.Equal(new[] { "day" }, ok.ParameterNames.ToArray());

            // A mismatch in both directions is expected to give two separate errors, one for the
            // undeclared @day and one for the unused @month.
            var bad = validator.Validate(Definition("sqlServer", "\"mode\":\"sql\",\"sql\":\"SELECT id FROM t WHERE d=@day\"", "[{\"name\":\"month\"}]"), null, null);
            Assert.Contains("SQL 参数 @day 未在 parameters 中声明。", bad.Errors);
            Assert.Contains("已声明参数 @month 未在 SQL 中使用。", bad.Errors);
        }

        [Fact]
        public void DatasetDefinitionEnforcesModesQuotasAndRegisteredProcedures()
        {
            var validator = new DatasetDefinitionValidator();
            Assert.Contains("数据来源类型与查询模式不匹配。", validator.Validate(Definition("sqlServer", "\"mode\":\"file\",\"fileImportId\":\"" + Guid.NewGuid() + "\""), null, null).Errors);
            Assert.Contains("刷新周期不能少于 5 秒。", validator.Validate(Definition("file", "\"mode\":\"file\",\"fileImportId\":\"" + Guid.NewGuid() + "\"", refresh: 3), null, null).Errors);
            // Timeout 11, rows 10001 and bytes 6000000 are each one step past values that pass in
            // Definition, and four errors are expected in all.
            var quota = validator.Validate("{\"schemaVersion\":1,\"sourceType\":\"file\",\"refreshSeconds\":0,\"query\":{\"mode\":\"file\",\"fileImportId\":\"x\",\"timeoutSeconds\":11,\"rowLimit\":10001,\"byteLimit\":6000000}}", null, null);
            Assert.Equal(4, quota.Errors.Count);

            string procedure = Definition("storedProcedure", "\"mode\":\"storedProcedure\",\"procedureName\":\"p_bi_sales\"");
            // The third argument lists registered procedures; p_bi_sales must appear in it,
            // matched without regard to case.
            Assert.False(validator.Validate(procedure, null, new[] { "p_other" }).IsValid);
            Assert.True(validator.Validate(procedure, null, new[] { "P_BI_SALES" }).IsValid);
        }

        [Fact]
        public void ShareTokenCarriesServerIdAndChecksTokenAndPassword()
        {
            var codec = new ShareTokenCodec();
            // Server id 7 is put into the token itself, so TryGetServerId can read it back from
            // the token alone.
            var secret = codec.Create("pw", 7);
            int serverId;
            Assert.True(codec.TryGetServerId(secret.Token, out serverId));
            Assert.Equal(7, serverId);
            Assert.True(codec.VerifyToken(secret.Token, secret.TokenHash));
            Assert.False(codec.VerifyToken(secret.Token + "x", secret.TokenHash));
            // The stored token hash decodes from Base64 to 32 bytes.
            Assert.Equal(32, Convert.FromBase64String(secret.TokenHash).Length);
            Assert.True(codec.VerifyPassword("pw", secret.PasswordSalt, secret.PasswordHash));
            // Passwords are case-sensitive: "PW" must not match "pw".
            Assert.False(codec.VerifyPassword("PW", secret.PasswordSalt, secret.PasswordHash));
            // A token created without a server id must give false from TryGetServerId.
            Assert.False(codec.TryGetServerId(codec.Create(null).Token, out serverId));
        }
    }
}
