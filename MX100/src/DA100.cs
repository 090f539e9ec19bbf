/*
 * Drives a DA100-family recorder through a local proxy process. Connect starts the proxy, opens a
 * net.tcp channel to it through the ProxyExecutor, and asks it to open the device at the
 * configured address. Every later device call is a lambda passed to executor.Execute. The proxy
 * process and its port are kept in fields, so Disconnect and a repeated Connect act on the same
 * instance. ReadData polls one value per channel from the list given by SetConfig or
 * UpdateChannelInfo; ReadChannelInfo builds a fresh list from a device scan but does not store it.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using MelviRix.Data.Core;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using MelviRix.Proxy;
using System.Diagnostics;

namespace MelviRix.Driver
{
    public class DA100 : IDeviceComm
    {
        private CommParam _commParam;
        /// <summary>
        /// Channels that ReadData polls. It stays null until SetConfig or UpdateChannelInfo assigns
        /// it, so calling ReadData before either would throw on Count.
        /// </summary>
        private List<ChannelInfo> _channels;

        //////////////////////
        // For proxy
        private string _address = "";
        /// <summary>
        /// Proxy process filled in by ProxyHelper.StartProxy through its ref parameter, and later
        /// passed to KillProxy or StopProxy.
        /// </summary>
        private Process proxy;
        /// <summary>
        /// Port the proxy listens on, also set by StartProxy. It is zero until the first start,
        /// which is why Connect checks it before killing an earlier proxy.
        /// </summary>
        private ushort portNo;

        /// <summary>
        /// Carries every device call to the proxy. Execute returns a flag for the call, and the
        /// device's results come back through variables the lambda captures.
        /// </summary>
        private ProxyExecutor executor = new ProxyExecutor();

        #region コンストラクタ

        public DA100()
        {
        }

        #endregion

        #region IDeviceComm メンバ

        public bool Connect(IComm comm, bool reconnect)
        {
            // Only the text before the first comma is used as the device address. Split on a
            // non-null string always returns at least one element, so indexing s[0] is valid.
            String[] s = comm.GetDisplayAddress().Split(',');
            if (s.Length != 0)
                this._address = s[0];

            // A proxy left running by an earlier Connect is killed before a new one starts, so
            // reconnecting does not leave two proxies running.
            if (portNo > 0 && proxy != null)
                if (ProxyHelper.IsProxyRunning(proxy))
                    ProxyHelper.KillProxy(portNo, proxy);

            bool result = ProxyHelper.StartProxy(ref portNo, ref proxy);
            if (result)
            {
                string uri = String.Format("net.tcp://localhost:{0}", portNo);
                result = executor.Open(uri);
                if (result)
                {
                    int errCode = 0;
                    // The lambda assigns result before the right operand of & is read, so this
                    // branch needs both the transport call and the device open to succeed.
                    if (executor.Execute(p => result = p.openDA100(_address, ref errCode)) & result)
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Success,
                            String.Format("Succeed to connect device in DA100.Connect(). Address:{0}", _address));
                    else
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            String.Format("Failed to open device in DA100.Connect(). Address:{0}", _address));
                    }
                    // Each failure undoes the earlier steps: the channel is closed here and the
                    // proxy is stopped below, so a failed Connect leaves nothing running.
                    if (!result)
                        executor.Close();
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        String.Format("Failed to connect proxy in DA100.Connect(). Address:{0}", _address));
                }
                if (!result)
                    ProxyHelper.StopProxy(portNo, proxy);
            }
            else
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, 
                    String.Format("Failed to start proxy in DA100.Connect(). Address:{0}", _address));

            return result;
        }

        public bool Disconnect(IComm comm)
        {
            // The device is closed through the executor before the executor itself is closed and
            // the proxy stopped. Call results are ignored, and true is returned regardless.
            executor.Execute(p => p.closeDA100());
            executor.Close();
            ProxyHelper.StopProxy(portNo, proxy);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Success,
                    String.Format("Succeed to disconnect device in DA100.Disconnect(). Address:{0}", _address));
            return true;
        }

        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
             // The interval argument is not kept; the interval comes from ReadBasicInfo instead.
             _commParam = param;
            _channels = channels;
            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // devTypes and portNos are parallel arrays with one port per device type, so both must
            // keep the same length when a type is added.
            devTypes = new string[]{
                "YOKOGAWA-DA100",
                "YOKOGAWA-DC100",
                "YOKOGAWA-DR130",
                "YOKOGAWA-DR230",
                "YOKOGAWA-DR240",
            };
            portNos = new ushort[]{ 34150, 34150, 34150, 34150, 34150 };
            configUrl = "http://{0}";
            id = 40041;
            return true;
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<Boolean> channelValids)
        {
            // Every entry is set to true without looking at offlineChannels. Only existing indexes
            // are written, so the list must already hold one entry per channel.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval,
            out bool fifoMode, out bool timeCalib)
        {
            // These defaults are returned even on failure: no serial number, a one-second interval
            // and both flags false.
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            double sec = 1.0;
            bool s = executor.Execute(p => sec = p.unitIntervalDA100());
            if (s && sec > 0)
            {
                // The proxy reports the interval in seconds, so 0.5 becomes 500 ms. The int cast
                // drops fractions of a millisecond.
                interval = new TimeSpan(0, 0, 0, 0, (int)(sec * 1000));
            }
            else
            {
                s = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to read interval in DA100.ReadBasicInfo()."));
            }


            return s;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            int ret = 0;
            // This local list shadows the _channels field, so the scan does not change what
            // ReadData polls until the caller passes the result back.
            List<ChannelInfo> _channels = new List<ChannelInfo>();
            // Scans 6 units, then 6 modules in each unit for which unitValidDA100 returns 1, then
            // channels 1 to 10 in each module with a nonzero code.
            for (int unitNo = 0; unitNo < 6; unitNo++)
            {
                int unitType = 0;
                if (executor.Execute(p => unitType = p.unitValidDA100(unitNo)) && unitType == 1)
                {
                    for (int moduleNo = 0; moduleNo < 6; moduleNo++)
                    {
                        int moduleType = 0;
                        if (executor.Execute(p => moduleType = p.moduleCodeDA100(unitNo, moduleNo))
                            && moduleType != 0)
                        {
                            for (int chNo = 1; chNo <= 10; chNo++)
                            {
                                int chStatus = 0;
                                // For example, unit 2, module 3, channel 7 gives 237.
                                int uniqueChNo = MakeUniqueChNo(unitNo, moduleNo, chNo);
                                executor.Execute(p => chStatus = p.channelStatusDA100(0, uniqueChNo));
                                if (chStatus > 0)
                                {
                                    ChannelInfo ch = new ChannelInfo();
                                    ch.type = 260;
                                    ch.no = uniqueChNo;
                                    string unit = "";
                                    if (executor.Execute(p => ret = p.toChannelUnitDA100(0, uniqueChNo, ref unit)) && ret > 0)
                                    {
                                        ch.unit = unit;
                                    }
                                    // Tag number and comment are both the channel number padded to
                                    // three digits, so 7 becomes "007".
                                    ch.tagNo = uniqueChNo.ToString("D3");
                                    ch.tagComment = uniqueChNo.ToString("D3");
                                    // The scan reads no range, so every channel gets 0 to 100 as
                                    // its range, its limits and its original limits.
                                    ch.rangeMin = 0;
                                    ch.rangeMax = 100;
                                    ch.min = ch.rangeMin;
                                    ch.max = ch.rangeMax;
                                    ch.origMin = ch.min;
                                    ch.origMax = ch.max;

                                    executor.Execute(p => ch.decimalPoint = p.channelPointDA100(0, uniqueChNo));

                                    _channels.Add(ch);
                                }
                            }
                        }                            
                    }
                }
                
            }
            channels = _channels;
            return true;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            int ret = 0;
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            // measInstChDA100 must succeed and return 0 before any channel value is fetched.
            // Otherwise the dictionary stays empty and ret is logged.
            bool s = executor.Execute(p => ret = p.measInstChDA100(0)) && ret == 0;
            if (s)
            {
                for (int i = 0; i < _channels.Count; i++)
                {
                    ChannelInfo ch = _channels[i];
                    double value = 0;
                    int status = 1;
                    // status starts at 1, the only code that keeps the value as read. A failed
                    // transport call forces status to 0, so the value becomes NaN.
                    s = executor.Execute(p => p.measGetDataDA100(0, ch.no, ref value, ref status));
                    if (!s)
                        status = 0;
                    if (status == 32767)
                    {
                        value = Double.MaxValue;
                    }
                    else if (status == 32769)
                    {
                        value = Double.MinValue;
                    }
                    else if (status != 1)
                    {
                        value = Double.NaN;
                    }
                    // Each channel maps to a one-element list. Dictionary.Add throws if two
                    // entries in _channels share a number.
                    dataDict.Add(ch.no, new List<double>() { value });
                }
                // Reset to true because s holds only the last channel's transport result; a
                // failure on any single channel shows up as NaN instead.
                s = true;
            }
            else
            {
                s = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Failed to read data in DA100.ReadData(). ret:{0}", ret));
            }
            return s;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Nothing is sent to the device; the call only prints to the console and returns 0.
            Console.WriteLine("WriteData");
            return 0;
        }

        static int MakeUniqueChNo(int unitNo, int moduleNo, int chNo)
        {
            // Unit, module and channel are weighted by 100, 10 and 1, so unit 1, module 5, channel
            // 10 gives 160.
            return unitNo * 100 + moduleNo * 10 + chNo;
        }
        #endregion
    }
}
