/*
 * Reads waveform samples from a connected oscilloscope and keeps them in memory buffers for
 * display, optionally writing them to a chain of split recording files. Setup must run first: it
 * resolves host, device type and a comm object from the server's device list and hooks the scan
 * callback and the UI timer. StartMonitor fills tmpDataProvider from the controller on each scan,
 * and the timer lazily builds memDataProvider and copies new samples into it for the view.
 * StartRecord additionally routes every scanned block into fileDataProvider, which is rolled over
 * into a new numbered file each time its sample count reaches splitDataNum. Both periodic
 * callbacks share the providers under lockObject, and a latched noError flag halts them after
 * samples are lost.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using MelviRix.Osci;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Osci;
using MelviRix.DAQEngine;
using MelviRix.Test.Base;
using MelviRix.Log;

using Timer = System.Windows.Forms.Timer;
using System.Threading;
using System.Windows.Media.TextFormatting;


namespace MelviRix.Test.Panel
{

    public class WorkPanelTestRunnerFastDataModel
    {
        /// <summary>
        /// Raised on the timer tick: OnDataUpdated after new samples reach memDataProvider,
        /// OnDataProviderReady once memDataProvider exists, OnDeviceStatusChanged when the
        /// controller's comm status differs from the last value seen.
        /// </summary>
        public EventHandler OnDataUpdated;
        public EventHandler OnDataProviderReady;
        public EventHandler OnDeviceStatusChanged;
        public EventHandler OnDataFilePreCreated;
        public EventHandler OnDataFilePostCreated;

        /// <summary>
        /// Stopped, Monitoring (acquiring into memory) or Recording (acquiring and also writing to
        /// a file); kept in the status field and read via IsStatus.
        /// </summary>
        protected enum RunStatus
        {
            Stopped = 0, Monitoring, Recording
        }

        /// <summary>
        /// Number of the current record file; CloseDataFileAsync increments it and Reset sets it
        /// back to zero, so it selects both the file suffix and the wave sub-folder name.
        /// </summary>
        public int RecordFileNo { get; protected set; }

        public TestSetting Setting { get; protected set; }

        public OsciDevice Device { get; protected set; }

        public string OsciHost { get; protected set; } = "";

        public int OsciDevType { get; protected set; } = -1;

        protected Timer updateDataTimer;
        protected long timerCount;

        protected IServerDataModel serverDataModel;

        protected OsciController controller = new OsciController();
        protected MemDataProvider memDataProvider = null;
        protected WVFFileDataProvider fileDataProvider = null;
        protected DisplaySetting displaySetting = null;

        /// <summary>
        /// Sample count per record file; the default int.MaxValue means no splitting, and
        /// MakeDataFilePath then adds no number suffix.
        /// </summary>
        protected int splitDataNum = int.MaxValue;
        /// <summary>
        /// Sample number, in tmpDataProvider's numbering, at which the current record file begins;
        /// subtracted to turn running sample numbers into file-relative ones.
        /// </summary>
        protected long recordStartNo = 0;
        protected string recordDataFile = "";

        /// <summary>
        /// Latched false when samples are lost; scan updates and memory copies stop until
        /// StartMonitor sets it true again.
        /// </summary>
        private bool noError = true;
        private ScanThread updateDataThread = new ScanThread();


        /// <summary>
        /// Both the UI timer and the scan object use a 100 ms period; the display setting is
        /// created with 50 groups of DataHelper.NUM_WavePerGroup waves each, going by its
        /// constructor arguments.
        /// </summary>
        public WorkPanelTestRunnerFastDataModel(IServerDataModel serverDataModel)
        {
            this.serverDataModel = serverDataModel;
            this.updateDataTimer = new Timer();
            this.updateDataTimer.Interval = 100;
            this.updateDataThread.Interval = new TimeSpan(0, 0, 0, 0, 100);
            this.timerCount = 0;
            this.RecordFileNo = 0;
            this.Setting = null;
            this.Device = null;
            this.OsciHost = "";
            this.OsciDevType = -1;
            this.displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
        }

        /// <summary>
        /// Must be called before any monitor or device-setting call, because it creates comm and
        /// subscribes the scan and timer handlers; splitDataNum is stored here and used by later
        /// recordings.
        /// </summary>
        public virtual void Setup(TestSetting setting, OsciDevice dev, int splitDataNum = int.MaxValue)
        {
            this.Setting = setting;
            this.Device = dev;
            this.OsciHost = GetDeviceSettingHost();
            this.OsciDevType = GetOsciDeviceType();
            this.comm = MakeOsciComm();
            this.splitDataNum = splitDataNum;
            this.updateDataThread.OnScan += OnScan;
            this.updateDataTimer.Tick += timerUpdateData_Tick;
        }

        /// <summary>
        /// Opens comm, reads the device's settings, optionally switches it to setup mode, and
        /// closes again; dev receives comm.Device only when reading succeeded, otherwise null.
        /// </summary>
        public virtual bool RecvDeviceSetting(out OsciDevice dev, bool setup = false)
        {
            dev = null;
            bool stat = RecvSetting(this.OsciHost, setup);
            if (stat)
            {
                dev = this.comm.Device;
            }
            return stat;
        }

        /// <summary>
        /// Hands dev to comm and writes it to the device in one open/send/close cycle; the result
        /// is false if either opening or sending fails.
        /// </summary>
        public bool SendDeviceSetting(OsciDevice dev)
        {
            this.comm.Device = dev;
            return SendSetting(this.OsciHost);
        }

        public void UpdateDevice(OsciDevice dev)
        {
            this.Device = dev;
        }

        // 測定スタート
        public virtual bool StartMonitor()
        {
            this.noError = true;
            // Drops the display buffer and replaces the acquisition buffer under the lock so a
            // running tick or scan never sees a half-swapped pair; the timer recreates
            // memDataProvider later.
            lock (lockObject) {

                this.memDataProvider = null;
                this.tmpDataProvider = null;
                this.tmpDataProvider = CreateMemDataProvider(this.Device);
            }
            // Resetting the cached status makes the next UpdateDeviceStatusList report the
            // controller's status as a change.
            this.osciCommStatus = CommStatus.Unavailable;

            // Open is attempted only after the offline device is configured, and acquisition
            // starts only if Open succeeded.
            this.controller.SetupOfflineDevice(this.Device);

            bool stat = this.controller.Open(this.OsciHost, ConvertDevType(this.OsciDevType));
            if (stat)
            {
                // DL850は、DataProvider生成前に開始すると数分で落ちるので、DataProvider生成後に開始
                stat = this.controller.StartAcq(false);
            }
            // The timer, the scan callback and the Monitoring state are started only when both
            // Open and StartAcq succeeded; on failure the status is left as it was.
            if (stat)
            {
                this.updateDataTimer.Start();
                this.updateDataThread.Start();
                SetStatus(RunStatus.Monitoring);
            }
            return stat;
        }

        // 測定ストップ
        public virtual void StopMonitor()
        {
            // Periodic work stops before the controller is touched, and timerCount returns to zero
            // so the 10- and 50-tick cycles restart on the next StartMonitor.
            this.updateDataTimer.Stop();
            this.updateDataThread.Stop();
            this.timerCount = 0;
            if (this.controller != null)
            {
                // 記録中だった場合は停止させて記録データを閉じる
                if (IsStatus(RunStatus.Recording))
                {
                    // Null post action: the file is still closed in the background and
                    // OnDataFilePostCreated still fires.
                    StopRecord(null);
                }
                this.controller.StopAcq();
                this.controller.Close();
                // Runs after Close so listeners see the closed connection's status.
                UpdateDeviceStatusList();
            }
            SetStatus(RunStatus.Stopped);
        }

        // 記録開始
        public virtual bool StartRecord(string fullFilePath)
        {
            bool stat = true;

            // Recording implies monitoring, so a stopped model is started first; if that fails no
            // file is opened.
            if (IsStatus(RunStatus.Stopped))
            {
                stat = StartMonitor();
            }
            if (stat)
            {
                this.recordDataFile = fullFilePath;
                // firstFile forces a fresh file even if an old fileDataProvider is left from an
                // earlier recording; Recording is set only if the file opened.
                stat = SplitDataFile(DateTime.Now, true);
                if (stat)
                {
                    SetStatus(RunStatus.Recording);
                }
            }
            return stat;
        }

        // 記録終了
        public virtual bool StopRecord(Action postAction)
        {
            // Marks are saved against the file being closed before they are cleared and before
            // CloseDataFileAsync increments RecordFileNo, so the .pts file sits next to the right
            // data file; always returns true because closing finishes later.
            this.SaveDisplaySetting();
            this.displaySetting.ResetMarks();
            this.StopRecordAsync(postAction);
            return true;
        }


        // MemDataProviderを取得
        public IDataProvider GetDataProvider()
        {
            return this.memDataProvider;
        }

        // 現在の表示設定を取得
        public DisplaySetting GetDisplaySetting()
        {
            return this.displaySetting;
        }

        // 表示設定を変更
        public void SetDisplaySetting(DisplaySetting setting)
        {
            this.displaySetting = setting;
        }

        // 現在のデバイス通信状態を取得
        public virtual List<DeviceCommStatus> GetDeviceStatus()
        {
            // The controller's status is mapped to a single-entry list: Busy and Ready count as
            // Normal, Error as Error, anything else as None.
            DeviceCommStatus oscState = Convert(this.controller.GetCommStatus());
            return new List<DeviceCommStatus> { oscState };
        }

        /// <summary>
        /// Only the host part of the device address is kept; protocol and port are discarded, and
        /// an empty string is returned when no matching device setting exists.
        /// </summary>
        public string GetDeviceSettingHost()
        {
            string proto, host;
            int port;
            string host1 = "";
            DeviceSetting deviceSetting = GetDeviceSetting();
            if (deviceSetting != null)
            {
                DeviceHelper.ParseAddress(deviceSetting.Address, out proto, out host, out port);
                host1 = host;
            }
            return host1;
        }

        /// <summary>
        /// Returns -1 only when no device setting is found; if DeviceType does not parse, TryParse
        /// leaves 0 in num.
        /// </summary>
        public int GetOsciDeviceType()
        {
            int num = -1;
            DeviceSetting deviceSetting = GetDeviceSetting();
            if (deviceSetting != null)
            {
                int.TryParse(deviceSetting.DeviceType, out num);
            }
            return num;
        }

        public int GetSplitDataNum()
        {
            return this.splitDataNum;
        }

        /// <summary>
        /// Example: recordDataFile D:\data\run.wvf, splitDataNum 1000 and fileNo 2 give
        /// D:\data\run_2.wvf; with splitDataNum at int.MaxValue the path is returned unchanged
        /// whatever fileNo is.
        /// </summary>
        public string MakeDataFilePath(int fileNo)
        {
            string path = this.recordDataFile;

            if (this.splitDataNum < int.MaxValue)
            {
                string dir = System.IO.Path.GetDirectoryName(this.recordDataFile);
                string filename = System.IO.Path.GetFileNameWithoutExtension(this.recordDataFile);
                string ext = System.IO.Path.GetExtension(this.recordDataFile);
                path = string.Format(@"{0}\{1}_{2}{3}", dir, filename, fileNo, ext);
            }
            return path;
        }

        public DeviceSetting GetDeviceSetting()
        {
            // The first entry of the server's oscilloscope list whose ID equals the first ID in
            // Setting.DeviceIDs, or null when none matches.
            return this.serverDataModel.OsciloscopeDeviceList.Where(d => d.ID == this.GetDeviceID()).FirstOrDefault();
        }


        // 記録ファイル番号をゼロにリセット
        public void Reset()
        {
            this.RecordFileNo = 0;
        }

        // 通信中か調べる
        public bool IsMonitoring()
        {
            return IsStatus(RunStatus.Monitoring);
        }

        // 記録ファイルをオープンしている状態か調べる
        public bool IsRecording()
        {
            return IsStatus(RunStatus.Recording);
        }

        // 停止中か調べる
        public bool IsStopped()
        {
            return IsStatus(RunStatus.Stopped);
        }



        // 更新処理
        private void OnScan(DateTime time, bool skip)
        {
            // Once noError has latched false the scan does nothing until StartMonitor resets it.
            if (this.noError)
            {
                UpdateDataOnScan();
            }
        }

        private void UpdateDataOnScan()
        {
            // Nothing is read until the controller reports its own data provider is built, and
            // only while monitoring or recording.
            if (this.controller.IsDataProviderConstructed())
            {
                if (IsStatus(RunStatus.Monitoring) || IsStatus(RunStatus.Recording))
                {

                    // 使用可能なデータがあるかチェック
                    long dataFrom, dataTo;
                    bool stat = controller.GetDataRange(out dataFrom, out dataTo);

                    // Moves the start up to the buffer's next expected sample so already-stored
                    // samples are not appended twice.
                    if (dataFrom < this.tmpDataProvider.NextNo) { 
                        dataFrom = this.tmpDataProvider.NextNo; // 本来あり得ないはずだが・・・
                    }

                    // データを取得
                    byte[][] logBuffers = new byte[this.tmpDataProvider.TagNum][];
                    bool timeout = false;
                    for (int i = 0; stat && i < this.tmpDataProvider.TagNum; i++)
                    {
                        byte[] logBuffer = null;
                        stat = controller.GetData(i, dataFrom, dataTo, out timeout, out logBuffer);
                        logBuffers[i] = logBuffer;
                    }

                    if (stat)
                    {
                        // 各チャネルデータに追加
                        lock (lockObject) {
                            for (int i = 0; stat && i < this.tmpDataProvider.TagNum; i++)
                            {
                                this.tmpDataProvider.AppendData(i, dataFrom, logBuffers[i]);
                                if (IsStatus(RunStatus.Recording) && this.fileDataProvider != null)
                                {
                                    // File providers count from zero at the start of each file;
                                    // example: recordStartNo 4000 and dataFrom 4500 write to file
                                    // sample 500.
                                    this.fileDataProvider.AppendData(i, dataFrom - this.recordStartNo, logBuffers[i]);
                                }
                            }
                        }

                        DateTime nu = DateTime.Now;

                        // もし、データ保存量が分割数を越えたら、新しいファイルを開く
                        if (DataProviderHelper.IsDataProviderReady(this.fileDataProvider)
                            && this.fileDataProvider.NextNo >= this.splitDataNum)
                        {
                            // Time just past the last stored sample (origin plus interval times
                            // DataNum); SplitDataFile recomputes its own time from NextNo in the
                            // rollover branch, so this value is replaced there.
                            DateTime endTime = this.fileDataProvider.OriginTime.AddSeconds(this.fileDataProvider.Interval * this.fileDataProvider.DataNum);
                            SplitDataFile(endTime);
                        }
                    }
                    else if (timeout)
                    {
                        // A timed-out read while the controller is still Busy is treated as lost
                        // data: further updates stop and DataMissedEvent tells listeners.
                        if (this.controller.GetCommStatus() == CommStatus.Busy)
                        {
                            this.noError = false;
                            DataMissedEvent?.Invoke(this, null);
                        }
                    }
                }
            }
        }

        protected void SetStatus(RunStatus status)
        {
            this.status = status;
        }
        protected bool IsStatus(RunStatus status)
        {
            return this.status == status;
        }

        // 最後のstateでステータスが変化しているかチェック、変化したらリスナーに知らせる
        private void UpdateDeviceStatusList()
        {
            // Listeners are told only on a change; called every 10 timer ticks and after
            // StopMonitor.
            var osciCommtStatus = controller.GetCommStatus();
            if (osciCommtStatus != this.osciCommStatus)
            {
                this.osciCommStatus = osciCommtStatus;
                OnDeviceStatusChanged?.Invoke(this, null);
            }
        }

        private WVFFileDataProvider CreateMemDataProvider(OsciDevice dev)
        {
            List<TagInfo> tags = new List<TagInfo>();
            List<double> scales, offsets;

            for (int i = 0; i < dev.Channels.Count; i++)
            {
                tags.Add(Convert(i, dev.Channels[i]));
            }

            scales = GetChScales(dev);
            offsets = GetChOffsets(dev);

            // In-memory buffer starting at sample 0 now, with a sample interval of 1/SampleRate
            // seconds and room for 2,000,000 samples.
            WVFFileDataProvider provider = new WVFFileDataProvider(tags, 0, DateTime.Now, 1.0 / dev.SampleRate, 2000000, scales, offsets);

            return provider;
        }

        private WVFFileDataProvider CreateFileDataProvider(OsciDevice dev, DateTime time)
        {
            List<TagInfo> tags = new List<TagInfo>();
            List<double> scales, offsets;
            int preDataNum;

            for (int i = 0; i < dev.Channels.Count; i++)
            {
                tags.Add(Convert(i, dev.Channels[i]));
            }
            scales = GetChScales(dev);
            offsets = GetChOffsets(dev);
            // Example: splitDataNum 1,000,000 reserves 1,100,000 samples; with the default
            // int.MaxValue the sum wraps negative and the check below clamps it to int.MaxValue.
            preDataNum = this.splitDataNum + 100000;  // 分割するよりもちょっと余裕を持たす
            if (preDataNum < 0)
            {
                preDataNum = int.MaxValue;
            }
            WVFFileDataProvider provider = new WVFFileDataProvider(tags, 0, time, 1.0 / dev.SampleRate, preDataNum, scales, offsets);

            return provider;
        }

        private static TagInfo Convert(int index, OsciChannel ch)
        {
            double min, max;
            // Channel span comes from the range setting; the label doubles as tag number and
            // comment, channel numbers are 1-based, and all four alarm slots are set to zero.
            CalcOsciChSpan(ch, out min, out max);
            TagInfo info = new TagInfo
            {
                index = (short)index,
                devIndex = 0x0000,
                devChNo = index + 1,
                dataType = 0x0404,
                decimalPoint = 4,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo
                {
                    no = index + 1,
                    type = 0x0104,
                    decimalPoint = 4,
                    min = min,  // スケーリング計算後に補正
                    max = max,  // スケーリング計算後に補正
                    origMin = min,
                    origMax = max,
                    rangeMin = min,
                    rangeMax = max,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[]{
                        0, 0, 0, 0
                    }
                }
            };
            for (int a = 0; a < 4; a++)
            {
                info.channelInfo.alarmTypes[a] = (short)0;
                info.channelInfo.alarmValues[a] = 0;
            }
            return info;
        }

        private static DeviceCommStatus Convert(CommStatus osciCommStatus)
        {
            DeviceCommStatus ret;
            switch (osciCommStatus)
            {
                case CommStatus.Error:
                    ret = DeviceCommStatus.Error;
                    break;
                case CommStatus.Busy:
                    ret = DeviceCommStatus.Normal;
                    break;
                case CommStatus.Ready:
                    ret = DeviceCommStatus.Normal;
                    break;
                default:
                    ret = DeviceCommStatus.None;
                    break;
            }
            return ret;
        }
        private static void CalcOsciChSpan(OsciChannel ch, out double min, out double max)
        {
            min = 0;
            max = 100;
            // Range values 200 and 500 are taken as millivolts directly; example: Range 500, A 2,
            // B 1 give min -999 and max 1001.
            if ((int)ch.Range == 200 || (int)ch.Range == 500)
            {
                // mV単位
                int mv = (int)ch.Range;
                min = -mv;
                max = mv;
            }
            else
            {
                // V単位 -> mV
                int v = (int)ch.Range;
                // Other range values are divided by 1000 with integer arithmetic, e.g. Range 10000
                // gives -10 to 10 before the A/B scaling.
                min = -v / 1000;
                max = v / 1000;
            }
            min = min * ch.A + ch.B;
            max = max * ch.A + ch.B;
        }

        private List<double> GetChScales(OsciDevice dev)
        {
            List<double> list = new List<double>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(dev.Channels[i].Scale);
            }
            return list;
        }

        private List<double> GetChOffsets(OsciDevice dev)
        {
            List<double> list = new List<double>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(dev.Channels[i].Offset);
            }
            return list;
        }

        /// <summary>
        /// The port is closed whether or not opening or sending succeeded.
        /// </summary>
        private bool SendSetting(string host)
        {
            // ポートをオープン
            bool stat = this.comm.Open(host);

            // 機器情報の送信
            if (stat)
            {
                stat = this.comm.SendSetting();
            }

            // ポートをクローズ
            this.comm.Close();

            return stat;
        }

        private bool RecvSetting(string host, bool setup = false)
        {
            // ポートをオープン
            bool stat = this.comm.Open(host);

            // 機器情報の受信
            if (stat)
            {
                stat = this.comm.ReceiveSetting();
            }

            // Setup mode is entered only after a successful read and before the port is closed.
            if (stat && setup)
            {
                this.comm.SetupMode();
            }

            // ポートをクローズ
            this.comm.Close();

            return stat;
        }

        private long GetDeviceID()
        {
            long id = -1;
            // Only the first comma-separated ID is used; String.Split always yields at least one
            // element, and a non-numeric entry makes TryParse store 0 in id.
            string[] sArray = this.Setting.DeviceIDs.Split(new char[] { ',' });
            string deviceId = sArray.FirstOrDefault();
            if (deviceId != null)
            {
                long.TryParse(deviceId, out id);
            }
            return id;
        }

        protected void ConstructDisplaySetting()
        {
            // 全グループの設定
            for (int i = 0; i < this.displaySetting.groups.Length; i++)
            {
                // Every group is switched off first so only group 0, filled below, is shown.
                this.displaySetting.groups[i].use = false;
            }
            this.displaySetting.labelMode = this.serverDataModel.AppSetting.ChLableMode;
            this.displaySetting.timeMode = 1; // スケールタイムは"絶対ミリ秒"の意味
            this.displaySetting.showAlarm = false;

            // グループ1の設定
            int chNoA = 1;
            // Uses memDataProvider's tags, so it is only meaningful after the timer tick has
            // created that buffer.
            if (this.memDataProvider != null)
            {
                List<TagInfo> tags = this.memDataProvider.Tags;
                GroupSetting setting = this.displaySetting.groups[0];
                setting.use = true;
                setting.groupName = "Group01";
                setting.zoneMode = 1; // 全体の拡大
                setting.dataPerLine = 1; // 波形１行
                setting.cursorA = -1;
                setting.cursorB = -1;
                setting.viewStartDataNo = 0;

                int waveIndex = 0;
                for (int i = 0; i < tags.Count; i++)
                {
                    TagInfo info = tags[i];
                    // One wave per tag, in tag order; the group's waves array must hold at least
                    // tags.Count entries.
                    WaveSetting ws = setting.waves[waveIndex++];
                    ws.logicalChNo = chNoA++;
                    ws.use = true;
                    ws.scaleMin = info.channelInfo.min;
                    ws.scaleMax = info.channelInfo.max;
                    ws.zoneMin = 0.0;
                    ws.zoneMax = 100.0;
                    ws.format = DigitFormat.F0;
                    ws.meterType = MeterType.Normal;
                    ws.color = GroupSetting.GetColor(i);

                    ws.yAxis.no = (short)i;
                    ws.yAxis.type = AxisType.Left;
                    ws.yAxis.titleMode = TitleMode.Auto;
                    ws.yAxis.title = "";
                    ws.yAxis.tripUse[0] = true;
                    ws.yAxis.tripValue[0] = info.channelInfo.max;
                    ws.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    ws.yAxis.tripUse[1] = true;
                    ws.yAxis.tripValue[1] = info.channelInfo.min;
                    ws.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    ws.yAxis.tripUse[2] = false;
                    ws.yAxis.tripValue[2] = info.channelInfo.max;
                    ws.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    ws.yAxis.tripUse[3] = false;
                    ws.yAxis.tripValue[3] = info.channelInfo.min;
                    ws.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    ws.yAxis.frontChNo = -1;
                    ws.yAxis.gridUse = false;
                    ws.yAxis.gridValue = 1.0;
                }
                // Remaining wave slots up to NUM_WavePerGroup are marked unused with logical
                // channel -1.
                for (int i = tags.Count; i < DataHelper.NUM_WavePerGroup; i++)
                {
                    WaveSetting ws = setting.waves[waveIndex++];
                    ws.logicalChNo = -1;
                    ws.use = false;
                }
            }
        }

        protected bool LoadDisplaySetting()
        {
            // Looks for a .pts file derived from the first wave data file path under DataFolder;
            // false when it is absent or fails to load, which makes the tick build defaults.
            string displaySettingFilePath = this.serverDataModel.SystemSetting.DataFolder + this.Setting.MakeWaveDataFilePath(0);
            string settingFile = Path.ChangeExtension(displaySettingFilePath, ".pts");
            bool stat = false;
            if (File.Exists(settingFile))
            {
                stat = this.displaySetting.Load(settingFile);
            }
            return stat;
        }

        protected bool SaveDisplaySetting()
        {
            // Uses the current RecordFileNo, so it must run before CloseDataFileAsync increments
            // it.
            string fileName = this.MakeDataFilePath(this.RecordFileNo);

            // 記録マークの位置を、分割した全体の場所（経過時間相当のデータ番号）から、分割した場所（ゼロから始まるデータ番号）に変換する
            for (int i = 0; i < this.displaySetting.dataMarks.Count; i++)
            {
                KeyValuePair<int, DataMark> elem = this.displaySetting.dataMarks.ElementAt(i);
                DataMark mark = elem.Value;
                // Example: recordStartNo 5000 and a mark at 5300 store 300; the marks are changed
                // in place, and callers clear them right after saving.
                mark.dataNo = mark.dataNo - this.recordStartNo;
                this.displaySetting.dataMarks[elem.Key] = mark;
            }

            string settingFile = Path.ChangeExtension(fileName, ".pts");
            return this.displaySetting.Save(settingFile);
        }


        //  テストシナリオの記録を、非同期で停止
        protected void StopRecordAsync(Action postAction)
        {
            // Switching back to Monitoring first stops the scan from appending to the file while
            // it is being closed.
            SetStatus(RunStatus.Monitoring);

            // 記録ファイルをクローズする
            if (fileDataProvider != null)
            {
                CloseDataFileAsync(fileDataProvider, postAction);
            }
        }

        /// <summary>
        /// Returns null when no device setting matches, DeviceType does not parse, or the code is
        /// not one of the four recognised values; ConvertDevType uses the same four codes.
        /// </summary>
        protected IOsciDeviceComm MakeOsciComm()
        {
            IOsciDeviceComm comm = null;

            DeviceSetting deviceSetting = this.GetDeviceSetting();
            int devType = -1;
            if (deviceSetting != null && int.TryParse(deviceSetting.DeviceType, out devType))
            {
                // デバイスの通信処理インスタンスを生成
                if (devType == 0x20110102)
                {
                    comm = new SL1000Comm();
                }
                else if (devType == 0x20110104)
                {
                    comm = new DL850Comm();
                }
                else if (devType == 0x20110105)
                {
                    comm = new DL350Comm();
                }
                else if (devType == 0x20110201)
                {
                    comm = new PICO2000Comm();
                }
                else
                {
                    comm = null;
                }
            }
            return comm;
        }

        /// <summary>
        /// Maps the same four type codes as MakeOsciComm to OsciDeviceType, anything else to None.
        /// </summary>
        protected static OsciDeviceType ConvertDevType(int devType)
        {
            OsciDeviceType result = OsciDeviceType.None;
            if (devType == 0x20110102)
            {
                result = OsciDeviceType.SL1000;
            }
            else if (devType == 0x20110104)
            {
                result = OsciDeviceType.DL850;
            }
            else if (devType == 0x20110105)
            {
                result = OsciDeviceType.DL350;
            }
            else if (devType == 0x20110201)
            {
                result = OsciDeviceType.PICO2000;
            }
            else
            {
                result = OsciDeviceType.None;
            }
            return result;
        }

        //  記録ファイルを閉じて、新しい記録ファイルを開く。開いた結果を返す
        protected bool SplitDataFile(DateTime time, bool firstFile = false)
        {
            bool stat = false;

            // First file of a recording: its sample 0 is the acquisition buffer's next sample, and
            // the result depends on whether the file opened.
            if (this.fileDataProvider == null || firstFile)
            {
                this.recordStartNo = this.tmpDataProvider.NextNo;
                this.fileDataProvider = CreateFileDataProvider(this.Device, time);
                stat = NewDataFile();
            }
            else
            {
                // Rollover: marks are saved for the finishing file and cleared, the start offset
                // advances by that file's sample count, and the new file's origin time continues
                // exactly where the old one ends.
                this.SaveDisplaySetting();
                this.displaySetting.ResetMarks();
                this.recordStartNo += this.fileDataProvider.NextNo;
                WVFFileDataProvider closeProvider = this.fileDataProvider;
                // Example: origin time T, interval 0.001 s and NextNo 1,000,000 give T plus 1000
                // s.
                time = closeProvider.OriginTime.AddSeconds(this.fileDataProvider.Interval * this.fileDataProvider.NextNo);
                this.fileDataProvider = CreateFileDataProvider(this.Device, time);

                // Closing increments RecordFileNo synchronously before NewDataFile builds the next
                // path, so the new file gets the next number while the old one closes in the
                // background.
                CloseDataFileAsync(closeProvider, null);

                // The rollover branch reports success even if opening the new file failed;
                // NewDataFile then nulls fileDataProvider, and the next split check finds no ready
                // provider.
                NewDataFile();
                stat = true;
            }

            return stat;
        }

        protected bool NewDataFile()
        {
            bool ret = false;
            try
            {
                // 使用する記録ファイルが存在したら削除する
                string fileName = MakeDataFilePath(RecordFileNo);

                // 波形ファイル用フォルダ名を作成
                string fileDir = System.IO.Path.GetDirectoryName(recordDataFile);
                // Example: record file D:\data\run.wvf with RecordFileNo 3 uses the wave folder
                // D:\data\3.
                string waveDir = string.Format(@"{0}\{1}", fileDir, RecordFileNo);
                CreateFolder(waveDir);

                // An existing file with the same name is removed so the writer starts empty.
                if (System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }
                // 新規ファイルをオープンしてDataProviderを生成
                fileDataProvider.OpenWriter(fileName, waveDir);
                ret = true;
            }
            catch (Exception ex)
            {
                // Any failure drops fileDataProvider, so scans stop writing to a file; the
                // exception is only logged.
                ret = false;
                fileDataProvider = null;
                LogWriter.Instance.WriteToLog(ex);
            }
            return ret;
        }

        //  記録ファイルを別スレッドで閉じる
        protected void CloseDataFileAsync(WVFFileDataProvider provider, Action postAction)
        {
            // Listeners hear OnDataFilePreCreated before RecordFileNo moves to the next file
            // number.
            if (this.OnDataFilePreCreated != null)
            {
                this.OnDataFilePreCreated(this, null);
            }
            this.RecordFileNo++;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = false;

            worker.DoWork += (object s, DoWorkEventArgs args) =>
            {
                // The worker waits one second before closing the writer; postAction and
                // OnDataFilePostCreated run only after CloseWriter returns.
                System.Threading.Thread.Sleep(1000);
                if (provider != null)
                {
                    provider.CloseWriter();
                }
            };
            worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
            {
                if (postAction != null)
                {
                    postAction();
                }
                if (OnDataFilePostCreated != null)
                {
                    OnDataFilePostCreated(this, null);
                }
            };
            worker.RunWorkerAsync();
        }

        private static void CreateFolder(string folder)
        {
            try
            {
                // Errors are logged and swallowed; a missing folder would then surface as a
                // failure in OpenWriter.
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        // データ更新処理
        private void timerUpdateData_Tick(object sender, EventArgs e)
        {
            // Runs on the UI timer every 100 ms; the data work needs noError, a constructed
            // controller provider and a monitoring or recording state, while the counter and
            // status checks below run on every tick.
            if (this.noError && this.controller.IsDataProviderConstructed())
            {
                if (IsStatus(RunStatus.Monitoring) || IsStatus(RunStatus.Recording))
                {
                    // 記録用　データプロバイダが作られていなければ、データプロバイダを作る
                    if (this.memDataProvider == null)
                    {
                        // memDataProvider is built fresh from the device rather than copied, so
                        // its display history starts from whatever CopyWaveProviderData brings in
                        // on later ticks.
                        lock (lockObject) {
                            if (this.tmpDataProvider != null)
                            {
                                this.memDataProvider = CreateMemDataProvider(this.Device);
                                // 保存済みの稼働情報設定が見つからなかったら稼働情報を生成
                                if (LoadDisplaySetting() == false)
                                {
                                    ConstructDisplaySetting();
                                }
                            }
                        }
                        // データプロバイダが用意できたらコールバック
                        if (this.memDataProvider != null)
                        {
                            // Fired outside the lock, and only on the tick that created the
                            // buffer.
                            OnDataProviderReady?.Invoke(this, null);
                        }
                    }
                    // 記録用データプロバイダがあったらデータをコピーして更新コールバック
                    else
                    {
                        int dataNum = 0;
                        lock (lockObject) {
                            if (this.tmpDataProvider != null)
                            {
                                // int.MaxValue removes the per-call cap, so all samples not yet
                                // copied are moved on each tick.
                                dataNum = CopyWaveProviderData(this.tmpDataProvider, this.memDataProvider, int.MaxValue);
                            }
                        }
                        if (dataNum > 0)
                        {
                            OnDataUpdated?.Invoke(this, null);
                        }

                        if (this.timerCount % 50 == 0)
                        {
                            // 50回に一回チェック
                            // 空き容量が足りないときは通知する
                            long diskFreeSize = GetFreeDiskSize();
                            // GetFreeDiskSize reports megabytes, so this fires when less than 1024
                            // MB is free.
                            if (diskFreeSize < 1024)
                            {
                                LackDiskSpaceEvent?.Invoke(this, null);
                            }
                        }
                    }
                }
            }

            // At 100 ms per tick, the modulo-10 check refreshes device status about once a second.
            this.timerCount++;

            if (this.timerCount % 10 == 0)
            {
                UpdateDeviceStatusList();
            }
        }

        private long GetFreeDiskSize()
        {
            // If no drive matches the data folder's root, long.MaxValue stays and the MB result is
            // far above the warning limit.
            long MB = long.MaxValue;
            string targetDrive = System.IO.Path.GetPathRoot(this.serverDataModel.SystemSetting.DataFolder);
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (String.Equals(targetDrive, drive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    MB = drive.TotalFreeSpace;
                    break;
                }
            }
            return MB / 1024 / 1024;  // MB
        }

        // すでにあるデータは放置、新規取得分はコピー
        // 古いデータから順に新規データまでコピーし、maxDataNumデータ数取得したら終了
        private int CopyWaveProviderData(IDataProvider src, IDataProvider dst, int maxDataNum = 50000, bool compressed = true)
        {
            int ret = 0;
            // Copies only samples the destination lacks; example: dst.NextNo 100 and src.NextNo
            // 250 copy samples 100 to 249, 150 in all.
            long dataFrom = dst.NextNo;
            long dataTo = src.NextNo - 1;
            if (dataFrom <= dataTo && this.noError)
            {
                // Example: with maxDataNum 50000 and 80000 pending samples, dataTo is cut to
                // dataFrom + 49999.
                if (dataTo - dataFrom + 1 > maxDataNum)
                {
                    dataTo = dataFrom + maxDataNum - 1;
                }
                // If the source has already discarded samples the destination still needs, the gap
                // cannot be filled: updates stop and DataMissedEvent is raised.
                if (dst.NextNo >= src.OriginNo)
                {
                    for (int i = 0; i < src.TagNum; i++)
                    {
                        FastChannelData ch2a = src.GetChannel(i) as FastChannelData;
                        FastChannelData ch2b = dst.GetChannel(i) as FastChannelData;
                        var dataList = ch2a.GetDataList(dataFrom, dataTo);
                        if (dataList != null)
                        {
                            ch2b.AppendData(dataFrom, dataList);
                            if (compressed)
                            {
                                // ここでは圧縮も行う
                                ch2b.CompressData();
                            }
                            // できるだけ最新が収まるように古いデータを破棄
                            ch2b.LimitDataNum();

                            if (i == 0)
                            {
                                // 何らかのデータを取得できたことを戻り値にセット
                                ret = ((List<short>)dataList).Count;
                            }
                        }
                    }
                }
                else
                {
                    this.noError = false;
                    DataMissedEvent?.Invoke(this, null);
                }
            }
            return ret;
        }

        /// <summary>
        /// Raised when samples are lost either in the scan (timeout while Busy) or in the copy
        /// (source already discarded needed samples).
        /// </summary>
        public EventHandler DataMissedEvent;
        /// <summary>
        /// Guards swapping and appending between tmpDataProvider, memDataProvider and
        /// fileDataProvider across the scan callback and the timer tick.
        /// </summary>
        private object lockObject = new object();
        protected IOsciDeviceComm comm;
        /// <summary>
        /// Written only through SetStatus; StartMonitor, StartRecord, StopRecordAsync and
        /// StopMonitor move it between the three states.
        /// </summary>
        protected RunStatus status = RunStatus.Stopped;
        protected CommStatus osciCommStatus;
        /// <summary>
        /// Acquisition buffer filled by each scan; the timer copies from it into memDataProvider,
        /// and its sample numbers are the reference for recordStartNo.
        /// </summary>
        protected MemDataProvider tmpDataProvider = null;

        public EventHandler LackDiskSpaceEvent;
    }
}
