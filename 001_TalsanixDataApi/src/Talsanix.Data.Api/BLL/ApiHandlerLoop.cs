/*
 * Runs configured v2 interface definitions in two ways: through a background loop and through
 * event triggers. For the loop, GetSyncData reloads loop-type definitions into tbVal and ApiDict
 * at most once every maxDelay seconds, and the base class is expected to pass each returned row to
 * DoSend. DoSend starts an ApiHandlerModel_V2 for that row's definition unless its actionDelay has
 * not passed since the start recorded in sendDict. SendEventApi keeps its own cache of event-type
 * definitions and starts one handler for each definition whose event, module, context menu and
 * action type match the incoming parameters. Both paths share one DataImpl and the single object
 * returned by Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talsanix.WebErp.Core.BLL.Abstract;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Data.Api.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Log;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// 接口自动循环处理类
    /// </summary>
    public class ApiLoopHandler : AutoSyncBase
    {
        #region 循环型接口处理
        /// <summary>
        /// Lazy creation means the constructor, and so Start, runs the first time Instance is read,
        /// not when the type loads.
        /// </summary>
        private static readonly Lazy<ApiLoopHandler> instance = new Lazy<ApiLoopHandler>(() => new ApiLoopHandler());
        DataImpl _dataImpl;
        private ApiLoopHandler()
            : base("自定义接口同步", 5, 200)
        {
            this.WriteLog = false;
            // Start is called from the constructor, so the first read of Instance also starts the
            // base class's work.
            this.Start();
        }
        public static ApiLoopHandler Instance
        {
            get { return instance.Value; }
        }
        /// <summary>
        /// Created on first use; a DataImpl assigned through the setter replaces it for both the
        /// loop path and the event path.
        /// </summary>
        protected DataImpl dataImpl { get { return _dataImpl ?? (_dataImpl = new DataImpl()); } set { _dataImpl = value; } }
        /// <summary>
        /// Cache lifetime in seconds for both definition tables; once 600 seconds have passed, the
        /// next call reloads them.
        /// </summary>
        private int maxDelay = 600;
        public override bool DoSend(SendInfo info)
        {
            // The row id links the data row to its ApiModel in ApiDict; ids missing from the
            // dictionary are skipped and still reported as handled.
            int id = StructUtil.ToInt32(DataTableUtil.Get(info.row, "id", null));
            if (ApiDict.ContainsKey(id))
            {
                var apiModel = ApiDict[id];
                DateTime lastTime = DateTime.MinValue;
                if (sendDict.ContainsKey(id))
                {
                    lastTime = sendDict[id];
                }
                // Per-definition throttle in milliseconds. Example: with actionDelay 3000 and the
                // last start 1200 ms ago, ms is 1200, so nothing starts; a first run measures from
                // DateTime.MinValue and always passes.
                var ms = (DateTime.Now - lastTime).TotalMilliseconds;
                if (ms >= apiModel.actionDelay)
                {
                    // Loop runs get an empty Hashtable as input parameters, unlike event runs,
                    // which pass the caller's values.
                    ApiHandlerModel_V2 apiHandler = new ApiHandlerModel_V2(apiModel, this.dataImpl, new Hashtable());
                    apiHandler.Start();
                    // Recorded after Start returns, so the delay counts from the moment the
                    // handler was started.
                    sendDict[id] = DateTime.Now;
                }
            }
            return true;
        }
        Dictionary<int, DateTime> sendDict = new Dictionary<int, DateTime>();
        public override DataTable GetSyncData(out int failDelay)
        {
            // failDelay is set to 120 on every call, before any reload.
            failDelay = 120;
            // Reloads when nothing is cached or the cache is older than maxDelay seconds;
            // otherwise the same DataTable is returned again.
            if (tbVal == null || (ApiDict == null) || (DateTime.Now - lastGetDate).TotalSeconds > maxDelay)
            {
                tbVal = this.dataImpl.GetApiByType((int)Loop.循环接口, (int)ApiModel.ApiVersion.v2);
                // When the column exists, only rows whose disableTag equals '1' are kept, copied
                // into a clone so the schema stays the same; tables without the column are used as
                // they are.
                if (tbVal.Columns.Contains("disableTag"))
                {
                    var newTab = tbVal.Clone();
                    tbVal.Select(string.Format("disableTag='1'")).CopyToDataTable(newTab, LoadOption.PreserveChanges);
                    tbVal = newTab;
                }
                // All parameter rows are fetched once and matched to each definition by apiId
                // equal to its id, so each ApiModel carries only its own parameters.
                var pmsTab = this.dataImpl.GetApiPms(0);
                var list = (from DataRow row in tbVal.Rows
                            select new ApiModel(row)
                            {
                                Pms = (from DataRow pmRow in pmsTab.Rows
                                       where StructUtil.ToInt32(DataTableUtil.Get(pmRow, "apiId", null)) == StructUtil.ToInt32(DataTableUtil.Get(row, "id", null))
                                       select new ApiPmModel(pmRow)).ToList()

                            }).ToList();
                // ToDictionary throws on two definitions with the same Id, so ids must be unique
                // among the kept rows.
                this.ApiDict = list.ToDictionary(api => api.Id);
                lastGetDate = DateTime.Now;
                LoggerHandler.Info(this, string.Format("======检测到{0}个v2版本循环接口======", list.Count));
            }
            return tbVal;
        }
        Dictionary<int, ApiModel> ApiDict = null;
        DateTime lastGetDate = DateTime.MinValue;
        DataTable tbVal = null;
        #endregion

        #region 事件型接口
        private DateTime evLastGetDate = DateTime.MinValue;
        private DataTable evTbVal = null;
        private List<ApiModel> evApiList = null;
        /// <summary>
        /// 异步调用事件型接口
        /// </summary>
        /// <param name="pms"></param>
        public void SendEventApi(object pms)
        {
            // Encoding and then decoding through JSON turns any parameter object into a Hashtable;
            // if the result is not a Hashtable, nothing is sent.
            Hashtable tbPms = Web.Core.Util.JSON.Decode(Web.Core.Util.JSON.Encode(pms)) as Hashtable;
            if (tbPms != null)
            {
                // Uses the same refresh rule as GetSyncData but separate fields, so the loop cache
                // and the event cache expire independently.
                if (evTbVal == null || evApiList == null || (DateTime.Now - evLastGetDate).TotalSeconds > maxDelay)
                {
                    evTbVal = this.dataImpl.GetApiByType((int)Loop.事件接口, (int)ApiModel.ApiVersion.v2);
                    if (evTbVal.Columns.Contains("disableTag"))
                    {
                        var newTab = evTbVal.Clone();
                        evTbVal.Select(string.Format("disableTag='1'")).CopyToDataTable(newTab, LoadOption.PreserveChanges);
                        evTbVal = newTab;
                    }
                    var pmsTab = this.dataImpl.GetApiPms(0);
                    evApiList = (from DataRow row in evTbVal.Rows
                                 select new ApiModel(row)
                                 {
                                     Pms = (from DataRow pmRow in pmsTab.Rows
                                            where StructUtil.ToInt32(DataTableUtil.Get(pmRow, "apiId", null)) == StructUtil.ToInt32(DataTableUtil.Get(row, "id", null))
                                            select new ApiPmModel(pmRow)).ToList()

                                 }).ToList();
                    evLastGetDate = DateTime.Now;
                }
                if (evApiList != null && evApiList.Count > 0)
                {
                    // An unknown or missing operevent leaves evType at the enum's default value,
                    // which is then matched like any other event.
                    Enum.TryParse<OperateEvent>(tbPms["operevent"]?.ToString() ?? "", out OperateEvent evType);
                    // Matching is by substring, so EType only has to contain the event name.
                    // ModuleId "-1" accepts every module; otherwise the list is wrapped in commas,
                    // so "12,15" becomes ",12,15,", and moduleid 15 matches while 1 does not. A
                    // ContextMenuId of 0 and an ETypeCode of 0 or -1 accept any value.
                    var sendApiList = evApiList.Where(api => api.EType.IndexOf(evType.ToString()) > -1
                    //ModuleId
                    && (api.ModuleId == "-1" || ("," + api.ModuleId + ",").IndexOf($",{tbPms["moduleid"]},") > -1)
                    //CONTEXTMENUID
                    && (api.ContextMenuId == 0 || api.ContextMenuId == StructUtil.ToInt32(tbPms["contextmenuid"]))
                    //操作类型，POST，PUT，DELETE
                    && (api.ETypeCode == 0 || api.ETypeCode == -1 || api.ETypeCode == StructUtil.ToInt32(tbPms["actype"]))
                    ).ToList();
                    // Each matching definition gets its own handler, and all of them share the
                    // same tbPms Hashtable.
                    foreach (var apiModel in sendApiList)
                    {
                        ApiHandlerModel_V2 apiHandler = new ApiHandlerModel_V2(apiModel, this.dataImpl, tbPms);
                        apiHandler.Start();
                    }
                }
            }
        }
        #endregion
    }
}
