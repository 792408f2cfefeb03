/*
 * Holds the settings of a client container component: its module ids, title, data store and link
 * fields. MobileCards and QueryPms are left out of the JSON while null.
 */
using Talsanix.WebErp.Core.BLL.Interface;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class MContainer : Component
    {
        private string _leftUnionName;

        public MContainer()
        {
            defaultXtype = "MContainer";
        }

        public string mXtype { get; set; }

        public string title { get; set; }

        public string ModuleId { get; set; }

        public string ParentModuleId { get; set; }

        public string DetailId { get; set; }

        public DataStore store { get; set; }

        /// <summary>
        /// Lowercased with braces removed, so {DeptId} becomes deptid; null reads as an empty
        /// string.
        /// </summary>
        public string leftUnionName
        {
            get => (_leftUnionName ?? "").ToLower().Replace("{", "").Replace("}", "");
            set => _leftUnionName = value;
        }

        public string leftUnionValueName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object MobileCards { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object QueryPms { get; set; }

        public object ElseValue { get; set; }
    }
}
