/*
 * Combines a group trend monitor (groupMonitor) and a status panel (statusPanel) into one control
 * and relays events between them and out to the caller through public delegate fields. It keeps a
 * main and a sub DisplaySetting. Setup builds the main one and rebuilds the sub one from it, and
 * EditDisplaySetting does the same after its dialog. Both then go through PSetup, which clears
 * cursors and pushes the settings to groupMonitor and statusPanel. Cursor positions move between
 * the two controls as data numbers, and the DateTime overloads convert through the data provider,
 * so Setup must run before any cursor or time method. Static helpers read and write
 * GroupMonitorViewSetting as JSON, and ExportBmp saves a screenshot of the whole control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using MelviRix.Platform;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Graph.Trend;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WTrendPanelEx.xaml 的互動邏輯
    /// </summary>
    public partial class WTrendPanelEx : UserControl
    {
        #region 宣告與初始化

        /// <summary>
        /// 狀態面板的寬度
        /// </summary>
        const int statusPanelWidth = 432;

        /// <summary>
        /// 數據提供者
        /// </summary>
        IDataProvider dataProvider = null;

        /// <summary>
        /// 主趨勢觀測設定
        /// </summary>
        DisplaySetting mainDisplaySetting = null;

        /// <summary>
        /// 子趨勢觀測設定
        /// </summary>
        DisplaySetting subDisplaySetting = null;

        /// <summary>
        /// 是否顯示設定為空的
        /// </summary>
        bool isDisplaySettingEmpty = true;

        /// <summary>
        /// 是否歷史模式
        /// </summary>
        bool isHistoryMode = false;

        /// <summary>
        /// 趨勢監視介面設定
        /// </summary>
        public static GroupMonitorViewSetting TrendMonitorViewSetting = null;

        /// <summary>
        /// 警報回復事件
        /// </summary>
        public EventHandler AlarmAckEvent = null;

        /// <summary>
        /// 調整顯示設定事件
        /// </summary>
        public EventHandler DisplaySettingChanged = null;

        /// <summary>
        /// 新增標記事件
        /// </summary>
        public AppendMarkEventHandler AppendMarkEvent = null;

        /// <summary>
        /// 刪除標記事件
        /// </summary>
        public DeleteMarkEventHandler DeleteMarkEvent = null;

        /// <summary>
        /// ViewRange改變事件
        /// </summary>
        public ViewRangeChangedHandler ViewRangeChangedEvent = null;

        /// <summary>
        /// 初始化
        /// </summary>
        public WTrendPanelEx()
        {
            // This must run first, because every handler below attaches to groupMonitor or
            // statusPanel.
            InitializeComponent();

            // These settings keep the fields non-null before Setup. isDisplaySettingEmpty stays
            // true, so the first Setup called without a setting replaces mainDisplaySetting with
            // defaults built from the provider.
            mainDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            mainDisplaySetting.Initialize(0);
            subDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            subDisplaySetting.Initialize(0);
            isDisplaySettingEmpty = true;

            //全域趨勢面板最大化事件
            this.groupMonitor.MaximizePanelEvent += (object sender, EventArgs args) =>
            {
                // Maximizing the trend area hides the status panel, and the minimize handler below
                // shows it again.
                this.statusPanel.Visibility = Visibility.Collapsed;
            };

            //全域趨勢面板最小化事件
            this.groupMonitor.MinimizePanelEvent += (object sender, EventArgs args) =>
            {
                this.statusPanel.Visibility = Visibility.Visible;
            };

            //範圍選擇游標事件
            this.groupMonitor.CursorChangedEvent += (sender, cursorA, cursorB) =>
            {
                // Only senders of type WSingleGroupMonitorPanelEx are handled. Any other sender
                // makes trend null and the event is ignored.
                var trend = sender as WSingleGroupMonitorPanelEx;

                if (trend != null)
                {
                    //取得監視設定
                    var displaySetting = trend.IsMainTrendFocus ? mainDisplaySetting : subDisplaySetting;

                    //更新面板
                    this.statusPanel.SetupCursor(dataProvider, displaySetting, trend.GroupNo);
                    // SetupCursor is called again before UpdateCursor so that the status panel
                    // reads the cursor against the setting (main or sub) and group number of the
                    // trend that raised the change.
                    this.statusPanel.UpdateCursor(cursorA, cursorB);
                }
            };

            //趨勢面板焦點切換
            this.groupMonitor.TrendFocusChanged += (object sender, EventArgs args) =>
            {
                // The sender is expected to be WMultiGroupMonitorPanelEx. With any other sender
                // the as-cast gives null and the GetFocusMonitor call throws.
                var focusItem = (sender as WMultiGroupMonitorPanelEx).GetFocusMonitor();
                if (focusItem != null)
                {
                    // GetCursor assigns both out values, so these -1 values are always
                    // overwritten.
                    long startNo = -1;
                    long endNo = -1;
                    // A focus change moves no cursor, so the current cursor pair is read back from
                    // the newly focused trend and shown for its group.
                    focusItem.GetCursor(out startNo, out endNo);
                    //取得監視設定
                    var displaySetting = focusItem.IsMainTrendFocus ? mainDisplaySetting : subDisplaySetting;

                    this.statusPanel.SetupCursor(dataProvider, displaySetting, focusItem.GroupNo);
                    this.statusPanel.UpdateCursor(startNo, endNo);
                }
            };

            //警報回復事件
            this.groupMonitor.AlarmAckEvent += (object sender, EventArgs args) =>
            {
                // The event is re-raised with this panel as sender and null args, so subscribers
                // never see the inner monitor.
                if (this.AlarmAckEvent != null)
                    this.AlarmAckEvent(this, null);
            };

            //調整顯示設定事件
            this.groupMonitor.DetailSettingEvent += (object sender, EventArgs args) =>
            {
                // DisplaySettingChanged fires only when the dialog is confirmed. The sender passed
                // out is mainDisplaySetting, not this panel, so subscribers receive the new
                // setting object as sender.
                if (this.EditDisplaySetting())
                {
                    if (this.DisplaySettingChanged != null)
                        this.DisplaySettingChanged(this.mainDisplaySetting, args);
                }
            };

            //新增標記事件
            this.groupMonitor.AppendMarkEvent += (object sender, int monitorGroupNo, long dataNo, long groupMask, string mark) =>
            {
                // The mark is forwarded unchanged and keeps the inner sender.
                if (this.AppendMarkEvent != null)
                    this.AppendMarkEvent(sender, monitorGroupNo, dataNo, groupMask, mark);
            };

            //刪除標記事件
            this.groupMonitor.DeleteMarkEvent += (object sender, int monitorGroupNo, int dataNo, long groupMask, long mark) =>
            {
                // Unlike the append event, this signature carries dataNo as int and mark as long,
                // and both are passed through as they are.
                if (this.DeleteMarkEvent != null)
                    this.DeleteMarkEvent(sender, monitorGroupNo, dataNo, groupMask, mark);
            };

            //ViewRange改變事件
            this.groupMonitor.ViewRangeChangedEvent = (sender, rangeA, rangeB) =>
            {
                // This is assigned with = rather than +=, so it replaces any handler already on
                // groupMonitor.ViewRangeChangedEvent. Changes are routed through
                // OnViewRangeChanged.
                this.OnViewRangeChanged(sender, rangeA, rangeB);
            };

            //預設最大化
            this.groupMonitor.MaximizePanel();

            //狀態面板事件
            this.statusPanel.DisplaySettingChanged += (object sender, EventArgs args) =>
            {
                // After an edit in the status panel, both current settings are pushed back into
                // groupMonitor. The change is then forwarded with mainDisplaySetting as sender,
                // the same convention as the detail-setting handler.
                this.groupMonitor.UpdateSetting(mainDisplaySetting, subDisplaySetting);
                if (this.DisplaySettingChanged != null)
                    this.DisplaySettingChanged(this.mainDisplaySetting, args);
            };

            // Cursor moves that start in the status panel go to groupMonitor. This is the reverse
            // direction of CursorChangedEvent above.
            this.statusPanel.CursorChanged += (sender, cursorA, cursorB) =>
            {
                this.groupMonitor.UpdateCursor(cursorA, cursorB);
            };

            // The selected wave number becomes the active Y axis of the focused monitor, and
            // groupNo is not used.
            this.statusPanel.SelectChannelChanged +=
                (object sender, int groupNo, int waveNo) =>
                {
                    //通道改變事件
                    this.groupMonitor.SetFocusMonitorActiveYAxisNo(waveNo);
                };
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="provider">數據提供者</param>
        /// <param name="setting">顯示設定</param>
        /// <param name="viewSetting">監視介面設定</param>
        /// <param name="mainScale">主趨勢每一格的間隔值</param>
        /// <param name="subScale">子趨勢每一格的間隔值</param>
        public void Setup(IDataProvider provider, DisplaySetting setting = null, GroupMonitorViewSetting viewSetting = null, int mainScale = 1, int subScale = -10)
        {
            // Setup has three branches. A passed setting is used as is. If no setting is passed
            // and the current one is still marked empty, a default is built from the provider.
            // Otherwise the existing setting is kept and checked against the new provider.
            // Example: Setup(p1) builds defaults, and a later Setup(p2) keeps those defaults but
            // runs CheckDisplaySetting against p2.
            dataProvider = provider;

            if (setting != null)
            {
                //使用設定
                mainDisplaySetting = setting;
                isDisplaySettingEmpty = false;
            }
            else if (isDisplaySettingEmpty)
            {
                //使用預設值
                mainDisplaySetting = DisplaySettingHelper.ConstructDisplaySetting(dataProvider, 1000, 50, LabelMode.DateTime, false, true);
                isDisplaySettingEmpty = false;
            }
            else
            {
                //修正設定值，使用原值
                DisplaySettingHelper.CheckDisplaySetting(provider, mainDisplaySetting);
            }
            // The sub setting is rebuilt from main on every Setup, so earlier sub values are
            // replaced.
            subDisplaySetting = DisplaySettingHelper.Clone(mainDisplaySetting);

            //使用預設顯示比率
            for (int i = 0; (setting == null) && (i < mainDisplaySetting.groups.Length) && mainDisplaySetting.groups[i].use; ++i)
                mainDisplaySetting.groups[i].dataPerLine = mainScale;

            // Both scale loops stop at the first group whose use is false. With use = [true, true,
            // false, true], only groups 0 and 1 get the scale and group 3 keeps its own. The main
            // loop runs only when no setting was passed, so a caller-supplied setting keeps its
            // own dataPerLine.
            for (int i = 0; (i < subDisplaySetting.groups.Length) && subDisplaySetting.groups[i].use; ++i)
                subDisplaySetting.groups[i].dataPerLine = subScale;

            //預設趨勢監視面板模式
            if (viewSetting == null)
                viewSetting = TrendMonitorViewSetting;

            //設定介面
            PSetup(dataProvider, mainDisplaySetting, subDisplaySetting, viewSetting);
            // The status panel is always set up with the main setting and group 0, whatever group
            // groupMonitor treats as active.
            this.statusPanel.Setup(provider, mainDisplaySetting, 0);
        }

        /// <summary>
        /// 初始化趨勢輸出機設
        /// </summary>
        /// <param name="provider">数据提供者</param>
        /// <param name="setting">顯示設定</param>
        /// <param name="dev">虚拟设备</param>
        /// <param name="transChNameList">输出通道名称</param>
        /// <param name="transTbNameList">输出表名称</param>
        /// <param name="transTables">输出表内容</param>
        /// <param name="enableOutput">启用输出通道设定页面</param>
        public void SetupOutput(IDataProvider provider, DisplaySetting setting, Test.Script.IVirtualDevice dev, List<string> transChNameList, List<string> transTbNameList, List<Test.Base.NameValueTable> transTables
            , bool enableOutput)
        {
            if (enableOutput)
            {
                // The output page is set up and shown only when enableOutput is true. Otherwise it
                // is hidden and the other arguments are ignored.
                this.statusPanel.SetupOutput(provider, setting, -1, dev, transChNameList, transTbNameList, transTables);
                this.statusPanel.ShowOutputChannelValuePage(true);
            }
            else
            {
                this.statusPanel.ShowOutputChannelValuePage(false);
            }
        }

        /// <summary>
        /// 初始化設備狀態
        /// </summary>
        /// <param name="deviceInfos">Device資訊列表</param>
        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            statusPanel.SetupDeviceStatus(deviceInfos);
        }

        /// <summary>
        /// 更新數據
        /// </summary>
        public void UpdateData()
        {
            // The trend is refreshed before the status values on every call.
            groupMonitor.UpdateData();
            statusPanel.UpdateValue();
        }

        /// <summary>
        /// 更新設備狀態
        /// </summary>
        /// <param name="statusList">Device Status列表</param>
        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            statusPanel.UpdateDeviceStatus(statusList);
        }

        #endregion

        #region UI物件操作/事件

        /// <summary>
        /// 切換模式
        /// </summary>
        /// <param name="isRealtime">即時模式</param>
        public void SetMode(bool isRealtime)
        {
            // The flag is stored because PSetup passes it to groupMonitor.Setup on every later
            // re-setup. groupMonitor takes the history flag, while statusPanel takes isRealtime
            // itself.
            this.groupMonitor.SetHistoryMode(!isRealtime);
            this.statusPanel.SetMode(isRealtime);
            this.isHistoryMode = !isRealtime;
        }

        /// <summary>
        /// 設定警報回復功能開啟或關閉
        /// </summary>
        /// <param name="enable">是否啟動警報回復功能</param>
        public void SetAlarmAckEnable(bool enable)
        {
            groupMonitor.SetAlarmAckEnable(enable);
        }

        /// <summary>
        /// 設置Append Mark開啟或關閉
        /// </summary>
        /// <param name="enable">是否啟用Append Mark功能</param>
        public void SetAppendMarkEnable(bool enable)
        {
            groupMonitor.SetAppendMarkEnable(enable);
        }

        /// <summary>
        /// 設置Delete Mark開啟或關閉
        /// </summary>
        /// <param name="enable">是否啟用Delete Mark功能</param>
        public void SetDeleteMarkEnable(bool enable)
        {
            groupMonitor.SetDeleteMarkEnable(enable);
        }

        /// <summary>
        /// 設定監視介面的監視設定
        /// </summary>
        /// <param name="viewSetting">監視設定</param>
        public void SetViewSetting(GroupMonitorViewSetting viewSetting)
        {
            this.groupMonitor.SetViewSetting(viewSetting);
        }

        /// <summary>
        /// 取得監視視角的監視設定
        /// </summary>
        /// <param name="viewSetting">監視設定</param>
        public void GetViewSetting(GroupMonitorViewSetting viewSetting)
        {
            // The method returns nothing, so the result is written into the caller's viewSetting
            // object.
            this.groupMonitor.GetViewSetting(viewSetting);
        }

        /// <summary>
        /// 調整顯示設定
        /// </summary>
        /// <returns>成功為true，失敗為false</returns>
        public bool EditDisplaySetting()
        {
            // The method returns false without showing a dialog until Setup has set a provider.
            bool ret = false;
            if ((dataProvider != null) && (mainDisplaySetting != null))
            {
                int activeIndex = this.groupMonitor.GetActiveGroupNo();

                // The dialog edits a clone, so cancelling leaves mainDisplaySetting as it was.
                var setting = DisplaySettingHelper.Clone(mainDisplaySetting);
                DisplaySettingPanel displaySettingPanel = new DisplaySettingPanel(20, 1000, 1);

                displaySettingPanel.Setup(new List<IDataProvider>() { dataProvider }, setting, mainDisplaySetting.labelMode, activeIndex, true, null);
                // The validation callback always returns true, so the dialog never rejects the
                // edited values.
                CustomWindow.CustomDialog cw = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, displaySettingPanel, (sender) => true);
                cw.Width = 1000;
                cw.Height = 530;
                bool? result = cw.ShowDialog();

                // ShowDialog returns bool?, and only an explicit true is treated as confirm. Both
                // null and false count as cancel.
                if ((result.HasValue) && (result.Value))
                {
                    activeIndex = displaySettingPanel.ActiveGroupNo;

                    // The edited clone is adopted and the sub setting is rebuilt from it. Unlike
                    // Setup, no main or sub scale is applied here, so the sub setting keeps
                    // whatever dataPerLine the clone carries.
                    mainDisplaySetting = setting;
                    subDisplaySetting = DisplaySettingHelper.Clone(mainDisplaySetting);

                    // No viewSetting is passed, so PSetup falls back to the static
                    // TrendMonitorViewSetting. PSetup also resets all cursors to -1.
                    PSetup(dataProvider, mainDisplaySetting, subDisplaySetting);
                    // The group chosen in the dialog is re-applied after PSetup has rebuilt the
                    // monitor.
                    this.groupMonitor.SetActiveGroupNo(activeIndex);
                    //取得監視設定
                    var displaySetting = mainDisplaySetting;
                    // The status panel is re-synced with the group number the monitor actually
                    // reports after SetActiveGroupNo.
                    this.statusPanel.SetupCursor(dataProvider, displaySetting, this.groupMonitor.GetActiveGroupNo());
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// 取得主趨勢監視設定
        /// </summary>
        /// <returns>返回主趨勢監視設定</returns>
        public DisplaySetting GetMonitorDisplaySetting()
        {
            // This returns the live object, not a copy, so changes made by the caller affect this
            // panel.
            return mainDisplaySetting;
        }

        /// <summary>
        /// 取得游標時間
        /// </summary>
        /// <param name="cursorA">游標 A</param>
        /// <param name="cursorB">游標 B</param>
        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            long startNo, endNo;
            // The monitor holds data numbers, and each one is converted to a time through the
            // provider.
            this.groupMonitor.GetCursor(out startNo, out endNo);

            cursorA = this.GetCursorTime(startNo);
            cursorB = this.GetCursorTime(endNo);
        }

        /// <summary>
        /// 取得游標 DataNo 值
        /// </summary>
        /// <param name="cursorA">游標A的DataNo</param>
        /// <param name="cursorB">游標B的DataNo</param>
        public void GetCursor(out long cursorA, out long cursorB)
        {
            cursorA = cursorB = -1;
            this.groupMonitor.GetCursor(out cursorA, out cursorB);
        }

        /// <summary>
        /// 取得游標時間
        /// </summary>
        /// <param name="cursor">游標</param>
        /// <returns>游標時間</returns>
        public DateTime GetCursorTime(System.Int64 cursor)
        {
            DateTime cursorTime = DateTime.MinValue;
            // The return value of GetTime is ignored, so the result is whatever the provider
            // writes to its out argument. A null dataProvider, meaning Setup has not run, throws
            // here.
            this.dataProvider.GetTime(cursor, out cursorTime);
            return cursorTime;
        }

        /// <summary>
        /// 更新所有趨勢的游標位置
        /// </summary>
        /// <param name="dtA">游標A的時間</param>
        /// <param name="dtB">游標B的時間</param>
        public void UpdateCursor(DateTime dtA, DateTime dtB)
        {
            long startNo, endNo;
            // The times are turned into data numbers first, and the same pair is then pushed to
            // both views.
            this.GetCursorValue(dtA, dtB, out startNo, out endNo);

            this.groupMonitor.UpdateCursorEx(startNo, endNo);
            this.statusPanel.UpdateCursor(startNo, endNo);
        }

        /// <summary>
        /// 取得範圍游標DataNo
        /// </summary>
        /// <param name="dtA">游標A的時間</param>
        /// <param name="dtB">游標B的時間</param>
        /// <param name="cursorA">游標A的DataNo</param>
        /// <param name="cursorB">游標B的DataNo</param>
        public void GetCursorValue(DateTime dtA, DateTime dtB, out long cursorA, out long cursorB)
        {
            // DateTime.MinValue means unset, so an unset time takes the other one's value. If both
            // are unset, both stay MinValue and are later clamped to OriginTime.
            if (dtA == DateTime.MinValue) dtA = dtB;
            if (dtB == DateTime.MinValue) dtB = dtA;
            DateTime startDt = dtA;
            DateTime endDt = dtB;

            // The times are ordered so that startDt <= endDt during clamping.
            if (dtA > dtB)
            {
                startDt = dtB;
                endDt = dtA;
            }

            DateTime originTime = this.dataProvider.OriginTime;
            long dataNum = this.dataProvider.DataNum;
            double interval = this.dataProvider.Interval;
            // endTime is the time of the last sample. Example: OriginTime 10:00:00, DataNum 101
            // and Interval 0.5 give (100 × 0.5) s, so endTime is 10:00:50. With DataNum 0, endTime
            // is one interval before OriginTime, and the clamps below leave both times at that
            // endTime.
            DateTime endTime = originTime + TimeSpan.FromSeconds((dataNum - 1) * interval);

            // Times are clamped to the recorded span before GetDataNo. Both are kept between
            // OriginTime and the last sample.
            if (startDt < originTime) startDt = originTime;
            if (startDt > endTime) startDt = endTime;
            if (endDt < originTime) endDt = originTime;
            if (endDt > endTime) endDt = endTime;

            // Each clamped time is converted to a data number by the provider.
            cursorA = dataProvider.GetDataNo(startDt);
            cursorB = dataProvider.GetDataNo(endDt);


            // The numbers are swapped back so that cursorA matches dtA and cursorB matches dtB,
            // keeping the caller's order. Example: dtA 10:00:40 and dtB 10:00:10 are sorted for
            // clamping, then swapped so that cursorA holds the number for 10:00:40. The test uses
            // dtA and dtB after the MinValue substitution.
            if (dtA > dtB)
            {
                long tmp = cursorA;
                cursorA = cursorB;
                cursorB = tmp;
            }
        }

        /// <summary>
        /// 載入顯示設定
        /// </summary>
        /// <param name="path">顯示設定路徑</param>
        /// <returns>成功為true，失敗為false</returns>
        public bool LoadDisplaySetting(string path)
        {
            bool ret = false;
            if (File.Exists(path))
            {
                // The load goes into the existing mainDisplaySetting object, and the monitors are
                // not refreshed. The loaded values take effect through the next Setup or PSetup.
                ret = mainDisplaySetting.Load(path);
            }

            if (ret)
            {
                // If the loaded setting counts as empty, the next Setup without a setting replaces
                // it with provider defaults instead of checking it.
                isDisplaySettingEmpty = DisplaySetting.IsDisplaySettingEmpty(mainDisplaySetting);
            }
            return ret;
        }

        /// <summary>
        /// 儲存設定檔
        /// </summary>
        /// <param name="path">檔案路徑</param>
        /// <returns>成功為true，失敗為false</returns>
        public bool SaveDisplaySetting(string path)
        {
            bool ret = false;
            if (mainDisplaySetting != null)
            {
                // Save's result is passed through unchanged, and a null setting gives false.
                ret = mainDisplaySetting.Save(path);
            }
            return ret;
        }

        /// <summary>
        /// 取得監視隱藏的通道Index
        /// </summary>
        public List<int> GetHideChannelsIndex()
        {
            return this.statusPanel.GetHideChannelsIndex();
        }

        /// <summary>
        /// 讀取GroupMonitorViewSetting
        /// </summary>
        /// <param name="path">檔案絕對路徑</param>
        /// <returns>GroupMonitorViewSetting</returns>
        public static GroupMonitorViewSetting GetGroupMonitorViewSetting(string path)
        {
            // A missing file, or JSON that deserializes to null, gives the default below. Read and
            // parse errors are not caught and reach the caller. The two default blocks must stay
            // identical.
            GroupMonitorViewSetting setting = null;
            if (File.Exists(path))
            {
                string jsonString = File.ReadAllText(path, System.Text.Encoding.UTF8);

                Newtonsoft.Json.JsonSerializer se = new Newtonsoft.Json.JsonSerializer();
                StringReader sr2 = new StringReader(jsonString);
                setting = se.Deserialize(new Newtonsoft.Json.JsonTextReader(sr2), typeof(GroupMonitorViewSetting)) as GroupMonitorViewSetting;
                // Deserialize gives null when the text holds no object, for example an empty file.
                if (setting == null)
                {
                    setting = new GroupMonitorViewSetting()
                    {
                        trendDisplayRatio = 1.0,
                        digitalDisplayRatio = 1.0,
                        isAutoX = false,
                        isAutoY = false,
                        labelMode = LabelMode.DateTime,
                        timeMode = TimeMode.Millisecond,
                        mainTrendMaxScale = 5000,
                        subTrendMaxScale = 100,
                        realtimeMonitorType = GroupMonitorType.Roll
                    };
                }
            }
            else
            {
                // These are the same defaults as above, used when the file does not exist.
                setting = new GroupMonitorViewSetting()
                {
                    trendDisplayRatio = 1.0,
                    digitalDisplayRatio = 1.0,
                    isAutoX = false,
                    isAutoY = false,
                    labelMode = LabelMode.DateTime,
                    timeMode = TimeMode.Millisecond,
                    mainTrendMaxScale = 5000,
                    subTrendMaxScale = 100,
                    realtimeMonitorType = GroupMonitorType.Roll
                };
            }

            return setting;
        }

        /// <summary>
        /// 將 MonitorViewSetting 存成檔案
        /// </summary>
        /// <param name="path">檔案絕對路徑</param>
        /// <param name="monitorViewSetting">趨勢監視設定</param>
        public static void SaveMonitorViewSetting(string path, GroupMonitorViewSetting monitorViewSetting)
        {
            // This serializes with Json.NET defaults and overwrites any existing file.
            // WriteAllText writes UTF-8, which matches how GetGroupMonitorViewSetting reads it
            // back.
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(monitorViewSetting);
            File.WriteAllText(path, jsonString);
        }

        /// <summary>
        /// 輸出BMP
        /// </summary>
        /// <param name="fullPath">檔案絕對路徑</param>
        /// <returns>true為成功，false為失敗</returns>
        public bool ExportBmp(string fullPath)
        {
            // The whole control is rendered to a bitmap and encoded to PNG in memory, then decoded
            // with System.Drawing. The digital-display image is drawn over it and the result is
            // saved to fullPath. Any exception is logged and false is returned.
            var ret = false;
            try
            {
                // ActualWidth and ActualHeight are truncated to whole pixels at 96 DPI. A control
                // that has not been laid out has zero size, which RenderTargetBitmap rejects, so
                // the call ends in the catch.
                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    (int)this.ActualWidth,
                    (int)this.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(this as System.Windows.Media.Visual);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using (MemoryStream stream = new MemoryStream())
                {
                    // The stream is kept open by the enclosing using until after Save, because a
                    // System.Drawing image created from a stream needs that stream for its whole
                    // lifetime.
                    encoder.Save(stream);

                    //取得數位顯示的截圖
                    var digitalImage = this.groupMonitor.GetImage();

                    using (System.Drawing.Image originalImage = System.Drawing.Image.FromStream(stream))
                    {
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(originalImage))
                        {
                            // The digital image is drawn at x = 2, y = 24 in the captured image's
                            // pixel space. When GetImage returns null, the capture is saved
                            // without an overlay.
                            var offsetY = 24;
                            if (digitalImage != null)
                            {
                                g.DrawImage(digitalImage, 2, offsetY);
                            }
                        }
                        // The save happens after the Graphics object is disposed, so the overlay
                        // is drawn onto originalImage first.
                        originalImage.Save(fullPath);
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so callers see only the false result.
                LogWriter.Instance.WriteToLog(e);
            }
            return ret;
        }

        /// <summary>
        /// 新增標記
        /// </summary>
        /// <param name="monitorGroupNo">監視群組編號</param>
        /// <param name="dataNo">資料編號</param>
        /// <param name="groupMask">啟用的群組Bit遮罩</param>
        /// <param name="mark">標記的文字</param>
        public void AddMark(int monitorGroupNo, long dataNo, long groupMask, string mark)
        {
            // The mark goes straight to groupMonitor with a fixed true flag, and AppendMarkEvent
            // is not raised here.
            this.groupMonitor.AddMark(monitorGroupNo, dataNo, groupMask, mark, true);
        }

        /// <summary>
        /// 刪除標記
        /// </summary>
        /// <param name="monitorGroupNo">監視群組編號</param>
        /// <param name="groupNo">群組編號</param>
        /// <param name="start">開始位置</param>
        /// <param name="end">結束位置</param>
        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            // Deletion is forwarded without raising DeleteMarkEvent.
            this.groupMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        /// <summary>
        /// 設定更新模式
        /// </summary>
        /// <param name="mode">更新模式</param>
        public void SetUpdateMode(Graph.Trend.UpdateMode mode)
        {
            this.groupMonitor.SetUpdateMode(mode);
        }

        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            // This works on the given trend directly, not through groupMonitor, so trend must be
            // non-null.
            trend.DrawAlarmAndData(startNo, endNo);
        }

        #endregion

        public void OnViewRangeChanged(object sender, long rangeA, long rangeB)
        {
            // groupMonitor calls this through the handler set in the constructor, and callers can
            // also invoke it directly to re-raise a range.
            if (ViewRangeChangedEvent != null)
                this.ViewRangeChangedEvent(sender, rangeA, rangeB);
        }

        /// <summary>
        /// 取得活化的gourpNo
        /// </summary>
        /// <returns></returns>
        public int GetActiveGroupNo()
        {
            return this.groupMonitor.GetActiveGroupNo();
        }

        #region nonpublic

        /// <summary>
        /// 設定監視介面
        /// </summary>
        /// <param name="provider">數據提供者</param>
        /// <param name="mainSetting">主趨勢監視設定</param>
        /// <param name="subSetting">子趨勢監視設定</param>
        /// <param name="viewSetting">監視介面設定</param>
        void PSetup(IDataProvider provider, DisplaySetting mainSetting, DisplaySetting subSetting,
                   GroupMonitorViewSetting viewSetting = null)
        {
            // Cursors in both settings are reset before the settings reach groupMonitor, so every
            // re-setup starts with no cursor.
            ClearCursor(mainSetting);
            ClearCursor(subSetting);

            // A null viewSetting falls back to the static TrendMonitorViewSetting, which may
            // itself be null.
            if (viewSetting == null)
                viewSetting = TrendMonitorViewSetting;

            // Tab headers appear only when more than one group is visible.
            if (DisplaySetting.GetVisibleGroupNum(mainSetting) > 1)
                this.groupMonitor.ShowTabHeader = true;
            else
                this.groupMonitor.ShowTabHeader = false;


            // The current isHistoryMode is passed here, so SetMode affects every later Setup and
            // EditDisplaySetting.
            this.groupMonitor.Setup(provider, mainSetting, subSetting, viewSetting, isHistoryMode);

            //取得監視設定
            var displaySetting = mainSetting;
            // The status panel is aligned with the main setting and with whatever group the
            // monitor reports as active after Setup.
            this.statusPanel.SetupCursor(provider, displaySetting, this.groupMonitor.GetActiveGroupNo());
        }

        /// <summary>
        /// 清除游標
        /// </summary>
        /// <param name="setting">顯示設定</param>
        static void ClearCursor(DisplaySetting setting)
        {
            // Every group is cleared, used or not, by setting cursorA and cursorB to -1.
            foreach (GroupSetting gSetting in setting.groups)
            {
                gSetting.cursorA = -1;
                gSetting.cursorB = -1;
            }
        }

        #endregion
    }

}
