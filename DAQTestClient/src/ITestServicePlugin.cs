using System.Collections.Generic;

namespace IxvoTro
{
    /// <summary>
    /// A plug-in in the Panels folder that keeps its own data on the test server: it follows the
    /// client's session and joins the export and import of projects.
    /// </summary>
    public interface ITestServicePlugin
    {
        void Open(string host);
        void SetCurrentUser(long userID, string userName);
        void Close();
        bool ExportProjects(List<long> projectIDs, string dbFilePath);
        void ImportProjects(string dbFilePath, long parentRefID, List<long> projectIDs, bool overwrite);
    }
}
