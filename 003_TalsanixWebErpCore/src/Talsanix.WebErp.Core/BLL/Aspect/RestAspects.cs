using System;

// 数据库升级、打印配置等方法上的切面标记. 原产品由 PostSharp 织入;
// 这里没有织入器 (PostSharp 未提供, 见 README), 标记只记录在元数据里, 不改变方法的执行.
namespace Talsanix.WebErp.Core.BLL
{
    /// <summary>
    /// 方法执行日志切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class MethodLogAttribute : Attribute
    {
    }

    /// <summary>
    /// 方法退出(结束)时处理的切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class OnMethodExitAttribute : Attribute
    {
    }

    /// <summary>
    /// Redis 结果缓存切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class RedisCacheAttribute : Attribute
    {
        /// <summary>
        /// Without dependency keys, the cached result is tied to none of the 表名_字段 keys.
        /// </summary>
        public RedisCacheAttribute(params bool[] options)
            : this(new string[0], options)
        {
        }

        public RedisCacheAttribute(string[] dependKeys, params bool[] options)
        {
            // Null arrays become empty ones, so readers of DependKeys and Options never get null.
            DependKeys = dependKeys ?? new string[0];
            Options = options ?? new bool[0];
        }

        /// <summary>
        /// 缓存依赖的键(表名_字段)，这些数据变化时缓存失效
        /// </summary>
        public string[] DependKeys { get; }

        /// <summary>
        /// 缓存选项
        /// </summary>
        public bool[] Options { get; }
    }
}
