/*
 * Drives a CAN adapter as an acquisition device whose channels are the symbol file's signals,
 * numbered from 1 in load order. Current values live in shared CANSignalSetting objects. Connect
 * loads the symbol file and matching JSON send settings, opens the adapter, and starts two
 * threads. A receive thread decodes frames into signal values. A 20 ms scan thread encodes pending
 * and cyclic values and sends them. Callers read live snapshots or, below a 100 ms interval,
 * batches buffered per cycle message. SetConfig must run before Connect, which reads its
 * parameters.
 */
using Newtonsoft.Json.Linq;
using TalbeVan.CAN;
using MelviRix.CAN;
using MelviRix.Data.Core;
using MelviRix.Device.CAN;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelviRix.Driver
{
    public class SyreLio : IDeviceComm
    {
        private CommParam _commParam;
        private List<ChannelInfo> _channels;

        private CANDataProcessor canProcessor = new CANDataProcessor();
        private List<CANSignalSetting> canSignalList;

        /// <summary>
        /// Guards every access to a signal's SignalValue. The receive thread, the scan thread and
        /// caller threads all reach it through GetSignalValue, SetSignalValue and GetSignalInfo.
        /// </summary>
        private object signalValueLock = new object();

        private RecvThread readScanThread;
        private ScanThread writeScanThread;

        /// <summary>
        /// Guards writeChDict, the pending values keyed by channel number. The public WriteData
        /// fills it and each scan tick drains it.
        /// </summary>
        private object writeLock = new object();
        private Dictionary<int, double> writeChDict;
        private List<CANSendSignal> cycleSendSignalList;
        private CANSendSignal heartbeatSignal;

        private DataStock dataStock;

        /// <summary>
        /// Frame ID whose arrival closes one FIFO sample. Connect sets it to the largest signal
        /// message ID unless the JSON settings supply one.
        /// </summary>
        private uint cycleMessageID = 0;
        private ICANComm canComm;
        private RawDataWriter rawDataWriter;

        private bool connect = false;

        /// <summary>
        /// Sample interval in milliseconds, taken from the Ethernet port value in Connect; below
        /// 100 it selects FIFO mode.
        /// </summary>
        private int intervalMS = 100;

        /// <summary>
        /// The thread callbacks are bound here, but the threads only start in Connect. The write
        /// scan fires every 20 ms and passes its scheduled tick time, not the wall clock, to
        /// WriteData.
        /// </summary>
        public SyreLio()
        {
            writeScanThread = new ScanThread();
            writeScanThread.Interval = new TimeSpan(0, 0, 0, 0, 20);
            writeScanThread.OnScan = delegate(DateTime time, bool skip)
            {
                this.WriteData(time);
            };

            readScanThread = new RecvThread();
            readScanThread.OnRecv = delegate()
            {
                return this.ReadData();

            };
        }

        /// <summary>
        /// Every entry is marked valid; the offline channel list is not consulted.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {

            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool Connect(IComm comm, bool reconnect)
        {
            // 加载符号表
            string symbolFilePath = GetSymbolFilePath();

            CANAdapterSetting pDevSetting = default(CANAdapterSetting);
            bool result = (symbolFilePath.Length > 0 &&
                this.canProcessor.Setup(symbolFilePath, out pDevSetting, out canSignalList));
            if (result)
            {
                // Sorting by SigLoadNo fixes channel numbering: the signal at index i is channel
                // i+1 in every method here, so this order must not change while connected.
                this.canSignalList = (from t in this.canSignalList orderby t.SigLoadNo select t).ToList<CANSignalSetting>();

                foreach (CANSignalSetting signalSetting in this.canSignalList)
                {
                    // Example: signals on IDs 0x100, 0x180 and 0x200 leave a cycle ID of 0x200.
                    if (signalSetting.MessageID > this.cycleMessageID)
                    {
                        this.cycleMessageID = (uint)signalSetting.MessageID;
                    }
                }

                // A symbol file that loads but defines no signals still fails the connect.
                result = (this.canSignalList.Count > 0);
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                    string.Format("Failed to load symbol file:{0} in SyreLio.Connect()", symbolFilePath));
            }

            CANConfig config = new CANConfig();
            // The first ExtData field names both the symbol file and the JSON settings file, and
            // it also prefixes raw-data file names.
            string[] paramArray = this._commParam.ExtData.Split(new char[] { ',' });
            this.writeChDict = new Dictionary<int, double>();
            // Send settings are applied only when the symbol file loaded. Otherwise, or when the
            // JSON file is missing, cyclic sending and the heartbeat are switched off in the else
            // branch.
            if (result && paramArray.Length > 0 && config.LoadConfig(paramArray[0]))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.INFORMATION,
                    string.Format("Succeed to load CAN setting file:{0}.json in SyreLio.Connect()", paramArray[0]));

                heartbeatSignal = config.GetHeartbeatSignal();
                cycleSendSignalList = config.SendSignalList;
                foreach (CANSendSignal signal in cycleSendSignalList)
                {
                    // Send signals are matched to channels by name only, and the first channel
                    // with that name wins.
                    int chIndex = canSignalList.FindIndex((t) =>
                    {
                        return t.SignalName == signal.SignalName;
                    });

                    // Unmatched send signals keep chNo 0 and are skipped by the write tick.
                    if(chIndex >= 0)
                    {
                        signal.chNo = chIndex + 1;
                    }
                }

                // A configured ID of 0 or more replaces the computed one; the default -1 keeps the
                // computed value.
                if (config.CycleMsgID >= 0)
                {
                    cycleMessageID = (uint)config.CycleMsgID;
                }

                // 报文记录
                try
                {
                    // Raw logging starts only when a path is configured. The file is named
                    // device_timestamp.txt, and RawDataWriter then inserts _0001, _0002 and so on
                    // before the extension.
                    if (config.CANRawDataPath.Length > 0)
                    {
                        if (!Directory.Exists(config.CANRawDataPath))
                        {
                            Directory.CreateDirectory(config.CANRawDataPath);
                        }

                        rawDataWriter = new RawDataWriter(config.CANRawDataFileLineNum);
                        rawDataWriter.Open(Path.Combine(config.CANRawDataPath,
                            paramArray[0] + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt"));
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only disables raw logging; the connect itself continues.
                    rawDataWriter = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                        string.Format("Failed to create CAN raw data file in SyreLio.Connect(), 。Exception: {0}", ex.Message));
                }
            }
            else
            {
                cycleSendSignalList = null;
                heartbeatSignal = null;
            }
            // Read even when loading failed, so ReadBasicInfo and IsFifoMode always see the
            // configured interval.
            this.intervalMS = this._commParam.Ethernet.Port;

            if (result)
            {
                // The adapter class follows from the symbol file's name (see MakeCANComm), and the
                // Ethernet host string is passed to its Open.
                string canDriverType = Path.GetFileNameWithoutExtension(symbolFilePath);
                canComm = MakeCANComm(canDriverType);

                result = canComm.Open(this._commParam.Ethernet.Host);

                connect = result;
                if (connect)
                {
                    // The DataStock is created before the receive thread starts so that samples
                    // are buffered from the first cycle frame.
                    if (IsFifoMode())
                    {
                        this.dataStock = new DataStock(canSignalList.Count);
                    }

                    this.readScanThread.Start();
                    this.writeScanThread.Start();

                    LogWriter.Instance.WriteToLog(EventLogEntryType.INFORMATION,
                        string.Format("Succeed to connect CAN device host:{0} in SyreLio.Connect()",
                            this._commParam.Ethernet.Host));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                        string.Format("Failed to connect CAN device host:{0} in SyreLio.Connect()",
                            this._commParam.Ethernet.Host));
                }
            }

            return result;
        }

        public bool Disconnect(IComm comm)
        {
            // Cleared first so that ReadData(IComm) returns false while the rest of the shutdown
            // runs.
            connect = false;
            try
            {
                if(canComm != null)
                {
                    canComm.Close();
                }
                // Both Stop calls use the default wait, so they return only after their threads
                // have ended.
                this.readScanThread.Stop();
                this.writeScanThread.Stop();

                this.canProcessor.Finish();

                if(rawDataWriter != null)
                {
                    rawDataWriter.Close();
                }

                // Resetting to 0 lets the next Connect recompute the maximum message ID from
                // scratch.
                this.cycleMessageID = 0;
                dataStock = null;

                LogWriter.Instance.WriteToLog(EventLogEntryType.INFORMATION,
                    string.Format("Succeed to disconnect CAN device host:{0} in SyreLio.Disconnect()",
                        this._commParam.Ethernet.Host));
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                    string.Format("Failed to disconnect in SyreLio. Exception:{0}", ex.Message));
            }

            // Returns true even when a step threw; the error is only logged.
            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            string searchPath = Path.Combine(
                Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "Drivers", "PACan");
            List<string> devTypeList = new List<string>();
            List<ushort> portList = new List<ushort>();
            try
            {
                // Each .sbl file in the driver folder becomes one device type, named by its file
                // name without extension and given port 100. An unreadable folder yields empty
                // arrays rather than an error.
                string[] fileList = Directory.GetFiles(searchPath, "*.sbl");
                foreach (string filePath in fileList)
                {
                    string fileName = Path.GetFileNameWithoutExtension(filePath);

                    devTypeList.Add(fileName);
                    portList.Add(100);
                }
            }
            catch
            { }
            

            if (portList.Count > 0)
            {
                devTypes = devTypeList.ToArray();
                portNos = portList.ToArray();
            }
            else
            {
                devTypes = new string[0];
                portNos = new ushort[0];
            }

            // Both values are fixed and returned whatever files were found.
            configUrl = "http://{0}";
            id = 40047;

            return true;
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // FIFO mode and time calibration are both reported on when the interval is below 100
            // ms: 50 gives true, 100 gives false.
            interval = new TimeSpan(0, 0, 0, 0, intervalMS);
            fifoMode = IsFifoMode();
            timeCalib = IsFifoMode();

            return true;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            bool result = (canSignalList != null && canSignalList.Count > 0);
            if (result)
            {
                // Numbering starts at 1 and follows canSignalList order, matching the chNo used by
                // GetSignalValue, SetSignalValue and the write dictionary.
                int chNo = 1;
                foreach (CANSignalSetting signalSetting in canSignalList)
                {
                    ChannelType type = ChannelType.CHANNEL_TYPE_DOUBLE | ChannelType.CHANNEL_SAMPLE_DI;
                    ChannelInfo chInfo = new ChannelInfo
                    {
                        tagNo = signalSetting.SignalName,
                        tagComment = signalSetting.SignalName,
                        unit = signalSetting.Unit,
                        no = chNo,
                        max = signalSetting.Maximum,
                        min = signalSetting.Minimum,
                        type = (int)type,
                        decimalPoint = 3
                    };

                    channels.Add(chInfo);

                    chNo++;
                }
            }

            return result;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;


            if (connect)
            {
                // In FIFO mode the samples buffered since the last call are handed over. When
                // nothing has arrived, dataDict is null and dataTime is DateTime.MinValue.
                if (dataStock != null)
                {
                    dataStock.TakeData(out dataTime, out dataDict);
                }
                else
                {
                    // Otherwise each channel gets a one-element list holding its latest decoded
                    // value, passed through ConvertData.
                    for (int i = 0; i < canSignalList.Count; i++)
                    {
                        int chNo = i + 1;
                        dataDict[chNo] = new List<double>(){DataStock.ConvertData(this.GetSignalValue(chNo))};
                    }
                }
            }

            // The return value reflects only the connection state, not whether any data was
            // available.
            return connect;
        }

        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Only stores the parameters, and Connect reads _commParam, so this call has to come
            // first.
            this._commParam = param;
            this._channels = channels;

            return true;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            this._channels = channels;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            lock (writeLock)
            {
                // 用新的命令值
                foreach (KeyValuePair<int, double> kv in dataDict)
                {
                    // A later write to the same channel overwrites an earlier one until the next
                    // scan tick drains the dictionary. NaN values are stored but skipped when
                    // sending.
                    writeChDict[kv.Key] = kv.Value;
                }
            }

            // Returns the number of entries given, or 0 when disconnected, though the values are
            // stored in either case.
            int result = 0;
            if (this.connect)
            {
                result = dataDict.Count;
            }

            return result;
        }

        private string GetSymbolFilePath()
        {
            string filePath = "";

            string[] paraArray = this._commParam.ExtData.Split(new char[] { ',' });
            if (paraArray.Length >= 1)
            {
                filePath = Path.Combine(
                    Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName),
                        "Drivers", "PACan", paraArray[0] + ".sbl");
            }

            return filePath;
        }

        private bool ReadData()
        {
            bool processed = false;

            List<CANFrame> frameList = null;
            // Returns true only when at least one frame was read, which tells RecvThread to poll
            // again at once instead of pausing.
            if(canComm.Read(out frameList) && frameList != null && frameList.Count > 0)
            {
                foreach (CANFrame frame in frameList)
                {
                    // Each frame is decoded before the snapshot below, so a cycle-ID frame's own
                    // signals are part of its sample.
                    this.ProcessCANData(frame);

                    this.WriteRawData(frame, false);

                    if(this.dataStock != null)
                    {
                        // A frame with the cycle ID closes one FIFO sample: every channel's
                        // current value is copied, in channel order, into the DataStock.
                        if (frame.id == cycleMessageID)
                        {
                            List<float> alarmList = new List<float>();
                            for (int i = 0; i < canSignalList.Count; i++)
                            {
                                alarmList.Add(this.GetSignalValue(i + 1));
                            }

                            this.dataStock.AddData(alarmList);
                        }
                    }
                }

                processed = true;
            }

            return processed;
        }

        private void WriteData(DateTime time)
        {
            try
            {
                List<int> changedCanID = new List<int>();
                List<bool> changedCanXTD = new List<bool>();
                lock (writeLock)
                {
                    // 检查周期发送的报文
                    if(cycleSendSignalList != null)
                    {
                        foreach (CANSendSignal sing in cycleSendSignalList)
                        {
                            // A signal is due once its interval has passed since its last send,
                            // and unmatched signals (chNo 0) are never due. Example: an Interval
                            // of 100 with the 20 ms scan sends on every fifth tick.
                            if (sing.chNo > 0 && (time - sing.LastSendTime).TotalMilliseconds >= sing.Interval)
                            {
                                // 判断是否有新的值写入
                                double cmdValue = double.NaN;
                                float currValue = this.GetSignalValue(sing.chNo);
                                // A pending non-NaN command is kept. Otherwise the current decoded
                                // value is queued, so the message goes out again with its present
                                // content.
                                if (writeChDict.TryGetValue(sing.chNo, out cmdValue) && !double.IsNaN(cmdValue))
                                {
                                    // 用新的命令值
                                }
                                else
                                {
                                    // 用当前值
                                    writeChDict[sing.chNo] = currValue;
                                }

                                // The heartbeat overrides any command and toggles against its
                                // current value: 0 sends 1, and anything else sends 0.
                                if (sing == heartbeatSignal)
                                {
                                    // 心跳
                                    if (currValue == 0)
                                    {
                                        writeChDict[sing.chNo] = 1;
                                    }
                                    else
                                    {
                                        writeChDict[sing.chNo] = 0;
                                    }
                                }

                                sing.LastSendTime = time;
                            }
                        }
                    }
                    

                    // Each pending value is encoded into its signal, and its message ID is
                    // recorded once, so several signals sharing a message produce a single frame.
                    foreach (KeyValuePair<int, double> kv in writeChDict)
                    {
                        if (!double.IsNaN(kv.Value))
                        {
                            int chNo = kv.Key;
                            int canID = 0;
                            bool canXTD = false;

                            this.SetSignalValue(chNo, Convert.ToSingle(kv.Value));


                            this.GetSignalInfo(chNo, out canID, out canXTD);
                            if (!changedCanID.Contains(canID))
                            {
                                changedCanID.Add(canID);
                                changedCanXTD.Add(canXTD);
                            }
                        }
                    }
                    // Clearing here means a command is sent once; only cyclic signals are sent
                    // again on later ticks.
                    writeChDict.Clear();
                }//lock

                // Frames are built and sent after the lock is released, so callers of the public
                // WriteData are not held up during transmission.
                for (int i = 0; i < changedCanID.Count; i++)
                {
                    uint canID = (uint)changedCanID[i];
                    bool canXTD = changedCanXTD[i];

                    byte canLen = 0;
                    byte[] canData = null;
                    // The message bytes come from canProcessor, which already holds the values set
                    // above. An ID it cannot build is skipped.
                    if (canProcessor.GetCANMsg(canID, out canData, out canLen))
                    {
                        CANFrame frame = new CANFrame(canID, canData, canLen, 0, canXTD);
                        canComm?.Write(frame);

                        this.WriteRawData(frame, true);
                    }
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and only the current tick ends; the scan thread keeps running.
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        private void ProcessCANData(CANFrame frame)
        {
            List<CANSignalSetting> recvedSignals = null;
            if (canProcessor.ParseCANMsg(frame.id, frame.data, (byte)frame.length, out recvedSignals))
            {
                if (recvedSignals != null)
                {
                    foreach (CANSignalSetting signal in recvedSignals)
                    {
                        // 赋值
                        int chIndex = canSignalList.FindIndex((t) =>
                        {
                            return t.MessageID == signal.MessageID && t.SignalName == signal.SignalName;
                        });
                        if (chIndex >= 0)
                        {
                            this.SetSignalValue(chIndex + 1, signal.SignalValue);
                        }
                    }
                }
            }
        }

        private void WriteRawData(CANFrame frame, bool send)
        {
            if (rawDataWriter != null)
            {
                // 打印消息
                string canFrameTypeStr = (frame.IsExtFrame ? "扩展帧" : "标准帧");
                string canFrameFormatStr = "数据帧";
                string canDataStr = CANHelper.MakeCANFrameStr(frame.data, frame.length);

                // Each line holds the timestamp, a send or receive label, the host, and the ID as
                // eight hex digits (0x123 gives ID:0x00000123). Then come the frame type and
                // format labels, followed by the data bytes.
                string rawDataStr = string.Format(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "{0}CAN {1} ID:0x{2:X8} {3:G} {4:G}  ",
                    (send ? "发送" : "接收"), this._commParam.Ethernet.Host, frame.id, canFrameTypeStr, canFrameFormatStr) + canDataStr;


                rawDataWriter.Write(rawDataStr);
            }
        }

        private bool IsFifoMode()
        {
            return intervalMS < 100;
        }

        private ICANComm MakeCANComm(string symbolFileName)
        {
            ICANComm canComm = null;
            // Names starting with "kvaser", in any letter case, select the Kvaser adapter; every
            // other name gets the ICPDAS one.
            if(symbolFileName.ToLower().StartsWith("kvaser"))
            {
                canComm = new KvaserCANComm();
            }
            else
            {
                canComm = new ICPDASCANComm();
            }

            return canComm;
        }

        /// <summary>
        /// chNo is 1-based: 0 or a number beyond the signal count makes the list indexer throw.
        /// </summary>
        private float GetSignalValue(int chNo)
        {
            float value = 0;
            lock (signalValueLock)
            {
                value = canSignalList[chNo - 1].SignalValue;
            }

            return value;
        }

        private void SetSignalValue(int chNo, float value)
        {
            lock (signalValueLock)
            {
                canSignalList[chNo - 1].SignalValue = value;
            }
        }

        private void GetSignalInfo(int chNo, out int msgId, out bool XTD)
        {
            msgId = 0;
            XTD = false;
            lock (signalValueLock)
            {
                msgId = canSignalList[chNo - 1].MessageID;
                XTD = (canSignalList[chNo - 1].FrameFormat == CANFrameFormat.XTD);
            }
        }
    }
}
