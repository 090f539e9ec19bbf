/*
 * Presents a simulated acquisition device through IDeviceComm. Connect, disconnect, data reads and
 * data writes are handed to one DemoDevice instance, and SetConfig first gives that instance a
 * waveform for each channel. Timing, channel lists and driver identity are built locally from
 * constants, with no device I/O. The private helpers implement a newline-terminated text command
 * exchange over IComm: each command is sent as one line and each reply is read back as one trimmed
 * line.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Driver
{
    public class Simulator : IDeviceComm
    {
        private const int _bufSize = 20480;
        private readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private byte[] _recvBuffer = new byte[_bufSize];

        /// <summary>
        /// Samples per second; ReadBasicInfo turns it into the sampling interval.
        /// </summary>
        private int sampleRate = 2;
        private CommParam _commParam;
        private List<ChannelInfo> _channels;
        private const byte endMark = 10;
        /// <summary>
        /// NUL, LF and CR; the same set as trimChars, given to RecvString as bytes.
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0, 10, 13 };

        //Demo device simulator.
        DemoDevice demoDev = new DemoDevice();

        #region Device Action

        public bool Connect(IComm comm, bool reconnect)
        {
            return demoDev.Connect(comm, reconnect);
        }

        public bool Disconnect(IComm comm)
        {
            return demoDev.Disconnect(comm);
        }

        /// <summary>
        /// Waveforms are assigned by list position in blocks of five: indexes 0–4 Random, 5–9
        /// Square, 10–14 Sin, 15–19 Triangle, and 20 and above Off. For example, 12 channels give 5
        /// Random, 5 Square and 2 Sin. Of the 60 channels from ReadChannelInfo, the last 40 would
        /// be Off.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            List<WaveType> waves = new List<WaveType>();

            for (int i = 0; i < channels.Count; i++)
            {
                if (i < 5) waves.Add(WaveType.Random);
                else if (i < 10) waves.Add(WaveType.Square);
                else if (i < 15) waves.Add(WaveType.Sin);
                else if (i < 20) waves.Add(WaveType.Triangle);
                else waves.Add(WaveType.Off);
            }
            demoDev.Setup(waves, 0, 100, channels);

            // The caller's param object is changed in place before its reference is kept.
            param.CommType = CommType.Simulator;
            _commParam = param;
            _channels = channels;

            return true;
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator" };
            portNos = new ushort[] { 30000 };
            // A format string; the {0} placeholder is meant for string.Format.
            configUrl = "http://{0}";
            id = 40049;
            return true;
        }

        /// <summary>
        /// Sets every existing entry of channelValids to true and does not read offlineChannels.
        /// The caller must size the list beforehand, because the loop never adds entries.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // TimeSpan ticks are 100 ns, so 10,000,000 ticks are one second. With sampleRate 2
            // this gives 5,000,000 ticks, an interval of 0.5 s.
            int ticks = 10000000 / sampleRate;
            interval = new TimeSpan(ticks);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // Builds 60 channels numbered 1 to 60, tagged "CH1" to "CH60". Each has a 0–100 range
            // and 3 decimal places.
            for (int i = 1; i <= 60; i++)
            {
                ChannelInfo ch = new ChannelInfo()
                {
                    no = i,
                    tagNo = string.Format("CH{0}", i),
                    tagComment = string.Format("CH{0}", i),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 260,
                };

                channels.Add(ch);
            }

            return true;
        }

        /// <summary>
        /// Only replaces the stored list; demoDev keeps the waveforms set up by SetConfig.
        /// </summary>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <param name="dataDict">0:CH index, 1:DataValue</param>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            return demoDev.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            return demoDev.WriteData(comm, dataDict);
        }
        #endregion


        /// <summary>
        ///     set system remote.
        /// </summary>
        /// <returns></returns>
        private bool Login(IComm comm)
        {
            string command = "*IDN?";
            string retValue = "";
            bool flag = SendOneLineString(comm, command);
            if (flag)
            {
                flag = RecvOneLineString(comm, out retValue);
                if (flag && retValue.Contains("ITECH Ltd., IT7"))
                {
                    command = "SYST:REM";
                    flag = SendOneLineString(comm, command);
                    if (flag)
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    else
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                }
                else
                {
                    flag = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info. Response:{0}", retValue));
                }
            }
            else
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            return flag;
        }

        /// <summary>
        ///     set system local.
        /// </summary>
        /// <returns></returns>
        private bool Logout(IComm comm)
        {
            string command = "SYST:LOC";
            return SendOneLineString(comm, command);
        }

        /// <summary>
        /// Any exception thrown by action is logged and becomes a false result.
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
        /// Writes the value, then queries it back, and succeeds only if the reply matches the sent
        /// text exactly. For example, subCommand "VOLT" with "5" sends "VOLT 5" and then "VOLT?",
        /// and expects the reply "5". A reply of "5.00" fails.
        /// </summary>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string retValue = "";
            string command = subCommand + " " + dataValue;
            bool flag = SendOneLineString(comm, command);
            if (flag)
            {
                command = subCommand + "?";
                flag = SendOneLineString(comm, command);
                if (flag)
                {
                    flag = RecvOneLineString(comm, out retValue);
                    if (flag)
                    {
                        flag = dataValue == retValue;
                    }
                }
            }

            return flag;
        }

        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool flag = SendOneLineString(comm, command);
            if (flag)
                flag = RecvOneLineString(comm, out dataValue);
            return flag;
        }

        private bool SendOneLineString(IComm comm, string command)
        {
            // The appended line feed matches endMark, which terminates the reply side.
            return comm.SendString(command + "\n");
        }

        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            // RecvString reads up to the endMark byte and is given headTrimBytes for leading
            // trimming. A null result with true is passed through unchanged.
            bool rtn = comm.RecvString(out dataValue, new byte[] { endMark }, headTrimBytes);
            if (rtn && dataValue != null)
            {
                // Keeps only the first line, then trims NUL, CR and LF from both ends. For
                // example, "5.00\r\n" becomes "5.00\r" and then "5.00".
                int lineEnd = dataValue.IndexOf('\n');
                if (lineEnd >= 0)
                    dataValue = dataValue.Substring(0, lineEnd);
                dataValue = dataValue.Trim(trimChars);
            }
            return rtn;
        }
    }
}
