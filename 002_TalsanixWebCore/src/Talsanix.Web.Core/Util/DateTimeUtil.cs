/*
 * Converts between DateTime values and milliseconds since the Unix epoch, reads network time
 * either from an HTTP server's Date header or from daytime-protocol servers, formats a time span
 * as text in day, hour, minute and second units, and wraps System.Threading.Timer as one-shot and
 * repeating schedulers. GetNetTime walks the Servers list and calls GetNISTTime for each host. It
 * records the answering host in LastHost, while GetNISTTime stamps LastSysTime with the local UTC
 * clock just before reading a response. These fields are public statics shared by all callers, and
 * Servers is read from configuration once, when the type is first initialised.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 时间转换与网络时间工具
    /// </summary>
    public static class DateTimeUtil
    {
        private const int THRESHOLD_SECONDS = 15;

        private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// 得到当前时间的毫秒级表达
        /// </summary>
        public static long CurrentTimeMillis()
        {
            // Whole milliseconds since the epoch, with the fraction truncated by the cast; 1.5
            // seconds past the epoch gives 1500.
            return (long)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
        }
        /// <summary>
        /// 把毫秒级的数值变成时间
        /// </summary>
        public static DateTime TimeSpanToDate(long timespan)
        {
            // Inverse of CurrentTimeMillis; the result has DateTimeKind.Utc, and negative input
            // gives dates before the epoch.
            return Jan1st1970.Add(TimeSpan.FromMilliseconds((double)timespan));
        }

        /// <summary>
        /// Returns the raw Date response header text, unparsed, or an empty string if the request
        /// fails or no Date header arrives; an empty url falls back to the configured NetTimeUrl
        /// setting.
        /// </summary>
        public static string GetNetDateTime(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                url = WebConfigUtil.Get("NetTimeUrl", "https://www.baidu.com");
            }

            WebRequest wr = null;
            WebResponse ws = null;
            WebHeaderCollection whc = null;
            string datetime = string.Empty;

            try
            {
                wr = WebRequest.Create(url);
                // Limits the request to 3000 ms.
                wr.Timeout = 3000;
                wr.Credentials = CredentialCache.DefaultCredentials;
                ws = wr.GetResponse();
                whc = ws.Headers;

                // The header name comparison is exact, so only "Date" in that casing is taken.
                foreach (string h in whc.AllKeys)
                {
                    if (h == "Date")
                    {
                        datetime = whc[h];
                    }
                }
                return datetime;
            }
            catch (Exception)
            {
                return datetime;
            }
            finally
            {
                // Runs on success and failure alike, releasing the request and response after the
                // return value has already been chosen.
                if (wr != null)
                {
                    wr.Abort();
                }

                if (ws != null)
                {
                    ws.Close();
                }

                if (whc != null)
                {
                    whc.Clear();
                }
            }
        }

        /// <summary>
        /// Comma-separated host list from the NistTimeServers setting, or the built-in list when
        /// the setting is absent; GetNetTime tries the entries in this order.
        /// </summary>
        private static string[] Servers = WebConfigUtil.Get("NistTimeServers", string.Join(",", new string[] {
			"129.6.15.29",
			"132.163.4.101",
			"132.163.4.102",
			"132.163.4.103",
			"128.138.140.44",
			"192.43.244.18",
			"131.107.1.10",
			"66.243.43.21",
			"216.200.93.8",
			"208.184.49.9",
			"207.126.98.204",
			"205.188.185.33"
		})).Split(',');

        public static string LastHost = "";
        /// <summary>
        /// Local UTC clock captured just before the last daytime response was read, for comparison
        /// against the network time returned.
        /// </summary>
        public static DateTime LastSysTime;

        /// <summary>
        /// 从NIST时间服务器获取网络时间，全部失败时返回本机UTC时间
        /// </summary>
        public static DateTime GetNetTime()
        {

            // Returns the first time any server reports, or DateTime.UtcNow with LastHost left
            // empty when every server fails; a server's time has DateTimeKind.Unspecified, while
            // the fallback has DateTimeKind.Utc.
            string server = null;
            var dateTime = new DateTime();
            LastHost = "";
            foreach (var t in Servers)
            {
                server = t;
                dateTime = GetNISTTime(server);
                // GetNISTTime signals every kind of failure with DateTime.MinValue.
                if (dateTime > DateTime.MinValue)
                {
                    LastHost = server;
                    break;
                }
            }
            if (string.IsNullOrEmpty(LastHost))
            {
                dateTime = DateTime.UtcNow;
            }
            return dateTime;
        }

        // 根据NIST提供的格式解析日期和时间，网络协议rfc867 
        private static DateTime GetNISTTime(string host)
        {
            String timestr = null;
            StreamReader reader = null;
            try
            {
                var client = new TcpClient();
                // Port 13 is the daytime service, which sends one text line and then closes the
                // connection.
                var ar = client.BeginConnect(host, 13, null, null);
                // Gives the connect attempt 3 seconds; the client is closed here because the
                // finally block only disposes the reader.
                if (!ar.AsyncWaitHandle.WaitOne(3000))
                {
                    client.Close();
                    return DateTime.MinValue;
                }
                client.EndConnect(ar);
                client.ReceiveTimeout = 3000;
                reader = new StreamReader(client.GetStream());
                LastSysTime = DateTime.UtcNow;
                // ReadToEnd returns when the server closes the stream, and the 3000 ms receive
                // timeout bounds a stalled server.
                timestr = reader.ReadToEnd();
                reader.Close();
            }
            catch (SocketException)
            {
                return DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }

            if (string.IsNullOrEmpty(timestr))
            {
                return DateTime.MinValue;
            }

            try
            {
            // The reply is read as fixed columns: index 0 is a leading newline, 1–5 the day
            // number, 7–8 a two-digit year, 10–11 month, 13–14 day, 16–23 hh:mm:ss, 30 a health
            // digit and 38–46 the UTC(NIST) tag. A reply that is too short or holds non-digits
            // throws, and the catch turns that into MinValue.
            if (timestr.Substring(38, 9) != "UTC(NIST)")
            {
                return DateTime.MinValue;
            }

            // A health digit other than 0 rejects the reply, so GetNetTime moves on to the next
            // server.
            if (timestr.Substring(30, 1) != "0")
            {
                return DateTime.MinValue;
            }

            int mjd = int.Parse(timestr.Substring(1, 5));
            int year = int.Parse(timestr.Substring(7, 2));
            int month = int.Parse(timestr.Substring(10, 2));
            int day = int.Parse(timestr.Substring(13, 2));
            int hour = int.Parse(timestr.Substring(16, 2));
            int minute = int.Parse(timestr.Substring(19, 2));
            int second = int.Parse(timestr.Substring(22, 2));

            if (mjd < 15020)
            {
                return DateTime.MinValue;
            }

            // The day number places the two-digit year in a century: above 51544 adds 2000,
            // otherwise 1900; values below 15020 were rejected above.
            if (mjd > 51544)
            {
                year += 2000;
            }
            else
            {
                year += 1900;
            }
            return new DateTime(year, month, day, hour, minute, second);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// 得到两个日期之间的时差
        /// </summary>
        public static string GetDateDiff(DateTime startTime, DateTime endTime)
        {
            // Builds text from whole days, hours and minutes plus rounded seconds, leaving out
            // parts that are zero; e.g. 90,061,500 ms gives 1天1小时1分钟2秒, with 1.5 s rounding to 2.
            // A zero or negative span yields an empty string, since every part is then not above
            // zero.
            string sds = "";
            var ht = (endTime - startTime).TotalMilliseconds;
            double mtmp = ht / (60000 * 60 * 24);
            double mn = Math.Floor(mtmp);
            sds += mn > 0 ? mn + "天" : "";
            // The remainder after whole days feeds the hour, minute and second steps.
            double htmp = ht % (60000 * 60 * 24);
            mtmp = Math.Floor(htmp / (60000 * 60));
            sds += mtmp > 0 ? mtmp + "小时" : "";
            double mtmp2 = htmp % (60000 * 60);
            mtmp2 = Math.Floor(mtmp2 / (60000));
            sds += mtmp2 > 0 ? mtmp2 + "分钟" : "";
            double sectmp = htmp % (60000);
            double sec = Math.Round(sectmp / 1000);
            sds += sec > 0 ? sec + "秒" : "";
            return sds;
        }

        /// <summary>
        /// 一次性用的参数
        /// </summary>
        public static Timer SetTimeOut(TimerCallback callback, int dealy)
        {
            // A period of 0 makes the timer fire once after dealy ms, with null passed as state.
            // The finally disposes the timer after the callback, whether or not it throws, so the
            // returned handle can only cancel it before it fires, e.g. through ClearInterval.
            Timer t = null;
            t = new Timer(obj =>
            {
                try
                {
                    if (callback != null)
                    {
                        callback(obj);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from callback are rethrown on the timer's thread-pool thread,
                    // after the finally has disposed the timer.
                    throw e;
                }
                finally
                {
                    if (t != null)
                    {
                        t.Dispose();
                        t = null;
                    }
                }
            }, null, dealy, 0);

            return t;
        }

        /// <summary>
        /// 循环用的参数
        /// </summary>
        public static Timer SetInterval(TimerCallback callback, int dealy)
        {
            // A due time of 0 runs callback immediately, then every dealy ms until the timer is
            // disposed; keep the returned timer and pass it to ClearInterval to stop it.
            // Exceptions from callback are not caught here.
            Timer t = null;
            t = new Timer(obj =>
            {
                if (callback != null)
                {
                    callback(obj);
                }
            }, null, 0, dealy);

            return t;
        }

        /// <summary>
        /// 清除计时器
        /// </summary>
        public static void ClearInterval(System.Threading.Timer t)
        {
            // A null timer is ignored, so this can be called before any timer was created.
            if (t != null) t.Dispose();
        }
    }
}
