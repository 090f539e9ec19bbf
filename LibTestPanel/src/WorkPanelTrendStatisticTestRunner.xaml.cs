/*
 * Runs a trend statistic test inside a work panel. Setup creates the data model and hooks its
 * events to handlers that refresh the monitor panel, device statuses, alarms, marks and grids.
 * Open loads the test, the device list and a compiled script, then binds the parameter and metric
 * grids. Start copies parameter values into each metric's formula, saves if there are parameters,
 * and starts the test. The measure button waits a configured delay on a timer and then has the
 * data model compute metrics for the selected rows. Stop re-checks every metric against its
 * formula, saves, stops the test and exports the trend picture, while UpdateTestStatus switches
 * the visible panels and grid columns for the created, running and finished states.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Configuration;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Forms = System.Windows.Forms;

using Xceed.Wpf.Toolkit;
using CustomWindow;
using Newtonsoft.Json.Linq;

using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using MelviRix.Monitor;
using MelviRix.Graph.Trend;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelTrendStatisticTestRunner : UserControl, IWorkPanel, ITestRunner
    {
        /// <summary>
        /// Created in Setup and used by nearly every other member, so Setup must be called before
        /// Open, Start or any event can arrive.
        /// </summary>
        private WorkPanelTrendStatisticTestRunnerDataModel dataModel;
        /// <summary>
        /// Callback passed to Setup. After a successful save or stop, when testForProjectParam is
        /// set, it is invoked with UpdateData and the metric collection.
        /// </summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// Delay read from the test configuration in SetupScript and used as the Forms.Timer
        /// interval, which is in milliseconds, when the measure button is clicked.
        /// </summary>
        private int triggerWaitTime;

        /// <summary>
        /// Used as a one-shot delay: btnMeasure_Click starts it and triggerWaitTimer_Tick stops it
        /// before doing any work.
        /// </summary>
        private Forms.Timer triggerWaitTimer;

        /// <summary>
        /// Read from configuration in SetupScript. When the test stops on its own, this decides
        /// whether AutoStartNext is also raised.
        /// </summary>
        private bool autoStartNextTest;
        /// <summary>
        /// Set from an optional configuration key and false when that key is absent. It gates the
        /// UpdateData notification sent through panelEvent.
        /// </summary>
        private bool testForProjectParam;

        /// <summary>
        /// Holds the most recently opened script message dialog. Stop and Cancel hide it only when
        /// one has been created.
        /// </summary>
        private ScriptMessageDialog messageDialog;
        //--------------------------------------------------------------------
        public WorkPanelTrendStatisticTestRunner()
        {
            // Must run before the handlers below are attached, because picPanel and monitorPanel
            // are created by the XAML initialization.
            InitializeComponent();

            this.panelEvent = null;
            this.StatusChanged = null;
            this.AutoStartNext = null;

            // A Windows Forms timer raises Tick through the message loop of the thread that
            // created it, so the handler can update the WPF grid directly.
            triggerWaitTimer = new Forms.Timer();
            triggerWaitTimer.Tick += triggerWaitTimer_Tick;

            // Picture panel errors are converted to error codes and shown in a modal error box
            // over the main window.
            picPanel.PanelErrorEvent += delegate(object sender, PicturePanelError error)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCodeConvertor.Convert(error));
            };

            //追加或删除标记
            monitorPanel.AppendMarkEvent = delegate(object s, int monitorGroupNo, long dataNo, long groupMask, string mark)
            {
                DataMark tempMark;
                // The mark is added to the data model together with the group mask from the
                // monitor. A failure code is shown to the user, and success needs nothing more
                // here.
                ErrorCode error = dataModel.AddMark(dataNo, mark, out tempMark, groupMask);
                if (error != ErrorCode.None)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, error);
                }
            };
            monitorPanel.DeleteMarkEvent = (s, monitorGroupNo, groupNo, start, end) =>
            {
                // Turns a single group number into its bit in the mask; for example, group 3 gives
                // 1 << 3 = 8. The shift is done on a long so that group numbers above 31 do not
                // wrap.
                long mask = (long)1 << groupNo;
                // The mark is removed from the monitor display only after the data model has
                // removed it, so the two stay consistent when removal fails.
                if (dataModel.RemoveMark(mask, start, end) == ErrorCode.None)
                {
                    monitorPanel.DeleteMark(monitorGroupNo, groupNo, start, end);
                }
            };
            monitorPanel.MarkValueChanged = delegate(object s, EventArgs e)
            {
                // Only a MarkBase sender carries a mark that can be written back; any other sender
                // is ignored.
                MarkBase mark = s as MarkBase;
                if (mark != null)
                {
                    dataModel.UpdateMark(mark.GetDataMark());
                }
            };
            monitorPanel.AlarmAckEvent = delegate(object s, EventArgs args)
            {
                // Without the AckAlarm permission the click does nothing. Otherwise the alarm is
                // acknowledged, the hold flag is cleared, and OnAlarmStatusChanged is called
                // directly so the ack button is disabled and the sound stops.
                if (CanAckAlarm())
                {
                    this.dataModel.AckAlarm();
                    this.dataModel.AlarmShowHold = false;

                    OnAlarmStatusChanged(s, args);
                }
            };
            monitorPanel.DetailSettingEvent = delegate(object s, EventArgs args)
            {
                OnEditDisplaySetting(s, args);
            };
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets up the external data viewer from the application settings. The margin is a
            // comma-separated list of four integers; for example, "10,20,10,20" becomes left 10,
            // top 20, right 10, bottom 20, following the Padding constructor order.
            JToken app = TestConfigFile.GetAppSetting();
            if (app != null)
            {
                this.picPanel.AppDataExeFile = (string)app["DataViewerPath"];
                this.picPanel.AppDataWindowTitle = (string)app["DataViewerTitle"];
                string[] margin = ((string)app["DataViewerMargin"]).Split(',');
                this.picPanel.AppDataMargin = new System.Windows.Forms.Padding(int.Parse(margin[0]), int.Parse(margin[1]), int.Parse(margin[2]), int.Parse(margin[3]));
            }
        }

        //--------------------------------------------------------------------
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            // Hides the progress indicator only if the main window supports one.
            IBusyIndicator busyParent = Application.Current.MainWindow as IBusyIndicator;
            if (busyParent != null)
            {
                busyParent.HideProgressIndicator();
            }

            //--------------------
            DisplaySetting dsp = dataModel.GetDisplaySetting();
            IDataProvider data = dataModel.GetDataProvider();
            // The monitor gets true while the test is not finished and false once it has finished.
            this.monitorPanel.SetMode(!TestRunnerStatusHelper.IsTestFinished(dataModel.TestStatus));

            var monitorSetting = WTrendPanelEx.TrendMonitorViewSetting;
            GroupMonitorType monitorTpye = GroupMonitorType.RollType;
            // The monitor type is read from app.config as an integer. If the key is missing or not
            // numeric, RollType is kept; any integer is cast, even one with no matching enum
            // member.
            string monitorTpypeString = ConfigurationManager.AppSettings["GroupMonitorType"];
            if (!string.IsNullOrEmpty(monitorTpypeString))
            {
                int tempInt = 0;
                if (int.TryParse(monitorTpypeString, out tempInt))
                {
                    monitorTpye = (GroupMonitorType)tempInt;
                }
            }
            monitorSetting.realtimeMonitorType = monitorTpye;

            // The type is mapped to the last argument of Setup: BasicType gives 0, RollType gives
            // 1, and any other value gives 2.
            int basicDataNum = 1;//试验数据配置数量
            if (monitorTpye == GroupMonitorType.BasicType)
            {
                basicDataNum = 0;
            }
            else if (monitorTpye == GroupMonitorType.RollType)
            {
                basicDataNum = 1;
            }
            else
            {
                basicDataNum = 2;
            }
            monitorPanel.Setup(data, dsp, true, false, basicDataNum);
            DisplaySetting outputSetting;
            // hasData comes from building the control-channel display setting and is passed on to
            // SetupOutput together with that setting.
            bool hasData = dataModel.ConstructCtrlChannelDisplaySetting(out outputSetting);

            List<string> inputHeaders;
            List<string> outputHeaders;
            List<NameValueTable> nameValueTables;
            // The translation tables from the configuration file feed the output view: input
            // headers, output headers and name/value tables.
            TestConfigFile.GetDataTransTables(out inputHeaders, out outputHeaders, out nameValueTables);
            monitorPanel.SetupOutput(data, outputSetting, dataModel.VirtualDev, inputHeaders, outputHeaders, nameValueTables,hasData);

        }

        private void OnDataUpdated(object sender, EventArgs e)
        {
            monitorPanel.UpdateData();
        }

        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            // Each communication status is converted to the monitor's DeviceStatus by an explicit
            // cast, keeping the list order.
            List<DeviceCommStatus> oldInfos = dataModel.GetDeviceStatus();
            List<DeviceStatus> newInfos = new List<DeviceStatus>();
            foreach (var oldInfo in oldInfos)
            {
                newInfos.Add((DeviceStatus)oldInfo);
            }
            monitorPanel.UpdateDeviceStatus(newInfos);
        }

        private void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // The ack button is enabled while an alarm is held. The sound plays only when an alarm
            // is held and alarm sound is enabled in the app settings; in every other case it is
            // stopped.
            monitorPanel.SetAlarmAckEnable(dataModel.AlarmShowHold);
            if (dataModel.AlarmShowHold && dataModel.ServerDataModel.AppSetting.AlarmSound)
            {
                monitorPanel.PlayAlarmSound();
            }
            else
            {
                monitorPanel.StopAlarmSound();
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The setting is saved silently. A failure is shown together with the panel name, and
            // only a success in project-parameter mode notifies panelEvent with the metric list.
            ErrorCode error = TryUpdateSetting();
            if (error != ErrorCode.None)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, error, this.Name);
            }
            if (error == ErrorCode.None && testForProjectParam)
            {
                panelEvent(this, WorkPanelEventType.UpdateData, this.dataModel.TSSetting.dataSource);
            }
        }

        private void msgPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Hidden shortcut: a double-click with left Ctrl and left Shift held opens the test
            // script and the debug solution in an external editor. All paths are relative to the
            // executable's folder, and the editor starts only when all three files exist.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                // The inner name is split into two keys for GetTest; SetupScript looks up the same
                // test entry the same way.
                string[] names = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
                JToken test = TestConfigFile.GetTest(names[0], names[1]);
                if (test != null)
                {
                    string workfolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    string scriptPath = test["初始数据"]["脚本路径"].Value<string>();
                    string codeEditor = "SharpDevelop\\bin\\SharpDevelop.exe";
                    string projectPath = "Script\\ScriptDebug\\ScriptDebug.sln";

                    string strFile = Path.Combine(workfolder, scriptPath);
                    string codeFile = Path.Combine(workfolder, codeEditor);
                    string projectFile = Path.Combine(workfolder, projectPath);

                    try
                    {
                        if (File.Exists(codeFile) && File.Exists(strFile) && File.Exists(projectFile))
                        {
                            Process codeProcess = Process.Start(codeFile, string.Format("/nologo \"{0}\" \"{1}\"", projectFile, strFile));
                        }
                    }
                    catch(Exception exp)
                    {
                        // Any exception raised while starting the editor is shown with its message
                        // instead of propagating.
                        MessageDialog.ShowError(Application.Current.MainWindow, string.Format("启动代码编辑器失败，错误：{0}",exp.Message));
                    }
                }
            }
        }

        private void OnEditDisplaySetting(object sender, EventArgs e)
        {
            IDataProvider data = dataModel.GetDataProvider();
            DisplaySetting dsp = dataModel.GetDisplaySetting();
            if (data != null && dsp != null)
            {
                int activeGroupNo = 0;

                // Edits are made on a clone, so cancelling the dialog leaves the live display
                // setting untouched.
                DisplaySetting clonedDsp = DisplaySettingHelper.Clone(dsp);
                DisplaySettingPanel panel = new DisplaySettingPanel(4, 1000, 1);
                List<IDataProvider> dataList = new List<IDataProvider> { data };
                panel.Setup(dataList, clonedDsp, dsp.labelMode, activeGroupNo);

                // The validation callback always returns true, so OK is always accepted.
                CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, delegate(object s) { return true; });
                dialog.Width = 1000;
                dialog.Height = 530;
                bool? result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    //保存后应用显示设置变更
                    activeGroupNo = panel.ActiveGroupNo;
                    // On OK the clone replaces the display setting, the monitor is rebuilt with
                    // the current running and finished flags, and every mark is added again.
                    dsp = clonedDsp;
                    dataModel.SetDisplaySetting(dsp);
                    monitorPanel.Setup(data, dsp, dataModel.IsTestRunning(), dataModel.IsTestFinished());
                    // Re-adds marks 0 to MarkNum - 1. With no marks the range is 0 to -1 and the
                    // loop in OnMarkUpdated does not run.
                    OnMarkUpdated(this, 0, data.MarkNum - 1);
                }
            }
        }

        private void OnMarkUpdated(object sender, int startIndex, int endIndex)
        {
            // The range is inclusive at both ends. An index for which GetMark returns false is
            // skipped.
            for (int i = startIndex; i <= endIndex; ++i)
            {
                DataMark mark = default(DataMark);
                if (dataModel.GetDataProvider().GetMark(i, ref mark))
                {
                    monitorPanel.AppendMark(mark);
                }
            }
        }

        //--------------------------------------------------------------------
        private void UpdateTestStatus(TestRunStatus status)
        {
            

            // Three layouts: a created test shows only the start panel; a finished test shows
            // results and the save button with a read-only grid; any other status shows the
            // running view with the measure button. Grid columns are addressed by index, so
            // reordering columns in the XAML changes which columns these lines show or hide.
            if (TestRunnerStatusHelper.IsTestCreated(status))
            {
                
                startPanel.Visibility = Visibility.Visible;
                workPanel.Visibility = Visibility.Hidden;
                
                
                runPanel.Visibility = Visibility.Collapsed;
                resultPanel.Visibility = Visibility.Collapsed;
                
                dataGrid.Visibility = Visibility.Collapsed;
                btnSave.Visibility = Visibility.Hidden;
                btnGetValue.Visibility = Visibility.Hidden;
                tbWarning.Visibility = Visibility.Hidden;
                dataGrid.IsReadOnly = false;
            }
            else if (TestRunnerStatusHelper.IsTestFinished(status))
            {
                // The result pictures are opened before the finished layout is shown.
                UpdateResultPictures();

                startPanel.Visibility = Visibility.Collapsed;
                workPanel.Visibility = Visibility.Visible;

                runPanel.Visibility = Visibility.Collapsed;
                resultPanel.Visibility = Visibility.Visible;
                dataGrid.Visibility = Visibility.Visible;
                btnSave.Visibility = Visibility.Visible;
                btnGetValue.Visibility = Visibility.Hidden;
                tbWarning.Visibility = Visibility.Hidden;
                // Column 2 is hidden in both non-created states. Column 5 appears only when the
                // setting has a formula, and column 6 is always visible after finishing.
                dataGrid.Columns[2].Visibility = Visibility.Hidden;
                dataGrid.Columns[5].Visibility = dataModel.TSSetting.HasFormula?Visibility.Visible:Visibility.Collapsed;
                dataGrid.Columns[6].Visibility = Visibility.Visible; 
                dataGrid.IsReadOnly = true;
                // Alarm acknowledgement is disabled in both non-created layouts. Adding and
                // deleting marks both follow the AddMark permission.
                monitorPanel.SetAlarmAckEnable(false);
                monitorPanel.SetAppendMarkEnable(CanAppendMark());
                monitorPanel.SetDeleteMarkEnable(CanAppendMark());
            }
            else
            {
                startPanel.Visibility = Visibility.Collapsed;
                workPanel.Visibility = Visibility.Visible;

                runPanel.Visibility = Visibility.Visible;
                resultPanel.Visibility = Visibility.Collapsed;
                dataGrid.Visibility = Visibility.Visible;
                btnSave.Visibility = Visibility.Hidden;
                btnGetValue.Visibility = Visibility.Visible;
                tbWarning.Visibility = Visibility.Hidden;
                dataGrid.Columns[2].Visibility = Visibility.Hidden;
                dataGrid.Columns[5].Visibility = Visibility.Hidden;
                // While running, column 6 is shown only when the setting has no formula, which is
                // the reverse of the finished layout.
                dataGrid.Columns[6].Visibility = dataModel.TSSetting.HasFormula ? Visibility.Collapsed : Visibility.Visible;
                dataGrid.IsReadOnly = false;
                monitorPanel.SetAlarmAckEnable(false);
                monitorPanel.SetAppendMarkEnable(CanAppendMark());
                monitorPanel.SetDeleteMarkEnable(CanAppendMark());
            }
            dataGrid.IsEnabled = true;
            // When there are no metric rows, the result and action rows collapse to zero height.
            // Otherwise the result row takes the remaining star space and the action row sizes to
            // its content.
            if (dataModel.TSSetting.dataSource != null && dataModel.TSSetting.dataSource.Count > 0)
            {
                this.rdResult.Height = new GridLength(1, GridUnitType.Star);
                this.rdAction.Height = new GridLength(1, GridUnitType.Auto);
            }
            else
            {
                this.rdResult.Height = new GridLength(0, GridUnitType.Pixel);
                this.rdAction.Height = new GridLength(0, GridUnitType.Pixel);
            }
        }

        private void SetupDeviceStatusList()
        {
            List<DeviceSetting> settings = dataModel.GetDeviceInfo();
            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> list = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (var setting in settings)
            {
                // DeviceType is parsed as an integer, and int.TryParse leaves 0 when parsing
                // fails. Every device starts as DeviceOff until OnDeviceStatusChanged reports real
                // statuses.
                int type = 0;
                int.TryParse(setting.DeviceType, out type);
                string devType = DeviceHelper.GetDeviceTypeName(type, setting.Address);
                list.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo
                {
                    Name = setting.Name,
                    DevType = devType,
                    Address = setting.Address,
                    Status = DeviceStatus.DeviceOff
                });
            }
            monitorPanel.SetupDeviceStatus(list);
        }

        private bool IsEmptyGroupChannel()
        {
            // Returns true when there is no data model or setting, when there are no groups, or
            // when every group has zero channels. The loop stops at the first group that has a
            // channel.
            bool empty = true;
            if(dataModel != null && dataModel.Setting != null)
            {
                foreach(var group in dataModel.Setting.Groups)
                {
                    if(group.Channels.Count != 0)
                    {
                        empty = false;
                        break;
                    }
                }
            }
            return empty;
        }

        private ErrorCode TryUpdateSetting()
        {
            ErrorCode error = ErrorCode.None;
            // The service is called only when StoreTestSetting returns true; otherwise None is
            // returned without sending anything.
            if (dataModel.StoreTestSetting())
            {
                error = TestServiceExecutor.Execute(delegate(TestServiceClient client)
                {
                    TestSetting setting = dataModel.TSSetting.GetCompleteSetting();
                    client.UpdateTestSilently(setting);
                });
            }
            return error;
        }

        private void UpdateResultPictures()
        {
            // A single-entry list pairing the trend data file path with its picture path.
            List<PictureInfo> list = new List<PictureInfo>();
            {
                PictureInfo pic = new PictureInfo();
                pic.dataPath = dataModel.Setting.MakeTrendDataFilePath();
                pic.picPath = dataModel.Setting.MakeTrendPicFilePath();
                list.Add(pic);
            }
            // The last argument is true when the server is accessed remotely.
            picPanel.Open(list, dataModel.ServerDataModel.SystemSetting.DataFolder, !dataModel.ServerDataModel.IsLocalAccess);
        }

        private bool AcquireResultPictures()
        {
            string picPath = "";
            // With local access, the picture is exported straight to the data folder plus its
            // relative path. With remote access, it is exported to the work data folder under its
            // file name only and then uploaded to the relative path.
            if (dataModel.ServerDataModel.IsLocalAccess)
            {
                picPath = dataModel.ServerDataModel.SystemSetting.DataFolder +
                          dataModel.Setting.MakeTrendPicFilePath();
            }
            else
            {
                picPath = dataModel.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(dataModel.Setting.MakeTrendPicFilePath());
            }

            bool exported = monitorPanel.ExportBmp(picPath);
            if (exported && !dataModel.ServerDataModel.IsLocalAccess)
            {
                string srcPath = dataModel.Setting.MakeTrendPicFilePath();
                exported = dataModel.UploadFileHandler(this, srcPath, picPath);
            }
            // Returns false if either the export or the upload fails. Stop calls this method but
            // ignores its result.
            return exported;
        }

        private ErrorCode SaveContent(bool silient = false)
        {
            return TestServiceExecutor.Execute(delegate(TestServiceClient client)
            {
                TestSetting setting = dataModel.TSSetting.GetCompleteSetting();
                // Start saves silently, while Stop uses the normal update.
                if (!silient)
                {
                    client.UpdateTest(setting);
                }
                else
                {
                    client.UpdateTestSilently(setting);
                }
            });
        }

        public T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
        {
            // The walk starts from obj's visual parent, so obj itself is never returned. It gives
            // the nearest ancestor of type T, or null when the root is reached without finding
            // one.
            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            while (parent != null)
            {
                if (parent is T)
                {
                    return (T)parent;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        private void SetupScript()
        {
            string[] names = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
            JToken test = TestConfigFile.GetTest(names[0], names[1]);
            // Nothing is changed when the test entry is not found, so the trigger delay and flags
            // keep their previous values. The delay and auto-next flag are read unconditionally,
            // while the parameter flag is optional.
            if (test != null)
            {
                string msg = test["初始数据"]["提示信息"].Value<string>();
                this.msgPanel.TestDescription = msg;

                string scriptPath = test["初始数据"]["脚本路径"].Value<string>();
                // The script is compiled here, and the result is null when it cannot be loaded.
                this.dataModel.TestScript = LoadTestScript(scriptPath);
                this.triggerWaitTime = test["初始数据"]["触发等待时间"].Value<int>();
                this.autoStartNextTest = test["初始数据"]["继续下个试验"].Value<bool>();

                JToken param = test["初始数据"]["参数试验"];
                if (param != null)
                {
                    this.testForProjectParam = param.Value<bool>();
                }
                else
                {
                    this.testForProjectParam = false;
                }
            }
        }

        private ITestScript LoadTestScript(string relativePath)
        {
            ITestScript script = null;

            string scriptContent ="";
            string systemContent = "";
            // The script path is resolved against the executable's folder. TestSystem.cs from the
            // same folder is compiled together with the script.
            string absolutePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),relativePath);
            string systemPath = Path.Combine(Path.GetDirectoryName(absolutePath), "TestSystem.cs");
            try
            {
                if(File.Exists(absolutePath))
                {
                    scriptContent = File.ReadAllText(absolutePath);
                }
                if(File.Exists(systemPath))
                {
                    systemContent = File.ReadAllText(systemPath);
                }
                // A missing or empty script skips compilation and returns null. A missing system
                // file is passed to the compiler as an empty source.
                if (scriptContent.Length > 0)
                {
                    Assembly assembly = RunScriptTool.CompileCode(new string[] { scriptContent, systemContent });
                    if (assembly != null)
                    {
                        script = RunScriptTool.MakeTestScriptInterface(assembly);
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

        private bool CanAppendMark()
        {
            // Both permission checks return false when no user is logged in.
            bool permitted = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                permitted = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return permitted;
        }

        private bool CanAckAlarm()
        {
            bool permitted = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                permitted = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return permitted;
        }
        #region IWorkPanel 成员

        public void Open()
        {
            // The test is opened before the device list and the script are set up, because both
            // read from the data model's setting. The grids are bound after the script is loaded.
            dataModel.OpenTest();
            SetupDeviceStatusList();
            SetupScript();

            this.paramGrid.ItemsSource = this.dataModel.TSSetting.paramSource;
            this.dataGrid.ItemsSource = this.dataModel.TSSetting.dataSource;

            this.DataContext = dataModel;
       
            
        }

        public void Close()
        {
            // The picture panel is closed before the data model closes the test.
            picPanel.Close();
            dataModel.CloseTest();
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Creates a new data model for the node and subscribes every handler to it before the
            // panel is opened.
            dataModel = new WorkPanelTrendStatisticTestRunnerDataModel(serverDataModel, node, mode);
            dataModel.OnDataProviderReady += OnDataProviderReady;
            dataModel.OnDataUpdated += OnDataUpdated;
            dataModel.OnMarkUpdated += OnMarkUpdated;
            dataModel.OnDeviceStatusChanged += OnDeviceStatusChanged;
            dataModel.OnAlarmStatusChanged += OnAlarmStatusChanged;
            // The old and new status arguments are ignored; the layout is rebuilt from the current
            // TestStatus, and StatusChanged is raised with null arguments.
            dataModel.OnStatusChanged += delegate(object s, TestRunStatus o, TestRunStatus n)
            {
                UpdateTestStatus(dataModel.TestStatus);
                if (StatusChanged != null)
                {
                    StatusChanged(this, null);
                }
            };
            // When the setting is replaced, both grids are rebound to the new collections.
            dataModel.SettingChangeEvent = delegate(object sender, EventArgs e)
            {
                this.dataGrid.ItemsSource = this.dataModel.TSSetting.dataSource;
                this.paramGrid.ItemsSource = this.dataModel.TSSetting.paramSource;
            };
            dataModel.RunScriptErrorEvent += delegate(object sender, string msg)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, msg);
            };
            dataModel.OnScriptMessagEvent += delegate(object sender, EventArgs e)
            {
                Script.Message msg = dataModel.ScriptMessage;
                // Each displayed message creates a new dialog and replaces the stored reference,
                // so Stop and Cancel can hide only the latest one.
                if(msg.showMessage)
                {
                    //打开一个不影响主窗口操作的信息框
                    messageDialog = new ScriptMessageDialog();
                    messageDialog.ShowDialog(Application.Current.MainWindow,msg);
                }
            };

            // With remote access, the picture panel's downloads and uploads go through the data
            // model's transfer handlers.
            if (!dataModel.ServerDataModel.IsLocalAccess)
            {
                picPanel.DownloadAsyncFileEvent = new DownloadAsyncFileHandler(dataModel.DownloadAsyncFileHandler);
                picPanel.DownloadFileEvent = new DownloadFileHandler(dataModel.DownloadFileHandler);
                picPanel.UploadFileEvent = new UploadFileHandler(dataModel.UploadFileHandler);
            }

            dataModel.OnTestStartTimeout += delegate(object a, EventArgs b)
            {
                // If the user declines the timeout warning, meaning ShowWarning returns false, the
                // test is cancelled.
                if(!MessageDialog.ShowWarning(Application.Current.MainWindow, WarningCode.TestStopByTimeout))
                {
                   Cancel();
                }
            };

            // The callback is stored before the grid source is cleared, and clearing the source
            // must stay last.
            this.panelEvent = panelEvent;
            //必须放在后面，前面初始化会触发selectionchanged,会清除掉autogenerated的列
            dataGrid.ItemsSource = null;
        }

        private void btnMeasure_Click(object sender, RoutedEventArgs e)
        {
            // Shows the waiting text, hides the measure button and locks the grid until the timer
            // fires.
            tbWarning.Text = Resource.IDS_DownloadDataBlock;
            tbWarning.Visibility = Visibility.Visible;
            btnGetValue.Visibility = Visibility.Collapsed;
            dataGrid.IsReadOnly = true;

            triggerWaitTimer.Interval = triggerWaitTime;
            triggerWaitTimer.Start();
        }

        private void triggerWaitTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so that the timer fires only once per click.
            triggerWaitTimer.Stop();

            // Gathers the display-order indices of the selected rows; for example, selecting the
            // first and third rows gives [0, 2].
            List<int> selectIndexs = new List<int>();
            for (int i = 0; i < dataGrid.Items.Count; i++)
            {
                if (dataGrid.SelectedItems.Contains(dataGrid.Items[i]))
                {
                    selectIndexs.Add(i);
                }
            }
            // Metrics are computed for those indices, and then the grid is unlocked and the
            // measure button is shown again.
            dataModel.CalcMetrics(selectIndexs);
            dataGrid.IsReadOnly = false;
            this.tbWarning.Visibility = System.Windows.Visibility.Hidden;
            this.tbWarning.Text = "";
            btnGetValue.Visibility = Visibility.Visible;
        }

        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            // Finds the row that holds the clicked button and edits that row's formula in a
            // dialog. On OK the condition is replaced and its expression text is copied, or an
            // empty string is used when there is no formula.
            DataGridRow gridRow = GetParentObject<DataGridRow>((Button)sender);
            TestMetricItem metricItem = (TestMetricItem)gridRow.Item;
            WFormulaPanel panel = new WFormulaPanel();
            panel.SetupFormulaPanel(metricItem.TestCheckCondition);
            string title = Resource.IDS_EditFormula;
            CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, title, true, panel);
            dialog.Width = 670;
            dialog.Height = 380;
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                metricItem.TestCheckCondition = panel.GetCurrentFormula();
                metricItem.TestFormula = metricItem.TestCheckCondition != null ? metricItem.TestCheckCondition.FormulaExpression : string.Empty;
            }

            TestMetricItem item = (TestMetricItem)gridRow.Item;
            // The result is recomputed whether the dialog was accepted or cancelled.
            UpdateResult(item);
            //注意：不能用gridRow对象作为索引，会在出错后陷入死循环，导致整个dataGrid.Item为空
            dataGrid.SelectedItem = item;
        }

        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            IFormula formula = null;

            // With no selection, the first row's formula is copied to every other row. With a
            // selection, the first element of SelectedItems is copied to the rest of the
            // selection.
            if(dataGrid.SelectedItem == null)
            {
                if (dataModel.TSSetting.dataSource.Count > 0)
                {
                    formula = dataModel.TSSetting.dataSource[0].TestCheckCondition;
                    for (int i = 1; i < dataModel.TSSetting.dataSource.Count; ++i)
                    {
                        dataModel.TSSetting.dataSource[i].TestFormula = formula == null ? string.Empty : formula.FormulaExpression;
                        // Each target row gets its own Copy of the formula; a null source formula
                        // clears the targets.
                        dataModel.TSSetting.dataSource[i].TestCheckCondition = formula == null ? null : formula.Copy();
                        UpdateResult(dataModel.TSSetting.dataSource[i]);
                    }
                }
            }
            else
            {
                var selectedItems = new TestMetricItem[dataGrid.SelectedItems.Count];
                // SelectedItems is copied into an array so that the first element can serve as the
                // source.
                dataGrid.SelectedItems.CopyTo(selectedItems, 0);
                formula = selectedItems[0].TestCheckCondition;
                for (int i = 1; i < selectedItems.Count(); ++i)
                {
                    selectedItems[i].TestCheckCondition = formula == null ? null : formula.Copy();
                    selectedItems[i].TestFormula = formula == null ? string.Empty : formula.FormulaExpression;
                    UpdateResult(selectedItems[i]);
                }
            }
        }

        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The row is re-evaluated when its formula text box loses keyboard focus.
            TestMetricItem item = (TestMetricItem)GetParentObject<DataGridRow>((TextBox)sender).Item;
            UpdateResult(item);
        }

        private void UpdateResult(TestMetricItem item)
        {
            bool? result = null;
            // The result stays null when the measured value is blank, there is no condition, the
            // value does not parse, the condition's parameters are invalid, or the value is NaN.
            // For example, "12.5" with a valid condition gives CheckResult(12.5).
            if (string.IsNullOrWhiteSpace(item.MeasureValue) || item.TestCheckCondition == null)
            {
                result = null;
            }
            else
            {
                double value;
                if (double.TryParse(item.MeasureValue, out value) && item.TestCheckCondition.CheckParamValid())
                {
                    if (double.IsNaN(value))
                    {
                        result = null;
                    }
                    else
                    {
                        result = item.TestCheckCondition.CheckResult(value);
                    }
                }
            }

            // Result text is written only when the setting has a formula: null gives an empty
            // string, true gives the match text and false gives the no-match text.
            if (dataModel.TSSetting.HasFormula)
            {
                string mathStandard = Resource.IDS_MatchStandard;
                string notMatchStandard = Resource.IDS_NoMatchStandard;
                if (!result.HasValue)
                {
                    item.TestResult = string.Empty;
                }
                else if (result == true)
                {
                    item.TestResult = mathStandard;
                }
                else
                {
                    item.TestResult = notMatchStandard;
                }
            }
            item.TestCheckCondition = item.TestCheckCondition;
            // The formula text is kept in step with the condition, and set to an empty string when
            // there is no condition.
            item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
        }

        private void UpdateResult()
        {
            // Every grid item is cast to TestMetricItem, so the grid must contain only metric
            // rows.
            foreach (object o in dataGrid.Items)
            {
                UpdateResult((TestMetricItem)o);
            }
        }

        #endregion

        #region ITestRunner 成员

        public bool IsSupportedNodeType(long nodeType)
        {
            // This runner accepts only Test nodes, Work mode and the one subtype name below.
            return nodeType == (long)NodeType.Test;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == "TrendStatisticTestSetting";
        }

        public bool CanClose()
        {
            // The panel cannot close while a test is running.
            return !dataModel.IsTestRunning();
        }

        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
        }

        public EventHandler StatusChanged { get; set; }

        public EventHandler AutoStartNext
        {
            get; set;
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

        public ErrorCode Start()
        {
            ErrorCode error = ErrorCode.None;
            // Focus is moved off the grids so that any cell being edited loses focus before the
            // grid values are read.
            this.tbDummy.Focus();

            //更新参数值
            this.dataModel.TSSetting.paramSource = this.paramGrid.ItemsSource as ObservableCollection<TestParamItem>;
            foreach(var item in this.dataModel.TSSetting.dataSource)
            {
                // Each formula parameter takes its value from the parameter row with the same
                // name. A value that cannot be parsed, or a missing parameter row, becomes 0. A row
                // with no formula throws here.
                for (int i = 0; i < item.FormulaParamNames.Count; ++i)
                {
                    // For example, parameters named a and b with the values "2.5" and "x" give the
                    // formula parameters 2.5 and 0.
                    string paramName = item.FormulaParamNames[i];
                    TestParamItem paramRef = this.dataModel.TSSetting.paramSource.Where(p => p.ParamName == paramName).FirstOrDefault();
                    double paramValue = 0;
                    item.TestCheckCondition.paramList[i] = (paramRef != null && double.TryParse(paramRef.ParamValue, out paramValue))?paramValue:0;
                }
            }

            // The content is saved, silently, only when there is at least one parameter row.
            if(this.dataModel.TSSetting.paramSource.Count > 0)
            {
                error = SaveContent(true);
            }

            if (error == ErrorCode.None)
            {
                // The auto-stop handler is set only when someone subscribes to AutoStartNext; it
                // stops the test and then raises AutoStartNext if configured. Otherwise the
                // handler is cleared so one from an earlier start is not kept.
                if (AutoStartNext != null)
                {
                    dataModel.OnTestAutoStopEvent = delegate(object a, EventArgs b)
                    {
                        Stop();
                        if (this.autoStartNextTest)
                        {
                            AutoStartNext(this, null);
                        }
                    };
                }
                else
                {
                    dataModel.OnTestAutoStopEvent = null;
                }

                // If no group has a channel, the test is not started and NoValidTestGroup is
                // returned.
                if (!IsEmptyGroupChannel())
                {
                    error = dataModel.StartTest();
                }
                else
                {
                    error = ErrorCode.NoValidTestGroup;
                }
            }

            return error;
        }

        public ErrorCode Stop()
        {
            tbDummy.Focus();
            // The metric list is taken from the grid and every row's result is recomputed before
            // the save, so the stored results match the final measurements.
            this.dataModel.TSSetting.dataSource = this.dataGrid.ItemsSource as ObservableCollection<TestMetricItem>;
            UpdateResult();
            if (this.messageDialog != null)
            {
                this.messageDialog.HideDialog();
            }

            // The test is stopped only after the save succeeds. The picture export then runs even
            // if StopTest failed, and its result does not change the returned code.
            ErrorCode error = SaveContent();
            if (error == ErrorCode.None)
            {
                error = dataModel.StopTest();
                AcquireResultPictures();

                // The project-parameter notification is sent only when both saving and stopping
                // succeed.
                if (error == ErrorCode.None && this.testForProjectParam)
                {
                    this.panelEvent(this, WorkPanelEventType.UpdateData, this.dataModel.TSSetting.dataSource);
                }
            }

            return error;
        }

        public ErrorCode Cancel()
        {
            if (this.messageDialog != null)
            {
                this.messageDialog.HideDialog();
            }

            ErrorCode error = ErrorCode.None;
            // A running test is cancelled; in any other state the test is reset.
            if (dataModel.IsTestRunning())
            {
                error = dataModel.CancelTest();
            }
            else
            {
                error = dataModel.ResetTest();
            }

            return error;
        }

        public void ExportBinary(string path)
        {
            // An export failure is shown as FailToExportBinary.
            if (!dataModel.ExportBinaryFiles(path))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.FailToExportBinary);
            }
        }
        public void ExportCSV(CSVExportSetting csvSetting)
        {
        }
        public void MakeStatistic()
        {
        }

        public void ExportImage(string path = "")
        {
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
        }

        public string GetDataFolder()
        {
            // The data folder and the relative path are concatenated directly, with no separator
            // added between them.
            return SystemSetting.Setting.DataFolder + dataModel.Setting.MakeRelativeFilePath();
        }

        public bool CanMakeStatistic()
        {
            // This runner reports statistics, CSV export and range math as unavailable, and binary
            // export and reports as available.
            return false;
        }

        public bool CanExportCSV()
        {
            return false;
        }

        public bool CanExportBinary()
        {
            return true;
        }

        public void MakeRangeMath()
        {
        }

        public bool CanMakeRangeMath()
        {
            return false;
        }

        public bool CanMakeReport()
        {
            return true;
        }
        #endregion
    }
}
