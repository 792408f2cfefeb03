/*
 * Builds SqlClient connections, commands, adapters and parameters for one connection string, given
 * to the constructor or, when omitted, read from ConfigUtil. AdsOperater.GetExistAdo falls back to
 * it for unknown or empty provider names. Each GetConnection call returns a new unopened
 * connection. Casts use 'as', so another provider's object becomes null: the command gets no
 * connection and the clone throws.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Talsanix.Data.ADO.Interface;
using Talsanix.Data.ADO.Util;



namespace Talsanix.Data.ADO.DbHandlers
{
    public class SqlHandler : IAdoFactory
    {
        public SqlHandler()
        {
            connectstring = ConfigUtil.ConnectionString;
        }

        public SqlHandler(string connectstring)
        {
            this.connectstring = connectstring;
        }

        private string connectstring;

        public string ConnectionString
        {
            get { return connectstring; }
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype)
        {
            return new SqlParameter(key, val) {DbType = dbtype};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size)
        {
            return new SqlParameter(key, val) {DbType = dbtype, Size = size};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction)
        {
            return new SqlParameter(key, val) {DbType = dbtype, Size = size, Direction = direction};
        }

        public DbConnection GetConnection()
        {
            return new SqlConnection(connectstring);
        }

        public DbCommand GetCommand(DbConnection con, string queryString)
        {
            return new SqlCommand(queryString, con as SqlConnection);
        }

        public DbDataAdapter GetAdapter(DbCommand cmd)
        {
            if (cmd == null) return null;
            // A null command yields null instead of an adapter.
            return new SqlDataAdapter(cmd as SqlCommand);
        }

        public void DeriveParameters(DbCommand cmd)
        {
            // SqlCommandBuilder queries the server for the procedure's parameters, including the
            // return value, and fills cmd.Parameters. The command must be a stored-procedure call
            // with a usable connection.
            SqlCommandBuilder.DeriveParameters(cmd as SqlCommand);
        }

        public DbParameter CloneParameter(DbParameter pm)
        {
            return ((ICloneable) (pm as SqlParameter)).Clone() as DbParameter;
        }
    }
}
