/*
 * Extends the trend-statistic test runner with oscilloscope waveform capture. A script trigger
 * numbered 0 opens the controller and starts a single acquisition, and any other trigger stops it.
 * While the test runs, OnExecute polls the acquisition state and, once acquiring has ended, reads
 * the last waveform on a background worker. In demo mode it instead reads a fixed sample WVF file.
 * The loaded data becomes the fast data provider: a display setting is built for it, the wave
 * virtual device is bound to it and handed to the script runner, and listeners are notified. On
 * stop, the display setting is saved and the wave file recorded at acquisition start is moved to
 * its final path, then uploaded if access is not local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Osci;
using MelviRix.Data.WVFFile;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Data.Provider;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The TWSetting wrapper holds the setting plus the parameter and metric lists that the
    /// overrides below read and write.
    /// </summary>
    public class WorkPanelTrendWaveStatisticTestRunnerDataModel : WorkPanelTrendStatisticTestRunnerDataModel
    {
        /// <summary>
        /// TrendWaveStatisticTestSetting.
        /// </summary>
        public TrendWaveStatisticTestSetting TWSetting { get; set; }

        /// <summary>
        /// In test panel, the Setting is TrendWaveStatisticTestSetting.Setting.
        /// TrendWaveStatisticTestSetting.Setting is hide by TWSetting.
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                // Until a setting is assigned, it falls back to the node cast to TestSetting,
                // which can be null.
                return this.TWSetting != null ? this.TWSetting.Setting : this.Node as TestSetting;
            }
            protected set
            {
                // Assigning null does nothing; otherwise a new wrapper replaces TWSetting,
                // TestInfo gets the wrapped setting, and listeners learn of both changes.
                if (value != null)
                {
                    this.TWSetting = new TrendWaveStatisticTestSetting(value);
                    this.TestInfo.SetSetting(this.TWSetting.Setting);

                    this.OnPropertyChanged("TestInfo");

                    if (this.SettingChangeEvent != null)
                        this.SettingChangeEvent(this, null);
                }
            }
        }

        /// <summary>
        /// 该测试使用的设备。
        /// </summary>
        public OsciDevice Device { get; protected set; }
        public string OsciHost { get; protected set; }
        public long TriggerDataNo { get; protected set; }
        public TestVirtualDevice WaveVirtualDev { get; private set; }

        /// <summary>
        /// Latch that lets OnExecute start a load only once per run; Setup and StartTest clear it.
        /// </summary>
        protected bool dataLoaded = false;
        /// <summary>
        /// CancelTest and ResetTest replace this with a new instance.
        /// </summary>
        protected WaveformOsciController controller = new WaveformOsciController();
        protected IDataProvider fastDataProvider = null;
        protected DisplaySetting fastDisplaySetting = null;
        /// <summary>
        /// File that the controller writes to, recorded when acquisition starts; StopTest moves it
        /// to the current MakeWaveDataFile path.
        /// </summary>
        protected string oldWaveFilePath = "";
        public EventHandler OnFastDataUpdatedEvent = null;
        public EventHandler OnFastDataProviderReadyEvent = null;

        public WorkPanelTrendWaveStatisticTestRunnerDataModel(IServerDataModel ServerDataModel, Node node, WorkPanelMode mode)
            : base(ServerDataModel, node, mode)
        {
            this.TWSetting = null;
            this.WaveVirtualDev = new TestVirtualDevice(node.ID);

            // Subscribed so the wave device is bound and given to the script whenever a new
            // provider becomes ready.
            this.OnFastDataProviderReadyEvent += new EventHandler(OnFastDataProviderReady);
            // Trigger callbacks from the script's virtual device are routed to OnTrigger to drive
            // the oscilloscope.
            this.VirtualDev.TriggerEvent = new TriggerEventHandler(this.OnTrigger);
        }

        public virtual void Setup(TestSetting setting, OsciDevice dev)
        {
            this.Setting = setting;
            this.Device = dev;
            this.dataLoaded = false;

            // Resolved after Setting is assigned, because the host lookup reads Setting.DeviceIDs.
            this.OsciHost = GetDeviceSettingHost();
        }
        
        /// <summary>
        /// 生成波形文件的全文件路径。
        /// </summary>
        public string MakeWaveDataFile()
        {
            string localPath = "";

            // With local access, the setting's relative path is appended to the data folder;
            // otherwise only the file name is kept under the work folder, so "a\b\w.wvf" becomes
            // work folder plus "w.wvf".
            if (this.ServerDataModel.IsLocalAccess)
                localPath = this.ServerDataModel.SystemSetting.DataFolder + this.Setting.MakeWaveDataFilePath(0);
            else
                localPath = this.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(this.Setting.MakeWaveDataFilePath(0));

            return localPath;
        }

        public IDataProvider GetFastDataProvider()
        {
            return fastDataProvider;
        }

        public DisplaySetting GetFastDisplaySetting()
        {
            return fastDisplaySetting;
        }

        protected override void OnExecute()
        {
            // In real mode the load waits until GetAcqState succeeds and reports that acquisition
            // has stopped; a failed state query just retries on the next call.
            if (TestRunnerStatusHelper.IsTestRunning(this.testStatus) && !dataLoaded)
            {
                if (!this.ServerDataModel.IsDemoMode)
                {
                    bool acq = false;
                    if (this.controller.GetAcqState(out acq) && !acq)
                    {
                        // The latch is set before the worker starts, so the next OnExecute call
                        // cannot start a second load while the first is still reading.
                        dataLoaded = true;
                        LoadOsciDataAsync();
                    }
                }
                else
                {
                    // Demo mode loads at once without any acquisition and records the path that
                    // StopTest later uses as the move source.
                    oldWaveFilePath = MakeWaveDataFile();
                    dataLoaded = true;
                    LoadOsciDemoDataAsync();
                }
            }

            base.OnExecute();
        }

        public override ErrorCode StartTest()
        {
            // Clearing the sub-device keeps a new run's script from seeing the previous waveform
            // until fresh data is ready.
            dataLoaded = false;
            scriptRunner.SubVirtualDev = null;
            return base.StartTest();
        }

        public override ErrorCode StopTest()
        {
            // The order matters: acquisition is stopped and closed first, then the display setting
            // is saved, then the wave files are moved.
            StopOsciAcq();

            // The display setting exists only after a waveform has been loaded.
            if (fastDataProvider != null && fastDisplaySetting != null)
                SaveFastDisplaySetting();

            // Failures here are logged inside NormalizeWaveDataFile and do not change the stop
            // result.
            NormalizeWaveDataFile(oldWaveFilePath, MakeWaveDataFile());

            return base.StopTest();
        }

        public override ErrorCode CancelTest()
        {
            // The status info is cleared and persisted before the base cancel runs.
            this.TWSetting.ResetStatusInfo();
            this.TWSetting.StoreExtData();

            StopOsciAcq();

            // A fresh controller replaces the one just stopped, so the next run starts from a new
            // instance.
            controller = new WaveformOsciController();

            return base.CancelTest();
        }

        public override string MakeDataFileRelativePath()
        {
            string path = "";
            // Returns an empty path before any setting has been assigned.
            if (this.TWSetting != null)
                path = this.TWSetting.Setting.MakeTrendDataFilePath();

            return path;
        }

        public override bool StoreTestSetting()
        {
            this.TWSetting.StoreExtData();

            return true;
        }

        public override ErrorCode ResetTest()
        {
            this.TWSetting.ResetStatusInfo();
            this.TWSetting.StoreExtData();

            this.controller = new WaveformOsciController();

            return base.ResetTest();
        }

        protected override void SetupScript()
        {
            Dictionary<string, double> dParam = new Dictionary<string, double>();
            // Only values that parse as doubles are passed on, and for a repeated name the first
            // parseable value wins: ("Gain","x") then ("Gain","2.5") gives Gain=2.5.
            foreach (TestParamItem item in this.TWSetting.paramSource)
            {
                double d;
                if (!dParam.ContainsKey(item.ParamName) && double.TryParse(item.ParamValue, out d))
                    dParam.Add(item.ParamName, d);
            }

            this.scriptRunner.Setup(this.TestScript, this.VirtualDev, dParam, null);
        }

        protected override void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            metrics = new List<double>();
            levels = new List<string>();

            // Produces one metric and one level per dataSource item, in list order.
            for (int i = 0; i < this.TWSetting.dataSource.Count; i++)
            {
                metrics.Add(DataConvertor.StringToDouble(this.TWSetting.dataSource[i].MeasureValue));
                levels.Add(this.TWSetting.dataSource[i].TestLevel);
            }
        }

        protected override void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            // Writes back by index into dataSource, formatting each value through DataConvertor
            // with that item's DeciPos.
            for (int i = 0; i < metrics.Count; i++)
            {
                TestMetricItem item = this.TWSetting.dataSource[i];
                item.MeasureValue = DataConvertor.DoubleToString(metrics[i], (int)item.DeciPos);
                item.TestLevel = levels[i];
            }
        }

        protected override void UpdateVirutalDeviceCursor()
        {
            base.UpdateVirutalDeviceCursor();

            if (fastDisplaySetting != null)
            {
                // The cursors are absolute data numbers; subtracting the provider's OriginNo gives
                // indices, and the smaller one becomes A. For example, cursors 1200 and 1050 with
                // OriginNo 1000 give A=50 and B=200.
                long cursorA = fastDisplaySetting.groups[0].cursorA;
                long cursorB = fastDisplaySetting.groups[0].cursorB;
                if (provider != null)
                {
                    if (cursorA <= cursorB)
                    {
                        WaveVirtualDev.CursorAIndex = (int)(cursorA - fastDataProvider.OriginNo);
                        WaveVirtualDev.CursorBIndex = (int)(cursorB - fastDataProvider.OriginNo);
                    }
                    else
                    {
                        WaveVirtualDev.CursorAIndex = (int)(cursorB - fastDataProvider.OriginNo);
                        WaveVirtualDev.CursorBIndex = (int)(cursorA - fastDataProvider.OriginNo);
                    }
                }
            }
        }

        private void OnFastDataProviderReady(object sender, EventArgs e)
        {
            // Binds the wave device to the new provider first, then exposes it to the script
            // runner.
            WaveVirtualDev.Setup(fastDataProvider);
            scriptRunner.SubVirtualDev = WaveVirtualDev;
        }
        
        private bool OnTrigger(object sender, int triggerNo)
        {
            bool result = true;

            // Only a start can fail; a stop always reports true.
            if (triggerNo == 0)
                result = StartOsciAcq() == ErrorCode.SUCCESS;
            else
                StopOsciAcq();

            return result;
        }

        private string GetDeviceSettingHost()
        {
            string host="";

            // Returns an empty host when no configured device matches.
            DeviceSetting device = GetDeviceSetting();
            if (device != null)
            {
                string type;
                int port;
                // Only the host part of the address is kept; the type and port are discarded.
                DeviceHelper.ParseAddress(device.Address, out type, out host, out port);
            }

            return host;
        }

        private DeviceSetting GetDeviceSetting()
        {
            // Picks the first oscilloscope whose node ID equals the setting's first device ID, or
            // returns null if none matches.
            return this.ServerDataModel.OsciloscopeDeviceList.Where(d => ((Node)d).ID == GetDeviceID()).FirstOrDefault();
        }

        private long GetDeviceID()
        {
            long deviceID = -1;

            // DeviceIDs is comma-separated and only its first entry is used, so "12,7" gives 12. A
            // non-numeric first entry gives 0, because TryParse writes 0 to its out argument on
            // failure.
            string firstID = this.Setting.DeviceIDs.Split(',').FirstOrDefault();
            if (firstID != null)
                long.TryParse(firstID, out deviceID);

            return deviceID;
        }

        public ErrorCode StartOsciAcq()
        {
            // Recorded in demo mode too, so StopTest always has a move source after a start.
            oldWaveFilePath = MakeWaveDataFile();
            ErrorCode error = ErrorCode.SUCCESS;
            if (!this.ServerDataModel.IsDemoMode)
            {
                List<string> tagNameList = MakeTagNameList();
                // The device type is fixed to Tek and the channel labels name the stored traces.
                // Both an open failure and a start failure return the same error code, and demo
                // mode returns SUCCESS without touching the controller.
                if (controller.Open(OsciHost, OsciDeviceType.Tek, oldWaveFilePath, tagNameList))
                {
                    if (!controller.StartSingleAcq())
                        error = ErrorCode.ERROR_DATA_PROVIDER_START_ACQUIRING;
                }
                else
                    error = ErrorCode.ERROR_DATA_PROVIDER_START_ACQUIRING;
            }

            return error;
        }

        private void StopOsciAcq()
        {
            if (!this.ServerDataModel.IsDemoMode)
            {
                bool acq = false;
                // Stops only if the state query succeeds and reports that it is acquiring; Close
                // runs in every non-demo call.
                if (controller.GetAcqState(out acq))
                    if (acq)
                        controller.StopAcq();

                controller.Close();
            }
        }

        private List<string> MakeTagNameList()
        {
            List<string> tagNameList = new List<string>();

            // One tag per configured channel, in channel order.
            foreach (OsciChannel ch in this.TWSetting.Device.Channels)
            {
                tagNameList.Add(ch.ChLabel);
            }

            return tagNameList;
        }

        private void LoadOsciDataAsync()
        {
            BackgroundWorker bw = new BackgroundWorker();

            // The busy indicator is shown only if the main window implements IBusyIndicator.
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
                busyIndicator.ShowBusyIndicator();

            // These locals are captured by both lambdas: DoWork fills them and the completion
            // handler reads them after DoWork has finished.
            MemDataProvider wvfDataProvider = null;
            long triggerDataNo = -1;
            bool waveExist = false;

            bw.DoWork += ((object s, DoWorkEventArgs args) =>
            {
                args.Result = controller.GetLastWaveform(out waveExist, out wvfDataProvider, out triggerDataNo);
            });

            bw.RunWorkerCompleted += ((object s, RunWorkerCompletedEventArgs args) =>
            {
                if (busyIndicator != null)
                    busyIndicator.HideBusyIndicator();

                // Anything other than a boolean true, including an exception in DoWork, which
                // is reported through Error, is treated as a read failure.
                if (args.Error == null && args.Result != null && args.Result is bool && (bool)args.Result == true)
                {
                    // TriggerDataNo and the provider change only when the read succeeds.
                    this.TriggerDataNo = triggerDataNo;

                    SetupFastDataProvider(wvfDataProvider);
                }
                else
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERROR_DATA_PROVIDER_READ);

            });

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Just for demo.
        /// </summary>
        private void LoadOsciDemoDataAsync()
        {
            BackgroundWorker bw = new BackgroundWorker();

            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
                busyIndicator.ShowBusyIndicator();

            WVFFileDataProvider wvfDataProvider = new WVFFileDataProvider();
            long triggerDataNo = -1;

            bw.DoWork += ((object s, DoWorkEventArgs args) =>
            {
                // The Result comes from reading the sample file; the copy that follows only shows
                // a message if it fails and does not change the Result.
                string src = "c:\\sampledata.wvf";

                bool result = wvfDataProvider.ReadInfo(src);
                if (result)
                    result = wvfDataProvider.ReadData(0, -1);

                args.Result = result;

                try
                {
                    string dst = MakeWaveDataFile();

                    string srcHdr = Path.ChangeExtension(src, "hdr");
                    string dstHdr = Path.ChangeExtension(dst, "hdr");
                    
                    // Existing targets are deleted first because File.Copy without overwrite
                    // throws when the target exists.
                    if (File.Exists(dst))
                        File.Delete(dst);
                    if (File.Exists(dstHdr))
                        File.Delete(dstHdr);

                    File.Copy(src, dst);
                    File.Copy(srcHdr, dstHdr);

                    Thread.Sleep(5000); //sleep 5000ms;
                }
                catch
                {
                    // DoWork runs on a worker thread, so the dialog is marshalled through the
                    // application dispatcher.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        MessageDialog.ShowError(Application.Current.MainWindow, "没找到演示数据文件，请把演示的WVF文件(sampledata.wvf, sampledata.hdr)放到C：根目录下面。")));
                }
            });

            bw.RunWorkerCompleted += ((object s, RunWorkerCompletedEventArgs args) =>
            {
                if (busyIndicator != null)
                    busyIndicator.HideBusyIndicator();

                if (args.Result != null && args.Result is bool && (bool)args.Result == true)
                {
                    this.TriggerDataNo = triggerDataNo;

                    SetupFastDataProvider(wvfDataProvider);
                }
                else
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERROR_DATA_PROVIDER_READ);
                
            });

            bw.RunWorkerAsync();
        }

        protected void SetupFastDataProvider(IDataProvider provider)
        {
            // The provider is stored before the display setting is built, because
            // ConstructFastDisplaySetting reads its tags.
            this.fastDataProvider = provider;

            ConstructFastDisplaySetting();

            // Ready is raised before Updated, so the wave device is already bound when update
            // listeners run.
            if (OnFastDataProviderReadyEvent != null)
                OnFastDataProviderReadyEvent(this, null);

            if (OnFastDataUpdatedEvent != null)
                OnFastDataUpdatedEvent(this, null);

            // If there are fewer tags than configured channels, only an error is shown; the data
            // stays in use.
            if (this.fastDataProvider.TagNum < this.TWSetting.Device.Channels.Count)
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERROR_CONFIG_SETTING);
        }

        protected void ConstructFastDisplaySetting()
        {
            int chNo = 0;

            fastDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

            fastDisplaySetting.labelMode = LabelMode.EU;
            fastDisplaySetting.timeMode = 1;
            fastDisplaySetting.showAlarm = false;

            if (this.fastDataProvider != null)
            {
                var tags = this.fastDataProvider.Tags;

                // Only group 0 is configured, with one wave per provider tag; cursors start unset
                // at -1.
                GroupSetting gs1 = fastDisplaySetting.groups[0];
                gs1.use = true;
                gs1.groupName = "Group01";
                gs1.zoneMode = 1;
                gs1.dataPerLine = 1;
                gs1.cursorA = -1;
                gs1.cursorB = -1;
                gs1.viewStartDataNo = 0;

                int waveNo = 0;
                for (int idx = 0; idx < tags.Count; idx++)
                {
                    TagInfo tag = tags[idx];

                    WaveSetting wi = gs1.waves[waveNo++];

                    wi.logicalChNo = chNo++;
                    wi.use = true;
                    // The scale comes from the channel's min and max, drawn across the full 0 to
                    // 100 zone.
                    wi.scaleMin = tag.channelInfo.min;

                    wi.scaleMax = tag.channelInfo.max;
                    wi.zoneMin = 0;
                    wi.zoneMax = 100;
                    wi.format = DigitFormat.TYPE0;

                    wi.meterType = MeterType.EU;
                    wi.color = GroupSetting.GetColor(idx);

                    wi.yAxis.no = (short)idx;
                    wi.yAxis.type = AxisType.ZoneLeft;
                    wi.yAxis.titleMode = TitleMode.USER_CUSTOM;
                    wi.yAxis.title = "";

                    wi.yAxis.tripUse[0] = true;
                    wi.yAxis.tripValue[0] = tag.channelInfo.max;
                    wi.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    wi.yAxis.tripUse[1] = true;
                    wi.yAxis.tripValue[1] = tag.channelInfo.min;
                    wi.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    wi.yAxis.tripUse[2] = false;
                    wi.yAxis.tripValue[2] = tag.channelInfo.max;
                    wi.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    wi.yAxis.tripUse[3] = false;
                    wi.yAxis.tripValue[3] = tag.channelInfo.min;
                    wi.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                    wi.yAxis.frontChNo = -1;
                    wi.yAxis.gridUse = false;
                    wi.yAxis.gridValue = 1;
                }

                // The remaining wave slots are marked unused with logical channel -1.
                for (int idx = tags.Count; idx < DataHelper.NUM_WavePerGroup; idx++)
                {
                    WaveSetting wi = gs1.waves[waveNo++];

                    wi.logicalChNo = -1;
                    wi.use = false;
                }
            }
        }

        protected bool SaveFastDisplaySetting()
        {
            // Saved next to the wave file with a .pts extension, so "run.wvf" gives "run.pts".
            string p = Path.ChangeExtension(this.MakeWaveDataFile(), ".pts");
            return fastDisplaySetting.Save(p);
        }

        protected void NormalizeWaveDataFile(string src, string dst)
        {
            try
            {
                //略过判断文件是否存在，如果不存在让他出异常。
                File.Move(src, dst);

                // The .hdr companion moves with the data file, so "x.wvf" carries "x.hdr" along.
                // Any failure is logged, and the steps after it are skipped.
                string srcHdr = Path.ChangeExtension(src, "hdr");
                string dstHdr = Path.ChangeExtension(dst, "hdr");
                File.Move(srcHdr, dstHdr);

                // A server copy is made only when access is not local.
                if (!this.ServerDataModel.IsLocalAccess)
                    UploadWaveData(dst);

            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }
        }

        protected bool UploadWaveData(string localFilePath)
        {
            // The upload target is the setting's relative path, not the local path;
            // NormalizeWaveDataFile ignores the returned result.
            string serverPath = this.Setting.MakeWaveDataFilePath(0);
            return UploadFileHandler(this, serverPath, localFilePath);

        }
    }
}
