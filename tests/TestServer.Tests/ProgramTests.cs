using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>
    /// DAQTestServer.exe as it is started: `mono DAQTestServer.exe` in a folder of its own, with the
    /// port and data folder set in its config file.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DAQTestServer-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            TestServiceExecutor.Close();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ServerCreatesItsDatabaseServesALoginAndEndsOnExit()
        {
            // The program's own build folder, with its Drivers\ and native stand-ins.
            string build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "053_DAQTestServer", "bin", "Debug"));
            foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".db3")))
            {
                string target = Path.Combine(folder, file.Substring(build.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            int port = TestServerTests.FreePort();
            string config = Path.Combine(folder, "DAQTestServer.exe.config");
            XDocument document = XDocument.Load(config);
            foreach (XElement setting in document.Root.Element("appSettings").Elements("add"))
            {
                string key = (string)setting.Attribute("key");
                if (key == "PortNo") setting.SetAttributeValue("value", port.ToString());
                if (key == "DataFolder") setting.SetAttributeValue("value", "Data");
            }
            document.Save(config);

            ProcessStartInfo start = new ProcessStartInfo("mono", "DAQTestServer.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process server = Process.Start(start))
            {
                try
                {
                    Task<string> firstLine = server.StandardOutput.ReadLineAsync();
                    Assert.True(firstLine.Wait(TimeSpan.FromSeconds(60)));
                    Assert.Contains("DAQTestServer is running", firstLine.Result);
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

                    server.StandardInput.WriteLine("exit");
                    Assert.True(server.WaitForExit(30000));
                    Assert.Equal(0, server.ExitCode);
                }
                finally
                {
                    if (!server.HasExited)
                    {
                        server.Kill();
                    }
                }
            }
        }
    }
}
