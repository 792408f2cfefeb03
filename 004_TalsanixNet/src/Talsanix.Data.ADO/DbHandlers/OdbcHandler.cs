/*
 * Builds ODBC connections, commands, adapters and parameters for one connection string, given to
 * the constructor or, when omitted, read from ConfigUtil. AdsOperater.GetExistAdo creates and
 * caches it for provider system.data.odbc. Each GetConnection call returns a new unopened
 * connection. Inputs are cast with 'as', so an object from another provider becomes null: the
 * command gets no connection and the clone throws on the null.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Talsanix.Data.ADO.Interface;
using Talsanix.Data.ADO.Util;


namespace Talsanix.Data.ADO.DbHandlers
{
    public class OdbcHandler : IAdoFactory
    {
        public OdbcHandler()
        {
            connectstring = ConfigUtil.ConnectionString;
        }

        public OdbcHandler(string connectstring)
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
            return new OdbcParameter(key, val) {DbType = dbtype};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size)
        {
            return new OdbcParameter(key, val) {DbType = dbtype, Size = size};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction)
        {
            return new OdbcParameter(key, val) {DbType = dbtype, Size = size, Direction = direction};
        }

        public DbConnection GetConnection()
        {
            return new OdbcConnection(connectstring);
        }

        public DbCommand GetCommand(DbConnection con, string queryString)
        {
            return new OdbcCommand(queryString, con as OdbcConnection);
        }

        public DbDataAdapter GetAdapter(DbCommand cmd)
        {
            if (cmd == null) return null;
            // A null command yields null instead of an adapter.
            return new OdbcDataAdapter(cmd as OdbcCommand);
        }

        public void DeriveParameters(DbCommand cmd)
        {
            // OdbcCommandBuilder asks the server for the stored procedure's parameters and fills
            // cmd.Parameters. The command must name a stored procedure and have a usable
            // connection.
            OdbcCommandBuilder.DeriveParameters(cmd as OdbcCommand);
        }

        public DbParameter CloneParameter(DbParameter pm)
        {
            return ((ICloneable) (pm as OdbcParameter)).Clone() as DbParameter;
        }
    }
}
