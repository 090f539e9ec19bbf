using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.EntityClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;
using Xunit;

// TestServiceExecutor is one connection per process, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestServer.Tests
{
    /// <summary>
    /// Each test gets a new database and the server's TestService hosted in this process on a free
    /// loopback port, and works as the client program does: through TestServiceExecutor.
    /// </summary>
    [Collection("DAQTestServer")]
    public class TestServerTests : IDisposable
    {
        private static readonly string configured = ServerHost.configured;

        private const long PermitFolderNodeID = 5117951380561823377;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test has its own folder and database,
        /// and Dispose removes them.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TestServer-" + Guid.NewGuid().ToString("N"));
        private readonly string dataFolder;
        private readonly TestService service;
        private readonly ServiceHost host;
        private readonly string uri;

        public TestServerTests()
        {
            dataFolder = Path.Combine(folder, "Data");
            Directory.CreateDirectory(dataFolder);
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(configured);
            // Only the data source of the configured entity string changes, pointing at a database
            // file in this test's folder.
            builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
            // The test stops here unless the database is in place.
            Assert.True(ConfigdataDatabase.CreateIfMissing(builder.ToString()));

            service = new TestService(builder.ToString(), new ServerConfig(dataFolder));
            uri = "net.tcp://localhost:" + FreePort();
            host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), uri + "/");
            host.Open();
        }

        public void Dispose()
        {
            // The executor's connection is shared by the whole process, so it is closed before the
            // host and the next test opens its own. The folder goes last, once the service using
            // the database inside it is closed.
            TestServiceExecutor.Close();
            host.Close();
            service.Close();
            Directory.Delete(folder, true);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // host can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The hash is taken over Encoding.Default bytes, the form Login sends and User.Password
        /// stores, so a non-ASCII password hashes by the system code page.
        /// </summary>
        private static byte[] Md5(string text)
        {
            return MD5.Create().ComputeHash(Encoding.Default.GetBytes(text));
        }

        /// <summary>As 008's TestServerDataModel.Login: the client's own version and the MD5 of the password.</summary>
        internal static ErrorCode Login(string uri, string userName, string password)
        {
            // Every Login opens the executor anew, so each login runs on a fresh connection.
            Assert.True(TestServiceExecutor.Open(uri));
            Version serverVersion = null;
            TimeSpan diff = TimeSpan.Zero;
            return TestServiceExecutor.Execute(client => client.Login(Assembly.GetExecutingAssembly().GetName().Version, DateTime.Now, userName, Md5(password), out serverVersion, out diff));
        }

        /// <summary>
        /// Only Execute's own result is checked. A call that returns a code of its own, as CopyNode
        /// does, needs that value checked as well.
        /// </summary>
        private static void Ok(Action<TestServiceClient> act)
        {
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
        }

        private static TestDirectory RootFolder(NodeType type, long parentID = 0)
        {
            List<TestDirectory> folders = null;
            Ok(client => client.GetDirectoryList(parentID, out folders, 2052));
            // Single throws unless exactly one folder of that type lies under the parent.
            return folders.Single(f => f.Type == (long)type);
        }

        /// <summary>
        /// The stored setting is read back so the caller gets fields the server fills in, such as
        /// the RefID later used as a ParentID.
        /// </summary>
        private static TestSetting AddTest(string name, NodeType type, Node parent)
        {
            TestSetting setting = new TestSetting { Name = name, Type = (long)type, ParentID = parent.RefID, ParentType = parent.Type, CreateTime = DateTime.Now, UpdateTime = DateTime.Now, Ext05 = name };
            long id = -1;
            Ok(client => client.AddTest(setting, out id));
            TestSetting stored = null;
            Ok(client => client.GetTest(id, out stored));
            return stored;
        }

        [Fact]
        public void AdminReadsTheTrialServerInfoAndTheSystemSettingAndLogsOut()
        {
            // A new database lets admin in with an empty password.
            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));

            ServerInfo info = new ServerInfo();
            Ok(client => client.GetServerInfo(out info));
            Assert.True(info.IsTrialVersion());
            Assert.False(info.TrialOverdueStatus);
            Assert.True(info.ProductInfo.Length >= 55 && info.ProductInfo.All(b => b == 0));
            // Only this test's session is online.
            Assert.Equal(1, info.OnlineClientNum);

            SystemSetting setting = null;
            Ok(client => client.GetSystemSetting(out setting));
            Assert.True(setting.ID > 0);
            Assert.Equal(dataFolder, setting.DataFolder);

            Ok(client => client.Logout());
        }

        [Fact]
        public void WrongPasswordUnknownUserAndOtherVersionAreRefused()
        {
            Assert.Equal(ErrorCode.LoginFailed, Login(uri, "admin", "wrong"));
            Assert.Equal(ErrorCode.LoginFailed, Login(uri, "nobody", ""));

            Version serverVersion = null;
            TimeSpan diff;
            // A server one minor version off is refused, and serverVersion is still filled in on
            // refusal.
            Version other = new Version(TestService.ServerVersion.Major, TestService.ServerVersion.Minor + 1);
            Assert.Equal(ErrorCode.InValidSWVersion, TestServiceExecutor.Execute(client => client.Login(other, DateTime.Now, "admin", Md5(""), out serverVersion, out diff)));
            Assert.Equal(TestService.ServerVersion, serverVersion);
        }

        [Fact]
        public void CallsOutsideASessionAreRefusedAndASessionContinuesOnANewConnection()
        {
            // 008 shows CLIENT_DAQ_CONNECT_FAIL when Open finds no server.
            Assert.False(TestServiceExecutor.Open("net.tcp://localhost:" + FreePort()));
            TestServiceExecutor.Close();
            ObservableCollection<User> users = null;
            Assert.Equal(ErrorCode.NotConnected, TestServiceExecutor.Execute(client => client.GetUserList(out users)));

            // A client built from the URI alone carries no session and is refused.
            using (TestServiceClient stranger = new TestServiceClient(uri))
            {
                Assert.Equal(ErrorCode.NotConnected, stranger.GetUserList(out users));
            }

            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));
            Guid session = Guid.Empty;
            // The session ID is read through the executor's client. A second connection carrying
            // it is served until Logout ends the session.
            Ok(client => session = client.SessionID);
            using (TestServiceClient again = new TestServiceClient(uri, session))
            {
                Assert.Equal(ErrorCode.Success, again.GetUserList(out users));
            }
            Ok(client => client.Logout());
            using (TestServiceClient late = new TestServiceClient(uri, session))
            {
                Assert.Equal(ErrorCode.NotConnected, late.GetUserList(out users));
            }
        }

        [Fact]
        public void AddedUserWithARoleIsListedWithItAndLogsIn()
        {
            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));
            // The user and role root folders sit under this node, not under node 0.
            TestDirectory userFolder = RootFolder(NodeType.UserFolder, PermitFolderNodeID);
            TestDirectory roleFolder = RootFolder(NodeType.RoleFolder, PermitFolderNodeID);

            ObservableCollection<Permit> permits = null;
            Ok(client => client.GetPermissionList(ref permits));
            Role role = new Role { Name = "Operators", Type = (long)NodeType.Role, ParentID = roleFolder.RefID, ParentType = roleFolder.Type };
            // Permissions are found by innerName, which matches the enum member's name.
            role.Permissions.Add(permits.Single(p => p.innerName == PermissionType.StartStop.ToString()));
            long roleID = -1;
            Ok(client => client.AddRole(role, out roleID));
            // The saved ID is set so the user's role list refers to the role as stored.
            role.ID = roleID;

            // The password is kept as MD5 bytes, the form Login compares against.
            User user = new User { Name = "alice", Type = (long)NodeType.User, ParentID = userFolder.RefID, ParentType = userFolder.Type, Password = Md5("secret") };
            user.Roles.Add(role);
            long userID = -1;
            Ok(client => client.AddUser(user, out userID));

            ObservableCollection<User> users = null;
            Ok(client => client.GetUserList(out users));
            User alice = users.Single(u => u.Name == "alice");
            Assert.Equal(userID, alice.ID);
            Assert.Equal(new[] { roleID }, alice.Roles.Select(r => r.ID));
            Assert.True(alice.IsPermitted(PermissionType.StartStop));
            Assert.False(alice.IsPermitted(PermissionType.ManageDevice));

            // This login runs on a new connection, so it also checks the stored hash and role.
            Assert.Equal(ErrorCode.Success, Login(uri, "alice", "secret"));
        }

        [Fact]
        public void TheDashboardsUserOfTheDatabaseIsNoOnlineClient()
        {
            // 017's dashboard signs in as the web gateway's built-in user name, added on the server
            // with a password of its own (README), so 006's CheckWebSuperUser refuses it and the
            // database lets it in.
            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));
            TestDirectory userFolder = RootFolder(NodeType.UserFolder, PermitFolderNodeID);
            User web = new User { Name = "1CC25634-956E-4FA2-9074-8FAD29A5", Type = (long)NodeType.User, ParentID = userFolder.RefID, ParentType = userFolder.Type, Password = Md5("dashboard") };
            long id = -1;
            Ok(client => client.AddUser(web, out id));

            Assert.Equal(ErrorCode.Success, Login(uri, web.Name, "dashboard"));
            ServerInfo info = new ServerInfo();
            Ok(client => client.GetServerInfo(out info));
            // The count is 1 after this user signs in, the same as with admin alone.
            Assert.Equal(1, info.OnlineClientNum);
        }

        [Fact]
        public void AStartTimeInThePastGivesOneCopyAndAnEleventhRemovesTheOldest()
        {
            string backupFolder = Path.Combine(folder, "backup");
            DateTime start = new DateTime(2024, 1, 1, 8, 0, 0);
            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));
            // Interval counts days here, as the stamped names below bear out.
            Ok(client => client.SetBackupSetting(new BackupSetting { BackupFolder = backupFolder, StartTime = start, Interval = 2 }));

            // With StartTime Jan 1 08:00 and Interval 2, slots fall on Jan 1, 3, 5 and so on. A
            // backup at Jan 4 08:00 writes one copy stamped with the latest slot, Jan 3, rather
            // than one copy per missed slot. The call at Jan 4 20:00 falls in the same slot and
            // adds nothing.
            service.Backup(start.AddDays(3));
            service.Backup(start.AddDays(3.5));
            Assert.Equal(new[] { "Configdata_20240103080000.db3" }, Directory.GetFiles(backupFolder).Select(Path.GetFileName));

            // Days 5 to 23 in steps of 2 run ten backups, Jan 6 to Jan 24, stamping the slots Jan
            // 5 to Jan 23. With the Jan 3 copy that makes eleven, so the oldest is dropped to keep
            // the limit.
            for (int day = 5; day <= 23; day += 2)
            {
                service.Backup(start.AddDays(day));
            }
            string[] copies = Directory.GetFiles(backupFolder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(BackupSetting.MaxDBBackupFileNum, copies.Length);
            Assert.Equal("Configdata_20240105080000.db3", copies.First());
            Assert.Equal("Configdata_20240123080000.db3", copies.Last());
            // The newest copy opens through the same entity string with only the data source
            // changed. Finding admin in it shows the copy is a whole database.
            using (ConfigdataEntities copy = new ConfigdataEntities(new EntityConnectionStringBuilder(configured) { ProviderConnectionString = "Data Source=" + Path.Combine(backupFolder, copies.Last()) }.ToString()))
            {
                User admin;
                Assert.True(DBUser.GetItem(copy, "admin", out admin));
            }
        }

        [Fact]
        public void FolderAndProjectWithTwoTestsAreListedBack()
        {
            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));
            TestDirectory projects = RootFolder(NodeType.ProjectFolder);

            // ParentID takes the parent's RefID, not its ID, and the lists below are asked for by
            // RefID as well.
            TestDirectory line = new TestDirectory { Name = "Line 1", Type = (long)NodeType.ProjectSubFolder, ParentID = projects.RefID, ParentType = projects.Type };
            long lineID = -1;
            Ok(client => client.AddDirectory(line, out lineID));
            TestDirectory storedLine = null;
            Ok(client => client.GetDirectory(lineID, out storedLine, 2052));

            // With ID -1, SetProject adds a new project and returns its ID.
            TestSetting project = new TestSetting { ID = -1, Name = "P1", Type = (long)NodeType.Project, ParentID = storedLine.RefID, ParentType = storedLine.Type, Ext05 = "P1" };
            long projectID = -1;
            Ok(client => client.SetProject(project, out projectID));
            TestSetting storedProject = null;
            Ok(client => client.GetProject(projectID, out storedProject));
            AddTest("T1", NodeType.Test, storedProject);
            AddTest("T2", NodeType.Test, storedProject);

            List<TestDirectory> folders = null;
            Ok(client => client.GetDirectoryList(projects.RefID, out folders));
            Assert.Equal(new[] { "Line 1" }, folders.Select(f => f.Name));
            List<Node> nodes = null;
            Ok(client => client.GetSubNodes(storedLine.RefID, out nodes));
            Assert.Equal(new[] { projectID }, nodes.Select(n => n.ID));
            List<TestNode> projectList = null;
            Ok(client => client.GetProjectList(storedLine.RefID, out projectList));
            Assert.Equal(new[] { "P1" }, projectList.Select(p => p.Name));
            List<TestNode> tests = null;
            Ok(client => client.GetTestList(storedProject.RefID, out tests));
            // Tests come back in the order they were added.
            Assert.Equal(new[] { "T1", "T2" }, tests.Select(t => t.Name));

            Ok(client => client.Logout());
        }

        [Fact]
        public void CopiedProjectHoldsUnrunCopiesOfItsTestsAndMovedTestTakesTheOthersPlace()
        {
            Assert.Equal(ErrorCode.Success, Login(uri, "admin", ""));
            TestDirectory projects = RootFolder(NodeType.ProjectFolder);
            // A project can be added through AddTest, with type Project under a folder.
            TestSetting project = AddTest("P1", NodeType.Project, projects);
            TestSetting t1 = AddTest("T1", NodeType.Test, project);
            TestSetting t2 = AddTest("T2", NodeType.Test, project);
            // T1 is marked Finished so the copy's reset to None shows.
            t1.Status = TestRunStatus.Finished;
            Ok(client => client.UpdateTest(t1));

            TestDirectory line = new TestDirectory { Name = "Line 2", Type = (long)NodeType.ProjectSubFolder, ParentID = projects.RefID, ParentType = projects.Type };
            long lineID = -1;
            Ok(client => client.AddDirectory(line, out lineID));
            int copied = -1;
            Ok(client => copied = client.CopyNode(NodeType.Project, project.ID, NodeType.ProjectSubFolder, lineID));
            Assert.Equal((int)ErrorCode.Success, copied);

            TestDirectory storedLine = null;
            Ok(client => client.GetDirectory(lineID, out storedLine, 2052));
            List<TestNode> copies = null;
            Ok(client => client.GetProjectList(storedLine.RefID, out copies));
            List<TestNode> copiedTests = null;
            TestNode copy = Assert.Single(copies);
            Ok(client => client.GetTestList(copy.RefID, out copiedTests));
            Assert.Equal(new[] { "T1", "T2" }, copiedTests.Select(t => t.Name));
            Assert.All(copiedTests, t => Assert.Equal(TestRunStatus.None, t.Status));
            // Copies get new IDs, and the originals stay in P1.
            Assert.DoesNotContain(copiedTests, t => t.ID == t1.ID || t.ID == t2.ID);

            bool updated = false;
            // Moving T2 onto T1 puts T2 in T1's place, so the order becomes T2, T1.
            Ok(client => client.MoveNode(t2, t1, out updated));
            Assert.True(updated);
            List<TestNode> tests = null;
            Ok(client => client.GetTestList(project.RefID, out tests));
            Assert.Equal(new[] { "T2", "T1" }, tests.Select(t => t.Name));
        }
    }
}
