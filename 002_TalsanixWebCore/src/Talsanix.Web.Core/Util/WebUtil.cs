/*
 * Sends HTTP requests through HttpWebRequest and reads client and server IP addresses. The simple
 * Send overload encodes a dictionary with BuildQuery. The RequestParams overload applies shared
 * headers through SetRequestInfo, which calls SetHeader, and runs the OnStart, BeforeSend and
 * OnSuccess callbacks. It writes Result, Success, CookieInfo and encoding back onto the params
 * object, and GetServerOutIp reads its answer from there. The client-IP helpers read the current
 * HttpContext and prefer the first X-Forwarded-For entry over REMOTE_ADDR.
 */
namespace Talsanix.Web.Core.Util
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using Talsanix.Data.ADO;
    using Newtonsoft.Json.Linq;
    using System.Net.NetworkInformation;
    using System.Text.RegularExpressions;

    public static class WebUtil
    {
        /// <summary>
        /// 获取页面HTML代码
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetContentByUrl(string url)
        {
            // Stays empty unless the whole read succeeds.
            var result = string.Empty;

            HttpWebRequest request = null;
            HttpWebResponse response = null;
            System.IO.Stream stream = null;
            System.IO.StreamReader respStream = null;
            try
            {
                // Any exception from here on returns "", including a WebException for an HTTP
                // error status, so callers cannot tell a failure from an empty page.
                request = (HttpWebRequest)WebRequest.Create(url);
                response = (HttpWebResponse)request.GetResponse();
                stream = response.GetResponseStream();
                // The body is decoded as GBK whatever charset the response declares.
                respStream = new System.IO.StreamReader(stream, Encoding.GetEncoding("gbk"));
                result = respStream.ReadToEnd();
            }
            catch
            {
                return "";
            }
            finally
            {
                // Runs after the early return in the catch as well, closing the response, then the
                // stream, then the reader.
                if (response != null) { response.Close(); }
                if (stream != null) { stream.Close(); stream.Dispose(); }
                if (respStream != null) { respStream.Close(); respStream.Dispose(); }
            }

            return result;
        }

        /// <summary>
        /// WEB页面请求数据获取
        /// </summary>
        /// <param name="url">请求URL, 如:http://www.163.com </param>
        /// <param name="parameters">提交参数</param>
        /// <param name="cookie">提交cookie</param>
        /// <param name="success">请求是否成功</param>
        /// <param name="method">请求方式 如:GET | POST</param>
        /// <returns></returns>
        public static string Send
        (
            string url,
            IDictionary<string, string> parameters,
            CookieContainer cookie,
            out bool success,
            string method = "GET"
        )
        {
            // Gives the request a container even when the caller passes null; a container created
            // here is local and is not seen by the caller.
            cookie = cookie ?? new CookieContainer();

            // Becomes true only once the response stream and its encoding are in hand.
            success = false;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            System.IO.Stream writer = null;
            System.IO.Stream responseStream = null;
            System.IO.StreamReader respStream = null;
            // Compared in lower case, so "POST" and "Post" both match; any other value, including
            // an unknown one, is sent as GET.
            if (method.ToLower() == "post")
            {
                // The POST request and its body are written outside the try, so a connection
                // failure in GetRequestStream propagates to the caller instead of being returned
                // as text.
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                // Timeout is in milliseconds and covers GetRequestStream and GetResponse.
                request.Timeout = 5000;
                request.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                // Example: {q: "a b&c"} becomes "q=a+b%26c", since HttpUtility.UrlEncode turns a
                // space into '+' and '&' into %26.
                byte[] postBytes = Encoding.UTF8.GetBytes(BuildQuery(parameters, "utf8"));
                request.ContentLength = postBytes.Length;
                writer = request.GetRequestStream();
                writer.Write(postBytes, 0, postBytes.Length);
                writer.Close();
            }
            else
            {
                // A literal '?' is always appended, so null or empty parameters leave the URL
                // ending in a bare '?'.
                var url1 = string.Format("{0}?{1}", url, BuildQuery(parameters, "utf8"));
                request = (HttpWebRequest)WebRequest.Create(url1);
                request.Method = "GET";
                // Only the read/write timeout is set on GET; the connect timeout stays at its
                // default.
                request.ReadWriteTimeout = 5000;
                request.ContentType = "text/html;charset=UTF-8";
            }
            try
            {
                if (cookie != null)
                { request.CookieContainer = cookie; }
                request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                request.Headers.Add("Accept-Language", "zh-CN,zh;q=0.8,zh-TW;q=0.7,zh-HK;q=0.5,en-US;q=0.3,en;q=0.2");
                // gzip and deflate are both advertised, but only gzip is unpacked below.
                request.Headers.Add("Accept-Encoding", "gzip, deflate");
                request.Headers.Add("Upgrade-Insecure-Request", "1");
                request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; …) Gecko/20100101 Firefox/63.0";

                response = (HttpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                // Falls back to UTF-8 when the response states no charset.
                var encoding = string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet);

                #region 处理Gzip数据流

                try
                {
                    // A gzip body is wrapped in a decompressing stream and then read as UTF-8;
                    // errors in this check are swallowed and the stream is read unchanged.
                    if (response.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                        encoding = Encoding.GetEncoding("utf-8");
                    }
                }
                catch { }

                #endregion

                // Set before the body is read, so an exception from ReadToEnd returns its message
                // while success stays true.
                success = true;
                respStream = new System.IO.StreamReader(responseStream, encoding);
                return respStream.ReadToEnd();
            }
            catch (Exception ex)
            {
                // On failure the exception text comes back in place of the body; only success
                // tells the two apart.
                return ex.Message;
            }
            finally
            {
                // Closes the reader first, then the underlying streams, then the response.
                if (respStream != null) { respStream.Close(); respStream.Dispose(); }
                if (responseStream != null) { responseStream.Close(); responseStream.Dispose(); }
                if (writer != null) { writer.Close(); writer.Dispose(); }
                if (response != null) { response.Close(); }
            }
        }

        /// <summary>
        /// 新Web页面请求数据获取
        /// </summary>
        /// <param name="pms"></param>
        /// <returns></returns>
        public static string Send(RequestParams pms)
        {
            // Declared before any work so the finally block can release whatever was created.
            HttpWebRequest req = null; HttpWebResponse res = null;
            System.IO.Stream reqstream = null; System.IO.Stream respstream = null;
            System.IO.StreamReader sr = null;

            // A null argument returns a fixed message rather than null; OnStart runs before any
            // request is built.
            if (pms == null) return "无效参数";
            if (pms.OnStart != null) pms.OnStart();

            if (pms.Method.ToLower() == "post")
            {
                // Sends the address, method and payload to pms.ShowMsg at Info level before
                // connecting.
                pms.ShowMsg(string.Format("地址->{0}:{1};\n\t发送数据->{2}", pms.Url, pms.Method, pms.SendData), InfoType.Info);
                req = (HttpWebRequest)WebRequest.Create(pms.Url);
                req.Method = "POST";
                req.KeepAlive = pms.KeepAlive;
                req.ProtocolVersion = HttpVersion.Version10;
                req.AllowAutoRedirect = pms.AllowAutoRedirect;
                req.Timeout = pms.Timeout;
                req.ReadWriteTimeout = pms.ReadWriteTimeout;
                req.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                // Stops the request from waiting for a "100 Continue" reply before it writes the
                // body.
                req.ServicePoint.Expect100Continue = false;

                // A Stream payload is copied as is, a byte array is sent unchanged, and anything
                // else is sent as the UTF-8 bytes of ToString(); null gives an empty body of
                // length 0.
                byte[] senddata = null;
                var isStream = false;
                if (pms.SendData is System.IO.Stream) { isStream = true; }
                else if (pms.SendData is Byte[])
                {
                    senddata = (Byte[])pms.SendData;
                }
                else
                {
                    var tdata = pms.SendData == null ? string.Empty : pms.SendData.ToString();
                    senddata = Encoding.UTF8.GetBytes(tdata);
                }
                // For a stream payload the length comes from Stream.Length, which a non-seekable
                // stream does not support; this runs outside the try, so such an error reaches the
                // caller.
                if (senddata != null)
                { req.ContentLength = senddata.Length; }
                else if (isStream) // 必须设置大小
                { req.ContentLength = ((System.IO.Stream)pms.SendData).Length; }

                // Runs after ContentType is set so pms.ContentType can replace it, and before
                // BeforeSend so the callback sees and can still change the final headers.
                SetRequestInfo(ref req, pms);

                if (pms.BeforeSend != null) pms.BeforeSend(req);

                // Opens the connection outside the try, so failures here throw to the caller after
                // OnStart has already run.
                reqstream = req.GetRequestStream();

                if (senddata != null) // 使用 写字节数组的方式发送数据
                { reqstream.Write(senddata, 0, senddata.Length); }
                else if (isStream) // 使用 流的方式发送数据
                {
                    ((System.IO.Stream)pms.SendData).CopyTo(reqstream);
                }
            }
            else // GET
            {
                var url1 = string.IsNullOrEmpty(pms.SendData == null ? "" : pms.SendData.ToString()) ? pms.Url :
                        string.Format(pms.Url.IndexOf("?", StringComparison.Ordinal) > -1 ? "{0}&{1}" : "{0}?{1}"
                        , pms.Url, ((pms.SendData == null) ? "" : pms.SendData.ToString()));
                pms.ShowMsg(string.Format("地址->{0}", url1), InfoType.Info);
                req = (HttpWebRequest)WebRequest.Create(url1);
                req.KeepAlive = pms.KeepAlive;
                req.Method = "GET";
                // As in the POST branch, pms.Timeout is not applied to GET; only the read/write
                // timeout is.
                req.ReadWriteTimeout = pms.ReadWriteTimeout;
                req.ContentType = "text/html;charset=UTF-8";

                SetRequestInfo(ref req, pms);

                if (pms.BeforeSend != null) pms.BeforeSend(req);
            }

            try
            {
                res = (HttpWebResponse)req.GetResponse();

                respstream = res.GetResponseStream();
                // Holds the raw Set-Cookie header, which WebHeaderCollection.Get joins with commas
                // when several are sent, or null when there are none.
                pms.CookieInfo =
                    res.Headers.Get("Set-Cookie");

                // Null means no charset was stated; the reader then uses its default UTF-8
                // decoding with byte-order-mark detection.
                Encoding enc = string.IsNullOrEmpty(res.CharacterSet) ? null : Encoding.GetEncoding(res.CharacterSet);
                #region 处理Gzip数据流
                try
                {
                    // Anything thrown here is rethrown and handled by the general catch below.
                    if (res.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        respstream = new System.IO.Compression.GZipStream(respstream, System.IO.Compression.CompressionMode.Decompress);
                    }
                }
                catch
                {
                    throw;
                }
                #endregion

                // A reported ISO-8859-1 is replaced by the caller's pms.encoding, or by UTF-8 when
                // none is set.
                if (enc != null && enc.HeaderName == "iso-8859-1")
                {
                    enc = pms.encoding ?? Encoding.GetEncoding("utf-8");
                }
                sr = enc == null ? new System.IO.StreamReader(respstream) : new System.IO.StreamReader(respstream, enc);

                // OnSuccess gets the same stream that the reader wraps, so whatever the callback
                // consumes is missing from Result.
                if (pms.OnSuccess != null)
                {
                    pms.OnSuccess(respstream);
                }
                // A caller-supplied encoding always wins; the detected one is stored only when
                // none was set.
                pms.encoding = pms.encoding ?? enc;
                // Set before reading; if ReadToEnd throws, the general catch sets it back to
                // false.
                pms.Success = true;

                pms.Result = sr.ReadToEnd();
                return pms.Result;
            }
            catch (WebException wex) // http 异常时
            {
                // Covers HTTP error statuses and network failures; Success stays false even when
                // an error body is returned.
                pms.Success = false;
                pms.Result = wex.Message;
                // The using disposes the error response; res also points to it, so the finally
                // block closes it a second time.
                using (var errorResponse = wex.Response)
                {
                    // With no response, as on a DNS failure, the method returns null while
                    // pms.Result keeps the exception message.
                    if (errorResponse != null)
                    {
                        res = (HttpWebResponse)errorResponse;
                        respstream = errorResponse.GetResponseStream();

                        Encoding enc = string.IsNullOrEmpty(res.CharacterSet) ? null : Encoding.GetEncoding(res.CharacterSet);

                        if (enc != null && enc.HeaderName == "iso-8859-1")
                        {
                            enc = pms.encoding ?? Encoding.GetEncoding("utf-8");
                        }
                        sr = enc == null ? new System.IO.StreamReader(respstream) : new System.IO.StreamReader(respstream, enc);
                        pms.encoding = pms.encoding ?? enc;
                        // 错误状态的返回内容留给调用方查看，请求仍为失败
                        pms.Result = sr.ReadToEnd();
                        return pms.Result;
                    }
                    else
                    { return null; }
                }
            }
            catch (Exception ex)
            {
                // Only this path reports the error through ShowMsg at Error level; the
                // WebException path does not.
                pms.Success = false;
                pms.Result = ex.Message;
                pms.ShowMsg(ex.Message, InfoType.Error);
                return ex.Message;
            }
            finally
            {
                // Runs after the return value is computed; the request is aborted before the
                // response and streams are closed.
                if (req != null) { req.Abort(); }
                if (res != null) { res.Close(); }
                if (sr != null) { sr.Close(); sr.Dispose(); }
                if (respstream != null) { respstream.Close(); respstream.Dispose(); }
                if (reqstream != null) { reqstream.Close(); reqstream.Dispose(); }
            }
        }

        /// <summary>
        /// 设置请求的公共信息，如：cookie, Accept ...
        /// </summary>
        /// <param name="req"></param>
        /// <param name="pms"></param>
        private static void SetRequestInfo(ref HttpWebRequest req, RequestParams pms)
        {
            // Without a container the framework keeps no cookies, but the raw Set-Cookie header is
            // still copied into pms.CookieInfo.
            if (pms.Cookie != null)
            {
                req.CookieContainer = pms.Cookie;
            }
            // Defaults are set first and then replaced by any non-empty value on pms, so this
            // order decides which value wins.
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64; rv:70.0) Gecko/20100101 Firefox/70.0";

            if (!string.IsNullOrEmpty(pms.Accept))
            { req.Accept = pms.Accept; }

            if (!string.IsNullOrEmpty(pms.UserAgent))
            { req.UserAgent = pms.UserAgent; }

            // Replaces the form or text/html content type that Send has already set.
            if (!string.IsNullOrEmpty(pms.ContentType))
            {
                req.ContentType = pms.ContentType;
            }

            // Sends a Host header that differs from the URL, for example when the URL holds an IP
            // address.
            if (!string.IsNullOrEmpty(pms.Authority))
            { req.Host = pms.Authority; }//添加host头信息

            if (!string.IsNullOrEmpty(pms.Referer))
            { req.Referer = pms.Referer; }

            // Added before the custom headers, so a same-named entry in pms.Header replaces these
            // values.
            req.Headers.Add("Accept-Language", "zh-CN,zh;q=0.8,zh-TW;q=0.7,zh-HK;q=0.5,en-US;q=0.3,en;q=0.2");
            req.Headers.Add("Accept-Encoding", "gzip,deflate");
            req.Headers.Add("Upgrade-Insecure-Request", "1");

            // The framework then unpacks gzip and deflate bodies itself.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;//使用Gzip,Deflate解压
            // Applied last so custom entries override every default above.
            if (pms.Header != null && pms.Header.Count > 0)
            {
                SetHeader(req.Headers, pms.Header);
            }
        }


        /// <summary>
        /// 设置Http协议头的信息
        /// </summary>
        /// <param name="header"></param>
        /// <param name="otherHeader"></param>
        public static void SetHeader(System.Net.WebHeaderCollection header, Dictionary<string, string> otherHeader)
        {
            // Writes straight into the non-public inner NameValueCollection, skipping the checks
            // that make Add throw for restricted headers such as Referer or User-Agent.
            var iwhc = typeof(WebHeaderCollection).GetProperty("InnerCollection", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the runtime has no such property, the method does nothing and raises no error.
            if (iwhc != null)
            {
                var collection = iwhc.GetValue(header, null) as System.Collections.Specialized.NameValueCollection;
                if (otherHeader != null)
                {
                    // The indexer replaces any existing value for the key rather than appending to
                    // it; a null dictionary adds nothing.
                    foreach (KeyValuePair<string, string> item in otherHeader)
                    { collection[item.Key] = item.Value; }
                }
            }
        }

        private static string GetCookieValue(string cookie, string name)
        {
            // The name is used as a regex pattern and matched lazily up to the first ';'. Example:
            // "sid=abc; uid=7;" with "sid" matches "sid=abc;", strips "sid=" and the trailing ';',
            // and returns "abc". When nothing matches, the match is empty and Substring throws
            // ArgumentOutOfRangeException.
            var regex = new System.Text.RegularExpressions.Regex(name + "=.*?;");
            var match = regex.Match(cookie);
            string tmp = match.Groups[0].Value;
            tmp = tmp.Substring(name.Length + 1);
            return tmp.Substring(0, tmp.Length - 1);
        }

        private static string BuildQuery(IDictionary<string, string> parameters, string encode)
        {
            // A null dictionary yields an empty string.
            if (parameters == null)
            { return ""; }
            StringBuilder postData = new StringBuilder();
            bool hasParam = false;

            // Pairs come out in the dictionary's enumeration order.
            var dem = parameters.GetEnumerator();
            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                string value = dem.Current.Value;
                // 忽略参数名为空的参数
                if (!string.IsNullOrEmpty(name))
                {
                    // Adds '&' only between emitted pairs, so a skipped empty name leaves no stray
                    // separator.
                    if (hasParam)
                    {
                        postData.Append("&");
                    }

                    // Names are written unencoded; a null value encodes to nothing and leaves
                    // "name=".
                    postData.Append(name);
                    postData.Append("=");
                    // "gb2312" and "utf8" choose how values are URL-encoded, and any other string
                    // appends the value raw.
                    if (encode == "gb2312")
                    {
                        postData.Append(HttpUtility.UrlEncode(value, Encoding.GetEncoding("gb2312")));
                    }
                    else if (encode == "utf8")
                    {
                        postData.Append(HttpUtility.UrlEncode(value, Encoding.UTF8));
                    }
                    else
                    {
                        postData.Append(value);
                    }
                    hasParam = true;
                }
            }

            return postData.ToString();
        }

        /// <summary>
        /// 获取服务器IP
        /// </summary>
        /// <returns></returns>
        public static string GetServerIp()
        {
            string tempip = "";
            #region 【推荐方式一】
            try
            {
                string hostname = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(hostname);
                foreach (var item in ipEntry.AddressList)
                {
                    tempip += item + ",";
                }
            }
            catch (Exception)
            { }

            #endregion
            return tempip;
        }

        /// <summary>
        /// 获取服务器外网Ip
        /// </summary>
        /// <returns></returns>
        public static string GetServerOutIp()
        {
            #region 查询IP
            // Reads the lookup URL through WebConfigUtil.Get under the key ServerOutIpUrl.
            var pms = new RequestParams(WebConfigUtil.Get("ServerOutIpUrl", "https://www.ip.cn/api/index?ip=&type=0"));

            // Asks RequestParams for JSON handling; Send's return value is ignored and the answer
            // is read from pms.JResult.
            pms.DataType = SendDataType.Json;
            Send(pms);
            var json = pms.JResult;
            if (json != null)
            {
                // Returns "" when the JSON has no "ip" property.
                return json["ip"] == null ? "" : json["ip"].ToString();
            }
            return "";
            #endregion
        }

        /// <summary>
        /// 获取客户端IP
        /// </summary>
        /// <returns></returns>
        public static string GetIP()
        {
            try
            {
                // Outside an ASP.NET request there is no context, so "" is returned.
                if (HttpContext.Current == null) { return ""; }
                // Takes the first entry of X-Forwarded-For, then falls back to REMOTE_ADDR and
                // then to UserHostAddress.
                string ip = (HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] ?? "").Split(',')[0].Trim();

                if (string.IsNullOrEmpty(ip))
                {
                    ip = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                }
                if (string.IsNullOrEmpty(ip))
                {
                    ip = System.Web.HttpContext.Current.Request.UserHostAddress;
                }

                // IsIP accepts only dotted IPv4, so an IPv6 address such as "::1" gives "".
                if (!string.IsNullOrEmpty(ip) && IsIP(ip))
                {
                    return ip;
                }
                return "";
            }
            catch
            {
                // Any exception also gives "".
                return "";
            }
        }

        /// <summary>
        /// 是否Ip
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static bool IsIP(string ip)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(ip, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
        }

        /// <summary>
        /// 获取请求的域名，如：http://LocalHost:1234/
        ///  这里考虑通过代理访问的情形返回前端登录时的域名
        /// </summary>
        /// <returns></returns>
        public static string GetRequestDomain()
        {
            // Reads HttpContext.Current without a null check, so a call outside a request throws
            // NullReferenceException.
            if (HttpContext.Current.Request.UrlReferrer == null)
            {
                return HttpContext.Current.Request.Url.Scheme + "://" + HttpContext.Current.Request.Url.Authority;
            }
            var scheme = HttpContext.Current.Request.Url.Scheme;
            var authority = HttpContext.Current.Request.Url.Authority;

            var reh = HttpContext.Current.Request.UrlReferrer.Host;
            var res = HttpContext.Current.Request.UrlReferrer.Scheme;
            var rea = HttpContext.Current.Request.UrlReferrer.Authority;
            var reauthority = HttpContext.Current.Request.UrlReferrer.Host;
            if (authority != rea && reh == reauthority && scheme != res)
            {//通过代理访问时返回登录时的域名供前端创建本地菜单，否则如返回非当前域名，菜单会被前端过滤
                return HttpContext.Current.Request.UrlReferrer.Scheme + "://" + HttpContext.Current.Request.UrlReferrer.Authority;
            }
            return HttpContext.Current.Request.Url.Scheme + "://" + HttpContext.Current.Request.Url.Authority;
        }

        /// <summary>
        /// 获取请求原始远端的Ip地址
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static string GetRequestSourceIp(HttpContext ctx)
        {
            // The current context takes precedence; ctx is used only when there is no current
            // context.
            var request = HttpContext.Current?.Request ?? ctx?.Request;
            if (request == null)
            { return string.Empty; }

            // 只有一个 反向代理 X-Forwarded-For
            // 多于一个反向代理 HTTP_X_FORWARDED_FOR [X-Forwarded-For: 192.168.1.1, 192.168.2.1]
            var xForwardedFor = (request.ServerVariables["HTTP_X_FORWARDED_FOR"] ?? request.Headers["X-Forwarded-For"] ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(xForwardedFor))
            {
                var ips = xForwardedFor.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (ips != null && ips.Length > 0)
                {
                    return ips[0].Trim();
                }
            }

            // Without a forwarded address, REMOTE_ADDR is used, then UserHostAddress, and "" when
            // both are null.
            return (request.ServerVariables["REMOTE_ADDR"] ?? request.UserHostAddress ?? string.Empty).Trim();
        }
    }
}
