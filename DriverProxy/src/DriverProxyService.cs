/*
 * Hosts one driver inside this process and exposes it over WCF. Most contract methods forward to
 * the IDeviceComm object held in _deviceComm. Program sets the static DriverDllPath and DriverName
 * before opening the host, and CreateInstance reads them to load the driver class by reflection,
 * so a client must call CreateInstance before any forwarding method. ShutdownProxy only signals
 * the shared ShutdownEvent, which Main waits on before closing the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Driver.LibDriverProxyContract;
using MelviRix.Log;

namespace MelviRix.Driver.DriverProxy
{
    /// <summary>
    /// Single instance mode means the one _deviceComm is shared by every client call. Multiple
    /// concurrency lets those calls run at the same time on WCF threads instead of being marshalled
    /// to a synchronization context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class DriverProxyService : IDriverProxyService
    {
        /// <summary>
        /// Set by Main before the host opens, and read by CreateInstance each time it loads the
        /// driver.
        /// </summary>
        public static string DriverDllPath;
        /// <summary>
        /// Simple type name, without a namespace, of the driver class to instantiate;
        /// CreateDeviceComm compares it with Type.Name.
        /// </summary>
        public static string DriverName;
        /// <summary>
        /// Set by ShutdownProxy or by the memory monitor in Program; Main blocks on it and closes
        /// the host once it is set.
        /// </summary>
        public static ManualResetEventSlim ShutdownEvent;

        /// <summary>
        /// Null until CreateInstance runs, and null again if the driver could not be loaded; a
        /// forwarding method called while it is null throws NullReferenceException.
        /// </summary>
        private IDeviceComm _deviceComm;

        static DriverProxyService()
        {
            ShutdownEvent = new ManualResetEventSlim(false);
        }

        public DriverProxyService()
        {
        }

        /// <summary>
        /// Replaces any loaded driver. The old one is first disconnected using the passed comm, and
        /// a failure there is only logged, so the reload still goes ahead.
        /// </summary>
        public void CreateInstance(FakeComm comm)
        {
            if (_deviceComm != null)
            {
                try
                {
                    _deviceComm.Disconnect(comm);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }

                _deviceComm = null;
            }

            _deviceComm = CreateDeviceComm(DriverDllPath, DriverName);
        }

        public int GetProxyPid()
        {
            return System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        public void ShutdownProxy()
        {
            System.Diagnostics.Trace.WriteLine("Got shutdown message.");
            // Only signals; Main does the actual closing of the host after its Wait returns.
            ShutdownEvent.Set();
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            _deviceComm.CheckChannelConfig(offlineChannels, channelValids);
        }

        /// <summary>
        /// Unlike the other forwarding methods, exceptions from the driver are logged, flushed and
        /// reported as false, so the client gets false rather than an exception.
        /// </summary>
        public bool Connect(FakeComm comm, bool reconnect)
        {
            bool ret = false;
            try
            {
                ret = _deviceComm.Connect(comm, reconnect);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                LogWriter.Instance.Flush();
            }

            return ret;
        }

        public bool Disconnect(FakeComm comm)
        {
            // Exceptions thrown by the driver are not caught here and pass to the WCF layer, as in
            // the remaining forwarding methods.
            return _deviceComm.Disconnect(comm);
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            return _deviceComm.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);
        }

        public bool ReadBasicInfo(FakeComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            return _deviceComm.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
        }

        public bool ReadChannelInfo(FakeComm comm, out List<ChannelInfo> channels)
        {
            return _deviceComm.ReadChannelInfo(comm, out channels);
        }

        public bool ReadData(FakeComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            return _deviceComm.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);
        }

        public bool SetConfig(FakeComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            return _deviceComm.SetConfig(comm, param, interval, channels);
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _deviceComm.UpdateChannelInfo(channels);
        }

        public int WriteData(FakeComm comm, Dictionary<int, double> dataDict)
        {
            return _deviceComm.WriteData(comm, dataDict);
        }

        /// <summary>
        /// Returns null when the file is missing, the assembly fails to load, no type both
        /// implements an interface named IDeviceComm and has the simple name driverClassName, or
        /// construction fails. The loop does not stop at a match, so if several types match, the
        /// last one created is kept.
        /// </summary>
        private IDeviceComm CreateDeviceComm(string driverDllPath, string driverClassName)
        {
            IDeviceComm deviceComm = null;
            if (File.Exists(DriverDllPath))
            {
                try
                {
                    Assembly asmb = Assembly.LoadFrom(driverDllPath);

                    if (null != asmb)
                    {
                        Type[] types = asmb.GetTypes();
                        for (int i = 0; i < types.Length; i++)
                        {
                            // GetInterface matches by interface name, so an IDeviceComm from
                            // another namespace would also pass here, and the as-cast would then
                            // give null.
                            if (null != types[i].GetInterface("IDeviceComm") && types[i].Name == driverClassName)
                            {
                                try
                                {
                                    // Activator.CreateInstance(Type) needs a public parameterless
                                    // constructor; otherwise it throws, and the error is logged
                                    // while the scan continues.
                                    deviceComm = Activator.CreateInstance(types[i]) as IDeviceComm;
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.Instance.WriteToLog(ex);
                                }
                            }
                        }
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // GetTypes throws ReflectionTypeLoadException when some types cannot be
                    // loaded, and the real causes are in LoaderExceptions, so each one is logged.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, driverDllPath + " load failed.");
                    LogWriter.Instance.WriteToLog(ex);
                    if (ex.LoaderExceptions != null)
                    {
                        foreach (Exception loaderException in ex.LoaderExceptions)
                        {
                            LogWriter.Instance.WriteToLog(loaderException);
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(ex.InnerException);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }

            return deviceComm;
        }
    }
}
