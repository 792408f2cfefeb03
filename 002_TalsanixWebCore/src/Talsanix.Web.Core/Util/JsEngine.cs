/*
 * Evaluates JScript expression strings by reflecting into an Evaluator class whose Eval forwards
 * to JScript eval. The first call fills the two static fields, either by loading
 * Talsanix.Evaluator.dll from the app's bin folder or by compiling it there from the embedded
 * source, and later calls reuse them. Results go through CacheUtil for two hours.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;

namespace Talsanix.Web.Core.Util
{
    public class JsEngine
    {
        private static readonly string _jscriptSource =
              @"class Evaluator
              {
                  public function Eval(expr : String) : String 
                  { 
                     return eval(expr); 
                  }
              }";

        private static object _evaluator = null;

        private static Type _evaluatorType = null;

        public static object Eval(string statement, OnEvalError onError = null)
        {
            if (_evaluator == null)
            {
                var serverPath = WebConfigUtil.ServerPath;
                // The assembly path is built from this value, so a relative server path is
                // rejected before any load or compile.
                if (!Path.IsPathRooted(serverPath))
                {
                    throw new InvalidOperationException("动态脚本程序集必须输出到 Web 应用的绝对物理路径。");
                }
                var evaluatorPath = Path.Combine(serverPath, "bin", "Talsanix.Evaluator.dll");
                Assembly assembly = null;
                if (File.Exists(evaluatorPath))
                {
                    assembly = Assembly.LoadFrom(evaluatorPath);
                }
                else
                {
                    var codeProvider = new Microsoft.JScript.JScriptCodeProvider();
                    var cp = new CompilerParameters { GenerateInMemory = true };
                    // Writing the output to bin lets later runs take the File.Exists branch and
                    // load it instead of recompiling.
                    cp.OutputAssembly = evaluatorPath;
                    CompilerResults cr = codeProvider.CompileAssemblyFromSource(cp, new string[] { _jscriptSource });
                    assembly = cr.CompiledAssembly;
                }
                //程序集
                _evaluatorType = assembly.GetType("Evaluator");
                _evaluator = Activator.CreateInstance(_evaluatorType);
            }
            // The key hashes the lowercased, trimmed text, so '1+1' and ' 1+1 ' share an entry
            // even though the untrimmed statement is what gets evaluated.
            return CacheUtil.GetCacheItem((statement.ToLower().Trim().GetHashCode().ToString() ?? ""), () =>
            {
                try
                {
                    return _evaluatorType.InvokeMember("Eval",
                                    BindingFlags.InvokeMethod, null,
                                    _evaluator, new object[] { statement });
                }
                catch (Exception ex)
                {
                    // Without a handler, a failed evaluation yields null instead of throwing.
                    return onError?.Invoke(statement, ex);
                }
            }, TimeSpan.FromHours(2), null, true
            );
        }
    }
}
