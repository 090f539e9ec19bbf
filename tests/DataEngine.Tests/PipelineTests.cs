using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Engine.Sync;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using Xunit;

namespace DataEngine.Tests
{
    /// <summary>
    /// The stages a task's data passes: per-device buffers are synchronized to the test interval,
    /// resampled to the test's channels and calculated (scaling, alarms).
    /// </summary>
    public class PipelineTests
    {
        static ChannelInfo Channel(int no, int type = 260, int decimalPoint = 0)
        {
            return new ChannelInfo { no = no, tagNo = "CH" + no, tagComment = "CH" + no, type = type, decimalPoint = decimalPoint };
        }

        /// <summary>A device buffer of the channels with scans from data number 0 at originTime.</summary>
        static IDataProvider Device(DateTime originTime, double interval, params ChannelInfo[] channels)
        {
            return DataProviderHelper.ConstructDataProvider(originTime, TimeSpan.FromSeconds(interval), channels.ToList(), 0);
        }

        static void Append(IDataProvider provider, params double[] values)
        {
            Append(provider, DataStatus.DataValid, values);
        }

        static void Append(IDataProvider provider, DataStatus status, params double[] values)
        {
            var scan = new List<byte>();
            for (int i = 0; i < values.Length; i++)
            {
                scan.AddRange(provider.GetChannel(i).ConvertToDataBuffer(values[i], status, 0));
            }
            provider.AppendData(provider.NextNo, scan.ToArray());
        }

        static double Value(IDataProvider provider, int tag, long no)
        {
            double value;
            DataStatus status;
            byte alarm;
            Assert.True(provider.GetData(tag, no, out value, out status, out alarm));
            return value;
        }

        static double[] Values(IDataProvider provider, int tag)
        {
            var values = new List<double>();
            for (long no = provider.OriginNo; no < provider.NextNo; no++)
            {
                values.Add(Value(provider, tag, no));
            }
            return values.ToArray();
        }

        [Fact]
        public void SynchronizerTakesEachDevicesNearestSampleAndWaitsForALateDevice()
        {
            BaseTime.Initialize();
            // Device A samples on the sync times, device B 0.6 s after them; 8.5 s have passed
            // since the first sync time.
            DateTime t0 = BaseTime.GetCurrTime().AddSeconds(-8.5);
            var a = Device(t0, 1.0, Channel(1));
            var b = Device(t0.AddSeconds(0.6), 1.0, Channel(1));
            for (int i = 0; i <= 8; i++)
            {
                Append(a, i);
            }
            Append(b, 100);
            Append(b, 101);
            Append(b, 102);
            Append(b, 103);

            var sync = new NearestPointSynchronizer();
            IDataProvider merged = sync.Setup(t0, 1.0, new List<IDataProvider> { a, b });
            Assert.Equal(new short[] { 0, 1 }, merged.Tags.Select(t => t.index));
            Assert.Equal(new short[] { 0, 1 }, merged.Tags.Select(t => t.devIndex));

            sync.Synchronize();
            // B's sample at t0+k-0.4 is nearer to t0+k than the one at t0+k+0.6; at t0+4 B has
            // nothing later yet and is not timed out (4.9 s behind), so the slot waits.
            Assert.Equal(new double[] { 0, 1, 2, 3 }, Values(merged, 0));
            Assert.Equal(new double[] { 100, 100, 101, 102 }, Values(merged, 1));

            Append(b, 104);
            sync.Synchronize();
            Assert.Equal(new double[] { 0, 1, 2, 3, 4 }, Values(merged, 0));
            Assert.Equal(103, Value(merged, 1, 4));

            // A device that sent once, 8.5 s ago, is timed out: its slots go on as invalid (A waits
            // at t0+8 for a later sample, as B did above).
            var c = Device(t0, 1.0, Channel(1));
            Append(c, 50);
            var sync2 = new NearestPointSynchronizer();
            IDataProvider merged2 = sync2.Setup(t0, 1.0, new List<IDataProvider> { a, c });
            sync2.Synchronize();
            Assert.Equal(new double[] { 0, 1, 2, 3, 4, 5, 6, 7 }, Values(merged2, 0));
            double value;
            DataStatus status;
            byte alarm;
            merged2.GetData(1, merged2.NextNo - 1, out value, out status, out alarm);
            Assert.Equal(DataStatus.DataInvalid, status);
        }

        [Fact]
        public void ResamplerCopiesTheSelectedChannelsInTestOrderAndThenOnlyNewScans()
        {
            // Channels of 4, 6 and 10 bytes a scan (int16, int32, double).
            var src = Device(DateTime.Now, 0.5, Channel(1, 258), Channel(2, 260), Channel(3, 1032));
            Append(src, 1, 2, 3.5);
            Append(src, 11, 12, 13.5);

            var resampler = new DataProviderResampler();
            IDataProvider dst = resampler.Setup(src, new[] { 2, 0 }, new[] { "Third", "First" }, new[] { "T3", "T1" });
            resampler.Resample();
            Assert.Equal(new[] { "T3", "T1" }, dst.Tags.Select(t => t.tagNo));
            Assert.Equal(new[] { "Third", "First" }, dst.Tags.Select(t => t.tagComment));
            Assert.Equal(new[] { 0, 1 }, dst.Tags.Select(t => t.channelInfo.no));
            Assert.Equal(new[] { 3.5, 13.5 }, Values(dst, 0));
            Assert.Equal(new double[] { 1, 11 }, Values(dst, 1));

            Append(src, 21, 22, 23.5);
            resampler.Resample();
            Assert.Equal(new[] { 3.5, 13.5, 23.5 }, Values(dst, 0));
            Assert.Equal(src.OriginNo, dst.OriginNo);
        }

        [Fact]
        public void CalculatorScalesAndSetsAlarmBitsOnlyOnValidScansAndPassesOtherChannelsThrough()
        {
            // Test channel 0 as measured; test channel 1 scaled 2x + 1 with a high alarm at 50
            // (bit 0) and a low alarm at 5 (bit 1).
            var plain = new DeviceChannelSetting { ID = 1, Channel = Channel(1, 260, 1) };
            var scaled = new DeviceChannelSetting { ID = 2, Channel = Channel(2) };
            scaled.Channel.alarmTypes[0] = 1;
            scaled.Channel.alarmValues[0] = 50;
            scaled.Channel.alarmTypes[1] = 2;
            scaled.Channel.alarmValues[1] = 5;
            var group = new TestGroupSetting();
            group.Channels.Add(new TestChannelSetting { Channel = plain });
            group.Channels.Add(new TestChannelSetting { Channel = scaled, Scaling = true, A = 2, B = 1 });
            var test = new TestSetting();
            test.Groups.Add(group);

            var src = Device(DateTime.Now, 1.0, Channel(1, 260, 1), Channel(2));
            Append(src, 12.3, 10);
            Append(src, 12.3, 30);
            Append(src, 12.3, 2);
            Append(src, DataStatus.DataInvalid, 12.3, 30);

            var calculator = new DataProviderCalculator();
            IDataProvider dst = calculator.Setup(src, test);
            calculator.Calculate();

            Assert.Equal(new[] { 260, 1028 }, dst.Tags.Select(t => (int)t.dataType));
            Assert.Equal(new[] { 12.3, 12.3, 12.3, 12.3 }, Values(dst, 0));
            Assert.Equal(new double[] { 21, 61, 5, 30 }, Values(dst, 1));
            var alarms = new List<byte>();
            var statuses = new List<DataStatus>();
            for (long no = dst.OriginNo; no < dst.NextNo; no++)
            {
                double value;
                DataStatus status;
                byte alarm;
                dst.GetData(1, no, out value, out status, out alarm);
                alarms.Add(alarm);
                statuses.Add(status);
            }
            Assert.Equal(new byte[] { 0, 1, 2, 0 }, alarms);
            Assert.Equal(DataStatus.DataInvalid, statuses[3]);
            Assert.True(dst.GetChannel(1).GetAlarmHold());
        }

        [Fact]
        public void CalculatorWritesRecomputedInt16AndDoubleChannelsAsFloatsAndKeepsTheNextChannel()
        {
            // Source scans: int16 (4 bytes), double (10 bytes), int32 (6 bytes); the first two are
            // scaled and so become floats (6 bytes each).
            var group = new TestGroupSetting();
            group.Channels.Add(new TestChannelSetting { Channel = new DeviceChannelSetting { Channel = Channel(1, 258) }, Scaling = true, A = 2, B = 1 });
            group.Channels.Add(new TestChannelSetting { Channel = new DeviceChannelSetting { Channel = Channel(2, 1032) }, Scaling = true, A = 1, B = 0.5 });
            group.Channels.Add(new TestChannelSetting { Channel = new DeviceChannelSetting { Channel = Channel(3, 260, 1) } });
            var test = new TestSetting();
            test.Groups.Add(group);

            var src = Device(DateTime.Now, 1.0, Channel(1, 258), Channel(2, 1032), Channel(3, 260, 1));
            Append(src, 10, 2.25, 12.3);
            Append(src, -3, 4.75, -7.1);

            var calculator = new DataProviderCalculator();
            IDataProvider dst = calculator.Setup(src, test);
            calculator.Calculate();

            Assert.Equal(new[] { 1028, 1028, 260 }, dst.Tags.Select(t => (int)t.dataType));
            Assert.Equal(new double[] { 21, -5 }, Values(dst, 0));
            Assert.Equal(new double[] { 2.75, 5.25 }, Values(dst, 1));
            Assert.Equal(new[] { 12.3, -7.1 }, Values(dst, 2));
        }

        [Fact]
        public void CalculatorPassesATagBeyondTheTestsChannelsThrough()
        {
            // The source has a second tag (double, 1 decimal) that the test's one channel (scaled
            // 2x) does not name.
            var group = new TestGroupSetting();
            group.Channels.Add(new TestChannelSetting { Channel = new DeviceChannelSetting { Channel = Channel(1) }, Scaling = true, A = 2, B = 0 });
            var test = new TestSetting();
            test.Groups.Add(group);

            var src = Device(DateTime.Now, 1.0, Channel(1), Channel(2, 1032, 1));
            Append(src, 10, 2.5);
            Append(src, 20, -4.5);

            var calculator = new DataProviderCalculator();
            IDataProvider dst = calculator.Setup(src, test);
            calculator.Calculate();

            Assert.Equal(new[] { 1028, 1032 }, dst.Tags.Select(t => (int)t.dataType));
            Assert.Equal(1, dst.Tags[1].channelInfo.decimalPoint);
            Assert.Equal(new double[] { 20, 40 }, Values(dst, 0));
            Assert.Equal(new[] { 2.5, -4.5 }, Values(dst, 1));
        }
    }
}
