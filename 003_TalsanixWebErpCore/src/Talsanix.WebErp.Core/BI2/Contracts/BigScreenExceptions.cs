/*
 * Defines the exception family for the big-screen service. Each exception carries a message, and
 * some carry an optional error code on the shared base.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    // 大屏服务异常：Code 为可选的错误码（如 DUPLICATE_NAME、EXTERNAL_ORIGIN_DENIED）。
    public abstract class BigScreenServiceException : Exception
    {
        /// <summary>
        /// The constructor is protected, so only the derived types below can set Code.
        /// </summary>
        protected BigScreenServiceException(string code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Code is null for the validation, not-found and rate-limit exceptions, and for forbidden
        /// exceptions built from a message alone.
        /// </summary>
        public string Code { get; private set; }
    }

    public sealed class BigScreenValidationException : BigScreenServiceException
    {
        public BigScreenValidationException(string message) : base(null, message) { }
    }

    public sealed class BigScreenNotFoundException : BigScreenServiceException
    {
        public BigScreenNotFoundException(string message) : base(null, message) { }
    }

    public sealed class BigScreenForbiddenException : BigScreenServiceException
    {
        public BigScreenForbiddenException(string message) : base(null, message) { }
        public BigScreenForbiddenException(string code, string message) : base(code, message) { }
    }

    public sealed class BigScreenConflictException : BigScreenServiceException
    {
        /// <summary>
        /// Conflict is the one type whose only constructor requires a code.
        /// </summary>
        public BigScreenConflictException(string code, string message) : base(code, message) { }
    }

    public sealed class BigScreenRateLimitException : BigScreenServiceException
    {
        public BigScreenRateLimitException(string message) : base(null, message) { }
    }
}
