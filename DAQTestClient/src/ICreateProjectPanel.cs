using Newtonsoft.Json.Linq;

namespace IxvoTro
{
    /// <summary>
    /// A dialog panel that picks the kind of a new project from the test catalogue.
    /// </summary>
    public interface ICreateProjectPanel
    {
        bool GetSelectedProjectInfo(out string name, out string testCategory, out string testRule, out JToken testJObject);
    }
}
