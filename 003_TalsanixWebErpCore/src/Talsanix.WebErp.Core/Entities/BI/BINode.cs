using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.Entities.BI
{
    /// <summary>
    /// 大屏概况节点：BI_StructureTab 中按编号(SpeciesNo)逐级两位组成的树
    /// </summary>
    public class BINode
    {
        /// <summary>
        /// 由节点行和全部节点行构造，下级为编号以本节点编号开头且长两位的行
        /// </summary>
        public BINode(DataRow row, DataTable nodes)
        {
            Data = row.ToDict(true);
            SpeciesNo = DataTableUtil.Get(row, "SpeciesNo") + "";
            // Children are rows whose SpeciesNo is exactly two characters longer and starts with
            // this node's number. For example, "01" takes "0101" but not "010101". Each child
            // rescans every row, and an empty SpeciesNo takes all two-character numbers as
            // children.
            Children = nodes.AsEnumerable()
                .Where(r =>
                {
                    string no = DataTableUtil.Get(r, "SpeciesNo") + "";
                    return no.Length == SpeciesNo.Length + 2 && no.StartsWith(SpeciesNo);
                })
                .Select(r => new BINode(r, nodes)).ToList();
        }

        /// <summary>
        /// 节点编号
        /// </summary>
        [JsonProperty("speciesNo")]
        public string SpeciesNo { get; }

        /// <summary>
        /// 节点数据(行的全部字段)
        /// </summary>
        [JsonProperty("data")]
        public Dictionary<string, object> Data { get; }

        /// <summary>
        /// 下级节点
        /// </summary>
        [JsonProperty("children")]
        public IList<BINode> Children { get; }
    }
}
