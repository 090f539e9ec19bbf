using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Data provider that keeps the newest maxDataNum scans in memory (a ring: appending past the
    /// capacity drops the oldest scans and moves OriginNo/OriginTime on). Used by the data engine
    /// for device, synchronised and test data and by clients for the data they show. It crosses
    /// WCF as a data contract (the test server hands test data to clients this way).
    /// </summary>
    [DataContract]
    public class MemDataProvider : IDataProvider
    {
        /// <summary>Largest number of scans a trend buffer may hold.</summary>
        public const int MaxTrendDataNum = 100000;
        /// <summary>Largest number of scans a wave buffer may hold.</summary>
        public const int MaxWaveDataNum = 2000000;

        protected object sync = new object();
        [DataMember] protected List<TagInfo> tags;
        /// <summary>
        /// channels, channelPos and scanSize are derived from tags, scaled, gains and offsets by
        /// SetupChannels. They are not carried with the contract.
        /// </summary>
        protected ChannelData[] channels;
        protected int[] channelPos;
        protected int scanSize;
        [DataMember] protected bool dataStatusExist;
        [DataMember] protected bool scaled;
        [DataMember] protected List<double> gains;
        [DataMember] protected List<double> offsets;

        [DataMember] private int capacity;
        [DataMember] private byte[] buffer;
        /// <summary>
        /// -1 in originNo and nextNo means no scan has come yet; IsHeld and DataNum check originNo
        /// for it.
        /// </summary>
        [DataMember] private long originNo = -1;
        [DataMember] private long nextNo = -1;
        /// <summary>
        /// baseNo and baseTime anchor every time calculation. They stay put while the ring moves
        /// originNo on, so OriginTime follows the oldest scan held.
        /// </summary>
        [DataMember] private long baseNo = -1;
        [DataMember] private DateTime baseTime = DateTime.MinValue;
        [DataMember] private double interval = 1.0;
        [DataMember] protected List<DataMark> marks = new List<DataMark>();

        /// <summary>An empty provider without tags.</summary>
        public MemDataProvider()
            : this(new List<TagInfo>(), 0)
        {
        }

        /// <summary>An empty provider whose origin is taken from the first data appended.</summary>
        public MemDataProvider(List<TagInfo> tags, int maxDataNum)
            : this(tags, -1, DateTime.MinValue, 1.0, maxDataNum)
        {
        }

        /// <summary>
        /// An empty provider whose first scan will be data number originNo at originTime.
        /// Without dataStatusExist scans hold values only. With scaled, scans hold raw 2-byte
        /// wave samples and a sample v of tag i stands for v × gains[i] + offsets[i].
        /// </summary>
        public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum,
            bool dataStatusExist = true, bool scaled = false, List<double> gains = null, List<double> offsets = null)
        {
            Setup(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, scaled, gains, offsets);
        }

        /// <summary>(Re)builds the provider empty, as the constructor of the same arguments does.</summary>
        protected void Setup(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum,
            bool dataStatusExist, bool scaled, List<double> gains, List<double> offsets)
        {
            lock (sync)
            {
                this.tags = tags ?? new List<TagInfo>();
                this.dataStatusExist = dataStatusExist;
                this.scaled = scaled;
                this.gains = gains;
                this.offsets = offsets;
                this.interval = interval > 0 ? interval : 1.0;
                this.baseNo = originNo;
                this.baseTime = originTime;
                this.originNo = originNo;
                this.nextNo = originNo;
                SetupChannels();
                // A capacity of 0, which the parameterless constructor gives, makes PutScan
                // discard every scan.
                this.capacity = Math.Max(0, maxDataNum);
                // The ring is allocated with the first scan, so a provider that only carries a
                // file's header (or has no data yet) costs no buffer.
                this.buffer = null;
                this.marks = new List<DataMark>();
            }
        }

        /// <summary>Keeps a requested buffer size between 1 and the trend (or wave) maximum.</summary>
        public static void CheckMaxDataNum(ref int maxDataNum, bool isWaveData)
        {
            int max = isWaveData ? MaxWaveDataNum : MaxTrendDataNum;
            // Clamps in place: 0 or less becomes 1, and 3,000,000 for trend data becomes 100,000.
            if (maxDataNum > max)
            {
                maxDataNum = max;
            }
            if (maxDataNum < 1)
            {
                maxDataNum = 1;
            }
        }

        public List<TagInfo> Tags { get { return tags; } }
        public int TagNum { get { return tags.Count; } }
        public long OriginNo { get { lock (sync) { return originNo; } } }
        public DateTime OriginTime { get { lock (sync) { return TimeOf(originNo); } } }
        public double Interval { get { return interval; } }
        /// <summary>
        /// The cast holds because Advance never lets nextNo − originNo pass capacity.
        /// </summary>
        public int DataNum { get { lock (sync) { return originNo < 0 ? 0 : (int)(nextNo - originNo); } } }
        public long NextNo { get { lock (sync) { return nextNo; } } }
        /// <summary>Number of scans the buffer holds at most.</summary>
        public int MaxDataNum { get { return capacity; } }
        public int MarkNum { get { lock (sync) { return marks.Count; } } }
        public List<DataMark> Marks { get { lock (sync) { return new List<DataMark>(marks); } } }

        public ChannelData GetChannel(int tagIndex)
        {
            return channels[tagIndex];
        }

        public int GetScanSize()
        {
            return scanSize;
        }

        public virtual void AppendData(long dataNo, byte[] data)
        {
            if (data == null || scanSize == 0)
            {
                return;
            }
            lock (sync)
            {
                // A partial scan at the end of data is ignored, and scan i is data number dataNo +
                // i. With scanSize 10 and 25 bytes, two scans are put and 5 bytes dropped.
                int num = data.Length / scanSize;
                for (int i = 0; i < num; i++)
                {
                    PutScan(dataNo + i, data, i * scanSize);
                }
            }
        }

        public void AppendData(long dataNo, byte[] data, ref int index)
        {
            // On rejection index is left unchanged.
            if (data == null || scanSize == 0 || index < 0 || index + scanSize > data.Length)
            {
                return;
            }
            lock (sync)
            {
                PutScan(dataNo, data, index);
            }
            index += scanSize;
        }

        public virtual void AppendData(IDataProvider provider)
        {
            if (provider == null)
            {
                return;
            }
            if (provider.GetScanSize() != scanSize)
            {
                throw new ArgumentException("The providers' scans differ in size.");
            }
            long startNo;
            long endNo;
            provider.GetDataRange(out startNo, out endNo);
            lock (sync)
            {
                // An empty provider takes the source's origin, time and interval, so data numbers
                // map to the same times in both.
                if (originNo < 0 && provider.OriginNo >= 0)
                {
                    Restart(provider.OriginNo, provider.OriginTime, provider.Interval);
                }
                for (long no = startNo; no <= endNo; no++)
                {
                    // Scans the source no longer holds come back null and are skipped.
                    byte[] scan = provider.GetScanData(no);
                    if (scan != null)
                    {
                        PutScan(no, scan, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one tag's values (each GetChannel(tagIndex).GetScanSize() bytes) from dataNo on,
        /// adding scans after NextNo as needed; the other tags of added scans stay zero.
        /// </summary>
        public virtual void AppendData(int tagIndex, long dataNo, byte[] data)
        {
            if (data == null)
            {
                return;
            }
            int size = channels[tagIndex].GetScanSize();
            lock (sync)
            {
                int num = data.Length / size;
                byte[] empty = new byte[scanSize];
                for (int i = 0; i < num; i++)
                {
                    long no = dataNo + i;
                    // A scan not yet held is first created as zeros, with invalid scans filling
                    // any gap. The tag's bytes go in only if PutScan left it held. It does not for
                    // scans older than a filled ring, nor when capacity is 0.
                    if (originNo < 0 || no >= nextNo || no < originNo)
                    {
                        PutScan(no, empty, 0);
                    }
                    if (no >= originNo && no < nextNo)
                    {
                        Array.Copy(data, i * size, buffer, Slot(no) + channelPos[tagIndex], size);
                    }
                }
            }
        }

        public byte[] GetScanData(long dataNo)
        {
            lock (sync)
            {
                if (!IsHeld(dataNo))
                {
                    return null;
                }
                byte[] scan = new byte[scanSize];
                // A copy, so callers cannot change the ring.
                Array.Copy(buffer, Slot(dataNo), scan, 0, scanSize);
                return scan;
            }
        }

        public bool GetData(int tagIndex, long dataNo, ref double value, ref ushort status)
        {
            lock (sync)
            {
                if (!IsHeld(dataNo) || tagIndex < 0 || tagIndex >= channels.Length)
                {
                    return false;
                }
                channels[tagIndex].ReadFromScan(buffer, Slot(dataNo) + channelPos[tagIndex], out value, out status);
                return true;
            }
        }

        public bool GetData(int tagIndex, long dataNo, out double value, out DataStatus status, out byte alarm)
        {
            double v = double.NaN;
            // Status is the high byte of the word and alarm bits the low byte. When the scan is
            // not held, the inner GetData leaves both untouched, so the caller gets NaN,
            // DataStatus.NoData and no alarm bits.
            ushort word = (ushort)((int)DataStatus.NoData << 8);
            bool held = GetData(tagIndex, dataNo, ref v, ref word);
            value = v;
            status = (DataStatus)(word >> 8);
            alarm = (byte)word;
            return held;
        }

        /// <summary>
        /// One tag's parts of the scans from startNo to endNo back to back (each
        /// GetChannel(tagIndex).GetScanSize() bytes); false when the range is not all held.
        /// </summary>
        public bool GetData(int tagIndex, long startNo, long endNo, out byte[] data)
        {
            data = null;
            lock (sync)
            {
                // The held scans are contiguous, so both ends held means the whole range is.
                if (tagIndex < 0 || tagIndex >= channels.Length || !IsHeld(startNo) || !IsHeld(endNo) || startNo > endNo)
                {
                    return false;
                }
                int size = channels[tagIndex].GetScanSize();
                data = new byte[(endNo - startNo + 1) * size];
                for (long no = startNo; no <= endNo; no++)
                {
                    Array.Copy(buffer, Slot(no) + channelPos[tagIndex], data, (no - startNo) * size, size);
                }
                return true;
            }
        }

        public bool GetData(long startNo, long endNo, ref IDataProvider data)
        {
            lock (sync)
            {
                if (originNo < 0)
                {
                    data = null;
                    return false;
                }
                startNo = Math.Max(startNo, originNo);
                endNo = Math.Min(endNo, nextNo - 1);
                if (startNo > endNo)
                {
                    data = null;
                    return false;
                }
                // The copy's capacity is exactly the range, so none of it is dropped. It shares
                // this provider's tags, gains and offsets lists.
                MemDataProvider copy = new MemDataProvider(tags, startNo, TimeOf(startNo), interval, (int)(endNo - startNo + 1),
                    dataStatusExist, scaled, gains, offsets);
                for (long no = startNo; no <= endNo; no++)
                {
                    // Copied straight from the ring slot; these scans also feed the copy's held
                    // alarm bits.
                    copy.PutScan(no, buffer, Slot(no));
                }
                copy.marks.AddRange(marks.Where(m => m.dataNo >= startNo && m.dataNo <= endNo));
                data = copy;
                return true;
            }
        }

        public bool GetTime(long dataNo, out DateTime time)
        {
            lock (sync)
            {
                time = TimeOf(dataNo);
                // A time is given for any data number; the result says only whether the scan is
                // held.
                return IsHeld(dataNo);
            }
        }

        public long GetDataNo(DateTime time)
        {
            lock (sync)
            {
                // Floors with a small tolerance so a time from TimeOf, rounded to ticks, maps back
                // to its own number. With interval 1/3 s, baseNo + 1 lies 3,333,333 ticks on,
                // which is 0.9999999 intervals; the 1e-6 lifts it to 1.
                double num = (time - baseTime).Ticks / (interval * TimeSpan.TicksPerSecond);
                return baseNo + (long)Math.Floor(num + 1e-6);
            }
        }

        public void GetDataRange(out long startNo, out long endNo)
        {
            lock (sync)
            {
                startNo = originNo;
                endNo = nextNo - 1;
            }
        }

        public virtual int AppendMark(DataMark mark)
        {
            lock (sync)
            {
                marks.Add(mark);
                // Marks are never removed here, so the index stays valid until Setup starts a new
                // list.
                return marks.Count - 1;
            }
        }

        public bool GetMark(int index, ref DataMark mark)
        {
            lock (sync)
            {
                if (index < 0 || index >= marks.Count)
                {
                    return false;
                }
                mark = marks[index];
                return true;
            }
        }

        public Tuple<int, int> GetAlarmHold()
        {
            lock (sync)
            {
                // Item1 counts tags holding an alarm. Item2 counts tags whose newest scan has
                // alarm bits (the low status byte) set, and only when scans carry status.
                int held = channels.Count(c => c.GetAlarmHold());
                int active = 0;
                // The lock is re-entrant, so DataNum and the nested GetData take it again without
                // blocking.
                if (dataStatusExist && DataNum > 0)
                {
                    for (int i = 0; i < channels.Length; i++)
                    {
                        double value = 0;
                        ushort status = 0;
                        GetData(i, nextNo - 1, ref value, ref status);
                        if ((status & 0xFF) != 0)
                        {
                            active++;
                        }
                    }
                }
                return new Tuple<int, int>(held, active);
            }
        }

        public byte[] GetAlarmInfo()
        {
            return channels.Select(c => c.HeldAlarm).ToArray();
        }

        public void HoldAlarm(bool hold, byte[] alarmInfo)
        {
            for (int i = 0; i < channels.Length; i++)
            {
                channels[i].HeldAlarm = (hold && alarmInfo != null && i < alarmInfo.Length) ? alarmInfo[i] : (byte)0;
            }
        }

        /// <summary>Held alarm bits per tag, carried with the data contract.</summary>
        [DataMember]
        private byte[] HeldAlarms
        {
            get { return GetAlarmInfo(); }
            // The channels do not exist yet while the contract is read, so the bits are kept until
            // OnDeserialized rebuilds them.
            set { pendingHeldAlarms = value; }
        }

        private byte[] pendingHeldAlarms;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Data-contract deserialisation runs no constructor or field initialiser. So the lock
            // and the channel layout are made here, and held alarms are restored only once the
            // channels exist.
            sync = new object();
            tags = tags ?? new List<TagInfo>();
            marks = marks ?? new List<DataMark>();
            SetupChannels();
            HoldAlarm(true, pendingHeldAlarms);
            pendingHeldAlarms = null;
        }

        /// <summary>Drops every scan and starts again at data number no, time and interval.</summary>
        protected void Restart(long no, DateTime time, double newInterval)
        {
            // The old bytes stay in the buffer. With originNo equal to nextNo none of them counts
            // as held, and slots are found by number, so nothing needs clearing.
            lock (sync)
            {
                baseNo = no;
                baseTime = time;
                if (newInterval > 0)
                {
                    interval = newInterval;
                }
                originNo = no;
                nextNo = no;
            }
        }

        /// <summary>Time of a data number from the provider's origin.</summary>
        protected DateTime TimeOf(long dataNo)
        {
            // Times outside the DateTime range are clamped to MinValue or MaxValue instead of
            // throwing.
            long ticks = (long)Math.Round((dataNo - baseNo) * interval * TimeSpan.TicksPerSecond);
            try
            {
                return baseTime.AddTicks(ticks);
            }
            catch (ArgumentOutOfRangeException)
            {
                return ticks < 0 ? DateTime.MinValue : DateTime.MaxValue;
            }
        }

        /// <summary>Puts one scan (scanSize bytes of src from offset) at data number dataNo.</summary>
        protected void PutScan(long dataNo, byte[] src, int offset)
        {
            if (capacity == 0)
            {
                return;
            }
            if (buffer == null)
            {
                // Sized in long arithmetic so capacity × scanSize is not computed in int.
                buffer = new byte[(long)capacity * scanSize];
            }
            if (originNo < 0)
            {
                // A baseNo set by the constructor is kept, so times stay anchored at the given
                // originTime even when the first scan has another number.
                if (baseNo < 0)
                {
                    baseNo = dataNo;
                }
                originNo = dataNo;
                nextNo = dataNo;
            }
            else if (dataNo < originNo)
            {
                if (nextNo > originNo)
                {
                    // Older than every scan held: there is no room for it before the origin.
                    return;
                }
                // The ring is empty here (for example after Restart), so it simply starts at the
                // older number.
                originNo = dataNo;
                nextNo = dataNo;
            }
            else if (dataNo > nextNo)
            {
                // A gap of capacity or more would overwrite every slot anyway, so the ring starts
                // over at dataNo and earlier scans stop being held. With capacity 100, nextNo 50
                // and dataNo 150, the gap is 100 and originNo becomes 150.
                if (dataNo - nextNo >= capacity)
                {
                    originNo = dataNo;
                    nextNo = dataNo;
                }
                else
                {
                    // Smaller gaps are filled with invalid scans, which do not feed the held
                    // alarms.
                    byte[] invalid = DataProviderHelper.MakeInvalidScanData(this);
                    while (nextNo < dataNo)
                    {
                        WriteSlot(nextNo, invalid, 0, false);
                        Advance();
                    }
                }
            }

            // Here originNo ≤ dataNo ≤ nextNo. A held scan is overwritten in place; only a scan at
            // nextNo moves the end on.
            WriteSlot(dataNo, src, offset, true);
            if (dataNo == nextNo)
            {
                Advance();
            }
        }

        protected bool IsHeld(long dataNo)
        {
            return originNo >= 0 && dataNo >= originNo && dataNo < nextNo;
        }

        private void Advance()
        {
            nextNo++;
            // Keeps at most capacity scans. With capacity 3, originNo 10 and nextNo 13, advancing
            // to 14 moves originNo to 11.
            if (nextNo - originNo > capacity)
            {
                originNo = nextNo - capacity;
            }
        }

        private void WriteSlot(long dataNo, byte[] src, int offset, bool holdAlarms)
        {
            int slot = Slot(dataNo);
            Array.Copy(src, offset, buffer, slot, scanSize);
            if (holdAlarms && dataStatusExist)
            {
                for (int i = 0; i < channels.Length; i++)
                {
                    // The first two bytes of each tag's part, in machine byte order, are taken as
                    // its status word.
                    channels[i].HoldAlarmBits(BitConverter.ToUInt16(buffer, slot + channelPos[i]));
                }
            }
        }

        private int Slot(long dataNo)
        {
            // Returns the byte offset of the number's slot; adding capacity before the second
            // modulo keeps a negative remainder in range. With capacity 5 and scanSize 8, number
            // 12 goes to slot 2, byte 16.
            return (int)(((dataNo % capacity) + capacity) % capacity) * scanSize;
        }

        private void SetupChannels()
        {
            channels = new ChannelData[tags.Count];
            channelPos = new int[tags.Count];
            scanSize = 0;
            for (int i = 0; i < tags.Count; i++)
            {
                double gain = 1.0;
                double offset = 0.0;
                if (scaled)
                {
                    // Gains and offsets apply only to scaled data; missing entries fall back to 1
                    // and 0.
                    gain = gains != null && i < gains.Count ? gains[i] : 1.0;
                    offset = offsets != null && i < offsets.Count ? offsets[i] : 0.0;
                }
                channels[i] = CreateChannel(i, tags[i], dataStatusExist, gain, offset);
                // Tag parts lie back to back in tag order. Sizes 10, 2 and 10 give positions 0, 10
                // and 12 and a scan size of 22.
                channelPos[i] = scanSize;
                scanSize += channels[i].GetScanSize();
            }
        }

        /// <summary>Makes the channel object of one tag; derived providers may use their own kind.</summary>
        protected virtual ChannelData CreateChannel(int tagIndex, TagInfo tag, bool statusExist, double gain, double offset)
        {
            if (scaled)
            {
                return new FastChannelData(this, tagIndex, tag, statusExist, gain, offset);
            }
            return new ChannelData(this, tagIndex, tag, statusExist, gain, offset, scaled);
        }
    }
}
