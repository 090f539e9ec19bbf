/*
 * Drives a drift-analysis test panel by pairing the trend data stream, which the base runner model
 * owns through provider and displaySetting, with a separate wave data stream held in
 * waveDataProvider and waveDispSetting. OpenTest chooses TestMode, and that mode decides which of
 * the two streams statistics, exports, the timer tick and CloseTest touch. Each trend update
 * re-runs the test script through scriptRunner, which can request metric recalculation and raise
 * an auto-stop. Statistics and exports first make sure the requested range is loaded through a
 * VirtualDataProvider, then run on a BackgroundWorker that reports progress to the main window's
 * busy indicator. Loads for both streams share one progress-bar counter and one error-dialog
 * check.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.DAQEngine;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace MelviRix.Test.Panel
{
	/// <summary>
	/// Adds a second, wave-rate stream, script execution and export helpers to the generic test
	/// runner; provider, displaySetting and timerCount used unqualified below come from the base
	/// class.
	/// </summary>
	class WorkPanelDriftAnalysisTestRunnerDataModel : WorkPanelTestRunnerDataModel
	{
		/// <summary>
		/// Stays null until Setting is assigned a non-null value, so Setting, MISetting and
		/// everything reading setting.paramSource or dataSource depend on that assignment happening
		/// first.
		/// </summary>
		private DriftAnalysisTestSetting setting = null;

		private int activeGroupNo = 1;

		/// <summary>
		/// Created once in the constructor; its error event is relayed outward, and its
		/// SubVirtualDev is replaced each time a wave file is loaded.
		/// </summary>
		protected TestScriptRunner scriptRunner;

		/// <summary>
		/// Raised after every script run in OnDataUpdatedEvent, so listeners can read the updated
		/// ScriptMessage.
		/// </summary>
		public EventHandler OnScriptMessagEvent;

		/// <summary>
		/// Its subscription controls more than notification: without a subscriber the script is
		/// never started, stopped or executed.
		/// </summary>
		public EventHandler OnTestAutoStopEvent;

		/// <summary>
		/// Raised only from the Setting setter, after TestInfo already holds the new setting.
		/// </summary>
		public EventHandler SettingChangeEvent;

		public RunScriptMessageEventHandler RunScriptErrorEvent;

		/// <summary>
		/// Raised at the end of a successful LoadWaveDataFileInfo, after SubVirtualDev is bound to
		/// the new provider.
		/// </summary>
		public EventHandler WaveDataProviderReady;

		public EventHandler WaveDataUpdated;

		/// <summary>
		/// Raised by OnFastDataSplit with the split flag boxed as the sender.
		/// </summary>
		public EventHandler WaveDataFileSplitted;

		/// <summary>
		/// When null, StartTest calls the base start directly and StopTest leaves the wave side
		/// alone.
		/// </summary>
		private FastMonitorDataModel waveDataModel;

		/// <summary>
		/// Replaced by LoadWaveDataFileInfo and cleared by StartTest; marks, wave statistics, wave
		/// exports and SubVirtualDev cursors all read it, and most paths act only when it is a
		/// VirtualDataProvider.
		/// </summary>
		private IDataProvider waveDataProvider;

		/// <summary>
		/// Live buffer that OnWaveDataProviderReady replaces and OnFastDataUpdated appends to; both
		/// touch it only under waveDataLock.
		/// </summary>
		private IDataProvider waveDataTempProvider;

		private OsciDevice waveDevice;

		/// <summary>
		/// Cleared by StartTest and set at the top of StopTest, before the base stop runs.
		/// </summary>
		private bool readyToStop;

		/// <summary>
		/// Shared by ExecAllDataAction and ExecWaveDataAction, so trend and wave loads running
		/// together count against the same indicator.
		/// </summary>
		protected int progressBarShowNum;

		/// <summary>
		/// The getter unwraps the DriftAnalysisTestSetting; assigning null is ignored and keeps the
		/// previous setting, while any other value builds a new wrapper, pushes it into TestInfo
		/// and then raises both notifications.
		/// </summary>
		public override TestSetting Setting
		{
			get
			{
				if (setting != null)
				{
					return setting.Setting;
				}
				return null;
			}
			protected set
			{
				if (value != null)
				{
					setting = new DriftAnalysisTestSetting(value);
					base.TestInfo.SetSetting(setting.Setting);
					OnPropertyChanged("TestInfo");
					SettingChangeEvent?.Invoke(this, null);
				}
			}
		}

		/// <summary>
		/// Exposes the wrapper itself, which carries the parameter and metric lists that
		/// SetupScript, MakeMetrics and StoreTestSetting use.
		/// </summary>
		public DriftAnalysisTestSetting MISetting => setting;

		public int ActiveGroupNo
		{
			get
			{
				return activeGroupNo;
			}
			set
			{
				activeGroupNo = value;
				OnPropertyChanged("ActiveGroupNo");
			}
		}

		public ITestScript TestScript
		{
			get;
			set;
		}

		public TestVirtualDevice VirtualDev
		{
			get;
			private set;
		}

		public TestVirtualDevice SubVirtualDev
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the current scriptMessage field, which ExecuteScript receives by ref and may
		/// replace.
		/// </summary>
		public MelviRix.Test.Script.Message ScriptMessage => scriptMessage;

		/// <summary>
		/// Assigned only in OpenTest; until then it holds the enum's default value.
		/// </summary>
		public MultiIntervalTestMode TestMode
		{
			get;
			private set;
		}

		/// <summary>
		/// Starts as an empty NORMAL message; OnDataUpdatedEvent resets its visibility and button
		/// flags around every script run.
		/// </summary>
		protected MelviRix.Test.Script.Message scriptMessage = new MelviRix.Test.Script.Message("", false, MessageType.NORMAL);

		/// <summary>
		/// Display layout for the wave stream, kept apart from the base trend displaySetting;
		/// LoadDisplaySetting or LoadWaveDataFileInfo replace its contents from file or rebuild it.
		/// </summary>
		private DisplaySetting waveDispSetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

		/// <summary>
		/// Source that OnReqBlockWaveDataFromFileImpl reads scan blocks from.
		/// </summary>
		private WaveDataFile waveFile = new WaveDataFile();

		/// <summary>
		/// Guards waveDevice and waveDataTempProvider between the provider-ready and data-update
		/// callbacks.
		/// </summary>
		private object waveDataLock = new object();

		/// <summary>
		/// Hooks the base provider-ready and data-updated events to this class's handlers. The
		/// relay lambda reads RunScriptErrorEvent each time the runner raises an error, so
		/// subscribers added after construction still receive errors.
		/// </summary>
		public WorkPanelDriftAnalysisTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
			: base(serverDataModel, node, mode)
		{
			setting = null;
			activeGroupNo = 1;
			TestScript = null;
			VirtualDev = new TestVirtualDevice(node.ID);
			scriptRunner = new TestScriptRunner();
			OnDataProviderReady += OnDataProviderReadyEvent;
			OnDataUpdated += OnDataUpdatedEvent;
			scriptRunner.RunScriptErrorEvent += delegate(object sender, string args)
			{
				if (RunScriptErrorEvent != null)
				{
					RunScriptErrorEvent(sender, args);
				}
			};
		}

		public bool IsWaveDeviceValid()
		{
			return false;
		}

		/// <summary>
		/// Returns true when there is no setting, no groups, or every group has zero channels, and
		/// stops scanning at the first group that has a channel.
		/// </summary>
		public bool IsEmptyGroupChannel()
		{
			bool result = true;
			if (Setting != null)
			{
				foreach (TestGroupSetting group in Setting.Groups)
				{
					if (group.Channels.Count != 0)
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
			return waveDataProvider;
		}

		public DisplaySetting GetWaveDisplaySetting()
		{
			return waveDispSetting;
		}

		public void SetWaveDisplaySetting(DisplaySetting setting)
		{
			waveDispSetting = setting;
		}

		/// <summary>
		/// Keeps the folder and swaps the extension for a "-wave.wvf" suffix, for example
		/// C:\tests\run1.ptf becomes C:\tests\run1-wave.wvf.
		/// </summary>
		public string MakeOfflineWaveDataFileName(string fullPath)
		{
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
			return Path.Combine(Path.GetDirectoryName(fullPath), fileNameWithoutExtension + "-wave.wvf");
		}

		/// <summary>
		/// Cancels and waits out pending wave loads before anything else, so a load started against
		/// the old provider cannot finish after it is replaced. State changes only when
		/// construction returns NO_ERROR with a non-null provider; the error code from construction
		/// is returned either way.
		/// </summary>
		public ErrorCode LoadWaveDataFileInfo(bool loadDispSetting = true, string filePath = "")
		{
			FinializeVirtualProvider();
			IDataProvider provider = null;
			DisplaySetting setting = null;
			if (string.IsNullOrEmpty(filePath))
			{
				// An empty path falls back to the test's default wave file, wave file 0.
				filePath = MakeWaveDataFilePath();
			}
			ErrorCode errorCode = ConstructWaveHistoryDataProvider(filePath, out provider);
			if (errorCode == ErrorCode.NO_ERROR && provider != null)
			{
				waveDataProvider = provider;
				if (loadDispSetting)
				{
					// A display setting stored with the file wins; when it is missing or
					// unreadable the layout is rebuilt from the new provider's tags, which is why
					// waveDataProvider is assigned first.
					if (WaveDataFile.LoadWaveDisplaySetting(filePath, out setting) && setting != null)
					{
						waveDispSetting = setting;
					}
					else
					{
						ConstructWaveDisplaySetting();
					}
				}
				// Reads Setting.ID, so a setting must be assigned by this point.
				SubVirtualDev = new TestVirtualDevice(Setting.ID);
				SubVirtualDev.Setup(waveDataProvider);
				scriptRunner.SubVirtualDev = SubVirtualDev;
				EventHandler waveDataProviderReady = WaveDataProviderReady;
				if (waveDataProviderReady == null)
				{
					return errorCode;
				}
				waveDataProviderReady(this, null);
			}
			return errorCode;
		}

		/// <summary>
		/// Runs only when the wave provider is virtual and part of the range is still unloaded;
		/// otherwise postAction is not called, unlike ExecWaveDataAction, which would run it at
		/// once.
		/// </summary>
		public void LoadWaveDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0)
		{
			if (waveDataProvider is VirtualDataProvider virtualDataProvider && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
			{
				ExecWaveDataAction(rangeA, rangeB, postAction, requestSourceId);
			}
		}

		/// <summary>
		/// Pauses live updates while the needed ranges load and the statistics run, and resumes
		/// them only in the completion callback. If a load fails or is cancelled the callback never
		/// runs and updates stay paused.
		/// </summary>
		public void GenerateStatistic(int groupNo, long cursorA, long cursorB, long wCursorA, long wCursorB, Action<List<StatisticResult>> postAction)
		{
			PauseUpdateData(true);
			// HighSpeed needs only the wave range and LowSpeed only the trend range.
			if (TestMode == MultiIntervalTestMode.HighSpeed)
			{
				ExecWaveDataAction(wCursorA, wCursorB, delegate
				{
					GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB, delegate(List<StatisticResult> results)
					{
						postAction(results);
						PauseUpdateData(false);
					});
				});
			}
			else if (TestMode == MultiIntervalTestMode.LowSpeed)
			{
				ExecAllDataAction(cursorA, cursorB, delegate
				{
					GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB, delegate(List<StatisticResult> results)
					{
						postAction(results);
						PauseUpdateData(false);
					});
				});
			}
			else
			{
				// In the mixed mode the trend load finishes first and then starts the wave load,
				// so both ranges are in memory before the statistics run.
				ExecAllDataAction(cursorA, cursorB, delegate
				{
					ExecWaveDataAction(wCursorA, wCursorB, delegate
					{
						GenerateStatisticAysnc2(groupNo, cursorA, cursorB, wCursorA, wCursorB, delegate(List<StatisticResult> results)
						{
							postAction(results);
							PauseUpdateData(false);
						});
					});
				});
			}
		}

		/// <summary>
		/// Computes the statistics on a BackgroundWorker and forwards worker progress to the busy
		/// indicator. RunWorkerCompleted hands the result list to postAction, and the indicator is
		/// hidden only when a postAction was given.
		/// </summary>
		public void GenerateStatisticAysnc2(int groupNo, long cursorA, long cursorB, long wCursorA, long wCursorB, Action<List<StatisticResult>> postAction)
		{
			string resource = Resource.IDS_GeneratingStatistics;
			IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;
			worker.DoWork += delegate(object s, DoWorkEventArgs args)
			{
				List<StatisticResult> list = new List<StatisticResult>();
				if (TestMode == MultiIntervalTestMode.HighSpeed)
				{
					// Total work is sample count times the number of used waves, so the progress
					// percentage covers all channels.
					long num2 = (wCursorB - wCursorA + 1) * waveDispSetting.groups[0].GetValidUsedWaveNum();
					// Wave statistics always use wave display group 0 and report as pass 1,
					// starting at progress 0.
					GenerateWaveStatisticSync(1, 0, wCursorA, wCursorB, 0L, num2, list, worker.ReportProgress);
				}
				else if (TestMode == MultiIntervalTestMode.LowSpeed)
				{
					// Example: trend cursors 100..199 with 4 used waves give a total of 100 * 4 =
					// 400 work units.
					long num4 = (cursorB - cursorA + 1) * displaySetting.groups[groupNo].GetValidUsedWaveNum();
					GenerateTrendStatisticSync(1, groupNo, cursorA, cursorB, 0L, num4, list, worker.ReportProgress);
				}
				else
				{
					long num6 = (cursorB - cursorA + 1) * displaySetting.groups[groupNo].GetValidUsedWaveNum();
					long num8 = (wCursorB - wCursorA + 1) * waveDispSetting.groups[0].GetValidUsedWaveNum();
					// In LowHighSpeed mode one shared total spans both passes; the wave pass starts at
					// num6 so the progress bar runs on from where the trend pass ended.
					GenerateTrendStatisticSync(1, groupNo, cursorA, cursorB, 0L, num6 + num8, list, worker.ReportProgress);
					GenerateWaveStatisticSync(2, 0, wCursorA, wCursorB, num6, num6 + num8, list, worker.ReportProgress);
				}
				// In the mixed mode the list holds the trend result first and the wave result
				// second.
				args.Result = list;
			};
			worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args)
			{
				busyIndicator?.UpdateProgressIndicator(args.ProgressPercentage);
			};
			worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
			{
				if (postAction != null)
				{
					busyIndicator?.HideProgressIndicator();
					// The as-cast yields null when the worker produced no list.
					List<StatisticResult> obj = args.Result as List<StatisticResult>;
					postAction(obj);
				}
			};
			busyIndicator?.ShowProgressIndicator(resource);
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Exports trend samples through the base provider and displaySetting once the range is
		/// loaded.
		/// </summary>
		public void ExportTrendCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, Action postAction = null)
		{
			ExecAllDataAction(cursorA, cursorB, delegate
			{
				SaveCSVDataFileAsync(csvSetting, provider, displaySetting, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
			});
		}

		/// <summary>
		/// Wave counterpart of ExportTrendCSV, using waveDataProvider and waveDispSetting.
		/// </summary>
		public void ExportWaveCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, Action postAction = null)
		{
			ExecWaveDataAction(cursorA, cursorB, delegate
			{
				SaveCSVDataFileAsync(csvSetting, waveDataProvider, waveDispSetting, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
			});
		}

		public void ExportSettingBinary(string path)
		{
			Setting.SaveToBinaryFile(path);
		}

		/// <summary>
		/// Writes the display setting (.pts) with marks rebased to cursorA and cursors cleared to
		/// -1, then the data (.ptf) once the range is loaded.
		/// </summary>
		public void ExportTrendBinary(string path, long cursorA, long cursorB, Action postAction = null)
		{
			// The .pts layout is written synchronously before any data load, so it exists even if
			// the later load fails or is cancelled.
			string path2 = Path.ChangeExtension(path, "pts");
			DisplaySetting displaySetting = DisplaySetting.Clone(base.displaySetting, isClearMark: false);
			foreach (KeyValuePair<int, DataMark> dataMark in base.displaySetting.dataMarks)
			{
				displaySetting.AddMark(base.ConvertDataMark(dataMark.Value, cursorA, dataMark.Value.groupMask));
			}
			for (int i = 0; i < displaySetting.groups.Length; i++)
			{
				displaySetting.groups[i].cursorA = -1L;
				displaySetting.groups[i].cursorB = -1L;
			}
			displaySetting.Save(path2);
			// The data file shares the base name and takes the .ptf extension.
			string binaryFilePath = Path.ChangeExtension(path, "ptf");
			ExecAllDataAction(cursorA, cursorB, delegate
			{
				SaveTrendBinaryDataFileAsync(binaryFilePath, cursorA, cursorB, postAction);
			});
		}

		/// <summary>
		/// Mirrors ExportTrendBinary with the wave layout, but writes the data to path itself with
		/// no extension change.
		/// </summary>
		public void ExportWaveBinary(string path, long cursorA, long cursorB, Action postAction = null)
		{
			string path2 = Path.ChangeExtension(path, "pts");
			DisplaySetting displaySetting = DisplaySetting.Clone(waveDispSetting, isClearMark: false);
			foreach (KeyValuePair<int, DataMark> dataMark in waveDispSetting.dataMarks)
			{
				displaySetting.AddMark(base.ConvertDataMark(dataMark.Value, cursorA, dataMark.Value.groupMask));
			}
			for (int i = 0; i < displaySetting.groups.Length; i++)
			{
				displaySetting.groups[i].cursorA = -1L;
				displaySetting.groups[i].cursorB = -1L;
			}
			displaySetting.Save(path2);
			ExecWaveDataAction(cursorA, cursorB, delegate
			{
				SaveWaveBinaryDataFileAsync(path, cursorA, cursorB, postAction);
			});
		}

		/// <summary>
		/// Points every used wave of each non-empty group at one Y axis: the first temperature
		/// channel, otherwise the first other channel, with scale 0..40. The result is pushed to
		/// the test server.
		/// </summary>
		public void ResetDisplayMinMax()
		{
			int num = 0;
			for (int i = 0; i < Setting.Groups.Count; i++)
			{
				if (Setting.Groups[i] == null || Setting.Groups[i].Channels == null || Setting.Groups[i].Channels.Count <= 0)
				{
					continue;
				}
				int num2 = -1;
				int num3 = -1;
				for (int j = 0; j < Setting.Groups[i].Channels.Count; j++)
				{
					DeviceChannelSetting deviceChannelSetting = null;
					// Uses the entry's own channel setting when present and otherwise the channel
					// of its terminal.
					deviceChannelSetting = ((Setting.Groups[i].Channels[j].Channel == null) ? Setting.Groups[i].Channels[j].Terminal.Channel : Setting.Groups[i].Channels[j].Channel);
					if (ChannelHelper.IsTemperatureChannel(deviceChannelSetting.Channel.unit))
					{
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
				// num counts only non-empty groups, so display groups are assumed to line up with
				// the non-empty setting groups in order.
				GroupSetting groupSetting = displaySetting.groups[num++];
				// Every group reaching this point has at least one channel, and each channel lands
				// in one of the two branches, so after this fallback num2 is never negative.
				// Example: channels [voltage, temp, temp] give num2 = 1 and num3 = 0, so every
				// used wave gets Y axis 1.
				if (num2 < 0)
				{
					num2 = num3;
				}
				for (int k = 0; k < groupSetting.waves.Length; k++)
				{
					if (groupSetting.waves[k].use)
					{
						groupSetting.waves[k].yAxis.no = (short)num2;
						groupSetting.waves[k].scaleMin = 0.0;
						groupSetting.waves[k].scaleMax = 40.0;
					}
				}
				// autoY is a flag on the whole display, so it is set again on each group pass.
				displaySetting.autoY = true;
				// The channel index found above doubles as the wave index whose axis title is
				// blanked.
				groupSetting.waves[num2].yAxis.title = " ";
			}
			// The layout is pushed to the server even when no group was changed.
			byte[] data = displaySetting.GetBytes();
			if (data != null)
			{
				TestServiceExecutor.Execute(delegate(TestServiceClient client)
				{
					client.UpdateTestDisplaySetting(Setting.ID, data);
				});
			}
		}

		/// <summary>
		/// A dataNo outside 0..NextNo-1 (including negative values) places the mark on the latest
		/// sample; its time is the origin plus dataNo * Interval.
		/// </summary>
		public ErrorCode AddWaveLocalMark(long dataNo, string mark, out DataMark dataMark, int groupMask = -1)
		{
			long num = waveDataProvider.NextNo - 1;
			if (dataNo >= 0 && dataNo <= num)
			{
				num = dataNo;
			}
			DateTime originTime = waveDataProvider.OriginTime;
			DateTime time = originTime.AddSeconds(waveDataProvider.Interval * (double)num);
			// dataTime records when the mark was created, while time is the sample time; MarkNo
			// starts at -1 and is then replaced by the number AddMark returns.
			dataMark = new DataMark
			{
				MarkNo = -1,
				dataNo = num,
				dataTime = DateTime.Now,
				groupMask = groupMask,
				time = time,
				label = mark
			};
			dataMark.MarkNo = waveDispSetting.AddMark(dataMark);
			return ErrorCode.NO_ERROR;
		}

		public void RemoveWaveLocalMark(long groupMask, long startDataNo, long endDataNo)
		{
			waveDispSetting.DeleteMark(groupMask, startDataNo, endDataNo);
		}

		/// <summary>
		/// Hands the mark to AddMark, ignores the returned number and always reports NO_ERROR.
		/// </summary>
		public ErrorCode UpdateWaveLocalMark(DataMark mark)
		{
			waveDispSetting.AddMark(mark);
			return ErrorCode.NO_ERROR;
		}

		/// <summary>
		/// Deletes only files directly in the test folder and leaves subfolders and the folder
		/// itself; the first failure stops the remaining deletes and is logged.
		/// </summary>
		public void ClearTestFolder()
		{
			string path = base.ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
			try
			{
				if (Directory.Exists(path))
				{
					string[] files = Directory.GetFiles(path);
					foreach (string path2 in files)
					{
						File.Delete(path2);
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.Instance.WriteToLog(ex);
			}
		}

		public override void Initialize()
		{
			base.Initialize();
			// After the base reset, wave cursors are set to -1 and the wave marks are reset so no
			// earlier range or mark carries over.
			if (waveDispSetting != null)
			{
				for (int i = 0; i < waveDispSetting.groups.Length; i++)
				{
					waveDispSetting.groups[i].cursorA = -1L;
					waveDispSetting.groups[i].cursorB = -1L;
				}
				waveDispSetting.ResetMarks();
			}
		}

		/// <summary>
		/// Online it returns the trend file path from the setting, or an empty string when there is
		/// no setting; offline it returns only the file name of the offline path with a .ptf
		/// extension, for example run1.dat becomes run1.ptf.
		/// </summary>
		public override string MakeDataFileRelativePath()
		{
			string result = "";
			if (!IsOfflineData())
			{
				if (setting != null)
				{
					result = setting.Setting.MakeTrendDataFilePath();
				}
			}
			else
			{
				result = Path.GetFileName(Path.ChangeExtension(base.ServerDataModel.OfflineTestDataPath, "ptf"));
			}
			return result;
		}

		public override void ExecStatistic()
		{
		}

		public override void GenerateReport(SystemData sysData, JToken obj)
		{
			long cursorA = displaySetting.groups[0].cursorA;
			long cursorB = displaySetting.groups[0].cursorB;
		}

		public override ErrorCode OpenTest()
		{
			ErrorCode errorCode = base.OpenTest();
			// Only for online data after a successful base open: the server's display setting is
			// parsed and the app settings are copied onto it. A failed fetch becomes the returned
			// code.
			if (!IsOfflineData() && errorCode == ErrorCode.NO_ERROR)
			{
				byte[] buf = null;
				errorCode = TestServiceExecutor.Execute(delegate(TestServiceClient client)
				{
					client.GetTestDisplaySetting(Node.ID, out buf);
				});
				if (errorCode == ErrorCode.NO_ERROR && buf != null)
				{
					displaySetting.Parse(buf, isProfile: false);
					CopyAppSettingToDisplaySetting(displaySetting);
				}
			}
			// IsWaveDeviceValid always returns false, so TestMode always ends up LowSpeed (trend only).
			if (IsWaveDeviceValid() && !IsEmptyGroupChannel())
			{
				TestMode = MultiIntervalTestMode.LowHighSpeed;
			}
			else if (IsWaveDeviceValid())
			{
				TestMode = MultiIntervalTestMode.HighSpeed;
			}
			else
			{
				TestMode = MultiIntervalTestMode.LowSpeed;
			}
			return errorCode;
		}

		/// <summary>
		/// Requires a setting. Status info is reset and extension data stored, trend rows go back
		/// to one sample per line, then the base reset runs; status is refreshed only when that
		/// reset succeeds.
		/// </summary>
		public override ErrorCode ResetTest()
		{
			setting.ResetStatusInfo();
			setting.StoreExtData();
			ResetDisplaySetting();
			ErrorCode errorCode = base.ResetTest();
			if (errorCode == ErrorCode.NO_ERROR)
			{
				UpdateTestStatus();
			}
			return errorCode;
		}

		public override ErrorCode CloseTest()
		{
			// Online tests push the trend layout to the server before the base close; the result
			// of that push is not part of the returned code.
			if (!IsOfflineData())
			{
				byte[] data = displaySetting.GetBytes();
				if (data != null)
				{
					TestServiceExecutor.Execute(delegate(TestServiceClient client)
					{
						client.UpdateTestDisplaySetting(Setting.ID, data);
					});
				}
			}
			ErrorCode result = base.CloseTest();
			// Pending wave loads are cancelled after the base close; the trend layout is saved
			// unless the mode is HighSpeed, and the wave layout unless it is LowSpeed.
			FinializeVirtualProvider();
			if (TestMode != MultiIntervalTestMode.HighSpeed)
			{
				SaveDisplaySetting();
			}
			if (TestMode != MultiIntervalTestMode.LowSpeed)
			{
				SaveWaveDisplaySetting(realtime: false);
			}
			return result;
		}

		/// <summary>
		/// The wave providers are cleared before the test starts so a previous run's data is never
		/// mixed into the new one.
		/// </summary>
		public override ErrorCode StartTest()
		{
			waveDataProvider = null;
			waveDataTempProvider = null;
			readyToStop = false;
			ErrorCode errorCode = ErrorCode.NO_ERROR;
			// errorCode is captured by the callback, and the value returned is whatever it holds
			// when this method returns.
			if (waveDataModel != null)
			{
				StartWaveDeviceMonitorAsync(delegate
				{
					errorCode = base.StartTest();
					if (TestMode == MultiIntervalTestMode.HighSpeed)
					{
						IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
						busyIndicator?.HideProgressIndicator();
					}
				});
			}
			else
			{
				errorCode = base.StartTest();
			}
			return errorCode;
		}

		public override ErrorCode StopTest()
		{
			// Set before the base stop runs, so it is already true while the base stop is in
			// progress.
			readyToStop = true;
			ErrorCode errorCode = base.StopTest();
			// Wave stopping happens only after a successful base stop, with a wave model that is
			// not already stopped.
			if (errorCode == ErrorCode.NO_ERROR && waveDataModel != null && !waveDataModel.IsStopped())
			{
				if (waveDataModel.IsRecording())
				{
					IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
					busyIndicator?.ShowBusyIndicator();
					// Recording is stopped first and the monitor only in its completion callback,
					// so the monitor keeps running until the recording has ended.
					waveDataModel.StopRecord(delegate
					{
						waveDataModel.StopMonitor();
						// The wave file is reloaded on the UI thread at ContextIdle, after
						// recording has fully stopped and the UI is idle.
						Application.Current.Dispatcher.BeginInvoke((Action)delegate
						{
							ErrorCode errorCode2 = LoadWaveDataFileInfo();
							busyIndicator.HideBusyIndicator();
							if (errorCode2 != ErrorCode.NO_ERROR)
							{
								MessageDialog.ShowError(Application.Current.MainWindow, errorCode2);
							}
						}, DispatcherPriority.ContextIdle);
					});
				}
				else
				{
					waveDataModel.StopMonitor();
				}
			}
			return errorCode;
		}

		protected override void OnExecute()
		{
			if (TestMode != MultiIntervalTestMode.HighSpeed)
			{
				base.OnExecute();
			}
			else
			{
				// In WAVE mode the base tick is skipped; status is refreshed every fifth tick.
				if (timerCount % 5 == 0L)
				{
					UpdateTestStatus();
				}
				timerCount++;				
			}
		}

		/// <summary>
		/// In HighSpeed no trend provider is built and NO_ERROR is returned with a null provider.
		/// </summary>
		protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
		{
			ErrorCode errorCode = ErrorCode.NO_ERROR;
			provider = null;
			if (TestMode != MultiIntervalTestMode.HighSpeed)
			{
				errorCode = base.ConstructHistoryDataProvider(out provider);
			}
			return errorCode;
		}

		protected override void ConstructDisplaySetting()
		{
		}

		/// <summary>
		/// Reports success without writing, so the trend save in CloseTest persists nothing
		/// locally; the server copy is pushed earlier in CloseTest.
		/// </summary>
		protected override bool SaveDisplaySetting()
		{
			return true;
		}

		/// <summary>
		/// Stores the wrapper's extension data and always reports success.
		/// </summary>
		public override bool StoreTestSetting()
		{
			MISetting.StoreExtData();
			return true;
		}

		/// <summary>
		/// Cursor indexes are refreshed first so the script sees the current A/B range; computed
		/// values are written back only when the runner reports success.
		/// </summary>
		public virtual void CalcMetrics(List<int> metricIndexes)
		{
			UpdateVirutalDeviceCursor();
			MakeMetrics(out List<double> metrics, out List<string> levels);
			if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
			{
				UpdateMetrics(metrics, levels);
			}
		}

		/// <summary>
		/// Runs the action at once when the range is already in memory. Otherwise it loads the
		/// range and runs the action later on the dispatcher, and only when loading succeeded and
		/// was not cancelled.
		/// </summary>
		public override void ExecAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
		{
			if (provider is VirtualDataProvider virtualDataProvider && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
			{
				IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
				// The arguments are a progress callback, a start callback that shows the
				// indicator, and a finish callback that takes started, cancelled and succeeded
				// flags.
				virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB, delegate(double progress)
				{
					busyIndicator?.UpdateProgressIndicator((int)progress);
				}, delegate
				{
					// progressBarShowNum counts overlapping loads so one progress bar is shown for
					// all of them and hidden only when the last one ends.
					if (progressBarShowNum <= 0)
					{
						busyIndicator?.ShowProgressIndicator("正在获取数据...");
					}
					progressBarShowNum++;
				}, delegate(bool started, bool cancelled, bool succeed)
				{
					// The counter is decremented only for loads that actually started, matching
					// the increment in the start callback.
					if (started)
					{
						progressBarShowNum--;
						if (progressBarShowNum <= 0)
						{
							busyIndicator?.HideProgressIndicator();
						}
					}
					if (!cancelled)
					{
						// Both the error dialog and the action are queued on the UI dispatcher.
						Application.Current.Dispatcher.BeginInvoke((Action)delegate
						{
							if (!succeed)
							{
								bool flag = false;
								string @string = ResourceHelper.Helper.GetString("IDS_Error");
								// Skips the error dialog when an error dialog is already open, so
								// several failed loads show one message.
								for (int i = 0; i < Application.Current.Windows.Count && !flag; i++)
								{
									Window window = Application.Current.Windows[i];
									flag = (window is CustomWindow.CustomDialog && window.Title == @string);
								}
								if (!flag)
								{
									MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CAN_NOT_READ_DATA_FROM_FILE);
								}
							}
							else
							{
								action?.Invoke();
							}
						});
					}
				}, requestSourceId);
			}
			else
			{
				action();
			}
		}

		/// <summary>
		/// The trend layout comes from the base only for offline data, while the wave layout is
		/// always read from the default wave path and rebuilt on failure; the return value reflects
		/// only the trend load.
		/// </summary>
		protected override bool LoadDisplaySetting()
		{
			bool result = true;
			if (IsOfflineData())
			{
				result = base.LoadDisplaySetting();
			}
			string filePath = MakeWaveDataFilePath();
			if (!waveDispSetting.Load(filePath))
			{
				ConstructWaveDisplaySetting();
			}
			return result;
		}

		public void SaveWaveDisplaySetting(bool realtime)
		{
		}

		/// <summary>
		/// The script starts only once the trend provider holds data. The wave model is synced to
		/// the same origin time.
		/// </summary>
		private void OnDataProviderReadyEvent(object sender, EventArgs e)
		{
			IDataProvider dataProvider = GetDataProvider();
			if (dataProvider.DataNum > 0)
			{
				// VirtualDev is bound to the trend provider before the script is set up, so the
				// script starts against live data.
				VirtualDev.Setup(GetDataProvider());
				SetupScript();
				StartScript();
				// The null-conditional skips this when no wave model exists.
				waveDataModel?.SyncDataProvider(dataProvider.OriginTime);
			}
		}

		/// <summary>
		/// The script runs only when someone listens for auto-stop. The button flags are cleared
		/// after each run so a click is acted on once.
		/// </summary>
		private void OnDataUpdatedEvent(object sender, EventArgs e)
		{
			if (OnTestAutoStopEvent != null && IsTestRunning())
			{
				// Fresh channel values are pushed into VirtualDev before the script runs.
				VirtualDev.UpdateChData();
				if (OnTestAutoStopEvent != null)
				{
					bool stop = false;
					List<int> metricIndexes = new List<int>();
					// Cleared before each run so the message shows only when the script sets it
					// again during this run.
					scriptMessage.showMessage = false;
					scriptRunner.ExecuteScript(ref stop, ref metricIndexes, ref scriptMessage);
					scriptMessage.cancelButtonClicked = false;
					scriptMessage.closeButtonClicked = false;
					scriptMessage.okButtonClicked = false;
					scriptMessage.dialogClosed = false;
					if (metricIndexes.Count > 0)
					{
						// Metrics are recalculated only when the script asked for at least one
						// index.
						CalcMetrics(metricIndexes);
					}
					OnScriptMessagEvent?.Invoke(this, null);
					if (stop)
					{
						OnTestAutoStopEvent(this, null);
					}
				}
			}
		}

		/// <summary>
		/// The sender carries the start time only in WAVE mode; in other modes the wave provider is
		/// aligned to the trend provider's origin so both timelines share one zero.
		/// </summary>
		private bool OnWaveDataProviderReady(object sender, out DateTime jobTime)
		{
			lock (waveDataLock)
			{
				// The device is stored so later code can read it; the temporary provider is
				// rebuilt from its channels each time, dropping any earlier buffer.
				waveDevice = waveDataModel.GetDevice();
				DateTime time;
				if (TestMode == MultiIntervalTestMode.HighSpeed)
				{
					time = (DateTime)sender;
				}
				else
				{
					time = provider.OriginTime;
				}
				waveDataTempProvider = CreateWaveDataProvider(waveDevice, time, 0L);
			}
			// jobTime is set after the lock is released, when the provider is in place.
			jobTime = DateTime.Now;
			return true;
		}

		private void OnFastDataSplit(object sender, EventArgs args)
		{
			// The sender must be a boxed bool; a true value saves the wave layout in realtime mode
			// before the event is forwarded with the same flag.
			bool flag = (bool)sender;
			if (flag)
			{
				SaveWaveDisplaySetting(realtime: true);
			}
			this.WaveDataFileSplitted?.Invoke(flag, args);
		}

		/// <summary>
		/// Runs under waveDataLock so the copy never races with OnWaveDataProviderReady replacing
		/// waveDataTempProvider.
		/// </summary>
		private bool OnFastDataUpdated(object sender, out DateTime jobTime)
		{
			jobTime = DateTime.Now;
			lock (waveDataLock)
			{
				if (waveDataTempProvider != null)
				{
					// The monitor's provider is the source, and the temporary buffer catches up
					// from its own NextNo.
					IDataProvider dataProvider = waveDataModel.GetDataProvider();
					// int.MaxValue lifts the per-call cap so each update copies everything new,
					// and false skips compression.
					CopyWaveProviderData(dataProvider, waveDataTempProvider, int.MaxValue, false);
				}
			}
			return true;
		}

		private void OnFastDeviceStatusChanged(object sender, EventArgs args)
		{
			// Only a communication failure is reported; the dialog is queued on the UI thread and
			// names the wave device from its setting.
			if ((CommStatus)sender == CommStatus.COMM_FAILURE)
			{
				Application.Current.Dispatcher.BeginInvoke((Action)delegate
				{
					DeviceSetting waveDeviceSetting = GetWaveDeviceSetting();
					MessageDialog.ShowError(Application.Current.MainWindow, $"由于{waveDeviceSetting.Name}设备通信失败，{waveDeviceSetting.Name}的记录停止。");
				});
			}
		}

		protected void ResetDisplaySetting()
		{
			// Every trend group goes back to one sample per line.
			for (int i = 0; i < displaySetting.groups.Length; i++)
			{
				displaySetting.groups[i].dataPerLine = 1;
			}
		}

		/// <summary>
		/// processed is a value parameter, so progress advanced inside GenerateStatisticResult is
		/// not returned to the caller; callers pass each pass's starting offset explicitly.
		/// </summary>
		protected void GenerateTrendStatisticSync(int monitorGroupNo, int groupNo, long cursorA, long cursorB, long processed, long total, List<StatisticResult> statisticResults, Action<int> reportProgress)
		{
			DataStatistics dataStatistics = new DataStatistics();
			dataStatistics.Setup(monitorGroupNo, provider, groupNo, displaySetting);
			statisticResults.Add(dataStatistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress));
		}

		/// <summary>
		/// Same as the trend pass but on the wave provider and wave layout.
		/// </summary>
		protected void GenerateWaveStatisticSync(int monitorGroupNo, int groupNo, long cursorA, long cursorB, long processed, long total, List<StatisticResult> statisticResults, Action<int> reportProgress)
		{
			DataStatistics dataStatistics = new DataStatistics();
			dataStatistics.Setup(monitorGroupNo, waveDataProvider, groupNo, waveDispSetting);
			statisticResults.Add(dataStatistics.GenerateStatisticResult(cursorA, cursorB, ref processed, total, reportProgress));
		}

		/// <summary>
		/// Returns true once the worker has started, not when the file is written; a non-virtual
		/// provider returns false and postAction never runs.
		/// </summary>
		protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo, int skipDataNum, int stepDataNum, Action postAction = null)
		{
			bool result = false;
			if (provider is VirtualDataProvider)
			{
				string text = "正在保存CSV数据...";
				BackgroundWorker work = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};
				IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
				busyIndicator?.ShowProgressIndicator(text);
				work.DoWork += delegate(object s, DoWorkEventArgs args)
				{
					// The worker reports its own progress because it captures itself as work;
					// Setting.Tester is read on the worker thread.
					args.Result = SaveCSVDataFile(work, csvSetting, provider, displaySetting, startNo, endNo, skipDataNum, stepDataNum, Setting.Tester);
				};
				work.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
				{
					busyIndicator?.UpdateProgressIndicator(e.ProgressPercentage);
				};
				work.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
				{
					busyIndicator?.HideProgressIndicator();
					// Failure shows an error unless the export is silent; after that, postAction
					// runs if given, and otherwise csvSetting.finished is set.
					if (!(bool)args.Result && !csvSetting.silent)
					{
						MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CAN_NOT_WRITE_CSV_FILE);
					}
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
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Exports every stepDataNum-th sample after skipping skipDataNum from startNo. Example:
		/// startNo 0, endNo 99, skip 10, step 7 gives 90 samples and ceil(90/7) = 13 rows.
		/// stepDataNum must be positive or the division throws and the export fails.
		/// </summary>
		protected static bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo, int skipDataNum, int stepDataNum, string tester)
		{
			bool result = false;
			try
			{
				// The header times are the first exported sample, after the skip, and endNo.
				provider.GetTime(startNo + skipDataNum, out DateTime time);
				provider.GetTime(endNo, out DateTime time2);
				int num = (int)(endNo - startNo + 1 - skipDataNum);
				// A skip past the range clamps to zero rows; for example 100 samples with skip 150
				// gives -50, then 0, and the loop below never runs.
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
				CSVFileSetting settings = new CSVFileSetting
				{
					StartTime = time,
					EndTime = time2,
					StartUser = tester,
					StopUser = tester,
					dataNum = num2,
					Interval = provider.Interval * (double)stepDataNum
				};
				CSVWriter cSVWriter = new CSVWriter(settings);
				cSVWriter.Open(csvSetting.exportPath);
				cSVWriter.SoftwareName = "DAQTest";
				cSVWriter.SoftwareVersion = GetVersionString();
				cSVWriter.FileHeaderOutput = csvSetting.exportFileHeader;
				cSVWriter.AlarmDataOutput = csvSetting.exportAlarm;
				List<ExportSetting> list = new List<ExportSetting>();
				for (int i = 0; i < displaySetting.groups.Length; i++)
				{
					GroupSetting groupSetting = displaySetting.groups[i];
					// Only groups marked in use and passing CheckGroupChannels contribute; a wave
					// needs use set and a non-negative logical channel.
					if (groupSetting.use && DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, i))
					{
						WaveSetting[] waves = displaySetting.groups[i].waves;
						foreach (WaveSetting waveSetting in waves)
						{
							if (!waveSetting.use || waveSetting.logicalChNo < 0)
							{
								continue;
							}
							// Only channels whose logical number matches a provider tag are
							// exported; stale display entries are dropped silently.
							TagInfo tagInfo = provider.Tags.FirstOrDefault((TagInfo tag) => tag.channelInfo.no == waveSetting.logicalChNo);
							if (tagInfo != null)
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
				cSVWriter.WriteHeader(provider, num2, list);
				int num4 = 0;
				for (long num5 = startNo + skipDataNum; num5 <= endNo; num5 += stepDataNum)
				{
					cSVWriter.AppendOneData(provider, num5, list);
					num3++;
					// A progress report is sent only when the whole percentage rises, so there are
					// at most about 100 reports however many rows are written.
					int num6 = (int)((double)num3 * 100.0 / (double)num2);
					if (num6 > num4)
					{
						num4 = num6;
						work?.ReportProgress(num4);
					}
				}
				cSVWriter.Close();
				result = true;
			}
			catch
			{
				// Any exception is logged as a warning and the method returns false.
				LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Warning, "Failed to export csv file");
			}
			return result;
		}

		protected static string GetVersionString()
		{
			Version version = Assembly.GetEntryAssembly().GetName().Version;
			// Major, then minor and revision padded to two digits; the build number is left out.
			return $"{version.Major}.{version.Minor:00}.{version.Revision:00}";
		}

		/// <summary>
		/// Same worker pattern as the CSV save, but failure always shows an error, and postAction
		/// runs only on success.
		/// </summary>
		protected bool SaveTrendBinaryDataFileAsync(string path, long startNo, long endNo, Action postAction)
		{
			bool result = false;
			if (provider is VirtualDataProvider)
			{
				string text = "保存趋势数据中...";
				BackgroundWorker work = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};
				IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
				busyIndicator?.ShowProgressIndicator(text);
				work.DoWork += delegate(object s, DoWorkEventArgs args)
				{
					args.Result = SaveTrendBinaryDataFile(work, path, startNo, endNo);
				};
				work.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
				{
					busyIndicator?.UpdateProgressIndicator(e.ProgressPercentage);
				};
				work.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
				{
					busyIndicator?.HideProgressIndicator();
					if ((bool)args.Result)
					{
						postAction?.Invoke();
					}
					else
					{
						MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CAN_NOT_WRITE_DATA_FILE);
					}
				};
				work.RunWorkerAsync();
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Writes the header once, then appends blocks of 10000 samples, reopening and closing the
		/// writer for each block. Example: startNo 0, endNo 24999 writes 0..9999, 10000..19999 and
		/// 20000..24999.
		/// </summary>
		protected bool SaveTrendBinaryDataFile(BackgroundWorker work, string path, long startNo, long endNo)
		{
			VirtualDataProvider virtualDataProvider = provider as VirtualDataProvider;
			int int_DataNumPerFile = 10000;
			FileDataProvider fileDataProvider = CreateFileDataProvider(virtualDataProvider, int_DataNumPerFile, startNo);
			string relativeDataFilePath = path;
			// CreateDataFile deletes any existing file and leaves an empty one before the writer
			// opens it.
			bool flag = CreateDataFile(relativeDataFilePath);
			if (flag)
			{
				flag = fileDataProvider.OpenWriter(relativeDataFilePath);
				if (flag)
				{
					// The info header is written and the writer closed before any data block, so
					// each block reopens the file.
					flag = fileDataProvider.WriteInfo();
					fileDataProvider.CloseWriter();
				}
				if (flag)
				{
					for (long num = startNo; num <= endNo && flag; num += int_DataNumPerFile)
					{
						IDataProvider data = null;
						long num2 = num + int_DataNumPerFile - 1;
						if (num2 > endNo)
						{
							num2 = endNo;
						}
						// Each block is read from the virtual provider and appended to the file
						// provider, whose capacity equals the block size.
						virtualDataProvider.GetData(num, num2, ref data);
						((MemDataProvider)fileDataProvider).AppendData(data);
						flag = fileDataProvider.OpenWriter(relativeDataFilePath);
						if (flag)
						{
							flag = fileDataProvider.WriteData();
							fileDataProvider.CloseWriter();
						}
						// Progress can pass 100 on the last short block; for the example above the
						// final report is 30000*100/25000 = 120.
						work.ReportProgress((int)((num + int_DataNumPerFile - startNo) * 100 / (endNo - startNo + 1)));
					}
				}
				if (flag)
				{
					// Marks are merged only when the header and every block were written.
					fileDataProvider.MergeMarkFile();
				}
			}
			return flag;
		}

		/// <summary>
		/// Example: OriginNo 0, Interval 0.5 and startNo 20 give an origin 10 seconds later.
		/// </summary>
		protected static FileDataProvider CreateFileDataProvider(VirtualDataProvider data, int maxDataNum, long startNo)
		{
			List<TagInfo> tags = data.Tags;
			double interval = data.Interval;
			// The exported file's origin time is shifted to startNo, so exported data numbers
			// restart at zero.
			DateTime originTime = data.OriginTime.AddSeconds((startNo - data.OriginNo) * interval);
			return new FileDataProvider(tags, 0L, originTime, interval, maxDataNum, true, false, true, null);
		}

		/// <summary>
		/// Replaces any existing file with an empty one; exceptions are logged and give false.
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
		/// Wave counterpart of SaveTrendBinaryDataFileAsync, running only when the wave provider is
		/// virtual.
		/// </summary>
		protected bool SaveWaveBinaryDataFileAsync(string path, long startNo, long endNo, Action postAction)
		{
			bool result = false;
			if (waveDataProvider is VirtualDataProvider)
			{
				string text = "保存波形数据中...";
				BackgroundWorker work = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};
				IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
				busyIndicator?.ShowProgressIndicator(text);
				work.DoWork += delegate(object s, DoWorkEventArgs args)
				{
					args.Result = SaveWaveBinaryDataFile(work, path, startNo, endNo);
				};
				work.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
				{
					busyIndicator?.UpdateProgressIndicator(e.ProgressPercentage);
				};
				work.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
				{
					busyIndicator?.HideProgressIndicator();
					if ((bool)args.Result)
					{
						postAction?.Invoke();
					}
					else
					{
						MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CAN_NOT_WRITE_DATA_FILE);
					}
				};
				work.RunWorkerAsync();
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Reads raw samples straight from wave file 0 rather than from the provider, with the
		/// per-channel resolution and offset from the file header, in chunks of up to 500000
		/// samples. Any missing tag header aborts the export before anything is written.
		/// </summary>
		protected bool SaveWaveBinaryDataFile(BackgroundWorker work, string path, long startNo, long endNo)
		{
			bool flag = false;
			WVFDataFileReader wVFDataFileReader = new WVFDataFileReader(MakeWaveDataFilePath(0));
			flag = wVFDataFileReader.ReadHeader();
			if (flag)
			{
				flag = true;
				int num = 500000;
				int tagNum = waveDataProvider.TagNum;
				// The origin time is shifted to startNo, but unlike the trend export the new
				// provider keeps startNo as its origin number.
				DateTime dateTime = waveDataProvider.OriginTime.AddSeconds((double)(startNo - waveDataProvider.OriginNo) * waveDataProvider.Interval);
				List<double> list = new List<double>();
				List<double> list2 = new List<double>();
				// Scaling is collected per tag index and collection stops at the first tag with no
				// header.
				for (int i = 0; i < tagNum && flag; i++)
				{
					WVFTagInfo WVFTag = null;
					wVFDataFileReader.GetTagInfo(i, ref WVFTag);
					if (WVFTag != null)
					{
						list.Add(WVFTag.vResolution);
						list2.Add(WVFTag.vOffset);
						continue;
					}
					flag = false;
				}
				if (flag)
				{
					try
					{
						WVFFileDataProvider wVFFileDataProvider = new WVFFileDataProvider(waveDataProvider.Tags, startNo, dateTime, waveDataProvider.Interval, num, list, list2);
						wVFFileDataProvider.OpenWriter(path, Path.GetDirectoryName(path));
						for (long num2 = startNo; num2 <= endNo && flag;)
						{
							// Example: startNo 0 and endNo 1199999 request chunks of 500000,
							// 500000 and 200000.
							int num3 = (int)(endNo - num2 + 1);
							if (num3 > num)
							{
								num3 = num;
							}
							for (int j = 0; j < tagNum; j++)
							{
								byte[] data = null;
								// num3 is passed by ref; the reader may shorten it, and the loop
								// advances by the count actually read.
								wVFDataFileReader.ReadData(j, num2, num3, out num3, out data);
								((MemDataProvider)wVFFileDataProvider).AppendData(j, num2, data);
							}
							num2 += num3;
							// The percentage is based on samples advanced relative to the full
							// requested span.
							work.ReportProgress((int)((double)(num2 - startNo) * 100.0 / (double)(endNo - startNo + 1)));
						}
						wVFFileDataProvider.CloseWriter();
					}
					catch (Exception ex)
					{
						flag = false;
						LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Warning, ex.Message + ex.StackTrace);
					}
				}
			}
			return flag;
		}

		protected virtual void StartScript()
		{
			// Script start and stop are tied to the auto-stop subscriber, like script execution.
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
		/// Builds script parameters from setting values that parse as double; for duplicate names
		/// the first one wins and non-numeric values are left out.
		/// </summary>
		protected virtual void SetupScript()
		{
			Dictionary<string, double> dictionary = new Dictionary<string, double>();
			// Example: gain="1.5", gain="2" and label="abc" give a dictionary holding only
			// gain=1.5.
			foreach (TestParamItem item in setting.paramSource)
			{
				if (!dictionary.ContainsKey(item.ParamName) && double.TryParse(item.ParamValue, out double result))
				{
					dictionary.Add(item.ParamName, result);
				}
			}
			scriptRunner.Setup(TestScript, VirtualDev, dictionary);
		}

		/// <summary>
		/// Builds parallel lists in dataSource order, converting each measured string with
		/// StringToDouble alongside its test level.
		/// </summary>
		protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
		{
			metrics = new List<double>();
			levels = new List<string>();
			for (int i = 0; i < setting.dataSource.Count; i++)
			{
				metrics.Add(DataConvertor.StringToDouble(setting.dataSource[i].MeasureValue));
				levels.Add(setting.dataSource[i].TestLevel);
			}
		}

		/// <summary>
		/// Assumes metrics lines up index for index with dataSource, as MakeMetrics builds it.
		/// </summary>
		protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
		{
			for (int i = 0; i < metrics.Count; i++)
			{
				TestMetricItem testMetricItem = setting.dataSource[i];
				testMetricItem.MeasureValue = DataConvertor.DoubleToString(metrics[i], (int)testMetricItem.DeciPos);
				testMetricItem.TestLevel = levels[i];
			}
		}

		/// <summary>
		/// Converts absolute cursor data numbers into indexes relative to each provider's OriginNo,
		/// swapping them so A is never after B. Example: OriginNo 1000, cursorA 1500, cursorB 1200
		/// gives A index 200 and B index 500.
		/// </summary>
		protected virtual void UpdateVirutalDeviceCursor()
		{
			long cursorA = displaySetting.groups[0].cursorA;
			long cursorB = displaySetting.groups[0].cursorB;
			if (provider != null)
			{
				if (cursorA <= cursorB)
				{
					VirtualDev.CursorAIndex = (int)(cursorA - provider.OriginNo);
					VirtualDev.CursorBIndex = (int)(cursorB - provider.OriginNo);
				}
				else
				{
					VirtualDev.CursorAIndex = (int)(cursorB - provider.OriginNo);
					VirtualDev.CursorBIndex = (int)(cursorA - provider.OriginNo);
				}
			}
			// SubVirtualDev is assigned only in LoadWaveDataFileInfo; this block relies on
			// waveDataProvider being set there as well.
			cursorA = waveDispSetting.groups[0].cursorA;
			cursorB = waveDispSetting.groups[0].cursorB;
			if (waveDataProvider != null)
			{
				if (cursorA <= cursorB)
				{
					SubVirtualDev.CursorAIndex = (int)(cursorA - waveDataProvider.OriginNo);
					SubVirtualDev.CursorBIndex = (int)(cursorB - waveDataProvider.OriginNo);
				}
				else
				{
					SubVirtualDev.CursorAIndex = (int)(cursorB - waveDataProvider.OriginNo);
					SubVirtualDev.CursorBIndex = (int)(cursorA - waveDataProvider.OriginNo);
				}
			}
		}

		/// <summary>
		/// Returns NO_ERROR with null data, so LoadWaveDataFileInfo keeps its current provider
		/// unless a subclass overrides this.
		/// </summary>
		protected virtual ErrorCode ConstructWaveHistoryDataProvider(string filePath, out IDataProvider data)
		{
			data = null;
			return ErrorCode.NO_ERROR;
		}

		/// <summary>
		/// Wraps the impl so a block is handed back only when the file returned exactly the
		/// requested range; a partial or shifted range yields null data and false, but start and
		/// end are still updated to what the file returned.
		/// </summary>
		private bool OnReqBlockWaveDataFromFile(object sender, ref long start, ref long end, out byte[] data)
		{
			// The impl works on copies, so start and end change only at the end, after the
			// exact-match check.
			long start2 = start;
			long end2 = end;
			data = null;
			byte[] array = null;
			bool flag = OnReqBlockWaveDataFromFileImpl(sender, ref start2, ref end2, out array);
			if (flag)
			{
				if (start2 == start && end2 == end)
				{
					data = array;
				}
				else
				{
					flag = false;
				}
			}
			start = start2;
			end = end2;
			return flag;
		}

		private bool OnReqBlockWaveDataFromFileImpl(object sender, ref long start, ref long end, out byte[] data)
		{
			data = null;
			long start2 = start;
			long end2 = end;
			byte[] data2 = null;
			// On NO_ERROR the range the file returned and its data are passed back to the caller.
			ErrorCode errorCode = waveFile.ReadWaveScanData(ref start2, ref end2, out data2);
			if (errorCode == ErrorCode.NO_ERROR)
			{
				start = start2;
				end = end2;
				data = data2;
			}
			// WRONG_DATA_TYPE counts as success here, with start, end and data left untouched, so
			// data stays null.
			return errorCode == ErrorCode.NO_ERROR || errorCode == ErrorCode.WRONG_DATA_TYPE;
		}

		/// <summary>
		/// Same flow as ExecAllDataAction but on waveDataProvider, sharing the same progress
		/// counter and duplicate error-dialog check.
		/// </summary>
		private void ExecWaveDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
		{
			if (waveDataProvider is VirtualDataProvider virtualDataProvider && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
			{
				IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
				virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB, delegate(double progress)
				{
					busyIndicator?.UpdateProgressIndicator((int)progress);
				}, delegate
				{
					if (progressBarShowNum <= 0)
					{
						busyIndicator?.ShowProgressIndicator("正在获取数据...");
					}
					progressBarShowNum++;
				}, delegate(bool started, bool cancelled, bool succeed)
				{
					if (started)
					{
						progressBarShowNum--;
						if (progressBarShowNum <= 0)
						{
							busyIndicator?.HideProgressIndicator();
						}
					}
					if (!cancelled)
					{
						Application.Current.Dispatcher.BeginInvoke((Action)delegate
						{
							if (!succeed)
							{
								bool flag = false;
								string @string = ResourceHelper.Helper.GetString("IDS_Error");
								for (int i = 0; i < Application.Current.Windows.Count && !flag; i++)
								{
									Window window = Application.Current.Windows[i];
									flag = (window is CustomWindow.CustomDialog && window.Title == @string);
								}
								if (!flag)
								{
									MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CAN_NOT_READ_DATA_FROM_FILE);
								}
							}
							else
							{
								action?.Invoke();
							}
						});
					}
				}, requestSourceId);
			}
			else
			{
				action();
			}
		}

		/// <summary>
		/// Returns the middle value ParseAddress extracts from the wave device's address, or an
		/// empty string when no device setting matches.
		/// </summary>
		private string GeWaveDeviceSettingHost()
		{
			string protocol = null;
			string result = "";
			int port = 0;
			DeviceSetting deviceSetting = GetWaveDeviceSetting();
			if (deviceSetting != null)
			{
				DeviceHelper.ParseAddress(deviceSetting.Address, out protocol, out result, out port);
			}
			return result;
		}

		/// <summary>
		/// Split always returns at least one element, so text is never null and the result comes
		/// from TryParse; for example "12,7" gives 12.
		/// </summary>
		private long GetWaveDeviceID()
		{
			long result = -1L;
			// The first ID in the comma-separated DeviceIDs is the wave device; if it does not
			// parse, TryParse sets the result to 0.
			string text = Setting.DeviceIDs.Split(',').FirstOrDefault();
			if (text != null)
			{
				long.TryParse(text, out result);
			}
			return result;
		}

		private string MakeWaveDataRelativePath(int no)
		{
			// The relative folder from Setting, followed by WaveDataFile_{RefID}_{no}.wvf.
			return $"{Setting.MakeRelativeFilePath()}{"WaveDataFile"}_{Setting.RefID}_{no}.wvf";
		}

		public string MakeWaveDataFilePath(int no = 0)
		{
			string text = "";
			// Local access builds under the system data folder, remote access uses the work data
			// folder with only the file name, and offline uses the name built from the offline
			// path.
			if (!IsOfflineData())
			{
				if (base.ServerDataModel.IsLocalAccess)
				{
					text = base.ServerDataModel.SystemSetting.DataFolder + MakeWaveDataRelativePath(no);
				}
				else
				{
					string workDataFolder = base.ServerDataModel.GetWorkDataFolder();
					text = workDataFolder + Path.GetFileName(MakeWaveDataRelativePath(no));
				}
			}
			else
			{
				string directoryName = Path.GetDirectoryName(base.ServerDataModel.OfflineTestDataPath);
				string fileName = MakeOfflineWaveDataFileName(base.ServerDataModel.OfflineTestDataPath);
				// With a rooted offline path, the file name returned above is already rooted, so
				// Path.Combine returns it unchanged.
				text = Path.Combine(directoryName, fileName);
			}
			return text;
		}

		public string MakeWaveDataFolder()
		{
			return Path.GetDirectoryName(MakeWaveDataFilePath());
		}

		private DeviceSetting GetWaveDeviceSetting()
		{
			// Returns the first oscilloscope device whose ID matches; the ID is recomputed for
			// each device compared.
			return base.ServerDataModel.OsciloscopeDeviceList.Where((DeviceSetting d) => d.ID == GetWaveDeviceID()).FirstOrDefault();
		}

		/// <summary>
		/// int.Parse throws on a non-numeric DeviceType; a code matching none of the listed values
		/// keeps the initial default type.
		/// </summary>
		private OsciDeviceType ConvertDeviceType(DeviceSetting setting)
		{
			OsciDeviceType result = OsciDeviceType.DEV_SDS1000X;
			int num = int.Parse(setting.DeviceType);
			if (num == 537985284)
			{
				result = OsciDeviceType.DEV_SDS1000X;
			}
			else if (num == 537985285)
			{
				result = OsciDeviceType.DEV_SDS5000X;
			}
			else if (num == 537985282)
			{
				result = OsciDeviceType.DEV_SDS2000X;
			}
			else if (num == 537985287)
			{
				result = OsciDeviceType.DEV_SDS1000CML;
			}
			else if (num == 537985286)
			{
				result = OsciDeviceType.DEV_SDS2000CML;
			}
			return result;
		}

		private bool SendWaveDevSetting(OsciDevice dev)
		{
			return false;
		}

		private void StartWaveDeviceMonitorAsync(Action postAction)
		{
		}

		/// <summary>
		/// Creates one tag per device channel with matching scale and offset lists. The interval is
		/// the reciprocal of the sample rate, so 1,000,000 samples per second gives 1e-6 s;
		/// capacity defaults to 2000000 samples.
		/// </summary>
		private IDataProvider CreateWaveDataProvider(OsciDevice dev, DateTime time, long originNo = 0L, int maxDataNum = 2000000)
		{
			List<TagInfo> tags = new List<TagInfo>();
			for (int i = 0; i < dev.Channels.Count; i++)
			{
				tags.Add(WaveDataFile.Convert(i, dev.Channels[i]));
			}
			List<double> chScales = GetChScales(dev);
			List<double> chOffsets = GetChOffsets(dev);
			double interval = 1.0 / dev.GetChannelsSampleRate();
			return new WVFFileDataProvider(tags, originNo, time, interval, maxDataNum, chScales, chOffsets);
		}

		/// <summary>
		/// Rebuilds the wave display with only group 0 in use, one wave per provider tag with
		/// logical channels numbered from 1, and the remaining slots cleared. More tags than
		/// NUM_WavePerGroup would overrun the waves array.
		/// </summary>
		protected void ConstructWaveDisplaySetting()
		{
			for (int i = 0; i < waveDispSetting.groups.Length; i++)
			{
				waveDispSetting.groups[i].use = false;
			}
			waveDispSetting.dimensionAutoConvert = false;
			waveDispSetting.labelMode = base.ServerDataModel.AppSetting.ChLableMode;
			// A relative trend time mode maps to elapsed time and any other mode to date and time.
			waveDispSetting.timeMode = ((base.ServerDataModel.AppSetting.TrendGraphTimeMode == TrendTimeMode.Relative) ? TgTimeMode.ELAPSED : TgTimeMode.DATE_TIME);
			waveDispSetting.showAlarm = false;
			// Logical channel numbers start at 1, while Y axes and colors use the zero-based tag
			// index.
			int num = 1;
			if (waveDataProvider != null)
			{
				List<TagInfo> tags = waveDataProvider.Tags;
				GroupSetting groupSetting = waveDispSetting.groups[0];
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
					WaveSetting waveSetting = groupSetting.waves[num2++];
					waveSetting.logicalChNo = num++;
					waveSetting.use = true;
					waveSetting.scaleMin = tagInfo.channelInfo.min;
					waveSetting.scaleMax = tagInfo.channelInfo.max;
					waveSetting.zoneMin = 0.0;
					waveSetting.zoneMax = 100.0;
					waveSetting.format = DigitFormat.StandardDecimal;
					waveSetting.meterType = MeterType.WaveMeter;
					waveSetting.color = GroupSetting.GetColor(j);
					waveSetting.yAxis.no = (short)j;
					waveSetting.yAxis.type = AxisType.NORMAL_AXIS_LINEAR;
					waveSetting.yAxis.titleMode = TitleMode.AUTO;
					waveSetting.yAxis.title = "";
					// The four trip levels alternate between the channel's max and min and all
					// start switched off.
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
				// Remaining slots get logical channel -1 and are marked unused, so stale entries
				// from an earlier layout do not survive.
				for (int k = tags.Count; k < DataHelper.NUM_WavePerGroup; k++)
				{
					WaveSetting waveSetting2 = groupSetting.waves[num2++];
					waveSetting2.logicalChNo = -1L;
					waveSetting2.use = false;
				}
			}
		}

		/// <summary>
		/// One entry per device channel, in the same order as the tags CreateWaveDataProvider
		/// builds.
		/// </summary>
		private List<double> GetChScales(OsciDevice dev)
		{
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
			for (int i = 0; i < dev.Channels.Count; i++)
			{
				list.Add(dev.Channels[i].Offset);
			}
			return list;
		}

		/// <summary>
		/// Copies from dst.NextNo up to src.NextNo - 1, capped at maxDataNum samples per call.
		/// Example: dst.NextNo = 100, src.NextNo = 200000, maxDataNum = 50000 copies samples
		/// 100..50099. Returns the count copied for channel 0, or 0 when dst is already caught up.
		/// </summary>
		private int CopyWaveProviderData(IDataProvider src, IDataProvider dst, int maxDataNum = 50000, bool compressed = true)
		{
			int result = 0;
			long num = dst.NextNo;
			long num2 = src.NextNo - 1;
			if (num <= num2)
			{
				if (num2 - num + 1 > maxDataNum)
				{
					num2 = num + maxDataNum - 1;
				}
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				for (int i = 0; i < src.TagNum; i++)
				{
					FastChannelData fastChannelData = src.GetChannel(i) as FastChannelData;
					FastChannelData fastChannelData2 = dst.GetChannel(i) as FastChannelData;
					// A channel whose source returns no list for the range is skipped, and the
					// other channels still copy.
					object dataList = fastChannelData.GetDataList(num, num2);
					if (dataList != null)
					{
						fastChannelData2.AppendData(num, dataList, null);
						if (compressed)
						{
							fastChannelData2.CompressData();
						}
						// Trims the destination to its capacity after every append, so the
						// temporary provider holds a bounded window rather than the whole
						// recording.
						fastChannelData2.LimitDataNum();
						if (i == 0)
						{
							// Casting to List<short> assumes fast channels store 16-bit samples;
							// any other list type throws here.
							result = ((List<short>)dataList).Count;
						}
					}
				}
				stopwatch.Stop();
			}
			return result;
		}

		/// <summary>
		/// Drops one trailing newline before parsing.
		/// </summary>
		private bool ParseValue<DataType>(string buf, ParseFun<DataType> parseFunc, ref DataType value)
		{
			bool result = false;
			if (buf.Length > 0 && buf[buf.Length - 1] == '\n')
			{
				buf = buf.Substring(0, buf.Length - 1);
			}
			if (parseFunc(buf, out DataType value2))
			{
				value = value2;
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Cancels and waits out pending background loads before the wave provider is replaced or
		/// closed.
		/// </summary>
		private void FinializeVirtualProvider()
		{
			if (waveDataProvider is VirtualDataProvider virtualDataProvider)
			{
				virtualDataProvider.CancelEnsureDataLoadedAll();
				virtualDataProvider.FinalizeEnsureDataLoadedTasks();
			}
		}

		/// <summary>
		/// Matches the TryParse shape, so methods such as double.TryParse can be passed to
		/// ParseValue directly.
		/// </summary>
		private delegate bool ParseFun<DataType>(string s, out DataType value);
	}
}
