/*
 * Abstract base for database operators. It picks a provider handler (IAdoFactory) from a provider
 * name and holds one connection, command and adapter per instance. It also builds simple table
 * queries on top of execute methods that derived classes implement. Handlers, MARS flags, pooled
 * connections, column definitions and log-table flags live in static dictionaries keyed by the
 * connection string, so all instances with the same string share them. A call runs GetConnection,
 * then GetCommand, then an Execute overload, and ends with Dispose or DisposeNoCon. Those release
 * the command and adapter and, without MARS, the connection.
 */
using System.Data;
using System.Data.Common;
using Common.Logging;
using Talsanix.Data.ADO.Interface;
using System;
using System.Collections.Generic;
using Talsanix.Data.ADO.Delegate;
using Talsanix.Data.ADO.Util;
using Talsanix.Data.ADO.Operate;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Talsanix.Data.ADO.Abstract
{
	/// <summary>
	/// 数据库操作基类
	/// </summary>
	public abstract class AdsOperater : IOperations, IAdoFactory, IDisposable
	{
		#region 属性

		/// <summary>
		/// The log.
		/// </summary>
		private static ILog _log;

		/// <summary>
		/// 获取或设置 Log.
		/// </summary>
		protected ILog Log
		{
			// The logger is created on first use and kept in a static field, so every instance
			// shares one logger.
			get { return _log ?? (_log = LogManager.GetLogger(typeof (AdsOperater))); }
		}

		/// <summary>
		/// The ado.
		/// </summary>
		private IAdoFactory _ado;

		/// <summary>
		/// 获取或设置 Ado.
		/// </summary>
		protected IAdoFactory Ado
		{
			// When the constructor set no handler, one is resolved from the configured connection
			// string and provider. Because GetExistAdo caches by connection string, instances with
			// the same string get the same handler object.
			get { return _ado ?? (_ado = CreateAdo(null, null)); }
			set { _ado = value; }
		}

		///<summary>
		///  MARS:SqlName 特有属性,给与EF支持
		///</summary>
		public bool MARS
		{
			get
			{
				// marsDict is static, so the lock keeps concurrent readers from writing to it at
				// the same time. The flag is computed once per connection string and then served
				// from the dictionary.
				lock (marsDict)
				{
				if (marsDict.ContainsKey(ConnectionString))
					return marsDict[ConnectionString];
				var d = ConfigUtil.ToConDict(ConnectionString);
				// MARS is on only when the parsed dictionary has the key multipleactiveresultsets
				// and its value equals the string "true" ordinally. A null dictionary, a missing
				// key or any other value all give false.
				if (d != null && d.ContainsKey("multipleactiveresultsets") && d["multipleactiveresultsets"] == "true")
					marsDict[ConnectionString] = true;
				else
					marsDict[ConnectionString] = false;
				return marsDict[ConnectionString];
				}
			}
		}

		/// <summary>
		/// The mars dict.
		/// </summary>
		private static Dictionary<string, bool> marsDict = new Dictionary<string, bool>();

		/// <summary>
		/// 获取 connection string.
		/// </summary>
		public string ConnectionString
		{
			// Reading this forces Ado to be resolved. The string is the key for marsDict, conDict
			// and columnDetailCache, and through its hash code for hasLogCache.
			get { return Ado == null ? "" : Ado.ConnectionString; }
		}

		///<summary>
		/// 是否本机
		///</summary>
		public bool IsLocal
		{
			get
			{
				Dictionary<string, string> d = ConfigUtil.ToConDict(ConnectionString);
				return true;
			}
		}

		/// <summary>
		/// The ado dict.
		/// </summary>
		private static Dictionary<string, IAdoFactory> adoDict = new Dictionary<string, IAdoFactory>();

		/// <summary>
		/// 通过dictionary 获取已经存在的IAdoFactory
		/// </summary>
		/// <param name="connectionstring"></param>
		/// <returns></returns>
		public static Talsanix.Data.ADO.Interface.IAdoFactory GetExistAdo(string connectionstring, string providerName)
		{
			var constr = connectionstring;
			var key = constr;
			// With no connection string passed, both the string and the provider come from
			// ConfigUtil, and any providerName argument is replaced.
			if (string.IsNullOrEmpty(connectionstring))
			{
				constr = ConfigUtil.ConnectionString;
				providerName = (ConfigUtil.providerName ?? "").ToLower();
			}
			// The key is the string lowercased with spaces, '=' and ';' removed. For example,
			// "Data Source=.;Initial Catalog=Db" becomes "datasource.initialcatalogdb". The
			// provider is not part of the key, so a later call with the same string but another
			// provider gets the handler created first.
			key = constr.ToLower().Replace(" ", "").Replace("=", "").Replace(";", "");
			lock (adoDict)//多个请求同时创建时, Dictionary 不能并发写
			{
			if (adoDict.ContainsKey(key))
			{
				return adoDict[key];
			}
			IAdoFactory af = null;
			// Provider names match case-insensitively. Null, empty or unrecognized names fall
			// through to SqlHandler, and both Oracle names share one handler type.
			switch ((providerName ?? "").ToLower())
			{
				case "system.data.oledb":
					af = new DbHandlers.OleDbHandler(constr);
					break;
				case "oracle.dataaccess.client":
				case "system.data.oracleclient":
					af = new DbHandlers.OracleHandler(constr);
					break;
				case "system.data.odbc":
					af = new DbHandlers.OdbcHandler(constr);
					break;
				case "system.data.sqlite":
					af = new DbHandlers.SQLiteHandler(constr);
					break;
				default:
					af = new DbHandlers.SqlHandler(constr);
					break;
			}
			adoDict.Add(key, af);
			return af;
			}
		}

		/// <summary>
		/// Creates the ado.
		/// </summary>
		/// <param name="connectionstring">The connectionstring.</param>
		/// <param name="providerName">The provider name.</param>
		/// <returns>IAdoFactory.</returns>
		private static IAdoFactory CreateAdo(string connectionstring, string providerName)
		{
			return GetExistAdo(connectionstring, providerName);
		}

		#endregion

		#region constructors

		/// <summary>
		/// 运行完成后是否关闭连接
		/// </summary>
		public bool CloseCon = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="AdsOperater" /> class.
		/// </summary>
		protected AdsOperater()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AdsOperater" /> class.
		/// </summary>
		/// <param name="connectstring">The connectstring.</param>
		/// <param name="providerName">The provider name.</param>
		protected AdsOperater(string connectstring, string providerName)
		{
			// The handler comes from the shared cache. The parameterless constructor leaves Ado
			// unset, so it is resolved from configuration on first access.
			Ado = CreateAdo(connectstring, providerName);
		}

		#endregion

		#region 抽象方法

		/// <summary>
		/// Execution is left to derived classes. The query helpers below rely on the
		/// ExecuteDataTable(string, params DbParameter[]), ExecuteScalar and ExecuteDataSet
		/// overloads declared here.
		/// </summary>
		public abstract void SetParamter(CommandType cmdType, string cmdText, DbParameter[] pma);

		public abstract string BuildCountSql(string cmdText, string aggSql = "count(1) tot");

		public abstract object Execute(ExcuteDelegate ext);

		public abstract int ExecuteNonQuery(string cmdText, bool isCloseCon = true);

		public abstract int ExecuteNonQuery(ExcuteDelegate ext);

		public abstract int ExecuteNonQuery(string cmdText, params DbParameter[] pms);

		public abstract int ExecuteNonQuery(string cmdText, DbParameter[] pma, bool isCloseCon);

		public abstract int ExecuteNonQuery(string cmdText, CommandType cmdType, DbParameter[] pma, bool isCloseCon = true);

		public abstract object ExecuteScalar(string cmdText, bool isCloseCon = true);

		public abstract object ExecuteScalar(string cmdText, params DbParameter[] pms);

		public abstract object ExecuteScalar(string cmdText, DbParameter[] pma, bool isCloseCon);

		public abstract object ExecuteScalar(string cmdText, CommandType cmdType, DbParameter[] pma, bool isCloseCon = true);

		public abstract void ExecuteDataReader(string cmdText, ExcuteDataReaderDelegate exc, bool isCloseCon = true);

		public abstract void ExecuteDataReader(string cmdText, DbParameter[] pma, ExcuteDataReaderDelegate exc, bool isCloseCon = true);

		public abstract void ExecuteDataReader(string cmdText, CommandType cmdType, DbParameter[] pma, ExcuteDataReaderDelegate exc, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, int start, int count, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, int start, int count, out int tot, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, params DbParameter[] pms);

		public abstract DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, bool isCloseCon);

		public abstract DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, int start, int count, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, int start, int count, out int tot, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, bool isCloseCon = true);

		public abstract DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, out int tot, bool isCloseCon = true);

		public abstract DataSet ExecuteDataSet(string cmdText, bool isCloseCon = true);

		public abstract DataSet ExecuteDataSet(string cmdText, params DbParameter[] pms);

		public abstract DataSet ExecuteDataSet(string cmdText, DbParameter[] pma, bool isCloseCon);

		public abstract DataSet ExecuteDataSet(string cmdText, CommandType cmdType, DbParameter[] pma, string tabName, bool isCloseCon = true);

		public abstract DbParameter[] GetStoreParams(string storename);

		#endregion

		#region 管理

		/// <summary>
		/// The con dict.
		/// </summary>
		private static Dictionary<string, List<DbConnection>> conDict = new Dictionary<string, List<DbConnection>>();

		/// <summary>
		/// Get existConnection.
		/// </summary>
		/// <returns>DbConnection.</returns>
		public virtual DbConnection GetExistConnection()
		{
			// Con is cleared first so that a stale instance connection is never returned when no
			// pooled one fits. The search and the creation both run under the conDict lock.
			Con = null;
			List<DbConnection> dl = null;
			lock (conDict)
			{
			if (conDict.ContainsKey(ConnectionString))
			{
				dl = conDict[ConnectionString];
				foreach (DbConnection y in conDict[ConnectionString])
				{
					// A connection counts as free when it is not executing, fetching or
					// connecting, so both Open and Closed connections are handed out. The first
					// free one in list order wins.
					if (y != null && !y.State.Equals(ConnectionState.Executing) &&
					    !y.State.Equals(ConnectionState.Fetching) && !y.State.Equals(ConnectionState.Connecting))
					{
						// ADO.NET needs a broken connection closed before it can be opened again,
						// so it is closed here and then reused.
						if (y.State.Equals(ConnectionState.Broken))
						{
							y.Close();
						}
						Con = y;
						break;
					}
				}
			}
			if (Con != null) return Con;
			// When no connection is free, a new unopened one from the handler is added to this
			// connection string's list, and the list is created on first use.
			Con = Ado.GetConnection();
			if (dl == null)
			{
				dl = new List<DbConnection>();
				conDict[ConnectionString] = dl;
			}
			dl.Add(Con);
			return Con;
			}
		}

		/// <summary>
		/// Gets the connection.
		/// </summary>
		/// <returns>DbConnection.</returns>
		public virtual DbConnection GetConnection()
		{
			// With MARS the connection comes from the shared pool. Otherwise each instance keeps
			// its own Con, created once and reused until Dispose clears it.
			if (MARS)
			{
				return GetExistConnection();
			}
			return Con ?? (Con = Ado.GetConnection());
		}

		/// <summary>
		/// Gets the command.
		/// </summary>
		/// <param name="tcon">The tcon.</param>
		/// <param name="queryString">The query string.</param>
		/// <returns>DbCommand.</returns>
		public virtual DbCommand GetCommand(DbConnection tcon, string queryString)
		{
			// An existing Cmd is returned as is, so tcon and queryString apply only when a new
			// command is built. Callers that reuse Cmd set CommandText themselves, as ValidateCmd
			// does. The ConfigUtil timeout is reapplied on every call.
			Cmd =Cmd??Ado.GetCommand(tcon ?? (tcon = GetConnection()), queryString);
			Cmd.CommandTimeout = ConfigUtil.TimeOut;
			return Cmd;
		}

		/// <summary>
		/// Gets the adapter.
		/// </summary>
		/// <param name="tcmd">The tcmd.</param>
		/// <returns>DbDataAdapter.</returns>
		public virtual DbDataAdapter GetAdapter(DbCommand tcmd)
		{
            // The adapter wraps this.Cmd, which is tcmd only when no command was held yet. The
            // earlier Adapter reference is replaced.
            if (this.Cmd == null) this.Cmd = tcmd;
			Adapter = Ado.GetAdapter(Cmd);
			return Adapter;
		}

		/// <summary>
		/// Gets the parameter.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="val">The val.</param>
		/// <returns>DbParameter.</returns>
		public virtual DbParameter GetParameter(string key, object val)
		{
			// Without an explicit type the parameter is sent as DbType.String.
			return Ado.GetParameter(key, val, DbType.String);
		}

		/// <summary>
		/// Gets the parameter.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="val">The val.</param>
		/// <param name="dbtype">The dbtype.</param>
		/// <returns>DbParameter.</returns>
		public virtual DbParameter GetParameter(string key, object val, DbType dbtype)
		{
			return Ado.GetParameter(key, val, dbtype);
		}

		/// <summary>
		/// Gets the parameter.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="val">The val.</param>
		/// <param name="dbtype">The dbtype.</param>
		/// <param name="size">The size.</param>
		/// <returns>DbParameter.</returns>
		public virtual DbParameter GetParameter(string key, object val, DbType dbtype, int size)
		{
			return Ado.GetParameter(key, val, dbtype, size);
		}

		/// <summary>
		/// Gets the parameter.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="val">The val.</param>
		/// <param name="dbtype">The dbtype.</param>
		/// <param name="size">The size.</param>
		/// <param name="direction">The direction.</param>
		/// <returns>DbParameter.</returns>
		public virtual DbParameter GetParameter(string key, object val, DbType dbtype, int size, ParameterDirection direction)
		{
			return Ado.GetParameter(key, val, dbtype, size, direction);
		}

		/// <summary>
		/// Derives the parameters.
		/// </summary>
		/// <param name="tcmd">The tcmd.</param>
		public virtual void DeriveParameters(DbCommand tcmd)
		{
			Ado.DeriveParameters(tcmd);
		}

		/// <summary>
		/// Clone the parameter.
		/// </summary>
		/// <param name="pm">The pm.</param>
		/// <returns>DbParameter.</returns>
		public virtual DbParameter CloneParameter(DbParameter pm)
		{
			return Ado.CloneParameter(pm);
		}

		/// <summary>
		/// The has log tab.
		/// </summary>
		public bool HasLogTab
		{
			get
			{
				// The lookup uses the hash code of the connection string. A string with no entry
				// reports false.
				var contr = ConnectionString.GetHashCode();
				if (hasLogCache.ContainsKey(contr))
				{
					return hasLogCache[contr].Has;
				}
				return false;
			}
		}

		public bool ValidateCmd(string cmdText)
		{
			GetConnection();
			GetCommand(Con, cmdText);
			// This relies on SQL Server's SET PARSEONLY. While it is on, the server parses a batch
			// without compiling or executing it, so a syntax error surfaces as an exception and
			// the method returns false.
			Cmd.CommandText = "SET PARSEONLY ON";
			Cmd.ExecuteNonQuery();

			try
			{
				Cmd.CommandText = cmdText;
				Cmd.ExecuteNonQuery();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				// PARSEONLY stays in effect for the session, so it is switched off before the
				// connection is released or kept. CloseCon decides whether Con is closed or left
				// for the next call.
				Cmd.CommandText = "SET PARSEONLY OFF";
				Cmd.ExecuteNonQuery();
				if (CloseCon) Dispose();
				else DisposeNoCon();
			}
		}

		/// <summary>
		/// Returns true only if Open succeeds, and any exception is handed back in ex. The finally
		/// Dispose closes the connection again unless MARS keeps it pooled.
		/// </summary>
		public virtual bool ConnectionTest(out Exception ex)
		{
			ex = null;
			try
			{
				GetConnection();
				Con.Open();
				return true;
			}
			catch (Exception e)
			{
				ex = e;
				return false;
			}
			finally
			{
				Dispose();
			}
		}

		public virtual bool ConnectionTest()
		{
			Exception o;
			return ConnectionTest(out o);
		}

		public void Dispose()
		{
			// With MARS the connection belongs to the shared conDict pool and stays open for other
			// instances. Only the command and adapter are released.
			if (Con != null && !MARS)
			{
				Con.Close();
				Con.Dispose();
				Con = null;
			}
			if (Cmd != null)
			{
				// Parameters are detached before disposal because an ADO.NET parameter can sit in
				// only one collection. This lets the same DbParameter objects be passed to a later
				// command.
				Cmd.Parameters.Clear();
				Cmd.Dispose();
				Cmd = null;
			}
			if (Adapter != null)
			{
				Adapter.Dispose();
				Adapter = null;
			}
		}

		/// <summary>
		/// Releases the command and adapter but keeps Con, so the next GetConnection returns the
		/// same connection.
		/// </summary>
		public void DisposeNoCon()
		{
			if (Cmd != null)
			{
				Cmd.Parameters.Clear();
				Cmd.Dispose();
				Cmd = null;
			}
			if (Adapter != null)
			{
				Adapter.Dispose();
				Adapter = null;
			}
		}

		#region 按表名/条件查询

		/// <summary>
		/// 当前连接的数据库类型
		/// </summary>
		public virtual DatabaseType DataBase
		{
			get
			{
				// The database kind follows from the handler's type, and SqlHandler or any other
				// handler counts as SqlServer. QuoteName, ParamMarker and ParamName branch on this
				// value.
				var ado = Ado;
				if (ado is DbHandlers.OracleHandler) return DatabaseType.Oracle;
				if (ado is DbHandlers.SQLiteHandler) return DatabaseType.SQLite;
				if (ado is DbHandlers.OdbcHandler) return DatabaseType.Odbc;
				if (ado is DbHandlers.OleDbHandler) return DatabaseType.OleDb;
				return DatabaseType.SqlServer;
			}
		}

		/// <summary>
		/// 数据库类型(同 DataBase, 用于取 SQL 参数前缀)
		/// </summary>
		public DatabaseType dbType
		{
			get { return DataBase; }
		}

		/// <summary>
		/// 上一次按表名查询的表名 (GetList 不给表名时沿用)
		/// </summary>
		private string lastTabName;

		/// <summary>
		/// 执行 SQL/存储过程返回 DataSet (不指定表名)
		/// </summary>
		public virtual DataSet ExecuteDataSet(string cmdText, CommandType cmdType, DbParameter[] pma)
		{
			return ExecuteDataSet(cmdText, cmdType, pma, null, true);
		}

		/// <summary>
		/// 执行 SQL 返回 DataTable
		/// </summary>
		public virtual DataTable GetDataTable(string cmdText, bool isCloseCon = true)
		{
			return ExecuteDataTable(cmdText, isCloseCon);
		}

		/// <summary>
		/// 执行带参数的 SQL 返回 DataTable
		/// </summary>
		public virtual DataTable GetDataTable(string cmdText, params DbParameter[] pms)
		{
			return ExecuteDataTable(cmdText, pms);
		}

		/// <summary>
		/// 按表(视图)名和条件查询, 或执行带 :字段/@字段 参数的 SQL
		/// </summary>
		/// <param name="tabNameOrSql">表名/视图名, 或 SQL 语句</param>
		/// <param name="criterias">字段 = 值 条件</param>
		public virtual DataTable GetDataTable(string tabNameOrSql, params Criteria[] criterias)
		{
			var text = (tabNameOrSql ?? "").Trim();
			// Text with whitespace or a leading '(' is run as SQL, for example "select * from
			// Users where id=@id". A bare name such as "Users" or "dbo.Users" is queried as a
			// table.
			if (IsSqlText(text))
			{
				var pms = new List<DbParameter>();
				foreach (var c in criterias ?? new Criteria[0])
				{
					// Each criterion's ':Field' or '@Field' placeholder (case-insensitive, whole
					// word) is rewritten to the provider marker. On Oracle, "where id=@Id" with
					// field Id becomes "where id=:Id". On ODBC and OleDb every placeholder becomes
					// a positional '?', so criteria must follow the order of their placeholders.
					text = Regex.Replace(text, "[:@]" + Regex.Escape(c.Field) + @"\b", ParamMarker(c.Field), RegexOptions.IgnoreCase);
					// A null value is sent as DBNull typed String.
					pms.Add(GetParameter(ParamName(c.Field), c.Value ?? DBNull.Value, ParamDbType(c.Value)));
				}
				return ExecuteDataTable(text, pms.ToArray());
			}
			return QueryByCriteria("*", text, criterias);
		}

		/// <summary>
		/// 按表(视图)名和条件取列表
		/// </summary>
		public virtual DataTable GetList(string tabName, params Criteria[] criterias)
		{
			return QueryByCriteria("*", tabName, criterias);
		}

		/// <summary>
		/// 按上一次查询的表名和新的条件取列表
		/// </summary>
		public virtual DataTable GetList(params Criteria[] criterias)
		{
			// lastTabName belongs to this instance and only QueryByCriteria sets it. SQL-mode
			// GetDataTable never updates it.
			if (string.IsNullOrEmpty(lastTabName))
				throw new InvalidOperationException("GetList 未指定表名, 且之前没有按表名查询过");
			return QueryByCriteria("*", lastTabName, criterias);
		}

		/// <summary>
		/// 按表(视图)名和条件取第一行, 无数据时返回 null
		/// </summary>
		public virtual DataRow GetDataRow(string tabName, params Criteria[] criterias)
		{
			var dt = QueryByCriteria("*", tabName, criterias);
			// All matching rows are fetched and only the first is returned; with no match the
			// result is null.
			return dt.Rows.Count > 0 ? dt.Rows[0] : null;
		}

		/// <summary>
		/// 按表(视图)名和条件计数
		/// </summary>
		public virtual int Count(string tabName, params Criteria[] criterias)
		{
			var dt = QueryByCriteria("count(1) tot", tabName, criterias);
			// The select list is "count(1) tot", so the count is the first cell, and an empty
			// result gives 0.
			return dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0][0]) : 0;
		}

		/// <summary>
		/// 取系统设置表 p_SystemTab 中的一项设置值 (列名), 无此设置时返回 null
		/// </summary>
		/// <param name="configName">设置名(列名)</param>
		public virtual object GetSingleConfig(string configName)
		{
			// QuoteName runs first and throws ArgumentException for a null or malformed name
			// before the name is spliced into the select below.
			var col = QuoteName(configName);
			// The check reads SQL Server's syscolumns for a column of p_SystemTab with this name,
			// passed as a parameter. A count of 0 means no such setting.
			var has = ExecuteScalar("select count(1) from syscolumns where id=object_id('p_SystemTab') and name=" + ParamMarker("configName"),
				GetParameter(ParamName("configName"), configName.Trim()));
			if (Convert.ToInt32(has) == 0) return null;
			// Only the first row is read. ExecuteScalar gives null for an empty table, and a
			// database NULL is also mapped to null.
			var val = ExecuteScalar("select top 1 " + col + " from p_SystemTab");
			return val == DBNull.Value ? null : val;
		}

		/// <summary>
		/// 列定义缓存 (批量保存时同一张表只查一次)
		/// </summary>
		private static Dictionary<string, DataTable> columnDetailCache = new Dictionary<string, DataTable>();

		/// <summary>
		/// 取表的列定义: name, xtype, length, isnullable, text(默认值定义), colid
		/// </summary>
		/// <param name="tabName">表名</param>
		/// <param name="batchIndex">批量保存序号; 大于 0 时沿用本批次已取得的列定义</param>
		public virtual DataTable GetColumnDetailsBySql(string tabName, int batchIndex = -1)
		{
			// The key is the connection string plus the trimmed, lowercased table name.
			var key = ConnectionString + "|" + (tabName ?? "").Trim().ToLower();
			lock (columnDetailCache)
			{
				// The cache is read only when batchIndex > 0. The first call of a batch (0 or the
				// default -1) always queries and refreshes the entry.
				if (batchIndex > 0 && columnDetailCache.ContainsKey(key))
					return columnDetailCache[key];
			}
			// The syscomments join on cdefault supplies the default-constraint text, or '' when
			// the column has none. Rows come back in column order.
			var dt = ExecuteDataTable(@"select col.name, col.xtype, col.length, col.isnullable, col.colid, isnull(com.text,'') text
from syscolumns col left join syscomments com on com.id=col.cdefault
where col.id=object_id(" + ParamMarker("tabName") + ") order by col.colid",
				GetParameter(ParamName("tabName"), (tabName ?? "").Trim()));
			// The lock is not held during the query, so two callers may both query and the later
			// DataTable replaces the earlier. Every cache hit shares that one instance.
			lock (columnDetailCache)
			{
				columnDetailCache[key] = dt;
			}
			return dt;
		}

		/// <summary>
		/// select {fields} from {tabName} where 字段=值 and ...
		/// </summary>
		private DataTable QueryByCriteria(string fields, string tabName, Criteria[] criterias)
		{
			var name = (tabName ?? "").Trim();
			// The table name passes through QuoteName, so an invalid name throws before any SQL is
			// sent.
			var sql = new StringBuilder("select " + fields + " from " + QuoteName(name));
			var pms = new List<DbParameter>();
			var i = 0;
			foreach (var c in criterias ?? new Criteria[0])
			{
				// Parameter names carry the criterion's position, so one field can appear twice,
				// as in Status_0 and Status_1. Because i is incremented here, i == 1 marks the
				// first criterion, which gets " where ".
				var pn = c.Field + "_" + i++;
				sql.Append(i == 1 ? " where " : " and ");
				// A null or DBNull value becomes "is null" with no parameter but still uses up a
				// position. For example, (Name="a", Dept=null) on SQL Server gives "select * from
				// [Users] where [Name]=@Name_0 and [Dept] is null" with one parameter.
				if (c.Value == null || c.Value == DBNull.Value)
				{
					sql.Append(QuoteName(c.Field) + " is null");
					continue;
				}
				sql.Append(QuoteName(c.Field) + "=" + ParamMarker(pn));
				pms.Add(GetParameter(ParamName(pn), c.Value, ParamDbType(c.Value)));
			}
			// The table name is recorded before executing, so even a failing query changes what
			// GetList() uses.
			lastTabName = name;
			return ExecuteDataTable(sql.ToString(), pms.ToArray());
		}

		/// <summary>
		/// 是否 SQL 语句(而非表名)
		/// </summary>
		private static bool IsSqlText(string text)
		{
			return Regex.IsMatch(text, @"\s") || text.StartsWith("(");
		}

		/// <summary>
		/// 表名/列名加引号, 只允许字母数字下划线和点
		/// </summary>
		private string QuoteName(string name)
		{
			var n = (name ?? "").Trim();
			// Each dot-separated part must start with a letter, '_' or '#', then continue with
			// letters, digits, '_', '#' or '$'. '#tmp' and 'dbo.Orders' pass; 'Order Details' and
			// '[x]' throw.
			if (!Regex.IsMatch(n, @"^[A-Za-z_#][A-Za-z0-9_#$]*(\.[A-Za-z_#][A-Za-z0-9_#$]*)*$"))
				throw new ArgumentException("无效的表名或字段名: " + name);
			// Oracle names are returned unquoted. Other databases get each part bracketed, so
			// dbo.Orders becomes [dbo].[Orders].
			if (DataBase == DatabaseType.Oracle) return n;
			return string.Join(".", n.Split('.').Select(s => "[" + s + "]"));
		}

		/// <summary>
		/// SQL 中的参数写法
		/// </summary>
		private string ParamMarker(string name)
		{
			// This is how the parameter appears in SQL text: positional '?' for ODBC and OleDb,
			// ':name' for Oracle, and '@name' for SQL Server and SQLite.
			switch (DataBase)
			{
				case DatabaseType.Oracle:
					return ":" + name;
				case DatabaseType.Odbc:
				case DatabaseType.OleDb:
					return "?";
				default:
					return "@" + name;
			}
		}

		/// <summary>
		/// 参数对象的名称
		/// </summary>
		private string ParamName(string name)
		{
			// This is the name set on the parameter object. Oracle drops the prefix, so ':x' in
			// the text binds parameter 'x'. All others use '@x', a name that positional '?'
			// providers do not bind by.
			return DataBase == DatabaseType.Oracle ? name : "@" + name;
		}

		/// <summary>
		/// 按值的类型取参数类型
		/// </summary>
		private static DbType ParamDbType(object val)
		{
			// short and byte map to Int32 and float maps to Double. Anything else, including null,
			// Guid or string, is sent as String.
			if (val is bool) return DbType.Boolean;
			if (val is int || val is short || val is byte) return DbType.Int32;
			if (val is long) return DbType.Int64;
			if (val is decimal) return DbType.Decimal;
			if (val is double || val is float) return DbType.Double;
			if (val is DateTime) return DbType.DateTime;
			return DbType.String;
		}

		#endregion

		protected class CheckInfo
		{
			public CheckInfo()
			{
			}

			public bool Has { get; set; }

			public DateTime CheckTime { get; set; }
		}

		/// <summary>
		/// Static, so shared by every instance, and keyed by the connection string's hash code.
		/// </summary>
		protected static IDictionary<int, CheckInfo> hasLogCache = new Dictionary<int, CheckInfo>();
		/// <summary>
		/// Each instance reuses its connection, command and adapter across calls through
		/// GetConnection, GetCommand and GetAdapter. Dispose or DisposeNoCon releases them, so one
		/// instance holds one command at a time.
		/// </summary>
		protected DbConnection Con;
		protected DbCommand Cmd;
		protected DbDataAdapter Adapter;

		#endregion
	}
}
