/*
 * Talks to the JMessage IM REST service with Basic authentication built from the configured app
 * key and secret. GetWebIMInfo registers the user's IM account, accepting "already registered",
 * and returns the signed values a web client needs to initialise and log in. GetHisMessage fetches
 * one page of a user's message history. Both go through Send, which throws when the HTTP call
 * fails.
 */
using System;
using System.Collections;
using System.Text;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;

namespace Talsanix.Web.Core.BLL.IM
{
    /// <summary>
    /// 极光 JMessage IM 服务端接口 (REST, Basic 认证 jpappkey:jpsecret):
    /// Web 端 JIM.init/login 所需的签名与 IM 帐号, 用户的历史消息
    /// </summary>
    public class JMessageIM
    {
        /// <summary>
        /// IM 接口地址 (用户注册)
        /// </summary>
        private static string ApiUrl
        {
            // The trailing slash is trimmed so appending "/v1/users/" never produces a double
            // slash.
            get { return WebConfigUtil.Get("JMessageApiUrl", "https://api.im.jpush.cn").TrimEnd('/'); }
        }

        /// <summary>
        /// 消息记录接口地址 (历史消息)
        /// </summary>
        private static string ReportUrl
        {
            get { return WebConfigUtil.Get("JMessageReportUrl", "https://report.im.jpush.cn").TrimEnd('/'); }
        }

        /// <summary>
        /// Web IM 登录信息: JIM.init 的 appkey、random_str、timestamp、signature, 以及该用户的 IM 帐号 (没有时注册)
        /// </summary>
        public Hashtable GetWebIMInfo(string userId)
        {
            // Milliseconds since the Unix epoch. The same strings feed the signature and the
            // returned table, so the two always match.
            var timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString();
            var randomStr = Guid.NewGuid().ToString("N");
            // The field order in the signed string is fixed; changing it changes the MD5
            // signature.
            var signature = MD5Util.StringToMD5Hash(string.Format("appkey={0}&timestamp={1}&random_str={2}&key={3}", WebConfigUtil.JPAppKey, timestamp, randomStr, WebConfigUtil.JPSecret));
            // Derived only from userId and the secret, so every call yields the same password for
            // a user, both for registration and for login.
            var password = MD5Util.StringToMD5Hash(userId + WebConfigUtil.JPSecret);

            //注册IM用户, 已注册 (899001) 不算失败
            var result = Send(ApiUrl + "/v1/users/", "POST", new[] { new Hashtable { { "username", userId }, { "password", password } } });
            // The service answers with an array holding one result per user sent. An element
            // without "error" counts as success; code 899001 is also accepted. Anything else,
            // including an unparsable answer, throws.
            var users = JSON.Decode(result) as ArrayList;
            var user = users != null && users.Count > 0 ? users[0] as Hashtable : null;
            var error = user == null ? null : user["error"] as Hashtable;
            if (user == null || (error != null && error["code"].ToInt32() != 899001))
            {
                throw new InvalidOperationException("IM用户注册失败:" + (error == null ? result : error["message"]));
            }

            return new Hashtable
            {
                { "appkey", WebConfigUtil.JPAppKey },
                { "random_str", randomStr },
                { "timestamp", timestamp },
                { "signature", signature },
                { "username", userId },
                { "password", password }
            };
        }

        /// <summary>
        /// 用户的历史消息: 有 cursor 时取下一页, 否则按时间段 (yyyy-MM-dd HH:mm:ss) 查询
        /// </summary>
        /// <returns>data: 消息列表, tot: 总条数, other: 下一页的 cursor (没有下一页时为空)</returns>
        public BaseResponse GetHisMessage(string userCode, string begin, string end, string cursor)
        {
            // userCode is escaped into the URL path; null becomes an empty segment.
            var url = string.Format("{0}/v2/users/{1}/messages", ReportUrl, Uri.EscapeDataString(userCode ?? ""));
            // A cursor alone fetches the next page. Otherwise up to 500 messages between begin and
            // end are requested.
            var query = string.IsNullOrEmpty(cursor)
                ? string.Format("count=500&begin_time={0}&end_time={1}", Uri.EscapeDataString(begin ?? ""), Uri.EscapeDataString(end ?? ""))
                : "cursor=" + Uri.EscapeDataString(cursor);
            var result = JSON.Decode(Send(url, "GET", query)) as Hashtable;
            // An error object in the answer becomes a failed response carrying the service's
            // message; an unparsable answer uses the generic load-failed text.
            if (result == null || result.ContainsKey("error"))
            {
                var error = result == null ? null : result["error"] as Hashtable;
                return new BaseResponse(false, error == null ? LanguageUtil.LoadFailed : error["message"] as string);
            }
            // A missing "cursor" key yields null in other, which marks the last page.
            return new BaseResponse(true, "")
            {
                data = result["messages"],
                tot = result["total"].ToInt32(),
                other = result["cursor"]
            };
        }

        private static string Send(string url, string method, object data)
        {
            // The Authorization value is rebuilt on each call from the current configuration.
            var auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(WebConfigUtil.JPAppKey + ":" + WebConfigUtil.JPSecret));
            var pms = new RequestParams(url)
            {
                Method = method,
                DataType = SendDataType.Json,
                SendData = data,
                BeforeSend = req => req.Headers["Authorization"] = auth
            };
            var result = WebUtil.Send(pms);
            // Success is set on pms by WebUtil.Send. A failure throws with the response text, so
            // callers get an exception, not a BaseResponse.
            if (!pms.Success)
            {
                throw new InvalidOperationException("IM服务请求失败:" + result);
            }
            return result;
        }
    }
}
