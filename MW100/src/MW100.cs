/*
 * Drives a measuring device over a line-oriented ASCII command protocol through an IComm link, as
 * one implementation of IDeviceComm. SetConfig has to store the connection parameters and channel
 * list first. Connect then opens the link and logs in with a user name and password taken from
 * those parameters, and Disconnect logs out and closes it. ReadBasicInfo and ReadChannelInfo query
 * the serial number, sampling interval and channel layout, and ReadData polls current values,
 * matching each reply line against the stored channel list. Commands end with CRLF; single replies
 * are read up to a line feed, multi-line replies are gathered until they run from an EA line to an
 * EN line, all through one shared receive buffer.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelviRix.Driver
{
    /// <summary>
    /// Device driver whose public members are called by the host in a set order: SetConfig, then
    /// Connect, then the read methods, then Disconnect. The receive buffer and the channel list are
    /// instance state shared by every call.
    /// </summary>
    public class MW100 : IDeviceComm
    {
        const int _bufSize = 20480;
        /// <summary>
        /// Shared by every receive method, so each reply overwrites the bytes of the previous one;
        /// replies are turned into strings before the next read.
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// Set only by SetConfig; Connect reads ExtData from it, so Connect fails with a null
        /// reference if SetConfig has not run.
        /// </summary>
        private CommParam _commParam;
        /// <summary>
        /// Lookup table for ReadData; replaced wholesale by SetConfig or UpdateChannelInfo.
        /// </summary>
        private List<ChannelInfo> _channels;

        /// <summary>
        /// Line feed byte that ends a single-line reply in ReceiveLine.
        /// </summary>
        const byte endMark = 0x0A;

        /// <summary>
        /// Performs no check and marks every offline channel valid. channelValids must already hold
        /// at least as many entries as offlineChannels, or the indexer throws.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Empty offlineChannels leaves channelValids untouched.
            for (int c = 0; c < offlineChannels.Count; c++)
            {
                channelValids[c] = true;
            }
        }

        public bool Connect(IComm comm, bool reconnect)
        {
            // The link is opened before any login traffic; a failed open skips login and is only
            // logged.
            bool ret = comm.Open();

            if (ret == true)
            {
                // From here ret turns true only after a successful login, so any parse or login
                // failure falls through to the Close below.
                ret = false;

                // ExtData is a comma-separated list of at least four fields. Field 1 is used as
                // the user name and field 3 as the password; fields 0 and 2 are not read here. For
                // example "a,user,b,pass" logs in as user with pass.
                string[] paramStr = _commParam.ExtData.Split(',');
                if (paramStr.Length >= 4)
                {
                    var connectResult = Login(comm, paramStr[1], paramStr[3]);
                    if (connectResult == LoginErrorCode.None)
                    {
                        ret = true;
                        // Write log
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Succeed to connect device.");
                    }
                    else
                    {
                        // Write log
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Failed to login device in Connect(), ErrorCode:{connectResult}");
                    }
                }
                else
                {
                    // Write log
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Login parameter is wrong in Connect(), param count:{paramStr.Length}");
                }

                // Closes the link that was opened above whenever login did not succeed, so a
                // failed Connect never leaves it open.
                if (ret == false)
                {
                    comm.Close();
                }
            }
            else
            {
                // Write log
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Failed to connect device.");
            }
            return ret;
        }

        /// <summary>
        /// Always returns true. The result of Logout is not checked, and the link is closed even
        /// when the device rejects the CC0 command.
        /// </summary>
        public bool Disconnect(IComm comm)
        {
            // Logout
            Logout(comm);

            // Close connection
            comm.Close();

            // Write log
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Succeed to disconnect device.");

            return true;
        }

        /// <summary>
        /// Returns fixed identification data: one device type string, one port number, a composite
        /// format string with a single {0} placeholder, and a numeric id.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "YOKOGAWA-MW100" };
            portNos = new ushort[] { 34318 };
            configUrl = @"http://{0}";
            id = 40042;
            return true;
        }

        /// <summary>
        /// Makes two queries. "*I" returns the serial number, and "XV1?" is read as a multi-line
        /// reply holding the sampling interval. fifoMode and timeCalib are always false.
        /// </summary>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            fifoMode = false;
            timeCalib = false;
            string chNoStr = "";
            interval = new TimeSpan();
            // Waits up to 10000 ms for the identity line.
            bool ret = SendAndRecvOneLine(comm, "*I", out serialNo, 10000);
            if (ret == true)
            {
                // The serial number is the third comma-separated field. With fewer than three
                // fields, serialNo keeps the whole raw line.
                string[] serialInfo = serialNo.Split(',');
                if (serialInfo.Length >= 3)
                {
                    serialNo = serialInfo[2];
                }
            }

            // This query runs even if the identity query failed, so interval can still be filled
            // when the method returns false.
            bool intervalRet = SendAndRecvMultiLine(comm, "XV1?", out chNoStr);
            if (intervalRet == true)
            {
                string[] paramInfo = chNoStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // The reply must be framed by EA and EN with at least one line in between.
                // Otherwise interval stays zero but the method still counts the query as
                // successful.
                if (paramInfo.Length > 2 && paramInfo[0] == "EA" && paramInfo[paramInfo.Length - 1] == "EN")
                {
                    // Takes the second comma field of the first body line and lowercases it, so a
                    // suffix in upper case also matches below.
                    chNoStr = paramInfo[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1].ToLower();
                    // "ms" has to be tested before "s", because a value such as "500ms" also ends
                    // with "s". "500ms" gives 500 milliseconds and "2s" gives 2 seconds. Any other
                    // suffix leaves interval at zero.
                    if (chNoStr.EndsWith("ms"))
                    {
                        interval = new TimeSpan(0, 0, 0, 0, int.Parse(chNoStr.Replace("ms", "")));
                    }
                    else if (chNoStr.EndsWith("s"))
                    {
                        interval = new TimeSpan(0, 0, 0, int.Parse(chNoStr.Replace("s", "")));
                    }
                }
            }

            // Returns true only when both the identity and the interval commands succeeded at the
            // communication level.
            if (!ret || !intervalRet)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps ReadChNumAndDeciPosUnit and turns its error code into a bool. On failure callers
        /// get an empty list, never a partial one.
        /// </summary>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            List<ChannelInfo> chList = new List<ChannelInfo>();
            // Read channel configuration and decimal point & unit
            bool ret = ReadChNumAndDeciPosUnit(comm, out chList) == GXCommError.None;

            if (ret)
            {
                channels = chList;
                return ret;
            }

            channels = new List<ChannelInfo>();
            return ret;
        }

        /// <summary>
        /// Replaces the list that ReadData matches against, without touching the device.
        /// </summary>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            string response = "";
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            bool ret = SendAndRecvMultiLine(comm, "FD0,001,A300", out response);
            // Read data
            if (ret == true)
            {
                string[] strArray = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // At least EA, two time lines and EN are required. A shorter or unframed reply
                // returns ret unchanged with an empty dictionary.
                if (strArray.Length >= 4 && strArray[0] == "EA" && strArray[strArray.Length - 1] == "EN")
                {
                    // Update data time
                    string strTime = strArray[1];
                    string strSecond = strArray[2];
                    // Joins the second space-separated token of each time line and prefixes "20"
                    // to a two-digit year. If parsing fails, TryParse writes DateTime.MinValue
                    // into dataTime, replacing the DateTime.Now default.
                    DateTime.TryParse(string.Format("20{0} {1}", 
                        strTime.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1],
                        strSecond.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]), out dataTime);
                    // Update channel value
                    if (strArray.Length > 4)
                    {
                        // Starts after the two time lines and stops before the trailing EN line.
                        for (int i = 3; i < strArray.Length - 1; i++)
                        {
                            string lineStr = strArray[i];
                            // Lines shorter than 26 characters are skipped. This keeps the
                            // fixed-position substrings below inside the line, for the non-A
                            // layout at least.
                            if (lineStr.Length >= 26)
                            {
                                char chFlag = lineStr[0];
                                // Get Ch No.
                                string curChName = lineStr.Substring(2, 4);
                                Int32 curChNo = (Int32)ConvertChNo(curChName);

                                // Get Ch info by channel number
                                ChannelInfo chInfo = _channels.Where(c => c.no == curChNo).FirstOrDefault();

                                // Channels the device reports but that are not configured are
                                // ignored.
                                if (chInfo != null)
                                {
                                    // Get Ch value
                                    double curVal = 0;
                                    string curValStr, curOverStr;
                                    // Names starting with 'A' use a 13-character value field whose
                                    // first 9 characters mark overrange. Other names use a
                                    // 10-character field with a 6-character marker. Both fields
                                    // start at column 16.
                                    if (curChName[0] == 'A')
                                    {
                                        curOverStr = lineStr.Substring(16, 9);
                                        curValStr = lineStr.Substring(16, 13);
                                        // Positive and negative overrange markers are reported as
                                        // double.MaxValue and double.MinValue instead of being
                                        // parsed.
                                        if (curOverStr == "+99999999")
                                        {
                                            curVal = double.MaxValue;
                                        }
                                        else if (curOverStr == "-99999999")
                                        {
                                            curVal = double.MinValue;
                                        }
                                        else
                                        {
                                            curVal = ChangeDataToD(curValStr);
                                        }
                                    }
                                    else
                                    {
                                        curOverStr = lineStr.Substring(16, 6);
                                        curValStr = lineStr.Substring(16, 10);
                                        if (curOverStr == "+99999")
                                        {
                                            curVal = double.MaxValue;
                                        }
                                        else if (curOverStr == "-99999")
                                        {
                                            curVal = double.MinValue;
                                        }
                                        else
                                        {
                                            curVal = ChangeDataToD(curValStr);
                                        }
                                    }
                                    // S:scaning  O:over E:error
                                    if (chFlag == 'S' || chFlag == 'O' || chFlag == 'E')
                                    {
                                        // double.NaN
                                        curVal = double.NaN;
                                    }
                                    // A channel number repeated in one reply makes Add throw an
                                    // ArgumentException.
                                    dataDict.Add(curChNo, new List<double>() { curVal });
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Only stores the parameters and channel list for later calls; nothing is sent to the
        /// device and interval is ignored.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;
            return true;
        }

        /// <summary>
        /// Ignores dataDict and only prints a trace line; the return value is always 0.
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // MW100 is a read-only device
            Console.WriteLine("WriteData");
            return 0;
        }

        /// <summary>
        /// Turns a channel name into an integer. For names starting with A or C, the digits after
        /// the letter are parsed and a fixed mask is ORed in, different for each letter, so "A012"
        /// and "C012" give different numbers. Other names are parsed whole, so "0012" gives 12. If
        /// the digits do not parse, the number is 0 before the mask is applied.
        /// </summary>
        public static UInt32 ConvertChNo(string chNoStr)
        {
            UInt32 chNo = 0;
            if (chNoStr.StartsWith("A"))
            {
                UInt32.TryParse(chNoStr.Substring(1, chNoStr.Length - 1), out chNo);
                chNo = chNo | 0x40000000;
            }
            else if (chNoStr.StartsWith("C"))
            {
                UInt32.TryParse(chNoStr.Substring(1, chNoStr.Length - 1), out chNo);
                chNo = chNo | 0x42000000;
            }
            else
            {
                UInt32.TryParse(chNoStr, out chNo);
            }
            return chNo;
        }

        /// <summary>
        /// Parses the value only when it contains an exponent marker 'E'. Any other text returns 0,
        /// and a string with 'E' that is not a valid number makes double.Parse throw.
        /// </summary>
        private double ChangeDataToD(string strData)
        {
            double dTemp = 0;
            if (strData.Contains("E"))
            {
                dTemp = double.Parse(strData);
            }

            return dTemp;
        }

        /// <summary>
        /// Reads the first line the device sends after the link opens, without a timeout. "E0"
        /// means the session needs no login. Any other greeting, including the login-first message,
        /// leads to the CC1 login.
        /// </summary>
        public LoginErrorCode Login(IComm comm, string userName, string password)
        {
            LoginErrorCode loginErrorCode = LoginErrorCode.None;
            string strLine;
            ReceiveLine(comm, out strLine);
            if (strLine == "E0")
            {
                loginErrorCode = LoginErrorCode.None;
            }
            else if (strLine == "E1 501 Login first.")
            {
                loginErrorCode = LoginImpl(comm, userName, password);
            }
            else
            {
                loginErrorCode = LoginImpl(comm, userName, password);
            }

            return loginErrorCode;
        }

        /// <summary>
        /// Sends "CC1,user,password" and waits up to 10000 ms. A reply of "E0" means success, any
        /// other reply means rejected credentials, and a send or receive failure is reported as
        /// ConnectError.
        /// </summary>
        private LoginErrorCode LoginImpl(IComm comm, string userName, string password)
        {
            string response;
            string strCommUser = "";
            strCommUser = string.Format("CC1,{0},{1}", userName, password);
            bool ret = SendAndRecvOneLine(comm, strCommUser, out response, 10000);
            LoginErrorCode loginErrorCode = LoginErrorCode.None;
            if (ret == true)
            {
                if (response == "E0")
                {
                    loginErrorCode = LoginErrorCode.None;
                }
                else 
                {
                    loginErrorCode = LoginErrorCode.LoginInfoError;
                }
            }
            else
            {
                loginErrorCode = LoginErrorCode.ConnectError;
            }

            return loginErrorCode;
        }

        /// <summary>
        /// Sends CC0 and returns true only when the device answers exactly "E0".
        /// </summary>
        public bool Logout(IComm comm)
        {
            string response;
            string strCommUser = "CC0";
            return SendAndRecvOneLine(comm, strCommUser, out response, 10000) && response == "E0";
        }

        /// <summary>
        /// Sends "FE1,001,A300" and builds one ChannelInfo for each body line that starts with N or
        /// D. Each entry is an analog input with a 0 to 100 range and the channel name as tag and
        /// comment. Any failure returns CommErr with an empty or partly filled list.
        /// </summary>
        private GXCommError ReadChNumAndDeciPosUnit(IComm comm, out List<ChannelInfo> chList)
        {
            chList = new List<ChannelInfo>();
            string response;
            string strParameter = "FE1,001,A300";
            bool ret = SendAndRecvMultiLine(comm, strParameter, out response);
            if (ret == true && response.Length > 0)
            {
                string[] strArray = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (strArray.Length > 2 && strArray[0] == "EA" && strArray[strArray.Length - 1] == "EN")
                {
                    for (int i = 1; i < strArray.Length - 1; i++)
                    {
                        string lineStr = strArray[i];
                        // Only lines flagged N or D describe channels; other body lines are
                        // skipped.
                        if (lineStr[0] == 'N' || lineStr[0] == 'D')
                        {
                            string curName = lineStr.Substring(2, 4);
                            Int32 curchNo = (Int32)ConvertChNo(curName);
                            ChannelInfo channelInfo = new ChannelInfo()
                            {
                                no = curchNo,
                                min = 0,
                                max = 100,
                                tagNo = curName,
                                tagComment = curName,
                                type = (Int32)ChannelType.AnalogInput
                            };
                            
                            // The unit text starts at column 6 and stops four characters before
                            // the end of the line, and the last three characters hold the decimal
                            // position. For a 20-character line, the unit is characters 6 to 15
                            // and the decimal position is characters 17 to 19.
                            string curUnit = lineStr.Substring(6, lineStr.Length - 10);
                            curUnit = TrimSpace(curUnit);
                            // Convert ACSII To Unicode
                            channelInfo.unit = ConvertASCIIToUnicode(curUnit);
                            // Replaces the device's two-character degree notation with the Celsius
                            // or Fahrenheit symbol.
                            if (channelInfo.unit == "^C")
                            {
                                channelInfo.unit = "℃";
                            }
                            else if (channelInfo.unit == "^F")
                            {
                                channelInfo.unit = "℉";
                            }
                            // Get Decimal position
                            Int32 deciPoint = 0;
                            // If the last three characters do not parse, the decimal position is
                            // 0.
                            Int32.TryParse(lineStr.Substring(lineStr.Length - 3, 3), out deciPoint);
                            channelInfo.decimalPoint = deciPoint;
                            chList.Add(channelInfo);
                        }
                    }
                }
                else
                {
                    // An unframed reply counts as a failure even though the command itself went
                    // through.
                    ret = false;
                    // Write log
                    LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, $"Failed to get configure because FIFO not ready in ReadChNumAndDeciPosUnit().");
                }
            }
            
            // When the send or receive fails, ret is already false and CommErr is returned without
            // a log entry.
            if (!ret)
            {
                return GXCommError.CommErr;
            }
            return GXCommError.None;
        }

        /// <summary>
        /// Encodes to ASCII, which turns any non-ASCII character into '?', then converts the bytes
        /// to UTF-16 and decodes them. The result is the same text with its non-ASCII characters
        /// replaced.
        /// </summary>
        public static string ConvertASCIIToUnicode(string str)
        {
            byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(str);
            byte[] unicodeByte = System.Text.Encoding.Convert(System.Text.Encoding.ASCII, System.Text.Encoding.Unicode, asciiBytes);
            return Encoding.Unicode.GetString(unicodeByte);

        }

        /// <summary>
        /// Removes trailing space characters only; leading spaces, tabs and other whitespace stay.
        /// "mV   " becomes "mV", and a string of only spaces becomes "".
        /// </summary>
        public static string TrimSpace(string str)
        {
            int strLenth = str.Length;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (str[i] != ' ')
                {
                    break;
                }
                strLenth--;
            }
            return str.Substring(0, strLenth);
        }

        /// <summary>
        /// Reads one reply up to the line feed, with up to the whole buffer size allowed and no
        /// timeout argument. The last two characters are dropped as the CRLF ending. A reply of two
        /// bytes or fewer, or a failed read, gives an empty string.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response)
        {
            int iLength = _bufSize;
            bool ret = comm.Receive(_recvBuffer, ref iLength, new byte[] { endMark }, null);
            if (ret == true && iLength > 2)
            {
                response = System.Text.Encoding.ASCII.GetString(_recvBuffer, 0, iLength);
                response = response.Substring(0, response.Length - 2);
                return ret;
            }
            response = "";
            return ret;
        }

        /// <summary>
        /// Same as the other overload, but passes a timeout in milliseconds and starts with a
        /// length of 0.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int iLength = 0;
            bool ret = comm.Receive(_recvBuffer, ref iLength, timeout, new byte[] { endMark }, null);
            if (ret == true && iLength > 2)
            {
                response = System.Text.Encoding.ASCII.GetString(_recvBuffer, 0, iLength);
                response = response.Substring(0, response.Length - 2);
                return ret;
            }
            response = "";
            return ret;
        }

        /// <summary>
        /// Appends CRLF, sends the command as ASCII, then reads one line with the given timeout. No
        /// reply is read if the send fails.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            byte[] cmdBytes = Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(cmdBytes, cmdBytes.Length);
            if (ret == true)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }

            return ret;
        }

        /// <summary>
        /// Appends CRLF, sends the command as ASCII, then gathers a multi-line framed reply.
        /// </summary>
        private bool SendAndRecvMultiLine(IComm comm, string command, out string response)
        {
            response = "";
            command += "\r\n";
            byte[] cmdBytes = Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(cmdBytes, cmdBytes.Length);
            // Receive
            if (ret == true)
            {
                ret = ReceiveMultiLine(comm, out response);
            }
            return ret;
        }

        /// <summary>
        /// Appends received chunks, decoded as UTF-8, until the text ends with "EN\r\n". The final
        /// CRLF is then removed, so splitting on CRLF yields EA first and EN last. A failed or
        /// empty receive ends the loop with false.
        /// </summary>
        private bool ReceiveMultiLine(IComm comm, out string response)
        {
            response = "";
            bool bRecvSucceed = true;
            int iReadBufLen = 0;
            bool bRecvFinish = false;
            while (bRecvSucceed && !bRecvFinish)
            {
                int recvLength = 0;
                bRecvSucceed = comm.Receive(_recvBuffer, 0, _recvBuffer.Length, ref recvLength) && recvLength > 0;
                if (bRecvSucceed)
                {
                    string strRead = Encoding.UTF8.GetString(_recvBuffer, 0, recvLength);
                    iReadBufLen += recvLength;
                    response += strRead;
                    // Stops as soon as two characters are available that do not start with EA, so
                    // an error reply returns false instead of waiting for an EN line that never
                    // comes.
                    if (response.Length >= 2 && !response.StartsWith("EA"))
                    {
                        bRecvSucceed = false;
                        break;
                    }
                    if (response.EndsWith("EN\r\n"))
                    {
                        response = response.Substring(0, response.Length - 2);
                        bRecvFinish = true;
                    }
                }
            }
            return bRecvSucceed;
        }
    }

    /// <summary>
    /// Outcome of Login and LoginImpl. Only None, ConnectError and LoginInfoError are produced in
    /// this code.
    /// </summary>
    public enum LoginErrorCode
    {
        /// <summary>
        /// No Error
        /// </summary>
        None,

        /// <summary>
        /// ConnectMsg error
        /// </summary>
        ConnectError,

        /// <summary>
        /// Login custom Info. error
        /// </summary>
        LoginInfoError,

        /// <summary>
        /// the number of Max Connect
        /// </summary>
        ReachMaxConnect
    }

    /// <summary>
    /// Outcome of ReadChNumAndDeciPosUnit, which returns only None or CommErr here.
    /// </summary>
    public enum GXCommError
    {
        /// <summary>
        /// No Error
        /// </summary>
        None,

        /// <summary>
        /// Communication error
        /// </summary>
        CommErr,

        /// <summary>
        /// Parameters Error
        /// </summary>
        CommandErr,

        /// <summary>
        /// Device Type Error
        /// </summary>
        ErrDevType,

        /// <summary>
        /// Measure mode Error
        /// </summary>
        ErrMeasMode,

        /// <summary>
        /// Monitor Group Configuration Error
        /// </summary>
        ErrMonitorGroupConfig
    }
}
