/*
 * Combines several child status controls in one tab control and acts as their single point of
 * contact. It passes setup and update calls down to the child controls: channel values, output
 * values, device status, cursor trend, cursor calculation and the data file list. It relays the
 * children's display, channel and cursor events through its own public delegates. Tab positions
 * are fixed by index: SetMode picks tab 1 for real-time and tab 5 for playback, and tab 3 triggers
 * cursor calculation. Each tab switch resizes the whole panel to a width set for that tab, which
 * app settings can override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;

namespace MelviRix.Monitor
{
    public partial class WStatusPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// 當顯示選項改變的時候激起的事件
        /// </summary>
        public EventHandler DisplaySettingChanged;
        
        /// <summary>
        /// Raised from OnSelectChannelChanged with the group and wave numbers reported by either
        /// channel control.
        /// </summary>
        public SelectedChannelChangedEventHandler SelectChannelChanged;

        /// <summary>
        /// Raised from OnCursorChanged before this panel refreshes its own cursor and calculation
        /// views.
        /// </summary>
        public TrendCursorChangedEvent CursorChanged;

        public CursorCalcEventHandler cursorCalcEvent;

        /// <summary>
        /// Raised after every tab switch with SelectedIndex cast to StatusPageType, so the enum's
        /// values have to follow the tab order.
        /// </summary>
        public StatusPageChangedEventHandler StatusPageChanged;
        
        /// <summary>
        /// Raised from SetupCursor for ActiveGroupNo.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds the group's name from the display settings, not a number; SetupCursor sets it.
        /// </summary>
        public string ActiveGroupNo {
            get;
            private set;
        }

        /// <summary>
        /// Remembers the ShowDeviceStatusPage choice, so SetMode(true) does not bring back a page
        /// that was hidden.
        /// </summary>
        private bool deviceStatusPageVisible = true;

        /// <summary>
        /// 構造函數
        /// </summary>
        public WStatusPanel()
        {
            InitializeComponent();
            // 初始化ChannelTrendControl
            this.channelCursorCtrl.DisplaySettingChanged = new EventHandler(OnDisplaySettingChanged);
            this.channelCursorCtrl.SelectChannelChanged = new SelectedChannelChangedEventHandler(OnSelectChannelChanged);
            this.channelCursorCtrl.CursorChanged = new TrendCursorChangedEvent(OnCursorChanged);
            // 初始化RealtimeValueControl
            this.channelValueCtrl.DisplaySettingChanged = new EventHandler(OnDisplaySettingChanged);
            this.channelValueCtrl.SelectChannelChanged = new SelectedChannelChangedEventHandler(OnSelectChannelChanged);
            // Calculation requests from the calc control run asynchronously on its data model, and
            // the results come back through UpdateCursorCalcResult.
            testCalcCtrl.cursorCalcEvent += (type) => {
                testCalcCtrl.DataModel.ExecCursorCalcAsync(type, testCalcCtrl.UpdateCursorCalcResult);
            };
            // DataContext is this control, which lets the XAML bind to ActiveGroupNo.
            this.DataContext = this;
        }
        
        /// <summary>
        /// 初始化指標區域
        /// </summary>
        /// <param name="dataProvider">數據提供者</param>
        /// <param name="setting">顯示設置</param>
        /// <param name="groupNo">Group編號</param>
        public void SetupCursor(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            this.channelCursorCtrl.Setup(dataProvider, setting, groupNo);
            this.testCalcCtrl.Setup(dataProvider, setting, groupNo);
            // groupNo has to be a valid index into setting.groups; the name found there is shown
            // as the active group.
            this.ActiveGroupNo = setting.groups[groupNo].groupName;
            this.OnPropertyChanged("ActiveGroupNo");
        }

        /// <summary>
        /// 更新指標區域起始與結束數據
        /// </summary>
        /// <param name="cursorA">起始數據編號</param>
        /// <param name="cursorB">結束數據編號</param>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            this.channelCursorCtrl.UpdateCursor(cursorA, cursorB);
            this.testCalcCtrl.UpdateStartEndNo(cursorA, cursorB);
            // Recalculates only while tab 3 is selected; on any other tab the old results are
            // cleared instead of being computed for a hidden page.
            if (this.tabControlStatus.SelectedIndex == 3) {
                this.testCalcCtrl.DataModel.ExecCursorCalcAsync(this.testCalcCtrl.CurrentCalcType, this.testCalcCtrl.UpdateCursorCalcResult);
            } else {
                this.testCalcCtrl.ClearCalcResult();
            }
        }

        /// <summary>
        /// 重置狀態面板
        /// </summary>
        public void Reset()
        {
            this.channelValueCtrl.Reset();
            this.channelCursorCtrl.Reset();
        }

        /// <summary>
        /// 關聯指定數據提供者，並且設定狀態參數以方便做數值查看
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            this.channelValueCtrl.Setup(dataProvider, setting, -1);
            this.testCalcCtrl.Setup(dataProvider, setting, groupNo);
        }

        public void SetupOutput(IDataProvider dataProvider, DisplaySetting setting, int groupNo, IVirtualDevice dev,
            List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables)
        {
            this.outputChannelValueCtrl.SetValueTransTables(transChNameList, transTbNameList, transTables);
            this.outputChannelValueCtrl.Setup(dataProvider, setting, groupNo);
            this.outputChannelValueCtrl.Device = dev;
        }

        /// <summary>
        /// 更新即時數據
        /// </summary>
        public void UpdateValue()
        {
            this.channelValueCtrl.UpdateData(true);
            // The output values are refreshed only while that control is visible, which saves work
            // when the page is hidden.
            if (this.outputChannelValueCtrl.Visibility == Visibility.Visible) {
                this.outputChannelValueCtrl.UpdateData(true);
            }
        }

        /// <summary>
        /// 依照設備清單初始化設備狀態表
        /// </summary>
        /// <param name="deviceInfos"></param>
        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            this.deviceStatusCtrl.Setup(deviceInfos);
        }

        /// <summary>
        /// 更新設備狀態表
        /// </summary>
        /// <param name="statusList"></param>
        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            // Copies the items into a new list, so the device status control does not share the
            // caller's list.
            List<DeviceStatus> newList = new List<DeviceStatus>();
            foreach (DeviceStatus status in statusList) {
                newList.Add(status);
            }
            this.deviceStatusCtrl.UpdateData(newList);
        }

        /// <summary>
        /// 根據運作模式即時/回放，調整此控制項狀態
        /// </summary>
        /// <param name="realtime"></param>
        public void SetMode(bool realtime)
        {
            // Cursor positions can be edited only in playback mode.
            this.channelCursorCtrl.Editable = !realtime;
            this.tabItemChannelValue.Visibility = realtime ? Visibility.Visible : Visibility.Collapsed;
            // The device page is shown only in real-time mode, and only if ShowDeviceStatusPage
            // has not hidden it.
            this.tabItemDeviceStatus.Visibility = realtime && this.deviceStatusPageVisible ? Visibility.Visible : Visibility.Collapsed;
            if (realtime) {
                this.tabControlStatus.SelectedIndex = 1; // realtime 預設進到即時數值顯示
            } else {
                this.tabControlStatus.SelectedIndex = 5; // 回放 預設進到指標頁面
            }
        }

        public void ShowOutputChannelValuePage(bool visible) {
            this.tabItemOutputChannelValue.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        ///<summary>
        /// 可以控制是否展示即时数值面板
        ///</summary>
        public void ShowChannelValuePage(bool visible)
        {
            this.tabItemChannelValue.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 可以控制是否展示设备状态面板
        /// </summary>
        /// <param name="visible"></param>
        public void ShowDeviceStatusPage(bool visible)
        {
            this.deviceStatusPageVisible = visible;
            this.tabItemDeviceStatus.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 獲得隱藏頻道編號
        /// </summary>
        /// <returns></returns>
        public List<int> GetHideChannelsIndex()
        {
            return this.channelCursorCtrl.GetHideChannelsIndex();
        }

        /// <summary>
        /// 設定所有頻道區域大小
        /// </summary>
        /// <param name="width"></param>
        public void SetChannelColumnWidth(int width)
        {
            this.channelValueCtrl.SetChannelColumnWidth(width);
            this.channelCursorCtrl.SetChannelColumnWidth(width);
        }

        #region 數據檔案相關
        /// <summary>
        /// 展示數據檔案分頁與否
        /// </summary>
        /// <param name="visible"></param>
        public void ShowDataFilePage(bool visible)
        {
            this.tabItemDataFile.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 執行更多資訊
        /// </summary>
        /// <param name="func"></param>
        public void SetLoadDataFileInfoFunc(LoadDataFileInfoDelegate func)
        {
            this.fileListPanel.SetLoadDataFileInfoFunc(func);
        }

        /// <summary>
        /// 設定打開數據檔案
        /// </summary>
        /// <param name="func"></param>
        public void SetOpenDataFileFunc(DataFileEventHandler func)
        {
            this.fileListPanel.SetOpenDataFileFunc(func);
        }

        /// <summary>
        /// 重新整理核用 / 非核用可打開的子數據檔路徑資料
        /// </summary>
        /// <param name="dataFolder"></param>
        /// <param name="activeFiles"></param>
        public void RefreshDataFileFolder(string dataFolder, List<string> activeFiles, bool useExtProgramOpen = false, bool allowSelectExtProgramOpen = true)
        {
            this.fileListPanel.RefreshFolder(dataFolder, activeFiles, useExtProgramOpen, allowSelectExtProgramOpen);
        }
        /// <summary>
        /// 設定項目為核用數據檔
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="fileNames"></param>
        public void ActiveDataFileFiles(string folder, List<string> fileNames)
        {
            this.fileListPanel.ActiveFiles(folder, fileNames);
        }
        /// <summary>
        /// 將搜尋到的有效檔案數據筆數更新到資料
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="dataNum"></param>
        public void UpdateDataFileData(string fileName, int dataNum)
        {
            this.fileListPanel.UpdateData(fileName, dataNum);
        }
        #endregion
        /// <summary>
        /// 畫分頁切換時 會遭一併遭到此事件通知 因為目前沒下頁面間切換的動作所以略過
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStatusTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested in the tabs, so only changes
            // raised by the tab control itself are handled.
            if (e.Source == this.tabControlStatus) {
                int width1 = this.channelValueCtrl.GetSuitableWidth();
                int width2 = 430;
                int width3 = this.channelCursorCtrl.GetSuitableWidth();
                string widthStr1 = ConfigurationManager.AppSettings["InstValTabWidth"];
                string widthStr2 = ConfigurationManager.AppSettings["DeviceTabWidth"];
                string widthStr3 = ConfigurationManager.AppSettings["CursorTabWidth"];
                int width = 0;
                // An app setting replaces the default only when it parses as an int; for example,
                // CursorTabWidth "500" sets width3 to 500, while "abc" keeps the width the control
                // suggests.
                if (!string.IsNullOrEmpty(widthStr1) && int.TryParse(widthStr1, out width)) {
                    width1 = width;
                }
                if (!string.IsNullOrEmpty(widthStr2) && int.TryParse(widthStr2, out width)) {
                    width2 = width;
                }
                if (!string.IsNullOrEmpty(widthStr3) && int.TryParse(widthStr3, out width)) {
                    width3 = width;
                }
                int suitableWidth = 0;
                // Chooses the width by tab index. Tabs 0, 3 and 4 use fixed widths; any index from
                // 5 up uses the cursor width.
                if (this.tabControlStatus.SelectedIndex == 0) {
                    suitableWidth = 375;
                } else if (this.tabControlStatus.SelectedIndex == 1) {
                    suitableWidth = width1; // 即時數值頁面需連同標頭時間資訊一併顯示在優先區域
                } else if (this.tabControlStatus.SelectedIndex == 2) {
                    suitableWidth = width2;
                } else if (this.tabControlStatus.SelectedIndex == 3) {
                    suitableWidth = 270;
                } else if (this.tabControlStatus.SelectedIndex == 4) {
                    suitableWidth = 430;
                } else {
                    suitableWidth = width3;
                }
                // The whole panel is resized, not just the tab content.
                this.Width = suitableWidth;
                if (this.StatusPageChanged != null) {
                    this.StatusPageChanged(this, (StatusPageType)this.tabControlStatus.SelectedIndex);
                }
            }
        }

        private void OnDisplaySettingChanged(object sender, EventArgs e)
        {
            //通知上層DataViewer有顯示選項更動
            if (this.DisplaySettingChanged != null) {
                this.DisplaySettingChanged(sender, e);
            }
        }

        /// <summary>
        /// 頻道選擇更動時事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="groupNo"></param>
        /// <param name="waveNo"></param>
        private void OnSelectChannelChanged(object sender, int groupNo, int waveNo)
        {
            if (this.SelectChannelChanged != null) {
                this.SelectChannelChanged(sender, groupNo, waveNo);
            }
        }

        /// <summary>
        /// 指標區段邊界值更動時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        private void OnCursorChanged(object sender, long cursorA, long cursorB)
        {
            if (this.CursorChanged != null) {
                this.CursorChanged(sender, cursorA, cursorB);
            }
            // The change is passed outward first, then this panel refreshes the cursor control and
            // the calculation for the new A/B range.
            this.UpdateCursor(cursorA, cursorB);
        }

        /// <summary>
        /// 屬性變更通知
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
