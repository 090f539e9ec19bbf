using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Proxy
{
    /// <summary>
    /// Starts and ends the Proxy.exe processes of 041's drivers: this assembly is Proxy.exe, so the
    /// process started is the file this class was loaded from.
    /// </summary>
    public static class ProxyHelper
    {
        private const int StartWaitMs = 15000;
        private const int StopWaitMs = 5000;
        // Mono may end a process up to 60 s after Main returns: at exit it waits for each parked
        // thread-pool worker, which a park of 5 to 60 s can keep from waking.
        private const int RuntimeExitWaitMs = 65000;

        /// <summary>
        /// Starts Proxy.exe (under Mono: mono Proxy.exe port) on a free loopback port and waits until
        /// the port accepts connections. On success portNo and proxy hold the port and the process;
        /// on failure the process is killed and false returned.
        /// </summary>
        public static bool StartProxy(ref ushort portNo, ref Process proxy)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                string exePath = typeof(ProxyHelper).Assembly.Location;
                ProcessStartInfo info = Type.GetType("Mono.Runtime") != null
                    ? new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exePath, port))
                    : new ProcessStartInfo(exePath, port.ToString());
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                // Proxy.exe ends on "exit" or at the end of its input, so it also ends with this process.
                info.RedirectStandardInput = true;
                // Its few lines (running, stopping, failure) tell StopProxy when its host has closed.
                info.RedirectStandardOutput = true;
                info.WorkingDirectory = Path.GetDirectoryName(exePath);
                Process process = Process.Start(info);

                Stopwatch watch = Stopwatch.StartNew();
                while (!process.HasExited && watch.ElapsedMilliseconds < StartWaitMs)
                {
                    if (IsListening(port))
                    {
                        portNo = port;
                        proxy = process;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            string.Format("Proxy started. portNo:{0}, pid:{1}", port, process.Id));
                        return true;
                    }
                    Thread.Sleep(100);
                }
                KillProxy(port, process);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Proxy did not open its port. portNo:{0}", port));
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to start proxy. Exception:{0}", e.Message));
            }
            return false;
        }

        /// <summary>
        /// Asks the proxy to end ("exit" on its input) and kills it if it has not ended in 5 s, unless
        /// it has closed its host by then: that proxy is only waiting for its runtime to end the process.
        /// </summary>
        public static void StopProxy(ushort portNo, Process proxy)
        {
            if (!IsProxyRunning(proxy))
            {
                return;
            }
            try
            {
                proxy.StandardInput.WriteLine("exit");
                proxy.StandardInput.Flush();
                if (proxy.WaitForExit(StopWaitMs) || (HasClosedHost(proxy) && proxy.WaitForExit(RuntimeExitWaitMs)))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        string.Format("Proxy stopped. portNo:{0}", portNo));
                    return;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                    string.Format("Failed to stop proxy. portNo:{0}, Exception:{1}", portNo, e.Message));
            }
            KillProxy(portNo, proxy);
        }

        public static void KillProxy(ushort portNo, Process proxy)
        {
            if (!IsProxyRunning(proxy))
            {
                return;
            }
            try
            {
                proxy.Kill();
                proxy.WaitForExit(StopWaitMs);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    string.Format("Proxy killed. portNo:{0}", portNo));
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                    string.Format("Failed to kill proxy. portNo:{0}, Exception:{1}", portNo, e.Message));
            }
        }

        public static bool IsProxyRunning(Process proxy)
        {
            try
            {
                return proxy != null && !proxy.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when Proxy.exe has written "Proxy is stopping", which it does after host.Close().
        /// </summary>
        private static bool HasClosedHost(Process proxy)
        {
            Task<string> line;
            while ((line = proxy.StandardOutput.ReadLineAsync()).Wait(100) && line.Result != null)
            {
                if (line.Result.StartsWith("Proxy is stopping"))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsListening(ushort port)
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    tcp.Connect("localhost", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
