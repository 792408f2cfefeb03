namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 消息事务表类型
    /// </summary>
    public enum MsgTableType
    {
        /// <summary>
        /// 微信消息类型
        /// </summary>
        WX = 3,
        /// <summary>
        /// 云之家消息类型
        /// </summary>
        YunZhiJia = 4
    }
}
