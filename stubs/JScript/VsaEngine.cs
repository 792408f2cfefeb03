// 替身: Microsoft.JScript 运行时中 JsEvel 所用的部分 (INeedEngine, Vsa.VsaEngine, StackFrame, JSLocalField,
// JSFunctionAttribute, Convert.ToString, Eval.JScriptEvaluate). Mono 中没有 Microsoft.JScript;
// 求值交给 Jint, 每个 VsaEngine 一个 Jint 引擎 (同一引擎上先后求值的变量互相可见), 栈帧只保存局部变量.
using System;
using System.Collections.Generic;

namespace Microsoft.JScript
{
    public interface INeedEngine
    {
        Vsa.VsaEngine GetEngine();
        void SetEngine(Vsa.VsaEngine engine);
    }

    [Flags]
    public enum JSFunctionAttributeEnum
    {
        None = 0,
        HasArguments = 1,
        HasThisObject = 2,
        IsNested = 4,
        HasStackFrame = 8,
        HasVarArgs = 16,
        HasEngine = 32
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class JSFunctionAttribute : Attribute
    {
        public JSFunctionAttribute(JSFunctionAttributeEnum value)
        {
            Value = value;
        }

        public JSFunctionAttributeEnum Value { get; }
    }

    /// <summary>方法的局部变量说明</summary>
    public class JSLocalField
    {
        public JSLocalField(string name, RuntimeTypeHandle handle, int slotNumber)
        {
            Name = name;
            FieldType = Type.GetTypeFromHandle(handle);
            SlotNumber = slotNumber;
        }

        public string Name { get; }
        public Type FieldType { get; }
        public int SlotNumber { get; }
    }

    /// <summary>方法调用的栈帧: 局部变量槽</summary>
    public class StackFrame
    {
        public object thisObject;
        public object[] localVars;

        public static void PushStackFrameForMethod(object thisObj, JSLocalField[] fields, Vsa.VsaEngine engine)
        {
            engine.PushScriptObject(new StackFrame { thisObject = thisObj, localVars = new object[fields.Length] });
        }
    }

    public static class Convert
    {
        /// <summary>按 JScript 规则转为字符串</summary>
        public static string ToString(object value, bool explicitOK)
        {
            if (value == null) return "undefined";
            if (value is string) return (string)value;
            return Jint.Runtime.TypeConverter.ToString(Jint.Native.JsValue.FromObject(new Jint.Engine(), value));
        }
    }

    public static class Eval
    {
        /// <summary>在引擎上执行 JScript 源码, 返回最后一个表达式的值</summary>
        public static object JScriptEvaluate(object source, Vsa.VsaEngine engine)
        {
            if (!(source is string)) return source;
            // The StackFrame pushed on this engine is never read, so its locals are not visible to
            // the source, whereas JScript eval runs in the scope on top of the engine's script
            // object stack.
            return engine.Script.Evaluate((string)source).ToObject();
        }
    }
}

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        private readonly Stack<object> scriptObjects = new Stack<object>();

        internal Jint.Engine Script { get; } = new Jint.Engine();

        /// <summary>
        /// The calling type handle is ignored and each call makes a new engine with its own Jint
        /// engine; Microsoft.JScript uses the handle to find the calling assembly.
        /// </summary>
        public static VsaEngine CreateEngineWithType(RuntimeTypeHandle callingTypeHandle)
        {
            return new VsaEngine();
        }

        internal void PushScriptObject(object obj)
        {
            scriptObjects.Push(obj);
        }

        public object ScriptObjectStackTop()
        {
            return scriptObjects.Peek();
        }

        public object PopScriptObject()
        {
            return scriptObjects.Pop();
        }
    }
}
