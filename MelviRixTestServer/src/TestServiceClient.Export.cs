using System.Collections.Generic;
using MelviRix.Message;

namespace MelviRix.TestServer
{
    public partial class TestServiceClient
    {
        /// <summary>
        /// Each call here passes this client's SessionID first and hands the channel's result to
        /// Done.
        /// </summary>
        public ErrorCode ExportProjects(List<long> projectIds, string file)
        {
            return Done(Channel.ExportProjects(SessionID, projectIds, file));
        }

        /// <summary>The ids of the projects added; null when the call fails.</summary>
        public List<long> ImportProjects(string file, long parentRefID, bool overwrite)
        {
            List<long> projectIds;
            // The ErrorCode from Done is dropped; the out list is the only result.
            Done(Channel.ImportProjects(SessionID, file, parentRefID, overwrite, out projectIds));
            return projectIds;
        }

        public ErrorCode ExportPermits(string file)
        {
            return Done(Channel.ExportPermits(SessionID, file));
        }

        public ErrorCode ImportPermits(string file)
        {
            return Done(Channel.ImportPermits(SessionID, file));
        }
    }
}
