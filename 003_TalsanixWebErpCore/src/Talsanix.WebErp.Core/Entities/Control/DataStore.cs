/*
 * Client data store settings serialized to JSON, where null members are left out. isApi signals an
 * API source when url is set. The three JsonIgnore node settings are reshaped into a nested Api
 * object.
 */
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    /// <summary>
    /// 数据存储器
    /// </summary>
    public class DataStore : Base
    {
        public DataStore()
        {
            defaultXtype = "datastore";
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string url { get; set; }

        /// <summary>
        /// Never false: true when url is non-empty, otherwise null so the key is omitted.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? isApi
        {
            get
            {
                if (!string.IsNullOrEmpty(url))
                {
                    return true;
                }
                return null;
            }
        }

        /// <summary>
        /// Built only when at least one node setting is non-empty, giving { Api: { totalProperty,
        /// root, successProperty } }. ApiSuccNode becomes totalProperty, ApiDataNode becomes root
        /// and ApiSuccVal becomes successProperty. Otherwise it is null and omitted.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Api
        {
            get
            {
                if (!string.IsNullOrEmpty(ApiDataNode) || !string.IsNullOrEmpty(ApiSuccNode) ||
                    !string.IsNullOrEmpty(ApiSuccVal))
                {
                    var k = new
                    {
                        totalProperty = ApiSuccNode,
                        root = ApiDataNode,
                        successProperty = ApiSuccVal
                    };
                    return new
                    {
                        Api=k
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// 存储api返回数据结构的根node名称
        /// </summary>
        [JsonIgnore]
        public string ApiDataNode { get; set; }

        /// <summary>
        /// 请求是否成功标志的node名称
        /// </summary>
        [JsonIgnore]
        public string ApiSuccNode { get; set; }

        /// <summary>
        /// 请求成功标志node名称的取值
        /// </summary>
        [JsonIgnore]
        public string ApiSuccVal { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object[] fields { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object data { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object extraParams { get; set; }
    }
}
