/*
 * Runs as a separate process that hosts one driver behind a named-pipe WCF endpoint. Main parses
 * /dllPath, /driverName and /pipeName from the command line and sets up a log file named from the
 * driver and pipe. It points native DLL lookup at an x64 or x86 folder matching the process
 * bitness, then hands the DLL path and driver name to DriverProxyService through its static fields
 * before opening the host. It blocks on ShutdownEvent, which a client's ShutdownProxy call or the
 * memory monitor sets, then closes the host and the log. If the arguments are incomplete, it only
 * traces them and exits.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Driver.LibDriverProxyContract;
using MelviRix.Log;
using NetNamedPipe;

namespace MelviRix.Driver.DriverProxy
{
    class Program
    {
        /// <summary>
        /// Win32 call that adds a directory to the search path used when native DLLs are loaded. It
        /// returns false on failure and leaves the error code readable through SetLastError.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(string path);

        static void Main(string[] args)
        {
            string dllPath;
            string driverName;
            string pipeAddr;
            if (ParseConfig(args, out dllPath, out driverName, out pipeAddr))
            {
                // Logging is set up first so that failures in the later steps land in the
                // per-driver log file.
                InitializeLogSystem(MakeLogId(driverName, pipeAddr));
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Driver proxy started, pid: {0}.", pid));
                LogWriter.Instance.Flush();

                // Runs outside the try block, so a Win32Exception from SetDllDirectory is not
                // caught below and reaches the unhandled-exception handler.
                InitializeX64X86Dir(dllPath);
                try
                {
                    // These must be set before Open, because the service reads them whenever a
                    // client calls CreateInstance.
                    DriverProxyService.DriverDllPath = dllPath;
                    DriverProxyService.DriverName = driverName;

                    ServiceHost proxyService = new ServiceHost(typeof(DriverProxyService));

                    string strPipeAddr = pipeAddr;
                    // No transport security. Messages are buffered and may be up to int.MaxValue
                    // bytes, with three-minute send and receive timeouts.
                    var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                    binding.TransferMode = TransferMode.Buffered;
                    binding.MaxReceivedMessageSize = int.MaxValue;
                    binding.SendTimeout = new TimeSpan(0, 3, 0);
                    binding.ReceiveTimeout = new TimeSpan(0, 3, 0);

                    proxyService.AddServiceEndpoint(typeof(IDriverProxyService), PipeTransport.Binding(binding), PipeTransport.Address(strPipeAddr));

                    proxyService.Open();

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Proxy started, named pipe address: {0}.", strPipeAddr));
                    LogWriter.Instance.Flush();

                    // Runs for the life of the process and may itself set ShutdownEvent when
                    // memory use reaches the limit.
                    Task.Factory.StartNew(() => MemoryUsageMonitorTask(DriverProxyService.ShutdownEvent));

                    // The main thread stays here while WCF threads serve requests.
                    DriverProxyService.ShutdownEvent.Wait();

                    System.Diagnostics.Trace.WriteLine("Shutdown started.");
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    // Close lets in-progress calls finish before returning, which is why its
                    // duration is logged.
                    proxyService.Close();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("WCF service close cost: {0} ms.", sw.ElapsedMilliseconds));
                    sw.Stop();

                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Got exception: " + ex.Message + ex.StackTrace);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Args: ");

                    foreach (string arg in args)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, arg);
                    }
                }

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Proxy closed, process id: {0}.", pid));

                LogWriter.Instance.FinalizeLog();

                System.Diagnostics.Trace.WriteLine("Shutdown finished.");
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Can't parse the args, args: ");
                foreach (string arg in args)
                {
                    sb.AppendLine(arg);
                }
                System.Diagnostics.Trace.WriteLine(sb.ToString());
            }
        }

        /// <summary>
        /// Each argument must be exactly key=value with the key /dllPath, /driverName or /pipeName.
        /// An argument that splits into other than two parts, such as a value that itself contains
        /// '=', is ignored, unknown keys are skipped, and a repeated key keeps its last value. For
        /// example, "/driverName=Foo" sets driverName to "Foo". Returns true only when all three
        /// values are non-empty.
        /// </summary>
        private static bool ParseConfig(string[] args, out string dllPath, out string driverName, out string namePipeAddr)
        {
            namePipeAddr = null;
            dllPath = null;
            driverName = null;

            foreach (string arg in args)
            {
                string[] values = arg.Split('=');
                if (values.Length == 2)
                {
                    if (values[0] == "/dllPath")
                    {
                        dllPath = values[1];
                    }
                    else if (values[0] == "/driverName")
                    {
                        driverName = values[1];
                    }
                    else if (values[0] == "/pipeName")
                    {
                        namePipeAddr = values[1];
                    }
                }
            }

            return !string.IsNullOrEmpty(dllPath) && !string.IsNullOrEmpty(driverName) && !string.IsNullOrEmpty(namePipeAddr);
        }

        private static void InitializeLogSystem(string logId)
        {
            LogWriter.SetSoftwareName("DAQTestDriverProxy");

            // Log files go to a log folder next to the running executable.
            LogWriter.SetPath(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + @"\log\", string.Format("Log_{0}.txt", logId));

            LogWriter.LogAppendedEvent += delegate(MelviRix.Log.Log log)
            {
            };
        }

        private static void FinalizeLogSystem()
        {
            LogWriter.Instance.FinalizeLog();
        }

        private static string MakeLogId(string driverName, string namePipeAddr)
        {
            string logId = namePipeAddr;
            const string pipAddrPrifix = "net.pipe://localhost/DAQTestDriverProxy_";
            if (namePipeAddr.StartsWith(pipAddrPrifix))
            {
                logId = namePipeAddr.Substring(pipAddrPrifix.Length);
            }

            return driverName + "_" + logId;
        }


        /// <summary>
        /// 解决Driver根目录下由于不带x64标签的驱动dll无法正确加载
        /// x64程序无法使用32位dll问题
        /// </summary>
        private static void InitializeX64X86Dir(string dllPath)
        {
            // Starts at the executable's folder and climbs one parent at a time until it finds a
            // folder holding both x64 and x86 subfolders. Path.GetDirectoryName returns null above
            // the root, which ends the search with nothing changed.
            string root = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            while (root != null
                && (!Directory.Exists(Path.Combine(root, "x64"))
                || !Directory.Exists(Path.Combine(root, "x86"))))
            {
                root = Path.GetDirectoryName(root);
            }

            if (root != null)
            {
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the folder
                // matching the process bitness is chosen.
                root = Path.Combine(root, IntPtr.Size == 8 ? "x64" : "x86");
                if (Directory.Exists(root))
                {
                    if (!SetDllDirectory(root))
                    {
                        // Win32Exception with no arguments picks up the last Win32 error set by
                        // SetDllDirectory.
                        throw new Win32Exception();
                    }
                }
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the crash and finalizes the log so the entry is written out before the process
            // ends.
            Exception ex = e.ExceptionObject as Exception;
            string s = "UnhandledException: " + ex.Message + Environment.NewLine + ex.StackTrace;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, s);
            LogWriter.Instance.FinalizeLog();
        }

        private static void MemoryUsageMonitorTask(ManualResetEventSlim shutdownEvent)
        {
            // The default limit is 1 GiB (1,073,741,824 bytes). A missing or non-numeric
            // MaxAllowedMemorySize setting makes long.Parse throw, and the default stays.
            long maxMemSize = 1L << 30;
            try
            {
                maxMemSize = long.Parse(ConfigurationManager.AppSettings["MaxAllowedMemorySize"]);
            }
            catch
            { }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Memory usage limit: {0} Bytes.", maxMemSize));

            // The first check runs at once. Wait then sleeps up to ten minutes (600,000 ms) and
            // returns true as soon as ShutdownEvent is set, which ends the loop.
            do
            {
                var usage = CheckMemory();
                // Compares paged memory only; the peak and private figures are just logged.
                if (usage >= maxMemSize)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("The memory used by this process is exceed the limit: {0} Bytes, going to shutdown itself.", maxMemSize));
                    shutdownEvent.Set();
                    break;
                }
            } while (!shutdownEvent.Wait(1000 * 60 * 10));
        }

        /// <summary>
        /// Returns the current paged memory size in bytes, or 0 if reading the process fails, which
        /// stays below any positive limit.
        /// </summary>
        private static long CheckMemory()
        {
            long memPageSize = 0;
            try
            {
                var process = System.Diagnostics.Process.GetCurrentProcess();
                if (process != null)
                {
                    // Process caches its memory counters, so Refresh is needed to get current
                    // values.
                    process.Refresh();

                    var peakPagedMemorySize64 = process.PeakPagedMemorySize64;
                    var peakVirMemorySize64 = process.PeakVirtualMemorySize64;
                    var peakWorkingSet64 = process.PeakWorkingSet64;
                    var privateMemSize64 = process.PrivateMemorySize64;
                    memPageSize = process.PagedMemorySize64;

                    // Each value is divided by 1024 three times to print gibibytes with two
                    // decimals; for example, 1,610,612,736 bytes prints as 1.50G.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Process memory usage - PeakPagedMemory: {0:0.00}G, PeakVirtualMemory: {1:0.00}G, PagedMemory: {2:0.00}G, PeakWorkingSet: {3:0.00}G, PrivateMemory: {4:0.00}G",
                        peakPagedMemorySize64 / 1024.0 / 1024.0 / 1024.0,
                        peakVirMemorySize64 / 1024.0 / 1024.0 / 1024.0,
                        memPageSize / 1024.0 / 1024.0 / 1024.0,
                        peakWorkingSet64 / 1024.0 / 1024.0 / 1024.0,
                        privateMemSize64 / 1024.0 / 1024.0 / 1024.0));
                }
            }
            catch
            { }

            return memPageSize;
        }
    }
}
