/*
 * Holds the settings and outcome of one outgoing HTTP request and turns its payload into the text
 * to send. DataType drives the derived defaults: Method, ContentType and Accept are computed from
 * it, and Method and ContentType are cached on first read, so DataType should be set before either
 * is read. SendData serializes the stored payload on each read through GetSendStr, which picks XML
 * or ToQueryStr, and ToQueryStr may pass dictionaries to BuildQuery with the current Method and
 * ContentType. Nothing in this class sets Result or Success; JResult and GetCusResult only read
 * Result back as JSON.
 */
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace Talsanix.Web.Core.Util
{
    public class RequestParams
    {
        private string _method;

        /// <summary>
        /// Url is fixed at construction. Authority, Host and the CookieInfo setter parse it with
        /// Uri, so for those it must be an absolute URI.
        /// </summary>
        public RequestParams(string url)
        {
            Url = url;
        }
        public String Url { get; private set; }
        /// <summary>
        /// Xml gives "Post" and every other DataType gives "GET". The first value is stored in
        /// _method, so changing DataType afterwards no longer changes it. BuildQuery lower-cases
        /// the method before comparing, so the mixed casing still matches "post".
        /// </summary>
        public string Method
        {
            get {
                if (string.IsNullOrEmpty(_method))
                {
                    switch (DataType)
                    {
                        case SendDataType.Xml:
                            _method = "Post";
                            break;
                        default:
                            _method = "GET";
                            break;
                    }
                }
                return _method;
            }
            set { _method = value; }
        }

        public int Timeout = 60000;
        public int ReadWriteTimeout = 60000;
        public int TimeOutCount = 0;
        public SendDataType DataType = SendDataType.Text;
        public SendDataType ResDataType = SendDataType.Text;

        public string UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:63.0) Gecko/20100101 Firefox/63.0";
        public bool AllowAutoRedirect = false;

        public CookieContainer Cookie;
        public bool KeepAlive = true;
        public bool Success;
        public string Result;

        /// <summary>
        /// The test uses DataType, not ResDataType. Result is parsed again on every read, and any
        /// parse error, including text that is a JSON array, yields null instead of an exception.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject JResult
        {
            get
            {
                if (!string.IsNullOrEmpty(Result) && (Result.StartsWith("{") || DataType == SendDataType.Json))
                {
                    try
                    {
                        return Newtonsoft.Json.Linq.JObject.Parse(Result);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Decodes only when DataType is Json and Result is non-empty; otherwise returns
        /// default(T), for example null for a class or 0 for int.
        /// </summary>
        public T GetCusResult<T>()
        {
            if (DataType == SendDataType.Json && !string.IsNullOrEmpty(Result))
            {
                return (T)JSON.Decode(Result, typeof(T));
            }
            return default(T);
        }

        /// <summary>
        /// Any payload other than byte[] or Stream, including null, is serialized again on every
        /// read, so two reads of a form payload end in different random numbers.
        /// </summary>
        public object SendData {
            get
            {
                if (this._sendData != null && (this._sendData is byte[] || this._sendData is Stream))
                {
                    return this._sendData;
                }
                return GetSendStr(this._sendData);
            } 
            set { _sendData = value;} }
        /// <summary>
        /// 构建请求字符串
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="encode"></param>
        /// <param name="method"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static string BuildQuery(IDictionary parameters, string encode, string method, string contentType)
        {
            if (parameters == null || parameters.Count == 0) { return ""; }
            var query = new List<string>();
            foreach (DictionaryEntry kv in parameters)
            {
                // 忽略参数名为空的参数
                string key = kv.Key?.ToString() ?? "";
                string val = kv.Value?.ToString() ?? "";
                if (!string.IsNullOrEmpty(key))
                {
                    // Values are URL-encoded only for GET, or for POST whose content type contains
                    // form-urlencoded. Keys are never encoded, and an encode other than "gb2312"
                    // or "utf8" leaves values raw. Example: {a: "x y"} with "utf8" and "get" gives
                    // "a=x+y" before the random token.
                    if (method.ToLower() == "get" || (
                        method.ToLower() == "post" && (contentType ?? "").ToLower().Contains("application/x-www-form-urlencoded")))
                    {
                        if (encode == "gb2312")
                        {
                            val = HttpUtility.UrlEncode(val, Encoding.GetEncoding("gb2312"));
                        }
                        else if (encode == "utf8")
                        {
                            val = HttpUtility.UrlEncode(val, Encoding.UTF8);
                        }
                    }
                    query.Add(string.Format("{0}={1}", key, val));
                }
            }
            // 之所以要添加随机数，是为了防止部分get请求从缓存中获取结果
            if (method.ToLower() == "get")
            {
                // The token has no key and is three digits, because the upper bound of Next is
                // exclusive, so {a:1, b:2} gives something like "a=1&b=2&457".
                query.Add(new Random().Next(100, 1000).ToString() ?? "");
            }
            return string.Join("&", query);
        }

        private string GetSendStr(object sendData)
        {
            switch (DataType)
            {
                // Every DataType other than Xml, Json included, goes through ToQueryStr.
                case SendDataType.Xml:
                    return XmlUtil.XmlSerialize(sendData, Encoding.UTF8);
                default:
                    return ToQueryStr(sendData);
            }
        }

        private string ToQueryStr(object sendData)
        {
            if (sendData != null)
            {
                string str = "";
                // Strings and string lists become one &-joined text handled below. JObjects, any
                // payload while DataType is Json, and dictionaries return early. Any other object
                // leaves str empty, so the method returns "".
                if (sendData is string)
                {
                    str = sendData.ToString();
                }
                else if (sendData is IList<string>)
                {
                    str = string.Join("&", (sendData as IList<string>));
                }
                else
                {
                    if (sendData is JObject || DataType == SendDataType.Json)
                    {
                        return JSON.Encode(sendData);
                    }
                    else if (sendData is IDictionary)
                    {
                        return RequestParams.BuildQuery(sendData as IDictionary, "utf8", this.Method, this.ContentType);
                    }
                }

                if (!string.IsNullOrEmpty(str))
                {
                    // The default Json content type carries a charset suffix and does not equal
                    // "application/json", but the DataType test covers that case.
                    if (this.DataType == SendDataType.Json || (ContentType ?? "").ToLower() == "application/json")
                    {
                        return str;
                    }
                    List<string> list = new List<string>();
                    // Each piece is split at its first "=" and only the trimmed value is encoded,
                    // so "a=1 2&b" becomes "a=1+2&b" and then gets a random token. Pieces without
                    // "=" are kept unchanged.
                    foreach (string args in str.Split('&'))
                    {
                        int index = args.IndexOf("=");
                        if (index > -1)
                        {
                            list.Add(String.Format("{0}={1}", args.Substring(0, index), HttpUtility.UrlEncode(args.Substring(index + 1).Trim())));
                        }
                        else
                        {
                            list.Add(args);
                        }
                    }
                    // Unlike BuildQuery, this token is added whatever the Method is.
                    list.Add(new Random().Next(100, 1000).ToString() ?? "");
                    return string.Join("&", list);
                }
            }
            return "";
        }
        public string _strData;

        /// <summary>
        /// The getter returns the UTF-8 URL-encoded form on every read and the setter stores raw
        /// text, so setting "a b" reads back as "a+b".
        /// </summary>
        public string StrData { get { return HttpUtility.UrlEncode(_strData, Encoding.UTF8); } set { _strData = value; } }

        public Action<Stream> OnSuccess;


        public Action<HttpWebRequest> BeforeSend;
        public Action OnStart;
        public Action OnFiail;
        public object _sendData;

        public Action<string, InfoType> ShowInfo;

        /// <summary>
        /// Forwards to ShowInfo when one is attached and otherwise does nothing.
        /// </summary>
        public virtual void ShowMsg(string msg, InfoType itype = InfoType.Info)
        {
            if (ShowInfo != null)
                ShowInfo(msg, itype);
        }

        /// <summary>
        /// Computed from DataType on every read and never cached, unlike Method and ContentType.
        /// </summary>
        public string Accept
        {
            get
            {
                switch (DataType)
                {
                    case SendDataType.Text:
                        return "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                    case SendDataType.Json:
                        return "application/json, text/javascript, */*; q=0.01";
                    case SendDataType.Xml:
                        return "text/html, */*; q=0.01";
                    case SendDataType.Script:
                        return "/";
                    default:
                        return "text/html, */*; q=0.01";
                }
            }
        }

        private string _contentType;

        /// <summary>
        /// Same lazy caching as Method: Xml gives text/xml, Json gives application/json with a
        /// charset, and everything else gives form-urlencoded with UTF-8. An assigned value always
        /// wins. ToQueryStr and BuildQuery read this, so assign it before reading SendData.
        /// </summary>
        public string ContentType
        {
            get
            {
                if (string.IsNullOrEmpty(_contentType))
                {
                    switch (DataType)
                    {
                        case SendDataType.Xml:
                            _contentType = "text/xml";
                            break;
                        case SendDataType.Json:
                            _contentType = "application/json;charset=utf-8";
                            break;
                        default:
                            _contentType = "application/x-www-form-urlencoded;charset=utf-8";
                            break;
                    }
                }
                return _contentType;
            }
            set{
                _contentType = value;
            }
        }

        public Dictionary<string, string> Header;
        public Encoding encoding;
        public string Referer;

        private string _cookieInfo;

        public string CookieInfo
        {
            get { return _cookieInfo; }
            // Stores the text and merges it into Cookie for the host of Url through CookieUtil. If
            // Url is not an absolute URI, the Uri constructor throws.
            set
            {
                _cookieInfo = value;
                var host = new Uri(this.Url).Host;
                CookieUtil.UpdateCookie(this.Cookie, value, host);
            }
        }

        /// <summary>
        /// Authority keeps a non-default port, for example "example.com:8080", while Host drops it.
        /// Both return "" when Url is empty.
        /// </summary>
        public string Authority
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Url))
                {
                    return new Uri(this.Url).Authority;
                }
                return "";
            }
        }

        public string Host {
            get
            {
                if (!string.IsNullOrEmpty(this.Url))
                {
                    return new Uri(this.Url).Host;
                }
                return "";
            }
        }
    }
}
