/*
 * Runs the panel data model for a trend statistic test: it wraps the node's test setting, keeps a
 * virtual device and a script runner, and builds the trend display layout. The constructor hooks
 * the base class's provider-ready and data-updated events. When a provider with data becomes
 * ready, the virtual device is set up, script parameters are built and the script starts. On each
 * data update the device's channel data is refreshed and the script runs; the script can ask for
 * metrics to be recalculated, show a message, or request an automatic stop. Metric values pass
 * from dataSource into parallel lists, through the runner, and back into dataSource.
 */
using System.Collections.Generic;
using System.Configuration;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Script;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 試験パネル　監視試験試験実行部表示用データモデル
    /// </summary>
    public class WorkPanelTrendStatisticTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// トレンド統計試験の設定
        /// </summary>
        public TrendStatisticTestSetting TSSetting { get; set; }

        /// <summary>
        /// 試験設定
        /// </summary>
        public override TestSetting Setting
        {
            // The wrapper's setting takes precedence; until the setter has run, TSSetting is null
            // and the value comes from Node cast to TestSetting, which is null when Node is not a
            // TestSetting.
            get 
            {
                if (TSSetting != null)
                {
                    return TSSetting.Setting;
                }
                else
                {
                    return Node as TestSetting;
                }
            }
            // A null assignment is ignored, so the previous wrapper and TestInfo stay in place and
            // no change event is raised.
            protected set 
            {
                if (value != null)
                {
                    TSSetting = new TrendStatisticTestSetting(value);
                    // TestInfo receives the wrapper's Setting, which is the same object the getter
                    // returns, so both stay in step.
                    TestInfo.SetSetting(TSSetting.Setting);
                    OnPropertyChanged("TestInfo");
                    // SettingChangeEvent is raised only after TestInfo is updated and its property
                    // change is announced, so handlers see the new setting everywhere.
                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// スクリプト実行器
        /// </summary>
        protected TestScriptRunner scriptRunner;

        /// <summary>
        /// 試験スクリプト
        /// </summary>
        public ITestScript TestScript { get; set; }

        /// <summary>
        /// 試験仮想デバイス
        /// </summary>
        public TestVirtualDevice VirtualDev { get; private set; }

        /// <summary>
        /// スクリプトの上書きメッセージダイアログのデータモデル
        /// </summary>
        public Script.Message ScriptMessage
        {
            get { return scriptMessage; }
        }
        /// <summary>
        /// Passed by ref into the script runner on every data update, so the runner may replace it;
        /// the ScriptMessage property returns whatever instance is current, and StartTest swaps in
        /// a fresh one.
        /// </summary>
        protected Script.Message scriptMessage = new Script.Message("", false, MessageType.MSG_INFO, false, false, 0, false, false, false, false);

        /// <summary>
        /// 試験を自動停止するイベント
        /// </summary>
        public System.EventHandler OnTestAutoStopEvent;
        /// <summary>
        /// スクリプトメッセージを受信するイベント
        /// </summary>
        public System.EventHandler OnScriptMessagEvent;
        /// <summary>
        /// スクリプト実行エラーを受信するイベント
        /// </summary>
        public RunScriptMessageEventHandler RunScriptErrorEvent;

        /// <summary>
        /// 設定変更通知
        /// </summary>
        public System.EventHandler SettingChangeEvent;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="serverDataModel">サーバデータモデル</param>
        /// <param name="node">位置情報ノード</param>
        /// <param name="mode">ワークパネルモード</param>
        public WorkPanelTrendStatisticTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            // With TSSetting null, Setting reads from Node until a setting is assigned through the
            // setter.
            TSSetting = null;
            SettingChangeEvent = null;
            TestScript = null;
            // The virtual device is keyed by the node ID and lives for the whole life of this
            // model.
            VirtualDev = new TestVirtualDevice(node.ID);
            // These two handlers drive the script: the first starts it once data exists, the
            // second runs it on every update.
            OnDataProviderReady += OnDataProviderReadyEvent;
            OnDataUpdated += OnDataUpdatedEvent;
            scriptRunner = new TestScriptRunner();
            // The lambda reads RunScriptErrorEvent each time an error is raised, so subscribers
            // added after construction still receive runner errors.
            scriptRunner.RunScriptErrorEvent += (sender, args) =>
            {
                if (RunScriptErrorEvent != null)
                {
                    RunScriptErrorEvent(sender, args);
                }
            };
        }

        /// <summary>
        /// 指定項目の算出を実行
        /// </summary>
        /// <param name="metricIndexes">算出する項目のTestMetricItem要素のインデックス一覧</param>
        public virtual void CalcMetrics(List<int> metricIndexes)
        {
            // Cursors go first so the virtual device holds the current A–B range before the runner
            // computes. metricIndexes are positions in dataSource, and results are written back
            // only when the runner returns true.
            UpdateVirutalDeviceCursor();
            List<double> metrics;
            List<string> levels;
            MakeMetrics(out metrics, out levels);

            if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                UpdateMetrics(metrics, levels);
            }
        }

        #region override methods/function

        /// <summary>
        /// 試験開始
        /// </summary>
        /// <returns>OR値. ERROR_CODE列挙子参照</returns>
        public override ErrorCode StartTest()
        {
            // A fresh message clears dialog and button state left over from a previous run before
            // the base class starts the test.
            scriptMessage = new Script.Message("", false, MessageType.MSG_INFO, false, false, 0, false, false, false, false);

            ErrorCode ret = base.StartTest();

            return ret;
        }

        /// <summary>
        /// 試験停止
        /// </summary>
        /// <returns>OR値. ERROR_CODE列挙子参照</returns>
        public override ErrorCode StopTest()
        {
            // The script stops before the base stop. StopScript acts only when OnTestAutoStopEvent
            // has a subscriber, which mirrors the condition in StartScript.
            StopScript();
            return base.StopTest();
        }

        /// <summary>
        /// 試験中止
        /// </summary>
        /// <returns>OR値. ERROR_CODE列挙子参照</returns>
        public override ErrorCode CancelTest()
        {
            // Status info is reset and stored before the script and base cancel run; with no
            // wrapper, only the script and base steps happen.
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }
            StopScript();
            return base.CancelTest();
        }

        /// <summary>
        /// Trendファイルパス名を作成する
        /// </summary>
        public override string MakeDataFileRelativePath()
        {
            // Returns an empty path when no trend setting has been assigned.
            string path = "";
            if(TSSetting != null)
            {
                path = TSSetting.Setting.MakeTrendDataFilePath();
            }
            return path;
        }

        /// <summary>
        /// 履歴データプロバイダ Construct
        /// </summary>
        /// <param name="provider">履歴データプロバイダ</param>
        protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            // This model supplies no history provider: the out value is null and the code is OR.
            provider = null;
            return ErrorCode.OR;
        }

        /// <summary>
        /// 統計処理を実行
        /// </summary>
        public override void ExecStatistic()
        {
            // 必要に応じて上位クラスで実装
        }

        /// <summary>
        /// レポートファイルの生成
        /// </summary>
        /// <param name="sysData">SystemData更新後のデータセット</param>
        /// <param name="obj">各試験のレポートファイルのJSONデータ</param>
        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            // 必要に応じて上位クラスで実装
        }

        /// <summary>
        /// 試験設定の保存
        /// </summary>
        public override bool StoreTestSetting()
        {
            // 必要に応じて上位クラスで実装
            return true;
        }

        /// <summary>
        /// 試験リセット
        /// </summary>
        /// <returns>OR値. ERROR_CODE列挙子参照</returns>
        public override ErrorCode ResetTest()
        {
            // The same reset and store as CancelTest; the displayed status is refreshed only when
            // the base reset returns OR.
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }
            ErrorCode ret = base.ResetTest();
            if (ret == ErrorCode.OR)
            {
                UpdateTestStatus();
            }
            return ret;
        }

        #endregion

        #region virtual methods/function

        /// <summary>
        /// 表示設定作成
        /// </summary>
        protected override void ConstructDisplaySetting()
        {
            // Every display group is disabled first, so groups that are not filled below stay
            // hidden.
            for (int i = 0; i < displaySetting.groups.Length; ++i)
            {
                displaySetting.groups[i].use = false;
            }
            displaySetting.labelMode = LabelMode.LABEL_ASSY;
            displaySetting.showAlarm = true;

            // Common Configを設定
            CopyAppSettingToDisplaySetting(displaySetting);

            // group counts the display groups filled so far, lastGroup keeps the setting index of
            // the last filled one, and chNo numbers measured channels from 0 across all groups.
            int group = 0;
            int lastGroup = -1;
            int chNo = 0;
            for (int i = 0; i < Setting.Groups.Count; ++i)
            {
                // Null or empty setting groups are skipped without using a display group. For
                // example, setting groups [A with 3 channels, empty, B with 2 channels] fill
                // display groups 0 and 1, with logical channels 0–2 and 3–4.
                if ((Setting.Groups[i] != null) && (Setting.Groups[i].Channels != null) && (Setting.Groups[i].Channels.Count > 0))
                {
                    bool bUse = false;
                    GroupSetting gds = displaySetting.groups[group++];
                    lastGroup = i;
                    gds.groupName = Setting.Groups[i].Name;
                    gds.zoneMode = 1;
                    gds.dataPerLine = 1;
                    gds.cursorA = -1;
                    gds.cursorB = -1;
                    gds.viewStartDataNo = 0;
                    int ch = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; ++j)
                    {
                        // A channel entry takes its device channel directly, or through its
                        // terminal when Channel is null.
                        DeviceChannelSetting devCh = null;
                        if (Setting.Groups[i].Channels[j].Channel != null)
                        {
                            devCh = Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            devCh = Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        // Waves are filled in slot order, with the slot matching the channel's
                        // position in its group.
                        WaveSetting ws = gds.waves[ch++];
                        ws.logicalChNo = chNo++;
                        ws.use = true;
                        ws.scaleMin = devCh.Channel.min;
                        ws.scaleMax = devCh.Channel.max;
                        ws.zoneMin = 0.0;
                        ws.zoneMax = 100.0;
                        ws.format = DigitFormat.NUM_FORMAT_005_3;
                        ws.meterType = MeterType.METER_BAR_H;
                        // Colour and y-axis number come from the channel's position within its
                        // group, so the same position gets the same colour in every group.
                        ws.color = GroupSetting.GetColor(j);
                        ws.yAxis.no = (short)j;
                        ws.yAxis.type = AxisType.Y_LINEAR;
                        ws.yAxis.titleMode = TitleMode.TITLE_CHNO;
                        ws.yAxis.title = "";
                        ws.yAxis.tripUse[0] = true;
                        ws.yAxis.tripValue[0] = devCh.Channel.max;
                        ws.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                        ws.yAxis.tripUse[1] = true;
                        ws.yAxis.tripValue[1] = devCh.Channel.min;
                        ws.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                        ws.yAxis.tripUse[2] = false;
                        ws.yAxis.tripValue[2] = devCh.Channel.max;
                        ws.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                        ws.yAxis.tripUse[3] = false;
                        ws.yAxis.tripValue[3] = devCh.Channel.min;
                        ws.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                        ws.yAxis.frontChNo = -1;
                        ws.yAxis.gridUse = false;
                        ws.yAxis.gridValue = 1.0;
                        bUse = true;
                    }
                    // The remaining slots up to NUM_WavePerGroup are marked unused with logical
                    // channel -1.
                    for (int j = Setting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup; ++j)
                    {
                        WaveSetting ws = gds.waves[ch++];
                        ws.logicalChNo = -1;
                        ws.use = false;
                    }
                    gds.use = bUse;
                }
            }
            // 演算データのチャンネルNo、計測器切替番号を決める
            MathConfig mathConfig = GetTestMathConfig();
            // Calculated channels are placed only when a math config loaded with at least one tag
            // and the setting has at least one group.
            if ((mathConfig != null) && (mathConfig.TagList != null) && (mathConfig.TagList.Count > 0) && (Setting.Groups.Count > 0))
            {
                // Step back to the last group that was filled, so the calculated channels go into
                // the free slots after its measured channels. If every group was skipped as empty,
                // the calculated channels start at slot 0 of the first display group.
                int ch = 0;
                if (lastGroup >= 0)
                {
                    --group;
                    ch = Setting.Groups[lastGroup].Channels.Count;
                }
                // Calculated channels count up from this base, separate from the 0-based numbers
                // of measured channels.
                chNo = 0x40000001;
                // The channel count above is taken from the last filled setting group, which
                // fills the last filled display group.
                for (int i = 0; i < mathConfig.TagList.Count; ++i)
                {
                    // When the slot index reaches NUM_WavePerGroup, placement moves to slot 0 of
                    // the next display group. For example, after a last group with 3 measured
                    // channels, tags fill slots 3 up to NUM_WavePerGroup−1, then continue in the
                    // next group.
                    if (ch >= DataHelper.NUM_WavePerGroup)
                    {
                        ch = 0;
                        ++group;
                    }
                    WaveSetting ws = displaySetting.groups[group].waves[ch];
                    ws.logicalChNo = chNo++;
                    ws.use = true;
                    ws.scaleMin = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    ws.scaleMax = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    ws.zoneMin = 0.0;
                    ws.zoneMax = 100.0;
                    ws.format = DigitFormat.NUM_FORMAT_005_3;
                    ws.meterType = MeterType.METER_BAR_H;
                    ws.color = GroupSetting.GetColor(i);
                    // Unlike measured channels, a calculated channel's y-axis number is its slot
                    // index, and its colour comes from its tag index.
                    ws.yAxis.no = (short)ch;
                    ws.yAxis.type = AxisType.Y_LINEAR;
                    ws.yAxis.titleMode = TitleMode.TITLE_CHNO;
                    ws.yAxis.title = "";
                    ws.yAxis.tripUse[0] = true;
                    ws.yAxis.tripValue[0] = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    ws.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    ws.yAxis.tripUse[1] = true;
                    ws.yAxis.tripValue[1] = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    ws.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    ws.yAxis.tripUse[2] = false;
                    ws.yAxis.tripValue[2] = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    ws.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    ws.yAxis.tripUse[3] = false;
                    ws.yAxis.tripValue[3] = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    ws.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    ws.yAxis.frontChNo = -1;
                    ws.yAxis.gridUse = false;
                    ws.yAxis.gridValue = 1.0;
                    ++ch;
                }
            }

            // The app setting is parsed as an integer. A missing or non-numeric value leaves 0, so
            // only the exact value 1 turns X auto-scale on.
            bool autoX = false;
            int config = 0;
            int.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out config);
            autoX = config == 1 ? true : false;
            displaySetting.autoX = autoX;
            if (autoX)
            {
                for (int i = 0; i < displaySetting.groups.Length; ++i)
                {
                    // When auto-scale is on, every group, used or not, gets dataPerLine -100 in
                    // place of the 1 set above.
                    displaySetting.groups[i].dataPerLine = -100;
                }
            }

            // Y sharing is enabled only by the exact string "1". The group walk repeats the first
            // pass's skip rule, so group indexes match the groups filled there.
            if (ConfigurationManager.AppSettings["RealtimeTrendShareY"] == "1")
            {
                group = 0;
                for (int i = 0; i < Setting.Groups.Count; ++i)
                {
                    if ((Setting.Groups[i] != null) && (Setting.Groups[i].Channels != null) && (Setting.Groups[i].Channels.Count > 0))
                    {
                        int indexTemp = -1;
                        int indexOth = -1;

                        for (int j = 0; j < Setting.Groups[i].Channels.Count; ++j)
                        {
                            DeviceChannelSetting devCh = null;
                            if (Setting.Groups[i].Channels[j].Channel != null)
                            {
                                devCh = Setting.Groups[i].Channels[j].Channel;
                            }
                            else
                            {
                                devCh = Setting.Groups[i].Channels[j].Terminal.Channel;
                            }
                            // The first temperature channel in the group becomes the shared axis.
                            // If the group has none, the first other channel is used; because the
                            // group is non-empty, one of the two indexes is always set.
                            if (IsTemperatureChannel(devCh.Channel.unit))
                            {
                                if (indexTemp < 0)
                                {
                                    indexTemp = j;
                                }
                            }
                            else
                            {
                                if (indexOth < 0)
                                {
                                    indexOth = j;
                                }
                            }
                        }
                        GroupSetting gds = displaySetting.groups[group++];
                        if (indexTemp < 0)
                        {
                            indexTemp = indexOth;
                        }
                        // Every used wave in the display group, including calculated channels
                        // placed there, takes the shared axis number and a fixed 0–40 scale.
                        for (int ch = 0; ch < gds.waves.Length; ch++)
                        {
                            if (gds.waves[ch].use == true)
                            {
                                gds.waves[ch].yAxis.no = (short)indexTemp;
                                gds.waves[ch].scaleMin = 0.0;
                                gds.waves[ch].scaleMax = 40.0;
                            }
                        }

                        // Y auto-scale is turned on once any group is processed, and the shared
                        // axis's wave gets a blank title.
                        displaySetting.autoY = true;
                        gds.waves[indexTemp].yAxis.title = " ";
                    }
                }
            }



        }

        /// <summary>
        /// 試験設定から演算設定を取得
        /// </summary>
        /// <returns>演算設定. 読込失敗時はnull</returns>
        protected MathConfig GetTestMathConfig()
        {
            // Ext01 holds the math setting text. A null or empty text keeps an unloaded new config
            // rather than null; only a failed load returns null.
            MathConfig mathConfig = new MathConfig();
            string mathSetting = "";
            if (Setting != null)
            {
                mathSetting = Setting.Ext01;
            }
            if ((mathSetting != null) && (mathSetting.Length > 0) && !mathConfig.LoadMathSetting(mathSetting))
            {
                mathConfig = null;
            }
            if ((mathConfig != null) && (mathConfig.TagList != null))
            {
                // Calculated tags are numbered right after the measured channels. For example,
                // with 5 measured channels, three tags get index and channel number 5, 6 and 7.
                // This rewrites the tags on every call.
                int chNo = GetMeasChNum();
                foreach (TagConfig tag in mathConfig.TagList)
                {
                    tag.tagInfo.index = (short)chNo;
                    tag.tagInfo.channelInfo.no = chNo;
                    chNo++;
                }
            }
            return mathConfig;
        }

        /// <summary>
        /// 計測チャンネル数を取得
        /// </summary>
        /// <returns>全グループのチャンネル数の合計</returns>
        protected virtual int GetMeasChNum()
        {
            // Adds up the channel counts of every group. Empty groups add 0, so the total matches
            // the measured channel numbering used in ConstructDisplaySetting.
            int num = 0;
            for (int i = 0; i < Setting.Groups.Count; ++i)
            {
                num += Setting.Groups[i].Channels.Count;
            }
            return num;
        }

        protected bool IsTemperatureChannel(string unit) {
            // Units are compared as exact strings, so any other spelling or spacing counts as a
            // non-temperature unit.
            return (unit == "°C" || unit == "C" || unit == "℃" || unit == "K");
        }

        /// <summary>
        /// トレンドデータファイルに記録されているCtrlChの表示設定作成
        /// </summary>
        public virtual bool ConstructCtrlChannelDisplaySetting(out DisplaySetting setting)
        {
            // Builds a separate 50-group setting that shows only channels whose Name passes
            // IsCtrlCh. Returns true when at least one such channel is found.
            bool ret = false; ;
            setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

            setting.labelMode = LabelMode.LABEL_ASSY;
            setting.showAlarm = true;

            // Construct wave setting
            int group = 0;
            int chNo = 0;
            for (int i = 0; i < Setting.Groups.Count; ++i)
            {
                if ((Setting.Groups[i] != null) && (Setting.Groups[i].Channels != null) && (Setting.Groups[i].Channels.Count > 0))
                {
                    bool bUse = false;
                    GroupSetting gds = setting.groups[group++];
                    gds.groupName = Setting.Groups[i].Name;
                    int ch = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; ++j)
                    {
                        DeviceChannelSetting devCh = null;
                        if (Setting.Groups[i].Channels[j].Channel != null)
                        {
                            devCh = Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            devCh = Setting.Groups[i].Channels[j].Terminal.Channel;
                        }
                        // Channels that are not control channels take no slot but still advance
                        // chNo, so logical numbers keep each channel's position among all measured
                        // channels. For example, [a, ctrl1, b, ctrl2] gives slot 0 logical 1 and
                        // slot 1 logical 3.
                        if (TestVirtualDevice.IsCtrlCh(Setting.Groups[i].Channels[j].Name))
                        {
                            WaveSetting ws = gds.waves[ch++];
                            ws.logicalChNo = chNo++;
                            ws.use = true;
                            ws.scaleMin = devCh.Channel.min;
                            ws.scaleMax = devCh.Channel.max;
                            ws.zoneMin = 0.0;
                            ws.zoneMax = 100.0;
                            ws.format = DigitFormat.NUM_FORMAT_005_3;
                            ws.meterType = MeterType.METER_BAR_H;
                            ws.color = GroupSetting.GetColor(j);
                            ws.yAxis.no = (short)j;
                            ws.yAxis.type = AxisType.Y_LINEAR;
                            ws.yAxis.titleMode = TitleMode.TITLE_CHNO;
                            bUse = true;
                            ret = true;
                        }
                        else
                        {
                            ++chNo;
                        }
                    }
                    for (int j = Setting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup; ++j)
                    {
                        WaveSetting ws = gds.waves[ch++];
                        ws.logicalChNo = -1;
                        ws.use = false;
                    }
                    // A group with no control channel still uses a display group but is left
                    // hidden.
                    gds.use = bUse;
                }
            }
            return ret;
        }

        /// <summary>
        /// スクリプト実行の開始
        /// </summary>
        protected virtual void StartScript()
        {
            // The script is started only when OnTestAutoStopEvent has a subscriber; the
            // data-update handler uses the same condition for running it.
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StartScript();
            }
        }

        /// <summary>
        /// スクリプト実行の停止
        /// </summary>
        protected virtual void StopScript()
        {
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StopScript();
            }
        }

        /// <summary>
        /// スクリプトの作成
        /// </summary>
        protected virtual void SetupScript()
        {
            // The first value for each parameter name wins, and values that fail to parse as
            // double are dropped. For example, rows ("k","2"), ("k","5"), ("m","x") give only k=2.
            Dictionary<string, double> paramDictionary = new Dictionary<string, double>();
            foreach (TestParamItem item in TSSetting.paramSource)
            {
                double val;
                if(!paramDictionary.ContainsKey(item.ParamName) && double.TryParse(item.ParamValue, out val)) {
                    paramDictionary.Add(item.ParamName, val);
                }
            }

            // The runner receives the script, this model's virtual device and the numeric
            // parameters.
            scriptRunner.Setup(TestScript, VirtualDev, paramDictionary, null);
        }

        /// <summary>
        /// 試験項目のリストを作成
        /// </summary>
        /// <param name="metrics">試験項目の算出値</param>
        /// <param name="levels">試験項目のLEVEL値</param>
        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            // Both lists are index-aligned with dataSource, so position i in either list refers to
            // dataSource[i].
            metrics = new List<double>();
            levels = new List<string>();
            for (int i = 0; i < TSSetting.dataSource.Count; ++i)
            {
                metrics.Add(DataConvertor.StringToDouble(TSSetting.dataSource[i].MeasureValue));
                levels.Add(TSSetting.dataSource[i].TestLevel);
            }
        }

        /// <summary>
        /// 試験項目の算出値、LEVELを更新
        /// </summary>
        /// <param name="metrics">試験項目の算出値</param>
        /// <param name="levels">試験項目のLEVEL値</param>
        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            // Writes back by position for metrics.Count entries, formatting each value with its
            // item's decimal position.
            for (int i = 0; i < metrics.Count; ++i)
            {
                TestMetricItem item = TSSetting.dataSource[i];
                item.MeasureValue = DataConvertor.DoubleToString(metrics[i], item.DeciPos);
                item.TestLevel = levels[i];
            }
        }

        /// <summary>
        /// 仮想デバイスのカーソル位置を更新
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            // Only the first display group's cursors are used. They are ordered so A ≤ B and made
            // relative to the provider origin: for example, cursorA 1200, cursorB 1100 and
            // OriginNo 1000 give A=100 and B=200.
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
        }

        /// <summary>
        /// 設定ファイルの情報からデフォルトの計測項目を作成
        /// </summary>
        protected void MakeDefaultMetrics()
        {
            // Adds one item for each provider tag whose comment is listed in the virtual device's
            // measured channel list, with a greater-or-equal check against 0.0. Items are appended
            // after any existing ones.
            if ((provider != null) && (provider.TagNum > 0))
            {
                for (int i = 0; i < provider.TagNum; ++i)
                {
                    TagInfo tagInfo = provider.Tags[i];
                    if (VirtualDev.MeasChList.Contains(tagInfo.tagComment))
                    {
                        TestMetricItem item = new TestMetricItem()
                        {
                            Name = tagInfo.tagComment,
                            Comment = tagInfo.tagComment,
                            DeciPos = tagInfo.decimalPoint,
                            Unit = tagInfo.channelInfo.unit,
                            MeasureValue = "",
                            TestLevel = "",
                            TestResult = "",
                            TestCheckCondition = new FormulaGeq(),
                            TestFormula = "",
                            FormulaParamNames = new List<string>(),
                            IsEnabled = true
                        };
                        item.TestCheckCondition.paramList = new List<double>() { 0.0 };
                        TSSetting.dataSource.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// 試験時、メタデータ取得完了時のイベント
        /// </summary>
        /// <param name="sender">イベント発行者</param>
        /// <param name="e">付加情報</param>
        private void OnDataProviderReadyEvent(object sender, System.EventArgs e)
        {
            // Runs only when the provider already has data. The device is set up before the
            // script, because SetupScript hands VirtualDev to the runner, and the script must be
            // set up before it starts.
            if (GetDataProvider().DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider());
                SetupScript();
                StartScript();
            }
        }

        /// <summary>
        /// 試験時、データ更新時のイベント
        /// </summary>
        /// <param name="sender">イベント発行者</param>
        /// <param name="e">付加情報</param>
        private void OnDataUpdatedEvent(object sender, System.EventArgs e)
        {
            // Channel data is refreshed before the script runs, so the script sees this update's
            // values.
            VirtualDev.UpdateChData();
            if (OnTestAutoStopEvent != null)
            {
                bool ret = false;
                List<int> metrics = new List<int>();
                // showMessage is cleared before the run so only a message raised by this run is
                // shown. Button and close flags are cleared afterwards so each click is acted on
                // once.
                scriptMessage.showMessage = false;
                scriptRunner.ExecuteScript(ref ret, ref metrics, ref scriptMessage, null);
                scriptMessage.cancelButtonClicked = false;
                scriptMessage.closeButtonClicked = false;
                scriptMessage.okButtonClicked = false;
                scriptMessage.dialogClosed = false;
                // The script returns the dataSource positions whose metrics need recalculating.
                if (metrics.Count > 0)
                {
                    CalcMetrics(metrics);
                }

                if (OnScriptMessagEvent != null)
                {
                    OnScriptMessagEvent(this, null);
                }

                // The auto-stop request is raised only after metrics are updated and the message
                // event has fired.
                if (ret)
                {
                    OnTestAutoStopEvent(this, null);
                }
            }
        }

        #endregion
    }
}
