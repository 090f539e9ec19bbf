/*
 * Keeps a second trend data stream, the dual one, next to the base test-runner data, and drives a
 * test script from the base data. The second stream lives in a lazily loaded dualDataProvider. It
 * is built from test-server data while a test runs, or from the dual data file otherwise, and
 * OnExecute appends newly polled rows to it. ExecAllDataAction and ExecDualAllDataAction fetch any
 * blocks that are not yet loaded before a follow-up runs; statistics, CSV export and binary export
 * are chained behind them and then run on background workers. When the base provider first has
 * rows, the script is set up and started, and each later data update runs it; it can recompute
 * metrics, raise a message and request an automatic stop.
 */
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.FileService;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The display setting's first group pairs with the base provider and its second group with
    /// dualDataProvider. Statistics, CSV export, binary export and MakeDualDisplaySetting all rely
    /// on that index pairing.
    /// </summary>
    public class WorkPanelDualIntervalTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Null until Setting is assigned. While it is null, the Setting getter falls back to the
        /// node, and both online file-path builders return an empty path.
        /// </summary>
        public DualIntervalTestSetting DISetting { get; set; }
        /// <summary>
        /// テスト条件が変更されましたことを他のページに通知するEvent
        /// </summary>
        public EventHandler SettingChangeEvent;

        /// <summary>
        /// Every consumer in this class reads the setting through this property, so the getter
        /// decides which object they see.
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                // Node as TestSetting gives null when the node is of another type. Callers that
                // read Setting.Groups or Setting.ID then need DISetting to have been assigned.
                return (DISetting != null) ? DISetting.Setting : Node as TestSetting;
            }

            protected set
            {
                // Assigning null is ignored: DISetting, TestInfo and listeners keep the previous
                // setting.
                if (value != null)
 {
                    // Each assignment builds a new wrapper. Anything stored only on the previous
                    // DISetting object is no longer reachable through it.
                    DISetting = new DualIntervalTestSetting(value);
                    // TestInfo is given DISetting.Setting, which is the object the getter returns
                    // afterwards, so both paths see the same instance.
                    TestInfo.SetSetting(DISetting.Setting);
                    // The property notification fires before SettingChangeEvent, so bound views
                    // already show the new TestInfo when other pages are told of the change.
                    OnPropertyChanged("TestInfo");
                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// Null until set from outside. SetupScript hands it to scriptRunner together with
        /// VirtualDev and the numeric parameters.
        /// </summary>
        public ITestScript TestScript { get; set; }

        /// <summary>
        /// Created in the constructor. Its error event is forwarded to RunScriptErrorEvent for the
        /// whole lifetime of this model.
        /// </summary>
        protected TestScriptRunner scriptRunner;
        /// <summary>
        /// Also acts as a switch: StartScript, StopScript and script execution on data updates
        /// happen only while a handler is attached. It is raised when a script run sets stop.
        /// </summary>
        public EventHandler OnTestAutoStopEvent;
        /// <summary>
        /// Raised after every script run on a data update, whether or not the script asked to show
        /// a message. Listeners read ScriptMessage to find out.
        /// </summary>
        public EventHandler OnScriptMessagEvent;
        public RunScriptMessageEventHandler RunScriptErrorEvent;

        /// <summary>
        /// Counts block loads that have started and not yet finished, across both providers. The
        /// busy indicator is shown when the count rises from zero and hidden when it falls back to
        /// zero. For example, two overlapping loads take it to 2; the first finishing leaves 1 and
        /// the indicator stays up, and the second brings it to 0 and hides it.
        /// </summary>
        protected int progressBarShowNum;

        /// <summary>
        /// Bound to the base provider in OnDataProviderReadyEvent. Its cursor indexes are set from
        /// group 0 in UpdateVirutalDeviceCursor before metrics are calculated.
        /// </summary>
        public TestVirtualDevice VirtualDev { get; private set; }

        /// <summary>
        /// Bound to dualDataProvider and handed to scriptRunner each time the dual provider reports
        /// ready.
        /// </summary>
        public TestVirtualDevice SubVirtualDev { get; private set; }

        public Script.Message ScriptMessage { get { return scriptMessage; } }
        /// <summary>
        /// Replaced with the same defaults in StartTest. It is passed by ref to ExecuteScript, so
        /// the runner may substitute another instance, and this getter returns whichever one is
        /// current.
        /// </summary>
        protected Script.Message scriptMessage = new Script.Message("", false, MessageType.OK, false, false, 0, false, false, false, false);
        
        #region Data Processing
        /// <summary>
        /// The next dual row number to request from the server. -1 means nothing has been pulled
        /// yet, and the server chooses the range. OnExecute advances it, and Initialize resets it.
        /// </summary>
        protected long dualReadDataNo = -1;
        /// <summary>
        /// Null until built. It is built in one of three ways: from file info in
        /// ConstructHistoryDualDataProvider, from the first server batch in OnExecute, or as an
        /// empty realtime provider when the server has no batch to give.
        /// </summary>
        protected IDataProvider dualDataProvider = null;
        /// <summary>
        /// Raised after dualDataProvider is assigned or rebuilt. This class subscribes its own
        /// handler in the constructor, so SubVirtualDev is rebound each time.
        /// </summary>
        public EventHandler OnDualDataProviderReady;
        /// <summary>
        /// Raised after rows are appended to dualDataProvider in OnExecute, or after the history
        /// provider is built.
        /// </summary>
        public EventHandler OnDualDataUpdated;

        /// <summary>
        /// Subscribes the script handlers to the base provider events and the SubVirtualDev handler
        /// to the dual ready event. Both virtual devices are created here but stay unbound until
        /// their providers report ready.
        /// </summary>
        public WorkPanelDualIntervalTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
        : base(serverDataModel, node, mode)
        {
            DISetting = null;
            SettingChangeEvent = null;

            TestScript = null;
            VirtualDev = new TestVirtualDevice(node.ID);
            SubVirtualDev = new TestVirtualDevice(node.ID);

            OnDataProviderReady += OnDataProviderReadyEvent;
            OnDataUpdated += OnDataUpdatedEvent;
            OnDualDataProviderReady += OnDualDataProviderReadyEvent;
            scriptRunner = new TestScriptRunner();
            // The lambda reads RunScriptErrorEvent when an error is raised, not when it is
            // subscribed, so handlers attached after construction still receive script errors.
            scriptRunner.RunScriptErrorEvent += (object sender, string args) => { if (RunScriptErrorEvent != null)RunScriptErrorEvent(sender, args); };
        }

        /// <summary>
        /// Recomputes the metrics named by metricIndexes. The lists are positional: entry i of
        /// metrics and levels belongs to DISetting.dataSource[i]. The computed values are written
        /// back only when the runner returns true.
        /// </summary>
        public void CalcMetrics(List<int> metricIndexes)
	{
            // Done first so the script works on the current group-0 cursor range, not on the range
            // from the previous call.
            UpdateVirutalDeviceCursor();

            List<double> metrics;
            List<string> levels;
            MakeMetrics(out metrics, out levels);
            // metricIndexes selects which entries the runner may change. A false return leaves
            // dataSource untouched even when the lists were altered.
            if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                UpdateMetrics(metrics, levels);
            }
	}

        public IDataProvider GetDualDataProvider()
        {
            return dualDataProvider;
        }

        /// <summary>
        /// Returns true as soon as any group has zero channels. It returns false when Setting is
        /// null or there are no groups.
        /// </summary>
        public bool IsEmptyGroupChannel()
        {
            bool flag = false;
            if (Setting != null)
            {
                foreach (TestGroupSetting groupSetting in Setting.Groups)
                {
                    if (groupSetting.Channels.Count <= 0)
                    {
                        flag = true;
                        break;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Runs statistics over the base range cursorA..cursorB and the dual range
        /// wCursorA..wCursorB. Both ranges are loaded first, then GenerateStatisticAysnc2 runs, and
        /// postAction finally receives the result list.
        /// </summary>
        public void GenerateStatistic(int groupNo, long cursorA, long cursorB, long wCursorA, long wCursorB, Action<List<StatisticResult>> postAction)
        {
            // Data updates are paused until every needed block of both providers is loaded and the
            // statistics are done. They are resumed in the final callback, or by the load itself
            // when it fails; a load is cancelled only when the test closes, which stops updates.
            PauseUpdateData(true);
            // The dual load starts only from inside the base load's follow-up, so the statistics
            // never start until both ranges are present. If either ExecAll method finds its range
            // already loaded, its step runs synchronously in the same call.
            ExecAllDataAction(cursorA, cursorB, delegate
            {
                ExecDualAllDataAction(wCursorA, wCursorB, delegate
                {
                    GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB,
                        delegate (List<StatisticResult> results)
                        {
                            // postAction runs while updates are still paused, and updates resume
                            // only after it returns.
                            postAction(results);
                            PauseUpdateData(false);
                        });
                });
            });
        }

        /// <summary>
        /// 趋势统计算出异步
        /// </summary>
        public void GenerateStatisticAysnc2(int groupNo, long cursorA, long cursorB, long wCursorA, long wCursorB, Action<List<StatisticResult>> postAction)
        {
            // Taken from the panel resources and shown once before the worker starts.
            string busyText = Resource.IDS_GeneratingStatistics;
            // Progress is shown only if the main window implements IBusyIndicator. Otherwise the
            // work still runs and only the display is skipped.
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // Runs on a worker thread. The cursor swaps below act on the captured copies, so the
            // caller's values are not affected.
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                // Make sure cursor A <= cursor B
                CursorHelper.CheckCursor(ref cursorA, ref cursorB);
                // Make sure cursor A <= cursor B
                CursorHelper.CheckCursor(ref wCursorA, ref wCursorB);

                // Filled in a fixed order: the base group result first, then the dual group
                // result. postAction receives them in that order.
                List<StatisticResult> statisticResults = new List<StatisticResult>();

                // Generate statistic data
                long processed = (cursorB - cursorA + 1) * this.displaySetting.groups[groupNo].GetValidUsedWaveNum();
                // The progress scale counts cursor rows times valid waves for both groups. For
                // example, base rows 0..99 with 3 waves give processed 300, and dual rows 10..59
                // with 2 waves add 100, for a total of 400. The dual pass then reports from 300
                // onward, so the bar keeps rising instead of starting again from zero.
                long total = processed + (wCursorB - wCursorA + 1) * this.displaySetting.groups[groupNo + 1].GetValidUsedWaveNum();

                // Monitor group 1 and the base provider. The start offset is 0 because this pass
                // covers the first part of the total.
                GenerateTrendStatisticSync(1, groupNo, cursorA, cursorB,  0, total, statisticResults, (p) => worker.ReportProgress(p));
                // Monitor group 2, groupNo + 1 and the dual provider. The start offset is the base
                // pass's share, so it continues where the first pass ended.
                GenerateDualTrendStatisticSync(2, groupNo + 1, wCursorA, wCursorB, processed, total, statisticResults, (p) => worker.ReportProgress(p));

                args.Result = statisticResults;
            };

            // Only forwards the percentage to the indicator, with an empty detail text.
            worker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs args)
            {
                if (busyIndicator != null)
                {
                    busyIndicator.UpdateProgressIndicator(args.ProgressPercentage, "");
                }
            };

            // Hiding the indicator and handing over the results both happen only when postAction
            // was given.
            worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
            {
                if (postAction != null)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    List<StatisticResult> statisticResults = args.Result as List<StatisticResult>;
                    postAction(statisticResults);
                }
            };

            // Shown before RunWorkerAsync, so the first progress update finds the indicator
            // already visible.
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(busyText);
            }
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Loads the base range, then writes the main-group half of the split display setting with
        /// rows from the base provider. postAction is passed through to the asynchronous save.
        /// </summary>
        public void ExportTrendCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, Action postAction)
        {
            ExecAllDataAction(cursorA, cursorB, delegate
            {
                // Single
                DisplaySetting setting01, setting02;
                // Only setting01 is used here. It keeps the original group 0 and carries the alarm
                // flag of test group 0.
                MakeDualDisplaySetting(displaySetting, out setting01, out setting02);

                SaveCSVDataFileAsync(csvSetting, provider, setting01, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
            });
        }

        /// <summary>
        /// Dual counterpart of ExportTrendCSV: it loads the dual range and writes setting02, whose
        /// group 0 is the original group 1, with rows from dualDataProvider.
        /// </summary>
        public void ExportDualTrendCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, Action postAction)
        {
            ExecDualAllDataAction(cursorA, cursorB, delegate
            {
                // Dual
                DisplaySetting setting01, setting02;
                MakeDualDisplaySetting(displaySetting, out setting01, out setting02);

                SaveCSVDataFileAsync(csvSetting, dualDataProvider, setting02, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
            });
        }

        public void ExportSettingBinary(string path)
        {
            Setting.SaveToBinaryFile(path);
        }

        /// <summary>
        /// Writes "&lt;name&gt;-1.ptf" and "&lt;name&gt;-1.pts" next to the chosen path. For
        /// example, out\run.dat gives out\run-1.ptf and out\run-1.pts. The .pts file is written at
        /// once; the .ptf file is written after the base range is loaded.
        /// </summary>
        public void ExportTrendBinary(string path, long cursorA, long cursorB, long wCursorA, long wCursorB, Guid startGuid, Action postAction)
        {
            string name = Path.GetFileNameWithoutExtension(path);

            // DataFile 1
            string binaryFilePath = Path.Combine(Path.GetDirectoryName(path), String.Format("{0}-{1}.ptf", name, 1));

            // DataDisplaySetting 1
            string settingPath = Path.ChangeExtension(binaryFilePath, "pts");
            DisplaySetting dataSetting = DisplaySetting.Clone(this.displaySetting, false);

            // Replace Mark
            for (int i = 0; i < provider.MarkNum; ++i)
            {
                // A fresh DataMark for each index, so a failed GetMark cannot leave the previous
                // mark's values behind.
                DataMark mark = new DataMark();

                // Marks are read from the base provider only. Indexes for which GetMark returns
                // false are skipped.
                if (this.provider.GetMark(i, ref mark))
                {
                    // Only a mask exactly equal to 0x01 is converted against the base cursorA.
                    // Every other mask, including one that combines groups, is converted against
                    // wCursorA.
                    if (mark.groupMask == 0x01)
                    {
                        dataSetting.AddMark(this.ConvertDataMark(mark, cursorA, mark.groupMask));
                    }
                    else
                    {
                        dataSetting.AddMark(this.ConvertDataMark(mark, wCursorA, mark.groupMask));
                    }
                }
            }

            // Ignore CVA, CVB
            dataSetting.groups[0].cursorA = -1;
            dataSetting.groups[0].cursorB = -1;
            dataSetting.groups[1].cursorA = -1;
            dataSetting.groups[1].cursorB = -1;

            // Only the clone's cursors were cleared; the live displaySetting keeps its own. The
            // file is saved before the data load below starts, so it exists even if that load
            // fails.
            dataSetting.Save(settingPath);

            // The binary file is written only when the load succeeds. On a failed load the action
            // is skipped and an error dialog appears instead.
            ExecAllDataAction(cursorA, cursorB, delegate
            {
                SaveTrendBinaryDataFileAsync(binaryFilePath, this.provider, cursorA, cursorB, startGuid, postAction);
            });
        }

        /// <summary>
        /// Writes "&lt;name&gt;-2.ptf" and "&lt;name&gt;-2.pts". The .pts file is a plain clone of
        /// the live display setting, so marks and cursors are not converted here.
        /// </summary>
        public void ExportDualTrendBinary(string path, long cursorA, long cursorB, Guid startGuid, Action postAction)
        {
            string name = Path.GetFileNameWithoutExtension(path);

            // DataFile 2
            string binaryFilePath = Path.Combine(Path.GetDirectoryName(path), String.Format("{0}-{1}.ptf", name, 2));

            // DataDisplaySetting 2
            string settingPath = Path.ChangeExtension(binaryFilePath, "pts");
            DisplaySetting dataSetting = DisplaySetting.Clone(this.displaySetting, false);

            dataSetting.Save(settingPath);

            // Uses the dual provider's range, and the same startGuid the caller passes for the
            // base export.
            ExecDualAllDataAction(cursorA, cursorB, delegate
            {
                SaveTrendBinaryDataFileAsync(binaryFilePath, this.dualDataProvider, cursorA, cursorB, startGuid, postAction);
            });
        }

        /// <summary>
        /// Loads synchronously with the progress callback ignored, and returns LoadData's result.
        /// The explicit cast throws if provider is not a VirtualDataProvider.
        /// </summary>
        public bool LoadDataBlock(long rangeA, long rangeB)
        {
            return ((VirtualDataProvider)provider).LoadData(rangeA, rangeB,
                delegate (double progress)
                {
                });
        }

        /// <summary>
        /// Same as LoadDataBlock, but for dualDataProvider.
        /// </summary>
        public bool LoadDualDataBlock(long rangeA, long rangeB)
        {
            return ((VirtualDataProvider)dualDataProvider).LoadData(rangeA, rangeB,
                delegate (double progress)
                {
                });
        }

        /// <summary>
        /// Does nothing, and never calls postAction, when the dual provider is missing or the range
        /// is already loaded. Callers cannot use postAction as a completion signal in those cases.
        /// </summary>
        public void LoadDualDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0)
        {
            VirtualDataProvider virtualDataProvider = (VirtualDataProvider)dualDataProvider;
            // Casting a null reference succeeds and yields null, so this check also covers a
            // provider that has not been built yet.
            if (virtualDataProvider != null)
            {
                if (virtualDataProvider.HasUnloadedData(rangeA, rangeB))
                {
                    ExecDualAllDataAction(rangeA, rangeB, postAction, requestSourceId);
                }
            }
        }

        /// <summary>
        /// Covers every row the dual provider knows of. For example, OriginNo 0 and NextNo 500 give
        /// the range 0..499.
        /// </summary>
        public void ExecDualAllDataAction(Action action, int requestSourceId = 0)
        {
            VirtualDataProvider virtualDataProvider = (VirtualDataProvider)dualDataProvider;
            if (dualDataProvider == null)
                return;

            // NextNo - 1 is the last row number, which makes the range inclusive.
            ExecDualAllDataAction(virtualDataProvider.OriginNo, virtualDataProvider.NextNo - 1, action, requestSourceId);
        }

        /// <summary>
        /// Runs action once rangeA..rangeB of the dual provider is loaded. If nothing is missing,
        /// action runs synchronously before this returns. Otherwise it runs later on the UI thread,
        /// and only if the load succeeds.
        /// </summary>
        public void ExecDualAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            VirtualDataProvider virtualDataProvider = (VirtualDataProvider)dualDataProvider;
            if (virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                // The indicator may be null; every callback below checks it before use.
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;

                ResourceManager helper = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string tip = helper.GetString("IDS_DownloadDataBlock");

                // The callbacks are a progress percentage, a start notice, and a finish notice
                // reporting (started, cancelled, succeed). requestSourceId is passed through to
                // the provider unchanged.
                virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB,
                    delegate (double progress)
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.UpdateProgressIndicator((int)progress, "");
                        }
                    },
                    delegate ()
                    {
                        // Only the first active load, across both providers, shows the indicator
                        // with the download text. Later loads only raise the count.
                        if (progressBarShowNum <= 0)
                        {
                            if (busyIndicator != null)
                            {
                                busyIndicator.ShowProgressIndicator(tip);
                            }
                        }
                        progressBarShowNum++;
                    },
                    delegate (bool started, bool cancelled, bool succeed)
                    {
                        // The count drops only for a load that actually started, so a finish
                        // without a start leaves progressBarShowNum balanced.
                        if (started)
                        {
                            progressBarShowNum--;
                            if (progressBarShowNum <= 0)
                            {
                                if (busyIndicator != null)
                                {
                                    busyIndicator.HideProgressIndicator();
                                }
                            }
                        }

                        // A cancelled load posts nothing: the action does not run, no error is
                        // shown, and nothing is resumed here.
                        if (!cancelled)
                        {
                            // Posted to the UI thread because both the error dialog and the
                            // caller's action touch the UI.
                            Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (!succeed)
                                {
                                    // The action will not run, so updates paused for it go on.
                                    PauseUpdateData(false);
                                    bool opened = false;
                                    string title = ResourceHelper.Helper.GetString("IDS_Error");
                                    // Searches the open windows for a CustomDialog titled with the
                                    // error title. For example, two loads failing together produce
                                    // one dialog, not two.
                                    for (int i = 0; i < Application.Current.Windows.Count && !opened; ++i)
                                    {
                                        Window wnd = Application.Current.Windows[i];
                                        opened = (wnd is CustomDialog) && (wnd.Title == title);
                                    }
                                    if (!opened)
                                    {
                                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.LoadDataFailed);
                                    }
                                }
                                else
                                {
                                    if (action != null)
                                        action();
                                }
                            }));
                        }
                    }, requestSourceId);
            }
            else
            {
                // Already loaded: action runs immediately on the calling thread, with no indicator
                // and no dispatcher hop.
                action();
            }
        }


        /// <summary>
        /// Splits one two-group display setting into two single-group settings. Each output clones
        /// the whole setting, then puts one original group at index 0 and a new GroupSetting(50) at
        /// index 1. Both setting.groups and Setting.Groups need at least two entries.
        /// </summary>
        public void MakeDualDisplaySetting(DisplaySetting setting, out DisplaySetting mg01Setting, out DisplaySetting mg02Setting)
        {
            // Main group
            mg01Setting = DisplaySettingHelper.Clone(setting);
            // The alarm flag follows the test setting's group 0 channels, not anything in the
            // display setting.
            mg01Setting.showAlarm = IsAlarmSetted(Setting, 0);
            mg01Setting.groups[0] = setting.groups[0];
            // The same replacement is made in both outputs, so index 1 never carries the other
            // group's waves into an export.
            mg01Setting.groups[1] = new GroupSetting(50);

            // Sub group
            mg02Setting = DisplaySettingHelper.Clone(setting);
            mg02Setting.showAlarm = IsAlarmSetted(Setting, 1);
            mg02Setting.groups[0] = setting.groups[1];
            mg02Setting.groups[1] = new GroupSetting(50);
        }

        /// <summary>
        /// The service writes into locals, and the ref and out parameters are updated only on OK.
        /// On failure the caller keeps its startNo and endNo, and data is null. The request is made
        /// with Setting.ID.
        /// </summary>
        protected ErrorCode GetDualTestData(long testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            data = null;
            MemDataProvider d = null;
            long s = startNo;
            long e = endNo;
            // The server may narrow or move the range, so the values read back in startNo and
            // endNo are the range actually returned.
            ErrorCode ret = TestServiceExecutor.Execute(delegate (TestServiceClient client) { client.GetDualTestData(Setting.ID, ref s, ref e, ref d); });
            if (ret == ErrorCode.OK)
            {
                startNo = s;
                endNo = e;
                data = d;
            }
            return ret;
        }

        /// <summary>
        /// Raw-bytes counterpart of GetDualTestData, with the same rule that outputs are only
        /// updated on OK.
        /// </summary>
        private ErrorCode GetDualTestRawData(long testID, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            dataBuf = null;
            byte[] buf = null;
            long s = startNo;
            long e = endNo;
            ErrorCode ret = TestServiceExecutor.Execute(delegate (TestServiceClient client) { client.GetDualTestRawData(Setting.ID, ref s, ref e, ref buf); });
            if (ret == ErrorCode.OK)
            {
                startNo = s;
                endNo = e;
                dataBuf = buf;
            }
            return ret;
        }

        /// <summary>
        /// Asks the server for all dual data but only uses its tags, to build an empty provider
        /// that loads blocks on demand. On an error or a null result dualDataProvider is left
        /// unchanged and the error code is returned.
        /// </summary>
        protected ErrorCode SetupEmptyDualDataProvider()
        {
            MemDataProvider data = null;
            ErrorCode ret = TestServiceExecutor.Execute(delegate (TestServiceClient client) { client.GetDualTestAllData(Setting.ID, ref data); });
            // A null result with an OK code does not count as success here; no provider is built
            // and no event fires.
            if (ret == ErrorCode.OK && data != null)
            {
                // Reconstruct Realtime EmptyDataProvider
                dualDataProvider = ConstructRealtimeEmptyDualDataProvider(data);

                // Notify Data Provider Ready
                if (OnDualDataProviderReady != null) OnDualDataProviderReady(this, null);
            }
            return ret;
        }

        /// <summary>
        /// Builds an empty lazily loading provider from the given tags. Missing blocks are
        /// requested through OnReqDualBlockData.
        /// </summary>
        protected IDataProvider ConstructRealtimeEmptyDualDataProvider(MemDataProvider baseProvider)
        {
            List<TagInfo> tags = baseProvider.Tags;
            // The block size depends only on the tags, so every dual provider built from the same
            // tags splits its blocks the same way.
            int blockDataNum = CalcBlockDataNum(tags);
            VirtualDataProvider data = new VirtualDataProvider(tags, blockDataNum, true);
            data.ReqDataEvent += OnReqDualBlockData;
            // When the provider rebuilds itself, it re-raises the ready event so SubVirtualDev is
            // bound to it again.
            data.ProviderReconstructedEvent = delegate (object sender, EventArgs e)
            {
                // Notify Data Provider Ready
                if (OnDualDataProviderReady != null) OnDualDataProviderReady(this, null);
            };
            return data;
        }

        /// <summary>
        /// MemDataProvider の代わりに、スキャンデータを遅延して読み込む為のデータプロバイダを再構築する処理
        /// Virtual + Lazy + Async
        /// </summary>
        /// <param name="baseProvider"> データ構造と設定情報を読込済みの MemDataProvider のインスタンス </param>
        /// <returns> 再構築した DataProovider のインスタンス </returns>
        protected IDataProvider ConstructRealtimeDualDataProvider(MemDataProvider baseProvider)
        {
            // Only the tags, origin and interval are taken from the base provider; its rows are
            // appended by the caller.
            List<TagInfo> tags = baseProvider.Tags;
            long dataNum = 0;
            // The origin row number is cast to int before it is given to the new provider.
            int originNo = (int)baseProvider.OriginNo;
            double interval = baseProvider.Interval;

            // Moves the origin time back to row 0. For example, OriginNo 20 with a 0.5 s interval
            // puts originTime 10 s before the base provider's OriginTime.
            DateTime originTime = baseProvider.OriginTime.AddSeconds(-baseProvider.OriginNo * interval);
            int blockDataNum = CalcBlockDataNum(tags);

            // Built with zero rows. OnExecute appends the first server batch right after
            // construction.
            VirtualDataProvider provider = new VirtualDataProvider(tags, dataNum, originTime, interval,
                originNo, blockDataNum, true);
            provider.ReqDataEvent += OnReqDualBlockData;
            return provider;
        }

        /// <summary>
        /// MemDataProvider の代わりに、スキャンデータを遅延して読み込む為のデータプロバイダを再構築する処理
        /// Virtual + Lazy + Async
        /// </summary>
        protected ErrorCode ConstructHistoryDualDataProvider(out IDataProvider provider)
        {
            // Online, the file info comes from the file service by relative path and no marks are
            // read. Offline, the local file in WorkFolder supplies both the info and the marks. On
            // any error provider stays null.
            provider = null;
            List<TagInfo> tags = null;
            long originNo = -1;
            DateTime originTime = DateTime.MinValue;
            double interval = 1;
            int dataNum = 0;
            string relativePath = MakeDualDataFileRelativePath();
            List<DataMark> marks = null;
            ErrorCode ret = ErrorCode.OK;
            // The mode is checked once here. The read path chosen in this branch also decides
            // whether marks are available.
            if (!IsOfflineData())
            {
                ret = ConvertErrorCode(FileServiceExecutor.Execute(delegate (FileServiceClient client) { client.ReadDataFileInfo(relativePath, out tags, out originNo, out originTime, out interval, out dataNum); }));
            }
            else
            {
                // Only the file name of the relative path is kept, so offline files are looked up
                // directly in WorkFolder.
                String dataPath = WorkFolder + "\\" + Path.GetFileName(relativePath);
                ret = ReadDataFileInfo(dataPath, out tags, out originNo, out originTime, out interval, out dataNum);
                if (ret == ErrorCode.OK)
                {
                    ret = ReadDataMarks(dataPath, out marks);
                }
            }
            if (ret == ErrorCode.OK)
            {
                int blockDataNum = CalcBlockDataNum(tags);
                VirtualDataProvider data = new VirtualDataProvider(tags, originNo, originTime, interval, dataNum, blockDataNum, true);
                // Marks exist only on the offline path; online marks stay empty.
                if (marks != null && marks.Count > 0)
                {
                    for (int i = 0; i < marks.Count; ++i)
                    {
                        data.AppendMark(marks[i]);
                    }
                }
                data.ReqDataEvent += OnReqDualBlockData;
                provider = data;
            }
            return ret;
        }

        /// <summary>
        /// Supplies the bytes for a block the provider is missing. While a test runs, the server is
        /// asked first, and its answer is accepted only when it ends exactly at the requested end.
        /// Otherwise, or when the test is not running, the whole range is read from the data file.
        /// Returns false with data null when nothing usable was obtained.
        /// </summary>
        protected bool OnReqDualBlockData(object sender, ref long start, ref long end, out byte[] data)
        {
            bool ret = false;
            long fileStart = start;
            long fileEnd = end;
            byte[] fileData = null;
            data = null;

            String debugString = String.Format("OnReqDualBlockData, start:{0}, end:{1}", start, end);

            if (IsTestRunning())
            {
                long startNo = start;
                long endNo = end;
                byte[] buffer = null;
                // Any error, a null buffer, or a server end that differs from the requested end
                // falls back to reading the whole range from the file.
                if (GetDualTestRawData(Setting.ID, ref startNo, ref endNo, out buffer) == ErrorCode.OK && (endNo == end) && buffer != null)
                {
                    // For example, a request for 0..999 answered with 600..999 makes the file
                    // supply 0..599. The file bytes come first and the server bytes are appended
                    // after them.
                    if (startNo > start)
                    {
                        fileStart = start;
                        fileEnd = startNo - 1;
                        ret = OnReqDualBlockDataFromFile(sender, ref fileStart, ref fileEnd, out fileData);
                        // If the file part fails, ret is false and data stays null; the server
                        // bytes alone are not returned.
                        if (ret)
                        {
                            data = new byte[buffer.Length + fileData.Length];
                            Array.Copy(fileData, 0, data, 0, fileData.Length);
                            Array.Copy(buffer, 0, data, fileData.Length, buffer.Length);
                        }
                    }
                    else
                    {
                        data = buffer;
                        ret = true;
                    }
                }
                else
                {
                    // start and end are passed by ref, so after a file read they hold the range
                    // that read reported.
                    ret = OnReqDualBlockDataFromFile(sender, ref start, ref end, out data);
                }
            }
            else
            {
                ret = OnReqDualBlockDataFromFile(sender, ref start, ref end, out data);
            }

            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("{0}, Got data start:{1}, end:{2}", debugString, start, end));
            }

            return ret;
        }

        /// <summary>
        /// Demands an exact match: if the file read returns another range, the result is false and
        /// data is null. start and end are still overwritten with the range actually read, so
        /// callers can see what the file holds.
        /// </summary>
        private bool OnReqDualBlockDataFromFile(object sender, ref long start, ref long end, out byte[] data)
        {
            long startNo = start;
            long endNo = end;
            byte[] readData = null;
            data = null;
            bool ret = OnReqDualBlockDataFromFileImpl(sender, ref startNo, ref endNo, out readData);
            if (ret)
            {
                // Only an exact range counts as success, which keeps byte counts aligned with the
                // row numbers that callers compute.
                if (startNo == start && endNo == end)
                {
                    data = readData;
                }
                else
                {
                    ret = false;
                }
            }
            start = startNo;
            end = endNo;
            return ret;
        }

        private bool OnReqDualBlockDataFromFileImpl(object sender, ref long start, ref long end, out byte[] data)
        {
            data = null;
            long startNo = start;
            long endNo = end;
            byte[] dataBuffer = null;
            string virtualPath = "";

            // A finished test reads the final dual trend file; a running test reads its copy under
            // the temp folder. Any other state leaves the path empty and no read is attempted,
            // so no data comes back and false is returned.
            if (IsTestFinished())
            {
                virtualPath = MakeDualDataFileRelativePath();
            }
            else if (IsTestRunning())
            {
                virtualPath = "\\temp\\" + Path.GetFileName(MakeDualDataFileRelativePath());
            }
            else
            {
                // Unexpected
                virtualPath = "";
            }
               
            ErrorCode result = ErrorCode.OK;
            // The running-state path applies only online. Offline data is always read from
            // WorkFolder below.
            if (!IsOfflineData())
            {
                if (virtualPath.Length > 0)
                {
                    // A local server's data folder is read directly; a remote one is reached
                    // through the file service with the same virtual path.
                    if (ServerDataModel.IsLocalAccess)
                    {
                        string filePath = ServerDataModel.SystemSetting.DataFolder + virtualPath;
                        // The mutex is keyed by the file name alone, so reads are serialized with
                        // any other user of the same name while the file is being written.
                        FileMutexExecutor.MutexExec(System.IO.Path.GetFileName(filePath),
                            () => { result = ReadScanData(filePath, ref startNo, ref endNo, out dataBuffer); });
                    }
                    else
                    {
                        // The file service's error code is converted to this module's ErrorCode
                        // before it is checked.
                        result = ConvertErrorCode(FileServiceExecutor.Execute(delegate (FileServiceClient client) { client.ReadScanData(virtualPath, ref startNo, ref endNo, out dataBuffer); }));
                    }
                    if (result == ErrorCode.OK)
                    {
                        start = startNo;
                        end = endNo;
                        data = dataBuffer;
                    }
                }
            }
            else
            {
                // The path is rebuilt here and virtualPath is ignored, so offline reads happen in
                // any test state.
                string relativePath = MakeDualDataFileRelativePath();
                string localPath = WorkFolder + "\\" + Path.GetFileName(relativePath);

                result = ReadScanData(localPath, ref startNo, ref endNo, out dataBuffer);
                if (result == ErrorCode.OK)
                {
                    start = startNo;
                    end = endNo;
                    data = dataBuffer;
                }
            }

            // Start, end and data are only updated on OK, so an IncompleteData result, like a
            // state with no file to read, leaves data null and returns false: callers use the data
            // whenever true comes back.
            return (result == ErrorCode.OK || result == ErrorCode.IncompleteData) && data != null;
        }

        /// <summary>
        /// デュアルインターバルテストの場合、デュアルグループの趋勢データのファイル名を生成する関数
        /// </summary>
        protected string MakeDualDataFileRelativePath()
        {
            // Online, the path comes from DISetting and is empty while DISetting is null. Offline,
            // it is the offline data file's name with "-2.ptf". For example, run.dat gives
            // run-2.ptf.
            string path = "";
            if (!IsOfflineData())
            {
                if (DISetting != null)
                {
                    path = DISetting.Setting.MakeDualTrendDataFilePath();
                }
            }
            else
            {
                // The base stream uses the same pattern with "-1.ptf" in MakeDataFileRelativePath.
                path = System.IO.Path.GetFileNameWithoutExtension(ServerDataModel.OfflineTestDataPath) + "-2.ptf";
            }
            return path;
        }

        /// <summary>
        /// Creates a new DataStatistics for each call and appends exactly one result for the base
        /// provider. processed is this call's copy of the progress offset; it is handed on by ref,
        /// but the caller's value is not changed.
        /// </summary>
        protected void GenerateTrendStatisticSync(int monitorGroupNo, int groupNo, long cursorA, long cursorB, long processed, long total, List<StatisticResult> statisticResults, Action<int> reportProgress)
        {
            DataStatistics statistics = new DataStatistics();
            statistics.Setup(monitorGroupNo, provider, groupNo, displaySetting);
            // For data statistic, restore the cursor status after statistics
            StatisticResult result = statistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress, false);
            statisticResults.Add(result);
        }

        /// <summary>
        /// Same as GenerateTrendStatisticSync, but reads dualDataProvider; both use the shared
        /// displaySetting.
        /// </summary>
        protected void GenerateDualTrendStatisticSync(int monitorGroupNo, int groupNo, long cursorA, long cursorB, long processed, long total, List<StatisticResult> statisticResults, Action<int> reportProgress)
        {
            DataStatistics statistics = new DataStatistics();
            statistics.Setup(monitorGroupNo, dualDataProvider, groupNo, displaySetting);
            // For data statistic, restore the cursor status after statistics
            StatisticResult result = statistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress, false);
            statisticResults.Add(result);
        }

        #endregion

        #region Export Data

        /// <summary>
        /// Starts a background CSV write only for a VirtualDataProvider and returns true once the
        /// worker has started. The write's own outcome arrives later, as an error dialog or through
        /// postAction.
        /// </summary>
        protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo,
                                            int skipDataNum, int stepDataNum, Action postAction = null)
        {
            bool succeed = false;
            // Any other provider type returns false, with no indicator shown and postAction never
            // called.
            if (provider is VirtualDataProvider)
            {
                string busyText = "正在保存CSV数据...";
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.ShowProgressIndicator(busyText);
                }
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    args.Result = SaveCSVDataFile(worker, csvSetting, provider, displaySetting, startNo, endNo,
                                                  skipDataNum, stepDataNum, Setting.Tester);
                };
                worker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                    }
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    // SaveCSVDataFile catches its own exceptions, so Result always holds a bool
                    // here. A silent export skips the dialog.
                    if (!(bool)args.Result && (csvSetting.silent == false))
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ExportDataFailed);
                    }
                    // Completion is signalled either by postAction or by csvSetting.finished, and
                    // in both cases whether the write failed or not.
                    if (postAction != null)
                    {
                        postAction();
                    }
                    else
                    {
                        csvSetting.finished = true;
                    }
                };
                worker.RunWorkerAsync();
                succeed = true;
            }
            return succeed;
        }

        /// <summary>
        /// Writes rows startNo + skipDataNum through endNo, taking every stepDataNum-th row.
        /// Returns false, with a log line, if anything throws.
        /// </summary>
        protected static bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo,
                                              int skipDataNum, int stepDataNum, string tester)
        {
            bool succeed = false;
            try
            {
                DateTime beginTime;
                // The header times come from the first exported row and from endNo, which may not
                // be a row that the step actually writes.
                provider.GetTime(startNo + skipDataNum, out beginTime);
                DateTime endTime;
                provider.GetTime(endNo, out endTime);

                // Calc data number
                int totaldataNum = (int)(endNo - startNo + 1 - skipDataNum);
                // A skip larger than the range would make the count negative; clamping it to 0
                // gives an export with no rows.
                if (totaldataNum < 0)
                {
                    totaldataNum = 0;
                }
                // Rounds up. For example, rows 100..199 with skip 10 and step 4 give 90 rows, 90 /
                // 4 is 22 with remainder 2, so 23 rows are exported: 110, 114, ... 198.
                int exportDataNum = totaldataNum / stepDataNum;
                // The row count written to the header and the header interval of provider.Interval
                // * step both describe the thinned series.
                if (totaldataNum > 0 && (totaldataNum % stepDataNum != 0)) exportDataNum++;

                int dataCounter = 0;
                CSVWriter file = new CSVWriter(new CSVFileSetting()
                {
                    StartTime = beginTime,
                    EndTime = endTime,
                    StartUser = tester,
                    StopUser = tester,
                    dataNum = exportDataNum,
                    Interval = provider.Interval * stepDataNum
                });
                file.Open(csvSetting.exportPath);

                file.SoftwareName = "DAQTest";
                file.SoftwareVersion = GetVersionString();
                file.FileHeaderOutput = csvSetting.exportFileHeader;
                file.AlarmDataOutput = csvSetting.exportAlarm;

                /* 导出设置 */
                List<ExportSetting> exportSettings = new List<ExportSetting>();
                // Only groups that are in use and pass the channel check contribute columns.
                // Within them only waves in use with a logical channel ≥ 0 whose channel is among
                // the provider's tags are exported.
                for (int groupIdx = 0; groupIdx < displaySetting.groups.Length; ++groupIdx)
                {
                    GroupSetting group = displaySetting.groups[groupIdx];
                    if (group.use && DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, groupIdx))
                    {
                        WaveSetting[] waves = displaySetting.groups[groupIdx].waves;
                        for (int waveIdx = 0; waveIdx < waves.Length; ++waveIdx)
                        {
                            WaveSetting wave = waves[waveIdx];
                            if (wave.use && wave.logicalChNo >= 0)
                            {
                                // A wave whose channel is not among this provider's tags is
                                // dropped instead of producing an empty column.
                                TagInfo tagInfo = provider.Tags.FirstOrDefault(tag => tag.channelInfo.no == wave.logicalChNo);
                                if (tagInfo != null)
                                {
                                    exportSettings.Add(new ExportSetting() { GroupName = group.groupName, Index = (int)wave.index, Channel = (int)wave.logicalChNo });
                                }
                            }
                        }
                    }
                }

                // 報頭
                file.WriteHeader(provider, dataCounter, exportSettings);
                // 数据
                int prePercentage = 0;
                // The loop uses the same start and step as the count above, so dataCounter ends at
                // exportDataNum.
                for (long no = startNo + skipDataNum; no <= endNo; no += stepDataNum)
                {
                    file.AppendOneData(provider, no, exportSettings);
                    dataCounter++;
                    // Progress is reported only when the whole percentage rises, which limits the
                    // updates to about 100 however many rows there are.
                    int percentage = (int)(dataCounter * 100d / exportDataNum);
                    if (percentage > prePercentage)
                    {
                        prePercentage = percentage;
                        // Report Progress
                        if (null != work) work.ReportProgress(prePercentage);
                    }
                }
                // 最後
                file.Close();
                succeed = true;
            }
            catch
            {
                // Any exception ends the export with false. Rows written before the failure remain
                // in the file.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to export csv file");
            }
            return succeed;
        }

        protected static string GetVersionString()
        {
            Version ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            return String.Format("{0}.{1:00}.{2:00}", ver.Major, ver.Minor, ver.Revision);
        }

        /// <summary>
        /// Same pattern as SaveCSVDataFileAsync, with different handling of the result. On success
        /// postAction runs; on failure an error dialog appears and postAction is not called. A
        /// provider that is not a VirtualDataProvider returns false and starts nothing.
        /// </summary>
        protected static bool SaveTrendBinaryDataFileAsync(string path, IDataProvider dataProvider, long startNo, long endNo, Guid startGuid, Action postAction)
        {
            bool succeed = false;
            if (dataProvider is VirtualDataProvider)
            {
                string busyText = "保存趋势数据中...";
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.ShowProgressIndicator(busyText);
                }
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    args.Result = SaveTrendBinaryDataFile(worker, path, dataProvider, startNo, endNo, startGuid);
                };
                worker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                    }
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    if ((bool)args.Result)
                    {
                        if (postAction != null)
                            postAction();
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.SaveDataFailed);
                    }
                };
                worker.RunWorkerAsync();
                succeed = true;
            }
            return succeed;
        }

        /// <summary>
        /// Writes the range to a new file in blocks of up to 10000 rows. Each block is appended to
        /// an in-memory FileDataProvider and then flushed by reopening the writer. The first
        /// failure stops the loop, and marks are merged only after every block has succeeded.
        /// Callers must have loaded the range first, which the Export methods do through
        /// ExecAllDataAction and ExecDualAllDataAction.
        /// </summary>
        protected static bool SaveTrendBinaryDataFile(BackgroundWorker work, string path, IDataProvider dataProvider, long startNo, long endNo, Guid startGuid)
        {
            VirtualDataProvider provider = dataProvider as VirtualDataProvider;

            int maxDataNum = 10000;
            // The file provider's origin time is that of startNo, so the written file begins at
            // row 0 of the exported range.
            FileDataProvider dataFile = CreateFileDataProvider(provider, maxDataNum, startNo);
            dataFile.StartGuid = startGuid;
            // Every export gets a new FileGuid; StartGuid links it to whatever the caller passed
            // in.
            dataFile.FileGuid = Guid.NewGuid();

            // Empty DataFile
            string dataFilePath = path;
            // Any existing file is deleted first, so a failed export leaves a partial file, not
            // the previous contents.
            bool succeed = CreateDataFile(dataFilePath);

            // Write DataProvider Data
            if (succeed)
            {
                succeed = dataFile.OpenWriter(dataFilePath);
                if (succeed)
                {
                    succeed = dataFile.WriteInfo();
                    dataFile.CloseWriter();
                }

                if (succeed)
                {
                    long no = startNo;

                    while (no <= endNo && succeed)
                    {
                        IDataProvider block = null;
                        // For example, rows 0..24999 are written as 0..9999, 10000..19999 and
                        // 20000..24999.
                        long blockEndNo = no + maxDataNum - 1;
                        if (blockEndNo > endNo)
                        {
                            blockEndNo = endNo;
                        }
                        // Reads the block from the virtual provider's loaded rows.
                        provider.GetData(no, blockEndNo, ref block);

                        dataFile.AppendData(block);

                        succeed = dataFile.OpenWriter(dataFilePath);
                        if (succeed)
                        {
                            succeed = dataFile.WriteData();
                            dataFile.CloseWriter();
                        }
                        no += maxDataNum;
                        // The percentage is measured from startNo, using the block step just
                        // taken.
                        work.ReportProgress((int)(((no - startNo) * 100) / (endNo - startNo + 1)));
                    }
                }

                // If file write succeeded, also save mark file info
                if (succeed == true)
                {
                    // Reached only if every block write succeeded.
                    dataFile.MergeMarkFile();
                }
            }

            return succeed;
        }

        /// <summary>
        /// Builds an empty writable provider with the source's tags and interval, starting at the
        /// time of startNo. For example, OriginNo 0, interval 2 s and startNo 50 give an origin 100
        /// s after the source's OriginTime.
        /// </summary>
        protected static FileDataProvider CreateFileDataProvider(VirtualDataProvider data, int maxDataNum, long startNo)
        {
            List<TagInfo> tags = data.Tags;
            double interval = data.Interval;
            DateTime originTime = data.OriginTime.AddSeconds((startNo - data.OriginNo) * interval);
            return new FileDataProvider(tags, 0, originTime, interval, maxDataNum, true);
        }

        /// <summary>
        /// Replaces any file at the path with an empty one. Any exception is logged and gives
        /// false.
        /// </summary>
        protected static bool CreateDataFile(string dataFilePath)
        {
            bool result = false;
            try
            {
                if (File.Exists(dataFilePath))
                {
                    File.Delete(dataFilePath);
                }
                File.Create(dataFilePath).Close();
                result = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return result;
        }

        /// <summary>
        /// Sets dataPerLine to 1 for every display group. ResetTest and CancelTest call it before
        /// handing over to the base class.
        /// </summary>
        protected void ResetDisplaySetting()
        {
            for (int i = 0; i < displaySetting.groups.Length; ++i)
            {
                displaySetting.groups[i].dataPerLine = 1;
            }
        }

        /// <summary>
        /// True if any channel in the group has an alarm type other than NO_ALARM among its first
        /// four alarm slots. The loops stop at the first such entry. Test groups with no channels
        /// give false.
        /// </summary>
        protected static bool IsAlarmSetted(TestSetting setting, int groupNo)
        {
            bool ret = false;
            TestGroupSetting groupSetting = setting.Groups[groupNo];
            for (int i = 0; i < groupSetting.Channels.Count && !ret; ++i)
            {
                DeviceChannelSetting telegramChannel = null;
                // A channel without a direct Channel is resolved through its terminal's Channel.
                if (groupSetting.Channels[i].Channel != null)
                {
                    telegramChannel = groupSetting.Channels[i].Channel;
                }
                else
                {
                    telegramChannel = groupSetting.Channels[i].Terminal.Channel;
                }
                // Arrays shorter than four are read only as far as their length.
                for (int j = 0; j < 4 && j < telegramChannel.Channel.alarmTypes.Length && !ret; ++j)
                {
                    ret = (telegramChannel.Channel.alarmTypes[j] != ALARM_TYPE.NO_ALARM);
                }
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// The base class is initialized first; then the dual stream is cleared, so the next
        /// OnExecute starts pulling dual rows from scratch.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            dualReadDataNo = -1;
            dualDataProvider = null;

        }

        /// <summary>
        /// Online, after a successful base open, the display setting stored on the server replaces
        /// the local one and the app settings are applied over it. A failed fetch makes this return
        /// that error even though the base open succeeded.
        /// </summary>
        public override ErrorCode OpenTest()
        {
            ErrorCode ret = base.OpenTest();

            /* リモートモードの場合 */
            if (!IsOfflineData() && (ret == ErrorCode.OK))
            {
                /* リモートモードのDisplaySettingを読み込む */
                byte[] data = null;
                // Requested by Node.ID, whereas CloseTest writes back by Setting.ID.
                ret = TestServiceExecutor.Execute(delegate (TestServiceClient client) { client.GetTestDisplaySetting(Node.ID, out data); });
                if ((ret == ErrorCode.OK) && (data != null))
                {
                    // Parsing happens only when the server returned bytes; otherwise the display
                    // setting already loaded is kept.
                    displaySetting.Parse(data);
                    CopyAppSettingToDisplaySetting(displaySetting);
                }
            }
            return ret;
        }

        /// <summary>
        /// Online, the current display setting is written back to the server before anything else;
        /// the result of that call is ignored. Then outstanding dual loads are cancelled before the
        /// base close.
        /// </summary>
        public override ErrorCode CloseTest()
        {
            if (!IsOfflineData())
            {
                byte[] data = displaySetting.GetBytes(false);
                if (data != null)
                {
                    TestServiceExecutor.Execute(delegate (TestServiceClient client) { client.UpdateTestDisplaySetting(Setting.ID, data); });
                }
            }

            // A cancelled load posts nothing to the dispatcher, so no follow-up action or error
            // dialog fires after the test has closed.
            VirtualDataProvider virtualDataProvider = dualDataProvider as VirtualDataProvider;
            if(virtualDataProvider != null)
            {
                virtualDataProvider.CancelEnsureDataLoadedAll();
                virtualDataProvider.FinalizeEnsureDataLoadedTasks();
            }

            return base.CloseTest();
        }

        /// <summary>
        /// A fresh message, so button and dialog flags from a previous run do not carry into the
        /// new one.
        /// </summary>
        public override ErrorCode StartTest()
        {
            scriptMessage = new Script.Message("", false, MessageType.OK, false, false, 0, false, false, false, false);
            return base.StartTest();
        }

        /// <summary>
        /// The script is stopped before the base stop, so no script run can request another stop
        /// during it.
        /// </summary>
        public override ErrorCode StopTest()
        {
            StopScript();
            return base.StopTest();
        }

        /// <summary>
        /// Reset Task
        /// </summary>
        public override ErrorCode ResetTest()
        {
            // Status info on the setting wrapper is reset and stored before the base reset runs.
            // The display groups go back to one data point per line.
            if(DISetting!=null)
            {
                (DISetting).ResetStatusInfo();
                (DISetting).StoreExtData();
            }

            ResetDisplaySetting();
            ErrorCode ret = base.ResetTest();
            if (ret == ErrorCode.OK)
            {
                // Runs only when the base reset succeeded.
                UpdateTestStatus();
            }
            return ret;
        }

        /// <summary>
        /// Same clean-up as ResetTest, plus stopping the script; no status update follows.
        /// </summary>
        public override ErrorCode CancelTest()
        {
            if (DISetting != null)
            {
                (DISetting).ResetStatusInfo();
                (DISetting).StoreExtData();
            }

            StopScript();
            ResetDisplaySetting();
            ErrorCode ret = base.CancelTest();
            return ret;
        }

        /// <summary>
        /// The dual provider is built only after the base provider succeeded. A dual failure
        /// returns its error even though provider is already set.
        /// </summary>
        protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            ErrorCode ret = base.ConstructHistoryDataProvider(out provider);
            if (ret == ErrorCode.OK)
            {
                IDataProvider data = null;
                ret = ConstructHistoryDualDataProvider(out data);
                // The ready event comes before the updated event, so SubVirtualDev is bound before
                // listeners react to the data.
                if (ret == ErrorCode.OK && data != null)
                {
                    dualDataProvider = data;

                    // Notify Data Provider Ready
                    if (OnDualDataProviderReady != null) OnDualDataProviderReady(this, null);

                    // Notify Data Updated
                    if (OnDualDataUpdated != null) OnDualDataUpdated(this, null);
                }
            }
            return ret;
        }

        /// <summary>
        /// Left empty on purpose; loading happens through LoadDisplaySetting and, online, in
        /// OpenTest.
        /// </summary>
        protected override void ConstructDisplaySetting()
        {
            // ConstructDisplaySetting include Load and Init
            // However, Load and Init is splited in diplay setting data model
            // Override ConstructDisplaySetting to call Load, Init in other seqence
        }

        /// <summary>
        /// Online this returns true without loading anything; OpenTest then fills the display
        /// setting from the server.
        /// </summary>
        protected override bool LoadDisplaySetting()
        {
            bool ret = true;

            // Online mode will be loaded after select test( select result may change displaysetting path)
            if (IsOfflineData())
            {
                ret = base.LoadDisplaySetting();
            }
            return ret;
        }

        /// <summary>
        /// Nothing is written here in either mode. Online display settings reach the server in
        /// CloseTest instead.
        /// </summary>
        protected override bool SaveDisplaySetting()
        {
            // Online mode save diplay setting binary fail will
            //     write data to memory instead of file
            return true;
        }
        /// <summary>
        /// Polls the server for new dual rows on each execute pass while the test is running. The
        /// first batches arrive as a MemDataProvider until the provider holds data. After that, raw
        /// bytes are appended row by row.
        /// </summary>
        protected override void OnExecute()
        {
            base.OnExecute();
            ErrorCode ret = ErrorCode.OK;
            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                long startNo = dualReadDataNo;
                long endNo = -1;
                // The structured path is used while there is no dual provider or it still holds no
                // rows; once rows exist, the raw path takes over.
                bool hasNewData = false;
                // [DataProvider] ReadData
                if (dualDataProvider == null || dualDataProvider.DataNum == 0)
                {
                    MemDataProvider data = null;
                    // startNo is dualReadDataNo (-1 at first) and endNo is -1; on OK both are
                    // replaced by the range the server returned.
                    ret = GetDualTestData(Setting.ID, ref startNo, ref endNo, out data);
                    if (ret == ErrorCode.OK)
                    {
                        // Create virtual empty if the test have been finished
                        //    and testserver have no virtual data provider
                        if (data == null && dualDataProvider == null)
                        {
                            SetupEmptyDualDataProvider();
                        }

                        // A null batch with an existing provider is not an error; nothing is
                        // appended and no update is raised.
                        if (data != null)
                        {
                            // The next request starts right after the last row received. For
                            // example, a batch 0..99 sets it to 100.
                            dualReadDataNo = endNo + 1;
                            if (dualDataProvider == null)
                            {
                                // Get All Data, then Reconstruct Realtime DataProvider
                                dualDataProvider = ConstructRealtimeDualDataProvider(data);
                                // The new provider has zero rows, so this first append fills it
                                // before the ready event.
                                dualDataProvider.AppendData(data);
                                // Raised after the append, so listeners binding to the provider
                                // find the first rows already there.
                                if (OnDualDataProviderReady != null) OnDualDataProviderReady(this, null);
                            }
                            else
                            {
                                dualDataProvider.AppendData(data);
                            }
                            hasNewData = true;
                        }
                    }
                }
                // [DataProvider] InsertRaw
                else
                {
                    // Get Data
                    byte[] buffer = null;
                    // Rows from dualReadDataNo onward are requested; the server may begin later,
                    // which the gap fill below handles.
                    ret = GetDualTestRawData(Setting.ID, ref startNo, ref endNo, out buffer);
                    if (ret == ErrorCode.OK)
                    {
                        // When the server skipped rows since the last pull, for example
                        // dualReadDataNo 100 and server data starting at 150, rows 100 to 149 are
                        // read from the file and put in front of the server bytes, and startNo
                        // moves back to 100. If that file read fails, only the server bytes are
                        // kept and startNo stays at the server's first row.
                        if (startNo > dualReadDataNo)
                        {
                            // The gap is the rows from the last read position up to the row before
                            // the server's first row.
                            long fileEndNo = startNo - 1;
                            long fileStartNo = dualReadDataNo;
                            // Read Data from File;
                            byte[] fileBuffer = null;
                            if (OnReqDualBlockDataFromFile(this, ref fileStartNo, ref fileEndNo, out fileBuffer))
                            {
                                byte[] bak = buffer;
                                buffer = new byte[bak.Length + fileBuffer.Length];
                                Array.Copy(fileBuffer, 0, buffer, 0, fileBuffer.Length);
                                Array.Copy(bak, 0, buffer, fileBuffer.Length, bak.Length);
                                startNo = fileStartNo;
                            }
                        }

                        if (buffer != null && buffer.Length > 0)
                        {
                            // The read position moves past the server's last row even when the gap
                            // fill failed, so the same gap is not asked for again; an answer
                            // without rows (endNo -1) leaves it where it is.
                            dualReadDataNo = endNo + 1;
                            // index is advanced by each AppendData call, so the rows are read one
                            // after another from the same buffer.
                            int index = 0;
                            // Stops at the row count or the end of the buffer, whichever comes
                            // first. For example, startNo 100 and endNo 149 append at most 50
                            // rows.
                            for (long l = 0; l < (endNo - startNo + 1) && index < buffer.Length; ++l)
                            {
                                dualDataProvider.AppendData(startNo + l, buffer, ref index);
                            }
                            hasNewData = true;
                        }
                    }
                }
                // Listeners are told only when this pass appended something and the last service
                // call was OK.
                if (ret == ErrorCode.OK && hasNewData)
                {
                    // Notify Data Provider Updated
                    if (OnDualDataUpdated != null) OnDualDataUpdated(this, null);
                }

            }
        }

        /// <summary>
        /// Pts, displaysetting change will be implement by Displaysetting Data Model
        /// </summary>
        public override void ExecStatistic()
        {
        }

        /// <summary>
        /// Base-stream counterpart of MakeDualDataFileRelativePath: it is empty online while
        /// DISetting is null.
        /// </summary>
        public override string MakeDataFileRelativePath()
        {
            string path = "";
            if (!IsOfflineData())
            {
                if (DISetting != null)
                {
                   path = DISetting.Setting.MakeTrendDataFilePath();
                }
            }
            else
            {
                // For example, an offline file run.dat maps to run-1.ptf, which pairs with
                // run-2.ptf for the dual stream.
                path = System.IO.Path.GetFileNameWithoutExtension(ServerDataModel.OfflineTestDataPath) + "-1.ptf";
            }
            return path;
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }
        /// <summary>
        /// DISetting must already be set. The extension data is stored there and true is returned.
        /// </summary>
        public override bool StoreTestSetting()
        {
            DISetting.StoreExtData();

            return true;
        }

        #region Script
        /// <summary>
        /// Starting the script is skipped unless an auto-stop handler is attached.
        /// </summary>
        protected virtual void StartScript()
        {
            if (OnTestAutoStopEvent != null)
                scriptRunner.StartScript();
        }

        /// <summary>
        /// Uses the same switch as StartScript.
        /// </summary>
        protected virtual void StopScript()
        {
            if (OnTestAutoStopEvent != null)
                scriptRunner.StopScript();
        }

        /// <summary>
        /// Collects numeric parameters by name. For a repeated name, the first entry that parses
        /// wins, and unparseable values are skipped. For example, ("gain","x"), ("gain","2.5"),
        /// ("gain","3") give gain = 2.5.
        /// </summary>
        protected virtual void SetupScript()
        {
            Dictionary<string, double> dic = new Dictionary<string, double>();
            foreach (var v in DISetting.paramSource)
            {
                double value;
                // double.TryParse uses the current culture, so a value such as "2,5" parses only
                // under cultures with a comma decimal separator.
                if (!dic.ContainsKey(v.ParamName) && double.TryParse(v.ParamValue, out value))
                {
                    dic.Add(v.ParamName, value);
                }
            }
            // The runner is set up with VirtualDev; SubVirtualDev is supplied separately when the
            // dual provider reports ready.
            scriptRunner.Setup(TestScript, VirtualDev, dic, null);
        }

        /// <summary>
        /// One entry per dataSource row, in order, with measure values converted from their stored
        /// text.
        /// </summary>
        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            metrics = new List<double>();
            levels = new List<string>();
            for (int i = 0; i < DISetting.dataSource.Count; ++i)
            {
                metrics.Add(DataConvertor.StringToDouble(DISetting.dataSource[i].MeasureValue));
                levels.Add(DISetting.dataSource[i].TestLevel);
            }
        }

        /// <summary>
        /// Writes values back by index, each formatted with its own row's decimal places. metrics
        /// may not have more entries than dataSource.
        /// </summary>
        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            for (int i = 0; i < metrics.Count; ++i)
            {
                TestMetricItem metrixItem = DISetting.dataSource[i];
                // DeciPos is cast to int before formatting.
                metrixItem.MeasureValue = DataConvertor.DoubleToString(metrics[i], (int)metrixItem.DeciPos);
                metrixItem.TestLevel = levels[i];
            }
        }

        /// <summary>
        /// Converts group 0's cursor row numbers into indexes relative to the base provider's
        /// origin, with A always the smaller one. For example, cursorA 250, cursorB 120 and
        /// OriginNo 100 give A index 20 and B index 150. Without a provider the indexes keep their
        /// old values.
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            long cursorStart = displaySetting.groups[0].cursorA;
            long cursorEnd = displaySetting.groups[0].cursorB;

            if (provider != null)
            {
                // Equal cursors take this branch and give equal indexes.
                if (cursorStart <= cursorEnd)
                {
                    VirtualDev.CursorAIndex = (int)(cursorStart - provider.OriginNo);
                    VirtualDev.CursorBIndex = (int)(cursorEnd - provider.OriginNo);
                }
                else
                {
                    VirtualDev.CursorAIndex = (int)(cursorEnd - provider.OriginNo);
                    VirtualDev.CursorBIndex = (int)(cursorStart - provider.OriginNo);
                }
            }
        }
        #endregion

        /// <summary>
        /// Base-provider twin of ExecDualAllDataAction, with the same callbacks. Because both share
        /// progressBarShowNum, overlapping loads on the two providers keep a single indicator
        /// visible until the last one ends.
        /// </summary>
        public override void ExecAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            // The explicit cast assumes the base provider is a VirtualDataProvider.
            VirtualDataProvider virtualDataProvider = (VirtualDataProvider)provider;
            if (virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;

                ResourceManager helper = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string tip = helper.GetString("IDS_DownloadDataBlock");

                virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB,
                    delegate (double progress)
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.UpdateProgressIndicator((int)progress, "");
                        }
                    },
                    delegate ()
                    {
                        // The first active load across both providers shows the indicator.
                        if (progressBarShowNum <= 0)
                        {
                            if (busyIndicator != null)
                            {
                                busyIndicator.ShowProgressIndicator(tip);
                            }
                        }
                        progressBarShowNum++;
                    },
                    delegate (bool started, bool cancelled, bool succeed)
                    {
                        // As in the dual version, only a load that started lowers the count.
                        if (started)
                        {
                            progressBarShowNum--;
                            if (progressBarShowNum <= 0)
                            {
                                if (busyIndicator != null)
                                {
                                    busyIndicator.HideProgressIndicator();
                                }
                            }
                        }

                        // A cancelled load posts nothing.
                        if (!cancelled)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (!succeed)
                                {
                                    // The action will not run, so updates paused for it go on.
                                    PauseUpdateData(false);
                                    bool opened = false;
                                    string title = ResourceHelper.Helper.GetString("IDS_Error");
                                    // Shares the single-dialog check with the dual version, so
                                    // failures in both providers still produce one error dialog.
                                    for (int i = 0; i < Application.Current.Windows.Count && !opened; ++i)
                                    {
                                        Window wnd = Application.Current.Windows[i];
                                        opened = (wnd is CustomDialog) && (wnd.Title == title);
                                    }
                                    if (!opened)
                                    {
                                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.LoadDataFailed);
                                    }
                                }
                                else
                                {
                                    if (action != null)
                                        action();
                                }
                            }));
                        }
                    }, requestSourceId);
            }
            else
            {
                // Nothing is missing: the action runs synchronously before the method returns.
                action();
            }
        }

        /// <summary>
        /// Binds VirtualDev, then sets up and starts the script, but only once the base provider
        /// holds rows. An empty provider leaves the script idle until a later ready event finds
        /// data.
        /// </summary>
        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            IDataProvider dataProvider = GetDataProvider();
            // GetDataProvider is called again for Setup below; both calls are expected to return
            // the provider checked here.
            if (dataProvider.DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider());

                SetupScript();
                StartScript();
            }
        }

        /// <summary>
        /// Binds SubVirtualDev and hands it to the runner on every ready event, even when the dual
        /// provider is still empty.
        /// </summary>
        private void OnDualDataProviderReadyEvent(object sender, EventArgs e)
        {
            SubVirtualDev.Setup(dualDataProvider);
            // Reassigned each time, so after a rebuild the runner uses the device bound to the new
            // provider.
            scriptRunner.SubVirtualDev = SubVirtualDev;
        }

        /// <summary>
        /// Runs the script once per base data update. The channel data is refreshed first, then
        /// metrics, the message event and an automatic stop follow from what the script reports.
        /// </summary>
        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            // Script work needs both an attached auto-stop handler and a running test; otherwise
            // the update is ignored here.
            if (OnTestAutoStopEvent != null && IsTestRunning())
            {
                VirtualDev.UpdateChData();
                if (OnTestAutoStopEvent != null)
                {
                    bool stop = false;
                    List<int> updatedMetricIndexes = new List<int>();
                    // Cleared before each run, so listeners of the message event see showMessage
                    // set only when this run asked for it.
                    scriptMessage.showMessage = false;
                    scriptRunner.ExecuteScript(ref stop, ref updatedMetricIndexes, ref scriptMessage);

                    // The button and dialog flags are cleared after the run, so the script sees a
                    // click during one run only.
                    scriptMessage.cancelButtonClicked = false;
                    scriptMessage.closeButtonClicked = false;
                    scriptMessage.okButtonClicked = false;
                    scriptMessage.dialogClosed = false;

                    if (updatedMetricIndexes.Count > 0)
                    {
                        CalcMetrics(updatedMetricIndexes);
                    }

                    // Raised after every run, even when no message was requested.
                    if (OnScriptMessagEvent != null)
                        OnScriptMessagEvent(this, null);

                    // The stop request is raised last, after metrics and the message event have
                    // been handled.
                    if (stop)
                        OnTestAutoStopEvent(this, null);
                }
            }
        }
    }

}
