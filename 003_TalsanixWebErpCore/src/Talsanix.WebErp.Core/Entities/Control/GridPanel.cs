/*
 * Describes two client-side panel configurations, a grid and a tree, as Panel subclasses that are
 * turned into JSON with Json.NET. Each constructor body only sets defaultXtype to the client type
 * name, and their own properties start at null (false for PageAble). Every property except
 * GridPanel.PageAble carries NullValueHandling.Ignore, so an option left null produces no JSON
 * key. The nullable int and bool options (SHeight, displayRows, NoGridLine, rowNumberer,
 * hideColumnHeader) let an unset option be told apart from 0 or false. JSON keys follow the C#
 * property names, so mixed casing such as columns beside IdField reaches the client as written,
 * unless the serializer's contract resolver renames them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    /// <summary>
    /// 表格面板 (客户端 gridpanel)
    /// </summary>
    public class GridPanel : Panel
    {
        /// <summary>
        /// BillSourceModule.Details holds instances of this class. Rows can reach the grid through
        /// store or inline through data; these are independent properties, and nothing here stops a
        /// caller from setting both or neither.
        /// </summary>
        public GridPanel()
        {
            // This runs in the constructor body, after the base Panel constructor has finished, so
            // this value wins over anything Panel's constructor assigned.
            this.defaultXtype = "gridpanel";
        }

        /// <summary>
        /// 列
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<Component> columns { get; set; }

        /// <summary>
        /// 数据源
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DataStore store { get; set; }

        /// <summary>
        /// 直接带出的数据(不经 store 加载)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object data { get; set; }

        /// <summary>
        /// 主键字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string IdField { get; set; }

        /// <summary>
        /// 显示字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string displayField { get; set; }

        /// <summary>
        /// 是否分页
        /// </summary>
        public bool PageAble { get; set; }

        /// <summary>
        /// 工具条(查询条件)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object TbarItems { get; set; }

        /// <summary>
        /// 底部工具条
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object BbarItems { get; set; }

        /// <summary>
        /// 右键菜单
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object RightMenu { get; set; }

        /// <summary>
        /// 查询条件面板高度
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? SHeight { get; set; }

        /// <summary>
        /// 卡片模式列
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object CardColumns { get; set; }

        /// <summary>
        /// 移动端卡片
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object MobileCards { get; set; }

        /// <summary>
        /// 统计图配置
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Component> ChartCfg { get; set; }

        /// <summary>
        /// 不显示表格线
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? NoGridLine { get; set; }

        /// <summary>
        /// 显示行号
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? rowNumberer { get; set; }

        /// <summary>
        /// 隐藏列头
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? hideColumnHeader { get; set; }

        /// <summary>
        /// 显示行数
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? displayRows { get; set; }
    }

    /// <summary>
    /// 树面板 (客户端 treepanel)
    /// </summary>
    public class TreePanel : Panel
    {
        /// <summary>
        /// TreePanel is the other shape BillSourceModule.Main can take, because Main is typed as
        /// Panel. Unlike GridPanel, it has no columns or paging, and it names a hierarchy through
        /// valueField and parentValueField.
        /// </summary>
        public TreePanel()
        {
            // The ordering is the same as in GridPanel: this runs after Panel's constructor, so a
            // new instance starts with "treepanel".
            this.defaultXtype = "treepanel";
        }

        /// <summary>
        /// 数据源
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DataStore store { get; set; }

        /// <summary>
        /// 值字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string valueField { get; set; }

        /// <summary>
        /// 显示字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string displayField { get; set; }

        /// <summary>
        /// 上级值字段
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parentValueField { get; set; }

        /// <summary>
        /// 工具条(查询条件)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object TbarItems { get; set; }
    }
}
