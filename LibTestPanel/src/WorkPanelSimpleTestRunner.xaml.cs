/*
 * WPF control that runs and shows one simple test. Setup builds a
 * WorkPanelSimpleTestRunnerDataModel and wires its events to handlers that refresh the monitor
 * graph, device rows, alarm acknowledge and panel visibility. Open, Start, Stop, Cancel and the
 * getters all go through that model, so Setup must run first. Stop also exports the trend graph as
 * an image, and on remote access it uploads that image. Several runner members are empty or return
 * fixed capability flags.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MelviRix.Data.Core;
using MelviRix.Test.Logic;
using MelviRix.Monitor;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;

using WinForm = System.Windows.Forms;

namespace MelviRix.Test.Panel {
	/// <summary>
	/// WorkPanelSimpleTestRunner.xaml の相互作用ロジック
	/// </summary>
	public partial class WorkPanelSimpleTestRunner : UserControl, IWorkPanel, ITestRunner {
		/// <summary>
		/// Null until Setup runs; every member below that reads it needs Setup first.
		/// </summary>
		WorkPanelSimpleTestRunnerDataModel dataModel;

		PanelEventHandler panelEvent;
		bool autoStartNextTest = false;

		// WorkPanelInterface

		public EventHandler StatusChanged { get; set; }
		public EventHandler AutoStartNext { get; set; }

		public WorkPanelSimpleTestRunner() {
			InitializeComponent();
            panelEvent = null;

            this.StatusChanged = null;
            this.AutoStartNext = null;

			// Picture-panel errors are turned into a message and shown as an error dialog over the
			// main window.
			picPanel.PanelErrorEvent += (s, error) => {
				var msg = ErrorCodeConvertor.Convert(error);
				MelviRix.Message.MessageDialog.ShowError(Application.Current.MainWindow, msg, new object[0]);

				return;
			};
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			var appSetting = TestConfigFile.GetAppSetting();

			if (appSetting != null) {
				picPanel.AppDataExeFile = (string)appSetting["DataViewerPath"];
				picPanel.AppDataWindowTitle = (string)appSetting["DataViewerTitle"];

				// Expects four comma-separated integers for left, top, right and bottom, e.g.
				// "5,10,5,10". Fewer parts throw IndexOutOfRangeException, and a non-numeric part
				// throws FormatException from int.Parse.
				var margin = ((string)appSetting["DataViewerMargin"]).Split( new char[]{','} );

				picPanel.AppDataMargin = new WinForm.Padding(int.Parse(margin[0]), int.Parse(margin[1]), int.Parse(margin[2]), int.Parse(margin[3]));
			}
		}

		/// <summary>
		/// Runs once the model's data provider exists. It hides the main window's busy indicator if
		/// that window implements IBusyIndicator, chooses the graph mode, then hands the provider
		/// and display settings to the monitor.
		/// </summary>
		private void OnDataProviderReady(object sender, EventArgs e) {
			// ローダー停止
			var busyProvider = Application.Current.MainWindow as IBusyIndicator;
			if (busyProvider != null) {
				busyProvider.HideBusyIndicator();
			}

			var displaySetting = dataModel.GetDisplaySetting();
			var dataProvider = dataModel.GetDataProvider();

			// グラフモード
			bool isLive = !TestRunnerStatusHelper.IsTestFinished(dataModel.TestStatus);
			// Live (updating) mode unless the test has already finished, in which case the stored
			// data is shown statically.
			monitorPanel.SetMode(isLive);

			// 初期化
			monitorPanel.Setup(dataProvider, displaySetting, null, 1, -10);
		}

		private void OnDataUpdated(object sender, EventArgs e) {
			monitorPanel.UpdateData();
		}

		/// <summary>
		/// Each model status is cast to the monitor's DeviceStatus type, so the two must be
		/// convertible item by item.
		/// </summary>
		private void OnDeviceStatusChanged(object sender, EventArgs e) {
			var deviceStatusList = dataModel.GetDeviceStatus();
			var statusList = new List<DeviceStatus>();

			foreach (var item in deviceStatusList) {
				statusList.Add((DeviceStatus)item);
			}

			monitorPanel.UpdateDeviceStatus(statusList);
		}

		private void OnAlarmStatusChanged(object sender, EventArgs e)
		{
			monitorPanel.SetAlarmAckEnable(dataModel.AlarmShowHold);
		}

		/// <summary>
		/// Picks one of three layouts: only the start panel while created, work and result panels
		/// when finished, and work and run panels while running. Hidden keeps layout space, while
		/// Collapsed frees it.
		/// </summary>
		private void UpdateTestStatus(MelviRix.Test.Base.TestRunStatus status) {
			// テスト準備
			if (TestRunnerStatusHelper.IsTestCreated(status)) {
				startPanel.Visibility = Visibility.Visible;
				workPanel.Visibility = Visibility.Collapsed;
				runPanel.Visibility = Visibility.Hidden;
				resultPanel.Visibility = Visibility.Hidden;
			} else if (TestRunnerStatusHelper.IsTestFinished(status)) {
				// 画像保存
				UpdateResultPictures();

				// The finished branch loads the saved result pictures before showing the result
				// panel.
				startPanel.Visibility = Visibility.Hidden;
				workPanel.Visibility = Visibility.Visible;
				runPanel.Visibility = Visibility.Hidden;
				resultPanel.Visibility = Visibility.Visible;
			}
			// テスト中
			else {
				startPanel.Visibility = Visibility.Hidden;
				workPanel.Visibility = Visibility.Visible;
				runPanel.Visibility = Visibility.Visible;
				resultPanel.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Builds one monitor row per device. Every row starts as Stopped until a status-change
		/// event arrives.
		/// </summary>
		private void SetupDeviceStatusList() {
			var deviceInfoList = dataModel.GetDeviceInfo();
			var infoList = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();

			foreach (var deviceInfo in deviceInfoList) {
				int number = 0;
				// If DeviceType is not numeric, TryParse leaves number at 0 and that value is
				// passed on to GetDeviceTypeName.
				int.TryParse(deviceInfo.DeviceType, out number);

				var devType = DeviceHelper.GetDeviceTypeName(number, deviceInfo.Address);

				infoList.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo() {
					Name = deviceInfo.Name,
					DevType = devType,
					Address = deviceInfo.Address,
					Status = DeviceStatus.Stopped
				});
			}

			monitorPanel.SetupDeviceStatus(infoList);
		}

		/// <summary>
		/// Returns true when no group has any channel, and also when the model, its Setting or its
		/// group list is empty. For example, groups with 0 and 2 channels give false.
		/// </summary>
		private bool IsEmptyGroupChannel() {
			bool result = true;
			// チャンネルが１つも入ってないかチェック
			if ((dataModel != null) && (dataModel.Setting != null)){
				foreach (TestGroupSetting gpSetting in dataModel.Setting.Groups){
					// １チャンネルでも入ってたらOK
					if (gpSetting.Channels.Count != 0) {
						result = false;
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Opens a single trend data/picture pair. The last argument is true for remote access, so
		/// picPanel uses the download handlers wired in Setup.
		/// </summary>
		private void UpdateResultPictures() {
			var pictures = new List<PictureInfo>();
			pictures.Add(new PictureInfo {
				dataPath = dataModel.Setting.MakeTrendDataFilePath(),
				picPath = dataModel.Setting.MakeTrendPicFilePath(),
			});

			var dataFolder = dataModel.ServerDataModel.SystemSetting.DataFolder;

			// データ読取
			picPanel.Open(pictures, dataFolder, !(dataModel.ServerDataModel.IsLocalAccess));
		}

		/// <summary>
		/// Local access writes the image straight into the data folder under the trend picture's
		/// relative path. Remote access writes only the file name into the work folder, then
		/// uploads it to that relative path. Returns false if either the export or the upload
		/// fails.
		/// </summary>
		private bool AcquireResultPictures() {
			var imagePath = "";
			if (dataModel.ServerDataModel.IsLocalAccess) {
				imagePath = dataModel.ServerDataModel.SystemSetting.DataFolder + dataModel.Setting.MakeTrendPicFilePath();
			}  else {
				imagePath = dataModel.ServerDataModel.GetWorkDataFolder() + System.IO.Path.GetFileName(dataModel.Setting.MakeTrendPicFilePath());
			}

			var result = monitorPanel.ExportBmp(imagePath);

			// 画像保存成功、リモートアクセスの場合は画像ファイルをシステムに送る
			if (result && !dataModel.ServerDataModel.IsLocalAccess) {
				var androidFileName = dataModel.Setting.MakeTrendPicFilePath();
				// ファイルアップロード
				result = dataModel.UploadFileHandler(this, androidFileName, imagePath);
			}
			
			return result;
		}

		/// <summary>
		/// Walks up the visual tree starting from obj's parent, not obj itself, and returns the
		/// nearest ancestor of type T, or null at the root.
		/// </summary>
		public T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement {
			DependencyObject parent = VisualTreeHelper.GetParent(obj);

			while (parent != null) {
				if (parent is T)
					return (T)parent;

				parent = VisualTreeHelper.GetParent(parent);
			}

			return null;
		}

		/// <summary>
		/// The test is opened before the device rows are built and before the model becomes the
		/// binding source.
		/// </summary>
		public void Open() {
			dataModel.OpenTest();

			SetupDeviceStatusList();

			DataContext = dataModel;
		}

		/// <summary>
		/// The picture panel is closed before the test it shows.
		/// </summary>
		public void Close() {
			picPanel.Close();
			dataModel.CloseTest();
		}

		/// <summary>
		/// Creates a new model for the given node and subscribes this control's handlers to it;
		/// call before Open or Start.
		/// </summary>
		public void Setup(
			IServerDataModel serverDataModel, 
			Node node,
			List<Node> subNodes,
			WorkPanelMode mode, 
			PanelEventHandler panelEvent = null
		) {
			// モデル構築
			this.dataModel = new WorkPanelSimpleTestRunnerDataModel(serverDataModel, node, mode);
			this.dataModel.OnDataProviderReady += OnDataProviderReady;
			this.dataModel.OnDataUpdated += OnDataUpdated;
			this.dataModel.OnDeviceStatusChanged += OnDeviceStatusChanged;
			this.dataModel.OnAlarmStatusChanged += OnAlarmStatusChanged;
			// On every status change the panel layout is refreshed first, then StatusChanged is
			// raised with null event args.
			this.dataModel.OnStatusChanged += (a, b, c) => {
				// ステータスの更新
				UpdateTestStatus(this.dataModel.TestStatus);

				if (StatusChanged != null) {
					StatusChanged(this, null);
				}

				return;
			};

			// リモートアクセスの場合
			if (!this.dataModel.ServerDataModel.IsLocalAccess) {
				picPanel.DownloadAsyncFileEvent = this.dataModel.DownloadAsyncFileHandler;

				picPanel.DownloadFileEvent = this.dataModel.DownloadFileHandler;
				picPanel.UploadFileEvent = this.dataModel.UploadFileHandler;
			}

			// パネルイベント
			this.panelEvent = panelEvent;
		}

		public bool IsSupportedNodeType(long nodeType) {
			// Only node type 17 is accepted.
			return nodeType == 17L;
		}

		public bool IsSupportedPanelMode(WorkPanelMode mode) {
			// そもそもシンプルテストには実行しかない
			return mode == WorkPanelMode.Work;
		}

		public bool IsSupportedSubType(string subType) {
			return subType == "SimpleTestSetting";
		}

		public bool CanClose() {
			return true;
		}

		public TestRunStatus GetStatus() {
			return dataModel.TestStatus;
		}

		// TestRunnerInterface

		public TestSetting GetTestSetting() {
			return dataModel.Setting;
		}

		public DisplaySetting GetDispSetting() {
			return dataModel.GetDisplaySetting();
		}

		public IDataProvider GetDataProvider() {
			return dataModel.GetDataProvider();
		}

		/// <summary>
		/// result starts as NONE, so the outer branch always runs. An auto-stop handler that calls
		/// Stop is installed only when someone subscribes to AutoStartNext. Otherwise it is cleared
		/// so a handler from a previous start cannot fire.
		/// </summary>
		public ErrorCode Start() {
			ErrorCode result = ErrorCode.NONE;

			if (result == ErrorCode.NONE) {
				if (this.AutoStartNext != null) {
					dataModel.OnTestAutoStopEvent = (a, b) => {
						Stop();

						if (autoStartNextTest) {
							this.AutoStartNext(this, null);
						}
					};
				}  else
					dataModel.OnTestAutoStopEvent = null;

				//	チャンネル未設定チェック
				if (!IsEmptyGroupChannel()) {
					// The test starts only if at least one group holds a channel; otherwise a
					// dedicated error code is returned without touching the model.
					result = dataModel.StartTest();
				}	else	{
					result = ErrorCode.ERRCODE_SIMPLETEST_CANT_START_NOCHANNEL;
				}
			}

			return result;
		}

		/// <summary>
		/// The result image is exported after stopping; its success is not part of the returned
		/// code, which is the stop result alone.
		/// </summary>
		public ErrorCode Stop() {
			ErrorCode result = dataModel.StopTest();
			AcquireResultPictures();

			return result;
		}

		/// <summary>
		/// A running test is cancelled, and any other state is reset.
		/// </summary>
		public ErrorCode Cancel() {
			ErrorCode result = ErrorCode.NONE;

			if (dataModel.IsTestRunning()) {
				// キャンセル実行
				result = dataModel.CancelTest();
			}  else  {
				// テストリセット
				result = dataModel.ResetTest();
			}

			return result;
		}

		public void ExportBinary(String path) {
			// A failed binary export is reported by dialog rather than by return value.
			if (!dataModel.ExportBinaryFiles(path)) {
				MelviRix.Message.MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERRCODE_PANEL_SAVE_BINARY, new object[0]);
			};
		}

        public void ExportCSV(CSVExportSetting csvSetting) {
      }

		public void MakeStatistic() {
		}

		public void ExportImage(string path = "") {
		}

		/// <summary>
		/// レポート化
		/// </summary>
		/// <param name="obj">レポート雛形化JSON</param>
		public void MakeReportData(JToken obj, SystemData sysData) {
		}

		/// <summary>
		/// ファイル出力先取得
		/// </summary>
		/// <returns>データファイル出力先パス</returns>
		public string GetDataFolder()
		{
            // SimpleTestプロジェクトのみ格納フォルダ変更
			return MelviRix.Test.Base.SystemSetting.Setting.DataFolder +
				dataModel.Setting.MakeRelativeFilePath();
		}

		/// <summary>
		/// The statistic, CSV and range-math capability flags report false, matching their empty
		/// method bodies.
		/// </summary>
		public bool CanMakeStatistic() {
			return false;
		}

		public bool CanExportCSV() {
			// SimpleTestには未対応
			return false;
		}

		public bool CanExportBinary() {
			return true;
		}

		public void MakeRangeMath() {
			// SimpleTestには未対応
		}

		public bool CanMakeRangeMath() {
			// SimpleTestには未対応
			return false;
		}

		public bool CanMakeReport() {
			return true;
		}
	}
}
