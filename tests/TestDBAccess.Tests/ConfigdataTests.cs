using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.EntityClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using Xunit;

namespace TestDBAccess.Tests
{
    /// <summary>
    /// Each test gets a new SQLite database made by ConfigdataDatabase, opened through the
    /// connection string of App.config.
    /// </summary>
    public class ConfigdataTests : IDisposable
    {
        // Read once: under the test host, the app config's connection strings are gone once the
        // first ConfigdataEntities has been made (a plain Mono program keeps them).
        private static readonly string configured = ConfigurationManager.ConnectionStrings["ConfigdataEntities"].ConnectionString;

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder and database file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TestDBAccess-" + Guid.NewGuid().ToString("N"));
        private readonly ConfigdataEntities context;

        public ConfigdataTests()
        {
            Directory.CreateDirectory(folder);
            // Keeps the model metadata of the configured string and swaps only the provider part
            // to point at the new file.
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(configured);
            builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
            // The new database must already hold the seed data the tests use: the ProjectFolder
            // root, the permit list, and an admin whose password is the MD5 of "".
            Assert.True(ConfigdataDatabase.CreateIfMissing(builder.ToString()));
            context = new ConfigdataEntities(builder.ToString());
        }

        public void Dispose()
        {
            // The context is disposed first so it no longer holds the database file when the
            // folder is deleted.
            context.Dispose();
            Directory.Delete(folder, true);
        }

        private static byte[] Md5(string text)
        {
            // Passwords are handled as the 16-byte MD5 of the text in Encoding.Default. The texts
            // here are ASCII, so the bytes are the same under any code page.
            return MD5.Create().ComputeHash(Encoding.Default.GetBytes(text));
        }

        private long ProjectFolderNodeID()
        {
            List<TestDirectory> roots;
            DBDirectory.GetItems(context, 0, out roots);
            // Children name their parent by its RefID (node ID), not by the row ID that GetItem
            // and Delete take.
            return roots.Single(d => d.Type == (long)NodeType.ProjectFolder).RefID;
        }

        private TestSetting AddTest(string name, NodeType type, long parentNodeID, NodeType parentType, string ext05, DateTime created)
        {
            TestSetting test = new TestSetting { Name = name, Type = (long)type, ParentID = parentNodeID, ParentType = (long)parentType, Ext05 = ext05, CreateTime = created };
            long id;
            Assert.True(DBTest.Add(context, test, out id));
            // Add returns the row ID through out. Callers then read test.RefID as the parent for
            // children, so Add must also fill in RefID on this object.
            test.ID = id;
            return test;
        }

        [Fact]
        public void UserAddedWithRolesIsFoundByNameWithThoseRolesAndAWrongNameIsNot()
        {
            ObservableCollection<Permit> permits;
            PermissionManager.GetPermissionList(context, out permits);
            Role role = new Role { Name = "Operators", Type = (long)NodeType.Role };
            // The permit comes from the database list so it carries a stored ID; a permit that was
            // never stored grants nothing.
            role.Permissions.Add(permits.Single(p => p.innerName == PermissionType.StartStop.ToString()));
            long roleID;
            Assert.True(PermissionManager.AddRole(context, role, out roleID));
            role.ID = roleID;

            User user = new User { Name = "alice", Type = (long)NodeType.User, Password = Md5("secret") };
            user.Roles.Add(role);
            long userID;
            Assert.True(PermissionManager.AddUser(context, user, out userID));

            User found;
            Assert.True(DBUser.GetItem(context, "alice", out found));
            Assert.Equal(userID, found.ID);
            Assert.Equal(new[] { roleID }, found.Roles.Select(r => r.ID));
            Assert.Equal(new[] { "StartStop" }, found.Roles[0].Permissions.Select(p => p.innerName));
            ObservableCollection<Permit> userPermits;
            PermissionManager.GetUserPermission(context, "alice", out userPermits);
            Assert.Equal(new[] { "StartStop" }, userPermits.Select(p => p.innerName));

            Assert.False(DBUser.GetItem(context, "bob", out found));
        }

        [Fact]
        public void LoginAcceptsTheRightMd5AndRefusesAWrongOne()
        {
            User user;
            Assert.True(PermissionManager.Authenticate(context, "admin", Md5(""), out user));
            Assert.True(user.IsAdmin);

            Assert.False(PermissionManager.Authenticate(context, "admin", Md5("wrong"), out user));
            // A failed login also clears the user.
            Assert.Null(user);
        }

        [Fact]
        public void ProjectListsItsTestsInOrderAndDeletingItRemovesThem()
        {
            TestSetting project = AddTest("P1", NodeType.Project, ProjectFolderNodeID(), NodeType.ProjectFolder, "P1", DateTime.Now);
            foreach (string name in new[] { "T1", "T2", "T3" })
            {
                AddTest(name, NodeType.Test, project.RefID, NodeType.Project, "P1|" + name, DateTime.Now);
            }

            List<TestNode> tests;
            DBTest.GetTestItems(context, project.RefID, out tests);
            // Tests are listed in the order they were added.
            Assert.Equal(new[] { "T1", "T2", "T3" }, tests.Select(t => t.Name));

            // Deleting a project also removes its tests; the temp folder is passed as the root for
            // data files.
            Assert.Equal(DBDeleteResult.Finished, DBTest.Delete(context, project.ID, folder));
            DBTest.GetTestItems(context, project.RefID, out tests);
            Assert.Empty(tests);
            TestSetting gone;
            Assert.False(DBTest.GetItem(context, project.ID, out gone));
        }

        [Fact]
        public void SearchReturnsTheRequestedPageOfTheMatchingTests()
        {
            long projects = ProjectFolderNodeID();
            DateTime t0 = DateTime.Now.AddHours(-1);
            TestSetting alpha = AddTest("Alpha", NodeType.Project, projects, NodeType.ProjectFolder, "Alpha", t0);
            TestSetting beta = AddTest("Beta", NodeType.Project, projects, NodeType.ProjectFolder, "Beta", t0);
            for (int i = 1; i <= 3; i++)
            {
                AddTest("A" + i, NodeType.Test, alpha.RefID, NodeType.Project, "Alpha|A" + i, t0.AddMinutes(i));
            }
            AddTest("B1", NodeType.Test, beta.RefID, NodeType.Project, "Beta|B1", t0.AddMinutes(4));

            List<TestNode> page;
            int total;
            // "lph" matches Alpha only, so the Beta test and the projects themselves are not
            // counted. With A1, A2 and A3 in creation order, skipping 1 and taking 2 gives A2 and
            // A3, while total still counts all 3.
            DBTest.SearchItems(context, new SearchSetting { ProjectName = "lph", DeviceID = -1 }, 1, 2, out page, out total);
            Assert.Equal(3, total);
            Assert.Equal(new[] { "A2", "A3" }, page.Select(t => t.Name));
        }

        [Fact]
        public void FolderWithARunningTestIsNotDeletedUntilTheTestStops()
        {
            TestDirectory dir = new TestDirectory { Name = "Line 1", Type = (long)NodeType.ProjectSubFolder, ParentID = ProjectFolderNodeID(), ParentType = (long)NodeType.ProjectFolder };
            long dirID;
            Assert.True(DBDirectory.Add(context, dir, out dirID));
            TestSetting project = AddTest("P1", NodeType.Project, dir.RefID, NodeType.ProjectSubFolder, "P1", DateTime.Now);
            TestSetting test = AddTest("T1", NodeType.Test, project.RefID, NodeType.Project, "P1|T1", DateTime.Now);
            // A running test anywhere under the folder blocks its deletion.
            Assert.True(DBTest.UpdateTestStatus(context, test.ID, TestRunStatus.Running, DateTime.Now, DateTime.MinValue));

            TestDirectory still;
            TestSetting stillTest;
            // Stopped means nothing was removed: both the folder and the test remain.
            Assert.Equal(DBDeleteResult.Stopped, DBDirectory.Delete(context, dirID, folder));
            Assert.True(DBDirectory.GetItem(context, dirID, out still));
            Assert.True(DBTest.GetItem(context, test.ID, out stillTest));

            Assert.True(DBTest.UpdateTestStatus(context, test.ID, TestRunStatus.Finished, DateTime.Now, DateTime.Now));
            // Once the test has finished, the delete goes through and takes the nested project and
            // test with it.
            Assert.Equal(DBDeleteResult.Finished, DBDirectory.Delete(context, dirID, folder));
            Assert.False(DBDirectory.GetItem(context, dirID, out still));
            Assert.False(DBTest.GetItem(context, test.ID, out stillTest));
        }
    }
}
