/*
 * Wraps configuration rows through RowBase: ApiModel holds one event API, ApiAction one of its
 * actions and ApiPmModel one of its parameters. Most properties read and convert their column on
 * every access, and string columns fall back to empty text through ?? "". Properties with plain
 * setters are not read from the row. Callers fill Pms, Actions, PmCache, DataSourceRow, PmValue
 * and the repush fields after construction. Only ApiPmModel.Value writes back to the row, through
 * SetVal.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Talsanix.Data.Api.Entities
{
    public partial class ApiModel : RowBase
    {
        public ApiModel(DataRow row) : base(row)
        {
        }

        public int Id { get { return StructUtil.ToInt32(GetVal("id")); } }

        /// <summary>
        /// 是否失败重发
        /// </summary>
        public bool IsFailedRepush { get; set; }

        /// <summary>
        /// 接口地址
        /// </summary>
        public string Url { get { return GetVal("url")?.ToString() ?? ""; } }

        /// <summary>
        /// 推送数据源
        /// </summary>
        public string RepeaterUrl { get { return GetVal("repeaterUrl")?.ToString() ?? ""; } }

        /// <summary>
        /// 是否使用Repush
        /// </summary>
        public bool UseRepushSendData { get; set; }

        /// <summary>
        /// 发送方式
        /// </summary>
        public string Method { get { return StructUtil.ToInt32(GetVal("method")) == 1 ? "POST" : "GET"; } }

        /// <summary>
        /// API类型
        /// </summary>
        public int actionType { get { return StructUtil.ToInt32(GetVal("actionType")); } }

        /// <summary>
        /// 执行本地方法
        /// </summary>
        public string beforeAction { get { return GetVal("beforeAction")?.ToString() ?? ""; } }

        /// <summary>
        /// 数据方法
        /// </summary>
        public string dataSource { get { return GetVal("dataSource")?.ToString() ?? ""; } }

        /// <summary>
        /// Filled by callers and not read from the row.
        /// </summary>
        public System.Data.DataTable DataSourceRow { get; set; }

        /// <summary>
        /// 发送完成方法
        /// </summary>
        public string finshAction { get { return GetVal("finshAction")?.ToString() ?? ""; } }

        /// <summary>
        /// 发送完成参数
        /// </summary>
        public string finshDataPm { get { return GetVal("finshDataPm")?.ToString() ?? ""; } }

        /// <summary>
        /// 发送完成参数类型
        /// </summary>
        public int finshDataType { get { return StructUtil.ToInt32(GetVal("finshDataType")); } }

        /// <summary>
        /// 发送完成排序
        /// </summary>
        public int finshDataOrder { get { return StructUtil.ToInt32(GetVal("finshDataOrder")); } }

        /// <summary>
        /// 延迟
        /// </summary>
        public int actionDelay { get { return StructUtil.ToInt32(GetVal("actionDelay")); } }

        /// <summary>
        /// 版本
        /// </summary>
        public int Ver { get { return StructUtil.ToInt32(GetVal("ver", 1)); } }

        /// <summary>
        /// 排序
        /// </summary>
        public int orderValue { get { return StructUtil.ToInt32(GetVal("orderValue")); } }

        /// <summary>
        /// 发送数据类型
        /// </summary>
        public Talsanix.Web.Core.Util.SendDataType ReqDataType
        {
            get
            {
                // Enum.TryParse reads the column text. Text that is neither a member name nor a
                // number leaves res at the enum's default. Numeric text such as "7" parses even
                // when no member has that value.
                Talsanix.Web.Core.Util.SendDataType res = default(Talsanix.Web.Core.Util.SendDataType);

                Enum.TryParse(GetVal("reqDataType", 1)?.ToString() ?? "", out res);

                return res;
            }
        }

        /// <summary>
        /// 响应参数类型
        /// </summary>
        public Talsanix.Web.Core.Util.SendDataType ResDataType
        {
            get
            {
                // Parsed the same way as ReqDataType, but from the ResDataType column.
                Talsanix.Web.Core.Util.SendDataType res = default(Talsanix.Web.Core.Util.SendDataType);

                Enum.TryParse(GetVal("ResDataType", 1)?.ToString() ?? "", out res);

                return res;
            }
        }

        /// <summary>
        /// 执行条件
        /// </summary>
        public string Condition { get { return GetVal("Condition")?.ToString() ?? ""; } }

        /// <summary>
        /// ContentType类型
        /// </summary>
        public string ContentType
        {
            get
            {
                return GetVal("ContentType")?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 请求成功条件【isSucceedCond】
        /// </summary>
        public string isSucceedCond
        {
            get
            {
                return GetVal("isSucceedCond", successValue)?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 成功值
        /// </summary>
        public string successValue
        {
            get
            {
                return GetVal("successValue")?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Token失效判断值【isTokenErrorCond】
        /// </summary>
        public string isTokenErrorCond
        {
            get
            {
                return GetVal("isTokenErrorCond", errorValue)?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 错误值
        /// </summary>
        public string errorValue
        {
            get
            {
                return GetVal("errorValue")?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 禁用错误日志
        /// </summary>
        public int isDisableWriteLog { get { return StructUtil.ToInt32(GetVal("isDisableWriteLog")); } }

        /// <summary>
        /// 是否来源数据为null时不发送请求
        /// </summary>
        public int IsSourceNullNotSend { get { return StructUtil.ToInt32(GetVal("isSourceNullNotSend")); } }

        /// <summary>
        /// 是否显示消息
        /// </summary>
        public bool AllowShowMsg
        {
            get
            {
                // Only a stored 1 yields true; 0, 2 or a missing value all give false.
                int AllowShowMsg = StructUtil.ToInt32(GetVal("allowShowMsg"));

                return AllowShowMsg == 1 ? true : false;
            }
        }

        /// <summary>
        /// 自定义消息
        /// </summary>
        public string CustomMsg
        {
            get
            {
                return GetVal("customMsg")?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 是否Toke失效重发
        /// </summary>
        public string FailedRepush
        {
            get
            {
                return GetVal("isFailedRepush")?.ToString() ?? "";
            }
        }

        /// <summary>
        ///0：Url请求，1：Body请求
        /// </summary>
        public int PmsType
        {
            get
            {
                return StructUtil.ToInt32(GetVal("pmsType"));
            }
        }

        /// <summary>
        /// 参数集
        /// </summary>
        public IList<ApiPmModel> Pms { get; set; }

        /// <summary>
        /// Action集
        /// </summary>
        public IList<ApiAction> Actions { get; set; }

        /// <summary>
        /// TokenApiId【tokenApiId】
        /// </summary>
        public int TokenApiId
        {
            get
            {
                return StructUtil.ToInt32(GetVal("tokenApiId"));
            }
        }

        /// <summary>
        /// Token复用【isTokenReuse】
        /// </summary>
        public bool isTokenReuse
        {
            get
            {
                // Returns true when the stored value is 0 and false for any non-zero value.
                int isReuse = StructUtil.ToInt32(GetVal("isTokenReuse"));

                return isReuse == 0;
            }
        }

        /// <summary>
        /// Token类型【tokenType】0=单发送体模式,1=独发送体模式
        /// </summary>
        public int TokenType
        {
            get
            {
                return StructUtil.ToInt32(GetVal("tokenType"));
            }
        }

        /// <summary>
        /// 参数缓存
        /// </summary>
        public Dictionary<string, string> PmCache { get; set; }

        /// <summary>
        /// 模块id
        /// </summary>
        public string ModuleId
        {
            get
            {
                // Reads dllcoid, the column that GetApi and GetEventApi match module ids against.
                // A stored -1 there matches every module.
                return GetVal("dllcoid")?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 菜单id
        /// </summary>
        public int ContextMenuId
        {
            get
            {
                return StructUtil.ToInt32(GetVal("contextMenuId"));
            }
        }

        /// <summary>
        /// 单据类型编号
        /// </summary>
        public int ETypeCode
        {
            get
            {
                // A row with an empty eTypeCode is matched by GetEventApi for any type code it is
                // given.
                return StructUtil.ToInt32(GetVal("eTypeCode"));
            }
        }

        public string EType
        {
            get
            {
                // Holds the single event name that GetApi and GetEventApi look for inside their
                // comma-separated eventName argument.
                return GetVal("eType")?.ToString() ?? "";
            }
        }

        /// <summary>
        /// 重发Id
        /// </summary>
        public string RePushId {get;set; }

        /// <summary>
        /// 重发请求参数
        /// </summary>
        public Hashtable RePushSendPmsData { get; set; }

        /// <summary>
        /// 事件是否删除
        /// </summary>
        public bool IsEventDelete 
        { 
            get
            {
                // The comparison is exact and case-sensitive. EType is never null because it falls
                // back to empty text.
                var eventType = EType;
                return eventType.Equals("AfterModuleDataDelete");
            }
        }
    }

    /// <summary>
    /// One row from p_systemEventApiActionTab, as returned by GetApiAction. Action and DataPm use
    /// "as string", so a value that is not a string reads as null rather than empty text.
    /// </summary>
    public class ApiAction : RowBase
    {
        public ApiAction(DataRow row) : base(row)
        {
        }

        public int Id { get { return StructUtil.ToInt32(GetVal("id")); } }

        public int AType { get { return StructUtil.ToInt32(GetVal("atype")); } }
        public string Action { get { return GetVal("action") as string; } }
        public string DataPm { get { return GetVal("dataPm") as string; } }
        public int DataType { get { return StructUtil.ToInt32(GetVal("dataType")); } }
        public int DataOrder { get { return StructUtil.ToInt32(GetVal("dataOrder")); } }
    }

    /// <summary>
    /// One row from P_systemEventApiPmsTab, as returned by GetApiPms. Value reads and writes the
    /// row's value column, while PmValue is a separate settable field that is not stored in the
    /// row.
    /// </summary>
    public class ApiPmModel : RowBase
    {
        public ApiPmModel(DataRow row) : base(row)
        {
        }

        public int Id { get { return StructUtil.ToInt32(GetVal("id")); } }

        public string Name { get { return GetVal("name") as string; } }

        public string Value { get { return GetVal("value") as string; } set { SetVal("value", value); } }

        public object PmValue { get; set; }

        public override string ToString()
        {
            // Name "token" with Value "abc" gives "token=abc"; a null Value gives "token=".
            return string.Format("{0}={1}", Name, Value);
        }

        /// <summary>
        /// 参数类型
        /// </summary>
        public int PmType { get { return StructUtil.ToInt32(GetVal("pmType")); } }

        /// <summary>
        /// 参数值类型
        /// </summary>
        public int ValueType { get { return StructUtil.ToInt32(GetVal("valueType")); } }

        /// <summary>
        /// 数据类型
        /// </summary>
        public int ValueDataType { get { return StructUtil.ToInt32(GetVal("valueDataType")); } }

        /// <summary>
        /// 组合参数
        /// </summary>
        public int UnionPmsId { get { return StructUtil.ToInt32(GetVal("unionPmsId")); } }

        /// <summary>
        /// 是否组合参数
        /// </summary>
        public bool IsUnionPm { get { return UnionPmsId > 0; } }

        /// <summary>
        /// 排序
        /// </summary>
        public int OrderId { get { return StructUtil.ToInt32(GetVal("orderId")); } }

        /// <summary>
        /// 加密类型
        /// </summary>
        public int ValueEncryptType { get { return StructUtil.ToInt32(GetVal("valueEncryptType")); } }

        /// <summary>
        /// 加密密钥
        /// </summary>
        public string EncryptKey { get { return GetVal("encryptKey") as string; } }

        /// <summary>
        /// 数据源
        /// </summary>
        public string PmsDataSource { get { return GetVal("pmsDataSource") as string; } }

        /// <summary>
        /// 允许为空
        /// </summary>
        public int AllowNull { get { return StructUtil.ToInt32(GetVal("allowNull")); } }

        /// <summary>
        /// 数据源标识【核实数据源值是否要比较】
        /// </summary>
        public string CompareTabName { get { return GetVal("compareTabName") as string; } }
    }
}
