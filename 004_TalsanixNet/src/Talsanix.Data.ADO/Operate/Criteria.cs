using System;

namespace Talsanix.Data.ADO.Operate
{
	/// <summary>
	/// 数据库类型 (由连接的驱动决定)
	/// </summary>
	public enum DatabaseType
	{
		SqlServer,
		Oracle,
		SQLite,
		Odbc,
		OleDb,
		MySql
	}

	/// <summary>
	/// 查询条件: 字段 = 值, 供 AdsOperater.GetDataTable/GetList/GetDataRow/Count 按表(视图)名查询
	/// </summary>
	public class Criteria
	{
		public Criteria(string field, object value)
		{
			if (string.IsNullOrWhiteSpace(field))
				throw new ArgumentException("条件字段不能为空", "field");
			Field = field.Trim();
			Value = value;
		}

		/// <summary>
		/// 字段名
		/// </summary>
		public string Field { get; private set; }

		/// <summary>
		/// 字段值
		/// </summary>
		public object Value { get; private set; }
	}
}
