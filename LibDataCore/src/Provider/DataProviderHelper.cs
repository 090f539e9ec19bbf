using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>Time arithmetic, buffer sizes and scan copies around data providers.</summary>
    public static class DataProviderHelper
    {
        /// <summary>Seconds of data a device buffer keeps.</summary>
        private const double DeviceBufferSeconds = 60.0;

        public static DateTime AddInterval(DateTime time, double interval)
        {
            return AddInterval(time, interval, 1);
        }

        public static DateTime AddInterval(DateTime time, double interval, long dataNum)
        {
            return time.AddTicks((long)Math.Round(interval * dataNum * TimeSpan.TicksPerSecond));
        }

        /// <summary>Number of scans that cover the given seconds at the interval (at least 1).</summary>
        public static int CalcMaxDataNum(double interval, double seconds)
        {
            if (interval <= 0)
            {
                return 1;
            }
            double num = Math.Ceiling(seconds / interval - 1e-9);
            return num < 1 ? 1 : (num > int.MaxValue ? int.MaxValue : (int)num);
        }

        /// <summary>The first time at or after the given one that is a whole multiple of the interval.</summary>
        public static DateTime CalcIntegralTime(DateTime time, double interval)
        {
            long step = (long)Math.Round(interval * TimeSpan.TicksPerSecond);
            if (step <= 0)
            {
                return time;
            }
            long rest = time.Ticks % step;
            return rest == 0 ? time : new DateTime(time.Ticks - rest + step, time.Kind);
        }

        /// <summary>True when the provider exists, has an origin and holds data.</summary>
        public static bool IsDataProviderReady(IDataProvider provider)
        {
            return provider != null && provider.OriginNo >= 0 && provider.DataNum > 0;
        }

        /// <summary>An empty device buffer for the channels; its origin comes with the first data.</summary>
        public static IDataProvider ConstructDataProvider(List<ChannelInfo> channels, double interval)
        {
            return new MemDataProvider(MakeTags(channels), -1, DateTime.MinValue, interval,
                CalcMaxDataNum(interval, DeviceBufferSeconds));
        }

        /// <summary>An empty device buffer for the channels starting at data number originNo at originTime.</summary>
        public static IDataProvider ConstructDataProvider(DateTime originTime, TimeSpan interval, List<ChannelInfo> channels, long originNo)
        {
            double seconds = interval.TotalSeconds;
            return new MemDataProvider(MakeTags(channels), originNo, originTime, seconds,
                CalcMaxDataNum(seconds, DeviceBufferSeconds));
        }

        /// <summary>Tags for device channels: the channel's type gives the storage type.</summary>
        public static List<TagInfo> MakeTags(List<ChannelInfo> channels)
        {
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < channels.Count; i++)
            {
                ChannelInfo ch = channels[i];
                tags.Add(new TagInfo()
                {
                    index = (short)i,
                    devIndex = 0,
                    devChNo = ch.no,
                    tagNo = ch.tagNo,
                    tagComment = ch.tagComment,
                    decimalPoint = (short)ch.decimalPoint,
                    dataType = (short)ChannelData.StorageType(ch.type),
                    channelInfo = (ChannelInfo)ch.Clone(),
                });
            }
            return tags;
        }

        /// <summary>
        /// A copy of one scan; a scan the provider does not hold (e.g. a timed-out device's next
        /// one) comes back with every channel marked invalid.
        /// </summary>
        public static byte[] MakeScanData(IDataProvider provider, long dataNo)
        {
            return provider.GetScanData(dataNo) ?? MakeInvalidScanData(provider);
        }

        /// <summary>One scan of the provider's layout with every channel marked invalid.</summary>
        public static byte[] MakeInvalidScanData(IDataProvider provider)
        {
            byte[] scan = new byte[provider.GetScanSize()];
            int pos = 0;
            for (int i = 0; i < provider.TagNum; i++)
            {
                byte[] part = provider.GetChannel(i).ConvertToDataBuffer(0, DataStatus.DataInvalid, 0);
                Array.Copy(part, 0, scan, pos, part.Length);
                pos += part.Length;
            }
            return scan;
        }

        /// <summary>
        /// The scans from startNo to endNo back to back. -1 stands for the oldest (start) or newest
        /// (end) scan held; the range is clipped to what is held and to maxDataNum scans from
        /// startNo, and startNo/endNo are set to the range returned. Null when nothing is in range.
        /// </summary>
        public static byte[] MakeScanData(IDataProvider provider, ref long startNo, ref long endNo, int maxDataNum)
        {
            long minNo;
            long maxNo;
            provider.GetDataRange(out minNo, out maxNo);
            if (startNo < 0 || startNo < minNo)
            {
                startNo = minNo;
            }
            if (endNo < 0 || endNo > maxNo)
            {
                endNo = maxNo;
            }
            if (maxDataNum > 0 && endNo - startNo + 1 > maxDataNum)
            {
                endNo = startNo + maxDataNum - 1;
            }
            if (minNo < 0 || startNo > endNo)
            {
                return null;
            }
            int scanSize = provider.GetScanSize();
            byte[] data = new byte[(endNo - startNo + 1) * scanSize];
            for (long no = startNo; no <= endNo; no++)
            {
                byte[] scan = provider.GetScanData(no);
                if (scan == null)
                {
                    // The oldest scans were dropped meanwhile: return what is still complete.
                    return null;
                }
                Buffer.BlockCopy(scan, 0, data, (int)((no - startNo) * scanSize), scanSize);
            }
            return data;
        }

        /// <summary>Adds the alarms held by each tag of src to the same tag of dst.</summary>
        public static void AppendAlarmInfo(ref IDataProvider src, ref IDataProvider dst)
        {
            int num = Math.Min(src.TagNum, dst.TagNum);
            for (int i = 0; i < num; i++)
            {
                dst.GetChannel(i).HeldAlarm |= src.GetChannel(i).HeldAlarm;
            }
        }
    }
}
