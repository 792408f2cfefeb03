// 替身: Microsoft.JScript.JScriptCodeProvider (Mono 中没有 Microsoft.JScript).
// 把 JScript 源码中类的方法 (class X { public function M(a : T) : R { ... } }) 编成同名的 .NET 类型
// (System.Reflection.Emit, 可存成 CompilerParameters.OutputAssembly 指定的文件), 方法体交给 Jint 解释执行.
// 只支持 JsEngine 所用的形式: 一个或多个类, 类中的 function 方法; 不支持 CodeDOM 树与代码生成.
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.JScript
{
    public class JScriptCodeProvider : CodeDomProvider
    {
        public override string FileExtension
        {
            get { return "js"; }
        }

        [Obsolete]
        public override ICodeGenerator CreateGenerator()
        {
            // Code generation throws in this stub, whereas the real JScriptCodeProvider returns a
            // working JScript code generator.
            throw new NotSupportedException("JScript 替身不生成代码");
        }

        [Obsolete]
        public override ICodeCompiler CreateCompiler()
        {
            return new JScriptCompiler();
        }

        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            return JScriptCompiler.Compile(options, sources);
        }

        private class JScriptCompiler : ICodeCompiler
        {
            private static readonly Regex ClassReg = new Regex(@"\bclass\s+(\w+)\s*\{");
            private static readonly Regex FuncReg = new Regex(@"\bfunction\s+(\w+)\s*\(([^)]*)\)\s*(?::\s*([\w.]+))?\s*\{");

            public static CompilerResults Compile(CompilerParameters options, string[] sources)
            {
                options = options ?? new CompilerParameters();
                var results = new CompilerResults(options.TempFiles);
                var output = options.OutputAssembly;
                var asmName = new AssemblyName(string.IsNullOrEmpty(output) ? "JScriptAssembly" + Guid.NewGuid().ToString("N") : Path.GetFileNameWithoutExtension(output));
                var dir = string.IsNullOrEmpty(output) ? null : Path.GetDirectoryName(Path.GetFullPath(output));
                var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, dir == null ? AssemblyBuilderAccess.Run : AssemblyBuilderAccess.RunAndSave, dir);
                var module = dir == null ? asm.DefineDynamicModule(asmName.Name) : asm.DefineDynamicModule(asmName.Name, Path.GetFileName(output));
                var invoke = typeof(JScriptRuntime).GetMethod("Invoke");

                foreach (var source in sources ?? new string[0])
                {
                    foreach (Match cm in ClassReg.Matches(source))
                    {
                        int classEnd = BlockEnd(source, cm.Index + cm.Length - 1);
                        if (classEnd < 0)
                        {
                            results.Errors.Add(new CompilerError("", 0, 0, "JS1002", "类 " + cm.Groups[1].Value + " 缺少 }"));
                            continue;
                        }
                        var body = source.Substring(cm.Index + cm.Length, classEnd - cm.Index - cm.Length);
                        var type = module.DefineType(cm.Groups[1].Value, TypeAttributes.Public | TypeAttributes.Class);
                        var script = new StringBuilder();
                        var methods = new List<Match>();
                        foreach (Match fm in FuncReg.Matches(body))
                        {
                            int end = BlockEnd(body, fm.Index + fm.Length - 1);
                            if (end < 0) continue;
                            var pars = ParamNames(fm.Groups[2].Value);
                            script.AppendFormat("function {0}({1}){2}\n", fm.Groups[1].Value, string.Join(",", pars), body.Substring(fm.Index + fm.Length - 1, end - fm.Index - fm.Length + 2));
                            methods.Add(fm);
                        }
                        foreach (var fm in methods)
                        {
                            var pars = ParamNames(fm.Groups[2].Value);
                            var ptypes = new Type[pars.Length];
                            for (int i = 0; i < ptypes.Length; i++) ptypes[i] = typeof(object);
                            // Every parameter and the return value are typed object here, whatever
                            // JScript type annotations the source gives. The real JScript .NET
                            // compiler gives methods their declared types.
                            var mb = type.DefineMethod(fm.Groups[1].Value, MethodAttributes.Public, typeof(object), ptypes);
                            var il = mb.GetILGenerator();
                            il.Emit(OpCodes.Ldstr, script.ToString());
                            il.Emit(OpCodes.Ldstr, fm.Groups[1].Value);
                            il.Emit(OpCodes.Ldstr, fm.Groups[3].Success ? fm.Groups[3].Value : "");
                            il.Emit(OpCodes.Ldc_I4, pars.Length);
                            il.Emit(OpCodes.Newarr, typeof(object));
                            for (int i = 0; i < pars.Length; i++)
                            {
                                il.Emit(OpCodes.Dup);
                                il.Emit(OpCodes.Ldc_I4, i);
                                il.Emit(OpCodes.Ldarg, i + 1);
                                il.Emit(OpCodes.Stelem_Ref);
                            }
                            il.Emit(OpCodes.Call, invoke);
                            il.Emit(OpCodes.Ret);
                        }
                        type.CreateType();
                    }
                }
                if (results.Errors.HasErrors) return results;
                if (dir != null)
                {
                    try
                    {
                        asm.Save(Path.GetFileName(output));
                        results.PathToAssembly = Path.GetFullPath(output);
                    }
                    catch (Exception ex)
                    {
                        results.Errors.Add(new CompilerError(output, 0, 0, "JS1001", ex.Message) { IsWarning = options.GenerateInMemory });
                    }
                }
                results.CompiledAssembly = asm;
                return results;
            }

            private static string[] ParamNames(string pars)
            {
                var list = new List<string>();
                foreach (var p in pars.Split(','))
                {
                    var name = p.Split(':')[0].Trim();
                    if (name.Length > 0) list.Add(name);
                }
                return list.ToArray();
            }

            /// <summary>从 { 的位置找到与之配对的 } (跳过字符串与注释)</summary>
            private static int BlockEnd(string s, int open)
            {
                int depth = 0;
                for (int i = open; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '"' || c == '\'')
                    {
                        for (i++; i < s.Length && s[i] != c; i++) if (s[i] == '\\') i++;
                    }
                    else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
                    {
                        while (i < s.Length && s[i] != '\n') i++;
                    }
                    else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                    {
                        i = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                        if (i < 0) return -1;
                        i++;
                    }
                    else if (c == '{') depth++;
                    else if (c == '}' && --depth == 0) return i;
                }
                return -1;
            }

            public CompilerResults CompileAssemblyFromSource(CompilerParameters options, string source)
            {
                return Compile(options, new[] { source });
            }

            public CompilerResults CompileAssemblyFromSourceBatch(CompilerParameters options, string[] sources)
            {
                return Compile(options, sources);
            }

            public CompilerResults CompileAssemblyFromFile(CompilerParameters options, string fileName)
            {
                return Compile(options, new[] { File.ReadAllText(fileName) });
            }

            public CompilerResults CompileAssemblyFromFileBatch(CompilerParameters options, string[] fileNames)
            {
                var sources = new string[fileNames.Length];
                for (int i = 0; i < fileNames.Length; i++) sources[i] = File.ReadAllText(fileNames[i]);
                return Compile(options, sources);
            }

            public CompilerResults CompileAssemblyFromDom(CompilerParameters options, CodeCompileUnit compilationUnit)
            {
                throw new NotSupportedException("JScript 替身只编译源代码");
            }

            public CompilerResults CompileAssemblyFromDomBatch(CompilerParameters options, CodeCompileUnit[] compilationUnits)
            {
                throw new NotSupportedException("JScript 替身只编译源代码");
            }
        }
    }

    /// <summary>
    /// 替身的运行部分: 编出的方法调用它, 由 Jint 执行 JScript 方法
    /// </summary>
    public static class JScriptRuntime
    {
        public static object Invoke(string script, string method, string returnType, object[] args)
        {
            // A fresh engine runs the whole class script on every call, so nothing a method stores
            // survives to the next call. Methods compiled by real JScript share their object's
            // state between calls.
            var engine = new Jint.Engine();
            engine.Execute(script);
            var value = engine.Invoke(method, args);
            if (returnType == "String")
                return Jint.Runtime.TypeConverter.ToString(value);
            return value.ToObject();
        }
    }
}
