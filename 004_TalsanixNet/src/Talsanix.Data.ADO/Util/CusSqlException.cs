/*
 * Exception type that the SQL danger check throws when it blocks a statement; it only passes
 * message and inner exception to Exception.
 */
using System;

namespace Talsanix.Data.ADO.Util
{
    /// <summary>
    /// 自定义数据库异常
    /// </summary>
    public class CusSqlException : Exception
    {
        public CusSqlException()
        {
        }


        public CusSqlException(string message) : base(message)
        {
        }


        public CusSqlException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
