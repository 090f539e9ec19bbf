using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>Asks for the scans from start to end; the handler may narrow the range it returns.</summary>
    public delegate bool ReqBlockDataHandler(object sender, ref long start, ref long end, out byte[] data);

    /// <summary>
    /// Data provider over data that lives elsewhere (a data file on the file server or on disk, or
    /// the test server): its data numbers are known, the scans are fetched in blocks of
    /// blockDataNum through <see cref="ReqDataEvent"/> when asked for (LoadData,
    /// EnsureDataLoadedAsync) and kept. Live scans are appended as to any provider.
    /// </summary>
    public class VirtualDataProvider : IDataProvider
    {
        /// <summary>
        /// sync guards blocks, range, marks and channels. loadLock runs loads one at a time and is
        /// held while ReqDataEvent runs, with sync taken only to store each block, so readers and
        /// live appends are not held up by a fetch. Take loadLock before sync, never the reverse.
        /// </summary>
        private readonly object sync = new object();
        private readonly object loadLock = new object();
        private List<TagInfo> tags;
        private ChannelData[] channels;
        private int[] channelPos;
        private int scanSize;
        private readonly bool dataStatusExist;
        private readonly bool scaled;
        private readonly int blockDataNum;
        private long originNo = -1;
        private long nextNo = -1;
        private DateTime originTime = DateTime.MinValue;
        private double interval = 1.0;
        private readonly Dictionary<long, Block> blocks = new Dictionary<long, Block>();
        private readonly List<DataMark> marks = new List<DataMark>();
        private readonly List<LoadRequest> requests = new List<LoadRequest>();

        /// <summary>Fetches scans that are not held yet.</summary>
        public event ReqBlockDataHandler ReqDataEvent;

        /// <summary>Raised when the first live data gave the provider its origin.</summary>
        public EventHandler ProviderReconstructedEvent;

        /// <summary>An empty provider; the first live data appended sets its data range.</summary>
        public VirtualDataProvider(List<TagInfo> tags, int blockDataNum, bool dataStatusExist, bool scaled = false)
            : this(tags, -1, DateTime.MinValue, 1.0, 0, blockDataNum, dataStatusExist, scaled)
        {
        }

        /// <summary>
        /// A provider of dataNum scans from originNo at originTime on, none of them loaded yet.
        /// With scaled, scans hold raw 2-byte wave samples, a sample v of tag i stands for
        /// v × gains[i] + offsets[i], and the blocks fetched come channel after channel (each
        /// tag's samples of the block one after another), as a wave file holds them.
        /// </summary>
        public VirtualDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, long dataNum,
            int blockDataNum, bool dataStatusExist = true, bool scaled = false, List<double> gains = null, List<double> offsets = null)
        {
            this.tags = tags ?? new List<TagInfo>();
            this.dataStatusExist = dataStatusExist;
            this.scaled = scaled;
            this.blockDataNum = Math.Max(1, blockDataNum);
            this.originNo = originNo;
            // -1 for both ends means no range yet.
            this.nextNo = originNo < 0 ? -1 : originNo + Math.Max(0, dataNum);
            this.originTime = originTime;
            this.interval = interval > 0 ? interval : 1.0;
            channels = new ChannelData[this.tags.Count];
            channelPos = new int[this.tags.Count];
            for (int i = 0; i < this.tags.Count; i++)
            {
                double gain = scaled && gains != null && i < gains.Count ? gains[i] : 1.0;
                double offset = scaled && offsets != null && i < offsets.Count ? offsets[i] : 0.0;
                channels[i] = new ChannelData(this, i, this.tags[i], dataStatusExist, gain, offset, scaled);
                channelPos[i] = scanSize;
                scanSize += channels[i].GetScanSize();
            }
        }

        public List<TagInfo> Tags { get { return tags; } }
        public int TagNum { get { return tags.Count; } }
        public long OriginNo { get { lock (sync) { return originNo; } } }
        public DateTime OriginTime { get { lock (sync) { return originTime; } } }
        public double Interval { get { return interval; } }
        public int DataNum { get { lock (sync) { return originNo < 0 ? 0 : (int)(nextNo - originNo); } } }
        public long NextNo { get { lock (sync) { return nextNo; } } }
        public int MarkNum { get { lock (sync) { return marks.Count; } } }

        public ChannelData GetChannel(int tagIndex)
        {
            return channels[tagIndex];
        }

        public int GetScanSize()
        {
            return scanSize;
        }

        public void AppendData(long dataNo, byte[] data)
        {
            if (data == null || scanSize == 0)
            {
                return;
            }
            lock (sync)
            {
                // The first data of an empty provider sets its origin to that scan's own number.
                if (originNo < 0)
                {
                    originNo = dataNo;
                    nextNo = dataNo;
                }
                Store(dataNo, data, data.Length / scanSize, true);
            }
        }

        public void AppendData(long dataNo, byte[] data, ref int index)
        {
            if (data == null || scanSize == 0 || index < 0 || index + scanSize > data.Length)
            {
                return;
            }
            lock (sync)
            {
                if (originNo < 0)
                {
                    originNo = dataNo;
                    nextNo = dataNo;
                }
                // Store reads from offset 0, so the one scan is copied out first.
                byte[] scan = new byte[scanSize];
                Array.Copy(data, index, scan, 0, scanSize);
                Store(dataNo, scan, 1, true);
            }
            index += scanSize;
        }

        /// <summary>
        /// Appends live scans. The first live data of an empty provider sets its range to start
        /// at data number 0 (the earlier scans are then fetched on demand) and raises
        /// ProviderReconstructedEvent.
        /// </summary>
        public void AppendData(IDataProvider provider)
        {
            if (provider == null || provider.OriginNo < 0)
            {
                return;
            }
            if (provider.GetScanSize() != scanSize)
            {
                throw new ArgumentException("The providers' scans differ in size.");
            }
            bool reconstructed = false;
            long startNo;
            long endNo;
            provider.GetDataRange(out startNo, out endNo);
            lock (sync)
            {
                // The range starts at 0 and ends just before the provider's first scan. Everything
                // before the live data then counts as unloaded and is fetched on demand.
                if (originNo < 0)
                {
                    interval = provider.Interval;
                    originNo = 0;
                    nextNo = provider.OriginNo;
                    originTime = DataProviderHelper.AddInterval(provider.OriginTime, interval, -provider.OriginNo);
                    reconstructed = true;
                }
                for (long no = startNo; no <= endNo; no++)
                {
                    byte[] scan = provider.GetScanData(no);
                    if (scan != null)
                    {
                        // Live scans feed the held alarms and move nextNo on when they pass it.
                        Store(no, scan, 1, true);
                    }
                }
            }
            // Raised after the lock is released, so a handler may call back into the provider.
            if (reconstructed && ProviderReconstructedEvent != null)
            {
                ProviderReconstructedEvent(this, EventArgs.Empty);
            }
        }

        public byte[] GetScanData(long dataNo)
        {
            lock (sync)
            {
                int pos;
                Block block = Find(dataNo, out pos);
                if (block == null)
                {
                    return null;
                }
                byte[] scan = new byte[scanSize];
                Array.Copy(block.Data, pos * scanSize, scan, 0, scanSize);
                return scan;
            }
        }

        public bool GetData(int tagIndex, long dataNo, ref double value, ref ushort status)
        {
            lock (sync)
            {
                int pos;
                Block block = Find(dataNo, out pos);
                if (block == null || tagIndex < 0 || tagIndex >= channels.Length)
                {
                    return false;
                }
                channels[tagIndex].ReadFromScan(block.Data, pos * scanSize + channelPos[tagIndex], out value, out status);
                return true;
            }
        }

        public bool GetData(int tagIndex, long dataNo, out double value, out DataStatus status, out byte alarm)
        {
            double v = double.NaN;
            ushort word = (ushort)((int)DataStatus.NoData << 8);
            bool held = GetData(tagIndex, dataNo, ref v, ref word);
            value = v;
            status = (DataStatus)(word >> 8);
            alarm = (byte)word;
            return held;
        }

        /// <summary>A memory provider with the scans from startNo to endNo; scans not loaded are invalid data.</summary>
        public bool GetData(long startNo, long endNo, ref IDataProvider data)
        {
            lock (sync)
            {
                startNo = Math.Max(startNo, originNo);
                endNo = Math.Min(endNo, nextNo - 1);
                if (originNo < 0 || startNo > endNo)
                {
                    data = null;
                    return false;
                }
                DateTime time;
                GetTime(startNo, out time);
                MemDataProvider copy = new MemDataProvider(tags, startNo, time, interval, (int)(endNo - startNo + 1), dataStatusExist);
                byte[] invalid = null;
                for (long no = startNo; no <= endNo; no++)
                {
                    // One invalid scan is built when first needed and reused; the copy copies it
                    // into its own ring.
                    byte[] scan = GetScanData(no) ?? invalid ?? (invalid = DataProviderHelper.MakeInvalidScanData(this));
                    copy.AppendData(no, scan);
                }
                marks.Where(m => m.dataNo >= startNo && m.dataNo <= endNo).ToList().ForEach(m => copy.AppendMark(m));
                data = copy;
                return true;
            }
        }

        public bool GetTime(long dataNo, out DateTime time)
        {
            lock (sync)
            {
                time = originTime.AddTicks((long)Math.Round((dataNo - originNo) * interval * TimeSpan.TicksPerSecond));
                // Here a scan counts as held if it is inside the data range, whether loaded or
                // not.
                return originNo >= 0 && dataNo >= originNo && dataNo < nextNo;
            }
        }

        public long GetDataNo(DateTime time)
        {
            lock (sync)
            {
                // Floors with a 1e-6 tolerance so a time from GetTime, rounded to ticks, maps back
                // to its own number rather than the one before.
                return originNo + (long)Math.Floor((time - originTime).Ticks / (interval * TimeSpan.TicksPerSecond) + 1e-6);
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

        public int AppendMark(DataMark mark)
        {
            lock (sync)
            {
                marks.Add(mark);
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

        /// <summary>Deletes the marks from startDataNo to endDataNo whose group mask shares a bit with groupMask (negative: all).</summary>
        public void DeleteMarks(long groupMask, long startDataNo, long endDataNo)
        {
            lock (sync)
            {
                // Both ends are inclusive, and a negative mask on either side matches every group.
                // With groupMask 6, marks with mask 2 or 4 go and a mark with mask 8 stays.
                marks.RemoveAll(m => (groupMask < 0 || m.groupMask < 0 || (m.groupMask & groupMask) != 0) &&
                    m.dataNo >= startDataNo && m.dataNo <= endDataNo);
            }
        }

        public Tuple<int, int> GetAlarmHold()
        {
            lock (sync)
            {
                int active = 0;
                // Only the newest scan counts, and only when it is loaded.
                for (int i = 0; i < channels.Length && dataStatusExist; i++)
                {
                    double value = 0;
                    ushort status = 0;
                    if (GetData(i, nextNo - 1, ref value, ref status) && (status & 0xFF) != 0)
                    {
                        active++;
                    }
                }
                return new Tuple<int, int>(channels.Count(c => c.GetAlarmHold()), active);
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

        /// <summary>Acknowledges the held alarms of every tag.</summary>
        public void AckAlarm()
        {
            foreach (ChannelData channel in channels)
            {
                channel.AckAlarm();
            }
        }

        /// <summary>True when a scan from rangeA to rangeB (either order) is not loaded.</summary>
        public bool HasUnloadedData(long rangeA, long rangeB)
        {
            // Numbers outside the data range count as loaded.
            return MissingRanges(rangeA, rangeB).Count > 0;
        }

        /// <summary>Fetches every scan not yet loaded from rangeA to rangeB; progress runs 0..100.</summary>
        public bool LoadData(long rangeA, long rangeB, Action<double> progress)
        {
            return Load(rangeA, rangeB, progress, null);
        }

        /// <summary>Fetches every scan not yet loaded.</summary>
        public bool LoadAllData(Action<double> progress)
        {
            // With no range yet, OriginNo is -1, nothing is fetched and the result is true.
            return LoadData(OriginNo, NextNo - 1, progress);
        }

        /// <summary>
        /// Fetches the scans not loaded from rangeA to rangeB on a worker thread. onStarted runs at
        /// once on the caller's thread; onCompleted(started, cancelled, succeeded) runs on the
        /// worker when done. A new request with the same non-zero requestSourceId cancels the
        /// earlier ones of that source.
        /// </summary>
        public void EnsureDataLoadedAsync(long rangeA, long rangeB, Action<double> progress, Action onStarted,
            Action<bool, bool, bool> onCompleted, int requestSourceId = 0)
        {
            // Registered before onStarted runs and before the worker starts, so a cancel from
            // either already reaches it.
            LoadRequest request = new LoadRequest() { SourceId = requestSourceId };
            lock (requests)
            {
                if (requestSourceId != 0)
                {
                    // This only marks the earlier requests; each stops at its next block boundary.
                    requests.Where(r => r.SourceId == requestSourceId).ToList().ForEach(r => r.Cancelled = true);
                }
                requests.Add(request);
            }
            if (onStarted != null)
            {
                onStarted();
            }
            // LongRunning asks the default scheduler for a dedicated thread, since the load blocks
            // on ReqDataEvent. Task is set only after StartNew returns, so a quick load may
            // already have removed its request.
            request.Task = Task.Factory.StartNew(() =>
            {
                bool succeeded = false;
                try
                {
                    succeeded = Load(rangeA, rangeB, progress, request);
                }
                finally
                {
                    lock (requests)
                    {
                        requests.Remove(request);
                    }
                    // Runs even when Load throws, then with succeeded false; the exception still
                    // faults the task.
                    if (onCompleted != null)
                    {
                        onCompleted(true, request.Cancelled, succeeded && !request.Cancelled);
                    }
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>Cancels every load started by EnsureDataLoadedAsync that has not ended.</summary>
        public void CancelEnsureDataLoadedAll()
        {
            lock (requests)
            {
                requests.ForEach(r => r.Cancelled = true);
            }
        }

        /// <summary>Waits (up to 10 s) for the loads started by EnsureDataLoadedAsync to end.</summary>
        public void FinalizeEnsureDataLoadedTasks()
        {
            Task[] tasks;
            lock (requests)
            {
                // Requests whose Task is not set yet are skipped.
                tasks = requests.Select(r => r.Task).Where(t => t != null).ToArray();
            }
            try
            {
                // Loads still running after the wait go on; this only bounds how long the caller
                // waits.
                Task.WaitAll(tasks, TimeSpan.FromSeconds(10));
            }
            catch (AggregateException)
            {
                // A failed load already reported itself through its completion callback.
            }
        }

        private bool Load(long rangeA, long rangeB, Action<double> progress, LoadRequest request)
        {
            lock (loadLock)
            {
                // Worked out under loadLock, so scans fetched by a load that finished meanwhile
                // are not fetched again.
                List<Tuple<long, long>> missing = MissingRanges(rangeA, rangeB);
                long total = missing.Sum(r => r.Item2 - r.Item1 + 1);
                long done = 0;
                foreach (Tuple<long, long> range in missing)
                {
                    for (long start = range.Item1; start <= range.Item2; )
                    {
                        // Cancellation is checked between blocks; a handler call already running
                        // is not interrupted.
                        if (request != null && request.Cancelled)
                        {
                            return false;
                        }
                        // Requests are cut at block boundaries counted from originNo, so one
                        // request never spans two blocks. With originNo 10 and blockDataNum 1000,
                        // start 1500 gives blockEnd 2009.
                        long blockEnd = originNo + ((start - originNo) / blockDataNum + 1) * blockDataNum - 1;
                        long end = Math.Min(blockEnd, range.Item2);
                        long reqStart = start;
                        long reqEnd = end;
                        byte[] data = null;
                        // Copied so an unsubscribe between the check and the call cannot leave it
                        // null.
                        ReqBlockDataHandler handler = ReqDataEvent;
                        // The handler may move start or end earlier, never start later. No
                        // handler, a false result, no data or an empty range ends the whole load
                        // with false.
                        if (handler == null || !handler(this, ref reqStart, ref reqEnd, out data) || data == null ||
                            reqStart > start || reqEnd < reqStart)
                        {
                            return false;
                        }
                        lock (sync)
                        {
                            // Stores no more scans than the range asked for and whole scans data
                            // holds.
                            int num = (int)Math.Min(reqEnd - reqStart + 1, data.Length / Math.Max(scanSize, 1));
                            // Scaled blocks come channel after channel and are turned into scans
                            // first. Fetched scans do not feed the held alarms.
                            Store(reqStart, scaled ? ScansFromChannels(data, data.Length / Math.Max(scanSize, 1)) : data, num, false);
                        }
                        // Progress counts the span asked for, not what the handler returned.
                        done += end - start + 1;
                        start = end + 1;
                        if (progress != null && total > 0)
                        {
                            progress(done * 100.0 / total);
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>The runs of scans from rangeA to rangeB (clipped to the data range) that are not loaded.</summary>
        private List<Tuple<long, long>> MissingRanges(long rangeA, long rangeB)
        {
            List<Tuple<long, long>> list = new List<Tuple<long, long>>();
            lock (sync)
            {
                // Clipped to the data range in either argument order, and runs are inclusive. With
                // scans 3 and 4 of 0..6 loaded, the runs are (0,2) and (5,6).
                long start = Math.Max(Math.Min(rangeA, rangeB), originNo);
                long end = Math.Min(Math.Max(rangeA, rangeB), nextNo - 1);
                long runStart = -1;
                for (long no = start; originNo >= 0 && no <= end; no++)
                {
                    int pos;
                    bool present = Find(no, out pos) != null;
                    if (!present && runStart < 0)
                    {
                        runStart = no;
                    }
                    if (present && runStart >= 0)
                    {
                        list.Add(Tuple.Create(runStart, no - 1));
                        runStart = -1;
                    }
                }
                if (runStart >= 0)
                {
                    list.Add(Tuple.Create(runStart, end));
                }
            }
            return list;
        }

        private Block Find(long dataNo, out int pos)
        {
            pos = 0;
            if (originNo < 0 || dataNo < originNo || dataNo >= nextNo)
            {
                return null;
            }
            // Blocks are numbered from originNo. Present marks which scans of a block have
            // arrived, so a partly filled block answers only for those.
            long index = (dataNo - originNo) / blockDataNum;
            Block block;
            if (!blocks.TryGetValue(index, out block))
            {
                return null;
            }
            pos = (int)((dataNo - originNo) % blockDataNum);
            return block.Present[pos] ? block : null;
        }

        /// <summary>Scans of a block that holds num samples of each channel, channel after channel.</summary>
        private byte[] ScansFromChannels(byte[] data, int num)
        {
            // Each channel's num samples lie together. With two 2-byte tags (scanSize 4) and 12
            // bytes, bytes 0–5 are tag 0's three samples and 6–11 tag 1's; scan i takes them at i
            // × 4 and i × 4 + 2.
            byte[] scans = new byte[(long)num * scanSize];
            int channelStart = 0;
            for (int c = 0; c < channels.Length; c++)
            {
                int size = channels[c].GetScanSize();
                for (int i = 0; i < num; i++)
                {
                    Array.Copy(data, channelStart + i * size, scans, i * scanSize + channelPos[c], size);
                }
                channelStart += num * size;
            }
            return scans;
        }

        private void Store(long dataNo, byte[] data, int num, bool live)
        {
            for (int i = 0; i < num; i++)
            {
                long no = dataNo + i;
                // Scans before the origin have no block and are dropped.
                if (no < originNo)
                {
                    continue;
                }
                long index = (no - originNo) / blockDataNum;
                Block block;
                if (!blocks.TryGetValue(index, out block))
                {
                    block = new Block(blockDataNum, scanSize);
                    blocks.Add(index, block);
                }
                int pos = (int)((no - originNo) % blockDataNum);
                Array.Copy(data, i * scanSize, block.Data, pos * scanSize, scanSize);
                block.Present[pos] = true;
                // A scan past the end extends the range. Scans skipped over stay absent and count
                // as unloaded until fetched.
                if (no >= nextNo)
                {
                    nextNo = no + 1;
                }
                // Only live scans feed the held alarms, from the first two bytes of each tag's
                // part.
                if (live && dataStatusExist)
                {
                    for (int c = 0; c < channels.Length; c++)
                    {
                        channels[c].HoldAlarmBits(BitConverter.ToUInt16(block.Data, pos * scanSize + channelPos[c]));
                    }
                }
            }
        }

        private class Block
        {
            public readonly byte[] Data;
            public readonly BitArray Present;

            public Block(int num, int scanSize)
            {
                // Allocated whole for blockDataNum scans, however few arrive.
                Data = new byte[(long)num * scanSize];
                Present = new BitArray(num);
            }
        }

        private class LoadRequest
        {
            public int SourceId;
            /// <summary>
            /// Set under the requests lock by other threads and read by the worker without it.
            /// </summary>
            public volatile bool Cancelled;
            public Task Task;
        }
    }
}
