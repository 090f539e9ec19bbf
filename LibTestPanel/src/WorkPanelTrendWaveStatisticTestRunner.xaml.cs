/*
 * Hosts a test that shows a live trend monitor and a fast waveform side by side, then computes
 * metrics for the grid rows the user selects and checks them against per-row formulas. Setup
 * builds the data model and subscribes to its events, and Open loads the test, device list, script
 * and grid bindings, so Setup must come before Open. Data model events drive the monitor and wave
 * panels, and status changes switch which sub-panels are visible. Start copies parameter values
 * into each row's formula, saves them and starts the test. Stop pushes grid results back, saves,
 * stops the test and exports both result pictures, uploading them when the server is remote.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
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
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using DataGrid = System.Windows.Controls.DataGrid;
using UserControl = System.Windows.Controls.UserControl;
using CustomWindow;
using Timer = System.Windows.Forms.Timer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for WorkPanelTrendWaveStatisticTestRunner.xaml
    /// </summary>
    public partial class WorkPanelTrendWaveStatisticTestRunner : UserControl, IWorkPanel, ITestRunner
    {
        /// <summary>
        /// Created in Setup and dereferenced by almost every other member, so Setup has to run
        /// before Open, Start, Stop or any data model event.
        /// </summary>
        WorkPanelTrendWaveStatisticTestRunnerDataModel dataModel;
        PanelEventHandler panelEvent;

        /// <summary>
        /// Read from the test configuration in SetupScript and used as the timer interval in
        /// btnMeasure_Click; a Windows Forms Timer rejects intervals below 1, so the configured
        /// value must be at least 1.
        /// </summary>
        int triggerWaitTime;//in millisecond 
        /// <summary>
        /// A Windows Forms timer raises Tick through the creating thread's message loop, so
        /// triggerWaitTimer_Tick can touch the grid and text block directly.
        /// </summary>
        Timer triggerWaitTimer;

        /// <summary>
        /// Loaded from configuration in SetupScript and read only inside the auto-stop callback
        /// that Start installs.
        /// </summary>
        bool autoStartNextTest;
        /// <summary>
        /// Holds the last dialog opened for a script message; it stays null until the first message
        /// is shown, and Stop and Cancel hide it if it exists.
        /// </summary>
        ScriptMessageDialog messageDialog;

        #region User Control Events
        // UserControl 事件处理
        public WorkPanelTrendWaveStatisticTestRunner()
        {
            // The named child controls used below are created by InitializeComponent, so the
            // handlers can only be attached after it returns.
            InitializeComponent();
            panelEvent = null;
            StatusChanged = null;
            AutoStartNext = null;
            // One timer is reused for every measurement; its Tick handler stops it, so each button
            // click yields exactly one calculation.
            triggerWaitTimer = new Timer();
            triggerWaitTimer.Tick += new System.EventHandler(triggerWaitTimer_Tick);

            // Both picture panels report failures the same way: the panel error is converted to an
            // error code and shown over the main window.
            this.picPanel.PanelErrorEvent += (object sender, PicturePanelError error) =>
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCodeConvertor.Convert(error));
            };

            this.picWavePanel.PanelErrorEvent += (object sender, PicturePanelError error) =>
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCodeConvertor.Convert(error));
            };
        }

        // 控件加载触发事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies the data-viewer path, window title and margins from the application settings
            // to both picture panels; when no settings are returned, the panels keep their
            // defaults.
            JToken appSettings = TestConfigFile.GetAppSetting();
            if (appSettings != null)
            {
                picPanel.AppDataExeFile = (string)appSettings["DataViewerPath"];
                picPanel.AppDataWindowTitle = (string)appSettings["DataViewerTitle"];
                // DataViewerMargin must hold four comma-separated integers in Padding order (left,
                // top, right, bottom), e.g. "5,10,5,10" gives left 5, top 10, right 5, bottom 10;
                // fewer parts or non-numeric text throws here.
                string[] margins = ((string)appSettings["DataViewerMargin"]).Split(',');
                picPanel.AppDataMargin = new System.Windows.Forms.Padding(
                    int.Parse(margins[0]),
                    int.Parse(margins[1]),
                    int.Parse(margins[2]),
                    int.Parse(margins[3]));

                // The wave picture panel gets the same viewer path, title and parsed margins as
                // the trend picture panel.
                picWavePanel.AppDataExeFile = (string)appSettings["DataViewerPath"];
                picWavePanel.AppDataWindowTitle = (string)appSettings["DataViewerTitle"];
                picWavePanel.AppDataMargin = new System.Windows.Forms.Padding(
                    int.Parse(margins[0]),
                    int.Parse(margins[1]),
                    int.Parse(margins[2]),
                    int.Parse(margins[3]));
            }

        }
        #endregion
        #region DataProvider Events
        // 数据提供者已经完成初始化
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            // Runs once the slow data provider is ready: hides the busy indicator if the main
            // window offers one, then sets up the trend monitor and its output channels.
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.HideProgressIndicator();
            }

            DisplaySetting displaySetting = dataModel.GetDisplaySetting();
            IDataProvider dataProvider = dataModel.GetDataProvider();
            // Passes true while the test is not yet finished and false once it is, so a finished
            // test's monitor opens in the other mode.
            monitorPanel.SetMode(!TestRunnerStatusHelper.IsTestFinished(dataModel.TestStatus));
            GroupMonitorViewSetting setting = WTrendPanelEx.TrendMonitorViewSetting;
            // The shared trend view setting is forced to the trend monitor type before it is
            // handed to the monitor panel.
            setting.realtimeMonitorType = GroupMonitorType.GroupMonitorTypeTrend;

            monitorPanel.Setup(dataProvider, displaySetting, setting, 1, -10);
            DisplaySetting ctrlChannelSetting;
            // The success flag is forwarded to SetupOutput rather than ending the method, so
            // output setup still runs when the control channel display setting could not be built.
            bool isOk = dataModel.ConstructCtrlChannelDisplaySetting(out ctrlChannelSetting);
            List<string> ctrlPanelChannelTitles;
            List<string> dataTransTitles;
            List<MelviRix.Test.Base.NameValueTable> fileDataDescriptions;
            // The three title and description tables come from the configuration file and are
            // passed unchanged to the output setup.
            TestConfigFile.GetDataTransTables(out ctrlPanelChannelTitles, out dataTransTitles, out fileDataDescriptions);
            monitorPanel.SetupOutput(dataProvider, ctrlChannelSetting, dataModel.VirtualDev,
                ctrlPanelChannelTitles, dataTransTitles, fileDataDescriptions, isOk);
        }

        // 数据更新
        private void OnDataUpdated(object sender, EventArgs e)
        {
            // The monitor panel reads new samples from the provider it was given in
            // OnDataProviderReady.
            monitorPanel.UpdateData();
        }

        // 设备状态改变
        void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            // Each communication status is converted one to one, in the same order, into the
            // monitor's DeviceStatus by explicit cast, and the whole list is passed in a single
            // call.
            List<DeviceCommStatus> statusList = dataModel.GetDeviceStatus();
            List<DeviceStatus> listToPanel = new List<DeviceStatus>();
            foreach (DeviceCommStatus devStatus in statusList)
            {
                listToPanel.Add((DeviceStatus)devStatus);
            }
            monitorPanel.UpdateDeviceStatus(listToPanel);
        }

        // 快速数据提供者已经完成初始化
        private void OnFastDataProviderReady(object sender, EventArgs e)
        {
            // The fast provider feeds the waveform panel only; it is set up without a view setting
            // and then switched with SetMode(false).
            DisplaySetting displaySetting = dataModel.GetFastDisplaySetting();
            IDataProvider dataProvider = dataModel.GetFastDataProvider();
            wavePanel.Setup(dataProvider, displaySetting, null, 100, 1);
            wavePanel.SetMode(false);
            
        }

        // 快速数据更新
        private void OnFastDataUpdated(object sender, EventArgs e)
        {
            wavePanel.UpdateData();
        }

        // 报警状态改变
        void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // Enables alarm acknowledgement exactly when the data model reports an alarm being
            // held.
            monitorPanel.SetAlarmAckEnable(dataModel.AlarmShowHold);
        }
        #endregion
        //保存数据
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Stores the setting in memory and writes it through the test service without
            // prompting; on failure the error is shown with this control's name, and on success
            // nothing is shown.
            ErrorCode error = TryUpdateSetting();
            if (error != ErrorCode.OK)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, error, this.Name);
            }
            return;

        }
        private void msgPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click with both the left Ctrl and left Shift keys held opens the test
            // script in the code editor shipped beside the executable; the right-hand keys do not
            // count.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                // The setting's inner name is split, and its first two parts form the key used to
                // look up this test in the configuration file.
                string[] all = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
                JToken jtoken = TestConfigFile.GetTest(all[0], all[1]);
                if (jtoken != null)
                {
                    // All three paths are resolved against the running executable's folder, not
                    // the current directory.
                    string exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    string scriptPath = jtoken["初始数据"]["脚本路径"].Value<string>();
                    string SDPath = "SharpDevelop\\bin\\SharpDevelop.exe";
                    string ScriptPath = "Script\\ScriptDebug\\ScriptDebug.sln";
                    string scriptFilePath = Path.Combine(exePath, scriptPath);
                    string SDExePath = Path.Combine(exePath, SDPath);
                    string SDScriptFile = Path.Combine(exePath, ScriptPath);

                    try
                    {
                        // The editor starts only when the editor, the script and the debug
                        // solution all exist; otherwise the click does nothing and shows no
                        // message.
                        if (File.Exists(SDExePath)
                            && File.Exists(scriptFilePath)
                            && File.Exists(SDScriptFile))
                        {
                            // The solution and the script are each passed in quotes, so paths
                            // containing spaces reach the editor as single arguments.
                            Process.Start(SDExePath, string.Format("/nologo \"{0}\" \"{1}\"", SDScriptFile, scriptFilePath));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only failures from the existence checks and the process start land here;
                        // the configuration lookup above runs outside the try block.
                        MessageDialog.ShowError(Application.Current.MainWindow, string.Format("启动代码编辑器失败，错误：{0}", ex.Message));
                    }
                }
            }
        }
        #region Utilities
        #region Update Panel Status
        // 显示测试状态
        private void UpdateTestStatus(TestRunStatus status)
        {
            // Three layouts: a created test shows only the start panel, a finished test shows the
            // result pictures and a read-only grid, and any other state shows the run panel with
            // an editable grid. Hidden keeps an element's layout space, while Collapsed removes
            // it.
            if (TestRunnerStatusHelper.IsTestCreated(status)) // 创建完成态
            {
                startPanel.Visibility = Visibility.Visible; // 测试开始panel
                workPanel.Visibility = Visibility.Collapsed; // 工作panel
                runPanel.Visibility = Visibility.Hidden; // 运行panel
                resultPanel.Visibility = System.Windows.Visibility.Hidden; // 结果panel(图片)
                dataGrid.Visibility = System.Windows.Visibility.Hidden;//结果panel（数据）
                btnSave.Visibility = Visibility.Collapsed; // 保存设定按钮
                btnGetValue.Visibility = Visibility.Collapsed; // 获取结果按钮
                btnTriggerDevice.Visibility = System.Windows.Visibility.Collapsed; //触发设备
                tbWarning.Visibility = Visibility.Collapsed;
                dataGrid.IsReadOnly = false;
            }
            else if (TestRunnerStatusHelper.IsTestFinished(status)) // 完成态
            {
                // The result pictures are loaded before the result panel is made visible.
                UpdateResultPictures(); // 更新图片

                startPanel.Visibility = Visibility.Hidden; // 测试开始panel
                workPanel.Visibility = Visibility.Visible; // 工作panel
                runPanel.Visibility = Visibility.Hidden; // 运行panel
                resultPanel.Visibility = Visibility.Visible; // 结果panel(图片)
                dataGrid.Visibility = Visibility.Visible; // 结果panel(数据)
                btnSave.Visibility = Visibility.Visible; // 保存设定按钮
                btnGetValue.Visibility = Visibility.Collapsed; // 获取结果按钮
                btnTriggerDevice.Visibility = System.Windows.Visibility.Collapsed; //触发设备
                tbWarning.Visibility = Visibility.Collapsed;
                // Column indexes depend on the column order in the XAML; reordering the grid's
                // columns changes which column each of these lines hides or shows.
                dataGrid.Columns[2].Visibility = Visibility.Collapsed;//获取到的值
                // In the finished state the result column is shown only when the test setting has
                // a formula.
                dataGrid.Columns[5].Visibility = ((TrendStatisticTestSetting)dataModel.TWSetting).HasFormula ? Visibility.Visible : Visibility.Collapsed;//结果
                dataGrid.Columns[6].Visibility = Visibility.Visible;
                dataGrid.IsReadOnly = true;
            }
            else // 创建中间态及测试中间态
            {
                startPanel.Visibility = Visibility.Hidden; // 测试开始panel
                workPanel.Visibility = Visibility.Visible; // 工作panel
                runPanel.Visibility = Visibility.Visible; // 运行panel
                resultPanel.Visibility = Visibility.Hidden; // 结果panel(图片)
                dataGrid.Visibility = Visibility.Visible; // 结果panel(数据)
                btnSave.Visibility = Visibility.Collapsed; // 保存设定按钮
                btnGetValue.Visibility = Visibility.Visible; // 获取结果按钮
                // When the host has set AutoStartNext, the manual device trigger button is not
                // offered.
                btnTriggerDevice.Visibility = AutoStartNext != null ? Visibility.Collapsed : Visibility.Visible; //触发设备
                tbWarning.Visibility = Visibility.Collapsed;
                dataGrid.Columns[2].Visibility = Visibility.Collapsed;//获取到的值
                dataGrid.Columns[5].Visibility = Visibility.Collapsed;//结果
                // While running, column 6 is shown only when there is no formula; in the finished
                // state it is always shown.
                dataGrid.Columns[6].Visibility = ((TrendStatisticTestSetting)dataModel.TWSetting).HasFormula ? Visibility.Collapsed : Visibility.Visible;
                dataGrid.IsReadOnly = false;
            }

            // The grid is enabled in every state; editing is controlled through IsReadOnly
            // instead.
            dataGrid.IsEnabled = true;
        }

        // 设置设备状态消息队列
        private void SetupDeviceStatusList()
        {
            // Builds the monitor's device list from the configured devices, with every status
            // Unknown until the first OnDeviceStatusChanged.
            List<DeviceSetting> deviceSettings = dataModel.GetDeviceInfo();
            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> deviceInfoListUI = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (DeviceSetting devSetting in deviceSettings)
            {
                int devType = 0;
                // TryParse leaves devType at 0 when parsing fails, so "3" gives type 3 and
                // non-numeric text gives type 0.
                int.TryParse(devSetting.DeviceType, out devType);
                string devTypeName = DeviceHelper.GetDeviceTypeName(devType, devSetting.Address);
                deviceInfoListUI.Add(
                    new MelviRix.WPF.Controls.Monitor.DeviceInfo
                    {
                        Name = devSetting.Name,
                        DevType = devTypeName,
                        Address = devSetting.Address,
                        Status = DeviceStatus.kUnknown
                    });
            }
            monitorPanel.SetupDeviceStatus(deviceInfoListUI);
        }

        // 空的通道列表
        private bool IsEmptyGroupChannel()
        {
            // Returns true unless some group has at least one channel, so a null model or setting
            // and a setting with no groups all count as empty; Start relies on this to return
            // EmptyChannel.
            bool ret = true;
            if (dataModel != null && dataModel.Setting != null)
            {
                foreach (TestGroupSetting groupSetting in dataModel.Setting.Groups)
                {
                    if (groupSetting.Channels.Count != 0)
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }
        #endregion
        #region Update Setting
        /// <summary>
        /// When StoreTestSetting fails, no remote call is made and OK is still returned; otherwise
        /// the result is the error code from the silent update through the test service.
        /// </summary>
        private ErrorCode TryUpdateSetting()
        {
            ErrorCode error = ErrorCode.OK;
            // 存储内存中的Setting
            if (dataModel.StoreTestSetting())
            {
                #region Remote WCF Call
                error = TestServiceExecutor.Execute((TestServiceClient client) =>
                {
                    // 写入到文件
                    client.UpdateTestSilently(((TrendStatisticTestSetting)dataModel.TWSetting).GetCompleteSetting());
                });
                #endregion
            }
            return error;
        }
        #endregion

        #region Update Result

        // 将结果加载到图片中
        private void UpdateResultPictures()
        {
            // Builds the trend data and picture paths from the setting and opens them in the trend
            // picture panel; the last argument is true when the server is remote, which is when
            // Setup has given the panel its download and upload handlers.
            string trendData = dataModel.Setting.MakeTrendDataFilePath();
            string trendPic = dataModel.Setting.MakeTrendPicFilePath();
            List<PictureInfo> picInfoList = new List<PictureInfo>();
            picInfoList.Add(new PictureInfo
            {
                dataPath = trendData,
                picPath = trendPic
            });

            picPanel.Open(picInfoList, dataModel.ServerDataModel.SystemSetting.DataFolder, !dataModel.ServerDataModel.IsLocalAccess);

            List<PictureInfo> picInfoListOfWave = new List<PictureInfo>();

            // The index is fixed at 0, so only the first wave data and picture pair is shown;
            // AcquireResultPictures exports the same index.
            int index=0;
                        
            trendData = dataModel.Setting.MakeWaveDataFilePath(index);
            trendPic = dataModel.Setting.MakeWavePicFilePath(index);
            picInfoListOfWave.Add(new PictureInfo
            {
                dataPath = trendData,
                picPath = trendPic
            });

            picWavePanel.Open(picInfoListOfWave, dataModel.ServerDataModel.SystemSetting.DataFolder, !dataModel.ServerDataModel.IsLocalAccess);


        }



        // 将当前结果导出到文件中
        private bool AcquireResultPictures()
        {
            // Exports the trend monitor and waveform as bitmaps and returns whether the steps it
            // tracks succeeded.
            bool ret = false;
            if (dataModel.ServerDataModel.IsLocalAccess)
            {
                // The data folder and relative path are joined by plain string concatenation, so
                // one of them has to supply the path separator.
                string picPath = dataModel.ServerDataModel.SystemSetting.DataFolder
                    + dataModel.Setting.MakeTrendPicFilePath();
                ret = monitorPanel.ExportBmp(picPath);

                // The wave picture is written only after the trend picture succeeds, and its own
                // result is not stored, so in the local case the return value reflects the trend
                // export alone.
                if (ret)
                {
                    picPath = dataModel.ServerDataModel.SystemSetting.DataFolder
                    + dataModel.Setting.MakeWavePicFilePath(0);
                    wavePanel.ExportBmp(picPath);
                }

            }
            else
            {
                // For a remote server each picture is written under the same file name into the
                // local work folder and then uploaded to its server path; every step runs only if
                // the previous one succeeded, so the first failure skips the rest and returns
                // false.
                string absolutePath = dataModel.Setting.MakeTrendPicFilePath();
                string tempLocalPath = dataModel.ServerDataModel.GetWorkDataFolder()
                    + Path.GetFileName(absolutePath);
                ret = monitorPanel.ExportBmp(tempLocalPath);
                if (ret)
                {
                    ret = dataModel.UploadFileHandler(this, absolutePath, tempLocalPath);
                }


                if (ret)
                {
                        absolutePath = dataModel.Setting.MakeWavePicFilePath(0);
                        tempLocalPath = dataModel.ServerDataModel.GetWorkDataFolder()
                            + Path.GetFileName(absolutePath);



                    ret = wavePanel.ExportBmp(tempLocalPath);
                }
                if (ret)
                {
                    ret = dataModel.UploadFileHandler(this, absolutePath, tempLocalPath);
                }

            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Sends the complete setting to the test service, through the silent update when silient
        /// is true and the normal update otherwise; Start uses the silent form and Stop the normal
        /// one.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            // 远程调用
            return TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                if (!silient)
                {
                    client.UpdateTest(((TrendStatisticTestSetting)dataModel.TWSetting).GetCompleteSetting());
                }
                else
                {
                    client.UpdateTestSilently(((TrendStatisticTestSetting)dataModel.TWSetting).GetCompleteSetting());
                }
            });
        }


        /// <summary>
        /// Walks up the visual tree from obj's parent, returning the first ancestor of type T or
        /// null at the root; obj itself is never tested. The grid's button and text box handlers
        /// use it to find their DataGridRow.
        /// </summary>
        public T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            while (parent != null)
            {
                if (parent is T)
                    return (T)parent;

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        #region Script

        /// <summary>
        /// If the configuration has an entry for this test, sets the description text, compiles the
        /// script and reads the trigger wait and auto-continue flags; without an entry, those
        /// fields keep their previous values. Inside a found entry, every key read here must exist.
        /// </summary>
        private void SetupScript()
        {
            string[] all = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
            JToken jtoken = TestConfigFile.GetTest(all[0], all[1]);
            if (jtoken != null)
            {
                string msg = jtoken["初始数据"]["提示信息"].Value<string>();
                msgPanel.TestDescription = msg;
                string scriptPath = jtoken["初始数据"]["脚本路径"].Value<string>();
                dataModel.TestScript = LoadTestScript(scriptPath);
                triggerWaitTime = jtoken["初始数据"]["触发等待时间"].Value<int>();
                autoStartNextTest = jtoken["初始数据"]["继续下个试验"].Value<bool>();
            }
        }

        /// <summary>
        /// Compiles the script file together with TestSystem.cs from the same folder. A missing
        /// script file leaves the text empty and returns null without compiling, and a missing
        /// TestSystem.cs is compiled as an empty second source.
        /// </summary>
        private ITestScript LoadTestScript(string relativePath)
        {
            ITestScript testScript = null;
            string testScriptText = "";
            string testInterfaceText = "";
            string codePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), relativePath);
            string commonInterfacePath = Path.Combine(Path.GetDirectoryName(codePath), "TestSystem.cs");
            try
            {
                if (File.Exists(codePath))
                {
                    testScriptText = File.ReadAllText(codePath);
                }
                if (File.Exists(commonInterfacePath))
                {
                    testInterfaceText = File.ReadAllText(commonInterfacePath);
                }

                if (testScriptText.Length > 0)
                {
                    // A null assembly from CompileCode also yields a null script; any exception is
                    // logged and null is returned.
                    Assembly script = RunScriptTool.CompileCode(new string[] { testScriptText, testInterfaceText });
                    if (script != null)
                    {
                        testScript = RunScriptTool.MakeTestScriptInterface(script);
                    }
                }
            }
            catch (Exception e)
            {
                testScript = null;
                LogWriter.Instance.WriteToLog(e);
            }

            return testScript;
        }
        #endregion



        #endregion
        /// <summary>
        /// Locks the grid, hides the get-value button so it cannot be clicked again, and starts the
        /// timer; the metrics are calculated in the tick after triggerWaitTime milliseconds, e.g.
        /// about two seconds for 2000.
        /// </summary>
        private void btnMeasure_Click(object sender, RoutedEventArgs e)
        {
            tbWarning.Text = Resource.IDS_DownloadDataBlock;
            tbWarning.Visibility = Visibility.Visible;
            btnGetValue.Visibility = Visibility.Hidden;
            dataGrid.IsReadOnly = true;

            triggerWaitTimer.Interval = triggerWaitTime;
            triggerWaitTimer.Start();
        }

        private void btnTriggerDevice_Click(object sender, RoutedEventArgs e)
        {
            // Asks the data model to start the acquisition that fills the waveform.
            dataModel.StartOsciAcq();
        }

        void triggerWaitTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so it fires only once per click.
            triggerWaitTimer.Stop();

            List<int> calcIndexes = new List<int>();
            // Collects the display indexes of the selected rows, e.g. five rows with the second
            // and fourth selected give [1, 3]; with no selection an empty list is passed.
            for (int i = 0; i < dataGrid.Items.Count; i++)
            {
                if (dataGrid.SelectedItems.Contains(dataGrid.Items[i]))
                {
                    calcIndexes.Add(i);                    
                }
            }
            dataModel.CalcMetrics(calcIndexes);

            // Restores the UI that btnMeasure_Click locked once the calculation has been
            // requested.
            dataGrid.IsReadOnly = false;

            tbWarning.Visibility = Visibility.Collapsed;
            tbWarning.Text = "";
            btnGetValue.Visibility = Visibility.Visible;
        }

        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            // Finds the row that holds the clicked button, then edits that row's condition in a
            // modal formula dialog.
            DataGridRow currentRow = this.GetParentObject<DataGridRow>((Button)sender);
            TestMetricItem currentTestMetricItem = (TestMetricItem)currentRow.Item;
            WFormulaPanel panelContent = new WFormulaPanel();
            panelContent.SetupFormulaPanel(currentTestMetricItem.TestCheckCondition);
            string title = Resource.IDS_EditFormula;
            CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, title, true, panelContent)
            {
                Width = 670,
                Height = 380
            };
            if (dialog.ShowDialog() == true)
            {
                // On OK, both the condition and its expression text are replaced, and the text
                // becomes empty when no formula is returned; on cancel they stay as they were.
                currentTestMetricItem.TestCheckCondition = panelContent.GetCurrentFormula();
                currentTestMetricItem.TestFormula = currentTestMetricItem.TestCheckCondition != null
                    ? currentTestMetricItem.TestCheckCondition.FormulaExpression : string.Empty;
            }


            // Whatever the dialog result, the row's pass/fail text is recomputed and the row is
            // selected again.
            TestMetricItem ActiveItem = (TestMetricItem)currentRow.Item;
            UpdateResult(ActiveItem);
            dataGrid.SelectedItem = ActiveItem;
        }

        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, the first data row's condition is copied to every other row; with
            // a selection, the first entry in SelectedItems is copied to the other selected rows.
            // Each target gets the result of Copy() rather than the shared instance, and a null
            // source clears the targets.
            IFormula currentFormula = null;
            if (dataGrid.SelectedItem == null)
            {

                // An empty data source does nothing, and a single row or single selection leaves
                // the loop with nothing to do.
                if (((TrendStatisticTestSetting)dataModel.TWSetting).dataSource.Count > 0)
                {
                    currentFormula = ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource[0].TestCheckCondition;
                    for (int i = 1; i < ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource.Count; i++)
                    {
                        ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource[i].TestFormula = currentFormula != null ? currentFormula.FormulaExpression : string.Empty;
                        ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource[i].TestCheckCondition = currentFormula != null ? currentFormula.Copy() : null;
                        UpdateResult(((TrendStatisticTestSetting)dataModel.TWSetting).dataSource[i]);
                    }
                }
            }
            else
            {
                TestMetricItem[] items = new TestMetricItem[dataGrid.SelectedItems.Count];
                dataGrid.SelectedItems.CopyTo(items, 0);
                currentFormula = items[0].TestCheckCondition;
                // E.g. rows A, B and C selected with A first: B and C each receive a copy of A's
                // condition and A's expression text, and their results are recomputed.
                for (int i = 1; i < items.Count(); i++)
                {
                    items[i].TestCheckCondition = currentFormula != null ? currentFormula.Copy() : null;
                    items[i].TestFormula = currentFormula != null ? currentFormula.FormulaExpression : string.Empty;
                    UpdateResult(items[i]);
                }
            }
        }

        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // After the formula text box loses focus, the result of the row that contains it is
            // recomputed.
            DataGridRow currentRow = this.GetParentObject<DataGridRow>((TextBox)sender);
            TestMetricItem currentTestMetricItem = (TestMetricItem)currentRow.Item;

            UpdateResult(currentTestMetricItem);

        }

        /// <summary>
        /// The result stays null when the measured value is blank, there is no condition, the value
        /// does not parse, the condition's parameters are invalid, or the value parses as NaN;
        /// otherwise the condition decides it, e.g. "12.5" with valid parameters gives
        /// CheckResult(12.5).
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
                double dt;
                if (double.TryParse(item.MeasureValue, out dt) && item.TestCheckCondition.CheckParamValid())
                {
                    if (double.IsNaN(dt))
                    {
                        result = null;
                    }
                    else
                    {
                        result = item.TestCheckCondition.CheckResult(dt);
                    }
                }

            }

            // TestResult is written only when the setting has a formula: empty for no result, and
            // the match or no-match resource text otherwise.
            if (((TrendStatisticTestSetting)dataModel.TWSetting).HasFormula)
            {
                string strBla = Resource.IDS_MatchStandard;
                string strBlb = Resource.IDS_NoMatchStandard;
                if (!result.HasValue)
                {
                    item.TestResult = string.Empty;
                }
                else
                {
                    if (result == true)
                    {
                        item.TestResult = strBla;
                    }
                    else
                    {
                        item.TestResult = strBlb;
                    }
                }
            }

            item.TestCheckCondition = item.TestCheckCondition;
            // The expression text is refreshed from the current condition, so it always follows
            // the condition object.
            item.TestFormula = item.TestCheckCondition != null
                    ? item.TestCheckCondition.FormulaExpression : string.Empty;
        }

        /// <summary>
        /// Recomputes every row currently shown in the grid; Stop calls this before saving.
        /// </summary>
        private void UpdateResult()
        {
            foreach (TestMetricItem item in dataGrid.Items)
            {
                UpdateResult(item);
            }

        }

        /// <summary>
        /// The three predicates match this panel to test nodes, to work mode and to the exact,
        /// case-sensitive subtype string.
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
            return subType == "TrendWaveStatisticTestSetting";
        }
        /// <summary>
        /// The panel cannot close while the data model reports a running test.
        /// </summary>
        public bool CanClose()
        {
            return !dataModel.IsTestRunning();
        }

        #region IWorkPanel
        /// <summary>
        /// Raised with null arguments after each status change, once the panel layout has been
        /// updated.
        /// </summary>
        public EventHandler StatusChanged
        {
            get;
            set;
        }

        /// <summary>
        /// The host sets this to enable chaining; when it is non-null, the trigger button is hidden
        /// and Start installs an auto-stop callback.
        /// </summary>
        public EventHandler AutoStartNext
        {
            get;
            set;
        }

        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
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

        public void Open()
        {
            // The test is opened before Setup is given its setting and device, and the script is
            // loaded before the grids are bound, so triggerWaitTime is ready before any
            // measurement.
            dataModel.OpenTest();
            dataModel.Setup(dataModel.Setting, dataModel.TWSetting.Device);

            // 设置设备状态消息队列
            SetupDeviceStatusList();
            // 设置脚本
            SetupScript();

            // The grids are bound directly to the setting's collections, so row edits change the
            // setting's own items.
            this.paramGrid.ItemsSource = ((TrendStatisticTestSetting)dataModel.TWSetting).paramSource;
            this.dataGrid.ItemsSource = ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource;

            this.DataContext = dataModel;

        }

        public void Close()
        {
            // The picture panels are closed before the data model closes the test.
            picPanel.Close();
            picWavePanel.Close();
            dataModel.CloseTest();
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // A new data model is created on each call, and the handlers below are subscribed to
            // it.
            dataModel = new WorkPanelTrendWaveStatisticTestRunnerDataModel(serverDataModel, node, mode);

            dataModel.OnDataProviderReady += new EventHandler(OnDataProviderReady);
            dataModel.OnDataUpdated += new EventHandler(OnDataUpdated);

            dataModel.OnFastDataProviderReadyEvent += new EventHandler(OnFastDataProviderReady);
            dataModel.OnFastDataUpdatedEvent += new EventHandler(OnFastDataUpdated);

            dataModel.OnDeviceStatusChanged += new EventHandler(OnDeviceStatusChanged);
            dataModel.OnAlarmStatusChanged += new EventHandler(OnAlarmStatusChanged);

            // The old and new status arguments are ignored; the layout is taken from the model's
            // current status.
            dataModel.OnStatusChanged += (object a, TestRunStatus b, TestRunStatus c) =>
                {
                    UpdateTestStatus(dataModel.TestStatus);
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                };

            // This is an assignment, not a subscription, so it replaces any earlier handler; it
            // rebinds both grids when the setting's collections are replaced.
            dataModel.SettingChangeEvent = (object sender, EventArgs e) =>
            {
                dataGrid.ItemsSource = ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource;
                this.paramGrid.ItemsSource = ((TrendStatisticTestSetting)dataModel.TWSetting).paramSource;                
            };

            dataModel.RunScriptErrorEvent += (object sender, string msg) =>
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, msg);
                };

            // A dialog opens only when the message asks to be shown; each one gets a new instance,
            // stored so Stop and Cancel can hide it.
            dataModel.OnScriptMessagEvent += (object sender, EventArgs e) =>
                {
                    MelviRix.Test.Script.Message message = dataModel.ScriptMessage;
                    if (message.showMessage)
                    {
                        messageDialog = new ScriptMessageDialog();
                        messageDialog.ShowDialog(Application.Current.MainWindow, message);
                    }
                };

            // 根据服务器的位置选择不同的
            if (!dataModel.ServerDataModel.IsLocalAccess)
            {
                picPanel.DownloadAsyncFileEvent = dataModel.DownloadAsyncFileHandler;
                picPanel.DownloadFileEvent = dataModel.DownloadFileHandler;
                picPanel.UploadFileEvent = dataModel.UploadFileHandler;

                picWavePanel.DownloadAsyncFileEvent = dataModel.DownloadAsyncFileHandler;
                picWavePanel.DownloadFileEvent = dataModel.DownloadFileHandler;
                picWavePanel.UploadFileEvent = dataModel.UploadFileHandler;
            }

            this.panelEvent = panelEvent;

            // The grid stays unbound until Open sets its source.
            this.dataGrid.ItemsSource = null;
        }


        public bool CanMakeStatistic()
        {
            return false;
        }

        public bool CanExportCSV()
        {
            return false;
        }

        /// <summary>
        /// Binary export is the only export this panel reports as available, and it is done by
        /// ExportBinary below.
        /// </summary>
        public bool CanExportBinary()
        {
            return true;
        }
        #endregion
        #region ITestRunner

        public MelviRix.Message.ErrorCode Start()
        {
            ErrorCode error = ErrorCode.OK;
            // Moving keyboard focus to the dummy element takes it off any grid text box, so
            // bindings that update on lost focus and tbFormula_LostKeyboardFocus run before the
            // values are read.
            this.tbDummy.Focus();

            // Resets the waveform panel before the new run.
            wavePanel.Initialize();

            ((TrendStatisticTestSetting)dataModel.TWSetting).paramSource = this.paramGrid.ItemsSource as ObservableCollection<TestParamItem>;
            // The parameter list has just been replaced by the param grid's source. Each row's
            // formula parameters are filled by position from the parameter rows with matching
            // names, with 0 for a missing name or non-numeric value; e.g. names ["k","b"] with k =
            // "2.5" and no b give [2.5, 0].
            foreach (TestMetricItem item in ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource)
            {
                for (int i = 0; i < item.FormulaParamNames.Count; i++)
                {
                    string pn = item.FormulaParamNames[i];
                    TestParamItem paramItem = ((TrendStatisticTestSetting)dataModel.TWSetting).paramSource.Where(p => p.ParamName == pn).FirstOrDefault();
                    double d = 0;
                    item.TestCheckCondition.paramList[i] = (paramItem != null && double.TryParse(paramItem.ParamValue, out d)) ? d : 0;
                }
            }

            // The setting is saved silently only when there are parameters; otherwise the error
            // stays OK.
            if (((TrendStatisticTestSetting)dataModel.TWSetting).paramSource.Count > 0)
            {
                error = SaveContent(true);
            }

            if (error == ErrorCode.OK)
            {
                // With chaining enabled, an automatic stop runs Stop and then, if configured, asks
                // the host to start the next test; otherwise the callback is cleared.
                if (AutoStartNext != null)
                {
                    dataModel.OnTestAutoStopEvent = (object a, EventArgs b) =>
                    {
                        Stop();
                        if (autoStartNextTest)
                        {
                            AutoStartNext(this, null);
                        }
                    };
                }
                else
                {
                    dataModel.OnTestAutoStopEvent = null;
                }

                // A test with no channels in any group is refused with EmptyChannel and never
                // started.
                if (!IsEmptyGroupChannel()) // 非空通道列表
                {
                    error = dataModel.StartTest();
                }
                else
                {
                    error = ErrorCode.EmptyChannel;
                }
            }

            return error;
        }

        public MelviRix.Message.ErrorCode Stop()
        {
            // Focus is moved for the same reason as in Start, so pending grid edits are committed
            // before the data source is read back.
            this.tbDummy.Focus();

            ((TrendStatisticTestSetting)dataModel.TWSetting).dataSource = this.dataGrid.ItemsSource as ObservableCollection<TestMetricItem>;

            // Results are recomputed before saving, so the saved setting contains the current
            // pass/fail text.
            UpdateResult();

            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }
            // 远程调用
            ErrorCode error = SaveContent();
            // If saving fails, the test is not stopped and the save error is returned. The picture
            // export result is not folded into the returned code.
            if (error == ErrorCode.OK)
            {
                error = dataModel.StopTest();
                AcquireResultPictures();
            }

            return error;
        }

        public MelviRix.Message.ErrorCode Cancel()
        {
            // Any open script message dialog is hidden first; a running test is then cancelled,
            // and a test that is not running is reset.
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }

            ErrorCode error = ErrorCode.OK;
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
        #endregion

        #region ITestReportor
        public void ExportBinary(string path)
        {
            // 导出本地数据文件
            if (!dataModel.ExportBinaryFiles(path))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ExportFileError);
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
            // The global data folder and the test's relative path are joined by plain
            // concatenation.
            return SystemSetting.Setting.DataFolder + dataModel.Setting.MakeRelativeFilePath();
        }

        public bool CanMakeRangeMath()
        {
            return false;
        }

        #endregion


        public void MakeRangeMath()
        {
          
        }

        /// <summary>
        /// Reports are offered for this panel, while statistics, CSV export and range math are
        /// reported as unavailable.
        /// </summary>
        public bool CanMakeReport()
        {
            return true;
        }
    }
}
