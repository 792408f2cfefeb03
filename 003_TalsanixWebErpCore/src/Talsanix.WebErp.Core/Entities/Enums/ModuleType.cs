using System.ComponentModel;

namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 模块类型
    /// </summary>
    public enum ModuleType
    {
        /// <summary>
        /// 基础模块
        /// </summary>
        BaseModule,
        /// <summary>
        /// 报表模块
        /// </summary>
        ReportModule,
        /// <summary>
        /// 单据模块
        /// </summary>
        BillModule
    }

    /// <summary>
    /// 模块分类
    /// </summary>
    public enum ModuleTypeEnum
    {
        /// <summary>
        /// 单据
        /// </summary>
        [Description("单据模块")]
        Bill,
        /// <summary>
        /// 系统内置模块
        /// </summary>
        [Description("基础模块")]
        Module,
        /// <summary>
        /// Values here are implicit: Bill 0, Module 1, Report 2, Accraditation 3, Other 4. In
        /// ModuleType, BillModule is 2, so converting between the two enums by number mixes up the
        /// kinds. Inserting a member renumbers every later one.
        /// </summary>
        [Description("报表模块")]
        Report,
        [Description("认证模块")]
        Accraditation,
        [Description("自定义对象")]
        Other,
    }
}
