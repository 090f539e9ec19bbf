using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Test.Logic
{
    /// <summary>Where a test channel comes from: a device channel, or a bench terminal (thermistor).</summary>
    public enum ChannelKind
    {
        Device,
        Thermistor,
    }

    /// <summary>
    /// Statistics of one channel of a temperature-rise test over a range of scans. Values that were
    /// not worked out stay NaN (times MinValue) and show as "-".
    /// </summary>
    public class StatisticChannel
    {
        public string groupName = "";
        public int chIndex;
        public bool isAmbientCh;
        public ChannelKind kind;
        public long devID;
        public long benchID;
        public int devChNo;
        public string terminalName = "";
        public string name = "";
        public string unit = "";
        public int deciPos;
        public double maxTemper = double.NaN;
        public double minTemper = double.NaN;
        public DateTime maxTemperTime = DateTime.MinValue;
        public DateTime minTemperTime = DateTime.MinValue;
        public double startTemper = double.NaN;
        public double endTemper = double.NaN;
        /// <summary>The group's ambient channels at the start, at this channel's maximum and at the end.</summary>
        public double[] startAmbientTempers = new double[0];
        public double[] AmbientTempersOnMaxTemper = new double[0];
        public double[] endAmbientTempers = new double[0];
        /// <summary>Rise over the ambient (the mean of the group's ambient channels, or the base temperature when used).</summary>
        public double MaxTemperRise = double.NaN;
        public double endTemperRise = double.NaN;
        public double PeakToPeakTemper = double.NaN;
        public double RegressionTemper = double.NaN;
        public double RegressionTemper01 = double.NaN;
        public double endRegressionTemper = double.NaN;
        public double UplimitTemper = double.NaN;
        public double[] SteadyStateTempers = new double[0];
        public double[] SteadyStateHours = new double[0];
        public DateTime[] SteadyStateTimes = new DateTime[0];
    }

    public class StatisticGroup
    {
        public string groupName = "";
        public StatisticChannel[] statisticChannels = new StatisticChannel[0];
    }

    public class TempUpStatisticResult
    {
        public StatisticGroup[] statisticGroups = new StatisticGroup[0];
    }

    /// <summary>
    /// Statistics of a temperature-rise test's recorded data, per group and channel: the provider's
    /// tags are the test's channels in group order. A negative or empty cursor range means all
    /// data held.
    /// </summary>
    public class TempUpDataStatistics
    {
        private readonly TempUpTestSetting setting;
        private readonly IDataProvider provider;
        private readonly long startNo;
        private readonly long endNo;

        public TempUpDataStatistics(TempUpTestSetting setting, IDataProvider provider, long cursorA = -1L, long cursorB = -1L)
        {
            this.setting = setting;
            this.provider = provider;
            // Example: cursors 50 and 20 give scans 20..50, clamped to OriginNo..NextNo - 1.
            if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
            {
                startNo = provider.OriginNo;
                // endNo is inclusive. With no data it is below startNo and no scan is read.
                endNo = provider.NextNo - 1;
            }
            else
            {
                startNo = Math.Max(Math.Min(cursorA, cursorB), provider.OriginNo);
                endNo = Math.Min(Math.Max(cursorA, cursorB), provider.NextNo - 1);
            }
        }

        public TempUpStatisticResult GenerateStatisticResult()
        {
            var groups = new List<StatisticGroup>();
            for (int g = 0; g < setting.Setting.Groups.Count; g++)
            {
                TestGroupSetting group = setting.Setting.Groups[g];
                int firstTag = setting.Setting.GetGroupStartChannelIndex(g);
                // A group without an ambient entry has no ambient channels.
                List<short> ambients = g < setting.GroupAmbients.Count ? setting.GroupAmbients[g].TagIndexList : new List<short>();
                var channels = new List<StatisticChannel>();
                // Channels beyond the provider's tag count are left out.
                for (int c = 0; c < group.Channels.Count && firstTag + c < provider.TagNum; c++)
                {
                    channels.Add(MakeChannel(group, c, firstTag, ambients));
                }
                groups.Add(new StatisticGroup() { groupName = group.Name, statisticChannels = channels.ToArray() });
            }
            return new TempUpStatisticResult() { statisticGroups = groups.ToArray() };
        }

        private StatisticChannel MakeChannel(TestGroupSetting group, int c, int firstTag, List<short> ambients)
        {
            TestChannelSetting chSetting = group.Channels[c];
            TagInfo tag = provider.Tags[firstTag + c];
            var ch = new StatisticChannel()
            {
                groupName = group.Name,
                chIndex = c,
                isAmbientCh = ambients.Contains((short)c),
                kind = chSetting.Terminal != null ? ChannelKind.Thermistor : ChannelKind.Device,
                devID = chSetting.DevID,
                benchID = chSetting.BenchID,
                devChNo = chSetting.Channel != null && chSetting.Channel.Channel != null ? chSetting.Channel.Channel.no : 0,
                terminalName = chSetting.Terminal != null ? chSetting.Terminal.TerminalName : "",
                name = chSetting.Name,
                unit = tag.channelInfo != null ? tag.channelInfo.unit : "",
                deciPos = tag.decimalPoint,
            };
            long maxNo = -1;
            for (long no = startNo; no <= endNo; no++)
            {
                double value = Value(firstTag + c, no);
                if (double.IsNaN(value))
                {
                    continue;
                }
                // Start and end are the first and last valid values, not necessarily the values at
                // startNo and endNo.
                if (double.IsNaN(ch.startTemper))
                {
                    ch.startTemper = value;
                }
                ch.endTemper = value;
                // A strict > keeps the earliest scan when the maximum repeats; the minimum works
                // the same way.
                if (double.IsNaN(ch.maxTemper) || value > ch.maxTemper)
                {
                    ch.maxTemper = value;
                    maxNo = no;
                    provider.GetTime(no, out ch.maxTemperTime);
                }
                if (double.IsNaN(ch.minTemper) || value < ch.minTemper)
                {
                    ch.minTemper = value;
                    provider.GetTime(no, out ch.minTemperTime);
                }
            }
            // Without any valid value, every derived figure stays NaN.
            if (maxNo < 0)
            {
                return ch;
            }
            ch.PeakToPeakTemper = ch.maxTemper - ch.minTemper;
            // Ambient values are read at the range ends, which can differ from the scans of
            // startTemper and endTemper.
            ch.startAmbientTempers = AmbientValues(firstTag, ambients, startNo);
            ch.AmbientTempersOnMaxTemper = AmbientValues(firstTag, ambients, maxNo);
            ch.endAmbientTempers = AmbientValues(firstTag, ambients, endNo);
            // Example: max 85.2 with ambients 25.1 and 24.9 (mean 25.0) gives 60.2. The result is
            // NaN when no ambient value is valid and no base temperature is used.
            ch.MaxTemperRise = ch.maxTemper - Ambient(ch.AmbientTempersOnMaxTemper);
            ch.endTemperRise = ch.endTemper - Ambient(ch.endAmbientTempers);
            return ch;
        }

        private double[] AmbientValues(int firstTag, List<short> ambients, long no)
        {
            // Ambient indexes past the tag count are dropped. Invalid values stay as NaN in the
            // array.
            return ambients.Where(a => firstTag + a < provider.TagNum).Select(a => Value(firstTag + a, no)).ToArray();
        }

        /// <summary>The base temperature when used, else the mean of the ambient values (NaN without any).</summary>
        private double Ambient(double[] ambientValues)
        {
            if (setting.UseBaseTemperature)
            {
                return setting.BaseTemperature;
            }
            double[] valid = ambientValues.Where(v => !double.IsNaN(v)).ToArray();
            return valid.Length > 0 ? valid.Average() : double.NaN;
        }

        /// <summary>A valid value of the tag at that scan, else NaN.</summary>
        private double Value(int tagIndex, long no)
        {
            double value = 0;
            ushort status = 0;
            // A non-zero high byte of status marks the value invalid; the low byte is not checked.
            // Example: 0x0100 gives NaN, 0x0005 keeps the value.
            return provider.GetData(tagIndex, no, ref value, ref status) && (status >> 8) == 0 ? value : double.NaN;
        }
    }
}
