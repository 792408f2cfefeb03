/*
 * Looks up the location of an IP address by calling an external lookup service with an HTTP GET
 * and returns its reply as the response data.
 */
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.Api
{
    /// <summary>
    /// 百度地图定位api接口
    /// </summary>
    public class BaiduDituApi : BaseHandler
    {
        /// <summary>
        /// 定位
        /// </summary>
        public void GetWeizhi()
        {
            string ip = Request["ip"];
            // When no ip query value is given, the caller's own address is used, and the IPv6
            // loopback value is swapped for a fixed address before the lookup.
            if (string.IsNullOrEmpty(ip))
            {
                ip = WebUtil.GetIP();
                if (ip == "::1")
                    ip = "203.0.113.134";
            }
            // The IpLocationUrl setting, or the built-in default, must contain a {0} placeholder
            // that receives the IP.
            string url = WebConfigUtil.Get("IpLocationUrl", "https://www.opengps.cn/Data/IP/IPLocHiAcc.ashx?ip={0}");
            url = string.Format(url, ip);
            bool isok = false;
            var jsonResp = WebUtil.Send(url, null, null, out isok, "GET");
            // success mirrors the outcome reported by Send, and data carries whatever Send
            // returned.
            response.success = isok;
            response.data = jsonResp;
        }
    }
}
