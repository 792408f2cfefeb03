/*
 * Exercises DbTemplate over System.Data.SqlClient against the server started by
 * SqlServerStandInHost, which xUnit shares across all tests in this class. xUnit creates a new
 * class instance for each test, and the constructor re-runs the Schema batch each time. t_goods is
 * therefore dropped and recreated before every test, and its identity restarts at 1. The log table
 * is created only if it is missing, while p_AddGoods is always replaced. The tests cover identity
 * inserts and column type mapping, bit columns set from strings, two paging SQL shapes from
 * SqlAnalyzer, a stored procedure with return and output values, a rolled-back delegate
 * transaction, and slow-query logging.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.Data.ADO.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>DbTemplate 经 SqlHandler (System.Data.SqlClient) 对 SQL Server 替身的操作</summary>
    public class SqlServerStandInTests : IClassFixture<SqlServerStandInHost>
    {
        private const string Schema = @"
if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[t_goods]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) drop table [dbo].[t_goods]
GO
CREATE TABLE [dbo].[t_goods] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [code] varchar(20) NOT NULL UNIQUE, [name] nvarchar(100) NULL, [price] decimal(18,2) NULL,
    [qty] smallint DEFAULT 0, [stock] bigint NULL, [level] tinyint NULL, [enabled] bit DEFAULT 1, [rate] float NULL, [ratio] real NULL, [amount] money NULL,
    [createTime] datetime DEFAULT getdate(), [shipTime] datetime2 NULL, [shipDate] date NULL, [shipAt] time NULL, [grade] char(2) NULL, [spec] nchar(4) NULL,
    [memo] nvarchar(max) NULL, [note] text NULL, [remark] ntext NULL, [rid] uniqueidentifier DEFAULT newid(), [sign] binary(4) NULL, [pic] varbinary(max) NULL)
GO
IF OBJECT_ID('p_sysWebProLogTab') IS NULL
    CREATE TABLE p_sysWebProLogTab (id int IDENTITY(1,1) PRIMARY KEY, level varchar(10), operatorId varchar(50), operatorName nvarchar(50), dllcoid varchar(50),
        className varchar(100), method varchar(100), args nvarchar(max), passTime float, msg nvarchar(max), happenTime datetime DEFAULT getdate())
GO
IF OBJECT_ID('p_AddGoods') IS NOT NULL DROP PROCEDURE p_AddGoods
GO
CREATE PROCEDURE [dbo].[p_AddGoods] @code varchar(20), @name nvarchar(100), @price decimal(18,2) = 0, @newId int OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    IF EXISTS (SELECT 1 FROM t_goods WHERE code = @code)
    BEGIN
        RAISERROR(N'编码 %s 已存在', 16, 1, @code)
        RETURN -1
    END
    INSERT INTO t_goods (code, name, price) VALUES (@code, @name, @price)
    SET @newId = SCOPE_IDENTITY()
    RETURN 0
END";

        private readonly SqlServerStandInHost host;
        private readonly DbTemplate db;

        public SqlServerStandInTests(SqlServerStandInHost host)
        {
            this.host = host;
            db = new DbTemplate(host.ConnectionString, "System.Data.SqlClient");
            // The script contains drop statements, so it runs through the handler's own connection
            // and command rather than through DbTemplate, as the temp-table paging query below
            // also does.
            var ado = AdsOperater.GetExistAdo(host.ConnectionString, "System.Data.SqlClient");
            using (var con = ado.GetConnection())
            {
                con.Open();
                var cmd = ado.GetCommand(con, Schema);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The trailing select returns SCOPE_IDENTITY, which SQL Server types as numeric, so
        /// callers compare the result with decimals. The fixed values for stock, rate, amount,
        /// shipDate and pic exist for the round-trip assertions.
        /// </summary>
        private object Insert(string code, string name, decimal price)
        {
            return db.ExecuteScalar("insert into t_goods (code, name, price, stock, rate, amount, shipDate, pic) values (@code, @name, @price, 12345678901, 0.5, 9.99, '2024-05-06', 0x0102); select SCOPE_IDENTITY()",
                new DbParameter[] { db.GetParameter("@code", code, DbType.AnsiString), db.GetParameter("@name", name, DbType.String), db.GetParameter("@price", price, DbType.Decimal) });
        }

        [Fact]
        public void IdentityInsertAndTypesRoundTrip()
        {
            // t_goods was just recreated, so the first insert gets id 1 and the second gets id 2.
            Assert.Equal(1m, Insert("G1", "商品1", 1.25m));
            Assert.Equal(2m, Insert("G2", "商品2", 2.5m));
            // The row was stored as "G2", so looking up "g2" expects the code comparison to ignore
            // case.
            var dt = db.ExecuteDataTable("select * from t_goods where code = @c", db.GetParameter("@c", "g2", DbType.String));
            var r = dt.Rows[0];
            Assert.Equal(2, r["id"]);
            Assert.Equal("商品2", r["name"]);
            Assert.Equal(2.5m, r["price"]);
            Assert.Equal(12345678901L, r["stock"]);
            // enabled and qty were not inserted, so their column defaults come back typed as bit
            // (bool true) and smallint (short 0).
            Assert.Equal(true, r["enabled"]);
            Assert.Equal((short)0, r["qty"]);
            Assert.Equal(0.5, r["rate"]);
            Assert.Equal(9.99m, r["amount"]);
            Assert.Equal(new DateTime(2024, 5, 6), r["shipDate"]);
            // createTime defaults to getdate(), so only its date part is compared.
            Assert.Equal(DateTime.Today, ((DateTime)r["createTime"]).Date);
            Assert.IsType<Guid>(r["rid"]);
            Assert.Equal(new byte[] { 1, 2 }, (byte[])r["pic"]);
            Assert.Equal(typeof(string), dt.Columns["memo"].DataType);
            // DbTemplate surfaces the SqlException as InnerException. SQL Server reports 2627 for
            // a unique constraint violation and 208 for an invalid object name.
            var ex = Assert.ThrowsAny<Exception>(() => Insert("G1", "again", 1m));
            Assert.Equal(2627, ((SqlException)ex.InnerException).Number);
            ex = Assert.ThrowsAny<Exception>(() => db.ExecuteScalar("select * from t_nothing"));
            Assert.Equal(208, ((SqlException)ex.InnerException).Number);
        }

        [Fact]
        public void BitColumnTakesStringLiterals()
        {
            Insert("B1", "开关", 1m);
            db.ExecuteNonQuery("update t_goods set enabled='False' where code='B1'");
            // isnull(enabled,1) <> 1 counts the row only while enabled is 0, so the counts of 1
            // and then 0 show that the 'False' and 'True' strings were converted to bit.
            Assert.Equal(1, db.ExecuteScalar("select count(1) from t_goods where code='B1' and isnull(enabled,1) <> 1"));
            db.ExecuteNonQuery("update t_goods set enabled='True' where code='B1'");
            Assert.Equal(0, db.ExecuteScalar("select count(1) from t_goods where code='B1' and isnull(enabled,1) <> 1"));
            db.ExecuteNonQuery("insert into t_goods (code, enabled) values ('B2', '0')");
            Assert.Equal(false, db.ExecuteScalar("select enabled from t_goods where code='B2'"));
        }

        [Fact]
        public void PagingByCountSqlAndRowNumber()
        {
            // Prices equal the loop index, so price > 3 keeps P4..P25, which gives tot 22. Sorted
            // descending, the rows run P25, P24, and so on. The first row returned is P20, which
            // means the call skips 5 rows and returns the next 10, P20 down to P11.
            for (var i = 1; i <= 25; i++) Insert("P" + i, "分页" + i, i);
            const string sql = "select id, code, name, price from t_goods where code like 'P%' and price > 3 order by price desc";
            int tot;
            var page = db.ExecuteDataTable(sql, 5, 10, out tot);
            Assert.Equal(22, tot);
            Assert.Equal(10, page.Rows.Count);
            Assert.Equal("P20", page.Rows[0]["code"]);

            string indexCol;
            // The generated text yields two result sets: the total count first, then the page
            // rows.
            var split = new SqlAnalyzer(sql).BuildSplitPageCmdText1(5, 10, out indexCol);
            var ds = db.ExecuteDataSet(split);
            Assert.Equal(22, (int)ds.Tables[0].Rows[0][0]);
            Assert.Equal("P20", ds.Tables[1].Rows[0]["code"]);

            // #__tempdata 形式 (含 drop table, DbTemplate 的危险语句检查不放行, 直接经 SqlHandler 执行)
            var temp = new SqlAnalyzer(sql).BuildSplitPageCmdText(5, 10, out indexCol);
            var ado = AdsOperater.GetExistAdo(host.ConnectionString, "System.Data.SqlClient");
            var ds2 = new DataSet();
            // Fill opens and closes the connection itself, so the using block only disposes it.
            using (var con = ado.GetConnection())
                ado.GetAdapter(ado.GetCommand(con, temp)).Fill(ds2);
            Assert.Equal(22, (int)ds2.Tables[0].Rows[0][0]);
            Assert.Equal(10, ds2.Tables[1].Rows.Count);
            Assert.Equal("P20", ds2.Tables[1].Rows[0]["code"]);
        }

        [Fact]
        public void StoredProcedureWithOutputParameter()
        {
            // The derived list begins with @RETURN_VALUE and reports the OUTPUT parameter @newId
            // as InputOutput. Indexes 1 to 3 follow the procedure's declaration order.
            var pms = db.GetStoreParams("p_AddGoods");
            Assert.Equal(new[] { "@RETURN_VALUE", "@code", "@name", "@price", "@newId" }, pms.Select(p => p.ParameterName).ToArray());
            Assert.Equal(ParameterDirection.InputOutput, pms[4].Direction);
            pms[1].Value = "S1"; pms[2].Value = "存储过程"; pms[3].Value = 8.5m;
            db.ExecuteNonQuery("p_AddGoods", CommandType.StoredProcedure, pms);
            Assert.Equal(0, pms[0].Value);
            var newId = Convert.ToInt32(pms[4].Value);
            Assert.Equal("S1", db.ExecuteScalar("select code from t_goods where id = " + newId));
            // Reusing the same parameters repeats code S1, so the procedure's RAISERROR branch
            // runs, and its message, with the code substituted for %s, reaches InnerException.
            var ex = Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("p_AddGoods", CommandType.StoredProcedure, pms));
            Assert.Contains("编码 S1 已存在", ex.InnerException.Message);
        }

        [Fact]
        public void TransactionRolledBackAndSlowQueryLogged()
        {
            Insert("T1", "事务", 5m);
            // The update touches the single T1 row, so the delegate returns 0 and the call returns
            // that 0. The price read afterwards is still 5, which shows the update was rolled
            // back.
            var r = db.ExecuteNonQuery(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = "update t_goods set price = 0 where code = 'T1'";
                if (con.State != ConnectionState.Open) con.Open();
                return cmd.ExecuteNonQuery() > 0 ? 0 : 1; // 0 → DbTemplate 回滚
            });
            Assert.Equal(0, r);
            Assert.Equal(5m, db.ExecuteScalar("select price from t_goods where code = 'T1'"));

            // This is the same existence test as the first line of Schema: a missing table yields
            // a null scalar, and an existing one yields 1.
            const string proLog = "select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
            Assert.Null(db.ExecuteScalar(string.Format(proLog, "t_nothing")));
            Assert.Equal(1, db.ExecuteScalar(string.Format(proLog, "p_sysWebProLogTab")));

            // 超过 500 ms 的查询由 ProLog 记入 p_sysWebProLogTab (计时器里另开连接写入)
            const string slow = "with c(n) as (select 1 union all select n + 1 from c where n < 1000000) select count(*) from c";
            // The recursive CTE counts to one million so that the query runs long enough to be
            // logged.
            Assert.Equal(1000000, db.ExecuteDataTable(slow).Rows[0][0]);
            object logged = null;
            // The log row is written on another connection after the query returns, so the loop
            // polls up to 200 times at 100 ms intervals, about 20 seconds. It matches the row by
            // msg equal to the query text.
            for (var i = 0; i < 200 && logged == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                logged = db.ExecuteScalar("select top 1 passTime from p_sysWebProLogTab where msg = @m", db.GetParameter("@m", slow, DbType.String));
            }
            Assert.True(Convert.ToDouble(logged) > 500);
        }
    }
}
