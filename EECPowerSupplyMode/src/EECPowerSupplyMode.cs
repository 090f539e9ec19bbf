/*
 * Drives a power supply over an IComm link using newline-terminated text commands. Connect opens
 * the link and accepts the device only if its identity reply matches. ReadData polls voltage,
 * frequency-or-current and mode, putting NaN in place of any value that fails. WriteData sends one
 * setting per call. The parameterCommand field ties the two together: writing channel 4 switches
 * it between FREQ and CURR, which changes what channel 2 reads and writes. One receive buffer
 * serves every exchange, so two exchanges running at once on one instance would overwrite each
 * other's replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelviRix.Log;
using MelviRix.Data.Core;
using System.Threading;

namespace MelviRix.Driver
{
    /// <summary>
    /// Power Supply 
    /// </summary>
    public class EECPowerSupplyMode : IDeviceComm
    {
        /// <summary>
        /// Stripped from both ends of text replies in RecvString.
        /// </summary>
        readonly char[] trimChars = new char[] { '\0', '\n', '\r' };

        /// <summary>
        /// default buffer size 20k:
        /// </summary>
        const int _bufSize = 1024 * 20;

        /// <summary>
        /// Shared by SendCommand and RecvString, so each reply is only valid until the next
        /// exchange.
        /// </summary>
        byte[] _recvBuffer = new byte[_bufSize];
       
        CommParam _commParam;
        int sampleRate = 2;
        /// <summary>
        /// Starts as CURR and is changed only by a channel 4 write; it builds both the channel 2
        /// query ("TDCURR?" or "TDFREQ?") and the channel 2 set command.
        /// </summary>
        string parameterCommand = "CURR"; // "CURR" or "FREQ"
        List<ChannelInfo> _channels;
        /// <summary>
        /// Newline terminator that SendCommand waits for after each command.
        /// </summary>
        const byte endMark = 0x0A;
      

        public bool Connect(IComm comm, bool reconnect)
        {
            bool success = false;
            // If Open fails, Login is skipped and success stays false.
            if (comm.Open())
            {
                success = Login(comm);
                // Closes the link after a failed identity check so it is not left open.
                if (!success)
                    comm.Close();
            }

            if (success)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    "Succeed to connect EECPowerSupplyMode device.");
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Failed to connect EECPowerSupplyMode device.");
            }

            return success;
        }

        public bool Disconnect(IComm comm)
        {
            // Logout does nothing and returns true, so Disconnect reports success whatever the
            // link state.
            Logout(comm);
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                "Succeed to disconnect EECPowerSupplyMode device.");
            //return true for we don't want to retry.
            return true;
        }

        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Only the parameters and channel list are stored; the interval argument is ignored.
            _commParam = param;
            _channels = channels;

            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            id = 40046;
            devTypes = new string[] { "EEC-EAB-160" };
            portNos = new ushort[] { 30000, 30000 };
            configUrl = "http://{0}";
            return true;
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {

            // Every entry is set to true without inspecting offlineChannels.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";

            // TimeSpan(long) counts 100 ns ticks, so with sampleRate 2 this gives 10,000,000 / 2 =
            // 5,000,000 ticks, i.e. 0.5 s.
            int interv = (10 * 1000 * 1000) / sampleRate;
            interval = new TimeSpan(interv);

            
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        public  bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Four fixed channels; their numbers 1 to 4 are the dictionary keys used by ReadData
            // and WriteData.
            channels = new List<ChannelInfo>();

            //Power_Volt
            ChannelInfo item = new ChannelInfo
            {
                no = 1,
                tagNo = "Power_Volt",
                tagComment = "Power_Volt",
                decimalPoint = 3,
                min = 0,
                max = 400,
                unit = "V",
                type = Driver.DataType.DataType_Float
            };
            channels.Add(item);

            //Power_FreqOrCurr
            item = new ChannelInfo
            {
                no = 2,
                tagNo = "Power_FreqOrCurr",
                tagComment = "Power_FreqOrCurr",
                decimalPoint = 3,
                min = 0,
                max = 100,
                unit = "",
                type = Driver.DataType.DataType_Float
            };
            // Channel 2 holds frequency or current depending on parameterCommand, so no unit is
            // given.
            channels.Add(item);

            //Power_Output
            item = new ChannelInfo
            {
                no = 3,
                tagNo = "Power_Output",
                tagComment = "Power_Output",
                decimalPoint = 0,
                min = 0,
                max = 1,
                unit = "",
                type = Driver.DataType.DataType_Float
            };
            channels.Add(item);
            //Power_Mode
            item = new ChannelInfo
            {
                no = 4,
                tagNo = "Power_Mode",
                tagComment = "Power_Mode",
                decimalPoint = 0,
                min = 0,
                max = 1,
                unit = "",
                type = Driver.DataType.DataType_Float
            };
            channels.Add(item);

            return true;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        public  bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // Never reassigned, so dataTime is always returned as DateTime.MinValue.
            DateTime dt = DateTime.MinValue;
            var datas = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;


            // If a query throws, TryExecute returns false and datas may hold only the channels
            // added before the exception.
            bool isOK = TryExecute(() =>
            {

                // Channel 3 (output) is never queried and always reads NaN; each failed query sets
                // ret to false, but the remaining queries still run.
                bool ret = true;

                string outStr = "";
                double val;
                //Power_Volt
                if (SendAndRecvOneLine(comm, "TDVOLT?", out outStr) && double.TryParse(outStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                {
                    // The parse uses invariant culture with thousands separators allowed, so
                    // "1,234.5" becomes 1234.5.
                    datas.Add(1, new List<double>() { val });
                }
                else
                {
                    // NaN keeps key 1 present so callers always receive all four channels.
                    datas.Add(1, new List<double>() { double.NaN });
                    ret = false;
                }
                //Power_FreqOrCurr
                if (SendAndRecvOneLine(comm, "TD" + parameterCommand + "?", out outStr) && double.TryParse(outStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                {
                    datas.Add(2, new List<double>() { val });
                }
                else
                {
                    datas.Add(2, new List<double>() { double.NaN });
                    ret = false;
                }
                //Power_Output
                datas.Add(3, new List<double>() { double.NaN });
                //Power_Mode
                if (SendAndRecvOneLine(comm, "OM?", out outStr) && double.TryParse(outStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                {
                    datas.Add(4, new List<double>() { val });
                }
                else
                {
                    datas.Add(4, new List<double>() { double.NaN });
                    ret = false;
                }

                return ret;
            });

            if(!isOK)
            {
                // Logged once per failed poll, whichever channel failed.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed in EECPowerSupplyMode.ReadData()");
            }
            dataTime = dt;
            dataDict = datas;
            return isOK;
            
        }

        public  int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool isOK = false;

            // Only the first matching key is written, in the order 1, 2, 3, 4; {1: 220, 4: 0}
            // sends just "VOLT 220" and leaves the mode unchanged.
            if (dataDict.ContainsKey(1))
            {
                // Invariant formatting keeps a dot decimal separator, e.g. 220.5 becomes "VOLT
                // 220.5".
                isOK = SendCommand(comm, string.Format(CultureInfo.InvariantCulture, "VOLT {0}", dataDict[1]));
            }
            else if (dataDict.ContainsKey(2))
            {
                isOK = SendCommand(comm, parameterCommand + " " + dataDict[2].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(3))
            {
                string cmd;
                // Any nonzero value, such as 0.5, sends TEST; only exactly 0 sends RESET.
                if(dataDict[3] != 0)
                {
                    cmd = "TEST";
                }
                else
                {
                    cmd = "RESET";
                }
                isOK = SendCommand(comm, cmd);
            }
            else if (dataDict.ContainsKey(4))
            {
                string cmd;
                if (dataDict[4] == 0)
                {
                    // parameterCommand is changed before the command is sent and stays changed
                    // even if SendCommand fails.
                    parameterCommand = "FREQ";
                    cmd = "OM 0";
                }
                else
                {
                    parameterCommand = "CURR";
                    cmd = "OM 1";
                }
                isOK = SendCommand(comm, cmd);
            }


            if(!isOK)
            {
                // An empty dictionary, or one without keys 1 to 4, also ends up here because isOK
                // starts false.
                return 0;
            }
            return 1;
        }



        bool Login(IComm comm)
        {
            string cmd = "*IDN?"; 
            string outStr = "";
            bool isOK = SendAndRecvOneLine(comm, cmd, out outStr);
            // The reply need only contain the identity text, so extra characters around it are
            // accepted.
            if (isOK && outStr.Contains("EXTECH ELECTRONICS. LTD.,EAB-160"))
            {
                isOK = true;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                   "Succeed to connect EECPowerSupplyMode device.");
            }
            else
            {
                isOK = false;
                // The logged response is empty when the receive failed or the reply ended with the
                // error terminator.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to connect or match EECPowerSupplyMode device info. Response:{0}",outStr));
            }
            return isOK;
        }

        bool Logout(IComm comm)
        {
            return true;
        }

        /// <summary>
        /// Turns any exception thrown by action into a logged false result, so callers see failure
        /// rather than an exception.
        /// </summary>
        bool TryExecute(Func<bool> action)
        {
            bool ret = false;
            try
            {
                ret = action();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return ret;
        }



        protected bool  SendCommand(IComm comm, string command)
        {
            // Appends the newline terminator, then reads one reply up to 0x0A; success requires a
            // non-empty reply whose first byte is 0x06.
            bool isOK = comm.SendString(command + "\n");
            // Passed by reference to Receive, starting at the full buffer size.
            int length = _recvBuffer.Length;

            if (isOK)
            {
                isOK = comm.Receive(_recvBuffer, ref length, new[] { endMark }, null);
            }
            if (isOK && length >= 1 && _recvBuffer[0] == 0x06)
            {
                isOK = true;
            }
            else
            {
                isOK = false;
            }
            if (isOK)
                Thread.Sleep(10);

            return isOK;
        }

        protected bool SendAndRecvOneLine(IComm comm, string command, out string response)
        {
            response = "";
            bool isOK = comm.SendString(command + "\n");

            if (isOK)
            {
                // response stays empty if the send fails.
                isOK = RecvString(comm, out response);
            }
            return isOK;
        }

        /// <summary>
        /// The endMark parameter hides the field of the same name; its default has the same value.
        /// </summary>
        protected bool RecvString(IComm comm, out string s, byte endMark = 0x0A)
        {
            int length = 0;
            // A reply ending in 0x15 is treated as an error and gives an empty string.
            byte errEndMark = 0x15;

            // Reading stops at either terminator; 0x0A is also passed as a second byte set.
            bool isOK = comm.Receive(_recvBuffer, ref length, new[] { endMark, errEndMark }, new[] { (byte)0x0A });

            // isOK can still be true with s empty, e.g. for an error-terminated reply; ReadData
            // then fails to parse "" and records NaN.
            if (isOK && length > 0 && _recvBuffer[length - 1] != errEndMark)
            {
                // Decodes the reply as ASCII and trims NULs and line endings from both ends, e.g.
                // "12.5\r\n" becomes "12.5".
                s = System.Text.Encoding.ASCII.GetString(_recvBuffer, 0, length).Trim(trimChars);
                return isOK;
            }
            s = "";
            return isOK;
        }
       
    }

}
