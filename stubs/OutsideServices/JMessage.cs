// 替身: 极光 JMessage IM 的 REST 服务 (api.im.jpush.cn 的 /v1/users/, /v1/messages 与 report.im.jpush.cn 的历史消息).
// 每个请求先查 Basic 认证 (appkey:secret, 不对 -> 401). 数据只在内存:
//   POST /v1/users/        [{"username","password"}]  注册用户 (已有的用户回 error 899001)
//   POST /v1/messages      {"target_id","from_id","msg_type","msg_body",...}  收下消息, 记下 msgid 与 create_time (毫秒)
//   GET  /v2/users/{u}/messages?count=&begin_time=&end_time=   u 收发的消息, 按时间 (yyyy-MM-dd HH:mm:ss, 本机时间) 筛选,
//        每页 count 条, 还有时回 cursor;  GET /v2/users/{u}/messages?cursor=  取下一页
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OutsideServices
{
    public class JMessage
    {
        private readonly string auth;
        /// <summary>
        /// Users, messages and paging cursors live only in this process's memory, unlike the real
        /// JMessage service, so all of them are gone once the process ends.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> users = new();
        private readonly List<JsonObject> messages = new();
        private readonly ConcurrentDictionary<string, (List<JsonObject> rest, int total)> cursors = new();
        private long nextMsgId = 1;

        public JMessage(string appKey, string secret)
        {
            auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(appKey + ":" + secret));
        }

        public async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            if (req.Headers["Authorization"] != auth)
            {
                await Json(ctx, 401, Error(899008, "Basic authentication failed"));
                return;
            }
            if (req.HttpMethod == "POST" && path == "/v1/users")
            {
                var list = JsonNode.Parse(await Program.ReadBody(req)).AsArray();
                var answer = new JsonArray();
                foreach (var u in list)
                {
                    var name = (string)u["username"];
                    var one = new JsonObject { ["username"] = name };
                    if (!users.TryAdd(name, (string)u["password"])) one["error"] = Error(899001, "user exist")["error"].DeepClone();
                    answer.Add(one);
                }
                await Json(ctx, 201, answer);
            }
            else if (req.HttpMethod == "POST" && path == "/v1/messages")
            {
                var msg = JsonNode.Parse(await Program.ReadBody(req)).AsObject();
                if (msg["target_id"] == null || msg["from_id"] == null || msg["msg_body"] == null)
                {
                    await Json(ctx, 400, Error(899003, "parameter invalid"));
                    return;
                }
                var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                lock (messages)
                {
                    msg["msgid"] = nextMsgId++;
                    msg["create_time"] = now;
                    messages.Add(msg);
                }
                await Json(ctx, 201, new JsonObject { ["msgid"] = (long)msg["msgid"], ["msg_ctime"] = now });
            }
            else if (req.HttpMethod == "GET" && path.StartsWith("/v2/users/") && path.EndsWith("/messages"))
            {
                var user = Uri.UnescapeDataString(path.Substring(10, path.Length - 10 - 9));
                var cursor = req.QueryString["cursor"];
                List<JsonObject> found;
                int total, count = 500;
                if (!string.IsNullOrEmpty(cursor))
                {
                    if (!cursors.TryRemove(cursor, out var page))
                    {
                        await Json(ctx, 400, Error(899059, "cursor invalid"));
                        return;
                    }
                    (found, total) = page;
                }
                else
                {
                    if (!TryTime(req.QueryString["begin_time"], out var begin) || !TryTime(req.QueryString["end_time"], out var end)
                        || !int.TryParse(req.QueryString["count"], out count) || count < 1 || count > 1000)
                    {
                        await Json(ctx, 400, Error(899003, "parameter invalid"));
                        return;
                    }
                    lock (messages)
                    {
                        found = messages.Where(m => ((string)m["from_id"] == user || (string)m["target_id"] == user)
                            && (long)m["create_time"] >= begin && (long)m["create_time"] <= end + 999).ToList();
                    }
                    total = found.Count;
                }
                var answer = new JsonObject { ["total"] = total, ["count"] = Math.Min(count, found.Count) };
                if (found.Count > count)
                {
                    var next = Guid.NewGuid().ToString("N");
                    cursors[next] = (found.Skip(count).ToList(), total);
                    answer["cursor"] = next;
                }
                answer["messages"] = new JsonArray(found.Take(count).Select(m => m.DeepClone()).ToArray());
                await Json(ctx, 200, answer);
            }
            else
            {
                await Json(ctx, 404, Error(899000, "no such api"));
            }
        }

        private static bool TryTime(string s, out long ms)
        {
            ms = 0;
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)) return false;
            ms = new DateTimeOffset(t).ToUnixTimeMilliseconds();
            return true;
        }

        private static JsonObject Error(int code, string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
        }

        private static Task Json(HttpListenerContext ctx, int status, JsonNode body)
        {
            return Program.Write(ctx.Response, status, "application/json; charset=utf-8",
                body.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
    }
}
