/*
 * Drives a GL240 or GL840 data logger over an IComm link using text commands that end in CR LF.
 * ReadBasicInfo checks the model and reads the sample interval. It also sets how many channels
 * ReadChannelInfo polls: 10 or 20. ReadChannelInfo records each channel's input kind and range in
 * two parallel lists. ReadData then asks for one measurement block and scales each two-byte value
 * using those lists, so ReadChannelInfo must run first or every value comes out 0. Line replies
 * share one receive buffer, and each reply loses a leading part as long as the command text.
 */
using System;
using System.Collections.Generic;
using System.Text;

using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// GL840模块.
    /// <remarks>
    /// 修订记录(v1.1.1.1):
    /// 1. 调整文件名并创建独立文件夹.
    /// </remarks>
    /// </summary>
    public class GL840 : IDeviceComm
    {
        readonly char[] trimChars = new char[] { '\x00', '\n', '\r' };
        /// <summary>
        /// Shared by every line reply; ReceiveLine decodes only the byte count that Receive
        /// reports.
        /// </summary>
        private const int _bufSize = 20480;
        private byte[] _recvBuffer = new byte[_bufSize];

        /// <summary>
        /// Passed as the timeout to every line query in this class.
        /// </summary>
        private int _timeout = 3000;
        /// <summary>
        /// Set by SetConfig. _channels is also replaced by UpdateChannelInfo, and its count decides
        /// how many values ReadData decodes.
        /// </summary>
        private CommParam _commParam;
        private List<ChannelInfo> _channels;

        #region 接口实现
        /// <summary>
        /// 连接设备.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="reconnect"></param>
        /// <returns></returns>
        public bool Connect(IComm comm, bool reconnect)
        {
            // The result is exactly what Open reports; the two branches only choose the log entry.
            bool isOk = comm.Open();
            if (isOk)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Succeed to connect GL840 device.");
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Failed to connect GL840 device.");
            }

            return isOk;
        }

        /// <summary>
        /// 断开连接.
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public bool Disconnect(IComm comm)
        {
            // The outcome of Close is not checked, so true is returned in every case.
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect GL840 device.");

            return true;
        }

        /// <summary>
        /// 设置连接参数.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="param"></param>
        /// <param name="interval"></param>
        /// <param name="channels"></param>
        /// <returns></returns>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // These values are kept until the next SetConfig or UpdateChannelInfo call replaces
            // the channel list.
            _commParam = param;
            _channels = channels;

            //忽略采样时间的设计
            return true;
        }

        /// <summary>
        /// 获得驱动信息.
        /// </summary>
        /// <param name="devTypes"></param>
        /// <param name="portNos"></param>
        /// <param name="configUrl"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // devTypes and portNos are parallel, so entry i of each describes the same model; both
            // models use port 8023.
            devTypes = new string[]
            {
                "GRAPHTEC-GL240",
                "GRAPHTEC-GL840"
            };
            portNos = new ushort[]
            {
                8023,
                8023
            };
            // A composite-format template whose {0} the caller fills, for example with the device
            // host.
            configUrl = "http://{0}";
            id = 40052;

            return true;
        }

        /// <summary>
        /// 检查设备通道设置和工程通道是否一致
        /// </summary>
        /// <param name="offlineChannels">从设备读取的通道</param>
        /// <param name="channelValids">工程通道状态</param>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every entry becomes true whatever offlineChannels holds; an empty list leaves
            // nothing to set.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// 读取基本信息.
        /// <remarks>
        /// *IDN? :GRAPHTEC,GL240,000000000,V1.53
        /// :DATA:SAMP?
        /// :DATA:SAMP 1S
        /// </remarks>
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="serialNo"></param>
        /// <param name="interval"></param>
        /// <param name="timeCalib"></param>
        /// <returns></returns>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // These defaults are what the caller gets when a query fails: an empty serial, a 1 s
            // interval and both flags false. serialNo is never filled from the reply.
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            string savBuffer = "";
            bool isOk = SendAndRecvOneLine(comm, "*IDN?", out savBuffer, _timeout);
            if (isOk)
            {
                // The reply must have at least three comma-separated fields, a first field
                // matching the vendor name and a second field of GL240 or GL840, compared without
                // case.
                string[] strs = savBuffer.Split(',');
                if (strs.Length <= 2 || strs[0].ToUpper() != "GRAPHTEC" || (strs[1].ToUpper() != "GL240" && strs[1].ToUpper() != "GL840"))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Device type is error in GL840.ReadBasicInfo. Ret:{savBuffer}");
                    return isOk;
                }
                // Kept for ReadChannelInfo, which polls chNum channels, so this call must come
                // first to limit a GL240 to 10.
                devType = strs[1].ToUpper();
                if (devType == "GL240")
                {
                    chNum = 10;
                }
                else
                {
                    chNum = 20;
                }

                #region 读取采样时间
                isOk = SendAndRecvOneLine(comm, ":DATA:SAMP?", out savBuffer, _timeout);
                if (isOk)
                {
                    int val = 0;
                    // MS must be tested before S, because a millisecond reply also ends with S.
                    // "500MS" gives 500 ms, while "1S" gives 1 s.
                    if (savBuffer.EndsWith("MS"))
                    {
                        // If the number does not parse, interval keeps its 1 s default and the
                        // query still counts as a success.
                        if (int.TryParse(savBuffer.Substring(0, savBuffer.Length - 2), out val))
                        {
                            interval = new TimeSpan(0, 0, 0, 0, val);
                        }
                        isOk = true;
                    }
                    else if (savBuffer.EndsWith("S"))
                    {
                        if (int.TryParse(savBuffer.Substring(0, savBuffer.Length - 1), out val))
                        {
                            interval = new TimeSpan(0, 0, 0, val);
                        }
                        isOk = true;
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Can not analyze :DATA:SAMP? return string. ret:{savBuffer}");
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Send :DATA:SAMP? command error in GL840.ReadBasicInfo.");
                }
                #endregion
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Send *IDN? command error in GL840.ReadBasicInfo.");
            }

            return isOk;
        }

        /// <summary>
        /// Both lists are indexed by channel index, not channel number, and hold the input kind and
        /// range text from ReadChannelInfo. ConvertChADData reads them by the same index, so they
        /// must stay equal in length and order.
        /// </summary>
        private List<string> chInputType = new List<string>();
        private List<string> chRangeType = new List<string>();
        private string devType = "";
        /// <summary>
        /// Stays 20 until ReadBasicInfo sees a GL240 and lowers it to 10.
        /// </summary>
        private int chNum = 20;
        /// <summary>
        /// Queries the first chNum channels in order and builds a ChannelInfo for each DC, TEMP or
        /// RH input, tagged CH plus two digits, such as CH07. The loop stops at the first failed
        /// query or unsupported input kind and then returns false. Channels read before that point
        /// stay in the output.
        /// </summary>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Cleared first so that index 0 again means channel 1 on every call.
            chInputType.Clear();
            chRangeType.Clear();
            channels = new List<ChannelInfo>();
            bool isOk = true;
            for (int i = 0; i < chNum && isOk; i++)
            {
                int no = i + 1;

                #region 读取输入类型
                string chInputStr = "";
                string command = $":AMP:CH{no}:INP?";
                isOk = SendAndRecvOneLine(comm, command, out chInputStr, _timeout);
                #endregion
                // A failed query leaves chInputStr empty, so it falls through to the unsupported
                // branch.
                if (chInputStr == "DC")
                {
                    #region 读取量程
                    //因为无法获得分辨率，所以无法设置decimalPoint
                    string chRangeStr = "";
                    command = $":AMP:CH{no}:RANG?";
                    isOk = SendAndRecvOneLine(comm, command, out chRangeStr, _timeout);
                    if (isOk)
                    {
                        // Both lists are added to only after the range query succeeds, which keeps
                        // them aligned with the channel order.
                        chInputType.Add(chInputStr);
                        chRangeType.Add(chRangeStr);

                        if (chRangeStr.EndsWith("MV"))
                        {
                            double uplimt = 100;
                            // Strips the MV suffix, so "200MV" gives a max of 200 mV. TryParse
                            // writes 0 when the text is not a number, which replaces the 100.
                            double.TryParse(chRangeStr.Substring(0, chRangeStr.Length - 2), out uplimt);
                            ChannelInfo channel = new ChannelInfo
                            {
                                no = no,
                                tagNo = $"CH{no:D02}",
                                tagComment = $"CH{no:D02}",
                                decimalPoint = 3,
                                min = 0,
                                max = uplimt,
                                unit = "mV",
                                type = 0x104
                            };
                            channels.Add(channel);
                        }
                        else
                        {
                            double uplimt = 100;
                            // Strips the last character, so "10V" gives 10. "1-5V" does not parse
                            // and gives 0, and the check below then sets its limits.
                            double.TryParse(chRangeStr.Substring(0, chRangeStr.Length - 1), out uplimt);
                            ChannelInfo channel = new ChannelInfo
                            {
                                no = no,
                                tagNo = $"CH{no:D02}",
                                tagComment = $"CH{no:D02}",
                                decimalPoint = 3,
                                min = 0,
                                max = uplimt,
                                unit = "V",
                                type = 0x104
                            };
                            if (chRangeStr == "1-5V")
                            {
                                channel.min = 1;
                                channel.max = 5;
                            }
                            channels.Add(channel);
                        }
                    }
                    #endregion
                }
                else if (chInputStr == "TEMP")
                {
                    #region 读取温度类型
                    //因为无法获得分辨率，所以无法设置decimalPoint
                    string chRangeStr = "";
                    // The reply is kept only as range text for ConvertChADData; the channel limits
                    // stay at 0 to 100.
                    command = $":AMP:CH{no}:TEMPR?";
                    isOk = SendAndRecvOneLine(comm, command, out chRangeStr, _timeout);
                    if (isOk)
                    {
                        chInputType.Add(chInputStr);
                        chRangeType.Add(chRangeStr);

                        ChannelInfo channel = new ChannelInfo
                        {
                            no = no,
                            tagNo = $"CH{no:D02}",
                            tagComment = $"CH{no:D02}",
                            decimalPoint = 1,
                            min = 0,
                            max = 100,
                            unit = "℃",
                            type = 0x104
                        };
                        channels.Add(channel);
                    }
                    #endregion
                }
                else if (chInputStr == "RH")
                {
                    #region
                    // RH needs no second query; the empty range entry keeps the two lists aligned.
                    chInputType.Add(chInputStr);
                    chRangeType.Add("");

                    ChannelInfo channel = new ChannelInfo
                    {
                        no = no,
                        tagNo = $"CH{no:D02}",
                        tagComment = $"CH{no:D02}",
                        decimalPoint = 2,
                        min = 0,
                        max = 100,
                        unit = "%",
                        type = 0x104
                    };
                    channels.Add(channel);
                    #endregion
                }
                else
                {
                    // This ends the loop, so no later channel is queried.
                    isOk = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Found unsupported channel type in GL840.ReadChannelInfo. Ret: {chInputStr}");
                }

            }

            return isOk;
        }

        /// <summary>
        /// 更新通道信息.
        /// </summary>
        /// <param name="channels"></param>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            // 更新通道信息
            _channels = channels;
        }

        /// <summary>
        /// A two-byte scratch buffer that every ConvertBufferData call overwrites.
        /// </summary>
        private byte[] valBuf = new byte[2];
        /// <summary>
        /// Requests one measurement and decodes two bytes per configured channel into a one-element
        /// list keyed by channel number from 1. dataTime stays DateTime.MinValue and both change
        /// flags stay false. The result only says whether the request was sent.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.MinValue;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            bool isOk = SendOneLine(comm, ":MEAS:OUTP:ONE?");
            // If the block is not received, dataDict stays empty. The block gets its own array, so
            // _recvBuffer keeps its size for the line replies.
            if (isOk && comm.ReceiveSCPIBlock(out byte[] block, 0, 1024 * 2) && block != null)
            {
                // Channel index i uses the bytes at 2i and 2i+1, so channel 3 reads offsets 4 and
                // 5.
                for (int i = 0; i < _channels.Count; i++)
                {
                    short rawVal = ConvertBufferData(block, i * 2);
                    // Scaling uses the kind recorded at the same index, so an index that
                    // ReadChannelInfo never recorded yields 0.
                    double eng = ConvertChADData(i, rawVal);
                    dataDict.Add(i + 1, new List<double> { eng });
                }
            }
            if (!isOk)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"ReadData failed in GL840.ReadData()");
            }

            return isOk;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Nothing is sent to the device, and 0 is returned for every call.
            return 0;
        }
        #endregion

        #region 自定义函数
        private short ConvertBufferData(byte[] buf, int index)
        {
            // The first byte is the high byte. On a little-endian host, the bytes 0x01 0xF4 are
            // swapped into valBuf and read as 500.
            valBuf[0] = buf[index + 1];
            valBuf[1] = buf[index];
            return BitConverter.ToInt16(valBuf, 0);
        }

        /// <summary>
        /// Converts a raw count into an engineering value, chosen by the input kind and range text
        /// recorded at chIndex; an index outside the lists returns 0.
        /// </summary>
        private double ConvertChADData(int chIndex, short adValue)
        {
            double retDouble = 0;
            if (chIndex >= 0 && chIndex < chInputType.Count)
            {
                string inType = chInputType[chIndex];
                string rangeType = chRangeType[chIndex];
                if (inType == "DC")
                {
                    // The range picks a divisor: ranges whose digits start with 1 halve the count,
                    // those starting with 2 keep it, and those starting with 5 (and 1-5V) quarter
                    // it.
                    if (rangeType == "100MV" || rangeType == "1V" || rangeType == "10V" || rangeType == "100V")
                    {
                        retDouble = adValue / 2d;
                    }
                    else if (rangeType == "20MV" || rangeType == "200MV" || rangeType == "2V" || rangeType == "20V")
                    {
                        retDouble = adValue / 1d;
                    }
                    else if (rangeType == "50MV" || rangeType == "500MV" || rangeType == "5V" || rangeType == "50V" || rangeType == "1-5V")
                    {
                        retDouble = adValue / 4d;
                    }
                    else
                    {
                        // A range not listed keeps the raw count in both steps.
                        retDouble = adValue;
                    }

                    // This second step places the decimal point. For 10V with raw 20000, the count
                    // becomes 20000/2 = 10000 and then 10000/1000 = 10 V. For 50MV with raw 20000,
                    // it becomes 5000 and then 5000/100 = 50 mV.
                    if (rangeType == "20MV")
                    {
                        retDouble /= 1000;
                    }
                    else if (rangeType == "50MV" || rangeType == "100MV" || rangeType == "200MV")
                    {
                        retDouble /= 100;
                    }
                    else if (rangeType == "500MV")
                    {
                        retDouble /= 10;
                    }
                    else if (rangeType == "1V" || rangeType == "2V")
                    {
                        retDouble /= 10000;
                    }
                    else if (rangeType == "5V" || rangeType == "10V" || rangeType == "20V" || rangeType == "1-5V")
                    {
                        retDouble /= 1000;
                    }
                    else if (rangeType == "50V" || rangeType == "100V")
                    {
                        retDouble /= 100;
                    }
                    else
                    {
                        retDouble /= 1;
                    }
                }
                else if (inType == "TEMP")
                {
                    // A raw 32765 is not scaled; double.MaxValue is returned in its place.
                    if (adValue != 32765)
                    {
                        // For range "200" with raw 2500, the value is 2500/1/100 = 25.00. For
                        // range "500" with raw 2000, it is 2000/4/10 = 50.0.
                        if (rangeType == "100")
                        {
                            retDouble = adValue / 2d;
                        }
                        else if (rangeType == "500")
                        {
                            retDouble = adValue / 4d;
                        }
                        else
                        {
                            retDouble = adValue / 1d;
                        }

                        if (rangeType == "100" || rangeType == "200")
                        {
                            retDouble /= 100;
                        }
                        else
                        {
                            retDouble /= 10;
                        }
                    }
                    else
                    {
                        retDouble = double.MaxValue;
                    }
                }
                else
                {
                    // Input kinds other than DC and TEMP, such as RH, are halved and then divided
                    // by 100, so raw 10000 gives 50.00.
                    retDouble = adValue / 2d; //GL840B AD数据是2倍
                    retDouble /= 100;
                }
            }

            return retDouble;
        }

        /// <summary>
        /// 接收一行字符串.
        /// <remarks>
        /// 字符串以"\r\n"结尾.
        /// </remarks>
        /// </summary>
        /// <param name="comm">通信接口</param>
        /// <param name="response">应答值</param> 
        /// <returns>true表示成功，false表示失败</returns>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int retLength = 0;
            // Reads into the shared _recvBuffer, with the LF byte 0x0a as the terminator.
            bool isOk = comm.Receive(_recvBuffer, ref retLength, timeout, new byte[] { 0x0a },null);
            // A reply of two bytes or fewer, such as a bare CR LF, becomes an empty string, while
            // the flag still reports the outcome of Receive.
            if (isOk && retLength > 2)
            {
                response = System.Text.Encoding.UTF8.GetString(_recvBuffer, 0, retLength);
                // Drops the trailing CR LF, so "1S\r\n" becomes "1S".
                response = response.Substring(0, response.Length - 2);
                return isOk;
            }
            response = "";
            return isOk;
        }

        /// <summary>
        /// 发送设置命令.
        /// <remarks>
        /// Example: S0001,5\r\n
        /// 
        /// 命令发送前将自动添加"\r\n".
        /// </remarks>
        /// </summary>
        /// <param name="comm">通信接口</param>
        /// <param name="command">设置命令</param>
        /// <returns>true:操作成功 false:操作失败(超时)</returns>
        private bool SendOneLine(IComm comm, string command)
        {
            // The terminator is added here, so callers pass the bare command.
            command += "\r\n";
            byte[] sendBuf = Encoding.ASCII.GetBytes(command);

            return comm.Send(sendBuf, sendBuf.Length);
        }

        /// <summary>
        /// Sends one command and reads one reply line, which ReadBasicInfo and ReadChannelInfo use
        /// for every query they make.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            byte[] sendBuf = Encoding.ASCII.GetBytes(command);
            
            bool isOk = comm.Send(sendBuf, sendBuf.Length);
            if (isOk)
            {
                //接收返回值
                isOk = ReceiveLine(comm, out response, timeout);
            }

            //接收反馈值
            if (isOk && response.Length > command.Length - 2)
            {
                // command still includes CR LF, hence the minus 2. For ":DATA:SAMP?", which is 11
                // characters, the reply ":DATA:SAMP 1S" becomes "1S". A reply of 11 characters or
                // fewer is returned whole.
                response = response.Substring(command.Length - 2);
            }

            return isOk;
        }
        #endregion


    }
}
