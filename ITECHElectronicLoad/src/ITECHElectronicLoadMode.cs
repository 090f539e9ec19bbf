/*
 * Drives an electronic load over a line-based text command channel. Connect opens the comm link,
 * checks the identification reply and switches the device to remote control, and Disconnect hands
 * it back to local control. ReadData sends a fixed sequence of query commands and fills a
 * dictionary keyed 1 to 9, matching the channel layout that ReadChannelInfo builds. WriteData
 * turns one written channel into a set command and confirms it by reading the value back. All
 * device traffic goes through SendOneLineString and RecvOneLineString, which frame each command
 * and reply with a trailing line feed.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Log;
using System.Threading;
using System.Globalization;

namespace MelviRix.Driver
{
    /// <summary>
    /// IT8600设备驱动
    /// </summary>
    public class ITECHElectronicLoadMode : IDeviceComm
    {
        /// <summary>
        /// 20 * 1024 = 20480 bytes, the size given to _recvBuffer.
        /// </summary>
        private const int _bufSize = 20 * 1024;
        /// <summary>
        /// Characters stripped from both ends of a reply after it is cut at its first line feed.
        /// </summary>
        private readonly char[] trimChars = { '\0', '\n', '\r' };
        private CommParam _commParam;
        private byte[] _recvBuffer = new byte[_bufSize];
        private List<ChannelInfo> _channels = null;
        /// <summary>
        /// Samples per second that ReadBasicInfo uses to derive the reported interval; a value of
        /// zero would make that division throw.
        /// </summary>
        private int sampleRate = 2;
        /// <summary>
        /// Holds the index of the last load function confirmed through WriteData key 6; it stays -1
        /// until such a write succeeds.
        /// </summary>
        private int function = -1;

        /// <summary>
        /// NUL, LF and CR bytes, handed to comm.RecvString as its trim set on every receive.
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0x00, 0x0A, 0x0D };

        /// <summary>
        /// Line feed byte that marks the end of each device reply.
        /// </summary>
        private const byte endMark = 0x0a;

        //DC, AC
        List<string> OutputModes = new List<string> { "DC", "AC" };
        //CURRent, RESistance, VOLTage, POWer, SHORt
        List<string> LoadModes = new List<string> { "CURRent", "RESistance", "VOLTage", "POWer", "SHORt" };
        //CH1, CH3, CH5, CH7
        List<string> LoadChannels = new List<string> { "CH1", "CH3", "CH5", "CH7" };

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="reconnect">断线重连</param>
        /// <returns>操作是否成功</returns>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool bRslt;

            //建立通讯
            bRslt = comm.Open();
            // Login runs only on a link that opened; a failed login closes the link again, so a
            // false return never leaves it open.
            if (bRslt)
            {
                bRslt = Login(comm);
                if (!bRslt)
                {
                    comm.Close();
                }
            }
            else
            {
                // Only an open failure is logged here, because Login logs its own failures.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            return bRslt;
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <returns>操作是否成功</returns>
        public bool Disconnect(IComm comm)
        {
            // The result of Logout is not checked, so the link is closed and true is returned even
            // if the device never got the local command.
            Logout(comm);
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");

            return true;
        }

        /// <summary>
        /// 设定参数
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="param">设备参数</param>
        /// <param name="interval">采集间隔</param>
        /// <param name="channels">通道集合</param>
        /// <returns>操作是否成功</returns>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Only caches the parameters and the channel list; nothing is sent to the device, so
            // the call always succeeds.
            _commParam = param;
            _channels = channels;

            return true;
        }

        /// <summary>
        /// 获取驱动信息
        /// </summary>
        /// <param name="devTypes">设备类型</param>
        /// <param name="portNos">端口</param>
        /// <param name="configUrl">配置地址</param>
        /// <param name="id">驱动ID</param>
        /// <returns>操作是否成功</returns>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Fixed identity of the driver; configUrl keeps its {0} placeholder for the caller to
            // format.
            devTypes = new string[] { "IT8600" };
            portNos = new ushort[] { 30000 };
            configUrl = "http://{0}";
            id = 40038;

            return true;
        }

        /// <summary>
        /// 检查通道配置是否合法
        /// </summary>
        /// <param name="offlineChannels">源通道组</param>
        /// <param name="channelValids">校验结果</param>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every existing entry is set to true without looking at offlineChannels; the caller
            // must size channelValids beforehand, because only its current indexes are written.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// 读取设备的基本信息
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="serialNo">设备序列号</param>
        /// <param name="interval">采集间隔</param>
        /// <param name="fifoMode">堆栈模式</param>
        /// <param name="timeCalib">时间校准</param>
        /// <returns>操作是否成功</returns>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode
            , out bool timeCalib)
        {
            serialNo = "";
            // The value is in 100 ns ticks: 10,000,000 ticks make one second, so with sampleRate 2
            // it is 5,000,000 ticks, an interval of 0.5 s.
            var usecond = 1000 * 1000 * 10 / sampleRate;
            interval = new TimeSpan(usecond);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// 读取通道配置
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="channels">通道组</param>
        /// <returns>操作是否成功</returns>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // Nine channels numbered 1 to 9 are created with shared defaults (tag CHn, 3 decimals,
            // range 0 to 100, type 260); list index i holds channel no i+1, which is the
            // dictionary key ReadData fills for it.
            for (int i = 1; i <= 9; i++)
            {
                ChannelInfo info = new ChannelInfo()
                { no = i, tagNo = string.Format("CH{0}", i), tagComment = string.Format("CH{0}", i), decimalPoint = 3, min = 0.0, max = 100.0, unit = "", type = 260 };
                channels.Add(info);
            }

            // Channel 1 receives the MEAS:VOLT? reading, with a range of 0 to 400 V.
            channels[0].tagNo = "Load_Volt";
            channels[0].tagComment = "Load_Volt";
            channels[0].max = 400;
            channels[0].unit = "V";

            // Channel 2 receives the MEAS:CURR? reading, with a range of 0 to 10 A.
            channels[1].tagNo = "Load_Curr";
            channels[1].tagComment = "Load_Curr";
            channels[1].max = 10;
            channels[1].unit = "A";

            // Channel 3 receives the MEAS:POW? reading, with a range of 0 to 1000 W.
            channels[2].tagNo = "Load_Pow";
            channels[2].tagComment = "Load_Pow";
            channels[2].max = 1000;
            channels[2].unit = "W";

            // Channel 4 receives the power factor from MEAS:POWer:PFAC?, hence the range of -1 to
            // 1.
            channels[3].tagNo = "Load_PF";
            channels[3].tagComment = "Load_PF";
            channels[3].min = -1;
            channels[3].max = 1;

            // Channel 5 holds the input state from INPUT?, which is 0 or 1 with no decimals;
            // WriteData key 5 writes the same state.
            channels[4].tagNo = "Load_Input";
            channels[4].tagComment = "Load_Input";
            channels[4].decimalPoint = 0;
            channels[4].max = 1;

            // Channel 6 holds the position in LoadModes of the function reported by FUNC?, for
            // example 0 for current mode.
            channels[5].tagNo = "Load_Func";
            channels[5].tagComment = "Load_Func";
            channels[5].decimalPoint = 0;

            // Channel 7 holds the setpoint of whichever function is active, read by querying that
            // function's own name.
            channels[6].tagNo = "Load_Value";
            channels[6].tagComment = "Load_Value";

            // Channel 8 holds the position in OutputModes, 0 for DC and 1 for AC; channel 9 keeps
            // its generic CH9 defaults.
            channels[7].tagNo = "Load_Mode";
            channels[7].tagComment = "Load_Mode";
            channels[7].decimalPoint = 0;

            return true;
        }

        /// <summary>
        /// 更新驱动缓存的通道配置
        /// </summary>
        /// <param name="channels">通道组</param>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            // Replaces the cached list outright; the driver keeps no copy of the channels.
            _channels = channels;
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="dataTime">采集时间</param>
        /// <param name="dataDict">采集数据组</param>
        /// <param name="configChanged">设备配置改变</param>
        /// <param name="sessionChanged">设备重新开启标志</param>
        /// <returns>操作是否成功</returns>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict
            , out bool configChanged, out bool sessionChanged)
        {
            // The device supplies no timestamp, so the caller always gets DateTime.MinValue as
            // dataTime.
            DateTime time_dt = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            // If the comm layer throws, TryExecute logs it and yields false, and datas keeps only
            // the keys added before the exception.
            bool bRslt = TryExecute(() =>
            {
                // Each query stands alone: a send, receive or parse failure stores NaN for that
                // key and clears the result, but later queries still run, so one bad reply does
                // not drop the others.
                bool bRslt = true;
                string revString = "";
                double convOutput;

                //MEAS:VOLT?
                if (SendAndRecv(comm, "MEAS:VOLT?", out revString)
                    && double.TryParse(revString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out convOutput))
                {
                    // The reply is parsed with the invariant culture, so "1,234.5" reads as 1234.5
                    // and a comma decimal separator is not accepted.
                    datas.Add(1, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(1, new List<double> { double.NaN });
                    bRslt = false;
                }

                //MEAS:CURR?
                if (SendAndRecv(comm, "MEAS:CURR?", out revString)
                    && double.TryParse(revString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out convOutput))
                {
                    datas.Add(2, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(2, new List<double> { double.NaN });
                    bRslt = false;
                }

                //MEAS:POW?
                if (SendAndRecv(comm, "MEAS:POW?", out revString)
                    && double.TryParse(revString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out convOutput))
                {
                    datas.Add(3, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(3, new List<double> { double.NaN });
                    bRslt = false;
                }

                //MEAS:POWer:PFAC?
                if (SendAndRecv(comm, "MEAS:POWer:PFAC?", out revString)
                    && double.TryParse(revString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out convOutput))
                {
                    datas.Add(4, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(4, new List<double> { double.NaN });
                    bRslt = false;
                }

                //INPUT?
                if (SendAndRecv(comm, "INPUT?", out revString)
                    && double.TryParse(revString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out convOutput))
                {
                    datas.Add(5, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(5, new List<double> { double.NaN });
                    bRslt = false;
                }

                //FUNC?
                if (SendAndRecv(comm, "FUNC?", out revString)
                    && ConvertStringToData(LoadModes, revString, out convOutput))
                {
                    // The function word is mapped to its position in LoadModes, for example CURR
                    // gives 0 and VOLT gives 2.
                    datas.Add(6, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(6, new List<double> { double.NaN });
                    bRslt = false;
                }

                //CURRENT?or RESistance? or VOLTage? or POWer? or SHORt?
                if (SendAndRecv(comm, revString+"?", out revString)
                    && double.TryParse(revString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out convOutput))
                {
                    datas.Add(7, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(7, new List<double> { double.NaN });
                    bRslt = false;
                }

                //SYST:MODE?
                if (SendAndRecv(comm, "SYST:MODE?", out revString)
                    && ConvertStringToData(OutputModes, revString, out convOutput))
                {
                    datas.Add(8, new List<double> { convOutput });
                }
                else
                {
                    datas.Add(8, new List<double> { double.NaN });
                    bRslt = false;
                }
                // Key 9 is always NaN, because no device query feeds channel 9.
                datas.Add(9, new List<double> { double.NaN });
                return bRslt;
            });

            if (!bRslt)
            {
                // Any single failed query makes the whole read false and is logged here, even
                // though most keys may still hold valid values.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }

            dataTime = time_dt;
            dataDict = datas;
            return bRslt;
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="dataDict">采集数据组</param>
        /// <returns>操作是否成功
        /// 0:功能不支持
        /// 1：操作成功</returns>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Only the first of keys 5, 6, 7 and 8 present in dataDict is handled, in that order,
            // and any other keys in the same call are ignored; the result is 1 on a confirmed
            // write and 0 otherwise.
            bool bRslt = false;
            if (dataDict.ContainsKey(5))
            {
                string sendOutput = "";
                // Only exact values 0.0 and 1.0 map to an argument; any other value sends an empty
                // argument, which succeeds only if the read-back reply is empty too.
                if (dataDict[5] == 0.0)
                {
                    sendOutput = "0";
                }
                else if (dataDict[5] == 1.0)
                {
                    sendOutput = "1";
                }
                bRslt = SendValue(comm, "INPUT", sendOutput);
            }
            else if (dataDict.ContainsKey(6))
            {
                string sendMode = "";
                // Indexes 0 to 3 map to short forms of the first four LoadModes entries, and the
                // device's long-form echo passes SendValue's prefix check; index 4 and any other
                // value get an empty argument.
                if (dataDict[6] == 0.0)
                {
                    sendMode = "CURR";
                }
                else if (dataDict[6] == 1.0)
                {
                    sendMode = "RES";
                }
                else if (dataDict[6] == 2.0)
                {
                    sendMode = "VOLT";
                }
                else if (dataDict[6] == 3.0)
                {
                    sendMode = "POW";
                }
                bRslt = SendValue(comm, "FUNC", sendMode);
                if (bRslt)
                {
                    // The index is recorded only after the read-back has confirmed the new
                    // function.
                    function = (int)dataDict[6];
                }
            }
            else if (dataDict.ContainsKey(7))
            {
                // The invariant culture gives a dot decimal separator, so 2.5 is sent as "2.5".
                string sendValue = dataDict[7].ToString(CultureInfo.InvariantCulture);
                string funcValue;
                // The setpoint is written to whichever function the device reports; for example a
                // FUNC? reply of CURR leads to "CURR 2.5" and then a "CURR?" check.
                if (SendAndRecv(comm, "FUNC?", out funcValue))
                {
                    bRslt = SendValue(comm, funcValue, sendValue);
                }
                //PROT:CLE
                if (bRslt)
                {    
                    // Protection is cleared only after the setpoint has been confirmed, and the
                    // result of PROT:CLE becomes the overall result.
                    bRslt = SendOneLineString(comm, "PROT:CLE");
                }
            }
            else if (dataDict.ContainsKey(8))
            {
                string sendMode = "";
                // 0 maps to DC and 1 to AC, the same order as OutputModes; any other value sends
                // an empty argument.
                if (dataDict[8] == 0.0)
                {
                    sendMode = "DC";
                }
                else if (dataDict[8] == 1.0)
                {
                    sendMode = "AC";
                }
                bRslt = SendValue(comm, "SYST:MODE", sendMode);
            }

            if (!bRslt)
            {
                return 0;
            }

            return 1;
        }

        #region Private Function
        /// <summary>
        /// 登录设备
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <returns></returns>
        bool Login(IComm comm)
        {
            // The identification query must return a reply containing the expected vendor and
            // model prefix; only then is the remote-control command sent.
            string sendStr = "*IDN?";
            string dataValue = "";
            //Device gets info
            bool bRslt = SendOneLineString(comm, sendStr);
            if (bRslt)
            {
                bRslt = RecvOneLineString(comm, out dataValue);
                if (bRslt && dataValue.Contains("ITECH Ltd., IT8"))
                {
                    //Logging on
                    sendStr = "SYST:REM";
                    bRslt = SendOneLineString(comm, sendStr);
                    if (bRslt)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                    }
                }
                else
                {
                    bRslt = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info.", dataValue));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }
            return bRslt;
        }

        /// <summary>
        /// 登出设备
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <returns></returns>
        bool Logout(IComm comm)
        {
            // Returns the device to local control, undoing the SYST:REM that Login sent.
            string sendStr = "SYST:LOC";
            bool bRslt = SendOneLineString(comm, sendStr);
            return bRslt;
        }

        /// <summary>
        /// 捕获异常执行
        /// </summary>
        /// <param name="action">方法Action</param>
        /// <returns>是否执行成功</returns>
        private bool TryExecute(Func<bool> action)
        {
            // Any exception from the action is logged and swallowed rather than rethrown, and
            // false is returned.
            bool bRslt = false;

            try
            {
                bRslt = action();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            return bRslt;
        }

        /// <summary>
        /// 输入数据项，并检查输入成功
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="subCommand">子命令</param>
        /// <param name="dataValue">数据值</param>
        /// <returns>操作是否成功</returns>
        bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string recvStr = "";
            // For example, subCommand SYST:MODE with dataValue AC sends "SYST:MODE AC" and then
            // queries "SYST:MODE?" to read the value back.
            string sendStr = subCommand + " " + dataValue;
            // Send data item
            bool bRslt = SendOneLineString(comm, sendStr);

            // Check whether Send successfully
            if (bRslt)
            {
                sendStr = subCommand + "?";
                bRslt = SendOneLineString(comm, sendStr);

                if (bRslt)
                {
                    bRslt = RecvOneLineString(comm, out recvStr);
                    if (bRslt)
                    {
                        // The write counts as successful when the read-back reply equals the
                        // sent text exactly, or, for a non-numeric word, when the reply starts
                        // with the sent word ignoring case (short form sent, long form returned).
                        // A number echoed with other formatting still compares as false.
                        double numValue;
                        bRslt = (dataValue == recvStr)
                            || (dataValue.Length > 0
                                && !double.TryParse(dataValue, NumberStyles.Float, CultureInfo.InvariantCulture, out numValue)
                                && recvStr != null
                                && recvStr.StartsWith(dataValue, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

            return bRslt;
        }

        /// <summary>
        /// 读取一项数据
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="command">子命令</param>
        /// <param name="dataValue"></param>
        /// <returns></returns>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            // Set before the send, so a failed send leaves the caller with an empty string.
            dataValue = "";

            // Send data item
            bool bRslt = SendOneLineString(comm, command);
            if (bRslt)
            {
                bRslt = RecvOneLineString(comm, out dataValue);
            }

            return bRslt;
        }

        /// <summary>
        /// 发送单行消息
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="command">子命令</param>
        /// <returns></returns>
        private bool SendOneLineString(IComm comm, string command)
        {
            // Send data item
            var retVal = comm.SendString(command + "\n");
            // After a successful send there is a 5 ms pause before the next command or read; a
            // failed send returns at once without waiting.
            if (retVal)
            {
                Thread.Sleep(5);
            }

            return retVal;
        }

        /// <summary>
        /// 接收单行消息
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="dataValue"></param>
        /// <returns></returns>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            // The line feed end mark tells RecvString where one reply stops.
            bool bRslt = comm.RecvString(out dataValue, new byte[] { endMark}, headTrimBytes);
            if (bRslt && dataValue != null)
            {
                // The reply is cut at its first line feed and then trimmed; if no line feed is
                // present, IndexOf returns -1 and Substring throws ArgumentOutOfRangeException,
                // which TryExecute catches only inside ReadData.
                dataValue = dataValue.Substring(0, dataValue.IndexOf('\n')).Trim(trimChars);
            }
            return bRslt;
        }

        /// <summary>
        /// 将字符串转换为数据项
        /// </summary>
        /// <param name="dictList">枚举列表</param>
        /// <param name="dataValue">字符串</param>
        /// <param name="data">数据项</param>
        /// <returns></returns>
        bool ConvertStringToData(List<string> dictList, string dataValue, out double data)
        {
            bool bRslt = false;

            // FindIndex returns the first entry whose lowercase text contains the lowercase reply,
            // for example "curr" inside "current" gives 0 and "pow" gives 3; it returns -1 when
            // nothing matches, and that -1 is also stored in data.
            data = dictList.FindIndex(item => item.ToLower().IndexOf(dataValue.ToLower()) >= 0);
            if (data != -1)
            {
                bRslt = true;
            }
            return bRslt;
        }

        #endregion
    }
}
