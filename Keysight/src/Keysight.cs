/*
 * Drives a scanning data-acquisition instrument with SCPI, over a socket or over a SyncTMComm link
 * such as RS232. SetConfig has to run first: it adjusts the CommParam, and every send reads its
 * CommType to choose the terminator (\n for sockets, \r otherwise). Connect aborts any running
 * scan, turns on relative-time, channel and alarm fields in readings, and starts scanning.
 * ReadChannelInfo parses the scan list and queries each channel's function to set a unit. ReadData
 * reads the buffered readings with R?, keys them by channel number, and timestamps them from the
 * scan start time. After exceptions, Check_Error empties the instrument's error queue.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace MelviRix.Driver
{
    public class Keysight : IDeviceComm
    {
        /// <summary>
        /// Created in Connect and used for all traffic. The public methods ignore their IComm
        /// argument.
        /// </summary>
        private IComm tmComm;
        private byte[] _recvBuffer = new byte[_bufSize];
        private const int _bufSize = 1024 * 20;
        private CommParam _commParam;
        private List<ChannelInfo> _channels;

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool Connect(IComm comm, bool reconnect)
        {
            // SyncTMComm is always set up first. For SOCKET links it is then replaced by a
            // SyncSocket, so only non-socket links actually use it.
            tmComm = new SyncTMComm();
            bool result = false;
            if (_commParam != null)
            {
                ((SyncTMComm)tmComm).Setup(_commParam, 5000);
                result = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, "_commParam is null.");
            }
            if (_commParam != null && _commParam.CommType == CommType.SOCKET)
            {
                tmComm = new SyncSocket(_commParam.Ethernet.Host, (int)_commParam.Ethernet.Port, 5000, _commParam);
            }
            if (result)
            {
                result = tmComm.Open();
            }

            if (result)
            {
                // ABORt stops any scan in progress before the reading format is changed.
                result = SendOneLineString(tmComm, "ABORt");
                if(result)
                {
                    // With these four settings, each reading in an R? reply carries value,
                    // relative time, channel and alarm. ReadData walks the reply in groups of four
                    // for that reason.
                    result = SendOneLineString(tmComm, "FORMat:READing:TIME:TYPE RELative");
                    result = SendOneLineString(tmComm, "FORMat:READing:TIME ON");
                    result = SendOneLineString(tmComm, "FORMat:READing:CHANnel ON");
                    result = SendOneLineString(tmComm, "FORMat:READing:ALARm ON");
                    if (result)
                    {
                        // Starts the scan so that readings build up for ReadData.
                        result = SendOneLineString(tmComm, "INITiate");
                    }
                }
                if (!result)
                {
                    tmComm.Close();
                }            
            }
            else
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, "Failed to connect device.");
            }

            return result;
        }

        /// <summary>
        /// Joins successive error replies in the text that Check_Error returns.
        /// </summary>
        private const string endMark = "\r\n";

        /// <summary>
        /// Queries SYSTem:ERRor? until a reply is empty or starts with "+0,". Replies "-113,x" then
        /// "+0,y" return "-113,x\r\n+0,y". The accumulated text is logged on each pass, and *CLS is
        /// sent only if an error was seen. Exceptions are logged and never rethrown.
        /// </summary>
        public string Check_Error(IComm comm)
        {
            bool isHaveError = false;
            string strError = String.Empty;
            try
            {
                string result="";
                SendAndRecv(tmComm, "SYSTem:ERRor?", out result);
                strError = result;
                while (result.Length!=0&&!result.StartsWith("+0,"))
                {
                    isHaveError = true;
                    SendAndRecv(tmComm, "SYSTem:ERRor?", out result);
                    strError = strError +endMark+result;
                    LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, "发生错误:" + strError);
                }
                
                if (isHaveError)
                {
                    //清除SCPI命令错误
                    SendOneLineString(tmComm, "*CLS");
                }          
            }
            catch (Exception)
            {
                
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, "获取错误信息失败.");
            }
            return strError;
        }
        public bool Disconnect(IComm comm)
        {
            // Stops the scan before closing. The send result is ignored, and Disconnect always
            // returns true.
            SendOneLineString(tmComm, "ABORt");
            tmComm.Close();

            LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Info, "Succeed to disconnect device.");
            return true;
        }

        /// <summary>
        /// Returns fixed identification values. configUrl holds a {0} format placeholder.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "KEYSIGHT-34970A", "KEYSIGHT-34972A" };
            portNos = new ushort[] { 5024, 5025 };
            configUrl = "http://{0}";
            id = 40043;
            return true;
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            fifoMode = false;
            timeCalib = false;
            serialNo = "";
            //获取采集间隔时间 单位s
            string result = "";
            // If TRIGger:TIMer? fails, this 10-second default is returned along with false.
            interval = new TimeSpan(0, 0, 10);
            if (SendAndRecv(tmComm, "TRIGger:TIMer?", out result))
            {
                // The reply is parsed to seconds and split at the decimal point. For 90061.5:
                // 90061 % 86400 = 3661, which gives 1 h 1 min 1 s. The fraction digits "5" are
                // parsed as an integer, so they add 5 ms. Whole days are dropped.
                string[] temp = ChangeDataToD(result).ToString(CultureInfo.InvariantCulture).Split('.');
                int totalsecond = Int32.Parse(temp[0]);
                int msecond = 0;
                int secondOfDay = totalsecond % (24 * 60 * 60);
                int hour = secondOfDay / 3600;
                int minute = (secondOfDay % 3600) / 60;
                int second = secondOfDay % 60;

                if(temp.Length==2)
                {
                     msecond=Int32.Parse(temp[1]);
                }
                 
                 interval = new TimeSpan( 0, hour, minute, second, msecond);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool res = false;
            var chs = new List<ChannelInfo>();
            try
            {
                string result = "";
                // The scan list is read as a block. "(@101,102)" loses the @, the text between the
                // outer parentheses is split, and this yields channels 101 and 102.
                if (SendOneLineString(tmComm, "ROUTe:SCAN?") && RecvBlockData(tmComm, out result))
                {
                    if (string.IsNullOrWhiteSpace(result) == false)
                    {
                        result = result.Replace("@", "");
                        int start = result.IndexOf('(');
                        int end = result.LastIndexOf(')');
                        if (start >= 0 && end > 0)
                        {
                            result.Substring(start + 1, end - 1 - start).Split(',').ToList().ForEach(t =>
                            {
                                string res1 = "";
                                // A channel is added only if its CONF? reply arrives. res becomes
                                // true once at least one channel has been added. A non-numeric
                                // channel id makes Int32.Parse throw, which ends the loop and
                                // leaves only the channels gathered so far.
                                if (SendAndRecv(tmComm, String.Format("CONF? (@{0})", t), out res1))
                                {
                                    res1 = res1.Replace("\"", "");
                                    string[] strs = res1.Split(',');
                                    if (strs.Length == 2)
                                    {
                                        ChangeDataToD(strs[0].Split(' ')[1]);
                                        ChangeDataToD(strs[1]);
                                    }
                                    else if (strs.Length == 4)
                                    {
                                        ChangeDataToD(strs[2]);
                                        ChangeDataToD(strs[3]);
                                    }
                                    ChannelInfo channel = new ChannelInfo
                                    {
                                        no = Int32.Parse(t),
                                        min = 0d,
                                        max = 200d,
                                        tagNo = "CH" + t,
                                        tagComment = "CH" + t,
                                        type = CurveType.Online,
                                        decimalPoint = 5,
                                    };
                                    // The first comma field names the function. Only an exact
                                    // "TEMP TC" triggers a UNIT:TEMP? query.
                                    if (strs[0] == "TEMP TC")
                                    {
                                       string unit = "";
                                       if (SendAndRecv(tmComm, String.Format("UNIT:TEMP? (@{0})", t), out unit))
                                        {
                                            // Only C, F and K map to a unit; any other reply
                                            // leaves unit unset.
                                            switch (unit)
                                            {
                                                case "C":
                                                    channel.unit = "°C";
                                                    break;
                                                case "F":
                                                    channel.unit = "°F";
                                                    break;
                                                case "K":
                                                    channel.unit = "K";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The unit is chosen by the prefix of the function field.
                                        // A field that matches no prefix leaves unit unset.
                                        if (strs[0].StartsWith("VOLT"))
                                        {
                                            channel.unit = "V";
                                        }
                                        else if (strs[0].StartsWith("RES"))
                                        {
                                            channel.unit = "Ω";
                                        }
                                        else if (strs[0].StartsWith("RES"))
                                        {
                                            channel.unit = "MΩ";
                                        }
                                    }

                                    System.Console.WriteLine(res1);
                                    chs.Add(channel);
                                    res = true;
                                }
                            });
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Empties the instrument error queue before logging, so later commands do not
                // inherit stale errors.
                Check_Error(tmComm);
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, String.Format("Failed to ReadChannelInfo. Exception:{0}", ex.Message));
            }
            channels = chs;
            return res;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            bool res = false;
            //获取采集时间,方法1，获取扫描时间
            dataTime = DateTime.MinValue;
            string datestr, timestr;
            //读取时间
            if (SendAndRecv(tmComm, "SYSTem:DATE?", out datestr) &&
                SendAndRecv(tmComm, "SYSTem:TIME?", out timestr))
            {
                dataTime = DateTime.ParseExact(datestr + " " + timestr, "yyyy,MM,dd HH,mm,ss.fff",
                    CultureInfo.InvariantCulture);
            }

            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            try
            {
                string result = "";
                // "+0" means no readings are stored. In that case false is returned with an empty
                // dictionary.
                if (SendAndRecv(tmComm, "DATA:POIN?", out result) && result != "+0")
                {
                    string scanTime = "";
                    // The result of this query is not checked. If it fails, scanTime stays "" and
                    // the ParseExact below throws into the catch.
                    SendAndRecv(tmComm, "SYST:TIME:SCAN?", out scanTime);   //获取扫描时间
                    if (SendOneLineString(tmComm, "R?") && RecvBlockData(tmComm, out result))
                    {
                        // The scan start time replaces the clock time read above.
                        dataTime = DateTime.ParseExact(scanTime, "yyyy,MM,dd,HH,mm,ss.fff", CultureInfo.InvariantCulture);
                        //valueIndex表示扫描通道对应channel里面的值, 34970A的返回结果中的每一组包含（值，相对时间，扫描通道号）,34972A的返回结果包含(值，相对时间，扫描通道号，报警标志)
                        string[] valueIndex = result.Split(',');
                        double itime = 0;
                        // For "+2.1E+01 C,+0.5,101,0,+2.2E+01 C,+1.0,102,0", the value is cut at
                        // the space. The result is 101 → [21] and 102 → [22], with itime ending at
                        // 1.0.
                        for (int i = 0; i < valueIndex.Length; i = i + 4)
                        {
                            // Skips a trailing incomplete group. With 10 fields, i = 8 fails 8 <
                            // 7.
                            if (i < valueIndex.Length - 3)
                            {
                                itime=Double.Parse(valueIndex[i + 1], CultureInfo.InvariantCulture);
                                string strdata=valueIndex[i].Split(' ')[0];
                                double data = ChangeDataToD(strdata);
                                // A later reading for the same channel replaces the earlier one,
                                // so each list holds one value.
                                if (dataDict.ContainsKey(Convert.ToInt32(valueIndex[i + 2])))
                                {
                                    dataDict[Convert.ToInt32(valueIndex[i + 2])] = new List<double> { data };
                                }
                                else
                                {
                                    dataDict.Add(Convert.ToInt32(valueIndex[i + 2]), new List<double> { data });
                                }
                            }
                        }
                        // itime is the relative time of the last reading processed, in seconds. In
                        // the example above, 1.0 adds 1000 ms to the scan start time.
                        dataTime = dataTime.AddMilliseconds(itime * 1000);
                        res = dataDict.Count > 0;
                        int jj = _channels.Count;
                    }
                }
                
            }
            catch (Exception ex)
            {
                // After any exception, res reports only whether ABORt was sent, not whether data
                // was read.
                string erro=Check_Error(tmComm);
                res= SendOneLineString(tmComm, "ABORt");
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, String.Format("Failed to ReadData. Exception:{0}", ex.Message));
            }
            return res;
        }
        /// <summary>
        /// 将返回的科学计数"+9.90000000E+37"，"-9.90000000E+37"设置为double.maxvalue和double.minvalue，无法解析时为NaN
        /// </summary>
        private double ChangeDataToD(string strData)
        {
            // Examples: "+9.90000000E+37" gives double.MaxValue, "-9.90000000E+37" gives
            // double.MinValue, "abc" gives NaN. Parsing uses the invariant culture.
            double res = 0;
            // Trimming lets padded replies still match the exact sentinel strings. A differently
            // written value such as "+9.9E+37" is parsed normally as 9.9e37.
            string data = strData.Trim();
            if (data == "+9.90000000E+37")
            {
                return res = double.MaxValue;
            }
            else if (data == "-9.90000000E+37")
            {
                return res = double.MinValue;
            }
            else if (Double.TryParse(data, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out res) == false)
            {
                return res = double.NaN;
            }

            return res;
        }

        /// <summary>
        /// Changes param in place. Uart becomes RS232 with a trim size of 2, and every other type
        /// gets 1.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            if (param.CommType == CommType.Uart)
            {
                param.CommType = CommType.RS232;
                param.TMTrimTailSize = 2;
            }
            else
            {
                param.TMTrimTailSize = 1;
            }
            if (param.CommType == CommType.RS232)
            {
                // "COM3" is lowercased to "com3", and removing "com" leaves 3.
                param.TMRS232.Port = short.Parse(param.RS232.Port.ToLower().Replace("com", ""));
                TMBaudRate tmRate;
                // A baud of 9600 must match the enum name "Baud_9600". An unknown rate returns
                // false before anything is stored.
                if (Enum.TryParse("Baud_" + param.RS232.BaudRate, out tmRate) == false)
                {
                    return false;
                }
                param.TMRS232.Format = TMFormat.BIT_8None;
                // Only one stop bit with None, Even or Odd parity changes the format. Any other
                // combination keeps BIT_8None.
                if (param.RS232.StopBits == StopBits.One)
                {
                    switch (param.RS232.Parity)
                    {
                        case Parity.None:
                            param.TMRS232.Format = TMFormat.BIT_8_None;
                            break;
                        case Parity.Even:
                            param.TMRS232.Format = TMFormat.RS232_8E1;
                            break;
                        case Parity.Odd:
                            param.TMRS232.Format = TMFormat.BIT_8_Odd;
                            break;
                        case Parity.Mark:
                        case Parity.Space:
                        default:
                            break;
                    }
                }
                // Serial links always use CTS/RTS handshaking.
                param.TMRS232.HandShake = TMHandShake.CTS_RTS;
                param.TMRS232.BaudRate = tmRate;
            }
            _channels = channels;
            _commParam = param;


            return true;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            return 0;
        }

        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool result = SendOneLineString(comm, command);
            if (result)
            {
                result = RecvOneLineString(comm, out dataValue);
            }
            return result;
        }

        /// <summary>
        /// Reads _commParam, so SetConfig must have run before any command is sent.
        /// </summary>
        private bool SendOneLineString(IComm comm, string command)
        {
            if (_commParam.CommType == CommType.SOCKET)
            {
                return comm.SendString(command + "\n");
            }
            return comm.SendString(command + "\r");//34972A 不是\n
        }

        /// <summary>
        /// The block bytes are returned as ASCII text. ReadChannelInfo and ReadData then parse that
        /// text.
        /// </summary>
        private bool RecvBlockData(IComm comm, out string dataValue)
        {
            dataValue = "";
            byte[] buffer = null;
            if (comm.ReceiveSCPIBlock(out buffer, 0, 1024 * 2) && buffer != null)
            {
                dataValue = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passed only on socket reads.
        /// </summary>
        private readonly byte[] headTrimBytes = { 0, 10,13 };//34972A读取数据的时候前面会有一个间隔符
        /// <summary>
        /// Cuts the reply at the first \r, or else at the first \n. For "+0,x\r\n" it returns
        /// "+0,x". A reply with neither terminator keeps its text but returns false.
        /// </summary>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            bool res = false;
            if (_commParam.CommType == CommType.SOCKET)
            {
                res= comm.RecvString(out dataValue, headTrimBytes, (byte[])null);
            }
            else
            {
                res=comm.RecvString(out dataValue, (byte[])null, (byte[])null);//34972A 不是\n
            }

            if (dataValue.IndexOf("\r") >= 0)
            {
                dataValue = dataValue.Substring(0, dataValue.IndexOf("\r"));
            }
            else if (dataValue.IndexOf("\n") >= 0)
            {
                dataValue = dataValue.Substring(0, dataValue.IndexOf("\n"));
            }
            else
            {
                res = false;
            }
            
            return res;
        }
    }
}
