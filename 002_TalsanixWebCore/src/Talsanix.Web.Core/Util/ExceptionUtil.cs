/*
 * Turns an exception into a message string for display or for logs, first unwrapping the wrapper
 * exceptions that hide the real cause.
 */
using System;
using Talsanix.Web.Core.Entities;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 异常信息扩展
    /// </summary>
    public static class ExceptionUtil
    {
        /// <summary>
        /// 取异常的错误信息: 业务异常(CusException)与反射调用异常取其内部的原始异常信息
        /// </summary>
        /// <param name="ex">异常</param>
        /// <param name="detail">是否附带异常类型与堆栈(写日志用)</param>
        public static string GetErrMsg(this Exception ex, bool detail = false)
        {
            if (ex == null) return "";
            var real = ex;
            // For example, a TargetInvocationException wrapping a CusException that wraps a
            // database error yields the database error. The loop stops at the first exception with
            // no inner one.
            while ((real is CusException || real is System.Reflection.TargetInvocationException || real is AggregateException) && real.InnerException != null)
            {
                real = real.InnerException;
            }
            if (!detail) return real.Message;
            // Detail gives "type full name: message", then a line break and the stack trace of the
            // unwrapped exception.
            return string.Format("{0}: {1}\r\n{2}", real.GetType().FullName, real.Message, real.StackTrace);
        }
    }
}
