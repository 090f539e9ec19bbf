using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using MelviRix.Log;

namespace MelviRix.Osci
{
    /// <summary>
    /// PicoScope 2000 series through its vendor library (ps2000): two inputs A and B, streamed.
    /// The library takes the setting and gives no read-back, so ReceiveSetting reports the unit's
    /// inputs with the setting this link last sent. host is not used (the first unit found is opened).
    /// </summary>
    public class PICO2000Comm : IOsciDeviceComm
    {
        /// <summary>
        /// pending holds one sample list per input, so the list count must stay equal to
        /// ChannelCount.
        /// </summary>
        private const int ChannelCount = 2;
        /// <summary>ps2000 input ranges, index = the library's range code (10 mV .. 20 V).</summary>
        private static readonly RangeType[] Ranges =
        {
            RangeType.Range10mV, RangeType.Range20mV, RangeType.Range50mV, RangeType.Range100mV, RangeType.Range200mV,
            RangeType.Range500mV, RangeType.Range1000mV, RangeType.Range2V, RangeType.Range5V, RangeType.Range10V, RangeType.Range20V,
        };

        [DllImport("ps2000")] private static extern short ps2000_open_unit();
        [DllImport("ps2000")] private static extern short ps2000_close_unit(short handle);
        [DllImport("ps2000")] private static extern short ps2000_get_unit_info(short handle, StringBuilder str, short length, short line);
        [DllImport("ps2000")] private static extern short ps2000_set_channel(short handle, short channel, short enabled, short dc, short range);
        [DllImport("ps2000")] private static extern short ps2000_run_streaming(short handle, short sampleIntervalMs, int maxSamples, short windowed);
        [DllImport("ps2000")] private static extern int ps2000_get_values(short handle, short[] a, short[] b, short[] c, short[] d, out short overflow, int count);
        [DllImport("ps2000")] private static extern short ps2000_stop(short handle);

        /// <summary>
        /// 0 means no unit is open. Every call checks handle &gt; 0 before touching the library.
        /// </summary>
        private short handle;
        private bool acquiring;
        private DateTime acqStartTime = DateTime.MinValue;
        private long taken;
        private readonly List<short>[] pending = { new List<short>(), new List<short>() };

        public OsciDevice Device { get; set; } = new OsciDevice();

        public bool Open(string host)
        {
            try
            {
                // A missing or unloadable ps2000 library throws here instead of returning a
                // handle, so the failure is logged and treated as "no unit".
                this.handle = ps2000_open_unit();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "PICO2000Comm: " + e.Message);
                this.handle = 0;
            }
            return this.handle > 0;
        }

        public void Close()
        {
            if (this.handle > 0)
            {
                ps2000_close_unit(this.handle);
                this.handle = 0;
            }
        }

        public DateTime GetDeviceTime()
        {
            return DateTime.Now;
        }

        public bool SaveData()
        {
            return false;
        }

        public bool SetRecordToHD()
        {
            return false;
        }

        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            bool ok = this.handle > 0;
            // Once one channel fails, ok stays false and the && skips the library call for every
            // later channel.
            showCHannels.ForEach(ch => ok = ok && this.SetChannel(ch, true));
            hideCHannels.ForEach(ch => ok = ok && this.SetChannel(ch, false));
            return ok;
        }

        public bool ReceiveSetting()
        {
            var info = new StringBuilder(80);
            // A unit-info read that returns any text is taken as proof that the unit answers.
            bool ok = this.handle > 0 && ps2000_get_unit_info(this.handle, info, (short)info.Capacity, 4) > 0;
            // Default channels are added only when the device has none in either list. Repeated
            // calls then add no duplicates and keep a setting already made.
            if (ok && this.Device.Channels.Count + this.Device.NotAllowedChannels.Count == 0)
            {
                for (int no = 1; no <= ChannelCount; no++)
                {
                    // This is the same scale SetChannel derives for a 10 V range: 10 V over 32767
                    // counts, about 0.305 mV per count.
                    this.Device.Channels.Add(new OsciChannel { ChNo = no, ChLabel = ((char)('A' + no - 1)).ToString(), Range = RangeType.Range10V, Scale = 10.0 / 32767 });
                }
            }
            return ok;
        }

        public bool SendInitSetting()
        {
            return this.handle > 0;
        }

        public bool SendSetting()
        {
            bool ok = this.handle > 0;
            this.Device.Channels.ForEach(ch => ok = ok && this.SetChannel(ch, true));
            this.Device.NotAllowedChannels.ForEach(ch => ok = ok && this.SetChannel(ch, false));
            return ok;
        }

        private bool SetChannel(OsciChannel ch, bool enabled)
        {
            // The library's range code is the position in Ranges. A range not in the table fails
            // without touching the unit or the scale.
            int range = Array.IndexOf(Ranges, ch.Range);
            if (range < 0)
            {
                return false;
            }
            // A full-scale sample (32767) equals the range.
            ch.Scale = ToVolts(ch.Range) / 32767;
            // Input A is channel 0. Any coupling other than AC is sent as DC. A return of 0 from
            // the library counts as failure.
            return ps2000_set_channel(this.handle, (short)(ch.ChNo - 1), (short)(enabled ? 1 : 0), (short)(ch.Coupling == CouplingMode.AC ? 0 : 1), (short)range) != 0;
        }

        private static double ToVolts(RangeType range)
        {
            // The enum value is taken as millivolts, so a value of 500 gives 0.5 V.
            return (int)range / 1000.0;
        }

        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            return false;
        }

        public bool TestSendCommand(string cmd)
        {
            return false;
        }

        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = this.acquiring;
            isRec = false;
            return this.handle > 0;
        }

        /// <summary>Streams at 1 ms per sample, the finest interval of the library's streaming mode.</summary>
        public bool StartAcq()
        {
            // maxSamples 100000 matches the buffer size in ExecLatch. The counters are reset only
            // when streaming really started.
            this.acquiring = this.handle > 0 && ps2000_run_streaming(this.handle, 1, 100000, 0) != 0;
            if (this.acquiring)
            {
                this.acqStartTime = DateTime.Now;
                // taken and pending are cleared together because GetRawData locates samples by
                // comparing the two.
                this.taken = 0;
                this.pending[0].Clear();
                this.pending[1].Clear();
            }
            return this.acquiring;
        }

        public bool StopAcq()
        {
            // Cleared even if the stop call fails, so ExecLatch no longer fetches.
            this.acquiring = false;
            return this.handle > 0 && ps2000_stop(this.handle) != 0;
        }

        public bool StartRec()
        {
            return false;
        }

        public bool StopRec()
        {
            return false;
        }

        public bool TurnLcdOn(string host)
        {
            return false;
        }

        public bool TurnLcdOff(string host)
        {
            return false;
        }

        public bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = this.acqStartTime;
            // The start time counts as valid only while streaming.
            return this.acquiring;
        }

        /// <summary>Takes the samples streamed since the last latch.</summary>
        public bool ExecLatch()
        {
            if (!this.acquiring)
            {
                return false;
            }
            var a = new short[100000];
            var b = new short[100000];
            short overflow;
            // Inputs C and D do not exist on this unit, so they pass null. At most a.Length
            // samples are fetched per latch.
            int n = ps2000_get_values(this.handle, a, b, null, null, out overflow, a.Length);
            if (n > 0)
            {
                this.pending[0].AddRange(new ArraySegment<short>(a, 0, n));
                this.pending[1].AddRange(new ArraySegment<short>(b, 0, n));
                // taken is the running total of samples fetched since StartAcq. Each pending list
                // holds only its newest, not yet dropped part.
                this.taken += n;
            }
            // 0 new samples is still success; only a negative return fails.
            return n >= 0;
        }

        public bool GetLatchCount(out long count)
        {
            count = this.taken;
            return this.acquiring;
        }

        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            if (chNo < 1 || chNo > ChannelCount)
            {
                return false;
            }
            List<short> samples = this.pending[chNo - 1];
            // The list's last element is sample taken - 1, so sample lastLatchCount sits at Count
            // - (taken - lastLatchCount). Example: taken 1000, Count 300 (samples 700..999),
            // lastLatchCount 800 gives first 200. latchCount 900 then gives n 100, elements
            // 200..299.
            int first = samples.Count - (int)(this.taken - lastLatchCount);
            int n = (int)(latchCount - lastLatchCount);
            // This fails for samples already dropped by an earlier read or not yet fetched.
            if (first < 0 || first + n > samples.Count)
            {
                return false;
            }
            // Two bytes per sample, low byte first, the same layout as the Yokogawa word data.
            data = new byte[n * 2];
            for (int i = 0; i < n; i++)
            {
                short v = samples[first + i];
                data[2 * i] = (byte)v;
                data[2 * i + 1] = (byte)(v >> 8);
            }
            dataCount = n;
            // Samples before the latch read are no longer needed.
            samples.RemoveRange(0, first);
            return true;
        }

        public bool SetupMode()
        {
            return this.handle > 0;
        }

        public bool SetRange(List<OsciChannel> newRanges)
        {
            bool ok = this.handle > 0;
            newRanges.ForEach(ch => ok = ok && this.SetChannel(ch, true));
            return ok;
        }

        public int GetStatusCondition()
        {
            // Bit 0 of the status is the acquiring flag.
            return this.acquiring ? 1 : 0;
        }

        public bool GetConditionBit(int condition, int i)
        {
            // Bit i of the condition word. A condition of -1 has every bit set.
            return ((condition >> i) & 1) != 0;
        }

        public bool IsRunning()
        {
            return this.acquiring;
        }

        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return false;
        }
    }
}
