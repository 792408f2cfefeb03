/*
 * Callbacks: one consumes a data reader, one uses a connection and returns a result.
 */
using System.Data.Common;

namespace Talsanix.Data.ADO.Delegate
{
	public delegate void ExcuteDataReaderDelegate(DbDataReader reader);
	public delegate object ExcuteDelegate(DbConnection con); 
}
