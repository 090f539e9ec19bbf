using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Message;
using MelviRix.TestServer;
using Xunit;

namespace CopyFile.Tests
{
    /// <summary>
    /// CopyFile.exe run as the README says (net and xcopy from stubs/winshell on PATH), installed
    /// beside the two services it stops and starts (ServicesFixture).
    /// </summary>
    public class CopyFileTests : IClassFixture<ServicesFixture>
    {
        private readonly ServicesFixture services;

        public CopyFileTests(ServicesFixture services)
        {
            this.services = services;
        }

        static string Run(string exe, string[] args, out int exitCode)
        {
            // Each argument is wrapped in quotes, so a path with spaces reaches CopyFile as one
            // argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // net and xcopy come from the stand-ins in stubs/winshell.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "winshell"));
            // The stub folder goes first, so its net and xcopy win over any found later on PATH;
            // ":" is the Unix PATH separator.
            info.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child while the test waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        [Fact]
        public void OneArgumentIsRefusedAndNothingIsStopped()
        {
            int code;
            string output = Run(services.CopyFileExe, new[] { "/tmp" }, out code);
            Assert.Equal("Args is wrong!", output.Trim());
            // A wrong argument count still exits with 0; only the message tells it apart.
            Assert.Equal(0, code);
        }

        [Fact]
        public void PluginFolderIsCopiedWhileBothServicesAreStopped()
        {
            services.StartServices();
            string testServer = services.Pid("DAQTestServer");
            string fileServer = services.Pid("DAQTestFileServer");
            string root = Path.Combine(Path.GetTempPath(), "copyfile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "from", "Plugin", "Panels"));
            File.WriteAllText(Path.Combine(root, "from", "Plugin", "Panels", "a.dll"), "new");
            Directory.CreateDirectory(Path.Combine(root, "to"));

            int code;
            string output = Run(services.CopyFileExe, new[] { Path.Combine(root, "from"), Path.Combine(root, "to") }, out code);

            // The contents of from/Plugin land directly in to, without a Plugin folder of their
            // own.
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "to", "Panels", "a.dll")));
            Directory.Delete(root, true);
            string[] steps =
            {
                "The DAQTestServer service was stopped successfully.",
                "The DAQTestFileServer service was stopped successfully.",
                "Copy files",
                "The DAQTestServer service was started successfully.",
                "The DAQTestFileServer service was started successfully.",
                "Start Services",
            };
            // IndexOf gives -1 for a missing step; the assert needs every step found and in
            // ascending order, so both services stop before the copy and start after it.
            int[] at = Array.ConvertAll(steps, step => output.IndexOf(step, StringComparison.Ordinal));
            Assert.True(at.All(i => i >= 0) && at.SequenceEqual(at.OrderBy(i => i)), output);
            // Both run again, as new processes, and a client logs in to the test server.
            Assert.NotNull(services.Pid("DAQTestServer"));
            // A new pid proves the service was restarted, not merely left running.
            Assert.NotEqual(testServer, services.Pid("DAQTestServer"));
            Assert.NotNull(services.Pid("DAQTestFileServer"));
            Assert.NotEqual(fileServer, services.Pid("DAQTestFileServer"));
            // A live pid in the lock file can come before the port opens, so the test waits for
            // the port before logging in.
            ServicesFixture.Until(() => ServicesFixture.IsListening(services.TestServerPort), "DAQTestServer did not open its port again");
            ServicesFixture.Until(() => ServicesFixture.IsListening(services.FileServerPort), "DAQTestFileServer did not open its port again");
            try
            {
                Assert.True(TestServiceExecutor.Open("net.tcp://localhost:" + services.TestServerPort));
                Version serverVersion = null;
                TimeSpan diff = TimeSpan.Zero;
                byte[] password = MD5.Create().ComputeHash(Encoding.Default.GetBytes(""));
                Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(client => client.Login(typeof(CopyFileTests).Assembly.GetName().Version, DateTime.Now, "admin", password, out serverVersion, out diff)));
                Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(client => client.Logout()));
            }
            finally
            {
                // Closed in finally so a failed assert does not leave the client open for later
                // tests.
                TestServiceExecutor.Close();
            }
        }

        [Fact]
        public void MissingPluginFolderStopsNothing()
        {
            services.StartServices();
            string testServer = services.Pid("DAQTestServer");
            string fileServer = services.Pid("DAQTestFileServer");
            string root = Path.Combine(Path.GetTempPath(), "copyfile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            int code;
            // The folder has no Plugin inside, so CopyFile prints nothing and both pids must stay
            // the same.
            string output = Run(services.CopyFileExe, new[] { root, root }, out code);
            Directory.Delete(root, true);
            Assert.Equal("", output.Trim());
            Assert.Equal(testServer, services.Pid("DAQTestServer"));
            Assert.Equal(fileServer, services.Pid("DAQTestFileServer"));
        }
    }
}
