/*
 * Drives an MX100 unit through a local proxy process in the same way as the DA100 driver. Connect
 * starts the proxy, opens a net.tcp channel, opens the device and then starts measurement; every
 * device call is a lambda run by executor.Execute. Disconnect stops measurement before closing the
 * device, the channel and the proxy. ReadBasicInfo reads the serial number and then the FIFO
 * interval. ReadChannelInfo builds a list from the module and channel counts the device reports,
 * but ReadData polls only the list supplied by SetConfig or UpdateChannelInfo.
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
    public class MX100 : IDeviceComm
    {
        private CommParam _commParam;
        /// <summary>
        /// Channels that ReadData polls. It stays null until SetConfig or UpdateChannelInfo assigns
        /// it, so polling before either would throw.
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
        /// Proxy port, set by StartProxy. It is zero before the first start, so Connect kills an
        /// earlier proxy only once one has been started.
        /// </summary>
        private ushort portNo;

        /// <summary>
        /// Carries every device call to the proxy. Execute returns a flag for the call, and the
        /// device's results arrive through variables the lambda captures.
        /// </summary>
        private ProxyExecutor executor = new ProxyExecutor();

        #region コンストラクタ

        public MX100()
        {
        }

        #endregion

        #region IDeviceComm メンバ

        public bool Connect(IComm comm, bool reconnect)
        {
            // Only the text before the first comma becomes the device address. Split on a non-null
            // string always yields at least one element.
            String[] s = comm.GetDisplayAddress().Split(',');
            if (s.Length != 0)
                this._address = s[0];

            // Kills a proxy still running from an earlier Connect, so reconnecting starts from a
            // single fresh proxy.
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
                    // result is set inside the lambda before & reads it, so this branch needs both
                    // the transport call and the device open to succeed.
                    if (executor.Execute(p => result = p.openMX100(_address, ref errCode)) & result)
                    {
                        int ret = 0;
                        // result takes Execute's flag, while ret decides only which log entry is
                        // written.
                        result = executor.Execute(p => ret = p.measStartMX100());
                        if (ret == 0)
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Success,
                                String.Format("Succeed to connect device in MX100.Connect(). Address:{0}", _address));
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                                String.Format("Failed to start measurement in MX100.Connect(). Address:{0}, ret:{1}",
                                _address, ret));
                        }

                    }
                    else
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            String.Format("Failed to open device in MX100.Connect(). Address:{0}", _address));
                    }
                    // Failures unwind in reverse order: the channel is closed here and the proxy
                    // is stopped below.
                    if (!result)
                        executor.Close();
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        String.Format("Failed to connect proxy in MX100.Connect(). Address:{0}", _address));
                }
                if (!result)
                    ProxyHelper.StopProxy(portNo, proxy);

            }
            else
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Failed to start proxy in MX100.Connect(). Address:{0}", _address));

            return result;
        }

        public bool Disconnect(IComm comm)
        {
            // Measurement is stopped, then the device is closed, before the executor that carries
            // those calls is closed and the proxy stopped. Results are ignored, and true is always
            // returned.
            executor.Execute(p => p.measStopMX100());
            executor.Execute(p => p.closeMX100());
            executor.Close();
            ProxyHelper.StopProxy(portNo, proxy);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Success,
                    String.Format("Succeed to disconnect device in MX100.Disconnect(). Address:{0}", _address));
            return true;
        }

        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // The interval argument is not kept; ReadBasicInfo supplies the interval.
            _commParam = param;
            _channels = channels;
            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[]{            
                "YOKOGAWA-MX100",
            };
            // One port per entry in devTypes; the two arrays are parallel.
            portNos = new ushort[] { 34316 };
            configUrl = "http://{0}";
            id = 40040;
            return true;
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<Boolean> channelValids)
        {
            // Marks every channel valid without checking offlineChannels. The list must already
            // hold one entry per channel.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval,
            out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;
            int ret = 0;
            string s = "";
            // The serial number is read first. The interval is requested only when that read
            // succeeded, so a serial failure leaves the one-second default.
            bool success = executor.Execute(p => ret = p.toUnitSerialMX100(ref s));
            if (success && ret > 0)
            {
                serialNo = s;
            }
            else
            {
                success = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to read serialNo in MX100.ReadBasicInfo()."));
            }
            if (success)
            {
                int mSec = 0;
                // The proxy reports the interval in milliseconds, so 100 gives a 100 ms TimeSpan.
                // Zero or a negative value counts as failure.
                success = executor.Execute(p => ret = p.statusFIFOIntervalMX100(0));
                if (success && ret > 0)
                {
                    mSec = ret;
                    interval = new TimeSpan(0, 0, 0, 0, (int)(mSec));
                }
                else
                {
                    success = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to read interval in MX100.ReadBasicInfo()."));
                }
            }
            
            return success;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            int ret = 0;
            // This local list shadows the _channels field, so scanning leaves the polled channels
            // untouched.
            List<ChannelInfo> _channels = new List<ChannelInfo>();
            for (int moduleNo = 0; moduleNo < 6; moduleNo++)
            {
                int moduleType = 0;
                // Execute's flag is ignored here. moduleType and chNum keep their starting value
                // of 0 when not set, so such a module is skipped.
                executor.Execute(p => moduleType = p.moduleTypeMX100(moduleNo));
                if (moduleType != 0)
                {
                    int chNum = 0;
                    executor.Execute(p => chNum = p.moduleChNumMX100(moduleNo));
                    if (chNum > 0)
                    {
                        // The channel count comes from the device rather than a fixed limit.
                        for (int chNo = 1; chNo <= chNum; chNo++)
                        {
                            ChannelInfo ch = new ChannelInfo();
                            ch.type = 260;
                            // For example, module 2, channel 5 gives 25.
                            ch.no = MakeUniqueChNo(moduleNo, chNo);
                            int deciPos = 0;
                            double rangeMin = 0;
                            double rangeMax = 100;
                            double min = 0;
                            double max = 100;
                            string tagNo = "";
                            string tagComment = "";
                            string unit = "";
                            // The 0 to 100 defaults go in by ref. The outputs are copied into ch
                            // only when ret is positive.
                            executor.Execute(p =>
                                ret = p.GetChannelInfo(ch.no, ref deciPos, ref rangeMin, ref rangeMax, ref min, ref max,
                                    ref tagNo, ref tagComment, ref unit)
                            );
                            if (ret > 0)
                            {
                                ch.decimalPoint = deciPos;
                                ch.rangeMin = rangeMin;
                                ch.rangeMax = rangeMax;
                                ch.min = min;
                                ch.max = max;
                                ch.tagNo = tagNo;
                                ch.tagComment = tagComment;
                                ch.unit = unit;
                                ch.origMin = ch.min;
                                ch.origMax = ch.max;
                            }
                           
                            // The channel is added even when GetChannelInfo reports failure; it
                            // then has only its type and number set by this method.
                            _channels.Add(ch);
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
            // measInstChMX100 must succeed and return 0 before channel values are fetched; ret 9
            // and other codes are handled below.
            bool s = executor.Execute(p => ret = p.measInstChMX100());
            if (s && ret == 0)
            {
                for (int i = 0; i < _channels.Count; i++)
                {
                    ChannelInfo ch = _channels[i];
                    double value = 0;
                    int valid = 0;
                    int status = 1;
                    // Status overrides the valid flag: a value with valid != 1 but status 32767
                    // still becomes MaxValue. If the transport call fails, NaN is stored.
                    s = executor.Execute(p => p.measGetDataMX100(ch.no, ref value, ref valid, ref status));
                    if (s)
                    {
                        if (valid != 1)
                        {
                            value = Double.NaN;
                        }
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
                    }
                    else
                    {
                        value = Double.NaN;
                    }
                    // Each channel maps to a one-element list. Dictionary.Add throws if two
                    // channels share a number.
                    dataDict.Add(ch.no, new List<double>() { value });
                }
                // Reset to true because s held only the last channel's transport flag; failed
                // channels already hold NaN.
                s = true;
            }
            else if (s && ret == 9)
            {
                // ret 9 is logged as an error, yet true is returned with an empty dictionary, so
                // the poll counts as successful with no values.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                String.Format("Data does not exist in the specified range in MX100.ReadData(). ret:{0}", ret));
                s = true;
            }
            else
            {
                s = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Failed to read data in MX100.ReadData(). ret:{0}", ret));
            }
            return s;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Nothing is sent to the device; the call only prints to the console and returns 0.
            Console.WriteLine("WriteData");
            return 0;
        }

        static int MakeUniqueChNo(int moduleNo, int chNo)
        {
            // Module and channel are weighted by 10 and 1, so module 3, channel 4 gives 34.
            return moduleNo * 10 + chNo;
        }
        #endregion
    }
}
