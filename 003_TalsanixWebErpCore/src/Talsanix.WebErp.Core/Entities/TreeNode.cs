using System.Collections.Generic;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 树节点 (按编号/上级编号组织, 客户端树控件使用)
    /// </summary>
    public class TreeNode
    {
        /// <summary>
        /// 节点编号
        /// </summary>
        public string speciesno { get; set; }

        /// <summary>
        /// 节点名称
        /// </summary>
        public string speciesname { get; set; }

        /// <summary>
        /// 上级节点编号
        /// </summary>
        public string parentno { get; set; }

        /// <summary>
        /// 是否显示勾选框
        /// </summary>
        public bool checkbox { get; set; }

        /// <summary>
        /// 下级节点
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<TreeNode> children { get; set; }
    }
}
