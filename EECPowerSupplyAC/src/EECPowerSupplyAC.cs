/*
 * Drives an AC power supply over an IComm link by sending text commands that end in a line feed.
 * Connect opens the link and checks the device's identity with an *IDN? query. ReadData then polls
 * voltage and frequency. WriteData sets voltage or frequency, or switches the output, and each of
 * those commands must be answered with an ACK byte. Every reply lands in one shared receive
 * buffer, and channel numbers 1 to 3 from ReadChannelInfo key both ReadData and WriteData.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelviRix.Driver
{
    public class EECPowerSupplyAC : IDeviceComm
    {
        /// <summary>
        /// Characters stripped from both ends of a decoded reply, so a trailing CR, LF or NUL never
        /// reaches double.TryParse.
        /// </summary>
        private readonly char[] trimChars = { '\0', '\n', '\r' };

        /// <summary>
        /// Opens the link and then checks the device's identity through Login. If the identity does
        /// not match, the link is closed again, so a failed connect leaves nothing open. The
        /// reconnect flag is not used.
        /// </summary>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool bret = comm.Open();
            if (bret)
            {
                bret = Login(comm);
                if (bret == false)
                {
                    comm.Close();
                }
            }

            if (bret)
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect EECPowerSupplyAC device.");
            else
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect EECPowerSupplyAC device.");

            return bret;
        }

        /// <summary>
        /// Always reports success, because Logout sends nothing; the only real step is closing the
        /// link.
        /// </summary>
        public bool Disconnect(IComm comm)
        {
            Logout(comm);

            comm.Close();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect EECPowerSupplyAC device.");

            return true;
        }

        /// <summary>
        /// Only stores param and channels; comm and interval are ignored and nothing is sent to the
        /// device.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;

            return true;
        }

        /// <summary>
        /// devTypes and portNos are parallel by index, so both models use the same port. configUrl
        /// keeps a {0} placeholder for the caller to format.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "EEC6500", "EEC6700" };
            portNos = new ushort[] { 30000, 30000 };
            configUrl = @"http://{0}";
            id = 40035;

            return true;
        }

        /// <summary>
        /// Marks every existing entry valid and ignores offlineChannels; the list must already hold
        /// all its entries, since only existing indices are set.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int ch = 0; ch < channelValids.Count; ch++)
            {
                channelValids[ch] = true;
            }
        }

        /// <summary>
        /// The interval comes from sampleRate. With 2 samples per second, 10,000,000 / 2 gives
        /// 5,000,000 ticks, which is 0.5 s. A sampleRate of zero would throw DivideByZeroException.
        /// </summary>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";

            int interval_ticks = 10000000 / sampleRate;
            interval = new TimeSpan(interval_ticks);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// These channel numbers are the keys that ReadData fills and WriteData acts on. Channel 3
        /// is a 0/1 output switch.
        /// </summary>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            var tagVoltage = new ChannelInfo() { no = 1, tagNo = "ACPower_Volt", tagComment = "ACPower_Volt", decimalPoint = 3, min = 0, max = 400, unit = "V", type = 0x104 };
            channels.Add(tagVoltage);

            var tagFreq = new ChannelInfo() { no = 2, tagNo = "ACPower_Freq", tagComment = "ACPower_Freq", decimalPoint = 3, min = 0, max = 100, unit = "Hz", type = 0x104 };
            channels.Add(tagFreq);

            var tagOutput = new ChannelInfo() { no = 3, tagNo = "ACPower_Output", tagComment = "ACPower_Output", decimalPoint = 0, min = 0, max = 1, unit = "", type = 0x104 };
            channels.Add(tagOutput);

            return true;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// Queries voltage, then frequency. A failed or unparsable answer stores NaN for that
        /// channel and makes the result false, but the next query still runs. Channel 3 is always
        /// NaN because the output state is never queried, and dataTime is always DateTime.MinValue.
        /// If an exception is thrown, dataDict holds only the channels added before it.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            DateTime receivedTime = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;

            bool bret = TryExecute(() =>
            {
                bool res = true;
                string result;
                if (SendAndRecvOneLine(comm, @"VOLT?", out result))
                {
                    // Invariant culture with AllowThousands parses "1,230.5" as 1230.5 whatever
                    // the host locale.
                    if (double.TryParse(result, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double data))
                    {
                        datas.Add(1, new List<double> { data });
                    }
                    else
                    {
                        datas.Add(1, new List<double> { double.NaN });
                        res = false;
                    }
                }
                else
                {
                    datas.Add(1, new List<double> { double.NaN });
                    res = false;
                }

                if (SendAndRecvOneLine(comm, @"FREQ?", out result))
                {
                    if (double.TryParse(result, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double data))
                    {
                        datas.Add(2, new List<double> { data });
                    }
                    else
                    {
                        datas.Add(2, new List<double> { double.NaN });
                        res = false;
                    }
                }
                else
                {
                    datas.Add(2, new List<double> { double.NaN });
                    res = false;
                }

                datas.Add(3, new List<double> { double.NaN });

                return res;
            });

            if (!bret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed in EECPowerSupplyA.ReadData()");
            }

            dataTime = receivedTime;
            dataDict = datas;

            return bret;
        }

        /// <summary>
        /// Only the first of keys 1, 2, 3 that is present gets written: with {1: 230, 2: 50}, just
        /// "VOLT 230" is sent. Returns 1 for an acknowledged command and 0 otherwise, including
        /// when no known key is present.
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool res = false;

            if (dataDict.ContainsKey(1))
            {
                // Invariant formatting keeps '.' as the decimal separator, so 230.5 is sent as
                // "VOLT 230.5".
                res = SendCommand(comm, FormattableString.Invariant($"VOLT {dataDict[1]}"));
            }
            else if (dataDict.ContainsKey(2))
            {
                res = SendCommand(comm, FormattableString.Invariant($"FREQ {dataDict[2]}"));
            }
            else if (dataDict.ContainsKey(3))
            {
                string command;
                // Any nonzero value starts output with TEST; exactly 0 sends RESET.
                if (dataDict[3] != 0)
                    command = @"TEST";
                else
                    command = @"RESET";

                res = SendCommand(comm, command);
            }

            if (!res)
                return 0;

            return 1;
        }

        /// <summary>
        /// *IDN? is the standard identification query. The reply must contain the expected
        /// manufacturer and model-prefix text, otherwise the device is rejected even though the
        /// link works. On success this logs a connect message, and Connect logs another.
        /// </summary>
        private bool Login(IComm comm)
        {
            string cmd = @"*IDN?";
            string response = "";
            bool bret = SendAndRecvOneLine(comm, cmd, out response);
            if (bret && response.Contains(@"Extech Electronics Co., Ltd.,6"))//响应字符串包括制造商，型号，序列号
            {
                bret = true;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect EECPowerSupplyAC device.");
            }
            else
            {
                bret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Failed to connect or match EECPowerSupplyAC device info. Response:{response}");
            }

            return bret;
        }

        private bool Logout(IComm comm)
        {
            return true;
        }
        /// <summary>
        /// Turns any exception from the action into a logged error and a false result, so ReadData
        /// reports failure instead of throwing.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool result = false;
            try
            {
                result = action();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }

            return result;
        }

        /// <summary>
        /// Used for commands that return no data. Success requires the first received byte to be
        /// ACK (0x06). size starts at the buffer's full capacity, and reading stops at a line feed.
        /// </summary>
        protected bool SendCommand(IComm comm, string command)
        {
            bool bret = comm.SendString(command + '\n');

            int size = _recvBuffer.Length;
            if (bret)
                bret = comm.Receive(_recvBuffer, ref size, new byte[] { 0x0A }, null);

            if (bret && size >= 1 && _recvBuffer[0] == 0x06)
            {
                bret = true;
            }
            else
            {
                bret = false;
            }

            return bret;
        }

        /// <summary>
        /// Send command to device and receive its response.
        /// </summary>
        /// <param name="comm">Communication interface.</param>
        /// <param name="command">command string.</param>
        /// <param name="response">response string.</param>
        /// <returns>bool</returns>
        protected bool SendAndRecvOneLine(IComm comm, string command, out string response)
        {
            response = "";

            bool bret = comm.SendString(command + '\n');
            if (bret)
                bret = RecvString(comm, out response);

            return bret;
        }

        /// <summary>
        /// Receive response from the device. Be similar to SendAndRecvOneLine().
        /// </summary>
        /// <param name="comm">Communication interface.</param>
        /// <param name="s">Out parameter of received string.</param>
        /// <param name="endMark">End mark byte of the response.</param>
        /// <returns>bool</returns>
        protected bool RecvString(IComm comm, out string s, byte endMark = 0x0A)
        {
            // Reading stops at endMark or at an ACK byte.
            int size = 0;
            byte askMark = 6;//确认ACK 0X06

            //检测返回0x0A 或 0x06
            bool bret = comm.Receive(_recvBuffer, ref size, new byte[] { endMark, askMark }, new byte[] { 0x0A });
            // A reply ending in ACK carries no data, so s is empty while the result can still be
            // true. ReadData then fails to parse the empty string and stores NaN.
            if (bret && size > 0 && _recvBuffer[size - 1] != askMark)
            {
                s = Encoding.ASCII.GetString(_recvBuffer, 0, size).Trim(trimChars);
            }
            else
                s = "";

            return bret;
        }

        /// <summary>
        /// A 20 KB buffer shared by SendCommand and RecvString. Each exchange overwrites the
        /// previous reply, so a reply must be decoded before the next call on the same instance.
        /// </summary>
        private const int _bufSize = 20 * 1024;
        private byte[] _recvBuffer = new byte[_bufSize];
        private CommParam _commParam;
        private List<ChannelInfo> _channels;
        private const byte endMark = 0x0A;
        /// <summary>
        /// Samples per second. ReadBasicInfo divides by this value to get the poll interval.
        /// </summary>
        private int sampleRate = 2;//采样率。每秒_sampleRate次
    }
}
