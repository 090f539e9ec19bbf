/*
 * Runs a multi-interval test. The base trend runner records the slow trend stream, and when an
 * oscilloscope-type wave device is configured, a fast wave stream is recorded beside it. OpenTest
 * picks one of three modes from the configuration. StartTest configures the wave device on a
 * background worker before it starts the base test. Device callbacks fill a temporary provider
 * under waveDataLock, and each OnExecute timer tick moves that data into the display provider and
 * raises update events. After a stop, or when history is opened, wave files are read back through
 * a block-loading virtual provider. Statistics and CSV or binary exports first load the cursor
 * range, then run on BackgroundWorkers that report to the main window's busy indicator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.DAQEngine;
using MelviRix.Data.Core;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using MelviRix.TestServer;
namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Adds a wave data path that runs parallel to the base class's trend path. It has its own
    /// provider, display setting, virtual device and file reader, next to the inherited provider,
    /// displaySetting and VirtualDev. Most public wave methods mirror a trend method with the same
    /// shape.
    /// </summary>
    internal class WorkPanelMultiIntervalTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Holds the wrapped setting. It stays null until the Setting setter receives a non-null
        /// value. Many members cast it to TrendStatisticTestSetting or
        /// TrendWaveStatisticTestSetting without a null check, so they need a setting to have been
        /// assigned first.
        /// </summary>
        private MultiIntervalTestSetting setting;
        /// <summary>
        /// Starts at 1 in the constructor. The setter always raises ActiveGroupNo, even when the
        /// value does not change.
        /// </summary>
        private int activeGroupNo;
        /// <summary>
        /// Runs the test script against VirtualDev and, once a wave provider exists, SubVirtualDev.
        /// It also computes metrics on request from the script.
        /// </summary>
        protected TestScriptRunner scriptRunner;
        public EventHandler OnScriptMessagEvent;
        public EventHandler OnTestAutoStopEvent;
        public EventHandler SettingChangeEvent;
        public RunScriptMessageEventHandler RunScriptErrorEvent;
        public EventHandler WaveDataProviderReady;
        public EventHandler WaveDataUpdated;
        public EventHandler WaveDataFileSplitted;
        private ITestScript testScript;
        /// <summary>
        /// Created only in StartTest, when the wave device is valid and the data is not offline.
        /// Otherwise it stays null, and CancelTest, StopTest and OnExecute each check for null
        /// before they touch the device.
        /// </summary>
        private FastMonitorDataModel waveDataModel;
        /// <summary>
        /// The wave provider that the display reads. During a live run OnExecute creates it from
        /// the device. After a stop, or when history is opened, LoadWaveDataFileInfo replaces it
        /// with a VirtualDataProvider that loads blocks from the file. StartTest sets it back to
        /// null.
        /// </summary>
        private IDataProvider waveDataProvider;
        /// <summary>
        /// An intermediate buffer. OnFastDataUpdated fills it on the device thread and OnExecute
        /// drains it on the timer. Every access goes through waveDataLock.
        /// </summary>
        private IDataProvider waveDataTempProvider;
        /// <summary>
        /// Set from waveDataModel.GetDevice inside OnWaveDataProviderReady. OnExecute uses it later
        /// to build the display provider with the same channels.
        /// </summary>
        private OsciDevice waveDevice;
        /// <summary>
        /// Set by StopTest before the base stop, and cleared by StartTest. While it is true,
        /// OnExecute no longer creates or fills the wave display provider.
        /// </summary>
        private bool readyToStop;
        /// <summary>
        /// A counter shared by ExecAllDataAction and ExecWaveDataAction. The progress indicator is
        /// shown when the counter rises from zero and hidden when it falls back to zero.
        /// </summary>
        protected int progressBarShowNum;
        public EventHandler DataMissedEvent;
        public EventHandler LackDiskSpaceEvent;
        /// <summary>
        /// Once CopyWaveProviderData detects a gap, this flag blocks all further copying for the
        /// rest of the run. Only StartTest clears it.
        /// </summary>
        private bool dataMissed;
        /// <summary>
        /// Passed by ref to the script runner on every trend update, so the script can set the text
        /// and flags of the message, and the panel reads them through ScriptMessage.
        /// </summary>
        protected MelviRix.Test.Script.Message scriptMessage = new MelviRix.Test.Script.Message("", false, MelviRix.Test.Script.MessageType.OK, false, false, 0, false, false, false, false);
        /// <summary>
        /// Display layout for the wave view. Loading a file, LoadDisplaySetting,
        /// ConstructWaveDisplaySetting or SetWaveDisplaySetting can each replace it or rebuild it.
        /// </summary>
        private DisplaySetting waveDispSetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
        /// <summary>
        /// Reads wave file headers and scan blocks for the history provider. Its CurrentFilePath is
        /// where the non-realtime save of the wave display setting goes.
        /// </summary>
        private WaveDataFile waveFile = new WaveDataFile();
        /// <summary>
        /// Guards waveDataTempProvider, waveDataProvider creation and waveDevice between the device
        /// callback threads and the UI timer in OnExecute.
        /// </summary>
        private object waveDataLock = new object();

        public override TestSetting Setting
        {
            get
            {
                // Returns the inner TestSetting from the wrapper, or null before any setting has
                // been assigned.
                if ((object)this.setting != null)
                {
                    return ((TrendStatisticTestSetting)this.setting).Setting;
                }
                return null;
            }
            protected set
            {
                // A null value is ignored, so a setting that has been assigned cannot be cleared
                // through this property.
                if ((object)value != null)
                {
                    // Wraps the value first, then updates TestInfo, raises the property change and
                    // finally SettingChangeEvent. Listeners of either notification therefore
                    // already see the updated TestInfo.
                    this.setting = new MultiIntervalTestSetting(value);
                    this.TestInfo.SetSetting(((TrendStatisticTestSetting)this.setting).Setting);
                    OnPropertyChanged("TestInfo");
                    EventHandler eventHandler = this.SettingChangeEvent;
                    if (eventHandler != null)
                    {
                        eventHandler(this, null);
                    }
                }
            }
        }
        public MultiIntervalTestSetting MISetting
        {
            get
            {
                return this.setting;
            }
        }

        public int ActiveGroupNo
        {
            get
            {
                return this.activeGroupNo;
            }
            set
            {
                this.activeGroupNo = value;
                OnPropertyChanged("ActiveGroupNo");
            }
        }

        public ITestScript TestScript
        {
            get
            {
                return this.testScript;
            }
            set
            {
                this.testScript = value;
            }
        }

        /// <summary>
        /// The trend-side script device. It is created once in the constructor and bound to the
        /// trend provider in OnDataProviderReadyEvent.
        /// </summary>
        public TestVirtualDevice VirtualDev { get; private set; }

        /// <summary>
        /// The wave-side script device. It is rebuilt each time a wave provider becomes ready,
        /// either live or from a file, and handed to scriptRunner so scripts can read wave data.
        /// </summary>
        public TestVirtualDevice SubVirtualDev { get; private set; }

        public MelviRix.Test.Script.Message ScriptMessage
        {
            get
            {
                return this.scriptMessage;
            }
        }

        /// <summary>
        /// Set only in OpenTest. Before that it holds the enum's default value, so mode-dependent
        /// calls need OpenTest to run first.
        /// </summary>
        public MultiIntervalTestMode TestMode { get; private set; }

        /// <summary>
        /// The wave device, wave provider and script are not created here. Only the trend virtual
        /// device and the script runner exist after construction, and StartTest or
        /// LoadWaveDataFileInfo builds the rest.
        /// </summary>
        public WorkPanelMultiIntervalTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
            this.setting = null;
            this.activeGroupNo = 1;
            this.testScript = null;
            this.VirtualDev = new TestVirtualDevice(node.ID);
            this.scriptRunner = new TestScriptRunner();
            // These two handlers tie the script to the trend stream. The provider-ready event
            // starts the script, and each data update runs it once.
            this.OnDataProviderReady += this.OnDataProviderReadyEvent;
            this.OnDataUpdated += this.OnDataUpdatedEvent;
            // Re-raises script errors from the runner as this model's RunScriptErrorEvent, with
            // the runner's sender and message.
            this.scriptRunner.RunScriptErrorEvent += delegate(object sender, string args)
            {
                RunScriptMessageEventHandler runScriptErrorEvent = this.RunScriptErrorEvent;
                if (runScriptErrorEvent != null)
                {
                    runScriptErrorEvent(sender, args);
                }
            };
        }

        public bool IsWaveDeviceValid()
        {
            // True only when a wave device is configured and has at least one channel. Together
            // with IsEmptyGroupChannel this decides TestMode in OpenTest.
            return this.MISetting != null && ((TrendWaveStatisticTestSetting)this.MISetting).Device != null && ((TrendWaveStatisticTestSetting)this.MISetting).Device.Channels.Count > 0;
        }

        public bool IsEmptyGroupChannel()
        {
            // Returns true when there is no setting or no trend group has a channel. For example,
            // groups with 0, 0 and 2 channels give false at the third group.
            bool result = true;
            if (this.Setting != null)
            {
                foreach (TestGroupSetting current in this.Setting.Groups)
                {
                    if (current.Channels.Count != 0)
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        public IDataProvider GetWaveDataProvider()
        {
            return this.waveDataProvider;
        }

        public DisplaySetting GetWaveDisplaySetting()
        {
            return this.waveDispSetting;
        }

        public void SetWaveDisplaySetting(DisplaySetting setting)
        {
            this.waveDispSetting = setting;
        }

        public string MakeOfflineWaveDataFileName(string fullPath)
        {
            // Builds the companion wave file name next to an offline data file. For example,
            // D:\t\run1.ptf gives D:\t\run1-wave.wvf.
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
            return Path.Combine(Path.GetDirectoryName(fullPath), fileNameWithoutExtension + "-wave.wvf");
        }

        public MelviRix.Message.ErrorCode LoadWaveDataFileInfo(bool loadDispSetting = true, string filePath = "")
        {
            // Pending block loads on the old virtual provider are cancelled and finalized before
            // it is replaced, so none of them finishes into a provider that is no longer in use.
            this.FinializeVirtualProvider();
            IDataProvider dataProvider = null;
            DisplaySetting displaySetting = null;
            if (string.IsNullOrEmpty(filePath))
            {
                // When no path is given, split file 0 of the current test is used, which is also
                // where the recorder writes.
                filePath = this.MakeWaveDataFilePath(0);
            }
            MelviRix.Message.ErrorCode result = this.ConstructWaveHistoryDataProvider(filePath, out dataProvider);
            // On failure the previous waveDataProvider reference stays in place, already
            // finalized, and the display setting, SubVirtualDev and WaveDataProviderReady are not
            // touched.
            if (result == MelviRix.Message.ErrorCode.Success && dataProvider != null)
            {
                this.waveDataProvider = dataProvider;
                // With loadDispSetting false the current wave display setting is kept. Otherwise
                // the setting stored with the file is used, and if it cannot be loaded a default
                // is built from the provider's tags.
                if (loadDispSetting)
                {
                    if (WaveDataFile.LoadWaveDisplaySetting(filePath, out displaySetting) && displaySetting != null)
                    {
                        this.waveDispSetting = displaySetting;
                    }
                    else
                    {
                        this.ConstructWaveDisplaySetting();
                    }
                }
                // The sub device is rebuilt for the new provider and given to the script runner
                // before listeners are told that the provider is ready.
                this.SubVirtualDev = new TestVirtualDevice(((Node)this.Setting).ID);
                this.SubVirtualDev.Setup(this.waveDataProvider);
                this.scriptRunner.SubVirtualDev = this.SubVirtualDev;
                EventHandler waveDataProviderReady = this.WaveDataProviderReady;
                if (waveDataProviderReady != null)
                {
                    waveDataProviderReady(this, null);
                }
            }
            return result;
        }

        public void LoadWaveDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0)
        {
            // The load starts only when the wave provider is virtual and has unloaded samples in
            // the range. If nothing is missing, postAction does not run here, which differs from
            // ExecWaveDataAction.
            VirtualDataProvider virtualDataProvider = this.waveDataProvider as VirtualDataProvider;
            if (virtualDataProvider != null && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                this.ExecWaveDataAction(rangeA, rangeB, postAction, requestSourceId);
            }
        }

        /// <summary>
        /// The update pause is lifted only in the final callback. If loading fails, no callback
        /// runs and the pause stays in place. In LowHighSpeed mode the trend range is loaded first,
        /// then the wave range, and only then are the statistics computed.
        /// </summary>
        public void GenerateStatistic(int groupNo, long cursorA, long cursorB, long wCursorA, long wCursorB, Action<List<StatisticResult>> postAction)
        {
            // Live updates stay paused from here until the results are delivered, so the data set
            // that the statistics read does not change while they are computed.
            this.PauseUpdateData(true);
            // HighSpeed has no trend data, so only the wave cursor range is loaded. LowSpeed below
            // has no wave data, so only the trend range is loaded.
            if (this.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                this.ExecWaveDataAction(wCursorA, wCursorB, delegate
                {
                    this.GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB, delegate(List<StatisticResult> results)
                    {
                        postAction(results);
                        this.PauseUpdateData(false);
                    });
                }, 0);
                return;
            }
            if (this.TestMode == MultiIntervalTestMode.LowSpeed)
            {
                this.ExecAllDataAction(cursorA, cursorB, delegate
                {
                    this.GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB, delegate(List<StatisticResult> results)
                    {
                        postAction(results);
                        this.PauseUpdateData(false);
                    });
                }, 0);
                return;
            }
            this.ExecAllDataAction(cursorA, cursorB, delegate
            {
                this.ExecWaveDataAction(wCursorA, wCursorB, delegate
                {
                    this.GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB, delegate(List<StatisticResult> results)
                    {
                        postAction(results);
                        this.PauseUpdateData(false);
                    });
                }, 0);
            }, 0);
        }

        /// <summary>
        /// Runs the statistics on a BackgroundWorker. DoWork fills a list off the UI thread, and
        /// RunWorkerCompleted hands it to postAction on the thread that started the worker.
        /// </summary>
        public void GenerateStatisticAysnc2(int groupNo, long cursorA, long cursorB, long wCursorA, long wCursorB, Action<List<StatisticResult>> postAction)
        {
            string generatingStatistics = Resource.IDS_GeneratingStatistics;
            // The main window may not implement IBusyIndicator. In that case every progress call
            // is skipped and the work still runs.
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            BackgroundWorker worker = new BackgroundWorker();
            // Progress must be enabled, because the statistic passes report through
            // worker.ReportProgress.
            worker.WorkerReportsProgress = true;
            worker.DoWork += delegate(object s, DoWorkEventArgs args)
            {
                List<StatisticResult> list = new List<StatisticResult>();
                if (this.TestMode == MultiIntervalTestMode.HighSpeed)
                {
                    // The progress total is samples × channels in use. For example, cursors 10..19
                    // with 3 waves give (19 - 10 + 1) × 3 = 30.
                    long total = (wCursorB - wCursorA + 1L) * this.waveDispSetting.groups[0].GetValidUsedWaveNum();
                    this.GenerateWaveStatisticSync(1, 0, wCursorA, wCursorB, 0L, total, list, new Action<int>(worker.ReportProgress));
                }
                else if (this.TestMode == MultiIntervalTestMode.LowSpeed)
                {
                    // Trend statistics index displaySetting.groups by groupNo, while wave
                    // statistics always use group 0.
                    long total2 = (cursorB - cursorA + 1L) * this.displaySetting.groups[groupNo].GetValidUsedWaveNum();
                    this.GenerateTrendStatisticSync(1, groupNo, cursorA, cursorB, 0L, total2, list, new Action<int>(worker.ReportProgress));
                }
                else
                {
                    long num = (cursorB - cursorA + 1L) * this.displaySetting.groups[groupNo].GetValidUsedWaveNum();
                    long num2 = (wCursorB - wCursorA + 1L) * this.waveDispSetting.groups[0].GetValidUsedWaveNum();
                    // Both passes share a single progress total. The wave pass starts at the trend
                    // pass's count num, so the percentage keeps rising across the two passes.
                    this.GenerateTrendStatisticSync(1, groupNo, cursorA, cursorB, 0L, num + num2, list, new Action<int>(worker.ReportProgress));
                    this.GenerateWaveStatisticSync(2, 0, wCursorA, wCursorB, num, num + num2, list, new Action<int>(worker.ReportProgress));
                }
                // In LowHighSpeed the list holds the trend result first and the wave result
                // second. Each of the other modes adds exactly one result.
                args.Result = list;
            };
            // Progress events arrive on the starting thread and only move the busy indicator. The
            // percentage itself comes from DataStatistics.
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args)
            {
                if (busyIndicator != null)
                {
                    busyIndicator.UpdateProgressIndicator(args.ProgressPercentage, "");
                }
            };
            // Hiding the indicator and delivering results both happen only inside the postAction
            // check.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
            {
                if (postAction != null)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    List<StatisticResult> obj = args.Result as List<StatisticResult>;
                    postAction(obj);
                }
            };
            if (busyIndicator != null)
            {
                // The indicator is shown before the worker starts, so its first progress update
                // always has a visible indicator to act on.
                busyIndicator.ShowProgressIndicator(generatingStatistics);
            }
            worker.RunWorkerAsync();
        }

        public void ExportTrendCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, Action postAction)
        {
            // Trend CSV is written only after the trend range is loaded. The save then runs on its
            // own worker against the base provider and display setting.
            this.ExecAllDataAction(cursorA, cursorB, delegate
            {
                this.SaveCSVDataFileAsync(csvSetting, this.provider, this.displaySetting, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
            }, 0);
        }

        public void ExportWaveCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, Action postAction)
        {
            // The wave counterpart of ExportTrendCSV. The same writer is used, but with the wave
            // provider and the wave display setting.
            this.ExecWaveDataAction(cursorA, cursorB, delegate
            {
                this.SaveCSVDataFileAsync(csvSetting, this.waveDataProvider, this.waveDispSetting, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
            }, 0);
        }

        public void ExportSettingBinary(string path)
        {
            // Writes the current test setting in binary form to the given path, on the calling
            // thread.
            this.Setting.SaveToBinaryFile(path);
        }

        public void ExportTrendBinary(string path, long cursorA, long cursorB, Action postAction)
        {
            // A .pts file holds the display setting, with marks re-based to cursorA and cursors
            // cleared. The .ptf file holds the data.
            string path2 = Path.ChangeExtension(path, "pts");
            // The clone is made with false, and marks are added back one at a time, so only the
            // re-based marks end up in the exported setting.
            DisplaySetting displaySetting = DisplaySetting.Clone(this.displaySetting, false);
            foreach (KeyValuePair<int, DataMark> current in this.displaySetting.dataMarks)
            {
                displaySetting.AddMark(base.ConvertDataMark(current.Value, cursorA, current.Value.groupMask));
            }
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                displaySetting.groups[i].cursorA = -1L;
                displaySetting.groups[i].cursorB = -1L;
            }
            // The .pts setting file is written on the calling thread before any data is loaded. It
            // therefore exists even if the later data export fails.
            displaySetting.Save(path2);
            // The trend data goes to the same base name with the .ptf extension, whatever
            // extension the caller passed.
            string binaryFilePath = Path.ChangeExtension(path, "ptf");
            this.ExecAllDataAction(cursorA, cursorB, delegate
            {
                this.SaveTrendBinaryDataFileAsync(binaryFilePath, cursorA, cursorB, postAction);
            }, 0);
        }

        /// <summary>
        /// Unlike the trend export, the wave data goes to path unchanged, and only the display
        /// setting moves to the .pts extension.
        /// </summary>
        public void ExportWaveBinary(string path, long cursorA, long cursorB, Action postAction)
        {
            string path2 = Path.ChangeExtension(path, "pts");
            DisplaySetting displaySetting = DisplaySetting.Clone(this.waveDispSetting, false);
            foreach (KeyValuePair<int, DataMark> current in this.waveDispSetting.dataMarks)
            {
                displaySetting.AddMark(base.ConvertDataMark(current.Value, cursorA, current.Value.groupMask));
            }
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                displaySetting.groups[i].cursorA = -1L;
                displaySetting.groups[i].cursorB = -1L;
            }
            displaySetting.Save(path2);
            // The raw copy in SaveWaveBinaryDataFile reads the recorded file, but the range is
            // still loaded first so the export follows the same load gate as the other exports.
            this.ExecWaveDataAction(cursorA, cursorB, delegate
            {
                this.SaveWaveBinaryDataFileAsync(path, cursorA, cursorB, postAction);
            }, 0);
        }

        /// <summary>
        /// Sets every used trend wave in each non-empty group to a fixed 0..40 scale on a shared Y
        /// axis, turns auto Y on, and sends the resulting display setting to the test server.
        /// </summary>
        public void ResetDisplayMinMax()
        {
            int num = 0;
            // Empty or null groups are skipped without using up a display group, which keeps
            // setting groups and display groups aligned by count.
            for (int i = 0; i < this.Setting.Groups.Count; i++)
            {
                if (this.Setting.Groups[i] != null && this.Setting.Groups[i].Channels != null)
                {
                    if (this.Setting.Groups[i].Channels.Count > 0)
                    {
                        int num2 = -1;
                        int num3 = -1;
                        for (int j = 0; j < this.Setting.Groups[i].Channels.Count; j++)
                        {
                            DeviceChannelSetting deviceChannelSetting = null;
                            // A channel entry refers either directly to a device channel or to a
                            // terminal that carries one. Either way the unit decides whether it
                            // counts as temperature.
                            if (this.Setting.Groups[i].Channels[j].Channel != null)
                            {
                                deviceChannelSetting = this.Setting.Groups[i].Channels[j].Channel;
                            }
                            else
                            {
                                deviceChannelSetting = this.Setting.Groups[i].Channels[j].Terminal.Channel;
                            }
                            if (ChannelHelper.IsTemperatureChannel(deviceChannelSetting.Channel.unit))
                            {
                                // Only the index of the first temperature channel and the first
                                // other channel are kept. For example, units of voltage,
                                // temperature, temperature give num2 = 1 and num3 = 0.
                                if (num2 < 0)
                                {
                                    num2 = j;
                                }
                            }
                            else if (num3 < 0)
                            {
                                num3 = j;
                            }
                        }
                        // The display group index moves forward only for setting groups that have
                        // channels, so group k with channels maps to the k-th display group.
                        GroupSetting groupSetting = this.displaySetting.groups[num++];
                        // The Y axis goes to the first temperature channel. If there is none, it
                        // goes to the first non-temperature channel. num2 can stay -1 only if the
                        // group had no channels, and that case is excluded above.
                        if (num2 < 0)
                        {
                            num2 = num3;
                        }
                        // Every used wave in the group shares the chosen axis index, so all of
                        // them are drawn against one Y axis with the same 0..40 range.
                        for (int k = 0; k < groupSetting.waves.Length; k++)
                        {
                            if (groupSetting.waves[k].use)
                            {
                                groupSetting.waves[k].yAxis.no = (short)num2;
                                groupSetting.waves[k].scaleMin = 0.0;
                                groupSetting.waves[k].scaleMax = 40.0;
                            }
                        }
                        this.displaySetting.autoY = true;
                        // The chosen index is a channel position inside the group, and it is used
                        // here directly as an index into the waves array.
                        groupSetting.waves[num2].yAxis.title = " ";
                    }
                }
            }
            // The setting is serialized and sent to the server for this test node. The call runs
            // inside TestServiceExecutor, which supplies the client.
            byte[] bytes = this.displaySetting.GetBytes(false);
            if (bytes != null)
            {
                TestServiceExecutor.Execute(delegate(TestServiceClient client)
                {
                    client.UpdateTestDisplaySetting(((Node)this.Setting).ID, bytes);
                });
            }
        }

        public MelviRix.Message.ErrorCode AddWaveLocalMark(long dataNo, string mark, out DataMark dataMark, int groupMask = -1)
        {
            // If dataNo is out of range (negative or past the last sample), the mark goes on the
            // last sample.
            long num = this.waveDataProvider.NextNo - 1L;
            if (dataNo >= 0L && dataNo <= num)
            {
                num = dataNo;
            }
            // The mark time is OriginTime + Interval × sample number. For example, with Interval
            // 0.001 s, sample 5000 is at +5 s.
            DateTime dataTime = this.waveDataProvider.OriginTime.AddSeconds(this.waveDataProvider.Interval * (double)num);
            // dataTime records when the mark was created (the current clock), and time records the
            // time of the marked sample.
            dataMark = new DataMark
            {
                MarkNo = -1,
                dataNo = num,
                dataTime = DateTime.Now,
                groupMask = groupMask,
                time = dataTime,
                label = mark
            };
            // AddMark assigns the mark number, which is written back into the returned mark.
            dataMark.MarkNo = this.waveDispSetting.AddMark(dataMark);
            return MelviRix.Message.ErrorCode.Success;
        }

        public void RemoveWaveLocalMark(long groupMask, long startDataNo, long endDataNo)
        {
            // Deletes the wave marks matched by the group mask within the sample range. The
            // matching itself is done by DisplaySetting.DeleteMark.
            this.waveDispSetting.DeleteMark(groupMask, startDataNo, endDataNo);
        }

        public MelviRix.Message.ErrorCode UpdateWaveLocalMark(DataMark mark)
        {
            // An edited mark is stored again through AddMark, and Success is always returned.
            this.waveDispSetting.AddMark(mark);
            return MelviRix.Message.ErrorCode.Success;
        }

        public void ClearTestFolder()
        {
            // The folder path is built by plain string concatenation, not Path.Combine, so the
            // separator between the two parts must come from one of them.
            string text = base.ServerDataModel.SystemSetting.DataFolder + this.Setting.MakeRelativeFilePath();
            try
            {
                if (Directory.Exists(text))
                {
                    // Only the files directly in the folder are deleted. Subfolders are left
                    // alone, and the first failing delete stops the loop, logs the exception and
                    // skips the rest.
                    string[] files = Directory.GetFiles(text);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string path = files[i];
                        File.Delete(path);
                    }
                    return;
                }
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception);
            }
        }

        public override void Initialize()
        {
            // After the base initialization, the wave cursors are cleared to -1 (not placed) and
            // the wave marks are reset, so the next run starts with a clean wave view.
            base.Initialize();
            if (this.waveDispSetting != null)
            {
                for (int i = 0; i < this.waveDispSetting.groups.Length; i++)
                {
                    this.waveDispSetting.groups[i].cursorA = -1L;
                    this.waveDispSetting.groups[i].cursorB = -1L;
                }
                this.waveDispSetting.ResetMarks();
            }
        }

        public override string MakeDataFileRelativePath()
        {
            string text = "";
            if (!base.IsOfflineData())
            {
                if (this.setting != null)
                {
                    // Live data gets the trend file path from the setting. Without a setting the
                    // result is an empty string.
                    text = ((TrendStatisticTestSetting)this.setting).Setting.MakeTrendDataFilePath();
                }
            }
            else
            {
                // Offline data uses only the file name of the opened data file, with its extension
                // changed to .ptf.
                text = Path.GetFileName(Path.ChangeExtension(base.ServerDataModel.OfflineTestDataPath, "ptf"));
            }
            return text;
        }

        public override void ExecStatistic()
        {
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            long cursorA = this.displaySetting.groups[0].cursorA;
            long cursorB = this.displaySetting.groups[0].cursorB;
        }

        public override MelviRix.Message.ErrorCode OpenTest()
        {
            // The mode is set whatever the base result is, so a failed open still leaves TestMode
            // matching the configuration.
            MelviRix.Message.ErrorCode result = base.OpenTest();
            // The mode follows the configuration. Valid wave device plus trend channels gives
            // LowHighSpeed. Wave device only gives HighSpeed. Anything else gives LowSpeed.
            if (this.IsWaveDeviceValid() && !this.IsEmptyGroupChannel())
            {
                this.TestMode = MultiIntervalTestMode.LowHighSpeed;
            }
            else
            {
                if (this.IsWaveDeviceValid())
                {
                    this.TestMode = MultiIntervalTestMode.HighSpeed;
                }
                else
                {
                    this.TestMode = MultiIntervalTestMode.LowSpeed;
                }
            }
            return result;
        }

        public override MelviRix.Message.ErrorCode ResetTest()
        {
            ((TrendStatisticTestSetting)this.setting).ResetStatusInfo();
            ((TrendStatisticTestSetting)this.setting).StoreExtData();
            this.ResetDisplaySetting();
            MelviRix.Message.ErrorCode errorCode = base.ResetTest();
            if (errorCode == MelviRix.Message.ErrorCode.Success)
            {
                // The test status is refreshed only when the base reset succeeded.
                this.UpdateTestStatus();
            }
            return errorCode;
        }

        public override MelviRix.Message.ErrorCode CancelTest()
        {
            // The trend display density is put back to one sample per line before the recorder is
            // stopped and the base cancel runs.
            this.ResetDisplaySetting();
            if (this.waveDataModel != null && !this.waveDataModel.IsStopped())
            {
                if (this.waveDataModel.IsRecording())
                {
                    // While recording, StopMonitor is passed as the completion callback, so the
                    // monitor stops only after the recording has finished.
                    this.waveDataModel.StopRecord(new Action(this.waveDataModel.StopMonitor));
                }
                else
                {
                    this.waveDataModel.StopMonitor();
                }
            }
            return base.CancelTest();
        }

        public override MelviRix.Message.ErrorCode CloseTest()
        {
            MelviRix.Message.ErrorCode result = base.CloseTest();
            // Pending wave block loads are cancelled before the display settings are saved, so no
            // late load runs against a closed test.
            this.FinializeVirtualProvider();
            // Each display setting is saved only for the side that the mode actually recorded.
            if (this.TestMode != MultiIntervalTestMode.HighSpeed)
            {
                base.SaveDisplaySetting();
            }
            if (this.TestMode != MultiIntervalTestMode.LowSpeed)
            {
                this.SaveWaveDisplaySetting(false);
            }
            return result;
        }

        /// <summary>
        /// Live wave recording is set up only when IsWaveDeviceValid is true and the data is not
        /// offline. Otherwise the method goes straight to the base start.
        /// </summary>
        public override MelviRix.Message.ErrorCode StartTest()
        {
            // Reset before monitoring starts, so that OnExecute rebuilds the providers and
            // data-missed detection starts over.
            this.waveDataProvider = null;
            this.waveDataTempProvider = null;
            this.readyToStop = false;
            this.dataMissed = false;
            if (this.IsWaveDeviceValid() && !this.IsOfflineData())
            {
                // The host comes from the wave device's address, and the device type from its
                // numeric type code. Setup then gets the work folder, the sample rate in thousands
                // and the record time in minutes.
                string text = this.GeWaveDeviceSettingHost();
                DeviceSetting deviceSetting = this.GetWaveDeviceSetting();
                OsciDeviceType deviceType = this.ConvertDeviceType(deviceSetting);
                this.waveDataModel = new FastMonitorDataModel();
                // SampleRate / 1000 and RecordTime / 60 use integer division. For example, 100000
                // becomes 100 and 90 becomes 1.
                this.waveDataModel.Setup(text, deviceType, base.WorkFolder, 100, (int)(((TrendWaveStatisticTestSetting)this.MISetting).Device.SampleRate / 1000L), (int)(((TrendWaveStatisticTestSetting)this.MISetting).Device.RecordTime / 60L), this.TestMode == MultiIntervalTestMode.LowHighSpeed);
                // Provider-ready and data-updated run on the monitor's thread and only touch state
                // under waveDataLock. Split and status events forward to the UI or save settings.
                this.waveDataModel.OnDataProviderReadyEvent += this.OnWaveDataProviderReady;
                this.waveDataModel.OnDataSplitEvent += this.OnFastDataSplit;
                this.waveDataModel.OnDataUpdatedEvent += this.OnFastDataUpdated;
                this.waveDataModel.OnDeviceStatusChangedEvent += this.OnFastDeviceStatusChanged;
                // Data loss that the monitor detects is re-raised through this model's
                // DataMissedEvent with the monitor's sender.
                this.waveDataModel.DataMissedEvent += delegate(object sender, EventArgs args)
                {
                    EventHandler dataMissedEvent = this.DataMissedEvent;
                    if (dataMissedEvent != null)
                    {
                        dataMissedEvent(sender, args);
                    }
                };
            }
            // With a wave device, the callback runs after this method has returned. The caller
            // then gets Success, and the error code from the later base.StartTest is not seen by
            // the caller.
            MelviRix.Message.ErrorCode result = MelviRix.Message.ErrorCode.Success;
            if (this.waveDataModel != null)
            {
                // In this case the base test starts only after the device has been configured and
                // is monitoring. If that fails, an error is shown and the test does not start.
                this.StartWaveDeviceMonitorAsync(delegate
                {
                    result = base.StartTest();
                    // Only HighSpeed hides a progress indicator at this point.
                    if (this.TestMode == MultiIntervalTestMode.HighSpeed)
                    {
                        IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                        if (busyIndicator != null)
                        {
                            busyIndicator.HideProgressIndicator();
                        }
                    }
                });
            }
            else
            {
                result = base.StartTest();
            }
            return result;
        }

        public override MelviRix.Message.ErrorCode StopTest()
        {
            // Set before the base stop, so that OnExecute stops moving wave data during shutdown.
            this.readyToStop = true;
            MelviRix.Message.ErrorCode errorCode = base.StopTest();
            // Stopping the wave recorder is attempted only after the base stop reports Success and
            // the recorder is still running.
            if (errorCode == MelviRix.Message.ErrorCode.Success && this.waveDataModel != null && !this.waveDataModel.IsStopped())
            {
                if (this.waveDataModel.IsRecording())
                {
                    // The busy indicator stays up until the reload below has finished on the UI
                    // thread.
                    IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                    if (busyIndicator != null)
                    {
                        busyIndicator.ShowBusyIndicator();
                    }
                    this.waveDataModel.StopRecord(delegate
                    {
                        this.waveDataModel.StopMonitor();
                        // The wave file is reloaded on the UI thread, once the record and the
                        // monitor have both stopped.
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // LoadWaveDataFileInfo switches the wave view from the live provider
                            // to a file-backed virtual provider, and reloads the display setting
                            // stored in the file.
                            MelviRix.Message.ErrorCode loadResult = this.LoadWaveDataFileInfo(true, "");
                            busyIndicator.HideBusyIndicator();
                            if (loadResult != MelviRix.Message.ErrorCode.Success)
                            {
                                // A failed reload is reported in a dialog, but StopTest has
                                // already returned the base result.
                                MessageDialog.ShowError(Application.Current.MainWindow, loadResult, new object[0]);
                            }
                        }), DispatcherPriority.ContextIdle, new object[0]);
                    });
                }
                else
                {
                    // When the recorder was monitoring but not recording, there is no file to
                    // reload, and only the monitor is stopped.
                    this.waveDataModel.StopMonitor();
                }
            }
            return errorCode;
        }

        protected override void OnExecute()
        {
            // Outside HighSpeed, the base loop handles trend data and status. The wave handling
            // below runs in every mode once a recorder exists.
            if (this.TestMode != MultiIntervalTestMode.HighSpeed)
            {
                base.OnExecute();
            }
            else
            {
                // In HighSpeed mode there is no trend loop from the base class, so the status is
                // refreshed only every 5th tick.
                if (this.timerCount % 5L == 0L)
                {
                    this.UpdateTestStatus();
                }
                this.timerCount += 1L;
            }
            // Wave work runs only while the test is running, a recorder exists and StopTest has
            // not begun.
            if (TestRunnerStatusHelper.IsTestRunning(this.testStatus) && this.waveDataModel != null && !this.readyToStop)
            {
                // The display provider is created lazily, on the first timer tick after the device
                // has produced the temporary provider. Both providers are read under waveDataLock
                // because the device callbacks run on another thread.
                if (this.waveDataProvider == null)
                {
                    lock (this.waveDataLock)
                    {
                        if (this.waveDataTempProvider != null)
                        {
                            // The size of the display provider is RecordTime × SampleRate, capped
                            // at 30,000,000 samples. For example, 600 × 100000 = 60,000,000 is cut
                            // down to 30,000,000. The cap is applied before the cast to int.
                            int num = (int)System.Math.Min(((TrendWaveStatisticTestSetting)this.setting).Device.RecordTime * ((TrendWaveStatisticTestSetting)this.setting).Device.SampleRate, 30000000L);
                            if (num > 30000000)
                            {
                                num = 30000000;
                            }
                            // The display provider starts at sample 0 with the temporary
                            // provider's origin time, so the two providers share numbering and
                            // timing.
                            this.waveDataProvider = this.CreateWaveDataProvider(this.waveDevice, this.waveDataTempProvider.OriginTime, 0L, num);
                            // The default wave layout is built once the provider exists, because
                            // the layout needs the provider's tags.
                            this.ConstructWaveDisplaySetting();
                            this.SubVirtualDev = new TestVirtualDevice(((Node)this.Setting).ID);
                            this.SubVirtualDev.Setup(this.waveDataProvider);
                            this.scriptRunner.SubVirtualDev = this.SubVirtualDev;
                        }
                    }
                    // The ready event is raised outside the lock, so handlers that read the
                    // provider do not block the device thread.
                    if (this.waveDataProvider != null)
                    {
                        EventHandler waveDataProviderReady = this.WaveDataProviderReady;
                        if (waveDataProviderReady != null)
                        {
                            waveDataProviderReady(this, null);
                        }
                    }
                }
                else
                {
                    int num2;
                    lock (this.waveDataLock)
                    {
                        // Int32.MaxValue lifts the per-call batch limit, so one tick copies
                        // everything that is pending.
                        num2 = ((this.waveDataTempProvider != null) ? this.CopyWaveProviderData(this.waveDataTempProvider, this.waveDataProvider, 2147483647, true) : 0);
                    }
                    // Listeners are told about new wave data only when at least one sample was
                    // moved on this tick.
                    if (num2 > 0)
                    {
                        EventHandler waveDataUpdated = this.WaveDataUpdated;
                        if (waveDataUpdated != null)
                        {
                            waveDataUpdated(this, null);
                        }
                    }
                    // Free space is checked every 50 ticks. The threshold of 1024 is in MB,
                    // because GetFreeDiskSize returns megabytes.
                    if (this.timerCount % 50L == 0L && this.GetFreeDiskSize() < 1024L)
                    {
                        EventHandler lackDiskSpaceEvent = this.LackDiskSpaceEvent;
                        if (lackDiskSpaceEvent != null)
                        {
                            lackDiskSpaceEvent(this, null);
                        }
                    }
                }
            }
        }

        protected override MelviRix.Message.ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            MelviRix.Message.ErrorCode errorCode = MelviRix.Message.ErrorCode.Success;
            // HighSpeed records no trend data, so Success is returned with a null provider and the
            // base history loader is never called.
            provider = null;
            if (this.TestMode != MultiIntervalTestMode.HighSpeed)
            {
                errorCode = base.ConstructHistoryDataProvider(out provider);
            }
            return errorCode;
        }

        public override bool StoreTestSetting()
        {
            ((TrendStatisticTestSetting)this.MISetting).StoreExtData();
            return true;
        }

        public virtual void CalcMetrics(List<int> metricIndexes)
        {
            // The cursors are refreshed first, so the script computes metrics on the current
            // cursor ranges.
            this.UpdateVirutalDeviceCursor();
            List<double> list;
            List<string> list2;
            // The current measure values and levels are read from the setting's data source. The
            // script may change them in place.
            this.MakeMetrics(out list, out list2);
            // The new values are written back to the data source only when the script reports
            // success.
            if (this.scriptRunner.CalcMetrics(metricIndexes, list, list2))
            {
                this.UpdateMetrics(list, list2);
            }
        }

        /// <summary>
        /// If no load is needed, action runs at once on the caller's thread. Otherwise it runs
        /// later on the UI dispatcher, and only after a successful load. If the load fails or is
        /// cancelled, action never runs.
        /// </summary>
        public override void ExecAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            VirtualDataProvider virtualDataProvider = this.provider as VirtualDataProvider;
            if (virtualDataProvider != null && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                // EnsureDataLoadedAsync takes three callbacks: a progress callback, a callback for
                // when the load starts, and one for when it ends with the started, cancelled and
                // succeeded flags.
                virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB, delegate(double progress)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator((int)progress, "");
                    }
                }, delegate
                {
                    // A shared counter keeps one progress bar showing across overlapping loads. It
                    // is hidden only when the last load that started has finished.
                    if (this.progressBarShowNum <= 0)
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.ShowProgressIndicator("正在获取数据...");
                        }
                    }
                    this.progressBarShowNum++;
                }, delegate(bool started, bool cancelled, bool succeed)
                {
                    // The counter goes down only for loads that actually started, which keeps it
                    // paired with the increment in the start callback.
                    if (started)
                    {
                        this.progressBarShowNum--;
                        if (this.progressBarShowNum <= 0)
                        {
                            if (busyIndicator != null)
                            {
                                busyIndicator.HideProgressIndicator();
                            }
                        }
                    }
                    if (!cancelled)
                    {
                        // Both the error dialog and action are dispatched to the UI thread,
                        // because the completion callback may come from a loader thread.
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (!succeed)
                            {
                                bool flag = false;
                                string @string = MelviRix.Message.ResourceHelper.Helper.GetString("IDS_Error");
                                // The read error is not shown if an error dialog is already open,
                                // so failures that repeat do not stack dialogs.
                                for (int i = 0; i < Application.Current.Windows.Count; i++)
                                {
                                    Window window = Application.Current.Windows[i];
                                    flag = (window is CustomDialog && window.Title == @string);
                                    if (flag)
                                    {
                                        break;
                                    }
                                }
                                if (!flag)
                                {
                                    MessageDialog.ShowError(Application.Current.MainWindow, MelviRix.Message.ErrorCode.ReadDataError, new object[0]);
                                }
                            }
                            else
                            {
                                if (action != null)
                                {
                                    action();
                                }
                            }
                        }), new object[0]);
                    }
                }, requestSourceId);
                return;
            }
            action();
        }

        protected override bool LoadDisplaySetting()
        {
            // The trend result of the base class is returned. A wave setting that fails to load is
            // rebuilt from the tags, and that outcome does not affect the return value.
            bool result = base.LoadDisplaySetting();
            string fileName = this.MakeWaveDataFilePath(0);
            if (!this.waveDispSetting.Load(fileName))
            {
                this.ConstructWaveDisplaySetting();
            }
            return result;
        }

        /// <summary>
        /// Called with true from OnFastDataSplit during recording, and with false from CloseTest.
        /// </summary>
        public void SaveWaveDisplaySetting(bool realtime)
        {
            // When realtime is false, only the current wave file gets the unsplit setting.
            if (!realtime)
            {
                if (!string.IsNullOrEmpty(this.waveFile.CurrentFilePath))
                {
                    this.waveDispSetting.Save(this.waveFile.CurrentFilePath);
                }
                return;
            }
            // When realtime is true, every split wave file gets its own display setting. Marks and
            // cursors are re-based to the file's own sample range. Stepping stops at the first
            // missing file index, or at the first file whose header cannot be read.
            int num = 0;
            long num2 = 0L;
            long num3 = 0L;
            while (true)
            {
                // Files are numbered from 0 upwards. Because num2 runs on as a global sample
                // number, a file with index n starts right after the last sample of file n-1.
                string fileName = this.MakeWaveDataFilePath(num++);
                if (!File.Exists(fileName))
                {
                    break;
                }
                List<TagInfo> tags = null;
                List<double> list = null;
                List<double> list2 = null;
                long num4 = -1L;
                DateTime originTime = default(DateTime);
                double num5 = 1.0;
                int num6 = 0;
                // Only the sample count of the file (num6) is used below. The other header values
                // are read and then ignored.
                if (this.waveFile.ReadWaveDataFileInfo(fileName, ((TrendWaveStatisticTestSetting)this.setting).Device, out tags, out num4, out originTime, out num5, out num6, out list, out list2) != MelviRix.Message.ErrorCode.Success)
                {
                    return;
                }
                // This file covers the global sample numbers num2..num3. For example, the first
                // file with 1000 samples covers 0..999, and the next one starts at 1000.
                num3 = num2 + (long)num6 - 1L;
                DisplaySetting displaySetting = DisplaySetting.Clone(this.waveDispSetting, false);
                foreach (KeyValuePair<int, DataMark> current in this.waveDispSetting.dataMarks)
                {
                    DataMark value = current.Value;
                    if (value.dataNo >= num2 && value.dataNo <= num3)
                    {
                        // A mark is copied only when it falls inside this file's global range, and
                        // it is re-based to the first sample of the file.
                        displaySetting.AddMark(base.ConvertDataMark(value, num2, value.groupMask));
                    }
                }
                // A cursor that falls outside this file's range is reset to -1, meaning not
                // placed.
                if (displaySetting.groups[0].cursorA < num2 || displaySetting.groups[0].cursorA > num3)
                {
                    displaySetting.groups[0].cursorA = -1L;
                }
                if (displaySetting.groups[0].cursorB < num2 || displaySetting.groups[0].cursorB > num3)
                {
                    displaySetting.groups[0].cursorB = -1L;
                }
                // Each split file gets its own setting saved under the file's own name.
                displaySetting.Save(fileName);
                num2 = num3 + 1L;
            }
        }

        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            // This runs when the base trend provider becomes ready. The script is prepared only
            // once data exists, so VirtualDev binds to a provider that holds samples.
            IDataProvider dataProvider = base.GetDataProvider();
            // The script and device sync start only after the trend provider holds at least one
            // sample.
            if (dataProvider.DataNum > 0)
            {
                this.VirtualDev.Setup(base.GetDataProvider());
                this.SetupScript();
                this.StartScript();
                if (this.waveDataModel != null)
                {
                    // The recorder is told the trend origin time, so both streams share a time
                    // base.
                    this.waveDataModel.SyncDataProvider(dataProvider.OriginTime);
                }
            }
        }

        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            // Script handling runs only when some listener subscribes to OnTestAutoStopEvent, and
            // only while the test is running.
            if (this.OnTestAutoStopEvent != null)
            {
                if (base.IsTestRunning())
                {
                    // The channel data of the virtual device is refreshed before the script runs,
                    // so the script reads the newest trend samples.
                    this.VirtualDev.UpdateChData();
                    if (this.OnTestAutoStopEvent != null)
                    {
                        bool flag = false;
                        List<int> list = new List<int>();
                        // showMessage is cleared before each run, so a message appears only if
                        // this run of the script asks for it again.
                        this.scriptMessage.showMessage = false;
                        // The script can ask for metrics and for an auto-stop. The dialog-click
                        // flags are cleared after each run, so a click is passed to the script
                        // only once.
                        this.scriptRunner.ExecuteScript(ref flag, ref list, ref this.scriptMessage, null);
                        this.scriptMessage.cancelButtonClicked = false;
                        this.scriptMessage.closeButtonClicked = false;
                        this.scriptMessage.okButtonClicked = false;
                        this.scriptMessage.dialogClosed = false;
                        // A non-empty list means the script asked for these metric indexes to be
                        // recalculated.
                        if (list.Count > 0)
                        {
                            this.CalcMetrics(list);
                        }
                        if (this.OnScriptMessagEvent != null)
                        {
                            this.OnScriptMessagEvent(this, null);
                        }
                        // The flag is the script's auto-stop request, passed to the panel through
                        // OnTestAutoStopEvent.
                        if (flag)
                        {
                            this.OnTestAutoStopEvent(this, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This runs on the fast monitor's thread. It builds the temporary provider that
        /// OnFastDataUpdated fills and that OnExecute drains, all under waveDataLock. In HighSpeed
        /// mode the sender holds the communication start time. Otherwise the wave data is aligned
        /// to the trend provider's origin time.
        /// </summary>
        private bool OnWaveDataProviderReady(object sender, out DateTime jobTime)
        {
            lock (this.waveDataLock)
            {
                // The device is captured here so that OnExecute can later build the display
                // provider with the same channel layout.
                this.waveDevice = this.waveDataModel.GetDevice();
                DateTime communicationBeginTime;
                if (this.TestMode == MultiIntervalTestMode.HighSpeed)
                {
                    // In HighSpeed mode the sender must be a boxed DateTime, otherwise the cast
                    // throws.
                    communicationBeginTime = (DateTime)sender;
                }
                else
                {
                    communicationBeginTime = this.provider.OriginTime;
                }
                // The temporary buffer holds 20,000,000 samples when the device has 4 or fewer
                // channels, and 2,000,000 when it has more.
                int maxDataNum = (this.waveDevice.Channels.Count <= 4) ? 20000000 : 2000000;
                this.waveDataTempProvider = this.CreateWaveDataProvider(this.waveDevice, communicationBeginTime, 0L, maxDataNum);
            }
            // The jobTime output is the current time, and the method always returns true.
            jobTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Runs when the recorder reports a split. The original sender and args are forwarded to
        /// WaveDataFileSplitted, whether or not a split happened.
        /// </summary>
        private void OnFastDataSplit(object sender, EventArgs args)
        {
            // The sender must be a boxed bool that tells whether a file split happened.
            bool split = (bool)sender;
            if (split)
            {
                // On a real split, each split file gets its re-based marks and cursors through the
                // realtime save.
                this.SaveWaveDisplaySetting(true);
            }
            EventHandler waveDataFileSplitted = this.WaveDataFileSplitted;
            if (waveDataFileSplitted == null)
            {
                return;
            }
            waveDataFileSplitted(sender, args);
        }

        /// <summary>
        /// Moves newly received fast samples into the temporary provider without compressing them.
        /// OnExecute later copies them into the display provider and compresses them there.
        /// </summary>
        private bool OnFastDataUpdated(object sender, out DateTime jobTime)
        {
            jobTime = DateTime.Now;
            lock (this.waveDataLock)
            {
                if (this.waveDataTempProvider != null)
                {
                    IDataProvider dataProvider = this.waveDataModel.GetDataProvider();
                    // Samples are moved into the temporary provider uncompressed. OnExecute
                    // compresses them later, when it copies them on.
                    this.CopyWaveProviderData(dataProvider, this.waveDataTempProvider, 2147483647, false);
                }
            }
            return true;
        }

        private void OnFastDeviceStatusChanged(object sender, EventArgs args)
        {
            // The sender is a boxed CommStatus. Only CommFailed leads to an action, and the dialog
            // is dispatched to the UI thread.
            if ((CommStatus)sender == CommStatus.CommFailed)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // The dialog text includes the name of the wave device setting.
                    DeviceSetting waveDeviceSetting = this.GetWaveDeviceSetting();
                    MessageDialog.ShowError(Application.Current.MainWindow, string.Format("由于{0}设备通信失败，{0}的记录停止。", waveDeviceSetting.Name));
                }), new object[0]);
            }
        }

        /// <summary>
        /// Returns the free space, in MB, of the drive that holds DataFolder. If no drive root
        /// matches, it returns long.MaxValue / 1 MB, which is never treated as low.
        /// </summary>
        private long GetFreeDiskSize()
        {
            long result = 9223372036854775807L;
            // The root is compared with DriveInfo names, ignoring case. A relative DataFolder has
            // an empty root, so no drive matches and the MaxValue fallback is used.
            string pathRoot = Path.GetPathRoot(base.ServerDataModel.SystemSetting.DataFolder);
            DriveInfo[] drives = DriveInfo.GetDrives();
            for (int i = 0; i < drives.Length; i++)
            {
                DriveInfo driveInfo = drives[i];
                if (string.Equals(pathRoot, driveInfo.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // TotalFreeSpace is free space on the whole drive, not the space left for the
                    // current user.
                    result = driveInfo.TotalFreeSpace;
                    break;
                }
            }
            // For example, 2,147,483,648 bytes / 1024 / 1024 = 2048 MB.
            return result / 1024L / 1024L;
        }

        protected void ResetDisplaySetting()
        {
            // Every trend group is set back to one sample per line. ResetTest and CancelTest call
            // this before the base class acts.
            for (int i = 0; i < this.displaySetting.groups.Length; i++)
            {
                this.displaySetting.groups[i].dataPerLine = 1;
            }
        }

        protected void GenerateTrendStatisticSync(int monitorGroupNo, int groupNo, long cursorA, long cursorB, long processed, long total, List<StatisticResult> statisticResults, Action<int> reportProgress)
        {
            DataStatistics dataStatistics = new DataStatistics();
            // Setup ties the statistics to the base trend provider and display setting.
            // monitorGroupNo sets the result's group number, 1 or 2, as passed by the caller.
            dataStatistics.Setup(monitorGroupNo, this.provider, groupNo, this.displaySetting);
            // processed is passed by value into this method. Its advance inside
            // GenerateStatisticResult therefore does not reach the caller, which is why the caller
            // passes the starting offset itself.
            statisticResults.Add(dataStatistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress, false));
        }

        protected void GenerateWaveStatisticSync(int monitorGroupNo, int groupNo, long cursorA, long cursorB, long processed, long total, List<StatisticResult> statisticResults, Action<int> reportProgress)
        {
            DataStatistics dataStatistics = new DataStatistics();
            // The same as the trend version, but it reads the wave provider and the wave display
            // setting. Callers always pass wave group 0.
            dataStatistics.Setup(monitorGroupNo, this.waveDataProvider, groupNo, this.waveDispSetting);
            statisticResults.Add(dataStatistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress, false));
        }

        protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo, int skipDataNum, int stepDataNum, Action postAction = null)
        {
            bool result = false;
            // Only virtual providers are exported. Any other provider returns false at once, with
            // no worker, no dialog and no postAction call.
            if (provider is VirtualDataProvider)
            {
                string text = "正在保存CSV数据...";
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.ShowProgressIndicator(text);
                }
                work.DoWork += delegate(object s, DoWorkEventArgs args)
                {
                    // The tester name is read from the setting inside DoWork, so it is read on the
                    // worker thread.
                    args.Result = WorkPanelMultiIntervalTestRunnerDataModel.SaveCSVDataFile(work, csvSetting, provider, displaySetting, startNo, endNo, skipDataNum, stepDataNum, this.Setting.Tester);
                };
                work.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                    }
                };
                work.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    // A failure is reported unless the export is silent. Either way the completion
                    // step then runs.
                    if (!(bool)args.Result && !csvSetting.silent)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, MelviRix.Message.ErrorCode.ExportCSVFailed, new object[0]);
                    }
                    // postAction runs even after a failed export. Only when no postAction is given
                    // is csvSetting.finished set, for callers that poll it.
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
                // true means the export was started, not that it succeeded. The real outcome
                // arrives in RunWorkerCompleted.
                result = true;
            }
            return result;
        }

        protected static bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo, int skipDataNum, int stepDataNum, string tester)
        {
            bool result = false;
            try
            {
                DateTime dateTime;
                // The header times are taken at the first exported sample, after the skip, and at
                // endNo.
                provider.GetTime(startNo + (long)skipDataNum, out dateTime);
                DateTime dateTime2;
                provider.GetTime(endNo, out dateTime2);
                // Skip is applied from startNo, and then every stepDataNum-th sample is written.
                // For example, startNo = 0, endNo = 99, skip 10 and step 4 gives 90 samples and 23
                // rows. stepDataNum must not be 0.
                int num = (int)(endNo - startNo + 1L - (long)skipDataNum);
                if (num < 0)
                {
                    num = 0;
                }
                int num2 = num / stepDataNum;
                if (num > 0 && num % stepDataNum != 0)
                {
                    num2++;
                }
                int num3 = 0;
                // The header interval is the provider interval times the step. For example, 0.01 s
                // with step 4 gives 0.04 s, and dataNum is the row count computed above.
                CSVWriter cSVWriter = new CSVWriter(new CSVFileSetting
                {
                    StartTime = dateTime,
                    EndTime = dateTime2,
                    StartUser = tester,
                    StopUser = tester,
                    dataNum = new int?(num2),
                    Interval = new double?(provider.Interval * (double)stepDataNum)
                });
                cSVWriter.Open(csvSetting.exportPath);
                cSVWriter.SoftwareName = "DAQTest";
                cSVWriter.SoftwareVersion = WorkPanelMultiIntervalTestRunnerDataModel.GetVersionString();
                cSVWriter.FileHeaderOutput = csvSetting.exportFileHeader;
                cSVWriter.AlarmDataOutput = csvSetting.exportAlarm;
                List<ExportSetting> list = new List<ExportSetting>();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    GroupSetting groupSetting = displaySetting.groups[i];
                    // A group is exported only if it is in use and DisplaySettingHelper confirms
                    // that its channels exist in the provider.
                    if (groupSetting.use && DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, i))
                    {
                        WaveSetting[] waves = displaySetting.groups[i].waves;
                        for (int j = 0; j < waves.Length; j++)
                        {
                            WaveSetting waveSetting = waves[j];
                            // A wave is exported only if the provider has a tag for its logical
                            // channel.
                            if (waveSetting.use && waveSetting.logicalChNo >= 0L && provider.Tags.FirstOrDefault((TagInfo tag) => tag.channelInfo.no == waveSetting.logicalChNo) != null)
                            {
                                list.Add(new ExportSetting
                                {
                                    GroupName = groupSetting.groupName,
                                    Index = (int)waveSetting.index,
                                    Channel = (int)waveSetting.logicalChNo
                                });
                            }
                        }
                    }
                }
                // The header is written with the same column list that every row uses afterwards.
                cSVWriter.WriteHeader(provider, (long)num2, list);
                int num4 = 0;
                // The loop starts after the skip and moves by the step. It ends at endNo,
                // inclusive.
                for (long num5 = startNo + (long)skipDataNum; num5 <= endNo; num5 += (long)stepDataNum)
                {
                    cSVWriter.AppendOneData(provider, num5, list);
                    num3++;
                    // Progress is reported only when the whole-number percentage rises, so there
                    // are at most about 100 reports.
                    int num6 = (int)((double)num3 * 100.0 / (double)num2);
                    if (num6 > num4)
                    {
                        num4 = num6;
                        if (work != null)
                        {
                            work.ReportProgress(num4);
                        }
                    }
                }
                cSVWriter.Close();
                result = true;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to export csv file");
            }
            return result;
        }

        protected static string GetVersionString()
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            return string.Format("{0}.{1:00}.{2:00}", version.Major, version.Minor, version.Revision);
        }

        protected bool SaveTrendBinaryDataFileAsync(string path, long startNo, long endNo, Action postAction)
        {
            bool result = false;
            // Like the CSV save, this runs only for a virtual trend provider. Otherwise it returns
            // false without starting anything.
            if (this.provider is VirtualDataProvider)
            {
                string text = "保存趋势数据中...";
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.ShowProgressIndicator(text);
                }
                work.DoWork += delegate(object s, DoWorkEventArgs args)
                {
                    args.Result = this.SaveTrendBinaryDataFile(work, path, startNo, endNo);
                };
                work.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                    }
                };
                work.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    // Unlike the CSV export, postAction runs only on success. A failure shows the
                    // binary export error instead.
                    if ((bool)args.Result)
                    {
                        if (postAction != null)
                        {
                            postAction();
                        }
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, MelviRix.Message.ErrorCode.ExportBinaryFailed, new object[0]);
                    }
                };
                work.RunWorkerAsync();
                result = true;
            }
            return result;
        }

        protected bool SaveTrendBinaryDataFile(BackgroundWorker work, string path, long startNo, long endNo)
        {
            VirtualDataProvider virtualDataProvider = this.provider as VirtualDataProvider;
            // Data is written in blocks of 10,000 samples. The writer is reopened for each block,
            // and the loop stops at the first failed write.
            int num = 10000;
            // The file provider holds one block at a time, and its numbering starts at startNo's
            // time. The block size matches the chunk size used below.
            FileDataProvider fileDataProvider = WorkPanelMultiIntervalTestRunnerDataModel.CreateFileDataProvider(virtualDataProvider, num, startNo);
            string filePath = path;
            // Any existing file is deleted and an empty one created, so the data is never appended
            // to an old export.
            bool flag = WorkPanelMultiIntervalTestRunnerDataModel.CreateDataFile(filePath);
            if (flag)
            {
                flag = fileDataProvider.OpenWriter(filePath);
                if (flag)
                {
                    // The info header is written once, in its own open and close, before any data
                    // block.
                    flag = fileDataProvider.WriteInfo();
                    fileDataProvider.CloseWriter();
                }
                if (flag)
                {
                    long num2 = startNo;
                    while (num2 <= endNo && flag)
                    {
                        IDataProvider tempProvider = null;
                        long num3 = num2 + (long)num - 1L;
                        if (num3 > endNo)
                        {
                            num3 = endNo;
                        }
                        // GetData puts the range into a fresh temporary provider, and AppendData
                        // then adds it to the file provider's buffer.
                        virtualDataProvider.GetData(num2, num3, ref tempProvider);
                        fileDataProvider.AppendData(tempProvider);
                        flag = fileDataProvider.OpenWriter(filePath);
                        if (flag)
                        {
                            flag = fileDataProvider.WriteData();
                            fileDataProvider.CloseWriter();
                        }
                        num2 += (long)num;
                        // The percentage can go past 100 on the last partial block. For example,
                        // 0..14999 in blocks of 10,000 reports 66, then 133.
                        work.ReportProgress((int)((num2 - startNo) * 100L / (endNo - startNo + 1L)));
                    }
                }
                if (flag)
                {
                    // The marks are merged only after every block has been written.
                    fileDataProvider.MergeMarkFile();
                }
            }
            return flag;
        }

        protected static FileDataProvider CreateFileDataProvider(VirtualDataProvider data, int maxDataNum, long startNo)
        {
            List<TagInfo> tags = data.Tags;
            double interval = data.Interval;
            // The time of startNo is OriginTime plus (startNo - OriginNo) × interval. For example,
            // OriginNo 0, interval 0.5 s and startNo 120 give 60 s later.
            DateTime originTime = data.OriginTime.AddSeconds((double)(startNo - data.OriginNo) * interval);
            // The new provider numbers its samples from 0, so the exported file starts at sample 0
            // whatever startNo was.
            return new FileDataProvider(tags, 0L, originTime, interval, maxDataNum, true, false, true, null);
        }

        protected static bool CreateDataFile(string dataFilePath)
        {
            bool result = false;
            try
            {
                // A failure in the delete or the create is logged and returns false. The export
                // then stops before it writes anything.
                if (File.Exists(dataFilePath))
                {
                    File.Delete(dataFilePath);
                }
                File.Create(dataFilePath).Close();
                result = true;
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception);
            }
            return result;
        }

        protected bool SaveWaveBinaryDataFileAsync(string path, long startNo, long endNo, Action postAction)
        {
            bool result = false;
            // Only a virtual, file-backed wave provider is exported, so a live provider returns
            // false and starts nothing.
            if (this.waveDataProvider is VirtualDataProvider)
            {
                string text = "保存波形数据中...";
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.ShowProgressIndicator(text);
                }
                work.DoWork += delegate(object s, DoWorkEventArgs args)
                {
                    args.Result = this.SaveWaveBinaryDataFile(work, path, startNo, endNo);
                };
                work.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                    }
                };
                work.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    // postAction runs only on success. A failure shows the binary export error.
                    if ((bool)args.Result)
                    {
                        if (postAction != null)
                        {
                            postAction();
                        }
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, MelviRix.Message.ErrorCode.ExportBinaryFailed, new object[0]);
                    }
                };
                work.RunWorkerAsync();
                result = true;
            }
            return result;
        }

        protected bool SaveWaveBinaryDataFile(BackgroundWorker work, string path, long startNo, long endNo)
        {
            bool result = false;
            // The export re-reads the raw bytes from wave file 0, in blocks of 500,000 samples per
            // tag. The vertical resolution and offset of each tag must be readable, otherwise
            // nothing is written.
            WVFDataFileReader wVFDataFileReader = new WVFDataFileReader(this.MakeWaveDataFilePath(0));
            result = wVFDataFileReader.ReadHeader();
            if (result)
            {
                result = true;
                int num = 500000;
                int tagNum = this.waveDataProvider.TagNum;
                // The start time is found as in CreateFileDataProvider. Here the writer keeps
                // startNo as its first sample number, while the trend export starts at 0.
                DateTime originTime = this.waveDataProvider.OriginTime.AddSeconds((double)(startNo - this.waveDataProvider.OriginNo) * this.waveDataProvider.Interval);
                List<double> list = new List<double>();
                List<double> list2 = new List<double>();
                // The resolution and offset of every tag are collected before writing. A missing
                // tag stops the export with false.
                for (int i = 0; i < tagNum && result; i++)
                {
                    WVFTagInfo wVFTagInfo = null;
                    wVFDataFileReader.GetTagInfo(i, ref wVFTagInfo);
                    if (wVFTagInfo != null)
                    {
                        list.Add(wVFTagInfo.vResolution);
                        list2.Add(wVFTagInfo.vOffset);
                    }
                    else
                    {
                        result = false;
                    }
                }
                if (result)
                {
                    try
                    {
                        WVFFileDataProvider wVFFileDataProvider = new WVFFileDataProvider(this.waveDataProvider.Tags, startNo, originTime, this.waveDataProvider.Interval, num, list, list2);
                        // The writer is given the target path and that path's directory.
                        wVFFileDataProvider.OpenWriter(path, Path.GetDirectoryName(path));
                        long i2 = startNo;
                        while (i2 <= endNo && result)
                        {
                            int num2 = (int)(endNo - i2 + 1L);
                            if (num2 > num)
                            {
                                num2 = num;
                            }
                            for (int j = 0; j < tagNum; j++)
                            {
                                byte[] array = null;
                                // ReadData can shorten num2. The loop moves forward by the count
                                // that was actually read.
                                wVFDataFileReader.ReadData(j, i2, num2, out num2, out array);
                                wVFFileDataProvider.AppendData(j, i2, array);
                            }
                            i2 += (long)num2;
                            // Progress is worked out in double here, as the share of the range
                            // covered so far.
                            work.ReportProgress((int)((i2 - startNo) * 100.0 / (double)(endNo - startNo + 1L)));
                        }
                        wVFFileDataProvider.CloseWriter();
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.Message + ex.StackTrace);
                    }
                }
            }
            return result;
        }

        protected virtual void StartScript()
        {
            // Starting and stopping the script are both tied to an auto-stop listener, the same
            // condition as running the script in OnDataUpdatedEvent.
            if (this.OnTestAutoStopEvent != null)
            {
                this.scriptRunner.StartScript();
            }
        }

        protected virtual void StopScript()
        {
            if (this.OnTestAutoStopEvent != null)
            {
                this.scriptRunner.StopScript();
            }
        }

        protected virtual void SetupScript()
        {
            Dictionary<string, double> dictionary = new Dictionary<string, double>();
            // Numeric parameters are passed to the script by name. For the name gain, the value
            // 2.5 is passed as 2.5, while the value fast fails to parse and is left out. With
            // repeated names, the first value wins.
            foreach (TestParamItem current in ((TrendStatisticTestSetting)this.setting).paramSource)
            {
                double num;
                if (!dictionary.ContainsKey(current.ParamName) && double.TryParse(current.ParamValue, out num))
                {
                    dictionary.Add(current.ParamName, num);
                }
            }
            this.scriptRunner.Setup(this.TestScript, this.VirtualDev, dictionary, null);
        }

        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            // The two lists run parallel to dataSource. Index i holds the parsed measure value and
            // the level text of entry i.
            metrics = new List<double>();
            levels = new List<string>();
            for (int i = 0; i < ((TrendStatisticTestSetting)this.setting).dataSource.Count; i++)
            {
                metrics.Add(DataConvertor.StringToDouble(((TrendStatisticTestSetting)this.setting).dataSource[i].MeasureValue));
                levels.Add(((TrendStatisticTestSetting)this.setting).dataSource[i].TestLevel);
            }
        }

        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            // Values are written back by index into dataSource, using each entry's decimal
            // position for formatting. So metrics must not hold more entries than dataSource.
            for (int i = 0; i < metrics.Count; i++)
            {
                TestMetricItem testMetricItem = ((TrendStatisticTestSetting)this.setting).dataSource[i];
                testMetricItem.MeasureValue = DataConvertor.DoubleToString(metrics[i], (int)testMetricItem.DeciPos);
                testMetricItem.TestLevel = levels[i];
            }
        }

        /// <summary>
        /// Both virtual devices use indexes relative to their provider's OriginNo. For example,
        /// cursorA 700, cursorB 300 and OriginNo 100 give A = 200 and B = 600.
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            long num = this.displaySetting.groups[0].cursorA;
            long num2 = this.displaySetting.groups[0].cursorB;
            if (this.provider != null)
            {
                if (num <= num2)
                {
                    // The cursors are ordered so that A ≤ B, then converted to indexes relative to
                    // the provider's OriginNo.
                    this.VirtualDev.CursorAIndex = (int)(num - this.provider.OriginNo);
                    this.VirtualDev.CursorBIndex = (int)(num2 - this.provider.OriginNo);
                }
                else
                {
                    this.VirtualDev.CursorAIndex = (int)(num2 - this.provider.OriginNo);
                    this.VirtualDev.CursorBIndex = (int)(num - this.provider.OriginNo);
                }
            }
            num = this.waveDispSetting.groups[0].cursorA;
            num2 = this.waveDispSetting.groups[0].cursorB;
            if (this.waveDataProvider != null)
            {
                if (num <= num2)
                {
                    this.SubVirtualDev.CursorAIndex = (int)(num - this.waveDataProvider.OriginNo);
                    this.SubVirtualDev.CursorBIndex = (int)(num2 - this.waveDataProvider.OriginNo);
                }
                else
                {
                    this.SubVirtualDev.CursorAIndex = (int)(num2 - this.waveDataProvider.OriginNo);
                    this.SubVirtualDev.CursorBIndex = (int)(num - this.waveDataProvider.OriginNo);
                }
            }
        }

        protected virtual MelviRix.Message.ErrorCode ConstructWaveHistoryDataProvider(string filePath, out IDataProvider data)
        {
            data = null;
            List<TagInfo> list = null;
            List<double> list2 = null;
            List<double> list3 = null;
            long originNo = -1L;
            DateTime originTime = default(DateTime);
            double interval = 1.0;
            int num = 0;
            // The header gives the tags, first sample number, origin time, interval, sample count
            // and per-channel scale and offset values. The provider is built from them.
            MelviRix.Message.ErrorCode errorCode = this.waveFile.ReadWaveDataFileInfo(filePath, ((TrendWaveStatisticTestSetting)this.setting).Device, out list, out originNo, out originTime, out interval, out num, out list2, out list3);
            if (errorCode == MelviRix.Message.ErrorCode.Success)
            {
                int num2 = 200000;
                // Loads data in blocks of 200,000 samples, on demand, through
                // OnReqBlockWaveDataFromFile.
                VirtualDataProvider virtualDataProvider = new VirtualDataProvider(list, originNo, originTime, interval, num, num2, false, true, list2, list3);
                virtualDataProvider.ReqDataEvent += this.OnReqBlockWaveDataFromFile;
                data = virtualDataProvider;
            }
            return errorCode;
        }

        /// <summary>
        /// Block data is accepted only if the reader returns exactly the range that was requested.
        /// On a partial read the adjusted range is still passed back, but the result is reported as
        /// failed.
        /// </summary>
        private bool OnReqBlockWaveDataFromFile(object sender, ref long start, ref long end, out byte[] data)
        {
            long value = start;
            long value2 = end;
            byte[] array = null;
            data = null;
            bool flag = this.OnReqBlockWaveDataFromFileImpl(sender, ref value, ref value2, out array);
            if (flag)
            {
                if (value == start && value2 == end)
                {
                    data = array;
                }
                else
                {
                    flag = false;
                }
            }
            start = value;
            end = value2;
            return flag;
        }

        /// <summary>
        /// Reads one block through waveFile. On success the reader may have changed start and end
        /// to the range it actually covered.
        /// </summary>
        private bool OnReqBlockWaveDataFromFileImpl(object sender, ref long start, ref long end, out byte[] data)
        {
            data = null;
            long value = start;
            long value2 = end;
            byte[] array = null;
            MelviRix.Message.ErrorCode errorCode = this.waveFile.ReadWaveScanData(ref value, ref value2, out array);
            if (errorCode == MelviRix.Message.ErrorCode.Success)
            {
                start = value;
                end = value2;
                data = array;
            }
            // ReadDataFinished also counts as success for the caller. In that case start, end and
            // data are left unchanged.
            return errorCode == MelviRix.Message.ErrorCode.Success || errorCode == MelviRix.Message.ErrorCode.ReadDataFinished;
        }

        /// <summary>
        /// The wave counterpart of ExecAllDataAction. It shares progressBarShowNum, so trend and
        /// wave loads that overlap keep showing a single progress bar.
        /// </summary>
        private void ExecWaveDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            VirtualDataProvider virtualDataProvider = this.waveDataProvider as VirtualDataProvider;
            if (virtualDataProvider != null && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB, delegate(double progress)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator((int)progress, "");
                    }
                }, delegate
                {
                    // The progress bar is shown only when no other load is already counted as
                    // running.
                    if (this.progressBarShowNum <= 0)
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.ShowProgressIndicator("正在获取数据...");
                        }
                    }
                    this.progressBarShowNum++;
                }, delegate(bool started, bool cancelled, bool succeed)
                {
                    if (started)
                    {
                        this.progressBarShowNum--;
                        if (this.progressBarShowNum <= 0)
                        {
                            if (busyIndicator != null)
                            {
                                busyIndicator.HideProgressIndicator();
                            }
                        }
                    }
                    if (!cancelled)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // As on the trend side, a failed load shows a read error unless an
                            // error dialog is already open, and a successful load runs the action
                            // on the UI thread.
                            if (!succeed)
                            {
                                bool flag = false;
                                string @string = MelviRix.Message.ResourceHelper.Helper.GetString("IDS_Error");
                                for (int i = 0; i < Application.Current.Windows.Count; i++)
                                {
                                    Window window = Application.Current.Windows[i];
                                    flag = (window is CustomDialog && window.Title == @string);
                                    if (flag)
                                    {
                                        break;
                                    }
                                }
                                if (!flag)
                                {
                                    MessageDialog.ShowError(Application.Current.MainWindow, MelviRix.Message.ErrorCode.ReadDataError, new object[0]);
                                }
                            }
                            else
                            {
                                if (action != null)
                                {
                                    action();
                                }
                            }
                        }), new object[0]);
                    }
                }, requestSourceId);
                return;
            }
            action();
        }

        private string GeWaveDeviceSettingHost()
        {
            string text;
            string result = "";
            int num;
            DeviceSetting waveDeviceSetting = this.GetWaveDeviceSetting();
            if (waveDeviceSetting != null)
            {
                // ParseAddress splits the device address. Only its second output, the host, is
                // used. Without a device setting the result is an empty string.
                DeviceHelper.ParseAddress(waveDeviceSetting.Address, out text, out result, out num);
            }
            return result;
        }

        private long GetWaveDeviceID()
        {
            long result = -1L;
            // Only the first entry of the comma-separated DeviceIDs is used. For example, "12,34"
            // gives 12. Split always returns at least one element.
            string text = Setting.DeviceIDs.Split(new char[]
            {
                ','
            }).FirstOrDefault<string>();
            if (text != null)
            {
                // If that entry is not a number, TryParse writes 0 into result, which replaces the
                // initial -1.
                long.TryParse(text, out result);
            }
            return result;
        }

        private string MakeWaveDataRelativePath(int no)
        {
            // Gives the relative path plus "WaveDataFile_{RefID}_{no}.wvf". For example, RefID 7
            // and no 2 end in WaveDataFile_7_2.wvf.
            return string.Format("{0}{1}_{2}_{3}.wvf", new object[]
            {
                Setting.MakeRelativeFilePath(),
                "WaveDataFile",
                ((Node)this.Setting).RefID,
                no
            });
        }

        public string MakeWaveDataFilePath(int no = 0)
        {
            string text = "";
            // Local access uses the system data folder with the full relative path. Remote access
            // uses the work data folder, with the file name only.
            if (!base.IsOfflineData())
            {
                if (base.ServerDataModel.IsLocalAccess)
                {
                    text = base.ServerDataModel.SystemSetting.DataFolder + this.MakeWaveDataRelativePath(no);
                }
                else
                {
                    text = base.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(this.MakeWaveDataRelativePath(no));
                }
            }
            else
            {
                // Offline data ignores the index and always maps to the -wave.wvf companion of the
                // opened file.
                string directoryName = Path.GetDirectoryName(base.ServerDataModel.OfflineTestDataPath);
                string fileName = this.MakeOfflineWaveDataFileName(base.ServerDataModel.OfflineTestDataPath);
                text = Path.Combine(directoryName, fileName);
            }
            return text;
        }

        public string MakeWaveDataFolder()
        {
            return Path.GetDirectoryName(this.MakeWaveDataFilePath(0));
        }

        private DeviceSetting GetWaveDeviceSetting()
        {
            // Picks the first oscilloscope device whose ID matches the wave device ID, or null.
            // The ID is worked out again for each device in the list.
            return (from d in base.ServerDataModel.OsciloscopeDeviceList
                    where ((Node)d).ID == this.GetWaveDeviceID()
                    select d).FirstOrDefault<DeviceSetting>();
        }

        /// <summary>
        /// Unrecognized type codes fall back to DL750P. int.Parse throws if DeviceType is not
        /// numeric.
        /// </summary>
        private OsciDeviceType ConvertDeviceType(DeviceSetting setting)
        {
            OsciDeviceType osciDeviceType = OsciDeviceType.DL750P;
            int num = int.Parse(setting.DeviceType);
            if (num == 537985284)
            {
                osciDeviceType = OsciDeviceType.DL750P;
            }
            else if (num == 537985285)
            {
                osciDeviceType = OsciDeviceType.DL350;
            }
            else if (num == 537985282)
            {
                osciDeviceType = OsciDeviceType.SL1000;
            }
            else if (num == 537985287)
            {
                osciDeviceType = OsciDeviceType.WT5000;
            }
            else if (num == 537985286)
            {
                osciDeviceType = OsciDeviceType.PLife8;
            }
            else if (num == 537985537)
            {
                osciDeviceType = OsciDeviceType.Pico;
            }
            return osciDeviceType;
        }

        private bool SendWaveDevSetting(OsciDevice dev)
        {
            string host = this.GeWaveDeviceSettingHost();
            DeviceSetting waveDeviceSetting = this.GetWaveDeviceSetting();
            OsciDeviceType osciDeviceType = this.ConvertDeviceType(waveDeviceSetting);
            IOsciDeviceComm osciDeviceComm;
            // The communication class is chosen by device type. DL350 and DL750P also take their
            // record time from the shared device parameters.
            if (osciDeviceType == OsciDeviceType.SL1000)
            {
                osciDeviceComm = new SL1000Comm();
            }
            else
            {
                if (osciDeviceType == OsciDeviceType.DL350)
                {
                    osciDeviceComm = new DL350Comm();
                    dev.RecordTime = (long)((ulong)CommonDevParams.RecordTime350);
                }
                else
                {
                    if (osciDeviceType == OsciDeviceType.DL750P)
                    {
                        osciDeviceComm = new DL850Comm();
                        dev.RecordTime = (long)((ulong)CommonDevParams.RecordTime850);
                    }
                    else
                    {
                        if (osciDeviceType == OsciDeviceType.WT5000)
                        {
                            osciDeviceComm = new WT5000Comm();
                        }
                        else
                        {
                            if (osciDeviceType == OsciDeviceType.PLife8)
                            {
                                osciDeviceComm = new DL950Comm();
                            }
                            else
                            {
                                if (osciDeviceType == OsciDeviceType.Pico)
                                {
                                    osciDeviceComm = new PICO2000Comm();
                                }
                                else
                                {
                                    osciDeviceComm = null;
                                }
                            }
                        }
                    }
                }
            }
            bool result = false;
            // Nothing is sent if the type has no communication class or the host does not open,
            // and the method returns false.
            if (osciDeviceComm != null && osciDeviceComm.Open(host))
            {
                osciDeviceComm.Device = dev;
                if (osciDeviceType == OsciDeviceType.WT5000)
                {
                    string text = "";
                    // The WT5000 is asked for its update rate in seconds, which is converted to
                    // milliseconds. For example, the reply 0.2 followed by a newline gives 200 ms,
                    // which stays in range and goes to SetUpdateRate.
                    osciDeviceComm.TestCommand(":UPDATE:RATE?", out text);
                    double num = 1.0;
                    if (this.ParseValue<double>(text, new WorkPanelMultiIntervalTestRunnerDataModel.ParseFun<double>(double.TryParse), ref num))
                    {
                        osciDeviceComm.Device.Interval = (int)(num * 1000.0);
                    }
                    if (osciDeviceComm.Device.Interval < 50)
                    {
                        osciDeviceComm.Device.Interval = 50;
                    }
                    if (osciDeviceComm.Device.Interval > 1000)
                    {
                        osciDeviceComm.Device.Interval = 1000;
                    }
                    this.waveDataModel.SetUpdateRate((int)osciDeviceComm.Device.Interval);
                }
                // The sample rate always comes from the test setting, overriding whatever the
                // device reported.
                osciDeviceComm.Device.SampleRate = ((TrendWaveStatisticTestSetting)this.MISetting).Device.SampleRate;
                result = osciDeviceComm.SendInitSetting();
                if (result)
                {
                    // Channel show or hide is applied only after the initial setting was sent, and
                    // the connection is closed in either case.
                    osciDeviceComm.ChannelsShowOrHide(osciDeviceComm.Device.Channels, osciDeviceComm.Device.NotAllowedChannels);
                }
                osciDeviceComm.Close();
            }
            return result;
        }

        /// <summary>
        /// The busy indicator stays up while DoWork reads the device setting, sends the test
        /// configuration and starts monitoring. postAction runs only if all three steps succeed.
        /// </summary>
        private void StartWaveDeviceMonitorAsync(Action postAction)
        {
            DeviceSetting waveDeviceSetting = this.GetWaveDeviceSetting();
            OsciDeviceType osciDeviceType = this.ConvertDeviceType(waveDeviceSetting);
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }
            backgroundWorker.DoWork += delegate(object s, DoWorkEventArgs args)
            {
                bool flag = false;
                OsciDevice osciDevice;
                // These three steps are chained with &&, so each runs only if the one before it
                // succeeded.
                if (this.waveDataModel.RecvDeviceSetting(out osciDevice) && osciDevice != null && this.SendWaveDevSetting(osciDevice))
                {
                    // Labels and units are copied only for channels that appear both on the device
                    // and in the setting.
                    for (int i = 0; i < osciDevice.Channels.Count && i < ((TrendWaveStatisticTestSetting)this.MISetting).Device.Channels.Count; i++)
                    {
                        osciDevice.Channels[i].ChLabel = ((TrendWaveStatisticTestSetting)this.MISetting).Device.Channels[i].ChLabel;
                        osciDevice.Channels[i].Unit = ((TrendWaveStatisticTestSetting)this.MISetting).Device.Channels[i].Unit;
                    }
                    this.waveDataModel.UpdateDevice(osciDevice);
                    // The recorder writes to split file 0 of the current test, the same path that
                    // LoadWaveDataFileInfo reads by default.
                    this.waveDataModel.DataFileFullPath = this.MakeWaveDataFilePath(0);
                    flag = this.waveDataModel.StartMonitor();
                }
                args.Result = flag;
            };
            backgroundWorker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideBusyIndicator();
                }
                // Result is checked for null before the cast. A false result shows the test-failed
                // error, and the base test is not started.
                if (args.Result != null && (bool)args.Result)
                {
                    if (postAction != null)
                    {
                        postAction();
                    }
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, MelviRix.Message.ErrorCode.TestFailed, new object[0]);
                }
            };
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Builds a wave provider with one tag per device channel, in channel order. Scales and
        /// offsets come from the channels in the same order.
        /// </summary>
        private IDataProvider CreateWaveDataProvider(OsciDevice dev, DateTime time, long originNo = 0L, int maxDataNum = 2000000)
        {
            List<TagInfo> list = new List<TagInfo>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(WaveDataFile.Convert(i, dev.Channels[i]));
            }
            List<double> chScales = this.GetChScales(dev);
            List<double> chOffsets = this.GetChOffsets(dev);
            // The sample interval is 1 / rate. For example, 100000 S/s gives 0.00001 s.
            double interval = 1.0 / dev.GetChannelsSampleRate();
            return new WVFFileDataProvider(list, originNo, time, interval, maxDataNum, chScales, chOffsets);
        }

        protected void ConstructWaveDisplaySetting()
        {
            // Every group is switched off first. If there is no wave provider, the setting keeps
            // only these shared fields and no group in use.
            for (int i = 0; i < this.waveDispSetting.groups.Length; i++)
            {
                this.waveDispSetting.groups[i].use = false;
            }
            this.waveDispSetting.dimensionAutoConvert = false;
            this.waveDispSetting.labelMode = base.ServerDataModel.AppSetting.ChLableMode;
            this.waveDispSetting.timeMode = ((base.ServerDataModel.AppSetting.TrendGraphTimeMode == TrendTimeMode.Absolute) ? 0 : 1);
            this.waveDispSetting.showAlarm = false;
            int num = 1;
            if (this.waveDataProvider != null)
            {
                List<TagInfo> tags = this.waveDataProvider.Tags;
                // Only group 0 is used for the wave view, and it gets a fixed name, zone mode and
                // 1000 samples per line.
                GroupSetting groupSetting = this.waveDispSetting.groups[0];
                groupSetting.use = true;
                groupSetting.groupName = "Group01";
                groupSetting.zoneMode = 1;
                groupSetting.dataPerLine = 1000;
                groupSetting.cursorA = -1L;
                groupSetting.cursorB = -1L;
                groupSetting.viewStartDataNo = 0L;
                int num2 = 0;
                for (int j = 0; j < tags.Count; j++)
                {
                    TagInfo tagInfo = tags[j];
                    // Tag j goes to wave slot j with logical channel j + 1 and Y axis j. For
                    // example, three tags give logical channels 1, 2 and 3.
                    WaveSetting waveSetting = groupSetting.waves[num2++];
                    waveSetting.logicalChNo = (long)(num++);
                    waveSetting.use = true;
                    waveSetting.scaleMin = tagInfo.channelInfo.min;
                    waveSetting.scaleMax = tagInfo.channelInfo.max;
                    waveSetting.zoneMin = 0.0;
                    waveSetting.zoneMax = 100.0;
                    waveSetting.format = DigitFormat.P_F_1;
                    waveSetting.meterType = MeterType.AutoMeterWithLogicalChNo;
                    waveSetting.color = GroupSetting.GetColor(j);
                    waveSetting.yAxis.no = (short)j;
                    waveSetting.yAxis.type = AxisType.No;
                    waveSetting.yAxis.titleMode = TitleMode.Custom;
                    waveSetting.yAxis.title = "";
                    // The four trip lines are preset from the channel's max and min, in the order
                    // max, min, max, min, and all of them are disabled.
                    waveSetting.yAxis.tripUse[0] = false;
                    waveSetting.yAxis.tripValue[0] = tagInfo.channelInfo.max;
                    waveSetting.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    waveSetting.yAxis.tripUse[1] = false;
                    waveSetting.yAxis.tripValue[1] = tagInfo.channelInfo.min;
                    waveSetting.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    waveSetting.yAxis.tripUse[2] = false;
                    waveSetting.yAxis.tripValue[2] = tagInfo.channelInfo.max;
                    waveSetting.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    waveSetting.yAxis.tripUse[3] = false;
                    waveSetting.yAxis.tripValue[3] = tagInfo.channelInfo.min;
                    waveSetting.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    waveSetting.yAxis.frontChNo = -1;
                    waveSetting.yAxis.gridUse = false;
                    waveSetting.yAxis.gridValue = 1.0;
                }
                // Wave slots after the last tag are marked unused. The tag count must not exceed
                // NUM_WavePerGroup.
                for (int k = tags.Count; k < DataHelper.NUM_WavePerGroup; k++)
                {
                    WaveSetting unusedWave = groupSetting.waves[num2++];
                    unusedWave.logicalChNo = -1L;
                    unusedWave.use = false;
                }
            }
        }

        private List<double> GetChScales(OsciDevice dev)
        {
            // The scale of each channel, in channel order. This order matches the tag list built
            // in CreateWaveDataProvider.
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
            // Without a successful reply, or when the reply has no parseable number, the interval
            // stays at whatever value the device already holds. It is then clamped to 50..1000, so
            // a reply of "0.02" (20 ms) becomes 50 and a reply of "2" (2000 ms) becomes 1000.
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(dev.Channels[i].Offset);
            }
            return list;
        }

        /// <summary>
        /// Copies samples [dst.NextNo, src.NextNo-1] from src into dst, at most maxDataNum per
        /// call, and returns how many samples channel 0 received. Once dataMissed is set, every
        /// later call copies nothing and returns 0 until StartTest clears the flag.
        /// </summary>
        private int CopyWaveProviderData(IDataProvider src, IDataProvider dst, int maxDataNum = 50000, bool compressed = true)
        {
            int result = 0;
            // The range to copy starts at the next sample the destination needs and ends at the
            // newest sample in the source.
            long nextNo = dst.NextNo;
            long num = src.NextNo - 1L;
            if (nextNo <= num && !this.dataMissed)
            {
                // Caps the batch size. With dst.NextNo = 100 and src.NextNo = 200000 and
                // maxDataNum = 50000, the range is cut to 100..50099.
                if (num - nextNo + 1L > (long)maxDataNum)
                {
                    num = nextNo + (long)maxDataNum - 1L;
                }
                // If the next sample dst needs has already been discarded from src, the two
                // providers can no longer be joined without a gap. In that case the data is
                // flagged as missed and DataMissedEvent is raised one time.
                if (dst.NextNo >= src.OriginNo)
                {
                    for (int i = 0; i < src.TagNum; i++)
                    {
                        FastChannelData fastChannelData = src.GetChannel(i) as FastChannelData;
                        FastChannelData fastChannelData2 = dst.GetChannel(i) as FastChannelData;
                        // GetDataList returns the samples of this channel for the range. A null
                        // result skips this channel without failing the call.
                        object dataList = fastChannelData.GetDataList(nextNo, num);
                        if (dataList != null)
                        {
                            fastChannelData2.AppendData(nextNo, dataList, null);
                            if (compressed)
                            {
                                fastChannelData2.CompressData();
                            }
                            // LimitDataNum keeps the destination channel within its maximum sample
                            // count after each append.
                            fastChannelData2.LimitDataNum();
                            // The count is taken from channel 0 only. This assumes every channel
                            // returns the same number of samples, as a List<short>.
                            if (i == 0)
                            {
                                result = ((List<short>)dataList).Count;
                            }
                        }
                    }
                }
                else
                {
                    this.dataMissed = true;
                    EventHandler dataMissedEvent = this.DataMissedEvent;
                    if (dataMissedEvent != null)
                    {
                        dataMissedEvent(this, null);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Parses a device reply with the given TryParse-style function. On failure, value keeps
        /// whatever it held before.
        /// </summary>
        private bool ParseValue<DataType>(string buf, WorkPanelMultiIntervalTestRunnerDataModel.ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool result = false;
            // A single trailing newline in the device reply is removed before parsing.
            if (buf.Length > 0 && buf[buf.Length - 1] == '\n')
            {
                buf = buf.Substring(0, buf.Length - 1);
            }
            DataType dataType;
            if (parseFunc(buf, out dataType))
            {
                value = dataType;
                result = true;
            }
            return result;
        }

        private void FinializeVirtualProvider()
        {
            // Only a virtual provider has pending block loads. They are cancelled first, then the
            // cancelled tasks are finalized. Any other provider is left as it is.
            VirtualDataProvider virtualDataProvider = this.waveDataProvider as VirtualDataProvider;
            if (virtualDataProvider != null)
            {
                virtualDataProvider.CancelEnsureDataLoadedAll();
                virtualDataProvider.FinalizeEnsureDataLoadedTasks();
            }
        }

        /// <summary>
        /// Matches the shape of the standard TryParse methods, so double.TryParse can be passed
        /// straight to ParseValue.
        /// </summary>
        private delegate bool ParseFun<DataType>(string s, out DataType value);
    }
}
