/*
 * Drives an ITECH AC power source, reported as device type IT7326, by exchanging
 * newline-terminated text commands over an IComm. Connect opens the link, and Login checks the
 * *IDN? reply and then sends SYST:REM; Disconnect sends SYST:LOC before closing. ReadData queries
 * voltage, frequency and output state in one pass and returns them under channel numbers 1, 2 and
 * 3. These are the numbers ReadChannelInfo assigns and WriteData accepts. Each exchange goes
 * through SendOneLineString and RecvOneLineString, so each command goes out as one line and each
 * reply comes back cut to one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Globalization;
using MelviRix.Data.Core;
using MelviRix.Log;
using System.Net.Sockets;

namespace MelviRix.Driver
{
    public class ITECHPowerSupplyAC : IDeviceComm
    {
        private const int _bufSize = 20*1024;
        /// <summary>
        /// NUL, LF and CR bytes passed to comm.RecvString with every read; trimChars holds the same
        /// three characters for trimming the decoded text.
        /// </summary>
        private readonly byte[] headTrimBytes = { 0, 10, 13 };
        private readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private byte[] _recvBuffer = new byte[_bufSize];
        private CommParam _commParam = null;
        private List<ChannelInfo> _channels = null;
        /// <summary>
        /// Readings per second used by ReadBasicInfo to derive the polling interval; a value of 0
        /// would make that division throw.
        /// </summary>
        private int sampleRate = 2;

        #region IDeviceComm 成员

        /// <summary>
        /// LF byte that ends each reply; SendOneLineString appends the same character to every
        /// command.
        /// </summary>
        private const byte endMark = 0x0A;

        /// <summary>
        /// If Login fails, the link is closed again, so a false return leaves nothing open;
        /// reconnect is not consulted.
        /// </summary>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool ret = comm.Open();
            if (ret)
            {
                ret = Login(comm);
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
        /// Logout's result is ignored, so this returns true even when SYST:LOC could not be sent.
        /// </summary>
        public bool Disconnect(IComm comm)
        {
            Logout(comm);
            comm.Close();
           
            LogWriter.Instance.WriteToLog(EventLogEntryType.Success, "Succeed to disconnect device.");
            return true;
        }

        /// <summary>
        /// Sets RS232 on the caller's own CommParam object before storing it, so the caller sees
        /// the change; interval is not kept.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            param.CommType = CommType.RS232;
            _commParam = param;
            _channels = channels;

            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "IT7326" };
            portNos = new ushort[] {30000};
            configUrl = "http://{0}";
            id = 40048;
            return true;
        }

        /// <summary>
        /// Marks every entry valid whatever offlineChannels holds; the list length is not changed.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels,List<bool> channelValids)
        {
            for(int i=0;i<channelValids.Count;i++)
            {
                channelValids[i] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // With sampleRate 2: 10,000,000 ticks per second / 2 = 5,000,000 ticks, a 0.5 s
            // interval.
            int intervalTick = (int)(TimeSpan.TicksPerSecond / sampleRate);
            interval = new TimeSpan(intervalTick);//采集间隔
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Builds three channels numbered 1 to 3 with shared defaults, then overrides name, range
        /// and unit per channel. The numbers must stay aligned with the keys ReadData fills and
        /// WriteData reads.
        /// </summary>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            for (int i = 1; i <= 3; i++)
            {
                ChannelInfo ci = new ChannelInfo()
                {
                    no = i,
                    tagNo = string.Format("CH{0}",i),
                    tagComment = string.Format("CH{0}", i),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 0x0104,
                };
                channels.Add(ci);
            }
            channels[0].tagNo = "ACPower_Volt";
            channels[0].tagComment = "ACPower_Volt";
            channels[0].max = 400;
            channels[0].unit = "V";

            channels[1].tagNo = "ACPower_Freq";
            channels[1].tagComment = "ACPower_Freq";
            channels[1].max = 100;
            channels[1].unit = "Hz";

            channels[2].tagNo = "ACPower_Output";
            channels[2].tagComment = "ACPower_Output";
            // The output channel gets range 0 to 1 and no decimals.
            channels[2].max = 1;
            channels[2].decimalPoint = 0;
            return true;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }
        /// <summary>
        /// Each channel gets a one-value list. A failed query or parse stores NaN and makes the
        /// result false, but the later queries still run. dataTime is always DateTime.MinValue, and
        /// configChanged and sessionChanged are always false. If a call throws, TryExecute logs it
        /// and returns false, and the dictionary keeps only the channels added before the throw.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,out bool configChanged, out bool sessionChanged)
        {
            DateTime recvTime = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            bool ret = TryExecute(delegate()
            {
                bool retValue = true;
                string strValue = "";
                double dblValue = 0;

                #region Volt
                // The queries run in the order voltage, frequency, output. Each reply is parsed
                // with the invariant culture.
                if (SendAndRecv(comm, "VOLT?", out strValue) && double.TryParse(strValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dblValue))
                {
                    datas.Add(1, new List<double>() { dblValue });
                }
                else
                {
                    datas.Add(1, new List<double>() { double.NaN });
                    retValue = false;
                }
                #endregion

                #region Freq
                if (SendAndRecv(comm, "FREQ?", out strValue) && double.TryParse(strValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dblValue))
                {
                    datas.Add(2, new List<double>() { dblValue });
                }
                else
                {
                    datas.Add(2, new List<double>() { double.NaN });
                    retValue = false;
                }
                #endregion

                #region Output
                if (SendAndRecv(comm, "OUTP?", out strValue) && double.TryParse(strValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dblValue))
                {
                    datas.Add(3, new List<double>() { dblValue });
                }
                else
                {
                    datas.Add(3, new List<double>() { double.NaN });
                    retValue = false;
                }
                #endregion

                return retValue;
            });
            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }
            dataTime = recvTime;
            dataDict = datas;
            return ret;
        }

        /// <summary>
        /// Only the first key found among 1, 2 and 3, in that order, is written: for {2: 50, 3: 1}
        /// only "FREQ 50" is sent. Returns 1 on a confirmed write and 0 otherwise, including when
        /// no known key is present.
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool ret = false;

            if (dataDict.ContainsKey(1))
            {
                // The invariant culture formats this value. SendValue compares the read-back text
                // against this exact string.
                string strValue = dataDict[1].ToString(CultureInfo.InvariantCulture);
                ret = SendValue(comm, "VOLT", strValue);
            }
            else if (dataDict.ContainsKey(2))
            {
                string strValue = dataDict[2].ToString(CultureInfo.InvariantCulture);
                ret = SendValue(comm, "FREQ", strValue);
            }
            else if (dataDict.ContainsKey(3))
            {
                string strValue = dataDict[3].ToString(CultureInfo.InvariantCulture);
                ret = SendValue(comm, "OUTP", strValue);
            }
            if (!ret)
            {
                return 0;
            }
            return 1;
        }

        #endregion

        /// <summary>
        /// The result is true only when the send, the read, the identity match and SYST:REM all
        /// succeed. A reply without the ITECH IT7 identity text is logged together with the reply.
        /// </summary>
        private bool Login(IComm comm)
        {
            string command = "*IDN?";
            string recv = "";
            bool ret = SendOneLineString(comm, command);
            if (ret)
            {
            ret = RecvOneLineString(comm, out recv);
            if (ret && recv.Contains("ITECH Ltd., IT7"))
            {
                command = "SYST:REM";
                ret = SendOneLineString(comm, command);
                if (ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Success, "Succeed to connect device.");
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                }
            }
            else
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info. Response:{0}", recv));
            }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }
            return ret;
        }

        /// <summary>
        /// Returns the send status of SYST:LOC.
        /// </summary>
        private bool Logout(IComm comm)
        {
            string command = "SYST:LOC";
            return SendOneLineString(comm, command);
        }

        /// <summary>
        /// Turns any exception thrown by the action into a logged false, so callers only see a
        /// bool.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool ret = false;
            try
            {
                ret = action.Invoke();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return ret;
        }

        /// <summary>
        /// Sends the setting, queries it back with subCommand + "?", and succeeds only on exact
        /// text equality. For example, 230 is sent as "VOLT 230" and passes only if the trimmed
        /// reply is exactly "230"; a reply of "230.000" gives false.
        /// </summary>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string recv = "";
            string command = subCommand + " " + dataValue;
            bool ret = SendOneLineString(comm, command);
            if (ret)
            {
                command = subCommand + "?";
                ret = SendOneLineString(comm, command);
                if (ret)
                {
                    ret = RecvOneLineString(comm, out recv);
                    if (ret)
                    {
                        ret = (dataValue == recv);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// dataValue starts as "", so a failed send returns false with an empty string.
        /// </summary>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool ret = SendOneLineString(comm, command);
            if (ret)
            {
                ret = RecvOneLineString(comm, out dataValue);
            }
            return ret;
        }

        /// <summary>
        /// Adds a single LF; no CR is sent.
        /// </summary>
        private bool SendOneLineString(IComm comm, string command)
        {
            return comm.SendString(command + "\n");
        }

        /// <summary>
        /// After a successful receive, keeps the text up to the first LF and trims NUL, CR and LF
        /// from both ends. For example, "230.000\r\n" becomes "230.000\r" and then "230.000". A
        /// null string is passed back as it is, with the receive status.
        /// </summary>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            bool ret = comm.RecvString(out dataValue, new byte[] { endMark }, headTrimBytes);
            if (ret && dataValue != null)
            {
                dataValue = dataValue.Substring(0, dataValue.IndexOf('\n')).Trim(trimChars);
            }
            return ret;
        }

    }
}
