using System;
using System.Web.UI;
using Talsanix.WebErp.Core.Entities;

namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 对模块的操作
    /// 操作类型需要 单位 主类型*10
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// 空
        /// </summary>
        None = -1,

        /// <summary>
        /// 加载
        /// </summary>
        Load = 0,

        /// <summary>
        /// 新建
        /// </summary>
        Add = 1,

        /// <summary>
        /// 修改
        /// </summary>
        Update = 2,

        /// <summary>
        /// 删除
        /// </summary>
        Delete = 3,

        /// <summary>
        /// 新增(同新建)
        /// </summary>
        Insert = Add,

        /// <summary>
        /// 编辑(同修改)
        /// </summary>
        Edit = Update,

        /// <summary>
        /// 作废
        /// </summary>
        Obsolete = 4,

        /// <summary>
        /// 取消作废
        /// </summary>
        EscObsolete = 5,

        #region 状态

       
        /// <summary>
        /// 提交
        /// </summary>
        Submit = 21,

        EscSubmit = 22,

        /// <summary>
        /// 撤回(同取消提交)
        /// </summary>
        Withdraw = EscSubmit,

       
        #endregion

        #region 流程
        /// <summary>
        /// 审核
        /// 常规
        /// </summary>
        Audit = 31,

        AuditBack = 32,

        AuditClose = 33,

        AuditPress = 34,

        AuditPause = 35,

        AuditForward = 36,

        AuditHand = 37,        

        #endregion
    }
}
