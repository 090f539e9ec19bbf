// Stands in for ICSharpCode.CodeCompletion's ICSharpScriptProvider: what a code-completion editor
// asks a host for (the usings, variables and namespace put around the edited script).
namespace ICSharpCode.CodeCompletion
{
    public interface ICSharpScriptProvider
    {
        string GetUsing();

        string GetVars();

        string GetNamespace();
    }
}
