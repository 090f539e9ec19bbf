/*
 * A WPF work panel that runs one trend test against the test server through a
 * WorkPanelTrendStatisticTestRunnerDataModel. Setup creates that model and subscribes to its
 * events, and it must run before anything else, because every other member dereferences the model.
 * Open then loads the setting, the device list and a compiled test script. Start, Stop and Cancel
 * drive the test through the model, and its status events switch which sub-panels and grid columns
 * are shown. While a test runs, a timer-delayed measurement fills the metric rows, and
 * UpdateResult checks each row's formula into result text. Stop saves the grid to the server,
 * stops the test, then exports and, for remote access, uploads a picture of the visible monitor.
 */
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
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
using System.Linq;
using System.Reflection;
using System;

namespace MelviRix.Test.Panel
{
	/// <summary>
	/// Interaction logic for WorkPanelDORVOVIKTrendTestRunner.xaml
	/// </summary>
	public partial class WorkPanelDORVOVIKTrendTestRunner : UserControl, IWorkPanel, ITestRunner
	{
		/// <summary>
		/// Created only in Setup and replaced on each Setup call; every handler and interface
		/// method reads it without a null check.
		/// </summary>
		WorkPanelTrendStatisticTestRunnerDataModel dataModel;

		/// <summary>
		/// Handler passed to Setup, possibly null. OnSave and Stop invoke it without a null check
		/// whenever testForProjectParam is true, so a test configured as a parameter test needs a
		/// non-null handler.
		/// </summary>
		PanelEventHandler panelEvent;

		/// <summary>
		/// Delay in milliseconds between pressing the measure button and computing metrics, read
		/// from the test config in SetupScript. It becomes the Forms timer Interval, whose setter
		/// rejects values below 1.
		/// </summary>
		int triggerWaitTime;
		/// <summary>
		/// A one-shot Windows Forms timer created once in the constructor. Its Tick handler stops
		/// it before doing any work, so each measure click yields exactly one metric calculation.
		/// </summary>
		System.Windows.Forms.Timer triggerWaitTimer;

		/// <summary>
		/// Read from the test config; when the model auto-stops the test, AutoStartNext is raised
		/// only if this is true.
		/// </summary>
		bool autoStartNextTest;

		//如果为true，结果中每个试验项的结果是当前测试工程内的一个参数
		//需要通知外面的测试工程

		bool testForProjectParam;

		/// <summary>
		/// Holds only the most recent script message dialog so that Stop and Cancel can hide it;
		/// earlier dialogs are not tracked.
		/// </summary>
		ScriptMessageDialog messageDialog;

		/// <summary>
		/// True only when the config names a monitor-panel file that exists on disk. While running,
		/// it picks the graph panel over the monitor panel, and AcquireResultPictures exports from
		/// whichever one is visible.
		/// </summary>
		bool graphMonitorExist;

		/// <summary>
		/// Both public events start unset, and the timer and its Tick subscription are created
		/// here, once per control.
		/// </summary>
		public WorkPanelDORVOVIKTrendTestRunner()
		{
			InitializeComponent();
			panelEvent = null;
			StatusChanged = null;
			AutoStartNext = null;
			triggerWaitTimer = new System.Windows.Forms.Timer();
			triggerWaitTimer.Tick += new EventHandler(triggerWaitTimer_Tick);

			picPanel.PanelErrorEvent += new PicturePanelErrorHappendHandler(picPanel_PanelErrorEvent);
		}

		void picPanel_PanelErrorEvent(object sender, PicturePanelError error)
		{
			// Picture-panel errors are converted to an error code and shown over the main window.
			MelviRix.Message.MessageDialog.ShowError(Application.Current.MainWindow, ErrorCodeConvertor.Convert(error));
		}

		/// <summary>
		/// Reads the data viewer path, title and margin from the app settings. The margin must be
		/// present and hold at least four comma-separated integers in left, top, right, bottom
		/// order; for example "10,5,10,5" gives Padding(10, 5, 10, 5). A missing value or one that
		/// is not an integer throws here.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			JToken appSetting = TestConfigFile.GetAppSetting();
			if (appSetting != null)
			{
                picPanel.AppDataExeFile = (string)appSetting["DataViewerPath"];
                picPanel.AppDataWindowTitle = (string)appSetting["DataViewerTitle"];
				string[] strArray = ((string)appSetting["DataViewerMargin"]).Split(',');
                picPanel.AppDataMargin = new System.Windows.Forms.Padding(int.Parse(strArray[0]), int.Parse(strArray[1]), int.Parse(strArray[2]), int.Parse(strArray[3]));
			}
		}

		//当DataProvider已经创建，准备好了
		void OnDataProviderReady(object sender, EventArgs e)
		{

			//hide progress indicator
			IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
			// The progress indicator is hidden only when the main window implements
			// IBusyIndicator.
			if (busyIndicator != null)
			{
				busyIndicator.HideProgressIndicator();
			}


			DisplaySetting dispSetting = dataModel.GetDisplaySetting();
			IDataProvider dataProvider = dataModel.GetDataProvider();


			// The monitor runs in live mode while the test is not finished and in review mode
			// otherwise.
			monitorPanel.SetMode(!TestRunnerStatusHelper.IsTestFinished(dataModel.TestStatus));
			GroupMonitorViewSetting trendMonitorViewSetting = WTrendPanelEx.TrendMonitorViewSetting;
			//只支持自动显示
			trendMonitorViewSetting.realtimeMonitorType = MelviRix.WPF.Controls.Monitor.GroupMonitorType.AutoDisplay;
			
			// The realtime monitor type is forced to AutoDisplay before Setup, so the panel is
			// always configured for automatic display whatever the stored setting says.
			monitorPanel.Setup(dataProvider, dispSetting, trendMonitorViewSetting, 1, -10);

			// The graph panel is bound to the data provider only when it is the visible one, so a
			// hidden graph panel never receives data.
			if (bdGraph.Visibility == Visibility.Visible)
			{
				graphPanel.Setup(dataProvider, dispSetting, 0);
			}

		    //设定DA Channel的显示
		    DisplaySetting ctrlDaChDispSetting;
		    // Output (control) channels are added to the monitor only when the model can build a
		    // display setting for them.
		    if (dataModel.ConstructCtrlChannelDisplaySetting(out ctrlDaChDispSetting))
		    {
                List<string> digitals, analogs;
                System.Collections.Generic.List<MelviRix.Test.Base.NameValueTable> transTable;
                TestConfigFile.GetDataTransTables(out digitals, out analogs, out transTable);
                // The data translation tables from the test config are passed along with the
                // model's virtual device, so output values can be shown under their configured
                // names.
                monitorPanel.SetupOutput(dataProvider, ctrlDaChDispSetting, 
                    dataModel.VirtualDev, digitals, analogs, 
                   transTable,true);
            }
		}

		void OnDataUpdated(object sender, EventArgs e)
		{
			// Only the visible panel is refreshed, which avoids drawing into a collapsed one.
			if (bdMonitor.Visibility == Visibility.Visible)
			{
				monitorPanel.UpdateData();
			}

			if (bdGraph.Visibility == Visibility.Visible)
			{
				graphPanel.UpdateData(true);
			}
		}

		/// <summary>
		/// 设备状态指示灯更新
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void OnDeviceStatusChanged(object sender, EventArgs e)
		{
            // Each status is converted by cast into the monitor panel's status type before the
            // whole list is pushed to the panel.
            List<DeviceCommStatus> status = dataModel.GetDeviceStatus();
            List<MelviRix.WPF.Controls.Monitor.DeviceStatus> listForPanel = new List<WPF.Controls.Monitor.DeviceStatus>();
            foreach (var item in status)
            {
                // Each DeviceCommStatus is added as a monitor DeviceStatus (the same values).
                listForPanel.Add((MelviRix.WPF.Controls.Monitor.DeviceStatus)item);
            }
            monitorPanel.UpdateDeviceStatus(listForPanel);
		}

		void OnAlarmStatusChanged(object sender, EventArgs e)
		{
			// The alarm acknowledge control is enabled according to the model's AlarmShowHold
			// flag.
			monitorPanel.SetAlarmAckEnable(dataModel.AlarmShowHold);
		}

		private void OnSave(object sender, RoutedEventArgs e)
		{
			// The update goes to the server only if the model stores the setting; any error is
			// shown under this control's name.
			ErrorCode errCode = TryUpdateSetting();
			if (errCode != ErrorCode.Success)
			{
                MessageDialog.ShowError(Application.Current.MainWindow, errCode, this.Name);
			}

			if (errCode == ErrorCode.Success && testForProjectParam)
			{
				// For a parameter test, a successful save also passes the metric rows to the outer
				// project.
				panelEvent(this, WorkPanelEventType.UpdateData, dataModel.TSSetting.dataSource);
			}
		}

		/// <summary>
		/// A Ctrl+Shift double-click on the message panel opens the test script in SharpDevelop
		/// together with the debug solution. It does nothing unless the editor, the script and the
		/// solution all exist under the executable's folder; a launch failure is shown as an error.
		/// </summary>
		private void msgPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
		    //debug script
			if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
			{
				// Only the first two parts of the split inner name are used, as the group and test
				// keys into the config.
				string[] names = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
				JToken test = TestConfigFile.GetTest(names[0], names[1]);
				if (test != null)
				{
					string startUpFolder = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
					string scriptPath = test["初始数据"]["脚本路径"].Value<string>();

					string sdPath = @"SharpDevelop\bin\SharpDevelop.exe";
					string pjPath = @"Script\ScriptDebug\ScriptDebug.sln";

					string scriptFullName = Path.Combine(startUpFolder, scriptPath);
					string sdFullName = Path.Combine(startUpFolder, sdPath);
					string pjFullName = Path.Combine(startUpFolder, pjPath);
					
					try
					{
						if (File.Exists(sdFullName) && File.Exists(scriptFullName) && File.Exists(pjFullName))
						{
                            System.Diagnostics.Process.Start(sdFullName, string.Format("/nologo \"{0}\" \"{1}\"", pjFullName, scriptFullName));
						}
					}
					catch(Exception ex)
					{
                        MessageDialog.ShowError(Application.Current.MainWindow, string.Format("启动代码编辑器失败，错误：{0}", ex.Message));
					}
				}
			}
		}

		/// <summary>
		/// Maps the test status onto three layouts: created (start panel only), finished (result
		/// pictures, read-only grid, save button) and running (monitor or graph, editable grid,
		/// measure button). Columns are addressed by index, so the XAML column order must keep 2, 5
		/// and 6 in place. Column 5 appears only after finishing and only when a formula exists;
		/// while running, column 6 is shown only when there is no formula.
		/// </summary>
		void UpdateTestStatus(TestRunStatus status)
		{
			if (TestRunnerStatusHelper.IsTestCreated(status))
			{
				startPanel.Visibility = Visibility.Visible;
				workPanel.Visibility = Visibility.Collapsed;
				runPanel.Visibility = Visibility.Hidden;
				resultPanel.Visibility = Visibility.Hidden;
				dataGrid.Visibility = Visibility.Hidden;
				btnSave.Visibility = Visibility.Collapsed;
				btnGetValue.Visibility = Visibility.Collapsed;
				
				tbWarning.Visibility = Visibility.Collapsed;

				dataGrid.IsReadOnly = false;

			}
			else if (TestRunnerStatusHelper.IsTestFinished(status))
			{
				// The result pictures are loaded before the result panel becomes visible.
				UpdateResultPictures();
				startPanel.Visibility = Visibility.Hidden;
				workPanel.Visibility = Visibility.Visible;
				runPanel.Visibility = Visibility.Hidden;
				resultPanel.Visibility = Visibility.Visible;
				dataGrid.Visibility = Visibility.Visible;
				btnSave.Visibility = Visibility.Visible;
				btnGetValue.Visibility = Visibility.Collapsed;
				
				tbWarning.Visibility = Visibility.Collapsed;

				dataGrid.Columns[2].Visibility = Visibility.Collapsed;
				dataGrid.Columns[5].Visibility = dataModel.TSSetting.HasFormula ? Visibility.Visible : Visibility.Collapsed;
				dataGrid.Columns[6].Visibility = Visibility.Visible;

				dataGrid.IsReadOnly = true;
			}
			else
			{
				// Only the running layout chooses between the graph and the monitor, based on
				// whether the config supplied a panel file.
				if (graphMonitorExist)
				{
					bdMonitor.Visibility = Visibility.Collapsed;
					bdGraph.Visibility = Visibility.Visible;
				}
				else
				{
					bdMonitor.Visibility = Visibility.Visible;
					bdGraph.Visibility = Visibility.Collapsed;
				}

				startPanel.Visibility = Visibility.Hidden;
				workPanel.Visibility = Visibility.Visible;
				runPanel.Visibility = Visibility.Visible;
				resultPanel.Visibility = Visibility.Hidden;
				dataGrid.Visibility = Visibility.Visible;
				btnSave.Visibility = Visibility.Collapsed;
				btnGetValue.Visibility = Visibility.Visible;
				
				tbWarning.Visibility = Visibility.Collapsed;

				dataGrid.Columns[2].Visibility = Visibility.Collapsed;
				dataGrid.Columns[5].Visibility = Visibility.Collapsed;
				dataGrid.Columns[6].Visibility = dataModel.TSSetting.HasFormula ? Visibility.Collapsed : Visibility.Visible;

				dataGrid.IsReadOnly = false;
			}

			// Re-enabled in every state, since the measure flow and the other layouts only change
			// IsReadOnly.
			dataGrid.IsEnabled = true;
		}

		/// <summary>
		/// 设置
		/// </summary>
		void SetupDeviceStatusList()
		{
            // Every configured device starts as NotCheck. A device type that is not numeric parses
            // to 0 before its name is looked up together with the address.
            List<DeviceSetting> devList = dataModel.GetDeviceInfo();

            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> listForPanel = new List<WPF.Controls.Monitor.DeviceInfo>();
            foreach (MelviRix.Test.Base.DeviceSetting devSetting in devList)
            {
                int devTypeId = 0;
                int.TryParse(devSetting.DeviceType, out devTypeId);
                string devTypeName = DeviceHelper.GetDeviceTypeName(devTypeId, devSetting.Address);
                listForPanel.Add(new WPF.Controls.Monitor.DeviceInfo
                {
                    Name = devSetting.Name,
                    DevType = devTypeName,
                    Address = devSetting.Address,
                    Status = WPF.Controls.Monitor.DeviceStatus.NotCheck
                });
            }
			monitorPanel.SetupDeviceStatus(listForPanel);
		}

		/// <summary>
		/// Returns true when there is no model or setting, no groups, or every group has zero
		/// channels; Start refuses to run in that case.
		/// </summary>
		private bool IsEmptyGroupChannel()
		{
			bool result = true;
			if(dataModel != null && dataModel.Setting != null)
			{
				foreach (var group in dataModel.Setting.Groups)
				{
					if(group.Channels.Count > 0)
					{
						result = false;
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// 通知Server更新
		/// </summary>
		/// <returns></returns>
		ErrorCode TryUpdateSetting()
		{
			ErrorCode errCode = ErrorCode.Success;
			if (dataModel.StoreTestSetting())
			{
				errCode = TestServiceExecutor.Execute((TestServiceClient client) =>
				{
					//系统自动保存，不弹出对话框
					client.UpdateTestSilently(dataModel.TSSetting.GetCompleteSetting());
				});
			}
			return errCode;
		}

		/// <summary>
		/// Gives the picture panel a single entry (the trend data file and its picture). The last
		/// argument is true for remote access, so the panel fetches the files through the download
		/// handlers set up in Setup.
		/// </summary>
		void UpdateResultPictures()
		{
            List<PictureInfo> picList = new List<PictureInfo>();
            picList.Add(new PictureInfo
				{ 
					dataPath=dataModel.Setting.MakeTrendDataFilePath(),
					picPath=dataModel.Setting.MakeTrendPicFilePath(),
				});
            picPanel.Open(picList, dataModel.ServerDataModel.SystemSetting.DataFolder, !dataModel.ServerDataModel.IsLocalAccess);
		}

		/// <summary>
		/// Locally, the picture is written straight into the data folder by plain string
		/// concatenation. Remotely, it goes to the work folder under its bare file name and is then
		/// uploaded to the relative path. Returns false if the export or the upload fails; Stop
		/// ignores this result.
		/// </summary>
		bool AcquireResultPictures()
		{
			string picFilePath = "";
			if (dataModel.ServerDataModel.IsLocalAccess)
			{
				picFilePath = dataModel.ServerDataModel.SystemSetting.DataFolder + dataModel.Setting.MakeTrendPicFilePath();
			}
			else
			{
				picFilePath = dataModel.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(dataModel.Setting.MakeTrendPicFilePath());
			}

			bool ret = false;
			if (bdMonitor.Visibility == Visibility.Visible)
				ret = monitorPanel.ExportBmp(picFilePath);
			else
			{
				ret = graphPanel.ExportBmp(picFilePath);
			}

			if (ret && !dataModel.ServerDataModel.IsLocalAccess)
			{
				//上传文件
				string relativePath = dataModel.Setting.MakeTrendPicFilePath();
                ret =  dataModel.UploadFileHandler(this, relativePath, picFilePath);
			}
			return ret;
		}


		#region Save

		/// <summary>
		/// The flag chooses between the server's normal update and its silent update; Start saves
		/// silently, while Stop and OnSave use the other paths.
		/// </summary>
		ErrorCode SaveContent(bool silient=false)
		{
			return TestServiceExecutor.Execute((TestServiceClient client) =>
			{
				if (!silient)
					client.UpdateTest(dataModel.TSSetting.GetCompleteSetting());
				else
					client.UpdateTestSilently(dataModel.TSSetting.GetCompleteSetting());
			});
		}
		#endregion


		/// <summary>
		/// Walks up the visual tree from the parent of the element, not the element itself. It
		/// returns the first ancestor of type T, or null when none exists.
		/// </summary>
		public T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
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

		/// <summary>
		/// 设置测试脚本（实验提示 + 操作逻辑）
		/// </summary>
		private void SetupScript()
		{
			string[] names = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
			JToken test = TestConfigFile.GetTest(names[0], names[1]);
			if (test != null)
			{
				//1. 读取测试提示信息
				string text = test["初始数据"]["提示信息"].Value<string>();
                msgPanel.TestDescription = text;
				
				//2. 读取测试脚本
				string scriptPath = test["初始数据"]["脚本路径"].Value<string>();
				dataModel.TestScript = LoadTestScript(scriptPath);

                //3. 触发等待时间
                triggerWaitTime = test["初始数据"]["触发等待时间"].Value<int>();

                //4. 继续下个试验
                autoStartNextTest = test["初始数据"]["继续下个试验"].Value<bool>();

                //5. 属于参数试验
                if (test["初始数据"]["参数试验"] != null)
                {
                    testForProjectParam = test["初始数据"]["参数试验"].Value<bool>();
                }
                else
                {
                    testForProjectParam = false;
                }

				//6. 监视面板文件名，panelSetting2.xml
				string graphFile = "";
				if (test["初始数据"]["监视面板"] != null)
				{
					// The panel file path is resolved relative to the executable's folder, like
					// the script path.
					string staticPanelParam = (string)test["初始数据"]["监视面板"];
					graphFile = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), staticPanelParam);
					graphMonitorExist = File.Exists(graphFile);
					if (graphMonitorExist)
					{
						graphPanel.SetupDefineFile(graphFile);
					}
				}
				else
					graphMonitorExist = false;
			}
		}

		/// <summary>
		/// Compiles the script together with TestSystem.cs from the same folder; a missing device
		/// file compiles as an empty source. It returns null when the script is missing or empty,
		/// when compilation yields no assembly, or when any exception occurs, which is logged.
		/// </summary>
		ITestScript LoadTestScript(string relativePath)
		{
			ITestScript iInterf = null;
			string scriptSource = "";
			string defaultDeviceCsSource = "";
			

			string scriptFile = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), relativePath);
			string defaultDeviceFile = Path.Combine(Path.GetDirectoryName(scriptFile),"TestSystem.cs");
			


			//设备文件不存在也不影响编译（只是没有设备驱动程序）
			try
			{
				if(File.Exists(scriptFile))
					scriptSource = File.ReadAllText(scriptFile);
				if (File.Exists(defaultDeviceFile))
					defaultDeviceCsSource = File.ReadAllText(defaultDeviceFile);

				if (scriptSource.Length > 0)
				{
					// 代码文本编译成DLL
					Assembly assembly = RunScriptTool.CompileCode(new string[]{scriptSource, defaultDeviceCsSource});
					if (assembly != null)
					{
						iInterf = RunScriptTool.MakeTestScriptInterface(assembly);
					}
				}
			}
			catch (Exception ex)
			{
				iInterf = null;
				LogWriter.Instance.WriteToLog(ex);
			}
			return iInterf;
		}


		#region IWorkPanel 实现
		/// <summary>
		/// 读取test.setting文件
		/// </summary>
		public void Open()
		{

			// OpenTest must come first, because the script setup and the grid bindings below read
			// the setting it loads.
			dataModel.OpenTest();

		    //设备灯板
		    SetupDeviceStatusList();

			//脚本
			SetupScript();

			paramGrid.ItemsSource = dataModel.TSSetting.paramSource;

			dataGrid.ItemsSource = dataModel.TSSetting.dataSource;
			// Bindings in the XAML resolve against the model once it becomes the DataContext.
			DataContext = dataModel;
		}

		public void Close()
		{
			// The picture panel is closed before the model closes the test.
			picPanel.Close();
			dataModel.CloseTest();
		}


		public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent=null)
		{
			// A new model is created on each call; the handlers below are attached only to this
			// instance.
			dataModel = new WorkPanelTrendStatisticTestRunnerDataModel(serverDataModel, node, mode);

			//设定Event
			dataModel.OnDataProviderReady += OnDataProviderReady;
			dataModel.OnDataUpdated += OnDataUpdated;
			dataModel.OnDeviceStatusChanged += OnDeviceStatusChanged;
			dataModel.OnAlarmStatusChanged += OnAlarmStatusChanged;

			// The old and new status arguments are ignored; the layout is rebuilt from the model's
			// current status, and then StatusChanged is raised with null arguments.
			dataModel.OnStatusChanged = (sender, oldStatus, newStatus) =>
			{
				UpdateTestStatus(dataModel.TestStatus);

				if (StatusChanged != null)
					StatusChanged(this, null);
			};

			dataModel.SettingChangeEvent = (sender, e) =>
			{
				// The model can replace its collections, so both grids are re-pointed at the
				// current ones.
				dataGrid.ItemsSource = dataModel.TSSetting.dataSource;
				paramGrid.ItemsSource = dataModel.TSSetting.paramSource;
			};

			dataModel.RunScriptErrorEvent += new RunScriptMessageEventHandler((sender, msg) =>
			{
				MessageDialog.ShowError(Application.Current.MainWindow, msg);
			});

			dataModel.OnScriptMessagEvent += (sender, e) =>
			{
				MelviRix.Test.Script.Message message = dataModel.ScriptMessage;
				// A dialog is created only when the script asks for the message to be shown; it
				// replaces any earlier reference.
				if (message.showMessage)
				{
					messageDialog = new ScriptMessageDialog();
					messageDialog.ShowDialog(Application.Current.MainWindow, message);
				}
			};
            // File transfer handlers are set only for remote access; locally, the picture panel
            // reads the data folder directly.
            if (!dataModel.ServerDataModel.IsLocalAccess)
            {
                picPanel.DownloadAsyncFileEvent = new DownloadAsyncFileHandler(dataModel.DownloadAsyncFileHandler);
                picPanel.DownloadFileEvent = new DownloadFileHandler(dataModel.DownloadFileHandler);
                picPanel.UploadFileEvent = new UploadFileHandler(dataModel.UploadFileHandler);
            }

			this.panelEvent = panelEvent;
			
			//测试初始不显示
			dataGrid.ItemsSource = null;
		}
		#endregion

		/// <summary>
		/// Shows the download warning, hides the measure button and locks the grid. The metric
		/// calculation is deferred until the trigger wait time elapses.
		/// </summary>
		private void btnMeasure_Click(object sender, RoutedEventArgs e)
		{
			tbWarning.Text = Resource.IDS_DownloadDataBlock;
			tbWarning.Visibility = Visibility.Visible;
			btnGetValue.Visibility = Visibility.Hidden;
			dataGrid.IsReadOnly = true;

			triggerWaitTimer.Interval = this.triggerWaitTime;
			triggerWaitTimer.Start();
		}

		/// <summary>
		/// Collects the display indexes of the selected rows, for example rows 1 and 3 out of five
		/// give [1, 3]. An empty selection passes an empty list. The model then computes the
		/// metrics, and the controls are restored.
		/// </summary>
		void triggerWaitTimer_Tick(object sender, EventArgs e)
		{
			triggerWaitTimer.Stop();

			List<int> selected = new List<int>();
			for (var i = 0; i < dataGrid.Items.Count; i++)
			{
				if (dataGrid.SelectedItems.Contains(dataGrid.Items[i]))
				{
					selected.Add(i);
				}
			}

			dataModel.CalcMetrics(selected);

			dataGrid.IsReadOnly = false;

			tbWarning.Visibility = Visibility.Collapsed;
			tbWarning.Text = "";
			btnGetValue.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Opens the formula editor for the clicked row. On OK, the row's condition and its formula
		/// text are replaced. The result is recomputed even after a cancel, and the row is selected
		/// again.
		/// </summary>
		private void btFormula_Click(object sender, RoutedEventArgs e)
		{
			DataGridRow dataGridRow = GetParentObject<DataGridRow>((Button)sender);
			TestMetricItem item = (TestMetricItem)dataGridRow.Item;

			WFormulaPanel panel = new WFormulaPanel();
			panel.SetupFormulaPanel(item.TestCheckCondition);

			string caption = Resource.IDS_EditFormula;
			CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, caption, true, panel) { Width = 670, Height = 380 };
			bool? ret = dialog.ShowDialog();

			if (ret == true)
			{
				item.TestCheckCondition = panel.GetCurrentFormula();
				item.TestFormula = (item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty);
			}

			TestMetricItem curItem = (TestMetricItem)dataGridRow.Item;
			UpdateResult(curItem);
			//重新选中同一行
			dataGrid.SelectedItem = curItem;
		}

		/// <summary>
		/// With nothing selected, rows 1..n-1 receive copies of row 0's condition; with three rows,
		/// rows 1 and 2 get copies of row 0's condition. With a selection, the first entry of
		/// SelectedItems is the source for the rest. Copy() gives each row its own condition
		/// object, and a null source clears the targets.
		/// </summary>
		private void btBatchCopy_Click(object sender, RoutedEventArgs e)
		{
			//拷贝
			IFormula copyFomula = null;
			if (dataGrid.SelectedItem == null)//没有选择
			{
				//对所有行进行操作
				if (dataModel.TSSetting.dataSource.Count > 0)
				{
					copyFomula = dataModel.TSSetting.dataSource[0].TestCheckCondition;
					for (int i = 1; i < dataModel.TSSetting.dataSource.Count; i++)
					{
						dataModel.TSSetting.dataSource[i].TestFormula = (copyFomula != null ? copyFomula.FormulaExpression : string.Empty);
						dataModel.TSSetting.dataSource[i].TestCheckCondition = (copyFomula != null ? copyFomula.Copy() : null);

						UpdateResult(dataModel.TSSetting.dataSource[i]);
					}
				}
			}
			else
			{
				TestMetricItem[] items = new TestMetricItem[dataGrid.SelectedItems.Count];
				dataGrid.SelectedItems.CopyTo(items,0);
				copyFomula = items[0].TestCheckCondition;//从第一个拷贝
				for (int i = 1; i < items.Count(); i++)
				{
					items[i].TestCheckCondition = (copyFomula != null ? copyFomula.Copy() : null);
					items[i].TestFormula = (copyFomula != null ? copyFomula.FormulaExpression : string.Empty);
					UpdateResult(items[i]);
				}
			}
		}

		/// <summary>
		/// Leaving a formula text box recomputes that row's result.
		/// </summary>
		private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			DataGridRow dataGridRow = GetParentObject<DataGridRow>((TextBox)sender);
			TestMetricItem item = (TestMetricItem)dataGridRow.Item;

			UpdateResult(item);
		}


		/// <summary>
		/// The result stays null unless the measured value is non-blank and parses, a condition
		/// exists, its parameters are valid and the value is not NaN. For example, "12.5" with a
		/// passing check gives true. Result text is written only when the setting has a formula,
		/// and a null result clears it.
		/// </summary>
		void UpdateResult(TestMetricItem item)
		{
			bool? result=null;
			if (!string.IsNullOrWhiteSpace(item.MeasureValue) && item.TestCheckCondition != null)
			{
				double val;
				if (double.TryParse(item.MeasureValue, out val) && item.TestCheckCondition.CheckParamValid())
				{
					if (!double.IsNaN(val))
						result = item.TestCheckCondition.CheckResult(val);
				}
			}

			if (dataModel.TSSetting.HasFormula)
			{
					//结果状态为：合格/不合格
					string success = Resource.IDS_MatchStandard; //符合标准
					string fail = Resource.IDS_NoMatchStandard; //不符合标准
					
					if (!result.HasValue)
						item.TestResult = string.Empty;
					else
						item.TestResult = result.Value ? success : fail;
			}

			//结束前刷新各个属性
			item.TestCheckCondition = item.TestCheckCondition;
			item.TestFormula = (item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty);
		}

		void UpdateResult()
		{
			// Every grid item must be a TestMetricItem, or the cast throws.
			foreach (object item in dataGrid.Items)
			{
				UpdateResult((TestMetricItem)item);
			}
		}


		#region IWorkPanel 实现

		/// <summary>
		/// The panel accepts only test nodes in Work mode with the DORVOVIKTrendTestSetting
		/// sub-type.
		/// </summary>
		public bool IsSupportedNodeType(long nodeType)
		{
			return (nodeType == (long)NodeType.Test);
		}

		public bool IsSupportedPanelMode(WorkPanelMode mode)
		{
			return mode == WorkPanelMode.Work;
		}

		public bool IsSupportedSubType(string subType)
		{
			return subType == "DORVOVIKTrendTestSetting";
		}

		public bool CanClose()
		{
			// Closing is refused while the model reports a running test.
			return !dataModel.IsTestRunning();
		}

		public TestRunStatus GetStatus()
		{
			return dataModel.TestStatus;
		}
		public EventHandler StatusChanged
		{
			get;
			set;
		}

		/// <summary>
		/// When this is set before Start, an auto-stop hook is installed; otherwise the model's
		/// hook is cleared.
		/// </summary>
		public EventHandler AutoStartNext
		{
			get;
			set;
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

		/// <summary>
		/// Each metric's condition parameters are filled by matching names in the parameter grid; a
		/// missing or non-numeric value becomes 0. For example, names ["Min","Max"] with Min="5"
		/// and Max="x" give [5, 0]. Each condition with parameter names must be non-null and have
		/// at least as many slots as names. The test starts only after a successful save and only
		/// when some group has a channel.
		/// </summary>
		public ErrorCode Start()
		{
			//避免因为DataGrid没有焦点而引起的（TextBox数据改变后没有更新Metric)
			//利用键盘焦点转移,调用 TextBox_LostKeyboardFocus，然后更新DataGrid
			tbDummy.Focus();

			ErrorCode errCode = ErrorCode.Success;
			
			//param的values已经从dataGrid更新，这里要把它拷贝到TestSetting.Formula中
			dataModel.TSSetting.paramSource = paramGrid.ItemsSource as ObservableCollection<TestParamItem>;

			//更新metric的公式
			foreach (TestMetricItem item in dataModel.TSSetting.dataSource)
			{
				for (var i = 0; i < item.FormulaParamNames.Count; i++)
				{
					string formulaParamName = item.FormulaParamNames[i];
					TestParamItem param = dataModel.TSSetting.paramSource.Where(p => p.ParamName == formulaParamName).FirstOrDefault();
					double val = 0;
					item.TestCheckCondition.paramList[i] = (param != null && double.TryParse(param.ParamValue, out val)) ? val : 0.0;
				}
			}

			//试验中的参数，都需要保存
			if (dataModel.TSSetting.paramSource.Count > 0)
			{
				errCode = SaveContent(true);
			}

			if(errCode == ErrorCode.Success)
			{
				if (AutoStartNext != null)
				{
					// On auto-stop, the test is stopped through the full Stop path first, and the
					// next test is started only if the config allows it.
					dataModel.OnTestAutoStopEvent = (sender, e) =>
					{
						//先停止当前测试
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

				if (!IsEmptyGroupChannel())
				{
					errCode = dataModel.StartTest();
				}
				else
				{
					errCode = ErrorCode.TestNoChannelForDataGather;
				}
			}

			return errCode;
		}

		/// <summary>
		/// Commits pending edits, takes the grid's rows as the metric source and recomputes
		/// results. It then hides any script dialog and saves. Only a successful save leads to
		/// StopTest and the picture export, and the export runs even when StopTest fails.
		/// </summary>
		public ErrorCode Stop()
		{
            //避免因为DataGrid没有焦点而引起的（TextBox数据改变后没有更新Metric)
            //利用键盘焦点转移,调用 TextBox_LostKeyboardFocus，然后更新DataGrid
            tbDummy.Focus();
            // The grid's source is written back into the setting, so the save below sends what the
            // user sees.
            dataModel.TSSetting.dataSource = dataGrid.ItemsSource as ObservableCollection<TestMetricItem>;
            //更新结果
            UpdateResult();
            
			//自动停止，先隐藏对话框
			if (messageDialog != null)
				messageDialog.HideDialog();

			//先保存最新数据，保证save panel操作的是最新数据，但是不显示警告信息
			ErrorCode errCode = SaveContent(false);

			if (errCode == ErrorCode.Success)
			{
				//保存测试记录和统计数据，但是不关闭测试
				errCode = dataModel.StopTest();
				AcquireResultPictures();

				if (errCode == ErrorCode.Success && testForProjectParam)
				{
					panelEvent(this, WorkPanelEventType.UpdateData, dataModel.TSSetting.dataSource);
				}

			}
			return errCode;
		}

		/// <summary>
		/// A running test is cancelled; otherwise the model resets the test.
		/// </summary>
		public ErrorCode Cancel()
		{
			//自动停止，先隐藏对话框
			if (messageDialog != null)
				messageDialog.HideDialog();

			ErrorCode errCode =  ErrorCode.Success;
			if (dataModel.IsTestRunning())
			{
				errCode = dataModel.CancelTest();
			}
			else
			{
				errCode = dataModel.ResetTest();
			}
			return errCode;
		}


		
		public void ExportBinary(string path)
		{
            if (!dataModel.ExportBinaryFiles(path))
            {
                // A failed binary export is reported to the user as an error.
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.TestExportBinaryFailed);
            }
		}

		public void ExportCSV(CSVExportSetting csvSetting)
		{
		}

		public void MakeStatistic()
		{
		}

		public void ExportImage(string path="")
		{
		}


		public void MakeReportData(JToken obj, SystemData sysData)
		{
		}
		public string GetDataFolder()
		{
			// Uses the global system setting's data folder, not the server model's, joined to the
			// test's relative path by plain concatenation.
			return SystemSetting.Setting.DataFolder + dataModel.Setting.MakeRelativeFilePath();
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
		/// Binary export and report making are reported as available; statistics, CSV export and
		/// range math are not.
		/// </summary>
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
