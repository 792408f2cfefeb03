using System;
using System.Data.SqlServerCe;
using Talsanix.Data.ADO.Util;
using System.Data;
using System.Data.Common;
using Talsanix.Data.ADO.Interface;

namespace Talsanix.Data.ADO.DbHandlers
{
    /// <summary>
    /// Sql CE data handler
    /// </summary>
    public class SqlCeHandler : IAdoFactory
    {
        private System.String connectstring;
        /// <summary>
        /// 使用配置文件中连接字符串构造数据操作类
        /// </summary>
        public SqlCeHandler()
        {
            this.connectstring = ConfigUtil.ConnectionString;
        }
        /// <summary>
        /// 使用连接字符串构造数据操作类
        /// </summary>
        /// <param name="connectstring">连接字符串</param>
        public SqlCeHandler(System.String connectstring)
        {
            this.connectstring = connectstring;
        }
        /// <summary>
        /// 连接字符串属性
        /// </summary>
        public string ConnectionString
        {
            get { return this.connectstring; }
        }
        #region IAdoFactory 成员
        /// <summary>
        /// 取得一个参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="val">值</param>
        /// <param name="dbtype">类型</param>
        /// <returns>数据库参数</returns>
        public DbParameter GetParameter(String key, Object val, DbType dbtype)
        {
            return new SqlCeParameter(key, val) { DbType = dbtype };
        }
        /// <summary>
        /// 取得一个参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="val">值</param>
        /// <param name="dbtype">类型</param>
        /// <param name="size">长度</param>
        /// <returns>数据库参数</returns>
        public DbParameter GetParameter(String key, Object val, DbType dbtype, int size)
        {
            return new SqlCeParameter(key, val) { DbType = dbtype, Size = size };
        }
        /// <summary>
        /// 取得一个参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="val">值</param>
        /// <param name="dbtype">类型</param>
        /// <param name="size">长度</param>
        /// <param name="direction">方向</param>
        /// <returns>数据库参数</returns>
        public DbParameter GetParameter(String key, Object val, DbType dbtype, int size, ParameterDirection direction)
        {
            return new SqlCeParameter(key, val) { DbType = dbtype, Size = size, Direction = direction };
        }

        /// <summary>
        /// 取得 数据连接 对象
        /// </summary>
        /// <returns>SqlCeConnection 一个新的SqlCeConnection对象</returns>
        public DbConnection GetConnection()
        {
            return new SqlCeConnection(connectstring);
        }
        /// <summary>
        /// 取得 数据命令 对象
        /// </summary>
        /// <param name="con">数据链接</param>
        /// <param name="queryString">SQL语句</param>
        /// <returns>SqlCeCommand 一个新的SqlCeCommand对象</returns>
        public DbCommand GetCommand(DbConnection con, String queryString)
        {
            return new SqlCeCommand(queryString, con as SqlCeConnection);
        }
        /// <summary>
        /// 取得一个数据适配器
        /// </summary>
        /// <param name="cmd">数据命令</param>
        /// <returns></returns>
        public DbDataAdapter GetAdapter(DbCommand cmd)
        {
            if (cmd == null) return null;
            return new SqlCeDataAdapter(cmd as SqlCeCommand);
        }

        /// <summary>
        /// 从数据库查询参数
        /// </summary>
        /// <param name="cmd">具有存储过程名称的数据命令</param>
        public void DeriveParameters(DbCommand cmd)
        {
        }

        /// <summary>
        /// 复制数据库参数
        /// </summary>
        /// <param name="pm">原数据库参数</param>
        /// <returns>复制后的数据库参数</returns>
        public DbParameter CloneParameter(DbParameter pm)
        {
            return ((ICloneable)(pm as SqlCeParameter)).Clone() as DbParameter;
        }

        #endregion
    }
}
