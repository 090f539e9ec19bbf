using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelviRix.Driver
{
    /// <summary>
    /// Equipment communication process
    /// </summary>
    public class DAQSTATION : IDeviceComm
    {
        /// <summary>
        /// Every send-and-receive helper that takes a timeout passes this value, in milliseconds as
        /// handed to IComm, so the full login sequence and logout share the same 10 s limit.
        /// </summary>
        private const int _timeout = 10000;
        private const int _bufSize = 20480;
        private CommParam _commParam;
        private List<ChannelInfo> _channels;
        /// <summary>
        /// One buffer is reused for every receive, so responses must be turned into strings before
        /// the next receive call overwrites them.
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];

        /// <summary>
        /// Default constructor
        /// </summary>
        public DAQSTATION()
        {
        }
        
        #region Implementation of IDeviceComm interface

        /// <summary>
        /// Connect to device.
        /// </summary>
        /// <param name="comm">Object of IComm</param>
        /// <param name="reconnect">the communication is reconnecting</param>
        /// <returns>If succeeds, return true; otherwise false</returns>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool ret = comm.Open();
            if(ret)
            {
                ret = false;

                // login
                string[] loginParam = _commParam.ExtData.Split(',');
                // ExtData is split on commas and fields 1 to 3 are user name, user ID and
                // password; field 0 is never read, so fewer than four fields fails the login
                // without contacting the device.
                if(loginParam.Length >= 4)
                {
                    LoginErrorCode errorCode = this.Login(comm, loginParam[1], loginParam[2], loginParam[3]);
                    if (errorCode == LoginErrorCode.None)
                    {
                        ret = true;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("Failed to login device in Connect(), ErrorCode:{0}", errorCode));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Login parameter is wrong in Connect(), count:{0}", loginParam.Length));
                }

                // An opened port is closed again on any login failure, so a false return never
                // leaves the connection open.
                if (!ret)
                {
                    comm.Close();
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            return ret;
        }

        /// <summary>
        /// Disconnect from device.
        /// </summary>
        /// <param name="comm">Object of IComm</param>
        /// <returns>If succeeds, return true; otherwise false</returns>
        public bool Disconnect(IComm comm)
        {
            // The logout result is ignored and the port is always closed, so Disconnect reports
            // success even when the device did not answer "E0".
            Logout(comm);
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");
            return true;
        }
        
        /// <summary>
        /// Set comm parameter and channel information.
        /// </summary>
        /// <param name="comm">Object of IComm</param>
        /// <param name="param">The comm parameter to be set</param>
        /// <param name="interval">Comm interval</param>
        /// <param name="channels">Channel information</param>
        /// <returns>If succeeds, return true; otherwise false</returns>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;

            return true;
        }

        /// <summary>
        /// Get device driver info.
        /// </summary>
        /// <param name="devTypes">The device types this driver supports</param>
        /// <param name="portNos">The port number list</param>
        /// <param name="configUrl">configUrl format</param>
        /// <param name="id">internal id</param>
        /// <returns>If succeeds, return true; otherwise false</returns>
        public bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] 
            {
                "YOKOGAWA-DX1000", "YOKOGAWA-DX1000N", "YOKOGAWA-DX2000",
                "YOKOGAWA-MV1000", "YOKOGAWA-MV2000", "YOKOGAWA-FX1000"
            };
            // Each entry lines up by index with devTypes, so both arrays must keep the same length
            // and order.
            portNos = new UInt16[] {34260, 34260, 34260, 34260, 34260, 34260 };
            configUrl = "http://{0}";
            id = 40050;
            return true;
        }

        /// <summary>
        /// Check channel config on session startup.
        /// </summary>
        /// <param name="offlineChannels">Offline channel information</param>
        /// <param name="channelValids">Check results</param>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every slot is set to true without looking at offlineChannels, so a saved
            // configuration never fails this check.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// Read basic information from device when connecting.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="serialNo">The serial number</param>
        /// <param name="interval">Configure interval</param>
        /// <param name="fifoMode">FIFO mode</param>
        /// <param name="timeCalib">Time calibrate mode</param>
        /// <returns>result</returns>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            string serialVersionNo = "";
            double groupInterval = 1.0;
            serialNo = "";
            interval = TimeSpan.FromSeconds(1.0d);
            fifoMode = false;
            timeCalib = false;

            // Read serial number and version
            bool result = this.ReadSerialNoAndVersion(comm, out serialNo, out serialVersionNo) == CommError.None;
            if (result)
            {
                // Read scan interval
                result = (this.ReadFifoNumAndInterval(comm, out groupInterval) == CommError.None);
                if (result)
                {
                    // The interval is in seconds and is converted to whole milliseconds,
                    // truncating any fraction; for example 0.5 gives 500 ms and 2 gives 2000 ms.
                    interval = new TimeSpan(0, 0, 0, 0, (int)(groupInterval * 1000));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to read interval in ReadBasicInfo().");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to read serialNo in ReadBasicInfo().");
            }

            return result;
        }

        /// <summary>
        /// Read channel infomation from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="channels">The out list of channel information</param>
        /// <returns>result</returns>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            List<ChannelInfo> tmpChannels = new List<ChannelInfo>();

            // Get channel number, decimal point & unit
            bool result = this.ReadChNumAndDeciPosUnit(comm, out tmpChannels) == CommError.None;
            if (result)
            {
                channels = tmpChannels;
                return result;
            }

            channels = new List<ChannelInfo>();
            return false;
        }

        /// <summary>
        /// Update channel info from session.
        /// </summary>
        /// <param name="channels">Channel information</param>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// Read data from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="dataTime">The time tag of data</param>
        /// <param name="dataDict">The data dict</param>
        /// <param name="configChanged">Flag for whether device configure changed</param> 
        /// <param name="sessionChanged">Flag for whether session need to reconnect</param>
        /// <returns>result</returns>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            string response = "";

            // The line split and parse below run even when the exchange failed; on failure the
            // response is empty and yields no data, and the false result is still returned.
            bool result = this.SendAndRecvMultiLine(comm, "FD0", out response);
            string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                // The "EA" header is skipped, and the "EN" terminator ends the scan so nothing
                // after it is parsed.
                if (!line.StartsWith("EA"))
                {
                    if (line.StartsWith("EN"))
                    {
                        break;
                    }
                    else if (!line.StartsWith("DATE") && !line.StartsWith("TIME") && line.Length >= 24 && line[0] != 'S')
                    {
                        // Characters 2 to 4 hold a three-digit channel number such as "001";
                        // int.Parse throws if they are not digits.
                        string chStr = line.Substring(2, 3);
                        int chNo = int.Parse(chStr);
                        // Channels missing from the configured list are ignored, so values only
                        // come back for channels set through SetConfig or UpdateChannelInfo.
                        var channel = _channels.Where(c => c.no == chNo).FirstOrDefault();
                        if (channel != null)
                        {
                            // 'N' and 'D' lines carry a value in their last 12 characters; if that
                            // text does not parse the value is 0.0 and no error is raised.
                            if (line[0] == 'N' || line[0] == 'D')
                            {
                                string dataStr = line.Substring(line.Length - 12, 12);
                                double data = 0.0;
                                double.TryParse(dataStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out data);
                                // Add throws if the same channel number appears twice in one
                                // response.
                                dataDict.Add(chNo, new List<double> { data });
                            }
                            else if (line[0] == 'O')
                            {
                                // An 'O' status line marks overrange and is reported as
                                // double.MaxValue instead of a reading.
                                dataDict.Add(chNo, new List<double> { double.MaxValue });
                            }
                            else
                            {
                                // Any other status letter is treated as an error reading and
                                // reported as NaN.
                                dataDict.Add(chNo, new List<double> { double.NaN });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Write data to device.
        /// The input key must be ChIndex but not ChNo.
        /// </summary>
        /// <param name="comm">Object of IComm</param>
        /// <param name="dataDict">
        /// The data to write.
        /// key is ChIndex and value is data to write.
        /// </param>
        /// <returns>0: success, others: fail</returns>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            Console.WriteLine("WriteData");
            return 0;
        }
        #endregion

        #region Member methods

        /// <summary>
        /// Login to device
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="userName">The user name</param>
        /// <param name="userID">The user ID</param>
        /// <param name="password">The password</param>
        /// <returns>The error code</returns>
        public LoginErrorCode Login(IComm comm, string userName, string userID, string password)
        {
            // Attach
            LoginErrorCode retCode = LoginErrorCode.None;
            string response;
            // The first line after connecting is read with no explicit timeout; its prefix tells
            // whether the device first wants an admin or setting login level to be sent.
            ReceiveLine(comm, out response);
            if (response.StartsWith("E1 402 ") || response.StartsWith("E1 406 "))
            {
                string loginLevel = "";

                if (response.StartsWith("E1 402 "))
                {
                    // In the case of "admin login"
                    loginLevel = "admin";
                }
                else if (response.StartsWith("E1 406 "))
                {
                    // In the case of "setting login"
                    loginLevel = "setting";
                }

                SendAndRecvOneLine(comm, loginLevel, out response, _timeout);
            }

            // "E0" means no login is needed. "E1 400 " asks for a name, and any other reply,
            // including an empty one from a failed receive, is treated as a connection error.
            if (response == "E0")
            {
                retCode = LoginErrorCode.None;
            }
            else if (response.StartsWith("E1 400 "))
            {
                // Login name
                SendAndRecvOneLine(comm, userName, out response, _timeout);

                // The loop runs at most once because every path ends in a break; it is used only
                // so the login steps can stop early.
                while (true)
                {
                    // After the name the device may ask for an ID (405), go straight to a password
                    // (401), or accept at once (E0).
                    if (response.StartsWith("E1 405 ") || response.StartsWith("E1 401 ") || response.StartsWith("E0"))
                    {
                        // Login ID
                        if (response.StartsWith("E1 405 "))
                        {
                            SendAndRecvOneLine(comm, userID, out response, _timeout);

                            // After the ID is sent, only a password prompt (401) lets login
                            // continue; any other reply, including a bare "E0", counts as bad
                            // login data.
                            if (response.StartsWith("E1 401 "))
                            {
                                retCode = LoginErrorCode.None;
                            }
                            else
                            {
                                retCode = LoginErrorCode.LoginInfoError;
                                break;
                            }
                        }

                        // Password
                        if (retCode == LoginErrorCode.None)
                        {
                            if (response.StartsWith("E1 401 "))
                            {
                                SendAndRecvOneLine(comm, password, out response, _timeout);

                                if (response == "E0")
                                {
                                    retCode = LoginErrorCode.None;
                                }
                                else
                                {
                                    retCode = LoginErrorCode.LoginInfoError;
                                    break;
                                }
                            }
                        }

                        break;
                    }
                    else
                    {
                        retCode = LoginErrorCode.LoginInfoError;
                        break;
                    }
                }
            }
            else
            {
                retCode = LoginErrorCode.ConnectError;
            }
            return retCode;
        }

        /// <summary>
        /// Logout to device
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <returns>If succeeds, return true; otherwise false</returns>
        public bool Logout(IComm comm)
        {
            string response;
            string command = "CC0";

            return this.SendAndRecvOneLine(comm, command, out response, _timeout) && response == "E0";
        }

        /// <summary>
        /// Read serial number and version number of device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="serialNo">Serial number</param>
        /// <param name="versionNo">Version number</param>
        /// <returns>result</returns>
        private CommError ReadSerialNoAndVersion(IComm comm, out string serialNo, out string versionNo)
        {
            string response;
            string command = "*I";

            serialNo = "";
            versionNo = "";

            bool result = this.SendAndRecvOneLine(comm, command, out response, _timeout);
            if (result && response.Length > 0)
            {
                string[] retParams = StringHelper.SplitParamLine(response);
                // The serial number is the third comma-separated field and the version the fourth;
                // if the reply has fewer fields they stay empty and the call still succeeds.
                if (retParams.Length > 2)
                {
                    serialNo = retParams[2].Trim();
                }

                if (retParams.Length > 3)
                {
                    versionNo = retParams[3].Trim();
                }
            }
            else
            {
                result = false;
            }

            if (!result)
            {
                return CommError.CommErr;
            }

            return CommError.None;
        }


        /// <summary>
        /// Read scan interval of device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="mainMonitorGroupInterval">The main monitor group interval</param>
        /// <returns>result</returns>
        private CommError ReadFifoNumAndInterval(IComm comm, out double mainMonitorGroupInterval)
        {
            string response;
            string command = "FR?";
            int mainMonitorGroupNo = 0;
            mainMonitorGroupInterval = 1.0d;

            bool result = this.SendAndRecvMultiLine(comm, command , out response);
            if (result && response.Length > 0)
            {
                string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // A reply that is not framed as EA ... EN keeps the default interval of 1 s but is
                // still reported as success, because only the transport result is checked.
                if (lines.Length > 2 && lines[0] == "EA" && lines[lines.Length-1].StartsWith("EN"))
                {
                    ParseScanInterval(lines[1], out mainMonitorGroupNo, out mainMonitorGroupInterval);
                }
            }

            if (!result)
            {
                return CommError.CommErr;
            }

            return CommError.None;
        }

        /// <summary>
        /// parse scan interval.
        /// </summary>
        /// <param name="response">Receive data</param>
        /// <param name="groupNo">Scanning group number</param> 
        /// <param name="interval">Group interval</param>
        private void ParseScanInterval(string response, out int groupNo, out double interval)
        {
            groupNo = 0;
            interval = 0;
            if (response.StartsWith("FR"))
            {
                string[] retParams = StringHelper.SplitParamLine(response);
                if (retParams.Length > 1)
                {
                    groupNo = 1;
                    // "ms" values are converted to seconds, e.g. "500ms" gives 0.5; anything else
                    // loses its last character as the unit, e.g. "2s" gives 2.
                    if (retParams[1].EndsWith("ms"))
                    {
                        double.TryParse(retParams[1].Substring(0, retParams[1].Length - 2), out interval);
                        interval = interval /1000;
                    }
                    else
                    {
                        // TryParse overwrites this 1 with 0 when the text does not parse, so an
                        // unreadable value gives an interval of zero.
                        interval = 1;
                        double.TryParse(retParams[1].Substring(0, retParams[1].Length - 1), out interval);
                    }
                }
            }
        }

        /// <summary>
        /// Get channel number and decimal point position from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="chList">The channel list</param>
        /// <returns>result</returns>
        private CommError ReadChNumAndDeciPosUnit(IComm comm, out List<ChannelInfo> chList)
        {
            chList = new List<ChannelInfo>();
            string response;
            string command = "FE1";
            var retCode = CommError.None;

            bool result = this.SendAndRecvMultiLine(comm, command, out response);
            if (result && response.Length > 0)
            {
                string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                // check whether there is EA response
                if (lines.Length > 2 && lines[0] == "EA" && lines[lines.Length-1].StartsWith("EN"))
                {
                    for (int i = 1; i < lines.Length-1; i++)
                    {
                        string lineStr = lines[i];
                        // Only 'N' and 'D' lines become channels; lines with other leading letters
                        // are left out of the channel list.
                        if (lineStr[0] == 'N' || lineStr[0] == 'D')
                        {
                            string chStr = lineStr.Substring(2, 3);
                            int chNo = int.Parse(chStr);

                            // add channel
                            ChannelInfo channelInfo = new ChannelInfo
                            {
                                no = chNo,
                                min = 0,
                                max = 200,
                                tagNo = "CH" + chStr,
                                tagComment = "CH" + chStr,
                                type = 4
                            };

                            // The unit is the six characters starting at index 5, with trailing
                            // padding removed.
                            string unitStr = lineStr.Substring(5, 6);
                            channelInfo.unit = StringHelper.TrimSpace(unitStr);

                            // convert temperature unit to its symbol
                            if (channelInfo.unit == "^C")
                            {
                                channelInfo.unit = "℃";
                            }
                            else if (channelInfo.unit == "^F")
                            {
                                channelInfo.unit = "℉";
                            }

                            int deciPos = 0;
                            // The last two characters hold the decimal position; if they are not a
                            // number it defaults to 0.
                            int.TryParse(lineStr.Substring(lineStr.Length - 2, 2), out deciPos);
                            channelInfo.decimalPoint = deciPos;

                            chList.Add(channelInfo);
                        }
                    }
                }
                else
                {
                    retCode = CommError.CommErr;
                    result = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                        "Failed to get configure because FIFO not ready in ReadChNumAndDeciPosUnit().");
                }
            }

            if (!result)
            {
                return CommError.CommErr;
            }

            return retCode;
        }

        /// <summary>
        /// Receive a line from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="response">The receive data</param>
        /// <returns>result</returns>
        private bool ReceiveLine(IComm comm, out string response)
        {
            int size = _bufSize;
            // The line ends at CR LF, and a result of two bytes or less, meaning an empty line, is
            // returned as "".
            bool result = comm.Receive(_recvBuffer, ref size, new byte[] { 0x0D, 0x0A }, null);
            if (result && size > 2)
            {
                response = System.Text.Encoding.ASCII.GetString(_recvBuffer, 0, size);
                // Only the final '\n' is removed, so the '\r' stays at the end; callers compare
                // with StartsWith, or with "E0" on lines that may end in '\r'.
                response = response.Substring(0, response.Length - 1);	//trim last '\n'
                return result;
            }
            response = "";
            return result;
        }

        /// <summary>
        /// Receive a line from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="response">The receive data</param>
        /// <param name="timeout">The timeout</param>
        /// <returns>result</returns>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            // This version starts size at 0, while the version without a timeout starts it at the
            // buffer length, so each relies on IComm treating size differently.
            int size = 0;
            bool result = comm.Receive(_recvBuffer, ref size, timeout, new byte[] { 0x0D, 0x0A }, null);

            if (result && size > 2)
            {
                response = System.Text.Encoding.ASCII.GetString(_recvBuffer, 0, size);
                response = response.Substring(0, response.Length - 1);	//trim last '\n'
                return result;
            }
            response = "";
            return result;
        }

        /// <summary>
        /// Send a command and receive response from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="command">The command to be sent</param>
        /// <param name="response">The received data</param>
        /// <param name="timeout">The timeout</param>
        /// <returns>result</returns>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";

            // Add "\r\n"
            command += "\r\n";

            byte[] data = System.Text.Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(data, data.Length);

            if (ret)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }

            return ret;
        }

        /// <summary>
        /// Send a command and receive response from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="command">The command to be sent</param>
        /// <param name="response">The received data</param>
        /// <returns>result</returns>
        private bool SendAndRecvMultiLine(IComm comm, string command, out string response)
        {
            response = "";

            // Add "\r\n"
            command += "\r\n";

            byte[] data = System.Text.Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(data, data.Length);

            if (ret)
            {
                ret = ReceiveMultiLine(comm, out response);
            }

            return ret;
        }

        /// <summary>
        /// Receive multi-line from device.
        /// </summary>
        /// <param name="comm">The object of IComm</param>
        /// <param name="response">The receive data</param>
        /// <returns>result</returns>
        private bool ReceiveMultiLine(IComm comm, out string response)
        {
            response = "";
            bool ret = true;
            int totalSize = 0;
            bool ending = false;

            while (ret && !ending)
            {
                int size = 0;
                ret = comm.Receive(_recvBuffer, 0, _recvBuffer.Length, ref size);
                if (ret && size > 0)
                {
                    string temp = System.Text.Encoding.ASCII.GetString(_recvBuffer, 0, size);
                    totalSize += size;
                    response += temp;

                    // The first chunk must start with "EA"; anything else ends the read as a
                    // failure, which keeps error replies from waiting for an "EN" that never
                    // comes.
                    if (response.Length >= 2 && response.StartsWith("EA") == false)
                    {
                        ret = false;
                        break;
                    }

                    // The read ends only when the collected text ends in "EN\r\n"; a terminator
                    // arriving in the middle of a chunk keeps the loop reading.
                    if (response.EndsWith("EN\r\n"))
                    {
                        // Removing the last '\n' leaves "EN\r", so callers check the final line
                        // with StartsWith("EN").
                        response = response.Substring(0, response.Length - 1); //trim last '\n'
                        ending = true;
                    }
                }
            }
            return ret;
        }
        
        #endregion
    }

    /// <summary>
    /// the list of error that the device may occur
    /// </summary>
    public enum CommError
    {
        /// <summary>No error.</summary>
        None,
        /// <summary>Read or write setting failed.</summary>
        CommErr,
        /// <summary>When device not support some commands.</summary>
        CommandErr,
        /// <summary>Error for device type.</summary>
        ErrDevType,
        /// <summary>Error for measure type.</summary>
        ErrMeasMode,
        /// <summary>Error for monitor group configuration.</summary>
        ErrMonitorGroupConfig
    }

    /// <summary>
    /// login device error code
    /// </summary>
    public enum LoginErrorCode
    {
        /// <summary>No error.</summary>
        None,
        /// <summary>Connect error.</summary>
        ConnectError,
        /// <summary>The login name or ID or password is incorrect.</summary>
        LoginInfoError,
        /// <summary>Excess of upper limit of the number of people.</summary>
        ReachMaxConnect
    }
}
