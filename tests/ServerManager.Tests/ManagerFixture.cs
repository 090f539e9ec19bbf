using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ZentaNexServerManager;
using Tests.Shared;

namespace ServerManager.Tests
{
    /// <summary>
    /// Installs DAQTestFileServer (its build output beside the tests) in FileServer/, where the
    /// tests' serviceControl section looks for it, with its App.config pointed at a fresh DataFolder
    /// and the test port; starts and stops it the README way (mono-service -l:lockfile, kill), and
    /// runs 016's MainWnd on an STA thread.
    /// </summary>
    public sealed class ManagerFixture : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string serverFolder = Path.Combine(Bin, "FileServer");
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "ServerManager.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string lockFile;
        public readonly int Port;

        public ManagerFixture()
        {
            var settings = (NameValueCollection)ConfigurationManager.GetSection("serverManagerTests");
            string uri = settings["FileServerUri"];
            Port = new Uri(uri).Port;
            lockFile = Path.Combine(serverFolder, "DAQTestFileServer.lock");

            if (Directory.Exists(serverFolder))
            {
                Directory.Delete(serverFolder, true);
            }
            Directory.CreateDirectory(serverFolder);
            Directory.CreateDirectory(dataFolder);
            foreach (string file in Directory.GetFiles(Bin, "*.dll").Concat(new[] { Path.Combine(Bin, "DAQTestFileServer.exe") }))
            {
                File.Copy(file, Path.Combine(serverFolder, Path.GetFileName(file)));
            }
            XDocument config = XDocument.Load(Path.Combine(Bin, "DAQTestFileServer.exe.config"));
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "DataFolder").SetAttributeValue("value", dataFolder);
            config.Descendants("endpoint").Single().SetAttributeValue("address", uri);
            config.Save(Path.Combine(serverFolder, "DAQTestFileServer.exe.config"));

            // Program.Main makes the single-instance event before the window; the tests make the window only.
            typeof(MainWnd).Assembly.GetType("ZentaNexServerManager.Program").GetField("ProgramStarted")
                .SetValue(null, new EventWaitHandle(false, EventResetMode.AutoReset));
        }

        /// <summary>README: MONO_IOMAP=all mono-service -l:lockfile DAQTestFileServer.exe</summary>
        public void StartServer()
        {
            if (Pid() != null)
            {
                return;
            }
            var info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " DAQTestFileServer.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = serverFolder,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
            }
            Until(IsListening, "DAQTestFileServer did not open port " + Port);
        }

        /// <summary>README: kill $(cat lockfile)</summary>
        public void StopServer()
        {
            string pid = Pid();
            if (pid == null)
            {
                return;
            }
            using (Process kill = Process.Start("kill", pid))
            {
                kill.WaitForExit();
            }
            Until(() => Pid() == null, "DAQTestFileServer did not stop");
        }

        /// <summary>The pid in the lock file while that process lives.</summary>
        public string Pid()
        {
            if (!File.Exists(lockFile))
            {
                return null;
            }
            string pid = File.ReadAllText(lockFile).Trim();
            return Processes.IsRunning(int.Parse(pid)) ? pid : null;
        }

        public bool IsListening()
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    tcp.Connect("localhost", Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void Until(Func<bool> done, string failure)
        {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException(failure);
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Shows a MainWnd (its Load lists the services) on an STA thread, runs the test on it,
        /// closes it. A message box (a failed start or stop) would block: that fails the test.
        /// </summary>
        public static void OnMainWnd(Action<MainWnd, DataGridView> test)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var wnd = new MainWnd())
                    {
                        wnd.Show();
                        Application.DoEvents();
                        test(wnd, (DataGridView)wnd.Controls.Find("dgServices", true).Single());
                        wnd.Close();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            if (!thread.Join(TimeSpan.FromSeconds(120)))
            {
                // The windows open then (a message box is one) tell where the window stands.
                string forms = string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " \"" + f.Text + "\""));
                throw new TimeoutException("MainWnd did not finish; open windows: " + forms);
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public void Dispose()
        {
            StopServer();
            Directory.Delete(serverFolder, true);
            Directory.Delete(dataFolder, true);
        }
    }
}
