/*
 * Supplies code-completion context for scripts: a fixed set of common using directives, no
 * predeclared variables and no namespace.
 */
namespace MelviRix.Test.Editor
{
    class ScriptProvider : ICSharpCode.CodeCompletion.ICSharpScriptProvider
    {
        public string GetUsing()
        {
            return "using System; using System.Collections.Generic; using System.Linq; using System.Text; ";
        }

        public string GetVars()
        {
            return "";
        }

        public string GetNamespace()
        {
            return null;
        }
    }
}
