/*
 * Describes one bill reference setting by wrapping a DataRow through the Module base and exposing
 * its columns as properties. Every getter passes DataTableUtil.Get the shared _row, a column name,
 * the property's backing field and a fallback, so both the row and the setters feed the same
 * properties. SourceType chooses between the main-table and the detail-table variant, and Fromkey
 * and DataSql both branch on it to return the matching key and SQL. The JSON attributes control
 * serialization: the key and SQL properties are ignored, and the nullable text properties are left
 * out when null.
 */
using System.Data;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 单据参照
    /// </summary>
    public class BillRefer : Module
    {
        /// <summary>
        /// Passes no row to the base, so the properties depend on what the setters store in the
        /// backing fields.
        /// </summary>
        public BillRefer()
        {            
        }

        /// <summary>
        /// Hands the row to Module, and the getters below read it back through the inherited _row.
        /// </summary>
        public BillRefer(DataRow row) : base(row)
        {
        }

        /// <summary>
        /// 来源字段(明细表取明细字段，其余取输入框字段)
        /// </summary>
        public override string Fromkey
        {
            get
            {
                // Only SourceType 1 (detail table) returns DetailKey. The values 0 and the retired
                // 2, and any other value, fall through to Mainkey. For example, SourceType 1 gives
                // the DetailKey column and SourceType 0 gives the fromkey column.
                switch (SourceType)
                {
                    case 1:
                        return DetailKey;
                    default:
                        return Mainkey;
                }
            }
        }

        private string _mainkey;
        /// <summary>
        /// 来源于输入框中的字段值
        /// </summary>
        [JsonIgnore]
        public string Mainkey
        {
            // Reads the lowercase fromkey column, and Fromkey returns it whenever SourceType is
            // not 1.
            get { return DataTableUtil.Get(_row, "fromkey", _mainkey, null) as string; }           
            set { _mainkey = value; }
        }


        private string _detailKey;
        /// <summary>
        /// 明细中的字段值
        /// </summary>
        [JsonIgnore]
        public string DetailKey
        {
            // Fromkey returns this value only for SourceType 1.
            get { return DataTableUtil.Get(_row, "DetailKey", _detailKey, null) as string; }
            set { _detailKey = value; }
        }

        private string _unionKey;
        /// <summary>
        /// 工作区域中输入的值，统一条件
        /// </summary>
        [JsonIgnore]
        public string UnionKey
        {
            get { return DataTableUtil.Get(_row, "UnionKey", _unionKey, null) as string; }
            set { _unionKey = value; }
        }

        private string _condKey;
        /// <summary>
        /// 关联条件值
        /// </summary>
        [JsonIgnore]
        public string CondKey
        {
            get { return DataTableUtil.Get(_row, "CondKey", _condKey, null) as string; }
            set { _condKey = value; }
        }

        private string _sourceName;
        /// <summary>
        /// 业务单据文本名称
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Text
        {
            // Reads the SourceName column but is serialized as Text, and is left out when null.
            get { return DataTableUtil.Get(_row, "SourceName", _sourceName, null) as string; }
            set { _sourceName = value; }
        }

        private int? _sourceType;
        /// <summary>
        /// 源单类型(0-主表 1-明细表 2-快速录入)  --2-快速录入已经取消
        /// </summary>
        public int SourceType
        {
            // The fallback 0 is converted with ToInt32 and selects the main-table branch in
            // Fromkey and DataSql.
            get { return DataTableUtil.Get(_row, "SourceType", _sourceType, 0).ToInt32(); }
            set { _sourceType = value; }
        }

        private int? _orderId;
        /// <summary>
        /// 排序字段
        /// </summary>
        public int OrderId
        {
            // Reads the OrderID column, with 0 as the fallback.
            get { return DataTableUtil.Get(_row, "OrderID", _orderId, 0).ToInt32(); }
            set { _orderId = value; }
        }

        /// <summary>
        /// 当前表的字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string valueField
        {
            // valueField and displayField are serialized under these lowercase names but read the
            // SourceKeyField and SourceCaptionField columns. Their backing fields are declared
            // further down.
            get { return DataTableUtil.Get(_row, "SourceKeyField", _sourceKeyField, null) as string; }
            set { _sourceKeyField = value; }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string displayField
        {
            get
            {
                return DataTableUtil.Get(_row, "SourceCaptionField", _sourceCaptionField, null) as string;
            }
            set { _sourceCaptionField = value; }
        }

        private string _sourceKeyField;

        private string _sourceCaptionField;

        private string _sourceSql;
        /// <summary>
        /// 参照源单SQL语句
        /// </summary>
        [JsonIgnore]
        public string SourceSql
        {
            // SourceSql, DetailSql, UnionSql and QuickSql are JsonIgnore, so their SQL text does
            // not appear in the serialized output.
            get { return DataTableUtil.Get(_row, "SourceSQL", _sourceSql, null) as string; }
            set { _sourceSql = value; }
        }

        private string _sourceDetailSql;
        /// <summary>
        /// 参照源单明细SQL语句
        /// </summary>
        [JsonIgnore]
        public string DetailSql
        {
            get { return DataTableUtil.Get(_row, "SourceDetailSQL", _sourceDetailSql, null) as string; }
            set { _sourceDetailSql = value; }
        }

        [JsonIgnore]
        public string DataSql
        {
            get
            {
                // Mirrors Fromkey. SourceType 1 returns the SourceDetailSQL text and every other
                // value returns the SourceSQL text, so the key and the SQL always come from the
                // same table level.
                switch (SourceType)
                {
                    case 1:
                        return DetailSql;
                    default:
                        return SourceSql;
                }
            }
        }

        private string _unionSql;
        /// <summary>
        /// 联合参照存储过程。与左树右树SQL电泳相同
        /// </summary>
        [JsonIgnore]
        public string UnionSql
        {
            get { return DataTableUtil.Get(_row, "UnionSQL", _unionSql, null) as string; }
            set { _unionSql = value; }
        }

        private string _unionCaption;
        /// <summary>
        /// 明确统一条件的提示
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UnionCaption
        {
            get { return DataTableUtil.Get(_row, "UnionCaption", _unionCaption, null) as string; }
            set { _unionCaption = value; }
        }

        private string _detailCond;
        /// <summary>
        /// 链接条件
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DetailCond
        {
            // Serialized with DetailCondTipMsg and DetailCondField, each left out when null.
            get { return DataTableUtil.Get(_row, "DetailCond", _detailCond, null) as string; }
            set { _detailCond = value; }
        }

        private string _detailCondTipMsg;
        /// <summary>
        /// 链接条件提示信息
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DetailCondTipMsg
        {
            get { return DataTableUtil.Get(_row, "DetailCondTipMsg", _detailCondTipMsg, null) as string; }
            set { _detailCondTipMsg = value; }
        }

        private string _quickCaption;
        /// <summary>
        /// 快速查找按钮提示文字
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] 
        public string QuickCaption
        {
            // QuickCaption and QuickTipMsg are sent out, while the matching QuickSql stays
            // JsonIgnore.
            get { return DataTableUtil.Get(_row, "QuickCaption", _quickCaption, null) as string; }
            set { _quickCaption = value; }
        }

        private string _quickSql;
        /// <summary>
        /// 快速查找SQL
        /// </summary>
        [JsonIgnore]
        public string QuickSql
        {
            get { return DataTableUtil.Get(_row, "QuickSQL", _quickSql, null) as string; }
            set { _quickSql = value; }
        }

        private string _quickTipMsg;
        /// <summary>
        /// 快速参照的提示
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string QuickTipMsg
        {
            get { return DataTableUtil.Get(_row, "QuickTipMsg", _quickTipMsg, null) as string; }
            set { _quickTipMsg = value; }
        }

        private string _detailCondField;
        /// <summary>
        /// 明细连接字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DetailCondField
        {
            get { return DataTableUtil.Get(_row, "DetailCondField", _detailCondField, null) as string; }
            set { _detailCondField = value; }
        }
    }
}
