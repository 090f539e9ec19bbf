/*
 * Owns one out-of-process driver proxy reached over a named pipe and runs client calls against it.
 * The constructor can first stop a proxy already listening on the pipe. It then connects, starting
 * the proxy executable and polling the pipe when nothing answers. Execute hands the live
 * DriverProxyClient to a caller's action; on any exception it drops the client, reconnects and
 * retries once, and can kill the process after the second failure. Dispose asks the proxy to shut
 * down, waits briefly and kills it if it is still running. _proxyClient and _proxyProcess are the
 * shared state: null means no open channel, or no process started by this instance.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;




namespace MelviRix.Driver.LibDriverProxyClient
{
    public class DriverProxyExecutor : IDisposable
    {
        public DriverProxyExecutor(string proxyExePath,
            string driverDllPath, string driverName, string namedPipeAddr,
            bool reuseExistProxy)
        {
            _proxyExePath = proxyExePath;
            _driverDllPath = driverDllPath;
            _driverName = driverName;
            _namedPipeAddr = namedPipeAddr;
            _reuseExistProxy = reuseExistProxy;

            // Without reuse, any proxy already on this pipe is stopped first, so the connect that
            // follows finds nothing and starts a fresh process.
            if (!reuseExistProxy)
            {
                ShutdownProxyProcessIfExist();
            }

            ConnectToProxyProcess();
        }

        /// <summary>
        /// The finalizer passes false, so it releases nothing; the proxy is shut down only through
        /// Dispose().
        /// </summary>
        ~DriverProxyExecutor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // With a client, a graceful stop is tried: ShutdownProxy, close the channel,
                    // then wait up to 3000 ms for the process to exit before killing it. Any
                    // exception in this sequence also ends in KillProcess, which does nothing when
                    // this instance never started a process.
                    if (_proxyClient != null)
                    {
                        try
                        {
                            Trace.WriteLine("Proxy about to be shutdown.");
                            _proxyClient.ShutdownProxy();
                            _proxyClient.Close();

                            if (_proxyProcess.WaitForExit(3000))
                            {
                                Trace.WriteLine("Proxy exited.");
                            }
                            else
                            {
                                KillProcess();
                            }
                        }
                        catch (Exception)
                        {
                            KillProcess();
                        }
                    }
                    else if (_proxyProcess != null)
                    {
                        // There is no channel but there is a started process, so there is nothing
                        // to ask and the process is killed outright.
                        Trace.WriteLine("Proxy going to be killed.");
                        KillProcess();
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Shorthand that allows one retry. The second argument here is killProxyIfFailed, not
        /// canRetry.
        /// </summary>
        public bool Execute(Action<DriverProxyClient> action,
            bool killProxyIfFailed = false)
        {
            return Execute(action, true, killProxyIfFailed);
        }

        /// <summary>
        /// Returns true only when the action ran without throwing; the service's own results reach
        /// the caller through variables the action captures. If no client can be connected, the
        /// action is not run and false is returned.
        /// </summary>
        public bool Execute(Action<DriverProxyClient> action,
            bool canRetry, bool killProxyIfFailed)
        {
            bool ret = false;

            if (_proxyClient == null)
            {
                ConnectToProxyProcess();
            }

            if (_proxyClient != null)
            {
                try
                {
                    action(_proxyClient);
                    ret = true;
                }
                catch (CommunicationException e)
                {
                    // The faulted client cannot be reused, so it is aborted and cleared. The retry
                    // call then starts with ConnectToProxyProcess and may start a new proxy
                    // process. The retry passes canRetry false, so at most two attempts run per
                    // call.
                    _proxyClient.Abort();
                    _proxyClient = null;

                    if (canRetry)
                    {
                        ret = Execute(action, false, killProxyIfFailed);
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            "Communication failed." + e.Message + e.StackTrace);

                        // The process is killed only after the last attempt fails, and only when
                        // the caller asked for it.
                        if (killProxyIfFailed)
                        {
                            KillProcess();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other exception is handled the same way as a communication failure; only
                    // the log text differs.
                    _proxyClient.Abort();
                    _proxyClient = null;

                    if (canRetry)
                    {
                        ret = Execute(action, false, killProxyIfFailed);
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            "Exception: " + e.Message + e.StackTrace);

                        if (killProxyIfFailed)
                        {
                            KillProcess();
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// First tries a proxy that is already listening. Only if that fails does it start the
        /// executable and poll until the pipe answers.
        /// </summary>
        private void ConnectToProxyProcess()
        {
            try
            {
                _proxyClient = new DriverProxyClient(_namedPipeAddr);
                _proxyClient.Open();
            }
            catch (EndpointNotFoundException)
            {
                // Finding no listener on the pipe is the expected case before the proxy has been
                // started, so it is not logged.
                _proxyClient.Abort();
                _proxyClient = null;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    "Can't connect to service with named pipe address: " + _namedPipeAddr +
                    e.Message + e.StackTrace);
                _proxyClient = null;
            }
            

            try
            {
                if (_proxyClient == null)
                {
                    // The DLL path is quoted so it may contain spaces; the driver name and pipe
                    // name are passed unquoted.
                    string args = string.Format("/dllPath=\"{0}\" /driverName={1} /pipeName={2}",
                        _driverDllPath, _driverName, _namedPipeAddr);

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        string.Format("Going to start proxy process with named pipe address: {0}, arguments: {1}.",
                        _namedPipeAddr, args));

                    ProcessStartInfo processStartInfo = new ProcessStartInfo(_proxyExePath, args);
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processStartInfo.UseShellExecute = true;

                    // Any process this instance started earlier is killed before a new one takes
                    // the same pipe.
                    KillProcess();
                    _proxyProcess = Process.Start(processStartInfo);

                    // 20 attempts with a 100 ms pause after each failure: roughly two seconds of
                    // sleeping, plus the time each Open takes, before giving up.
                    int trials = 20;
                    bool connected = false;

                    while (!connected && trials-- > 0)
                    {
                        try
                        {
                            _proxyClient = new DriverProxyClient(_namedPipeAddr);
                            _proxyClient.Open();

                            connected = true;
                            break;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                _proxyClient.Abort();
                            }
                            catch (Exception)
                            {
                                // Under Mono a client whose Open failed builds its channel again
                                // on Abort, which fails as Open did.
                            }
                            _proxyClient = null;
                        }

                        System.Threading.Thread.Sleep(100);
                    }

                    // On timeout the started process is killed and both fields are cleared, so
                    // Execute sees no client and returns false.
                    if (!connected)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                            "Wait for proxy process timeout.");
                        KillProcess();

                        _proxyProcess = null;

                        _proxyClient = null;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to start the process leaves the same cleared state as a timeout.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                    "Start proxy process failed." + e.Message + e.StackTrace);
                KillProcess();

                _proxyProcess = null;
                _proxyClient = null;
            }
        }

        /// <summary>
        /// Kills only a process this instance started; a proxy found already running on the pipe is
        /// never stored in _proxyProcess. The pid is read before Kill and Close because Id can no
        /// longer be read after Close.
        /// </summary>
        private void KillProcess()
        {
            if (_proxyProcess != null)
            {
                try
                {
                    int pid = _proxyProcess.Id;

                    _proxyProcess.Kill();
                    _proxyProcess.Close();
                    _proxyProcess = null;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        string.Format("Kill proxy process succeed, pid: {0}.", pid));
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                        "Kill proxy process failed." + e.Message + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Asks the existing proxy for its pid with a 30-second timeout. The Process is looked up
        /// before ShutdownProxy, so its exit can still be waited on after the channel closes. Every
        /// failure, including no proxy listening, is swallowed and the constructor carries on.
        /// </summary>
        private void ShutdownProxyProcessIfExist()
        {
            try
            {
                DriverProxyClient client = new DriverProxyClient(_namedPipeAddr);
                client.Open();

                int pid = client.GetProxyPid(30);
                Process process = Process.GetProcessById(pid);

                client.ShutdownProxy();
                client.Close();

                if (process.WaitForExit(3000))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        string.Format("Shutdown exist proxy process {0}, named pipe address: {1}",
                        pid, _namedPipeAddr));
                }
                else
                {
                    process.Kill();
                    // Kill only starts the end of the process: wait for it, so the old process is
                    // gone before a new one is started on its pipe.
                    process.WaitForExit();
                    process.Close();

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Proxy process {0}, named pipe address: {1}, has been killed.",
                        pid, _namedPipeAddr));
                }
            }
            catch (EndpointNotFoundException)
            {
                
            }
            catch (Exception)
            {
                
            }
        }

        private readonly string _proxyExePath;
        private readonly string _driverDllPath;
        private readonly string _driverName;
        private readonly string _namedPipeAddr;
        private readonly bool _reuseExistProxy;

        /// <summary>
        /// Set only by Process.Start in ConnectToProxyProcess. It stays null when the channel
        /// reached a proxy that was already running.
        /// </summary>
        private Process _proxyProcess;
        /// <summary>
        /// Null whenever there is no open channel; Execute reconnects when it finds null.
        /// </summary>
        private DriverProxyClient _proxyClient;

        private bool _disposed;
    }
}
