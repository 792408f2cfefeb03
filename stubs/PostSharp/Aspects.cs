// 替身: PostSharp (PostSharp.Aspects / PostSharp.Extensibility) 的切面基类与参数类型.
// PostSharp 没有可用的包, 这里也没有织入器: 只给出 CacheAttribute、MBoundaryAttribute 等派生类所用的成员,
// 使其可以编译; 由调用方自行构造参数并调用 OnInvoke / OnEntry / OnExit / OnException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace PostSharp.Extensibility
{
    /// <summary>替身: 标记切面可被派生类/重写方法继承 (PostSharp 的 HasInheritedAttributeAttribute).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HasInheritedAttributeAttribute : Attribute
    {
    }
}

namespace PostSharp.Aspects
{
    /// <summary>替身: 被拦截方法的实参列表.</summary>
    public class Arguments : ReadOnlyCollection<object>
    {
        public Arguments(IList<object> list) : base(list ?? new object[0])
        {
        }

        internal object[] ToArray()
        {
            var arr = new object[Count];
            CopyTo(arr, 0);
            return arr;
        }
    }

    /// <summary>替身: 方法执行后的流程 (PostSharp 的 FlowBehavior).</summary>
    public enum FlowBehavior
    {
        Default,
        Continue,
        RethrowException,
        Return,
        ThrowException,
        Yield
    }

    /// <summary>替身: 切面参数的公共部分.</summary>
    public abstract class AdviceArgs
    {
        protected AdviceArgs(object instance, MethodBase method, Arguments arguments)
        {
            Instance = instance;
            Method = method;
            Arguments = arguments ?? new Arguments(null);
        }

        public object Instance { get; set; }
        public MethodBase Method { get; }
        public Arguments Arguments { get; }
        public object ReturnValue { get; set; }
    }

    /// <summary>替身: 方法拦截的参数; Proceed 用反射执行被拦截的方法.</summary>
    public class MethodInterceptionArgs : AdviceArgs
    {
        public MethodInterceptionArgs(object instance, MethodBase method, Arguments arguments) : base(instance, method, arguments)
        {
        }

        public void Proceed()
        {
            try
            {
                // This runs the target method directly by reflection on a fresh copy of the
                // arguments, so values written to ref or out parameters are lost. PostSharp's
                // Proceed goes on to the next aspect in the chain and writes such values back into
                // Arguments.
                ReturnValue = Method.Invoke(Instance, Arguments.ToArray());
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    /// <summary>替身: 方法边界切面的参数.</summary>
    public class MethodExecutionArgs : AdviceArgs
    {
        public MethodExecutionArgs(object instance, MethodBase method, Arguments arguments) : base(instance, method, arguments)
        {
        }

        public Exception Exception { get; set; }
        public FlowBehavior FlowBehavior { get; set; }
    }

    /// <summary>替身: 方法拦截切面; 默认直接执行原方法.</summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public abstract class MethodInterceptionAspect : Attribute
    {
        public virtual void OnInvoke(MethodInterceptionArgs args)
        {
            args.Proceed();
        }
    }

    /// <summary>替身: 方法边界切面; 各钩子默认不做处理 (与 PostSharp 相同), 由派生类重写.</summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void OnEntry(MethodExecutionArgs args) { }
        public virtual void OnSuccess(MethodExecutionArgs args) { }
        public virtual void OnExit(MethodExecutionArgs args) { }
        public virtual void OnException(MethodExecutionArgs args) { }
    }
}
