/*
 * Sends one configured outbound HTTP API call, once for each row of an optional data-source query,
 * then runs the configured database actions and writes log rows about the outcome. Start calls
 * InitSendApis to check the trigger condition and build one ApiReqModel per source row, or a
 * single model with no row. For each model it then runs OnBefore and DoSend. DoSend refreshes the
 * token when needed, fills parameters through SetPmsValue and GetPmValue, builds and sends a
 * RequestParams, parses the reply in DecodeResult, runs finish actions and logs. Placeholders in
 * SQL text and values are filled from the shared moduleEventHashTab, masterData and queryData
 * tables and the current source row, while the token and cookie container carry over between rows.
 */
using Talsanix.Data.Api.Entities;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using Talsanix.Data.Api.util;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.Web.Core.BLL;
using Talsanix.Data.ADO.Abstract;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// Holds state for a single run: reqModels, token, cookie and queryData live on the instance
    /// and are never reset. Start should therefore be called once per instance, because
    /// InitSendApis appends to reqModels rather than clearing it.
    /// </summary>
    public class ApiHandlerModel_V2
    {
        /// <summary>
        /// Supplies the database operator and the lookups for API actions and parameters; it is
        /// also handed to the nested handler that UpdateToken creates.
        /// </summary>
        DataImpl dataImpl = null;

        /// <summary>
        /// Taken from dataImpl.dbOperator in the constructor, and used for every SQL statement this
        /// class runs outside the log writes.
        /// </summary>
        AdsOperater adsOperater;
        ModuleImpl _moduleImpl;
        /// <summary>
        /// Created lazily over a new DataImpl on first access; only WirteLog uses it, to insert or
        /// update the log tables.
        /// </summary>
        private ModuleImpl moduleImpl
        {
            get
            {
                return _moduleImpl ?? (_moduleImpl = new ModuleImpl(new DataImpl()));
            }
        }
        /// <summary>
        /// The API definition being executed; its PmCache and Actions are filled in during the run
        /// and then shared by all rows.
        /// </summary>
        private ApiModel apiModel { get; set; }
        /// <summary>
        /// Cached access token; an empty value makes GetToken read the stored token again and lets
        /// DoSend decide to call UpdateToken.
        /// </summary>
        private string token { get; set; }
        /// <summary>
        /// Set only while DoSend retries itself after a token-expiry error code, so the retry
        /// happens at most once per request.
        /// </summary>
        private bool isTokenRetry = false;
        /// <summary>
        /// Event data passed in by the caller and kept by reference; its "masterdata" entry seeds
        /// masterData, and the whole table feeds most placeholder substitutions.
        /// </summary>
        Hashtable moduleEventHashTab = new Hashtable();
        /// <summary>
        /// Master record values used for placeholder substitution; may become null when the event
        /// table has no "masterdata" entry.
        /// </summary>
        Hashtable masterData = new Hashtable();
        /// <summary>
        /// Rebuilt by CreateRequestParams from the final URL query string plus any post parameters.
        /// OnBefore runs before CreateRequestParams for each row, so before-actions see the
        /// previous row's values, or an empty table on the first row.
        /// </summary>
        Hashtable queryData = new Hashtable();

        /// <summary>
        /// Static, so it is shared by every handler in the process; maps an API id to the time of
        /// its last debug log line so that line is written at most once every 300 seconds per API.
        /// </summary>
        private static Dictionary<int, DateTime> logCacheDic = new Dictionary<int, DateTime>();

        /// <summary>
        /// One container reused for all requests and retries of this handler; UpdateToken replaces
        /// it with the token handler's container so cookies from the token call travel with later
        /// requests.
        /// </summary>
        public CookieContainer cookie;
        /// <summary>
        /// The event table is stored by reference, so renaming "id" to "_masterid" inside a
        /// Hashtable masterdata entry in InitSendApis also changes the caller's object.
        /// </summary>
        public ApiHandlerModel_V2(ApiModel api, DataImpl _dataImpl, Hashtable _moduleEventHashTab)
        {
            apiModel = api;
            dataImpl = _dataImpl;
            adsOperater = dataImpl.dbOperator;
            moduleEventHashTab = _moduleEventHashTab;
        }
        //API集 ，用于存放一个或多个此API(有数据源的源数据量大于1的)
        public List<ApiReqModel> reqModels = new List<ApiReqModel>();

        /// <summary>
        /// Entry point: returns without sending anything when the condition in InitSendApis is
        /// false; otherwise runs before-actions and the request for each prepared model in
        /// source-row order.
        /// </summary>
        public void Start()
        {
            if (apiModel == null)
            {
                throw new ArgumentNullException("参数apiModel不能为空");
            }
            // A false return means the configured condition rejected this event; no request and no
            // log row are produced.
            if (!InitSendApis()) return;
            // OnBefore must run before DoSend for each model so that before-actions can prepare
            // data the request parameters will read.
            foreach (var m in reqModels)
            {
                OnBefore(m);
                DoSend(m);
            }
        }
        /// <summary>
        /// 初始化发生对象：目标参数分析，数据源分析
        /// </summary>
        bool InitSendApis()
        {
            // Prepares the source rows and the token, then creates the request models. Starting
            // with an empty table means that, when no data source is configured or it does not
            // begin with "@", exactly one request is built with a null source row.
            DataTable dataSourceTab = new DataTable();
            #region 检查数据源条件
            var ds = apiModel.dataSource;
            var cond = apiModel.Condition;
            if (!string.IsNullOrEmpty(ds))
            {
                // A JObject masterdata entry is deserialized into a new Hashtable and keeps its
                // "id" key. A Hashtable entry is used as is, with "id" moved to "_masterid". Any
                // other type makes the cast below throw out of Start.
                if (moduleEventHashTab.Contains("masterdata") && moduleEventHashTab["masterdata"] is JObject)
                    this.masterData = JsonConvert.DeserializeObject<Hashtable>(moduleEventHashTab["masterdata"]?.ToString() ?? "");
                else
                {
                    this.masterData = moduleEventHashTab.Contains("masterdata") ? (Hashtable)moduleEventHashTab["masterdata"] : null;
                    if (masterData != null && masterData.ContainsKey("id"))
                    {
                        masterData["_masterid"] = masterData["id"];
                        masterData.Remove("id");
                    }
                }
                // The condition has "@" removed and its placeholders filled from event data and
                // then master data. PublicUtil.SqlToCode turns it into script for JsEngine, and a
                // result that StructUtil.ToBoolean reads as false cancels the run.
                if (!string.IsNullOrEmpty(cond))
                {
                    var condSql = ApiUtil.Replace(cond, "@", "");
                    condSql = ApiUtil.ReplaceHashtableValue(condSql, moduleEventHashTab);
                    condSql = ApiUtil.ReplaceHashtableValue(condSql, masterData);
                    if (!StructUtil.ToBoolean(JsEngine.Eval(PublicUtil.SqlToCode(condSql))))
                    {
                        return false;
                    }
                }
                // Only a data source starting with "@" is run as SQL; the query's rows decide how
                // many requests are sent.
                if (ds.StartsWith("@"))
                {
                    var dataSourceSql = ApiUtil.Replace(ds, "@", "");
                    dataSourceSql = ApiUtil.ReplaceHashtableValue(dataSourceSql, moduleEventHashTab);
                    dataSourceSql = ApiUtil.ReplaceHashtableValue(dataSourceSql, masterData);
                    dataSourceTab = adsOperater.ExecuteDataTable(dataSourceSql, true);
                }

            }

            #endregion

            // Reset for every run so subquery results cached by ReplaceSqlVal are not reused from
            // an earlier run of the same ApiModel object.
            apiModel.PmCache = new Dictionary<string, string>();
            // Loads the stored token before any parameter is built, so "{token}" placeholders can
            // resolve on the first row.
            GetToken(apiModel);

            // Example: a source query returning 3 rows yields 3 models with dataIndex 0, 1 and 2,
            // while an empty or null result yields a single model with no row.
            if (dataSourceTab == null || dataSourceTab.Rows.Count == 0)
            {
                //源数据为空的就获取获取一个
                reqModels.Add(new ApiReqModel(apiModel, null));
            }
            else
            {
                int dataIndex = 0;
                foreach (DataRow dr in dataSourceTab.Rows)
                {
                    reqModels.Add(new ApiReqModel(apiModel, dr) { dataIndex = dataIndex++ });
                }
            }
            return true;
        }

        #region 具体执行方法

        /// <summary>
        /// 执行具体的方法
        /// </summary>
        void DoSend(ApiReqModel model)
        {
            // Performs the whole request cycle for one model. An empty URL returns at once, with
            // no request and no log row.
            if (string.IsNullOrEmpty(model.Url ?? ""))
            {
                return;
            }
            // Token refresh happens when a token API is configured and either no token is held or
            // reuse is switched off; with reuse off, the token API is called once for every row.
            if (apiModel.TokenApiId > 0 && (string.IsNullOrEmpty(token) || !apiModel.isTokenReuse))
            {
                UpdateToken(apiModel, model.sourceRow);
            }
            //参数的根分析路径
            model.AllPms = SetPmsValue(model, apiModel.Pms, model.sourceRow);
            #region 发送接口
            // GetPmValue clears GoOn when a parameter query fails, which skips sending but still
            // reaches the logging below.
            if (model.GoOn)
            {
                //取得请求的数据类
                RequestParams reqPms = CreateRequestParams(model);
                // CreateRequestParams clears GoOn and returns null on failure, so this second
                // check keeps a null request from being sent.
                if (model.GoOn)
                {
                    model.ReqPms = reqPms;
                    WebUtil.Send(reqPms);
                    // Expiry detection: a response parameter (PmType 1) named "errorcode" gives a
                    // JSON path. When the value at that path equals isTokenErrorCond, the token is
                    // treated as expired.
                    if (apiModel.TokenApiId > 0 && reqPms.Success && reqPms.JResult != null)
                    {
                        var mConfig = apiModel.Pms.Where(n => n.PmType == 1 && n.Name.Equals("errorcode")).FirstOrDefault();
                        if (mConfig != null)//根据返回值判断是否过期，过期就重新生成token，并且重新请求
                        {
                            var errval = ApiUtil.GetJSONValue(reqPms.JResult, mConfig.Value);
                            if (mConfig != null && errval != null && errval.ToString().Equals(apiModel.isTokenErrorCond) && !isTokenRetry)
                            {
                                // Clearing the token makes the recursive call run UpdateToken
                                // first. The return skips parsing and logging of the failed
                                // attempt, so only the retried attempt is recorded.
                                token = "";
                                isTokenRetry = true;
                                DoSend(model);
                                isTokenRetry = false;
                                return;
                            }
                        }

                    }

                    //解析返回值
                    DecodeResult(model, reqPms);
                    // Finish actions run only when the HTTP request succeeded and parsing left
                    // GoOn set.
                    if (model.GoOn && reqPms.Success)
                    {
                        OnFinsh(model, reqPms);
                    }
                }
            }
            #endregion
            //写请求日志
            if (string.IsNullOrEmpty(model.ResultMsg))
            {
                // The default message is built only when DecodeResult has not already set a custom
                // message.
                var exeMsg = "";
                if (model.Ex != null)
                {
                    exeMsg = model.ErrMsg + "=>" + model.Ex.GetErrMsg();
                }
                else if (string.IsNullOrEmpty(model.ErrMsg))
                {
                    exeMsg = model.ErrMsg;
                }
                if (!string.IsNullOrEmpty(exeMsg))
                {
                    LoggerHandler.Error(this, string.Format("接口{0}第{1}行执行错误:{2}", apiModel.Id, model.dataIndex, exeMsg), model.Ex);
                }
                // The message reports request success (ReqSuccess) and logic success (Success)
                // separately, with any error text appended.
                model.ResultMsg = string.Format("请求{0}，逻辑{1}{2}", model.ReqSuccess ? "成功" : "失败", model.Success ? "成功" : "失败", string.IsNullOrEmpty(exeMsg) ? "" : "，但过程中有错误:" + exeMsg);
            }
            // Logs every model that had a URL, including those stopped by GoOn, so failures in
            // parameter building are recorded too.
            WirteLog(model);
            // Throttles the debug line per API id. DateTime.MinValue makes the first call always
            // log. Example: a line at 10:00:00 suppresses calls at 10:03:00, and a call at
            // 10:05:01 (301 seconds later) logs again.
            DateTime logTime = DateTime.MinValue;
            if (logCacheDic.ContainsKey(apiModel.Id))
            {
                logTime = logCacheDic[apiModel.Id];
            }
            if ((DateTime.Now - logTime).TotalSeconds > 300)
            {
                logCacheDic[apiModel.Id] = DateTime.Now;
                // Adds one to dataIndex so the row number here is 1-based, unlike the 0-based
                // number in the error line above.
                LoggerHandler.Debug(this, String.Format("接口{0}第{1}行数据请求{2}，逻辑{3}", apiModel.Id, model.dataIndex + 1, model.ReqSuccess ? "成功" : "失败", model.Success ? "成功" : "失败"));
            }
        }

        bool isDebug
        {
            get
            {
                var ret = StructUtil.ToBoolean(WebConfigUtil.Get("debug", ""));
                if (!ret)
                {
                    ret = true;
                }
                return ret;
            }
        }


        /// <summary>
        /// 写请求日志
        /// </summary>
        /// <param name="model"></param>
        void WirteLog(ApiReqModel model)
        {
            // Writes one row to p_systemEventApiLogTab for the model and, on any failure, an extra
            // row to p_systemEventApiErrorLogTab. Any exception while logging is discarded, so
            // logging never interrupts the run.
            try
            {
                // Skips logging only for a fully successful request that has no error text and no
                // custom message, and only when not in debug.
                if (!isDebug && model.Success && string.IsNullOrEmpty(model.ErrMsg) && !model.CusResultMsg) return;
                string dataStr = "";
                var dRow = model.sourceRow;
                if (dRow != null && isDebug)
                {
                    // Clones the table schema and copies just this row, so only the current source
                    // row is serialized; single quotes are doubled for embedding in SQL text.
                    var tab = dRow.Table.Clone();
                    var row = tab.NewRow();
                    row.ItemArray = dRow.ItemArray;
                    tab.Rows.Add(row);
                    dataStr = JSON.Encode(tab).Replace("'", "''");
                }
                // Outside debug, a successful request stores empty strings for the bulky fields
                // (parameters, source row, event data, raw response) and keeps only status fields.
                var pram = new Hashtable()
                {
                    {"id",model.LogId},
                    {"url",model.ReqPms==null?"":model.ReqPms.Url},
                    {"data",(!isDebug&&model.Success)?"":JSON.Encode(model.AllPms)},
                    {"datasourcerow",(!isDebug&&model.Success)?"":dataStr},
                    {"pmshashdata",(!isDebug&&model.Success)?"":JSON.Encode(moduleEventHashTab).Replace("'","''")},
                    {"succeed",model.ReqSuccess},
                    {"returncode",model.SuccessValue},
                    {"returnmsg",(!isDebug&&model.Success)?"":model.Result},
                    {"msg",model.ResultMsg},
                    {"action",apiModel.actionType},
                    {"pushstate",""},
                    {"isrepeater",string.IsNullOrEmpty( apiModel.RepeaterUrl)?"0":"1"},
                    {"eventid",apiModel.Id},
                    {"dataindex",model.dataIndex},
                    {"senddate",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                };
                // AddOrUpdTable keys on "id". The returned other value is kept as LogId, so a
                // later write for the same model passes that id back as the key.
                var pm = moduleImpl.AddOrUpdTable(new ArrayList() { pram }, "p_systemEventApiLogTab", "id");
                model.LogId = StructUtil.ToInt32(pm.other);

                // An error row is added when either the request or the logic failed. errortype
                // distinguishes a failed request from a bad response.
                if (!model.ReqSuccess || !model.Success)
                {
                    var errParam = new Hashtable()
                    {
                        {"logid",model.LogId},
                        {"errortype",model.ReqSuccess?"返回数据错误":"接口请求错误"},
                        {"errormessage",model.ErrMsg},
                        {"senddate",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                    };
                    moduleImpl.AddOrUpdTable(new ArrayList() { errParam }, "p_systemEventApiErrorLogTab", "logid");
                }


            }
            catch
            {
            }
        }

        /// <summary>
        /// 为参数设置值
        /// </summary>
        Dictionary<int, Hashtable> SetPmsValue(ApiReqModel model, IList<ApiPmModel> pmsRows, DataRow sourceRow)
        {
            // Builds the outgoing parameter groups. Child parameters of a union (IsUnionPm) are
            // resolved inside their parent, and response parameters (PmType 1) are read in
            // DecodeResult, so both are excluded. The rest are processed in OrderId order. A
            // duplicate name within one type makes Hashtable.Add throw, and the method then
            // returns null.
            try
            {
                Dictionary<int, Hashtable> DicPms = new Dictionary<int, Hashtable>();

                if (pmsRows != null && pmsRows.Count > 0)
                {
                    List<ApiPmModel> pms = pmsRows.Where(n => !n.IsUnionPm && n.PmType != 1).OrderBy(n => n.OrderId).ToList();
                    foreach (var p in pms)
                    {
                        // Groups parameters by PmType: the code treats 0 as query-string and 2 as
                        // header parameters, and ApiReqModel reads its GetPms, PostPms and Headers
                        // from these groups.
                        if (!DicPms.ContainsKey(p.PmType))
                        {
                            DicPms[p.PmType] = new Hashtable();
                        }
                        DicPms[p.PmType].Add(p.Name, GetPmValue(model, pmsRows, p, sourceRow, null));
                    }
                }
                return DicPms;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// 获取常规参数值
        /// </summary>
        object GetPmValue(ApiReqModel model, IList<ApiPmModel> pmsRows, ApiPmModel pmsRow, DataRow sourceRow, DataRow pmSourceRow)
        {
            // Resolves one parameter value. A cached PmValue wins; otherwise ValueType "1" builds
            // an object from child parameters, "2" builds a list from a SQL query, and anything
            // else yields a single scalar. Any exception returns an empty string.
            try
            {
                // Supplies the "{token}" placeholder as the last substitution step; calling
                // GetToken here reads the database only while no token is held.
                var err = new Hashtable()
                {
                    { "token", GetToken(apiModel) }
                };
                var name = pmsRow.Name ?? "";
                var value = pmsRow.Value ?? "";
                // ValueType is compared as its string form against "1" and "2"; any other value
                // falls to the scalar branch.
                var valueType = pmsRow.ValueType.ToString() ?? "";
                if (pmsRow.PmValue != null)
                {
                    return pmsRow.PmValue;
                }
                switch (valueType)
                {
                    case "1":
                        return GetUnionPmValue(model, pmsRows, pmsRow, sourceRow, null);
                    case "2":
                        // List parameter: the rows of an "@" query become list items, and
                        // placeholders are filled from event data, master data, the source row,
                        // the parent parameter row, and the token, in that order.
                        IList plist = new ArrayList();
                        var pmsDataSourceSql = pmsRow.PmsDataSource ?? "";
                        var exeSqlresult = new DataTable();
                        if (!string.IsNullOrEmpty(pmsDataSourceSql) && pmsDataSourceSql.StartsWith("@"))
                        {
                            try
                            {
                                pmsDataSourceSql = ApiUtil.Replace(pmsDataSourceSql, "@", "");
                                pmsDataSourceSql = ApiUtil.ReplaceHashtableValue(pmsDataSourceSql, moduleEventHashTab);
                                pmsDataSourceSql = ApiUtil.ReplaceHashtableValue(pmsDataSourceSql, masterData);
                                pmsDataSourceSql = ApiUtil.ReplaceRowValue(pmsDataSourceSql, sourceRow);
                                if (pmSourceRow != null)
                                {
                                    pmsDataSourceSql = ApiUtil.ReplaceRowValue(pmsDataSourceSql, pmSourceRow);
                                }
                                pmsDataSourceSql = ApiUtil.ReplaceHashtableValue(pmsDataSourceSql, err);
                                exeSqlresult = adsOperater.ExecuteDataTable(pmsDataSourceSql, true);
                            }
                            catch (Exception ex)
                            {
                                // A failed query stops the request for this model; exeSqlresult
                                // stays an empty table, so the fallback below still adds one item.
                                model.GoOn = false;
                                model.Ex = ex;
                                model.ErrMsg = string.Format("sql参数解析出错！参数id{0}", pmsRow.Id);
                            }
                        }

                        // Row shape decides the items. If any parameter names this one as its
                        // union parent, each row becomes a hashtable of those children resolved
                        // with that row. Otherwise a single column gives bare values, and several
                        // columns give one hashtable per row. Example: 2 rows of (id, name) with
                        // no children give a list of two hashtables.
                        if (exeSqlresult != null && exeSqlresult.Rows.Count > 0)
                        {
                            try
                            {
                                if (pmsRows.Any(n => n.UnionPmsId.Equals(pmsRow.Id)))
                                {
                                    plist = exeSqlresult.Rows.Cast<DataRow>().Select(item => GetUnionPmValue(model, pmsRows, pmsRow, sourceRow, item)).ToList();
                                }
                                else
                                {
                                    if (exeSqlresult.Columns.Count == 1)
                                    {
                                        plist = exeSqlresult.Rows.Cast<DataRow>().Select(row => row[0]).ToList();
                                    }
                                    else
                                    {
                                        plist = exeSqlresult.Rows.Cast<DataRow>().Select(row => DataTableUtil.ToHashTable(row)).ToList();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // With no rows, the list holds one item built from child parameters,
                            // which is null when there are none.
                            plist.Add(GetUnionPmValue(model, pmsRows, pmsRow, sourceRow, null));
                        }
                        return plist;
                    default:
                        // Values holding "{" or starting with "@" depend on row or event data, so
                        // they are recalculated each time; other values are cached on the shared
                        // ApiPmModel below and reused for later rows.
                        var pmCanEx = (value.IndexOf("{") > -1) || value.StartsWith("@");
                        if (!string.IsNullOrEmpty(value) && value.StartsWith("@"))
                        {
                            try
                            {
                                value = ApiUtil.Replace(value, "@", "");
                                value = ApiUtil.ReplaceHashtableValue(value, moduleEventHashTab);
                                value = ApiUtil.ReplaceHashtableValue(value, masterData);
                                value = ApiUtil.ReplaceRowValue(value, sourceRow);
                                if (pmSourceRow != null)
                                {
                                    value = ApiUtil.ReplaceRowValue(value, pmSourceRow);
                                }
                                value = ApiUtil.ReplaceHashtableValue(value, err);
                                // A scalar query result becomes its string form, and a null result
                                // becomes an empty string.
                                value = (adsOperater.ExecuteScalar(value, true))?.ToString() ?? "";
                            }
                            catch (Exception ex)
                            {
                                // A failed scalar query empties the value and stops the request
                                // for this model, keeping the parameter id in ErrMsg for the log.
                                value = "";
                                model.GoOn = false;
                                model.Ex = ex;
                                model.ErrMsg = string.Format("sql参数解析出错！参数id{0}", pmsRow.Id);
                            }
                        }
                        else
                        {
                            // Non-query values get the same placeholder order as queries, without
                            // running any SQL.
                            value = ApiUtil.ReplaceHashtableValue(value, moduleEventHashTab);
                            value = ApiUtil.ReplaceHashtableValue(value, masterData);
                            value = ApiUtil.ReplaceRowValue(value, sourceRow);
                            if (pmSourceRow != null)
                            {
                                value = ApiUtil.ReplaceRowValue(value, pmSourceRow);
                            }
                            value = ApiUtil.ReplaceHashtableValue(value, err);
                        }
                        // Encryption is applied to the final string before type conversion, so a
                        // numeric data type converts the encrypted text.
                        value = EncryptHelper.Encrypt(value, pmsRow.ValueEncryptType, pmsRow.EncryptKey);
                        object retValue = value;
                        // ValueDataType 1 converts to Int32 and 2 to Decimal through StructUtil;
                        // any other value keeps the string.
                        switch (pmsRow.ValueDataType)
                        {

                            case 1:
                                retValue = StructUtil.ToInt32(value);
                                break;
                            case 2:
                                retValue = StructUtil.ToDecimal(value);
                                break;
                            default:
                                retValue = value;
                                break;
                        }
                        if (!pmCanEx)
                        {
                            // Caching happens only after encryption and conversion, so later calls
                            // return the finished value directly.
                            pmsRow.PmValue = retValue;
                        }
                        return retValue;
                }


            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// Builds a hashtable of the child parameters whose UnionPmsId equals this parameter's id,
        /// keyed by child name and resolved recursively through GetPmValue with the given row. Null
        /// child values are left out, and null is returned when there are no children.
        /// </summary>
        object GetUnionPmValue(ApiReqModel model, IList<ApiPmModel> pmsRows, ApiPmModel pmsRow, DataRow sourceRow, DataRow pmSourceRow)
        {
            var unionPms = pmsRows.Where(n => n.UnionPmsId.Equals(pmsRow.Id)).ToList();
            if (unionPms != null && unionPms.Count > 0)
            {
                var values = new Hashtable();
                foreach (var u in unionPms)
                {
                    var uvalue = GetPmValue(model, pmsRows, u, sourceRow, pmSourceRow);
                    if (uvalue != null)
                    {
                        values.Add(u.Name, uvalue);
                    }
                }
                return values;
            }
            return null;
        }

        /// <summary>
        /// 生成请求参数
        /// </summary>
        /// <param name="apiReqModel"></param>
        /// <returns></returns>
        private RequestParams CreateRequestParams(ApiReqModel apiReqModel)
        {
            // Builds the outgoing request. "{token}" in the URL is replaced, query-string
            // parameters are appended, and queryData is rebuilt from the resulting URL so later
            // actions can read those values.
            try
            {
                var api = apiReqModel.apiModel;
                var sourceRow = apiReqModel.sourceRow;
                var pms = apiReqModel.AllPms;

                var url = (api.Url ?? "").Replace("{token}", GetToken(api));

                url = ApiUtil.SetUrlQueryStr(url, apiReqModel.GetPms);

                queryData = ApiUtil.QueryStrToHashe(url);

                var getPms = api.Pms.Where(n => n.PmType == 0).ToList();
                var headerPms = api.Pms.Where(n => n.PmType == 2).ToList();
                var postPms = getPms.Where(n => n.UnionPmsId == 0).ToList();

                RequestParams reqPms = new RequestParams(url);

                // With a repeater URL configured, the request is POSTed to that URL. The body
                // describes the real request: its method, headers, post parameters, request and
                // response data types, and the real URL under "repeaterUrl".
                if (!string.IsNullOrWhiteSpace(api.RepeaterUrl))
                {
                    reqPms = new RequestParams(api.RepeaterUrl);
                    reqPms.Method = "POST";
                    Dictionary<string, string> dataModel = new Dictionary<string, string>();
                    dataModel.Add("method", api.Method);
                    dataModel.Add("header", JsonConvert.SerializeObject(apiReqModel.Headers ?? new Dictionary<string, string>()));
                    dataModel.Add("data", JsonConvert.SerializeObject(apiReqModel.PostPms ?? new Hashtable()));
                    dataModel.Add("dataType", ((int)api.ReqDataType).ToString() ?? "");
                    dataModel.Add("resDataType", ((int)api.ResDataType).ToString() ?? "");
                    dataModel.Add("repeaterUrl", url);
                    reqPms.SendData = dataModel;
                }
                else
                {

                    reqPms.DataType = api.ReqDataType;
                    reqPms.Method = api.Method;
                    reqPms.ResDataType = api.ResDataType;
                    reqPms.ContentType = api.ContentType;

                    // A prepared SendBody takes precedence over post parameters. Only post
                    // parameters are copied into queryData, overwriting query-string values with
                    // the same key.
                    if (!string.IsNullOrEmpty(apiReqModel.SendBody))
                    {
                        reqPms.SendData = apiReqModel.SendBody;
                    }
                    else if (apiReqModel.PostPms != null)
                    {
                        reqPms.SendData = apiReqModel.PostPms;
                        foreach (DictionaryEntry item in apiReqModel.PostPms)
                        {
                            queryData[item.Key] = item.Value;
                        }
                    }
                    reqPms.Header = apiReqModel.Headers;
                }

                // Reuses the handler's cookie container, creating it on first use, so every row
                // and retry shares one session.
                reqPms.Cookie = cookie = cookie ?? new CookieContainer();
                // Only error-type messages from the request are written to the error log; other
                // messages are dropped.
                reqPms.ShowInfo += (msg, infoType) =>
                {
                    if (infoType == InfoType.Error)
                    {
                        LoggerHandler.Error(this, msg);
                    }
                };
                return reqPms;
            }
            catch (Exception ex)
            {
                // On failure the exception and message are stored on the model, and GoOn is
                // cleared so DoSend skips sending.
                apiReqModel.Ex = ex;
                apiReqModel.ErrMsg = "生成参数出错！";
                apiReqModel.GoOn = false;
                return null;
            }
        }
        /// <summary>
        /// 解析返回值
        /// </summary>
        /// <param name="model"></param>
        /// <param name="reqPms"></param>
        void DecodeResult(ApiReqModel model, RequestParams reqPms)
        {
            // Parses the reply only when a JSON result exists. Each response parameter (PmType 1)
            // is read by regex, JSON path or XML pattern, according to the response data type,
            // into ResultPms under its lowercased name. Any exception clears GoOn and records a
            // parse error.
            try
            {
                if (reqPms.JResult != null)
                {
                    model.ResultPms = new Hashtable();
                    foreach (var m in apiModel.Pms)
                    {
                        if (m.PmType == 1)//解析返回值
                        {
                            switch (apiModel.ResDataType)
                            {
                                case SendDataType.Script://正则
                                    var pmConfig = m.Value;
                                    // With no pattern configured, the whole response text is used
                                    // as the regex pattern.
                                    var patterString = !string.IsNullOrEmpty(pmConfig) ? pmConfig : reqPms.Result;
                                    var temp = reqPms.Result;
                                    model.ResultPms.Add((m.Name ?? "").ToLower(), ApiUtil.GetRegexValueStr(patterString, temp));
                                    break;
                                case SendDataType.Json://json
                                    var returnJson = reqPms.JResult;
                                    model.ResultPms.Add((m.Name ?? "").ToLower(), (ApiUtil.GetJSONValue(returnJson, m.Value)));
                                    break;
                                case SendDataType.Xml://xml
                                    var returnStr = reqPms.Result;
                                    var patterStr = !string.IsNullOrEmpty(m.Value) ? m.Value : "";
                                    model.ResultPms.Add((m.Name ?? "").ToLower(), ApiUtil.GetXmlValueStr(patterStr, returnStr));
                                    break;
                            }
                        }
                    }
                    // SuccessValue comes from a configured "success" parameter, falling back to
                    // the "success" path of the JSON reply when that is missing or empty.
                    if (model.ResultPms.ContainsKey("success"))
                    {
                        model.SuccessValue = model.ResultPms["success"]?.ToString() ?? "";
                    }
                    if (string.IsNullOrEmpty(model.SuccessValue))
                    {
                        model.SuccessValue = ApiUtil.GetJSONValue(reqPms.JResult, "success")?.ToString() ?? "";
                    }
                    // ResultValue comes from a "result" parameter; UpdateToken reads it as the new
                    // token when this handler fetches a token.
                    if (model.ResultPms.ContainsKey("result"))
                    {
                        model.ResultValue = model.ResultPms["result"]?.ToString() ?? "";
                    }
                    var cusMsg = apiModel.CustomMsg;

                    // The custom message template is filled from response parameters, event data,
                    // master data and then the JSON reply. An "@" prefix runs it as scalar SQL and
                    // sets CusResultMsg, which makes WirteLog record the message even on success;
                    // otherwise the filled text is the message.
                    if (!string.IsNullOrEmpty(cusMsg))
                    {
                        var cusMsgValue = ApiUtil.ReplaceHashtableValue(cusMsg, model.ResultPms);
                        cusMsgValue = ApiUtil.ReplaceHashtableValue(cusMsgValue, moduleEventHashTab);
                        cusMsgValue = ApiUtil.ReplaceHashtableValue(cusMsgValue, masterData);

                        cusMsgValue = ApiUtil.ReplaceJsonValue(reqPms.JResult, cusMsgValue);
                        if (cusMsgValue.StartsWith("@"))
                        {
                            try
                            {
                                model.ResultMsg = (adsOperater.ExecuteScalar(cusMsgValue.TrimStart('@'), true))?.ToString() ?? "";
                                model.CusResultMsg = true;
                            }
                            catch (Exception ex)
                            {
                                model.Ex = ex;
                                model.ErrMsg = "解析自定义信息出错！";
                            }
                        }
                        else
                        {
                            model.ResultMsg = cusMsgValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                model.GoOn = false;
                model.Ex = ex;
                model.ErrMsg = "返回数据解析出错！";
            }
        }


        /// <summary>
        /// Runs before-actions (AType 0). Actions are loaded once per ApiModel and cached on it,
        /// then each "@" action runs with event, source-row, master and query values. With no
        /// before-actions, the model-level beforeAction runs instead, without source-row values.
        /// Any exception is discarded and the request still goes ahead.
        /// </summary>
        void OnBefore(ApiReqModel model)
        {
            try
            {
                List<ApiAction> acts = null;
                if (apiModel.Actions == null)
                {
                    // The cache is shared with OnFinsh and DoNoDataAction, which read AType 1 and
                    // AType 2 from the same list.
                    apiModel.Actions = dataImpl.GetApiAction(apiModel.Id).Rows.Cast<DataRow>().Select(pmRow => new ApiAction(pmRow)).ToList();
                }
                if (apiModel.Actions != null)
                {
                    acts = apiModel.Actions.Where(a => a.AType == 0).ToList();
                }
                if (acts != null && acts.Count > 0)
                {
                    foreach (var act in acts)
                    {
                        if (!string.IsNullOrEmpty(act.Action) && act.Action.StartsWith("@"))
                        {
                            var sqlcom = ApiUtil.ReplaceHashtableValue(act.Action, moduleEventHashTab);
                            sqlcom = ApiUtil.ReplaceRowValue(sqlcom, model.sourceRow);
                            sqlcom = ApiUtil.ReplaceHashtableValue(sqlcom, masterData);
                            sqlcom = ApiUtil.ReplaceHashtableValue(sqlcom, queryData);
                            adsOperater.ExecuteNonQuery(ApiUtil.Replace(sqlcom, "@", ""), true);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(apiModel.beforeAction) && apiModel.beforeAction.StartsWith("@"))
                    {
                        var beforeCommandTxt = ApiUtil.ReplaceHashtableValue(apiModel.beforeAction, moduleEventHashTab);
                        beforeCommandTxt = ApiUtil.ReplaceHashtableValue(beforeCommandTxt, masterData);
                        beforeCommandTxt = ApiUtil.ReplaceHashtableValue(beforeCommandTxt, queryData);
                        adsOperater.ExecuteNonQuery(ApiUtil.Replace(beforeCommandTxt, "@", ""), true);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 发送完成后操作
        /// </summary>
        void OnFinsh(ApiReqModel model, RequestParams reqPms)
        {
            // Runs finish actions only for a successful request. Each AType 1 action goes through
            // DoFinshAction; when there are none, DoFinshAction runs once with null so the
            // model-level finish settings apply. Exceptions are recorded on the model and do not
            // stop logging.
            try
            {
                if (reqPms.Success)
                {
                    List<ApiAction> acts = null;
                    if (apiModel.Actions == null)
                    {
                        apiModel.Actions = dataImpl.GetApiAction(apiModel.Id).Rows.Cast<DataRow>().Select(pmRow => new ApiAction(pmRow)).ToList();
                    }
                    if (apiModel.Actions != null)
                    {
                        acts = apiModel.Actions.Where(a => a.AType == 1).ToList();
                    }
                    if (acts != null && acts.Count > 0)
                    {
                        foreach (var act in acts)
                        {
                            DoFinshAction(model, reqPms, act);
                        }
                    }
                    else
                    {
                        DoFinshAction(model, reqPms, null);
                    }
                }
            }
            catch (Exception ex)
            {
                model.Ex = ex;
                model.ErrMsg = "执行完成操作出错";
            }
        }

        /// <summary>
        /// Runs one finish action. The SQL template, data path, data type and order come from the
        /// action, or from the finshAction settings on the ApiModel when the action is null.
        /// finshData starts from the response parameter whose lowercased name matches the data
        /// path.
        /// </summary>
        void DoFinshAction(ApiReqModel model, RequestParams reqPms, ApiAction action)
        {
            model.ResultPms = model.ResultPms ?? new Hashtable();
            var sqlcom = apiModel.finshAction ?? "";
            var dataPm = apiModel.finshDataPm ?? "";
            var dataType = apiModel.finshDataType;
            var dataOrder = apiModel.finshDataOrder;
            if (action != null)
            {
                sqlcom = action.Action;
                dataPm = action.DataPm ?? "";
                dataType = action.DataType;
                dataOrder = action.DataOrder;
            }
            var finshData = model.ResultPms.ContainsKey(dataPm.ToLower()) ? model.ResultPms[dataPm.ToLower()] : null;
            // A template containing both "{" and "}" is expanded from response data into one or
            // more statements. A template without them runs once as written after "@" is removed,
            // with no substitution.
            var isAutoRow = !string.IsNullOrEmpty(sqlcom) && sqlcom.Contains("{") && sqlcom.Contains("}");
            if (isAutoRow)
            {
                StringBuilder sb = new StringBuilder();
                // dataOrder 1 walks the data from last to first. Example: an array of 3 elements
                // is visited at indices 2, 1, 0; any other order visits 0, 1, 2.
                var isAsc = dataOrder == 1;
                int i = 0;
                switch (apiModel.ResDataType)
                {
                    case SendDataType.Json:
                        // Falls back to reading the data path straight from the JSON reply; an
                        // empty path with nothing found uses the whole reply.
                        if (finshData == null && reqPms.JResult != null)
                        {
                            finshData = ApiUtil.GetJSONValue(reqPms.JResult, dataPm);
                        }
                        if (string.IsNullOrEmpty(dataPm) && finshData == null)
                        {
                            finshData = reqPms.JResult;
                        }
                        if (finshData == null)
                        {
                            break;
                        }
                        // An array with data type 1 produces one statement per element; other data
                        // is handled as a single object below.
                        if ((finshData is JArray) && dataType == 1)
                        {
                            var arr = (JArray)finshData;
                            if (arr.Count > 0)
                            {
                                for (int n = isAsc ? arr.Count - 1 : 0; isAsc ? n >= 0 : n < arr.Count; n += isAsc ? -1 : 1)
                                {
                                    var result = arr[n];
                                    if (sqlcom.StartsWith("@"))
                                    {
                                        // Per element, the order is: cached "{@...}" subqueries,
                                        // source row, event data, master data, query data, then
                                        // the element, then the top-level reply. Object elements
                                        // fill named fields after EscapeSqlToken; scalar elements
                                        // fill "{value}" and "{}" with single quotes doubled.
                                        var sqlcomvalue = ReplaceSqlVal(sqlcom);
                                        sqlcomvalue = ApiUtil.ReplaceRowValue(sqlcomvalue, model.sourceRow);
                                        sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, moduleEventHashTab);
                                        sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, masterData);
                                        sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, queryData);
                                        if (result.Type == JTokenType.Object)
                                        {
                                            sqlcomvalue = ApiUtil.ReplaceJsonValue((JObject)ApiHandlerModel.EscapeSqlToken(result), sqlcomvalue);
                                        }
                                        else
                                        {
                                            sqlcomvalue = sqlcomvalue.Replace("{value}", (result + "").Replace("'", "''"));
                                            sqlcomvalue = sqlcomvalue.Replace("{}", (result + "").Replace("'", "''"));
                                        }
                                        sqlcomvalue = ApiUtil.ReplaceJsonValue(ApiHandlerModel.EscapeSqlToken(reqPms.JResult) as JObject, sqlcomvalue);
                                        sb.Append(ApiUtil.Replace(sqlcomvalue, "@", ""));
                                        sb.Append(';');
                                        // Statements are joined with ';' and flushed once the
                                        // count passes 1000. Example: 2500 elements flush at 1001
                                        // and 2002 statements, and the remaining 498 run at the
                                        // end of the method.
                                        i++;
                                        if (i > 1000)
                                        {
                                            adsOperater.ExecuteNonQuery(sb.ToString(), true);
                                            sb.Clear();
                                            i = 0;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An empty array counts as no data, so the no-data actions (AType
                                // 2) run instead.
                                DoNoDataAction(model, reqPms);
                            }
                        }
                        else
                        {
                            // Anything that is not a JObject makes this cast throw, which OnFinsh
                            // records as a finish-action error.
                            var obj = (JObject)finshData;
                            if (sqlcom.StartsWith("@"))
                            {
                                string sqlcomvalue;
                                // With data type 1 and an object, each template placeholder is
                                // read from the object. Array values give one value per index, and
                                // several arrays are matched by index.
                                if (dataType == 1)
                                {
                                    var pms = PublicUtil.GetParamValue(sqlcom);
                                    if (pms.Count > 0)
                                    {
                                        Dictionary<string, string[]> ps = new Dictionary<string, string[]>();
                                        int tag = 0;
                                        bool hasArrParm = false;
                                        foreach (var p in pms)
                                        {
                                            var val = ApiUtil.GetJSONValue(obj, p);
                                            // A non-array value is wrapped as a one-item array, so
                                            // every entry in ps can be indexed the same way below.
                                            var valStrs = new string[] { val.ToString() };
                                            if (val is JArray)//相同属性是数组，且还是多个字段是数组，那么这字段的下标都是一致，这样才能对应起来
                                            {
                                                var jarr = (JArray)val;
                                                tag = Math.Max(tag, jarr.Count);
                                                valStrs = jarr.Select(t => t + "").ToArray();
                                                hasArrParm = true;
                                            }
                                            ps.Add(p.Replace("{", "").Replace("}", ""), valStrs);
                                        }
                                        if (hasArrParm)//有数组属性
                                        {
                                            if (tag > 0)
                                            {
                                                // tag is the longest array length. Shorter entries
                                                // and scalars fall back to their first value.
                                                // Example: {a} = [1,2,3] and {b} = "x" give three
                                                // statements with (1,x), (2,x), (3,x).
                                                for (int n = isAsc ? tag - 1 : 0; isAsc ? n >= 0 : n < tag; n += isAsc ? -1 : 1)
                                                {
                                                    Hashtable tempValPms = new Hashtable();
                                                    foreach (var p in ps)
                                                    {
                                                        var tempVal = p.Value.Length > n ? p.Value[n] : p.Value[0];
                                                        tempValPms[p.Key] = tempVal;
                                                    }
                                                    sqlcomvalue = ReplaceSqlVal(sqlcom);
                                                    sqlcomvalue = ApiUtil.ReplaceRowValue(sqlcomvalue, model.sourceRow);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, moduleEventHashTab);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, masterData);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, tempValPms);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, queryData);
                                                    sb.Append(ApiUtil.Replace(sqlcomvalue, "@", ""));
                                                    sb.Append(';');
                                                    i++;
                                                    if (i > 1000)
                                                    {
                                                        adsOperater.ExecuteNonQuery(sb.ToString(), true);
                                                        sb.Clear();
                                                        i = 0;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A length of 0 means every array was empty, so the
                                                // no-data actions run.
                                                DoNoDataAction(model, reqPms);
                                            }
                                        }
                                        else if (string.IsNullOrEmpty(dataPm))
                                        {
                                            foreach (var p in obj)
                                            {
                                                var pobj = p.Value;
                                                if (sqlcom.StartsWith("@"))
                                                {
                                                    sqlcomvalue = ReplaceSqlVal(sqlcom);
                                                    sqlcomvalue = ApiUtil.ReplaceRowValue(sqlcomvalue, model.sourceRow);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, moduleEventHashTab);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, masterData);
                                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, queryData);
                                                    if (pobj.Type == JTokenType.Object)
                                                    {
                                                        sqlcomvalue = ApiUtil.ReplaceJsonValue((JObject)pobj, sqlcomvalue);
                                                    }
                                                    else
                                                    {
                                                        sqlcomvalue = sqlcomvalue.Replace("{value}", pobj + "");
                                                        sqlcomvalue = sqlcomvalue.Replace("{}", pobj + "");
                                                    }
                                                    sqlcomvalue = ApiUtil.ReplaceJsonValue(reqPms.JResult, sqlcomvalue);
                                                    sb.Append(ApiUtil.Replace(sqlcomvalue, "@", ""));
                                                    sb.Append(';');
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no array values but a data path set, nothing is
                                            // generated and the no-data actions run.
                                            DoNoDataAction(model, reqPms);
                                        }
                                    }
                                    else
                                    {
                                        DoNoDataAction(model, reqPms);
                                    }
                                }
                                else
                                {
                                    // Any data type other than 1 builds a single statement from
                                    // the object's fields, then the reply's fields, then query
                                    // data.
                                    sqlcomvalue = ReplaceSqlVal(sqlcom);
                                    sqlcomvalue = ApiUtil.ReplaceRowValue(sqlcomvalue, model.sourceRow);
                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, moduleEventHashTab);
                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, masterData);
                                    sqlcomvalue = ApiUtil.ReplaceJsonValue(obj, sqlcomvalue);
                                    sqlcomvalue = ApiUtil.ReplaceJsonValue(reqPms.JResult, sqlcomvalue);
                                    sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, queryData);
                                    sb.Append(ApiUtil.Replace(sqlcomvalue, "@", ""));
                                    sb.Append(';');
                                }

                            }
                        }
                        break;
                    case SendDataType.Xml:
                        break;
                    case SendDataType.Script:
                        break;
                }
                // Runs the statements left after the last batch flush, or all of them when fewer
                // than 1001 were built.
                if (sb.Length > 0)
                {
                    adsOperater.ExecuteNonQuery(sb.ToString(), true);
                }

            }
            else if (!string.IsNullOrEmpty(sqlcom) && sqlcom.StartsWith("@"))
            {
                adsOperater.ExecuteNonQuery(ApiUtil.Replace(sqlcom, "@", ""), true);
            }
        }
        /// <summary>
        /// 执行无数据操作
        /// </summary>
        /// <param name="model"></param>
        /// <param name="reqPms"></param>
        void DoNoDataAction(ApiReqModel model, RequestParams reqPms)
        {
            // Runs the no-data actions (AType 2) from the already-loaded action list, filling
            // source-row, event, master and query values; no response data is used. Nothing runs
            // if OnFinsh has not loaded the action list.
            List<ApiAction> acts = null;
            if (apiModel.Actions != null)
            {
                acts = apiModel.Actions.Where(a => a.AType == 2).ToList();
            }
            if (acts != null)
            {
                foreach (var act in acts)
                {
                    var sqlcom = act.Action;
                    if (sqlcom.StartsWith("@"))
                    {
                        var sqlcomvalue = ReplaceSqlVal(sqlcom);
                        sqlcomvalue = ApiUtil.ReplaceRowValue(sqlcomvalue, model.sourceRow);
                        sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, moduleEventHashTab);
                        sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, masterData);
                        sqlcomvalue = ApiUtil.ReplaceHashtableValue(sqlcomvalue, queryData);
                        adsOperater.ExecuteNonQuery(ApiUtil.Replace(sqlcomvalue, "@", ""), true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the held token, and reads it from the database only while it is empty. With
        /// TokenType 0, the stored dynamicToken of the token API record is read; a failed read
        /// leaves the token empty, so the next call tries again.
        /// </summary>
        string GetToken(ApiModel api)
        {
            if (string.IsNullOrEmpty(token))
            {
                try
                {
                    if (!string.IsNullOrEmpty(api.TokenApiId.ToString() ?? "") && api.TokenType == 0)
                    {
                        var sql = "select dynamicToken from p_systemeventapitab where id='{0}'";
                        sql = string.Format(sql, api.TokenApiId);
                        token = (adsOperater.ExecuteScalar(sql, true))?.ToString() ?? "";
                    }
                }
                catch (Exception ex)
                {
                    //执行token获取出问题
                }
            }
            return token;
        }

        /// <summary>
        /// Fetches a fresh token by running the token API through a nested handler built from its
        /// stored record and parameters. The first request's ResultValue becomes the token when
        /// that request succeeds, and is written back to dynamicToken so GetToken can reuse it.
        /// Exceptions leave the current token unchanged.
        /// </summary>
        void UpdateToken(ApiModel api, DataRow sourceRow)
        {
            try
            {
                string sql = string.Format("select * from p_systemEventApiTab where id='{0}'", api.TokenApiId);
                var dt = adsOperater.ExecuteDataTable(sql, true);
                if (dt.Rows.Count > 0)
                {
                    var dr = dt.Rows[0];
                    var tokenApi = new ApiModel(dr)
                    {
                        Pms = dataImpl.GetApiPms(StructUtil.ToInt32(DataTableUtil.Get(dr, "id", null))).Rows.Cast<DataRow>().Select(pmRow => new ApiPmModel(pmRow)).ToList()
                    };
                    // A shallow copy, so replacing masterdata with the current source row does not
                    // change this handler's own event table.
                    var clonemoduleEventHashTab = new Hashtable(moduleEventHashTab);
                    clonemoduleEventHashTab["masterdata"] = DataTableUtil.ToHashTable(sourceRow);
                    ApiHandlerModel_V2 model = new ApiHandlerModel_V2(tokenApi, dataImpl, clonemoduleEventHashTab);
                    model.Start();
                    // Only the first request model of the nested run is read, even when the token
                    // API's data source yields several rows.
                    if (model.reqModels.Count > 0)
                    {
                        if (model.reqModels[0].Success)
                        {
                            token = model.reqModels[0].ResultValue;
                            var msql = "update p_systemEventApiTab set dynamicToken = '{0}' where id='{1}'";
                            msql = string.Format(msql, (this.token ?? "").Replace("'", "''"), api.TokenApiId);
                            adsOperater.ExecuteNonQuery(msql, true);
                        }
                    }
                    // Copied whether or not the token call succeeded, so cookies set by the token
                    // endpoint carry into this handler's requests.
                    this.cookie = model.cookie;
                }
            }
            catch (Exception ex)
            {
                //执行token获取出问题
            }
        }

        /// <summary>
        /// Replaces each "{@...}" placeholder with the result of its subquery, wrapped in braces.
        /// The subquery is lowercased and has doubled quotes undone before it runs. Results are
        /// cached in apiModel.PmCache, keyed by the hash of the lowercased text with spaces
        /// removed, for the whole run. This runs before any row values are substituted, so the
        /// subquery text is the same on every row. Example: the same subquery in 500 array-element
        /// statements runs once.
        /// </summary>
        string ReplaceSqlVal(string sql)
        {
            if (!string.IsNullOrWhiteSpace(sql))
            {
                var pmsList = PublicUtil.GetParamValue(sql);
                foreach (var pper in pmsList)
                {
                    var pm = pper.Replace("}", "").Replace("{", "").ToLower().Replace("''", "'");
                    var qty = pm.Replace(" ", "").GetHashCode() + "";
                    if (pm.StartsWith("@"))
                    {
                        if (apiModel.PmCache.ContainsKey(qty))
                        {
                            // A cache hit reuses the earlier result without touching the database.
                            sql = sql.Replace(pper, "{" + apiModel.PmCache[qty] + "}");
                        }
                        else
                        {
                            // A null result concatenated with "" becomes an empty string, giving
                            // "{}" in the SQL.
                            var pmvalue = adsOperater.ExecuteScalar(pm.Trim('@'), true) + "";
                            sql = sql.Replace(pper, "{" + pmvalue + "}");
                            apiModel.PmCache[qty] = pmvalue;
                        }
                    }
                }
            }
            return sql;
        }

        #endregion
    }
}
