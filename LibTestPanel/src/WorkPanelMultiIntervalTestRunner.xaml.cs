/*
 * Runs a multi-interval test in a work panel: a trend monitor for slower data and a wave monitor
 * for fast data, kept linked by their cursors, plus a grid of metric items whose measured values
 * are checked against formulas. Setup must run before anything else, because it builds the data
 * model that every monitor callback from the constructor and every lifecycle call uses, and it
 * subscribes to that model's events. Open, Start, Stop, Cancel and Close drive the test through
 * the model, and the model's events feed data, device status, alarms and status changes back into
 * the monitors. The test mode decides which monitors are shown and which selected ranges the
 * export methods read.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using System.Diagnostics;
using CustomWindow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Trend;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for WorkPanelMultiIntervalTestRunner.xaml
    /// </summary>
    public partial class WorkPanelMultiIntervalTestRunner : UserControl, IWorkPanel, ITestRunner
    {
        /// <summary>
        /// Created in Setup and never replaced; every handler below dereferences it, so those
        /// handlers must not fire before Setup.
        /// </summary>
        private WorkPanelMultiIntervalTestRunnerDataModel dataModel;
        /// <summary>
        /// Kept from Setup for the host's panel callbacks; cleared in the constructor.
        /// </summary>
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Set in Setup to the inverse of the application's HideDataLoadProcess flag.
        /// </summary>
        private bool showDataBlockView;
        /// <summary>
        /// Created on the first MakeRangeMath call and reused after that, so its recalculation
        /// handler is attached only once; Close closes its dialog.
        /// </summary>
        private WDataStatisticsPanel statisticsPanel;
        /// <summary>
        /// Holds the most recent script message dialog so Stop and Cancel can hide it; a new dialog
        /// replaces it for each script message that asks to be shown.
        /// </summary>
        private ScriptMessageDialog messageDialog;
        /// <summary>
        /// Recorded by Start, including a failed Start, and written into the setting as the start
        /// time when Stop finishes a HighSpeed test.
        /// </summary>
        private DateTime testStartTime = DateTime.MinValue;

        public WorkPanelMultiIntervalTestRunner()
        {
            // Builds the XAML controls first, because the handler assignments below need
            // trendMonitor and waveMonitor to exist.
            InitializeComponent();
            this.panelEvent = null;
            this.StatusChanged = null;

            // A mark added on the trend is first stored as a local mark in the data model, and the
            // monitor draws it only when the store succeeds; on failure an error box is shown and
            // nothing is drawn.
            trendMonitor.AppendMarkEvent = (object s, int monitorGroupNo, long dataNo, long groupMask, string mark) =>
            {
                DataMark newMark;
                int groupNo = (int)groupMask;
                ErrorCode ret = dataModel.AddLocalMark(dataNo, mark, out newMark, groupNo);
                if (ret == ErrorCode.Success)
                {
                    trendMonitor.AppendMark(newMark);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ret);
                }
            };

            // The monitor gives a group number, while the data model removes marks by bit mask;
            // group 2 becomes mask 1 << 2 = 4. The model copy is removed before the drawn mark.
            trendMonitor.DeleteMarkEvent = (object s, int monitorGroupNo, int groupNo, long start, long end) =>
            {
                long groupMask = 1L << groupNo;
                dataModel.RemoveLocalMark(groupMask, start, end);
                trendMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
            };

            // Only senders that are trend marks are handled; their current values are copied back
            // into the model's local mark.
            trendMonitor.MarkValueChanged = (object s, EventArgs e) =>
            {
                MelviRix.Graph.Trend.MarkBase mark = s as MelviRix.Graph.Trend.MarkBase;
                if (mark != null)
                {
                    dataModel.UpdateLocalMark(mark.GetDataMark());
                }
            };

            // Needs the AckAlarm permission of the current user; with none logged in nothing
            // happens. After the ack the hold flag is cleared and the alarm handler runs, so the
            // ack button is disabled and the sound stops.
            trendMonitor.AlarmAckEvent = (object s, EventArgs args) =>
            {
                if (CanAckAlarm())
                {
                    dataModel.AckAlarm();
                    dataModel.AlarmShowHold = false;
                    OnAlarmStatusChanged(s, args);
                }
            };

            trendMonitor.TrendFocusChanged = (object s, EventArgs args) =>
            {
                // The focused group index arrives boxed in the sender.
                dataModel.ActiveGroupNo = (int)s;
            };

            trendMonitor.DetailSettingEvent = (object s, EventArgs args) =>
            {
                OnEditDisplaySetting(s, args);
            };

            // The data for the new visible range is loaded in the background, and drawing happens
            // in the completion callback so it never uses blocks that are still missing.
            trendMonitor.RangeChangedEvent = (object sender, long rangeA, long rangeB, int trendIndex) =>
            {
                dataModel.LoadDataBlockAsync(rangeA, rangeB, () =>
                {
                    // Redraws one point past each end of the range, so the segments that cross the
                    // range edges are drawn too.
                    trendMonitor.DrawAlarmAndData((WTrendControl)sender, rangeA - 1, rangeB + 1);
                    long cursorA, cursorB;
                    trendMonitor.GetCursor(out cursorA, out cursorB);
                    // A negative cursor means the cursor is not placed, so the status display is
                    // updated only when both cursors are set.
                    if (cursorA >= 0 && cursorB >= 0)
                    {
                        trendMonitor.UpdateStatusCursor(cursorA, cursorB);
                    }
                }, trendIndex);
            };

            trendMonitor.ShowTrendEvent = OnDataUpdated;

            // Maps the trend cursors onto the wave monitor through time: data number to time on
            // the trend provider, then time back to a data number on the wave provider.
            trendMonitor.CursorChangedEvent = (object s, long cursorA, long cursorB) =>
            {
                IDataProvider provider = trendMonitor.GetDataProvider();
                IDataProvider wProvider = waveMonitor.GetDataProvider();
                // Needs both providers with tags and both cursors placed; otherwise the wave
                // cursor is left unchanged.
                if (provider != null && wProvider != null && provider.Tags != null && wProvider.Tags != null && cursorA >= 0 && cursorB >= 0)
                {
                    DateTime timeA = WorkPanelMultiIntervalTestRunner.ConvertDataNoToTime(provider, cursorA);
                    DateTime timeB = WorkPanelMultiIntervalTestRunner.ConvertDataNoToTime(provider, cursorB);
                    long wCursorA = WorkPanelMultiIntervalTestRunner.ConvertDataTimeToNo(wProvider, timeA);
                    long wCursorB = WorkPanelMultiIntervalTestRunner.ConvertDataTimeToNo(wProvider, timeB);
                    long oldA, oldB;
                    waveMonitor.GetCursor(out oldA, out oldB);
                    // A mapped cursor outside the wave data that exists, [0, NextNo), clears the
                    // wave cursor with -1; inside it, the cursor is pushed only when it differs
                    // from the current one.
                    if (wCursorA >= 0 && wCursorA < wProvider.NextNo && wCursorB >= 0 && wCursorB < wProvider.NextNo)
                    {
                        if (wCursorA != oldA || wCursorB != oldB)
                        {
                            waveMonitor.UpdateCursor(wCursorA, wCursorB);
                        }
                    }
                    else
                    {
                        waveMonitor.UpdateCursor(-1, -1);
                    }
                }
            };

            // Same flow as the trend mark handler, but the mark is stored in the model's wave mark
            // set.
            waveMonitor.AppendMarkEvent = (object s, int monitorGroupNo, long dataNo, long groupMask, string mark) =>
            {
                DataMark newMark;
                int groupNo = (int)groupMask;
                ErrorCode ret = dataModel.AddWaveLocalMark(dataNo, mark, out newMark, groupNo);
                if (ret == ErrorCode.Success)
                {
                    waveMonitor.AppendMark(newMark);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ret);
                }
            };

            // Group number to mask as on the trend side, for example group 0 gives mask 1.
            waveMonitor.DeleteMarkEvent = (object s, int monitorGroupNo, int groupNo, long start, long end) =>
            {
                long groupMask = 1L << groupNo;
                dataModel.RemoveWaveLocalMark(groupMask, start, end);
                waveMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
            };

            waveMonitor.MarkValueChanged = (object s, EventArgs e) =>
            {
                MelviRix.Graph.Trend.MarkBase mark = s as MelviRix.Graph.Trend.MarkBase;
                if (mark != null)
                {
                    dataModel.UpdateWaveLocalMark(mark.GetDataMark());
                }
            };

            // Background load for the wave range, then the same widened redraw and cursor status
            // update as the trend monitor uses.
            waveMonitor.RangeChangedEvent = (object sender, long rangeA, long rangeB, int trendIndex) =>
            {
                dataModel.LoadWaveDataBlockAsync(rangeA, rangeB, () =>
                {
                    waveMonitor.DrawAlarmAndData((WTrendControl)sender, rangeA - 1, rangeB + 1);
                    long cursorA, cursorB;
                    waveMonitor.GetCursor(out cursorA, out cursorB);
                    if (cursorA >= 0 && cursorB >= 0)
                    {
                        waveMonitor.UpdateStatusCursor(cursorA, cursorB);
                    }
                }, trendIndex);
            };

            // The reverse of the trend cursor link: wave data numbers go to times, then to trend
            // data numbers, and the trend cursor is cleared with -1 when the result is outside [0,
            // NextNo).
            waveMonitor.CursorChangedEvent = (object s, long cursorA, long cursorB) =>
            {
                IDataProvider provider = trendMonitor.GetDataProvider();
                IDataProvider wProvider = waveMonitor.GetDataProvider();
                if (provider != null && wProvider != null && provider.Tags != null && wProvider.Tags != null && cursorA >= 0 && cursorB >= 0)
                {
                    DateTime timeA = WorkPanelMultiIntervalTestRunner.ConvertDataNoToTime(wProvider, cursorA);
                    DateTime timeB = WorkPanelMultiIntervalTestRunner.ConvertDataNoToTime(wProvider, cursorB);
                    long trendCursorA = WorkPanelMultiIntervalTestRunner.ConvertDataTimeToNo(provider, timeA);
                    long trendCursorB = WorkPanelMultiIntervalTestRunner.ConvertDataTimeToNo(provider, timeB);
                    long oldA, oldB;
                    trendMonitor.GetCursor(out oldA, out oldB);
                    if (trendCursorA >= 0 && trendCursorA < provider.NextNo && trendCursorB >= 0 && trendCursorB < provider.NextNo)
                    {
                        if (trendCursorA != oldA || trendCursorB != oldB)
                        {
                            trendMonitor.UpdateCursor(trendCursorA, trendCursorB);
                        }
                    }
                    else
                    {
                        trendMonitor.UpdateCursor(-1, -1);
                    }
                }
            };

            waveMonitor.DetailSettingEvent = (object s, EventArgs args) =>
            {
                OnEditWaveDisplaySetting(s, args);
            };

            // The wave monitor shows a data file page instead of device status; file info is read
            // straight from the wave files, and opening a file saves the current wave display
            // setting before loading that file from the test's wave folder.
            waveMonitor.ShowDeviceStatusPage(false);
            waveMonitor.ShowDataFilePage(true);
            waveMonitor.SetLoadDataFileInfoFunc(WaveDataFile.ReadWaveDataFileInfoDirectly);
            waveMonitor.SetOpenDataFileFunc((object sender, string fileName) =>
            {
                string fullName = System.IO.Path.Combine(dataModel.MakeWaveDataFolder(), fileName);
                dataModel.SaveWaveDisplaySetting(false);
                dataModel.LoadWaveDataFileInfo(true, fullName);
            });
        }

        #region Control Event Handler

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The monitor layout is recomputed on every resize.
            this.LayoutMonitorPanel();
        }

        /// <summary>
        /// Runs when the model's trend provider is ready. The busy indicator is hidden only for a
        /// running test; the main window shows it only if it implements IBusyIndicator.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            if (dataModel.IsTestRunning())
            {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null)
                {
                    busyIndicator.HideProgressIndicator();
                }
            }
            DisplaySetting setting = dataModel.GetDisplaySetting();
            IDataProvider provider = dataModel.GetDataProvider();

            int minScale, maxScale;
            // The allowed zoom range depends on the provider's sample interval and on whether the
            // test has finished; the display setting is clamped to it before Setup, so the monitor
            // never starts outside those limits.
            dataModel.CalcMinMaxScale(provider.Interval, dataModel.IsTestFinished(), out minScale, out maxScale);
            dataModel.LimitScale(setting, minScale, maxScale);

            trendMonitor.SetMinScale(minScale);
            trendMonitor.SetMaxScale(maxScale);

            trendMonitor.Setup(provider, setting, dataModel.IsTestRunning(), dataModel.IsTestFinished());
            trendMonitor.Start();
            trendMonitor.AutoLayout();
            // While the test is still running the trend uses Surround update mode; a finished test
            // keeps whatever mode Setup applied.
            if (!dataModel.IsTestFinished())
            {
                trendMonitor.SetUpdateMode(UpdateMode.Surround);
            }
            // Marks stored in the setting are added again after Setup.
            AppendTrendMarks(setting);
        }

        private void OnDataUpdated(object sender, EventArgs e)
        {
            trendMonitor.UpdateData();
        }

        /// <summary>
        /// Each communication status from the model is cast to the monitor's status type in order,
        /// so the list keeps the device order used by SetupDeviceStatusList.
        /// </summary>
        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            List<DeviceCommStatus> commStatus = dataModel.GetDeviceStatus();
            List<DeviceStatus> statusList = new List<DeviceStatus>();
            foreach (DeviceCommStatus status in commStatus)
            {
                statusList.Add((DeviceStatus)status);
            }
            trendMonitor.UpdateDeviceStatus(statusList);
        }

        private void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // The ack button is enabled only while an alarm is being held. The sound plays only
            // when an alarm is held and alarm sound is on in the application settings; in any
            // other case it is stopped.
            trendMonitor.SetAlarmAckEnable(dataModel.AlarmShowHold);
            if (dataModel.AlarmShowHold && dataModel.ServerDataModel.AppSetting.AlarmSound)
            {
                trendMonitor.PlayAlarmSound();
            }
            else
            {
                trendMonitor.StopAlarmSound();
            }
        }

        /// <summary>
        /// The dialog edits a clone, so cancelling leaves the live setting unchanged. On OK the
        /// clone becomes the model's setting, the trend is set up again, and the marks are re-added
        /// because Setup does not keep them.
        /// </summary>
        private void OnEditDisplaySetting(object sender, EventArgs e)
        {
            // get data from DataModel
            IDataProvider[] providers = { dataModel.GetDataProvider() };
            DisplaySetting dispSetting = dataModel.GetDisplaySetting();

            // Nothing opens when there is no provider or setting yet, for example before the test
            // has data.
            if (providers[0] != null && dispSetting != null)
            {
                //make clone
                int activeGroupNo = 0;  //0 ~ SUM_GROUPS - 1
                DisplaySetting cloneDispSetting = DisplaySettingHelper.Clone(dispSetting);
                DisplaySettingPanel displaySettingPanel = new DisplaySettingPanel(SUM_GROUPS, MAX_DATA_PER_LINE, MIN_DATA_PER_LINE);
                displaySettingPanel.Setup(providers.ToList(), cloneDispSetting, dispSetting.labelMode, activeGroupNo);
                bool? ret = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, displaySettingPanel, (object s) => { return true; }) { Width = 1000, Height = 530 }.ShowDialog();
                if (ret.HasValue && ret.Value)
                {
                    activeGroupNo = displaySettingPanel.ActiveGroupNo;
                    dispSetting = cloneDispSetting;
                    dataModel.SetDisplaySetting(dispSetting);
                    this.trendMonitor.Setup(providers[0], dispSetting, dataModel.IsTestRunning(), dataModel.IsTestFinished());
                    this.AppendTrendMarks(dispSetting);
                }
            }
        }

        /// <summary>
        /// Same clone, edit and apply flow as OnEditDisplaySetting, applied to the wave provider,
        /// the wave setting and the wave monitor.
        /// </summary>
        private void OnEditWaveDisplaySetting(object sender, EventArgs e)
        {
            // get data from DataModel
            IDataProvider[] providers = { dataModel.GetWaveDataProvider() };
            DisplaySetting dispSetting = dataModel.GetWaveDisplaySetting();

            if (providers[0] != null && dispSetting != null)
            {
                //make clone
                int activeGroupNo = 0;  //0 ~ SUM_GROUPS - 1
                DisplaySetting cloneDispSetting = DisplaySettingHelper.Clone(dispSetting);
                DisplaySettingPanel displaySettingPanel = new DisplaySettingPanel(SUM_GROUPS, MAX_DATA_PER_LINE, MIN_DATA_PER_LINE);
                displaySettingPanel.Setup(providers.ToList(), cloneDispSetting, dispSetting.labelMode, activeGroupNo);
                bool? ret = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, displaySettingPanel, (object s) => { return true; }) { Width = 1000, Height = 530 }.ShowDialog();
                if (ret.HasValue && ret.Value)
                {
                    activeGroupNo = displaySettingPanel.ActiveGroupNo;
                    dispSetting = cloneDispSetting;
                    dataModel.SetWaveDisplaySetting(dispSetting);
                    this.waveMonitor.Setup(providers[0], dispSetting, dataModel.IsTestRunning(), dataModel.IsTestFinished());
                    this.AppendWaveMarks(dispSetting);
                }
            }
        }

        /// <summary>
        /// Edits the formula of the grid row that holds the clicked button. The row is found by
        /// walking up the visual tree from the button.
        /// </summary>
        private void btFormula_Click(object sender, RoutedEventArgs e)
        {

            DataGridRow row = GetParentObject<DataGridRow>((System.Windows.Controls.Button)sender);
            TestMetricItem item = (TestMetricItem)row.Item;
            WFormulaPanel panel = new WFormulaPanel();
            panel.SetupFormulaPanel(item.TestCheckCondition);
            string title = Resource.IDS_EditFormula;
            CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, title, true, panel)
            {
                Width = 670,
                Height = 380
            };
            bool? ret = dialog.ShowDialog();
            // Only OK replaces the condition and its expression text; the result is recomputed and
            // the row reselected in every case.
            if (ret == true)
            {
                item.TestCheckCondition = panel.GetCurrentFormula();
                item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
            }
            TestMetricItem selectedItem = (TestMetricItem)row.Item;
            UpdateResult(selectedItem);
            this.dataGridResult.SelectedItem = selectedItem;
        }

        /// <summary>
        /// Copies one check condition to other metric items. With nothing selected, the first item
        /// in the data source is the template for all the others; with a selection, the first
        /// selected item is the template for the rest of the selection.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            IFormula formula = null;
            if (dataGridResult.SelectedItem == null)
            {
                if ((dataModel.MISetting as TrendStatisticTestSetting).dataSource.Count > 0)
                {
                    formula = (dataModel.MISetting as TrendStatisticTestSetting).dataSource[0].TestCheckCondition;
                    // Each target gets its own Copy of the condition, so later edits to one item
                    // do not change another; a null template gives a null condition and an empty
                    // formula text.
                    for (int i = 1; i < (dataModel.MISetting as TrendStatisticTestSetting).dataSource.Count; i++)
                    {
                        (dataModel.MISetting as TrendStatisticTestSetting).dataSource[i].TestFormula = formula != null ? formula.FormulaExpression : string.Empty;
                        (dataModel.MISetting as TrendStatisticTestSetting).dataSource[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                        UpdateResult((TestMetricItem)(dataModel.MISetting as TrendStatisticTestSetting).dataSource[i]);
                    }
                }
            }
            else
            {
                // SelectedItems is copied into an array so it can be indexed; items[0] is the
                // first entry in that collection's order.
                TestMetricItem[] items = new TestMetricItem[this.dataGridResult.SelectedItems.Count];
                this.dataGridResult.SelectedItems.CopyTo(items, 0);
                formula = items[0].TestCheckCondition;
                for (int i = 1; i < items.Count(); i++)
                {
                    items[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                    items[i].TestFormula = formula != null ? formula.FormulaExpression : string.Empty;
                    UpdateResult(items[i]);
                }
            }
        }

        /// <summary>
        /// When a formula text box loses focus, that row's result is recomputed, so text typed by
        /// hand takes effect.
        /// </summary>
        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            DataGridRow row = GetParentObject<DataGridRow>((System.Windows.Controls.TextBox)sender);
            TestMetricItem item = (TestMetricItem)row.Item;
            UpdateResult(item);
        }

        /// <summary>
        /// Saves the edited setting to the server without finishing the test; failures are shown
        /// with this panel's name.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            ErrorCode ret = TryUpdateSetting();
            if (ret != ErrorCode.Success)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ret, this.Name);
            }
        }

        /// <summary>
        /// Runs when the model's wave provider is ready. For a running test, the
        /// RealtimeTrendAutoScaleX app setting decides X auto scaling: only the value 1 turns it
        /// on, and a missing or non-numeric value turns it off.
        /// </summary>
        private void OnWaveDataProviderReady(object sender, EventArgs e)
        {
            IDataProvider waveProvider = dataModel.GetWaveDataProvider();
            DisplaySetting waveSetting = dataModel.GetWaveDisplaySetting();

            if (dataModel.IsTestRunning())
            {
                bool waveAutoX = false;
                int waveX = 0;
                if (int.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out waveX))
                {
                    waveAutoX = waveX == 1;
                }
                waveSetting.autoX = waveAutoX;
                if (waveAutoX)
                {
                    // With auto X on, every group's dataPerLine is set to -10000 before the
                    // monitor is set up.
                    for (int groupNo = 0; groupNo < waveSetting.groups.Length; ++groupNo)
                    {
                        waveSetting.groups[groupNo].dataPerLine = -10000;
                    }
                }
            }

            waveMonitor.Setup(waveProvider, waveSetting, dataModel.IsTestRunning(), dataModel.IsTestFinished());
            waveMonitor.Start();
            waveMonitor.AutoLayout();
            // A running or pending test allows zoom from 1 to 10000 in Surround mode; a finished
            // test uses Normal mode and allows up to 1000000.
            if (!dataModel.IsTestFinished())
            {
                waveMonitor.SetUpdateMode(UpdateMode.Surround);
                waveMonitor.SetMaxScale(10000);
                waveMonitor.SetMinScale(1);
            }
            else
            {
                waveMonitor.SetUpdateMode(UpdateMode.Normal);
                waveMonitor.SetMaxScale(1000000);
                waveMonitor.SetMinScale(1);
            }
            AppendWaveMarks(waveSetting);
        }

        private void OnWaveDataUpdated(object sender, EventArgs e)
        {
            waveMonitor.UpdateData();
        }
        #endregion


        #region Utility

        /// <summary>
        /// Returns the nearest ancestor of type T, starting from the parent of obj, or null when
        /// the root is reached without one. Callers here use the result without a null check.
        /// </summary>
        private T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
        {
            DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(obj);

            while (parentObject != null)
            {
                if (parentObject is T)
                    return (T)parentObject;

                parentObject = System.Windows.Media.VisualTreeHelper.GetParent(parentObject);
            }
            return null;
        }

        /// <summary>
        /// InnerName is split into two parts, used as the category and the name to look up the test
        /// in the test config; the script path is read from a nested property of that entry. When
        /// the entry is missing, TestScript is left unchanged.
        /// </summary>
        private void SetupScript()
        {
            string[] devCategory = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);

            JToken test = TestConfigFile.GetTest(devCategory[0], devCategory[1]);
            if (test != null)
            {
                string scriptPath = test["初始数据"]["脚本路径"].Value<string>();
                this.dataModel.TestScript = LoadTestScript(scriptPath);
            }
        }

        /// <summary>
        /// The path is resolved against the folder of the running executable. A missing or empty
        /// file, a failed compile, or an assembly without a script interface gives null, and any
        /// exception is logged and also gives null.
        /// </summary>
        private ITestScript LoadTestScript(string relativePath)
        {
            ITestScript script = null;
            string rawText = "";
            string fullPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), relativePath);
            try
            {
                if (System.IO.File.Exists(fullPath))
                {
                    rawText = System.IO.File.ReadAllText(fullPath);
                }
                if (rawText.Length > 0)
                {
                    Assembly sAssembly = RunScriptTool.CompileCode(new string[] { rawText });
                    if (sAssembly != null)
                    {
                        script = RunScriptTool.MakeTestScriptInterface(sAssembly);
                    }
                }
            }
            catch (Exception e)
            {
                script = null;
                LogWriter.Instance.WriteToLog(e);
            }

            return script;
        }

        /// <summary>
        /// Works out a three-state check result. It stays null when the measured text is blank,
        /// there is no condition, the text does not parse as a double, the condition's parameters
        /// are invalid, or the value is NaN; otherwise the condition decides, for example "12.5" is
        /// checked as 12.5.
        /// </summary>
        private void UpdateResult(TestMetricItem item)
        {
            bool? result = null;
            if (string.IsNullOrWhiteSpace(item.MeasureValue) || item.TestCheckCondition == null)
            {
                result = null;
            }
            else
            {
                double measure;
                if (double.TryParse(item.MeasureValue, out measure))
                {
                    if (item.TestCheckCondition.CheckParamValid())
                    {
                        if (double.IsNaN(measure))
                        {
                            result = null;
                        }
                        else
                        {
                            result = item.TestCheckCondition.CheckResult(measure);
                        }
                    }
                }
            }

            // The result text is written only when the setting has formulas: empty for null, the
            // match text for true, the no-match text for false. Otherwise the old text stays.
            if ((dataModel.MISetting as TrendStatisticTestSetting).HasFormula)
            {
                string matchStandard = Resource.IDS_MatchStandard;
                string notMatch = Resource.IDS_NoMatchStandard;

                if (!result.HasValue)
                {
                    item.TestResult = string.Empty;
                }
                else if (result == true)
                {
                    item.TestResult = matchStandard;
                }
                else
                {
                    item.TestResult = notMatch;
                }
            }
            item.TestCheckCondition = item.TestCheckCondition;
            // The formula text is always rebuilt from the condition, so it becomes empty when the
            // condition is null.
            item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
        }

        /// <summary>
        /// Recomputes every row in the grid's current items; Stop uses it before saving.
        /// </summary>
        private void UpdateResult()
        {
            foreach (object obj in this.dataGridResult.Items)
            {
                this.UpdateResult((TestMetricItem)obj);
            }
        }

        /// <summary>
        /// Group count and the dataPerLine bounds passed to the display setting dialog.
        /// </summary>
        const int SUM_GROUPS = 4;
        const int MIN_DATA_PER_LINE = 1;
        const int MAX_DATA_PER_LINE = 1000;

        /// <summary>
        /// The maximum zoom scale is (int)(0.1 / interval) * 100, kept within 100..1000. Interval
        /// 0.05 gives 2 * 100 = 200; interval 1 gives 0, raised to 100; interval 0.0001 gives a
        /// value far above 1000 and is capped at 1000.
        /// </summary>
        static int CalcMaxScale(double interval)
        {
            int minScale = 100;
            int maxScale = 1000;

            // The quotient is truncated before the multiply, so the result before clamping is
            // always a multiple of 100.
            int maxScaleSec = (int)(0.1 / interval) * minScale;
            if (maxScaleSec < minScale)
                maxScaleSec = minScale;
            if (maxScaleSec > maxScale)
                maxScaleSec = maxScale;
            return maxScaleSec;
        }

        /// <summary>
        /// Both monitors get the same new empty memory provider and a fresh display setting and are
        /// marked as not running and finished, so nothing from the previous test is drawn.
        /// </summary>
        private void ClearTrendMonitor()
        {
            IDataProvider dataProvider = new MemDataProvider();
            DisplaySetting dispSetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            trendMonitor.Setup(dataProvider, dispSetting, false, true);
            waveMonitor.Setup(dataProvider, dispSetting, false, true);
        }

        private void LayoutMonitorPanel()
        {
            trendMonitor.AutoLayout();
        }

        /// <summary>
        /// Only the run bits of the status are compared. Created shows only the start tip. Finished
        /// or Abnormal shows the monitors in history mode and the result grid and save button when
        /// there are metric items. Any other run state shows realtime mode with save hidden.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            if ((status & TestRunStatus.RunMask) == TestRunStatus.Created)
            {
                labelStartTestTip.Visibility = Visibility.Visible;
                panelTitleBar.Visibility = Visibility.Collapsed;
                monitorPanel.Visibility = Visibility.Collapsed;
                dataGridResult.Visibility = Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;
            }
            else if ((status & TestRunStatus.RunMask) == TestRunStatus.Finished || (status & TestRunStatus.RunMask) == TestRunStatus.Abnormal)
            {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;

                dataGridResult.Visibility = (dataModel.MISetting as TrendStatisticTestSetting).dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = (dataModel.MISetting as TrendStatisticTestSetting).dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                // In both active branches alarm ack starts disabled, and adding or deleting marks
                // follows the current user's AddMark permission.
                SetMode(false);
                trendMonitor.SetAlarmAckEnable(false);
                trendMonitor.SetAppendMarkEnable(this.CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(this.CanAppendMark());
            }
            else
            {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;

                dataGridResult.Visibility = (dataModel.MISetting as TrendStatisticTestSetting).dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;

                SetMode(true);
                trendMonitor.SetAlarmAckEnable(false);
                trendMonitor.SetAppendMarkEnable(this.CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(this.CanAppendMark());
            }
            this.LayoutMonitorPanel();
        }

        /// <summary>
        /// Builds the initial device rows for the trend monitor's status page. A DeviceType that
        /// does not parse as an integer is treated as type 0; every device starts as Valid until
        /// status events arrive.
        /// </summary>
        private void SetupDeviceStatusList()
        {
            List<DeviceSetting> deviceInfoList = dataModel.GetDeviceInfo();
            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> devList = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (DeviceSetting info in deviceInfoList)
            {
                int typeNum = 0;
                int.TryParse(info.DeviceType, out typeNum);
                string type = DeviceHelper.GetDeviceTypeName(typeNum, info.Address);
                string addr = DeviceHelper.MakeShortAdress(typeNum, info.Address);
                devList.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo()
                {
                    Name = info.Name,
                    DevType = type,
                    Address = addr,
                    Status = DeviceStatus.Valid
                });
            }
            trendMonitor.SetupDeviceStatus(devList);
        }

        /// <summary>
        /// A message is shown only when the test has finished and the condition bits equal
        /// StopConditionMatched; finishing for any other reason shows nothing.
        /// </summary>
        private void CheckStopCondition(TestRunStatus status)
        {
            if ((status & TestRunStatus.RunMask) == TestRunStatus.Finished)
            {
                if ((status & TestRunStatus.ConditionMask) == TestRunStatus.StopConditionMatched)
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.TestStoppedByCondition);
                }
            }
        }

        /// <summary>
        /// With no current user, marks are never allowed.
        /// </summary>
        private bool CanAppendMark()
        {
            bool isPermitted = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                isPermitted = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return isPermitted;
        }

        /// <summary>
        /// With no current user, alarms can never be acknowledged.
        /// </summary>
        private bool CanAckAlarm()
        {
            bool isPermitted = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                isPermitted = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return isPermitted;
        }
        #endregion

        #region IWorkPanel
        /// <summary>
        /// Switches both monitors together, so they stay in the same realtime or history mode.
        /// </summary>
        public void SetMode(bool isRealtime)
        {
            trendMonitor.SetMode(isRealtime);
            waveMonitor.SetMode(isRealtime);
        }

        /// <summary>
        /// The service call is made only when the model reports that it stored the setting;
        /// otherwise Success is returned without contacting the server.
        /// </summary>
        private ErrorCode TryUpdateSetting()
        {
            ErrorCode ret = ErrorCode.Success;
            if (dataModel.StoreTestSetting())
            {
                ret = TestServiceExecutor.Execute((TestServiceClient client) =>
                {
                    client.UpdateTestSilently(((TrendStatisticTestSetting)dataModel.MISetting).GetCompleteSetting());
                });
            }
            return ret;
        }

        /// <summary>
        /// Sends the complete setting through the test service; silient picks the silent update
        /// call instead of the normal one. The executor's error code is returned.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            return TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                if (!silient)
                {
                    client.UpdateTest(((TrendStatisticTestSetting)dataModel.MISetting).GetCompleteSetting());
                }
                else
                {
                    client.UpdateTestSilently(((TrendStatisticTestSetting)dataModel.MISetting).GetCompleteSetting());
                }
            });
        }

        /// <summary>
        /// Returns the time written by the provider's GetTime for that data number.
        /// </summary>
        private static DateTime ConvertDataNoToTime(IDataProvider provider, long no)
        {
            DateTime time = DateTime.MinValue;
            provider.GetTime((long)no, out time);
            return time;
        }

        /// <summary>
        /// Time to data number: seconds since the provider origin divided by the interval, plus the
        /// origin number, truncated. With origin number 10, interval 0.5 and a time 2.5 s after the
        /// origin: 2.5 / 0.5 + 10 = 15. A missing provider, no tags, no tags counted or a
        /// non-positive interval gives -1, which the cursor handlers treat as out of range.
        /// </summary>
        private static long ConvertDataTimeToNo(IDataProvider provider, DateTime time)
        {
            long no = -1;

            if (provider != null && provider.Tags != null && provider.Interval > 0 && provider.TagNum > 0)
            {
                no = (long)((time - provider.OriginTime).TotalSeconds / provider.Interval + provider.OriginNo);
            }

            return no;
        }

        /// <summary>
        /// Adds the setting's stored marks to the trend in ascending key order of the sorted
        /// dictionary.
        /// </summary>
        private void AppendTrendMarks(DisplaySetting setting)
        {
            SortedDictionary<int, DataMark>.Enumerator enumerator = setting.dataMarks.GetEnumerator();
            while (enumerator.MoveNext())
            {
                trendMonitor.AppendMark(enumerator.Current.Value);
            }
        }

        /// <summary>
        /// Same as AppendTrendMarks, applied to the wave monitor.
        /// </summary>
        private void AppendWaveMarks(DisplaySetting setting)
        {
            SortedDictionary<int, DataMark>.Enumerator enumerator = setting.dataMarks.GetEnumerator();
            while (enumerator.MoveNext())
            {
                waveMonitor.AppendMark(enumerator.Current.Value);
            }
        }

        #region IWorkPanel Implementation

        /// <summary>
        /// Opens the test in the model; on failure an error is shown and the panel is left as it
        /// was.
        /// </summary>
        public void Open()
        {
            ErrorCode ret = dataModel.OpenTest();
            if (ret == ErrorCode.Success)
            {
                SetupDeviceStatusList();
                ClearTrendMonitor();
                SetupScript();
                // The grid is bound to the live metric collection, so edits in the grid go
                // straight into the model's setting.
                this.dataGridResult.ItemsSource = (dataModel.MISetting as TrendStatisticTestSetting).dataSource;
                this.DataContext = dataModel;

                // Monitor rows follow the test mode: HighSpeed shows only the wave monitor,
                // LowHighSpeed shows both, and any other mode, such as LowSpeed, shows only the
                // trend. A hidden row gets a height of 0 pixels so the visible one takes the whole
                // space.
                if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed || dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
                {
                    this.rdWaveMonitor.Height = new GridLength(1, GridUnitType.Star);
                    this.waveMonitor.Visibility = Visibility.Visible;
                    // The wave file list is loaded from the test's wave folder when the wave
                    // monitor is shown.
                    this.waveMonitor.RefreshDataFileFolder(dataModel.MakeWaveDataFolder(), new List<string>(), false, true);
                }
                else
                {
                    this.rdWaveMonitor.Height = new GridLength(0, GridUnitType.Pixel);
                    this.waveMonitor.Visibility = Visibility.Collapsed;
                }

                if (dataModel.TestMode != MultiIntervalTestMode.HighSpeed)
                {
                    this.rdTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
                    this.trendMonitor.Visibility = Visibility.Visible;
                }
                else
                {
                    this.rdTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
                    this.trendMonitor.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ret);
            }
        }

        /// <summary>
        /// Stops the trend before the model closes the test, then returns the UI to the Created
        /// layout and resets the trend; an open statistics dialog is closed too.
        /// </summary>
        public void Close()
        {
            trendMonitor.Stop();
            dataModel.CloseTest();
            UpdateTestStatus(TestRunStatus.Created);
            trendMonitor.Reset();

            if (statisticsPanel != null)
            {
                statisticsPanel.CloseDialog();
            }
        }

        /// <summary>
        /// Must be called before any other member. It creates the data model for the node and
        /// subscribes this panel to its data, status, alarm, script and wave events.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            dataModel = new WorkPanelMultiIntervalTestRunnerDataModel(serverDataModel, node, mode);
            dataModel.OnDataProviderReady += OnDataProviderReady;
            dataModel.OnDataUpdated += OnDataUpdated;
            dataModel.OnDeviceStatusChanged += OnDeviceStatusChanged;
            dataModel.OnAlarmStatusChanged += OnAlarmStatusChanged;
            dataModel.OnStatusChanged = (object sender, TestRunStatus oldStatus, TestRunStatus newStatus) =>
            {
                // Status updates are skipped only when the test has finished and neither provider
                // exists, that is, a finished test without loaded data.
                if (!dataModel.IsTestFinished() || dataModel.GetDataProvider() != null || dataModel.GetWaveDataProvider() != null)
                {
                    UpdateTestStatus(dataModel.TestStatus);
                    CheckStopCondition(dataModel.TestStatus);
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                }

                // Runs when a test is opened already finished (the old status is None) and the
                // wave device is valid: the layout is refreshed and, unless the mode is LowSpeed,
                // the wave file info is loaded, with an error box on failure.
                if (oldStatus == TestRunStatus.None && TestRunnerStatusHelper.IsTestFinished(newStatus) && dataModel.IsWaveDeviceValid())
                {
                    UpdateTestStatus(dataModel.TestStatus);
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                    if (dataModel.TestMode != MultiIntervalTestMode.LowSpeed)
                    {
                        ErrorCode error = dataModel.LoadWaveDataFileInfo(true, "");
                        if (error != ErrorCode.Success)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, error);
                        }
                    }
                }
            };
            // When the model swaps its setting, the grid is bound again to the new metric
            // collection.
            dataModel.SettingChangeEvent = (object sender, EventArgs e) =>
            {
                this.dataGridResult.ItemsSource = (dataModel.MISetting as TrendStatisticTestSetting).dataSource;
            };
            // When devices are slow to answer at start, the user is asked whether to continue, and
            // declining cancels the test.
            dataModel.OnTestStartTimeout += (object a, EventArgs b) =>
            {
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, "试验连接的仪表中有通信错误，是否继续测试？"))
                {
                    Cancel();
                }
            };
            dataModel.RunScriptErrorEvent += (object sender, string msg) => {
                MessageDialog.ShowError(Application.Current.MainWindow, msg);
            };
            // A script message opens a new dialog only when the message asks to be shown; the
            // dialog is kept so Stop and Cancel can hide it.
            dataModel.OnScriptMessagEvent += (object sender, EventArgs e) =>
            {
                MelviRix.Test.Script.Message msg = dataModel.ScriptMessage;
                if (msg.showMessage)
                {
                    messageDialog = new ScriptMessageDialog();
                    messageDialog.ShowDialog(Application.Current.MainWindow, msg);
                }
            };

            dataModel.WaveDataProviderReady += OnWaveDataProviderReady;
            dataModel.WaveDataUpdated += OnWaveDataUpdated;

            // The sender is a boxed bool meaning the test has finished. The folder refresh is
            // queued on this control's dispatcher, since the event can come from another thread.
            dataModel.WaveDataFileSplitted = (object sender, EventArgs e) =>
            {
                bool finished = (bool)sender;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.waveMonitor.RefreshDataFileFolder(dataModel.MakeWaveDataFolder(), new List<string>(), !finished, finished);
                }));
            };

            // Queued on the UI thread; the test is stopped and an error shown only if it is still
            // running when the call runs, so a test that has already stopped is left alone.
            dataModel.DataMissedEvent = (object sender, EventArgs e) =>
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (dataModel.IsTestRunning())
                    {
                        this.Stop();
                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.TestDataMissed);
                    }
                }));
            };

            // Unlike the missed-data case, this stops without checking whether the test is
            // running.
            dataModel.LackDiskSpaceEvent = (object sender, EventArgs e) =>
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Stop();
                    MessageDialog.ShowError(Application.Current.MainWindow, "由于剩余磁盘空间不足，测试自动停止。");
                }));
            };

            this.panelEvent = panelEvent;
            // The data-load view is shown unless the application setting hides the loading
            // process.
            this.showDataBlockView = !serverDataModel.AppSetting.HideDataLoadProcess;
            labelStartTestTip.Visibility = Visibility.Collapsed;
            // The grid stays unbound until Open binds it to the opened setting.
            this.dataGridResult.ItemsSource = null;
            this.DataContext = dataModel;
        }

        /// <summary>
        /// Only test nodes are handled by this panel.
        /// </summary>
        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.Test;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType)
        {
            // Only these two setting subtypes match, compared exactly.
            return subType == "MultiIntervalTestSetting" || subType == "MultiIntervalManualTestSetting";
        }

        /// <summary>
        /// When the setting has a device, the panel can close only while the test is not running;
        /// without a device it can always close.
        /// </summary>
        public bool CanClose()
        {
            bool ret = true;
            if ((dataModel.MISetting as TrendWaveStatisticTestSetting).Device != null)
            {
                ret = !dataModel.IsTestRunning();
            }
            return ret;
        }

        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
        }

        public EventHandler StatusChanged { get; set; }
        public EventHandler AutoStartNext { get; set; }

        /// <summary>
        /// Clears both monitors, then starts the test unless there are no group channels and the
        /// wave device is not valid, which gives NoChannel.
        /// </summary>
        public ErrorCode Start()
        {
            ErrorCode ret = ErrorCode.Success;
            ClearTrendMonitor();
            //Check whether there is no any channels in the two table and device wavedata not valid
            if(dataModel.IsEmptyGroupChannel() && (!dataModel.IsWaveDeviceValid()))
            {
                ret = ErrorCode.NoChannel;
            }
            else
            {
                ret = dataModel.StartTest();
            }            
            // The RealtimeTrendShareY app setting equal to 1 resets the display minimum and
            // maximum after a successful start, so a repeated test does not begin with the
            // previous test's extremes.
            string shareY = ConfigurationManager.AppSettings["RealtimeTrendShareY"];
            //避免重复试验时, 初始最值不正确
            if (ret == ErrorCode.Success && shareY == "1")
            {
                dataModel.ResetDisplayMinMax();
            }

            // For any mode but LowSpeed, the old wave files are deleted and the file list is
            // refreshed after a successful start.
            if (ret == ErrorCode.Success && dataModel.TestMode != MultiIntervalTestMode.LowSpeed)
            {
                //删除上次的波形文件，避免磁盘占用
                dataModel.ClearTestFolder();
                this.waveMonitor.RefreshDataFileFolder(dataModel.MakeWaveDataFolder(), new List<string>(), true, false);
            }

            testStartTime = DateTime.Now;
            return ret;
        }

        /// <summary>
        /// Stops the alarm sound and moves keyboard focus to a dummy control, so a formula text box
        /// still being edited loses focus and its handler runs before the results are recomputed.
        /// </summary>
        public ErrorCode Stop()
        {
            trendMonitor.StopAlarmSound();
            tbDummy.Focus();
            (dataModel.MISetting as TrendStatisticTestSetting).dataSource = this.dataGridResult.ItemsSource as ObservableCollection<TestMetricItem>;
            this.UpdateResult();
            // In HighSpeed mode the panel marks the setting finished and fills in start and end
            // times itself before saving.
            if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                (dataModel.MISetting as TrendStatisticTestSetting).Setting.Status = TestRunStatus.Finished;
                (dataModel.MISetting as TrendStatisticTestSetting).Setting.StartTime = testStartTime;
                (dataModel.MISetting as TrendStatisticTestSetting).Setting.EndTime = DateTime.Now;
                dataModel.TestStatus = TestRunStatus.Finished;
            }
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }
            // The model is told to stop only when the save succeeds; a failed save returns its
            // error and the test keeps running.
            ErrorCode ret = this.SaveContent();
            if (ret == ErrorCode.Success)
            {
                ret = dataModel.StopTest();
            }
            return ret;
        }

        /// <summary>
        /// A running test is cancelled; otherwise the test is reset. In both cases the alarm sound
        /// and any script message dialog are stopped or hidden.
        /// </summary>
        public ErrorCode Cancel()
        {
            trendMonitor.StopAlarmSound();
            ErrorCode ret = ErrorCode.Success;
            if (dataModel.IsTestRunning())
            {
                ret = dataModel.CancelTest();
            }
            else
            {
                ret = dataModel.ResetTest();
            }
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }
            return ret;
        }

        /// <summary>
        /// The setting is written first. The wave file name is derived from path and put in the
        /// same folder. Each range comes from the monitor's selection, limited to the process data
        /// capacity, and nothing is written for a range that cannot be taken.
        /// </summary>
        public void ExportBinary(string path)
        {
            dataModel.ExportSettingBinary(path);

            string workFileName = dataModel.MakeOfflineWaveDataFileName(path);
            string pathFolder = Path.GetDirectoryName(path);
            string waveFilePath = Path.Combine(pathFolder, workFileName);


            bool success = true;
            int maxDataCapacity = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            // LowSpeed exports only the trend, and HighSpeed only the wave data.
            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed)
            {
                long startNo, endNo;
                success = trendMonitor.GetSelectedDataRange(out startNo, out endNo, maxDataCapacity);    //limit on trend
                if (success)
                {
                    dataModel.ExportTrendBinary(path, startNo, endNo, null);
                }
            }
            else if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                long wStartNo, wEndNo;
                success = waveMonitor.GetSelectedDataRange(out wStartNo, out wEndNo, maxDataCapacity);  //limit on wavemonitor
                if (success)
                {
                    dataModel.ExportWaveBinary(waveFilePath, wStartNo, wEndNo, null);
                }
            }
            else
            {
                // For a mixed mode both selections must succeed, and the wave export runs in the
                // trend export's completion callback, so the two files are written one after the
                // other.
                long startNo = -1, endNo = -1; //start, endNo
                long wCursorA = -1, wCursorB = -1; //start, endNo
                success = trendMonitor.GetSelectedDataRange(out startNo, out endNo, maxDataCapacity); //limit on trend
                if (success)
                {
                    success = waveMonitor.GetSelectedDataRange(out wCursorA, out wCursorB, maxDataCapacity);   //limit on wavemonitor
                }

                if (success)
                {
                    dataModel.ExportTrendBinary(path, startNo, endNo, () =>
                    {
                        dataModel.ExportWaveBinary(waveFilePath, wCursorA, wCursorB, null);
                    });
                }
            }
        }

        /// <summary>
        /// Chooses the export source by mode in the same way as ExportBinary, passing the setting's
        /// skip and step counts to each export.
        /// </summary>
        public void ExportCSV(CSVExportSetting csvSetting)
        {
            bool success = true;
            int maxDataCapacity = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed)
            {
                long startNo, endNo;
                success = trendMonitor.GetSelectedDataRange(out startNo, out endNo, maxDataCapacity);    //limit on trend
                if (success)
                {
                    dataModel.ExportTrendCSV(csvSetting, startNo, endNo, csvSetting.skipDataNum, csvSetting.stepDataNum, null);
                }
            }
            else if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                long wStartNo, wEndNo;
                success = waveMonitor.GetSelectedDataRange(out wStartNo, out wEndNo, maxDataCapacity);  //limit on wavemonitor
                if (success)
                {
                    dataModel.ExportWaveCSV(csvSetting, wStartNo, wEndNo, csvSetting.skipDataNum, csvSetting.stepDataNum, null);
                }
            }
            else
            {
                // In a mixed mode the single target path is split into two files: for data.csv the
                // trend goes to data-1.csv and the wave data to data-2.csv. csvSetting.exportPath
                // is changed in place and ends as the -2 path.
                string path = Path.GetDirectoryName(csvSetting.exportPath);
                string fileName = Path.GetFileNameWithoutExtension(csvSetting.exportPath);
                string ext = Path.GetExtension(csvSetting.exportPath);
                long startNo = -1, endNo = -1; //start, endNo
                long wCursorA = -1, wCursorB = -1; //start, endNo
                success = trendMonitor.GetSelectedDataRange(out startNo, out endNo, maxDataCapacity); //limit on trend
                if (success)
                {
                    success = waveMonitor.GetSelectedDataRange(out wCursorA, out wCursorB, maxDataCapacity);   //limit on wavemonitor
                }

                if (success)
                {
                    string fullName1 = Path.Combine(path, fileName + "-1" + ext);
                    csvSetting.exportPath = fullName1;
                    dataModel.ExportTrendCSV(csvSetting, startNo, endNo, csvSetting.skipDataNum, csvSetting.stepDataNum, () =>
                    {
                        string fullName2 = Path.Combine(path, fileName + "-2" + ext);
                        csvSetting.exportPath = fullName2;
                        dataModel.ExportWaveCSV(csvSetting, wCursorA, wCursorB, csvSetting.skipDataNum, csvSetting.stepDataNum, null);
                    });
                }
            }
        }

        public void MakeStatistic()
        {
        }

        /// <summary>
        /// An empty path means a trend picture file named by the setting, placed in the work
        /// folder.
        /// </summary>
        public void ExportImage(string path = "")
        {
            if (path == "")
            {
                path = System.IO.Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }
            // All data blocks are loaded first so the saved images cover the whole test.
            dataModel.LoadAllDataBlock(null);
            //make merged channel label function temporarily
            ChannelNoConvertHandler saveConvertor = TagInfoUtility.ChannelNoConvertor;
            List<DeviceSetting> devices = dataModel.GetDeviceInfo();
            // A process-wide label converter is swapped in while the images are drawn, giving
            // "device channel" labels. The device channel number is used when positive, otherwise
            // the channel number; a device index outside the list gives the channel label alone.
            // The previous converter is put back after saving.
            TagInfoUtility.ChannelNoConvertor = (TagInfo tag) =>
            {
                int devIdx = tag.devIndex;
                string devName = "";
                if (devIdx >= 0 && devIdx < devices.Count)
                {
                    devName = devices[devIdx].Name;
                }
                string chName = ChannelLabelMaker.MakeDevChannelLabel((uint)(tag.devChNo > 0 ? tag.devChNo : tag.channelInfo.no));
                string overallName = "";
                if (!string.IsNullOrEmpty(devName))
                {
                    overallName = devName + " " + chName;
                }
                else
                {
                    overallName = chName;
                }
                return overallName;
            };
            // Images are saved at 1280 by 768.
            this.trendMonitor.SaveTrendImages(path, 1280, 768);
            //reset to default function
            TagInfoUtility.ChannelNoConvertor = saveConvertor;
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
            dataModel.GenerateReport(sysData, obj);
        }

        public string GetDataFolder()
        {
            return dataModel.WorkFolder;
        }

        public TestSetting GetTestSetting()
        {
            return dataModel.Setting;
        }

        public DisplaySetting GetDispSetting()
        {
            return dataModel.GetDisplaySetting();
        }

        public IDataProvider GetDataProvider()
        {
            return dataModel.GetDataProvider();
        }

        public bool CanMakeStatistic()
        {
            return false;
        }

        public bool CanExportCSV()
        {
            return true;
        }

        public bool CanExportBinary()
        {
            return true;
        }

        /// <summary>
        /// Range statistics need both a trend selection and a wave selection within the process
        /// data capacity; if either fails, nothing is calculated.
        /// </summary>
        public void MakeRangeMath()
        {
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();

            if (statisticsPanel == null)
            {
                statisticsPanel = new WDataStatisticsPanel(false);
                // The recalculation handler disables the panel while the model works and enables
                // it again in the completion callback, which also refreshes the results with the
                // current label and time modes.
                statisticsPanel.ReCalculateEvent += (object sender, EventArgs args) =>
                {
                    long startNo = -1, endNo = -1;
                    long wStartNo = -1, wEndNo = -1;
                    bool ret = trendMonitor.GetSelectedDataRange(out startNo, out endNo, totalMaxDataNum);
                    if (ret)
                    {
                        ret = waveMonitor.GetSelectedDataRange(out wStartNo, out wEndNo, totalMaxDataNum);
                    }
                    if (ret)
                    {
                        int focusIndex = trendMonitor.FocusTrendIndex;
                        statisticsPanel.IsEnabled = false;
                        dataModel.GenerateStatistic(focusIndex, startNo, endNo, wStartNo, wEndNo, (List<StatisticResult> results) =>
                        {
                            DisplaySetting dispSetting = dataModel.GetDisplaySetting();
                            statisticsPanel.Setup(results, dispSetting.labelMode, dispSetting.timeMode);
                            statisticsPanel.IsEnabled = true;
                        });
                    }
                };
            }

            // When the panel is not shown, the statistics are computed first and a new resizable
            // dialog is built in the callback, 580 wide for each valid result; a visible panel
            // just recalculates.
            if (statisticsPanel.IsVisible == false)
            {
                long startNo = -1, endNo = -1;
                long wStartNo = -1, wEndNo = -1;
                bool ret = trendMonitor.GetSelectedDataRange(out startNo, out endNo, totalMaxDataNum);
                if (ret)
                {
                    ret = waveMonitor.GetSelectedDataRange(out wStartNo, out wEndNo, totalMaxDataNum);
                }
                if (ret)
                {
                    int focusIndex = trendMonitor.FocusTrendIndex;
                    dataModel.GenerateStatistic(focusIndex, startNo, endNo, wStartNo, wEndNo, (List<StatisticResult> results) =>
                    {
                        CustomResizableDialog window = new CustomResizableDialog(Application.Current.MainWindow, "区间数据统计", false, statisticsPanel)
                        {
                            Width = 580 * MultiIntervalStatisticPanel.CalcValidResultNum(results),
                            Height = 400,
                            CloseButtonVisible = Visibility.Collapsed
                        };
                        statisticsPanel.Dialog = window;
                        window.Show();
                        DisplaySetting dispSetting = dataModel.GetDisplaySetting();
                        statisticsPanel.Setup(results, dispSetting.labelMode, dispSetting.timeMode);

                    });
                }
            }
            else
            {
                statisticsPanel.Calculate();
            }

            // Once a dialog exists, it is brought to the front on each call.
            if (statisticsPanel.Dialog != null)
            {
                statisticsPanel.BringToFront();
            }
        }

        public bool CanMakeRangeMath()
        {
            return true;
        }

        public bool CanMakeReport()
        {
            return false;
        }
        #endregion
        #endregion
    }
}
