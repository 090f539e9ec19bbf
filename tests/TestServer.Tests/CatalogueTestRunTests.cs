using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.EntityClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using MelviRix.Data.Engine;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Tests.Shared;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>
    /// A test that the client's New makes from the catalogue (008's MainWindow_Main_ node, 055's
    /// TestConfigFile.CreateTestSetting) runs on the server, on a Simulator channel: the server,
    /// engine and Simulator as TestRunTests have them, in an entry domain of this class that is
    /// left to the end of the process as TestRunTests' is (a domain that hosted WCF cannot be
    /// unloaded safely under Mono).
    /// </summary>
    public class CatalogueTestRunTests
    {
        static AppDomain domain;

        static void Ok(Action<TestServiceClient> act)
        {
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
        }

        [Fact]
        public void TestMadeFromTheCatalogueAsNewMakesItStartsAndStops()
        {
            if (domain == null)
            {
                // As TestRunTests: a server in xunit's domain first, which Mono's sockets then serve.
                string first = Path.Combine(Path.GetTempPath(), "TestRun-" + Guid.NewGuid().ToString("N"));
                new ServerHost(first).Dispose();
                Directory.Delete(first, true);
                domain = AppDomain.CreateDomain("CatalogueDomain", null, AppDomain.CurrentDomain.SetupInformation);
                domain.ExecuteAssembly(typeof(EntryDomain).Assembly.Location);
            }
            EntryDomain.RunIn(domain, RunCatalogueTest);
        }

        static void RunCatalogueTest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestRun-" + Guid.NewGuid().ToString("N"));
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(ServerHost.configured);
            builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            ConfigdataDatabase.CreateIfMissing(builder.ToString());
            DataEngine engine = new DataEngine();
            engine.Setup(TestService.TrialEndUserName, new byte[TestService.ProductInfoLength]);
            DeviceHelper.Setup(TestService.SupportedDevices(engine).ToList());
            TestService service = new TestService(builder.ToString(), new ServerConfig(Path.Combine(folder, "Data")), engine);
            string uri = "net.tcp://localhost:" + TestServerTests.FreePort();
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), uri + "/");
            host.Open();
            try
            {
                Assert.Equal(ErrorCode.Success, TestServerTests.Login(uri, "admin", ""));
                List<TestDirectory> roots = null;
                Ok(client => client.GetDirectoryList(0, out roots, 2052));
                TestDirectory devices = roots.Single(f => f.Type == (long)NodeType.DeviceFolder);
                TestDirectory projects = roots.Single(f => f.Type == (long)NodeType.ProjectFolder);
                // The Simulator as 036's device panel adds it: its channels are read from the device.
                DeviceSetting device = new DeviceSetting
                {
                    Name = "Sim", Type = (long)NodeType.Device, ParentID = devices.RefID, ParentType = devices.Type,
                    DeviceType = DeviceHelper.DeviceTypes["Simulator"].ToString(),
                    Address = DeviceHelper.MakeCustomAddress("Ethernet", "localhost", 30000, "Simulator"),
                    Channels = new ObservableCollection<DeviceChannelSetting>(),
                };
                long id = -1;
                Ok(client => client.AddDevice(device, out id));
                Ok(client => client.GetDevice(id, out device));
                // A statistic project as 036's WorkPanelStatisticProject stores it: Ext05 is its name.
                TestSetting project = new TestSetting { ID = -1, Name = "P", Type = (long)NodeType.Project, ParentID = projects.RefID, ParentType = projects.Type, InnerName = "统计项目", ClassName = "StatisticProjectSetting", Ext05 = "P" };
                Ok(client => client.SetProject(project, out id));
                Ok(client => client.GetProject(id, out project));

                TestNode projectNode = new TestNode { InnerName = project.InnerName };
                TestNode node = new TestNode
                {
                    ID = -1, Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type, Name = "趋势统计试验",
                    ClassName = "TrendStatisticTestSetting", InnerName = TestSetting.JoinSettingParam(project.Ext05, projectNode.InnerName, "趋势统计试验"),
                };
                TestSetting test;
                Assert.True(TestConfigFile.CreateTestSetting(null, projectNode, node, TestConfigFile.GetTest("统计项目", "趋势统计试验"), 0, out test));
                DeviceChannelSetting channel = device.Channels[15];
                TestGroupSetting group = new TestGroupSetting { Name = "G1" };
                group.Channels.Add(new TestChannelSetting { DevID = device.ID, DevChID = channel.ID, Name = channel.Channel.tagNo, Channel = channel });
                test.Groups.Add(group);
                Ok(client => client.AddTest(test, out id));

                Ok(client => client.StartTest(id));
                Ok(client => client.StopTest(id));
                TestRunStatus status = TestRunStatus.None;
                Ok(client => client.GetTestStatus(id, out status));
                Assert.Equal(TestRunStatus.Finished, status);
            }
            finally
            {
                TestServiceExecutor.Close();
                host.Close();
                service.Close();
                engine.Finalizer();
                Directory.Delete(folder, true);
            }
        }
    }
}
