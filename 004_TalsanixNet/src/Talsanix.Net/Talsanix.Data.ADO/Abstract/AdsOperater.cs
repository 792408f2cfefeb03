using System.Data;
using System.Data.Common;
using Common.Logging;
using Talsanix.Data.ADO.Interface;
using System;
using System.Collections.Generic;
using Talsanix.Data.ADO.Delegate;
using Talsanix.Data.ADO.Util;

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
				if (marsDict.ContainsKey(ConnectionString))
					return marsDict[ConnectionString];
				var d = ConfigUtil.ToConDict(ConnectionString);
				if (d != null && d.ContainsKey("multipleactiveresultsets") && d["multipleactiveresultsets"] == "true")
					marsDict[ConnectionString] = true;
				else
					marsDict[ConnectionString] = false;
				return marsDict[ConnectionString];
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
			if (string.IsNullOrEmpty(connectionstring))
			{
				constr = ConfigUtil.ConnectionString;
				providerName = (ConfigUtil.providerName ?? "").ToLower();
			}
			key = constr.ToLower().Replace(" ", "").Replace("=", "").Replace(";", "");
			if (adoDict.ContainsKey(key))
			{
				return adoDict[key];
			}
			IAdoFactory af = null;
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
			Ado = CreateAdo(connectstring, providerName);
		}

		#endregion

		#region 抽象方法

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
			Con = null;
			List<DbConnection> dl = null;
			if (conDict.ContainsKey(ConnectionString))
			{
				dl = conDict[ConnectionString];
				foreach (DbConnection y in conDict[ConnectionString])
				{
					if (y != null && !y.State.Equals(ConnectionState.Executing) &&
					    !y.State.Equals(ConnectionState.Fetching) && !y.State.Equals(ConnectionState.Connecting))
					{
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
			Con = Ado.GetConnection();
			if (dl == null)
			{
				dl = new List<DbConnection>();
				conDict[ConnectionString] = dl;
			}
			dl.Add(Con);
			return Con;
		}

		/// <summary>
		/// Gets the connection.
		/// </summary>
		/// <returns>DbConnection.</returns>
		public virtual DbConnection GetConnection()
		{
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
				Cmd.CommandText = "SET PARSEONLY OFF";
				Cmd.ExecuteNonQuery();
				if (CloseCon) Dispose();
				else DisposeNoCon();
			}
		}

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
			if (Con != null && !MARS)
			{
				Con.Close();
				Con.Dispose();
				Con = null;
			}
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

		protected class CheckInfo
		{
			public CheckInfo()
			{
			}

			public bool Has { get; set; }

			public DateTime CheckTime { get; set; }
		}

		protected static IDictionary<int, CheckInfo> hasLogCache = new Dictionary<int, CheckInfo>();
		protected DbConnection Con;
		protected DbCommand Cmd;
		protected DbDataAdapter Adapter;

		#endregion
	}
}
