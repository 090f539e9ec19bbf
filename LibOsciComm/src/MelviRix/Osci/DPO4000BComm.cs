using System;
using System.Collections.Generic;
using System.Text;
using MelviRix.Driver;

namespace MelviRix.Osci
{
    /// <summary>
    /// Tektronix DPO4000B oscilloscope over its socket server (029's SyncSocket): host is
    /// "address" (port 4000) or "address:port". Four analog inputs, read as single triggered records
    /// of 16-bit signed samples.
    /// </summary>
    public class DPO4000BComm : OsciComm
    {
        private const int DefaultPort = 4000;
        private const int ChannelCount = 4;
        private static readonly byte[] LineEnd = { (byte)'\n' };

        private SyncSocket socket;

        protected override bool OpenLink(string host)
        {
            string address = host;
            int port = DefaultPort;
            // LastIndexOf with colon > 0 means a leading colon is not treated as a port.
            // "scope:5025" gives host "scope" and port 5025.
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out port))
            {
                address = host.Substring(0, colon);
            }
            else
            {
                // TryParse sets port to 0 when it fails, so it is reset here. "scope:x" keeps the
                // whole string as the host and uses port 4000.
                port = DefaultPort;
            }
            // The block of CURVe? is followed by a line feed.
            this.socket = new SyncSocket(address, port, 3000, new CommParam { TMTrimTailSize = 1 });
            string idn;
            // HEADer OFF must come before any Query, so replies hold bare values that the numeric
            // parsers accept. An *IDN? reply with fewer than three comma fields is treated as the
            // wrong device, and the socket is closed.
            bool ok = this.socket.Open() && this.Send("HEADer OFF") && this.Query("*IDN?", out idn) && idn.Split(',').Length > 2;
            if (!ok)
            {
                this.socket.Close();
            }
            return ok;
        }

        protected override void CloseLink()
        {
            this.socket.Close();
        }

        protected override bool Send(string cmd)
        {
            return this.socket.SendString(cmd + "\n");
        }

        protected override bool Query(string cmd, out string reply)
        {
            reply = "";
            var buf = new byte[5120];
            int length = 0;
            // Reads up to the line feed; the trailing CR/LF is stripped.
            bool ok = this.Send(cmd) && this.socket.Receive(buf, ref length, LineEnd);
            if (ok)
            {
                reply = Encoding.ASCII.GetString(buf, 0, length).TrimEnd('\r', '\n');
            }
            return ok;
        }

        protected override bool QueryBlock(string cmd, out byte[] data)
        {
            data = null;
            return this.Send(cmd) && this.socket.ReceiveSCPIBlock(out data);
        }

        protected override string LcdCommand(bool on)
        {
            return "DISplay:INTENSITy:BACKLight " + (on ? "HIGH" : "LOW");
        }

        /// <summary>ACQuire:STATE? answers 1 (bit 0 set) while it acquires.</summary>
        public override int GetStatusCondition()
        {
            long state;
            // Returns -1 when the query fails, which is distinct from 0 (stopped).
            return this.QueryLong("ACQuire:STATE?", out state) ? (int)state : -1;
        }

        public override DateTime GetDeviceTime()
        {
            string date, time;
            DateTime ret;
            // If the date or time can't be read or parsed, the local clock is returned instead, so
            // callers can't tell that the query failed.
            if (this.Query("DATE?", out date) && this.Query("TIME?", out time) &&
                DateTime.TryParse(Unquote(date) + " " + Unquote(time), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ret))
            {
                return ret;
            }
            return DateTime.Now;
        }

        public override bool SaveData()
        {
            return this.Send("SAVe:WAVEform ALL,\"E:/\"");
        }

        public override bool SetRecordToHD()
        {
            return false;
        }

        public override bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            bool ok = true;
            // ok short-circuits, so after the first failed Send the remaining channels are
            // skipped.
            showCHannels.ForEach(ch => ok = ok && this.Send(string.Format("SELect:CH{0} ON", ch.ChNo)));
            hideCHannels.ForEach(ch => ok = ok && this.Send(string.Format("SELect:CH{0} OFF", ch.ChNo)));
            return ok;
        }

        public override bool ReceiveSetting()
        {
            var dev = new OsciDevice { AcquisitionMode = AcquisitionModeType.SINGLE_AQ };
            double sampleRate = 0, recordLength = 0, position = 0;
            bool ok = this.QueryDouble("HORizontal:SAMPLERate?", out sampleRate) &&
                      this.QueryDouble("HORizontal:RECOrdlength?", out recordLength) &&
                      this.QueryDouble("HORizontal:POSition?", out position);
            if (ok)
            {
                dev.SampleRate = (long)sampleRate;
                // RecordTime is the record length divided by the sample rate, rounded up.
                // 1,000,000 points at 2.5 MS/s is 0.4, which rounds up to 1.
                dev.RecordTime = sampleRate > 0 ? (long)System.Math.Ceiling(recordLength / sampleRate) : 0;
                dev.PreTrigger = (int)position;
            }
            // The loop stops at the first failing channel, and Device is replaced only when every
            // query succeeded.
            for (int no = 1; ok && no <= ChannelCount; no++)
            {
                string select = "";
                double scale = 0, offset = 0, probe = 0;
                ok = this.Query(string.Format("SELect:CH{0}?", no), out select) &&
                     this.QueryDouble(string.Format("CH{0}:SCAle?", no), out scale) &&
                     this.QueryDouble(string.Format("CH{0}:OFFSet?", no), out offset) &&
                     this.QueryDouble(string.Format("CH{0}:PRObe:GAIN?", no), out probe);
                // Range is scale * 10 and Scale is scale / 6400 per count. Probe is the rounded
                // inverse of the gain, at least 1: a gain of 0.1 gives 10, and a gain of 0 or
                // below gives 1. Channels with SELect answering 1 go to Channels, the rest to
                // NotAllowedChannels.
                if (ok)
                {
                    // A screen of 10 divisions spans the 16-bit sample range (25 * 256 counts per
                    // division); the gain of a probe is volts out per unit in.
                    var ch = new OsciChannel
                    {
                        ChNo = no,
                        ChLabel = "CH" + no,
                        Range = ToRange(scale * 10),
                        Scale = scale / (25 * 256),
                        Offset = offset,
                        Probe = (ProbeType)(int)System.Math.Max(1, System.Math.Round(probe > 0 ? 1 / probe : 1)),
                    };
                    (Unquote(select) == "1" ? dev.Channels : dev.NotAllowedChannels).Add(ch);
                }
            }
            if (ok)
            {
                this.Device = dev;
            }
            return ok;
        }

        public override bool SendInitSetting()
        {
            // This inverts ReceiveSetting's rounding: RecordTime 1 at 2.5 MS/s sends 2,500,000
            // points, so the record can grow after a round trip.
            return this.Send("HORizontal:RECOrdlength " + Num(this.Device.RecordTime * this.Device.SampleRate));
        }

        public override bool SendSetting()
        {
            bool ok = this.SendInitSetting() && this.Send("HORizontal:POSition " + Num(this.Device.PreTrigger));
            foreach (OsciChannel ch in this.Device.Channels)
            {
                // Only Channels are switched on; the scale sent is Range / 10, the inverse of
                // ToRange(scale * 10).
                ok = ok && this.Send(string.Format("SELect:CH{0} ON", ch.ChNo)) &&
                     this.Send(string.Format("CH{0}:SCAle {1}", ch.ChNo, Num(ToVolts(ch.Range) / 10)));
            }
            return ok;
        }

        public override bool StartAcq()
        {
            return this.Send("ACQuire:STOPAfter RUNSTop") && this.Send("ACQuire:STATE RUN");
        }

        public override bool StartSingleAcq()
        {
            return this.Send("ACQuire:STOPAfter SEQuence") && this.Send("ACQuire:STATE RUN");
        }

        public override bool StopAcq()
        {
            return this.Send("ACQuire:STATE STOP");
        }

        public override bool StartRec()
        {
            return false;
        }

        public override bool StopRec()
        {
            return false;
        }

        public override bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = DateTime.MinValue;
            return false;
        }

        public override bool ExecLatch()
        {
            // There is nothing to latch, because GetLatchCount reports the whole record of the
            // last acquisition.
            return true;
        }

        /// <summary>The whole record of the last acquisition.</summary>
        public override bool GetLatchCount(out long count)
        {
            return this.QueryLong("HORizontal:RECOrdlength?", out count);
        }

        public override bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            byte[] block = null;
            // The source and format must be set before CURVe?. DATa:STARt is 1-based, so
            // lastLatchCount 0 and latchCount 10000 fetch points 1 to 10000.
            bool ok = this.Send(string.Format("DATa:SOUrce CH{0}", chNo)) &&
                      this.Send("DATa:ENCdg SRIbinary") &&
                      this.Send("WFMOutpre:BYT_Nr 2") &&
                      this.Send("DATa:STARt " + (lastLatchCount + 1)) &&
                      this.Send("DATa:STOP " + latchCount) &&
                      this.QueryBlock("CURVe?", out block);
            if (ok)
            {
                data = block ?? new byte[0];
                // Two bytes per sample, so a 20,000-byte block gives 10,000 samples. A null block
                // gives an empty array and a count of 0.
                dataCount = data.Length / 2;
            }
            return ok;
        }

        public override bool SetupMode()
        {
            return this.Send("ACQuire:MODe SAMple");
        }

        public override bool SetRange(List<OsciChannel> newRanges)
        {
            bool ok = true;
            newRanges.ForEach(ch => ok = ok && this.Send(string.Format("CH{0}:SCAle {1}", ch.ChNo, Num(ToVolts(ch.Range) / 10))));
            return ok;
        }

        public override bool GetImage(out byte[] png)
        {
            png = null;
            // The file format must be set before HARDCopy:DATA? so the returned block is a PNG.
            return this.Send("SAVe:IMAGe:FILEFormat PNG") && this.QueryBlock("HARDCopy:DATA?", out png);
        }
    }
}
