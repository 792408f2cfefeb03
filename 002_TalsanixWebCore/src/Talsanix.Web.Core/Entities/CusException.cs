/*
 * Wraps a lower exception with a business message, plus flags for the catcher.
 */
using System;

namespace Talsanix.Web.Core.Entities
{
    /// <summary>
    /// 业务级别的异常: 包装原始异常向上传递
    /// </summary>
    [Serializable]
    public class CusException : Exception
    {
        public CusException(string msg, Exception inner) : base(msg, inner)
        {
        }

        /// <summary>是否继续执行</summary>
        public bool Continue { get; set; }

        /// <summary>是否还需记录日志</summary>
        public bool Log { get; set; } = true;
    }
}
