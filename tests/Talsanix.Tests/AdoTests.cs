using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.DbHandlers;
using Talsanix.Data.ADO.Template;
using Talsanix.Data.ADO.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>数据访问层 (SQLite 通过 SQLiteHandler)</summary>
    public class AdoTests
    {
        /// <summary>
        /// Builds a connection string for a new file in the temp folder; the GUID in "N" format
        /// gives a fresh name on each call, so no two tests share tables.
        /// </summary>
        static string NewDb()
        {
            return "Data Source=" + Path.Combine(Path.GetTempPath(), "ado_" + Guid.NewGuid().ToString("N") + ".db");
        }

        [Fact]
        public void ProviderIsChosenFromConfigAndName()
        {
            // App.config: connectionStrings "ConnectionString" providerName System.Data.SQLite
            Assert.Equal("System.Data.SQLite", ConfigUtil.providerName);
            Assert.Equal(30, ConfigUtil.TimeOut);
            // With no connection string and no provider, the template is expected to fall back to
            // the App.config entry and therefore to SQLite.
            Assert.IsType<SQLiteHandler>(AdsOperater.GetExistAdo(null, null));
            // The provider name is null here, so SqlHandler has to be chosen from the shape of the
            // connection string alone.
            Assert.IsType<SqlHandler>(AdsOperater.GetExistAdo("Data Source=127.0.0.1;Initial Catalog=a", null));
            Assert.IsType<OdbcHandler>(AdsOperater.GetExistAdo("Dsn=talsanix", "System.Data.Odbc"));
            Assert.Equal("OleDbHandler", AdsOperater.GetExistAdo("Provider=SQLOLEDB;Data Source=x", "System.Data.OleDb").GetType().Name);
            Assert.IsType<OracleHandler>(AdsOperater.GetExistAdo("Data Source=orcl;User Id=a", "System.Data.OracleClient"));
            var db = new DbTemplate();
            // The scalar is compared as text, so the assertion holds whatever numeric type the
            // provider returns for the literal 1.
            Assert.Equal("1", db.ExecuteScalar("select 1").ToString());
        }

        [Fact]
        public void DbTemplateRunsQueriesPagingAndTransactions()
        {
            var db = new DbTemplate(NewDb(), "System.Data.SQLite");
            db.ExecuteNonQuery("create table t_item (id integer primary key autoincrement, name varchar(50), qty int)");
            for (int i = 1; i <= 7; i++)
            {
                // Each single-row insert must report exactly one affected row.
                Assert.Equal(1, db.ExecuteNonQuery("insert into t_item (name,qty) values (@n,@q)",
                    db.GetParameter("@n", "item" + i), db.GetParameter("@q", i * 10)));
            }
            // The quantities are 10, 20, …, 70, which sum to 280; Convert.ToInt64 absorbs the
            // integer type SQLite hands back.
            Assert.Equal(280L, Convert.ToInt64(db.ExecuteScalar("select sum(qty) from t_item")));

            int tot;
            // The expected rows match skipping 5 and taking up to 5: of 7 rows only item6 and
            // item7 remain, while tot still reports all 7.
            var page = db.ExecuteDataTable("select id,name,qty from t_item order by id", CommandType.Text, null, 5, 5, out tot);
            Assert.Equal(7, tot);
            Assert.Equal(2, page.Rows.Count);
            Assert.Equal("item6", page.Rows[0]["name"]);

            // Only quantities 60 and 70 exceed 50, so two rows are expected.
            var ds = db.ExecuteDataSet("select name from t_item where qty > @q", db.GetParameter("@q", 50));
            Assert.Equal(2, ds.Tables[0].Rows.Count);

            // 委托在事务中执行: 返回 0 时回滚, >0 时提交
            ExcuteInTran(db, "insert into t_item (name,qty) values ('rolled',1)", 0);
            // In both calls the insert has already run inside the delegate before its return value
            // decides commit or rollback.
            ExcuteInTran(db, "insert into t_item (name,qty) values ('kept',1)", 1);
            // A zero count shows that the rollback undid a statement that had already executed.
            Assert.Equal(0L, Convert.ToInt64(db.ExecuteScalar("select count(1) from t_item where name='rolled'")));
            Assert.Equal(1L, Convert.ToInt64(db.ExecuteScalar("select count(1) from t_item where name='kept'")));
        }

        [Fact]
        public void DelegateTransactionCommitsThroughSqlClient()
        {
            // SqlHandler (SQL Server 替身) + TransactionScope: 返回 >0 时提交, 0 时回滚
            using (var host = new SqlServerStandInHost())
            {
                var db = new DbTemplate(host.ConnectionString, "System.Data.SqlClient");
                db.ExecuteNonQuery("create table t_tran (id int identity(1,1) primary key, name varchar(20))");
                ExcuteInTran(db, "insert into t_tran (name) values ('kept')", 1);
                ExcuteInTran(db, "insert into t_tran (name) values ('rolled')", 0);
                Assert.Equal("kept", db.ExecuteScalar("select name from t_tran"));
                Assert.Equal(1, db.ExecuteScalar("select count(1) from t_tran"));
            }
        }

        [Fact]
        public void SlowQueryOnSQLiteReturnsItsRows()
        {
            // 超过 500 毫秒的查询记慢查询日志: SQLite 上不查 SQL Server 的日志表, 照常返回结果
            var db = new DbTemplate(NewDb(), "System.Data.SQLite");
            // The recursive CTE counts to n million and keeps only exact millions, so it returns n
            // rows; n goes 5, 20, 80, …, and the loop stops only once one query takes over 500 ms.
            for (var n = 5; ; n *= 4)//行数加到查询超过 500 毫秒 (快机器上也要到慢查询那一步)
            {
                var sTime = DateTime.Now;
                var dt = db.ExecuteDataTable("with recursive c(x) as (select 1 union all select x+1 from c where x<" + n + "000000) select x from c where x % 1000000 = 0");
                Assert.Equal(n, dt.Rows.Count);
                if ((DateTime.Now - sTime).TotalMilliseconds > 500) break;
            }
        }

        /// <summary>
        /// The delegate opens the connection only if the template has not, runs the statement, then
        /// returns the fixed result that decides whether the change is committed (greater than 0)
        /// or rolled back (0).
        /// </summary>
        static void ExcuteInTran(DbTemplate db, string sql, int result)
        {
            db.ExecuteNonQuery(con =>
            {
                if (con.State != ConnectionState.Open) con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                return result;
            });
        }

        [Fact]
        public void SqlAnalyzerRewritesProductStatements()
        {
            var sql = "select a.id,a.name from p_employeetab a where a.isdel=0 order by a.id";
            var an = new SqlAnalyzer(sql);
            // The count text is expected to start with "select count(1) tot", keep the outer from
            // clause and lose the order by.
            var count = an.BuildCoutCmdText();
            Assert.StartsWith("select count(1) tot", count);
            Assert.Contains("from p_employeetab a", count);
            Assert.DoesNotContain("order by", count);

            // The dictionary value is expected inside the where clause, which must still come
            // before the order by.
            var withWhere = new SqlAnalyzer(sql).InsertWhere(new Dictionary<string, string> { { "name", "and name like '%x%'" } });
            Assert.Contains("and name like '%x%'", withWhere);
            Assert.True(withWhere.IndexOf("where") < withWhere.IndexOf("order by"));

            string idx;
            // The expected text wraps the query with ROW_NUMBER, filters __RowIndex>20 and takes
            // top 10, so the first argument is the number of rows to skip and the second the page
            // size; idx gives back the row-number column name.
            var page = new SqlAnalyzer(sql).BuildSplitPageCmdText1(20, 10, out idx);
            Assert.Equal("__RowIndex", idx);
            // The double space after "top" is part of the expected text, so any change in spacing
            // breaks this assertion.
            Assert.Contains("select top  10 * from(", page);
            Assert.Contains("ROW_NUMBER() over(order by getdate()) __RowIndex", page);
            Assert.Contains("__RowIndex>20", page);

            Assert.Contains("select top 1000000000", new SqlAnalyzer(sql).BuildTopText());
            Assert.DoesNotContain("from y", new SqlAnalyzer("select a,(select b from y where y.k=x.k) c from x where x.d=1").BuildCoutCmdText());//数的是外层 from x, 不是列里子查询的 from
            Assert.False(new SqlAnalyzer("EXEC p_x 1").IsSelectString);
        }

        [Fact]
        public void DangerousSqlIsRefusedButOwnStatementsPass()
        {
            var db = new DbTemplate(NewDb(), "System.Data.SQLite");
            db.ExecuteNonQuery("create table p_sysWebProLogTab (id integer primary key, msg varchar(50))");
            // The refusal may arrive wrapped in another exception, so the inner exception is
            // checked when there is one.
            var ex = Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("drop table p_sysWebProLogTab"));
            Assert.IsType<CusSqlException>(ex.InnerException ?? ex);
            // The guard is also called directly; a waitfor hidden after a semicolon must be
            // refused.
            Assert.Throws<CusSqlException>(() => SqlDangerousOperationGuard.Check(CommandType.Text, "select 1; waitfor delay '0:0:5'"));
            // 允许: DbTemplate 自身的分页临时表, 日志表清理, 配置里的白名单, 字符串里的关键字
            SqlDangerousOperationGuard.Check(CommandType.Text, "select * into #__tempdata from t; drop table #__tempdata;");
            SqlDangerousOperationGuard.Check(CommandType.Text, "truncate table p_sysWebProLogTab;");
            SqlDangerousOperationGuard.Check(CommandType.Text, "drop table #allowed_by_config");
            // The keyword here sits inside a string literal, and the insert must go through; the
            // count below confirms that it ran.
            db.ExecuteNonQuery("insert into p_sysWebProLogTab (msg) values ('drop table x')");
            Assert.Equal(1L, Convert.ToInt64(db.ExecuteScalar("select count(1) from p_sysWebProLogTab")));
        }
    }
}
