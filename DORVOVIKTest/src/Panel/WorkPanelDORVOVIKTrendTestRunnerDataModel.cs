/*
 * Runs a test script against live trend data and writes the resulting measurements back into the
 * test setting. The constructor creates a virtual device for the node and subscribes to the
 * provider-ready and data-updated events. When the provider first reports data, the virtual device
 * is set up, the script parameters are parsed and the script is started. On each later update the
 * channel data is refreshed, the script is executed, and any metrics it asks for are recalculated.
 * After that the script-message event is raised, and the auto-stop event is raised once the script
 * reports that it has finished. Separately, display settings are built from the groups and
 * channels of the test setting.
 */
namespace MelviRix.Test.Panel
{
    using System;
    using System.Collections.Generic;

    using MelviRix.Message;
    using MelviRix.Data.Core;
    using MelviRix.Test.Base;
    using MelviRix.Test.Logic;
    using MelviRix.Test.Logic.CustomFormula;
    using MelviRix.Test.Panel;
    using MelviRix.Test.Script;
    using Script = MelviRix.Test.Script;
    using Newtonsoft.Json.Linq;
    using System.Windows;

    /// <summary>実行パネルのデータモデルクラスです。</summary>
    internal class WorkPanelDORVOVIKTrendTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>TestScriptRunner</summary>
        protected TestScriptRunner scriptRunner;

        /// <summary>test auto stop event</summary>
        public EventHandler OnTestAutoStopEvent;

        /// <summary>script message event</summary>
        public EventHandler OnScriptMessagEvent;

        /// <summary>run script error event</summary>
        public RunScriptMessageEventHandler RunScriptErrorEvent;

        /// <summary>test setting change event</summary>
        public EventHandler SettingChangeEvent;

        /// <summary>
        /// Wrapper around the active TestSetting; it is created by the Setting setter, and while it
        /// is non-null the Setting getter returns its inner setting.
        /// </summary>
        public DORVOVIKTrendTestSetting TSSetting
        {
            get;
            set;
        }

        /// <summary>テスト設定</summary>
        public override TestSetting Setting
        {
            get
            {
                if (TSSetting != null)
                {
                    return TSSetting.Setting;
                }

                // Used while no wrapper exists, for example right after construction, when
                // TSSetting is null; the as-cast yields null if the node is not a TestSetting.
                return this.Node as TestSetting;
            }

            protected set
            {
                // A null value is ignored, so the previous wrapper and its metrics stay in place.
                if (value != null)
                {
                    this.TSSetting = new DORVOVIKTrendTestSetting(value);

                    this.TestInfo.SetSetting(TSSetting.Setting);

                    // Default metrics are added only when the wrapped setting has no metric rows,
                    // so existing rows are not duplicated; MakeDefaultMetrics adds nothing while
                    // the provider is null.
                    if (TSSetting.dataSource.Count <= 0)
                    {
                        MakeDefaultMetrics();
                    }

                    this.OnPropertyChanged("TestInfo");

                    // SettingChangeEvent is raised with null event args, after the TestInfo
                    // property-change notification.
                    if (this.SettingChangeEvent != null) this.SettingChangeEvent(this, null);
                }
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

        public Message ScriptMessage
        {
            get { return this.scriptMessage; }
        }

        /// <summary>
        /// Passed by ref to the script runner on every data update, so the runner can change its
        /// flags or replace it; StartTest swaps in a fresh instance.
        /// </summary>
        protected Message scriptMessage = new Message("", false, MessageType.None, false, false, 0, false, false, false, false);

        /// <summary>初期化</summary>
        public WorkPanelDORVOVIKTrendTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            TSSetting = null;
            SettingChangeEvent = null;
            TestScript = null;
            // The virtual device is keyed by the node ID here, but it is only bound to data in
            // OnDataProviderReadyEvent.
            VirtualDev = new TestVirtualDevice(node.ID);
            // These two handlers drive the whole script lifecycle: setup and start on provider
            // ready, then execution on each update.
            this.OnDataProviderReady += new EventHandler(OnDataProviderReadyEvent);
            this.OnDataUpdated += new EventHandler(OnDataUpdatedEvent);
            this.scriptRunner = new TestScriptRunner();
            // Runner errors are forwarded with the original sender and args; the field is checked
            // when each error is raised, so subscribers attached later still receive them.
            this.scriptRunner.RunScriptErrorEvent += new RunScriptMessageEventHandler((sender, args) =>
            {
                if (this.RunScriptErrorEvent != null) this.RunScriptErrorEvent(sender, args);
            });
        }

        public virtual void CalcMetrics(List<int> metricIndexes)
        {
            // The cursors are synchronized first, so the runner calculates over the current A–B
            // range; the metric lists stay aligned by position with TSSetting.dataSource, and
            // values are written back only when the runner returns true.
            UpdateVirutalDeviceCursor();
            List<double> metrics;
            List<string> levels;
            MakeMetrics(out metrics, out levels);
            if (this.scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                UpdateMetrics(metrics, levels);
            }
        }

        /// <summary>テスト開始。</summary>
        /// <returns>エラーコード</returns>
        public override ErrorCode StartTest()
        {
            // A new message keeps the button and dialog flags of a previous run from carrying over
            // into this one.
            this.scriptMessage = new Message("", false, MessageType.None, false, false, 0, false, false, false, false);
            return base.StartTest();
        }

        /// <summary>テスト中止。</summary>
        /// <returns>エラーコード</returns>
        public override ErrorCode StopTest()
        {
            // The script is halted before the base class stops the test, so no further script pass
            // runs against a stopped test.
            StopScript();
            return base.StopTest();
        }

        /// <summary>テストキャンセル。</summary>
        /// <returns>エラーコード</returns>
        public override ErrorCode CancelTest()
        {
            if (TSSetting != null)
            {
                // The status info is reset and the extension data saved before the script stops,
                // the same sequence that ResetTest uses.
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }
            StopScript();
            return base.CancelTest();
        }

        /// <summary>テストデータファイルの相対パスを作成する。</summary>
        /// <returns>テストデータファイルの相対パス</returns>
        public override string MakeDataFileRelativePath()
        {
            string dataFilePath = "";
            if (TSSetting != null)
            {
                dataFilePath = TSSetting.Setting.MakeTrendDataFilePath();
            }
            return dataFilePath;
        }

        /// <summary>ストレージからデータプロバイダーを作成する</summary>
        /// <param name="provider">作成したプロバイダー</param>
        /// <returns>エラーコード</returns>
        protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            // No history provider is built for this panel: the out value is null and the result is
            // reported as Ok.
            provider = null;
            return ErrorCode.Ok;
        }

        /// <summary>集計する</summary>
        public override void ExecStatistic()
        {
            ;
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        /// <summary>テスト設定の情報を保存</summary>
        public override bool StoreTestSetting()
        {
            return true;
        }

        /// <summary>テストの経過リセット。</summary>
        /// <returns>エラーコード</returns>
        public override ErrorCode ResetTest()
        {
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }

            // UpdateTestStatus runs only when the base reset succeeds; the error code is returned
            // unchanged either way.
            var error = base.ResetTest();
            if (error == ErrorCode.Ok) base.UpdateTestStatus();
            return error;
        }

        protected override void ConstructDisplaySetting()
        {
            // Every display group is switched off first, so display groups not filled by the loop
            // below stay hidden.
            for (int gNo = 0; gNo < this.displaySetting.groups.Length; gNo++)
            {
                this.displaySetting.groups[gNo].use = false;
            }

            // ラベルを表示
            this.displaySetting.labelMode = LabelMode.ActiveNodeOnly;
            this.displaySetting.showAlarm = true;
            CopyAppSettingToDisplaySetting(this.displaySetting);

            var chNo = 0;
            var chNum = 0;
            // chNo advances only for groups that have channels, so display groups are packed;
            // setting groups [empty, A, B] fill display groups 0 and 1.
            for (int i = 0; i < this.Setting.Groups.Count; i++) // this.Setting.LineまたはGroupsはGraphicalConfigurationのlineと同じものを使用してください。
            {
                if (this.Setting.Groups[i] != null && this.Setting.Groups[i].Channels != null && this.Setting.Groups[i].Channels.Count > 0)
                {
                    var useGroup = false;
                    var groupSetting = this.displaySetting.groups[chNo++];

                    groupSetting.groupName = this.Setting.Groups[i].Name;    // 回線名
                    groupSetting.zoneMode = 1;
                    groupSetting.dataPerLine = 1; // 1データ＝1行
                    groupSetting.cursorA = -1;    // 波形カーソル
                    groupSetting.cursorB = -1;    // 波形カーソル
                    groupSetting.viewStartDataNo = 0;

                    var waveNo = 0;
                    for (int j = 0; j < this.Setting.Groups[i].Channels.Count; j++) // this.Setting.LineまたはGroupsはGraphicalConfigurationのlineと同じものを使用してください。
                    {
                        DeviceChannelSetting setting = null;
                        // A channel entry supplies its own channel setting, or failing that the
                        // channel of its terminal; the else branch expects Terminal to be
                        // non-null.
                        if (this.Setting.Groups[i].Channels[j].Channel != null)
                        {
                            setting = this.Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            setting = this.Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        var waveSetting = groupSetting.waves[waveNo++];

                        // chNum keeps counting across groups, so logical numbers are continuous: a
                        // first group with 3 channels gets 0–2, and the next group starts at 3.
                        waveSetting.logicalChNo = chNum++;
                        waveSetting.use = true;
                        waveSetting.scaleMin = setting.Channel.min;
                        waveSetting.scaleMax = setting.Channel.max;
                        waveSetting.zoneMin = 0;
                        waveSetting.zoneMax = 100;
                        waveSetting.format = DigitFormat.Integer;
                        waveSetting.meterType = MeterType.OneLine;
                        // The color and the Y-axis number come from the channel's position within
                        // its group, so the same position in different groups shares a color and
                        // an axis number.
                        waveSetting.color = GroupSetting.GetColor(j);
                        waveSetting.yAxis.no = (short)j;   // Y軸がそれぞれ用意されている
                        waveSetting.yAxis.type = AxisType.StandardAxis;
                        waveSetting.yAxis.titleMode = TitleMode.AutoTitle;
                        waveSetting.yAxis.title = "";  // NO:5 CHAN=SO1 ZCT IN
                        {
                            // OVTripをセット
                            waveSetting.yAxis.tripUse[0] = true;                                        // TRIP1
                            waveSetting.yAxis.tripValue[0] = setting.Channel.max;   // Top Side OV
                            waveSetting.yAxis.tripColor[0] = GroupSetting.GetColor(0);  // Top Side OV

                            waveSetting.yAxis.tripUse[1] = true;                                        // TRIP2
                            waveSetting.yAxis.tripValue[1] = setting.Channel.min;   // Top Side UV
                            waveSetting.yAxis.tripColor[1] = GroupSetting.GetColor(1);  // Top Side UV

                            waveSetting.yAxis.tripUse[2] = false;                                       // TRIP3
                            waveSetting.yAxis.tripValue[2] = setting.Channel.max;   // Bot Side OV
                            waveSetting.yAxis.tripColor[2] = GroupSetting.GetColor(2);  // Bot Side OV

                            waveSetting.yAxis.tripUse[3] = false;                                       // TRIP4
                            waveSetting.yAxis.tripValue[3] = setting.Channel.min;   // Bot Side UV
                            waveSetting.yAxis.tripColor[3] = GroupSetting.GetColor(3);  // Bot Side UV
                        }

                        waveSetting.yAxis.frontChNo = -1;           // なし
                        waveSetting.yAxis.gridUse = false;
                        waveSetting.yAxis.gridValue = 1;

                        useGroup = true;
                    }

                    // The wave slots left over after the group's channels are switched off; with 3
                    // channels, slots 3 up to NUM_WavePerGroup − 1 get logicalChNo −1.
                    for (int j = this.Setting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup; j++)
                    {
                        // 回線のウェーブ数分以降をOFF
                        var waveSetting = groupSetting.waves[waveNo++];
                        waveSetting.logicalChNo = -1;
                        waveSetting.use = false;
                    }

                    // Because of the Count > 0 check above, the channel loop runs at least once
                    // and sets useGroup to true before this line is reached.
                    groupSetting.use = useGroup;

                }
            }
        }

        /// <summary>
        /// Builds a separate display setting that shows only the channels whose names
        /// TestVirtualDevice.IsCtrlCh accepts, and returns true if at least one such channel was
        /// found.
        /// </summary>
        public virtual bool ConstructCtrlChannelDisplaySetting(out DisplaySetting setting)
        {
            bool useCtrlCh = false;
            setting = new DisplaySetting(50, 50);

            setting.labelMode = LabelMode.ActiveNodeOnly;
            setting.showAlarm = true;
            int grpNo = 0;
            int chNum = 0;
            for (int i = 0; i < this.Setting.Groups.Count; i++) // this.Setting.LineまたはGroupsはGraphicalConfigurationのlineと同じものを使用してください。
            {
                if (this.Setting.Groups[i] != null && this.Setting.Groups[i].Channels != null && this.Setting.Groups[i].Channels.Count > 0)
                {
                    var useGroup = false;
                    var groupSetting = setting.groups[grpNo++];

                    groupSetting.groupName = this.Setting.Groups[i].Name;    // 回線名

                    var waveNo = 0;
                    for (int j = 0; j < this.Setting.Groups[i].Channels.Count; j++) // this.Setting.LineまたはGroupsはGraphicalConfigurationのlineと同じものを使用してください。
                    {
                        DeviceChannelSetting chSetting = null;
                        if (this.Setting.Groups[i].Channels[j].Channel != null)
                        {
                            chSetting = this.Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            chSetting = this.Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        // Matching channels are packed into consecutive wave slots, while the
                        // logical channel number follows every channel in the group.
                        if (TestVirtualDevice.IsCtrlCh(this.Setting.Groups[i].Channels[j].Name))
                        {
                            var waveSetting = groupSetting.waves[waveNo++];

                            waveSetting.logicalChNo = chNum++;
                            waveSetting.use = true;
                            waveSetting.scaleMin = chSetting.Channel.min;
                            waveSetting.scaleMax = chSetting.Channel.max;
                            waveSetting.zoneMin = 0;
                            waveSetting.zoneMax = 100;
                            waveSetting.format = DigitFormat.Integer;
                            waveSetting.meterType = MeterType.OneLine;
                            waveSetting.color = GroupSetting.GetColor(j);
                            waveSetting.yAxis.no = (short)j;   // Y軸がそれぞれ用意されている
                            waveSetting.yAxis.type = AxisType.StandardAxis;
                            waveSetting.yAxis.titleMode = TitleMode.AutoTitle;

                            useGroup = true;
                            useCtrlCh = true;
                        }
                        else
                        {
                            // Non-control channels still advance chNum, so the logical numbers
                            // match those assigned by ConstructDisplaySetting for the same
                            // channels.
                            chNum++;
                        }
                    }

                    for (int j = this.Setting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup; j++)
                    {
                        // 回線のウェーブ数分以降をOFF
                        var waveSetting = groupSetting.waves[waveNo++];
                        waveSetting.logicalChNo = -1;
                        waveSetting.use = false;
                    }

                    // A group here is visible only when at least one of its channels is a control
                    // channel.
                    groupSetting.use = useGroup;

                }
            }
            return useCtrlCh;
        }

        protected virtual void StartScript()
        {
            // Without an auto-stop subscriber the script never starts; StopScript and
            // OnDataUpdatedEvent use the same gate.
            if (this.OnTestAutoStopEvent == null) return;

            this.scriptRunner.StartScript();
        }

        protected virtual void StopScript()
        {
            if (this.OnTestAutoStopEvent == null) return;

            this.scriptRunner.StopScript();
        }

        protected virtual void SetupScript()
        {
            var paramList = new Dictionary<string, double>();
            // Requires TSSetting to be set. Values that do not parse as a double are dropped, and
            // the first entry for a name wins: "gain"="2.5" followed by "gain"="3" gives gain =
            // 2.5.
            foreach (TestParamItem param in TSSetting.paramSource)
            {
                double dParam;
                if (!paramList.ContainsKey(param.ParamName)
                    && Double.TryParse(param.ParamValue, out dParam))
                {
                    paramList.Add(param.ParamName, dParam);
                }
            }
            // The virtual device must already be set up at this point, because it is handed to the
            // runner together with the parameters.
            this.scriptRunner.Setup(this.TestScript, this.VirtualDev, paramList, null);
        }

        /// <summary>
        /// make metric data
        /// </summary>
        /// <param name="metrics">metric value list</param>
        /// <param name="levels">metric level list</param>
        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            metrics = new List<double>();
            levels = new List<string>();
            // One value and one level are added per dataSource row, in row order, so the index i
            // in both lists refers to dataSource[i].
            for (int iMetric = 0; iMetric < this.TSSetting.dataSource.Count; iMetric++)
            {
                metrics.Add(DataConvertor.StringToDouble(TSSetting.dataSource[iMetric].MeasureValue));
                levels.Add(TSSetting.dataSource[iMetric].TestLevel);
            }
        }

        /// <summary>
        /// update metric data
        /// </summary>
        /// <param name="metrics">metric value list</param>
        /// <param name="levels">metric level list</param>
        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            // 計算した測定値を、測定ビューに出力
            for (int iMetric = 0; iMetric < metrics.Count; iMetric++)
            {
                // Values are written back by index, so the metrics list must be no longer than
                // dataSource; each value is formatted using the row's DeciPos.
                var metric = TSSetting.dataSource[iMetric];
                metric.MeasureValue = DataConvertor.DoubleToString(metrics[iMetric], (int)metric.DeciPos);
                metric.TestLevel = levels[iMetric];
            }
        }

        protected virtual void UpdateVirutalDeviceCursor()
        {
            // カーソルAB位置
            var cursorAIndex = displaySetting.groups[0].cursorA;
            var cursorBIndex = displaySetting.groups[0].cursorB;
            // Without a provider the virtual device keeps its previous cursor indexes.
            if (this.provider != null)
            {
                if (cursorAIndex <= cursorBIndex)
                {
                    this.VirtualDev.CursorAIndex = (int)(cursorAIndex - this.provider.OriginNo);
                    this.VirtualDev.CursorBIndex = (int)(cursorBIndex - this.provider.OriginNo);
                }
                else
                {
                    this.VirtualDev.CursorAIndex = (int)(cursorBIndex - this.provider.OriginNo);
                    this.VirtualDev.CursorBIndex = (int)(cursorAIndex - this.provider.OriginNo);
                }
            }
        }

        protected void MakeDefaultMetrics()
        {
            // A metric row is created only for provider tags whose comment appears in the virtual
            // device's measurement channel list, in tag order, using the tag's decimal point and
            // unit.
            if (this.provider != null && this.provider.TagNum > 0)
            {
                for (int ch = 0; ch < this.provider.TagNum; ch++)
                {
                    TagInfo tag = this.provider.Tags[ch];
                    if (this.VirtualDev.MeasChList.Contains(tag.tagComment))
                    {
                        var metric = new TestMetricItem()
                        {
                            Name = tag.tagComment,
                            Comment = tag.tagComment,
                            DeciPos = tag.decimalPoint,
                            Unit = tag.channelInfo.unit,
                            MeasureValue = "",
                            TestLevel = "",
                            TestResult = "",
                            TestCheckCondition = new FormulaGeq(),
                            TestFormula = "",
                            FormulaParamNames = new List<string>(),
                            IsEnabled = true,
                        };
                        // The default check condition gets a single parameter of 0.
                        metric.TestCheckCondition.paramList = new List<double>() { 0 };

                        TSSetting.dataSource.Add(metric);
                    }
                }
            }
        }

        /// <summary>
        /// the provider ready event handler
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event args</param>
        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            // Nothing is set up or started until the provider actually holds data.
            if (this.GetDataProvider().DataNum > 0)
            {
                // The order matters: the device is bound to the provider before SetupScript passes
                // it to the runner, and the runner is set up before the script is started.
                this.VirtualDev.Setup(this.GetDataProvider());
                SetupScript();
                StartScript();
            }
        }

        /// <summary>
        /// the updated event handler
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event args</param>
        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            // Channel data is refreshed on every update, even when no auto-stop subscriber exists
            // and the script does not run.
            this.VirtualDev.UpdateChData();
            if (this.OnTestAutoStopEvent != null)
            {
                bool testFinished = false;
                List<int> metricIndexes = new List<int>();
                // showMessage is cleared before the run, so only a message raised in this pass is
                // shown.
                this.scriptMessage.showMessage = false;
                this.scriptRunner.ExecuteScript(ref testFinished, ref metricIndexes, ref this.scriptMessage);

                // The button and dialog flags are cleared after the runner has seen them, so each
                // click is handled in exactly one script pass.
                this.scriptMessage.cancelButtonClicked = false;
                this.scriptMessage.closeButtonClicked = false;
                this.scriptMessage.okButtonClicked = false;
                this.scriptMessage.dialogClosed = false;
                // Only the metric indexes that the script requested in this pass are recalculated.
                if (metricIndexes.Count > 0)
                {
                    CalcMetrics(metricIndexes);
                }

                // The message event fires after every executed pass, before the auto-stop event
                // fires for a finished script.
                if (this.OnScriptMessagEvent != null) this.OnScriptMessagEvent(this, null);
                if (testFinished)
                    this.OnTestAutoStopEvent(this, null);
            }
        }

    }
}
