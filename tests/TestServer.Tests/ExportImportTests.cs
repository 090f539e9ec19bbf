using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>
    /// 008's export and import: the server writes the file under its data folder as the client
    /// names it (a Windows path), and another server reads it.
    /// </summary>
    public class ExportImportTests : IDisposable
    {
        /// <summary>
        /// These are fixed node IDs of the server's permit and device folders, used directly as
        /// parent IDs.
        /// </summary>
        private const long PermitFolderNodeID = 5117951380561823377;
        private const long DeviceFolderNodeID = 5420138352118230159;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "TestServer-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The executor is closed before the folder is removed. Both servers' data folders, a
            // and b, sit under it, so the delete is recursive.
            TestServiceExecutor.Close();
            Directory.Delete(folder, true);
        }

        private static void Ok(Action<TestServiceClient> act)
        {
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
        }

        private static TestDirectory Folder(NodeType type, long parentID = 0)
        {
            List<TestDirectory> folders = null;
            Ok(client => client.GetDirectoryList(parentID, out folders, 2052));
            // Exactly one folder of the type must exist under the parent; otherwise Single throws.
            return folders.Single(f => f.Type == (long)type);
        }

        private static TestDirectory SubFolder(string name)
        {
            TestDirectory projects = Folder(NodeType.ProjectFolder);
            long id = -1;
            // The new folder is read back so callers get its server-assigned RefID and Type to use
            // as a parent.
            Ok(client => client.AddDirectory(new TestDirectory { Name = name, Type = (long)NodeType.ProjectSubFolder, ParentID = projects.RefID, ParentType = projects.Type }, out id));
            TestDirectory stored = null;
            Ok(client => client.GetDirectory(id, out stored, 2052));
            return stored;
        }

        private static TestSetting Add(string name, NodeType type, Node parent, TestChannelSetting channel = null)
        {
            // Ext05 names the data folder as the client does: "project", or "project|test".
            string ext05 = type == NodeType.Project ? name : parent.Name + "|" + name;
            TestSetting setting = new TestSetting { ID = -1, Name = name, Type = (long)type, ParentID = parent.RefID, ParentType = parent.Type, CreateTime = DateTime.Now, UpdateTime = DateTime.Now, Ext05 = ext05 };
            if (channel != null)
            {
                TestGroupSetting group = new TestGroupSetting { Name = "G1" };
                group.Channels.Add(channel);
                setting.Groups.Add(group);
            }
            long id = -1;
            Ok(client => client.AddTest(setting, out id));
            TestSetting stored = null;
            Ok(client => client.GetTest(id, out stored));
            // The stored copy carries the server-assigned ID and RefID that later calls need, not
            // the -1 sent.
            return stored;
        }

        /// <summary>The project names under the folder, each with the names of its tests.</summary>
        private static string[] Projects(Node parent)
        {
            List<TestNode> projects = null;
            Ok(client => client.GetProjectList(parent.RefID, out projects));
            return projects.Select(p =>
            {
                List<TestNode> tests = null;
                Ok(client => client.GetTestList(p.RefID, out tests));
                // This gives "P1:T1,T2" for project P1 with tests T1 and T2, and "P1:" for a
                // project with no tests.
                return p.Name + ":" + string.Join(",", tests.Select(t => t.Name));
            }).ToArray();
        }

        [Fact]
        public void TwoProjectsWithTheirTestsDeviceAndBenchGoUnderAnotherServersFolderBesideOrInstead()
        {
            string file;
            long deviceID = -1;
            long benchID = -1;
            using (ServerHost a = new ServerHost(Path.Combine(folder, "a")))
            {
                DeviceSetting device = new DeviceSetting { Name = "Recorder", Type = (long)NodeType.Device, ParentID = DeviceFolderNodeID, ParentType = (long)NodeType.DeviceFolder };
                device.Channels = new ObservableCollection<DeviceChannelSetting> { new DeviceChannelSetting { Channel = new ChannelInfo { no = 1, tagNo = "CH001", unit = "V" } } };
                Ok(client => client.AddDevice(device, out deviceID));
                // The device is read back so its channel has the ID that the bench terminal and
                // test channel must reference.
                Ok(client => client.GetDevice(deviceID, out device));
                DeviceChannelSetting deviceChannel = device.Channels.Single();

                TestDirectory benches = Folder(NodeType.BenchFolder);
                BenchSetting bench = new BenchSetting { Name = "Bench 1", Type = (long)NodeType.Bench, ParentID = benches.RefID, ParentType = benches.Type, Comment = "" };
                bench.Terminals = new ObservableCollection<BenchTerminalSetting> { new BenchTerminalSetting { ChID = deviceChannel.ID, Channel = deviceChannel } };
                Ok(client => client.AddBench(bench, ref benchID));
                Ok(client => client.GetBench(benchID, out bench));
                BenchTerminalSetting terminal = bench.Terminals.Single();

                TestDirectory line = SubFolder("Line A");
                TestSetting p1 = Add("P1", NodeType.Project, line);
                Add("T1", NodeType.Test, p1, new TestChannelSetting { DevID = deviceID, DevChID = deviceChannel.ID, BenchID = benchID, TerminalID = terminal.ID, Name = "U", Terminal = terminal, Channel = deviceChannel });
                Add("T2", NodeType.Test, p1);
                TestSetting p2 = Add("P2", NodeType.Project, line);
                Add("T3", NodeType.Test, p2);
                // "Other" is not in the export list, so imports bring only P1 and P2.
                Add("Other", NodeType.Project, line);

                // Backslashes because the client names the file as a Windows path under the
                // server's data folder.
                file = a.DataFolder + "\\temp\\20240101120000\\data.db";
                Ok(client => client.ExportProjects(new List<long> { p1.ID, p2.ID }, file));
            }
            // The backslashes are converted only for this local existence check.
            Assert.True(File.Exists(file.Replace('\\', Path.DirectorySeparatorChar)));

            using (ServerHost b = new ServerHost(Path.Combine(folder, "b")))
            {
                TestDirectory line = SubFolder("Line B");
                List<long> first = null;
                Ok(client => first = client.ImportProjects(file, line.RefID, false));
                Assert.Equal(new[] { "P1:T1,T2", "P2:T3" }, Projects(line));

                // The test's channel still names the device and bench, which came along.
                List<TestNode> projects = null;
                Ok(client => client.GetProjectList(line.RefID, out projects));
                // The returned IDs are the imported projects, in the order the folder lists them.
                Assert.Equal(first, projects.Select(p => p.ID));
                List<TestNode> tests = null;
                Ok(client => client.GetTestList(projects[0].RefID, out tests));
                TestSetting t1 = null;
                Ok(client => client.GetTest(tests[0].ID, out t1));
                TestChannelSetting channel = t1.Groups.Single().Channels.Single();
                DeviceSetting device = null;
                Ok(client => client.GetDevice(channel.DevID, out device));
                Assert.Equal("Recorder", device.Name);
                Assert.Equal(channel.DevChID, device.Channels.Single().ID);
                List<Node> benchNodes = null;
                Ok(client => client.GetSubNodes(Folder(NodeType.BenchFolder).RefID, out benchNodes));
                // Server b had no bench before, so this is the imported one.
                Assert.Equal(new[] { "Bench 1" }, benchNodes.Select(n => n.Name));
                BenchSetting bench = null;
                Ok(client => client.GetBench(channel.BenchID, out bench));
                Assert.Equal(channel.DevChID, bench.Terminals.Single().ChID);

                List<long> second = null;
                Ok(client => second = client.ImportProjects(file, line.RefID, false));
                // Importing without replace adds new copies beside the old ones, each with fresh
                // IDs.
                Assert.Equal(new[] { "P1:T1,T2", "P2:T3", "P1:T1,T2", "P2:T3" }, Projects(line));
                Assert.Empty(second.Intersect(first));

                List<long> third = null;
                Ok(client => third = client.ImportProjects(file, line.RefID, true));
                // Importing with replace leaves only the newest copy of each project. Its IDs are
                // exactly the ones returned.
                Assert.Equal(new[] { "P1:T1,T2", "P2:T3" }, Projects(line));
                Ok(client => client.GetProjectList(line.RefID, out projects));
                Assert.Equal(third, projects.Select(p => p.ID));

                // A missing file comes back as FileNotFound, not as an exception from
                // ImportProjects.
                Assert.Equal(ErrorCode.FileNotFound, TestServiceExecutor.Execute(client => client.ImportProjects(file + ".missing", line.RefID, true)));
            }
        }

        [Fact]
        public void PermitsExportedAreImportedIntoANewDatabaseReplacingTheSameNamed()
        {
            string file;
            using (ServerHost a = new ServerHost(Path.Combine(folder, "a")))
            {
                TestDirectory roleFolder = Folder(NodeType.RoleFolder, PermitFolderNodeID);
                ObservableCollection<Permit> permits = null;
                Ok(client => client.GetPermissionList(ref permits));
                Role role = new Role { Name = "Operators", Type = (long)NodeType.Role, ParentID = roleFolder.RefID, ParentType = roleFolder.Type };
                // The permission is looked up by its enum name, so that name must match innerName.
                role.Permissions.Add(permits.Single(p => p.innerName == PermissionType.StartStop.ToString()));
                long roleID = -1;
                Ok(client => client.AddRole(role, out roleID));
                // The ID is set so that the user's role refers to the stored role.
                role.ID = roleID;

                TestDirectory userFolder = Folder(NodeType.UserFolder, PermitFolderNodeID);
                User user = new User { Name = "alice", Type = (long)NodeType.User, ParentID = userFolder.RefID, ParentType = userFolder.Type, Password = Md5("secret") };
                user.Roles.Add(role);
                long userID = -1;
                Ok(client => client.AddUser(user, out userID));
                ObservableCollection<User> users = null;
                Ok(client => client.GetUserList(out users));
                User admin = users.Single(u => u.Name == "admin");
                // The changed admin password is exported. The login on server b proves that the
                // import replaced b's own admin.
                admin.Password = Md5("changed");
                Ok(client => client.ChangePassword(admin));

                file = a.DataFolder + "\\temp\\20240101120000\\data.db";
                Ok(client => client.ExportPermits(file));
            }

            using (ServerHost b = new ServerHost(Path.Combine(folder, "b")))
            {
                Ok(client => client.ImportPermits(file));

                ObservableCollection<User> users = null;
                Ok(client => client.GetUserList(out users));
                // AllUsers is left out of the comparison; only admin and the imported user are
                // checked.
                Assert.Equal(new[] { "admin", "alice" }, users.Select(u => u.Name).Where(n => n != "AllUsers").OrderBy(n => n));
                User alice = users.Single(u => u.Name == "alice");
                Assert.Equal(new[] { "Operators" }, alice.Roles.Select(r => r.Name));
                Assert.True(alice.IsPermitted(PermissionType.StartStop));
                Assert.False(alice.IsPermitted(PermissionType.ManageDevice));
                ObservableCollection<Role> roles = null;
                Ok(client => client.GetRoleList(out roles));
                // The import adds Operators beside b's Administrator and does not duplicate it.
                Assert.Equal(new[] { "Administrator", "Operators" }, roles.Select(r => r.Name).OrderBy(n => n));
                List<Node> userNodes = null;
                Ok(client => client.GetSubNodes(Folder(NodeType.UserFolder, PermitFolderNodeID).RefID, out userNodes));
                Assert.Contains(userNodes, n => n.Name == "alice");

                // Both logins use the plain text that was hashed here, so the imported hashes are
                // usable on b.
                Assert.Equal(ErrorCode.Success, TestServerTests.Login(b.Uri, "alice", "secret"));
                Assert.Equal(ErrorCode.Success, TestServerTests.Login(b.Uri, "admin", "changed"));
            }
        }

        private static byte[] Md5(string text)
        {
            // For ASCII text like these passwords, the bytes are the same under any default
            // encoding.
            return MD5.Create().ComputeHash(Encoding.Default.GetBytes(text));
        }
    }
}
