/*
 * Drives a recorder through a line-based text protocol. Each command goes out as UTF-8 text ending
 * in CRLF. A reply is either one line, where "E0" means success, or a block that starts with an
 * "EA" line and ends with an "EN" line. SetConfig must run before Connect, because Connect splits
 * _commParam.ExtData and Login reads its CommType. Connect then opens the link and logs in,
 * ReadBasicInfo fetches the serial number and scan interval, and ReadChannelInfo builds the
 * channel list. ReadData polls values and keys them by channel numbers packed through
 * ChannelNoHelper. Every receive on an instance writes into the one shared _recvBuffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    public class SMARTDAC : IDeviceComm
    {
        /// <summary>
        /// At 20480 bytes, this is the most one Receive call can return. ReceiveMultiLine appends
        /// chunks, so a block reply may be longer, but a single line must fit.
        /// </summary>
        private const int _bufSize = 1024 * 20;

        /// <summary>
        /// Stays null until SetConfig runs, so Connect and Login dereference it only after that.
        /// </summary>
        private CommParam _commParam;
        /// <summary>
        /// Lines in a data reply whose channel number is not in this list are dropped by ReadData.
        /// </summary>
        private List<ChannelInfo> _channels;
        private byte[] _recvBuffer = new byte[_bufSize];

	    public SMARTDAC()
        {

        }

        public bool Connect(IComm comm, bool reconnect)
        {
            bool ret = comm.Open();
            if (ret)
            {
                ret = false;
                // ExtData is split on commas and fields 1 to 3 are passed as user name, user ID
                // and password; field 0 is not used here. For example, "x,u,id,p" logs in with u,
                // id and p.
                string[] args = _commParam.ExtData.Split(new char[] { ',' });
                if (args.Length >= 4)
                {
                    LoginErrorCode isLogin = Login(comm, args[1], args[2], args[3]);
                    if (isLogin == LoginErrorCode.None)
                    {
                        ret = true;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to connect device."));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to login device in Connect(), ErrorCode:{0}", isLogin));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Login parameter is wrong in Connect(), count:{0}", args.Length));
                }
                // Closes the link when login fails or the parameters are short, so a false result
                // never leaves the link open.
                if (ret == false)
                {
                    comm.Close();
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect device."));
            }
            return ret;
        }

        public bool Disconnect(IComm comm)
        {
            // The Logout result is ignored, so the link is closed and true is returned even when
            // the device never answers "E0".
            Logout(comm);
            comm.Close();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to disconnect device."));
            return true;
        }

        /// <summary>
        /// Only stores the parameters and channel list; comm and interval are not used.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;
            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // devTypes and portNos pair index by index, and configUrl is a format string filled
            // through its {0} placeholder.
            devTypes = new string[] { "YOKOGAWA-GM10", "YOKOGAWA-GP10", "YOKOGAWA-GP20", "YOKOGAWA-GX10", "YOKOGAWA-GX20" };
            portNos = new ushort[] { 34434, 34434, 34434, 34434, 34434 };
            configUrl = "http://{0}";
            id = 40033;
            return true;
        }

        /// <summary>
        /// Marks every entry valid without looking at offlineChannels.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// Reads the serial number with _INF and then the scan interval with SScan?. fifoMode and
        /// timeCalib are always returned false, and the version string is discarded.
        /// </summary>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            string versionNo = "";
            double tempInterval = 1.0;
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            bool ret = true;
            ret = this.ReadSerialNoAndVersion(comm, out serialNo, out versionNo) == GXCommError.None;
            if (ret)
            {
                ret = this.ReadFifoNumAndInterval(comm, out tempInterval) == GXCommError.None;
                if (ret)
                {
                    // The interval arrives in seconds. For example, 0.1 becomes a 100 ms TimeSpan.
                    // If any earlier step failed, the 1 s default stays.
                    interval = new TimeSpan(0, 0, 0, 0, (int)(tempInterval*1000));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read interval in ReadBasicInfo()."));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to read serialNo in ReadBasicInfo()."));
            }

            return ret;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            List<ChannelInfo> chs = new List<ChannelInfo>();
            // Success also requires at least one channel. On failure, callers get an empty list
            // rather than a partial one.
            bool ret = (this.ReadChNumAndDeciPosUnit(comm, out chs) == GXCommError.None) && (chs.Count > 0);
            if (ret)
            {
                channels = chs;
                return ret;
            }
            channels = new List<ChannelInfo>();
            return ret;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// Reads one snapshot with "FData,0". Each value line has a status letter at index 0, a
        /// four-character channel field at index 2, and the value in its last 14 characters.
        /// dataTime is the local clock at the call, not a device time. configChanged and
        /// sessionChanged are always false. Parsing runs whatever ret is, and ret reports only the
        /// transport result.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            string response = "";
            bool ret = this.SendAndRecvMultiLine(comm, "FData,0", out response);
            // ReceiveMultiLine drops the final CRLF, so the last element is "EN", which ends the
            // loop.
            string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                if (line.StartsWith("EA"))
                {
                    continue;
                }
                if (line.StartsWith("EN"))
                {
                    break;
                }
                // Lines shorter than 24 characters and status 'S' lines carry no value and are
                // skipped.
                if (line.Length < 24 || line[0] == 'S')
                {
                    continue;
                }

                string chFullNoStr = line.Substring(2, 4);
                // For example, a field "0001" gives 1 and "A001" gives 0x40000001. The int cast
                // keeps prefix numbers positive because bit 31 is not set on them.
                int channelNo = (int)ChannelNoHelper.Convert(chFullNoStr);
                ChannelInfo ch = _channels.Where(c => c.no == channelNo).FirstOrDefault();
                if (ch == null)
                {
                    continue;
                }
                if (line[0] == 'N' || line[0] == 'D')
                {
                    string dataStr = line.Substring(line.Length - 14, 14);
                    double data = 0;
                    double.TryParse(dataStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out data);
                    // A value that fails to parse is stored as 0. A channel that appears twice in
                    // one reply makes Dictionary.Add throw.
                    dataDict.Add(channelNo, new List<double>() { data });
                }
                else if (line[0] == 'O')//±Over	±over(±9.999999E+37)
                {
                    // Index 19 holds the sign of an over-range reading: '-' is mapped to
                    // double.MinValue and anything else to double.MaxValue.
                    if (line.Length > 19 && line[19] == '-')
                    {
                        dataDict.Add(channelNo, new List<double>() { double.MinValue });
                    }
                    else
                    {
                        dataDict.Add(channelNo, new List<double>() { double.MaxValue });
                    }
                }
                else//±NAN(±9.999E+37)
                {
                    dataDict.Add(channelNo, new List<double>() { double.NaN });
                }

            }
            return ret;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            Console.WriteLine("WriteData");

            return 0;
        }

        #region 登录和退出登录

        /// <summary>
        /// For CT_TCP_NV200, a two-field login is sent first and its reply is consumed by that
        /// call, with the result discarded. The next line read then decides the outcome. "E0" means
        /// logged in, "E1,732:1:0" maps to ReachMaxConnect, "E1,402:1:0" retries with the
        /// three-field form, and "E1,401:1:0" or anything else retries with the two-field form.
        /// </summary>
        public LoginErrorCode Login(IComm comm, string userName, string userID, string password)
        {
            LoginErrorCode isLogin = LoginErrorCode.None;

            if (_commParam.CommType == CommType.CT_TCP_NV200)
            {
                this.LoginImpl(comm, false, userName, userID, password);
            }

            string response;
            // The ReceiveLine result is not checked. On failure, response is "" and falls through
            // to the final two-field retry.
            this.ReceiveLine(comm, out response);

            if (response == "E0")
            {
                isLogin = LoginErrorCode.None;
            }
            else if (response == "E1,732:1:0")
            {
                isLogin = LoginErrorCode.ReachMaxConnect;
            }
            else if (response == "E1,401:1:0")
            {
                isLogin = this.LoginImpl(comm, false, userName, userID, password);
            }
            else if (response == "E1,402:1:0")
            {
                isLogin = this.LoginImpl(comm, true, userName, userID, password);
            }
            else
            {
                isLogin = this.LoginImpl(comm, false, userName, userID, password);
            }

            return isLogin;
        }

        public bool Logout(IComm comm)
        {
            string response;
            string command = "CLogout";
            // Waits up to 10 s for the reply, and success requires exactly "E0".
            bool ret = this.SendAndRecvOneLine(comm, command, out response, 10*1000);
            return ret && (response == "E0");
        }

        #endregion //登录和退出登录

        #region 具体操作
        /// <summary>
        /// With as1Mode, userName, userID and password are sent as three quoted fields. Otherwise
        /// userID is left out, so "u" and "p" give CLogin,'u','p'. A non-"E0" reply maps to
        /// LoginInfoError, and a send or receive failure maps to ConnectError.
        /// </summary>
        private LoginErrorCode LoginImpl(IComm comm, bool as1Mode, string userName, string userID, string password)
        {
            string response;
            string command = "";
            if (as1Mode)
            {
                command = string.Format("CLogin,'{0}','{1}','{2}'", userName, userID, password);
            }
            else
            {
                command = string.Format("CLogin,'{0}','{1}'", userName, password);
            }
            bool ret = this.SendAndRecvOneLine(comm, command, out response, 10*1000);
            LoginErrorCode errCode = LoginErrorCode.None;
            if (ret)
            {
                if (response == "E0")
                {
                    errCode = LoginErrorCode.None;
                }
                else
                {
                    errCode = LoginErrorCode.LoginInfoError;
                }
            }
            else
            {
                errCode = LoginErrorCode.ConnectError;
            }
            return errCode;
        }

        /// <summary>
        /// Takes field 1 of the first data line as the serial number and field 3 as the version.
        /// Any successful transport returns None, even when the block framing does not match, and
        /// then both strings stay "".
        /// </summary>
        private GXCommError ReadSerialNoAndVersion(IComm comm, out string serialNo, out string versionNo)
        {
            string responseStr;
            string command = "_INF";
            serialNo = "";
            versionNo = "";

            bool ret = this.SendAndRecvMultiLine(comm, command, out responseStr);
            if (ret && responseStr.Length > 0)
            {
                string[] lines = responseStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // The block must have at least three elements: "EA", a data line and "EN".
                if (lines.Length > 2 && lines[0] == "EA" && lines[lines.Length - 1] == "EN")
                {
                    string[] props = StringHelper.SplitParamLine(lines[1]);
                    if (props.Length > 1)
                    {
                        serialNo = props[1];
                    }
                    if (props.Length > 3)
                    {
                        versionNo = props[3];
                    }
                }
            }

            if (!ret)
            {
                return GXCommError.CommErr;
            }
            return GXCommError.None;
        }

        /// <summary>
        /// Only the first data line of the SScan? block is parsed. The 1.0 default remains only
        /// when the framing check fails.
        /// </summary>
        private GXCommError ReadFifoNumAndInterval(IComm comm, out double mainMonitorGroupInterval)
        {
            string responseStr;
            string command = "SScan?";
            mainMonitorGroupInterval = 1.0;

            bool ret = this.SendAndRecvMultiLine(comm, command, out responseStr);
            if (ret && responseStr.Length > 0)
            {
                string[] lines = responseStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length > 2 && lines[0] == "EA" && lines[lines.Length - 1] == "EN")
                {
                    int groupNo;
                    double groupInterval;
                    this.ParseScanInterval(lines[1], out groupNo, out groupInterval);
                    mainMonitorGroupInterval = groupInterval;
                }
            }

            if (!ret)
            {
                return GXCommError.CommErr;
            }
            return GXCommError.None;
        }

        /// <summary>
        /// Parses the quote-aware fields after the "SScan," prefix. "SScan,1,100ms" gives group 1
        /// and 0.1 s, while "SScan,1,2s" drops the last character and gives 2. Without the prefix
        /// or a third field, interval stays 0.
        /// </summary>
        private void ParseScanInterval(string response, out int groupNo, out double interval)
        {
            groupNo = 0;
            interval = 0;
            if (response.StartsWith("SScan,"))
            {
                string[] props = StringHelper.SplitParamLine(response);
                if (props.Length > 2)
                {
                    int.TryParse(props[1], out groupNo);
                    if (props[2].EndsWith("ms"))
                    {
                        double.TryParse(props[2].Substring(0, props[2].Length-2), out interval);
                        interval = interval / 1000.0;
                    }
                    else
                    {
                        interval = 1.0;
                        // TryParse writes 0 on failure, so the 1.0 set just above is overwritten
                        // when the text is not a number.
                        double.TryParse(props[2].Substring(0, props[2].Length - 1), out interval);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the channel list from the FChInfo block, using only lines whose status letter is
        /// 'N' or 'D'. It then overlays tag names from three tag queries. I/O tags use the channel
        /// field as is, math tags get an "A" prefix and communication tags a "C" prefix, so they
        /// match the packed numbers FChInfo produced.
        /// </summary>
        private GXCommError ReadChNumAndDeciPosUnit(IComm comm, out List<ChannelInfo> chList)
        {
            chList = new List<ChannelInfo>();

            string responseStr;
            string command = "FChInfo";
            bool ret = this.SendAndRecvMultiLine(comm, command, out responseStr);
            if (ret && responseStr.Length > 0)
            {
                string[] lines = responseStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length > 2 && lines[0] == "EA" && lines[lines.Length - 1] == "EN")
                {
                    for (int i = 1; i < lines.Length - 1; i++)
                    {
                        string line = lines[i];
                        if (line[0] == 'N' || line[0] == 'D')
                        {
                            string chFullNoStr = line.Substring(2, 4);
                            int chNo = (int)ChannelNoHelper.Convert(chFullNoStr);
                            // Defaults until ReadTagInfo overrides them: range 0–200, type 4, and
                            // "CH" plus the channel field as both tag number and comment.
                            ChannelInfo ch = new ChannelInfo() { no = chNo, min = 0, max = 200, tagNo = "CH" + chFullNoStr, tagComment = "CH" + chFullNoStr, type = 4};
                            // The unit spans index 7 through length−4, and the last two characters
                            // are the decimal-point count. For a 20-character line, the unit is
                            // characters 7–16 and the decimals are characters 18–19.
                            string unit = line.Substring(7, line.Length - 10);
                            unit = StringHelper.TrimSpace(unit);
                            ch.unit = StringHelper.ConvertUtf8ToUnicode(unit);
                            int decimalPoint = 0;
                            int.TryParse(line.Substring(line.Length - 2, 2), out decimalPoint);
                            ch.decimalPoint = decimalPoint;
                            chList.Add(ch);
                        }
                    }
                }
                else
                {
                    // A reply without EA/EN framing fails the whole read, so ReadChannelInfo
                    // returns an empty list.
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, "Failed to get configure because FIFO not ready in ReadChNumAndDeciPosUnit().");
                }
            }
            if (ret)
            {
                // Only the I/O tag result feeds ret. Failures of the math and communication tag
                // queries are ignored, and those channels keep their defaults.
                ret = this.ReadTagInfo(comm, "STagIO?", "", chList);
            }
            if (ret)
            {
                this.ReadTagInfo(comm, "STagMath?", "A", chList);
            }
            if (ret)
            {
                this.ReadTagInfo(comm, "STagCom?", "C", chList);
            }
            if (!ret)
            {
                return GXCommError.CommErr;
            }
            return GXCommError.None;
        }

        /// <summary>
        /// Each line must split on plain commas into exactly four fields. Field 1 is the channel
        /// number, and fields 2 and 3 are the quoted comment and tag. A comma inside a quoted
        /// comment gives more than four fields, so that line is skipped. For example, with prefix
        /// "A", field "001" becomes "A001", which matches the math channel FChInfo reported as
        /// 0x40000001. An empty block of only "EA" and "EN" is accepted here.
        /// </summary>
        private bool ReadTagInfo(IComm comm, string command, string chNoPrefix, List<ChannelInfo> chList)
        {
            string responseStr;
            bool ret = this.SendAndRecvMultiLine(comm, command, out responseStr);
            if (ret && responseStr.Length > 0)
            {
                string[] lines = responseStr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length >= 2 && lines[0] == "EA" && lines[lines.Length - 1] == "EN")
                {
                    for (int i = 1; i < lines.Length - 1; i++)
                    {
                        string[] params20 = lines[i].Split(new char[] { ',' });
                        if (params20.Length == 4)
                        {
                            string chFullNoStr = chNoPrefix + params20[1];
                            int chNo = (int)ChannelNoHelper.Convert(chFullNoStr);
                            ChannelInfo ch = chList.Where(c => c.no == chNo).FirstOrDefault();
                            if (ch != null)
                            {
                                string comment = params20[2];
                                comment = StringHelper.TrimSingleQuotationMark(comment);
                                // An empty quoted value leaves the default comment or tag in
                                // place.
                                if (comment.Length > 0)
                                {
                                    ch.tagComment = StringHelper.ConvertUtf8ToUnicode(comment);
                                }
                                string tagNo = params20[3];
                                tagNo = StringHelper.TrimSingleQuotationMark(tagNo);
                                if (tagNo.Length > 0)
                                {
                                    ch.tagNo = StringHelper.ConvertUtf8ToUnicode(tagNo);
                                }
                            }
                        }
                    }
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("Failed to get configure in ReadTagInfo({0}).", command));
                }
            }
            else
            {
                // When the transport succeeded but returned nothing, this logs an error yet the
                // method still returns true.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to get configure in ReadTagInfo(command:{0}, response:{1}).", command, responseStr));
            }
            return ret;
        }

        #endregion //具体操作

        #region 具体通信
        /// <summary>
        /// recv starts at the buffer capacity and the read stops at the first line feed. The last
        /// two characters are taken to be CR LF, so "E0\r\n" (4 bytes) gives "E0". Three bytes or
        /// fewer give "" with the transport result unchanged.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response)
        {
            int recv = _bufSize;
            bool ret = comm.Receive(_recvBuffer, ref recv, new byte[] { 0x0A }, null);
            if (ret && recv > 2)
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, recv);
                /* 去掉换行控制符 */
                response = response.Substring(0, response.Length - 2);
                return ret;
            }
            response = "";
            return ret;
        }

        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int recv = 0;
            // This overload starts recv at 0 and passes a timeout; how recv is used depends on the
            // IComm implementation.
            bool ret = comm.Receive(_recvBuffer, ref recv, timeout, new byte[] { 0x0A }, null);
            if (ret && recv > 2)
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, recv);
                /* 去掉换行控制符 */
                response = response.Substring(0, response.Length - 2);
                return ret;
            }
            response = "";
            return ret;
        }

        /// <summary>
        /// Appends CRLF, sends the command as UTF-8, and reads a reply only if the send succeeded.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            byte[] commandBuf = Encoding.UTF8.GetBytes(command);
            bool ret = comm.Send(commandBuf, commandBuf.Length);
            if (ret)
            {
                ret = this.ReceiveLine(comm, out response, timeout);
            }
            return ret;
        }

        private bool SendAndRecvMultiLine(IComm comm, string command, out string response)
        {
            response = "";
            command += "\r\n";
            byte[] commandBuf = Encoding.UTF8.GetBytes(command);

            bool ret = comm.Send(commandBuf, commandBuf.Length);
            if (ret)
            {
                ret = this.ReceiveMultiLine(comm, out response);
            }
            return ret;
        }

        /// <summary>
        /// Reads chunks of up to _bufSize bytes and appends them until the text ends with "EN\r\n".
        /// A zero-byte read counts as failure. Once at least two characters have arrived, a reply
        /// that does not start with "EA", such as "E1,...", stops the loop with false. The final
        /// CRLF is dropped, so splitting on CRLF leaves "EN" as the last element.
        /// </summary>
        private bool ReceiveMultiLine(IComm comm, out string response)
        {
            response = "";

            bool ret = true;
            int total = 0;
            bool recvAll = false;
            while (ret && !recvAll)
            {
                int recv = 0;
                ret = comm.Receive(_recvBuffer, 0, _bufSize, ref recv) && recv > 0;
                if (ret)
                {
                    string responseTmp = Encoding.UTF8.GetString(_recvBuffer, 0, recv);
                    total += recv;
                    response = response + responseTmp;

                    if (response.Length >= 2 && !response.StartsWith("EA"))
                    {
                        ret = false;
                        break;
                    }
                    if (response.EndsWith("EN\r\n"))
                    {
                        response = response.Substring(0, response.Length - 2);
                        recvAll = true;
                    }
                }
            }
            return ret;
        }
        #endregion //具体通信
    }
}
