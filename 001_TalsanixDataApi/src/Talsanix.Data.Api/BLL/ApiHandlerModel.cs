/*
 * Builds HTTP requests for one configured API, one request per data-source row, sends them, and
 * records each outcome in parallel lists. GetApiSendData runs the API's data source, which is a
 * "@" SQL or "!" stored-procedure string, and calls AddSendData for each row. AddSendData appends
 * the API, its parameter table and the row at one shared index. DataSend then walks those lists:
 * it runs the before action, builds a RequestParams, sends it through WebUtil.Send, decodes the
 * response parameters, composes a message, and runs the finish action when the send succeeds. Text
 * templates are filled from the module event parameters, then the master data, then the row.
 * GetApiSendData must run before DataSend, or there is nothing to send.
 */
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.Api.Entities;
using Talsanix.Data.Api.util;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// v1 版本接口发送模型：GetApiSendData 按数据源逐行生成发送参数，DataSend 逐个发送，
    /// 各列表按同一下标存放每次发送的接口、参数、来源行及结果，由 ApiHandler 写日志
    /// </summary>
    public class ApiHandlerModel
    {
        /// <summary>
        /// Database operator taken from the DataImpl. Every "@" and "!" command in this class runs
        /// through it.
        /// </summary>
        AdsOperater adsOperater;
        /// <summary>
        /// A second placeholder source in ReplaceValue, checked after the module event parameters
        /// and before the row.
        /// </summary>
        Hashtable masterData = new Hashtable();

        /// <summary>
        /// 模块事件参数 (operevent,moduleid,idvalue,masterdata...)
        /// </summary>
        public Hashtable moduleEventHashTab = new Hashtable();
        /// <summary>
        /// 是否已发送
        /// </summary>
        public bool isExec = false;
        /// <summary>
        /// 是否写日志【isDisableWriteLog】
        /// </summary>
        public bool isWriteLog = true;

        /// <summary>
        /// sendApis, sendPmsHashtables and dataSourceRows are filled together by AddSendData, so
        /// index j in each refers to the same send.
        /// </summary>
        public List<ApiModel> sendApis = new List<ApiModel>();
        /// <summary>
        /// 发送参数，无参数名的参数(整体发送)存在 _nullPms 中
        /// </summary>
        public List<Hashtable> sendPmsHashtables = new List<Hashtable>();
        /// <summary>
        /// Holds null for a send made without a source row.
        /// </summary>
        public List<DataRow> dataSourceRows = new List<DataRow>();
        /// <summary>
        /// DataSend appends to each of the four result lists exactly once per send, even when that
        /// send throws, so they stay aligned with sendApis.
        /// </summary>
        public List<bool> isSucceeds = new List<bool>();
        public List<string> returnCodes = new List<string>();
        public List<string> resultStrings = new List<string>();
        public List<string> resultMsgs = new List<string>();

        public ApiHandlerModel(DataImpl _dataImpl, Hashtable _moduleEventHashTab)
        {
            adsOperater = _dataImpl.dbOperator;
            moduleEventHashTab = _moduleEventHashTab ?? new Hashtable();
            // The "masterdata" entry may be a JObject, which is turned into a Hashtable through
            // JSON, or a Hashtable, which is copied into a new table. Any other type leaves
            // masterData empty.
            var md = moduleEventHashTab.Contains("masterdata") ? moduleEventHashTab["masterdata"] : null;
            if (md is JObject)
                masterData = JsonConvert.DeserializeObject<Hashtable>(md.ToString());
            else if (md is Hashtable)
                masterData = new Hashtable((Hashtable)md);
        }

        /// <summary>
        /// 取数据源，按数据源每行生成一次发送
        /// </summary>
        /// <param name="api"></param>
        public void GetApiSendData(ApiModel api)
        {
            // Set on every call, so when several APIs are prepared, the last one decides.
            isWriteLog = api.isDisableWriteLog != 1;
            // An empty list keeps the later LINQ queries over Pms from throwing.
            api.Pms = api.Pms ?? new List<ApiPmModel>();
            //重推时用日志中记下的来源行
            DataTable sourceTab = api.IsFailedRepush ? api.DataSourceRow : GetDataTable(api.dataSource, null);
            // Reached by a null table, a missing data source (ToCommand returns null for text
            // without a prefix), or a query that returned no rows.
            if (sourceTab == null || sourceTab.Rows.Count == 0)
            {
                // The send is skipped only for a normal push whose configured data source came
                // back empty with IsSourceNullNotSend set to 1. Every other case, such as an API
                // with no data source at all, sends once with a null row.
                if (!api.IsFailedRepush && !string.IsNullOrEmpty(api.dataSource) && api.IsSourceNullNotSend == 1)
                {
                    LoggerHandler.Info(this, string.Format("接口{0}数据源为空，不发送", api.Id));
                    return;
                }
                AddSendData(api, null);
            }
            else
            {
                // A source with 3 rows yields 3 queued sends, and each one evaluates the
                // parameters against its own row.
                foreach (DataRow row in sourceTab.Rows)
                {
                    AddSendData(api, row);
                }
            }
        }

        void AddSendData(ApiModel api, DataRow row)
        {
            Hashtable pms;
            //删除事件或无来源行时，重推原来发送的数据
            if (api.IsFailedRepush && api.RePushSendPmsData != null && (api.IsEventDelete || row == null))
            {
                // The stored parameters are reused exactly as they were and are not evaluated
                // again.
                pms = api.RePushSendPmsData;
            }
            else
            {
                pms = new Hashtable();
                // Response parameters are left out here. Parameters with no name share the single
                // "_nullPms" key, and a repeated name keeps the last value written.
                foreach (var pm in api.Pms.Where(n => n.PmType != (int)ApiPmType.Response))
                {
                    var value = GetPmValue(pm.Value, row);
                    pms[string.IsNullOrEmpty(pm.Name) ? "_nullPms" : pm.Name] = value;
                }
            }
            // The three appends must stay together to keep the lists index-aligned.
            sendApis.Add(api);
            sendPmsHashtables.Add(pms);
            dataSourceRows.Add(row);
        }

        /// <summary>
        /// 逐个发送
        /// </summary>
        public void DataSend()
        {
            // Set before the loop, so it is true even when the queue is empty.
            isExec = true;
            for (var j = 0; j < sendApis.Count; j++)
            {
                var api = sendApis[j];
                var row = dataSourceRows[j];
                bool succeed = false;
                string returnCode = "", result = "", msg = "";
                try
                {
                    // The before action runs for every row, with no response data available yet.
                    ExecAction(api.beforeAction, row, null, null);
                    RequestParams reqPms = CreateRequestParams(api, sendPmsHashtables[j], row);
                    WebUtil.Send(reqPms);
                    succeed = reqPms.Success;
                    result = reqPms.Result ?? "";
                    Hashtable resultPms = DecodeResult(api, reqPms);
                    // A declared response parameter named "success" wins (decoded keys are
                    // lower-case). Otherwise the "success" node of the JSON response is used.
                    returnCode = resultPms.ContainsKey("success") ? (resultPms["success"]?.ToString() ?? "") : (ApiUtil.GetJSONValue(reqPms.JResult, "success")?.ToString() ?? "");
                    msg = GetResultMsg(api, reqPms, resultPms, succeed);
                    // Success needs both a transport success and, when isSucceedCond is set, an
                    // exact case-sensitive match. For example, condition "true" with return code
                    // "True" does not run the finish action.
                    if (succeed && (string.IsNullOrEmpty(api.isSucceedCond) || returnCode.Equals(api.isSucceedCond)))
                    {
                        OnFinsh(api, reqPms, resultPms, row);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message changes here. If the exception came after the send (for
                    // example from OnFinsh), succeed keeps the value already assigned.
                    msg = ex.Message;
                    LoggerHandler.Error(this, string.Format("接口{0}第{1}行发送错误:{2}", api.Id, j + 1, ex.Message), ex);
                }
                isSucceeds.Add(succeed);
                returnCodes.Add(returnCode);
                resultStrings.Add(result);
                resultMsgs.Add(msg);
            }
        }

        /// <summary>
        /// 生成请求：按参数类型分到 Post 体、Header、Get、整体发送体
        /// </summary>
        RequestParams CreateRequestParams(ApiModel api, Hashtable pms, DataRow row)
        {
            var postPms = new Hashtable();
            var getPms = new Hashtable();
            var headers = new Dictionary<string, string>();
            StringBuilder body = new StringBuilder();
            foreach (DictionaryEntry item in pms)
            {
                var name = item.Key?.ToString() ?? "";
                // Looks up the first parameter definition whose name matches exactly. Names with
                // no definition, for example keys from stored repush data, fall back to Post.
                var pm = api.Pms.FirstOrDefault(n => (n.Name ?? "").Equals(name));
                var pmType = name.Equals("_nullPms") ? (int)ApiPmType.Body : (pm == null ? (int)ApiPmType.Post : pm.PmType);
                switch ((ApiPmType)pmType)
                {
                    case ApiPmType.Header:
                        headers[name] = item.Value?.ToString() ?? "";
                        break;
                    case ApiPmType.Get:
                        getPms[name] = item.Value?.ToString() ?? "";
                        break;
                    case ApiPmType.Body:
                        // Every Body value is JSON-encoded and appended with no separator, in
                        // hashtable enumeration order.
                        body.Append(JSON.Encode(item.Value));
                        break;
                    default:
                        postPms[name] = item.Value;
                        break;
                }
            }
            // The URL is filled from placeholders first, and the Get parameters are added to it
            // afterwards.
            var url = ReplaceValue(api.Url, row);
            url = ApiUtil.SetUrlQueryStr(url, getPms);
            RequestParams reqPms;
            // When a repeater URL is set, the request posts a description of the real call to the
            // repeater. The Body bucket is not part of it.
            if (!string.IsNullOrWhiteSpace(api.RepeaterUrl))
            {
                //经转发地址发送，键名与 DataInterface.RepeaterData 读取的一致
                reqPms = new RequestParams(api.RepeaterUrl);
                reqPms.Method = "POST";
                Dictionary<string, string> dataModel = new Dictionary<string, string>();
                dataModel.Add("method", api.Method);
                dataModel.Add("header", JsonConvert.SerializeObject(headers));
                dataModel.Add("data", JsonConvert.SerializeObject(postPms));
                dataModel.Add("dataType", ((int)api.ReqDataType).ToString());
                dataModel.Add("resDataType", ((int)api.ResDataType).ToString());
                dataModel.Add("repeaterUrl", url);
                reqPms.SendData = dataModel;
            }
            else
            {
                reqPms = new RequestParams(url);
                reqPms.DataType = api.ReqDataType;
                reqPms.Method = api.Method;
                reqPms.ResDataType = api.ResDataType;
                reqPms.ContentType = api.ContentType;
                // When there is a body, it replaces the post parameters, and any post parameters
                // are not sent.
                if (body.Length > 0)
                {
                    reqPms.SendData = body.ToString();
                }
                else if (postPms.Count > 0)
                {
                    reqPms.SendData = postPms;
                }
                if (headers.Count > 0)
                {
                    reqPms.Header = headers;
                }
            }
            // Only Error-type messages from the request are logged.
            reqPms.ShowInfo += (msg, infoType) =>
            {
                if (infoType == InfoType.Error)
                {
                    LoggerHandler.Error(this, msg);
                }
            };
            return reqPms;
        }

        /// <summary>
        /// 按接收参数(pmType=1)解析返回值，键为小写参数名
        /// </summary>
        Hashtable DecodeResult(ApiModel api, RequestParams reqPms)
        {
            Hashtable resultPms = new Hashtable();
            // An empty response gives an empty table, so the callers fall back to the raw JSON.
            if (string.IsNullOrEmpty(reqPms.Result)) return resultPms;
            foreach (var m in api.Pms.Where(n => n.PmType == (int)ApiPmType.Response))
            {
                object value;
                switch (api.ResDataType)
                {
                    case SendDataType.Xml:
                        value = ApiUtil.GetXmlValueStr(m.Value ?? "", reqPms.Result);
                        break;
                    case SendDataType.Script://正则
                        value = ApiUtil.GetRegexValueStr(string.IsNullOrEmpty(m.Value) ? reqPms.Result : m.Value, reqPms.Result);
                        break;
                    default:
                        // Without a parsed JSON result, every response parameter gets the whole
                        // raw text.
                        value = reqPms.JResult == null ? reqPms.Result : ApiUtil.GetJSONValue(reqPms.JResult, m.Value);
                        break;
                }
                // Lower-cased keys let a parameter named "Msg" be found later as "msg" by
                // GetResultMsg.
                resultPms[(m.Name ?? "").ToLower()] = value;
            }
            return resultPms;
        }

        /// <summary>
        /// 返回提示：自定义消息【customMsg】(@开头为sql)，否则取接收参数 msg
        /// </summary>
        string GetResultMsg(ApiModel api, RequestParams reqPms, Hashtable resultPms, bool succeed)
        {
            var cusMsg = api.CustomMsg;
            if (!string.IsNullOrEmpty(cusMsg))
            {
                // A leading "@" makes the message a SQL query. Its substituted values are
                // quote-escaped copies, and its scalar result becomes the message.
                var isSql = cusMsg.StartsWith("@");
                cusMsg = ApiUtil.ReplaceHashtableValue(cusMsg, isSql ? EscapeSql(resultPms) : resultPms);
                cusMsg = ApiUtil.ReplaceJsonValue(isSql ? EscapeSqlToken(reqPms.JResult) as JObject : reqPms.JResult, cusMsg);
                cusMsg = ReplaceValue(cusMsg, null);
                if (isSql)
                {
                    return adsOperater.ExecuteScalar(ApiUtil.Replace(cusMsg, "@", ""), true)?.ToString() ?? "";
                }
                return cusMsg;
            }
            // When there is no custom message, the declared response parameter "msg" is used, and
            // after that a fixed success or failure text.
            if (resultPms.ContainsKey("msg"))
            {
                return resultPms["msg"]?.ToString() ?? "";
            }
            return succeed ? "请求成功" : "请求失败";
        }

        /// <summary>
        /// 发送成功后执行【finshAction】；finshDataType=1 时对【finshDataPm】节点的数组逐项执行
        /// </summary>
        void OnFinsh(ApiModel api, RequestParams reqPms, Hashtable resultPms, DataRow row)
        {
            var action = api.finshAction;
            if (string.IsNullOrEmpty(action)) return;
            var dataPm = api.finshDataPm ?? "";
            object finshData = null;
            if (!string.IsNullOrEmpty(dataPm))
            {
                // The name is looked up first among the decoded response parameters (lower-case),
                // then in the JSON response.
                finshData = resultPms.ContainsKey(dataPm.ToLower()) ? resultPms[dataPm.ToLower()] : ApiUtil.GetJSONValue(reqPms.JResult, dataPm);
            }
            // The action runs once per item only when finshDataType is 1 and the value really is a
            // JSON array. With finshDataOrder 1, an array [a,b,c] runs c, b, a.
            if (api.finshDataType == 1 && finshData is JArray)
            {
                var arr = (JArray)finshData;
                //finshDataOrder=1 倒序
                var items = api.finshDataOrder == 1 ? arr.Reverse().ToList() : arr.ToList();
                foreach (var item in items)
                {
                    ExecAction(action, row, resultPms, item);
                }
            }
            else
            {
                // A value that is not a JToken, such as text decoded from XML, falls back to the
                // whole JSON response.
                ExecAction(action, row, resultPms, finshData as JToken ?? reqPms.JResult);
            }
        }

        /// <summary>
        /// 执行 @sql 或 !存储过程(参数)
        /// </summary>
        void ExecAction(string action, DataRow row, Hashtable resultPms, JToken data)
        {
            if (string.IsNullOrEmpty(action)) return;
            var cmd = action;
            // Replacement order: the response parameters first, then the JSON fields or "{value}",
            // then the event, master and row values.
            if (resultPms != null) cmd = ApiUtil.ReplaceHashtableValue(cmd, EscapeSql(resultPms));
            data = EscapeSqlToken(data);
            if (data is JObject)
            {
                cmd = ApiUtil.ReplaceJsonValue((JObject)data, cmd);
            }
            else if (data != null)
            {
                // A scalar token such as a number or a string fills the "{value}" placeholder.
                cmd = cmd.Replace("{value}", data + "");
            }
            // ToCommand returns null for text without a "@" or "!" prefix, so such an action does
            // nothing.
            cmd = ToCommand(ReplaceValue(cmd, row));
            if (cmd != null)
            {
                adsOperater.ExecuteNonQuery(cmd, true);
            }
        }

        /// <summary>
        /// 参数值：@sql 一行一列取值，否则取数组；!存储过程同；其他替换 {字段}
        /// </summary>
        object GetPmValue(string value, DataRow row)
        {
            // Placeholders are replaced before the prefix test, so the test sees the final text.
            value = ReplaceValue(value ?? "", row);
            if (value.StartsWith("@") || value.StartsWith("!"))
            {
                var dt = GetDataTable(value, row);
                // A 1×1 result becomes a plain string. Any other shape, including zero rows,
                // becomes a JSON array of row objects.
                if (dt.Rows.Count == 1 && dt.Columns.Count == 1)
                {
                    return dt.Rows[0][0]?.ToString() ?? "";
                }
                return ToJArray(dt);
            }
            return value;
        }

        /// <summary>
        /// 数据表转 JSON 数组，单元格值为 @sql 或 !存储过程 时取其结果为子数组(主从结构)
        /// </summary>
        JArray ToJArray(DataTable dt)
        {
            JArray jArray = new JArray();
            foreach (DataRow row in dt.Rows)
            {
                JObject jObject = new JObject();
                foreach (DataColumn col in dt.Columns)
                {
                    var value = row[col]?.ToString() ?? "";
                    // A cell holding a command is run with its own row as the placeholder source
                    // and nests the result as a child array, to any depth.
                    if (value.StartsWith("@") || value.StartsWith("!"))
                    {
                        jObject.Add(col.ColumnName, ToJArray(GetDataTable(value, row)));
                    }
                    else
                    {
                        jObject.Add(col.ColumnName, value);
                    }
                }
                jArray.Add(jObject);
            }
            return jArray;
        }

        /// <summary>
        /// 执行数据源 @sql 或 !存储过程(参数)，其他返回 null
        /// </summary>
        DataTable GetDataTable(string source, DataRow row)
        {
            var cmd = ToCommand(ReplaceValue(source, row));
            return cmd == null ? null : adsOperater.ExecuteDataTable(cmd, true);
        }

        /// <summary>
        /// Returns a new table in which strings, including strings inside JTokens, have each single
        /// quote doubled, so "O'Brien" becomes "O''Brien". Other values are kept as they are.
        /// </summary>
        static Hashtable EscapeSql(Hashtable pms)
        {
            if (pms == null) return null;
            var escaped = new Hashtable();
            foreach (DictionaryEntry item in pms)
            {
                escaped[item.Key] = item.Value is JToken ? (object)EscapeSqlToken((JToken)item.Value)
                    : item.Value is string ? (object)((string)item.Value).Replace("'", "''") : item.Value;
            }
            return escaped;
        }

        internal static JToken EscapeSqlToken(JToken token)
        {
            if (token == null) return null;
            // Works on a deep clone, so the caller's token is left unchanged.
            var copy = token.DeepClone();
            IEnumerable<JToken> tokens = copy is JContainer ? ((JContainer)copy).DescendantsAndSelf() : new[] { copy };
            // The matches are materialized before they are changed, so the tree is not altered
            // during enumeration.
            foreach (var v in tokens.OfType<JValue>().Where(n => n.Type == JTokenType.String).ToList())
            {
                v.Value = v.Value.ToString().Replace("'", "''");
            }
            return copy;
        }

        /// <summary>
        /// Maps an action string to SQL text. After ApiUtil.Replace handles the "!", every "("
        /// becomes a space and every ")" is dropped, so "!proc(1,'a')" gives "exec proc 1,'a'".
        /// Other text gives null.
        /// </summary>
        static string ToCommand(string action)
        {
            if (string.IsNullOrEmpty(action)) return null;
            if (action.StartsWith("@")) return ApiUtil.Replace(action, "@", "");
            if (action.StartsWith("!")) return "exec " + ApiUtil.Replace(action, "!", "").Replace("(", " ").Replace(")", "");
            return null;
        }

        /// <summary>
        /// 替换 {字段}：模块事件参数、主表数据、来源行
        /// </summary>
        string ReplaceValue(string value, DataRow row)
        {
            // Event parameters are applied first, so a placeholder they fill is no longer visible
            // to the master data or the row.
            value = ApiUtil.ReplaceHashtableValue(value, moduleEventHashTab);
            value = ApiUtil.ReplaceHashtableValue(value, masterData);
            return ApiUtil.ReplaceRowValue(value, row);
        }
    }
}
