/*
 * Builds OleDb connections, commands, adapters and parameters for one connection string, given to
 * the constructor or, when omitted, read from ConfigUtil. The class is internal, and
 * AdsOperater.GetExistAdo creates it for provider system.data.oledb. Each GetConnection call
 * returns a new unopened connection. Inputs are cast with 'as', so another provider's object
 * becomes null and the clone then throws.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Talsanix.Data.ADO.Interface;
using Talsanix.Data.ADO.Util;


namespace Talsanix.Data.ADO.DbHandlers
{
    internal class OleDbHandler : IAdoFactory
    {
        public OleDbHandler()
        {
            connectstring = ConfigUtil.ConnectionString;
        }

        public OleDbHandler(string connectstring)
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
            return new OleDbParameter(key, val) {DbType = dbtype};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size)
        {
            return new OleDbParameter(key, val) {DbType = dbtype, Size = size};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction)
        {
            return new OleDbParameter(key, val) {DbType = dbtype, Size = size, Direction = direction};
        }

        public DbConnection GetConnection()
        {
            return new OleDbConnection(connectstring);
        }

        public DbCommand GetCommand(DbConnection con, string queryString)
        {
            return new OleDbCommand(queryString, con as OleDbConnection);
        }

        public DbDataAdapter GetAdapter(DbCommand cmd)
        {
            if (cmd == null) return null;
            // A null command yields null instead of an adapter.
            return new OleDbDataAdapter(cmd as OleDbCommand);
        }

        public void DeriveParameters(DbCommand cmd)
        {
            // OleDbCommandBuilder queries the server for the procedure's parameters and adds them
            // to cmd.Parameters. The command must be a stored-procedure call.
            OleDbCommandBuilder.DeriveParameters(cmd as OleDbCommand);
        }

        public DbParameter CloneParameter(DbParameter pm)
        {
            return ((ICloneable) (pm as OleDbParameter)).Clone() as DbParameter;
        }
    }
}
