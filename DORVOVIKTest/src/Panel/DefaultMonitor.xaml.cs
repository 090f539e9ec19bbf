/*
 * Combines a status panel (statusMonitor) and a trend panel (trendMonitor) into one monitor
 * control. The constructor wires the two panels' callbacks to each other and passes mark, alarm,
 * setting-edit and range events outward through public delegate fields. Setup must run before data
 * flows: it stores the data provider and display setting that UpdateData and the focus-change
 * handler check, then hands both to each panel. Cursor moves are mirrored both ways between the
 * panels, and showing or hiding the status panel re-runs the trend panel's auto layout.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Monitor;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    public partial class DefaultMonitor : UserControl
    {
        #region Members
        /// <summary>
        /// Stored by Setup. UpdateData and the trend focus handler do nothing while this field or
        /// its Tags are null, so calls made before Setup are ignored.
        /// </summary>
        private IDataProvider dataProvider;
        /// <summary>
        /// Display setting passed to both panels in Setup; the status panel's DisplaySettingChanged
        /// handler re-applies this stored object to the trend panel.
        /// </summary>
        private DisplaySetting dispSetting;
        #endregion
        #region Properties
        /// <summary>
        /// Read from the trend panel on every access; no copy is kept here.
        /// </summary>
        public int FocusTrendIndex { get { return this.trendMonitor.FocusTrendIndex; } }
        #endregion
        #region ExternalEvents
        /// <summary>
        /// These are public delegate fields, not events, so assigning one replaces any earlier
        /// handler. Each is invoked with ?., so nothing happens while it is unassigned.
        /// </summary>
        public AppendMarkEventHandler AppendMarkEvent;
        public DeleteMarkEventHandler DeleteMarkEvent;
        public EventHandler MarkValueChanged;
        public EventHandler AlarmAckEvent;
        public EventHandler EditDisplaySettingEvent;
        public ViewRangeChangedHandler RangeChangedEvent;
        #endregion

        public DefaultMonitor()
        {
            // Must run first, because every handler below is attached to statusMonitor and
            // trendMonitor, which it creates.
            this.InitializeComponent();

            #region 【状态监视面板】的事件

            //显示设定发生改变
            this.statusMonitor.DisplaySettingChanged = (s, args) =>
            {
                //趋势显示也更新设定
                this.trendMonitor.UpdateSetting(this.dispSetting);
            };
            //选择通道发生改变
            this.statusMonitor.SelectChannelChanged = (s, groupNo, waveNo) =>
            {
                //控制使活动通道控制条件染色（无时间轴）
                this.trendMonitor.SetActiveYAxisNo(groupNo, waveNo);
            };
            //光标时间发生改变
            this.trendMonitor.CursorChangedEvent = (s, cursorA, cursorB) =>
            {
                // Cursor sync runs both ways: trend-panel cursor moves update the status panel
                // here, and status-panel moves update the trend panel at the end of the
                // constructor.
                this.statusMonitor.UpdateCursor(cursorA, cursorB);
            };

            #endregion

            #region 【趋势监视面板】的事件

            //添加事件标记
            this.trendMonitor.AppendMarkEvent = (s, monitorGroupNo, dataNo, groupMask, mark) =>
            {
                // Only forwarded to the outer delegate; nothing is recorded in this control.
                this.AppendMarkEvent?.Invoke(s, monitorGroupNo, dataNo, groupMask, mark);
            };
            //删除事件标记
            this.trendMonitor.DeleteMarkEvent = (s, monitorGroupNo, groupNo, start, end) =>
            {
                this.DeleteMarkEvent?.Invoke(s, monitorGroupNo, groupNo, start, end);
            };
            //当前选定的事件标记发生移动
            this.trendMonitor.MarkValueChanged = (s, e) =>
            {
                this.MarkValueChanged?.Invoke(s, e);
            };

            //报警应答
            this.trendMonitor.AlarmAckEvent = (s, args) =>
            {
                this.AlarmAckEvent?.Invoke(s, args);
            };

            //自动缩放
            this.trendMonitor.AutoZoomEvent = (s, useCurosr) =>
            {
                // Handled locally rather than forwarded: the trend panel raises the request and
                // zooms its own X axis, with the flag passed through unchanged.
                this.trendMonitor.ZoomXAuto(useCurosr);
            };

            //设置状态监视面板显示状态
            this.trendMonitor.MinimizePanelEvent = (s, args) =>
            {
                // Minimize shows the status panel and Maximize collapses it; in both cases the
                // layout is re-run after the visibility change.
                this.statusMonitor.Visibility = Visibility.Visible;
                LayoutMonitorPanel();
            };
            //设置状态监视面板不显示
            this.trendMonitor.MaximizePanelEvent = (s, args) =>
            {
                this.statusMonitor.Visibility = Visibility.Collapsed;
                LayoutMonitorPanel();
            };

            //焦点发生改变事件
            this.trendMonitor.TrendFocusChanged = (s, args) =>
            {
                // Skipped until Setup has supplied a provider with Tags. The status panel is first
                // rebuilt for the newly focused trend index and then given that trend's cursor
                // pair, so the cursors are applied to the new setup.
                if (this.dataProvider != null && this.dataProvider.Tags != null)
                {
                    this.statusMonitor.SetupCursor(this.dataProvider, this.dispSetting, this.trendMonitor.FocusTrendIndex);
                    this.trendMonitor.GetCursor(out long cursorA, out long cursorB);
                    this.statusMonitor.UpdateCursor(cursorA, cursorB);
                }
            };
            //双击某一根曲线请求修改趋势的显示设定
            this.trendMonitor.DetailSettingEvent = (s, args) =>
            {
                this.EditDisplaySettingEvent?.Invoke(s, args);
            };

            //视图范围发生改变
            this.trendMonitor.RangeChangedEvent = (sender, rangeA, rangeB, trendIndex) =>
            {
                // Only the two range values go out; the trend index supplied by the trend panel is
                // dropped.
                this.RangeChangedEvent?.Invoke(sender, rangeA, rangeB);
            };

            //显示趋势
            this.trendMonitor.ShowTrendEvent = (s, args) =>
            {
                // Showing a trend refreshes both panels through UpdateData, which applies the same
                // provider guard.
                UpdateData();
            };

            #endregion

            //光标时间发生改变
            this.statusMonitor.CursorChanged = (s, cursorA, cursorB) =>
            {
                // Second half of the two-way cursor sync: moves in the status panel are pushed to
                // the trend panel.
                this.trendMonitor.UpdateCursor(cursorA, cursorB);
            };
        }

        /// <summary>
        /// Any size change of the control re-runs the trend panel's auto layout.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            LayoutMonitorPanel();
        }

        #region Api
        /// <summary>
        /// Stores the provider and setting first so later guards see them, then sets up the trend
        /// panel with showDigital and historyMode, and the status panel with groupNo; groupNo
        /// itself is not kept here.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo, bool showDigital, bool historyMode = false)
        {
            this.dataProvider = dataProvider;
            this.dispSetting = displaySetting;
            this.trendMonitor.Setup(dataProvider, displaySetting, showDigital, historyMode);
            this.statusMonitor.Setup(dataProvider, displaySetting, groupNo);
        }

        /// <summary>
        /// 设置和显示设备的状态灯
        /// </summary>
        /// <param name="deviceInfos"></param>
        public void SetupDeviceStatus(List<MelviRix.WPF.Controls.Monitor.DeviceInfo> deviceInfos)
        {
            this.statusMonitor.SetupDeviceStatus(deviceInfos);
        }

        /// <summary>
        /// 设置实时监视及回放监视显示相关项目
        /// </summary>
        /// <param name="isRealtime"></param>
        public void SetMode(bool isRealtime)
        {
            // The trend panel takes a history flag, so isRealtime true becomes history false,
            // while the status panel receives the realtime flag unchanged.
            this.trendMonitor.SetHistoryMode(!isRealtime);
            this.statusMonitor.SetMode(isRealtime);
        }

        /// <summary>
        /// 设置回放串口时每次最大的显示时间（秒）
        /// </summary>
        /// <param name="scale"></param>
        public void SetMaxScale(int scale)
        {
            this.trendMonitor.SetMaxScale(scale);
        }

        public void Start()
        {
            this.trendMonitor.Start();
        }

        public void Stop()
        {
            this.trendMonitor.Stop();
        }

        public void Reset()
        {
            // The status panel is reset before the trend panel.
            this.statusMonitor.Reset();
            this.trendMonitor.Reset();
        }

        public void UpdateData()
        {
            //循环更新数据
            if (this.dataProvider != null && this.dataProvider.Tags != null)
            {
                // Trend data is refreshed before the status values.
                this.trendMonitor.UpdateData();
                this.statusMonitor.UpdateValue();
            }
        }

        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            this.statusMonitor.UpdateDeviceStatus(statusList);
        }

        public void SetAlarmAckEnable(bool enable)
        {
            this.trendMonitor.SetAlarmAckEnable(enable);
        }

        public void SetAppendMarkEnable(bool enable)
        {
            this.trendMonitor.SetAppendMarkEnable(enable);
        }

        public void SetDeleteMarkEnable(bool enable)
        {
            this.trendMonitor.SetDeleteMarkEnable(enable);
        }

        /// <summary>
        /// Also called from the size-change handler and the show/hide panel handlers.
        /// </summary>
        public void LayoutMonitorPanel()
        {
            //自动布局
            this.trendMonitor.AutoLayout();
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            this.trendMonitor.SetUpdateMode(mode);
        }

        public void AppendMark(DataMark mark)
        {
            this.trendMonitor.AppendMark(mark);
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            this.trendMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            this.trendMonitor.DrawAlarmAndData(trend, startNo, endNo);
        }

        public void PlayAlarmSound()
        {
            this.trendMonitor.PlayAlarmSound();
        }

        public void StopAlarmSound()
        {
            this.trendMonitor.StopAlarmSound();
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            this.trendMonitor.GetCursor(out cursorA, out cursorB);
        }

        /// <summary>
        /// Uses 1280 by 600 when the caller gives no size and returns whatever the trend panel
        /// reports.
        /// </summary>
        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            return this.trendMonitor.SaveTrendImages(path, width, height);
        }

        /// <summary>
        /// 清除趋势图中的线条
        /// </summary>
        public void ClearTrendMonitor()
        {
            // Clears the trend by re-running trend Setup with a new in-memory provider and a fresh
            // 50-by-50 display setting, digital display off and history mode on. The stored
            // dataProvider and dispSetting fields and the status panel are left unchanged.
            IDataProvider provider = new Data.Provider.MemDataProvider();
            DisplaySetting setting = new DisplaySetting(50, 50);
            this.trendMonitor.Setup(provider, setting, false, true);
        }
        #endregion

    }
}
