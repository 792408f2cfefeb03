namespace Talsanix.Data.Api.Entities
{
    public partial class ApiModel
    {
        /// <summary>
        /// 接口版本，值即 p_systemEventApiTab.ver (空为 1；2 为 20240710 以后的新版)
        /// </summary>
        public enum ApiVersion
        {
            /// <summary>
            /// Stored in ver; queries and ApiModel.Ver read null as v1.
            /// </summary>
            v1 = 1,
            v2 = 2
        }
    }
}
