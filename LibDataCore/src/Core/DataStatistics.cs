using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>Statistics of one wave over a range of data.</summary>
    [Serializable]
    public class WaveStatistic
    {
        public long logicalChNo;
        public string tagNo;
        public string tagComment;
        public string unit;
        public int decimalPoint;
        /// <summary>Number of valid values in the range.</summary>
        public long dataNum;
        public double min = double.NaN;
        public long minNo = -1;
        public double max = double.NaN;
        public long maxNo = -1;
        public double average = double.NaN;
        public double peakToPeak = double.NaN;
        public double rms = double.NaN;
    }

    /// <summary>Statistics of the used waves of one display group between two cursors.</summary>
    [Serializable]
    public class StatisticResult
    {
        public int monitorGroupNo;
        public int groupNo;
        public string groupName;
        public long startNo;
        public long endNo;
        public DateTime startTime;
        public DateTime endTime;
        public List<WaveStatistic> waves = new List<WaveStatistic>();
    }

    /// <summary>
    /// Works out minimum, maximum, average, peak-to-peak and RMS of every used wave of a display
    /// group from the provider's valid values between two cursors.
    /// </summary>
    public class DataStatistics
    {
        private int monitorGroupNo;
        private IDataProvider provider;
        private int groupNo;
        private DisplaySetting setting;

        public void Setup(int monitorGroupNo, IDataProvider provider, int groupNo, DisplaySetting setting)
        {
            this.monitorGroupNo = monitorGroupNo;
            this.provider = provider;
            this.groupNo = groupNo;
            this.setting = setting;
        }

        /// <summary>
        /// Statistics from cursorA to cursorB (either order, clipped to the data held). processed
        /// grows by one per value looked at and reportProgress gets processed × 100 / total. With
        /// setCursor the group's cursors are set to the range.
        /// </summary>
        public StatisticResult GenerateStatisticResult(long cursorA, long cursorB, ref long processed, long total,
            Action<int> reportProgress, bool setCursor = true)
        {
            GroupSetting group = setting.groups[groupNo];
            long startNo = Math.Max(Math.Min(cursorA, cursorB), provider.OriginNo);
            long endNo = Math.Min(Math.Max(cursorA, cursorB), provider.NextNo - 1);
            StatisticResult result = new StatisticResult()
            {
                monitorGroupNo = monitorGroupNo,
                groupNo = groupNo,
                groupName = group.groupName,
                startNo = startNo,
                endNo = endNo,
            };
            provider.GetTime(startNo, out result.startTime);
            provider.GetTime(endNo, out result.endTime);

            int lastPercent = -1;
            foreach (WaveSetting wave in group.waves)
            {
                int tagIndex = FindTag(wave);
                if (tagIndex < 0)
                {
                    continue;
                }
                TagInfo tag = provider.Tags[tagIndex];
                WaveStatistic stat = new WaveStatistic()
                {
                    logicalChNo = wave.logicalChNo,
                    tagNo = tag.tagNo,
                    tagComment = tag.tagComment,
                    unit = tag.channelInfo != null ? tag.channelInfo.unit : "",
                    decimalPoint = tag.decimalPoint,
                };
                double sum = 0;
                double sumSquares = 0;
                for (long no = startNo; no <= endNo; no++)
                {
                    double value = 0;
                    ushort status = 0;
                    if (provider.GetData(tagIndex, no, ref value, ref status) && (status >> 8) == 0 && !double.IsNaN(value))
                    {
                        if (stat.dataNum == 0 || value < stat.min)
                        {
                            stat.min = value;
                            stat.minNo = no;
                        }
                        if (stat.dataNum == 0 || value > stat.max)
                        {
                            stat.max = value;
                            stat.maxNo = no;
                        }
                        sum += value;
                        sumSquares += value * value;
                        stat.dataNum++;
                    }
                    processed++;
                    if (reportProgress != null && total > 0)
                    {
                        int percent = (int)(processed * 100 / total);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            reportProgress(percent);
                        }
                    }
                }
                if (stat.dataNum > 0)
                {
                    stat.average = sum / stat.dataNum;
                    stat.peakToPeak = stat.max - stat.min;
                    stat.rms = Math.Sqrt(sumSquares / stat.dataNum);
                }
                result.waves.Add(stat);
            }

            if (setCursor)
            {
                group.cursorA = cursorA;
                group.cursorB = cursorB;
            }
            return result;
        }

        /// <summary>Index of the tag a used wave shows (its channel number is the wave's logicalChNo), or -1.</summary>
        private int FindTag(WaveSetting wave)
        {
            if (!wave.use || wave.logicalChNo < 0)
            {
                return -1;
            }
            for (int i = 0; i < provider.TagNum; i++)
            {
                ChannelInfo info = provider.Tags[i].channelInfo;
                if (info != null && info.no == wave.logicalChNo)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
