using System;
using System.Collections.Generic;
using System.Linq;
using IxvoTro;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Navigation;
using MelviRix.TestServer;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The client's server data model (TestServerDataModel) and copy-and-paste (CloneObject)
    /// against the test server, as the login panel and the ribbon's handlers call them; each test
    /// runs as the client in a domain of its own (ClientServer.AsClient).
    /// </summary>
    public class DataModelTests : IDisposable
    {
        private readonly ClientServer server = new ClientServer();

        public void Dispose()
        {
            server.Dispose();
        }

        private static ErrorCode Login(string user, string password)
        {
            ServerInfo info;
            Version serverVersion, clientVersion;
            TimeSpan diff;
            return TestServerDataModel.DataModel.Login("localhost", user, password, DateTime.Now, out info, out serverVersion, out clientVersion, out diff);
        }

        [Fact]
        public void LoginLoadsTheServersDataAndTheTrialItRunsAs()
        {
            server.AsClient(LoginLoadsTheServersDataAndTheTrialItRunsAsBody);
        }

        private static void LoginLoadsTheServersDataAndTheTrialItRunsAsBody()
        {
            ServerInfo info;
            Version serverVersion, clientVersion;
            TimeSpan diff;
            TestServerDataModel model = TestServerDataModel.DataModel;
            Assert.Equal(ErrorCode.Success, model.Login("localhost", "admin", "", DateTime.Now, out info, out serverVersion, out clientVersion, out diff));

            Assert.Equal(clientVersion.Major, serverVersion.Major);
            Assert.Equal("admin", model.CurrentUser.Name);
            Assert.Contains(model.UserList, u => u.Name == "admin");
            Assert.NotEmpty(model.RoleList);
            Assert.NotNull(model.DeviceList);
            Assert.NotNull(model.NavigatorRoot);
            // The server never accepts a licence: the client is told it runs the trial.
            Assert.Equal("", info.EndUserName);
        }

        [Fact]
        public void PasswordChangeNeedsTheOldPasswordAndTakesEffectAtTheNextLogin()
        {
            server.AsClient(PasswordChangeNeedsTheOldPasswordAndTakesEffectAtTheNextLoginBody);
        }

        private static void PasswordChangeNeedsTheOldPasswordAndTakesEffectAtTheNextLoginBody()
        {
            TestServerDataModel model = TestServerDataModel.DataModel;
            Assert.Equal(ErrorCode.Success, Login("admin", ""));

            Assert.Equal(ErrorCode.NOT_EQUAL_WITH_NEW_PASSWORD, model.ChangePassword("", "new", "other"));
            Assert.Equal(ErrorCode.NOT_EQUAL_WITH_CURRENT_PASSWORD, model.ChangePassword("wrong", "new", "new"));
            Assert.Equal(ErrorCode.Success, model.ChangePassword("", "new", "new"));
            model.Logout();

            Assert.NotEqual(ErrorCode.Success, Login("admin", ""));
            Assert.Equal(ErrorCode.Success, Login("admin", "new"));
            Assert.Equal(ErrorCode.NOT_EQUAL_WITH_CURRENT_PASSWORD, model.ChangePassword("", "x", "x"));
        }

        [Fact]
        public void CopiedProjectIsPastedBesideItUnderANewName()
        {
            server.AsClient(CopiedProjectIsPastedBesideItUnderANewNameBody);
        }

        private static void CopiedProjectIsPastedBesideItUnderANewNameBody()
        {
            Assert.Equal(ErrorCode.Success, Login("admin", ""));
            long folderID = AddProjectSubFolder();
            TestSetting project = new TestSetting { ID = -1, Name = "Motor", Type = (long)NodeType.Project, ParentID = folderID, ParentType = (long)NodeType.ProjectSubFolder, Ext05 = "Motor", Ext01 = "limits" };
            long projectID = -1;
            Ok(client => client.SetProject(project, out projectID));
            TestSetting stored = null;
            Ok(client => client.GetProject(projectID, out stored));

            CloneObject clone = new CloneObject();
            clone.CloneProject(stored);
            Assert.True(clone.CanPasteExecute(stored));
            List<Node> siblings = null;
            Ok(client => client.GetSubNodes(folderID, out siblings));
            NodeType pastedType;
            long pastedID;
            Assert.Equal(ErrorCode.Success, clone.ExecutePaste(stored, siblings, out pastedType, out pastedID));

            Assert.Equal(NodeType.Project, pastedType);
            TestSetting pasted = null;
            Ok(client => client.GetProject(pastedID, out pasted));
            Assert.NotEqual(projectID, pastedID);
            Assert.NotEqual("Motor", pasted.Name);
            Assert.StartsWith("Motor", pasted.Name);
            Assert.Equal("limits", pasted.Ext01);
            Assert.Equal(stored.ParentID, pasted.ParentID);
            Ok(client => client.GetSubNodes(folderID, out siblings));
            Assert.Equal(2, siblings.Count(n => n.Type == (long)NodeType.Project));
        }

        [Fact]
        public void CopiedTestPastedOnATestTakesItsProjectsDataFolder()
        {
            server.AsClient(CopiedTestPastedOnATestTakesItsProjectsDataFolderBody);
        }

        private static void CopiedTestPastedOnATestTakesItsProjectsDataFolderBody()
        {
            Assert.Equal(ErrorCode.Success, Login("admin", ""));
            long folderID = AddProjectSubFolder();
            TestSetting project = new TestSetting { ID = -1, Name = "Motor", Type = (long)NodeType.Project, ParentID = folderID, ParentType = (long)NodeType.ProjectSubFolder, Ext05 = "Motor" };
            long projectID = -1;
            Ok(client => client.SetProject(project, out projectID));
            Ok(client => client.GetProject(projectID, out project));
            // A test made from the catalogue under the project's node, as 008's New makes it (Ext05 "Motor|Run").
            TestNode node = new TestNode
            {
                ID = -1, Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type, Name = "Run",
                ClassName = "TrendStatisticTestSetting", InnerName = TestSetting.JoinSettingParam(project.Ext05, "统计项目", "趋势统计试验"),
            };
            TestSetting test;
            Assert.True(TestConfigFile.CreateTestSetting(null, new TestNode { InnerName = "统计项目" }, node, TestConfigFile.GetTest("统计项目", "趋势统计试验"), 0, out test));
            long testID = -1;
            Ok(client => client.AddTest(test, out testID));
            TestSetting stored = null;
            Ok(client => client.GetProject(testID, out stored));

            // The copy a test panel gives (CloneTestSetting), pasted with the test as the active node.
            CloneObject clone = new CloneObject();
            clone.cloneTestSetting = stored.CloneTest();
            Assert.True(clone.CanPasteExecute(stored));
            List<Node> siblings = null;
            Ok(client => client.GetSubNodes(project.RefID, out siblings));
            NodeType pastedType;
            long pastedID;
            Assert.Equal(ErrorCode.Success, clone.ExecutePaste(stored, siblings, out pastedType, out pastedID));

            TestSetting pasted = null;
            Ok(client => client.GetProject(pastedID, out pasted));
            Assert.Equal(project.RefID, pasted.ParentID);
            Assert.NotEqual("Run", pasted.Name);
            Assert.Equal("Motor|" + pasted.Name, pasted.Ext05);
        }

        [Fact]
        public void CopyDialogsTreeListsTheProjectsFolderWithItsProjects()
        {
            server.AsClient(CopyDialogsTreeListsTheProjectsFolderWithItsProjectsBody);
        }

        private static void CopyDialogsTreeListsTheProjectsFolderWithItsProjectsBody()
        {
            Assert.Equal(ErrorCode.Success, Login("admin", ""));
            // The tree of New Project from a Copy and New Test from a Copy (CreateTestPanel).
            NavigationItemDataModel projects = new TestRootItemDataModel("home", TestServerDataModel.DataModel.CurrentUser).Children.Single(i => i.ItemNodeType == NodeType.ProjectFolder);
            // A project in a folder, each made under the selected item's RefID as the ribbon's New Folder and New make them.
            TestDirectory folder = new TestDirectory { Name = "Folder", DisplayName = "", Type = (long)NodeType.ProjectSubFolder, ParentID = projects.Node.RefID, ParentType = projects.Node.Type, OwnerID = TestServerDataModel.DataModel.CurrentUser.ID, CreateTime = DateTime.Now, UpdateTime = DateTime.Now };
            folder.AccessableUserIDs.Add(User.AllUserID);
            long folderID = -1;
            Ok(client => client.AddDirectory(folder, out folderID));
            projects.IsExpanded = true;
            NavigationItemDataModel folderItem = projects.Children.Single();
            TestSetting project = new TestSetting { ID = -1, Name = "Motor", Type = (long)NodeType.Project, ParentID = folderItem.Node.RefID, ParentType = folder.Type, Ext05 = "Motor" };
            long projectID = -1;
            Ok(client => client.SetProject(project, out projectID));

            folderItem.IsExpanded = true;
            Assert.Contains(folderItem.Children, i => i.ItemNodeType == NodeType.Project && i.Name == "Motor");
        }

        [Fact]
        public void ReloadedAccessFolderListsUsersAndRolesOnce()
        {
            server.AsClient(ReloadedAccessFolderListsUsersAndRolesOnceBody);
        }

        private static void ReloadedAccessFolderListsUsersAndRolesOnceBody()
        {
            Assert.Equal(ErrorCode.Success, Login("admin", ""));
            TestServerDataModel model = TestServerDataModel.DataModel;
            NavigationItemDataModel access = model.NavigatorRoot.Children.Single(c => c.ItemNodeType == NodeType.PermitFolder);

            // Unfolded, then reloaded as the navigator reloads a node (NavigationControl.UpdateDataModel).
            access.IsExpanded = true;
            model.NavigatorRoot.UpdateDataModel(access.Node.Type, access.Node.ID, true);

            // Users and Roles, each once.
            Assert.Equal(2, access.Children.Count);
            Assert.Equal(2, access.ChildNodeList.Count);
        }

        /// <summary>
        /// A folder made under the projects' root, as the navigator's OnCreateDir makes it (projects
        /// stand in such a folder); returns its id.
        /// </summary>
        private static long AddProjectSubFolder()
        {
            List<TestDirectory> folders = null;
            Ok(client => client.GetDirectoryList(0, out folders, 2052));
            TestDirectory projects = folders.Single(f => f.Type == (long)NodeType.ProjectFolder);
            TestDirectory folder = new TestDirectory { Name = "Folder", DisplayName = "", Type = (long)NodeType.ProjectSubFolder, ParentID = projects.RefID, ParentType = projects.Type, OwnerID = TestServerDataModel.DataModel.CurrentUser.ID, CreateTime = DateTime.Now, UpdateTime = DateTime.Now };
            folder.AccessableUserIDs.Add(User.AllUserID);
            long folderID = -1;
            Ok(client => client.AddDirectory(folder, out folderID));
            return folderID;
        }

        private static void Ok(Action<TestServiceClient> act)
        {
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
        }
    }
}
