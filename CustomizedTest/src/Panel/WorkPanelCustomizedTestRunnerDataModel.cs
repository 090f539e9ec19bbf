/*
 * Drives a customized test run that pairs the base class's slow trend data with waveforms read
 * from an oscilloscope and with a test script. StartTest opens the oscilloscope and starts a
 * single acquisition. OnExecute then polls until the acquisition has ended and loads the waveform
 * on a background worker into fastDataProvider, for which a separate fast display setting is
 * built. Each slow-data update feeds the script through VirtualDev; the script can ask for
 * metrics, which go back into TSSetting.dataSource, and can request an automatic stop. StopTest
 * renames the waveform file to its final path, uploads it for remote access and saves the fast
 * display setting, while CSV export and statistics work from the fast data on background workers.
 */
using File = System.IO.File;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using Math = System.Math;
using Convert = System.Convert;
using DataUtility = MelviRix.Data.Core.DataUtility;
using CSVFile = MelviRix.Data.CSVFile;
using Newtonsoft.Json.Linq;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using Script = MelviRix.Test.Script;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using System.Threading;

namespace MelviRix.Test.Panel
{
    using Data = MelviRix.Data.Core;

    /// <summary>
    /// Setup must run before the test starts, because most members read Setting and Device, which
    /// Setup assigns; all the background workers report back through the main window when it
    /// implements IBusyIndicator.
    /// </summary>
    public class WorkPanelCustomizedTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Runs the test script; its errors are forwarded through RunScriptErrorEvent, and it
        /// receives WaveVirtualDev as its sub device once the fast data is ready.
        /// </summary>
        protected Script.TestScriptRunner scriptRunner;
        /// <summary>
        /// Doubles as the switch for script execution: StartScript, StopScript, the per-update
        /// script pass and the fast-data setup all do nothing unless something has subscribed here.
        /// </summary>
        public EventHandler OnTestAutoStopEvent;
        public EventHandler OnScriptMessagEvent;
        public RunScriptMessageEventHandler RunScriptErrorEvent;

        /// <summary>
        /// Set once a waveform load has been started, so that OnExecute and
        /// ConstructHistoryDataProvider start at most one load; StartTest and Setup clear it.
        /// </summary>
        protected bool dataLoaded;
        /// <summary>
        /// Holds the oscilloscope waveform data, which SetupFastDataProvider assigns after a
        /// background load; it stays null until then, so callers of the getters must expect null.
        /// </summary>
        protected Data.IDataProvider fastDataProvider;
        protected Data.DisplaySetting fastDisplaySetting;
        public EventHandler OnFastDataUpdatedEvent;
        public EventHandler OnFastDataProviderReadyEvent;

        /// <summary>
        /// Latched when the script asks for a stop, so that later data updates no longer run the
        /// script; StartTest clears it.
        /// </summary>
        protected bool isTestAutoStopped;

        public TrendWaveStatisticTestSetting TSSetting { get; set; }
        /// <summary>
        /// Reads from TSSetting when it has been set and otherwise falls back to the node cast to
        /// TestSetting, which yields null when the node is not a TestSetting.
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                return TSSetting != null ? TSSetting.Setting:Node as TestSetting;
            }
            protected set
            {
                // Null is ignored; a non-null value is wrapped in a new
                // TrendWaveStatisticTestSetting, pushed into TestInfo, and then both the
                // property-changed notification and SettingChangeEvent are raised.
                if (value != null)
                {
                    TSSetting = new TrendWaveStatisticTestSetting(value);
                    TestInfo.SetSetting(TSSetting.Setting);
                    OnPropertyChanged("TestInfo");
                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }
        public MelviRix.Test.Script.ITestScript TestScript { get; set; }
        /// <summary>
        /// Both virtual devices are keyed by the node ID; VirtualDev wraps the slow trend provider
        /// and WaveVirtualDev wraps the fast waveform provider.
        /// </summary>
        public TestVirtualDevice VirtualDev { get; private set; }
        public TestVirtualDevice WaveVirtualDev { get; private set; }
        public EventHandler SettingChangeEvent;

        public Script.Message ScriptMessage { get { return scriptMessage; } }
        /// <summary>
        /// Passed by reference into every script pass, so the script's dialog state lasts across
        /// updates; StartTest replaces it with a fresh message.
        /// </summary>
        protected Script.Message scriptMessage = new Script.Message("", false, MessageType.GENERAL, false, false, 0, false, false, false, false);
        protected WaveformOsciController controller = new WaveformOsciController();
        /// <summary>
        /// Path the acquisition writes the waveform to, captured when acquisition starts; StopTest
        /// moves this file to the path MakeWaveDataFile returns at that time.
        /// </summary>
        protected string oldWaveFilePath = "";
        public bool ShowResultPicture { get; private set; }

        public OsciDevice Device { get; protected set; }
        public string OsciHost { get; protected set; }
        public long TriggerDataNo { get; protected set; }

        /// <summary>
        /// Hooks the base class's data events and the fast-data-ready event to the script handlers;
        /// node must be a Node, since its ID is read through an as-cast with no null check.
        /// </summary>
        public WorkPanelCustomizedTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
            TSSetting = null;
            SettingChangeEvent = null;
            TestScript = null;
            VirtualDev = new TestVirtualDevice((node as Node).ID);

            OnDataProviderReady += OnDataProviderReadyEvent;
            OnDataUpdated += OnDataUpdatedEvent;

            scriptRunner = new Script.TestScriptRunner();
            // Forwards script errors only while someone is subscribed, so an error raised with no
            // subscriber is dropped.
            scriptRunner.RunScriptErrorEvent += (sender, args) =>
            {
                if(RunScriptErrorEvent != null)
                {
                    RunScriptErrorEvent(sender, args);
                }
            };
            
            WaveVirtualDev = new TestVirtualDevice((node as Node).ID);
            // Subscribing our own handler here means every SetupFastDataProvider call runs
            // OnFastDataProviderReady before any outside subscribers added later.
            OnFastDataProviderReadyEvent += OnFastDataProviderReady;
        }

        /// <summary>
        /// Assigning Setting goes through the property setter, so TestInfo and SettingChangeEvent
        /// are updated before the device and host are stored.
        /// </summary>
        public virtual void Setup(TestSetting setting, OsciDevice dev)
        {
            Setting = setting;

            Device = dev;

            dataLoaded = false;

            // Needs the setting just assigned, because the device ID comes from Setting.DeviceIDs;
            // the result is an empty string when no oscilloscope in the server list matches.
            OsciHost = GetDeviceSettingHost();
        }

        /// <summary>
        /// Picks the .wvf path in one of three ways: under the data folder plus the setting's
        /// relative path for local access, the bare file name in the work folder for remote access,
        /// or, for offline data, the offline file's name with a .wvf extension placed directly in
        /// the data folder.
        /// </summary>
        public string MakeWaveDataFile()
        {
            string wvfPath = "";
            if (!IsOfflineData())
            {
                if (ServerDataModel.IsLocalAccess)
                {
                    wvfPath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeWaveDataFilePath();
                }
                else
                {
                    wvfPath = ServerDataModel.GetWorkDataFolder() + Path.GetFileName(Setting.MakeWaveDataFilePath());
                }
            }
            else
            {
                // For offline data only the file name is kept, so a source file at any path maps
                // into the root of the data folder.
                wvfPath = ServerDataModel.SystemSetting.DataFolder + "\\" + Path.GetFileName(Path.ChangeExtension(ServerDataModel.OfflineTestDataPath, "wvf"));
            }
            return wvfPath;
        }

        public Data.IDataProvider GetFastDataProvider()
        {
            return fastDataProvider;
        }

        public Data.DisplaySetting GetFastDisplaySetting()
        {
            return fastDisplaySetting;
        }

        /// <summary>
        /// Syncs the cursor indices into the virtual devices first, so the script sees the current
        /// cursor range; the metrics are rebuilt from dataSource and written back only when the
        /// runner reports success.
        /// </summary>
        public virtual void CalcMetrics(List<int> metricIndexes)
        {
            UpdateVirutalDeviceCursor();

            List<double> metrics;
            List<string> levels;
            MakeMetrics(out metrics, out levels);
            if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                UpdateMetrics(metrics, levels);
            }
        }

        /// <summary>
        /// Loads a template display setting only when no saved .pts exists next to the trend data
        /// file, so a setting saved for an earlier run always takes precedence; the return value is
        /// false whenever nothing was loaded.
        /// </summary>
        public bool LoadDisplaySetting(string settingFilePath)
        {
            bool result = false;
            string speFilePath = "";
            if (!IsOfflineData())
            {
                if (ServerDataModel.IsLocalAccess)
                {
                    speFilePath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeTrendDataFilePath();
                }
                else
                {
                    speFilePath = ServerDataModel.GetWorkDataFolder() + Path.GetFileName(Setting.MakeTrendDataFilePath());
                }
            }
            else
            {
                string relativeFilePath = MakeDataFileRelativePath();
                speFilePath = ServerDataModel.SystemSetting.DataFolder + "\\" + Path.GetFileName(relativeFilePath);
            }
            // The saved trend display setting shares the trend file's base name with a .pts
            // extension, for example data.ptf gives data.pts.
            string ptsFilePath = Path.ChangeExtension(speFilePath, ".pts");

            result = false;
            if (!File.Exists(ptsFilePath) && File.Exists(settingFilePath))
            {
                result = displaySetting.Load(settingFilePath);
                CopyAppSettingToDisplaySetting(displaySetting);
                // Cursors at -1 mean unset; the view is reset to the first data and one data per
                // line, so template positions from another file are not carried over.
                for(int i =0;i < displaySetting.groups.Length; ++i)
                {
                    displaySetting.groups[i].cursorA = -1;
                    displaySetting.groups[i].cursorB = -1;
                    displaySetting.groups[i].viewStartDataNo = 0;
                    displaySetting.groups[i].dataPerLine = 1;
                }
            }
            return result;
        }

        public bool IsManualMode()
        {
            return Setting.ClassName == "CustomizedManualTestSetting";
        }

        /// <summary>
        /// Slow trend data is taken to exist for every mode except manual.
        /// </summary>
        public bool IsSlowDeviceExist()
        {
            return !IsManualMode();
        }

        public bool IsFastDeviceExist()
        {
            // Device is read whenever no fast provider has been loaded yet, so Setup must have
            // supplied a device before this is called.
            return fastDataProvider != null || Device.Channels.Count > 0;
        }

        /// <summary>
        /// Runs the statistics on a background worker while the main window shows a progress bar;
        /// results are handed to postAction on completion, and the progress bar is hidden only in
        /// that branch.
        /// </summary>
        public void GenerateWaveStatisticAysnc(int groupNo, long cursorA,long cursorB,
            Action<List<Data.StatisticResult>> postAction = null)
        {
            string message = Resource.IDS_GeneratingStatistics;
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (sender, args) =>
            {
                // The cursors are passed by reference, so the total below is computed from
                // whatever values CheckCursor leaves in them.
                Monitor.CursorHelper.CheckCursor(ref cursorA, ref cursorB);

                List<Data.StatisticResult> statisticResults = new List<Data.StatisticResult>();
                // Total work is data points times waves, for example cursors 0 and 999 with 4
                // valid waves give 1000 times 4 = 4000 units, which the statistics use to scale
                // progress.
                var total = (cursorB - cursorA + 1) * displaySetting.groups[groupNo].GetValidUsedWaveNum();
                GenerateWaveStatisticSync(1, groupNo, cursorA, cursorB,0, total,
                    statisticResults, worker.ReportProgress);
                args.Result = statisticResults;
            };
            worker.ProgressChanged += (sender, args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.UpdateProgressIndicator(args.ProgressPercentage, "");
                }
            };
            // args.Result is read directly, so an exception inside DoWork would surface here
            // instead of producing a result list.
            worker.RunWorkerCompleted += (sender, args) =>
            {
                if(postAction != null)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    List<Data.StatisticResult> resultList = args.Result as List<Data.StatisticResult>;
                    postAction(resultList);
                }
            };
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(message);
            }
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Exports the fast waveform data, not the slow trend data.
        /// </summary>
        public void ExportWaveCSV(CSVExportSetting csvSetting,
            long cursorA, long cursorB,
            int skipDataNum, int stepDataNum,
            Action postAction)
        {
            // Without cursor-only export the full range is used, from OriginNo to NextNo - 1; for
            // example OriginNo 0 and NextNo 5000 export data 0 to 4999.
            if(csvSetting.isCursorData == false)
            {
                cursorA = fastDataProvider.OriginNo;
                cursorB = fastDataProvider.NextNo - 1;
            }
            SaveCSVDataFileAsync(csvSetting, fastDataProvider, fastDisplaySetting, cursorA, cursorB,
                    skipDataNum, stepDataNum, postAction);

        }

        /// <summary>
        /// Polls once per execute cycle while the test runs; the waveform is fetched only after the
        /// oscilloscope reports that acquisition has ended, and dataLoaded stops a second load.
        /// </summary>
        protected override void OnExecute()
        {
            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                if(IsFastDeviceExist())
                {
                    if (!dataLoaded)
                    {
                        if (!ServerDataModel.IsDemoMode)
                        {
                            bool isAcq = false;
                            // A failed state query leaves dataLoaded false, so the query is
                            // retried on the next cycle.
                            if (controller.GetAcqState(out isAcq))
                            {
                                if (!isAcq)
                                {
                                    dataLoaded = true;
                                    LoadOsciDataAsync();
                                }
                            }
                        }
                        else
                        {
                            // Demo mode has no oscilloscope, so the wave path is captured here for
                            // StopTest's rename, and the sample data is loaded at once.
                            oldWaveFilePath = MakeWaveDataFile();
                            dataLoaded = true;
                            LoadOsciDemoDataAsync();
                        }
                    }
                }
            }
            base.OnExecute();
        }



        /// <summary>
        /// The oscilloscope is started before the base test, and a failure there skips the base
        /// start and returns the oscilloscope error.
        /// </summary>
        public override ErrorCode StartTest()
        {
            dataLoaded = false;

            // Clears the fast sub device from a previous run, so the script has no waveform device
            // until the new waveform is loaded.
            scriptRunner.SubVirtualDev = null;
            scriptMessage = new Script.Message("", false, MessageType.GENERAL,false, false, 0, false, false, false, false);
            ErrorCode errorCode = 0;
            if (IsFastDeviceExist())
            {
                errorCode = StartOsciAcq();
            }
            if (errorCode == ErrorCode.OK)
            {
                errorCode = base.StartTest();
            }
            // The manual-mode steps run whatever errorCode is, including after a failed start.
            if(IsManualMode())
            {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.HideProgressIndicator();
                }
                testStartTime = DateTime.MaxValue;
            }
            isTestAutoStopped = false;
            return errorCode;
        }

        /// <summary>
        /// The order matters: the script stops before acquisition stops, and the fast display
        /// setting is saved before the base stop.
        /// </summary>
        public override ErrorCode StopTest()
        {
            StopScript();

            if (IsFastDeviceExist())
            {
                StopOsciAcq();
            }
            if (fastDataProvider != null && fastDisplaySetting != null)
            {
                SaveFastDisplaySetting();
            }
            // Moves the file written during acquisition to the final wave path; any failure, such
            // as a missing source file, is logged inside and does not change the returned error
            // code.
            NormalizeWaveDataFile(oldWaveFilePath, MakeWaveDataFile());

            return base.StopTest();
        }

        /// <summary>
        /// Persists the reset status before stopping; unlike StopTest, the oscilloscope is closed
        /// here without checking for a fast device and no wave file is moved.
        /// </summary>
        public override ErrorCode CancelTest()
        {
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }
            StopScript();
            StopOsciAcq();
            return base.CancelTest();
        }

        /// <summary>
        /// Display settings are saved only for finished tests, so closing a cancelled or running
        /// test leaves the saved .pts files untouched.
        /// </summary>
        public override ErrorCode CloseTest()
        {
            if (IsTestFinished())
            {
                SaveDisplaySetting();
                if (fastDataProvider != null && fastDisplaySetting != null)
                {
                    SaveFastDisplaySetting();
                }
            }
            return base.CloseTest();
        }

        /// <summary>
        /// Returns an empty path when online and no TSSetting exists yet; for offline data, the
        /// offline file's name with a .ptf extension.
        /// </summary>
        public override string MakeDataFileRelativePath()
        {
            string relativePath = "";
            if (!IsOfflineData())
            {
                if (TSSetting != null)
                {
                    relativePath = TSSetting.Setting.MakeTrendDataFilePath();
                }
            }
            else
            {
                relativePath = Path.GetFileName(Path.ChangeExtension(ServerDataModel.OfflineTestDataPath, "ptf"));
            }
            return relativePath;
        }

        /// <summary>
        /// Writes the setting to path and then copies every file in the test's data folder beside
        /// it under the same base name, keeping each source's extension, so data.ptf and data.wvf
        /// become export.ptf and export.wvf.
        /// </summary>
        public override bool ExportBinaryFiles(string path)
        {
            bool result = false;
            string dir = Path.GetDirectoryName(path);
            string sourceDir = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
            try
            {
                Setting.SaveToBinaryFile(path);

                var files = Directory.GetFiles(sourceDir);
                foreach(var file in files)
                {
                    var ext = Path.GetExtension(file);
                    // Files whose target already exists are skipped, so a file written by
                    // SaveToBinaryFile above, or several sources with the same extension, keep
                    // only the first copy.
                    var filePath = Path.ChangeExtension(path, ext);
                    if (!File.Exists(filePath))
                    {
                        File.Copy(file, filePath);
                    }
                }
                result = true;
            }
            catch(Exception ex)
            {
                // Any failure, including a missing source folder, is logged and reported as false;
                // files copied before the failure stay in place.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, 
                    string.Format("Failed to ExportBinaryFiles, path:{0}, ex:{1}", path, ex));
            }
            return result;
        }

        /// <summary>
        /// When ShowResultPicture is set no provider is built and no waveform is loaded; manual
        /// mode has no slow provider but can still load the fast waveform from its file.
        /// </summary>
        protected override ErrorCode ConstructHistoryDataProvider(out MelviRix.Data.Core.IDataProvider provider)
        {
            ErrorCode errorCode = ErrorCode.OK;
            if (ShowResultPicture)
            {
                provider = null;
                errorCode = ErrorCode.OK;
            }
            else
            {
                if (!IsManualMode())
                {
                    errorCode = base.ConstructHistoryDataProvider(out provider);
                }
                else
                {
                    provider = null;
                }

                // When opening history data the waveform comes from the saved .wvf file, not from
                // the oscilloscope.
                if (IsFastDeviceExist() && !dataLoaded)
                {
                    dataLoaded = true;
                    LoadOsciDataFileAsync();
                }
            }
            return errorCode;
        }

        public override void ExecStatistic() { }

        public override void GenerateReport(SystemData sysData, JToken obj) { }

        /// <summary>
        /// Always reports success without storing anything.
        /// </summary>
        public override bool StoreTestSetting()
        {
            return true;
        }

        /// <summary>
        /// Status info is reset and persisted before the base reset, and the displayed status is
        /// refreshed only when the base reset succeeds.
        /// </summary>
        public override ErrorCode ResetTest()
        {
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }
            var errorCode = base.ResetTest();
            if (errorCode == ErrorCode.OK)
            {
                UpdateTestStatus();
            }
            return errorCode;
        }

        #region implement of TestRunnerDataModel
        /// <summary>
        /// Builds the slow-trend display from the setting's channel groups, then appends math tag
        /// waves, then applies the auto-X and shared-Y switches from the application config.
        /// </summary>
        protected override void ConstructDisplaySetting()
        {
            // Clears every group first, so display groups left over from an earlier setting do not
            // stay visible.
            for (int i = 0; i < displaySetting.groups.Length; ++i)
            {
                displaySetting.groups[i].use = false;   // initialize all groups as not used
            }

            displaySetting.labelMode = Data.LabelMode.All;
            displaySetting.showAlarm = Setting.IsAlarmSetted();

            CopyAppSettingToDisplaySetting(displaySetting);

            // groupNo counts only non-empty setting groups, so display groups are packed with no
            // gaps; waveNo numbers logical channels consecutively across groups, for example 3
            // channels in the first group and 2 in the second give 0,1,2 and 3,4.
            int groupNo = 0;
            int waveNo = 0;
            for (int i = 0; i < Setting.Groups.Count; ++i)
            {
                if (Setting.Groups[i] != null &&
                    Setting.Groups[i].Channels != null &&
                    Setting.Groups[i].Channels.Count > 0)
                {
                    bool groupExist = false;
                    // Each channel is read from its own Channel entry, or from its terminal's
                    // channel when that entry is null.
                    var group = displaySetting.groups[groupNo++];
                    group.groupName = Setting.Groups[i].Name;
                    group.zoneMode = 1;
                    group.dataPerLine = 1;
                    group.cursorA = -1;
                    group.cursorB = -1;
                    group.viewStartDataNo = 0;
                    int groupWaveNo = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; ++j)
                    {
                        DeviceChannelSetting chSetting = null;
                        if (Setting.Groups[i].Channels[j].Channel != null)
                        {
                            chSetting = Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            chSetting = Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        {
                            var wave = group.waves[groupWaveNo++];
                            // The logical channel number is the channel's position across all
                            // groups, which is how waves are matched to data channels.
                            wave.logicalChNo = waveNo++;
                            wave.use = true;
                            wave.scaleMin = chSetting.Channel.min;
                            wave.scaleMax = chSetting.Channel.max;
                            wave.zoneMin = 0;
                            wave.zoneMax = 100;
                            wave.format = Data.DigitFormat.TEN_INTEGER;
                            wave.meterType = Data.MeterType.SIMPLE;
                            wave.color = Data.GroupSetting.GetColor(j);
                            wave.yAxis.no = (short)j;
                            wave.yAxis.type = Data.AxisType.NORMAL;
                            wave.yAxis.titleMode = Data.TitleMode.AUTO;
                            wave.yAxis.title = "";

                            wave.yAxis.tripUse[0] = true;
                            wave.yAxis.tripValue[0] = chSetting.Channel.max;
                            wave.yAxis.tripColor[0] = Data.GroupSetting.GetColor(0);

                            wave.yAxis.tripUse[1] = true;
                            wave.yAxis.tripValue[1] = chSetting.Channel.min;
                            wave.yAxis.tripColor[1] = Data.GroupSetting.GetColor(1);

                            wave.yAxis.tripUse[2] = false;
                            wave.yAxis.tripValue[2] = chSetting.Channel.max;
                            wave.yAxis.tripColor[2] = Data.GroupSetting.GetColor(2);

                            wave.yAxis.tripUse[3] = false;
                            wave.yAxis.tripValue[3] = chSetting.Channel.min;
                            wave.yAxis.tripColor[3] = Data.GroupSetting.GetColor(3);

                            wave.yAxis.frontChNo = -1;
                            wave.yAxis.gridUse = false;
                            wave.yAxis.gridValue = 1.0;

                            groupExist = true;
                        }
                    }

                    // The remaining slots are marked unused with logical channel -1, so they are
                    // never matched to data.
                    for (int j = Setting.Groups[i].Channels.Count; j < Data.DataHelper.NUM_WavePerGroup; ++j)
                    {
                        var wave = group.waves[groupWaveNo++];
                        wave.logicalChNo = -1;
                        wave.use = false;
                    }
                    group.use = groupExist;
                }
            }

            // Math waves are appended only when at least one display group was filled and the math
            // config has tags.
            var config = GetTestMathConfig();
            if (groupNo > 0 && config != null &&
                config.TagList != null && config.TagList.Count > 0 && Setting.Groups.Count>0)
            {
                // Steps back to the last display group filled above, so math waves continue in
                // that group.
                groupNo--;
                // Math waves take logical numbers from 2^30 + 1 = 1073741825 upward, far above any
                // measured channel number.
                waveNo = (1 << 30) + 1;
                // The start slot is the number of waves already in use in that display group.
                var n = displaySetting.groups[groupNo].waves.Count(w => w.use);
                for (int i = 0; i < config.TagList.Count; ++i,++n)
                {
                    // When a group is full, placement wraps to slot 0 of the next display group;
                    // for example with N waves per group and N - 1 used, the first tag takes the
                    // last slot and the second starts the next group.
                    if (n >= Data.DataHelper.NUM_WavePerGroup)
                    {
                        n = 0;
                        ++groupNo;
                    }
                    var wave = displaySetting.groups[groupNo].waves[n];
                    wave.logicalChNo = waveNo++;
                    wave.use = true;
                    wave.scaleMin = config.TagList[i].tagInfo.channelInfo.min;
                    wave.scaleMax = config.TagList[i].tagInfo.channelInfo.max;
                    wave.zoneMin = 0;
                    wave.zoneMax = 100;
                    wave.format = Data.DigitFormat.TEN_INTEGER;
                    wave.meterType = Data.MeterType.SIMPLE;
                    wave.color = Data.GroupSetting.GetColor(i);
                    // The y-axis number follows the wave's slot in the group, not the tag index.
                    wave.yAxis.no = (short)n;
                    wave.yAxis.type = Data.AxisType.NORMAL;
                    wave.yAxis.titleMode = Data.TitleMode.AUTO;
                    wave.yAxis.title = "";

                    wave.yAxis.tripUse[0] = true;
                    wave.yAxis.tripValue[0] = config.TagList[i].tagInfo.channelInfo.max;
                    wave.yAxis.tripColor[0] = Data.GroupSetting.GetColor(0);

                    wave.yAxis.tripUse[1] = true;
                    wave.yAxis.tripValue[1] = config.TagList[i].tagInfo.channelInfo.min;
                    wave.yAxis.tripColor[1] = Data.GroupSetting.GetColor(1);

                    wave.yAxis.tripUse[2] = false;
                    wave.yAxis.tripValue[2] = config.TagList[i].tagInfo.channelInfo.max;
                    wave.yAxis.tripColor[2] = Data.GroupSetting.GetColor(2);

                    wave.yAxis.tripUse[3] = false;
                    wave.yAxis.tripValue[3] = config.TagList[i].tagInfo.channelInfo.min;
                    wave.yAxis.tripColor[3] = Data.GroupSetting.GetColor(3);

                    wave.yAxis.frontChNo = -1;
                    wave.yAxis.gridUse = false;
                    wave.yAxis.gridValue = 1.0;
                }
            }

            bool autoX = false;
            int tmp = 0;
            // The auto-X switch is on only when the config value parses to exactly 1; a missing or
            // non-numeric value leaves it off.
            if (Int32.TryParse(
                        System.Configuration.ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out tmp))
            {
                autoX = (tmp == 1);
            }

            displaySetting.autoX = autoX;
            if (autoX)
            {
                for (int i = 0; i < displaySetting.groups.Length; ++i)
                {
                    // Every group, used or not, gets -100 data per line when auto-X is on.
                    displaySetting.groups[i].dataPerLine = -100;
                }
            }

            // With shared Y enabled, every used wave in a group is drawn on one axis, chosen as
            // the first temperature channel or, if there is none, the first other channel.
            if (System.Configuration.ConfigurationManager.AppSettings["RealtimeTrendShareY"] == "1")
            {
                groupNo = 0;
                for (int i = 0; i < Setting.Groups.Count; ++i)
                {
                    if (Setting.Groups[i] != null &&
                        Setting.Groups[i].Channels != null &&
                        Setting.Groups[i].Channels.Count > 0)
                    {
                        // Because each channel is either temperature or not, a non-empty group
                        // always sets at least one of tidx and uidx, so tidx is never -1 after the
                        // fallback.
                        int tidx = -1;
                        int uidx = -1;
                        for (int j = 0; j < Setting.Groups[i].Channels.Count; ++j)
                        {
                            DeviceChannelSetting chSetting = null;
                            if (Setting.Groups[i].Channels[j].Channel != null)
                            {
                                chSetting = Setting.Groups[i].Channels[j].Channel;
                            }
                            else
                            {
                                chSetting = Setting.Groups[i].Channels[j].Terminal.Channel;
                            }

                            if (IsTemperatureChannel(chSetting.Channel.unit))
                            {
                                if(tidx<0)
                                    tidx = j;
                            }
                            else if (uidx < 0)
                            {
                                uidx = j;
                            }
                        }

                        // groupNo is walked in the same order as in the first pass, so each
                        // setting group maps to the display group built for it.
                        var group = displaySetting.groups[groupNo++];
                        if(tidx<0)
                            tidx = uidx;
                        for(int j=0;j<group.waves.Length;++j)
                        {
                            if (group.waves[j].use)
                            {
                                // The shared axis gets a fixed 0 to 40 scale, and auto-Y is
                                // switched on for the whole display.
                                group.waves[j].yAxis.no = (short)tidx;
                                group.waves[j].scaleMin = 0;
                                group.waves[j].scaleMax = 40;
                            }
                        }
                        displaySetting.autoY = true;
                        group.waves[tidx].yAxis.title = " ";
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty config when Ext01 is empty, the loaded config when loading succeeds,
        /// and null only when loading a given path fails.
        /// </summary>
        protected Math.MathConfig GetTestMathConfig()
        {
            var config = new MathConfig();
            var mathConfigPath = "";
            if (Setting != null)
            {
                mathConfigPath = Setting.Ext01;
            }
            if (mathConfigPath != null &&
                mathConfigPath.Length > 0 &&
                !config.LoadMathSetting(mathConfigPath))
            {
                config = null;
            }
            if (config != null && config.TagList != null)
            {
                // Math tags are numbered right after the measured channels, for example 3 + 2
                // measured channels give tag indexes 5, 6 and so on.
                int idx = GetMeasChNum();
                foreach(var tag in config.TagList)
                {
                    tag.tagInfo.index = (short)idx;
                    tag.tagInfo.channelInfo.no = idx;
                    ++idx;
                }
            }

            return config;
        }

        /// <summary>
        /// Counts channels in every group, so all groups and their channel lists must be non-null
        /// here.
        /// </summary>
        protected virtual int GetMeasChNum()
        {
            int num = 0;
            for (int i = 0; i < Setting.Groups.Count; ++i)
            {
                num += Setting.Groups[i].Channels.Count;
            }
            return num;
        }

        /// <summary>
        /// Matches a fixed set of unit strings exactly; any other spelling or surrounding spaces
        /// count as non-temperature.
        /// </summary>
        protected bool IsTemperatureChannel(string unit)
        {
            return (unit=="°C" || unit=="C" || unit== "℃" || unit== "K");
        }

        /// <summary>
        /// Builds a separate display with only control channels and returns whether any exist; the
        /// setting is created even when the result is false.
        /// </summary>
        public virtual bool ConstructCtrlChannelDisplaySetting(out Data.DisplaySetting setting)
        {
            bool exist = false;
            // Sized for 50 groups of the standard wave count per group.
            setting = new Data.DisplaySetting(50,
                Data.DataHelper.NUM_WavePerGroup);

            setting.labelMode = Data.LabelMode.All;
            setting.showAlarm = true;

            int groupNo = 0;
            int waveNo = 0;
            for (int i = 0; i < Setting.Groups.Count; ++i)
            {
                if (Setting.Groups[i] != null &&
                    Setting.Groups[i].Channels != null &&
                    Setting.Groups[i].Channels.Count > 0)
                {
                    bool groupExist = false;
                    var group = setting.groups[groupNo++];
                    group.groupName = Setting.Groups[i].Name;

                    int groupWaveNo = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; ++j)
                    {
                        DeviceChannelSetting chSetting = null;
                        if (Setting.Groups[i].Channels[j].Channel != null)
                        {
                            chSetting = Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            chSetting = Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        if (TestVirtualDevice.IsCtrlCh(Setting.Groups[i].Channels[j].Name))
                        {
                            var wave = group.waves[groupWaveNo++];
                            wave.logicalChNo = waveNo++;
                            wave.use = true;
                            wave.scaleMin = chSetting.Channel.min;
                            wave.scaleMax = chSetting.Channel.max;
                            wave.zoneMin = 0;
                            wave.zoneMax = 100;
                            wave.format = Data.DigitFormat.TEN_INTEGER;
                            wave.meterType = Data.MeterType.SIMPLE;
                            wave.color = Data.GroupSetting.GetColor(j);
                            wave.yAxis.no = (short)j;
                            wave.yAxis.type = Data.AxisType.NORMAL;
                            wave.yAxis.titleMode = Data.TitleMode.AUTO;
                            groupExist = true;
                            exist = true;
                        }
                        else
                        {
                            // Non-control channels still use up a logical number, so control waves
                            // keep the numbers they have in the main display; for example channels
                            // A, Ctrl1, B, Ctrl2 give Ctrl1 logical 1 and Ctrl2 logical 3, placed
                            // in slots 0 and 1.
                            ++waveNo;
                        }
                    }

                    for (int j = Setting.Groups[i].Channels.Count; j < Data.DataHelper.NUM_WavePerGroup; ++j)
                    {
                        var wave = group.waves[groupWaveNo++];
                        wave.logicalChNo = -1;
                        wave.use = false;
                    }
                    group.use = groupExist;
                }
            }
            return exist;
        }

        /// <summary>
        /// Both start and stop depend on an auto-stop subscriber, so with no subscriber the script
        /// never runs.
        /// </summary>
        protected virtual void StartScript()
        {
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StartScript();
            }
        }

        protected virtual void StopScript()
        {
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StopScript();
            }
        }

        /// <summary>
        /// Builds the numeric parameter table for the script and hands it the script, the slow
        /// virtual device and the setting's comment.
        /// </summary>
        protected virtual void SetupScript()
        {
            Dictionary<string, double> paramDict = new Dictionary<string, double>();
            foreach (var paramItem in TSSetting.paramSource)
            {
                double value;
                // When a name appears more than once the first entry wins, and values that do not
                // parse as double are dropped.
                if (!paramDict.ContainsKey(paramItem.ParamName) && Double.TryParse(paramItem.ParamValue, out value)) {
                    paramDict.Add(paramItem.ParamName, value);
                }
            }
            scriptRunner.Setup(TestScript, VirtualDev, paramDict, Setting.Comment as Object);
        }

        /// <summary>
        /// Metrics and levels are index-aligned with TSSetting.dataSource, so index i in each list
        /// refers to the same metric row.
        /// </summary>
        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            metrics = new List<double>();
            levels = new List<string>();
            for (int i = 0; i < TSSetting.dataSource.Count; ++i)
            {
                metrics.Add(DataConvertor.StringToDouble(TSSetting.dataSource[i].MeasureValue));
                levels.Add(TSSetting.dataSource[i].TestLevel);
            }
        }

        /// <summary>
        /// Writes back by position, so metrics must not hold more items than dataSource; each value
        /// is formatted with its metric's decimal places.
        /// </summary>
        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            for(int i = 0;i<metrics.Count;++i)
            {
                var metric = TSSetting.dataSource[i];
                metric.MeasureValue = DataConvertor.DoubleToString(metrics[i], metric.DeciPos);
                metric.TestLevel = levels[i];
            }
        }

        /// <summary>
        /// Converts absolute cursor data numbers to indices relative to each provider's origin,
        /// swapping so that index A is never after index B.
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            var nA = displaySetting.groups[0].cursorA;
            var nB = displaySetting.groups[0].cursorB;
            if (provider != null)
            {
                // For example cursorA 150, cursorB 120 and OriginNo 100 give CursorAIndex 20 and
                // CursorBIndex 50; unset cursors at -1 give negative indices.
                if (nA <= nB)
                {
                    VirtualDev.CursorAIndex = (int)(nA - provider.OriginNo);
                    VirtualDev.CursorBIndex = (int)(nB - provider.OriginNo);
                }
                else
                {
                    VirtualDev.CursorAIndex = (int)(nB - provider.OriginNo);
                    VirtualDev.CursorBIndex = (int)(nA - provider.OriginNo);
                }
            }
            if (fastDisplaySetting != null)
            {
                nA = fastDisplaySetting.groups[0].cursorA;
                nB = fastDisplaySetting.groups[0].cursorB;
                if (fastDataProvider != null)
                {
                    if (nA <= nB)
                    {
                        WaveVirtualDev.CursorAIndex = (int)(nA - fastDataProvider.OriginNo);
                        WaveVirtualDev.CursorBIndex = (int)(nB - fastDataProvider.OriginNo);
                    }
                    else
                    {
                        WaveVirtualDev.CursorAIndex = (int)(nB - fastDataProvider.OriginNo);
                        WaveVirtualDev.CursorBIndex = (int)(nA - fastDataProvider.OriginNo);
                    }
                }
            }
        }

        /// <summary>
        /// Starts the script only once slow data exists, binding VirtualDev to the provider before
        /// the script is set up.
        /// </summary>
        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            Data.IDataProvider provider = GetDataProvider();
            if (TestScript != null && provider.DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider());
                SetupScript();
                StartScript();
            }
        }

        /// <summary>
        /// Runs one script pass per slow-data update while the test runs, until the script requests
        /// a stop.
        /// </summary>
        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            if (TestScript != null && IsTestRunning() && !isTestAutoStopped)
            {
                VirtualDev.UpdateChData();

                if (OnTestAutoStopEvent != null)
                {
                    bool run = false;
                    List<int> metricIndexes = new List<int>();
                    // Cleared before the pass, so a message is shown only if this pass raises it.
                    scriptMessage.showMessage = false;
                    scriptRunner.ExecuteScript(ref run, ref metricIndexes, ref scriptMessage);
                    // The button flags are cleared after the pass, so each click is seen by
                    // exactly one script pass.
                    scriptMessage.cancelButtonClicked = false;
                    scriptMessage.closeButtonClicked = false;
                    scriptMessage.okButtonClicked = false;
                    scriptMessage.dialogClosed = false;
                    if (metricIndexes.Count > 0)
                    {
                        CalcMetrics(metricIndexes);
                    }
                    if (OnScriptMessagEvent != null)
                    {
                        OnScriptMessagEvent(this, null);
                    }
                    // A stop request fires the auto-stop event once and latches isTestAutoStopped,
                    // so later updates skip the script.
                    if (run)
                    {
                        OnTestAutoStopEvent(this, null);
                        isTestAutoStopped = true;
                    }
                }
            }
        }

        /// <summary>
        /// Binds the waveform to the script's sub device; in manual mode, which has no slow data,
        /// the script is set up, run once and stopped here.
        /// </summary>
        private void OnFastDataProviderReady(object sender, EventArgs e)
        {
            if (TestScript != null && IsTestRunning())
            {
                if (OnTestAutoStopEvent != null)
                {
                    WaveVirtualDev.Setup(fastDataProvider);
                    WaveVirtualDev.UpdateChData();
                    // From now on script passes can read waveform data through the sub device.
                    scriptRunner.SubVirtualDev = WaveVirtualDev;

                    // Runs one script pass at once and then stops the test, since manual mode gets
                    // no further data updates.
                    if (IsManualMode() && TestScript != null && !IsTestFinished())
                    {
                        SetupScript();
                        StartScript();
                        OnDataUpdatedEvent(this, null);
                        OnTestAutoStopEvent(this, null);
                        isTestAutoStopped = true;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the host part of the device address; returns an empty string when no matching
        /// device is configured.
        /// </summary>
        private string GetDeviceSettingHost()
        {
            string ch;
            int port;
            string host = "";
            var setting = GetDeviceSetting();
            if(setting != null)
            {
                DeviceHelper.ParseAddress(setting.Address, out ch, out host, out port);
            }
            return host;
        }

        /// <summary>
        /// Matches the server's oscilloscope list against the first ID in the setting; null when
        /// nothing matches.
        /// </summary>
        private DeviceSetting GetDeviceSetting()
        {
            return ServerDataModel.OsciloscopeDeviceList
                .Where(d => d.ID == GetDeviceID())
                .FirstOrDefault();
        }

        /// <summary>
        /// Split always returns at least one element, so idStr is never null; TryParse sets id to 0
        /// when the text is not a number, so -1 is left only if TryParse is never called.
        /// </summary>
        private long GetDeviceID()
        {
            long id = -1;
            string idStr = Setting.DeviceIDs.Split(new char[] { ',' }).FirstOrDefault();
            if(idStr != null)
            {
                Int64.TryParse(idStr, out id);
            }
            return id;
        }

        /// <summary>
        /// Captures the acquisition file path, then opens the oscilloscope and arms one
        /// acquisition; in demo mode it returns OK without touching hardware.
        /// </summary>
        public ErrorCode StartOsciAcq()
        {
            oldWaveFilePath = MakeWaveDataFile();
            var errorCode = ErrorCode.OK;
            if(!ServerDataModel.IsDemoMode)
            { 
                var setting = GetDeviceSetting();
                OsciDeviceType dtype = OsciDeviceType.SwissMeas_GLP;
                // The device type string must parse as an int, or int.Parse throws; one fixed code
                // selects the first device type and every other value the second.
                if (int.Parse(setting.DeviceType) == 0x20310103)
                {
                    dtype = OsciDeviceType.SwissMeas_GLP;
                }
                else
                {
                    dtype = OsciDeviceType.MelviRix_PEHS;
                }
                // A new controller is created for every start, so the one used by OnExecute and
                // StopOsciAcq is always the one opened here.
                controller = new WaveformOsciController();
                if (controller.Open(OsciHost, dtype, oldWaveFilePath, null))
                {
                    if(!controller.StartSingleAcq())
                    {
                        errorCode = ErrorCode.DGW_SET_TRG_FAILED;
                    }
                }
                else
                {
                    errorCode = ErrorCode.DGW_SET_TRG_FAILED;
                }        
            }
            return errorCode;        
        }

        /// <summary>
        /// Stops acquisition only when it is still running, but closes the controller in every
        /// non-demo case.
        /// </summary>
        private void StopOsciAcq()
        {
            if (!ServerDataModel.IsDemoMode)
            {
                bool isAcq = false;
                if (controller.GetAcqState(out isAcq))
                {
                    if (isAcq)
                    {
                        controller.StopAcq();
                    }
                }
                controller.Close();
            }
        }

        /// <summary>
        /// Fetches the last waveform and a device image on a background worker; completion sets the
        /// trigger number and the fast provider, or shows a read error.
        /// </summary>
        private void LoadOsciDataAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();

            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }

            bool waveExist = false; 
            MelviRix.Data.Provider.MemDataProvider wvfDataProvider = null;
            long triggerDataNo = -1;

            worker.DoWork += (sender, args) =>
            {
                args.Result = controller.GetLastWaveform(out waveExist, out wvfDataProvider, out triggerDataNo);
                {
                    // The device image is saved as osci.png in the folder of the trend data file.
                    var devImageFilePath = Path.Combine(Path.GetDirectoryName(ServerDataModel.SystemSetting.DataFolder + Setting.MakeTrendDataFilePath()), "osci.png");
                    controller.GetDeviceImage(devImageFilePath);
                }
            };
            // BackgroundWorker raises completion on the starting thread's synchronization context,
            // so SetupFastDataProvider and its events run on the UI thread when started from it.
            worker.RunWorkerCompleted += (s, args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideBusyIndicator();
                }
                if (args.Result != null &&
                    args.Result is bool &&
                    (bool)args.Result)
                {
                    TriggerDataNo = triggerDataNo;
                    SetupFastDataProvider(wvfDataProvider);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.READ_FASTDATA_ERROR);
                }
            };
            worker.RunWorkerAsync();
        }

        private void LoadOsciDemoDataAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();

            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }

            var wvfDataProvider = new MelviRix.Data.WVFFile.WVFFileDataProvider();
            long triggerDataNo = -1;

            worker.DoWork += (s, args) =>
            {
                string path = @"c:\sampledata.wvf";
                bool result = wvfDataProvider.ReadInfo(path);
                if (result)
                {
                    result = wvfDataProvider.ReadData(0, -1);
                }
                // The result reflects only the read; a failed copy shows a message but still lets
                // the read data be used.
                args.Result = result;

                //create osci wave file
                try
                {
                    var filePath = MakeWaveDataFile();
                    var hdrPath = Path.ChangeExtension(path, "hdr");
                    var filePath2 = Path.ChangeExtension(filePath, "hdr");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    if (File.Exists(filePath2))
                    {
                        File.Delete(filePath2);
                    }
                    // Existing targets are deleted first, since File.Copy without overwrite throws
                    // when the target exists.
                    File.Copy(path, filePath);
                    File.Copy(hdrPath, filePath2);

                    // wait for request file to accessable
                    Thread.Sleep(5000);
                }
                catch
                {
                    // DoWork runs off the UI thread, so the dialog is marshalled through the
                    // dispatcher.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        MessageDialog.ShowError(Application.Current.MainWindow, "没找到演示数据文件，请把演示的WVF文件(sampledata.wvf, sampledata.hdr)放到C：根目录下面。")));
                }
            };
            worker.RunWorkerCompleted += (s, args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideBusyIndicator();
                }
                if (args.Result != null &&
                    args.Result is bool &&
                    (bool)args.Result)
                {
                    TriggerDataNo = triggerDataNo;
                    SetupFastDataProvider(wvfDataProvider);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.READ_FASTDATA_ERROR);
                }
            };
            worker.RunWorkerAsync();
        }
        
        /// <summary>
        /// Reads the saved wave file in full; used when history data is opened, not during a run.
        /// </summary>
        private void LoadOsciDataFileAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();

            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }

            var wvfDataProvider = new MelviRix.Data.WVFFile.WVFFileDataProvider();

            worker.DoWork += (s, args) =>
            {
                string path = MakeWaveDataFile();
                bool result = wvfDataProvider.ReadInfo(path);
                if (result)
                {
                    // Start 0 with count -1 is passed to read the file from its beginning.
                    result = wvfDataProvider.ReadData(0, -1);
                }
                args.Result = result;
            };
            worker.RunWorkerCompleted += (s, args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideBusyIndicator();
                }
                if (args.Result != null &&
                    args.Result is bool &&
                    (bool)args.Result)
                {
                    SetupFastDataProvider(wvfDataProvider);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.READ_FASTDATA_ERROR);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Must run on the UI thread, since it raises events that update the display and may run
        /// the script.
        /// </summary>
        protected void SetupFastDataProvider(Data.IDataProvider provider)
        {
            fastDataProvider = provider;

            // Finished tests reuse the saved .pts layout, while a running test gets a layout built
            // from the waveform's tags.
            if (IsTestFinished())
            {
                LoadFastDisplaySetting();
            }
            else
            {
                ConstructFastDisplaySetting();
            }

            // Ready fires before updated, so the script's sub device is bound before any display
            // refresh.
            if (OnFastDataProviderReadyEvent != null)
            {
                OnFastDataProviderReadyEvent(this, null);
            }
            if (OnFastDataUpdatedEvent != null)
            {
                OnFastDataUpdatedEvent(this, null);
            }
        }

        /// <summary>
        /// Builds a single group with one wave per waveform tag, scaled to each channel's measured
        /// range.
        /// </summary>
        protected void ConstructFastDisplaySetting()
        {
            fastDisplaySetting = new Data.DisplaySetting(50,
                Data.DataHelper.NUM_WavePerGroup);

            fastDisplaySetting.labelMode = Data.LabelMode.All;
            fastDisplaySetting.timeMode = 1;
            fastDisplaySetting.showAlarm = false;

            // Fast waves use logical numbers 1, 2, 3 and so on, in tag order; the slow display
            // starts at 0.
            int chNo = 1;
            if (fastDataProvider != null)
            {
                var tags = fastDataProvider.Tags;
                var group = fastDisplaySetting.groups[0];
                group.use = true;
                group.groupName = "Group01";
                group.zoneMode = 1;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;
                int waveNo = 0;
                for (int i = 0; i < tags.Count; ++i)
                {
                    var tag = tags[i];
                    var wave = group.waves[waveNo++];
                    double minVal = 0;
                    double maxVal = 0;
                    long minNo = 0;
                    long maxNo = 0;

                    minVal = fastDataProvider.GetChannel(i).GetMin(ref minNo);
                    maxVal = fastDataProvider.GetChannel(i).GetMax(ref maxNo);
                    double range = System.Math.Abs(maxVal - minVal);
                    double scaleMin ;
                    double scaleMax;

                    // The display scale comes from the channel's actual minimum and maximum over
                    // the loaded data.
                    DataUtility.CalcScaleMinMax(minVal, maxVal, out scaleMin, out scaleMax);
                    wave.logicalChNo = chNo++;
                    wave.use = true;
                    wave.scaleMin = scaleMin;
                    wave.scaleMax = scaleMax;
                    wave.zoneMin = 0;
                    wave.zoneMax = 100;
                    wave.format = Data.DigitFormat.TEN_INTEGER;
                    wave.meterType = Data.MeterType.SIMPLE;
                    wave.color = Data.GroupSetting.GetColor(i);
                    wave.yAxis.no = (short)i;
                    wave.yAxis.type = Data.AxisType.NORMAL;
                    wave.yAxis.titleMode = Data.TitleMode.AUTO;   // use default
                    wave.yAxis.title = "";

                    wave.yAxis.tripUse[0] = true;
                    wave.yAxis.tripValue[0] = scaleMax;
                    wave.yAxis.tripColor[0] = Data.GroupSetting.GetColor(0);

                    wave.yAxis.tripUse[1] = true;
                    wave.yAxis.tripValue[1] = scaleMax;
                    wave.yAxis.tripColor[1] = Data.GroupSetting.GetColor(1);

                    wave.yAxis.tripUse[2] = false;
                    wave.yAxis.tripValue[2] = scaleMax;
                    wave.yAxis.tripColor[2] = Data.GroupSetting.GetColor(2);

                    wave.yAxis.tripUse[3] = false;
                    wave.yAxis.tripValue[3] = scaleMax;
                    wave.yAxis.tripColor[3] = Data.GroupSetting.GetColor(3);


                    wave.yAxis.frontChNo = -1;
                    wave.yAxis.gridUse = false;
                    wave.yAxis.gridValue = 1.0;
                }
                // Pads the rest of the group with unused waves; with no provider the new setting
                // stays without any configured group.
                for (int i = tags.Count; i < Data.DataHelper.NUM_WavePerGroup; ++i)
                {
                    var wave = group.waves[waveNo++];
                    wave.logicalChNo = -1;
                    wave.use = false;
                }
            }
        }

        /// <summary>
        /// The fast display setting is saved beside the wave file with a .pts extension.
        /// </summary>
        protected bool SaveFastDisplaySetting()
        {
            string filePath = Path.ChangeExtension(MakeWaveDataFile(), ".pts");
            return fastDisplaySetting.Save(filePath);
        }

        /// <summary>
        /// Built with 50 waves per group, unlike the constructed setting, which uses the standard
        /// count; Load's result is returned.
        /// </summary>
        protected bool LoadFastDisplaySetting()
        {
            string filePath = Path.ChangeExtension(MakeWaveDataFile(), ".pts");
            fastDisplaySetting = new Data.DisplaySetting(50, 50);
            return fastDisplaySetting.Load(filePath);
        }

        /// <summary>
        /// Moves the .wvf and its .hdr sidecar to the final path and uploads for remote access; the
        /// first failure is logged and the remaining steps are skipped, so a failed .wvf move
        /// leaves the .hdr and upload untouched.
        /// </summary>
        protected void NormalizeWaveDataFile(string src, string dst)
        {
            try
            {
                File.Move(src, dst);
                var hdrSrcPath = Path.ChangeExtension(src, "hdr");
                var hdrDstPath = Path.ChangeExtension(dst, "hdr");
                File.Move(hdrSrcPath, hdrDstPath);
                // With local access the file already sits in the data folder, so only remote
                // access uploads.
                if (ServerDataModel.IsLocalAccess==false)
                {
                    UploadWaveData(dst);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Uploads under the setting's relative wave path; the result comes from UploadFileHandler.
        /// </summary>
        protected bool UploadWaveData(string localFilePath)
        {
            string relativePath = Setting.MakeWaveDataFilePath();
            return UploadFileHandler(this, relativePath, localFilePath);
        }

        /// <summary>
        /// Computes statistics for one group of the fast data between the cursors and appends the
        /// result to the shared list.
        /// </summary>
        protected void GenerateWaveStatisticSync(int monitorGroupNo, int groupNo,
            long cursorA, long cursorB,
            long processed,long total,
            List<Data.StatisticResult> statisticResults,
            Action<int> reportProgress)
        {
            var statistics = new Data.DataStatistics();
            statistics.Setup(monitorGroupNo, fastDataProvider, groupNo, fastDisplaySetting);
            statisticResults.Add(statistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress));
        }

        /// <summary>
        /// Starts the export and returns true at once; the real outcome is shown as an error dialog
        /// unless silent is set.
        /// </summary>
        protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, 
            Data.IDataProvider provider, Data.DisplaySetting displaySetting,
            long startNo, long endNo,
            int skipDataNum, int stepDataNum,
            Action postAction = null)
        {
            string message = "正在保存CSV数据...";
            BackgroundWorker work = new BackgroundWorker();
            work.WorkerReportsProgress = true;
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(message);
            }
            work.DoWork += (s, args) =>
            {
                args.Result = SaveCSVDataFile(work, csvSetting, provider, displaySetting, startNo, endNo, skipDataNum, stepDataNum, Setting.Tester);
            };
            work.ProgressChanged += (sender, e) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                }
            };
            work.RunWorkerCompleted += (s, args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideProgressIndicator();
                }
                // Assumes DoWork always stores a bool, which SaveCSVDataFile guarantees by
                // catching its own exceptions.
                if (!(bool)args.Result)
                {
                    if(csvSetting.silent == false)
                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.SAVE_CSVDATA_ERROR);
                }
                // Without a completion callback, the finished flag on the setting signals the end
                // of the export.
                if (postAction != null)
                {
                    postAction();
                }
                else
                {
                    csvSetting.finished = true;
                }
            };
            work.RunWorkerAsync();
            return true;
        }

        /// <summary>
        /// Writes every stepDataNum-th data point from startNo + skipDataNum to endNo into a CSV
        /// file; any exception is logged and yields false.
        /// </summary>
        protected static bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting, Data.IDataProvider provider, Data.DisplaySetting displaySetting,
            long startNo, long endNo,
            int skipDataNum, int stepDataNum,
            string tester)
        {
            bool result = false;
            try
            {
                DateTime startTime;
                provider.GetTime(startNo + skipDataNum, out startTime);
                DateTime endTime;
                provider.GetTime(endNo, out endTime);
                // For example startNo 0, skipDataNum 10, endNo 109 and step 3 give a range of 10
                // to 109, which is 100 points.
                var startDataNo = startNo + skipDataNum;
                var endDataNo = endNo;
                int totalDataNumber = (int)(endDataNo - startDataNo + 1);
                if (totalDataNumber < 0)
                {
                    totalDataNumber = 0;
                }
                // Row count rounds up, so 100 points at step 3 give 33 + 1 = 34 rows, matching the
                // loop at 10, 13, ..., 109; step 0 throws here and ends in false.
                int newDataNum = totalDataNumber / stepDataNum;
                if (totalDataNumber > 0 &&  totalDataNumber % stepDataNum != 0)
                {
                    ++newDataNum;
                }
                int dataCounter = 0;

                var csvSetting1 = new CSVFile.CSVFileSetting()
                {
                    StartTime = startTime,
                    EndTime = endTime,
                    StartUser = tester,
                    StopUser = tester,
                    dataNum = newDataNum,
                    Interval = provider.Interval * stepDataNum
                };
                var csvWriter = new CSVFile.CSVWriter(csvSetting1);
                csvWriter.Open(csvSetting.exportPath);
                csvWriter.SoftwareName = "DAQTest";
                csvWriter.SoftwareVersion = GetVersionString();
                csvWriter.FileHeaderOutput = csvSetting.exportFileHeader;
                csvWriter.AlarmDataOutput = csvSetting.exportAlarm;
                var exportSettings = new List<CSVFile.ExportSetting>();
                for (int i = 0; i < displaySetting.groups.Length; ++i)
                {
                    var group = displaySetting.groups[i];
                    if (!group.use)
                        continue;
                    // Only used groups with valid channels are exported, and only waves whose
                    // logical number matches a provider tag's channel number.
                    if (!Data.DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, i))
                        continue;
                    var waves = displaySetting.groups[i].waves;
                    for (int j = 0; j < waves.Length; ++j)
                    {
                        var item = waves[j];
                        if (item.use && item.logicalChNo >= 0 &&
                            provider.Tags.FirstOrDefault(tag => tag.channelInfo.no == item.logicalChNo) != null)
                        {
                            exportSettings.Add(new CSVFile.ExportSetting()
                            {
                                GroupName = group.groupName,
                                Index = (int)item.index,
                                Channel = (int)item.logicalChNo
                            });
                        }
                    }
                }
                csvWriter.WriteHeader(provider, dataCounter, exportSettings);

                int percentage = 0;
                // The step also scales the interval written in the header, so timestamps stay
                // consistent with the skipped points.
                for (var dataNo = startDataNo; dataNo <= endDataNo; dataNo += stepDataNum)
                {
                    csvWriter.AppendOneData(provider, dataNo, exportSettings);
                    dataCounter++;

                    // Progress is reported only when the whole percentage rises, which caps
                    // reports at 100 however many rows there are.
                    int newPercentage = (int)(dataCounter * 100.0 / newDataNum);
                    if (newPercentage > percentage)
                    {
                        percentage = newPercentage;
                        if (work != null)
                        {
                            work.ReportProgress(percentage);
                        }
                    }
                }
                csvWriter.Close();

                result = true;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to export csv file");
            }
            return result;
        }

        protected static String GetVersionString()
        {
            var ver = Assembly.GetEntryAssembly().GetName().Version;
            return String.Format("{0}.{1:00}.{2:00}", ver.Major, ver.Minor, ver.Revision);
        }

        #endregion

    }

}
