using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    public class GL840Tests
    {
        /// <summary>
        /// A GL240 (10 channels) echoing each query without its '?' before the value, as the driver
        /// cuts its replies; inputs gives each channel's input type, and ranges its DC range.
        /// </summary>
        static string Logger(string c, Func<int, string> inputs, short[] counts)
        {
            // Echo the command with '?' turned into a space, e.g. ":DATA:SAMP?" gives ":DATA:SAMP
            // 500MS".
            string echo = c.Replace("?", " ");
            if (c == "*IDN?") return echo + "GRAPHTEC,GL240,000000000,V1.53\r\n";
            if (c == ":DATA:SAMP?") return echo + "500MS\r\n";
            // The channel number follows the seven characters of ":AMP:CH", e.g. ":AMP:CH12:INP?"
            // gives 12.
            if (c.EndsWith(":INP?")) return echo + inputs(int.Parse(c.Substring(7, c.IndexOf(':', 7) - 7))) + "\r\n";
            if (c == ":AMP:CH1:RANG?") return echo + "5V\r\n";
            if (c == ":AMP:CH2:RANG?") return echo + "500MV\r\n";
            if (c.EndsWith(":RANG?")) return echo + "1-5V\r\n";
            if (c.EndsWith(":TEMPR?")) return echo + "100\r\n";
            if (c == ":MEAS:OUTP:ONE?")
            {
                // An IEEE block of big-endian int16 counts, then CR LF (TMTrimTailSize 2).
                var block = new StringBuilder();
                foreach (short count in counts)
                {
                    // High byte first, one char per byte. For example, 4000 is 0x0FA0 and gives
                    // '\x0F' then '\xA0'.
                    block.Append((char)((count >> 8) & 0xFF)).Append((char)(count & 0xFF));
                }
                // "#2" and then a two-digit byte count: ten counts give "#220" followed by 20
                // bytes. D2 caps the block at 99 bytes.
                return string.Format("#2{0:D2}{1}\r\n", block.Length, block);
            }
            return null;
        }

        static string Inputs(int ch)
        {
            // Channel 3 is a temperature input and channel 4 humidity; all others are DC.
            return ch == 3 ? "TEMP" : ch == 4 ? "RH" : "DC";
        }

        static CommParam Param(ScriptedDevice device)
        {
            CommParam param = device.Param();
            // Drops the two trailing bytes, CR LF, after the block.
            param.TMTrimTailSize = 2;
            return param;
        }

        [Fact]
        public void ReadsModelIntervalRangesAndScaledCounts()
        {
            short[] counts = { 4000, 2000, 5000, 9000, 12000, 0, 0, 0, 0, 0 };
            using (var device = new ScriptedDevice(c => Logger(c, Inputs, counts)))
            {
                DeviceJob job = DeviceJob.Run(new GL840(), Param(device));

                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(10, job.Channels.Count);
                Assert.Equal(new[] { "V", "mV", "℃", "%", "V" }, job.Channels.GetRange(0, 5).ConvertAll(c => c.unit));
                Assert.Equal(new[] { 5.0, 500, 100, 100, 5 }, job.Channels.GetRange(0, 5).ConvertAll(c => c.max));
                // The 1-5V range gives channel 5 a min of 1 and a max of 5.
                Assert.Equal(1.0, job.Channels[4].min);
                Assert.Equal("CH01", job.Channels[0].tagNo);
                // 5V: 4000/4/1000; 500MV: 2000/4/10; TEMP 100: 5000/2/100; RH: 9000/2/100; 1-5V: 12000/4/1000.
                Assert.Equal(new[] { 1.0, 50, 25, 45, 3, 0, 0, 0, 0, 0 }, job.Data.Values.Select(v => v[0]));
            }
        }

        [Fact]
        public void ScalesThe50VAnd100VRangesDown()
        {
            short[] counts = { 4000, 4000, 0, 0, 0, 0, 0, 0, 0, 0 };
            using (var device = new ScriptedDevice(c =>
                c == ":AMP:CH1:RANG?" ? ":AMP:CH1:RANG 50V\r\n" :
                c == ":AMP:CH2:RANG?" ? ":AMP:CH2:RANG 100V\r\n" :
                Logger(c, ch => "DC", counts)))
            {
                DeviceJob job = DeviceJob.Run(new GL840(), Param(device));

                // 50V: 4000/4/100; 100V: 4000/2/100.
                Assert.Equal(new[] { 10.0, 20.0 }, new[] { job.Data[1][0], job.Data[2][0] });
            }
        }

        [Fact]
        public void KeepsReadingLinesAfterABlockAndStopsAtAnUnsupportedInput()
        {
            short[] counts = new short[10];
            // Once counts[0] is negative, the measure query answers "E" instead of a block.
            using (var device = new ScriptedDevice(c => c == ":MEAS:OUTP:ONE?" && counts[0] < 0 ? "E\r\n" : Logger(c, Inputs, counts)))
            {
                // 028 reconnects the same driver after a failed read: after a block the driver
                // still reads its line replies, and a reply that is no block gives no data.
                var driver = new GL840();
                // The same driver instance is run twice, so its state must survive a reconnect.
                DeviceJob.Run(driver, Param(device));
                DeviceJob job = DeviceJob.Run(driver, Param(device));
                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                // From here on, the next measure reply is no block.
                counts[0] = -1;
                var logger = new DeviceBase();
                logger.Setup(Param(device), driver, job.Channels);
                Assert.True(logger.Connect(false));
                DateTime time;
                Dictionary<int, List<double>> data;
                bool configChanged, sessionChanged;
                Assert.True(logger.ReadData(out time, out data, out configChanged, out sessionChanged));
                // The read still succeeds, but yields no channels.
                Assert.Empty(data);
                logger.Disconnect();
            }

            // An input type the driver does not know ends the channel list there, as a failure.
            using (var device = new ScriptedDevice(c => Logger(c, ch => ch == 3 ? "PULSE" : "DC", new short[10])))
            {
                var logger = new DeviceBase();
                logger.Setup(Param(device), new GL840(), null);
                Assert.True(logger.Connect(false));
                List<ChannelInfo> channels;
                Assert.False(logger.ReadChannelInfo(out channels));
                // Only channels 1 and 2, those before the PULSE input, are kept.
                Assert.Equal(2, channels.Count);
                logger.Disconnect();
            }
        }
    }
}
