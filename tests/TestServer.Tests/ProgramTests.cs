using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>
    /// DAQTestServer.exe as it is installed: its build output in DAQTestServer/ beside the tests
    /// (where the tests' serviceControl section names it), with the port and data folder set in its
    /// config file, and the DAQTestServer service found through the service control stand-in. Made
    /// once before any test of the collection runs: in this test host the config file's sections
    /// are gone once a ConfigdataEntities has opened its connection (TestServerTests), and the
    /// stand-in reads its services from them.
    /// </summary>
    public sealed class InstalledServer : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Folder = Path.Combine(Bin, "DAQTestServer");
        public readonly int Port = TestServerTests.FreePort();
        public readonly ServiceController Service;

        public InstalledServer()
        {
            // The program's own build folder, with its Drivers\ and native stand-ins.
            string build = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "DAQTestServer", "bin", "Debug"));
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".db3") && !f.Contains("/log/")))
            {
                string target = Path.Combine(Folder, file.Substring(build.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = Path.Combine(Folder, "DAQTestServer.exe.config");
            XDocument document = XDocument.Load(config);
            foreach (XElement setting in document.Root.Element("appSettings").Elements("add"))
            {
                string key = (string)setting.Attribute("key");
                if (key == "PortNo") setting.SetAttributeValue("value", Port.ToString());
                if (key == "DataFolder") setting.SetAttributeValue("value", "Data");
            }
            document.Save(config);
            Service = ServiceController.GetServices().Single(s => s.ServiceName == "DAQTestServer");
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("DAQTestServer")]
    public class DAQTestServerCollection : ICollectionFixture<InstalledServer>
    {
    }

    /// <summary>
    /// DAQTestServer.exe started and stopped as the DAQTestServer service through the service
    /// control stand-in (mono-service), as 016's buttons and 001 do; each test starts without a
    /// database or log.
    /// </summary>
    [Collection("DAQTestServer")]
    public class ProgramTests : IDisposable
    {
        private readonly string folder;
        private readonly int port;
        private readonly ServiceController server;

        public ProgramTests(InstalledServer installed)
        {
            folder = installed.Folder;
            port = installed.Port;
            server = installed.Service;
            File.Delete(Path.Combine(folder, "Configdata.db3"));
            if (Directory.Exists(Path.Combine(folder, "log")))
            {
                Directory.Delete(Path.Combine(folder, "log"), true);
            }
        }

        public void Dispose()
        {
            TestServiceExecutor.Close();
            if (server.Status == ServiceControllerStatus.Running)
            {
                server.Stop();
                server.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        private string Log()
        {
            string log = Path.Combine(folder, "log", "Log.txt");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        private static void Until(Func<bool> done, string failure)
        {
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < until, failure);
                Thread.Sleep(100);
            }
        }

        private bool IsListening()
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    tcp.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ServiceCreatesItsDatabaseServesALoginAndStops()
        {
            Assert.Equal(ServiceControllerStatus.Stopped, server.Status);
            server.Start();
            server.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            // mono-service names its process in the lock file before OnStart opens the port.
            Until(IsListening, "DAQTestServer did not open its port");
            Assert.True(File.Exists(Path.Combine(folder, "Configdata.db3")));

            Assert.Equal(ErrorCode.Success, TestServerTests.Login("net.tcp://localhost:" + port, "admin", ""));
            ServerStatus status = new ServerStatus();
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(client => client.QueryServerStatus(out status)));
            Assert.True(status.HardDiskFreeSpace > 0);
            // The data engine loaded the driver plug-ins of Drivers\ under the trial.
            System.Collections.ObjectModel.ObservableCollection<ModbusDeviceInfo> devices = null;
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(client => client.GetSupportedModbusDevList(out devices)));
            Assert.Contains(devices, d => d.description.devName == "Simulator" && d.portNo == 30000);
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(client => client.Logout()));
            TestServiceExecutor.Close();

            server.Stop();
            server.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            Assert.False(IsListening());
            Assert.Contains("DAQTestServer stopped.", Log());
        }

        [Fact]
        public void StartThatCannotOpenItsPortEndsTheService()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, port);
            taken.Start();
            try
            {
                server.Start();
                Until(() => Log().Contains("DAQTestServer start failed."), "DAQTestServer did not fail to start");
                server.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
