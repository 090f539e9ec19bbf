/*
 * Drives a programmable electronic load over a line-based text command link. Connect opens the
 * link and runs a reset-and-identify handshake. ReadData then polls readings, the control mode,
 * the active setpoint and the input state into channels 1 to 7, the same numbers ReadChannelInfo
 * declares. WriteData changes one of channels 5, 6 or 7 and confirms the change. Every exchange
 * goes through SendOneLineString and RecvOneLineString. These append CR LF on send, and on receive
 * they strip the line endings so that callers parse bare values.
 */
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MagnaPowerLoad
{
    public class ARx : IDeviceComm
    {
        /// <summary>
        /// Sized from the const _bufSize, 20 × 1024 = 20480 bytes.
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// Bytes stripped from the front of each received line: NUL, LF and CR. These are the same
        /// three characters that trimChars removes as text.
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0, 0xA, 0xD };
        private readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private const int _bufSize = 1024 * 20;
        private CommParam _commParam;
        private List<ChannelInfo> _channels;

        /// <summary>
        /// LF byte; RecvOneLineString reads until this byte arrives.
        /// </summary>
        private const byte endMark = 0xA;
        private int loadStatus;
        /// <summary>
        /// Polling rate in hertz; ReadBasicInfo turns it into the reporting interval, so a value of
        /// zero would divide by zero there.
        /// </summary>
        private int sampleRate = 2;//2Hz
        private int function = -1;
        private List<string> OutputModes = new List<string> { "DC" };
        /// <summary>
        /// The order matters. The index of a code in this list is the value carried on channel 5.
        /// For example, device code "2" is reported as 0 and code "1" as 1, and WriteData maps an
        /// index back to its code.
        /// </summary>
        private List<string> LoadModes = new List<string> { "2", "1", "3", "4" };

        #region IDeviceComm

        public bool Connect(IComm comm, bool reconnect)
        {
            // The handshake runs only when the link opens; a failed open is logged and Connect
            // returns false without sending anything.
            bool result = comm.Open();
            if (result)
            {
                result = Login(comm);
                // A refused login closes the link again, so the next Connect can open it.
                if (!result)
                {
                    comm.Close();
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            return result;
        }

        public bool Disconnect(IComm comm)
        {
            // The result of Logout is ignored, so Disconnect reports success even when the closing
            // commands fail.
            Logout(comm);
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");
            return true;
        }

        /// <summary>
        /// Only stores the parameters and channel list; interval is not kept and the method always
        /// returns true.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;

            return true;
        }

        /// <summary>
        /// 自动获取驱动的配置信息，(新方法, 兼容UWP)
        /// </summary>
        /// <param name="devTypes">配置设备类型数组</param>
        /// <param name="portNos">对应端口列表</param>
        /// <param name="configUrl">如果配置设备需要提供配置页面，这里不为空，否则为空.</param>
        /// <param name="id">设备对应的唯一ID，在设备API上注册.</param>
        /// <returns>获取成功为true，否则为false</returns>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Each out value is a fixed constant. portNos carries two entries, and configUrl is a
            // composite format pattern with one placeholder.
            devTypes = new string[] { "MagnaPower-Arx13.5-500" };
            portNos = new ushort[]{
                50505, 0
            };

            configUrl = "http://{0}";
            id = 40045;
            return true;
        }

        /// <summary>
        /// 通道配置检查。安装时添加通道表，正常运行时不检查此通道表
        /// </summary>
        /// <param name="offlineChannels">正常运行检测时传送配置软件中配置的通道信息，方便驱动进行匹配检查</param>
        /// <param name="channelValids">指示每一个配置通道是否有效，不添加对应配置的通道则无效</param>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every flag is set to true whatever offlineChannels holds, so no configured channel
            // is ever rejected.
            for (int j = 0; j < channelValids.Count; j++)
            {
                channelValids[j] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // With sampleRate 2, 10000000 / 2 = 5000000 ticks, which gives an interval of 0.5 s.
            // Integer division truncates, so rates that do not divide 10000000 evenly round the
            // interval down.
            int spanTick = (10000000 / sampleRate); //Timespan类对象最小时间单位为100ns
            interval = new TimeSpan((long)spanTick);
            serialNo = "";
            string data = "*IDN?";
            string response = "";
            bool success = false;
            if (SendAndRecv(comm, data, out response))
            {
                string[] respData = response.Split(',');
                // The identify reply must split into exactly four comma-separated fields, and the
                // third is taken as the serial number. For example, "A,B,SN1,2.0" yields "SN1".
                // Any other field count leaves serialNo empty and returns false, but interval is
                // still set.
                if (respData.Length == 4)
                {
                    success = true;
                    serialNo = respData[2];
                }
            }

            spanTick = (10000000 / sampleRate); //Timespan类对象最小时间单位为100ns
            interval = new TimeSpan((long)spanTick);
            fifoMode = false;
            timeCalib = false;
            return success;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // Builds channels numbered 1 to 7 so that their numbers match the dictionary keys used
            // by ReadData and WriteData. Each starts as a DI channel with range 0–100 and three
            // decimals before the overrides below.
            for (int i = 1; i <= 7; ++i)
            {
                ChannelInfo info = new ChannelInfo()
                {
                    no = i,
                    tagNo = string.Format("CH{0}", i),
                    tagComment = string.Format("CH{0}", i),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = (int)EnumChannelTypes.DI,
                };

                channels.Add(info);
            }

            channels[0].tagNo = "Load_Volt";
            channels[0].tagComment = "Load_Volt";
            channels[0].max = 1000;
            channels[0].unit = "V";
            channels[1].tagNo = "Load_Curr";
            channels[1].tagComment = "Load_Curr";
            channels[1].max = 400;
            channels[1].unit = "A";
            channels[2].tagNo = "Load_Pow";
            channels[2].tagComment = "Load_Pow";
            channels[2].max = 1000;
            channels[2].unit = "W";
            channels[3].tagNo = "Load_RES";
            channels[3].tagComment = "Load_RES";
            // Channel 4 gets a range of −1 to 1, while the channels that follow keep the 0–100
            // default unless changed here.
            channels[3].min = -1;
            channels[3].max = 1;
            channels[4].tagNo = "Load_Model";
            channels[4].tagComment = "Load_Model";
            channels[4].decimalPoint = 0;
            channels[4].max = 1;
            channels[5].decimalPoint = 0;
            channels[5].tagNo = "Load_Value";
            channels[5].tagComment = "Load_Value";
            channels[6].decimalPoint = 0;
            channels[6].tagNo = "Load_Status";
            channels[6].tagComment = "Load_Status";

            return true;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // time is never reassigned, so dataTime is always returned as DateTime.MinValue.
            DateTime time = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            // Any exception thrown inside the lambda, such as int.Parse on a non-numeric register
            // reply, is logged by TryExecute and turns the whole read into a failure. Entries
            // already added to datas are still returned through dataDict.
            bool success = TryExecute(() =>
            {
                bool hasError = false;
                string response = "";
                {
                    double value;
                    // Parsing uses the invariant culture with thousands separators allowed, so
                    // "1,234.5" reads as 1234.5. A failed exchange or an unparsable reply stores
                    // NaN for the channel and marks the read as failed.
                    if (SendAndRecv(comm, "MEAS:VOLT?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        datas.Add(1, new List<double>() { value });
                    }
                    else
                    {
                        datas.Add(1, new List<double>() { double.NaN });
                        hasError = true;
                    }

                    if (SendAndRecv(comm, "MEAS:CURR?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        datas.Add(2, new List<double>() { value });
                    }
                    else
                    {
                        datas.Add(2, new List<double>() { double.NaN });
                        hasError = true;
                    }

                    if (SendAndRecv(comm, "MEAS:POW?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        datas.Add(3, new List<double>() { value });
                    }
                    else
                    {
                        datas.Add(3, new List<double>() { double.NaN });
                        hasError = true;
                    }

                    if (SendAndRecv(comm, "MEAS:RES?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        datas.Add(4, new List<double>() { value });
                    }
                    else
                    {
                        datas.Add(4, new List<double>() { double.NaN });
                        hasError = true;
                    }

                    // The mode reply is matched against LoadModes by case-insensitive substring.
                    // An empty reply matches the first entry, because IndexOf of an empty string
                    // returns 0. When no entry matches, channels 5 and 6 both get NaN here, so
                    // channel 6 is not queried again below.
                    if (SendAndRecv(comm, "CONF:CONT?", out response) && ConvertStringToData(LoadModes, response, out value))
                    {
                        datas.Add(5, new List<double>() { value });
                    }
                    else
                    {
                        datas.Add(5, new List<double>() { double.NaN });
                        datas.Add(6, new List<double>() { double.NaN });
                        hasError = true;
                    }

                    // response still holds the mode reply at this point, because no command has
                    // been sent since. If an earlier reading had already failed, this block is
                    // skipped and channel 6 is not added to the dictionary.
                    if (!hasError)
                    {
                        string temp = "";
                        switch (response)
                        {
                            case "1": temp = "CURR"; break;
                            case "2": temp = "VOLT"; break;
                            case "3": temp = "POW"; break;
                            case "4": temp = "RES"; break;
                            default:
                                break;
                        }
                        // Queries the setpoint for the active mode. For example, mode "2" sends
                        // "VOLT?" and stores the parsed reply on channel 6.
                        if (SendAndRecv(comm, temp + "?", out response) && double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                        {
                            datas.Add(6, new List<double>() { value });
                        }
                        else
                        {
                            datas.Add(6, new List<double>() { double.NaN });
                            hasError = true;
                        }
                    }

                    // A failed register query stores NaN but does not mark the read as failed;
                    // only the readings above decide the return value.
                    if (SendAndRecv(comm, "STAT:REG?", out response))
                    {
                        // Only the two lowest bits are examined, and the input counts as on when
                        // they equal binary 10. For example, a reply of "6" gives 6 & 3 = 2, so
                        // the value is 1, while "3" gives 3, so the value is 0.
                        bool flag = (3 & int.Parse(response)) == 2;
                        datas.Add(7, new List<double>() { flag ? 1 : 0 });
                    }
                    else
                    {
                        datas.Add(7, new List<double>() { double.NaN });
                    }
                }
                return !hasError;
            });

            if (!success)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }

            dataTime = time;
            dataDict = datas;
            return success;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool result = false;
            // Only one key is handled per call, checked in the order 5, 6, 7; any other keys in
            // the dictionary are ignored.
            if (dataDict.ContainsKey(5))
            {
                string sCommand = "";
                // The value is truncated to an index into LoadModes, so 1.7 becomes 1 and selects
                // code "1". Indices outside 0–3 throw, and WriteData does not catch the exception.
                sCommand = LoadModes[(int)dataDict[5]];
                result = SendValue(comm, "CONF:CONT", sCommand);
            }
            else if (dataDict.ContainsKey(6))
            {
                // The new setpoint goes to whichever mode the device reports as active. For
                // example, mode "3" with value 250 sends "POW 250", then reads "POW?" back for
                // confirmation.
                string value = dataDict[6].ToString(CultureInfo.InvariantCulture);
                string response;
                if (SendAndRecv(comm, "CONF:CONT?", out response))
                {
                    switch (response)
                    {
                        case "1": response = "CURR"; break;
                        case "2": response = "VOLT"; break;
                        case "3": response = "POW"; break;
                        case "4": response = "RES"; break;
                        default:
                            break;
                    }

                    result = SendValue(comm, response, value);
                }
            }
            else if (dataDict.ContainsKey(7))
            {
                string sCommand = "";
                // Only 0 and 1 choose a command. Any other value leaves sCommand empty, so "INP:"
                // alone is sent.
                if (dataDict[7] == 0)
                {
                    sCommand = "STOP";
                }
                else if (dataDict[7] == 1)
                {
                    sCommand = "START";
                }
                //clear protection status
                SendOneLineString(comm, "INP:PROT:CLE");
                string readRegisterResponse = "";
                result = SendOneLineString(comm, "INP:" + sCommand);
                if (result)
                {
                    // Waits 200 ms so the input state can settle before the register is read. The
                    // check runs only for START; for STOP, result stays the outcome of sending the
                    // command.
                    System.Threading.Thread.Sleep(200);
                    //Check Load status
                    if (SendAndRecv(comm, "STATus:REGister?", out readRegisterResponse) && sCommand == "START")
                    {
                        result = ((3 & int.Parse(readRegisterResponse)) == 2);
                    }
                }
            }
            // The outcome is mapped to an int: 1 when the write was applied and confirmed, 0
            // otherwise.
            if (!result)
            {
                return 0;
            }

            return 1;
        }
        #endregion


        #region General Operation
        /// <summary>
        /// 连接ARx
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private bool Login(IComm comm)
        {
            // The outcome of the reset is overwritten below, so only the identify exchange decides
            // whether login succeeds.
            string command = "*RST";
            bool success = SendOneLineString(comm, command);

            // Waits one second after the reset before querying identity.
            System.Threading.Thread.Sleep(1000);
            command = "*IDN?";
            string response = "";
            success = SendOneLineString(comm, command);
            if (success)
            {
                success = RecvOneLineString(comm, out response);
                response = response.ToLower();
                // The reply is lowercased and accepted if it contains either of two identifying
                // substrings in any letter case; a refused match logs an error and returns false.
                if (success && (response.Contains("Magna-Power Electronics Inc".ToLower())
                    || response.Contains("ARx".ToLower())))
                {
                    success = true;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                }
                else
                {
                    success = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info.", response));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }
            return success;
        }

        private bool Logout(IComm comm)
        {
            // Resets the device and waits one second, then turns the input off; only the result of
            // the final command is returned.
            string command = "*RST";
            SendOneLineString(comm, command);
            System.Threading.Thread.Sleep(1000);
            command = "INPut:STOP";
            return SendOneLineString(comm, command);
        }

        /// <summary>
        /// Converts any exception from the action into a logged false, so callers only ever see
        /// success or failure.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool result = false;
            try
            {
                result = action();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return result;
        }

        /// <summary>
        /// 给指定的Function设置参数并确认参数
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="subCommand">Function下的子命令</param>
        /// <param name="dataValue">子命令的值</param>
        /// <returns>成功设置并确认返回true，失败则返回false</returns>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            // Returns true only when the value read back is within 1 of the value written. For
            // example, writing 12.5 and reading back 12.0 gives a difference of 0.5, which passes.
            // A reply that does not parse as a number throws to the caller.
            bool isCheckExpectedValue = false;
            string response = "";
            // The command is formed as a subcommand, a space and the value; the read-back query is
            // the same subcommand followed by "?".
            string sCommand = subCommand + " " + dataValue;
            bool isSuccess = SendOneLineString(comm, sCommand);
            if (isSuccess)
            {
                sCommand = subCommand + "?";
                isSuccess = SendOneLineString(comm, sCommand);
                if (isSuccess)
                {
                    isSuccess = RecvOneLineString(comm, out response);
                    if (isSuccess)
                    {
                        isCheckExpectedValue = (Math.Abs(double.Parse(dataValue, CultureInfo.InvariantCulture) - double.Parse(response, CultureInfo.InvariantCulture)) < 1);
                    }
                }
            }

            return isCheckExpectedValue;
        }

        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            // dataValue stays empty when the send fails, so callers can read it safely after a
            // false return.
            dataValue = "";
            bool isSuccess = SendOneLineString(comm, command);
            if (isSuccess)
            {
                isSuccess = RecvOneLineString(comm, out dataValue);
            }
            return isSuccess;
        }

        private bool SendOneLineString(IComm comm, string command)
        {
            // Every command is terminated with CR LF. A successful send is followed by a 5 ms
            // pause before the next exchange.
            bool isSuccess = comm.SendString(command + "\r\n");

            if (isSuccess)
            {
                System.Threading.Thread.Sleep(5);
            }
            return isSuccess;
        }

        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            // Reads up to the LF end mark with leading NUL, LF and CR removed. The local endMark
            // below is a one-character string, separate from the byte constant used here.
            bool isSuccess = comm.RecvString(out dataValue, new byte[] { ARx.endMark }, headTrimBytes);
            string endMark = new string('\n', 1);
            if (isSuccess && dataValue != null)
            {
                // Keeps the text between the last two LFs and then trims NUL, LF and CR. For
                // example, "x\n1.23\n" becomes "1.23". A reply with no LF is left as is apart from
                // the trim.
                dataValue = MidStrEx(dataValue, endMark, endMark).Trim(trimChars);
            }
            return isSuccess;
        }

        private bool ConvertStringToData(List<string> dictList, string dataValue, out double data)
        {
            bool isRight = false;
            // FindIndex returns −1 when no item matches, and that value passes through to data. On
            // a match, data holds the index of the first entry that contains the text.
            data = dictList.FindIndex(item => { return item.ToLower().IndexOf(dataValue.ToLower()) >= 0; });
            if (data != -1)
            {
                isRight = true;
            }
            return isRight;
        }

        /// <summary>
        /// 截取startstr到endstr中间的字符串
        /// </summary>
        /// <param name="source">原始字符</param>
        /// <param name="startstr">起始字符串</param>
        /// <param name="endstr">结束字符串</param>
        /// <returns></returns>
        private string MidStrEx(string source, string startstr, string endstr)
        {
            try
            {
                //先从尾部开始截取字符，再从首部截取字符串
                int endIndex = source.LastIndexOf(endstr);
                if (endIndex == -1)
                {
                    return source;
                }
                source = source.Substring(0, endIndex);
                int index = source.LastIndexOf(startstr);
                if (index == -1)
                {
                    return source;
                }
                return source.Substring(index + startstr.Length);
            }
            catch (Exception)
            {
                return source;
            }
        }

        private string GetErrorMsg(IComm comm)
        {
            string response = "";
            if (SendAndRecv(comm, "\t*ESR?", out response))
            {
                return response;
            }
            return "";
        }
        #endregion

        /// <summary>
        /// Replaces the stored channel list, just as SetConfig does, without validating it.
        /// </summary>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }
    }
}
