using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelviRix.Message;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Export and import of projects and permits through a database file on the server (008
    /// MainWindow: the client moves the file with the file service).
    /// </summary>
    public partial interface ITestService
    {
        /// <summary>
        /// Writes a new database file holding the projects (by id) with their tests and the devices
        /// and benches that the tests use.
        /// </summary>
        [OperationContract]
        ErrorCode ExportProjects(Guid sessionID, List<long> projectIds, string file);

        /// <summary>
        /// Adds the projects of an exported file under the node parentRefID; overwrite replaces
        /// the projects of the same name there, else both are kept. projectIds: the new projects.
        /// </summary>
        [OperationContract]
        ErrorCode ImportProjects(Guid sessionID, string file, long parentRefID, bool overwrite, out List<long> projectIds);

        /// <summary>Writes a new database file holding the users, roles and permits.</summary>
        [OperationContract]
        ErrorCode ExportPermits(Guid sessionID, string file);

        /// <summary>Takes the users, roles and permits of an exported file, replacing those of the same name.</summary>
        [OperationContract]
        ErrorCode ImportPermits(Guid sessionID, string file);
    }
}
