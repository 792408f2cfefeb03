using System;
using System.Data;
using Talsanix.WebErp.Core.Entities.Control;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 保存明细时一列的信息: 数据库列定义与模块字段配置合并
    /// </summary>
    public class ColInfos
    {
        /// <summary>
        /// 列名(小写)
        /// </summary>
        public string colname { get; set; }

        /// <summary>
        /// 模块字段配置行, 没有配置时为 null
        /// </summary>
        public DataRow colrow { get; set; }

        /// <summary>
        /// 模块字段
        /// </summary>
        public Field field { get; set; }

        /// <summary>
        /// 列长度
        /// </summary>
        public int length { get; set; }

        /// <summary>
        /// 列中文名
        /// </summary>
        public string colCnName { get; set; }

        /// <summary>
        /// 配置上是否可空
        /// </summary>
        public bool cfgNullAble { get; set; }

        /// <summary>
        /// 数据库上是否可空
        /// </summary>
        public bool isnullable { get; set; }

        /// <summary>
        /// 对应的 .NET 类型
        /// </summary>
        public Type dataType { get; set; }

        /// <summary>
        /// 数据库列类型 (syscolumns.xtype)
        /// </summary>
        public int dbType { get; set; }
    }
}
