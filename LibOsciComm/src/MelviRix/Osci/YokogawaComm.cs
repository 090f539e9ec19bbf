using System;
using System.Collections.Generic;
using System.Globalization;
using MelviRix.TMCTL;

namespace MelviRix.Osci
{
    /// <summary>
    /// Yokogawa recorders and oscilloscopes (DL850, DL350, DL950, SL1000, DLM) over the TMCTL
    /// instrument link (037), Ethernet wire: host is "address" or "address:port". The models share
    /// one command set and differ in their number of channels and in the setting they allow.
    /// </summary>
    public abstract class YokogawaComm : OsciComm
    {
        /// <summary>TMCTL wire type of the Ethernet (VXI-11 style) link.</summary>
        private const int WireEthernet = 8;
        /// <summary>A word sample of this many counts equals the channel's range (binary wave data).</summary>
        protected const double WordDivision = 3750.0;

        private TMCTLComm tmctl;
        private DateTime acqStartTime = DateTime.MinValue;

        /// <summary>Channel (slot input) numbers the model has, from 1.</summary>
        protected abstract int ChannelCount { get; }

        protected override bool OpenLink(string host)
        {
            this.tmctl = new TMCTLComm();
            // The instrument must answer *IDN? (any model of the family).
            bool ok = this.tmctl.Open(host, WireEthernet, model => model.Length > 0);
            if (ok)
            {
                // With headers off, replies carry only the value, which QueryDouble and Unquote
                // rely on.
                ok = this.Send(":COMMunicate:HEADer OFF");
            }
            return ok;
        }

        protected override void CloseLink()
        {
            this.tmctl.Close();
        }

        protected override bool Send(string cmd)
        {
            return this.tmctl.Send(cmd);
        }

        protected override bool Query(string cmd, out string reply)
        {
            reply = "";
            bool ok = this.tmctl.Send(cmd) && this.tmctl.Receive(out reply);
            reply = reply.TrimEnd('\r', '\n');
            return ok;
        }

        protected override bool QueryBlock(string cmd, out byte[] data)
        {
            data = null;
            // The block is followed by the line feed that ends the reply.
            return this.tmctl.Send(cmd) && this.tmctl.ReceiveBlockData(out data, 1, 2048, true);
        }

        protected override string LcdCommand(bool on)
        {
            return ":SYSTem:LCD:MODE " + (on ? "ON" : "OFF");
        }

        public override DateTime GetDeviceTime()
        {
            string date, time;
            DateTime ret;
            // Both date and time must be read and parse. Any failure falls back to the PC clock,
            // and the caller cannot tell the difference.
            if (this.Query(":SYSTem:CLOCk:DATE?", out date) && this.Query(":SYSTem:CLOCk:TIME?", out time) &&
                DateTime.TryParseExact(Unquote(date) + " " + Unquote(time), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ret))
            {
                return ret;
            }
            return DateTime.Now;
        }

        public override bool SaveData()
        {
            return this.Send(":FILE:SAVE:BINary:EXECute");
        }

        public override bool SetRecordToHD()
        {
            return this.Send(":HDRecording:MODE ON");
        }

        public override bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            bool ok = true;
            foreach (OsciChannel ch in showCHannels)
            {
                ok = ok && this.Send(Ch(ch) + ":DISPlay ON");
            }
            foreach (OsciChannel ch in hideCHannels)
            {
                ok = ok && this.Send(Ch(ch) + ":DISPlay OFF");
            }
            // *OPC? is asked only when every send succeeded. The sends stop at the first failure.
            return ok && this.Done();
        }

        /// <summary>
        /// Reads sample rate, record length, trigger and every fitted channel (a channel without a
        /// module is left out; a hidden one goes to NotAllowedChannels).
        /// </summary>
        public override bool ReceiveSetting()
        {
            // The setting is built in a fresh device and kept only if every query succeeds, so a
            // failed read leaves the previous Device whole.
            var dev = new OsciDevice();
            dev.AcquisitionMode = AcquisitionModeType.LATCH_AQ;
            double sampleRate = 0, recordLength = 0, position = 0;
            string trigType = "";
            bool ok = this.QueryDouble(":TIMebase:SRATe?", out sampleRate) &&
                      this.QueryDouble(":ACQuire:RLENgth?", out recordLength) &&
                      this.QueryDouble(":TRIGger:POSition?", out position) &&
                      this.Query(":TRIGger:TYPE?", out trigType);
            if (ok)
            {
                dev.SampleRate = (long)sampleRate;
                // Record time in seconds, rounded. Example: 100000 points at 10000 S/s gives 10 s.
                // A sample rate of 0 gives 0 instead of dividing by zero.
                dev.RecordTime = sampleRate > 0 ? (long)System.Math.Round(recordLength / sampleRate) : 0;
                dev.PreTrigger = (int)position;
                trigType = Unquote(trigType).ToUpperInvariant();
                // Any other trigger type maps to None, and then no per-channel trigger condition
                // is read.
                dev.LogicType = trigType.StartsWith("OR") ? MultiLogicType.Or : trigType.StartsWith("AND") ? MultiLogicType.And : MultiLogicType.None;
            }
            // The loop ends at the first failed query. An empty slot answers NOMODULE and is
            // skipped.
            for (int no = 1; ok && no <= this.ChannelCount; no++)
            {
                string module;
                ok = this.Query(string.Format(":CHANnel{0}:MODule?", no), out module);
                if (ok && Unquote(module).ToUpperInvariant() != "NOMODULE")
                {
                    var ch = new OsciChannel { ChNo = no };
                    bool shown;
                    ok = this.ReceiveChannel(ch, dev.LogicType, out shown);
                    (shown ? dev.Channels : dev.NotAllowedChannels).Add(ch);
                }
            }
            if (ok)
            {
                this.Device = dev;
            }
            return ok;
        }

        private bool ReceiveChannel(OsciChannel ch, MultiLogicType logic, out bool shown)
        {
            string ch0 = Ch(ch);
            string display = "", label = "", unit = "", coupling = "", probe = "", trigger = "";
            double range = 0, waveRange = 0, waveOffset = 0;
            bool ok = this.Query(ch0 + ":DISPlay?", out display) &&
                      this.Query(ch0 + ":LABel?", out label) &&
                      this.Query(ch0 + ":VOLTage:UNIT?", out unit) &&
                      this.QueryDouble(ch0 + ":VOLTage:RANGe?", out range) &&
                      this.Query(ch0 + ":VOLTage:COUPling?", out coupling) &&
                      this.Query(ch0 + ":VOLTage:PROBe?", out probe) &&
                      this.Send(":WAVeform:TRACe " + TraceName(ch)) &&
                      this.QueryDouble(":WAVeform:RANGe?", out waveRange) &&
                      this.QueryDouble(":WAVeform:OFFSet?", out waveOffset);
            // "1" and "ON" both count as shown.
            shown = ok && (Unquote(display) == "1" || Unquote(display).ToUpperInvariant() == "ON");
            if (ok)
            {
                ch.ChLabel = Unquote(label);
                ch.Unit = Unquote(unit);
                ch.Range = ToRange(range);
                ch.Coupling = ParseCoupling(Unquote(coupling));
                ch.Probe = ParseProbe(Unquote(probe));
                // Example: a waveform range of 10 V gives 10 / 3750, about 2.67 mV per count, so a
                // sample of 3750 reads 10 V.
                ch.Scale = waveRange / WordDivision;
                ch.Offset = waveOffset;
            }
            if (ok && logic == MultiLogicType.Or)
            {
                // Substring(1) drops the leading colon, so ":CHANnel3" becomes
                // ":TRIGger:OR:CHANnel3?".
                ok = this.Query(":TRIGger:OR:" + ch0.Substring(1) + "?", out trigger);
                // An unknown name gives index -1, clamped to 0, the first entry of OrTriggerNames.
                // The enum must keep the order of that array.
                ch.OrTrigger = (OrTriggerType)System.Math.Max(0, Array.IndexOf(OrTriggerNames, Unquote(trigger).ToUpperInvariant()));
            }
            else if (ok && logic == MultiLogicType.And)
            {
                ok = this.Query(":TRIGger:AND:" + ch0.Substring(1) + "?", out trigger);
                ch.AndTrigger = (AndTriggerType)System.Math.Max(0, Array.IndexOf(AndTriggerNames, Unquote(trigger).ToUpperInvariant()));
            }
            return ok;
        }

        /// <summary>Sample rate and record length only.</summary>
        public override bool SendInitSetting()
        {
            return this.SendAcquisition() && this.Done();
        }

        /// <summary>Writes the whole of Device: acquisition, trigger and each channel.</summary>
        public override bool SendSetting()
        {
            OsciDevice dev = this.Device;
            bool ok = this.SendAcquisition() &&
                      this.Send(":TRIGger:POSition " + Num(dev.PreTrigger)) &&
                      this.Send(":TRIGger:TYPE " + (dev.LogicType == MultiLogicType.Or ? "OR" : dev.LogicType == MultiLogicType.And ? "AND" : "SIMPle"));
            foreach (OsciChannel ch in dev.Channels)
            {
                string ch0 = Ch(ch);
                ok = ok && this.Send(ch0 + ":DISPlay ON") &&
                     this.Send(ch0 + ":LABel \"" + ch.ChLabel + "\"") &&
                     this.Send(ch0 + ":VOLTage:UNIT \"" + ch.Unit + "\"") &&
                     this.Send(ch0 + ":VOLTage:RANGe " + Num(ToVolts(ch.Range))) &&
                     this.Send(ch0 + ":VOLTage:COUPling " + CouplingNames[(int)ch.Coupling]) &&
                     this.Send(ch0 + ":VOLTage:PROBe " + ProbeName(ch.Probe));
                if (dev.LogicType == MultiLogicType.Or)
                {
                    ok = ok && this.Send(":TRIGger:OR:" + ch0.Substring(1) + " " + OrTriggerNames[(int)ch.OrTrigger]);
                }
                else if (dev.LogicType == MultiLogicType.And)
                {
                    ok = ok && this.Send(":TRIGger:AND:" + ch0.Substring(1) + " " + AndTriggerNames[(int)ch.AndTrigger]);
                }
            }
            // Not-allowed channels are only hidden; their other setting is left as the instrument
            // has it.
            foreach (OsciChannel ch in dev.NotAllowedChannels)
            {
                ok = ok && this.Send(Ch(ch) + ":DISPlay OFF");
            }
            return ok && this.Done();
        }

        private bool SendAcquisition()
        {
            return this.Send(":TIMebase:SRATe " + Num(this.Device.SampleRate)) &&
                   this.Send(":ACQuire:RLENgth " + Num(this.Device.RecordTime * this.Device.SampleRate));
        }

        public override bool StartAcq()
        {
            bool ok = this.Send(":STARt");
            if (ok)
            {
                // Taken from the instrument clock so it matches the data, with the PC clock as the
                // fallback when that read fails.
                this.acqStartTime = this.GetDeviceTime();
            }
            return ok;
        }

        public override bool StopAcq()
        {
            return this.Send(":STOP");
        }

        public override bool StartSingleAcq()
        {
            return this.Send(":ACQuire:MODE NORMal") && this.Send(":SSTart 0");
        }

        public override bool StartRec()
        {
            return this.Send(":HDRecording:STARt");
        }

        public override bool StopRec()
        {
            return this.Send(":HDRecording:STOP");
        }

        public override bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = this.acqStartTime;
            // MinValue means never started on this link. The value stays set after StopAcq.
            return this.acqStartTime != DateTime.MinValue;
        }

        public override bool ExecLatch()
        {
            return this.Send(":WAVeform:LATCh");
        }

        /// <summary>Samples per channel taken up to the last latch.</summary>
        public override bool GetLatchCount(out long count)
        {
            return this.QueryLong(":WAVeform:LCOunt?", out count);
        }

        /// <summary>
        /// Samples lastLatchCount up to latchCount - 1 of a channel, one word each (LSB first);
        /// sampleRateRatio above 1 takes every n-th.
        /// </summary>
        public override bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            dataCount = 0;
            // An empty or reversed range succeeds with no data and no instrument traffic.
            if (latchCount <= lastLatchCount)
            {
                data = new byte[0];
                return true;
            }
            var ch = new OsciChannel { ChNo = chNo, SubChNo = subChNo };
            byte[] block = null;
            // Trace, format and byte order are set on every call because ReceiveChannel and other
            // reads change them. END is inclusive, hence latchCount - 1. A ratio below 1 is sent
            // as 1.
            bool ok = this.Send(":WAVeform:TRACe " + TraceName(ch)) &&
                      this.Send(":WAVeform:FORMat WORD") &&
                      this.Send(":WAVeform:BYTeorder LSBFirst") &&
                      this.Send(":WAVeform:SRATio " + System.Math.Max(1, sampleRateRatio)) &&
                      this.Send(":WAVeform:STARt " + lastLatchCount) &&
                      this.Send(":WAVeform:END " + (latchCount - 1)) &&
                      this.QueryBlock(":WAVeform:SEND?", out block);
            if (ok)
            {
                data = block ?? new byte[0];
                // The count comes from the bytes received, 2 per word, so it already reflects the
                // ratio.
                dataCount = data.Length / 2;
            }
            return ok;
        }

        public override bool SetupMode()
        {
            return this.Send(":ACQuire:MODE NORMal") && this.Send(":WAVeform:FORMat WORD") && this.Done();
        }

        public override bool SetRange(List<OsciChannel> newRanges)
        {
            bool ok = true;
            foreach (OsciChannel ch in newRanges)
            {
                ok = ok && this.Send(Ch(ch) + ":VOLTage:RANGe " + Num(ToVolts(ch.Range)));
            }
            return ok && this.Done();
        }

        /// <summary>The condition register; -1 when it cannot be read.</summary>
        public override int GetStatusCondition()
        {
            long condition;
            // -1 has every bit set, so callers testing bits must check for -1 first.
            return this.QueryLong(":STATus:CONDition?", out condition) ? (int)condition : -1;
        }

        public override bool GetImage(out byte[] png)
        {
            png = null;
            return this.Send(":IMAGe:FORMat PNG") && this.QueryBlock(":IMAGe:SEND?", out png);
        }

        /// <summary>Waits until the instrument has taken the commands sent before.</summary>
        protected bool Done()
        {
            string reply;
            // *OPC? replies only after earlier commands are complete, and the Query waits for that
            // reply.
            return this.Query("*OPC?", out reply) && Unquote(reply) == "1";
        }

        protected static string Ch(OsciChannel ch)
        {
            // SubChNo 0 or below addresses the plain channel.
            return ch.SubChNo > 0 ? string.Format(":CHANnel{0}:SUBChannel{1}", ch.ChNo, ch.SubChNo) : string.Format(":CHANnel{0}", ch.ChNo);
        }

        private static string TraceName(OsciChannel ch)
        {
            // Examples: channel 3 sub 1 gives "3_1", plain channel 3 gives "3".
            return ch.SubChNo > 0 ? string.Format("{0}_{1}", ch.ChNo, ch.SubChNo) : ch.ChNo.ToString();
        }

        /// <summary>
        /// These arrays are indexed by enum value and parsed by position, so their order must match
        /// CouplingMode, OrTriggerType and AndTriggerType.
        /// </summary>
        private static readonly string[] CouplingNames = { "AC", "DC", "GND", "DC50" };
        private static readonly string[] OrTriggerNames = { "OFF", "RISE", "FALL", "IN", "OUT" };
        private static readonly string[] AndTriggerNames = { "OFF", "HIGH", "LOW", "IN", "OUT" };

        private static CouplingMode ParseCoupling(string s)
        {
            int i = Array.IndexOf(CouplingNames, s.ToUpperInvariant());
            return i < 0 ? CouplingMode.DC : (CouplingMode)i;
        }

        /// <summary>Voltage probes are "1".."1000", current probes "C1".."C100".</summary>
        private static ProbeType ParseProbe(string s)
        {
            bool current = s.StartsWith("C", StringComparison.OrdinalIgnoreCase);
            double ratio;
            double.TryParse(current ? s.Substring(1) : s, NumberStyles.Float, CultureInfo.InvariantCulture, out ratio);
            // An unparsable or sub-1 ratio becomes 1, and fractions are cut. "C10" gives -10,
            // "100" gives 100, "0.5" gives 1.
            int value = System.Math.Max(1, (int)ratio);
            return (ProbeType)(current ? -value : value);
        }

        private static string ProbeName(ProbeType probe)
        {
            int value = (int)probe;
            // This is the inverse of ParseProbe: -10 gives "C10".
            return value < 0 ? "C" + (-value) : value.ToString();
        }
    }
}
