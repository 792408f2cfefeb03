// 替身: IP 定位服务 (BaiduDituApi.GetWeizhi 调用的 opengps.cn IPLocHiAcc.ashx?ip=).
// 只按启动时给的地址段表回答: 表文件每行 "起始IP,结束IP,省,市,经度,纬度" (IPv4, # 开头为注释).
// GET 任意路径 ?ip=a.b.c.d -> {"success":true,"ip","province","city","lng","lat"}; 不在表中 -> success=false.
using System.Net;
using System.Text.Json;

namespace OutsideServices
{
    public class IpLocation
    {
        private readonly List<(uint from, uint to, string[] cols)> ranges = new();

        public IpLocation(string tableFile)
        {
            foreach (var line in File.ReadAllLines(tableFile))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                var cols = line.Split(',').Select(c => c.Trim()).ToArray();
                if (cols.Length < 6 || !TryToUInt(cols[0], out var from) || !TryToUInt(cols[1], out var to))
                    throw new FormatException("bad range line: " + line);
                ranges.Add((from, to, cols));
            }
        }

        public Task Handle(HttpListenerContext ctx)
        {
            //WebUtil.Send 的 GET 在地址后再接 "?" (无参数时), 所以 ip 值末尾可能带 ?
            var ip = (ctx.Request.QueryString["ip"] ?? "").TrimEnd('?');
            object answer;
            int status = 200;
            if (!TryToUInt(ip, out var n))
            {
                status = 400;
                answer = new { success = false, ip, msg = "无效的IP地址" };
            }
            else
            {
                var hit = ranges.FirstOrDefault(r => r.from <= n && n <= r.to);
                answer = hit.cols == null
                    ? new { success = false, ip, msg = "未找到该IP的位置" }
                    : new { success = true, ip, province = hit.cols[2], city = hit.cols[3], lng = double.Parse(hit.cols[4]), lat = double.Parse(hit.cols[5]) };
            }
            return Program.Write(ctx.Response, status, "application/json; charset=utf-8",
                JsonSerializer.Serialize(answer, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        private static bool TryToUInt(string ip, out uint n)
        {
            n = 0;
            if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            var b = addr.GetAddressBytes();
            n = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
            return true;
        }
    }
}
