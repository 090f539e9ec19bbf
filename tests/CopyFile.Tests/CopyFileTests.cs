using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CopyFile.Tests
{
    public class CopyFileTests
    {
        static string Run(string[] args, out int exitCode)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CopyFile.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // net and xcopy come from the stand-ins in stubs/winshell.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "winshell"));
            info.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(info))
            {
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
            string output = Run(new[] { "/tmp" }, out code);
            Assert.Equal("Args is wrong!", output.Trim());
            Assert.Equal(0, code);
        }

        [Fact]
        public void PluginFolderIsCopiedBetweenServiceStopAndStart()
        {
            string root = Path.Combine(Path.GetTempPath(), "copyfile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "from", "Plugin", "Panels"));
            File.WriteAllText(Path.Combine(root, "from", "Plugin", "Panels", "a.dll"), "new");
            Directory.CreateDirectory(Path.Combine(root, "to"));

            int code;
            string output = Run(new[] { Path.Combine(root, "from"), Path.Combine(root, "to") }, out code);

            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "to", "Panels", "a.dll")));
            Assert.True(output.IndexOf("stopped", StringComparison.Ordinal) < output.IndexOf("Copy files", StringComparison.Ordinal));
            Assert.Contains("Start Services", output);
        }

        [Fact]
        public void MissingPluginFolderStopsNothing()
        {
            string root = Path.Combine(Path.GetTempPath(), "copyfile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            int code;
            string output = Run(new[] { root, root }, out code);
            Assert.Equal("", output.Trim());
        }
    }
}
