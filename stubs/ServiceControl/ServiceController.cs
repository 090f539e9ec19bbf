// Stands in for System.ServiceProcess.ServiceController (System.ServiceProcess.dll), whose members
// throw NotImplementedException under Mono, with only the members 016 ZentaNexServerManager calls.
// The services of this system run under Mono as `mono-service -l:<lock file> <exe>`, so a service
// is "installed" when the calling program's config names its exe in the serviceControl section and
// that exe exists; it is Running while its lock file names a live process. Start runs mono-service
// for the exe (with MONO_IOMAP=all, in the exe's folder), Stop sends SIGTERM (`kill`) to the pid in
// the lock file, so that mono-service calls the service's OnStop.
//
// Config (the program's .exe.config; relative paths are taken from the program's folder):
//   <configSections><section name="serviceControl" type="System.Configuration.NameValueSectionHandler" /></configSections>
//   <serviceControl>
//     <add key="LockFolder" value="/tmp" />                       lock files: <LockFolder>/<service>.lock
//     <add key="<service name>" value="<path of its exe>" />     one per ServiceBase program
//   </serviceControl>
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private const string SectionName = "serviceControl";
        private const string LockFolderKey = "LockFolder";

        private readonly string exePath;
        private readonly string lockFile;

        private ServiceController(string serviceName, string exePath, string lockFile)
        {
            ServiceName = serviceName;
            this.exePath = exePath;
            this.lockFile = lockFile;
        }

        public string ServiceName { get; private set; }

        /// <summary>Running while the lock file names a live process, else Stopped.</summary>
        public ServiceControllerStatus Status
        {
            get { return LockedPid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        /// <summary>The configured services whose exe exists.</summary>
        public static ServiceController[] GetServices()
        {
            var result = new List<ServiceController>();
            var settings = ConfigurationManager.GetSection(SectionName) as NameValueCollection;
            if (settings == null)
            {
                return result.ToArray();
            }
            string lockFolder = FullPath(settings[LockFolderKey] ?? Path.GetTempPath());
            foreach (string name in settings.AllKeys)
            {
                if (name == LockFolderKey)
                {
                    continue;
                }
                string exe = FullPath(settings[name]);
                if (File.Exists(exe))
                {
                    result.Add(new ServiceController(name, exe, Path.Combine(lockFolder, name + ".lock")));
                }
            }
            return result.ToArray();
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is already running.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(lockFile));
            // A lock file left by a service that did not stop cleanly makes mono-service refuse to start.
            File.Delete(lockFile);
            var info = new ProcessStartInfo("mono-service", "-l:\"" + lockFile + "\" \"" + exePath + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath),
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // mono-service starts the service in a process of its own and returns.
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException("Cannot start service " + ServiceName + ": mono-service exited with " + p.ExitCode + ".");
                }
            }
        }

        public void Stop()
        {
            int pid = LockedPid();
            if (pid <= 0)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is not running.");
            }
            using (Process kill = Process.Start(new ProcessStartInfo("kill", pid.ToString()) { UseShellExecute = false }))
            {
                kill.WaitForExit();
                if (kill.ExitCode != 0)
                {
                    throw new InvalidOperationException("Cannot stop service " + ServiceName + ".");
                }
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= until)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + ".");
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>The pid in the lock file if that process lives, else 0.</summary>
        private int LockedPid()
        {
            int pid;
            try
            {
                if (!File.Exists(lockFile) || !int.TryParse(File.ReadAllText(lockFile).Trim(), out pid))
                {
                    return 0;
                }
            }
            catch (IOException)
            {
                return 0;
            }
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    return p.HasExited ? 0 : pid;
                }
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }

        private static string FullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
