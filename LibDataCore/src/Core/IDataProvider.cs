using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A run of scans with consecutive data numbers. A scan holds every tag's part back to back
    /// (see <see cref="ChannelData"/>); scan n was taken at OriginTime + (n - OriginNo) × Interval.
    /// OriginNo is the oldest data number held (negative before the first data) and NextNo the
    /// number the next appended scan gets. Providers also carry marks and held alarms.
    /// </summary>
    public interface IDataProvider
    {
        List<TagInfo> Tags { get; }
        int TagNum { get; }
        long OriginNo { get; }
        DateTime OriginTime { get; }
        /// <summary>Seconds between scans.</summary>
        double Interval { get; }
        /// <summary>Number of scans held.</summary>
        int DataNum { get; }
        long NextNo { get; }
        int MarkNum { get; }

        ChannelData GetChannel(int tagIndex);
        int GetScanSize();

        /// <summary>
        /// Appends scans (data holds one or more whole scans) from data number dataNo on. A scan
        /// for a number already held is overwritten; a gap before dataNo is filled with scans of
        /// invalid data.
        /// </summary>
        void AppendData(long dataNo, byte[] data);

        /// <summary>Appends the one scan that starts at index in data as data number dataNo and moves index past it.</summary>
        void AppendData(long dataNo, byte[] data, ref int index);

        /// <summary>Appends every scan held by another provider with the same tags.</summary>
        void AppendData(IDataProvider provider);

        /// <summary>A copy of one held scan, or null when the number is not held.</summary>
        byte[] GetScanData(long dataNo);

        /// <summary>Value and status word of one tag in one scan; false when the scan is not held.</summary>
        bool GetData(int tagIndex, long dataNo, ref double value, ref ushort status);

        /// <summary>Value, data status and alarm bits of one tag in one scan; false when the scan is not held.</summary>
        bool GetData(int tagIndex, long dataNo, out double value, out DataStatus status, out byte alarm);

        /// <summary>A new provider holding the scans from startNo to endNo that this one holds.</summary>
        bool GetData(long startNo, long endNo, ref IDataProvider data);

        /// <summary>Time of a data number; false when the number is not held (the time is still computed).</summary>
        bool GetTime(long dataNo, out DateTime time);

        /// <summary>Data number whose scan time is at or just before the time.</summary>
        long GetDataNo(DateTime time);

        /// <summary>First and last data number held (endNo = startNo - 1 when empty).</summary>
        void GetDataRange(out long startNo, out long endNo);

        /// <summary>Adds a mark and returns its index.</summary>
        int AppendMark(DataMark mark);

        bool GetMark(int index, ref DataMark mark);

        /// <summary>Number of tags holding an alarm, and number of tags in alarm in the newest scan.</summary>
        Tuple<int, int> GetAlarmHold();

        /// <summary>Held alarm bits per tag.</summary>
        byte[] GetAlarmInfo();

        /// <summary>Sets (hold) or clears the held alarm bits of every tag.</summary>
        void HoldAlarm(bool hold, byte[] alarmInfo);
    }
}
