using System;
using System.Data;
using System.Data.Common;

namespace Talsanix.Data.ADO.Interface
{
	using Talsanix.Data.ADO.Delegate;
	/// <summary>
	/// The Operations interface.
	/// </summary>
	public interface IOperations
	{
		/// <summary>
		/// Sets the paramter.
		/// </summary>
		/// <param name="cmdType">Type of the command.</param>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pma">The pma.</param>
		void SetParamter(CommandType cmdType, string cmdText, DbParameter[] pma);

		/// <summary>
		/// Builds the count SQL.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="aggSql">The agg SQL.</param>
		/// <returns>System.String.</returns>
		string BuildCountSql(string cmdText, string aggSql = "count(1) tot");

		/// <summary>
		/// Executes the specified ext.
		/// </summary>
		/// <param name="ext">The ext.</param>
		/// <returns>System.Object.</returns>
		object Execute(ExcuteDelegate ext);



		/// <summary>
		/// Executes the non query.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>System.Int32.</returns>
		int ExecuteNonQuery(string cmdText, bool isCloseCon = true);
		/// <summary>
		/// A call with only the command text binds to the bool overload above, not here. C# prefers
		/// a method applicable in normal form over one that matches only by expanding params.
		/// </summary>
		int ExecuteNonQuery(string cmdText, params DbParameter[] pma);
		/// <summary>
		/// Executes the non query.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>System.Int32.</returns>
		int ExecuteNonQuery(string cmdText, DbParameter[] pma, bool isCloseCon);
		/// <summary>
		/// Executes the non query.
		/// </summary>
		/// <param name="ext">The ext.</param>
		/// <returns>System.Int32.</returns>
		int ExecuteNonQuery(ExcuteDelegate ext); 
		/// <summary>
		/// Executes the non query.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="cmdType">Type of the command.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>System.Int32.</returns>
		int ExecuteNonQuery(string cmdText, CommandType cmdType, DbParameter[] pma, bool isCloseCon = true);

		/// <summary>
		/// Executes the scalar.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>System.Object.</returns>
		object ExecuteScalar(string cmdText, bool isCloseCon = true);
		/// <summary>
		/// As with ExecuteNonQuery, ExecuteScalar(sql) alone resolves to the bool overload. Passing
		/// one or more parameters, or an array, lands here.
		/// </summary>
		object ExecuteScalar(string cmdText, params DbParameter[] pms);
		/// <summary>
		/// Executes the scalar.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>System.Object.</returns>
		object ExecuteScalar(string cmdText, DbParameter[] pma, bool isCloseCon);
		/// <summary>
		/// Executes the scalar.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="cmdType">Type of the command.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>System.Object.</returns>
		object ExecuteScalar(string cmdText, CommandType cmdType, DbParameter[] pma, bool isCloseCon = true);

		/// <summary>
		/// Executes the data reader.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="exc">The exc.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		void ExecuteDataReader(string cmdText, ExcuteDataReaderDelegate exc, bool isCloseCon = true);
		/// <summary>
		/// Executes the data reader.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="exc">The exc.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		void ExecuteDataReader(string cmdText, DbParameter[] pma, ExcuteDataReaderDelegate exc, bool isCloseCon = true);
		/// <summary>
		/// Executes the data reader.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="cmdType">Type of the command.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="exc">The exc.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		void ExecuteDataReader(string cmdText, CommandType cmdType, DbParameter[] pma, ExcuteDataReaderDelegate exc, bool isCloseCon = true);

		/// <summary>
		/// Executes the data table.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>DataTable.</returns>
		DataTable ExecuteDataTable(string cmdText, bool isCloseCon = true);
		/// <summary>
		/// start and count select a window of rows. No total comes back; use the overload with tot
		/// when the full row count is needed.
		/// </summary>
		DataTable ExecuteDataTable(string cmdText, int start, int count, bool isCloseCon = true);
		/// <summary>
		/// tot is an out value, so every implementation must assign it before returning, even when
		/// the window is empty.
		/// </summary>
		DataTable ExecuteDataTable(string cmdText, int start, int count, out int tot, bool isCloseCon = true);
		/// <summary>
		/// Executes the data table.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pms">The PMS.</param>
		/// <returns>DataTable.</returns>
		DataTable ExecuteDataTable(string cmdText, params DbParameter[] pms);
		/// <summary>
		/// Executes the data table.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>DataTable.</returns>
		DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, bool isCloseCon);
		/// <summary>
		/// Same window as the text-only paging overloads, with parameters bound to cmdText.
		/// </summary>
		DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, int start, int count, bool isCloseCon = true);
		/// <summary>
		/// Parameterised paging that also reports the total through tot. isCloseCon keeps its
		/// default, so it can be left off.
		/// </summary>
		DataTable ExecuteDataTable(string cmdText, DbParameter[] pma, int start, int count, out int tot, bool isCloseCon = true);
		/// <summary>
		/// Executes the data table.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="cmdType">Type of the command.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>DataTable.</returns>
		DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, bool isCloseCon = true);
		/// <summary>
		/// This is the most general paging form. cmdType lets the window apply to a stored
		/// procedure as well as text.
		/// </summary>
		DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, bool isCloseCon = true);
		/// <summary>
		/// This is the most general paging form with a total. tot is always assigned because it is
		/// an out parameter.
		/// </summary>
		DataTable ExecuteDataTable(string cmdText, CommandType cmdType, DbParameter[] pma, int start, int count, out int tot, bool isCloseCon = true);

		/// <summary>
		/// Executes the data set.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>DataSet.</returns>
		DataSet ExecuteDataSet(string cmdText, bool isCloseCon = true);
		/// <summary>
		/// Executes the data set.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pms">The PMS.</param>
		/// <returns>DataSet.</returns>
		DataSet ExecuteDataSet(string cmdText, params DbParameter[] pms);
		/// <summary>
		/// Executes the data set.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>DataSet.</returns>
		DataSet ExecuteDataSet(string cmdText, DbParameter[] pma, bool isCloseCon);
		/// <summary>
		/// Executes the data set.
		/// </summary>
		/// <param name="cmdText">The command text.</param>
		/// <param name="cmdType">Type of the command.</param>
		/// <param name="pma">The pma.</param>
		/// <param name="tabName">Name of the tab.</param>
		/// <param name="isCloseCon">if set to <c>true</c> [is close con].</param>
		/// <returns>DataSet.</returns>
		DataSet ExecuteDataSet(string cmdText, CommandType cmdType, DbParameter[] pma, string tabName, bool isCloseCon = true);
		/// <summary>
		/// 获取存储过程参数
		/// </summary>
		/// <param name="storename">存储过程名</param>
		/// <returns></returns>
		DbParameter[] GetStoreParams(string storename);

		#region validate
		/// <summary>
		/// Returns a bool for whether cmdText is accepted. It does not report why a command is
		/// rejected.
		/// </summary>
		bool ValidateCmd(string cmdText);
		/// <summary>
		/// Only a true or false comes back. Use the overload below to see the cause of a failed
		/// test.
		/// </summary>
		bool ConnectionTest();
		/// <summary>
		/// Hands the caller an Exception through ex in addition to the bool result.
		/// </summary>
		bool ConnectionTest(out Exception ex);
		#endregion
	}
}
