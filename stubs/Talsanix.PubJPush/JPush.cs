// 替身: Talsanix.PubJPush (本产品的极光推送客户端库, 没有可用的包). 自己写的小客户端:
// 按极光 REST API v3 组装推送内容, POST 到 appSettings "JPushApiUrl" (默认即极光的正式地址), Basic 认证 appKey:masterSecret.
// 运行和测试时把 JPushApiUrl 指向本机的替身服务.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Talsanix.PubJPush
{
    /// <summary>
    /// 推送内容 (极光 v3 push 的请求体)
    /// </summary>
    public class PushPayload
    {
        [JsonProperty("platform")]
        public object platform { get; set; }

        [JsonProperty("audience")]
        public object audience { get; set; }

        [JsonProperty("notification", NullValueHandling = NullValueHandling.Ignore)]
        public object notification { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public object message { get; set; }

        [JsonProperty("options", NullValueHandling = NullValueHandling.Ignore)]
        public object options { get; set; }
    }

    /// <summary>
    /// 推送结果
    /// </summary>
    public class PushResult
    {
        public int StatusCode { get; set; }
        public string Content { get; set; }
        public bool Success => StatusCode >= 200 && StatusCode < 300;
    }

    /// <summary>
    /// 推送内容的组装
    /// </summary>
    public static class JPushApi
    {
        /// <summary>
        /// 安卓自定义消息 (按别名推送)
        /// </summary>
        public static PushPayload PushObject_Android_Message(string msgContent, string alias, Dictionary<string, object> extras)
        {
            return new PushPayload
            {
                platform = "android",
                audience = new { alias = new[] { alias } },
                message = new { msg_content = msgContent, extras = extras }
            };
        }

        /// <summary>
        /// iOS 通知 (按别名推送, 带标题和内容)
        /// </summary>
        public static PushPayload PushObject_Ios_Alias_TitleWithContent(string title, string content, string alias, Dictionary<string, object> extras)
        {
            return new PushPayload
            {
                platform = "ios",
                audience = new { alias = new[] { alias } },
                notification = new { ios = new { alert = new { title = title, body = content }, sound = "default", extras = extras } },
                options = new { apns_production = true }
            };
        }
    }

    /// <summary>
    /// 极光推送客户端
    /// </summary>
    public class JPushClient
    {
        /// <summary>
        /// 极光推送地址, 可用 appSettings JPushApiUrl 改写
        /// </summary>
        public static string ApiUrl => ConfigurationManager.AppSettings["JPushApiUrl"] ?? "https://api.jpush.cn/v3/push";

        private readonly string appKey;
        private readonly string masterSecret;

        public JPushClient(string appKey, string masterSecret)
        {
            this.appKey = appKey;
            this.masterSecret = masterSecret;
        }

        public PushResult SendPush(PushPayload payload)
        {
            var request = (HttpWebRequest)WebRequest.Create(ApiUrl);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(appKey + ":" + masterSecret));
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var result = new PushResult { StatusCode = (int)response.StatusCode, Content = reader.ReadToEnd() };
                if (!result.Success)
                    throw new InvalidOperationException("极光推送失败(" + result.StatusCode + "): " + result.Content);
                return result;
            }
        }
    }
}
