using System;
using System.Collections.Generic;
using System.Threading;
using MelviRix.Log;

namespace MelviRix.Osci
{
    /// <summary>
    /// Continuous acquisition through an IOsciDeviceComm: every UpdateRate milliseconds a scan
    /// latches the instrument, reads each channel's new samples and appends them to that
    /// channel's buffer, which keeps the last BufferSeconds of data.
    /// </summary>
    public class OsciController : IOsciController
    {
        /// <summary>Seconds of samples kept per channel (at least MinBufferSamples).</summary>
        protected const int BufferSeconds = 10;
        protected const int MinBufferSamples = 100000;

        private readonly object lockObject = new object();
        protected IOsciDeviceComm comm;
        private readonly bool commGiven;
        private OsciDevice offlineDevice;
        private List<OsciChannel> channels = new List<OsciChannel>();
        private List<byte>[] buffers = new List<byte>[0];
        private long originNo;
        private long nextNo;
        private long lastLatchCount;
        private Timer scanTimer;
        private bool constructed;
        private bool opened;
        private bool acquiring;
        private bool failed;

        /// <summary>comm: the instrument link to use; null: Open makes the one of its device type.</summary>
        public OsciController(IOsciDeviceComm comm = null)
        {
            this.comm = comm;
            this.commGiven = comm != null;
            this.UpdateRate = 200;
        }

        public int UpdateRate { get; set; }

        public DateTime StartTime { get; private set; }

        /// <summary>The link for a device type; null for a type no link serves.</summary>
        public static IOsciDeviceComm MakeComm(OsciDeviceType devType)
        {
            switch (devType)
            {
                case OsciDeviceType.SL1000: return new SL1000Comm();
                case OsciDeviceType.DL350: return new DL350Comm();
                case OsciDeviceType.DL850: return new DL850Comm();
                case OsciDeviceType.DL950: return new DL950Comm();
                case OsciDeviceType.WT5000: return new WT5000Comm();
                case OsciDeviceType.DLM: return new DLMComm();
                case OsciDeviceType.DPO4054B: return new DPO4000BComm();
                case OsciDeviceType.PICO2000: return new PICO2000Comm();
                case OsciDeviceType.TestData: return new TestDataComm();
                default: return null;
            }
        }

        /// <summary>The channel layout to read (as read from the instrument earlier); null: the instrument's.</summary>
        public void SetupOfflineDevice(OsciDevice device)
        {
            this.offlineDevice = device;
        }

        public virtual bool Open(string host, OsciDeviceType devType)
        {
            if (!this.commGiven)
            {
                this.comm = MakeComm(devType);
            }
            if (this.comm == null)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "OsciController: no link for device type " + devType);
                return false;
            }
            this.failed = false;
            // Without an offline layout the channels are the instrument's own.
            this.opened = this.comm.Open(host) && (this.offlineDevice != null || this.comm.ReceiveSetting());
            if (this.opened)
            {
                // A link that has not built its channels yet (044's simulated device) does so here.
                this.comm.IsRunning();
            }
            return this.opened;
        }

        public void Close()
        {
            this.StopScan();
            if (this.comm != null && this.opened)
            {
                this.comm.Close();
            }
            this.opened = false;
        }

        public bool StartAcq(bool withRecord)
        {
            if (!this.opened)
            {
                return false;
            }
            OsciDevice dev = this.offlineDevice ?? this.comm.Device;
            bool ok = this.comm.StartAcq() && (!withRecord || this.comm.StartRec());
            if (ok)
            {
                DateTime start;
                this.StartTime = this.comm.GetAcqStartTime(out start) ? start : DateTime.Now;
                lock (this.lockObject)
                {
                    this.channels = new List<OsciChannel>(dev.Channels);
                    this.buffers = new List<byte>[this.channels.Count];
                    for (int i = 0; i < this.buffers.Length; i++)
                    {
                        this.buffers[i] = new List<byte>();
                    }
                    this.originNo = 0;
                    this.nextNo = 0;
                    this.lastLatchCount = 0;
                    this.failed = false;
                    this.acquiring = true;
                    this.constructed = true;
                }
                int period = System.Math.Max(10, this.UpdateRate);
                this.scanTimer = new Timer(this.OnScan, null, period, period);
            }
            return ok;
        }

        public bool StopAcq()
        {
            this.StopScan();
            bool ok = this.opened && this.comm.StopAcq();
            lock (this.lockObject)
            {
                this.acquiring = false;
            }
            return ok;
        }

        private void StopScan()
        {
            Timer timer = this.scanTimer;
            this.scanTimer = null;
            if (timer != null)
            {
                // Waits for a scan that is running, so none touches the link afterwards.
                using (var done = new ManualResetEvent(false))
                {
                    timer.Dispose(done);
                    done.WaitOne();
                }
            }
        }

        private void OnScan(object state)
        {
            if (!Monitor.TryEnter(this.comm))
            {
                return;
            }
            try
            {
                long count = 0;
                bool ok = this.comm.ExecLatch() && this.comm.GetLatchCount(out count);
                if (ok && count > this.lastLatchCount)
                {
                    var datas = new byte[this.channels.Count][];
                    for (int i = 0; ok && i < this.channels.Count; i++)
                    {
                        byte[] data = null;
                        long dataCount = 0;
                        ok = this.comm.GetRawData(this.channels[i].ChNo, this.channels[i].SubChNo, 1, this.lastLatchCount, count, ref data, ref dataCount);
                        datas[i] = data;
                    }
                    if (ok)
                    {
                        this.Append(datas, count - this.lastLatchCount);
                        this.lastLatchCount = count;
                    }
                }
                lock (this.lockObject)
                {
                    this.failed = !ok;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
                lock (this.lockObject)
                {
                    this.failed = true;
                }
            }
            finally
            {
                Monitor.Exit(this.comm);
            }
        }

        /// <summary>Appends count samples to every channel and drops what is older than the buffer keeps.</summary>
        private void Append(byte[][] datas, long count)
        {
            lock (this.lockObject)
            {
                int bytes = (int)count * 2;
                for (int i = 0; i < datas.Length; i++)
                {
                    byte[] data = datas[i] ?? new byte[0];
                    List<byte> buffer = this.buffers[i];
                    buffer.AddRange(data.Length > bytes ? new ArraySegment<byte>(data, 0, bytes) : new ArraySegment<byte>(data));
                    // A short read is filled with zero samples, so the channels stay in step.
                    for (int n = data.Length; n < bytes; n++)
                    {
                        buffer.Add(0);
                    }
                }
                this.nextNo += count;
                long keep = System.Math.Max(MinBufferSamples, (long)(this.SampleRate() * BufferSeconds));
                if (this.nextNo - this.originNo > keep)
                {
                    long drop = this.nextNo - this.originNo - keep;
                    foreach (List<byte> buffer in this.buffers)
                    {
                        buffer.RemoveRange(0, (int)drop * 2);
                    }
                    this.originNo += drop;
                }
            }
        }

        private double SampleRate()
        {
            OsciDevice dev = this.offlineDevice ?? this.comm.Device;
            return dev != null ? dev.GetChannelsSampleRate() : 0;
        }

        /// <summary>
        /// Offline before Open; Busy while the scans read data; NoRespons once a scan failed;
        /// Ready when open and not acquiring.
        /// </summary>
        public CommStatus GetCommStatus()
        {
            lock (this.lockObject)
            {
                if (!this.opened)
                {
                    return CommStatus.Offline;
                }
                if (this.failed)
                {
                    return CommStatus.NoRespons;
                }
                return this.acquiring ? CommStatus.Busy : CommStatus.Ready;
            }
        }

        public bool IsDataProviderConstructed()
        {
            return this.constructed;
        }

        /// <summary>Sample numbers held, first and last; endNo &lt; startNo while none are.</summary>
        public bool GetDataRange(out long startNo, out long endNo)
        {
            lock (this.lockObject)
            {
                startNo = this.originNo;
                endNo = this.nextNo - 1;
                return this.acquiring && !this.failed;
            }
        }

        /// <summary>
        /// Samples startNo to endNo of the channel at chIndex; transLost when the scans failed or
        /// part of them is no longer held.
        /// </summary>
        public bool GetData(int chIndex, long startNo, long endNo, out bool transLost, out byte[] data)
        {
            lock (this.lockObject)
            {
                data = new byte[0];
                transLost = this.failed || startNo < this.originNo;
                if (transLost || chIndex < 0 || chIndex >= this.buffers.Length)
                {
                    return false;
                }
                endNo = System.Math.Min(endNo, this.nextNo - 1);
                if (endNo >= startNo)
                {
                    data = this.buffers[chIndex].GetRange((int)(startNo - this.originNo) * 2, (int)(endNo - startNo + 1) * 2).ToArray();
                }
                return true;
            }
        }

        public bool SetRange(List<OsciChannel> newRanges)
        {
            return this.opened && this.comm.SetRange(newRanges);
        }

        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return this.opened && this.comm.SendCmdList(host, cmdList);
        }

        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            IOsciDeviceComm lcd = this.opened ? this.comm : MakeComm(devType);
            return lcd != null && lcd.TurnLcdOn(host);
        }

        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            IOsciDeviceComm lcd = this.opened ? this.comm : MakeComm(devType);
            return lcd != null && lcd.TurnLcdOff(host);
        }
    }
}
