/*
 * Implements IDeviceComm by forwarding every call to a driver running in a separate proxy process,
 * with one proxy per pipe address derived from the comm. Connect and SetConfig create the
 * DriverProxyExecutor on demand; the other calls do nothing and return their defaults when no
 * executor exists. SetConfig caches its arguments. After a failed Connect or any Disconnect, the
 * executor is disposed and the cache is sent to the new proxy on the next Connect. Subclasses
 * supply GetDriverInfo and the id used in the pipe address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using MelviRix.Data.Core;
using MelviRix.Driver.LibDriverProxyContract;




namespace MelviRix.Driver.LibDriverProxyClient
{
    public abstract class ProxyDeviceBase : IDeviceComm
    {
        /// <summary>
        /// The DLL name is resolved next to this assembly, and the class name is passed to the
        /// proxy as its driver name. No proxy is started until Connect or SetConfig.
        /// </summary>
        public ProxyDeviceBase(string driverImplDllName, string driverImplClassName,
            bool reuseExistProxy = false)
        {
            _driverImplDllName = driverImplDllName;
            _driverImplClassName = driverImplClassName;
            _reuseExistProxy = reuseExistProxy;
        }

        #region IDeviceComm Members

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            if (_proxyExecutor != null)
            {
                // The second argument is killProxyIfFailed: if the retry also fails, the proxy
                // process is killed.
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            client.CheckChannelConfig(offlineChannels, channelValids);
                        },
                        true
                    );
            }
        }

        public bool Connect(IComm comm, bool reconnect)
        {
            bool ret = false;

            CheckAndPrepareProxyExecutor(comm);

            // This flag is set after a failed Connect or a Disconnect, both of which dispose the
            // executor, so a freshly started proxy receives the last SetConfig arguments before
            // Connect. It starts false, so the first Connect sends nothing.
            if (_needSetConfigWhenConnect)
            {
                if (_proxyExecutor != null)
                {
                    _proxyExecutor.Execute(
                            (client) =>
                            {
                                client.SetConfig(new FakeComm(comm), _cacheCommParam, _cacheInterval, _cacheChannels);
                            },
                            false
                        );
                }

                // Cleared whatever the outcome, since the result of this Execute is not checked.
                _needSetConfigWhenConnect = false;
            }

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.Connect(new FakeComm(comm), reconnect);
                        },
                        true
                    );
            }

            // A false result from the service and a failed Execute both leave ret false. The proxy
            // is then shut down, and the cached config will be sent again on the next attempt.
            if (!ret)
            {
                if (_proxyExecutor != null)
                {
                    _proxyExecutor.Dispose();
                    _proxyExecutor = null;
                }

                _needSetConfigWhenConnect = true;
            }

            return ret;
        }

        public bool Disconnect(IComm comm)
        {
            bool ret = false;
            
            if (_proxyExecutor != null)
            {
                // No retry and no kill: a disconnect gets one attempt with a 60-second timeout,
                // and the executor is disposed right after, whatever the outcome.
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.Disconnect(new FakeComm(comm), 60);
                        },
                        false,
                        false
                    );
            }

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Dispose();
                _proxyExecutor = null;
            }

            _needSetConfigWhenConnect = true;
            
            return ret;
        }

        public abstract bool GetDriverInfo(out string[] devTypes, 
            out ushort[] portNos, out string configUrl, out int id);

        public bool ReadBasicInfo(IComm comm, out string serialNo, 
            out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // A lambda cannot capture out parameters, so the values travel through these locals
            // and are copied out afterwards. With no executor, or a failed call, they keep these
            // defaults.
            TimeSpan t_interval;
            bool ret = false;
            string t_serialNo = null;
            t_interval = new TimeSpan();
            bool t_fifoMode = false;
            bool t_timeCalib = false;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.ReadBasicInfo(new FakeComm(comm), out t_serialNo,
                                out t_interval, out t_fifoMode, out t_timeCalib);
                        },
                        true
                    );
            }

            serialNo = t_serialNo;
            interval = t_interval;
            fifoMode = t_fifoMode;
            timeCalib = t_timeCalib;

            return ret;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool ret = false;
            // channels stays null when there is no executor or the call throws.
            List<ChannelInfo> t_channels = null;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.ReadChannelInfo(new FakeComm(comm), out t_channels);
                        },
                        true
                    );
            }

            channels = t_channels;

            return ret;
        }

        public bool ReadData(IComm comm, out DateTime dataTime,
            out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            // Uses the same local-copy pattern as ReadBasicInfo. Without a proxy, dataTime is
            // DateTime's default value and dataDict is null.
            DateTime t_dataTime;
            bool ret = false;
            t_dataTime = new DateTime();
            Dictionary<int, List<double>> t_dataDict = null;
            bool t_configChanged = false;
            bool t_sessionChanged = false;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.ReadData(new FakeComm(comm), out t_dataTime,
                                out t_dataDict, out t_configChanged, out t_sessionChanged);
                        },
                        true
                    );
            }

            dataTime = t_dataTime;
            dataDict = t_dataDict;
            configChanged = t_configChanged;
            sessionChanged = t_sessionChanged;

            return ret;
        }

        public bool SetConfig(IComm comm, CommParam param,
            TimeSpan interval, List<ChannelInfo> channels)
        {
            // This can replace the executor when the comm maps to a different pipe address, so the
            // config goes to the proxy for this comm.
            CheckAndPrepareProxyExecutor(comm);
            bool ret = false;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.SetConfig(new FakeComm(comm), param, interval, channels);
                        },
                        true
                    );
            }

            // Cached even when the call failed or there was no executor, so a later Connect can
            // send it again.
            _cacheCommParam = param;
            _cacheInterval = interval;
            _cacheChannels = channels;

            return ret;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            client.UpdateChannelInfo(channels);
                        },
                        true
                    );
            }
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Zero is returned when there is no proxy or the call throws.
            int ret = 0;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(
                        (client) =>
                        {
                            ret = client.WriteData(new FakeComm(comm), dataDict);
                        },
                        true
                    );
            }

            return ret;
        }

        #endregion

        /// <summary>
        /// The returned id becomes the end of the pipe name, so comms that must share a proxy have
        /// to map to the same id.
        /// </summary>
        protected abstract string MakeCommIdForPipeAddr(IComm comm);

        private string GetProxyExePath()
        {
            // Expects the proxy at DriverProxy\DriverProxy.exe under the directory that holds this
            // assembly.
            return Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "DriverProxy", "DriverProxy.exe"
                );
        }

        private string GetDriverDllPath()
        {
            return Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                _driverImplDllName
                );
        }

        private void CheckAndPrepareProxyExecutor(IComm comm)
        {
            // For an id of "A1" the address ends in DAQTestDriverProxy_A1. A comm that yields a
            // different id gets a new executor, and so a new proxy.
            string idForPipe = MakeCommIdForPipeAddr(comm);
            string pipeAddr = string.Format("net.pipe://localhost/DAQTestDriverProxy_{0}", idForPipe);

            // An executor for the current address is kept. Constructing a new one connects to or
            // starts the proxy at once. CreateInstance then passes the comm to it, with one retry
            // and no kill on failure.
            if (_proxyExecutor == null || _pipeAddr != pipeAddr)
            {
                string proxyExePath = GetProxyExePath();
                string driverDllPath = GetDriverDllPath();
                _proxyExecutor = new DriverProxyExecutor(proxyExePath, driverDllPath,
                    _driverImplClassName, pipeAddr, _reuseExistProxy);
                _pipeAddr = pipeAddr;

                _proxyExecutor.Execute(
                        (client) =>
                        {
                            client.CreateInstance(new FakeComm(comm));
                        }
                    );
            }
        }

        private DriverProxyExecutor _proxyExecutor;
        private string _pipeAddr;
        private readonly string _driverImplClassName;
        private readonly string _driverImplDllName;
        private readonly bool _reuseExistProxy;

        /// <summary>
        /// The last arguments given to SetConfig, kept so they can be sent again after the proxy is
        /// recreated.
        /// </summary>
        private CommParam _cacheCommParam;
        private TimeSpan _cacheInterval;
        private List<ChannelInfo> _cacheChannels;
        private bool _needSetConfigWhenConnect;
    }
}
