/*
 * Builds SQLite connections, commands, adapters and parameters for one connection string, given to
 * the constructor or, when omitted, read from ConfigUtil. AdsOperater.GetExistAdo creates it for
 * provider system.data.sqlite. Each GetConnection call returns a new unopened connection. When
 * given a string, the constructor may first create the database file.
 */
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Talsanix.Data.ADO.Interface;
using Talsanix.Data.ADO.Util;


namespace Talsanix.Data.ADO.DbHandlers
{
    public class SQLiteHandler : IAdoFactory
    {
        public SQLiteHandler()
        {
            connectstring = ConfigUtil.ConnectionString;
        }

        public SQLiteHandler(string connectstring)
        {
            this.connectstring = connectstring;
            if (!string.IsNullOrEmpty(connectstring))
            {
                string dsource;
                if (ConfigUtil.ToConDict(connectstring).TryGetValue("data source", out dsource))
                {
                    // A file is created only for a data source whose first ':' is past index 0 and
                    // that does not exist yet. "C:\db\app.db" qualifies, while ":memory:" (':' at
                    // index 0) and relative names without ':' are left alone.
                    if (dsource.IndexOf(":") > 0 && !System.IO.File.Exists(dsource))
                    {
                        SQLiteConnection.CreateFile(dsource);
                    }
                }
            }
        }

        private string connectstring;

        public string ConnectionString
        {
            get { return connectstring; }
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype)
        {
            return new SQLiteParameter(key, val) {DbType = dbtype};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size)
        {
            return new SQLiteParameter(key, val) {DbType = dbtype, Size = size};
        }

        public DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction)
        {
            return new SQLiteParameter(key, val) {DbType = dbtype, Size = size, Direction = direction};
        }

        public DbConnection GetConnection()
        {
            return new SQLiteConnection(connectstring);
        }

        public DbCommand GetCommand(DbConnection con, string queryString)
        {
            return new SQLiteCommand(queryString, con as SQLiteConnection);
        }

        public DbDataAdapter GetAdapter(DbCommand cmd)
        {
            if (cmd == null) return null;
            return new SQLiteDataAdapter(cmd as SQLiteCommand);
        }

        /// <summary>
        /// SQLite has no stored procedures, so nothing is derived.
        /// </summary>
        public void DeriveParameters(DbCommand cmd)
        {
        }

        public DbParameter CloneParameter(DbParameter pm)
        {
            // A direct cast is used, so a parameter from another provider throws
            // InvalidCastException here.
            return ((SQLiteParameter) pm).Clone() as DbParameter;
        }
    }
}
