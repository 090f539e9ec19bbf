/*
 * Runs one networked digitizer through its COM interface as an IDeviceComm device. Connect builds
 * a VISA-style TCPIP resource string from the host part of the display address. It then
 * initializes the instrument, aborts any measurement that is running, and starts continuous
 * acquisition. ReadData pulls blocks of records and maps instrument timestamps onto local time,
 * anchored at the first block. ParseData splits the flat sample array into per-channel lists and
 * masks samples that are invalid or over range. Every COM call goes through TryExecute, which logs
 * the failure and closes the session, so ReadData tries a re-initialize after a failed read.
 */
using Ivi.Driver.Interop;
using MelviRix.Data.Core;
using MelviRix.Driver.LibDriverProxyClient;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VTI.VTEXDigitizer.Interop;

namespace MelviRix.Driver
{
    public class EX1401 : IDeviceComm
    {
        /// <summary>
        /// Created anew by each Connect and set to null by Disconnect; ReadData and TryExecute
        /// dereference it, so Connect must run first.
        /// </summary>
        private VTEXDigitizer digitizer;
        private CommParam _commParam;
        /// <summary>
        /// Set by SetConfig or UpdateChannelInfo. ParseData looks up each returned channel number
        /// here, so it must be set before ReadData returns records.
        /// </summary>
        private List<ChannelInfo> _channels;
        /// <summary>
        /// DateTime.MinValue means no block has been timed since the last Connect. The next
        /// successful block anchors local time here.
        /// </summary>
        private DateTime originTime = DateTime.MinValue;
        /// <summary>
        /// The instrument time (whole seconds plus fraction) that matches originTime.
        /// </summary>
        private double originSec;
        /// <summary>
        /// Holds the default until Connect reads the instrument's rate. ReadBasicInfo derives the
        /// sample interval from it.
        /// </summary>
        private int sampleRate = 10000;
        /// <summary>
        /// Host kept by Connect so that ReadData can rebuild the resource string when it
        /// reconnects.
        /// </summary>
        private string address = "";
        /// <summary>
        /// Counts consecutive failed reads. A successful read or any Connect resets it.
        /// </summary>
        private int readErrorNum = 0;

        #region Implementation of IDeviceInterface
        public bool Connect(IComm comm, bool reconnect)
        {
            digitizer = new VTEXDigitizer();

            // Only the text before the first comma is used as the host; the rest of the display
            // address is ignored.
            address = comm.GetDisplayAddress().Split(',').First();
            string resource_string = string.Format(@"TCPIP::{0}::INSTR", address);
            bool success = TryExecute(() =>
            {
                // Both IdQuery and Reset are true here, while the reconnect in ReadData passes
                // Reset false.
                digitizer.Initialize(resource_string, true, true, "");

                digitizer.Configuration.LoadSavedConfiguration();
                // A measurement left running is aborted before the rate is read and Initiate is
                // called again.
                if (digitizer.Measurement.State != VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle)
                {
                    digitizer.Measurement.Abort();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Abort EX1401 measurement.");
                }

                // The instrument reports the rate as a double, which is truncated to int here.
                sampleRate = (int)digitizer.Measurement.Sampling.SampleRate;
                digitizer.Measurement.NumRecordsPerTrigger = 0;

                // Clearing the origin makes the next successful ReadData re-anchor time and report
                // sessionChanged.
                originTime = DateTime.MinValue;
                originSec = 0;

                digitizer.Measurement.Initiate();
            });

            if (success)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Connect EX1401[{0}] OK.", resource_string));
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connect EX1401[{0}] failed!", resource_string));
            }

            // Reset whether or not the connection succeeded.
            readErrorNum = 0;
            return success;
        }

        public bool Disconnect(IComm comm)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // This local shadows the address field and is used only for logging.
            string address = comm.GetDisplayAddress().Split(',').First();
            string resource_string = string.Format(@"TCPIP::{0}::INSTR", address);
            bool success = TryExecute(() =>
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Start disconnect EX1401[{0}].", resource_string));
                // If Abort throws, Close inside the action is skipped, but TryExecute still closes
                // the session when it reports Initialized.
                digitizer.Measurement.Abort();
                digitizer.Close();
            });
            // Cleared even when closing failed, so Connect must run again before any call that
            // touches the digitizer.
            digitizer = null;
            // Elapsed time is read before the stopwatch is stopped, so it covers the abort, the
            // close and the first log write.
            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Disconnect EX1401[{0}], time cost: {1} ms.", resource_string, sw.ElapsedMilliseconds));
            sw.Stop();
            return success;
        }

        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;
            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "AMETEK-EX1401" };
            portNos = new ushort[] { 80 };

            // A format string with one placeholder, left for the caller to fill.
            configUrl = "http://{0}";
            // This class reports id 0; EX1401Proxy reports a nonzero id for the same device type.
            id = 0;
            return true;
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every entry is marked valid and offlineChannels is not examined. The caller must
            // supply a list that already has its final size.
            for (int i = 0; i < channelValids.Count; ++i)
            {
                channelValids[i] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {

            serialNo = "";

            // TimeSpan ticks are 100 ns, so 10,000,000 divided by the rate gives ticks per sample,
            // despite the variable's name. For example, 10000 Hz gives 1000 ticks, which is 0.1
            // ms. A rate of 0 throws DivideByZeroException.
            int intervalMs = 10000000 / sampleRate;
            interval = new TimeSpan(intervalMs);
            fifoMode = true;
            timeCalib = true;
            return true;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // Always reports sixteen fixed channels, numbered 1 to 16 and tagged CH01 to CH16,
            // without querying the instrument.
            for (int i = 1; i <= 16; ++i)
            {
                var channel = new ChannelInfo()
                {
                    no = i,
                    tagNo = string.Format("CH{0:D2}", i),
                    tagComment = string.Format("CH{0:D2}", i),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "℃",
                    type = 260
                };
                channels.Add(channel);
            }
            return true;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            configChanged = false;
            sessionChanged = false;
            DateTime readTime = DateTime.MinValue;
            Dictionary<int, List<double>> dataMap = null;
            bool isOriginChanged = false;
            bool success = TryExecute(() =>
            {
                int numRecords = 0;
                string channels = "";
                double[] data = new double[0];
                double[] timestampSeconds = new double[0];
                double[] timestampFractional = new double[0];
                string additionalData = "";

                // Waits up to 3000 ms for up to 3 records. The record count, channel names,
                // samples, timestamps and flag text all come back through the ref arguments.
                digitizer.Measurement.Read(3000, 3, ref numRecords, ref channels, ref data, ref timestampSeconds, ref timestampFractional, ref additionalData);
                // When no records arrive, the read still succeeds, with a null dictionary and
                // DateTime.MinValue as the time.
                if (numRecords > 0 && timestampSeconds.Length > 0)
                {
                    // The block is stamped with the timestamp of its last record.
                    int timestampIndex = timestampSeconds.Length - 1;
                    // The first block pairs local now with its instrument time, and later blocks
                    // are offset from that pair. For example, with an origin at 100.25 s and a
                    // later last timestamp of 101.75 s, readTime is originTime plus 1.5 s.
                    if (originTime == DateTime.MinValue)
                    {
                        originTime = DateTime.Now;
                        originSec = timestampSeconds[timestampIndex] + timestampFractional[timestampIndex];
                        readTime = originTime;
                        isOriginChanged = true;
                    }
                    else
                    {
                        readTime = originTime.AddSeconds(timestampSeconds[timestampIndex] + timestampFractional[timestampIndex] - originSec);
                    }

                    dataMap = ParseData(numRecords, channels, ref data, ref timestampSeconds, ref timestampFractional, additionalData);
                }
            });

            if (success)
            {
                dataTime = readTime;
                dataDict = dataMap;
                readErrorNum = 0;
                // sessionChanged is true only for the block that set the time origin.
                sessionChanged = isOriginChanged;
            }
            else
            {
                // On failure the caller gets the current time and an empty dictionary, never null.
                dataTime = DateTime.Now;
                dataDict = new Dictionary<int, List<double>>();

                ++readErrorNum;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ReadData failed, readErrorNum:{0}", readErrorNum));
                // The fourth consecutive failure makes ReadData return false and restarts the
                // count. Earlier failures try a re-initialize instead, and its result becomes the
                // return value, so a failed read followed by a good reconnect returns true with no
                // data.
                if (readErrorNum > 3)
                {
                    success = false;
                    readErrorNum = 0;
                }
                else
                {
                    string resource_string = string.Format(@"TCPIP::{0}::INSTR", address);
                    success = TryExecute(() =>
                    {
                        // Initializes without reset; it neither calls Initiate again nor clears
                        // the time origin.
                        digitizer.Initialize(resource_string, true, false, "");
                    });
                    if (success)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Reconnect EX1401[{0}] OK.", resource_string));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Reconnect EX1401[{0}] failed!", resource_string));
                    }
                }
            }

            return success;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            return 0;
        }
        #endregion

        #region Private
        /// <summary>
        /// Runs a COM action and turns a COMException into false. Exceptions of any other type are
        /// not caught here.
        /// </summary>
        private bool TryExecute(Action action)
        {
            bool success = false;
            try
            {
                action();
                success = true;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // For these two codes, the instrument's own error is fetched when the session is
                // up; otherwise the exception text is logged.
                if (e.ErrorCode == -2147192831 || e.ErrorCode == -2147205103)
                {
                    if (digitizer.Initialized)
                    {
                        string message = "";
                        int errCode = 0;
                        digitizer.Utility.ErrorQuery(ref errCode, ref message);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Error Code {0}", errCode));
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, message);
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, e.Message);
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, e.Message);
                }

                // Any COM failure closes an initialized session, so the next successful call must
                // be an Initialize.
                if (digitizer.Initialized)
                {
                    digitizer.Close();
                }
            }
            return success;
        }

        private Dictionary<int, List<double>> ParseData(int NumRecords, string Channels, ref double[] Data, ref double[] TimestampSeconds, ref double[] TimestampFractional, string AdditionalData)
        {
            // get channel no.
            string[] channelArray = Channels.Split(new char[] { ',' });
            // The channel list repeats once per record, so its length divided by the record count
            // gives channels per record. For example, 6 names over 3 records gives 2 channels,
            // taken from the first 2 names.
            int numDevices = channelArray.Length / NumRecords;
            int[] chNoArray = new int[numDevices];
            for (int i = 0; i < numDevices; ++i)
            {
                string channelStr = channelArray[i];

                // The number starts three characters after '!': an entry ending in "!CH05" gives
                // 5. Without '!', IndexOf returns -1, so the first two characters are skipped.
                int index1 = channelStr.IndexOf('!') + 3;
                string str = channelStr.Substring(index1, channelStr.Length - index1);
                chNoArray[i] = Int32.Parse(str);
            }

            // get ValidData, Over-Range
            bool[] ValidData = new bool[NumRecords * numDevices];
            // Finds each "Valid Data" label, skips the label and two more characters, and reads
            // the text up to the next comma. Flags are stored in order, up to one per record and
            // channel; any flag not found stays false.
            int countNum = 0;
            int second = 0;
            int index = 0;
            string signalStr = "Valid Data";
            do
            {
                second = AdditionalData.IndexOf(signalStr, second + 1);
                if (second > 0)
                {
                    second += (signalStr.Length + 2);
                    index = AdditionalData.IndexOf(",", second);
                    if (index > 0)
                    {
                        string subStr = AdditionalData.Substring(second, index - second).Trim().ToLower();
                        ValidData[countNum++] = (subStr == "true" ? true : false);
                    }
                }
            } while (second > 0 && index > 0 && countNum < NumRecords * numDevices);

            // The same scan for "Over-Range", except that the value ends at the next '}'.
            bool[] OverRange = new bool[NumRecords * numDevices];
            countNum = 0;
            second = 0;
            index = 0;
            signalStr = "Over-Range";
            do
            {
                second = AdditionalData.IndexOf(signalStr, second + 1);
                if (second > 0)
                {
                    second += (signalStr.Length + 2);
                    index = AdditionalData.IndexOf("}", second);
                    if (index > 0)
                    {
                        string subStr = AdditionalData.Substring(second, index - second).Trim().ToLower();
                        OverRange[countNum++] = (subStr == "true" ? true : false);
                    }
                }
            } while (second > 0 && index > 0 && countNum < NumRecords * numDevices);

            // get data
            Dictionary<int, List<double>> dataDict = new Dictionary<int, List<double>>();
            // Every returned channel gets a key, even one that is skipped later. A channel number
            // that repeats makes Add throw.
            foreach (int chNo in chNoArray)
            {
                dataDict.Add(chNo, new List<double>());
            }

            // Data is ordered by record, then channel, then sample. For example, 600 values over 3
            // records and 2 channels gives 200 per record and 100 per channel, so sample k of
            // channel j in record i sits at i*200 + j*100 + k.
            int readDataSum = Data.Length / NumRecords;
            int singleRecordN = readDataSum / numDevices;
            for (int i = 0; i < NumRecords; i++)
            {
                for (int j = 0; j < numDevices; j++)
                {
                    int chNo = chNoArray[j];
                    // A channel missing from _channels keeps its key, but its list stays empty.
                    var chInfo = _channels.Where(c => c.no == chNo).FirstOrDefault();
                    if (chInfo == null)
                    {
                        // 未配置的通道不读取数据
                        continue;
                    }

                    var dataList = dataDict[chNo];
                    for (int k = 0; k < singleRecordN; ++k)
                    {
                        var val = Data[i * readDataSum + j * singleRecordN + k];
                        // Flags are indexed per record and channel, so they apply to all of that
                        // channel's samples in the record. An invalid flag takes precedence over
                        // over-range: such samples become NaN, while over-range samples become
                        // double.MaxValue.
                        if (!ValidData[i * numDevices + j])
                        {
                            // invalid
                            val = double.NaN;
                        }
                        else if (OverRange[i * numDevices + j])
                        {
                            // out of range
                            val = double.MaxValue;
                        }
                        dataList.Add(val);
                    }
                }
            }

            return dataDict;
        }
        #endregion
    }


    /// <summary>
    /// Presents the same driver through ProxyDeviceBase, reporting the same device type and port.
    /// </summary>
    public class EX1401Proxy : ProxyDeviceBase
    {
        public EX1401Proxy()
            : base("EX1401.dll", "EX1401", false)
        {
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "AMETEK-EX1401" };
            portNos = new ushort[] { 80 };

            configUrl = "http://{0}";
            id = 40031;
            return true;
        }

        /// <summary>
        /// Builds one key per host; the port part of the display address is dropped, as it is in
        /// Connect.
        /// </summary>
        protected override string MakeCommIdForPipeAddr(IComm comm)
        {
            string address = comm.GetDisplayAddress().Split(',').First();
            return "AMETEK_EX1401_" + address;
        }
    }
}
