using System;
using System.Linq;
using IxvoTro;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The navigator's Access folder (035 AccessItemDataModel) in the tree that the client's login
    /// builds, against the test server; the test runs as the client (ClientServer.AsClient).
    /// </summary>
    public class AccessFolderTests : IDisposable
    {
        private readonly ClientServer server = new ClientServer();

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void ReloadedAccessFolderListsUsersAndRolesOnce()
        {
            server.AsClient(ReloadedAccessFolderListsUsersAndRolesOnceBody);
        }

        private static void ReloadedAccessFolderListsUsersAndRolesOnceBody()
        {
            ServerInfo info;
            Version serverVersion, clientVersion;
            TimeSpan diff;
            TestServerDataModel model = TestServerDataModel.DataModel;
            Assert.Equal(ErrorCode.Success, model.Login("localhost", "admin", "", DateTime.Now, out info, out serverVersion, out clientVersion, out diff));
            NavigationItemDataModel access = model.NavigatorRoot.Children.Single(c => c.ItemNodeType == NodeType.PermitFolder);

            // Unfolded, then reloaded as the navigator reloads a node (NavigationControl.UpdateDataModel).
            access.IsExpanded = true;
            model.NavigatorRoot.UpdateDataModel(access.Node.Type, access.Node.ID, true);

            // Users and Roles, each once.
            Assert.Equal(2, access.Children.Count);
            Assert.Equal(2, access.ChildNodeList.Count);
        }
    }
}
