/*
 * AdsOperater builds connections, commands, adapters and parameters through this provider
 * abstraction. The SQL Server, Oracle, OleDb, ODBC and SQLite handlers implement it, each bound to
 * one connection string.
 */
using System.Data;
using System.Data.Common;

namespace Talsanix.Data.ADO.Interface
{
	public interface IAdoFactory
	{
		string ConnectionString { get; }

		DbParameter GetParameter(string key, object val, DbType dbtype);

		DbParameter GetParameter(string key, object val, DbType dbtype, int size);

		DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction);

		DbCommand GetCommand(DbConnection con, string queryString);

		DbDataAdapter GetAdapter(DbCommand cmd);

		DbConnection GetConnection();

		void DeriveParameters(DbCommand cmd);

		DbParameter CloneParameter(DbParameter pm);
	}
}
