using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using MelviRix.FileService;
using Tests.Shared;

namespace FileServer.Tests
{
    /// <summary>
    /// Installs DAQTestFileServer (the build output beside the tests) in a folder of its own, with
    /// its App.config pointed at a fresh DataFolder and at FileServerUri, starts it the README way
    /// (MONO_IOMAP=all mono-service -l:lockfile DAQTestFileServer.exe), and stops it by killing
    /// the pid in the lock file.
    /// </summary>
    public sealed class FileServerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own Root under the temp folder, so runs never share data, and
        /// Dispose can delete the whole tree.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "FileServer.Tests." + Guid.NewGuid().ToString("N"));
        public readonly string DataFolder;
        public readonly string Uri = ConfigurationManager.AppSettings["FileServerUri"];
        private readonly string lockFile;

        public FileServerFixture()
        {
            DataFolder = Path.Combine(Root, "Data");
            string serverFolder = Path.Combine(Root, "Server");
            lockFile = Path.Combine(Root, "DAQTestFileServer.lock");
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(serverFolder);

            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The server runs from its own folder so it reads the edited config below. File.Copy
            // does not overwrite, which is why the folder must be fresh.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, "DAQTestFileServer.exe") }))
            {
                File.Copy(file, Path.Combine(serverFolder, Path.GetFileName(file)));
            }
            XDocument config = XDocument.Load(Path.Combine(bin, "DAQTestFileServer.exe.config"));
            // Single throws unless the config has exactly one DataFolder key, and the next line
            // needs exactly one endpoint.
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "DataFolder").SetAttributeValue("value", DataFolder);
            config.Descendants("endpoint").Single().SetAttributeValue("address", Uri);
            config.Save(Path.Combine(serverFolder, "DAQTestFileServer.exe.config"));

            var info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " DAQTestFileServer.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = serverFolder,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                // This waits for the mono-service launcher only. The service is reached through
                // the port and stopped through the pid in lockFile.
                p.WaitForExit();
            }
            try
            {
                // The port may open some time after the launcher has ended, so it is polled.
                WaitForPort(new System.Uri(Uri).Port);
            }
            catch (TimeoutException)
            {
                // A constructor that throws never gets Dispose called by xUnit, so the service is
                // stopped and Root removed here.
                Dispose();
                throw;
            }

            FileServiceExecutor.Open(Uri);
        }

        private static void WaitForPort(int port)
        {
            // This allows about 200 attempts, one every 100 ms, within 20 s.
            DateTime until = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        tcp.Connect("localhost", port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (DateTime.Now > until)
                    {
                        throw new TimeoutException("DAQTestFileServer did not open port " + port);
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // The client is closed before its server goes away.
            FileServiceExecutor.Close();
            if (File.Exists(lockFile))
            {
                string pid = File.ReadAllText(lockFile).Trim();
                // With no signal, kill sends SIGTERM.
                Kill("", pid);
                int id = int.Parse(pid);
                // The service stops (OnStop) on SIGTERM; one that has not ended after 10 s is killed.
                DateTime until = DateTime.Now.AddSeconds(10);
                while (Processes.IsRunning(id) && DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
                if (Processes.IsRunning(id))
                {
                    Kill("-9 ", pid);
                }
            }
            // This runs after the service has ended, so no process is left writing into Root.
            Directory.Delete(Root, true);
        }

        private static void Kill(string signal, string pid)
        {
            // The signal carries its own trailing space: "-9 " plus the pid gives "-9 1234"; an
            // empty signal gives "1234".
            using (Process kill = Process.Start("kill", signal + pid))
            {
                kill.WaitForExit();
            }
        }
    }
}
