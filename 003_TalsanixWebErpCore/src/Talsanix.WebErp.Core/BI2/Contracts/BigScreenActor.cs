namespace Talsanix.WebErp.Core.BI2.Contracts
{
    // 大屏操作者：TeamId 为 ERP 账套 ServerId（见 BigScreenPermissionPolicy.CreateActor）。
    public sealed class BigScreenActor
    {
        public string TeamId { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
    }
}
