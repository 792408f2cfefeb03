/*
 * Pushes data to externally configured APIs, either when a module event fires or on repeating
 * timers started at application start. For an event, OnEvent turns the event object into a
 * lowercase-keyed Hashtable and loads the API rows matching its operevent, moduleid and
 * contextmenuid. It filters those rows and builds one ApiHandlerModel per API, rebuilding the
 * model from a stored log row when the API is set to re-push a failed send. It then sends the
 * models and records each result in p_systemEventApiLogTab and p_systemEventApiErrorLogTab,
 * creating or extending those tables first. App_Start calls OnLoop_v2, which starts one Timer per
 * distinct delay. The remaining static and instance helpers fill {name} placeholders from JSON,
 * Hashtables and DataRows.
 */
using Talsanix.WebErp.Core.BLL;
using Talsanix.WebErp.Core.BLL.Abstract;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talsanix.Data.ADO.Template;
using Talsanix.Data.Api.Entities;
using System.Xml;
using System.Xml.Linq;
using Talsanix.Data.ADO.Abstract;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// Reacts to module events through the ModuleEventBase overrides and holds every loop timer for
    /// the life of the handler.
    /// </summary>
    public class ApiHandler :ModuleEventBase
    {

        /// <summary>
        /// A System.Threading.Timer with no live reference can be garbage collected, which stops
        /// its callbacks. Each timer from GetDataSourceLoop is therefore kept in this list.
        /// </summary>
        public List<Timer> timerPools = new List<Timer>();

        public enum ActionType
        {
            Event,
            Loop
        }
        /// <summary>
        /// Public backing field, so a caller can supply a DataImpl before first use. The timer
        /// callbacks build their own instance instead of using this one.
        /// </summary>
        public DataImpl _dataImpl;
        protected DataImpl dataImpl
        {
            // Created lazily on first read, so every later access in this handler shares one
            // DataImpl and its dbOperator.
            get { return _dataImpl ?? (_dataImpl = new DataImpl()); }
            set { _dataImpl = value; }
        }

        /// <summary>
        /// Builds every model before any is sent, so an exception while building sends nothing.
        /// SendEventApiData then skips models that were already sent in the loop case. The same
        /// payload is then passed to ApiLoopHandler.Instance.
        /// </summary>
        public override void OnEvent(object pms)
        {
            List<ApiHandlerModel> apiHandlerModels = new List<ApiHandlerModel>();
            GetEventApiSendData(pms, apiHandlerModels);
            SendEventApiData(apiHandlerModels);

            ApiLoopHandler.Instance.SendEventApi(pms);
        }

        /// <summary>
        /// Fills the caller's list instead of returning one, so OnEvent can pass that same list to
        /// SendEventApiData. Any exception is logged and rethrown, so no sending happens after a
        /// failure here.
        /// </summary>
        public void GetEventApiSendData(object pms, List<ApiHandlerModel> apiHandlerModels)
        {
            try
            {
                // ObjectToHashtable lowercases property names, which is why every lookup below
                // uses lowercase keys. A missing or null value becomes an empty string.
                Hashtable hashtable = ObjectToHashtable(pms);
                var operevent = hashtable.ContainsKey("operevent") ? (hashtable["operevent"]?.ToString() ?? "") : "";
                var moduleId = hashtable.ContainsKey("moduleid") ? (hashtable["moduleid"]?.ToString() ?? "") : "";
                var contextMenuId = hashtable.ContainsKey("contextmenuid") ? (hashtable["contextmenuid"]?.ToString() ?? "") : "";
                var idVal = hashtable.ContainsKey("idvalue") ? (hashtable["idvalue"]?.ToString() ?? "") : "";
                LoggerHandler.Info(this, "执行" + operevent + ",moduleid:" + moduleId + ",contextmenuid:" + contextMenuId + ",idvalue:" + idVal);
                
                // The filters below only run when the returned table has an eTypeCode or
                // disableTag column.
                DataTable tbVal = dataImpl.GetApi(operevent, moduleId, contextMenuId);
                //过滤类型
                if (tbVal.Columns.Contains("eTypeCode") && hashtable.ContainsKey("actype".ToLower()) && hashtable["actype".ToLower()] != null)
                {
                    // Convert.ToInt32 throws on a non-numeric value, and the catch below rethrows
                    // it. An actype of -1 skips the filter. With actype 3, only rows whose
                    // eTypeCode text is exactly "3" are kept.
                    var acType = Convert.ToInt32(hashtable["actype".ToLower()]);
                    if (acType != -1)
                    {
                        // Clone copies only the schema. The CopyToDataTable overload that takes a
                        // target table does not throw on an empty sequence, so filtering out every
                        // row leaves an empty table with the same columns.
                        DataTable newDt = tbVal.Clone();
                        tbVal.AsEnumerable().Where<DataRow>(n => (n["eTypeCode"]?.ToString() ?? "").Equals(acType.ToString() ?? ""))
                                    .CopyToDataTable<DataRow>(newDt, LoadOption.PreserveChanges);
                        tbVal = newDt;
                    }

                }
                //过滤禁用
                if (tbVal.Columns.Contains("disableTag"))
                {
                    DataTable newDt = tbVal.Clone();
                    // Drops rows whose disableTag is the text "0" and keeps all others, including
                    // rows where it is empty or null.
                    tbVal.AsEnumerable().Where<DataRow>(n => !(n["disableTag"]?.ToString() ?? "").Equals("0"))
                                .CopyToDataTable<DataRow>(newDt, LoadOption.PreserveChanges);
                    tbVal = newDt;
                }
                // The "id" key is taken out of the shared Hashtable before it is handed to any
                // ApiHandlerModel below.
                hashtable.Remove("id");
                LoggerHandler.Info(this, string.Format("tbVal.Count = {0}条", tbVal.Rows.Count));
                if (tbVal.Rows.Count > 0)
                {
                    // Runs one GetApiPms query per API row. OnLoop_v2 instead loads all parameters
                    // once and matches them by apiId in memory.
                    var apis = tbVal.Rows.Cast<DataRow>().Select(row => new ApiModel(row)
                    {
                        Pms = dataImpl.GetApiPms(StructUtil.ToInt32(DataTableUtil.Get(row, "id", null))).Rows.Cast<DataRow>().Select(pmRow => new ApiPmModel(pmRow)).ToList()
                    }).ToList();

                    // True only when every API has PmsType 2. In that case each model is sent
                    // right away inside the loop and flagged isExec, so SendEventApiData skips it.
                    // A mixed list leaves all sending to SendEventApiData.
                    bool isLoopApi = apis.Where(n => n.PmsType == 2).Count() == apis.Count;
                    LoggerHandler.Info(this, string.Format("apis.Count = {0}条", apis.Count));
                    #region 同步
                    foreach (var api in apis)
                    {
                        #region 失败重传数据
                        // Re-push path: it ignores the current API row's own settings and rebuilds
                        // the send from the log row named by masterdata.logid. It expects
                        // "masterdata" to hold a Hashtable.
                        if (!string.IsNullOrEmpty(api.FailedRepush) && api.FailedRepush.Equals("1"))
                        {
                            LoggerHandler.Info(this, "执行失败重传数据");
                            Hashtable hashTab = hashtable.Contains("masterdata") ? (Hashtable)hashtable["masterdata"] : null;
                            var logId = hashTab.ContainsKey("logid") ? (hashTab["logid"]?.ToString() ?? "") : "";
                            // The log id is quoted by doubling single quotes because it is placed
                            // inside a SQL string literal.
                            var rowLog = dataImpl.dbOperator.ExecuteDataTable($"select * from p_systemEventApiLogTab where id ='{logId.Replace("'", "''")}'", true);
                            DataRow logRow = rowLog.Rows.Count > 0 ? rowLog.Rows[0] : null;
                            // GetHashTab lowercases column names, so the log columns eventId and
                            // pmsHashData are read back as "eventid" and "pmshashdata".
                            Hashtable hashTabLog = GetHashTab(logRow);
                            var eventId = hashTabLog.ContainsKey("eventid") ? (hashTabLog["eventid"]?.ToString() ?? "") : "";
                            // eventid holds the API configuration Id written by
                            // AfterSendDataWriteLog. The re-push therefore reloads the
                            // configuration that produced the logged send.
                            DataTable tbVal2 = dataImpl.dbOperator.ExecuteDataTable($"select * from p_systemEventApiTab where id = '{eventId.Replace("'", "''")}'", true);
                            if (tbVal2 != null && tbVal2.Rows.Count > 0)
                            {
                                var api2 = new ApiModel(tbVal2.Rows[0])
                                {
                                    Pms = dataImpl.GetApiPms(StructUtil.ToInt32(DataTableUtil.Get(tbVal2.Rows[0], "id", null))).Rows.Cast<DataRow>().Select(pmRow => new ApiPmModel(pmRow)).ToList()
                                };
                                var pmshashdata = hashTabLog.Contains("pmshashdata") ? (hashTabLog["pmshashdata"]?.ToString() ?? "") : "";
                                // pmsHashData holds the serialized moduleEventHashTab from the
                                // original send. The re-pushed model therefore starts from the
                                // original event's values, not the current event's.
                                var pmsHashTab = JsonConvert.DeserializeObject<Hashtable>(pmshashdata);
                                ApiHandlerModel apiHandlerModel = new ApiHandlerModel(dataImpl, pmsHashTab);
                                // IsFailedRepush makes AfterSendDataWriteLog update the existing
                                // error-log row instead of inserting a new log row.
                                api2.IsFailedRepush = true;
                                var repushId = hashTabLog.ContainsKey("id") ? (hashTabLog["id"]?.ToString() ?? "") : "";
                                var datasourcerow = hashTabLog.ContainsKey("datasourcerow") ? (hashTabLog["datasourcerow"]?.ToString() ?? "") : "";
                                var data = hashTabLog.ContainsKey("data") ? (hashTabLog["data"]?.ToString() ?? "") : "";
                                // datasourceRow holds the single-row table JSON written by
                                // AfterSendDataWriteLog, and data holds the serialized send
                                // parameters. Both fall back to empty objects when the stored text
                                // is empty.
                                api2.DataSourceRow =!string.IsNullOrEmpty(datasourcerow)? JsonConvert.DeserializeObject<DataTable>(datasourcerow): new DataTable();
                                api2.RePushSendPmsData = !string.IsNullOrEmpty(data) ? JsonConvert.DeserializeObject<Hashtable>(data) : new Hashtable();
                                // Holds the log row id. AfterSendDataWriteLog uses it as the logId
                                // key of the error-log row it updates.
                                api2.RePushId = repushId;
                                apiHandlerModel.GetApiSendData(api2);
                                if (isLoopApi)
                                {
                                    apiHandlerModel.isExec = true;
                                    apiHandlerModel.DataSend();
                                    if (apiHandlerModel.isWriteLog)
                                    {
                                        AfterSendDataWriteLog(apiHandlerModel, "循环推送", dataImpl);
                                    }
                                }
                                apiHandlerModels.Add(apiHandlerModel);
                            }
                        }
                        #endregion
                        else
                        {
                            LoggerHandler.Info(this, $"执行接口id:{api.Id},url:{api.Url},模块:{moduleId},右键:{contextMenuId},主键:{idVal}");
                            // Every model built in this branch shares the same Hashtable instance
                            // from the event.
                            ApiHandlerModel apiHandlerModel = new ApiHandlerModel(dataImpl, hashtable);
                            apiHandlerModel.GetApiSendData(api);
                            if (isLoopApi)
                            {
                                apiHandlerModel.isExec = true;
                                apiHandlerModel.DataSend();
                                if (apiHandlerModel.isWriteLog)
                                {
                                    AfterSendDataWriteLog(apiHandlerModel, "循环推送", dataImpl);
                                }
                            }
                            apiHandlerModels.Add(apiHandlerModel);


                        }
                    }
                    #endregion
                }

            }
            catch (Exception E)
            {
                // A bare throw keeps the original stack trace after the message is logged.
                LoggerHandler.Info(this, "ERROR:" + E.Message);
                throw;
            }


        }

        /// <summary>
        /// Sends models in list order and logs each one that asks for it, labelled as a manual
        /// push. Null entries and models already sent are skipped. An exception stops the remaining
        /// sends and is rethrown.
        /// </summary>
        public void SendEventApiData(List<ApiHandlerModel> apiHandlerModels)
        {
            try
            {
                foreach (var apiHandlerModel in apiHandlerModels)
                {
                    if (apiHandlerModel != null && !apiHandlerModel.isExec)
                    {
                        apiHandlerModel.DataSend();
                        if (apiHandlerModel.isWriteLog)
                        {
                            AfterSendDataWriteLog(apiHandlerModel, "手动推送", dataImpl);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                LoggerHandler.Info(this, "ERROR:" + E.Message);
                throw;
            }


        }

        /// <summary>
        /// The timer's due time is 0, so the first run starts at once, then every actionDelay
        /// milliseconds on a thread-pool thread. A period of 0 makes the timer fire once, and a
        /// negative value other than -1 makes the Timer constructor throw. If a pass takes longer
        /// than actionDelay, the next callback can start while it is still running.
        /// </summary>
        private void GetDataSourceLoop(List<ApiModel> apis, int actionDelay)
        {

            Timer timer = new Timer(obj =>
            {
                foreach (var api in apis)
                {
                    try
                    {


                        // Each API in each pass gets a new DataImpl and DbTemplate, built from the
                        // inherited connection string and provider name. Timer threads therefore
                        // do not share the lazily created dataImpl.
                        DataImpl dataImpl = new DataImpl() { dbOperator = new DbTemplate(dbOperator.ConnectionString, ProviderName) };

                        LoggerHandler.Info(this, string.Format("执行定时接口=>{0},执行间隔{1}毫秒===========", api.Id, actionDelay));
                        // Loop sends start from an empty Hashtable, so they get no event values.
                        ApiHandlerModel apiHandlerModel = new ApiHandlerModel(dataImpl, new Hashtable());
                        apiHandlerModel.GetApiSendData(api);
                        apiHandlerModel.DataSend();
                        if (apiHandlerModel.isWriteLog)
                        {
                            AfterSendDataWriteLog(apiHandlerModel, "循环推送", dataImpl);
                        }


                    }
                    catch (Exception E)
                    {
                        // Failures are caught per API, so one failing API does not stop the others
                        // in the same pass or stop the timer.
                        LoggerHandler.Info(this, string.Format("执行定时接口=>{0}失败,错误信息：{1}", api.Id, E.Message));
                    }


                }
            }, null, 0, actionDelay);
            timerPools.Add(timer);

        }

        /// <summary>
        /// A null table gives "". A 1×1 table gives its single cell as raw text, which is not
        /// JSON-encoded. Any other table becomes a JSON array of row objects.
        /// </summary>
        private string GetJsonStr(DataTable dataTable, DataRow sourceRow)
        {
            if (dataTable == null) return "";
            else if (dataTable.Rows.Count == 1 && dataTable.Columns.Count == 1) return dataTable.Rows[0][0]?.ToString() ?? "";
            else
            {
                return JsonConvert.SerializeObject(GetJsonJArray(dataTable, sourceRow));
            }
        }

        /// <summary>
        /// Each row becomes a JSON object of column name to text. A cell starting with "@" is run
        /// as SQL, and a cell starting with "!" is run as a procedure call. The result of either
        /// query is nested recursively as an array under that column.
        /// </summary>
        private JArray GetJsonJArray(DataTable dataTable, DataRow sourceRow)
        {
            JArray jArray = new JArray();
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                DataRow row = dataTable.Rows[i];
                JObject jObject = new JObject();
                for (int j = 0; j < dataTable.Columns.Count; j++)
                {
                    DataColumn col = dataTable.Columns[j];
                    var value = row[col]?.ToString() ?? "";
                    DataTable subDt = new DataTable();
                    if (value.StartsWith("@"))
                    {
                        // Only the first "@" is removed. Placeholders are filled from sourceRow
                        // first and then from the current row, so sourceRow wins when both have
                        // the column.
                        var sql = Replace(value, "@", "");
                        if (sql != null)
                        {

                            if (sourceRow != null)
                                sql = ReplaceRowSqlValue(sql, sourceRow);
                            sql = ReplaceRowSqlValue(sql, row);
                            subDt = dataImpl.dbOperator.ExecuteDataTable(sql, true);
                            if (subDt != null)
                            {
                                // A 1×1 result with an empty cell becomes an empty array instead
                                // of an array holding one empty object.
                                if (subDt.Rows.Count == 1 && subDt.Columns.Count == 1 && string.IsNullOrEmpty(subDt.Rows[0][0]?.ToString() ?? ""))
                                    jObject.Add(col.ColumnName, new JArray());
                                else
                                    jObject.Add(col.ColumnName, GetJsonJArray(subDt, sourceRow));
                            }
                        }
                    }
                    else if (value.StartsWith("!"))
                    {
                        value = Replace(value, "!", "");
                        // Turns call syntax into EXEC syntax. For example, "!p_x(1,2)" loses its
                        // "!", then "(" becomes a space and ")" is dropped, giving "exec p_x 1,2".
                        value = $"exec {value.Replace("(", " ").Replace(")", "")}";
                        subDt = dataImpl.dbOperator.ExecuteDataTable(value, true);
                        if (subDt != null)
                        {
                            if (subDt.Rows.Count == 1 && subDt.Columns.Count == 1 && string.IsNullOrEmpty(subDt.Rows[0][0]?.ToString() ?? ""))
                                jObject.Add(col.ColumnName, new JArray());
                            else
                                jObject.Add(col.ColumnName, GetJsonJArray(subDt, sourceRow));
                        }
                    }
                    else
                    {
                        // Plain cells are added as strings whatever their original column type.
                        jObject.Add(col.ColumnName, value);
                    }
                }

                jArray.Add(jObject);
            }
            return jArray;
        }








        /// <summary>
        /// Replaces only the first match. oldStr is used as a regex pattern, so a caller passing a
        /// metacharacter such as "." or "(" gets pattern matching, not a literal match.
        /// </summary>
        private string Replace(string stringStr, string oldStr, string newStr)
        {
            Regex re = new Regex(oldStr);
            stringStr = re.Replace(stringStr, newStr, 1);
            return stringStr;
        }

        /// <summary>
        /// Rewrites pmsTab in place and returns the same instance. A null or empty table comes back
        /// unchanged.
        /// </summary>
        private DataTable GetPmsDataTable(DataTable pmsTab, DataRow sourceRow)
        {
            if (pmsTab != null && pmsTab.Rows.Count > 0)
            {
                foreach (DataRow row in pmsTab.Rows)
                {
                    foreach (DataColumn col in pmsTab.Columns)
                    {
                        string value = row[col]?.ToString() ?? "";
                        DataTable subDt = new DataTable();
                        if (value.StartsWith("@"))
                        {
                            var sql = Replace(value, "@", "");
                            if (sql != null)
                            {

                                // ReplaceRowSqlValue returns the text unchanged for a null row, so
                                // a null sourceRow is allowed here.
                                sql = ReplaceRowSqlValue(sql, sourceRow);
                                sql = ReplaceRowSqlValue(sql, row);
                                subDt = dataImpl.dbOperator.ExecuteDataTable(sql, true);
                            }

                        }
                        else if (value.StartsWith("!"))
                        {
                            value = Replace(value, "!", "");
                            value = $"exec {value.Replace("(", " ").Replace(")", "")}";
                            subDt = dataImpl.dbOperator.ExecuteDataTable(value, true);
                        }



                        // A result with rows and more than one column replaces the cell with its
                        // JSON. Every space and CRLF is removed, including spaces inside values. A
                        // 1×1 result replaces the cell with its single value.
                        if (subDt != null && subDt.Rows.Count > 0 && subDt.Columns.Count > 1)
                        {
                            value = JsonConvert.SerializeObject(subDt);
                            value = value.Replace(" ", "").Replace("\r\n", "");

                        }
                        else if (subDt != null && subDt.Rows.Count == 1 && subDt.Columns.Count == 1)
                            value = subDt.Rows[0][0]?.ToString() ?? "";

                        // In any other case the cell keeps its current text. This covers a plain
                        // cell, a query with no rows, or a multi-row single-column result, and in
                        // the query cases the "@" or "!" query text is kept as it was.
                        row[col] = value;
                    }
                }

            }
            return pmsTab;





        }

        /// <summary>
        /// Returns the first match, or "" when nothing matches, because Match.Value is empty for a
        /// failed match.
        /// </summary>
        private string GetRegexValueStr(string regexStr, string ReturnStr)
        {
            return Regex.Match(ReturnStr, regexStr).Value;
        }

        /// <summary>
        /// An empty name returns the whole object as JSON. Braces are removed and a dotted path is
        /// walked, so "{data.id}" on {"data":{"id":5}} gives "5". Any missing segment or wrong
        /// token type throws, and the catch returns "".
        /// </summary>
        public static string GetJsonValueStr(string name, JObject jObject)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return jObject?.ToString() ?? "";
                var array = name.Replace("{", "").Replace("}", "").Split('.');
                if (array.Length > 1)
                {
                    JToken jToken = null;
                    foreach (var str in array)
                    {
                        if (ListUtil.IndexOf(array, str) == 0) jToken = jObject[str];
                        else jToken = jToken[str];
                    }
                    return jToken?.ToString() ?? "";
                }
                else return jObject[array[0]]?.ToString() ?? "";
            }
            catch (Exception e)
            {

                return "";
            }
        }

        /// <summary>
        /// Same as GetJsonValueStr, except that a single-segment name is matched ignoring case.
        /// Dotted paths are still matched exactly.
        /// </summary>
        public static string GetJsonValueStrCase(string name, JObject jObject)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return jObject?.ToString() ?? "";
                var array = name.Replace("{", "").Replace("}", "").Split('.');
                if (array.Length > 1)
                {
                    JToken jToken = null;
                    foreach (var str in array)
                    {
                        if (ListUtil.IndexOf(array, str) == 0) jToken = jObject[str];
                        else jToken = jToken[str];
                    }
                    return jToken?.ToString() ?? "";
                }
                else return GetValueKeyCase(jObject, array[0]);
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the first property whose name equals key under a current-culture ignore-case
        /// comparison. It returns "" when key is empty or nothing matches.
        /// </summary>
        private static string GetValueKeyCase(JObject keyValues, string key)
        {
            string value = "";
            foreach (var item in keyValues.Properties())
            {//遍历整个JS对象
                if (!string.IsNullOrEmpty(key) && item.Name.Equals(key, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    value = item.Value?.ToString() ?? "";
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Every path segment except the last names a child element, walked down from the root
        /// element, and the last segment names an attribute. For example, "Body.Result.code" reads
        /// attribute code of root/Body/Result, and a one-segment name reads an attribute of the
        /// root.
        /// </summary>
        private string GetXmlValueStr(string name, string resultStr)
        {

            var array = name.Replace("{", "").Replace("}", "").Split('.');

            XmlDocument xmlDoc = new XmlDocument();
            // With XmlResolver set to null, external DTDs and entities referenced in the response
            // are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(resultStr);

            var xe = xmlDoc.DocumentElement;
            if (xe.ChildNodes.Count > 0)
            {
                for (var i = 0; i < array.Count(); i++)
                {
                    if (i + 1 != array.Count())
                    {
                        var childNodes = xe.ChildNodes;
                        bool found = false;
                        foreach (XmlElement childNode in childNodes)
                        {
                            if (childNode.Name.Equals(array[i]))
                            {
                                xe = childNode;
                                found = true;
                                break;
                            }
                        }
                        // The first child that is missing along the path ends the lookup with "".
                        if (!found) return "";
                    }
                    else
                    {
                        return xe.Attributes[array[i]]?.Value ?? "";
                    }
                }
            }
            else
            {
                return xe.Value;
            }
            return "";
        }

        /// <summary>
        /// Takes public instance properties only and lowercases their names. Two properties whose
        /// names differ only by case would make Hashtable.Add throw on the duplicate key.
        /// </summary>
        public Hashtable ObjectToHashtable(object obj)
        {
            Hashtable hashtable = new Hashtable();
            System.Reflection.PropertyInfo[] properties = obj.GetType().GetProperties(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (System.Reflection.PropertyInfo info in properties)
            {
                hashtable.Add(info.Name.ToLower(), info.GetValue(obj, null));
            }
            return hashtable;
        }

        /// <summary>
        /// Each distinct {token} is replaced by the value at that JSON path. A missing path becomes
        /// "", so unknown tokens are blanked rather than left in the text.
        /// </summary>
        public string ReplaceJsonStrValue(string defaultValue, JObject jObject)
        {
            if (!string.IsNullOrWhiteSpace(defaultValue) && jObject != null)
            {
                IList<string> strArray = GetParamFields(defaultValue);
                foreach (var str in strArray)
                {
                    var str2 = str.Replace("}", "").Replace("{", "");
                    var val = GetJsonValueStr(str2, jObject); ;
                    defaultValue = defaultValue.Replace(str, val);
                }
            }
            return defaultValue;

        }

        /// <summary>
        /// startWith is stripped from each key before lookup, ignoring case. For example, with
        /// startWith "src.", "{Src.Code}" looks up "Code", which then matches a property named
        /// "code".
        /// </summary>
        public static string ReplaceJsonStrValueCase(string defaultValue, JObject jObject, string startWith = "")
        {
            var retVal = defaultValue;
            if (!string.IsNullOrWhiteSpace(retVal) && jObject != null)
            {
                IList<string> strArray = GetParamFields(retVal);
                foreach (var str in strArray)
                {
                    var key = str.Replace("}", "").Replace("{", "");
                    if (!string.IsNullOrEmpty(startWith) && key.StartsWith(startWith,StringComparison.OrdinalIgnoreCase))
                    {
                        key = key.Substring(startWith.Length);
                    }
                    var val = GetJsonValueStrCase(key, jObject); ;
                    retVal = retVal.Replace(str, val);
                }
            }
            return retVal;

        }


        /// <summary>
        /// Keys are lowercased to match ObjectToHashtable and GetHashTab. Unlike the JSON versions,
        /// tokens with no matching key stay in the text unchanged.
        /// </summary>
        public static string ReplaceHashtableValue(string defaultValue, Hashtable hashtable)
        {
            if (!string.IsNullOrWhiteSpace(defaultValue) && hashtable != null)
            {
                IList<string> strArray = GetParamFields(defaultValue);
                foreach (var str in strArray)
                {
                    var key = str.Replace("}", "").Replace("{", "").ToLower();
                    if (hashtable.ContainsKey(key))
                    {
                        string value = hashtable[key]?.ToString() ?? "";
                        defaultValue = defaultValue.Replace(str, value);
                    }
                }
            }
            return defaultValue;

        }

        /// <summary>
        /// Substitutes column values for {column} tokens. DataColumnCollection lookups ignore case,
        /// so the lowercasing does not stop "{Name}" from matching a column named "Name". Tokens
        /// without a matching column are left in place.
        /// </summary>
        public string ReplaceRowValue(string defaultValue, DataRow row)
        {
            if (!string.IsNullOrWhiteSpace(defaultValue))
            {
                IList<string> strArray = GetParamFields(defaultValue);
                foreach (var str in strArray)
                {
                    var key = str.Replace("}", "").Replace("{", "").ToLower();
                    if (row.Table.Columns.Contains(key))
                    {
                        string value = !row.Table.Columns.Contains(key) ? "" : (row[key]?.ToString() ?? "");
                        defaultValue = defaultValue.Replace(str, value);
                    }
                }
            }
            return defaultValue;

        }
        /// <summary>
        /// Same substitution, but single quotes in values are doubled for use inside SQL string
        /// literals. A blank template or a null row is returned unchanged.
        /// </summary>
        private string ReplaceRowSqlValue(string defaultValue, DataRow row)
        {
            if (string.IsNullOrWhiteSpace(defaultValue) || row == null) return defaultValue;
            foreach (var str in GetParamFields(defaultValue))
            {
                var key = str.Replace("}", "").Replace("{", "").ToLower();
                if (row.Table.Columns.Contains(key))
                {
                    string value = (row[key]?.ToString() ?? "").Replace("'", "''");
                    defaultValue = defaultValue.Replace(str, value);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// 获取参数占位符
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static List<string> GetParamFields(string defaultValue)
        {
            List<string> strArray = new List<string>();
            // Matches "{" then one or more characters other than "{", then a closing "}".
            // "{a}-{b}" yields "{a}" and "{b}". Because "}" is also allowed inside, "{a} x}" is
            // taken as one token. Duplicates are dropped and first-seen order is kept.
            Regex reg = new Regex("{([^{])+}");
            MatchCollection mc = reg.Matches(defaultValue);
            foreach (Match m in mc)
            {
                if (strArray.IndexOf(m.Value) == -1)
                    strArray.Add(m.Value);
            }
            return strArray;
        }

        /// <summary>
        /// A null row gives an empty Hashtable. Keys are lowercased column names and every value is
        /// stored as text, with DBNull becoming "".
        /// </summary>
        public static Hashtable GetHashTab(DataRow row)
        {
            Hashtable hashtable = new Hashtable();
            if (row != null)
            {
                foreach (DataColumn column in row.Table.Columns)
                {
                    hashtable.Add(column.ColumnName.ToLower(), row[column]?.ToString() ?? "");
                }
            }

            return hashtable;
        }

        /// <summary>
        /// Concatenates every result message of each model whose first sendApi has AllowShowMsg
        /// set. If the model has no sendApis, the exception is swallowed and its messages are left
        /// out.
        /// </summary>
        public string GetApiReturnMsg(List<ApiHandlerModel> apiHandlerModels)
        {
            string retVal = "";
            foreach (var model in apiHandlerModels)
            {
                int count = model.resultMsgs.Count;
                for (var j = 0; j < count; j++)
                {
                    bool allowShowMsg = false;
                    try
                    {
                        allowShowMsg = model.sendApis[0].AllowShowMsg;
                    }
                    catch (Exception E) { }
                    if (allowShowMsg)
                    {
                        retVal += model.resultMsgs[j];
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false at the first result whose API has a non-empty isSucceedCond and either
        /// failed to send or returned a different code. APIs without a condition never cause
        /// failure, and an empty list gives true. returnCodes, isSucceeds and sendApis are indexed
        /// by the same position.
        /// </summary>
        public bool GetApiSuccess(List<ApiHandlerModel> apiHandlerModels)
        {
            bool retVal = true;
            foreach (var model in apiHandlerModels)
            {
                int count = model.returnCodes.Count;
                for (var j = 0; j < count; j++)
                {
                    var retunCode = model.returnCodes[j];
                    if (!string.IsNullOrEmpty(model.sendApis[j].isSucceedCond))
                    {
                        if (!model.isSucceeds[j] || !retunCode.Equals(model.sendApis[j].isSucceedCond))
                        {
                            retVal = false;
                            break;
                        }
                    }
                }
                if (!retVal)
                {
                    break;
                }
            }
            return retVal;
        }



        public void AfterSendDataWriteLog(ApiHandlerModel apiHandlerModel, string _action, DataImpl dataImpl)
        {
            #region 同步日志
            // Both calls create or extend their table on every write. If the first fails, the
            // second is not run, and if either returns false nothing is logged for this model.
            if (IsExecEventApiLog(dataImpl) && IsExecEventApiErrorLog(dataImpl))
            {
                int count = apiHandlerModel.sendApis.Count;
                for (var j = 0; j < count; j++)
                {
                    string eventLogSql = "insert into p_systemEventApiErrorLogTab (logId,errorType,errorMessage,sendDate) values ('{0}','{1}',LEFT('{2}',800),'{3}')";
                    string logSql = "insert into p_systemEventApiLogTab (url,data,datasourceRow,pmsHashData,succeed,returnCode,returnMsg,msg,action,pushState,isRepeater,eventId,sendDate) values (LEFT('{0}',800),LEFT('{1}',8000),LEFT('{2}',8000),LEFT('{3}',8000),'{4}','{5}',LEFT('{6}',8000),LEFT('{7}',4000),'{8}','{9}','{10}','{11}','{12}')";
                    #region 初始化数据
                    // Each list is read only when it is long enough for index j, so a shorter list
                    // leaves the field empty. succeed is the bool's ToString text, "True" or
                    // "False", which the checks below compare against.
                    var succeed = apiHandlerModel.isSucceeds.Count < j + 1 ? "" : (apiHandlerModel.isSucceeds[j].ToString() ?? "");//是否同步成功
                    var returnCode = apiHandlerModel.returnCodes.Count < j + 1 ? "" : (apiHandlerModel.returnCodes[j] ?? "");
                    var url = apiHandlerModel.sendApis.Count >= j + 1 ? apiHandlerModel.sendApis[j].Url.Replace("'", "''") : "";
                    var pmsStr = "";
                    if (apiHandlerModel.sendPmsHashtables.Count >= (j + 1))
                    {
                        #region 参数转对象序列化

                        var sendPmsHashtable = apiHandlerModel.sendPmsHashtables[j];

                        // When the parameter table holds a "_nullPms" entry, only that value is
                        // stored as the sent data.
                        if (sendPmsHashtable.Contains("_nullPms"))
                        {
                            pmsStr = JsonConvert.SerializeObject(sendPmsHashtable["_nullPms"]).Replace("'", "''");
                        }
                        else
                        {
                            pmsStr = JsonConvert.SerializeObject(sendPmsHashtable).Replace("'", "''");
                        }

                        #endregion
                    }
                    var returnStr = apiHandlerModel.resultStrings.Count >= j + 1 ? (apiHandlerModel.resultStrings[j] ?? "").Replace("'", "''") : "";
                    var msg = apiHandlerModel.resultMsgs.Count >= j + 1 ? (apiHandlerModel.resultMsgs[j] ?? "").Replace("'", "''") : "";
                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var action = _action;
                    var pushState = apiHandlerModel.sendApis.Count >= j + 1 && apiHandlerModel.sendApis[j].IsFailedRepush ? "失败重推" : "首次推送";
                    var dataSourceRow = "";
                    var dataSourceRowDataTable = apiHandlerModel.dataSourceRows.Count >= j + 1 ? apiHandlerModel.dataSourceRows[j] : null;
                    if (dataSourceRowDataTable != null)
                    {
                        // The source row is copied into an empty clone of its table, so only that
                        // row is serialized. The re-push path later reads this text back as a
                        // DataTable.
                        var copyDt = dataSourceRowDataTable.Table.Clone();
                        var newRow = copyDt.NewRow();
                        newRow.ItemArray = dataSourceRowDataTable.ItemArray;
                        copyDt.Rows.Add(newRow);
                        dataSourceRow = JsonConvert.SerializeObject(copyDt).Replace("'", "''");
                    }
                    // Stored in pmsHashData. The re-push path deserializes it as the Hashtable for
                    // the rebuilt model.
                    var dataSource1Data = JsonConvert.SerializeObject(apiHandlerModel.moduleEventHashTab).Replace("'", "''");
                    var isRepeater = apiHandlerModel.sendApis.Count >= j + 1 && !string.IsNullOrEmpty(apiHandlerModel.sendApis[j].RepeaterUrl) ? (true.ToString() ?? "") : (false.ToString() ?? "");
                    var eventId = apiHandlerModel.sendApis.Count < j + 1 ? "" : (apiHandlerModel.sendApis[j].Id.ToString() ?? "");//接口配置ID
                  

                    #endregion

                    //日志
                    if (apiHandlerModel.sendApis[j].IsFailedRepush)
                    {
                        string errorType = "";
                        string updateLoginLogWhere = "";
                        string repushSucceed = "";
                        string repushTag = "0";
                        if (succeed.Equals("False"))
                        {
                            repushSucceed = (false.ToString() ?? "");
                            errorType = "重推接口请求错误";
                        }
                        else if (string.IsNullOrEmpty(returnCode) || !returnCode.Equals(apiHandlerModel.sendApis[j].isSucceedCond))
                        {
                            repushSucceed = (false.ToString() ?? "");
                            errorType = "重推返回数据错误";
                        }
                        else
                        {
                            repushTag = "1";
                            repushSucceed = (true.ToString() ?? "");
                            errorType = "重推数据成功";
                        }
                        updateLoginLogWhere = "update p_systemEventApiErrorLogTab set repushErrorMsg='{0}',repushMsg=LEFT('{1}', 1000),repushSucceed='{2}',repushTag='{3}',sendDate='{4}' where logId ='{5}'";
                        updateLoginLogWhere = string.Format(updateLoginLogWhere, errorType, returnStr, repushSucceed, repushTag, now, (apiHandlerModel.sendApis[j].RePushId ?? "").Replace("'", "''"));

                        dataImpl.dbOperator.ExecuteNonQuery(updateLoginLogWhere, true);
                    }
                    else
                    {
                        logSql = string.Format(logSql, url, pmsStr, dataSourceRow, dataSource1Data, succeed, returnCode.Replace("'", "''"), returnStr, msg, action, pushState, isRepeater,
                                   eventId, now);
                        dataImpl.dbOperator.ExecuteNonQuery(logSql, true);
                        // ident_current gives the table's latest identity value. That value is
                        // used as the id of the row just inserted when linking an error row to it.
                        var logId = (dataImpl.dbOperator.ExecuteScalar($"select ident_current('{"p_systemEventApiLogTab"}')", true)?.ToString() ?? "");
                        // An error row is written when the request itself failed. It is also
                        // written when a success condition is set and the returned code is empty
                        // or differs from it. A successful send with no condition gets only the
                        // log row.
                        if (succeed.Equals("False"))
                        {
                            eventLogSql = string.Format(eventLogSql, logId, "接口请求错误", returnStr, now);
                            dataImpl.dbOperator.ExecuteNonQuery(eventLogSql, true);
                        }
                        else if (!string.IsNullOrEmpty(apiHandlerModel.sendApis[j].isSucceedCond) && (string.IsNullOrEmpty(returnCode) || !returnCode.Equals(apiHandlerModel.sendApis[j].isSucceedCond)))
                        {
                            eventLogSql = string.Format(eventLogSql, logId, "返回数据错误", returnStr, now);
                            dataImpl.dbOperator.ExecuteNonQuery(eventLogSql, true);
                        }
                    }

                }


            }

            #endregion
        }

        /// <summary>
        /// Looks the table up in sysObjects as a user table. If it exists, each listed column that
        /// syscolumns lacks, compared by exact name, is added with ALTER TABLE. If not, the table
        /// is created with an identity id plus every listed column. Any exception returns false.
        /// </summary>
        public static bool IsExecEventApiLog(DataImpl dataImpl)
        {
            try
            {


                Dictionary<string, string> createSql = new Dictionary<string, string>();
                createSql.Add("url", "varchar(1000)");
                createSql.Add("data", "varchar(max)");
                createSql.Add("datasourceRow", "varchar(max)");
                createSql.Add("pmsHashData", "varchar(max)");
                createSql.Add("succeed", "varchar(50)");
                createSql.Add("returnCode", "varchar(50)");
                createSql.Add("returnMsg", "varchar(max)");
                createSql.Add("msg", "varchar(max)");
                createSql.Add("eventId", "int");
                createSql.Add("action", "varchar(50)");
                createSql.Add("isRepeater", "varchar(50)");
                createSql.Add("pushState", "varchar(50)");
                createSql.Add("sendDate", "datetime");
                string tabSearch = "select top 1 * from sysObjects where Id=OBJECT_ID(N'p_systemEventApiLogTab') and xtype='U'";
                var tbResult = dataImpl.dbOperator.ExecuteDataTable(tabSearch, true);
                if (tbResult.Rows.Count > 0)
                {
                    DataTable clumonDt = dataImpl.dbOperator.ExecuteDataTable($"select name from syscolumns where id=object_id('p_systemEventApiLogTab')", true);
                    foreach (KeyValuePair<string, string> colunmField in createSql)
                    {
                        var haveClumn = clumonDt.Select().Where(n => (n["name"]?.ToString() ?? "").Equals(colunmField.Key)).ToArray();
                        if (haveClumn.Length == 0)
                        {
                            var alterSql = $"alter table p_systemEventApiLogTab add {colunmField.Key} {colunmField.Value}";
                            dataImpl.dbOperator.ExecuteNonQuery(alterSql, true);
                        }
                    }

                }
                else
                {
                    string createTab = "create table p_systemEventApiLogTab(id int IDENTITY(1,1) NOT NULL,{0})";
                    string fieldStr = string.Empty;
                    foreach (KeyValuePair<string, string> colunmField in createSql)
                    {
                        fieldStr += $"{colunmField.Key} {colunmField.Value},";
                    }
                    createTab = string.Format(createTab, fieldStr.TrimEnd(','));
                    dataImpl.dbOperator.ExecuteNonQuery(createTab, true);
                }

                return true;
            }
            catch (Exception E)
            {
                return false;
            }




        }



        /// <summary>
        /// Same create-or-extend logic as IsExecEventApiLog, applied to p_systemEventApiErrorLogTab
        /// and its own column list.
        /// </summary>
        public static bool IsExecEventApiErrorLog(DataImpl dataImpl)
        {
            try
            {


                Dictionary<string, string> createSql = new Dictionary<string, string>();
                createSql.Add("logId", "int");
                createSql.Add("errorType", "varchar(200)");
                createSql.Add("repushErrorMsg", "varchar(200)");
                createSql.Add("repushMsg", "varchar(1000)");
                createSql.Add("repushSucceed", "varchar(200)");
                createSql.Add("errorMessage", "varchar(1000)");
                createSql.Add("sendDate", "datetime");
                createSql.Add("repushTag", "int");
                string tabSearch = "select top 1 * from sysObjects where Id=OBJECT_ID(N'p_systemEventApiErrorLogTab') and xtype='U'";
                var tbResult = dataImpl.dbOperator.ExecuteDataTable(tabSearch, true);
                if (tbResult.Rows.Count > 0)
                {
                    DataTable clumonDt = dataImpl.dbOperator.ExecuteDataTable($"select name from syscolumns where id=object_id('p_systemEventApiErrorLogTab')", true);
                    foreach (KeyValuePair<string, string> colunmField in createSql)
                    {
                        var haveClumn = clumonDt.Select().Where(n => (n["name"]?.ToString() ?? "").Equals(colunmField.Key)).ToArray();
                        if (haveClumn.Length == 0)
                        {
                            var alterSql = $"alter table p_systemEventApiErrorLogTab add {colunmField.Key} {colunmField.Value}";
                            dataImpl.dbOperator.ExecuteNonQuery(alterSql, true);
                        }
                    }

                }
                else
                {
                    string createTab = "create table p_systemEventApiErrorLogTab(id int IDENTITY(1,1) NOT NULL,{0})";
                    string fieldStr = string.Empty;
                    foreach (KeyValuePair<string, string> colunmField in createSql)
                    {
                        fieldStr += $"{colunmField.Key} {colunmField.Value},";
                    }
                    createTab = string.Format(createTab, fieldStr.TrimEnd(','));
                    dataImpl.dbOperator.ExecuteNonQuery(createTab, true);
                }
                return true;
            }
            catch (Exception E)
            {
                return false;
            }




        }



        public void OnLoop_v2()
        {
            // Loads loop APIs and applies the same disableTag filter as the event path, dropping
            // only rows where it is "0".
            DataTable tbVal = dataImpl.GetApiByType(1, 1);
            //过滤禁用
            if (tbVal.Columns.Contains("disableTag"))
            {
                DataTable newDt = tbVal.Clone();
                tbVal.AsEnumerable().Where<DataRow>(n => !(n["disableTag"]?.ToString() ?? "").Equals("0"))
                            .CopyToDataTable<DataRow>(newDt, LoadOption.PreserveChanges);
                tbVal = newDt;
            }
            LoggerHandler.Info(this, $"检查到{tbVal.Rows.Count}个循环执行接口!===========");
            if (tbVal.Rows.Count > 0)
            {
                // GetApiPms(0) is read as the full parameter set, which is then split per API by
                // comparing each row's apiId with the API's id.
                DataTable pmsTab = dataImpl.GetApiPms(0);
                var apis = tbVal.Rows.Cast<DataRow>().Select(row => new ApiModel(row)
                {
                    Pms = pmsTab.Rows.Cast<DataRow>().Where(pmRow => StructUtil.ToInt32(DataTableUtil.Get(pmRow, "apiId", null)) == StructUtil.ToInt32(DataTableUtil.Get(row, "id", null))).Select(pmRow => new ApiPmModel(pmRow)).ToList()
                }).ToList();

                // Only APIs with Ver below 2 are scheduled. APIs sharing an actionDelay go on one
                // timer and run in orderValue order, so delays of 5000, 5000 and 60000 give two
                // timers.
                var actionDelays = apis.Where(api => api.Ver < 2).GroupBy(n => n.actionDelay).ToList();
                foreach (var actionDelay in actionDelays)
                {
                    var dataTableSource = actionDelay.OrderBy(n => n.orderValue).ToList();
                    GetDataSourceLoop(dataTableSource, actionDelay.Key);
                }

            }
        }



        /// <summary>
        /// The update check runs before the timers start. ApiLoopHandler.Instance is read after
        /// OnLoop_v2, and OnEvent later forwards each payload to that same instance.
        /// </summary>
        public override void App_Start(object sender, EventArgs e)
        {
            LoggerHandler.Info(this, "同步接口已启动===========");
            UpdateImpl updateImpl = new UpdateImpl();
            updateImpl.CheckUpdate();
            OnLoop_v2();
            ApiLoopHandler apiLoopHandler = ApiLoopHandler.Instance;
        }


    }
}
