using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace MelviRix.Test.Script
{
    /// <summary>Compiles test scripts (C# source) in memory and finds their ITestScript.</summary>
    public static class RunScriptTool
    {
        /// <summary>
        /// Compiles the sources together into an in-memory assembly that can use every assembly
        /// loaded in this program (this library among them). Empty sources are left out. A source
        /// that does not compile throws, with the compiler's errors as the message.
        /// </summary>
        public static Assembly CompileCode(string[] sources)
        {
            CompilerParameters parameters = new CompilerParameters()
            {
                GenerateInMemory = true,
                GenerateExecutable = false,
            };
            HashSet<string> references = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "System.dll", "System.Core.dll", "Microsoft.CSharp.dll", typeof(ITestScript).Assembly.Location,
            };
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.IsDynamic && !string.IsNullOrEmpty(asm.Location))
                {
                    references.Add(asm.Location);
                }
            }
            parameters.ReferencedAssemblies.AddRange(references.ToArray());

            string[] code = sources.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, code);
                if (results.Errors.HasErrors)
                {
                    StringBuilder message = new StringBuilder();
                    foreach (CompilerError error in results.Errors)
                    {
                        if (!error.IsWarning)
                        {
                            message.AppendLine(string.Format("({0},{1}) {2}: {3}", error.Line, error.Column, error.ErrorNumber, error.ErrorText));
                        }
                    }
                    throw new InvalidOperationException(message.ToString());
                }
                return results.CompiledAssembly;
            }
        }

        /// <summary>A new instance of the first class in the assembly that implements ITestScript, or null.</summary>
        public static ITestScript MakeTestScriptInterface(Assembly assembly)
        {
            Type type = assembly.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(ITestScript).IsAssignableFrom(t));
            return type == null ? null : (ITestScript)Activator.CreateInstance(type);
        }
    }
}
