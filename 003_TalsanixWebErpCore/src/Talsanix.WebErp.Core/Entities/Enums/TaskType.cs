namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 任务类型 0-待办 1-已办 2-发起 3-抄送
    /// </summary>
    public enum TaskType
    {
        /// <summary>
        /// 代办
        /// </summary>
        DB,
        /// <summary>
        /// 已办
        /// </summary>
        YB,
        /// <summary>
        /// 发起
        /// </summary>
        FQ,
        /// <summary>
        /// 抄送
        /// </summary>
        CS
    }
}
