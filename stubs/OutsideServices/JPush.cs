// 替身: 极光推送 JPush REST API v3 (api.jpush.cn/v3/push). 数据只在内存:
//   POST /v3/push   要有 Basic 认证 (appKey:masterSecret, 缺少 -> 401) 和含 platform, audience 的 JSON (缺少 -> 400),
//                   收下后回 {"sendno","msg_id"}
//   GET  /v3/push   收到的推送 (按先后, 每条带 appkey 与原内容), 供运行和测试时查看
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace OutsideServices
{
    public class JPush
    {
        private readonly List<JsonObject> pushes = new();

        public async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            if (req.Url.AbsolutePath.TrimEnd('/') != "/v3/push")
            {
                await Program.Write(ctx.Response, 404, "application/json", "{\"error\":{\"code\":1011,\"message\":\"not found\"}}");
                return;
            }
            if (req.HttpMethod == "GET")
            {
                string list;
                lock (pushes) list = new JsonArray(pushes.Select(p => (JsonNode)p.DeepClone()).ToArray()).ToJsonString();
                await Program.Write(ctx.Response, 200, "application/json", list);
                return;
            }
            var auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Basic "))
            {
                await Program.Write(ctx.Response, 401, "application/json", "{\"error\":{\"code\":1004,\"message\":\"Authen failed\"}}");
                return;
            }
            // Any Basic credentials are accepted. Only the app key before the colon is kept, and
            // the master secret is never checked, whereas JPush rejects a wrong key or secret with
            // 401.
            var appKey = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0];
            JsonObject body = null;
            try { body = JsonNode.Parse(await Program.ReadBody(req)) as JsonObject; } catch (System.Text.Json.JsonException) { }
            if (body == null || body["platform"] == null || body["audience"] == null)
            {
                await Program.Write(ctx.Response, 400, "application/json", "{\"error\":{\"code\":1003,\"message\":\"platform and audience are required\"}}");
                return;
            }
            int id;
            lock (pushes)
            {
                pushes.Add(new JsonObject { ["appkey"] = appKey, ["payload"] = body });
                id = pushes.Count;
            }
            await Program.Write(ctx.Response, 200, "application/json", "{\"sendno\":\"" + (body["options"]?["sendno"]?.ToString() ?? "0") + "\",\"msg_id\":\"" + id + "\"}");
        }
    }
}
