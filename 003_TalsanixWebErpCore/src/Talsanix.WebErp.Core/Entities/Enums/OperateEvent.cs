using System.ComponentModel;

namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 操作命令
    /// </summary>
    public enum OperateEvent
    {
        /// <summary>
        /// 模块数据加载之前
        /// </summary>
        [Description("加载数据之前")]
        BeforeModuleDataLoad = 1,
        /// <summary>
        /// 模块数据改变之前
        /// </summary>
        [Description("更改数据之前")]
        BeforeModuleDataChange = 3,
        /// <summary>
        /// 模块数据改变之后
        /// </summary>
        [Description("更改数据之后")]
        AfterModuleDataChange = 4,
        /// <summary>
        /// 模块状态改变之前
        /// </summary>
        [Description("更改状态之前")]
        BeforeModuleStateChange = 5,
        /// <summary>
        /// 模块状态改变之后
        /// </summary>
        [Description("更改状态之后")]
        AfterModuleStateChange = 6,
        /// <summary>
        /// 模块数据审核改变之前
        /// </summary>
        [Description("回写审核状态之前")]
        BeforeModuleAuditStateChange = 7,
        /// <summary>
        /// 模块数据审核改变之后
        /// </summary>
        [Description("回写审核状态之后")]
        AfterModuleAuditStateChange = 8,
        /// <summary>
        /// 模块数据鼠标右键菜单
        /// </summary>
        [Description("显示上下文菜单之前")]
        BeforeModuleContextMenu = 9,
        /// <summary>
        /// 模块数据鼠标右键菜单
        /// </summary>
        [Description("显示上下文菜单之后")]
        AfterModuleContextMenu = 10,
        /// <summary>
        /// 模块数据删除
        /// </summary>
        [Description("数据删除之前")]
        BeforeModuleDataDelete = 11,
        /// <summary>
        /// 模块数据删除
        /// </summary>
        [Description("数据删除之后")]
        AfterModuleDataDelete = 12,
        /// <summary>
        /// 上传文件
        /// </summary>
        [Description("上传文件之前")]
        BeforeUploadFile = 13,
        /// <summary>
        /// 上传文件
        /// </summary>
        [Description("上传文件之后")]
        AfterUploadFile = 14,
        /// <summary>
        /// 详情加载
        /// </summary>
        [Description("模块详情页面加载")]
        OnModuleDetail = 15,
        /// <summary>
        /// 循环事件
        /// </summary>
        [Description("循环操作命令")]
        Loop = 99,
        /// <summary>
        /// 定时事件
        /// </summary>
        [Description("定时操作命令")]
        Timer = 100,
    }
}
