using System.Data;
using Newtonsoft.Json;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities.Control;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 单据源单模块 (p_systembillsource 一行: id, username, sourcetype, sourcekeyfield, sourceresult, fromkey, sourcesql, detailsql)
    /// </summary>
    public class BillSourceModule : Module
    {
        public BillSourceModule(DataRow row) : base(row)
        {
            this.IdField = DataTableUtil.Get(row, "sourcekeyfield", "") + "";
        }

        /// <summary>
        /// 源单编号
        /// </summary>
        public int SourceId
        {
            get { return StructUtil.ToInt32(DataTableUtil.Get(_row, "id", 0)); }
        }

        /// <summary>
        /// 源单类型: 0 单据选择, 1 树/明细选择, 2 ...
        /// </summary>
        public int SourceType
        {
            get { return StructUtil.ToInt32(DataTableUtil.Get(_row, "sourcetype", 0)); }
        }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title
        {
            get { return DataTableUtil.Get(_row, "username", "") + ""; }
        }

        /// <summary>
        /// 显示字段
        /// </summary>
        public string DisplayField
        {
            get { return DataTableUtil.Get(_row, "sourceresult", "") + ""; }
        }

        /// <summary>
        /// 主表查询
        /// </summary>
        [JsonIgnore]
        public string MasterSql
        {
            get { return DataTableUtil.Get(_row, "sourcesql", "") + ""; }
        }

        /// <summary>
        /// 明细查询
        /// </summary>
        [JsonIgnore]
        public string DetailSql
        {
            get { return DataTableUtil.Get(_row, "detailsql", "") + ""; }
        }

        /// <summary>
        /// 查询条件工具条
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object TbarItems { get; set; }

        /// <summary>
        /// 源单主面板 (表格或树)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Panel Main { get; set; }

        /// <summary>
        /// 源单明细面板
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public GridPanel[] Details { get; set; }
    }
}
