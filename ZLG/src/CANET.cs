/*
 * Connects the host's device-comm interface to a ZLG CAN device. SetConfig stores the comm
 * parameters and loads per-channel cyclic-send settings from a JSON file next to the executable.
 * Connect then opens the device, parses the symbol file into an ordered signal list and subscribes
 * to frames the device receives. Received frames update values in that list, and ReadData reports
 * those values as channels numbered from 1 in list order. WriteData stores command values under
 * writeLock, and a 20 ms scan tick encodes the due signals into CAN frames, sends them and can log
 * every frame through RawDataWriter.
 */
using Newtonsoft.Json.Linq;
using TalbeVan.CAN;
using MelviRix.CAN;
using MelviRix.Data.Core;
using MelviRix.Device.CAN;
using MelviRix.Driver;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ZLG;

namespace ZLG
{
    public class CANET : IDeviceComm
    {
        private CommParam _commParam;
        private IComm _comm;
        private List<ChannelInfo> _channels;
        private CANAdapterSetting canAdapterSetting;
        private List<CANSignalSetting> canSignalList;
        private IntPtr device_handle;
        private ZLGDevice device;
        /// <summary>
        /// Calls CycleWriteData on each tick. Connect starts it only after the device opens, and
        /// Disconnect stops it.
        /// </summary>
        protected ScanThread scanThread;
        /// <summary>
        /// Pending command values keyed by 1-based channel number, so key k refers to
        /// canSignalList[k-1]. Connect recreates this dictionary and seeds it with the heartbeat
        /// channel, and WriteData merges values into it.
        /// </summary>
        private Dictionary<int, double> dataCmdDict;
        private string canDataPath = "";
        /// <summary>
        /// Lines per log file passed to RawDataWriter. The config can override it, and
        /// RawDataWriter raises any value below 10000 to 10000.
        /// </summary>
        private int maxLine=10000;
        private CANDataProcessor canProcessor = new CANDataProcessor();
        private static string configFileName = "DAQTest.json";
        /// <summary>
        /// Static, so it is shared by all instances, and each LoadCanConfig call overwrites it.
        /// </summary>
        private static JObject configJObject = null;
        /// <summary>
        /// Cyclic-send settings keyed by channel name. Only channels that have a send interval in
        /// the config appear here.
        /// </summary>
        private Dictionary<string, SinglaCycleConfig> invCmdDict = new Dictionary<string, SinglaCycleConfig>();
        /// <summary>
        /// Set true once the device opens and set false at the start of Disconnect. The scan tick
        /// and receive logging check it so they stop working once teardown begins.
        /// </summary>
        private bool connect = false;
        /// <summary>
        /// Serialises WriteData's updates to dataCmdDict with the scan tick, which reads
        /// dataCmdDict and writes back clamped values.
        /// </summary>
        private object writeLock = new object();
        /// <summary>
        /// Stays null unless a log path is configured and the writer was created without an
        /// exception.
        /// </summary>
        private RawDataWriter tw = null;


        public CANET()
        {
            device = new ZLGDevice();

            scanThread = new ScanThread();
            // Cyclic intervals are checked only once per tick, so they resolve to multiples of 20
            // ms. For example, a 50 ms interval fires on the third tick after the last send, about
            // 60 ms later.
            scanThread.Interval = new System.TimeSpan(0, 0, 0, 0, 20); // default

            /// on scan
            scanThread.OnScan = (time, skip) =>
            {
                CycleWriteData(time);
            };
        }


        /// <summary>
        /// Takes the first comma-separated field of ExtData as a driver name and finds the device
        /// entry with that driver under "驱动设置.设备". From that entry it reads the log path, the lines
        /// per file and the channel list. Entries already in invCmdDict are overwritten by name but
        /// never removed.
        /// </summary>
        private void LoadCanConfig()
        {

            string[] tt = _commParam.ExtData.Split(',');
       
            if (tt.Length >= 1)
            {
                // A missing file or invalid JSON throws out of SetConfig.
                configJObject = JObject.Parse(File.ReadAllText(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\" + configFileName));
                foreach(var para in (JArray)configJObject.SelectToken("驱动设置.设备"))
                {
                    var drive = para["驱动"];
                    if (drive != null && drive.Value<string>() == tt[0])
                    {
                        var cpath= para.SelectToken("报文记录路径");
                        var max= para.SelectToken("单个文件报文记录数量");
                        // When no count is configured, the current value is kept (10000 on a first
                        // call).
                        if (max != null)
                        maxLine = max.Value<int>();
                        if (cpath!=null)
                         canDataPath = cpath.Value<string>();
                        var cfg = para["配置"];
                        // Each element describes one channel. Only channels with a send interval
                        // become cyclic-send entries; the rest are received passively.
                        foreach (var channelv in (JArray)cfg)
                        {
                            //循环发送时间间隔为空，则为被动接收
                            var time = channelv["循环发送间隔"];
                            var v = channelv["默认值"];
                            if (time!=null)
                            {
                                // LastSendTime starts at load time, so the first cyclic send
                                // happens at least one interval after SetConfig. It also needs a
                                // non-NaN command in dataCmdDict. A missing default becomes NaN,
                                // which the default-value pass in CycleWriteData skips.
                                invCmdDict[channelv["通道名"].Value<string>()] = new SinglaCycleConfig()
                                {
                                    Inv = time.Value<int>(),
                                    LastSendTime = DateTime.Now,
                                    Name = channelv["通道名"].Value<string>(),
                                    DefaultValue = (v!=null)?v.Value<double>():Double.NaN,
                                    Maxv= channelv["最大值"].Value<string>()
                                };

                            }
                        }
                        // Only the first matching device entry is used.
                        break;
                    }
                }
            }

        }

        #region IDeviceComm接口
        /// <summary>
        /// Marks every offline channel as valid without examining offlineChannels.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; ++i)
            {
                channelValids[i] = true;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory"
        ,CharSet = CharSet.Auto, SetLastError = true)]
        // 注意：CharSet的指定对于字符集是至关重要的，不同的字符集下面（EntryPoint=“????”）
        // 的别名不一样
        private static extern bool SetDllDirectory(string path);
        /// 
        /// Function name: Connect
        /// Notes: 初始化PLC通讯, 用来建立与PLC设备的通讯.
        /// Return value: true设备连接成功; false 设备连接失败.
        /// 
        public bool Connect(IComm comm, bool reconnect)
        {
            string err = "";
            bool ret = false;
            // Derives the device index from the port: port 4001 gives 0 and port 4003 gives 2.
            device.DeviceIndex = _commParam.Ethernet.Port - 4001;
            _comm = comm;
            // Waits DeviceIndex seconds before opening, so instances on consecutive ports open in
            // turn. For example, port 4003 waits 2000 ms.
            Thread.Sleep(device.DeviceIndex*1000);
            // On success, device_handle receives the handle that Disconnect closes.
            if (device.Open(_commParam.Ethernet.Host, _commParam.Ethernet.Port.ToString(), out err, out device_handle))
            {
                // Set even if the symbol setup below fails, so the scan thread still starts.
                connect = true;
                if (!String.IsNullOrWhiteSpace(canDataPath))
                {
                    // Failures to create the directory or the writer are only logged, and Connect
                    // continues without raw logging.
                    try
                    {
                        if (!Directory.Exists(canDataPath))
                        {
                            Directory.CreateDirectory(canDataPath);
                        }
                        tw = new RawDataWriter(maxLine);
                        // Names the file from a millisecond timestamp and the port, for example
                        // "<timestamp>_4001.txt". RawDataWriter then inserts "_0001" before the
                        // extension.
                        tw.Open(Path.Combine(canDataPath, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + _commParam.Ethernet.Port + ".txt"));
                    }
                    catch (Exception ex)
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, "文件记录退出");
                    }
                }
                var symbol = GetSymbolFilePath();
                // Both conditions must hold: a non-empty symbol path and a successful parse that
                // fills canAdapterSetting and canSignalList.
                ret = symbol.Length > 0 && canProcessor.Setup(symbol, out canAdapterSetting, out canSignalList);

                // important: 如果是CAN通讯，首先调用this.canProcessor.Setup解析符号文件，接下里将使用canProcessoer处理收发数据
                if (ret)
                {
                    // Sorting by SigLoadNo fixes the channel numbering: channel n is
                    // canSignalList[n-1] in ReadChannelInfo, ReadData, WriteData and dataCmdDict.
                    canSignalList = canSignalList.OrderBy(t => t.SigLoadNo).ToList();

                }
                if (ret)
                {
                    //获取设备数据回调
                    device.RecvCANData += new recvdatathread.RecvCANDataEventHandler(this.Device_RecvCANData);
                }
                // The first signal whose name ends in "Heartbeat" gets a 0.0 command under its
                // 1-based number, so CycleWriteData sends it every tick with no WriteData call.
                // For example, index 4 becomes key 5.
                int index = canSignalList.FindIndex(t => t.SignalName.EndsWith("Heartbeat"));
                dataCmdDict = new Dictionary<int, double>();
                if (index >= 0)
                    dataCmdDict.Add(index+1, 0.0);
            }

            if (connect)
            {
                // Starts whenever the device opened, whatever the symbol setup returned.
                scanThread.Start();
            }
            // True only when the device opened and the symbol file parsed.
            return ret;
        }
        /// <summary>
        /// Each ushort holds two bytes, low byte first. Even i takes the low byte of data[i/2] and
        /// odd i takes the high byte. For example, data[0]=0x1234 with len=2 produces "3412".
        /// </summary>
        private string MakeMessageStringWithDebugData(DateTime pcTime, uint id, ushort[] data, int len, int time)
        {
            string str = string.Format("{0}, {1}, id={2:X4} l={3},", pcTime.ToString("MM/dd HH:mm:ss.fff"), time, id, len);
            for (int i = 0; i < len; ++i)
            {
                var j = i / 2;
                var k = i % 2;
                str += string.Format("{0:X2}", k == 0 ? data[j] & 0xFF : ((data[j] >> (k * 8)) & 0xFF));
            }
            return str;
        }

        /// <summary>
        /// Handles a batch of len frames from the device's receive callback without taking
        /// writeLock. Error frames are skipped. The other frames are decoded by canProcessor, and
        /// the decoded values are copied into the canSignalList entries that ReadData reports.
        /// </summary>
        private void Device_RecvCANData(ZCAN_Receive_Data[] data, uint len)
        {
            string str = "";
            for (uint i = 0; i < len; ++i)
            {
                ZCAN_Receive_Data can_data = data[i];

                uint canIDv = data[i].frame.can_id;

                if (ZLGDevice.IsERR(canIDv))
                {
                    continue;
                }

                uint msgid = ZLGDevice.GetId(canIDv);
                // Passes the full length of the data buffer rather than can_dlc.
                byte len1 = (byte)(can_data.frame.data.Length);
                byte[] can_data1 = can_data.frame.data;

                List<CANSignalSetting> updateSignals = null;

                if (canProcessor.ParseCANMsg(msgid, can_data1, len1, out updateSignals) && updateSignals != null)
                {
                    foreach (var signal in updateSignals)
                    {
                        // Matches on both message ID and signal name, so the value lands in the
                        // list entry that ReadData reads.
                        var cSig = canSignalList.First(t => t.MessageID == signal.MessageID && t.SignalName == signal.SignalName);
                        if (cSig != null)
                        {
                            cSig.SignalValue = signal.SignalValue;
                        }
                    }
                }
                if (tw != null && connect)
                {
                    // The Chinese labels mark extended or standard frame and remote or data frame.
                    string ft = ZLGDevice.IsEFF(canIDv) ? "扩展帧" : "标准帧";
                    string dt = ZLGDevice.IsRTR(canIDv) ? "远程帧" : "数据帧";
                   
                    // {0} and {0:X8} both format the ID, once in decimal and once in hex. For
                    // example, ID 0x123 gives "291 ID:0x00000123".
                    str = string.Format(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "接收CAN {0} ID:0x{0:X8} {1:G} {2:G}  ", ZLGDevice.GetId(canIDv), ft, dt);
                    // Logs only the first can_dlc bytes, each as two hex digits followed by a
                    // space.
                    for (uint j = 0; j < can_data.frame.can_dlc; ++j)
                    {
                        str = string.Format("{0:G}{1:X2} ", str, can_data.frame.data[j]);
                    }
                    tw.Write(str);
                }
            }
        }
        

        /// <summary>
        /// 每隔20ms调用此回调函数
        /// </summary>
        /// <param name="time"></param>
        /// 
        private void CycleWriteData(DateTime time)
        {
            // Any exception is logged, which ends this tick; the next tick starts over.
            try
            {
                lock (writeLock)
                {

                    // Checked under the lock, so a tick that starts after Disconnect cleared the
                    // flag sends nothing.
                    if (!connect) return;
                    List<string> writeMsg = new List<string>();
                    List<int> sendMsgID = new List<int>();
                    // Iterates over a snapshot because the loop assigns clamped values back into
                    // dataCmdDict.
                    foreach (var data in dataCmdDict.ToList())
                    {
                        // NaN commands are skipped, so a channel sends nothing until it has
                        // received a non-NaN value.
                        if (!Double.IsNaN(data.Value))
                        {
                            // Key k reads canSignalList[k-1]. A key of 0 or one past the list end
                            // throws, and the whole tick is logged and dropped.
                            var sig = canSignalList[data.Key-1];
                            if (sig.SignalName.EndsWith("Heartbeat"))
                            {
                                // The heartbeat value flips when the tick counter reaches 9, and
                                // the counter then resets and counts up again. The first flip
                                // happens on tick 10 and later flips every 9 ticks (180 ms at 20
                                // ms). The signal is sent on every tick.
                                bool v = (sig.SignalValue == 1);
                                if (v==true)
                                {
                                    if (heartbeat == 9)
                                    {
                                        sig.SignalValue = 0;
                                        heartbeat = 0;
                                    }
                                } 
                                else
                                {
                                    if (heartbeat == 9)
                                    {
                                        sig.SignalValue = 1;
                                        heartbeat = 0;
                                    }
                                }
                                 
                                heartbeat++;
                                // "MessageID_SignalName" identifies one signal. writeMsg collects
                                // the signals to encode, and sendMsgID collects the distinct
                                // messages they belong to.
                                if (!writeMsg.Contains(sig.MessageID + "_" + sig.SignalName))
                                {
                                    writeMsg.Add(sig.MessageID + "_" + sig.SignalName);
                                    if (!sendMsgID.Contains(sig.MessageID))
                                    {
                                        sendMsgID.Add(sig.MessageID);
                                    }
                                }
                            }
                            else if (invCmdDict.ContainsKey(sig.SignalName))
                            {
                                if ((time - invCmdDict[sig.SignalName].LastSendTime).TotalMilliseconds >= invCmdDict[sig.SignalName].Inv)
                                {
                                    //判断是否有最大值查询。
                                    var vmax = invCmdDict[sig.SignalName].Maxv;
                                    // Maxv names another signal whose current value caps the
                                    // command. FirstOrDefault returns null when no signal has that
                                    // name.
                                    var sigmax = canSignalList.FirstOrDefault(t => t.SignalName == vmax);
                                    if (!writeMsg.Contains(sig.MessageID + "_" + sig.SignalName))
                                    {
                                        writeMsg.Add(sig.MessageID + "_" + sig.SignalName);
                                    }
                                    if (!sendMsgID.Contains(sig.MessageID))
                                    {
                                        sendMsgID.Add(sig.MessageID);
                                    }

                                    //有最大值查询，并且最大值查询合法更新配置值
                                    if (sigmax != null
                                        && sigmax.SignalValue != Single.MinValue
                                        && sigmax.SignalValue != Single.MaxValue
                                        && !Single.IsNaN(sigmax.SignalValue)
                                        && sigmax.SignalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) != "9.91E+37"
                                        && sigmax.SignalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) != "-9.91E+37")
                                    {
                                        float maxvv = (float)sigmax.SignalValue;
                                        if (maxvv < data.Value)
                                        {
                                            dataCmdDict[data.Key] = Convert.ToDouble(maxvv);
                                        }
                                    }
                                    // GetCANMsg later receives this signal setting object, so the
                                    // command is placed in it first.
                                    sig.SignalValue = Convert.ToSingle(dataCmdDict[data.Key]);
                                    // The next interval is measured from this tick's time.
                                    invCmdDict[sig.SignalName].LastSendTime = time;
                                }
                            }

                        }
                    }
                    //连接下发获取信号的默认值
                    foreach (var msgid in sendMsgID)
                    {
                        var sigtmp = canSignalList.Where(t => t.MessageID == msgid).ToList();
                        foreach (var setting in sigtmp)
                        {
                            // On no match FirstOrDefault returns a default pair whose Key is null,
                            // which is why Key is checked.
                            var item = invCmdDict.FirstOrDefault(t => t.Value.Name == setting.SignalName);
                            if (item.Key !=null)
                            {
                                if (item.Value.DefaultValue.HasValue)
                                {
                                    if (!Double.IsNaN(item.Value.DefaultValue.Value) && !writeMsg.Contains(setting.MessageID + "_" + setting.SignalName))
                                    {
                                        writeMsg.Add(setting.MessageID + "_" + setting.SignalName);

                                        setting.SignalValue = (float)item.Value.DefaultValue.Value;
                                    }
                                }
                            }
                        }
                    }
                    // Keyed by CAN ID, so all signals of one message produce a single frame. When
                    // several signals share an ID, the last GetCANMsg result for that ID is the
                    // one sent.
                    Dictionary<uint, CanData> outCanMsgList = new Dictionary<uint, CanData>();
                    //根据写命令，寻找对应的CAN报文 写长度必须与解析CAN协议文件的长度对应
                    foreach (var msgid in writeMsg)
                    {
                        if (!connect) return;
                        uint idtmp = 0;
                        byte ldtmp = 0;
                        byte[] datagram = null;
                        var s = canSignalList.First(t => t.MessageID + "_" + t.SignalName == msgid);
                        if (canProcessor.GetCANMsg(s, out idtmp, out datagram, out ldtmp))
                        {
                            // Standard frames are sent as type 0 and all others as type 1.
                            int type = (s.FrameFormat == CANFrameFormat.STD) ? 0 : 1;
                            outCanMsgList[idtmp] = new CanData()
                            {
                                Data = datagram,
                                MsgId = idtmp,
                                Type = type
                            };
                        }
                    }
                    //发送报文
                    foreach (var keyValue in outCanMsgList)
                    {
                        // Rechecked before each send because Disconnect clears connect without
                        // taking the lock.
                        if (!connect) return;
                        string errorString = "";
                        // IDs that IsERR flags are not sent.
                        if (!ZLGDevice.IsERR(keyValue.Key))
                        {
                            // A failed send logs a warning with the device error and moves on to
                            // the next frame.
                            if (!device.SendMsg(keyValue.Key, keyValue.Value.Data, keyValue.Value.Type, out errorString))
                            {
                                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Warning, "发送数据异常." + device.GetErr());
                            }
                            else
                            {
                                if (tw != null && connect)
                                {
                                    string ft = ZLGDevice.IsEFF(keyValue.Key) ? "扩展帧" : "标准帧";
                                    string dt = ZLGDevice.IsRTR(keyValue.Key) ? "远程帧" : "数据帧";
                                    string str = string.Format(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+"发送CAN {0} ID:0x{0:X8} {1:G} {2:G}  ", ZLGDevice.GetId(keyValue.Key), ft, dt);
                                    for (uint i = 0; i < keyValue.Value.Data.Length; ++i)
                                    {
                                        str = string.Format("{0:G}{1:X2} ", str, keyValue.Value.Data[i]);
                                    }
                                    tw.Write(str);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }
        }
        /// <summary>
        /// Tick counter for the heartbeat toggle, kept across ticks and changed only inside
        /// writeLock.
        /// </summary>
        private int heartbeat=0;

        /// 
        /// Function name: Disconnect
        /// Notes: 释放PLC的读取控制和通讯资源.
        /// Return value: true为释放成功; false释放失败.
        /// 
        public bool Disconnect(IComm comm)
        {
            // Cleared first so scan ticks and receive logging stop before the device and writer
            // are closed.
            connect = false;
            // Exceptions during teardown are swallowed, and Disconnect returns true either way.
            try
            {
                scanThread.Stop();
                canProcessor.Finish();
                Method.ZCAN_CloseDevice(device_handle);
                device.StopCan();
                if (tw != null)
                    tw.Close();
            }
            catch (Exception)
            { }

            return true;
        }

        /// <summary>
        /// Function name: GetDriverInfo
        /// Notes: 获取当前驱动所支持的设备类型
        /// </summary>
        /// <param name="devTypes">输出 设备类型的字符串数组，在自由装配软件中显示在的设备类型下拉列表中</param>
        /// <param name="portNos">输出 对应的默认设备端口号（用于以太网设备类型为4001/102)</param>
        /// <returns></returns>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {           
            // Each .sbl file in Drivers\ZLGCan next to the executable becomes one device type
            // named after the file, with default port 4001.
            string symbolFileDir = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Drivers", "ZLGCan");
            List<string> symbolFileNames = new List<string>();
            List<ushort> portNosTemp = new List<ushort>();
            try
            {
                foreach (string filePath in Directory.GetFiles(symbolFileDir, "*.sbl"))
                {
                    string fileName = Path.GetFileNameWithoutExtension(filePath);
                    symbolFileNames.Add(fileName);
                    portNosTemp.Add(4001);
                }
            }
            catch
            {
            }
            // If the directory is missing or holds no symbol files, both arrays are empty.
            if (portNosTemp.Count > 0)
            {
                devTypes = symbolFileNames.ToArray();
                portNos = portNosTemp.ToArray();
            }
            else
            {
                devTypes = new string[] { };
                portNos = new ushort[] { };
            }
            configUrl = "http://{0}"; //驱动配置页面
            id = 40044;

            return true;
        }

        /// <summary>
        /// Function name: ReadBasicInfo
        /// Notes: 读取计算机和设备的通讯状态; 读取设备、固件、传感器校准等信息.
        /// Param: comm 输入 通讯接口; baseInfo 有关设备的基本信息, 只需要关注serialNo、params、timeCalib这三个参数即可, 见CommParam的定义.
        /// Return true: 表示通讯状态良好, false: 表示通讯状态异常.
        /// </summary>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // Returns fixed values without contacting the device, including a 100 ms interval.
            serialNo = "";
            interval = new TimeSpan(0, 0, 0, 0, 100);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// Function name: ReadChannelInfo
        /// Notes: 从PLC中读取各个通道的配置信息(channel信息).
        /// Return true: 表示通道信息读取合法并可用, false: 表示通道信息不合法, 不可用、不合理.
        /// </summary>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // False until symbol parsing has produced at least one signal.
            bool ret = (canSignalList != null && canSignalList.Count > 0);
            if (ret)
            {
                // Channel numbers start at 1 in list order, the same keys ReadData, WriteData and
                // dataCmdDict use.
                int index = 1;
                foreach (CANSignalSetting signal in canSignalList)
                {
                    // Every channel gets the same type value and 3 decimal places.
                    ChannelType chtype = (ChannelType)(1 << 8 | 4);
                    ChannelInfo channel = new ChannelInfo()
                    {
                        unit = signal.Unit,
                        no = index,
                        max = signal.Maximum,
                        min = signal.Minimum,
                        type = (int)chtype,
                        decimalPoint = 3,
                        tagComment = signal.SignalName,
                        tagNo = signal.SignalName
                    };


                    channels.Add(channel);
                    ++index;
                }
            }
            return ret;
        }

        /// <summary>
        /// Function name: ReadData
        /// Notes: 从PLC中读取实时数据
        /// Param: 
        /// dataDict 数据字典:结构为Channel编号->实时数据样本数组(所有通道共享当前时间);
        /// dataTime: 当前全部通道数据的样本时间;
        /// configChanged, sessionChanged 传输层的会话或配置是否发生变化，在1.0.8版之后，通讯传输层可忽略这两个属性
        /// Return true: 成功; false: 失败.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            
            for (int i = 0; i < canSignalList.Count; ++i)
            {
                CANSignalSetting signal = canSignalList[i];
                double value = double.NaN;
                // float.MinValue and float.MaxValue map to the double extremes. The ±9.91E+37
                // checks compare the float's invariant-culture text, so only a value that prints
                // exactly as "9.91E+37" becomes Double.MaxValue.
                if(signal.SignalValue == float.MinValue)
                {
                    value = double.MinValue;
                }
                else if (signal.SignalValue == float.MaxValue)
                {
                    value = double.MaxValue;
                }
                else if (float.IsNaN(signal.SignalValue))
                {
                    value = double.NaN;
                }
                else if(signal.SignalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) == "9.91E+37")
                {
                    value = Double.MaxValue;
                }
                else if (signal.SignalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) == "-9.91E+37")
                {
                    value = Double.MinValue;
                }
                else
                {
                    value = signal.SignalValue;
                }
                
                    // One sample per channel, keyed i+1, with all channels sharing dataTime.
                    dataDict[i+1] = new List<double>() { value };
               
            }
            return true;
        }

        /// <summary>
        /// Function name: SetConfig
        /// Notes: 设置通道配置(Channel变化)以及对应的采样间隔.
        /// Return true: 成功; false: 失败.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Must run before Connect, which reads these parameters. LoadCanConfig re-reads the
            // JSON on every call.
            _commParam = param;
            _channels = channels;
            LoadCanConfig();
            return true;
        }

        /// <summary>
        /// Function name: UpdateChannelInfo
        /// Notes: 设置通道配置(Channel变化)以及对应的采样间隔.
        /// Return true: 成功; false: 失败.
        /// </summary>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// Function name: WriteData
        /// 功能描述：批量写入指令 返回值 durable可持久执行 0可持久保持  1不可持久保持
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Only merges values; sending happens on later scan ticks, and only for the heartbeat
            // or channels configured in invCmdDict. Keys are 1-based channel numbers, and the
            // return value is always 0.
            lock(writeLock)
            {
                foreach(KeyValuePair<int, double> kv in dataDict)
                {
                    dataCmdDict[kv.Key] = kv.Value;
                }
            }
            return 0;
           
        }

        /// <summary>
        /// Builds Drivers\ZLGCan\&lt;driver&gt;.sbl from the first ExtData field, the same name
        /// LoadCanConfig matches. For example, ExtData "abc,x" gives ...\Drivers\ZLGCan\abc.sbl.
        /// </summary>
        private string GetSymbolFilePath()
        {
            string DriverSetting = "";
            string[] tt = _commParam.ExtData.Split(',');
       
            if (tt.Length >= 1)
            {
                string symbolPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
                                "Drivers", "ZLGCan", tt[0] + ".sbl");
                DriverSetting = symbolPath;
            }
            return DriverSetting;
        }
        #endregion
    }


    public class CarWriteInfo
    {
        public string ProjectPath { get; set; }
        public long LineNum { get; set; } = 0;
    }

    /// <summary>
    /// One outgoing frame. CycleWriteData sets Type to 0 for standard frames and 1 otherwise.
    /// </summary>
    public class CanData
    {
        public uint MsgId { get; set; }
        public byte[] Data { get; set; }
        public int Type  { get; set; }
    }

    /// <summary>
    /// Cyclic-send settings for one channel. Inv is in milliseconds and is compared with the time
    /// since LastSendTime. Maxv names a signal whose value caps the command, and DefaultValue is
    /// NaN when no default is configured.
    /// </summary>
    public class SinglaCycleConfig
    {
        public string Name { get; set; }
        public DateTime LastSendTime { get; set; }
        public int Inv { get; set; }
        public string Maxv { get; set; }
        public double? DefaultValue { get; set; }
    }
}
