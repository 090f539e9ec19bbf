using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Tests.Shared;

namespace CopyFile.Tests
{
    /// <summary>
    /// Installs the two services that CopyFile stops and starts, from their build folders, in
    /// Services/ beside the tests: DAQTestServer (053) and DAQTestFileServer (015), each on a free
    /// loopback port with a data folder of its own, and CopyFile.exe in Services/CopyFile with a
    /// serviceControl section that names them and their lock files (Services/&lt;name&gt;.lock).
    /// Starts them the README way (MONO_IOMAP=all mono-service -l:lockfile -d:folder X.exe) and
    /// stops them by killing the pid in the lock file.
    /// </summary>
    public sealed class ServicesFixture : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Bin, "Services");
        public readonly string CopyFileExe;
        public readonly int TestServerPort = FreePort();
        public readonly int FileServerPort = FreePort();

        public ServicesFixture()
        {
            // Leftovers from an earlier run are removed, since File.Copy in Install does not
            // overwrite.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            XDocument config = Install("DAQTestServer", "DAQTestServer");
            Setting(config, "PortNo", TestServerPort.ToString());
            Setting(config, "DataFolder", "Data");
            config.Save(Path.Combine(Root, "DAQTestServer", "DAQTestServer.exe.config"));

            config = Install("DAQTestFileServer", "DAQTestFileServer");
            Setting(config, "DataFolder", Path.Combine(Root, "FileServerData"));
            // The file server's port lives in its endpoint address, not in appSettings; Single
            // throws unless the config has exactly one endpoint.
            config.Descendants("endpoint").Single().SetAttributeValue("address", "net.tcp://localhost:" + FileServerPort);
            config.Save(Path.Combine(Root, "DAQTestFileServer", "DAQTestFileServer.exe.config"));
            Directory.CreateDirectory(Path.Combine(Root, "FileServerData"));

            string copyFile = Path.Combine(Root, "CopyFile");
            Directory.CreateDirectory(copyFile);
            foreach (string file in new[] { "CopyFile.exe", "ServiceControl.dll" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(copyFile, file));
            }
            CopyFileExe = Path.Combine(copyFile, "CopyFile.exe");
            config = XDocument.Load(Path.Combine(Bin, "CopyFile.exe.config"));
            XElement services = config.Root.Element("serviceControl");
            // The build's entries are dropped so only the two installed services are named.
            services.RemoveNodes();
            // ".." is relative to Services/CopyFile, i.e. Root, where Start writes each lock file
            // as <name>.lock.
            services.Add(new XElement("add", new XAttribute("key", "LockFolder"), new XAttribute("value", "..")));
            services.Add(new XElement("add", new XAttribute("key", "DAQTestServer"), new XAttribute("value", "../DAQTestServer/DAQTestServer.exe")));
            services.Add(new XElement("add", new XAttribute("key", "DAQTestFileServer"), new XAttribute("value", "../DAQTestFileServer/DAQTestFileServer.exe")));
            config.Save(CopyFileExe + ".config");
        }

        /// <summary>Copies a service's build folder to Services/&lt;name&gt;; returns its config to edit.</summary>
        private XDocument Install(string part, string name)
        {
            // Four levels up from bin/Debug of this test project is the folder holding each
            // service project.
            string build = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", part, "bin", "Debug"));
            string folder = Path.Combine(Root, name);
            // Databases and logs of the build folder are left out, so each install starts without
            // them; "/log/" matches only Unix separators.
            foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".db3") && !f.Contains("/log/")))
            {
                // GetFullPath leaves no trailing separator, so the +1 skips the separator between
                // build and the relative path.
                string target = Path.Combine(folder, file.Substring(build.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return XDocument.Load(Path.Combine(folder, name + ".exe.config"));
        }

        private static void Setting(XDocument config, string key, string value)
        {
            // Single throws if the key is missing or listed twice.
            config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; it is released again before the service
            // binds it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts both services that do not run, and waits until they listen.</summary>
        public void StartServices()
        {
            Start("DAQTestServer", TestServerPort);
            Start("DAQTestFileServer", FileServerPort);
        }

        private void Start(string name, int port)
        {
            // A running service is left alone, so no second instance competes for the lock file
            // and port.
            if (Pid(name) != null)
            {
                return;
            }
            var info = new ProcessStartInfo("mono-service", "-l:" + Path.Combine(Root, name + ".lock") + " -d:" + Path.Combine(Root, name) + " " + name + ".exe")
            {
                UseShellExecute = false,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                // The launcher exits once the service is started, not once it listens, hence the
                // wait on the port.
                p.WaitForExit();
            }
            Until(() => IsListening(port), name + " did not open port " + port);
        }

        /// <summary>The pid in the service's lock file while that process lives.</summary>
        public string Pid(string name)
        {
            string lockFile = Path.Combine(Root, name + ".lock");
            if (!File.Exists(lockFile))
            {
                return null;
            }
            string pid = File.ReadAllText(lockFile).Trim();
            // A lock file left by a dead process gives null; int.Parse throws if the file is empty
            // or not a number.
            return Processes.IsRunning(int.Parse(pid)) ? pid : null;
        }

        public static bool IsListening(int port)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    // Connect throws SocketException when nothing listens on the port.
                    tcp.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void Until(Func<bool> done, string failure)
        {
            // Polls every 100 ms for up to 60 s; a condition already true returns at once.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException(failure);
                }
                Thread.Sleep(100);
            }
        }

        private void Stop(string name)
        {
            string pid = Pid(name);
            if (pid == null)
            {
                return;
            }
            // kill without a signal option sends SIGTERM; success is judged by the pid no longer
            // running.
            using (Process kill = Process.Start("kill", pid))
            {
                kill.WaitForExit();
            }
            Until(() => Pid(name) == null, name + " did not stop");
        }

        public void Dispose()
        {
            Stop("DAQTestServer");
            Stop("DAQTestFileServer");
            // Services/ is deleted only after both services stop, as running services use files
            // there.
            Directory.Delete(Root, true);
        }
    }
}
