namespace Talsanix.Data.Api.Entities
{
    /// <summary>
    /// v2 接口参数位置，值即 P_systemEventApiPmsTab.pmType (与 ApiPmType 同值：0 Post 体参数，2 Header，3 Get，4 整体发送体；1 为接收参数，不在此列)
    /// </summary>
    public enum RequestBody
    {
        /// <summary>
        /// 请求体参数
        /// </summary>
        Body = 0,
        /// <summary>
        /// 请求头
        /// </summary>
        Header = 2,
        /// <summary>
        /// 地址栏(?)参数
        /// </summary>
        Param = 3,
        /// <summary>
        /// 整体发送体，各值依次拼接
        /// </summary>
        All = 4
    }

    /// <summary>
    /// 接口执行方式，值即 p_systemEventApiTab.actionType (0：按事件执行 1：循环执行)
    /// </summary>
    public enum Loop
    {
        事件接口 = 0,
        循环接口 = 1
    }
}
