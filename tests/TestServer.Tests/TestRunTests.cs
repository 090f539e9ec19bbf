using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.EntityClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Tests.Shared;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>
    /// Tests run on the Simulator as the server runs them: each test runs in an EntryDomain (the
    /// data engine loads the drivers of Drivers\ beside the entry assembly and keeps its task limit
    /// in statics), with a new database, the data engine under the trial licence data and
    /// TestService on a free loopback port, and works as the client program does, through
    /// TestServiceExecutor.
    /// </summary>
    public class TestRunTests
    {
        /// <summary>
        /// One entry domain (see EntryDomain) for every test here, made at the first and left to
        /// the end of the process: under Mono a domain that hosted WCF cannot be unloaded safely
        /// (the next domain crashes the runtime). Each test starts and ends its own server and
        /// engine in it. Mono's socket machinery serves the domain that first uses it, so a server
        /// is hosted and logged in to in this (xunit's) domain first, or the other test classes'
        /// servers here lose their connections.
        /// </summary>
        static class ServerDomain
        {
            static AppDomain domain;

            public static void Run(CrossAppDomainDelegate body)
            {
                if (domain == null)
                {
                    string folder = Path.Combine(Path.GetTempPath(), "TestRun-" + Guid.NewGuid().ToString("N"));
                    // A server hosted and disposed once in xunit's domain before any other domain
                    // exists; see the summary.
                    new ServerHost(folder).Dispose();
                    Directory.Delete(folder, true);
                    // The new domain gets this domain's setup, so it reads the same configuration
                    // file and base directory.
                    domain = AppDomain.CreateDomain("ServerDomain", null, AppDomain.CurrentDomain.SetupInformation);
                    // The assembly's entry point runs inside the new domain, which gives that
                    // domain its entry assembly.
                    domain.ExecuteAssembly(typeof(EntryDomain).Assembly.Location);
                }
                // The body crosses into the other domain, so it must be a static method that
                // captures nothing; each test passes one such method.
                EntryDomain.RunIn(domain, body);
            }
        }

        /// <summary>The server of one test, started over a database and data folder in folder.</summary>
        sealed class RunningServer
        {
            static string configured;

            public readonly string Folder;
            public readonly string DataFolder;
            public readonly string ConnectionString;
            public string Uri;
            public DataEngine Engine;
            TestService service;
            ServiceHost host;

            public RunningServer(string folder)
            {
                // Taken from ServerHost once and kept for every later server of the process.
                configured = configured ?? ServerHost.configured;
                Folder = folder;
                DataFolder = Path.Combine(folder, "Data");
                Directory.CreateDirectory(DataFolder);
                EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(configured);
                // Only the provider part changes: each server gets a database file in its own
                // folder, the rest of the entity connection string kept.
                builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
                ConnectionString = builder.ToString();
                // A folder started again, as in Recovery, keeps the database it already has.
                ConfigdataDatabase.CreateIfMissing(ConnectionString);
            }

            /// <summary>As DAQTestServer's Main: the engine, the service, then StartTests.</summary>
            public void Start()
            {
                Engine = new DataEngine();
                Engine.Setup(TestService.TrialEndUserName, new byte[TestService.ProductInfoLength]);
                // DeviceHelper must know the engine's devices before any device is added:
                // AddSimulator and UnreachableGL840 read DeviceHelper.DeviceTypes.
                DeviceHelper.Setup(TestService.SupportedDevices(Engine).ToList());
                service = new TestService(ConnectionString, new ServerConfig(DataFolder), Engine);
                // A new free port on every Start, so a restarted server has another Uri and is
                // logged in to again.
                Uri = "net.tcp://localhost:" + TestServerTests.FreePort();
                host = new ServiceHost(service);
                host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), Uri + "/");
                host.Open();
                // StartTests comes after the host is open; Recovery shows it resuming a test left
                // Running.
                service.StartTests();
                // The calls that follow go through the session of this login as admin with an
                // empty password.
                Assert.Equal(ErrorCode.Success, TestServerTests.Login(Uri, "admin", ""));
            }

            /// <summary>As the program ends.</summary>
            public void Stop()
            {
                // The reverse of Start: the client, the host, the service, and the engine last.
                TestServiceExecutor.Close();
                host.Close();
                service.Close();
                Engine.Finalizer();
            }
        }

        static void Ok(Action<TestServiceClient> act)
        {
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
        }

        static ErrorCode Call(Action<TestServiceClient> act)
        {
            return TestServiceExecutor.Execute(act);
        }

        /// <summary>Runs body with a server in a new folder, which is deleted afterwards.</summary>
        static void WithServer(Action<RunningServer> body)
        {
            // Stop and the delete run even when body throws, so a failing test still frees its
            // port and engine.
            string folder = Path.Combine(Path.GetTempPath(), "TestRun-" + Guid.NewGuid().ToString("N"));
            RunningServer server = new RunningServer(folder);
            server.Start();
            try
            {
                body(server);
            }
            finally
            {
                server.Stop();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A Simulator device as 036's device panel adds it, without channels, stored through
        /// AddDevice (which reads them from the device) and read back with the database's
        /// channel ids.
        /// </summary>
        static DeviceSetting AddSimulator(string name)
        {
            // Given no channels, the device is read by AddDevice: the Simulator gives CH1 to CH60
            // (see ReadDevice).
            DeviceSetting device = new DeviceSetting
            {
                Name = name,
                Type = (long)NodeType.Device,
                DeviceType = DeviceHelper.DeviceTypes["Simulator"].ToString(),
                Address = DeviceHelper.MakeCustomAddress("Ethernet", "localhost", 30000, "Simulator"),
                Channels = new ObservableCollection<DeviceChannelSetting>(),
            };
            return StoreDevice(device);
        }

        static DeviceSetting StoreDevice(DeviceSetting device)
        {
            ObservableCollection<DeviceSetting> all = null;
            Ok(client => client.GetDeviceList(out all));
            TestDirectory folder = null;
            List<TestDirectory> roots = null;
            Ok(client => client.GetDirectoryList(0, out roots, 2052));
            // Single throws unless the roots hold exactly one device folder.
            folder = roots.Single(f => f.Type == (long)NodeType.DeviceFolder);
            device.ParentID = folder.RefID;
            device.ParentType = folder.Type;
            long id = -1;
            Ok(client => client.AddDevice(device, out id));
            DeviceSetting stored = null;
            // Read back so the channels carry their database ids, which StoreTest needs for
            // DevChID.
            Ok(client => client.GetDevice(id, out stored));
            return stored;
        }

        /// <summary>A project with one test at 0.5 s of the channels given (index into the device's channels).</summary>
        static TestSetting AddTest(DeviceSetting device, string name, params int[] channels)
        {
            return AddTest(device, name, null, channels);
        }

        /// <summary>As AddTest, the setting made a kind of test by kind before it is stored.</summary>
        static TestSetting AddTest(DeviceSetting device, string name, Action<TestSetting> kind, params int[] channels)
        {
            // Every AddTest makes a project "P" of its own, so the eleven tests of TrialLimit sit
            // in eleven projects.
            TestSetting project = AddProject();
            TestSetting test = new TestSetting
            {
                Name = name, Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type,
                Ext05 = TestSetting.JoinSettingParam("Sample", name), Interval = 0.5, Status = TestRunStatus.Created
            };
            if (kind != null)
            {
                // kind runs before the group is added and the test stored, so the extended data it
                // writes is stored with it.
                kind(test);
            }
            return StoreTest(device, test, channels);
        }

        /// <summary>A project "P" (Ext05 "P") in the Projects folder.</summary>
        static TestSetting AddProject()
        {
            List<TestDirectory> roots = null;
            Ok(client => client.GetDirectoryList(0, out roots, 2052));
            TestDirectory projects = roots.Single(f => f.Type == (long)NodeType.ProjectFolder);
            TestSetting project = new TestSetting { ID = -1, Name = "P", Type = (long)NodeType.Project, ParentID = projects.RefID, ParentType = projects.Type, Ext05 = "P" };
            long projectID = -1;
            Ok(client => client.SetProject(project, out projectID));
            // Read back for the RefID and Type the new test needs as its parent.
            Ok(client => client.GetProject(projectID, out project));
            return project;
        }

        /// <summary>Stores test with one group of the channels given (index into the device's channels).</summary>
        static TestSetting StoreTest(DeviceSetting device, TestSetting test, params int[] channels)
        {
            TestGroupSetting group = new TestGroupSetting { Name = "G1" };
            foreach (int i in channels)
            {
                // i indexes the device's channels: on the Simulator 15 is CH16 and 0 is CH1.
                DeviceChannelSetting channel = device.Channels[i];
                // Channel is the device channel object itself, so changes made to it before the
                // call, as AlarmHold's alarm, are stored with the test.
                group.Channels.Add(new TestChannelSetting { DevID = device.ID, DevChID = channel.ID, Name = channel.Channel.tagNo, Channel = channel });
            }
            test.Groups.Add(group);
            long id = -1;
            Ok(client => client.AddTest(test, out id));
            TestSetting stored = null;
            Ok(client => client.GetTest(id, out stored));
            return stored;
        }

        /// <summary>
        /// Polls as the runner panel does (GetTestData, with dual GetDualTestData, from one past
        /// the last scan, first from startNo) until count scans have come.
        /// </summary>
        static List<MemDataProvider> ReadData(long testID, int count, long startNo = -1, bool dual = false)
        {
            List<MemDataProvider> blocks = new List<MemDataProvider>();
            long next = startNo;
            int num = 0;
            // Up to 200 polls 100 ms apart, about 20 s.
            for (int i = 0; i < 200 && num < count; i++)
            {
                Thread.Sleep(100);
                // The call rewrites from and endNo, so from starts each poll at next: -1 on the
                // first, one past the last scan after that.
                long from = next;
                long endNo = -1;
                MemDataProvider data = null;
                Ok(client => { if (dual) client.GetDualTestData(testID, ref from, ref endNo, ref data); else client.GetTestData(testID, ref from, ref endNo, out data); });
                // A poll with no new scans gives no data or an endNo before next, and is skipped.
                if (data != null && endNo >= next)
                {
                    // The block covers exactly the range returned: from is its first scan and
                    // endNo its last, one before NextNo.
                    Assert.Equal(from, data.OriginNo);
                    Assert.Equal(endNo, data.NextNo - 1);
                    blocks.Add(data);
                    num += data.DataNum;
                    next = endNo + 1;
                }
            }
            // num can pass count, since one block may hold several scans.
            Assert.True(num >= count, "scans read: " + num);
            return blocks;
        }

        static List<InstantMessage> Messages(long testID)
        {
            List<InstantMessage> messages = null;
            Ok(client => client.GetInstantMessage(-1, -1, out messages));
            // Every message is read and only those of this test are kept.
            return messages.Where(m => m.ObjectID == testID).ToList();
        }

        static TestRunStatus Status(long testID)
        {
            TestRunStatus status = TestRunStatus.None;
            Ok(client => client.GetTestStatus(testID, out status));
            return status;
        }

        [Fact]
        public void TestOnTheSimulatorRunsWithMarksPauseAndStopIntoItsDataFile()
        {
            ServerDomain.Run(RunTestOnSimulator);
        }

        static void RunTestOnSimulator()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // CH16: a triangle rising 2 a scan within 0..100.
                TestSetting test = AddTest(device, "T1", 15);

                TestSetting opened = null;
                Ok(client => client.OpenTest(test.ID, test.Type, out opened));
                Assert.Equal(TestRunStatus.Created, opened.Status);
                Ok(client => client.StartTest(test.ID));
                Assert.Equal(TestRunStatus.Running, Status(test.ID));

                List<MemDataProvider> blocks = ReadData(test.ID, 4);
                // The blocks are contiguous: each must start where the previous one ended.
                long no = blocks[0].OriginNo;
                foreach (MemDataProvider block in blocks)
                {
                    Assert.Equal(no, block.OriginNo);
                    Assert.Equal("CH16", block.Tags.Single().tagNo);
                    for (; no < block.NextNo; no++)
                    {
                        double value;
                        DataStatus status;
                        byte alarm;
                        Assert.True(block.GetData(0, no, out value, out status, out alarm));
                        Assert.InRange(value, 0, 100);
                        // Rising by 2 from within 0..100 every value is even, so a remainder shows
                        // a lost or mixed scan.
                        Assert.Equal(0, value % 2);
                    }
                }

                // The mark sits at the last scan checked above, one before no.
                DataMark mark = new DataMark { MarkNo = -1, dataNo = no - 1, groupMask = -1, label = "here", time = DateTime.Now, dataTime = DateTime.Now };
                Ok(client => client.AppendTestMark(test.ID, mark));
                int startIndex = -1;
                int endIndex = -1;
                List<DataMark> marks = null;
                Ok(client => client.GetTestMark(test.ID, ref startIndex, ref endIndex, ref marks));
                // One mark, so its index comes back as both ends, 0.
                Assert.Equal(0, endIndex);
                Assert.Equal("here", marks.Single().label);

                Ok(client => client.PauseTest(test.ID));
                Assert.True(Status(test.ID).IsTestPausing(), "pausing");
                // A test already pausing refuses a second pause with InvalidTestStatus.
                Assert.Equal(ErrorCode.InvalidTestStatus, Call(client => client.PauseTest(test.ID)));
                Ok(client => client.ResumeTest(test.ID));
                Assert.Equal(TestRunStatus.Running, Status(test.ID));
                // Reading resumes from no, the scan after the marked one.
                ReadData(test.ID, 2, no);
                List<long> active = null;
                Ok(client => client.GetActveTestIDList(out active));
                Assert.Equal(new[] { test.ID }, active);
                Ok(client => client.StopTest(test.ID));
                Assert.Equal(TestRunStatus.Finished, Status(test.ID));

                TestSetting stored = null;
                Ok(client => client.GetTest(test.ID, out stored));
                Assert.Equal(TestRunStatus.Finished, stored.Status);
                // The path from the setting is appended to DataFolder as it stands.
                string path = server.DataFolder + stored.MakeTrendDataFilePath();
                FileDataProvider file = new FileDataProvider();
                Assert.True(file.OpenReader(path), "open " + path);
                Assert.True(file.ReadInfo(), "info");
                Assert.True(file.ReadData(file.OriginNo), "data");
                Assert.True(file.ReadMark(0, -1), "marks");
                file.CloseReader();
                Assert.Equal("CH16", file.Tags.Single().tagNo);
                // The file must reach past the scans read before the pause, since two more were
                // read after it.
                Assert.True(file.NextNo > no, string.Format("{0} scans from {1}, read up to {2}", file.DataNum, file.OriginNo, no));
                Assert.Equal("here", file.Marks.Single().label);
                // The display setting lies beside the data file, same name, extension .pts.
                Assert.True(File.Exists(Path.ChangeExtension(path, ".pts")), "display setting");

                // One message per change of state, in this order and no other.
                Assert.Equal(new[] { InstantMessageCode.SysTestStart, InstantMessageCode.SysTestPause, InstantMessageCode.SysTestResume, InstantMessageCode.SysTestEnd },
                    Messages(test.ID).Select(m => m.Code).ToArray());
                List<InstantMessage> sinceNow = null;
                // Nothing is listed from a time one second ahead.
                Ok(client => client.GetInstantMessageByTime(DateTime.Now.AddSeconds(1), out sinceNow));
                Assert.Empty(sinceNow);
                Ok(client => client.CloseTest(test.ID));
            });
        }

        [Fact]
        public void PausedTestIsResetToCreatedAndStartsAgain()
        {
            ServerDomain.Run(ResetPaused);
        }

        static void ResetPaused()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                TestSetting test = AddTest(device, "T1", 15);
                Ok(client => client.StartTest(test.ID));
                ReadData(test.ID, 2);
                Ok(client => client.PauseTest(test.ID));
                // 036's Cancel on a paused test asks for a reset.
                Ok(client => client.ResetTest(test));
                // Reset brings the test back to Created, from which it starts again.
                Assert.Equal(TestRunStatus.Created, Status(test.ID));
                Ok(client => client.StartTest(test.ID));
                ReadData(test.ID, 2);
                Ok(client => client.StopTest(test.ID));
            });
        }

        [Fact]
        public void RunningTestWritesItsDataFileUnderTempAndMovesItAtStop()
        {
            ServerDomain.Run(TempDataFile);
        }

        static void TempDataFile()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                TestSetting test = AddTest(device, "T1", 15);
                Ok(client => client.StartTest(test.ID));
                ReadData(test.ID, 2);
                TestSetting running = null;
                Ok(client => client.GetTest(test.ID, out running));
                // Where 036's runner reads the older scans of a running test through the file server.
                string temp = server.DataFolder + "\\temp\\" + running.MakeTrendDataFileName();
                Assert.True(File.Exists(temp), temp);
                Ok(client => client.StopTest(test.ID));
                // At the stop the temp file is gone and the data file is at its final path.
                Assert.False(File.Exists(temp), temp);
                Assert.True(File.Exists(server.DataFolder + running.MakeTrendDataFilePath()));
            });
        }

        [Fact]
        public void TestMadeFromTheCatalogueAsNewMakesItStartsAndStops()
        {
            ServerDomain.Run(CatalogueTest);
        }

        static void CatalogueTest()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                TestSetting project = AddProject();
                // As 008's New names the node (MainWindow_Main_.cs): Ext05|project|test.
                TestNode node = new TestNode
                {
                    ID = -1, Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type, Name = "趋势统计试验",
                    ClassName = "TrendStatisticTestSetting", InnerName = TestSetting.JoinSettingParam(project.Ext05, "统计项目", "趋势统计试验"),
                };
                TestSetting test;
                // The catalogue entry gives the setting; it has no channels until StoreTest adds
                // CH16.
                Assert.True(TestConfigFile.CreateTestSetting(null, new TestNode { InnerName = "统计项目" }, node, TestConfigFile.GetTest("统计项目", "趋势统计试验"), 0, out test));
                test = StoreTest(device, test, 15);
                Ok(client => client.StartTest(test.ID));
                Ok(client => client.StopTest(test.ID));
                Assert.Equal(TestRunStatus.Finished, Status(test.ID));
            });
        }

        [Fact]
        public void DeviceTestReadsLiveValuesAndCountsAsAReferenceUntilStopped()
        {
            ServerDomain.Run(DeviceTest);
        }

        static void DeviceTest()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // As 036's device panel builds it: every channel of the device, ID 0.
                TestSetting setting = new TestSetting { ID = 0, Type = 17, Name = device.Name, Interval = 1.0, Status = TestRunStatus.Created };
                TestGroupSetting group = new TestGroupSetting { Name = "Group1" };
                foreach (DeviceChannelSetting channel in device.Channels.Take(20))
                {
                    group.Channels.Add(new TestChannelSetting { DevID = device.ID, DevChID = channel.ID, BenchID = -1, TerminalID = -1, Name = channel.Channel.tagComment, Channel = channel });
                }
                setting.Groups.Add(group);

                long testID = 0;
                Ok(client => client.StartTestDevice(setting, out testID));
                // A device test gets a negative id of its own.
                Assert.True(testID < 0);
                MemDataProvider data = ReadData(testID, 2)[0];
                Assert.Equal(20, data.TagNum);

                Dictionary<long, int> devices = null;
                Dictionary<long, int> channels = null;
                Ok(client => client.GetDeviceRefNumList(out devices));
                Ok(client => client.GetChannelRefNumList(device.ID, out channels));
                // While it runs the device counts one reference and each of its 20 channels one.
                Assert.Equal(1, devices[device.ID]);
                Assert.Equal(20, channels.Values.Count(n => n == 1));
                List<DeviceCommStatus> states = null;
                Ok(client => client.GetTestDevState(testID, out states));
                Assert.Equal(DeviceCommStatus.Normal, states.Single());

                Ok(client => client.StopTestDevice(testID));
                Ok(client => client.GetDeviceRefNumList(out devices));
                // Stopping brings the device back to 0; the id is then gone, and a second stop
                // gives NodeNotFound.
                Assert.Equal(0, devices[device.ID]);
                Assert.Equal(ErrorCode.NodeNotFound, Call(client => client.StopTestDevice(testID)));
            });
        }

        [Fact]
        public void DeviceAddedWithoutChannelsIsReadFromTheDeviceAndReadAgainOnUpdate()
        {
            ServerDomain.Run(ReadDevice);
        }

        static void ReadDevice()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                Assert.Equal(Enumerable.Range(1, 60).Select(i => "CH" + i), device.Channels.Select(c => c.Channel.tagNo));
                // 036's Update button: the channels are read again and keep their stored ids.
                long[] ids = device.Channels.Select(c => c.ID).ToArray();
                // With its channels cleared, UpdateDevice reads them again from the device, and
                // they keep their ids.
                device.Channels.Clear();
                Ok(client => client.UpdateDevice(device));
                Ok(client => client.GetDevice(device.ID, out device));
                Assert.Equal(ids, device.Channels.Select(c => c.ID));
            });
        }

        [Fact]
        public void DeviceThatDoesNotAnswerIsNotAdded()
        {
            ServerDomain.Run(UnreachableDeviceAdded);
        }

        static void UnreachableDeviceAdded()
        {
            WithServer(server =>
            {
                DeviceSetting device = UnreachableGL840();
                long id = -1;
                // AddDevice must reach the device to read its channels; failing, it stores
                // nothing.
                Assert.Equal(ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED, Call(client => client.AddDevice(device, out id)));
                ObservableCollection<DeviceSetting> all = null;
                Ok(client => client.GetDeviceList(out all));
                Assert.Empty(all);
            });
        }

        /// <summary>A GL840 at a loopback port where nothing listens, with the channels given.</summary>
        static DeviceSetting UnreachableGL840(params DeviceChannelSetting[] channels)
        {
            return new DeviceSetting
            {
                Name = "GL840",
                Type = (long)NodeType.Device,
                DeviceType = DeviceHelper.DeviceTypes["GRAPHTEC-GL840"].ToString(),
                Address = DeviceHelper.MakeCustomAddress("Ethernet", "127.0.0.1", TestServerTests.FreePort(), "GRAPHTEC-GL840"),
                Channels = new ObservableCollection<DeviceChannelSetting>(channels),
            };
        }

        [Fact]
        public void TestOfADeviceThatDoesNotAnswerDoesNotStart()
        {
            ServerDomain.Run(UnreachableDevice);
        }

        static void UnreachableDevice()
        {
            WithServer(server =>
            {
                DeviceSetting device = UnreachableGL840(new DeviceChannelSetting { Channel = new ChannelInfo { no = 1, tagNo = "CH1", tagComment = "CH1", type = 1 } });
                // With a channel given, the device is stored without being read, unlike in
                // DeviceThatDoesNotAnswerIsNotAdded.
                device = StoreDevice(device);
                TestSetting test = AddTest(device, "T1", 0);

                Assert.Equal(ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED, Call(client => client.StartTest(test.ID)));
                // The failed start leaves the test Created, leaves one message and takes no device
                // reference.
                Assert.Equal(TestRunStatus.Created, Status(test.ID));
                Assert.Equal(InstantMessageCode.SYST_ERR_E_NO_DEVICE, Messages(test.ID).Single().Code);
                Dictionary<long, int> devices = null;
                Ok(client => client.GetDeviceRefNumList(out devices));
                Assert.Equal(0, devices[device.ID]);
            });
        }

        [Fact]
        public void AlarmIsHeldUntilAcknowledged()
        {
            ServerDomain.Run(AlarmHold);
        }

        static void AlarmHold()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // The triangle of CH16 reaches 50 within 25 scans: a high alarm there.
                device.Channels[15].Channel.alarmTypes[0] = (short)AlarmType.Hi;
                device.Channels[15].Channel.alarmValues[0] = 50;
                TestSetting test = AddTest(device, "T1", 15);

                Ok(client => client.StartTest(test.ID));
                bool hold = false;
                // Up to 300 polls 100 ms apart, about 30 s.
                for (int i = 0; i < 300 && !hold; i++)
                {
                    Thread.Sleep(100);
                    Ok(client => client.GetTestAlarmHold(test.ID, out hold));
                }
                Assert.True(hold);
                Assert.Contains(Messages(test.ID), m => m.Code == InstantMessageCode.SYST_ERR_E_NODE_FAIL);

                Ok(client => client.StopTest(test.ID));
                Ok(client => client.GetTestAlarmHold(test.ID, out hold));
                // The hold outlasts the stop; only AckTestAlarm clears it.
                Assert.True(hold);
                Ok(client => client.AckTestAlarm(test.ID));
                Ok(client => client.GetTestAlarmHold(test.ID, out hold));
                Assert.False(hold);
            });
        }

        [Fact]
        public void TrialRunsTenTestsAtOnce()
        {
            ServerDomain.Run(TrialLimit);
        }

        static void TrialLimit()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // Eleven tests for a limit of ten.
                List<TestSetting> tests = Enumerable.Range(1, 11).Select(i => AddTest(device, "T" + i, 15)).ToList();
                foreach (TestSetting test in tests.Take(10))
                {
                    Ok(client => client.StartTest(test.ID));
                }
                // The eleventh is refused and stays Created until stopping one frees a place.
                Assert.Equal(ErrorCode.TestNumOverLimit, Call(client => client.StartTest(tests[10].ID)));
                Assert.Equal(TestRunStatus.Created, Status(tests[10].ID));

                Ok(client => client.StopTest(tests[0].ID));
                Ok(client => client.StartTest(tests[10].ID));
                // Tests 2 to 11 are still running, the last one started included.
                foreach (TestSetting test in tests.Skip(1))
                {
                    Ok(client => client.StopTest(test.ID));
                }
            });
        }

        [Fact]
        public void TemperatureRiseTestEndsWhenItsStopConditionIsMet()
        {
            ServerDomain.Run(StopCondition);
        }

        static void StopCondition()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // As 036's temperature-rise panel stores it: the class name and a stop condition
                // of 2 s of run time in the setting's extended data.
                TestSetting test = AddTest(device, "T1", s =>
                {
                    TempUpTestSetting tempUp = new TempUpTestSetting(s);
                    tempUp.StopCondition.Type = ConditionType.TimeSpecified;
                    tempUp.StopCondition.RunTime = TimeSpan.FromSeconds(2);
                    // StoreExtData writes into s, and ClassName names the setting class, before
                    // AddTest stores both.
                    tempUp.StoreExtData();
                    s.ClassName = "TempUpTestSetting";
                }, 15);

                Ok(client => client.StartTest(test.ID));
                TestRunStatus status = TestRunStatus.Running;
                // Up to 100 polls 100 ms apart, about 10 s, for a run time of 2 s; status starts
                // as Running so the loop polls at least once.
                for (int i = 0; i < 100 && status.IsTestRunning(); i++)
                {
                    Thread.Sleep(100);
                    status = Status(test.ID);
                }
                Assert.True(status.IsTestFinished(), status.ToString());
                Assert.True(status.IsTestStopConditionMatched(), status.ToString());
                // The end is the last message of the test.
                Assert.Equal(InstantMessageCode.SysTestEnd, Messages(test.ID).Last().Code);
                // The server stored the end in a context of its own: the session reads it anew.
                Ok(client => client.RefreshDBContext());
                TestSetting stored = null;
                Ok(client => client.GetTest(test.ID, out stored));
                Assert.Equal(status, stored.Status);
                Assert.True(File.Exists(server.DataFolder + stored.MakeTrendDataFilePath()));
            });
        }

        [Fact]
        public void DriftAnalysisTestWritesItsRawAndStatisticFiles()
        {
            ServerDomain.Run(DriftAnalysis);
        }

        static void DriftAnalysis()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // As 018's panel stores it: a statistic every 1 s of the 0.5 s scans.
                TestSetting test = AddTest(device, "D1", s =>
                {
                    // A split interval of 600 s does not come within this test, so there is a
                    // single raw file.
                    DriftAnalysisTestSetting drift = new DriftAnalysisTestSetting(s) { StatisticInterval = 1, RawFileSplitInterval = 600 };
                    drift.StoreExtData();
                    s.ClassName = "DriftAnalysisTestSetting";
                }, 15);

                Ok(client => client.StartTest(test.ID));
                // The clients get the statistics: average, minimum and maximum of the channel.
                MemDataProvider data = ReadData(test.ID, 2)[0];
                // Three tags per channel: its average, minimum and maximum.
                Assert.Equal(new[] { "CH16_avg", "CH16_min", "CH16_max" }, data.Tags.Select(t => t.tagNo));
                Ok(client => client.StopTest(test.ID));

                TestSetting stored = null;
                Ok(client => client.GetTest(test.ID, out stored));
                string folder = server.DataFolder + stored.MakeRelativeFilePath();
                FileDataProvider statistic = new FileDataProvider();
                Assert.True(statistic.OpenReader(folder + stored.MakeTrendDataFileName()));
                Assert.True(statistic.ReadInfo());
                statistic.CloseReader();
                Assert.Equal(3, statistic.TagNum);
                Assert.True(statistic.FileDataNum >= 2);

                // The raw file is the only file named after the test id with a suffix, beside the
                // statistic file.
                string raw = Directory.GetFiles(Path.GetDirectoryName(folder + stored.MakeTrendDataFileName()), stored.ID + "-*.ptf").Single();
                FileDataProvider rawFile = new FileDataProvider();
                Assert.True(rawFile.OpenReader(raw));
                Assert.True(rawFile.ReadInfo());
                rawFile.CloseReader();
                Assert.Equal("CH16", rawFile.Tags.Single().tagNo);
                // 1 s statistics of 0.5 s scans take at least two raw scans each.
                Assert.True(rawFile.FileDataNum >= 2 * statistic.FileDataNum);
            });
        }

        [Fact]
        public void DriftAnalysisStatisticsKeepTheScansBeforeARawFileSplit()
        {
            ServerDomain.Run(DriftAnalysisSplit);
        }

        static void DriftAnalysisSplit()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // A new raw file every 2 s and a statistic every 1 s of CH1, random within 0..100.
                TestSetting test = AddTest(device, "D1", s =>
                {
                    DriftAnalysisTestSetting drift = new DriftAnalysisTestSetting(s) { StatisticInterval = 1, RawFileSplitInterval = 2 };
                    drift.StoreExtData();
                    s.ClassName = "DriftAnalysisTestSetting";
                }, 0);

                Ok(client => client.StartTest(test.ID));
                // Six 1 s statistics span about 6 s, so splits every 2 s fall among them.
                List<MemDataProvider> blocks = ReadData(test.ID, 6);
                Ok(client => client.StopTest(test.ID));
                // A scan read from the new raw file, where it is not, would count as 0.
                foreach (MemDataProvider data in blocks)
                {
                    for (long n = data.OriginNo; n < data.NextNo; n++)
                    {
                        double min;
                        DataStatus status;
                        byte alarm;
                        // Column 1 is the minimum, after the average.
                        Assert.True(data.GetData(1, n, out min, out status, out alarm));
                        Assert.True(min > 0, "minimum of statistic " + n + ": " + min);
                    }
                }
            });
        }

        [Fact]
        public void DualIntervalTestGivesItsSecondIntervalAndLeavesBothFiles()
        {
            ServerDomain.Run(DualInterval);
        }

        static void DualInterval()
        {
            WithServer(server =>
            {
                DeviceSetting device = AddSimulator("Sim");
                // As 036's dual-interval panel stores it: a second interval of 2 s beside the 0.5 s.
                TestSetting test = AddTest(device, "D1", s =>
                {
                    new DualIntervalTestSetting(s) { DualInterval = 2 }.StoreExtData();
                    s.ClassName = "DualIntervalTestSetting";
                }, 15);

                Ok(client => client.StartTest(test.ID));
                MemDataProvider dual = ReadData(test.ID, 2, -1, true)[0];
                Assert.Equal(2, dual.Interval);
                // Dual scan n is scan 4n of the data file, as 036's dual runner numbers them.
                long no = dual.OriginNo * 4;
                // From no to no asks for one scan: 2 s over 0.5 s is 4, so dual scan 3 is scan 12.
                long end = no;
                MemDataProvider data = null;
                Ok(client => client.GetTestData(test.ID, ref no, ref end, out data));
                Assert.Equal(data.GetScanData(no), dual.GetScanData(dual.OriginNo));
                Ok(client => client.StopTest(test.ID));

                TestSetting stored = null;
                Ok(client => client.GetTest(test.ID, out stored));
                Assert.True(File.Exists(server.DataFolder + stored.MakeTrendDataFilePath()));
                FileDataProvider file = new FileDataProvider();
                // The dual file is kept beside the main file with the second interval.
                Assert.True(file.OpenReader(server.DataFolder + stored.MakeDualTrendDataFilePath()));
                Assert.True(file.ReadInfo());
                file.CloseReader();
                Assert.Equal(2, file.Interval);
                Assert.True(file.FileDataNum >= 2);
            });
        }

        [Fact]
        public void RunningTestIsRecoveredFromItsDataFileWhenTheServerStartsAgain()
        {
            ServerDomain.Run(Recovery);
        }

        static void Recovery()
        {
            // Not WithServer: the same server is stopped and started again over the same folder.
            string folder = Path.Combine(Path.GetTempPath(), "TestRun-" + Guid.NewGuid().ToString("N"));
            RunningServer server = new RunningServer(folder);
            try
            {
                server.Start();
                DeviceSetting device = AddSimulator("Sim");
                TestSetting test = AddTest(device, "T1", 15);
                Ok(client => client.StartTest(test.ID));
                List<MemDataProvider> before = ReadData(test.ID, 4);
                long lastBefore = before.Last().NextNo - 1;
                // The server ends while the test runs: its file stays, and so does Running.
                server.Stop();

                // A new engine, service and port over the same database and data folder.
                server.Start();
                Assert.Equal(TestRunStatus.Running, Status(test.ID));
                List<InstantMessage> messages = Messages(test.ID);
                // After the restart the only message of the test is its resume; the start of the
                // first run is not among them.
                Assert.Equal(InstantMessageCode.SysTestResume, messages.Single().Code);
                MemDataProvider after = ReadData(test.ID, 2)[0];
                // Numbering goes on from the first run instead of starting again.
                Assert.True(after.OriginNo > lastBefore, string.Format("{0} after {1}", after.OriginNo, lastBefore));
                Ok(client => client.StopTest(test.ID));

                TestSetting stored = null;
                Ok(client => client.GetTest(test.ID, out stored));
                FileDataProvider file = new FileDataProvider();
                Assert.True(file.OpenReader(server.DataFolder + stored.MakeTrendDataFilePath()));
                Assert.True(file.ReadInfo());
                Assert.True(file.ReadData(file.OriginNo));
                file.CloseReader();
                // The file still starts at the first run's first scan: the second run writes into
                // the same file.
                Assert.Equal(before[0].OriginNo, file.OriginNo);
                Assert.True(file.NextNo > after.NextNo - 1);
                // The scans of the first run are in the file as they were read.
                Assert.Equal(before[0].GetScanData(before[0].OriginNo), file.GetScanData(before[0].OriginNo));
                server.Stop();
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
