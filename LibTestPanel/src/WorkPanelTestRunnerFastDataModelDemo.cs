/*
 * Simulates a fast test runner without a real device. StartMonitor rebuilds an in-memory provider
 * with tagNum channels and starts the update timer. Each active tick generates 1000 synthetic
 * samples per channel and appends them to that provider. While recording, the same samples also go
 * to the file provider, renumbered from recordStartNo, and the file is split once its next sample
 * number reaches splitDataNum. StopMonitor stops the timer, ends any recording, sets Stopped and
 * saves display settings. Device status is always a single Normal entry.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Osci;
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows;
using System.Windows.Threading;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 測試結果定義器與模型操作模組。用於查看測試定義與測試結果，僅能基本操作。
    /// </summary>
    public class WorkPanelTestRunnerFastDataModelDemo : WorkPanelTestRunnerFastDataModel
    {
        /// <summary>
        /// Base sample number added to dataNum when numbering generated blocks; the shown code
        /// never changes it from 0.
        /// </summary>
        private long originNo = 0;
        /// <summary>
        /// Count of points generated so far per channel; grows by 1000 each active tick and is
        /// reset whenever the monitor provider is rebuilt.
        /// </summary>
        private long dataNum = 0;
        /// <summary>
        /// Number of simulated channels built by CreateMemDataProvider and filled on each tick.
        /// </summary>
        private int tagNum = 10;
        /// <summary>
        /// Time origin for generated samples; tick timestamps are this value plus interval times
        /// dataNum.
        /// </summary>
        private DateTime originTime = DateTime.MinValue;
        /// <summary>
        /// Seconds per sample: 1000 samples per tick at 0.000001 s advance the simulated timeline
        /// by 1 ms per tick.
        /// </summary>
        private double interval = 0.000001;
        /// <summary>
        /// Applied as the min, max, original and range limits of every channel, and passed to the
        /// generator as the wave limits.
        /// </summary>
        private double scaleMin = -30000;
        private double scaleMax = +30000;
        private WVFDataProviderGenerator generator = new WVFDataProviderGenerator();

        public WorkPanelTestRunnerFastDataModelDemo(IServerDataModel serverDataModel)
            : base(serverDataModel)
        {

        }

        /// <summary>
        /// 初始化工作面板模型。在此進行使用物件的初始化設定。
        /// </summary>
        /// <param name="setting">測試設定。</param>
        /// <param name="dev">儀表設定。</param>
        /// <param name="splitDataNum">資料分割大小。儀表資料達一定數量後，產生一個新的獨立資料檔，以此設定單一檔案大小。</param>
        public override void Setup(TestSetting setting, OsciDevice dev, int splitDataNum = int.MaxValue)
        {
            // Each call adds one more Tick subscription, so the tick logic runs once per Setup
            // call made on this instance.
            this.Setting = setting;
            this.Device = dev;
            this.OsciHost = GetDeviceSettingHost();
            this.splitDataNum = splitDataNum;

            updateDataTimer.Tick += timerUpdateData_Tick;
        }

        /// <summary>
        /// 取得儀表設定。未反應於模型上。
        /// </summary>
        /// <param name="dev">儀表設定。</param>
        /// <returns>true:成功，false:失敗。</returns>
        public override bool RecvDeviceSetting(out OsciDevice dev, bool setup = false)
        {
            // Returns the device given to Setup without querying anything; the setup flag has no
            // effect.
            dev = this.Device;
            return true;
        }

        /// <summary>
        /// 開始監看儀表，啟用背景數據更新計時器。
        /// </summary>
        /// <returns>true:成功，false:失敗。</returns>
        public override bool StartMonitor()
        {
            // The status becomes Monitoring before the provider exists; the timer is started only
            // at the end, so no tick can read memDataProvider before it is assigned.
            SetStatus(RunStatus.Monitoring);
            // The monitor provider is rebuilt on every start, so data shown before a stop is not
            // carried over, and dataNum restarts with it.
            memDataProvider = CreateMemDataProvider();
            dataNum = 0;

            if (memDataProvider != null)
            {
                // Saved display settings are tried first, and defaults are built only when loading
                // fails.
                if (!LoadDisplaySetting())
                {
                    ConstructDisplaySetting();
                }

                if (OnDataProviderReady != null)
                {
                    OnDataProviderReady(this, null);
                }
            }

            // The timer starts and true is returned even when no provider was created.
            updateDataTimer.Start();

            return true;
        }

        /// <summary>
        /// 停止監看儀表，停止背景數據更新計時器。
        /// 若正在記錄時，則自動停止記錄。
        /// </summary>
        public override void StopMonitor()
        {
            updateDataTimer.Stop();
            // Resets the tick counter so the every-tenth-tick status update restarts from zero.
            timerCount = 0;

            // Recording is ended before the status becomes Stopped, so StopRecord still sees the
            // Recording state.
            if (IsStatus(RunStatus.Recording))
            {
                StopRecord(null);
            }

            SetStatus(RunStatus.Stopped);

            // 狀態更新。
            UpdateDeviceStatusList();

            SaveDisplaySetting();
        }

        /// <summary>
        /// 開始記錄儀表資料到檔案中。
        /// </summary>
        /// <param name="fullFilePath">資料檔案名稱。</param>
        /// <returns>true:成功，false:失敗。</returns>
        public override bool StartRecord(string fullFilePath)
        {
            bool result = true;

            // Recording from the Stopped state starts monitoring first, which rebuilds the memory
            // provider and resets dataNum.
            if (IsStatus(RunStatus.Stopped))
            {
                result = StartMonitor();
            }

            if (result)
            {
                this.recordDataFile = fullFilePath;

                // The status becomes Recording only if this first split succeeds; otherwise it
                // stays Monitoring and false is returned.
                result = SplitDataFile(DateTime.Now, true);

                // 開始記錄。
                if (result)
                {
                    SetStatus(RunStatus.Recording);
                }
            }

            return result;
        }

        /// <summary>
        /// 取得各個設備的狀態。
        /// </summary>
        /// <returns>各個設備的狀態。</returns>
        public override List<DeviceCommStatus> GetDeviceStatus()
        {
            DeviceCommStatus[] arry = { DeviceCommStatus.Normal };

            return new List<DeviceCommStatus>(arry);
        }

        /// <summary>
        /// 建立監看用資料提供者。
        /// </summary>
        private WVFFileDataProvider CreateMemDataProvider()
        {
            List<TagInfo> taglist = new List<TagInfo>();
            List<double> dispRatios = new List<double>();
            List<double> dispPositions = new List<double>();

            // Every channel gets display ratio 1.0 and position 0.0; the provider starts at
            // DateTime.Now and uses interval as its sample spacing.
            for (int i = 0; i < tagNum; i++)
            {
                TagInfo tag = CreateTag(i);
                taglist.Add(tag);
                dispRatios.Add(+1.0);
                dispPositions.Add(0.0);
            }

            return new WVFFileDataProvider(taglist, 0, DateTime.Now, interval, 6000000, dispRatios, dispPositions);
        }

        /// <summary>
        /// 建立標籤資訊。
        /// </summary>
        /// <param name="index">通道編號。</param>
        /// <returns>標籤資訊。</returns>
        private TagInfo CreateTag(int index)
        {
            TagInfo tag = new TagInfo();

            tag.index = (short)index;
            tag.devIndex = 0;
            tag.devChNo = index;
            tag.dataType = WVFDataType.SINGLE;
            tag.decimalPoint = 4;
            // Two-digit numbering that starts from 1: index 0 gives "tag01" and index 9 gives
            // "tag10".
            tag.tagNo = string.Format("tag{0:00}", index + 1);
            tag.tagComment = string.Format("tagcomment{0:00}", index + 1);
            tag.channelInfo = new ChannelInfo();

            ChannelInfo ch = tag.channelInfo;
            ch.no = index;
            ch.type = (short)ChType.AI;
            ch.decimalPoint = 4;
            ch.min = scaleMin;
            ch.max= scaleMax;
            ch.origMin = scaleMin;
            ch.origMax = scaleMax;
            ch.rangeMin = scaleMin;
            ch.rangeMax = scaleMax;
            ch.tagNo = string.Format("tag{0:00}", index + 1);
            ch.tagComment = string.Format("tagcomment{0:00}", index + 1);
            ch.unit = "V";
            // Four alarm slots per channel, each set to NONE with value 0.0.
            ch.alarmTypes = new short[4];
            ch.alarmValues = new double[4];

            for(int i = 0; i < 4; i++)
            {
                tag.channelInfo.alarmTypes[i] = (short)AlarmType.NONE;
                tag.channelInfo.alarmValues[i] = 0.0;
            }

            return tag;
        }

        /// <summary>
        /// 發送設備狀態更新事件。
        /// </summary>
        private void UpdateDeviceStatusList()
        {
            if (OnDeviceStatusChanged != null)
            {
                OnDeviceStatusChanged(this, null);
            }
        }

        /// <summary>
        /// 數據更新計時器的動作定義。
        /// 更新數據提供者(建立新的數據)、記錄數據(若正在記錄則呼叫記錄方法)
        /// </summary>
        /// <param name="sender">觸發元件。</param>
        /// <param name="e">引數。</param>
        private void timerUpdateData_Tick(object sender, EventArgs e)
        {
            // 資料更新時，進行計算，檢查觸發。
            if (IsStatus(RunStatus.Monitoring) || IsStatus(RunStatus.Recording))
            {
                int addDataNum = 1000;
                // With dataNum at 3000 after three ticks, the block starts at originTime + 0.003 s
                // and its samples are numbered from originNo + 3000.
                TimeSpan ts = TimeSpan.FromSeconds(interval * dataNum);
                DateTime tick = originTime + ts;

                // Relies on StartMonitor having created memDataProvider before any tick runs while
                // monitoring or recording.
                for (int i = 0; i < memDataProvider.TagNum; i++)
                {
                    long newNo = originNo + dataNum;
                    byte[] data = generator.GenerateData(WVFDataProviderGenerator.WaveType.Combined, i, newNo, tick, addDataNum, scaleMin, scaleMax, interval);

                    memDataProvider.AppendData(i, newNo, data);
                    
                    if (IsStatus(RunStatus.Recording) && fileDataProvider != null)
                    {
                        // File sample numbers are relative to recordStartNo: with recordStartNo at
                        // 5000, sample 7000 is written as 2000.
                        fileDataProvider.AppendData(i, newNo-recordStartNo, data);
                    }
                }

                dataNum += addDataNum;

                if (OnDataUpdated != null)
                {
                    OnDataUpdated(this, null);
                }

                // The split check runs after every active tick, so a file can exceed splitDataNum
                // by up to one tick's block.
                if (fileDataProvider != null && fileDataProvider.NextNo >= splitDataNum)
                {
                    SplitDataFile(DateTime.Now);
                }
            }

            // Counts every tick, including ticks while stopped, so the status event fires on every
            // tenth tick.
            timerCount++;

            // 狀態與時間更新。
            if (timerCount % 10 == 0)
            {
                UpdateDeviceStatusList();
            }
        }
    }
}
