/*
 * Holds the database table names used by the upgrade steps as string constants, and a helper that
 * writes a failed upgrade step's exception to the error log.
 */
using System;
using Talsanix.Web.Core.Log;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 数据库升级用到的系统表名
    /// </summary>
    public static class ClsPub
    {
        /// <summary>右键(弹出式)菜单表</summary>
        public const string SystemPopupMenu = "p_systempopupmenu";
        /// <summary>单据审核附件设置表</summary>
        public const string SystemBillauditAttach = "p_systembillauditAttach";
        /// <summary>功能模块附件设置表</summary>
        public const string SystemDlltabAttach = "p_SystemdllTabAttach";
        /// <summary>功能模块图表设置表(图表控件 Chart 按 DataImpl.GetChartCfg 从此表取配置)</summary>
        public const string SystemDlltabChart = "p_chartcfg";
        /// <summary>职员表</summary>
        public const string P_EmployeeTab = "P_EmployeeTab";
    }

    /// <summary>
    /// 数据库升级步骤的错误日志
    /// </summary>
    internal static class LogHelper
    {
        /// <summary>
        /// Records the exception message after a fixed prefix and passes the exception itself
        /// along, so the stack trace is logged too.
        /// </summary>
        public static void Write(Exception ex)
        {
            // The entry is logged under the UpdateImpl type, so every upgrade failure shows the
            // same source whichever step raised it.
            LoggerHandler.Error(typeof(UpdateImpl), "数据库升级步骤执行失败:" + ex.Message, ex);
        }
    }
}

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 数据库升级用到的表名(与库中表名相同)
    /// </summary>
    public static class tableName
    {
        /// <summary>
        /// Each constant's value equals its own name, so code that references tableName reads
        /// exactly like the SQL table it targets.
        /// </summary>
        public const string BI_NodeTagTab = "BI_NodeTagTab";
        public const string BI_StructureTab = "BI_StructureTab";
        public const string P_employeetab = "P_employeetab";
        public const string p_systembillInfo = "p_systembillInfo";
        public const string p_systembillsourcegrid = "p_systembillsourcegrid";
        public const string p_systembilltype = "p_systembilltype";
        public const string p_systemdlltab = "p_systemdlltab";
        public const string p_systempopupmenu = "p_systempopupmenu";
        public const string p_systemwordbooktab = "p_systemwordbooktab";
    }
}
