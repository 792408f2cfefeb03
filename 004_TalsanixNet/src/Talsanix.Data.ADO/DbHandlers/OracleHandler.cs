/*
 * Builds System.Data.OracleClient connections, commands, adapters and parameters for one
 * connection string, given to the constructor or, when omitted, read from ConfigUtil.
 * AdsOperater.GetExistAdo uses it for both Oracle provider names, and its parameter names carry no
 * ':' prefix. Each GetConnection call returns a new unopened connection. Casts use 'as', so
 * another provider's object turns into null.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using Talsanix.Data.ADO.Interface;
using Talsanix.Data.ADO.Util;

namespace Talsanix.Data.ADO.DbHandlers
{
    public class OracleHandler : IAdoFactory
    {
        public OracleHandler()
        {
            connectstring = ConfigUtil.ConnectionString;
        }

        public OracleHandler(string connectstring)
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
            return new OracleParameter(key, val) {DbType = dbtype};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size)
        {
            return new OracleParameter(key, val) {DbType = dbtype, Size = size};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction)
        {
            return new OracleParameter(key, val) {DbType = dbtype, Size = size, Direction = direction};
        }

        public DbConnection GetConnection()
        {
            return new OracleConnection(connectstring);
        }

        public DbCommand GetCommand(DbConnection con, string queryString)
        {
            return new OracleCommand(queryString, con as OracleConnection);
        }

        public DbDataAdapter GetAdapter(DbCommand cmd)
        {
            if (cmd == null) return null;
            // A null command yields null instead of an adapter.
            return new OracleDataAdapter(cmd as OracleCommand);
        }

        /// <summary>
        /// Does nothing, so stored-procedure parameters are never discovered for Oracle and the
        /// command's Parameters stay as they were.
        /// </summary>
        public void DeriveParameters(DbCommand cmd)
        {
        }

        public DbParameter CloneParameter(DbParameter pm)
        {
            return ((ICloneable) (pm as OracleParameter)).Clone() as DbParameter;
        }
    }
}
