/*
 * Evaluates JScript expression strings at run time through the Microsoft.JScript engine. Eval
 * pushes a stack frame that describes its two locals, runs the text with JScriptEvaluate on the
 * engine that GetEngine lazily creates, and pops the frame again before returning the result.
 */
using System;

using Microsoft.JScript;
using Microsoft.JScript.Vsa;

namespace Talsanix.Web.Core.Util
{
   [Serializable]
   public class JsEvel : Microsoft.JScript.INeedEngine
   {
      [NonSerialized]
      private Microsoft.JScript.Vsa.VsaEngine vsa_Engine;

      /// <summary>
      /// Static, so the single engine built on the first GetEngine call is shared by every
      /// instance.
      /// </summary>
      static Microsoft.JScript.Vsa.VsaEngine engin;

      public JsEvel()
      {
         init();
      }

      private void init()
      {

      }

      [Microsoft.JScript.JSFunction(Microsoft.JScript.JSFunctionAttributeEnum.HasStackFrame)]
      public virtual object Eval(String expression)
      {
         Object return_value = null;
         Microsoft.JScript.JSLocalField[] localVars = new Microsoft.JScript.JSLocalField[2];
         localVars[0] = new Microsoft.JScript.JSLocalField("expression", typeof(string).TypeHandle, 0);
         localVars[1] = new Microsoft.JScript.JSLocalField("return value", typeof(Object).TypeHandle, 1);
         // The frame lists the locals in localVars order, so slot 0 holds the expression and slot
         // 1 the returned value.
         Microsoft.JScript.StackFrame.PushStackFrameForMethod(this, localVars, ((Microsoft.JScript.INeedEngine)this).GetEngine());
         // The finally block pops this frame even when evaluation throws, which keeps the engine's
         // script-object stack balanced.
         try
         {
            expression = Microsoft.JScript.Convert.ToString(expression, true);
            return_value = Microsoft.JScript.Eval.JScriptEvaluate(expression, ((Microsoft.JScript.INeedEngine)this).GetEngine());
            ((Microsoft.JScript.StackFrame)((Microsoft.JScript.INeedEngine)this).GetEngine().ScriptObjectStackTop()).localVars[0] = expression;
            ((Microsoft.JScript.StackFrame)((Microsoft.JScript.INeedEngine)this).GetEngine().ScriptObjectStackTop()).localVars[1] = return_value;
         }
         finally
         {
            ((Microsoft.JScript.INeedEngine)this).GetEngine().PopScriptObject();
         }
         return return_value;
      }

      public Microsoft.JScript.Vsa.VsaEngine GetEngine()
      {
         if (null == engin)
         {
            engin = (Microsoft.JScript.Vsa.VsaEngine)Microsoft.JScript.Vsa.VsaEngine.CreateEngineWithType(typeof(JsEvel).TypeHandle);
         }
         return engin;
      }

      public void SetEngine(Microsoft.JScript.Vsa.VsaEngine engine1)
      {
         vsa_Engine = engine1;
      }
   }
}
