using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace Talsanix.WebErp.Core.DAL
{
    /// <summary>
    /// 数据表名：表类型上的 [Table] 给出库中的表名
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// 取表类型对应的表名
        /// </summary>
        public static string gsName<T>()
        {
            // A type without [Table] throws instead of returning null. The classes below have no
            // members and only carry a table name.
            var table = typeof(T).GetCustomAttribute<TableAttribute>();
            if (table == null)
                throw new InvalidOperationException(typeof(T).Name + " 未标注表名");
            return table.Name;
        }
    }

    /// <summary>系统设置表</summary>
    [Table("p_SystemTab")]
    public sealed class SystemTab { }

    /// <summary>职员表</summary>
    [Table("p_employeetab")]
    public sealed class EmployeeTab { }

    /// <summary>单据明细字段表</summary>
    [Table("p_systembilldetail")]
    public sealed class SystembilldetailTab { }

    /// <summary>单据主表字段表</summary>
    [Table("p_systembillinfo")]
    public sealed class SystembillinfoTab { }

    /// <summary>字段字典表</summary>
    [Table("p_systemwordbooktab")]
    public sealed class SystemwordbookTab { }

    /// <summary>动态库(功能模块)表</summary>
    [Table("p_systemdlltab")]
    public sealed class SystemdllTab { }

    /// <summary>网页打印模板表</summary>
    [Table("p_systemWebPrintTab")]
    public sealed class SystemWebPrintTab { }

    /// <summary>登录页配置表</summary>
    [Table("p_SystemLoginCfgTab")]
    public sealed class SystemloginCfgTab { }

    /// <summary>登录页轮播图表</summary>
    [Table("p_SystemLoginBanner")]
    public sealed class SystemloginBanner { }

    /// <summary>程序运行日志表</summary>
    [Table("p_sysWebProLogTab")]
    public sealed class SysWebProLogTab { }
}
