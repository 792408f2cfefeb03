/*
 * Checks the timestamp and sign request parameters against the configured VerifyKey.
 */
using System;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;

namespace Talsanix.Web.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 请求摘要验证: 配置了 appSettings VerifyKey 时, 请求须带 timestamp (Unix 秒) 与
    /// sign = MD5(timestamp + VerifyKey), 且 timestamp 与服务器时间相差不超过5分钟; 未配置时不验证
    /// </summary>
    public class VerifyImpl : BaseImpl, IVerify
    {
        public BaseResponse Verify()
        {
            var key = WebConfigUtil.Get("VerifyKey", "");
            if (string.IsNullOrEmpty(key)) return new BaseResponse(true, "");

            var timestamp = Request("timestamp", "");
            var sign = Request("sign", "");
            long ts;
            // A missing or non-numeric timestamp or an empty sign fails with invalid-parameter,
            // not no-authority.
            if (!long.TryParse(timestamp, out ts) || string.IsNullOrEmpty(sign))
                return new BaseResponse(false, LanguageUtil.InvalidParameter + ":timestamp,sign");

            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The window is 300 seconds in either direction. The hash is taken over the timestamp
            // string exactly as sent, so "0123" and "123" give different signs even though they
            // parse to the same number. The hex comparison ignores case.
            if (Math.Abs(now - ts) > 300 || !string.Equals(MD5Util.StringToMD5Hash(timestamp + key), sign, StringComparison.OrdinalIgnoreCase))
                return new BaseResponse(false, LanguageUtil.NoAuthory);
            return new BaseResponse(true, "");
        }
    }
}
