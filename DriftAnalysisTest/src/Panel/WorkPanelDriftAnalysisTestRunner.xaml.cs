/*
 * Hosts a drift-analysis test run in a WPF panel: it opens the test through
 * WorkPanelDriftAnalysisTestRunnerDataModel, starts, pauses, resumes, stops or cancels it, and
 * shows data in a trend monitor, a wave monitor and a grid of metric items whose formula checks
 * produce a result text. The host must call Setup first, because Setup creates the data model and
 * subscribes to its events; Open then loads the test and chooses which monitors are visible from
 * the test mode. Data reaches the monitors through model events such as provider ready and data
 * updated, and a range change on a monitor asks the model to load blocks asynchronously before
 * redrawing. Cursors are kept in step between the two monitors by converting data numbers to time
 * and back. Export, statistics and image commands read the cursor ranges and hand the work to the
 * model.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Trend;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CustomWindow;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDriftAnalysisTestRunner.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelDriftAnalysisTestRunner : UserControl, IWorkPanel, ITestRunner, ITestRecoverable, IExportTrendImage
    {
        /// <summary>
        /// 数据模块
        /// </summary>
        private WorkPanelDriftAnalysisTestRunnerDataModel dataModel;

        /// <summary>
        /// Set by Start, or taken from the setting's start time by Resume; Stop writes it as the
        /// setting's start time only in HighSpeed mode, where the panel stamps start and end
        /// itself.
        /// </summary>
        private DateTime testStartTime = DateTime.MinValue;

        //说明: 标准面板的事件响应函数, 参考PanelCommonSettingWizard面板的实现
        private PanelEventHandler panelEvent = null;

        //进度窗口
        private bool showDataBlockView = false;

        /// <summary>
        /// 数据统计面板
        /// </summary>
        private WDataStatisticsPanel statisticsPanel = null;

        /// <summary>
        /// The most recent script message dialog, created when the model raises a script message
        /// with showMessage set; Stop and Cancel hide it if one has been created.
        /// </summary>
        private ScriptMessageDialog messageDialog = null;

        #region 面板接口实现

        /// <summary>
        /// 面板构造函数
        /// </summary>
        public WorkPanelDriftAnalysisTestRunner()
        {
            // Only event routing and file callbacks are set up here; the handlers dereference
            // dataModel, which Setup creates, so they must not fire before Setup has run.
            InitializeComponent();

            //标准面板中实现
            this.panelEvent = null;

            this.StatusChanged = null;

            // 初始化监控面板的事件处理
            trendMonitor.AppendMarkEvent = OnTrendAppendMark;
            trendMonitor.DeleteMarkEvent = OnTrendDeleteMark;
            trendMonitor.MarkValueChanged = OnTrendMarkValueChanged;
            trendMonitor.AlarmAckEvent = OnAlarmAck;
            trendMonitor.TrendFocusChanged = OnTrendIndexFocusChanged;
            trendMonitor.DetailSettingEvent = OnDisplaySetting;
            trendMonitor.RangeChangedEvent = OnTrendRangeChanged;
            trendMonitor.ShowTrendEvent = OnDataUpdated;
            //趋势图表的光标变化事件处理函数中不能加载数据, 所有的数据加载都在范围改变事件处理函数中处理.
            trendMonitor.CursorChangedEvent = OnTrendCursorChanged;
            trendMonitor.StatusPageChanged = OnStateTrendDataFileChanged;

            // The wave monitor gets its own handlers for marks, ranges, cursors and display
            // settings, mirroring the trend wiring, but shows only its data-file page and not the
            // device-status page.
            waveMonitor.AppendMarkEvent = OnWaveAppendMark;
            waveMonitor.DeleteMarkEvent = OnWaveDeleteMark;
            waveMonitor.MarkValueChanged = OnWaveMarkValueChanged;
            waveMonitor.RangeChangedEvent = OnWaveRangeChanged;
            waveMonitor.CursorChangedEvent = OnWaveCursorChanged; //趋势图表的光标变化事件处理函数中不能加载数据, 所有的数据加载都在范围改变事件处理函数中处理.
            waveMonitor.DetailSettingEvent = OnEditWaveDisplaySetting;
            waveMonitor.ShowDeviceStatusPage(false);
            waveMonitor.ShowDataFilePage(true);
            // Wave files are listed with WaveDataFile.ReadWaveDataFileInfoDirectly, and opening
            // one from that list goes to OnStateWaveDataFilesChanged, which loads it into the
            // model.
            waveMonitor.SetLoadDataFileInfoFunc(WaveDataFile.ReadWaveDataFileInfoDirectly);
            waveMonitor.SetOpenDataFileFunc(OnStateWaveDataFilesChanged);

            // The trend file list reads headers with this class's ReadTrendDataFileInfoDirectly;
            // opening a file from it goes to OnWaveStateDataFilesChanged, which launches the
            // external viewer on a file from the trend data folder instead of loading it in place.
            trendMonitor.ShowDataFilePage(true);
            trendMonitor.SetLoadDataFileInfoFunc(WorkPanelDriftAnalysisTestRunner.ReadTrendDataFileInfoDirectly);
            trendMonitor.SetOpenDataFileFunc(OnWaveStateDataFilesChanged);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A size change only re-runs the trend monitor's automatic layout.
            LayoutMonitorPanel();
        }

        /// <summary>
        /// 数据提供者更新处理
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            // 关闭进度条
            if (dataModel.IsTestRunning())
            {
                // The busy indicator is hidden only while the test is running; if the main window
                // does not implement IBusyIndicator nothing happens.
                IBusyIndicator appWindow = Application.Current.MainWindow as IBusyIndicator;
                if (appWindow != null)
                    appWindow.HideProgressIndicator();
            }

            //DataProvider必须在DisplaySetting之前被创建, 否则DisplaySettingPanel得不到通道数量
            DisplaySetting setting = dataModel.GetDisplaySetting();
            IDataProvider provider = dataModel.GetDataProvider();

            //注意: 下面两行代码的顺序不能换.
            trendMonitor.Setup(provider, setting, dataModel.IsTestRunning(), dataModel.IsTestFinished());
            trendMonitor.Start();   //初始启动数据刷新功能, 中间可能因为打开远程数据而停止数据刷新, 此时无需调用Start

            //这个要放到Setup后面, 因为DataReady消息可能发生在Setup之前, 此时趋势图表的宽度为0, 所以要LayoutTrend().
            //而Setup之后通常需要窗口刷新, 因此再做一次LayoutTrend()是妥当的.
            trendMonitor.AutoLayout();

            // A test that is not finished scrolls as data arrives and gets max scale 1000; a
            // finished test keeps its update mode and gets max scale 10000.
            if (!dataModel.IsTestFinished())
            {
                trendMonitor.SetUpdateMode(UpdateMode.WithScroll);

                trendMonitor.SetMaxScale(1000);
            }
            else
            {
                trendMonitor.SetMaxScale(10000);
            }
            // Every stored mark is pushed to the monitor after Setup, in the key order of the
            // sorted dictionary.
            AppendTrendMarks(setting);
        }

        /// <summary>
        /// 数据刷新处理
        /// </summary>
        private void OnDataUpdated(object sender, EventArgs e)
        {
            // Runs on each model data update and is also wired as the trend monitor's
            // ShowTrendEvent; it only asks the monitor to pull new data.
            trendMonitor.UpdateData();
        }

        /// <summary>
        /// 设备状态变化处理
        /// </summary>
        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            // Each DeviceCommStatus is converted by an explicit cast into the monitor's
            // DeviceStatus, and the whole list is handed over at once.
            List<DeviceCommStatus> deviceState = dataModel.GetDeviceStatus();
            List<DeviceStatus> items = new List<DeviceStatus>();
            foreach (var state in deviceState)
                items.Add((DeviceStatus)state);

            trendMonitor.UpdateDeviceStatus(items);
        }

        /// <summary>
        /// 报警状态变化处理
        /// </summary>
        private void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // The acknowledge button follows AlarmShowHold. Sound plays only when an alarm is held
            // and the application setting enables alarm sound; any other combination stops it, so
            // clearing the hold also silences it.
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
        /// 编辑显示设置
        /// </summary>
        private void OnEditDisplaySetting(object sender, EventArgs e)
        {
            IDataProvider provider = dataModel.GetDataProvider();
            DisplaySetting setting = dataModel.GetDisplaySetting();
            if (provider != null && setting != null)
            {
                int groupNo = 0;
                // Editing works on a clone, so cancelling the dialog leaves the stored setting and
                // the monitor untouched.
                DisplaySetting newSetting = DisplaySettingHelper.Clone(setting);

                DisplaySettingPanel panel = new DisplaySettingPanel(4, 1000, 1);
                List<IDataProvider> providers = new List<IDataProvider>();
                providers.Add(provider);
                panel.Setup(providers, newSetting, setting.labelMode, groupNo, true, null);

                // The validation callback always returns true, so the outcome depends only on how
                // the user closes the dialog.
                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, (object o) => true)
                {
                    Width = 1000.0,
                    Height = 530.0
                }.ShowDialog();
                // ShowDialog returns a nullable bool; only an explicit true applies the edit.
                if (result.HasValue && result.Value)
                {
                    groupNo = panel.ActiveGroupNo;
                    setting = newSetting;

                    // The model is updated before the monitor is set up again, and marks are
                    // re-appended afterwards because they come from the new setting's dataMarks.
                    dataModel.SetDisplaySetting(setting);

                    trendMonitor.Setup(provider, setting, dataModel.IsTestRunning(), dataModel.IsTestFinished());

                    AppendTrendMarks(setting);
                }
            }
        }

        private void OnEditWaveDisplaySetting(object sender, EventArgs e)
        {
            // Same flow as OnEditDisplaySetting, but on the wave provider and wave setting, with
            // false instead of true as the fifth panel Setup argument, and it re-sets up the wave
            // monitor.
            IDataProvider provider = dataModel.GetWaveDataProvider();
            DisplaySetting setting = dataModel.GetWaveDisplaySetting();
            if (provider != null && setting != null)
            {
                int groupNo = 0;
                DisplaySetting newSetting = DisplaySettingHelper.Clone(setting);

                DisplaySettingPanel panel = new DisplaySettingPanel(4, 1000, 1);
                List<IDataProvider> providers = new List<IDataProvider>();
                providers.Add(provider);
                panel.Setup(providers, newSetting, setting.labelMode, groupNo, false, null);

                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, (object o) => true)
                {
                    Width = 1000.0,
                    Height = 530.0
                }.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    groupNo = panel.ActiveGroupNo;
                    setting = newSetting;

                    dataModel.SetWaveDisplaySetting(setting);

                    waveMonitor.Setup(provider, setting, dataModel.IsTestRunning(), dataModel.IsTestFinished());

                    AppendWaveMarks(setting);
                }
            }
        }

        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            // The grid row is found by walking up the visual tree from the clicked button; its
            // Item is the TestMetricItem bound to that row.
            Button button = (Button)sender;
            DataGridRow row = GetParentObject<DataGridRow>(button);
            TestMetricItem item = (TestMetricItem)row.Item;

            WFormulaPanel panel = new WFormulaPanel();
            // The formula panel starts from the row's current check condition.
            panel.SetupFormulaPanel(item.TestCheckCondition);

            CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_EditFormula, true, panel)
            {
                Width = 670,
                Height = 380
            };
            bool? dialogResult = dialog.ShowDialog();
            // On OK both the condition object and its expression text are replaced; a null
            // condition gives an empty formula string.
            if (dialogResult == true)
            {
                item.TestCheckCondition = panel.GetCurrentFormula();
                item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : String.Empty;
            }
             
            // The result is recomputed even when the dialog was cancelled, and the row is selected
            // again in the grid.
            UpdateResult(item);
            dataGridResult.SelectedItem = item;
        }

        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the first row's condition goes to every other row; with a
            // selection, the first selected item's condition goes to the rest of the selection.
            // Each target receives the result of Copy() rather than the source reference itself.
            IFormula formula = null;
            if (dataGridResult.SelectedItem == null)
            {
                if (dataModel.MISetting.dataSource.Count > 0)
                {
                    formula = dataModel.MISetting.dataSource[0].TestCheckCondition;

                    // Starts at index 1 because index 0 is the source; a null source clears the
                    // formula on all other rows. Example: with three rows, rows 1 and 2 receive
                    // row 0's expression and are re-evaluated.
                    for (int i = 1; i < dataModel.MISetting.dataSource.Count; i++)
                    {
                        dataModel.MISetting.dataSource[i].TestFormula = formula != null ? formula.FormulaExpression : String.Empty;
                        dataModel.MISetting.dataSource[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                        UpdateResult(dataModel.MISetting.dataSource[i]);
                    }
                }
            }
            else
            {
                // SelectedItems is copied into an array in the collection's own order, so the
                // source is whichever item that collection lists first.
                TestMetricItem[] items = new TestMetricItem[dataGridResult.SelectedItems.Count];
                dataGridResult.SelectedItems.CopyTo(items, 0);
                formula = items[0].TestCheckCondition;

                for (int i = 1; i < items.Count(); i++)
                {
                    items[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                    items[i].TestFormula = formula != null ? formula.FormulaExpression : String.Empty;
                    UpdateResult(items[i]);
                }
            }
        }

        private void tbFormula_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Leaving a formula text box re-evaluates its row so typed changes show in the result
            // column.
            TextBox tb = (TextBox)sender;
            DataGridRow row = GetParentObject<DataGridRow>(tb);
            TestMetricItem item = (TestMetricItem)row.Item;

            UpdateResult(item);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Save stores the setting and sends it to the test service silently; any error code
            // other than Success is shown together with this panel's Name.
            ErrorCode result = TryUpdateSetting();
            if (result != ErrorCode.Success)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, result, this.Name);
            }
        }

        /// <summary>
        /// 数据提供者更新处理
        /// </summary>
        private void OnWaveDataProviderReady(object sender, EventArgs e)
        {
            //DataProvider必须在DisplaySetting之前被创建, 否则DisplaySettingPanel得不到通道数量
            IDataProvider provider = dataModel.GetWaveDataProvider();
            DisplaySetting setting = dataModel.GetWaveDisplaySetting();

            // X-axis auto scaling is applied only while a test is running; the config key
            // RealtimeTrendAutoScaleX must parse to exactly 1 to enable it, and a missing or
            // non-numeric value leaves it off.
            if (dataModel.IsTestRunning())
            {
                bool autoX = false;
                int reaTrendAutoScaleX = 0;
                if (Int32.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out reaTrendAutoScaleX))
                {
                    autoX = (reaTrendAutoScaleX == 1);
                }

                // setting.autoX is overwritten each time a running test's wave provider becomes
                // ready, so the value kept in the display setting does not decide it here.
                setting.autoX = autoX;

                if (autoX)
                {
                    for (int n = 0; n < setting.groups.Length; n++)
                    {
                        setting.groups[n].dataPerLine = -10000;  //单位为0.1ms, 即: -1秒
                    }
                }
            }

            // The wave monitor follows the same Setup, Start, AutoLayout sequence that
            // OnDataProviderReady uses for the trend monitor.
            waveMonitor.Setup(provider, setting, dataModel.IsTestRunning(), dataModel.IsTestFinished());
            waveMonitor.Start();    //初始启动数据刷新功能, 中间可能因为打开远程数据而停止数据刷新, 此时无需调用Start
            waveMonitor.AutoLayout();

            // An unfinished test scrolls with max scale 10000; a finished one switches to brush
            // updates with max scale 1000000. Both use min scale 1.
            if (!dataModel.IsTestFinished())
            {
                waveMonitor.SetUpdateMode(UpdateMode.WithScroll);
                waveMonitor.SetMaxScale(10000);
                waveMonitor.SetMinScale(1);
            }
            else
            {
                waveMonitor.SetUpdateMode(UpdateMode.WithBrush);
                waveMonitor.SetMaxScale(1000000);	//最大值用于放大图形数据
                waveMonitor.SetMinScale(1);
            }

            AppendWaveMarks(setting);
        }

        /// <summary>
        /// 数据提供者更新处理
        /// </summary>
        private void OnWaveDataUpdated(object sender, EventArgs e)
        {
            waveMonitor.UpdateData();
        }

        /// <summary>
        /// Walks parents in the visual tree until one is of type T and returns it; when the root is
        /// reached without a match it returns null, so callers that use the result directly rely on
        /// the element sitting inside a T.
        /// </summary>
        private T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            while (parent != null)
            {
                if (parent is T)
                {
                    return (T)parent;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return default(T);
        }

        private void SetupScript()
        {
            // InnerName is split into two parts that identify the test in the test config file; a
            // test missing from the config leaves TestScript unchanged.
            string[] parseResult = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
            JToken test = TestConfigFile.GetTest(parseResult[0], parseResult[1]);

            if (test != null)
            {
                // The script path is read from the test's 初始数据 section under 脚本路径 and is resolved
                // relative to the executable's folder by LoadTestScript.
                string path = test["初始数据"]["脚本路径"].Value<string>();
                dataModel.TestScript = LoadTestScript(path);
            }
        }

        private ITestScript LoadTestScript(string relativePath)
        {
            ITestScript result = null;
            string scriptCode = "";

            // The relative path is combined with the folder of the running executable, not with
            // the current working directory.
            string fullPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), relativePath);
            try
            {
                // A missing file leaves scriptCode empty, which skips compilation and returns null
                // without logging.
                if (File.Exists(fullPath))
                {
                    scriptCode = File.ReadAllText(fullPath);
                }

                if (scriptCode.Length > 0)
                {
                    // The script text is compiled into an assembly and wrapped as ITestScript; a
                    // null assembly also yields null. Any exception from reading or compiling is
                    // logged and turns into a null result.
                    Assembly scriptAssembly = RunScriptTool.CompileCode(new string[] { scriptCode });
                    if (scriptAssembly != null)
                    {
                        result = RunScriptTool.MakeTestScriptInterface(scriptAssembly);
                    }
                }
            }
            catch (Exception exp)
            {
                result = null;
                LogWriter.Instance.WriteToLog(exp);
            }

            return result;
        }

        private void UpdateResult(TestMetricItem item)
        {
            // The verdict stays null unless all of these hold: MeasureValue is not blank, a
            // condition exists, the text parses as a double, the condition reports valid
            // parameters and the value is not NaN. Example: MeasureValue 12.5 with a valid
            // condition passes 12.5 to CheckResult.
            Nullable<bool> result = null;
            if (!String.IsNullOrWhiteSpace(item.MeasureValue) && item.TestCheckCondition != null)
            {
                double outValue;
                // Double.TryParse follows the current culture, so the decimal separator depends on
                // system settings; text equal to the culture's NaN symbol parses and then lands in
                // the NaN branch.
                if (Double.TryParse(item.MeasureValue, out outValue))
                {
                    if (item.TestCheckCondition.CheckParamValid())
                    {
                        if (!Double.IsNaN(outValue))
                        {
                            result = item.TestCheckCondition.CheckResult(outValue);
                        }
                        else
                        {
                            result = null;
                        }
                    }
                }
            }

            // The result text is written only when the setting has formulas; otherwise TestResult
            // keeps its old value. Null gives an empty text, true the match-standard text and
            // false the no-match text.
            if (dataModel.MISetting.HasFormula)
            {
                string passText = Resource.IDS_MatchStandard;
                string failText = Resource.IDS_NoMatchStandard;

                if (!result.HasValue)
                {
                    item.TestResult = String.Empty;
                }
                else
                {
                    if (result == true)
                    {
                        item.TestResult = passText;
                    }
                    else
                    {
                        item.TestResult = failText;
                    }
                }
            }

            // Assigning the property to itself runs its setter again, and TestFormula is then
            // resynchronised from the condition so the formula column matches the object.
            item.TestCheckCondition = item.TestCheckCondition;
            item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : String.Empty;
        }

        private void UpdateResult()
        {
            // Re-evaluates every item the grid currently lists, casting each to TestMetricItem.
            foreach (object obj in dataGridResult.Items)
            {
                UpdateResult((TestMetricItem)obj);
            }
        }

        /// <summary>
        /// 根据测试间隔, 计算实时监控的最大横坐标.
        /// </summary>
        private static int CalcMaxScale(double interval)
        {
            // The scale is clamped to 100..1000. Examples: interval 0.05 gives 0.1 / 0.05 = 2 and
            // scale 200; interval 1 gives (int)0.1 = 0, raised to 100; interval 0.001 gives about
            // 100 times 100, lowered to 1000. Because the cast truncates, any interval above 0.1
            // ends at 100.
            const int minValue = 100;
            const int maxValue = 1000;
            int scale = minValue * (int)(0.1 / interval);
            if (scale < minValue)
            {
                scale = minValue;
            }
            if (scale > maxValue)
            {
                scale = maxValue;
            }

            return scale;
        }

        /// <summary>
        /// 清空监控面板
        /// </summary>
        private void ClearTrendMonitor()
        {
            // Both monitors receive the same new empty MemDataProvider and a fresh DisplaySetting,
            // flagged as not running and finished, which blanks them before a test is opened or
            // started.
            IDataProvider provider = new MemDataProvider();
            DisplaySetting setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

            //注意: 下面两行代码的顺序不能换.
            trendMonitor.Setup(provider, setting, false, true);
            waveMonitor.Setup(provider, setting, false, true);
        }

        /// <summary>
        /// 恢复监控面板的正常布局
        /// </summary>
        private void LayoutMonitorPanel()
        {
            trendMonitor.AutoLayout();
        }

        /// <summary>
        /// 测试状态变化处理
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            // Only the RunMask bits decide the layout. Created shows the start hint and hides the
            // title bar, monitors, result grid, action strip and Save.
            if ((status & TestRunStatus.RunMask) == TestRunStatus.Created)
            {
                labelStartTestTip.Visibility = Visibility.Visible;
                panelTitleBar.Visibility = Visibility.Collapsed;
                monitorPanel.Visibility = Visibility.Collapsed;
                dataGridResult.Visibility = Visibility.Collapsed;
                spAction.Visibility = Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;
            }
            else if ((status & TestRunStatus.RunMask) == TestRunStatus.Finished ||
                    (status & TestRunStatus.RunMask) == TestRunStatus.Abnormal)
            {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;

                // The result grid is shown only when there are metric items.
                dataGridResult.Visibility = dataModel.MISetting.dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                // The two open-file buttons need local access; Save depends only on having metric
                // items, in both the local and the remote case.
                if (dataModel.ServerDataModel.IsLocalAccess)
                {
                    btnOpenFile.Visibility = Visibility.Visible;
                    btnOpenRawFile.Visibility = Visibility.Visible;
                    btnSave.Visibility = dataModel.MISetting.dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    btnOpenFile.Visibility = Visibility.Collapsed;
                    btnOpenRawFile.Visibility = Visibility.Collapsed;
                    btnSave.Visibility = dataModel.MISetting.dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                // The action strip is shown when at least one of its three buttons is visible.
                if (btnOpenFile.Visibility == Visibility.Visible
                    || btnOpenRawFile.Visibility == Visibility.Visible
                    || btnSave.Visibility == Visibility.Visible)
                {
                    spAction.Visibility = Visibility.Visible;
                }
                else
                {
                    spAction.Visibility = Visibility.Collapsed;
                }
                // A finished or abnormal run switches both monitors to recording mode, disables
                // alarm acknowledgement and enables the add and delete mark buttons according to
                // the user's AddMark permission.
                SetMode(false);
                //结束时关掉报警显示, 不应用设置, 因为用户在看历史记录需要看所有的报警信息.
                trendMonitor.SetAlarmAckEnable(false);

                // 结束时要打开批注按钮
                trendMonitor.SetAppendMarkEnable(CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(CanAppendMark());
            }
            else
            {
                // Any other run state uses realtime mode; only the raw-file button can appear, and
                // only with local access, so Open File and Save stay hidden.
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;

                dataGridResult.Visibility = dataModel.MISetting.dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                btnOpenFile.Visibility = Visibility.Collapsed;
                btnOpenRawFile.Visibility = dataModel.ServerDataModel.IsLocalAccess ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;
                if (btnOpenFile.Visibility == Visibility.Visible
                    || btnOpenRawFile.Visibility == Visibility.Visible
                    || btnSave.Visibility == Visibility.Visible)
                {
                    spAction.Visibility = Visibility.Visible;
                }
                else
                {
                    spAction.Visibility = Visibility.Collapsed;
                }
                SetMode(true);
                trendMonitor.SetAlarmAckEnable(false);

                // 非监控模式下允许填写批注
                trendMonitor.SetAppendMarkEnable(CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(CanAppendMark());
            }
            // Layout is refreshed after the visibility changes in every branch.
            LayoutMonitorPanel();
        }

        /// <summary>
        /// 填充设备状态列表
        /// </summary>
        private void SetupDeviceStatusList()
        {
            // Builds the device list for the trend monitor's status page, with every device
            // starting as DeviceStatus.Init.
            List<DeviceSetting> devices = dataModel.GetDeviceInfo();

            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> items = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (DeviceSetting device in devices)
            {
                int devType = 0;
                // An unparsable DeviceType leaves devType at 0, which is still passed to the name
                // and address helpers.
                Int32.TryParse(device.DeviceType, out devType);
                string deviceType = DeviceHelper.GetDeviceTypeName(devType, device.Address);
                string address = DeviceHelper.MakeShortAdress(devType, device.Address);

                items.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo() { Name = device.Name, DevType = deviceType, Address = address, Status = DeviceStatus.Init });
            }
            trendMonitor.SetupDeviceStatus(items);
        }

        //检查设备是否故障停止
        private void CheckStopCondition(TestRunStatus status)
        {
            // The message appears only when the run is Finished and the condition bits say it was
            // stopped by a device; any other finish shows nothing.
            if ((status & TestRunStatus.RunMask) == TestRunStatus.Finished &&
                (status & TestRunStatus.ConditionMask) == TestRunStatus.StopByDevice
                )
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.DeviceStop);
            }
        }

        private bool CanAppendMark()
        {
            // Without a logged-in user this and CanAckAlarm both return false.
            bool result = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                result = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return result;
        }

        private bool CanAckAlarm()
        {
            bool result = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                result = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// 设置趋势和录波监控面板的显示模式
        /// </summary>
        /// <param name="isRealtime">是否是实时模式. true = 实时模式; false = 录波模式.</param>
        public void SetMode(bool isRealtime)
        {
            // Both monitors switch together so they show the same mode.
            trendMonitor.SetMode(isRealtime);
            waveMonitor.SetMode(isRealtime);
        }

        private ErrorCode TryUpdateSetting()
        {
            // If StoreTestSetting returns false, the service is not called and Success is still
            // returned; otherwise the complete setting is sent silently and the executor's error
            // code comes back.
            ErrorCode errCode = ErrorCode.Success;
            if (dataModel.StoreTestSetting())
            {
                errCode = TestServiceExecutor.Execute((TestServiceClient client) =>
                {
                    client.UpdateTestSilently(dataModel.MISetting.GetCompleteSetting());
                });
            }

            return errCode;
        }

        /// <summary>
        /// 发送SaveContent请求
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            // silient false sends UpdateTest and true sends UpdateTestSilently; both send the
            // complete setting, and Stop uses the default false.
            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                if (!silient)
                {
                    client.UpdateTest(dataModel.MISetting.GetCompleteSetting());
                }
                else
                {
                    client.UpdateTestSilently(dataModel.MISetting.GetCompleteSetting());
                }
            });

            return result;
        }

        private static DateTime ConvertDataNoToTime(IDataProvider provider, long no)
        {
            DateTime result = DateTime.MinValue;
            // GetTime's return value is not checked, so the caller gets whatever time the provider
            // writes for this data number.
            provider.GetTime(no, out result);
            return result;
        }

        private static long ConvertDataTimeToNo(IDataProvider provider, DateTime time)
        {
            long result = -1;
            // Returns -1 when there is no provider, no tags, no channels or a non-positive
            // interval. Otherwise no = seconds since OriginTime / Interval + OriginNo, truncated
            // toward zero. Example: Interval 0.5 s, OriginNo 100 and a time 10 s after OriginTime
            // give 10 / 0.5 + 100 = 120.
            if (provider != null && provider.Tags != null && provider.Interval > 0.0 && provider.TagNum > 0)
            {
                result = (Int64)((time - provider.OriginTime).TotalSeconds / provider.Interval + provider.OriginNo);
            }

            return result;
        }

        /// <summary>
        /// 将当前所有的设置标记都显示到趋势图表上
        /// </summary>
        private void AppendTrendMarks(DisplaySetting setting)
        {
            // Each call appends the whole mark collection in ascending key order.
            SortedDictionary<int, DataMark>.Enumerator enumerator = setting.dataMarks.GetEnumerator();
            while (enumerator.MoveNext())
            {
                trendMonitor.AppendMark(enumerator.Current.Value);
            }
        }

        private void AppendWaveMarks(DisplaySetting setting)
        {
            SortedDictionary<int, DataMark>.Enumerator enumerator = setting.dataMarks.GetEnumerator();
            while (enumerator.MoveNext())
            {
                waveMonitor.AppendMark(enumerator.Current.Value);
            }
        }

        #region IWorkPanel 成员

        /// <summary>
        /// 当面板被打开时调用. 面板应该完成数据加载工作.
        /// 网络故障或数据错误会导致无法访问的情况.
        /// </summary>
        public void Open()
        {
            // When OpenTest fails nothing else runs; the error is shown and the panel is left as
            // it was.
            ErrorCode errCode = dataModel.OpenTest();
            if (errCode == ErrorCode.Success)
            {
                // Device list, blanked monitors and script are prepared before the grid binds to
                // the model's metric items and the model becomes the DataContext.
                SetupDeviceStatusList();
                ClearTrendMonitor();
                SetupScript();
                dataGridResult.ItemsSource = dataModel.MISetting.dataSource;
                this.DataContext = dataModel;

                // Row heights pick the monitors for the mode: HighSpeed shows only the wave
                // monitor, LowHighSpeed shows both, and any other mode shows only the trend
                // monitor. A zero-pixel row removes its monitor's space.
                if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed ||
                    dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
                {
                    rdWaveMonitor.Height = new GridLength(1, GridUnitType.Star);
                    waveMonitor.Visibility = Visibility.Visible;

                    // The wave file list is pointed at the test's wave data folder with no
                    // preselected files.
                    waveMonitor.RefreshDataFileFolder(dataModel.MakeWaveDataFolder(), new List<String>(), false, true);
                }
                else
                {
                    rdWaveMonitor.Height = new GridLength(0, GridUnitType.Pixel);
                    waveMonitor.Visibility = Visibility.Collapsed;
                }
                if (dataModel.TestMode != MultiIntervalTestMode.HighSpeed)
                {
                    rdTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
                    trendMonitor.Visibility = Visibility.Visible;
                }
                else
                {
                    rdTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
                    trendMonitor.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, errCode);
            }
        }

        /// <summary>
        /// 当面板被关闭时调用. 不提供直接关闭面板入口.
        /// 如果显示面板的类, 需要临时关闭面板, 必须调用Close方法.
        /// </summary>
        public void Close()
        {
            // Order: stop trend refresh, close the test in the model, reset the UI to the Created
            // layout, reset the trend monitor, then close the statistics dialog if it was ever
            // created.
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
        /// 创建工作面板. 返回成功没有启动测试
        /// </summary>
        /// <param name="node">测试节点</param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            //初始化数据模型
            dataModel = new WorkPanelDriftAnalysisTestRunnerDataModel(serverDataModel, node, mode);
            // Each call builds a new model and subscribes every handler to it, so Setup must run
            // before Open or any test command.
            dataModel.OnDataProviderReady += this.OnDataProviderReady;
            dataModel.OnDataUpdated += this.OnDataUpdated;
            dataModel.OnDeviceStatusChanged += this.OnDeviceStatusChanged;
            dataModel.OnAlarmStatusChanged += this.OnAlarmStatusChanged;
            // Status changes update the UI unless the test is finished while neither a trend nor a
            // wave provider exists yet.
            dataModel.OnStatusChanged =
                (object sender, TestRunStatus oldStatus, TestRunStatus newStatus) =>
                {
                    if (!dataModel.IsTestFinished() || dataModel.GetDataProvider() != null || dataModel.GetWaveDataProvider() != null)
                    {
                        UpdateTestStatus(dataModel.TestStatus);
                        CheckStopCondition(dataModel.TestStatus);

                        if (StatusChanged != null)
                            StatusChanged(this, null);
                    }

                    // 测试结束, 需要加载上一次录波生成的录波数据.
                    if (oldStatus == TestRunStatus.None
                        && TestRunnerStatusHelper.IsTestFinished(newStatus)
                        && dataModel.IsWaveDeviceValid())
                    {
                        // When a test goes from None straight to a finished state with a valid
                        // wave device, the UI is refreshed again and, outside LowSpeed mode, wave
                        // file info is loaded; a load failure is shown as an error.
                        UpdateTestStatus(dataModel.TestStatus);
                        if (StatusChanged != null)
                            StatusChanged(this, null);

                        if (dataModel.TestMode != MultiIntervalTestMode.LowSpeed)
                        {
                            ErrorCode errorCode = dataModel.LoadWaveDataFileInfo(true);
                            if (errorCode != ErrorCode.Success)
                                MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
                        }
                    }
                };
            // A setting change rebinds the grid to the metric collection the model holds now.
            dataModel.SettingChangeEvent =
                (object sender, EventArgs e) =>
                {
                    dataGridResult.ItemsSource = dataModel.MISetting.dataSource;
                };
            dataModel.OnTestStartTimeout += (object d, EventArgs e) =>
            {
                // On a start timeout the user chooses whether to continue; declining calls Cancel,
                // which cancels a running test or resets one that is not running.
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, "试验连接的仪表中有通信错误，是否继续测试？"))
                {
                    this.Cancel();
                }
            };
            dataModel.RunScriptErrorEvent += (object sender, string msg) =>
            {
                MessageDialog.ShowError(Application.Current.MainWindow, msg);
            };
            dataModel.OnScriptMessagEvent += (object sender, EventArgs e) =>
            {
                MelviRix.Test.Script.Message msg = dataModel.ScriptMessage;
                // Only messages with showMessage set open a dialog; each one creates a new
                // ScriptMessageDialog and replaces the reference that Stop and Cancel later hide.
                if (msg.showMessage)
                {
                    messageDialog = new ScriptMessageDialog();
                    messageDialog.ShowDialog(Application.Current.MainWindow, msg);
                }
            };
            dataModel.WaveDataProviderReady += this.OnWaveDataProviderReady;
            dataModel.WaveDataUpdated += this.OnWaveDataUpdated;
            dataModel.WaveDataFileSplitted = (object sender, EventArgs e) =>
            {
                // The sender carries a boxed bool saying whether recording has finished; it is
                // unboxed before queueing, and the folder refresh is queued on this control's
                // Dispatcher so the monitor is touched on its own thread, with flags (!finished,
                // finished).
                bool finished = (bool)sender;

                // 在当前线程的工作队列中增加一项.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    waveMonitor.RefreshDataFileFolder(dataModel.MakeWaveDataFolder(), new List<string>(), !finished, finished);
                }));
            };

            //保存相关设置
            this.panelEvent = panelEvent;

            // The data-load progress view is enabled unless the application setting hides it.
            showDataBlockView = !serverDataModel.AppSetting.HideDataLoadProcess;

            labelStartTestTip.Visibility = Visibility.Collapsed;
            // The grid stays unbound until Open supplies the metric items.
            dataGridResult.ItemsSource = null;
            this.DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            // This panel accepts only Test nodes, only Work mode and only the
            // DriftAnalysisTestSetting sub type.
            return nodeType == (long)NodeType.Test;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == "DriftAnalysisTestSetting";
        }

        /// <summary>
        /// 检查面板是否能被关闭. 不可以关闭时返回False
        /// </summary>
        public bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// 获取测试状态
        /// </summary>
        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
        }

        /// <summary>
        /// 状态变更的事件处理
        /// </summary>
        public EventHandler StatusChanged
        {
            get;
            set;
        }

        public EventHandler AutoStartNext
        {
            get;
            set;
        }

        /// <summary>
        /// 启动测试
        /// </summary>
        /// <returns>成功返回0, 否则错误码</returns>
        public ErrorCode Start()
        {
            ErrorCode result = ErrorCode.Success;

            //开始测试前先清空监控面板
            ClearTrendMonitor();

            // A test may start with empty channel groups only if a wave device is valid; otherwise
            // TEST_ERROR_EMPTY_CHANNEL_GROUP is returned without calling StartTest. The monitors
            // are blanked either way.
            if (!dataModel.IsEmptyGroupChannel() || dataModel.IsWaveDeviceValid())    //如果没有试验项, 则必须有录波装置
            {
                result = dataModel.StartTest();
            }
            else
            {
                result = ErrorCode.TEST_ERROR_EMPTY_CHANNEL_GROUP;
            }

            //打开RealtimeTrendShareY, 试验开始时所有组的Y轴最大值都设置为所有通道的阈值的最大值
            string shareY = ConfigurationManager.AppSettings["RealtimeTrendShareY"];
            // Display min/max is reset only after a successful start and only when the config
            // value is exactly the string 1.
            if (result == ErrorCode.Success && shareY == "1")
            {
                dataModel.ResetDisplayMinMax();
            }
            //wave
            if (result == ErrorCode.Success && dataModel.TestMode != MultiIntervalTestMode.LowSpeed)
            {
                // Outside LowSpeed the wave test folder is cleared and the wave file list is reset
                // to that folder with flags true and false.
                dataModel.ClearTestFolder();
                waveMonitor.RefreshDataFileFolder(dataModel.MakeWaveDataFolder(), new List<string>(), true, false);
            }

            // The start time is recorded even when StartTest failed.
            testStartTime = DateTime.Now;

            return result;
        }

        /// <summary>
        /// 停止测试
        /// </summary>
        /// <returns>成功返回0, 否则错误码</returns>
        public ErrorCode Stop()
        {
            trendMonitor.StopAlarmSound();

            // Moving keyboard focus to tbDummy takes it off any formula text box, so that box's
            // LostKeyboardFocus handler recomputes its row before results are gathered.
            tbDummy.Focus();
            // The model's metric collection is replaced by the grid's source cast with as; a
            // source of any other type gives null.
            dataModel.MISetting.dataSource = dataGridResult.ItemsSource as ObservableCollection<TestMetricItem>;
            UpdateResult();

            // In HighSpeed mode the panel itself marks the run Finished in both the setting and
            // the model and stamps start and end times; other modes only set the setting's status.
            if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                dataModel.MISetting.Setting.Status = TestRunStatus.Finished;
                dataModel.MISetting.Setting.StartTime = testStartTime;
                dataModel.MISetting.Setting.EndTime = DateTime.Now;
                dataModel.TestStatus = TestRunStatus.Finished;
            }
            else
            {
                dataModel.MISetting.Setting.Status = TestRunStatus.Finished;
            }

            if (messageDialog != null)
                messageDialog.HideDialog();

            // The setting is sent with UpdateTest first; StopTest runs only if that call
            // succeeded, so a save error is returned without stopping the model's test.
            ErrorCode result = SaveContent();
            if (result == ErrorCode.Success)
            {
                result = dataModel.StopTest();
            }

            return result;
        }

        /// <summary>
        /// 暂停测试
        /// </summary>
        /// <returns>成功返回0, 否则错误码</returns>
        public ErrorCode Pause()
        {
            // The alarm sound is silenced before the model is asked to pause.
            trendMonitor.StopAlarmSound();

            return dataModel.PauseTest();
        }

        /// <summary>
        /// 恢复测试
        /// </summary>
        /// <returns>成功返回0, 否则错误码</returns>
        public ErrorCode Resume()
        {
            ErrorCode result = ErrorCode.Success;
            // Resume applies the same channel-group or wave-device rule as Start.
            if (!dataModel.IsEmptyGroupChannel() || dataModel.IsWaveDeviceValid())
            {
                result = dataModel.ResumeTest();
            }
            else
            {
                result = ErrorCode.TEST_ERROR_EMPTY_CHANNEL_GROUP;
            }
            // The start time is taken from the setting, so a resumed run keeps its original start
            // for HighSpeed (wave only) stop bookkeeping.
            testStartTime = dataModel.Setting.StartTime;
            return result;
        }

        /// <summary>
        /// 当测试运行时是否能作暂停操作(有些测试可能不允许暂停)
        /// </summary>
        public bool CanPause()
        {
            return true;
        }

        /// <summary>
        /// 撤销已经开始的测试
        /// </summary>
        public ErrorCode Cancel()
        {
            trendMonitor.StopAlarmSound();

            ErrorCode result = ErrorCode.Success;
            // A running test is cancelled and any other state is reset; the alarm sound is stopped
            // first and an existing script message dialog is hidden afterwards.
            if (dataModel.IsTestRunning())
            {
                result = dataModel.CancelTest();
            }
            else
            {
                result = dataModel.ResetTest();
            }

            if (messageDialog != null)
                messageDialog.HideDialog();

            return result;
        }

        /// <summary>
        /// 导出测试结果
        /// </summary>
        public void ExportBinary(string path)
        {
            // The setting is exported first, then data according to the mode. The wave file is
            // named by MakeOfflineWaveDataFileName and placed in the same folder as path.
            dataModel.ExportSettingBinary(path);

            string waveFileName = dataModel.MakeOfflineWaveDataFileName(path);
            string folder = Path.GetDirectoryName(path);
            string waveFilePath = Path.Combine(folder, waveFileName);

            bool success = true;
            // maxNum is passed to each GetSelectedDataRange call; when a call returns false, no
            // data export happens beyond the setting.
            int maxNum = WorkPanelDriftAnalysisTestRunnerDataModel.GetProcessDataNumCapacity();
            // LowSpeed exports only trend data and HighSpeed only wave data, each from its own
            // monitor's cursor range.
            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed)
            {
                long cursorA, cursorB;
                success = trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, maxNum);
                if (success)
                    dataModel.ExportTrendBinary(path, cursorA, cursorB);
            }

            else if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                long cursorA, cursorB;
                success = waveMonitor.GetSelectedDataRange(out cursorA, out cursorB, maxNum);
                if (success)
                    dataModel.ExportWaveBinary(waveFilePath, cursorA, cursorB);
            }
            else
            {
                // Mixed mode needs valid ranges on both monitors; the wave export is handed to
                // ExportTrendBinary as a callback instead of being called here, so it runs only
                // when that method invokes it.
                long trend_cursorA = -1;
                long trend_cursorB = -1;
                long wave_cursorA = -1;
                long wave_cursorB = -1;
                success = trendMonitor.GetSelectedDataRange(out trend_cursorA, out trend_cursorB, maxNum);
                if (success)
                    success = waveMonitor.GetSelectedDataRange(out wave_cursorA, out wave_cursorB, maxNum);
                if (success)
                {
                    dataModel.ExportTrendBinary(path, trend_cursorA, trend_cursorB, () =>
                    {
                        dataModel.ExportWaveBinary(waveFilePath, wave_cursorA, wave_cursorB);
                    });
                }
            }
        }

        /// <summary>
        /// 导出CSV格式的测试结果
        /// </summary>
        /// <param name="csvSetting"></param>
        public void ExportCSV(CSVExportSetting csvSetting)
        {
            bool success = true;
            int maxNum = WorkPanelDriftAnalysisTestRunnerDataModel.GetProcessDataNumCapacity();
            // LowSpeed exports trend data and HighSpeed wave data from their own cursor ranges,
            // with skip and step counts taken from csvSetting; other modes need both ranges and
            // write two files.
            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed)
            {
                long cursorA, cursorB;
                success = trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, maxNum);
                if (success)
                {
                    dataModel.ExportTrendCSV(csvSetting, cursorA, cursorB, csvSetting.skipDataNum, csvSetting.stepDataNum);
                }
            }
            else if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                long cursorA, cursorB;
                success = waveMonitor.GetSelectedDataRange(out cursorA, out cursorB, maxNum);
                if (success)
                {
                    dataModel.ExportWaveCSV(csvSetting, cursorA, cursorB, csvSetting.skipDataNum, csvSetting.stepDataNum);
                }
            }
            else
            {
                // In mixed mode two files are written beside the requested one: for data.csv the
                // trend data goes to data-1.csv and the wave data to data-2.csv.
                // csvSetting.exportPath is changed in place and points at the -2 file once the
                // callback has run.
                string path = Path.GetDirectoryName(csvSetting.exportPath);
                string fileName = Path.GetFileNameWithoutExtension(csvSetting.exportPath);
                string ext = Path.GetExtension(csvSetting.exportPath);
                long trend_cursorA = -1;
                long trend_cursorB = -1;
                long wave_cursorA = -1;
                long wave_cursorB = -1;
                success = trendMonitor.GetSelectedDataRange(out trend_cursorA, out trend_cursorB, maxNum);
                if (success)
                    success = waveMonitor.GetSelectedDataRange(out wave_cursorA, out wave_cursorB, maxNum);
                if (success)
                {
                    csvSetting.exportPath = Path.Combine(path, fileName + "-1" + ext);
                    dataModel.ExportTrendCSV(csvSetting, trend_cursorA, trend_cursorB, csvSetting.skipDataNum, csvSetting.stepDataNum, () =>
                    {
                        csvSetting.exportPath = Path.Combine(path, fileName + "-2" + ext);
                        dataModel.ExportWaveCSV(csvSetting, wave_cursorA, wave_cursorB, csvSetting.skipDataNum, csvSetting.stepDataNum);
                    });
                }
            }
        }

        /// <summary>
        /// 命令面板生成统计报表
        /// </summary>
        public void MakeStatistic()
        {
        }
        /// <summary>
        /// 命令面板生成趋势图报表
        /// </summary>
        public void ExportImage(string path = "")
        {
            // An empty path defaults to the test's trend picture file name in the model's work
            // folder.
            if (path == "")
            {
                path = Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }

            // 批处理加载数据
            dataModel.LoadAllDataBlock(null);

            // 需要将通道名称更改为设备名+通道号.
            ChannelNoConvertHandler oldConvertor = TagInfoUtility.ChannelNoConvertor;
            // After all data blocks are loaded, the global ChannelNoConvertor is swapped for one
            // that labels channels by device name and channel number, and the previous converter
            // is put back after the images are saved.
            List<DeviceSetting> devices = dataModel.GetDeviceInfo();
            TagInfoUtility.ChannelNoConvertor = (TagInfo tag) =>
            {
                // The device channel number is used when positive, otherwise the channel info
                // number. A devIndex outside the device list yields the channel label alone;
                // otherwise device name and label are joined by a space.
                string channelNumberString = ChannelLabelMaker.MakeDevChannelLabel((uint)(tag.devChNo > 0 ? tag.devChNo : tag.channelInfo.no));
                int devIndex = tag.devIndex;
                string deviceLabel = "";
                if(devIndex >= 0 && devIndex < devices.Count){
                    deviceLabel = devices[devIndex].Name;
                }
                string channelName = "";
                if (!String.IsNullOrEmpty(deviceLabel))
                {
                    channelName = deviceLabel + " " + channelNumberString;
                }
                else
                {
                    channelName = channelNumberString;
                }
                return channelName;
            };
            
            // Images are saved at 1280 by 768 while the custom converter is in place.
            trendMonitor.SaveTrendImages(path, 1280, 768);

            TagInfoUtility.ChannelNoConvertor = oldConvertor;
        }
        /// <summary>
        /// 命令面板生成报表
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="sysData"></param>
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

        public void MakeRangeMath()
        {
            // maxNum is also captured by the recalculation handler created on the first call.
            int maxNum = WorkPanelDriftAnalysisTestRunnerDataModel.GetProcessDataNumCapacity();

            // The statistics panel is created once and its recalculation handler is attached only
            // on that first call, so later commands reuse both.
            if (statisticsPanel == null)
            {
                statisticsPanel = new WDataStatisticsPanel(false);

                statisticsPanel.ReCalculateEvent += new EventHandler(
                    (object sender, EventArgs args) =>
                    {
                        long trend_cursorA = -1;
                        long trend_cursorB = -1;
                        long wave_cursorA = -1;
                        long wave_cursorB = -1;
                        bool success = trendMonitor.GetSelectedDataRange(out trend_cursorA, out trend_cursorB, maxNum);
                        if (success)
                            success = waveMonitor.GetSelectedDataRange(out wave_cursorA, out wave_cursorB, maxNum);
                        if (success)
                        {
                            int groupNo = trendMonitor.FocusTrendIndex;
                            // The panel is disabled during recalculation and re-enabled in the
                            // completion callback after the new results are set; if either range
                            // is invalid nothing changes.
                            statisticsPanel.IsEnabled = false;

                            // Statistics cover the trend group that has focus, over both the trend
                            // and the wave cursor ranges.
                            dataModel.GenerateStatistic(groupNo, trend_cursorA, trend_cursorB, wave_cursorA, wave_cursorB, (List<StatisticResult> results) =>
                            {
                                DisplaySetting setting = dataModel.GetDisplaySetting();
                                statisticsPanel.Setup(results, setting.labelMode, setting.timeMode);
                                statisticsPanel.IsEnabled = true;
                            });
                        }
                    });
            }

            // A hidden panel triggers a fresh computation and opens a new non-modal dialog in the
            // callback; a visible panel only recalculates.
            if (!statisticsPanel.IsVisible)
            {
                long trend_cursorA = -1;
                long trend_cursorB = -1;
                long wave_cursorA = -1;
                long wave_cursorB = -1;
                bool success = trendMonitor.GetSelectedDataRange(out trend_cursorA, out trend_cursorB, maxNum);
                if (success)
                    success = waveMonitor.GetSelectedDataRange(out wave_cursorA, out wave_cursorB, maxNum);
                if (success)
                {
                    int groupNo = trendMonitor.FocusTrendIndex;

                    dataModel.GenerateStatistic(groupNo, trend_cursorA, trend_cursorB, wave_cursorA, wave_cursorB, (List<StatisticResult> results) =>
                    {
                        CustomResizableDialog window = new CustomResizableDialog(Application.Current.MainWindow, "区间数据统计", false, statisticsPanel, null);

                        // The dialog width grows with the number of valid results at 580 each, so
                        // three valid results give 1740.
                        window.Width = 580 * MultiIntervalStatisticPanel.CalcValidResultNum(results);
                        window.Height = 400;
                        window.CloseButtonVisible = Visibility.Collapsed;

                        // The panel keeps a reference to its dialog; the check below brings it to
                        // front whenever one is set.
                        statisticsPanel.Dialog = window;

                        window.Show();

                        DisplaySetting setting = dataModel.GetDisplaySetting();
                        statisticsPanel.Setup(results, setting.labelMode, setting.timeMode);
                    });
                }
            }
            else
            {
                statisticsPanel.Calculate();
            }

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

        public void ExportTrendImage(string path, bool cursorRange)
        {
#pragma warning disable 0219
            // maxDataNum is passed to GetSelectedDataRange; a false result means no image is
            // written.
            int maxDataNum = WorkPanelDriftAnalysisTestRunnerDataModel.GetProcessDataNumCapacity();

            long cursorA = 0, cursorB = 0;
            if (trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, maxDataNum))
            {
                // CursorHelper.CheckCursor takes both cursors by ref and can rewrite them before
                // the range is used.
                CursorHelper.CheckCursor(ref cursorA, ref cursorB);

                // The image is built inside ExecAllDataAction for the checked range; a null image
                // from MakeTrendBmp skips saving.
                dataModel.ExecAllDataAction(cursorA, cursorB,
                    new Action(
                        () =>
                        {
                            System.Drawing.Image image = trendMonitor.MakeTrendBmp(cursorRange);
                            if (image != null)
                            {
                                image.Save(path);
                            }
                        }));
            }
        }

        private void OnOpenDataFile(object sender, RoutedEventArgs e)
        {
            // The data folder and the setting's relative file path are joined by plain string
            // concatenation, so the relative path must carry its own leading separator.
            string path = dataModel.ServerDataModel.SystemSetting.DataFolder + dataModel.Setting.MakeTrendDataFilePath();
            OpenDataFile(path);
        }

        private void OnOpenRawDataFile(object sender, RoutedEventArgs e)
        {
            long cursorA, cursorB;
            // The raw file is chosen from the time of cursor B on the trend monitor.
            trendMonitor.GetCursor(out cursorA, out cursorB);

            IDataProvider provider = trendMonitor.GetDataProvider();
            IDataProvider waveProvider = waveMonitor.GetDataProvider();

            // A missing provider or unset cursor shows the hint message; a time with no matching
            // raw file shows nothing.
            if (provider != null && cursorA >= 0 && cursorB >= 0)
            {
                DateTime time = ConvertDataNoToTime(provider, cursorB);
                string path = FindRawDataFile(time);
                if (!String.IsNullOrEmpty(path) && File.Exists(path))
                {
                    OpenDataFile(path);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "请先在趋势图中用光标指定原始数据时间位置，然后再试。");
            }
        }

        private void OpenDataFile(string path)
        {
            // 打开对应的数据文件
            string exeFile = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DataViewer",
                                                            "DAQDataViewer.exe");
            // The viewer is expected in a DataViewer folder beside the executable and is launched
            // with /OPEN="path", and the call is logged. If either the viewer or the data file is
            // missing, DataViewerNotFound is shown.
            if (File.Exists(exeFile)
                && File.Exists(path))
            {
                string arg = String.Format("/OPEN=\"{0}\"", path);
                Process.Start(exeFile, arg);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    String.Format("Open data file by DAQDataViewer.exe in WorkPanelDriftAnalysisTestRunner.OnOpenDataFile():{0}", path));
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DataViewerNotFound);
            }
        }

        private string FindRawDataFile(DateTime time)
        {
            // Raw files are searched in the trend data file's folder, matching the test ID
            // followed by a hyphen and the .ptf extension.
            string folder = Path.GetDirectoryName(dataModel.ServerDataModel.SystemSetting.DataFolder + dataModel.Setting.MakeTrendDataFilePath());
            string result = "";
            try
            {
                string[] files = Directory.GetFiles(folder, String.Format("{0}-*.ptf", dataModel.Setting.ID));
                if (files.Length > 0)
                {
                    SortedDictionary<DateTime, string> subFilePath = new SortedDictionary<DateTime, string>();
                    for (int i = 0; i < files.Length; i++)
                    {
                        //获取文件的开始时间
                        DateTime startTime = AnalyzeRawFileName(files[i]);
                        // Files are keyed by the start time in their name; a later file with the
                        // same start time is ignored, and a name that does not parse into seven
                        // parts maps to DateTime.MinValue, which sorts first.
                        if (!subFilePath.ContainsKey(startTime))
                        {
                            subFilePath.Add(startTime, files[i]);
                        }
                    }
                    // With two or more distinct start times, the gap between the first two is
                    // taken as the file span, and the scan returns the first file whose start is
                    // not earlier than time minus that span. Example: starts 10:00, 10:10, 10:20
                    // and time 10:14 give threshold 10:04, so the 10:10 file is chosen. If no
                    // start passes, the result stays empty.
                    if ((subFilePath.Count) > 1)//当有多于一种子文件格式的时候
                    {
                        //获取存储文件的间隔时间
                        TimeSpan interval_temp = subFilePath.ElementAt(1).Key - subFilePath.ElementAt(0).Key;
                        SortedDictionary<DateTime, string>.Enumerator enumerator = subFilePath.GetEnumerator();

                        while (enumerator.MoveNext())
                        {
                            //找出"离所选点时间点最近的"子文件
                            if (enumerator.Current.Key >= (time - interval_temp))
                            {
                                result = enumerator.Current.Value;
                                break;
                            }
                        }
                    }
                    else
                    {
                        //只有一种子文件格式
                        if (subFilePath.Count > 0)
                            result = subFilePath.First().Value;
                        else
                            result = "";
                    }
                }
            }
            catch (Exception exp)
            {
                // Directory and parse errors end here; the failure is logged and the empty result
                // is returned.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Error occur in WorkPanelDriftAnalysisTestRunner.FindRawDataFile({0}), exception:{1}", time, exp));
            }

            return result;
        }

        /// <summary>
        /// 解析数据文件的文件名, 输出开始时间.
        /// </summary>
        /// <param name="fileName">数据文件名</param>
        /// <returns>文件的开始时间, 无法解析时为DateTime.MinValue</returns>
        private DateTime AnalyzeRawFileName(string fileName)
        {
            // 示例: <ID>-2015-06-15-14-39-01.ptf
            string name = Path.GetFileNameWithoutExtension(fileName);
            // The name is split on hyphens and exactly seven parts are required, an ID and six
            // time fields, so an ID that itself contains a hyphen yields MinValue.
            string[] sections = name.Split(new char[] { '-' });

            DateTime startTime = DateTime.MinValue;
            if (sections.Length == 7)
            {
                // The time text is everything after the first part and its hyphen, parsed with the
                // invariant culture; a malformed time makes ParseExact throw FormatException to
                // the caller.
                startTime = DateTime.ParseExact(name.Substring(sections[0].Length + 1), "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            }

            return startTime;
        }

        public static bool ReadTrendDataFileInfoDirectly(string filePath, out int dataNum, out double interval, out DateTime startTime, out DateTime endTime)
        {
            ErrorCode errCode = ErrorCode.Success;
            // The out values start at 0 points, interval 1 and MinValue times, and keep these
            // defaults when the file is missing or cannot be opened.
            dataNum = 0;
            interval = 1;
            startTime = DateTime.MinValue;
            endTime = DateTime.MinValue;
            if (File.Exists(filePath))
            {
                FileDataProvider fileProvider = new FileDataProvider();

                if (fileProvider.OpenReader(filePath))
                {
                    bool result = fileProvider.ReadDataFileInfo(ref dataNum, ref interval, ref startTime, ref endTime);
                    // The reader is closed right after the header read whether or not it
                    // succeeded; true is returned only when the file exists, opens and its info
                    // reads successfully.
                    fileProvider.CloseReader();

                    if (!result)
                    {
                        errCode = ErrorCode.DataFileAccessFailed;
                    }
                    else
                    {
                        errCode = ErrorCode.Success;
                    }
                }
                else
                {
                    errCode = ErrorCode.DataFileAccessFailed;
                }
            }
            else
            {
                errCode = ErrorCode.FileNotFound;
            }

            return errCode == ErrorCode.Success;
        }

        private string MakeDataFolder()
        {
            // Same folder as FindRawDataFile searches: the directory part of the concatenated
            // trend data file path.
            return Path.GetDirectoryName(dataModel.ServerDataModel.SystemSetting.DataFolder + dataModel.Setting.MakeTrendDataFilePath());
        }

        #endregion

        #region 监控事件处理

        /// <summary>
        /// 趋势更改添加标记事件
        /// </summary>
        /// <param name="monitorGroupNo">触发标记的监控趋势面板序号, 主要用于刷新显示标记</param>
        /// <param name="dataNo">标记数据号</param>
        /// <param name="groupMask">掩码标志位, 指定具体组号</param>
        /// <param name="mark">标记信息</param>
        private void OnTrendAppendMark(object sender, int monitorGroupNo, long dataNo, long groupMask, String mark)
        {
            DataMark dataMark = new DataMark();
            // The groupMask argument is narrowed to int and passed as the group number; the mark
            // is drawn only after the model accepts it, and a rejection shows the error code.
            int groupNo = (int)groupMask;
            ErrorCode result = dataModel.AddLocalMark(dataNo, mark, out dataMark, groupNo);
            if (result == ErrorCode.Success)
            {
                trendMonitor.AppendMark(dataMark);
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, result);
            }
        }

        /// <summary>
        /// 趋势更改删除标记事件
        /// </summary>
        /// <param name="monitorGroupNo">触发标记的监控趋势面板序号, 主要用于刷新显示标记</param>
        /// <param name="groupNo">删除标记的组号</param>
        /// <param name="start">删除标记的起始点</param>
        /// <param name="end">删除标记的结束点</param>
        private void OnTrendDeleteMark(object sender, int monitorGroupNo, int groupNo, long start, long end)
        {
            // The group number becomes a one-bit mask for the model, e.g. group 3 gives 8, while
            // the monitor receives the plain group number.
            long groupMask = 1L << groupNo;
            dataModel.RemoveLocalMark(groupMask, start, end);
            trendMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        /// <summary>
        /// 趋势更改标记值事件
        /// </summary>
        private void OnTrendMarkValueChanged(object sender, System.EventArgs e)
        {
            // Only MarkBase senders are handled; the model stores the mark data taken from the
            // edited mark.
            MarkBase item = sender as MarkBase;
            if (item != null)
            {
                dataModel.UpdateLocalMark(item.GetDataMark());
            }
        }

        private void OnAlarmAck(object sender, EventArgs args)
        {
            // Without AckAlarm permission the click does nothing. Otherwise the alarm is
            // acknowledged, the hold flag cleared and OnAlarmStatusChanged runs, which then
            // disables the ack button and stops the sound because the hold is now false.
            if (CanAckAlarm())
            {
                dataModel.AckAlarm();
                dataModel.AlarmShowHold = false;

                OnAlarmStatusChanged(sender, args);
            }
        }

        private void OnTrendIndexFocusChanged(object sender, EventArgs args)
        {
            // The sender is the boxed index of the focused trend and is unboxed into the model's
            // active group.
            dataModel.ActiveGroupNo = (int)sender;
        }

        private void OnDisplaySetting(object sender, EventArgs args)
        {
            OnEditDisplaySetting(sender, args);
        }

        private void OnTrendRangeChanged(object sender, long rangeA, long rangeB, int trendIndex)
        {
            // Data for the new range loads asynchronously; the callback redraws a window widened
            // by one point on each side, e.g. range 100..200 draws 99..201, then refreshes the
            // status page when both cursors are set.
            dataModel.LoadDataBlockAsync(rangeA, rangeB, () =>
            {
                trendMonitor.DrawAlarmAndData((WTrendControl)sender, rangeA - 1, rangeB + 1);

                long cursorA, cursorB;
                trendMonitor.GetCursor(out cursorA, out cursorB);
                if (cursorA >= 0 && cursorB >= 0)
                {
                    trendMonitor.UpdateStatusCursor(cursorA, cursorB);
                }
            }, trendIndex);
        }

        /// <summary>
        /// 光标变更处理. 按时间将趋势光标同步到录波图表.
        /// </summary>
        private void OnTrendCursorChanged(object sender, long cursorA, long cursorB)
        {
            //趋势图表的光标变化事件处理函数中不能加载数据, 所有的数据加载都在范围改变事件处理函数中处理.
            IDataProvider trendProvider = trendMonitor.GetDataProvider();
            IDataProvider waveProvider = waveMonitor.GetDataProvider();
            // Syncing needs both providers with tags and both cursors non-negative. Each trend
            // cursor becomes a time and that time a wave data number. Example: trend cursor 30 at
            // 1 s per point from origin number 0 is 30 s after trend origin; a wave provider
            // starting 20 s later at 0.001 s per point with origin number 0 maps it to 10 / 0.001
            // = 10000.
            if (trendProvider != null && waveProvider != null && trendProvider.Tags != null && waveProvider.Tags != null
                && cursorA >= 0 && cursorB >= 0)
            {
                DateTime timeA = ConvertDataNoToTime(trendProvider, cursorA);
                DateTime timeB = ConvertDataNoToTime(trendProvider, cursorB);
                long waveCursorA = ConvertDataTimeToNo(waveProvider, timeA);
                long waveCursorB = ConvertDataTimeToNo(waveProvider, timeB);

                long oldCursorA, oldCursorB;
                waveMonitor.GetCursor(out oldCursorA, out oldCursorB);
                // If either converted cursor falls outside 0..NextNo-1 of the wave data, the wave
                // cursors are cleared with -1, -1; otherwise they are updated only when they
                // differ from the current pair.
                if (waveCursorA >= 0 && waveCursorA < waveProvider.NextNo && waveCursorB >= 0 && waveCursorB < waveProvider.NextNo)
                {
                    if (waveCursorA != oldCursorA || waveCursorB != oldCursorB)
                    {
                        waveMonitor.UpdateCursor(waveCursorA, waveCursorB);
                    }
                }
                else
                {
                    waveMonitor.UpdateCursor(-1, -1);
                }
            }
        }

        private void OnStateTrendDataFileChanged(object sender, StatusPageType pageType)
        {
            // Any status-page change on the trend monitor refreshes its file list from the trend
            // data folder with both flags false.
            trendMonitor.RefreshDataFileFolder(MakeDataFolder(), new List<String>(), false, false);
        }

        #endregion

        #region 录波监控事件处理

        /// <summary>
        /// 趋势更改添加标记事件
        /// </summary>
        /// <param name="monitorGroupNo">触发标记的监控趋势面板序号, 主要用于刷新显示标记</param>
        /// <param name="dataNo">标记数据号</param>
        /// <param name="groupMask">掩码标志位, 指定具体组号</param>
        /// <param name="mark">标记信息</param>
        private void OnWaveAppendMark(object sender, int monitorGroupNo, long dataNo, long groupMask, String mark)
        {
            DataMark dataMark;
            // Mirrors OnTrendAppendMark for the wave model and wave monitor, including the
            // narrowing of groupMask to int.
            int groupNo = (int)groupMask;
            ErrorCode result = dataModel.AddWaveLocalMark(dataNo, mark, out dataMark, groupNo);
            if (result == ErrorCode.Success)
            {
                waveMonitor.AppendMark(dataMark);
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, result);
            }
        }

        /// <summary>
        /// 趋势更改删除批注事件
        /// </summary>
        /// <param name="monitorGroupNo">触发标记的监控趋势面板序号, 主要用于刷新显示标记</param>
        /// <param name="groupNo">删除批注的组号</param>
        /// <param name="start">删除标记的起始点</param>
        /// <param name="end">删除标记的结束点</param>
        private void OnWaveDeleteMark(object sender, int monitorGroupNo, int groupNo, long start, long end)
        {
            // Same one-bit mask conversion as the trend handler before the mark is removed from
            // the wave model.
            long groupMask = 1L << groupNo;

            dataModel.RemoveWaveLocalMark(groupMask, start, end);
            waveMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        /// <summary>
        /// 趋势更改批注值事件
        /// </summary>
        private void OnWaveMarkValueChanged(object sender, System.EventArgs e)
        {
            MarkBase item = sender as MarkBase;
            if (item != null)
            {
                dataModel.UpdateWaveLocalMark(item.GetDataMark());
            }
        }

        private void OnWaveRangeChanged(object sender, long rangeA, long rangeB, int trendIndex)
        {
            // Wave counterpart of OnTrendRangeChanged, with the same one-point widening and status
            // cursor refresh.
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
        }

        /// <summary>
        /// 光标变更处理. 按时间将录波光标同步到趋势图表.
        /// </summary>
        private void OnWaveCursorChanged(object sender, long cursorA, long cursorB)
        {
            //波形图表的光标变化事件处理函数中不能加载数据, 所有的数据加载都在范围改变事件处理函数中处理.
            IDataProvider trendProvider = trendMonitor.GetDataProvider();
            IDataProvider waveProvider = waveMonitor.GetDataProvider();
            if (trendProvider != null && waveProvider != null && trendProvider.Tags != null && waveProvider.Tags != null
                && cursorA >= 0 && cursorB >= 0)
            {
                // Reverse of OnTrendCursorChanged: wave cursors are converted through time into
                // trend data numbers, checked against the trend provider's NextNo and cleared with
                // -1, -1 when out of range.
                DateTime timeA = ConvertDataNoToTime(waveProvider, cursorA);
                DateTime timeB = ConvertDataNoToTime(waveProvider, cursorB);
                long trendCursorA = ConvertDataTimeToNo(trendProvider, timeA);
                long trendCursorB = ConvertDataTimeToNo(trendProvider, timeB);

                long oldCursorA, oldCursorB;
                trendMonitor.GetCursor(out oldCursorA, out oldCursorB);
                if (trendCursorA >= 0 && trendCursorA < trendProvider.NextNo && trendCursorB >= 0 && trendCursorB < trendProvider.NextNo)
                {
                    if (trendCursorA != oldCursorA || trendCursorB != oldCursorB)
                    {
                        trendMonitor.UpdateCursor(trendCursorA, trendCursorB);
                    }
                }
                else
                {
                    trendMonitor.UpdateCursor(-1, -1);
                }
            }
        }

        private void OnStateWaveDataFilesChanged(object sender, string fileName)
        {
            // The file name from the wave list is resolved against the wave data folder. The
            // current wave display setting is saved with argument false before the selected file's
            // info is loaded, and the load's error code is not checked here.
            string fullFileName = Path.Combine(dataModel.MakeWaveDataFolder(), fileName);

            dataModel.SaveWaveDisplaySetting(false);
            dataModel.LoadWaveDataFileInfo(true, fullFileName);
        }

        private void OnWaveStateDataFilesChanged(object sender, string fileName)
        {
            // A file picked in the trend monitor's list is resolved against the trend data folder
            // and opened in the external viewer.
            string fullFileName = Path.Combine(MakeDataFolder(), fileName);
            OpenDataFile(fullFileName);
        }

        #endregion
    }
}
