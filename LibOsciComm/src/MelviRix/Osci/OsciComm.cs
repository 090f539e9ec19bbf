using System;
using System.Collections.Generic;
using System.Globalization;
using MelviRix.Log;

namespace MelviRix.Osci
{
    /// <summary>
    /// What the instruments driven by text commands share: a link that sends a command, answers a
    /// query with a line or a binary block, and the parts of IOsciDeviceComm built only on those.
    /// A family (YokogawaComm, DPO4000BComm) supplies the link and its command set.
    /// </summary>
    public abstract class OsciComm : IOsciDeviceComm
    {
        public OsciDevice Device { get; set; } = new OsciDevice();

        protected bool IsOpen { get; private set; }

        protected abstract bool OpenLink(string host);
        protected abstract void CloseLink();
        protected abstract bool Send(string cmd);
        protected abstract bool Query(string cmd, out string reply);
        protected abstract bool QueryBlock(string cmd, out byte[] data);

        public bool Open(string host)
        {
            this.IsOpen = this.OpenLink(host);
            if (!this.IsOpen)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("{0}: cannot open {1}", this.GetType().Name, host));
            }
            return this.IsOpen;
        }

        public void Close()
        {
            if (this.IsOpen)
            {
                this.CloseLink();
                this.IsOpen = false;
            }
        }

        /// <summary>Sends cmd; a query (ending in '?') also reads its reply into buf.</summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            return cmd.TrimEnd().EndsWith("?") ? this.Query(cmd, out buf) : this.Send(cmd);
        }

        public bool TestSendCommand(string cmd)
        {
            return this.Send(cmd);
        }

        public bool GetConditionBit(int condition, int i)
        {
            return ((condition >> i) & 1) != 0;
        }

        public bool IsRunning()
        {
            int condition = this.GetStatusCondition();
            return condition >= 0 && this.GetConditionBit(condition, this.RunBit);
        }

        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            int condition = this.GetStatusCondition();
            isAcq = condition >= 0 && this.GetConditionBit(condition, this.RunBit);
            isRec = condition >= 0 && this.RecBit >= 0 && this.GetConditionBit(condition, this.RecBit);
            return condition >= 0;
        }

        /// <summary>The LCD is switched over a link of its own when none is open.</summary>
        public bool TurnLcdOn(string host)
        {
            return this.WithLink(host, () => this.Send(this.LcdCommand(true)));
        }

        public bool TurnLcdOff(string host)
        {
            return this.WithLink(host, () => this.Send(this.LcdCommand(false)));
        }

        public virtual bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return false;
        }

        /// <summary>Condition register bit that is set while the instrument acquires.</summary>
        protected virtual int RunBit { get { return 0; } }
        /// <summary>Condition register bit that is set while it records to its own storage; -1: none.</summary>
        protected virtual int RecBit { get { return -1; } }
        protected abstract string LcdCommand(bool on);

        public abstract DateTime GetDeviceTime();
        public abstract bool SaveData();
        public abstract bool SetRecordToHD();
        public abstract bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels);
        public abstract bool ReceiveSetting();
        public abstract bool SendInitSetting();
        public abstract bool SendSetting();
        public abstract bool StartAcq();
        public abstract bool StopAcq();
        public abstract bool StartRec();
        public abstract bool StopRec();
        public abstract bool GetAcqStartTime(out DateTime startTime);
        public abstract bool ExecLatch();
        public abstract bool GetLatchCount(out long count);
        public abstract bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount);
        public abstract bool SetupMode();
        public abstract bool SetRange(List<OsciChannel> newRanges);
        public abstract int GetStatusCondition();

        /// <summary>Starts one triggered record (WaveformOsciController).</summary>
        public abstract bool StartSingleAcq();
        /// <summary>Reads the screen as a PNG image.</summary>
        public abstract bool GetImage(out byte[] png);

        protected bool WithLink(string host, Func<bool> job)
        {
            bool opened = false;
            if (!this.IsOpen)
            {
                if (!this.Open(host))
                {
                    return false;
                }
                opened = true;
            }
            bool ok = job();
            if (opened)
            {
                this.Close();
            }
            return ok;
        }

        protected bool QueryDouble(string cmd, out double value)
        {
            value = 0;
            string reply;
            return this.Query(cmd, out reply) &&
                double.TryParse(Unquote(reply), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        protected bool QueryLong(string cmd, out long value)
        {
            double d;
            bool ok = this.QueryDouble(cmd, out d);
            value = (long)System.Math.Round(d);
            return ok;
        }

        protected static string Unquote(string reply)
        {
            string s = (reply ?? "").Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            {
                s = s.Substring(1, s.Length - 2);
            }
            return s;
        }

        protected static string Num(double value)
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>A range in volts as RangeType (millivolts).</summary>
        protected static RangeType ToRange(double volts)
        {
            return (RangeType)(int)System.Math.Round(volts * 1000);
        }

        protected static double ToVolts(RangeType range)
        {
            return (int)range / 1000.0;
        }
    }
}
