/*
 * Wraps one menu-definition DataRow as a mobile menu entry whose getters read columns on demand
 * for JSON output. Each string member ignores nulls, so a missing column is left out of the
 * payload rather than sent as null. The entry carries a caption, a condition, what to run (action
 * type, library, action and ten parameters), before, success and failure messages, the stored
 * purview text and a refresh flag.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities.Control;
using Newtonsoft.Json;
using System.Data;

namespace Talsanix.WebErp.Core.Entities.Mobile {
    /// <summary>
    /// Keeps no state beyond what the base holds; each getter reads the wrapped row when called.
    /// </summary>
    public class RightMenu : RowComponent {

        public RightMenu(DataRow row) : base(row) {

        }

        /// <summary>
        /// Both constructors only forward to the base; this one also hands util to it.
        /// </summary>
        public RightMenu(DataRow row, IPublicUtil util) : base(row, util) {
            
        }

        /// <summary>
        /// Always null and omitted from JSON; assignments are discarded.
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public override string xtype {
            get { return null; }
            set { }
        }

        /// <summary>
        /// A missing id yields 0; having no null-ignore attribute, id is always serialized.
        /// </summary>
        public int id {
            get { return DataTableUtil.GetRowVal(_row, "id",0).ToInt32(); }
        }
        /// <summary>
        /// 菜单标题
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string menucaption {
            get { return DataTableUtil.GetRowVal(_row, "menucaption") as string; }
        }
        /// <summary>
        /// 菜单条件
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string menucond {
            // The condition text is passed through as stored; nothing here evaluates it.
            get { return DataTableUtil.GetRowVal(_row, "menucond") as string; }
        }
        /// <summary>
        /// 执行类型
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string actiontype {
            get { return DataTableUtil.GetRowVal(_row, "actiontype") as string; }
        }
        /// <summary>
        /// 分区AID
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string library {
            get { return DataTableUtil.GetRowVal(_row, "library") as string; }
        }
        /// <summary>
        /// 函数名
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string action {
            get { return DataTableUtil.GetRowVal(_row, "action") as string; }
        }
        /// <summary>
        /// 参数1
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param1 {
            // param1 to param10 are separate columns; because of the as string cast, a null or
            // non-string value becomes null and is omitted from JSON.
            get { return DataTableUtil.GetRowVal(_row, "param1") as string; }
        }
        /// <summary>
        /// 参数2
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param2 {
            get { return DataTableUtil.GetRowVal(_row, "param2") as string; }
        }
        /// <summary>
        /// 参数3
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param3 {
            get { return DataTableUtil.GetRowVal(_row, "param3") as string; }
        }
        /// <summary>
        /// 参数4
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param4 {
            get { return DataTableUtil.GetRowVal(_row, "param4") as string; }
        }
        /// <summary>
        /// 参数5
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param5 {
            get { return DataTableUtil.GetRowVal(_row, "param5") as string; }
        }
        /// <summary>
        /// 参数6
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param6 {
            get { return DataTableUtil.GetRowVal(_row, "param6") as string; }
        }
        /// <summary>
        /// 参数7
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param7 {
            get { return DataTableUtil.GetRowVal(_row,"param7") as string; }
        }
        /// <summary>
        /// 参数8
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param8 {
            get { return DataTableUtil.GetRowVal(_row,"param8") as string; }
        }
        /// <summary>
        /// 参数9
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param9 {
            get { return DataTableUtil.GetRowVal(_row,"param9") as string; }
        }
        /// <summary>
        /// 参数10
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string param10 {
            get { return DataTableUtil.GetRowVal(_row,"param10") as string; }
        }
        /// <summary>
        /// 提示信息
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string beforemsg {
            // Messages are sent as stored; a missing one is omitted rather than sent empty.
            get { return DataTableUtil.GetRowVal(_row,"beforemsg") as string; }
        }
        /// <summary>
        /// 成功提示
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string successmsg {
            get { return DataTableUtil.GetRowVal(_row,"successmsg") as string; }
        }
        /// <summary>
        /// 失败提示
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string errormsg {
            get { return DataTableUtil.GetRowVal(_row,"errormsg") as string; }
        }
        /// <summary>
        /// 操作权限
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string operpurview {
            // Sent as the stored text, unlike Field, which evaluates its purview column against
            // the current user and keeps it out of JSON.
            get { return DataTableUtil.GetRowVal(_row,"operpurview") as string; }
        }
        /// <summary>
        /// 刷新 
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public bool refresh {
            // Defaults to false when the column is missing; as a non-nullable bool it is never
            // null, so it always appears in the JSON.
            get { return DataTableUtil.GetRowVal(_row, "refresh", false).ToBoolean(); }
        }
    }
}
