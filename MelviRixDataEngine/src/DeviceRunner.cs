/*
 * Runs one acquisition device. The constructor turns the address string into communication
 * parameters and sets up a DeviceBase with cloned channels. Start launches a ScanThread whose
 * OnScan callback either connects or reads. A successful connect reads the device's timing mode
 * and channels and creates an IDataProvider. Each later scan reads a batch of samples and appends
 * it, either by elapsed polling time (non-FIFO) or as a batch placed by device time, optionally
 * clock-calibrated (FIFO). Readers such as GetData and ReadData take rwLock as readers, status,
 * mode and provider changes take it as writer, and Stop ends the thread, whose OnStop handler
 * disconnects.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Driver;
using MelviRix.Log;
using MelviRix.Test.Base;
using System.Configuration;

namespace MelviRix.Data.Engine
{
    /// <summary>
    /// Implements IDevice. interval, minInterval and deviceInterval are kept in microseconds:
    /// multiplying by 10 gives TimeSpan ticks, multiplying by 0.001 gives milliseconds, and
    /// dividing by 1e6 gives seconds.
    /// </summary>
    public class DeviceRunner : IDevice
    {
        #region Constants
        private const int maxDataNumToRequire = 10000;
        #endregion

        #region Fields
        /// <summary>
        /// Count of users sharing this runner; AddReference raises it and Dereference lowers it,
        /// never below zero.
        /// </summary>
        private int mRefNum = 0;
        private DeviceBase device = null;
        private ScanThread scanThread = null;
        #endregion

        #region Properties
        public int RefNum
        {
            get
            {
                return mRefNum;
            }
            private set
            {
                mRefNum = value;
            }
        }
        #endregion

        #region Constructor/Destructor
        /// <summary>
        /// minInterval is in microseconds (default 100,000 = 100 ms) and is the floor for the
        /// polling interval after connect; retryInterval becomes the scan period while the device
        /// is unreachable.
        /// </summary>
        public DeviceRunner(DeviceSetting setting, TimeSpan retryInterval, long minInterval = (long)100000)
        {
            deviceSetting = setting;
            this.minInterval = minInterval;

            string deviceName = "";
            // deviceName comes out of the address parsing and is the key matched against
            // DeviceHelper.ModbusDevices below.
            var commParam = MakeCommParam(setting, setting.DeviceType, setting.Address, out deviceName);
            // read Device Settings from DeviceHelper
            var defaultModbusDevice = DeviceHelper.ModbusDevices.Where(d => d.description.devName == deviceName).FirstOrDefault();
            // The DeviceBase and the channel list are built only in this branch; if it is skipped,
            // device stays null and channels stays the empty list, so every ConnectDevice call
            // fails and logs that the device is null.
            if (defaultModbusDevice.description.devName != null && defaultModbusDevice.description.options01 != null)
            {
                var modbusSetting = defaultModbusDevice.description.options01;

                device = new DeviceBase();
                channels = MakeDeviceChannels(setting);
                device.Setup(commParam, modbusSetting, channels);
            }


            // channelValids holds one flag per channel, matched by index with channels and with
            // the provider's tag order in MakeScanData; all start true and are passed to
            // CheckChannelConfig after each connect.
            foreach (var ch in channels)
            {
                channelValids.Add(true);
            }

            // Handlers are attached here, before Start, so the very first tick already reaches
            // OnScan.
            scanThread = new ScanThread();
            scanThread.OnScan += OnScan;
            scanThread.OnStop += OnStop;
            this.reconnectInterval = retryInterval;
            RefNum = 0;

            // DebugMode=1 in the application settings turns on the per-update debug log lines in
            // the append methods; any other value or a missing key leaves them off.
            var debugModeStr = ConfigurationManager.AppSettings["DebugMode"];
            debugMode = (debugModeStr == "1");
        }
        #endregion

        #region Methods
        /// <summary>
        /// Probes the device once: a successful connect also runs OnDeviceConnected, which fills
        /// deviceSetting's serial number and channels when it had none, and the returned setting is
        /// this runner's own deviceSetting object, not a copy. The device is disconnected again
        /// afterwards; on failure setting is null.
        /// </summary>
        public bool TryConnectDevice(out MelviRix.Test.Base.DeviceSetting setting)
        {
            var ret = ConnectDevice(false);
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] connected and got device information, channel num: {1}.", deviceSetting.Name, deviceSetting.Channels.Count));
                setting = deviceSetting;
                device.Disconnect();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] disconnected.", deviceSetting.Name));
            }
            else
            {
                setting = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect device[{0}]!", deviceSetting.Name));
            }
            return ret;
        }
        public int AddReference()
        {
            RefNum++;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("AddReference Device[{0}] RefNum:{1} in DeviceRunner.", this.deviceSetting.Name, RefNum));
            return RefNum;
        }

        public int Dereference()
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Dereference Device[{0}] RefNum:{1} in DeviceRunner.", this.deviceSetting.Name, RefNum - 1));
            if (RefNum > 0)
                RefNum--;
            return RefNum;
        }

        /// <summary>
        /// Returns a detached copy built under the read lock, so later connects that add channels
        /// to deviceSetting do not change what the caller holds; see CopyDeviceInfo for how
        /// channels are copied.
        /// </summary>
        public DeviceSetting GetSetting()
        {
            var devSetting = new DeviceSetting();
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                CopyDeviceInfo(this.deviceSetting, devSetting);
            }
            return devSetting;
        }

        public string GetAddress()
        {
            string address = "";
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                address = deviceSetting.Address;
            }
            return address;
        }

        /// <summary>
        /// Clearing provider makes the next successful connect build a fresh one, so data from an
        /// earlier run is dropped; an Interval of zero makes the first scan run without waiting,
        /// and firstToConnect makes it a plain connect rather than a reconnect.
        /// </summary>
        public bool Start()
        {
            var ret = false;
            this.firstToConnect = true;
            provider = null;
            scanThread.Interval = new TimeSpan(0, 0, 0);
            scanThread.Start();
            ret = true;

            return ret;
        }

        /// <summary>
        /// Disconnecting is left to the OnStop handler, which closes the device only when the
        /// status is Normal.
        /// </summary>
        public bool Stop()
        {
            scanThread.Stop(true);
            return true;
        }

        /// <summary>
        /// Returns the polling interval in microseconds; before the first connect this is the
        /// field's 1,000,000 default.
        /// </summary>
        public long GetInterval()
        {
            long ret = 1000000;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                ret = interval;
            }
            return ret;
        }

        /// <summary>
        /// Channels are rebuilt from deviceSetting on every call, so after a first connect that
        /// filled an empty setting they reflect what the device reported.
        /// </summary>
        public List<ChannelInfo> GetChannels()
        {
            List<ChannelInfo> channels = null;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                channels = MakeDeviceChannels(deviceSetting);
            }
            return channels;
        }

        public DeviceCommStatus GetCommStatus()
        {
            DeviceCommStatus status = DeviceCommStatus.None;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                status = this.commStatus;
            }
            return status;
        }

        /// <summary>
        /// Both numbers stay -1 until a connect has created the provider.
        /// </summary>
        public void GetDataRange(out long startNo, out long endNo)
        {
            startNo = -1;
            endNo = -1;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                if (provider != null)
                {
                    provider.GetDataRange(out startNo, out endNo);
                }
            }
        }

        /// <summary>
        /// Returns the most recent window ending at the newest sample: endNo is NextNo - 1 and the
        /// window length comes from CalcMaxDataNum with the current data interval in seconds. A
        /// negative OriginNo means nothing has been appended yet, and null is returned then.
        /// </summary>
        public IDataProvider GetData()
        {
            IDataProvider dataProvider = null;

            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                if (provider != null && provider.OriginNo >= 0)
                {
                    var endNo = provider.NextNo - 1;
                    var dataNum = DataProviderHelper.CalcMaxDataNum(CalcDataInterval(), 15.0);
                    var originNo = endNo - dataNum;
                    provider.GetData(originNo, endNo, ref dataProvider);
                }
            }

            return dataProvider;
        }

        public bool ReadData(ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            bool ret = false;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                if (provider != null)
                {
                    dataBuf = DataProviderHelper.MakeScanData(provider, ref startNo, ref endNo, int.MaxValue);
                }
                else
                {
                    dataBuf = null;
                }
            }
            return ret;
        }

        /// <summary>
        /// Copies every scan from startTime to the newest sample into one flat buffer, scanSize
        /// bytes per scan in sample order. startTime is by ref: a time before the provider's origin
        /// is moved up to OriginTime so the caller sees where data begins. Returns false with a
        /// null buffer when there is no data, when startTime is after the newest sample, or when
        /// its sample number falls before OriginNo.
        /// </summary>
        public bool ReadData(ref DateTime startTime, out byte[] dataBuf)
        {
            bool ret = false;
            dataBuf = null;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                if (provider != null && provider.DataNum > 0)
                {
                    DateTime pcTime = DateTime.MinValue;
                    provider.GetTime(provider.NextNo - 1, out pcTime);
                    if (startTime < provider.OriginTime)
                    {
                        startTime = provider.OriginTime;
                    }
                    if (startTime <= pcTime)
                    {
                        long startNo = provider.GetDataNo(startTime);
                        if (startNo >= provider.OriginNo)
                        {
                            // Inclusive count from startNo to the newest sample: startNo 100 with
                            // NextNo 150 gives 50 scans; above 40000 only the first 40000 from
                            // startNo are copied.
                            var dataNum = (int)(provider.NextNo - 1 - startNo + 1);
                            if (dataNum > 40000)
                            {
                                dataNum = 40000;
                            }
                            var scanSize = provider.GetScanSize();
                            dataBuf = new byte[scanSize * dataNum];
                            for (int i = 0; i < dataNum; i++)
                            {
                                // live data will change. use BlockCopy to copy memory to avoid error.
                                var temp = provider.GetScanData(startNo + i);
                                Buffer.BlockCopy(temp, 0, dataBuf, i * scanSize, scanSize);
                            }
                            ret = true;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The write goes through SyncExecute, so it only runs while the status is Normal;
        /// otherwise nothing is written and 0 is returned.
        /// </summary>
        public int WriteData(Dictionary<int, double> dataDict)
        {
            int writtenNum = 0;
            SyncExecute(() =>
            {
                writtenNum = device.WriteData(dataDict);
                return;
            });
            return writtenNum;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Each tick does one of two things. While connected, it reads and appends data unless skip
        /// is set, and a failed read drops to Error, disconnects and switches to the reconnect
        /// period. Otherwise it tries to connect and, on success, switches to the data-driven
        /// update period. Exceptions are logged and not rethrown out of the callback.
        /// </summary>
        private void OnScan(DateTime time, bool skip)
        {
            try
            {
                if (GetCommStatus() == DeviceCommStatus.Normal)
                {
                    if (!skip && !DoUpdateData())
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] update data failed!", deviceSetting.Name));
                        SetCommStatus(DeviceCommStatus.Error);
                        device.Disconnect();
                        OnDeviceDisconnected();
                        scanThread.Interval = this.reconnectInterval;
                    }
                }
                else
                {
                    // The first attempt after Start is a plain connect; later attempts, after a
                    // failure or a lost connection, pass reconnect = true.
                    var ret = this.ConnectDevice(!this.firstToConnect);
                    if (ret)
                    {
                        SetCommStatus(DeviceCommStatus.Normal);
                        // Poll at half the data interval so each sample period is visited at least
                        // once; see CalcUpdateInterval.
                        scanThread.Interval = CalcUpdateInterval();
                        firstToConnect = false;
                    }
                    else
                    {
                        scanThread.Interval = this.reconnectInterval;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}]  reconnect failed!", deviceSetting.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "OnScan error.\n" + ex.ToString());
            }
        }
        /// <summary>
        /// Runs when the scan thread stops; only a Normal connection is closed, and the status goes
        /// back to None so the next Start connects again.
        /// </summary>
        private void OnStop(object sender, EventArgs args)
        {
            if (GetCommStatus() == DeviceCommStatus.Normal)
            {
                var ret = device.Disconnect();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] disconnected, ret: {1}.", deviceSetting.Name, ret));
                SetCommStatus(DeviceCommStatus.None);
                OnDeviceDisconnected();
            }
        }

        /// <summary>
        /// Converts the microsecond interval to milliseconds and halves it, with a 50 ms floor:
        /// 1,000,000 µs gives 500 ms, while 60,000 µs gives 30 and is raised to 50.
        /// </summary>
        private TimeSpan CalcUpdateInterval()
        {
            // use half of data interval
            var interval = (int)(this.interval * 0.001 / 2.0);
            if (interval < 50)
            {
                interval = 50;
            }
            return new TimeSpan(0, 0, 0, 0, interval);
        }

        /// <summary>
        /// Decides under the read lock whether a read is due, reads the device without holding the
        /// lock so the I/O does not block readers, then appends under the write lock. Returns false
        /// only when device.ReadData fails; when no read is due or no samples come back it returns
        /// true and stores nothing.
        /// </summary>
        private bool DoUpdateData()
        {
            bool needRead = false;
            int needReadNum = 0;
            var pcTime = BaseTime.GetCurrTime();
            DateTime endTime = DateTime.MinValue;
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                // In FIFO mode a read happens on every tick regardless of elapsed time; the first
                // non-FIFO read also always happens, since there is no newest sample yet to
                // measure from.
                if (fifoMode || provider.OriginNo < 0)
                {
                    needRead = true;
                }
                else
                {
                    // Non-FIFO: count whole intervals since the newest stored sample's time; 2.5 s
                    // elapsed at 1,000,000 µs gives 2 due slots, and 0 skips this tick.
                    provider.GetTime(provider.NextNo - 1, out endTime);
                    needReadNum = CalcIntervalNum(endTime, pcTime, interval);
                    needRead = (needReadNum > 0);
                }
            }

            bool ret = true;
            if (needRead)
            {
                DateTime devTime = DateTime.MinValue;
                Dictionary<int, List<double>> dataDict = null;
                bool startReading = false;
                bool sessionChanged = false;
                ret = device.ReadData(out devTime, out dataDict, out startReading, out sessionChanged);
                if (ret)
                {
                    // When the device reports startReading, channel info is reread before the
                    // returned values are stored.
                    if (startReading)
                    {
                        OnDeviceConfigChanged();
                    }
                    // Only the first channel's list is checked; its count is taken as the number
                    // of samples for every channel.
                    if (dataDict != null && dataDict.Count > 0 && dataDict.First().Value.Count > 0)
                    {

                        using (new WriterLockWrapper(rwLock, lockTimeout))
                        {
                            if (fifoMode)
                            {
                                var dataNum = dataDict.First().Value.Count;
                                // Back-dates the batch so pcTime marks its first sample:
                                // deviceInterval / 1000.0 is milliseconds per sample, so 10
                                // samples at 100,000 µs move pcTime back by 1,000 ms.
                                pcTime = BaseTime.GetCurrTime().AddMilliseconds(-dataNum * (this.deviceInterval / 1000.0));
                                AppendFifoData(pcTime, devTime, dataDict, sessionChanged);
                            }
                            else
                            {
                                AppendNoFifoData(pcTime, dataDict, needReadNum);
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}]  DoUpdateData failed!", deviceSetting.Name));
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs under the write lock taken in DoUpdateData. dataNum is the number of elapsed
        /// intervals and srcDataNum the number of samples the device returned.
        /// </summary>
        private void AppendNoFifoData(DateTime pcTime, Dictionary<int, List<double>> dataDict, int dataNum)
        {
            var firstDataPair = dataDict.First();
            var firstValues = firstDataPair.Value;
            int srcDataNum = firstValues.Count;
            // First data: a one-scan provider starting at pcTime, numbered from 0, with the
            // polling interval (µs times 10 gives ticks), is merged in and so sets the provider's
            // origin.
            if (provider.OriginNo < 0)
            {
                var interval = new TimeSpan(this.interval * 10);
                // The first data
                var tempProvider = DataProviderHelper.ConstructDataProvider(pcTime, interval, channels, 0);
                var buf = MakeScanData(tempProvider, dataDict, 0, this.channelValids);
                tempProvider.AppendData(0, buf);
                provider.AppendData(tempProvider);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] DoUpdateData NoFifo first time, curTime:{1:H:mm:ss.fff}",
                    this.deviceSetting.Name, pcTime));
            }
            else
            {
                var startNo = provider.NextNo;

                // Gaps are filled by repeating the first returned sample for all but one elapsed
                // interval, then every returned sample is appended; 3 intervals and 1 sample give
                // 2 repeats plus 1, advancing startNo by 3.
                if ((srcDataNum > 0) && dataNum > 1)
                {
                    var dataBuf = MakeScanData(provider, dataDict, 0, this.channelValids);
                    for (int i = 0; i < dataNum - 1; i++)
                    {
                        provider.AppendData(startNo, dataBuf);
                        startNo++;
                    }
                }
                // Sometimes provider becomes null in thread.
                for (int i = 0; i < srcDataNum; i++)
                {
                    if (provider != null && dataNum > 0)
                    {
                        var dataBuf = MakeScanData(provider, dataDict, i, this.channelValids);
                        provider.AppendData(startNo, dataBuf);
                        startNo++;
                    }
                }
                if (debugMode)
                {
                    DateTime firstTime = DateTime.MinValue;
                    provider.GetTime(provider.NextNo - 1, out firstTime);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] DoUpdateData NoFifo, curTime:{1:H:mm:ss.fff}, dataNum:{2}, provider originNo:{3}, endNo:{4}, originTime:{5:H:mm:ss.fff}, endTime:{6:H:mm:ss.fff}, dataNo:{7}",
                        this.deviceSetting.Name, pcTime, dataNum, provider.OriginNo, provider.NextNo - 1, provider.OriginTime, firstTime, startNo));

                }
            }
        }

        /// <summary>
        /// Runs under the write lock taken in DoUpdateData. There are three cases: first data sets
        /// up calibration and the origin, a batch in the same device session is appended, and a new
        /// session rebuilds the provider in OnDeviceSessionChanged.
        /// </summary>
        private void AppendFifoData(DateTime pcTime, DateTime devTime, Dictionary<int, List<double>> dataDict, bool sessionChanged)
        {
            var firstDataPair = dataDict.First();
            var firstValues = firstDataPair.Value;
            int dataNum = firstValues.Count;

            if (provider.OriginNo < 0)
            {
                // Seeds the clock calibration with the PC and device times of the first batch.
                if (this.isTimeCalib)
                {
                    timeCalib.Setup(pcTime, devTime, 300.0, 60.0);
                }
                // Uses the device's own sample interval (µs times 10 gives ticks), because FIFO
                // samples are spaced at the device rate rather than the polling rate.
                TimeSpan interval = new TimeSpan(this.deviceInterval * 10);
                var tempProvider = DataProviderHelper.ConstructDataProvider(pcTime, interval, channels, 0);
                AppendFifoDataToProvider(tempProvider, devTime, dataDict);
                provider.AppendData(tempProvider);
                // originTime and originDevTime are kept for OnDeviceSessionChanged, which numbers
                // a new session from the time elapsed since originTime.
                this.originTime = pcTime;
                this.originDevTime = devTime;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] DoUpdateData Fifo first time, curTime:{1:H:mm:ss.fff}, deviceDataNum:{2}, originTime:{3:H:mm:ss.fff}, originDevTime:{4:H:mm:ss.fff}, sessionChanged:{5}",
                    this.deviceSetting.Name, pcTime, dataNum, this.originTime, this.originDevTime, sessionChanged));
            }
            else if (!sessionChanged)
            {
                if (this.isTimeCalib)
                {
                    // fifoTime is where the next sample would fall on the stored timeline: the
                    // newest sample's time plus one interval, or OriginTime while NextNo is 0.
                    // CalcCalib receives it with the PC and device times before the batch is
                    // placed by calibrated time.
                    var pos = provider.NextNo;
                    DateTime fifoTime = provider.OriginTime;
                    {
                        if (pos > 0)
                        {
                            provider.GetTime(pos - 1, out fifoTime);
                            fifoTime = DataProviderHelper.AddInterval(fifoTime, provider.Interval);
                        }
                        this.timeCalib.CalcCalib(pcTime, fifoTime, devTime);
                        AppendCalibFifoDataToProvider(this.provider, devTime, dataDict);
                    }
                    if (debugMode)
                    {
                        // calibNum is how many scans the calibrated placement actually added,
                        // which differs from dataNum when samples are dropped or repeated over
                        // gaps.
                        var calibNum = (int)(provider.NextNo - pos);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] DoUpdateData Fifo, curTime:{1:H:mm:ss.fff}, devTime:{2:H:mm:ss.fff}, fifoTime:{3:H:mm:ss.fff}, endNo:{4}, time diff:{5:F3} ms, deviceDataNum:{6}, pcDiffMsec:{7:F3}, appendNum:{8}, calibNum:{9}",
                            this.deviceSetting.Name, pcTime, devTime, fifoTime, provider.NextNo - 1, (fifoTime - pcTime).TotalMilliseconds, dataNum, (pcTime - this.originTime).TotalMilliseconds, calibNum, calibNum - dataNum));

                    }
                }
                else
                {
                    // Without calibration the batch goes in at consecutive numbers, and device
                    // time plays no part in placement.
                    var dataNo = provider.NextNo;
                    AppendFifoDataToProvider(provider, devTime, dataDict);
                    if (debugMode)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] DoUpdateData Fifo, pcTime:{1:H:mm:ss.fff}, devTime:{2:H:mm:ss.fff}, time diff:{3:F3} ms, provider endNo:{4}, deviceDataNum:{5}, dataNo:{6}",
                            this.deviceSetting.Name, pcTime, devTime, (devTime - pcTime).TotalMilliseconds, provider.NextNo - 1, dataNum, dataNo));
                    }
                }

            }
            else
            {
                OnDeviceSessionChanged(pcTime, devTime, dataDict);
            }
        }
        /// <summary>
        /// Places each sample at the slot nearest its calibrated time: round((CalcFifoTime(devTime)
        /// - OriginTime).TotalSeconds / Interval) + OriginNo. A slot below NextNo drops the sample;
        /// a slot at or past it is filled from NextNo up to that slot with this sample, repeating
        /// it over any gap. OriginNo 0, Interval 0.1 and an offset of 1.23 s give slot 12; with
        /// NextNo 11, slots 11 and 12 are written.
        /// </summary>
        private void AppendCalibFifoDataToProvider(IDataProvider provider, DateTime devTime, Dictionary<int, List<double>> dataDict)
        {
            var firstDataPair = dataDict.First();
            var firstValues = firstDataPair.Value;

            int dataNum = firstValues.Count;
            for (int i = 0; i < dataNum; i++)
            {
                var posFloat = (timeCalib.CalcFifoTime(devTime) - provider.OriginTime).TotalSeconds / provider.Interval;
                var posDouble = Math.Round(posFloat);
                var pos = (long)posDouble + provider.OriginNo;
                if (pos >= provider.NextNo)
                {
                    var dataBuf = MakeScanData(provider, dataDict, i, this.channelValids);
                    for (var k = provider.NextNo; k <= pos; k++)
                    {
                        provider.AppendData(k, dataBuf);
                    }
                }
                // Each later sample in the batch is assumed to be one provider interval after the
                // previous one, starting from the first sample's devTime.
                devTime = DataProviderHelper.AddInterval(devTime, provider.Interval);
            }
        }
        /// <summary>
        /// Appends the batch at consecutive numbers from NextNo in sample order, one MakeScanData
        /// buffer per sample index.
        /// </summary>
        private void AppendFifoDataToProvider(IDataProvider provider, DateTime devTime, Dictionary<int, List<double>> dataDict)
        {
            var firstDataPair = dataDict.First();
            var firstValues = firstDataPair.Value;

            var pos = provider.NextNo;
            {
                int dataNum = firstValues.Count;
                for (int i = 0; i < dataNum; i++)
                {
                    var dataBuf = MakeScanData(provider, dataDict, i, this.channelValids);
                    provider.AppendData(pos, dataBuf);
                    pos++;
                }
            }
        }

        /// <summary>
        /// Returns false and skips act when there is no scan thread or the status is not Normal;
        /// otherwise it hands act to the scan thread's SyncExecute.
        /// </summary>
        private bool SyncExecute(Action act)
        {
            bool ret = false;
            if ((scanThread != null) && (this.GetCommStatus() == DeviceCommStatus.Normal))
            {
                scanThread.SyncExecute(act);
                ret = true;
            }
            return ret;
        }


        /// <summary>
        /// Normal is set before OnDeviceConnected runs; if reading device info then fails, that
        /// method sets Error again and false is returned here.
        /// </summary>
        private bool ConnectDevice(bool reconnect)
        {
            var ret = false;
            if ((device != null) && device.Connect(reconnect))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] connect succeed.", deviceSetting.Name));
                SetCommStatus(DeviceCommStatus.Normal);
                ret = OnDeviceConnected();
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}] connect failed!", deviceSetting.Name) + (device == null ? " device is null." : ""));
                SetCommStatus(DeviceCommStatus.Error);
            }
            return ret;
        }
        /// <summary>
        /// Reads the serial number, sample interval, FIFO flag, clock-calibration flag and channel
        /// list, and both reads must succeed; on failure it disconnects, sets Error and returns
        /// false.
        /// </summary>
        private bool OnDeviceConnected()
        {
            string serialNo = "";
            var deviceInterval = new TimeSpan(0, 0, 1);
            var fifoMode = false;
            var isClockCalibration = false;
            var newChannels = new List<ChannelInfo>();
            var ret = device.ReadBasicInfo(out serialNo, out deviceInterval, out fifoMode, out isClockCalibration) &&
                device.ReadChannelInfo(out newChannels);

            if (ret)
            {
                var deviceChNum = 0;
                using (var wlock = new WriterLockWrapper(rwLock, lockTimeout))
                {
                    deviceChNum = deviceSetting.Channels.Count;
                    this.fifoMode = fifoMode;
                    this.isTimeCalib = isClockCalibration;
                    // Converts the TimeSpan to microseconds. The polling interval is the larger of
                    // this and minInterval: a 50 ms device (50,000 µs) with the default 100,000 µs
                    // floor is polled at 100,000 µs, while deviceInterval keeps 50,000 for FIFO
                    // timing.
                    this.deviceInterval = (long)(deviceInterval.TotalMilliseconds * 1000);
                    if (this.deviceInterval >= this.minInterval)
                    {
                        this.interval = this.deviceInterval;
                    }
                    else
                    {
                        this.interval = this.minInterval;
                    }
                    // channels and channelValids go to CheckChannelConfig under the write lock,
                    // the same lock held while MakeScanData reads them during appends.
                    device.UpdateChannelInfo(newChannels);
                    device.CheckChannelConfig(channels, channelValids);
                }
                // deviceChNum was read before this block, so the setting is filled from the device
                // only when it had no channels; an existing channel list is left as configured.
                if (deviceChNum == 0)
                {
                    using (var wlock = new WriterLockWrapper(rwLock, lockTimeout))
                    {
                        deviceSetting.SerialNo = serialNo;
                        foreach (var info in newChannels)
                        {
                            deviceSetting.Channels.Add(new DeviceChannelSetting
                                {
                                    ID = -1,
                                    DevID = -1,
                                    RefNum = 0,
                                    Channel = info,
                                });
                        }
                    }
                }

                using (var wlock = new WriterLockWrapper(rwLock, lockTimeout))
                {
                    // The provider is created once per Start, so reconnects keep appending to the
                    // same timeline; its interval comes from CalcDataInterval, using the mode just
                    // read.
                    if (provider == null)
                    {
                        var interval = CalcDataInterval();
                        provider = DataProviderHelper.ConstructDataProvider(this.channels, interval);
                    }
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}] can't load device setting!", deviceSetting.Name));
                device.Disconnect();
                OnDeviceDisconnected();
                SetCommStatus(DeviceCommStatus.Error);
            }

            return ret;
        }
        private void OnDeviceDisconnected()
        {
        }
        /// <summary>
        /// Called from DoUpdateData outside any lock: the channel read runs unlocked, and only the
        /// validity check takes the write lock. A failed read leaves channels and flags unchanged.
        /// </summary>
        private void OnDeviceConfigChanged()
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] OnDeviceConfigChanged", this.deviceSetting.Name));
            List<ChannelInfo> newChannels = new List<ChannelInfo>();
            var ret = device.ReadChannelInfo(out newChannels);
            if (ret && (newChannels != null))
            {
                device.UpdateChannelInfo(newChannels);
            }
            if (ret)
            {
                using (var wlock = new WriterLockWrapper(rwLock, lockTimeout))
                {
                    device.CheckChannelConfig(channels, channelValids);
                }
            }
        }
        /// <summary>
        /// Replaces the provider for a new device session while keeping sample numbers increasing:
        /// the new start number is the old OriginNo plus the time since originTime counted in data
        /// intervals, so 5 s at 0.1 s with old OriginNo 0 gives 50. Runs under the write lock taken
        /// in DoUpdateData; calibration is reseeded and the origin times move to this batch.
        /// </summary>
        private void OnDeviceSessionChanged(DateTime pcTime, DateTime devTime, Dictionary<int, List<double>> dataDict)
        {
            var dataInterval = CalcDataInterval();
            var lastStartNo = provider.OriginNo;
            provider = DataProviderHelper.ConstructDataProvider(channels, dataInterval);
            timeCalib.Setup(pcTime, devTime, 300.0, 60.0);
            TimeSpan interval = new TimeSpan(this.deviceInterval * 10);
            TimeSpan span = pcTime - this.originTime;
            var startNo = (long)(span.TotalSeconds / dataInterval) + lastStartNo;
            var tempProvider = DataProviderHelper.ConstructDataProvider(pcTime, interval, channels, startNo);
            AppendFifoDataToProvider(tempProvider, devTime, dataDict);
            this.originTime = pcTime;
            this.originDevTime = devTime;
            provider.AppendData(tempProvider);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("Device[{0}] OnDeviceSessionChanged, originTime:{1:H:mm:ss.fff}, originDevTime:{2:H:mm:ss.fff}, startNo:{3}",
                this.deviceSetting.Name, pcTime, devTime, startNo));
        }
        /// <summary>
        /// Status changes take the write lock, matching the read lock that GetCommStatus uses.
        /// </summary>
        private void SetCommStatus(DeviceCommStatus status)
        {
            using (var wlock = new WriterLockWrapper(rwLock, lockTimeout))
            {
                this.commStatus = status;
            }
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Number of whole microsecond intervals between two times, truncated toward zero: 2,500 ms
        /// at 1,000,000 µs gives 2, and a negative span gives zero or a negative count.
        /// </summary>
        private static int CalcIntervalNum(DateTime start, DateTime end, long interval)
        {
            var span = end - start;
            return (int)(span.TotalMilliseconds * 1000 / interval);
        }

        /// <summary>
        /// Builds one scan's bytes in the provider's tag order, each channel taking its own scan
        /// size at the running offset. Values are looked up by channel number, dataIndex selects
        /// the sample, and valids[i] is matched to tag i by index. A channel missing from the
        /// dictionary is written as 0.0 marked DataInvalid.
        /// </summary>
        private static byte[] MakeScanData(IDataProvider dataProvider, Dictionary<int, List<double>> DataDict, int dataIndex, List<bool> valids)
        {
            var buffer = new byte[dataProvider.GetScanSize()];
            int pos = 0;
            for (int i = 0; i < dataProvider.TagNum; i++)
            {
                var tag = dataProvider.Tags[i];
                var channel = dataProvider.GetChannel(i);
                var size = channel.GetScanSize();
                if (DataDict.ContainsKey(tag.channelInfo.no))
                {
                    var channelDataDict = DataDict[tag.channelInfo.no];
                    var value = channelDataDict[dataIndex];
                    var status = CalcDataStatus(value, valids[i]);
                    var converted = channel.ConvertToDataBuffer(value, status, 0);
                    Array.Copy(converted, 0, buffer, pos, size);
                }
                else
                {
                    var value = 0.0;
                    var status = DataStatus.DataInvalid;
                    var converted = channel.ConvertToDataBuffer(value, status, 0);
                    Array.Copy(converted, 0, buffer, pos, size);
                }
                pos += size;
            }
            return buffer;
        }

        /// <summary>
        /// Maps sentinel values to statuses: Double.MaxValue to DataOverMax, Double.MinValue to
        /// DataOverMin, NaN to DataNaN, and anything else to DataValid. A channel flagged invalid
        /// yields DataNaN whatever its value.
        /// </summary>
        private static DataStatus CalcDataStatus(double value, bool valid)
        {
            var status = DataStatus.DataValid;
            if (valid)
            {
                if (value == Double.MaxValue)
                {
                    status = DataStatus.DataOverMax;
                }
                else if (value == Double.MinValue)
                {
                    status = DataStatus.DataOverMin;
                }
                else if (Double.IsNaN(value))
                {
                    status = DataStatus.DataNaN;
                }
                else
                {
                    status = DataStatus.DataValid;
                }
            }
            else
            {
                status = DataStatus.DataNaN;
            }

            return status;
        }

        /// <summary>
        /// Turns the comma-separated address into a CommParam: the first field selects Ethernet,
        /// Serial or GPIB, and any other value is logged with CommType left as None. devType must
        /// parse as an integer or int.Parse throws, and it decides between Modbus and custom
        /// parsing. deviceName receives the parsed device name and stays empty for an unknown
        /// address type.
        /// </summary>
        private static CommParam MakeCommParam(DeviceSetting setting, string devType, string address, out string deviceName)
        {
            int type = int.Parse(devType);
            deviceName = "";
            var param = new CommParam()
            {
                CommType = CommType.None
            };

            var addressType = " ";
            var parseAddress = address.Split(new Char[] { ',' });
            if (parseAddress.Length != 0)
            {
                addressType = parseAddress[0];
            }

            if (addressType == "Ethernet")
            {
                // Modbus over Ethernet: ExtData carries name, unit id, timeout and word order,
                // comma-separated in that order.
                if (DeviceHelper.IsModbusDevice(type))
                {
                    string host = null, name = null, protoType = null, polarity = null, order = null;
                    int port = 0, unitId = 0, wordOrder = 0, timeout = 0; //unitId is the MODBUS unit address
                    DeviceHelper.ParseModbusAddress(address, out addressType, out host, out port, out name, out unitId, out timeout, out wordOrder, out protoType, out polarity, out order);
                    param.CommType = CommType.SOCKET;
                    param.Ethernet.Host = host;
                    param.Ethernet.Port = (ushort)port;
                    param.ExtData = string.Format("{0},{1},{2},{3}", name, unitId, timeout, wordOrder);
                    deviceName = name;
                }
                else//For Yokogawa FIFO device
                {
                    // Other Ethernet devices: ExtData carries the device name followed by the
                    // setting's user name, user ID and password.
                    string host = null, device = null;
                    int port = 0;
                    DeviceHelper.ParseCustomAddress(address, out addressType, out host, out port, out device);
                    param.CommType = CommType.SOCKET;
                    param.Ethernet.Host = host;
                    param.Ethernet.Port = (ushort)port;
                    param.ExtData = string.Format("{0},{1},{2},{3}", device, setting.UserName, setting.UserID, setting.Password);
                    
                    deviceName = device;
                }
            }
            else if (addressType == "Serial")
            {
                // On serial, Modbus parsing is chosen by type 1 alone, not by the IsModbusDevice
                // check used for Ethernet.
                if (type == 1)
                {
                    string port = null, parity = null, protoType = null, polarity = null, name = null, order = null;
                    int baudRate = 0, stopBit = 0, port_no = 0, unit_id = 0, timeout = 0, wordOrder = 0;
                    DeviceHelper.ParseModbusAddress(address, out addressType, out port, out port_no, out baudRate, out parity, out stopBit, out name, out unit_id, out timeout, out wordOrder, out protoType, out polarity, out order);
                    param.CommType = CommType.RS232;
                    // The numeric port becomes a COM name, so 3 gives COM3.
                    param.RS232.Port = string.Format("COM{0}", port_no);
                    param.RS232.BaudRate = baudRate;
                    // Parity strings other than EVEN or ODD fall back to None; stop bits other
                    // than 1 or 2 become OnePointFive.
                    if (parity == "EVEN")
                    {
                        param.RS232.Parity = Parity.Even;
                    }
                    else if (parity == "ODD")
                    {
                        param.RS232.Parity = Parity.Odd;
                    }
                    else
                    {
                        param.RS232.Parity = Parity.None;
                    }
                    if (stopBit == 1)
                    {
                        param.RS232.StopBits = StopBits.One;
                    }
                    else if (stopBit == 2)
                    {
                        param.RS232.StopBits = StopBits.Two;
                    }
                    else
                    {
                        param.RS232.StopBits = StopBits.OnePointFive;
                    }
                    param.Timeout = timeout;

                    param.ExtData = string.Format("{0},{1},{2},{3}", name, unit_id, timeout, wordOrder);
                    deviceName = name;
                }
                else // for Yokogawa or Cutom FIFO device
                {
                    string port = null, parity = null, device = null;
                    int baudRate = 0, stopBit = 0, port_no = 0;
                    DeviceHelper.ParseCustomAddress(address, out addressType, out port, out port_no, out baudRate, out parity, out stopBit, out device);
                    param.CommType = CommType.RS232;
                    param.RS232.Port = string.Format("COM{0}", port_no);
                    param.RS232.BaudRate = baudRate;
                    if (parity == "EVEN")
                    {
                        param.RS232.Parity = Parity.Even;
                    }
                    else if (parity == "ODD")
                    {
                        param.RS232.Parity = Parity.Odd;
                    }
                    else
                    {
                        param.RS232.Parity = Parity.None;
                    }
                    if (stopBit == 1)
                    {
                        param.RS232.StopBits = StopBits.One;
                    }
                    else if (stopBit == 2)
                    {
                        param.RS232.StopBits = StopBits.Two;
                    }
                    else
                    {
                        param.RS232.StopBits = StopBits.OnePointFive;
                    }
                     
                    // Same ExtData layout as the custom Ethernet case.
                    param.ExtData = string.Format("{0},{1},{2},{3}", device, setting.UserName, setting.UserID, setting.Password);
                    deviceName = device;
                }
            }
            else if (addressType == "GPIB")
            {
                // The parsed port number is used as the GPIB address and is also appended to
                // ExtData.
                string host = null, device = null; int Port = 0;
                DeviceHelper.ParseCustomAddress(address, out addressType, out host, out Port, out device);
                param.CommType = CommType.TM_CTL_GPIB;
                param.Gpib.Address = Port;
                param.ExtData = string.Format("{0},{1}", device, Port);
                deviceName = device;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}]'s address[{1}] is wrong in MakeCommParam()", setting.Name, address));
            }

            return param;
        }
        /// <summary>
        /// Copies each listed field; channels go into a new collection with cloned ChannelInfo, IDs
        /// of -1 and RefNum 0, so dst does not share src's channel collection.
        /// </summary>
        private static void CopyDeviceInfo(DeviceSetting src, DeviceSetting dst)
        {
            dst.Type = src.Type;
            dst.ParentID = src.ParentID;
            dst.ParentType = src.ParentType;
            dst.DisplayName = src.DisplayName;
            dst.Name = src.Name;
            dst.CreateTime = src.CreateTime;
            dst.UpdateTime = src.UpdateTime;
            dst.OwnerID = src.OwnerID;
            dst.CheckTime = src.CheckTime;
            dst.ValidTime = src.ValidTime;
            dst.Comment = src.Comment;
            dst.RefID = src.RefID;
            dst.Guid = src.Guid;
            dst.DeviceType = src.DeviceType;
            dst.Address = src.Address;
            dst.UserName = src.UserName;
            dst.UserID = src.UserID;
            dst.Password = src.Password;
            dst.SerialNo = src.SerialNo;
            dst.Status = src.Status;
            dst.Channels = new System.Collections.ObjectModel.ObservableCollection<DeviceChannelSetting>();
            foreach (var ch in src.Channels)
            {
                dst.Channels.Add(new DeviceChannelSetting
                    {
                        Channel = ch.Channel.Clone() as ChannelInfo,
                        DevID = -1,
                        ID = -1,
                        RefNum = 0
                    });
            }
        }
        /// <summary>
        /// Clones each configured ChannelInfo in setting order, the order channelValids follows.
        /// </summary>
        private static List<ChannelInfo> MakeDeviceChannels(DeviceSetting setting)
        {
            var channels = new List<ChannelInfo>();
            foreach (var ch in setting.Channels)
            {
                channels.Add(ch.Channel.Clone() as ChannelInfo);
            }
            return channels;
        }
        /// <summary>
        /// Sample interval in seconds: the device's own interval in FIFO mode, the polling interval
        /// otherwise; 100,000 µs gives 0.1.
        /// </summary>
        private double CalcDataInterval()
        {
            double ret = 1.0;
            if (fifoMode) ret = this.deviceInterval / 1e6; else ret = this.interval / 1e6;
            return ret;
        }
        #endregion
        #region Fields
        /// <summary>
        /// Configured device, filled with serial number and channels on the first connect when it
        /// has none; guarded by rwLock.
        /// </summary>
        private DeviceSetting deviceSetting = new DeviceSetting();
        private List<ChannelInfo> channels = new List<ChannelInfo>();
        /// <summary>
        /// Null until the first successful connect after Start; an OriginNo below zero means no
        /// data has been appended yet.
        /// </summary>
        private IDataProvider provider = null;
        private ReaderWriterLock rwLock = new ReaderWriterLock();
        /// <summary>
        /// Timeout in milliseconds for each reader or writer lock wrapper.
        /// </summary>
        private readonly int lockTimeout = 5000;
        private DeviceTimeCalib timeCalib = new DeviceTimeCalib();
        /// <summary>
        /// Polling interval in microseconds; after connect it is the larger of deviceInterval and
        /// minInterval.
        /// </summary>
        private long interval = 1000000;
        private long minInterval = 100000;
        /// <summary>
        /// The device's own sample interval in microseconds, used for FIFO timing and back-dating.
        /// </summary>
        private long deviceInterval = 1000000;
        private bool isTimeCalib = false;
        private bool fifoMode = false;
        private DeviceCommStatus commStatus = DeviceCommStatus.None;
        /// <summary>
        /// PC and device times of the first FIFO batch of the current session.
        /// </summary>
        private DateTime originTime = DateTime.MinValue;
        private DateTime originDevTime = DateTime.MinValue;
        private List<bool> channelValids = new List<bool>();
        private TimeSpan reconnectInterval;
        /// <summary>
        /// True from Start until the first successful connect; selects a plain connect over a
        /// reconnect.
        /// </summary>
        private bool firstToConnect = true;
        private bool debugMode = false;
        #endregion
    }
}
