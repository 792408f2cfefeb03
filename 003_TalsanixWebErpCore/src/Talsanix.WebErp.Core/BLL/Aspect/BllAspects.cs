/*
 * Declares marker attributes, spread across several namespaces so they can be written with those
 * namespace prefixes. None of them contains logic. Applying one only records it in the type
 * metadata, where reflection can read it back, and leaves the marked method running as written.
 * Every attribute here allows one instance per target and is inherited by overriding members and
 * derived classes. LogBll, Interface, Api and Transaction can only go on methods, and the rest can
 * go on methods or classes. Two of them carry data: LogBll carries an IntentCode and Transaction
 * carries a name.
 */
using System;

// 业务层方法上的切面标记. 原产品由 PostSharp 织入 (日志/过滤/触发器);
// 这里没有织入器 (PostSharp 未提供, 见 README), 标记只记录在元数据里, 不改变方法的执行.
namespace Talsanix.WebErp.Core.BLL
{
    /// <summary>
    /// 数据层触发器切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class TriggersAttribute : Attribute
    {
    }

    /// <summary>
    /// 方法调用日志切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class LoggerAttribute : Attribute
    {
    }

    /// <summary>
    /// 日志切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class LogAttribute : Attribute
    {
    }

    /// <summary>
    /// 过滤切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class AopFilterAttribute : Attribute
    {
    }

    /// <summary>
    /// 可用性(授权)检查切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class AvailAttribute : Attribute
    {
    }

    /// <summary>
    /// 业务日志切面标记, 记录操作意图编码
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class LogBllAttribute : Attribute
    {
        /// <summary>
        /// The intent is the attribute's only data and is read back through Intent.
        /// </summary>
        public LogBllAttribute(IntentCode intent)
        {
            Intent = intent;
        }

        /// <summary>
        /// 操作意图
        /// </summary>
        public IntentCode Intent { get; private set; }
    }

    /// <summary>
    /// 对外开放接口(OpenApi)方法标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class InterfaceAttribute : Attribute
    {
    }

    /// <summary>
    /// 可通过 Api 调用的方法标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ApiAttribute : Attribute
    {
    }

    /// <summary>
    /// 业务日志的操作意图编码
    /// </summary>
    public enum IntentCode
    {
        /// <summary>
        /// These members take the default ordinals starting at zero, so inserting one before
        /// existing members renumbers all that follow, which matters wherever the numeric value is
        /// stored.
        /// </summary>
        DataImpl_CheckIsMulitAudit,
        DataImpl_GetRoles,
        DataImpl_GetAuditMsgTab1,
        DataImpl_GetAuditMsgTabSimple,
        DataImpl_SeeOneAuditMsg,
        DataImpl_SeeAllAuditMsg
    }
}

namespace Talsanix.WebErp.Core.LogAspect
{
    /// <summary>
    /// 日志切面标记 (写作 [LogAspect.LogAspect])
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class LogAspectAttribute : Attribute
    {
    }
}

namespace Talsanix.WebErp.Core.Aspect
{
    /// <summary>
    /// 事务切面标记, 带事务名
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The name is stored as passed; null is not rejected.
        /// </summary>
        public TransactionAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// 事务名
        /// </summary>
        public string Name { get; private set; }
    }
}

namespace Talsanix.WebErp.Core.Aop.ModuleAop
{
    /// <summary>
    /// 模块操作切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ModuleAspectAttribute : Attribute
    {
    }
}

namespace Talsanix.PostSharp
{
    /// <summary>
    /// 拦截一般异常的切面标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class InterceptNormalExceptionAttribute : Attribute
    {
    }
}
