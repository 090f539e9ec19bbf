using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Provider;
using MelviRix.FileService;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// テスト実行パネルデータモデル
    /// </summary>
    public abstract class WorkPanelTestRunnerDataModel : WorkPanelDataModel, INotifyPropertyChanged
    {
        /// <summary>テスト設定</summary>
        public virtual TestSetting Setting { get; protected set; }
        /// <summary>作業ディレクトリ</summary>
        public string WorkFolder;
        /// <summary>データプロバイダ</summary>
        protected IDataProvider provider;

        /// <summary>読み込み済みデータ番号</summary>
        protected long readDataNo;
        /// <summary>読み込み済みマーク番号</summary>
        protected int readMarkNo;

        /// <summary>データ更新タイマ</summary>
        protected Timer updateDataTimer;
        /// <summary>タイマーカウンタ</summary>
        protected long timerCount;

        /// <summary>モバイルデータノードID</summary>
        protected const long offlineDataNodeID = 8;     //モバイルデータのノードID

        /// <summary>表示設定</summary>
        protected DisplaySetting displaySetting;

        /// <summary>テスト状態</summary>
        protected TestRunStatus testStatus;
        /// <summary>機器状態リスト</summary>
        protected List<DeviceCommStatus> deviceStatusList;
        /// <summary>警報保持</summary>
        protected bool alarmHold;
        /// <summary>警報が設定されたかどうか</summary>
        protected bool alarmSetted;

        /// <summary>データロードワーク</summary>
        protected BackgroundWorker loadDataWork;
        /// <summary>データロードリセットイベント</summary>
        protected System.Threading.AutoResetEvent loadDataResetEvent = new System.Threading.AutoResetEvent(false);

        /// <summary>テスト開始時刻</summary>
        protected DateTime testStartTime = DateTime.MaxValue;
        /// <summary>テスト開始タイムアウト時間</summary>
        protected TimeSpan testStartTimeout = new TimeSpan(0, 0, 30);

        /// <summary>テスト開始タイムアウトイベント</summary>
        public EventHandler OnTestStartTimeout;
        /// <summary>テスト状態変更イベント</summary>
        public Action<object, TestRunStatus, TestRunStatus> OnStatusChanged;
        /// <summary>機器状態変更イベント</summary>
        public EventHandler OnDeviceStatusChanged;
        /// <summary>警報状態変更イベント</summary>
        public EventHandler OnAlarmStatusChanged;
        /// <summary>データプロバイダ作成完了イベント</summary>
        public EventHandler OnDataProviderReady;
        /// <summary>データ更新イベント</summary>
        public EventHandler OnDataUpdated;
        /// <summary>マーク更新イベント</summary>
        public UpdateMarkHandler OnMarkUpdated;
        /// <summary>プロパティ変更イベント</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// データファイルの相対パスを作成する
        /// </summary>
        /// <returns>相対パス</returns>
        public abstract string MakeDataFileRelativePath();

        /// <summary>
        /// 統計処理を実行する
        /// </summary>
        public abstract void ExecStatistic();

        /// <summary>
        /// レポートを生成する
        /// </summary>
        /// <param name="sysData">システムデータ</param>
        /// <param name="obj">レポート情報</param>
        public abstract void GenerateReport(SystemData sysData, JToken obj);

        /// <summary>
        /// テスト状態
        /// </summary>
        public TestRunStatus TestStatus
        {
            // Returns the cached status; it only changes when SetStatus runs, which polling does
            // through UpdateTestStatus every fifth timer tick.
            get { return testStatus; }
            // Assigning routes through SetStatus, so provider swaps, resets and OnStatusChanged
            // happen on every real change; assigning the current value does nothing there.
            set { SetStatus(value); }
        }
        /// <summary>
        /// テスト情報
        /// </summary>
        public TestSummaryInfo TestInfo { get; set; }

        /// <summary>警報停止するかどうか</summary>
        public bool AlarmShowHold { get; set; }
        /// <summary>警報音停止するかどうか</summary>
        public bool AlarmSoundHold { get; set; }
        /// <summary>
        /// 警報音アイコンの表示の可否
        /// </summary>
        public Visibility AlarmSoundVisible
        {
            get
            {
                // Follows the application-wide alarm sound flag; Hidden, unlike Collapsed, keeps
                // the icon's layout space when sound is off.
                return ServerDataModel.AppSetting.AlarmSound ? Visibility.Visible : Visibility.Hidden;
            }
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="serverDataModel">サーバーデータモデル</param>
        /// <param name="node">ノード</param>
        /// <param name="mode">モード</param>
        public WorkPanelTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            // The work folder starts as the server model's folder; OpenTest replaces it with the
            // data file's folder for offline data, and later local reads build paths from it.
            WorkFolder = serverDataModel.WorkFolder;
            testStatus = TestRunStatus.None;
            // Starts as an empty list rather than null, so UpdateDeviceStatusList can compare
            // counts on its first poll without a null check.
            deviceStatusList = new List<DeviceCommStatus>();

            provider = null;

            // A value of -1 means nothing has been read yet; OnExecute sends it as the first
            // requested number, and the start-timeout branch treats readDataNo >= 0 as proof that
            // data already arrived.
            readDataNo = -1;
            readMarkNo = -1;
            timerCount = 0;
            // The timer is created stopped; only OpenTest starts it for online tests, and the tick
            // handler stops and restarts it around each OnExecute.
            updateDataTimer = new Timer();
            updateDataTimer.Interval = 100;
            updateDataTimer.Tick += timerUpdateData_Tick;

            Setting = null;
            // TestInfo starts from a null source; consumers refresh through the TestInfo property
            // change raised by ResumeTest and UpdateTestSetting.
            TestInfo = new TestSummaryInfo(null);

            alarmHold = false;
            AlarmShowHold = false;
            AlarmSoundHold = false;

            // The display setting instance is created once here; Initialize only clears its
            // cursors and marks, and LoadDisplaySetting or ConstructDisplaySetting fill it when a
            // test opens.
            displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

            alarmSetted = false;
        }

        /// <summary>
        /// 初期化する
        /// </summary>
        public virtual void Initialize()
        {
            // Dropping the provider makes the next running OnExecute take its first branch and
            // build a new provider from the first data it receives.
            provider = null;

            // Both read pointers go back to -1, so the next polls ask the server from the start,
            // and timerCount 0 makes the very next tick run the every-fifth-tick work.
            readDataNo = -1;
            readMarkNo = -1;
            timerCount = 0;

            alarmHold = false;

            // alarmSetted is only refreshed when a setting exists; otherwise the previous value
            // stays and still gates UpdateTestAlarm in OnExecute.
            if (Setting != null)
            {
                alarmSetted = Setting.IsAlarmSetted();
            }
            AlarmShowHold = false;
            AlarmSoundHold = false; 

            //テンポラリレイ、ドリフト補正のON/OFFが外部変更された場合のために、表示設定のカーソルをリセットする
            //→表示に問い合わせされたタイミングで新しいIDでカーソルが更新される
            for (int i = 0; displaySetting != null && i < displaySetting.groups.Length; i++)
            {
                // Setting both cursors to -1 marks them unset, so the display assigns them again
                // the next time it asks for them.
                displaySetting.groups[i].cursorA = -1;
                displaySetting.groups[i].cursorB = -1;
            }

            // Marks kept in the display setting are reset together with the cursors, before any
            // marks of the newly opened or restarted run are fetched.
            displaySetting.ResetMarks();
        }

        /// <summary>
        /// テストを開く
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode OpenTest()
        {
            // s stays null when the service call fails, and the check below then skips the whole
            // setup.
            TestSetting s = null;
            ErrorCode result = ErrorCode.Suscess;
            // Online and offline tests get their setting from different places: the test service
            // for a server node, the server model's offline setting for the offline node.
            if (!IsOfflineData())
            {
                // Execute runs the lambda with a service client and returns an ErrorCode; the out
                // setting is written to the captured local s.
                result = TestServiceExecutor.Execute(client => client.OpenTest(Node.ID, Node.Type, out s));
            }
            //モバイルデータならテスト設定中のファイル名からフォルダを作業フォルダとする
            else
            {
                // Offline data has no service-side test, so the setting comes from the server
                // model and the data file's folder becomes WorkFolder for every later local read.
                s = ServerDataModel.OfflineTestSetting;
                WorkFolder = Path.GetDirectoryName(ServerDataModel.OfflineTestDataPath);
            }
            //テスト設定が読み込めたか
            if (result == ErrorCode.Suscess && s != null)
            {
                // The setting must be stored before Initialize, because Initialize reads
                // alarmSetted from it.
                Setting = s;
                Initialize();
                //表示設定ファイルをローカルに読み込む
                if (!LoadDisplaySetting())
                {
                    // Without a saved .pts display file, a default layout is built from the test's
                    // groups and channels instead.
                    ConstructDisplaySetting();
                }
                //モバイルデータならファイルを読み込む(Setterを経由しないので別途呼び出す)
                if (!IsOfflineData())
                {
                    // Only online tests poll the server; an offline test never starts the timer,
                    // so OnExecute never runs for it.
                    updateDataTimer.Start();
                }
                else
                {
                    // Finished is set later, at ContextIdle dispatcher priority, so the open
                    // sequence completes first; SetStatus then sees None to Finished and builds
                    // the history provider from the local file.
                    Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            SetStatus(TestRunStatus.Finished);
                        }), DispatcherPriority.ContextIdle, null);
                }
            }

            // MaxValue disables the start timeout in OnExecute until StartTest records a real
            // start time.
            testStartTime = DateTime.MaxValue;

            return result;
        }

        /// <summary>
        /// テストを閉じる
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode CloseTest()
        {
            ErrorCode result = ErrorCode.Suscess;
            // Pending block loads are cancelled and their tasks finalized before the test closes,
            // so no load keeps requesting data for a closed test.
            VirtualDataProvider virtualProvider = provider as VirtualDataProvider;
            if (virtualProvider != null)
            {
                virtualProvider.CancelEnsureDataLoadedAll();
                virtualProvider.FinalizeEnsureDataLoadedTasks();
            }
            // Offline tests never started the timer and have no service-side test, so only online
            // tests stop polling and call CloseTest.
            if (!IsOfflineData())
            {
                updateDataTimer.Stop();
                // The timer is stopped before the service close, so no tick can poll a test that
                // is being closed.
                result = TestServiceExecutor.Execute(client => client.CloseTest(Node.ID));
            }
            return result;
        }

        /// <summary>
        /// テストを開始する
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode StartTest()
        {
            // Files left by a previous run are deleted first, then Initialize resets pointers and
            // provider, so the first poll after start builds a fresh provider.
            ClearTestFolder();
            Initialize();
            // The outer assignment happens after Execute returns, so errorCode ends up holding
            // Execute's return value.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.StartTest(Node.ID));
            if (errorCode == ErrorCode.Suscess)
            {
                // Records when waiting for first data began; OnExecute turns the elapsed time into
                // progress against the 30 second timeout. For example, after 15 seconds it shows
                // 50.
                testStartTime = DateTime.Now;
                (Application.Current.MainWindow as IBusyIndicator)?.ShowProgressIndicator(Resource.IDS_TestReadyToStart);
            }
            return errorCode;
        }

        /// <summary>
        /// テストを終了する
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode StopTest()
        {
            // Only sends the request; this model's status changes later, when the next status poll
            // in OnExecute reads the new state and SetStatus handles the transition.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.StopTest(Node.ID));
            return errorCode;
        }

        /// <summary>
        /// テストを再開する
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode ResumeTest()
        {
            // Initialize drops the old provider before resuming, so the first data after the
            // resume rebuilds it.
            Initialize();
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.ResumeTest(Node.ID));
            if (errorCode == ErrorCode.Suscess)
            {
                //テスト開始時刻を取得する
                testStartTime = Setting.StartTime;
                // The end time goes back to MinValue, and TestInfo is raised so bindings on it
                // read the setting again.
                Setting.EndTime = DateTime.MinValue;
                OnPropertyChanged("TestInfo");

                (Application.Current.MainWindow as IBusyIndicator)?.ShowProgressIndicator(Resource.IDS_TestReadyToStart);
            }
            return errorCode;
        }

        /// <summary>
        /// テストを一時停止する
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode PauseTest()
        {
            // As with StopTest, the status change reaches this model only through polling.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.PauseTest(Node.ID));
            return errorCode;
        }

        /// <summary>
        /// テストを手動でトリガする
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode TriggerTest()
        {
            // Asks the service to fire the test's trigger now, passing 0 and null for the extra
            // arguments.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.TriggerTest(Node.ID, 0, null));
            return errorCode;
        }

        /// <summary>
        /// テストをキャンセルする
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode CancelTest()
        {
            // Sends the cancel request; any resulting transition is picked up by the next status
            // poll.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.CancelTest(Node.ID));
            return errorCode;
        }

        /// <summary>
        /// テストを初期化する
        /// </summary>
        /// <returns>エラーコード</returns>
        public virtual ErrorCode ResetTest()
        {
            // Sends the whole current Setting to the service, then calls Initialize whether or not
            // the call succeeded.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.ResetTest(Setting));
            Initialize();
            return errorCode;
        }

        /// <summary>
        /// データプロバイダを取得する
        /// </summary>
        /// <returns>データプロバイダ</returns>
        public IDataProvider GetDataProvider()
        {
            // Can be null before the first data arrives or after Initialize; callers check
            // OnDataProviderReady or null before use.
            return provider;
        }

        /// <summary>
        /// 表示設定を取得する
        /// </summary>
        /// <returns>表示設定</returns>
        public DisplaySetting GetDisplaySetting()
        {
            return displaySetting;
        }

        /// <summary>
        /// 表示設定を設定する
        /// </summary>
        /// <param name="setting">表示設定</param>
        public void SetDisplaySetting(DisplaySetting setting)
        {
            // Replaces the instance; marks, cursors and exports afterwards all use the new object.
            displaySetting = setting;
        }

        /// <summary>
        /// 機器通信状態リストを取得する
        /// </summary>
        /// <returns>機器通信状態</returns>
        public List<DeviceCommStatus> GetDeviceStatus()
        {
            // Returns the live list reference; UpdateDeviceStatusList replaces the list instead of
            // changing it, so a list held by a caller stays as it was.
            return deviceStatusList;
        }

        /// <summary>
        /// テストで使用している機器情報を取得する
        /// </summary>
        /// <returns>機器情報</returns>
        public List<DeviceSetting> GetDeviceInfo()
        {
            // Builds a new list on each call from the current Setting and the server's device
            // list.
            return MakeTestDeviceList();
        }

        /// <summary>
        /// マークを追加する
        /// </summary>
        /// <param name="dataNo">データNo</param>
        /// <param name="mark">マークの文字列</param>
        /// <param name="dataMark">マーク</param>
        /// <param name="groupMask">置き場所</param>
        /// <returns>エラーコード</returns>
        public ErrorCode AddMark(long dataNo, string mark, out DataMark dataMark, long groupMask = -1)
        {
            // By default the mark goes on the newest sample, NextNo - 1; any negative dataNo picks
            // this default. For example, NextNo 120 gives 119.
            long no = provider.NextNo - 1;
            if (dataNo >= 0)
            {
                no = dataNo;
            }
            // Sample time is the origin plus interval times number; with a 0.5 s interval and
            // number 119 it is 59.5 s after OriginTime. It goes into time, while dataTime takes
            // the current clock.
            DateTime time = provider.OriginTime.AddSeconds(provider.Interval * no);
            dataMark = new DataMark()
            {
                MarkNo = -1,
                dataNo = no,
                dataTime = System.DateTime.Now,
                groupMask = groupMask,
                time = time,
                label = mark
            };
            // A local copy is needed because C# lambdas cannot capture out parameters.
            DataMark sendMark = dataMark;
            // The mark is only sent to the server; provider marks grow through UpdateMark or
            // through the periodic GetTestMark poll in OnExecute.
            return TestServiceExecutor.Execute(client => client.AppendTestMark(Setting.ID, sendMark));
        }

        /// <summary>
        /// 指定の範囲内の置場・データNoのマークを削除する
        /// </summary>
        /// <param name="groupMask">置場</param>
        /// <param name="startDataNo">データNo</param>
        /// <param name="endDataNo">データNo</param>
        /// <returns>エラーコード</returns>
        public ErrorCode RemoveMark(long groupMask, long startDataNo, long endDataNo)
        {
            (provider as VirtualDataProvider)?.DeleteMarks(groupMask, startDataNo, endDataNo);
            // The block provider's marks in the range are deleted first, if it is block-based, and
            // then the server is asked to delete the same range for the test.
            return TestServiceExecutor.Execute(client => client.DeleteTestMark(Setting.ID, groupMask, startDataNo, endDataNo));
        }

        /// <summary>
        /// マークを更新する
        /// </summary>
        /// <param name="mark">マーク</param>
        /// <returns>エラーコード</returns>
        public ErrorCode UpdateMark(DataMark mark)
        {
            //時刻修正
            DateTime dataTime = new DateTime();
            // The stored dataTime is recomputed from the mark's data number through the provider,
            // and time takes the current clock.
            provider.GetTime(mark.dataNo, out dataTime);
            mark.dataTime = dataTime;
            mark.time = System.DateTime.Now;
            // The mark is added to the local provider before the server call, so the view shows it
            // even if the call fails.
            provider.AppendMark(mark);
            return TestServiceExecutor.Execute(client => client.AppendTestMark(Setting.ID, mark));
        }

        /// <summary>
        /// ローカルマークを更新する
        /// </summary>
        /// <param name="mark">マーク</param>
        /// <returns>エラーコード</returns>
        public ErrorCode UpdateLocalMark(DataMark mark)
        {
            // Changes only the display setting's local mark list; nothing is sent to the server.
            displaySetting.AddMark(mark);
            return ErrorCode.Suscess;
        }

        /// <summary>
        /// ローカルマークを追加する
        /// </summary>
        /// <param name="dataNo">データNo</param>
        /// <param name="mark">マークの文字列</param>
        /// <param name="dataMark">マーク</param>
        /// <param name="groupMask">置き場所</param>
        /// <returns>エラーコード</returns>
        public ErrorCode AddLocalMark(long dataNo, string mark, out DataMark dataMark, int groupMask = -1)
        {
            // Same default as AddMark: a negative dataNo means the newest sample, NextNo - 1.
            long no = provider.NextNo - 1;
            if (dataNo >= 0)
            {
                no = dataNo;
            }
            // Same time calculation as AddMark: origin plus interval times the data number.
            DateTime time = provider.OriginTime.AddSeconds(provider.Interval * no);
            dataMark = new DataMark()
            {
                MarkNo = -1,
                dataNo = no,
                dataTime = System.DateTime.Now,
                groupMask = groupMask,
                time = time,
                label = mark
            };
            // The mark number comes from the display setting's AddMark, which replaces the initial
            // -1.
            dataMark.MarkNo = displaySetting.AddMark(dataMark);
            return ErrorCode.Suscess;
        }

        /// <summary>
        /// ローカルマークを削除する
        /// </summary>
        /// <param name="groupMask">置場</param>
        /// <param name="startDataNo">データNo</param>
        /// <param name="endDataNo">データNo</param>
        public void RemoveLocalMark(long groupMask, long startDataNo, long endDataNo)
        {
            // Local-only deletion over the group mask and data range; the server and the provider
            // are not touched.
            displaySetting.DeleteMark(groupMask, startDataNo, endDataNo);

        }

        /// <summary>
        /// 警報をＡｃｋする。
        /// </summary>
        /// <returns>エラーコード</returns>
        public ErrorCode AckAlarm()
        {
            // Acknowledges the alarm for the whole test on the server; the local per-channel ack
            // is AckLocalAlarm, run when polling sees the hold clear.
            return TestServiceExecutor.Execute(client => client.AckTestAlarm(Setting.ID));
        }

        /// <summary>
        /// ブロックバッファへの読み込みを非同期に行う(共通)
        /// </summary>
        /// <param name="rangeA">開始位置</param>
        /// <param name="rangeB">終了位置</param>
        /// <param name="postAction">読み込み後のアクションデリゲート</param>
        public void LoadDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0)
        {
            VirtualDataProvider virtualProvider = provider as VirtualDataProvider;
            // Acts only for a block-based provider with gaps in the range; if the range is already
            // loaded or the provider is another type, postAction is not invoked at all.
            if (virtualProvider != null && virtualProvider.HasUnloadedData(rangeA, rangeB))
            {
                // Unlike the unloaded check above, ExecAllDataAction runs postAction only after
                // the download succeeds.
                ExecAllDataAction(rangeA, rangeB, postAction, requestSourceId);
            }
        }

        /// <summary>
        /// 全データに対する処理を行う
        /// </summary>
        /// <param name="action">行う処理</param>
        public void ExecAllDataAction(Action action, int requestSourceId = 0)
        {
            VirtualDataProvider virtualProvider = provider as VirtualDataProvider;
            // With no provider nothing runs, not even the action.
            if (provider == null)
            {
                return;
            }
            // Covers every sample held, from OriginNo through NextNo - 1; for example OriginNo 0
            // and NextNo 1000 give the range 0..999.
            ExecAllDataAction(virtualProvider.OriginNo, virtualProvider.NextNo - 1, action, requestSourceId);
        }

        /// <summary>
        /// 特定の範囲の全データに対する処理を行う
        /// </summary>
        /// <param name="rangeA">開始位置</param>
        /// <param name="rangeB">終了位置</param>
        /// <param name="action">行う処理</param>
        public virtual void ExecAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            VirtualDataProvider virtualProvider = provider as VirtualDataProvider;
            // If any block in the range is missing it is downloaded asynchronously and the action
            // runs afterwards; otherwise the action runs immediately on the calling thread.
            if (virtualProvider.HasUnloadedData(rangeA, rangeB))
            {
                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                // The tip text is looked up by resource name in this assembly's Resource table.
                ResourceManager resManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string tip = resManager.GetString("IDS_DownloadDataBlock");
                // EnsureDataLoadedAsync takes three callbacks, for progress, for the start of
                // loading and for completion with started, cancelled and succeed flags, plus the
                // request source id.
                virtualProvider.EnsureDataLoadedAsync(
                    rangeA,
                    rangeB,
                    progress =>
                    {
                        if (indicator != null)
                        {
                            indicator.UpdateProgressIndicator((int)progress, string.Empty);
                        }
                    },
                    () =>
                    {
                        if (indicator != null)
                        {
                            indicator.ShowProgressIndicator(tip);
                        }
                    },
                    (started, cancelled, succeed) =>
                    {
                        // The indicator is only hidden if loading actually started, matching the
                        // start callback that showed it.
                        if (started)
                        {
                            if (indicator != null)
                            {
                                indicator.HideProgressIndicator();
                            }
                        }
                        // A cancelled load drops the action silently; neither the action nor an
                        // error dialog runs.
                        if (!cancelled)
                        {
                            // The rest runs on the application dispatcher, because it shows
                            // dialogs and the action usually touches UI-bound state.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!succeed)
                                {
                                    // Open windows are scanned for a CustomDialog already titled
                                    // with the error caption, so repeated failed loads do not
                                    // stack several identical error dialogs.
                                    bool isAlreadyShowed = false;
                                    string dialogTitle = ResourceHelper.Helper.GetString("IDS_Error");
                                    for (int i = 0; i < Application.Current.Windows.Count && !isAlreadyShowed; i++)
                                    {
                                        Window window = Application.Current.Windows[i];
                                        isAlreadyShowed = window is CustomDialog && window.Title == dialogTitle;
                                    }
                                    if (!isAlreadyShowed)
                                    {
                                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DownloadFailed);
                                    }
                                    // After a failed load the action is skipped.
                                    return;
                                }
                                if (action != null)
                                {
                                    action();
                                }
                            }));
                        }
                    },
                    requestSourceId
                    );
            }
            else
            {
                // Fully loaded ranges run the action synchronously, before this method returns.
                action();
            }
        }

        /// <summary>
        /// テストが終了したかどうかを返す
        /// </summary>
        /// <returns>判定結果</returns>
        public bool IsTestFinished()
        {
            // Uses the cached status, which can lag the server by up to one status poll.
            return TestRunnerStatusHelper.IsTestFinished(TestStatus);
        }

        /// <summary>
        /// テスト中かどうかを返す
        /// </summary>
        /// <returns>判定結果</returns>
        public bool IsTestRunning()
        {
            // Same cached status as IsTestFinished; polling, alarm checks and block requests all
            // branch on this.
            return TestRunnerStatusHelper.IsTestRunning(TestStatus);
        }

        /// <summary>
        /// 時間軸範囲情報から、スクロールの制限値を計算する
        /// </summary>
        /// <param name="interval">データの周期</param>
        /// <param name="historyMode">データ管理モード(履歴モード)</param>
        /// <param name="minScale">最小スケール</param>
        /// <param name="maxScale">最大スケール</param>
        public void CalcMinMaxScale(double interval, bool historyMode, out int minScale, out int maxScale)
        {
            //周期は秒
            if (interval <= 0.01)
            {
                // The interval is in seconds and is split into three bands: up to 0.01, up to 0.1,
                // and above. For example, 0.05 falls in the middle band and gives -10..10000.
                // historyMode does not affect the result.
                minScale = 1;              //2000  ミリ秒/枡
                maxScale = 100000;         //5
            }
            else if (interval <= 0.1)
            {
                minScale = -10;            //10000ミリ秒/枡
                maxScale = 10000;            //10秒/枡
            }
            else
            {
                minScale = -20;               //20000ミリ秒/枡
                maxScale = 10000;                //10秒/枡
            }
        }

        /// <summary>
        /// 時間軸範囲情報をスクロールの制限値内に丸める
        /// </summary>
        /// <param name="setting">表示設定</param>
        /// <param name="minScale">最小スケール</param>
        /// <param name="maxScale">最大スケール</param>
        public void LimitScale(DisplaySetting setting, int minScale, int maxScale)
        {
            for (int i = 0; i < setting.groups.Length; i++)
            {
                GroupSetting group = setting.groups[i];
                // Each group's dataPerLine is clamped into [minScale, maxScale]; for example, with
                // -10..10000 a value of -25 becomes -10, and 20000 becomes 10000.
                if (group.dataPerLine < minScale)
                {
                    group.dataPerLine = minScale;
                }
                if (group.dataPerLine > maxScale)
                {
                    group.dataPerLine = maxScale;
                }
            }
        }

        /// <summary>
        /// バイナリーファイルを出力する
        /// </summary>
        /// <remarks>PTSファイルとPTFファイルに分ける</remarks>
        /// <param name="path">出力パス</param>
        public virtual void ExportBinary(string path)
        {
            // The test setting is written to the given path, and the mark and data files go beside
            // it with .pts and .ptf extensions via Path.ChangeExtension.
            Setting.SaveToBinaryFile(path);

            //pts
            //データの終了後にマークを追加したらExport時には出力ファイルにマークがないので、
            //マークのマスターファイルもエクスポート
            string markPath = Path.ChangeExtension(path, ".pts");
            // Marks are copied into a clone, so the live display setting is not changed by the
            // export.
            DisplaySetting exportDisplaySetting = DisplaySetting.Clone(displaySetting, false);
            // Provider marks are read by index; any index for which GetMark returns false is
            // skipped.
            for (int i = 0; i < provider.MarkNum; i++)
            {
                DataMark mark = new DataMark();
                if (provider.GetMark(i, ref mark))
                {
                    exportDisplaySetting.AddMark(mark);
                }
            }
            // The .pts is written synchronously, before any data file.
            exportDisplaySetting.Save(markPath);
            ////pts

            //ptf
            string binaryFilePath = Path.ChangeExtension(path, ".ptf");
            // The .ptf data is written only once every sample is loaded, and then on a background
            // worker, so this method can return before the file exists.
            ExecAllDataAction(() =>
            {
                SaveBinaryDataFileAsync(binaryFilePath);
            });
            //ptf
        }
        /// <summary>
        /// バイナリーファイル出力（ローカルコピー用 履歴一覧画面で使用）
        /// </summary>
        /// <remarks>PTSファイルとPTFファイルに分ける</remarks>
        /// <param name="path">出力パス</param>
        public virtual bool ExportBinaryFiles(string path)
        {
            bool ret = false;

            // Both folders are built by appending the setting's relative path to a base folder:
            // the export path's directory and the local data folder.
            string exportDir = Path.GetDirectoryName(path) + Setting.MakeRelativeFilePath();
            string localDir = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
            try
            {
                Setting.SaveToBinaryFile(path);
                if (!Directory.Exists(exportDir))
                {
                    Directory.CreateDirectory(exportDir);
                }
                // Only files at the top of the local folder are copied. File.Copy without
                // overwrite throws if a target already exists, and the catch below turns that into
                // false.
                foreach (string textFilePath in Directory.GetFiles(localDir))
                {
                    string textFileName = Path.GetFileName(textFilePath);
                    string exportPath = Path.Combine(exportDir, textFileName);
                    File.Copy(textFilePath, exportPath);
                }
                // true only when the setting and every file were written; any exception returns
                // false without logging.
                ret = true;
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// ＣＳＶ形式でデータを出力する
        /// </summary>
        /// <param name="csvSetting">CSV設定</param>
        /// <param name="cursorA">カーソルＡ</param>
        /// <param name="cursorB">カーソルＢ</param>
        /// <param name="skipDataNum">データNo を何個分スキップするか</param>
        /// <param name="stepDataNum">何個ごとの形式で出力するか</param>
        public virtual void ExportCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum)
        {
            //カーソル範囲外のデータ出力の場合
            if (!csvSetting.isCursorData)
            {
                // When cursor data is not requested, the cursors are widened to every sample held,
                // OriginNo through NextNo - 1.
                cursorA = provider.OriginNo;
                cursorB = provider.NextNo - 1;
            }
            //カーソル範囲を入れて出力データを準備する
            ExecAllDataAction(cursorA, cursorB, new Action(() =>
            {
                // Runs after the range is loaded and starts the CSV worker; the
                // csvSetting.finished flag tells when writing has ended.
                SaveCSVDataFileAsync(csvSetting, cursorA, cursorB, skipDataNum, stepDataNum);
            }));
        }

        /// <summary>
        /// 統計処理の範囲が広すぎて全データを直接処理できないとき、ブロックデータ単位で処理するかどうかと
        /// 1回に読み込むデータ数を取得する。
        /// 後々のためにメモリ総量的な観点から見直し予定。
        /// 今はとりあえず大きすぎないようにそれっぽい値で。
        /// </summary>
        /// <returns>1回に読み込むデータ数</returns>
        public static int GetProcessDataNumCapacity()
        {
            // Reads the ProcessDataNumCapacity key from the application's config appSettings.
            string processDataNumCapacity = System.Configuration.ConfigurationManager.AppSettings["ProcessDataNumCapacity"];
            int defaultValue = 1000000000;
            // A failed TryParse sets result to 0, but defaultValue keeps 1000000000. So "250000"
            // returns 250000, while a missing key or "abc" returns 1000000000.
            int result = 1000000000;
            if (!string.IsNullOrEmpty(processDataNumCapacity) && int.TryParse(processDataNumCapacity, out result))
            {
                defaultValue = result;
            }
            return defaultValue;
        }

        /// <summary>
        /// 統計値を出す
        /// </summary>
        /// <param name="groupNo">どの置場で統計を出すか</param>
        /// <param name="cursorA">どの範囲で統計値をだすか(開始データNo)</param>
        /// <param name="cursorB">どの範囲で統計値をだすか(終了データNo)</param>
        /// <param name="postAction">処理後に結果を受け取るデリゲート</param>
        public void GenerateStatistic(int groupNo, long cursorA, long cursorB, Action<List<StatisticResult>> postAction)
        {
            // Polling is paused so no new samples are appended while statistics are computed; the
            // callback resumes it after postAction. Both calls do nothing unless the test is
            // running.
            PauseUpdateData(true);
            ExecAllDataAction(cursorA, cursorB, new Action(() =>
            {
                // Statistics run only after the range has been loaded.
                GenerateStatisticAysnc(groupNo, cursorA, cursorB, new Action<List<StatisticResult>>(results =>
                {
                    postAction(results);
                    PauseUpdateData(false);
                }));
            }));
        }

        /// <summary>
        /// データ更新を一時停止する
        /// </summary>
        /// <param name="pause">一時停止かどうか</param>
        public void PauseUpdateData(bool pause)
        {
            // Only a running test has an active timer to pause; in any other state the call does
            // nothing.
            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                if (pause)
                {
                    updateDataTimer.Stop();
                }
                else
                {
                    updateDataTimer.Start();
                }
            }
        }

        #region protected
        /// <summary>
        /// マークのデータ番号・グループをオフセットデータに合わせて、調整する
        /// </summary>
        /// <param name="mark">マーク</param>
        /// <param name="offsetNo">オフセットデータ番号</param>
        /// <param name="groupMask">グループ・位置</param>
        /// <returns>変更されたマーク</returns>
        protected DataMark ConvertDataMark(DataMark mark, long offsetNo, long groupMask)
        {
            // The data number is made relative to offsetNo; for example, 1500 with offset 1000
            // becomes 500.
            mark.dataNo -= offsetNo;
            mark.groupMask = groupMask;

            double offset;
            long arrow;
            string label;
            bool autoZoom, fixWidth;
            // If the label encodes cursor parameters, its arrow position is shifted by the same
            // offset and the label is rebuilt, keeping arrow and data number consistent.
            if (DataMarkHelper.TryParseMarkCursorParam(mark.label, out arrow, out label, out offset, out autoZoom, out fixWidth))
            {
                mark.label = DataMarkHelper.MakeMarkCursorParam(arrow - offsetNo, label, offset, autoZoom, fixWidth);
            }

            return mark;
        }

        /// <summary>
        /// テスト設定をサーバーに保存する
        /// </summary>
        /// <returns>保存できたかどうか</returns>
        public virtual bool StoreTestSetting()
        {
            // The base class stores nothing and reports false; subclasses that can save a setting
            // override this.
            return false;
        }

        /// <summary>
        /// ＣＳＶ形式でデータを出力する
        /// </summary>
        /// <param name="csvSetting">CSV設定</param>
        /// <param name="startNo">カーソル開始位置</param>
        /// <param name="endNo">カーソル終了位置</param>
        /// <param name="skipDataNum">データNo を何個分スキップするか</param>
        /// <param name="stepDataNum">何個ごとの形式で出力するか</param>
        protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, long startNo, long endNo, int skipDataNum, int stepDataNum)
        {
            bool created = false;
            // Only block-based providers are exported; for any other provider nothing starts and
            // false is returned.
            if ((provider as VirtualDataProvider) != null)
            {
                ResourceManager resManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string tip = resManager.GetString("IDS_SaveDataBlock");
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;
                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                if (indicator != null)
                {
                    indicator.ShowProgressIndicator(tip);
                }
                work.DoWork += (s, args) =>
                {
                    // SaveCSVDataFile runs on the worker thread and reports percent progress
                    // through the worker.
                    args.Result = SaveCSVDataFile(work, csvSetting, startNo, endNo, skipDataNum, stepDataNum);
                };
                work.ProgressChanged += (sender, e) =>
                {
                    if (indicator != null)
                    {
                        indicator.UpdateProgressIndicator(e.ProgressPercentage, string.Empty);
                    }
                };
                work.RunWorkerCompleted += (s, args) =>
                {
                    if (indicator != null)
                    {
                        indicator.HideProgressIndicator();
                    }
                    // A failed export shows an error dialog unless the setting asks for silence.
                    if (!(bool)args.Result && !csvSetting.silent)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CreateFailed);
                    }
                    // finished is set after every run, whether it succeeded or failed, so code
                    // waiting on the setting can tell that the worker ended.
                    csvSetting.finished = true;
                };
                work.RunWorkerAsync();
                // true only means the worker was started, not that the file was written.
                created = true;
            }
            return created;
        }
        /// <summary>
        /// バイナリファイルに出力する
        /// </summary>
        /// <param name="path">出力パス</param>
        protected bool SaveBinaryDataFileAsync(string path)
        {
            bool created = false;
            // Same rule as the CSV export: without a block-based provider nothing starts and false
            // is returned.
            if ((provider as VirtualDataProvider) != null)
            {
                ResourceManager resManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string tip = resManager.GetString("IDS_SaveDataBlock");
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;
                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                if (indicator != null)
                {
                    indicator.ShowProgressIndicator(tip);
                }
                work.DoWork += (s, args) =>
                {
                    // SaveBinaryDataFile writes in chunks on the worker thread and reports
                    // progress after each chunk.
                    args.Result = SaveBinaryDataFile(work, path);
                };
                work.ProgressChanged += (sender, e) =>
                {
                    if (indicator != null)
                    {
                        indicator.UpdateProgressIndicator(e.ProgressPercentage, string.Empty);
                    }
                };
                work.RunWorkerCompleted += (s, args) =>
                {
                    if (indicator != null)
                    {
                        indicator.HideProgressIndicator();
                    }
                    // Unlike the CSV path, a binary failure always shows an error dialog.
                    if (!(bool)args.Result)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.SaveFailed);
                    }
                };
                work.RunWorkerAsync();
                created = true;
            }
            return created;
        }

        /// <summary>
        /// 統計処理の範囲が広すぎて全データを直接処理できないとき、ブロックデータ単位で処理する
        /// </summary>
        /// <param name="groupNo">どの置場で統計を出すか</param>
        /// <param name="cursorA">どの範囲で統計値をだすか(開始データNo)</param>
        /// <param name="cursorB">どの範囲で統計値をだすか(終了データNo)</param>
        /// <param name="postAction">ブロック単位で統計値を出すメソッド</param>
        public void GenerateStatisticAysnc(int groupNo, long cursorA, long cursorB, Action<List<StatisticResult>> postAction)
        {
            string statisticsTip = Resource.IDS_GeneratingStatistics;
            //統計処理の実行元はUI
            BackgroundWorker worker = new BackgroundWorker();
            IBusyIndicator indicator = null;
            // A progress indicator is shown only above 50000 samples. System.Math.Abs is used so the size
            // check works when the cursors are reversed; they are swapped later inside the worker.
            if (System.Math.Abs(cursorB - cursorA + 1) > Convert.ToInt64(50000))
            {
                // Small ranges run without an indicator or progress reports, so short statistics
                // do not flash a dialog.
                indicator = Application.Current.MainWindow as IBusyIndicator;
                worker.WorkerReportsProgress = true;
            }
            else
            {
                worker.WorkerReportsProgress = false;
            }

            //処理部分自体は非常に短い時間で終了するので非同期でやる必要はあまりない
            worker.DoWork += (s, args) =>
            {
                // The captured cursors are swapped inside the worker so the calculation always
                // runs low to high; for example, A 900 and B 100 become 100..900.
                if (cursorA > cursorB)
                {
                    long temp = cursorA;
                    cursorA = cursorB;
                    cursorB = temp;
                }
                List<StatisticResult> results = new List<StatisticResult>();
                if (indicator != null)
                {
                    // With an indicator, percent progress from the calculation is forwarded
                    // through ReportProgress to the UI thread.
                    GenerateStatisticSync(groupNo, cursorA, cursorB, out results, (progress) =>
                    {
                        worker.ReportProgress(progress);
                    });
                }
                else
                {
                    GenerateStatisticSync(groupNo, cursorA, cursorB, out results, null);
                }
                args.Result = results;
            };
            worker.ProgressChanged += (sender, args) =>
            {
                if (indicator != null)
                {
                    indicator.UpdateProgressIndicator(args.ProgressPercentage, string.Empty);
                }
            };
            worker.RunWorkerCompleted += (sender, args) =>
            {
                // The indicator is hidden only when a postAction exists, and the result list
                // reaches it on the UI thread.
                if (postAction != null)
                {
                    if (indicator != null)
                    {
                        indicator.HideProgressIndicator();
                    }
                    List<StatisticResult> resultList = args.Result as List<StatisticResult>;
                    postAction(resultList);
                }
            };
            // The indicator is shown before the worker starts, so it is visible from the first
            // progress report.
            if (indicator != null)
            {
                indicator.ShowProgressIndicator(statisticsTip);
            }

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// One DataStatistics instance computes the result for the chosen group over the closed
        /// range, so the list always holds exactly one entry.
        /// </summary>
        private void GenerateStatisticSync(int groupNo, long cursorA, long cursorB, out List<StatisticResult> statisticResults, Action<int> reportProgress)
        {
            statisticResults = new List<StatisticResult>();
            long doneDataNum = 0;
            // The progress total is samples times valid waves; for example, range 0..9999 with 4
            // valid waves gives 40000 values.
            long dataAll = (cursorB - cursorA + 1) * displaySetting.groups[groupNo].GetValidUsedWaveNum();
            {
                DataStatistics statistic = new DataStatistics();
                statistic.Setup(1, provider, groupNo, displaySetting);
                statisticResults.Add(statistic.GenerateStatisticResult(cursorA, cursorB, ref doneDataNum, dataAll, reportProgress, false));
            }
        }
        #endregion

        /// <summary>
        /// テスト実行中のデータ取得
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void timerUpdateData_Tick(object sender, EventArgs e)
        {
            // The timer is stopped during OnExecute, so slow service calls cannot cause
            // overlapping ticks; it restarts after OnExecute returns.
            updateDataTimer.Stop();

            OnExecute();

            updateDataTimer.Start();
        }

        /// <summary>
        /// 定周期処理
        /// </summary>
        protected virtual void OnExecute()
        {
            ErrorCode errorCode = ErrorCode.Suscess;

            //テスト中
            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                // Each request starts at readDataNo, which is -1 before the first data; endNo -1
                // lets the server decide where the range ends.
                long startNo = readDataNo;
                long endNo = -1;
                bool hasNewData = false;

                //テスト当初はテストサーバーの情報のみでインスタンスを構築する
                if (provider == null || provider.DataNum == 0)
                {
                    //プロバイダオブジェクト作成用の情報取得
                    MemDataProvider data = null;
                    // While there is no provider, or the provider holds no samples, data is
                    // fetched as a full in-memory provider, which also carries tags, origin and
                    // interval.
                    errorCode = GetTestData(Setting.ID, ref startNo, ref endNo, out data);
                    if (errorCode == ErrorCode.Suscess)
                    {
                        // Before any samples exist, an empty block provider is built from the
                        // test's metadata so views can bind early; the provider then has DataNum
                        // 0, so this branch repeats until data arrives.
                        if (data == null && provider == null)
                        {
                            SetupEmptyDataProvider();
                        }
                        //取得できない場合もある
                        if (data != null)
                        {
                            // The read pointer moves one past the last number returned; for
                            // example, endNo 49 means the next request starts at 50.
                            readDataNo = endNo + 1;

                            //テスト開始時
                            if (provider == null)
                            {
                                // The first chunk both defines the provider's tags and timing and
                                // becomes its first data.
                                provider = ConstructRealtimeDataProvider(data);
                                provider.AppendData(data);

                                //データプロバイダ作成通知
                                if (OnDataProviderReady != null)
                                {
                                    // Listeners are told the provider exists; the empty-provider
                                    // path raised this already when it built its placeholder.
                                    OnDataProviderReady(this, null);
                                }
                            }
                            else
                            {
                                // An empty placeholder provider receives the first data directly.
                                provider.AppendData(data);
                            }
                            //開始
                            testStartTime = DateTime.MaxValue;
                            // hasNewData makes OnDataUpdated fire at the end of this tick.
                            hasNewData = true;
                        }
                    }
                    // Still no provider means the test has produced no data yet, so start-timeout
                    // handling runs.
                    if (provider == null)
                    {
                        IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                        // With testStartTime at MaxValue the elapsed time is negative, so the
                        // timeout never fires and the progress below is negative and skipped.
                        if (DateTime.Now - testStartTime > testStartTimeout)
                        {
                            if (indicator != null)
                            {
                                indicator.HideProgressIndicator();
                            }
                            if (OnTestStartTimeout != null)
                            {
                                OnTestStartTimeout(this, null);
                            }
                            // Resetting to MaxValue makes the timeout fire only once per start.
                            testStartTime = DateTime.MaxValue;
                        }
                        else
                        {
                            // Progress is elapsed seconds as a percent of the 30 second timeout;
                            // for example, 15 seconds gives 50.
                            int progress = (int)((DateTime.Now - testStartTime).TotalSeconds * 100 / testStartTimeout.TotalSeconds);
                            // Data was read before, for example when the provider is missing for
                            // another reason, so the start indicator is only hidden.
                            if (readDataNo >= 0)
                            {
                                if (indicator != null)
                                {
                                    indicator.HideProgressIndicator();
                                }
                            }
                            else
                            {
                                if (progress >= 0 && indicator != null)
                                {
                                    indicator.UpdateProgressIndicator(progress, string.Empty);
                                }
                            }
                        }
                    }
                }
                //テスト中（新規データ）	
                else
                {
                    //生バイナリデータ
                    byte[] buffer = null;
                    // Later polls fetch raw bytes from readDataNo; the server can return a
                    // different start and end, which are written back here.
                    errorCode = GetTestRawData(Setting.ID, ref startNo, ref endNo, out buffer);
                    if (errorCode == ErrorCode.Suscess &&
                        endNo >= startNo &&
                        buffer != null && buffer.Length > 0)
                    {
                        // The end of the server range is kept so the read pointer advances past it
                        // even if the gap fill below runs.
                        long curEndNo = endNo;
                        //データブロック欠落がおきていれば、テスト中のファイルからリードしてバッファリングする
                        if (startNo > readDataNo)
                        {
                            // A start later than readDataNo means the server skipped samples; for
                            // example, readDataNo 100 and startNo 130 make 100..129 come from the
                            // test's data file first, keeping the provider contiguous.
                            long oldEndNo = startNo - 1;
                            long oldStartNo = readDataNo;
                            byte[] oldBuffer = null;
                            if (OnReqBlockDataFromFile(this, ref oldStartNo, ref oldEndNo, out oldBuffer) && 
                                oldEndNo >= oldStartNo && 
                                oldBuffer != null)
                            {
                                int index = 0;
                                for (long cursor = oldStartNo; cursor <= oldEndNo && index < oldBuffer.Length; cursor++)
                                {
                                    // AppendData consumes one sample's bytes at index and advances
                                    // it; the loop ends at the range end or when the buffer is
                                    // exhausted.
                                    provider.AppendData(cursor, oldBuffer, ref index);
                                }
                            }
                        }
                        int cursorB = 0;
                        for (long cursor = startNo; cursor <= endNo && cursorB < buffer.Length; cursor++)
                        {
                            // New samples are appended in order after any gap fill, so data
                            // numbers stay ascending.
                            provider.AppendData(cursor, buffer, ref cursorB);
                        }
                        // The pointer jumps to one past the server's end even if the buffer held
                        // fewer samples than the range.
                        readDataNo = curEndNo + 1;
                        hasNewData = true;
                    }
                }
                if (errorCode == ErrorCode.Suscess && hasNewData)
                {
                    // Listeners redraw only when this tick appended samples.
                    if (OnDataUpdated != null)
                    {
                        OnDataUpdated(this, null);
                    }
                }
            }
            //テスト中/テスト終了後
            if (TestRunnerStatusHelper.IsTestRunning(testStatus) ||
                TestRunnerStatusHelper.IsTestFinished(testStatus))
            {
                //5回操作ごとに行う
                if (timerCount % 5 == 0)
                {
                    //マーク
                    if (errorCode == ErrorCode.Suscess && provider!=null)
                    {
                        // Marks are polled from readMarkNo, whether the test is running or
                        // finished, but only on every fifth tick and only once a provider exists.
                        int startIndex = readMarkNo;
                        int endIndex = -1;
                        List<DataMark> marks;
                        errorCode = GetTestMark(Setting.ID, ref startIndex, ref endIndex, out marks);
                        if (errorCode == ErrorCode.Suscess && marks != null && marks.Count > 0)
                        {
                            // The mark pointer moves past the last index returned, so each server
                            // mark is appended only once.
                            readMarkNo = endIndex + 1;
                            // The new marks' index range is reported; for example, a provider with
                            // 3 marks that receives 2 more reports 3..4.
                            int startMarkNo = provider.MarkNum;
                            for (int i = 0; i < marks.Count; i++)
                            {
                                provider.AppendMark(marks[i]);
                            }
                            int endMarkNo = provider.MarkNum - 1;
                            if (OnMarkUpdated != null)
                            {
                                OnMarkUpdated(this, startMarkNo, endMarkNo);
                            }
                        }
                    }
                }
            }

            //5回操作ごとに行う
            if (timerCount % 5 == 0)
            {
                //状態
                if (errorCode == ErrorCode.Suscess)
                {
                    // About every half second plus call time, the status is read and assigned
                    // through TestStatus, so SetStatus handles transitions here; a failure skips
                    // the later steps of this tick.
                    errorCode = UpdateTestStatus();
                }
                //警報
                if (errorCode == ErrorCode.Suscess && TestRunnerStatusHelper.IsTestRunning(testStatus) && alarmSetted)
                {
                    // Alarm hold is polled only for running tests whose setting defines alarms.
                    errorCode = UpdateTestAlarm();
                }
                //機器状態
                if (errorCode == ErrorCode.Suscess && TestRunnerStatusHelper.IsTestRunning(testStatus))
                {
                    // Device communication state is polled only while running; listeners are told
                    // only when the list differs.
                    errorCode = UpdateDeviceStatusList();
                }
            }
            //カウンタ更新
            timerCount++;
        }

        /// <summary>
        /// テストステータスを設定する
        /// </summary>
        /// <param name="status">テストステータス</param>
        private void SetStatus(TestRunStatus status)
        {
            // Nothing runs unless the status actually changes.
            TestRunStatus oldStatus = testStatus;
            testStatus = status;

            if (oldStatus != status)
            {
                //テスト完了
                if (oldStatus == TestRunStatus.None && TestRunnerStatusHelper.IsTestFinished(status))
                {
                    //履歴データプロバイダを構築(状態取得前にサーバ側で削除されると実施できない)
                    IDataProvider newProvider = null;
                    // A test first seen as finished right after open, including the offline path
                    // through OpenTest, gets a history provider built from its data file. Success
                    // with a null provider changes nothing, and a failure shows the error.
                    ErrorCode errorCode = ConstructHistoryDataProvider(out newProvider);
                    if (errorCode == ErrorCode.Suscess && newProvider != null)
                    {
                        provider = newProvider;
                        // PostLoadDataFile installs the provider and raises the ready, updated and
                        // mark callbacks.
                        PostLoadDataFile(provider);
                    }
                    else if (errorCode != ErrorCode.Suscess)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
                    }
                }
                //テスト開始
                //テストがテスト停止中に、テスト開始以上の値を取る可能性あり
                if (TestRunnerStatusHelper.IsTestCreated(oldStatus) && TestRunnerStatusHelper.IsTestRunning(status))
                {
                    //テスト状態変更通知（テスト停止中⇒テスト開始ならば）
                    UpdateTestSetting();
                }
                //テスト終了
                if (TestRunnerStatusHelper.IsTestRunning(oldStatus) && TestRunnerStatusHelper.IsTestFinished(status))
                {
                    //テスト状態変更通知
                    UpdateTestSetting();
                    //表示設定ファイル保存(テストサーバー上に)
                    if (provider != null)
                    {
                        // The display setting is saved only if a provider exists, so a test that
                        // ended before any data writes no .pts.
                        SaveDisplaySetting();
                    }
                }
                //テスト停止
                if (TestRunnerStatusHelper.IsTestRunning(oldStatus) && TestRunnerStatusHelper.IsTestCreated(status))
                {
                    // This is the running-to-created transition, which is a stop.
                    IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                    //テスト開始待ち中に停止された場合はインジケータを閉じる
                    if (testStartTime != System.DateTime.MaxValue)
                    {
                        // A stop while still waiting for first data also closes the start progress
                        // indicator.
                        if (indicator != null)
                        {
                            indicator.HideProgressIndicator();
                        }
                    }
                    // Clearing the start time disables the start timeout until the next StartTest.
                    testStartTime = System.DateTime.MaxValue;
                }
                // Any return from running or finished to the created state, for example after
                // ResetTest or a stop, runs Initialize so the next run starts with no provider and
                // fresh pointers.
                if (TestRunnerStatusHelper.IsTestRunning(oldStatus) ||
                    TestRunnerStatusHelper.IsTestFinished(oldStatus))
                {
                    //テスト未実施の状態への移行を検出して初期化する
                    if (TestRunnerStatusHelper.IsTestCreated(status))
                    {
                        Initialize();
                    }
                }

                //通知
                if (oldStatus != status && OnStatusChanged != null)
                {
                    // Listeners are told last, so they see the provider and setting already
                    // updated by the branches above.
                    OnStatusChanged(this, oldStatus, status);
                }
            }
        }

        /// <summary>
        /// テストデータを取得する
        /// </summary>
        /// <param name="testID">テストID</param>
        /// <param name="startNo">開始データIndex</param>
        /// <param name="endNo">終了データIndex</param>
        /// <param name="data">データ</param>
        /// <returns>エラーコード</returns>
        private ErrorCode GetTestData(long testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            // The ref and out parameters are copied to locals because lambdas cannot capture them,
            // and they are written back only on success, so the caller's values stay unchanged on
            // failure.
            data = null;
            long s = startNo;
            long e = endNo;
            MemDataProvider d = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => client.GetTestData(Setting.ID, ref s, ref e, out d));
            if (errorCode == ErrorCode.Suscess)
            {
                // On success the server's actual range replaces the requested one.
                startNo = s;
                endNo = e;
                data = d;
            }
            return errorCode;
        }

        private ErrorCode GetTestRawData(long testID, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            // Same copy-in, copy-out pattern as GetTestData, but for a raw byte buffer of
            // consecutive samples.
            dataBuf = null;
            long s = startNo;
            long e = endNo;
            byte[] buf = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => client.GetTestRawData(Setting.ID, ref s, ref e, out buf));
            if (errorCode == ErrorCode.Suscess)
            {
                startNo = s;
                endNo = e;
                dataBuf = buf;
            }
            return errorCode;
        }

        /// <summary>
        /// テストデータの範囲を取得する
        /// </summary>
        /// <param name="testID">テストID</param>
        /// <param name="startNo">開始データIndex</param>
        /// <param name="endNo">終了データIndex</param>
        /// <returns>エラーコード</returns>
        private ErrorCode GetTestDataRange(long testID, out long startNo, out long endNo)
        {
            // Both outputs are -1 unless the call succeeds.
            startNo = -1;
            endNo = -1;
            long s = -1, e = -1;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => client.GetTestDataRange(Setting.ID, ref s, ref e));
            if (errorCode == ErrorCode.Suscess)
            {
                startNo = s;
                endNo = e;
            }
            return errorCode;
        }

        /// <summary>
        /// テストマーク情報を取得する
        /// </summary>
        /// <param name="testID">テストID</param>
        /// <param name="startIndex">開始マークIndex</param>
        /// <param name="endIndex">終了マークIndex</param>
        /// <param name="marks">マーク情報</param>
        /// <returns>エラーコード</returns>
        private ErrorCode GetTestMark(long testID, ref int startIndex, ref int endIndex, out List<DataMark> marks)
        {
            // Same pattern for marks; the list is passed by reference to the service call.
            marks = null;
            int s = startIndex;
            int e = endIndex;
            List<DataMark> markList = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => client.GetTestMark(Setting.ID, ref s, ref e, ref markList));
            if (errorCode == ErrorCode.Suscess)
            {
                startIndex = s;
                endIndex = e;
                marks = markList;
            }
            return errorCode;
        }

        /// <summary>
        /// テスト状態を更新する
        /// </summary>
        /// <returns>エラーコード</returns>
        public ErrorCode UpdateTestStatus()
        {
            TestRunStatus status = TestRunStatus.None;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.GetTestStatus(Setting.ID, out status));
            if (errorCode == ErrorCode.Suscess)
            {
                // Goes through the property setter, so a changed status runs SetStatus.
                TestStatus = status;
            }
            return errorCode;
        }

        /// <summary>
        /// テスト警報を更新する
        /// </summary>
        /// <returns>エラーコード</returns>
        private ErrorCode UpdateTestAlarm()
        {
            bool hold = false;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.GetTestAlarmHold(Setting.ID, out hold));
            if (errorCode == ErrorCode.Suscess)
            {
                //警報監視中の場合、取りこぼしを防ぐため、状態を局所的に細かく保持する
                //タスクトレイ通知アイコン制御と警報音再生の保持にのみ使用する
                if (!alarmHold && hold)
                {
                    // A new alarm hold, off before and on now, sets both local hold flags and
                    // notifies listeners once, so an alarm that starts between polls is not
                    // missed.
                    AlarmShowHold = true;
                    AlarmSoundHold = true;
                    if (OnAlarmStatusChanged != null)
                    {
                        OnAlarmStatusChanged(this, null);
                    }
                }
                //前回監視から、警報がおさまったら、端末ごとの最新警報状態をAckする
                //つまり画面を閉じる以外の方法で警報状態がクリアされる
                if (alarmHold && !hold)
                {
                    // When the server hold clears, the local provider alarms are acknowledged too,
                    // so the local state clears without the user closing the alarm view.
                    AckLocalAlarm();
                }
                // Stored for edge detection on the next poll.
                alarmHold = hold;
            }
            return errorCode;
        }

        /// <summary>
        /// テスト機器状態リストを更新する
        /// </summary>
        /// <returns>エラーコード</returns>
        public ErrorCode UpdateDeviceStatusList()
        {
            List<DeviceCommStatus> statuses = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => client.GetTestDevState(Setting.ID, out statuses));
            if (errorCode == ErrorCode.Suscess)
            {
                //データに変化があった場合のみ通知
                bool notice = deviceStatusList.Count != statuses.Count;
                // Elements at the same index are compared with !=, stopping at the first
                // difference; a change in count alone already counts as a change.
                for (int i = 0; i < deviceStatusList.Count && i < statuses.Count && !notice; i++)
                {
                    notice = deviceStatusList[i] != statuses[i];
                }
                if (notice)
                {
                    // The list is replaced rather than changed, so references handed out earlier
                    // keep the old snapshot.
                    deviceStatusList = statuses;
                    if (OnDeviceStatusChanged != null)
                    {
                        OnDeviceStatusChanged(this, null);
                    }
                }
            }
            return errorCode;
        }

        /// <summary>
        /// テストファイルを読み込む
        /// </summary>
        private void LoadDataFileAsync()
        {
            // Downloading and reading both happen on the worker thread, while a busy indicator
            // covers the UI.
            BackgroundWorker work = new BackgroundWorker();
            IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
            if (indicator != null)
            {
                indicator.ShowBusyIndicator();
            }
            work.DoWork += (s, args) =>
            {
                // If the download fails the result is null, which leads to the error dialog below.
                if (DownloadDataFile())
                {
                    args.Result = LoadDataFile();
                }
                else
                {
                    args.Result = null;
                }
            };
            work.RunWorkerCompleted += (s, args) =>
            {
                if (indicator != null)
                {
                    indicator.HideBusyIndicator();
                }
                // LoadDataFile returns its provider even when a read step failed, so the dialog
                // here appears only when the download failed.
                if (args.Result != null && args.Result is IDataProvider)
                {
                    PostLoadDataFile((IDataProvider)args.Result);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DownloadFailed);
                }
            };
            work.RunWorkerAsync();
        }

        /// <summary>
        /// 履歴データファイルをダウンロードする
        /// </summary>
        /// <returns>ダウンロードできたかどうか</returns>
        private bool DownloadDataFile()
        {
            string relativePath = MakeDataFileRelativePath();//common
            // The local copy mirrors the server's relative path under WorkFolder.
            string localPath = WorkFolder + "\\" + relativePath;
            string serverDataPath = relativePath;
            bool result = false;

            // An existing local file is used as it is, with no download.
            if (!File.Exists(localPath))
            {
                Stream fileStream = null;
                FileServiceExecutor.Execute(client => fileStream = client.GetFile(serverDataPath));
                if (fileStream != null)
                {
                    using (FileStream downLoadFileStream = new FileStream(localPath, FileMode.Create))
                    {
                        fileStream.CopyTo(downLoadFileStream);
                        // Only a non-empty download counts as success.
                        if (downLoadFileStream.Length > 0)
                        {
                            result = true;
                        }
                    }
                    fileStream.Dispose();
                }
            }
            else
            {
                result = true;
            }
            // A failed or empty download is deleted, so the next call tries again instead of
            // reusing a bad file.
            if (!result && File.Exists(localPath))
            {
                File.Delete(localPath);
            }
            return result;
        }

        /// <summary>
        /// テストファイルを読み込む
        /// </summary>
        /// <returns>データプロバイダ</returns>
        private IDataProvider LoadDataFile()
        {
            //履歴読み取り
            string relativePath = MakeDataFileRelativePath();//common
            string localPath = WorkFolder + "\\" + relativePath;

            FileDataProvider fileProvider = new FileDataProvider();
            // Each step runs only if the previous one succeeded: open, header, all data from
            // OriginNo, then marks. The reader is closed in every case.
            bool success = fileProvider.OpenReader(localPath);
            if (success)
            {
                success = fileProvider.ReadInfo();
            }
            if (success)
            {
                success = fileProvider.ReadData(fileProvider.OriginNo, -1);
            }
            if (success)
            {
                success = fileProvider.ReadMark(0, -1);
            }
            fileProvider.CloseReader();

            return fileProvider;
        }

        /// <summary>
        /// データファイル読み込み返信を処理する
        /// </summary>
        /// <param name="dataProvider">データプロバイダ</param>
        protected void PostLoadDataFile(IDataProvider dataProvider)
        {
            // The provider is replaced before any listener is notified.
            provider = dataProvider;
            //モバイルデータならマーク再取得
            if (IsOfflineData())
            {
                // Offline data takes its marks from the display setting loaded from the .pts, so
                // they are appended into the new provider.
                int markNum = displaySetting.GetMarkNum();
                for (int i = 0; i < markNum; i++)
                {
                    DataMark mark = displaySetting.GetMark(i);
                    provider.AppendMark(mark);
                }
            }

            //データプロバイダ作成通知
            if (OnDataProviderReady != null)
            {
                OnDataProviderReady(this, null);
            }

            //データ更新通知
            if (OnDataUpdated != null)
            {
                OnDataUpdated(this, null);
            }

            // Listeners get the full mark range 0..MarkNum-1 once; with no marks no call is made.
            if (provider.MarkNum > 0 && OnMarkUpdated != null)
            {
                OnMarkUpdated(this, 0, provider.MarkNum - 1);
            }
        }

        /// <summary>
        /// テスト状態の変更に応じた、データ、機器設定、表示設定の更新・保存中の排他チェック等を行う
        /// </summary>
        private void UpdateTestSetting()
        {
            TestSetting s = null;
            // The setting is replaced only when the service returns one; TestInfo is raised in
            // every case so bindings read it again.
            if (TestServiceExecutor.Execute(client => client.GetOpenedTestSetting(Setting.ID, ref s)) == ErrorCode.Suscess && s != null)
            {
                Setting = s;
            }
            OnPropertyChanged("TestInfo");
        }

        /// <summary>
        /// モバイルデータかどうかを返す
        /// </summary>
        /// <returns>モバイルデータならtrue</returns>
        protected bool IsOfflineData()
        {
            // Offline data is recognised only by this exact node: the constant ID together with
            // parent ID 0.
            return Node.ID == offlineDataNodeID &&
                Node.ParentID == 0;
        }

        /// <summary>
        /// 状態と数値からデータの表示文字列を作る
        /// </summary>
        /// <param name="data">数値</param>
        /// <param name="sts">状態</param>
        /// <returns>表示文字</returns>
        protected string FormatMeasureData(double data, DataStatus sts)
        {
            string str = string.Empty;
            if (sts == DataStatus.OK)
            {
                // Good samples show three decimals, for example 12.3456 becomes "12.346"; any
                // other status shows its label instead of a number.
                str = data.ToString("f3");
            }
            else
            {
                str = DataStatusHelper.GetStatusLabel(sts);
            }
            return str;
        }

        /// <summary>
        /// 表示設定をロードする
        /// </summary>
        /// <returns>表示設定のロードができたかどうか</returns>
        protected virtual bool LoadDisplaySetting()
        {
            string settingPath = "";
            //テスト実施後ロード
            if (!IsOfflineData())
            {
                // With local access the .pts sits beside the trend data in the system data folder;
                // otherwise it is expected in the work data folder under the same file name.
                if (ServerDataModel.IsLocalAccess)
                {
                    settingPath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeTrendDataFilePath();
                }
                else
                {
                    //get work folder
                    settingPath = ServerDataModel.GetWorkDataFolder() + Path.GetFileName(Setting.MakeTrendDataFilePath());
                }
            }
            //モバイルデータならファイルを読み込む
            else
            {
                string relativePath = MakeDataFileRelativePath();//common;
                // Offline data looks in the system data folder under the data file's name.
                settingPath = ServerDataModel.SystemSetting.DataFolder + "\\" + Path.GetFileName(relativePath);
            }
            // Only the extension changes; for example, a path ending "run.ptf" becomes "run.pts".
            settingPath = Path.ChangeExtension(settingPath, ".pts");
            //テスト実施後に表示設定が無い場合はロードしない
            bool loaded = false;
            if (File.Exists(settingPath))
            {
                // Time mode and label mode from the application settings are applied after
                // loading, overriding what the file held.
                loaded = displaySetting.Load(settingPath);
                CopyAppSettingToDisplaySetting(displaySetting);
            }
            return loaded;
        }

        /// <summary>
        /// 表示設定を保存する
        /// </summary>
        /// <returns>保存できたかどうか</returns>
        protected virtual bool SaveDisplaySetting()
        {
            string settingPath = "";
            //サーバ上にトレンドファイルが存在する
            if (ServerDataModel.IsLocalAccess)
            {
                // Same path rule as LoadDisplaySetting for online tests, so save and load refer to
                // the same file.
                settingPath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeTrendDataFilePath();
            }
            else
            {
                //get work folder
                settingPath = ServerDataModel.GetWorkDataFolder() + Path.GetFileName(Setting.MakeTrendDataFilePath());
            }
            settingPath = Path.ChangeExtension(settingPath, ".pts");

            //テストが開始・終了してないのに設定の取得をしない
            bool saved = false;
            // The file is written only while the test is running or finished.
            if (TestRunnerStatusHelper.IsTestRunning(TestStatus) ||
                TestRunnerStatusHelper.IsTestFinished(TestStatus))
            {
                saved = displaySetting.Save(settingPath);
            }
            // For remote access, a .pts that exists is uploaded even if nothing was saved in this
            // call.
            if (!ServerDataModel.IsLocalAccess && File.Exists(settingPath))
            {
                //upload file via web service
                string virtualPath = Setting.MakeTrendDataFilePath();
                // The server path replaces the last three characters with "pts", for example
                // "…/run.ptf" becomes "…/run.pts", so it relies on a three-character extension.
                string serverPath = virtualPath.Substring(0, virtualPath.Length - 3) + "pts";
                UploadFileHandler(this, serverPath, settingPath);
            }
            return saved;
        }

        /// <summary>
        /// 表示設定を生成する(テストのCh配置と表示設定のCh配置を合わせる)
        /// </summary>
        protected virtual void ConstructDisplaySetting()
        {
            // Every group is switched off first, so groups left over from an earlier layout do not
            // show.
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                displaySetting.groups[i].use = false;
            }

            displaySetting.labelMode = ServerDataModel.AppSetting.ChLableMode;

            // Alarm display follows whether the test's setting defines alarms, as captured by
            // Initialize.
            displaySetting.showAlarm = alarmSetted;

            CopyAppSettingToDisplaySetting(displaySetting);

            //使用中な置場
            int groupIndex = 0;
            int logicalChNo = 0;
            // Setting groups are read up to the display's group capacity; groups beyond it are not
            // shown.
            for (int i = 0; i < System.Math.Min(Setting.Groups.Count, displaySetting.groups.Length); i++)
            {
                if (Setting.Groups[i] != null &&
                    Setting.Groups[i].Channels != null &&
                    Setting.Groups[i].Channels.Count > 0)
                {
                    // Used setting groups are packed into consecutive display groups; for example,
                    // setting groups 0 and 2 with channels fill display groups 0 and 1.
                    GroupSetting group = displaySetting.groups[groupIndex++];
                    group.use = true;
                    group.groupName = Setting.Groups[i].Name;
                    group.zoneMode = 1;
                    group.dataPerLine = 1;
                    group.cursorA = -1;
                    group.cursorB = -1;
                    group.viewStartDataNo = 0;

                    //使用中な置き場の使用中な置場の使用中CH
                    int waveCh = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; j++)
                    {
                        DeviceChannelSetting chSetting = null;
                        if (Setting.Groups[i].Channels[j].Channel != null)
                        {
                            // A channel set directly is used; otherwise it is taken from the
                            // channel's terminal.
                            chSetting = Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            chSetting = Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        WaveSetting wave = group.waves[waveCh++];
                        // Logical channel numbers run across all groups in order; for example, 3
                        // channels then 2 give 0, 1, 2 and then 3, 4. CSV export matches these
                        // against the provider's tag channel numbers.
                        wave.logicalChNo = logicalChNo++;
                        wave.use = true;
                        // The wave's scale range is the channel's configured min and max.
                        wave.scaleMin = chSetting.Channel.min;
                        wave.scaleMax = chSetting.Channel.max;
                        wave.zoneMin = 0;
                        wave.zoneMax = 100;
                        wave.format = DigitFormat.F6;
                        wave.meterType = MeterType.NORMAL_METER;
                        // Colors come from the channel's position within its group, so every group
                        // repeats the same color sequence.
                        wave.color = GroupSetting.GetColor(j);
                        wave.yAxis.no = (short)j;
                        wave.yAxis.type = AxisType.NORMAL;
                        wave.yAxis.titleMode = TitleMode.Auto;
                        wave.yAxis.title = "";
                        wave.yAxis.tripUse[0] = true;
                        wave.yAxis.tripValue[0] = chSetting.Channel.max;
                        wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                        wave.yAxis.tripUse[1] = true;
                        wave.yAxis.tripValue[1] = chSetting.Channel.min;
                        wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                        wave.yAxis.tripUse[2] = false;
                        wave.yAxis.tripValue[2] = chSetting.Channel.max;
                        wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                        wave.yAxis.tripUse[3] = false;
                        wave.yAxis.tripValue[3] = chSetting.Channel.min;
                        wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                        wave.yAxis.frontChNo = -1;
                        wave.yAxis.gridUse = false;
                        wave.yAxis.gridValue = 1;
                    }

                    //使用していない置場のため、未設定CHを初期化
                    for (int j = Setting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup; j++)
                    {

                        // Waves after the last channel up to NUM_WavePerGroup are switched off;
                        // logicalChNo -1 also makes CSV export skip them.
                        WaveSetting wave = group.waves[waveCh++];
                        wave.logicalChNo = -1;
                        wave.use = false;
                    }
                }
            }
        }

        /// <summary>
        /// アプリケーション共通部分の設定情報を表示設定へコピーする
        /// </summary>
        /// <param name="setting">表示設定</param>
        protected void CopyAppSettingToDisplaySetting(DisplaySetting setting)
        {
            // Relative stays Relative; every other application time mode becomes Absolute.
            displaySetting.timeMode = ServerDataModel.AppSetting.TrendGraphTimeMode == TrendTimeMode.Relative ? 
                (short)TrendTimeMode.Relative : (short)TrendTimeMode.Absolute;
            displaySetting.labelMode = ServerDataModel.AppSetting.ChLableMode;
        }

        /// <summary>
        /// テストに使用している機器設定を返す
        /// </summary>
        /// <returns>機器設定</returns>
        private List<DeviceSetting> MakeTestDeviceList()
        {
            //重複するものは除く
            List<DeviceSetting> testDevices = new List<DeviceSetting>();
            if (Setting != null &&
                ServerDataModel.DeviceList != null)
            {
                foreach (TestGroupSetting group in Setting.Groups)
                {
                    foreach (TestChannelSetting chSetting in group.Channels)
                    {
                        DeviceChannelSetting testChSetting = null;
                        // Here a channel with a terminal uses the terminal's channel, and only
                        // otherwise the direct channel.
                        if (chSetting.Terminal != null)
                        {
                            testChSetting = chSetting.Terminal.Channel;
                        }
                        else
                        {
                            testChSetting = chSetting.Channel;
                        }
                        //テストに使用されている機器設定を探す
                        DeviceSetting device = ServerDataModel.DeviceList.Where(d =>
                        {
                            // Devices are matched by the channel's device ID, and the first match
                            // wins.
                            return d.ID == testChSetting.DevID;
                        }).FirstOrDefault();
                        // Contains removes duplicates, so a device used by several channels
                        // appears once, in first-use order.
                        if (device != null && !testDevices.Contains(device))
                        {
                            testDevices.Add(device);
                        }
                    }
                }
            }
            return testDevices;
        }

        /// <summary>
        /// 対象テストのイベント名（対象機器ch・現在のサーバー日時・測定周期等）を参照し、
        /// データプロバイダの基礎を作成する
        /// </summary>
        private ErrorCode SetupEmptyDataProvider()
        {
            MemDataProvider data = null;

            //情報の元を集めるが、参照のみなので２回叩いてもOKとする
            ErrorCode errorCode = TestServiceExecutor.Execute(client => errorCode = client.GetTestAllData(Setting.ID, ref data));
            // Both a successful call and returned data are required; otherwise no provider is set
            // and OnExecute tries again on the next tick.
            if (errorCode == ErrorCode.Suscess && data != null)
            {
                // The placeholder has tags but no samples, so OnExecute keeps using its first-data
                // branch.
                provider = ConstructRealtimeEmptyDataProvider(data);
                //データプロバイダ作成通知
                if (OnDataProviderReady != null)
                {
                    OnDataProviderReady(this, null);
                }
            }
            return errorCode;
        }

        /// <summary>
        /// リアルタイムデータプロバイダを作成する
        /// </summary>
        /// <param name="baseProvider">作業元になるデータプロバイダ</param>
        /// <returns>リアルタイムデータプロバイダ（ブロックデータタイプ）</returns>
        protected IDataProvider ConstructRealtimeDataProvider(MemDataProvider baseProvider)
        {
            List<TagInfo> tags = baseProvider.Tags;
            // The new provider counts data numbers from 0, so its origin time is moved back
            // OriginNo intervals; for example, OriginNo 200 at 0.1 s gives 20 s earlier.
            long origin = 0;
            int dataNum = baseProvider.DataNum;
            int originNo = (int)baseProvider.OriginNo;
            double interval = baseProvider.Interval;
            DateTime origindate = baseProvider.OriginTime.AddSeconds(-baseProvider.OriginNo * interval);
            // The block size depends on the number of tags.
            int blockDataNum = CalcBlockDataNum(tags);

            //ブロックデータ作成
            VirtualDataProvider dataProvider = new VirtualDataProvider(tags, origin, origindate, interval, originNo, blockDataNum, true, false, null, null);
            //データ要求通知
            dataProvider.ReqDataEvent += new ReqBlockDataHandler(OnReqBlockData);
            // Missing blocks in this provider are requested through OnReqBlockData.
            return dataProvider;
        }

        /// <summary>
        /// リアルタイムデータプロバイダを作成する
        /// </summary>
        /// <param name="baseProvider">作業元になるデータプロバイダ</param>
        /// <returns>リアルタイムデータプロバイダ（ブロックデータタイプ）</returns>
        private IDataProvider ConstructRealtimeEmptyDataProvider(MemDataProvider baseProvider)
        {
            List<TagInfo> tags = baseProvider.Tags;
            int blockDataNum = CalcBlockDataNum(tags);

            //ブロックデータ作成
            VirtualDataProvider dataProvider = new VirtualDataProvider(tags, blockDataNum, true, false);
            //データ要求通知
            dataProvider.ReqDataEvent += new ReqBlockDataHandler(OnReqBlockData);
            // If the placeholder rebuilds itself, listeners are told again so they bind to its new
            // layout.
            dataProvider.ProviderReconstructedEvent += (sender, e) =>
            {
                if (OnDataProviderReady != null)
                {
                    OnDataProviderReady(this, null);
                }
            };
            return dataProvider;
        }

        /// <summary>
        /// 履歴データプロバイダを作成する
        /// </summary>
        /// <param name="provider">履歴データプロバイダ（ブロックデータタイプ）</param>
        /// <returns>エラーコード</returns>
        protected virtual ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            // The out parameter hides the field inside this method; SetStatus assigns the field
            // from it.
            provider = null;

            List<TagInfo> tags = null;
            long originNo = -1;
            DateTime originTime = DateTime.MinValue;
            double interval = 1;
            int dataNum = 0;
            string relativePath = MakeDataFileRelativePath();//common		

            List<DataMark> marks = null;

            //情報取得元
            ErrorCode errorCode = ErrorCode.Suscess;
            if (!IsOfflineData())
            {
                // Online tests read the header through the file service, and its FileErrorCode is
                // mapped to ErrorCode.
                errorCode = ConvertErrorCode(FileServiceExecutor.Execute(client => client.ReadDataFileInfo(relativePath, out tags, out originNo, out originTime, out interval, out dataNum)));
            }
            //モバイルデータならファイルを読み込む
            else
            {
                // Offline data is read from WorkFolder under the data file's name, and its marks
                // come from the same file.
                string localPath = WorkFolder + "\\" + Path.GetFileName(relativePath);//common
                //情報取得
                errorCode = ReadDataFileInfo(localPath, out tags, out originNo, out originTime, out interval, out dataNum);
                if (errorCode == ErrorCode.Suscess)
                {
                    errorCode = ReadDataMarks(localPath, out marks);
                }
            }
            if (errorCode == ErrorCode.Suscess)
            {
                // The block provider covers the file's whole range from its header; samples are
                // loaded later on request.
                int blockDataNum = CalcBlockDataNum(tags);

                //ブロックデータ作成
                VirtualDataProvider dataProvider = new VirtualDataProvider(tags, originNo, originTime, interval, dataNum, blockDataNum, true, false, null, null);
                if (marks != null && marks.Count > 0)
                {
                    for (int i = 0; i < marks.Count; i++)
                    {
                        // Offline marks are added before the request handler is attached and
                        // before the provider is returned.
                        dataProvider.AppendMark(marks[i]);
                    }
                }

                //データ要求通知
                dataProvider.ReqDataEvent += new ReqBlockDataHandler(OnReqBlockData);
                provider = dataProvider;

            }
            return errorCode;
        }

        /// <summary>
        /// 全データブロックを読み込む
        /// </summary>
        /// <param name="work">ワーカースレッド</param>
        /// <returns>読み込めたかどうか</returns>
        public bool LoadAllDataBlock(BackgroundWorker work)
        {
            // Requires a block-based provider; progress is forwarded when a worker is given.
            return ((VirtualDataProvider)provider).LoadAllData(progress =>
            {
                if (work != null)
                {
                    work.ReportProgress((int)progress);
                }
            });
        }

        /// <summary>
        /// データ要求イベントを処理する(ブロックデータタイプの場合のみ)
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="start">開始データNo</param>
        /// <param name="end">終了データNo</param>
        /// <param name="data">ブロックバッファ</param>
        /// <returns>データを返すか</returns>
        private bool OnReqBlockData(object sender, ref long start, ref long end, out byte[] data)
        {
            bool ret = false;

            // The request range is saved, because start and end may be overwritten by the calls
            // below.
            long reqStart = start;
            long reqEnd = end;

            byte[] fileData = null;

            data = null;

            // Built before any call, so the log line shows the original request.
            string log = string.Format("OnReqBlockData, start:{0}, end:{1}", start, end);
            //テスト中は、テストサーバへ問い合わせ
            if (IsTestRunning())
            {
                //取得結果
                long startNo = start;
                long endNo = end;
                //取得
                byte[] buffer = null;
                //成功したら取得結果返信
                if (GetTestRawData(Setting.ID, ref startNo, ref endNo, out buffer) == ErrorCode.Suscess &&
                    endNo == end &&
                    buffer != null)
                {
                    //データ欠落発生
                    if (startNo > start)
                    {
                        // A reply that starts late is filled from the file in front; for example,
                        // a request of 0..99 answered with 40..99 reads 0..39 from the file and
                        // puts those bytes before the buffer.
                        reqStart = start;
                        reqEnd = startNo - 1;
                        ret = OnReqBlockDataFromFile(sender, ref reqStart, ref reqEnd, out fileData) && fileData != null;
                        if (ret)
                        {
                            data = new byte[buffer.Length + fileData.Length];
                            Array.Copy(fileData, 0, data, 0, fileData.Length);
                            Array.Copy(buffer, 0, data, fileData.Length, buffer.Length);
                        }
                    }
                    else
                    {
                        // A complete reply is passed through as it is.
                        data = buffer;
                        ret = true;
                    }
                }
                else
                {
                    // If the service call fails, or its end does not match, the whole range is
                    // read from the file instead.
                    ret = OnReqBlockDataFromFile(sender, ref start, ref end, out data);
                }


            }
            //テスト後・テスト中の成功しなかったとき
            else
            {
                // Tests that are not running are always read from the file.
                ret = OnReqBlockDataFromFile(sender, ref start, ref end, out data);
            }
            if (!ret)
            {
                // Failures are logged at Information level with start and end as they are after
                // the calls.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0}, Got data start:{1}, end:{2}",
                    log, start, end));
            }

            return ret;
        }

        /// <summary>
        /// データ要求イベントを処理する(ブロックデータで足りないケースの読み込みを行う)(ブロックデータタイプの場合のみ)
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="start">開始データNo</param>
        /// <param name="end">終了データNo</param>
        /// <param name="data">ブロックバッファ</param>
        /// <returns>データを返すか</returns>
        private bool OnReqBlockDataFromFile(object sender, ref long start, ref long end, out byte[] data)
        {
            //レンジ外への処理があった場合のダミー対応を行う
            //また、実際に返す値に対してオリジナルの値を保管する
            long reqStart = start;
            long reqEnd = end;
            byte[] reqData = null;
            data = null;
            // The read works on copies, so the requested range can be compared with the range
            // actually returned.
            bool ret = OnReqBlockDataFromFileImpl(sender, ref reqStart, ref reqEnd, out reqData);
            if (ret)
            {
                // Data is handed back only if the file returned exactly the requested range; any
                // other range is reported as failure with null data.
                if (reqStart == start && reqEnd == end)
                {
                    data = reqData;
                }
                else
                {
                    ret = false;
                }
            }
            // start and end still receive the range that was actually read, even on failure.
            start = reqStart;
            end = reqEnd;
            return ret;
        }

        /// <summary>
        /// データ要求イベントを処理する(ブロックデータで足りないケースの読み込みを行う)(ブロックデータタイプの場合のみ)の本体
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="start">開始データNo</param>
        /// <param name="end">終了データNo</param>
        /// <param name="data">ブロックバッファ</param>
        /// <returns>データを返すか</returns>
        private bool OnReqBlockDataFromFileImpl(object sender, ref long start, ref long end, out byte[] data)
        {
            long startNo = start;
            long endNo = end;
            data = null;
            byte[] dataBuffer = null;

            string virtualPath = "";
            //テスト終了後ならシステムフォルダを参照(FTPサーバ)
            if (IsTestFinished())
            {
                // A finished test reads its stored data file.
                virtualPath = MakeDataFileRelativePath();
            }
            //テスト中なら計算機のワークフォルダを参照
            else if (IsTestRunning())
            {
                // A running test reads the file being written, under \temp\ with the same file
                // name on the server side.
                virtualPath = "\\temp\\" + Path.GetFileName(MakeDataFileRelativePath()); //on server
            }
            //そのほかはFTPサーバからは読めない
            else
            {
                // In any other state the path stays empty; online reads are then skipped and the
                // call returns true with null data.
                virtualPath = "";
            }

            ErrorCode errorCode = ErrorCode.Suscess;

            //オンラインデータならWCF
            if (!IsOfflineData())
            {
                //オンラインならファイルがあるしかないはず
                if (virtualPath.Length > 0)
                {
                    //LOCAL ACCESS
                    if (ServerDataModel.IsLocalAccess)
                    {
                        // With local access the file is read directly, under a mutex named after
                        // the file, so other FileMutexExecutor users of the same name are kept out
                        // during the read.
                        string filePath = ServerDataModel.SystemSetting.DataFolder + virtualPath;
                        FileMutexExecutor.MutexExec(Path.GetFileName(filePath), (() =>
                        {
                            errorCode = ReadScanData(filePath, ref startNo, ref endNo, out dataBuffer);
                        }));
                    }
                    //OVER NETWORK
                    else
                    {
                        // Without local access the file service reads the range, and its error
                        // code is mapped.
                        errorCode = ConvertErrorCode(FileServiceExecutor.Execute(client => client.ReadScanData(virtualPath, ref startNo, ref endNo, out dataBuffer)));
                    }

                    //成功
                    if (errorCode == ErrorCode.Suscess)
                    {
                        start = startNo;
                        end = endNo;
                        data = dataBuffer;
                    }
                }
            }
            //モバイルデータならファイルを読み込む
            else
            {
                string relativePath = MakeDataFileRelativePath();//common
                string filePath = WorkFolder + "\\" + Path.GetFileName(relativePath);
                // Offline data is read from WorkFolder under the data file's name.
                errorCode = ReadScanData(filePath, ref startNo, ref endNo, out dataBuffer);
                if (errorCode == ErrorCode.Suscess)
                {
                    start = startNo;
                    end = endNo;
                    data = dataBuffer;
                }
            }
            // PathNotFound also counts as success, with data left null; for example, a missing
            // offline file yields true and no bytes.
            return errorCode == ErrorCode.Suscess || errorCode == ErrorCode.PathNotFound;
        }

        /// <summary>
        /// データファイルヘッダを読み込む
        /// </summary>
        /// <param name="filePath">パス</param>
        /// <param name="tags">タグ情報</param>
        /// <param name="originNo">開始データNo</param>
        /// <param name="originTime">測定開始時刻</param>
        /// <param name="interval">測定インターバル</param>
        /// <param name="dataNum">測定データ数</param>
        /// <returns>エラーコード</returns>
        protected ErrorCode ReadDataFileInfo(string filePath, out List<TagInfo> tags,
            out long originNo, out DateTime originTime, out double interval, out int dataNum)
        {
            ErrorCode errorCode = ErrorCode.Suscess;
            tags = null;
            originNo = -1;
            originTime = DateTime.MinValue;
            interval = 1;
            dataNum = 0;
            if (File.Exists(filePath))
            {
                FileDataProvider reader = new FileDataProvider();
                if (reader.OpenReader(filePath))
                {
                    // The reader is closed right after the header read; the values are copied out
                    // even when the read failed, and the returned code tells the caller.
                    bool success = reader.ReadMainInfo(false, -1);
                    reader.CloseReader();
                    tags = reader.Tags;
                    originNo = reader.OriginNo;
                    originTime = reader.OriginTime;
                    interval = reader.Interval;
                    // The file's sample count is narrowed to int for the provider constructor.
                    dataNum = (int)reader.FileDataNum;
                    if (success)
                    {
                        errorCode = ErrorCode.Suscess;
                    }
                    else
                    {
                        errorCode = ErrorCode.LoadFailed;
                    }
                }
                else
                {
                    errorCode = ErrorCode.LoadFailed;
                }
            }
            else
            {
                errorCode = ErrorCode.PathNotFound;
            }
            return errorCode;
        }

        /// <summary>
        /// 指定のデータファイルから指定の番号のデータを読み込む
        /// </summary>
        /// <param name="filePath">パス</param>
        /// <param name="startNo">要求データNo</param>
        /// <param name="endNo">返信データNo</param>
        /// <param name="data">ブロックバッファ</param>
        /// <returns>エラーコード</returns>
        protected ErrorCode ReadScanData(string filePath, ref long startNo, ref long endNo, out byte[] data)
        {
            ErrorCode errorCode = ErrorCode.Suscess;
            data = null;
            if (File.Exists(filePath))
            {
                FileDataProvider reader = new FileDataProvider();
                bool success = reader.OpenReader(filePath);
                if (success)
                {
                    success = reader.ReadMainInfo(false, -1);
                    if (success)
                    {
                        // The reader may adjust startNo and endNo to the range it really returned.
                        success = reader.ReadData(ref startNo, ref endNo, ref data);
                    }
                    reader.CloseReader();
                    if (success)
                    {
                        errorCode = ErrorCode.Suscess;
                    }
                    else
                    {
                        errorCode = ErrorCode.LoadFailed;
                    }
                }
                else
                {
                    errorCode = ErrorCode.LoadFailed;
                }
            }
            else
            {
                // A missing file is logged as a failure and returned as PathNotFound, which
                // OnReqBlockDataFromFileImpl still treats as success.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, String.Format("File not exist when read scan data from: {0}.", filePath));
                errorCode = ErrorCode.PathNotFound;
            }
            return errorCode;
        }

        /// <summary>
        /// データファイルからマークを読み込む
        /// </summary>
        /// <param name="filePath">パス</param>
        /// <param name="marks">マーク</param>
        /// <returns>エラーコード</returns>
        protected ErrorCode ReadDataMarks(string filePath, out List<DataMark> marks)
        {
            ErrorCode errorCode = ErrorCode.Suscess;
            marks = null;
            if (File.Exists(filePath))
            {
                FileDataProvider reader = new FileDataProvider();
                bool success = reader.OpenReader(filePath);
                if (success)
                {
                    success = reader.ReadInfo();
                    if (success)
                    {
                        success = reader.ReadMark(0, -1);
                    }
                    if (success)
                    {
                        // Marks are handed back only after both the header and the mark read
                        // succeed.
                        marks = reader.Marks;
                    }
                    reader.CloseReader();
                    if (success)
                    {
                        errorCode = ErrorCode.Suscess;
                    }
                    else
                    {
                        errorCode = ErrorCode.LoadFailed;
                    }
                }
                else
                {
                    errorCode = ErrorCode.LoadFailed;
                }
            }
            else
            {
                errorCode = ErrorCode.PathNotFound;
            }
            return errorCode;
        }

        /// <summary>
        /// ＣＳＶ形式でデータを出力する
        /// </summary>
        /// <param name="work">ワーカースレッド</param>
        /// <param name="csvSetting">CSV設定</param>
        /// <param name="startNo">カーソル開始位置</param>
        /// <param name="endNo">カーソル終了位置</param>
        /// <param name="skipDataNum">データNo を何個分スキップするか</param>
        /// <param name="stepDataNum">何個ごとの形式で出力するか</param>
        private bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting, long startNo, long endNo, int skipDataNum, int stepDataNum)
        {
            bool success = false;
            try
            {
                DateTime startTime = new DateTime();
                // Start time is the first exported sample, after the skip; end time is the last
                // sample of the range.
                provider.GetTime(startNo + skipDataNum, out startTime);
                DateTime endTime = new DateTime();
                provider.GetTime(endNo, out endTime);

                // Exported span is the range minus the skip, clamped at 0.
                int totalData = (int)(endNo - startNo + 1 - skipDataNum);
                if (totalData < 0)
                {
                    totalData = 0;
                }
                // Rows are rounded up; for example, 0..99 with skip 10 and step 7 gives 90
                // samples, so 13 rows at 10, 17, …, 94. A zero step throws here, and the catch
                // returns false.
                int dataNum = totalData / stepDataNum;
                if (totalData > 0 && (totalData % stepDataNum) != 0)
                {
                    dataNum++;
                }
                int exportDataNum = 0;
                //CSV出力を行う
                CSVWriter writer = new CSVWriter(new CSVFileSetting()
                {
                    StartTime = startTime,
                    EndTime = endTime,
                    StartUser = Setting.Tester,
                    StopUser = Setting.Tester,
                    dataNum = dataNum,
                    Interval=provider.Interval*stepDataNum
                });
                //ファイルを出力先にオープン
                writer.Open(csvSetting.exportPath);
                // The software name and the entry assembly's version are written into the file.
                writer.SoftwareName = "DAQTest";
                writer.SoftwareVersion = GetVersionString();
                //ヘッダ情報（ファイル情報）を出力するか
                writer.FileHeaderOutput = csvSetting.exportFileHeader;
                //アラーム情報を出力するか
                writer.AlarmDataOutput = csvSetting.exportAlarm;

                //出力対象をピックアップ
                List<ExportSetting> exports = new List<ExportSetting>();
                // Only groups in use whose channels pass CheckGroupChannels for this provider are
                // exported.
                for (int g = 0; g < displaySetting.groups.Length; g++)
                {
                    GroupSetting group = displaySetting.groups[g];
                    if (!group.use ||
                        !DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, g))
                    {
                        continue;
                    }
                    WaveSetting[] waves = displaySetting.groups[g].waves;
                    for (int i = 0; i < waves.Length; i++)
                    {
                        WaveSetting wave = waves[i];
                        // A wave is exported only if it is used, has a logical channel, and a
                        // provider tag has that channel number.
                        if (!wave.use ||
                            wave.logicalChNo < 0 ||
                            (provider.Tags.FirstOrDefault(tag => tag.channelInfo.no == wave.logicalChNo)) == null)
                        {
                            continue;
                        }
                        ExportSetting export = new ExportSetting()
                        {
                            GroupName = group.groupName,
                            Index = (int)wave.index,
                            Channel = (int)wave.logicalChNo
                        };
                        exports.Add(export);
                    }
                }
                //レイアウトを出力
                writer.WriteHeader(provider, dataNum, exports);
                //データを出力
                int progress = 0;
                // Rows are written from the skip offset up to endNo, inclusive, every stepDataNum
                // samples.
                for (long j = startNo + skipDataNum; j <= endNo; j += stepDataNum)
                {
                    //データを取得して出力する
                    writer.AppendOneData(provider, j, exports);
                    //進捗を通知する
                    exportDataNum++;
                    // Progress is reported only when the whole percent rises; for example, with 13
                    // rows the first row reports 7.
                    int prg = (int)(exportDataNum * 100.0 / dataNum);
                    if (prg > progress)
                    {
                        progress = prg;
                        if (work != null)
                        {
                            work.ReportProgress(progress);
                        }
                    }
                }
                //ライタをクローズ
                writer.Close();
                success = true;
            }
            catch
            {
                // Any exception, from paths, the writer or the provider, ends the export with a
                // log line and false.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to export csv file");
            }
            return success;
        }

        /// <summary>
        /// バイナリファイルを出力する
        /// </summary>
        /// <param name="work">ワーカースレッド</param>
        /// <param name="path">出力パス</param>
        private bool SaveBinaryDataFile(BackgroundWorker work, string path)
        {
            VirtualDataProvider virtualProvider = provider as VirtualDataProvider;
            // The data is copied in chunks of this many samples, which is also the export
            // provider's capacity.
            int createMaxDataNum = 10000;
            // The export provider copies the header and renumbers data from 0.
            FileDataProvider exportProvider = CreateFileDataProvider(virtualProvider, createMaxDataNum);
            string dataFilePath = path;

            // An empty file is created first; the header is then written, and each chunk reopens
            // the writer to append.
            bool success = CreateDataFile(dataFilePath);
            if (success)
            {
                success = exportProvider.OpenWriter(dataFilePath);
                if (success)
                {
                    success = exportProvider.WriteInfo();
                    exportProvider.CloseWriter();
                }
                if (success)
                {
                    // Chunks start at 0 and step by the chunk size; for example, 25000 samples
                    // with NextNo 25000 give 0..9999, 10000..19999 and 20000..24999.
                    for (int rangeA = 0; rangeA < virtualProvider.DataNum && success; rangeA += createMaxDataNum)
                    {
                        //読み込むデータの範囲
                        long rangeBegin = rangeA;
                        long rangeEnd = rangeBegin + createMaxDataNum - 1;
                        // The last chunk is clamped to the newest sample.
                        if (rangeEnd > virtualProvider.NextNo - 1)
                        {
                            rangeEnd = virtualProvider.NextNo - 1;
                        }
                        //データ取得
                        IDataProvider readData = null;
                        // Each chunk is read from the block provider, passed to the export
                        // provider, and written.
                        virtualProvider.GetData(rangeBegin, rangeEnd, ref readData);
                        //読み込んだデータをプロバイダに渡す

                        exportProvider.AppendData(readData);
                        success = exportProvider.OpenWriter(dataFilePath);
                        if (success)
                        {
                            success = exportProvider.WriteData();
                            exportProvider.CloseWriter();
                        }
                        // Progress is the end of the chunk as a percent of DataNum; for example,
                        // 30000 samples report 33, 66 and 100.
                        work.ReportProgress((rangeA + createMaxDataNum) * 100 / virtualProvider.DataNum);
                    }
                }
                //マークファイルを調整
                if (success)
                {
                    // The mark file is merged only after every chunk was written.
                    exportProvider.MergeMarkFile();
                }

            }
            return success;
        }

        /// <summary>
        /// 不完全なデータファイルを作る
        /// </summary>
        /// <param name="dataFilePath">パス</param>
        /// <returns>作成できたかどうか</returns>
        private bool CreateDataFile(string dataFilePath)
        {
            bool success = false;
            try
            {
                if (File.Exists(dataFilePath))
                {
                    // An existing file is deleted first, so chunks never land after old content.
                    File.Delete(dataFilePath);
                }
                File.Create(dataFilePath).Close();
                success = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return success;
        }

        /// <summary>
        /// ブロックバッファのデータ数を算出する
        /// </summary>
        /// <param name="tags">タグ情報</param>
        /// <returns>ブロックバッファのデータ数</returns>
        protected int CalcBlockDataNum(List<TagInfo> tags)
        {
            //１つのブロックバッファは1chあたり1秒ではないが、同量とする
            int blockDataNum = ServerDataModel.DataBlockSize / tags.Count;
            //i32maxを超えない様に、取り扱い指標：指標/chを取得し、100000を超えないように設定をする
            MemDataProvider.CheckMaxDataNum(ref blockDataNum, false);
            // The block size is DataBlockSize divided by the tag count, then capped by
            // CheckMaxDataNum; for example, 1,000,000 with 8 tags gives 125,000 before the cap,
            // and an empty tag list throws DivideByZeroException.
            return blockDataNum;
        }

        /// <summary>
        /// アセンブリバージョンを文字列として返す
        /// Publish の自動インクリメントを想定した形式
        /// </summary>
        /// <returns>バージョン</returns>
        private string GetVersionString()
        {
            Version ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            return string.Format("{0}.{1:00}.{2:00}", ver.Major, ver.Minor, ver.Revision);
        }

        /// <summary>
        /// データプロバイダを生成する
        /// </summary>
        /// <param name="data">作業対象のデータプロバイダ</param>
        /// <returns>生成したデータプロバイダ</returns>
        private FileDataProvider CreateFileDataProvider(VirtualDataProvider data, int maxDataNum)
        {
            //コピーするのはHDRのみ(Originは変更する)
            List<TagInfo> tags = data.Tags;
            long originNo = 0;
            int dataNum = (int)data.NextNo;
            double interval = data.Interval;
            // The origin time moves back to data number 0 to match originNo 0; for example,
            // OriginNo 50 at 2 s gives 100 s earlier.
            DateTime originTime = data.OriginTime.AddSeconds(-data.OriginNo * interval);
            // The header comes from the source, and maxDataNum sets how many samples the export
            // provider holds per chunk.
            return new FileDataProvider(tags, originNo, originTime, interval, maxDataNum, true, false, true, null);
        }

        /// <summary>
        /// ローカル接続の警報をAckする
        /// </summary>
        private void AckLocalAlarm()
        {
            // Without a provider there is nothing to acknowledge.
            if (provider != null)
            {
                //virtual
                if (provider is VirtualDataProvider)
                {
                    ((VirtualDataProvider)provider).AckAlarm();
                }
                //非virtual(ビューアで使われる)
                else
                {
                    // Other providers are acknowledged channel by channel across all tags.
                    for (int i = 0; i < provider.TagNum; i++)
                    {
                        provider.GetChannel(i).AckAlarm();
                    }
                }
            }
        }

        /// <summary>
        /// エラーコードを変換する
        /// </summary>
        /// <param name="code">FTPサーバーのエラー</param>
        /// <returns>エラーコード</returns>
        protected ErrorCode ConvertErrorCode(FileErrorCode code)
        {
            ErrorCode errorCode = ErrorCode.Suscess;
            switch (code)
            {
                case FileErrorCode.NotExist:
                    errorCode = ErrorCode.PathNotFound;
                    break;
                case FileErrorCode.OpenDataFileFailed:
                    errorCode = ErrorCode.LoadFailed;
                    break;
                case FileErrorCode.WriteFailed:
                    errorCode = ErrorCode.ClientStorageCapacityFull;
                    break;
                case FileErrorCode.PostFileStreeingFlagExist:
                    errorCode = ErrorCode.PostFileStreeingFlagExist;
                    break;
                // Every other FileErrorCode, None among them, maps to Suscess.
                default:
                    errorCode = ErrorCode.Suscess;
                    break;
            }
            return errorCode;
        }

        /// <summary>
        /// 測定開始前にテストファイル格納場所を空にする
        /// </summary>
        private void ClearTestFolder()
        {
            //開始時に既存ファイルを削除する
            string localPath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
            try
            {
                // Only files directly in the folder are deleted; subfolders stay. An error logs
                // and stops the loop, leaving the remaining files.
                if (Directory.Exists(localPath))
                {
                    foreach (string dataPath in Directory.GetFiles(localPath))
                    {
                        File.Delete(dataPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        /// <summary>
        /// プロパティの変更を知らせる
        /// </summary>
        /// <param name="name">プロパティ名</param>
        protected void OnPropertyChanged(string name)
        {
            // Raised only for names passed in; TestInfo is the one this class raises.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// ファイルデータをダウンロードし、ローカルファイルパスを返す
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="virtualPath">仮想パス</param>
        /// <param name="localFilePath">ローカルファイルパス</param>
        /// <returns>ファイルデータを返すか</returns>
        public bool DownloadFileHandler(object sender, string virtualPath, out string localFilePath)
        {
            ErrorCode errorcode = ErrorCode.Suscess;
            string fileName = Path.GetFileName(virtualPath);
            // Local files are placed flat in the work data folder by file name, so two virtual
            // paths with the same name share one local file.
            localFilePath = ServerDataModel.GetWorkDataFolder() + fileName;
            // A file already present locally is reused without downloading.
            if (!File.Exists(localFilePath))
            {
                FileErrorCode code = DownloadFile(virtualPath, localFilePath);
                errorcode = ConvertErrorCode(code);
                if (errorcode != ErrorCode.Suscess)
                {
                    // Failures are shown to the user here, and the return value reports whether
                    // the file is available.
                    MessageDialog.ShowError(Application.Current.MainWindow, errorcode);
                }
            }
            return errorcode == ErrorCode.Suscess;
        }
        /// <summary>
        /// Always returns true; the result arrives through postAction, which runs immediately if
        /// the file is cached, after the download if it succeeds, and not at all if the download
        /// fails.
        /// </summary>
        public bool DownloadAsyncFileHandler(object sender, string virtualPath, out string localFilePath,Action<string> postAction)
        {
            string fileName = Path.GetFileName(virtualPath);
            string localPath = ServerDataModel.GetWorkDataFolder() + fileName;
            localFilePath = localPath;
            if (!File.Exists(localPath))
            {
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = false;
                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                if (indicator != null)
                {
                    indicator.ShowBusyIndicator();
                }
                work.DoWork += (s, args) =>
                {
                    args.Result = DownloadFile(virtualPath, localPath);
                };
                work.RunWorkerCompleted += (s, args) =>
                {
                    if (indicator != null)
                    {
                        indicator.HideBusyIndicator();
                    }
                    // The worker's result is the FileErrorCode from DownloadFile, mapped here to
                    // show a dialog or call postAction.
                    FileErrorCode fileErrorCode = (FileErrorCode)args.Result;
                    ErrorCode errorcode = ConvertErrorCode(fileErrorCode);
                    if (errorcode == ErrorCode.Suscess)
                    {
                        if (postAction != null)
                        {
                            postAction(localPath);
                        }
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, errorcode);
                    }
                };
                work.RunWorkerAsync();
            }
            else
            {
                if (postAction != null)
                {
                    postAction(localPath);
                }
            }

            return true;
        }

        /// <summary>
        /// ファイルデータをアップロードする
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="virtualPath">仮想パス</param>
        /// <param name="localFilePath">ローカルファイルパス</param>
        /// <returns>ファイルをアップロードできたかどうか</returns>
        public bool UploadFileHandler(object sender, string virtualPath, string localFilePath)
        {
            FileErrorCode errorcode = FileErrorCode.None;
            string ext = Path.GetExtension(virtualPath).ToLower();
            // For .ptf data, a sidecar .pts is uploaded first if it exists; its result is ignored,
            // and only the data file's upload decides the return.
            if (ext == ".ptf")
            {
                string pts = Path.ChangeExtension(virtualPath, ".pts");
                string localPts = Path.ChangeExtension(localFilePath, ".pts");
                if (File.Exists(localPts))
                {
                    FileServiceHelper.UploadFile(localPts, pts);
                }
                errorcode = FileServiceHelper.UploadFile(localFilePath, virtualPath);
            }
            else if (ext == ".wvf")
            {
                // For .wvf data the order is .pts, if present, then the .hdr, and then the .wvf
                // only when the header upload succeeded.
                string pts = Path.ChangeExtension(virtualPath, ".pts");
                string localPts = Path.ChangeExtension(localFilePath, ".pts");
                if (File.Exists(localPts))
                {
                    FileServiceHelper.UploadFile(localPts, pts);
                }

                string hdr = Path.ChangeExtension(virtualPath, ".hdr");
                errorcode = FileServiceHelper.UploadFile(Path.ChangeExtension(localFilePath, ".hdr"), hdr);
                if (errorcode == FileErrorCode.None)
                {
                    errorcode = FileServiceHelper.UploadFile(localFilePath, virtualPath);
                }
            }
            else
            {
                // Any other extension uploads just the given file.
                errorcode = FileServiceHelper.UploadFile(localFilePath, virtualPath);
            }
            return errorcode == FileErrorCode.None;
        }

        /// <summary>
        /// ローカルにファイルをダウンロードする
        /// </summary>
        /// <param name="virtualPath">仮想パス</param>
        /// <param name="localFilePath">ローカルファイルパス</param>
        /// <returns>ダウンロードできたかどうか</returns>
        protected FileErrorCode DownloadFile(string virtualPath, string localFilePath)
        {
            FileErrorCode errorcode = FileErrorCode.None;
            string ext = Path.GetExtension(virtualPath).ToLower();
            // The extension is compared in lower case; a .wvf needs its .hdr first, and the data
            // file is downloaded only if the header download succeeded.
            if (ext == ".wvf")
            {
                string hdr = Path.ChangeExtension(virtualPath, ".hdr");
                string localHdr = Path.ChangeExtension(localFilePath, ".hdr");
                errorcode = FileServiceHelper.DownloadFile(hdr, localHdr);
                if (errorcode == FileErrorCode.None)
                {
                    errorcode = FileServiceHelper.DownloadFile(virtualPath, localFilePath);
                }
            }
            else
            {
                // Other files are downloaded as they are, and the FileErrorCode is returned
                // unmapped.
                errorcode = FileServiceHelper.DownloadFile(virtualPath, localFilePath);
            }
            return errorcode;
        }
    }
}
