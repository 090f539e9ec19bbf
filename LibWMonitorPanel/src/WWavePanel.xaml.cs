/*
 * Hosts a waveform monitor beside a status panel and keeps the two in step, so that cursor moves,
 * channel selection and setting changes in one are mirrored in the other. A display setting lives
 * for the control's lifetime. It starts as a placeholder. Setup then uses a setting the caller
 * passes, builds one from the data provider, or checks the existing one against the provider. Each
 * path that installs a setting calls PSetup, which resets cursors and then rebuilds both child
 * views. Toolbar buttons forward to caller-supplied handlers and change only when a handler
 * returns true. The setting can also be edited in a modal dialog, loaded from or saved to a file,
 * and the control can be exported as an image.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Image = System.Drawing.Image;

namespace MelviRix.Monitor
{
    /// <summary>
    /// 波形监视界面
    /// </summary>
    public partial class WWavePanel : UserControl
    {
        // 波形监视面板窗体控制
        private const int statusPanelWidth = 432;
        /// <summary>
        /// labelMode and timeMode go into the setting that Setup builds automatically, and
        /// SetDisplayParam writes them into the current setting; a timeMode of 1 sets the time flag
        /// passed to ConstructDisplaySetting.
        /// </summary>
        private LabelMode labelMode = LabelMode.Name;
        private IDataProvider dataProvider = null;

        // 参数显示设定信息
        private DisplaySetting displaySetting = null;
        /// <summary>
        /// True while displaySetting is still the constructor's placeholder, or a loaded file with
        /// no group in use; in that case Setup replaces it with an auto-built setting instead of
        /// keeping it.
        /// </summary>
        bool isDisplaySettingEmpty = true;

        // 未定
        private int timeMode = 0;
        /// <summary>
        /// Written only by UpdateStatus; records which toolbar state is currently shown.
        /// </summary>
        PanelRunStatus runStatus = PanelRunStatus.None;

        /// <summary>
        /// 事件 - 开始监视
        /// </summary>
        public ExecuteActionHandler StartMonitorEvent;
        /// <summary>
        /// 事件 - 结束监视
        /// </summary>
        public ExecuteActionHandler StopMonitorEvent;
        /// <summary>
        /// 事件 - 开始记录
        /// </summary>
        public ExecuteActionHandler StartRecordEvent;
        /// <summary>
        /// 事件 - 结束记录
        /// </summary>
        public ExecuteActionHandler StopRecordEvent;
        /// <summary>
        /// 事件 - 设定设备
        /// </summary>
        public ExecuteActionHandler SetupDeviceEvent;
        /// <summary>
        /// 事件 - 参数设定
        /// </summary>
        public EventHandler DisplaySettingEvent;

        /// <summary>
        /// UpdateStatus has no branch for None, so the buttons keep their initial layout until the
        /// first handler succeeds.
        /// </summary>
        private enum PanelRunStatus
        {
            None,
            Stop,
            Monitor,
            Record,
        }

        public WWavePanel()
        {
            InitializeComponent();

            // 状态面板、、、
            displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            // Gives displaySetting a value before Setup runs; the flag below marks it as not yet
            // meaningful.
            displaySetting.Initialize(0);
            isDisplaySettingEmpty = true;

            // Maximising the wave area hides the status panel and minimising shows it again.
            waveMonitor.MaximizePanelEvent += (sender, args) => { statusPanel.Visibility = Visibility.Collapsed; };
            waveMonitor.MinimizePanelEvent += (sender, args) => { statusPanel.Visibility = Visibility.Visible; };

            // 事件处理 - 光标
            waveMonitor.CursorChangedEvent += (sender, cursorA, cursorB) =>
            {
                // Only a single-group panel supplies a group number; for any other sender the
                // status panel keeps its current cursor setup and just receives the new positions.
                if (sender is WSingleGroupMonitorPanel)
                {
                    WSingleGroupMonitorPanel p = (WSingleGroupMonitorPanel)sender;
                    statusPanel.SetupCursor(dataProvider, displaySetting, p.GroupNo);
                }
                statusPanel.UpdateCursor(cursorA, cursorB);
            };
            // 活动通道改变
            waveMonitor.TrendFocusChanged += (sender, args) =>
            {
                // A focus change reads both cursors back from the monitor, rebuilds the status
                // panel's cursor view for group 0, then shows them.
                long a, b;
                waveMonitor.GetCursor(out a, out b);
                statusPanel.SetupCursor(dataProvider, displaySetting, 0);
                statusPanel.UpdateCursor(a, b);
            };
            // 参数设定
            waveMonitor.DetailSettingEvent += (sender, args) =>
            {
                // The request is only relayed to the owner; nothing happens when no one
                // subscribes.
                if (DisplaySettingEvent != null)
                {
                    DisplaySettingEvent.Invoke(this, null);
                }
            };
            // 测试结果区域最大化
            waveMonitor.MaximizePanel();

            // 状态面板设置
            statusPanel.DisplaySettingChanged += (sender, args) =>
            {
                // The monitor is refreshed from this control's own displaySetting, the same object
                // handed to the status panel in Setup.
                waveMonitor.UpdateSetting(displaySetting);
            };
            // Cursor moves and channel selection on the status panel are mirrored onto the
            // monitor.
            statusPanel.CursorChanged += (sender, cursorA, cursorB) => { waveMonitor.UpdateCursor(cursorA, cursorB); };
            statusPanel.SelectChannelChanged += (sender, groupNo, waveNo) => { waveMonitor.SetActiveYAxisNo(waveNo); };
        }

        /// <summary>
        /// Picks the setting in priority order. An explicit setting always wins. Otherwise the
        /// placeholder is replaced by one built from the provider. Otherwise the existing setting
        /// is kept and checked against the provider. For example, the first call with no setting
        /// builds one, and a second such call only runs CheckDisplaySetting.
        /// </summary>
        public void Setup(IDataProvider provider, DisplaySetting setting = null)
        {
            this.dataProvider = provider;

            if (setting != null)
            {
                // 参数指定优先，按照指定确定显示内容
                displaySetting = setting;
                isDisplaySettingEmpty = false;
            }
            else if (isDisplaySettingEmpty)
            {
                // 自动生成
                displaySetting = DisplaySettingHelper.ConstructDisplaySetting(this.dataProvider, 1000, 50, labelMode, (this.timeMode == 1), true);
                isDisplaySettingEmpty = false;
            }
            else
            {
                // 已经有显示设置，但当前组信息等内容可能被清掉了
                DisplaySettingHelper.CheckDisplaySetting(provider, displaySetting);
            }

            // PSetup resets cursors and configures the monitor; the status panel is set up last
            // with the same setting, showing group 0.
            PSetup(this.dataProvider, displaySetting);

            // 设置右侧面板
            statusPanel.Setup(provider, displaySetting, 0);
        }
        /// <summary>
        /// 更新波形内容
        /// </summary>
        public void UpdateData()
        {
            waveMonitor.UpdateData();
            statusPanel.UpdateValue();
        }

        /// <summary>
        /// 设定模式
        /// </summary>
        /// <param name="isRealtime"></param>
        public void SetMode(bool isRealtime)
        {
            // Realtime mode shows the start/stop toolbar; history mode hides it and flags the
            // monitor as showing recorded waves.
            actionToolbar.Visibility = (isRealtime) ? Visibility.Visible : Visibility.Collapsed;

            waveMonitor.IsHistoryWave = (!isRealtime);
            statusPanel.SetMode(isRealtime);
        }

        public void SetDisplayParam(LabelMode labelMode, int timeMode)
        {
            this.labelMode = labelMode;
            this.timeMode = timeMode;

            // Before Setup the values are only stored, to be used when Setup builds a setting;
            // afterwards they are also written into the current setting and both views are
            // rebuilt.
            if ((dataProvider != null) && (displaySetting != null))
            {
                displaySetting.labelMode = labelMode;
                displaySetting.timeMode = timeMode;

                PSetup(dataProvider, displaySetting);
            }
        }

        /// <summary>
        /// 编辑显示的内容
        /// </summary>
        /// <returns></returns>
        public bool EditDisplaySetting()
        {
            bool ret = false;

            if ((dataProvider != null) && (displaySetting != null))
            {
                int activeGroupNo = 0;          // 设定画面上默认显示的屏幕编号
                // The dialog edits a clone, so cancelling leaves displaySetting untouched; only on
                // OK is the clone swapped in and the views rebuilt.
                DisplaySetting tempSetting = DisplaySettingHelper.Clone(displaySetting);

                DisplaySettingPanel panel = new DisplaySettingPanel(20, 1000, 1);
                List<IDataProvider> dataProviderList = new List<IDataProvider>() { dataProvider };
                panel.Setup(dataProviderList, tempSetting, displaySetting.labelMode, activeGroupNo, true, null);

                // The validation callback always accepts, so pressing OK closes the dialog with
                // true.
                CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, (sender) => { return true; });
                dlg.Width = 1000;
                dlg.Height = 530;

                bool? tr = dlg.ShowDialog();
                // ShowDialog returns a nullable bool; false and null are both treated as cancel.
                if (tr == true)
                {
                    activeGroupNo = panel.ActiveGroupNo;

                    displaySetting = tempSetting;
                    PSetup(dataProvider, displaySetting);

                    statusPanel.SetupCursor(dataProvider, tempSetting, 0);

                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取监视内容设定
        /// </summary>
        /// <returns></returns>
        public DisplaySetting GetMonitorDisplaySetting()
        {
            // Returns the live object, not a copy, so a caller's changes show up the next time
            // PSetup runs.
            return displaySetting;
        }

        /// <summary>
        /// 读取显示参数设定
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool LoadDisplaySetting(string path)
        {
            bool ret = false;

            // A missing file returns false without touching displaySetting.
            if (File.Exists(path))
            {
                ret = displaySetting.Load(path);
            }
            if (ret)
            {
                // A file whose groups are all unused still counts as empty, so the next Setup
                // without a setting auto-builds over it. The loaded values reach the views only
                // through a later Setup.
                isDisplaySettingEmpty = IsDisplaySettingEmpty(displaySetting);
            }
            return ret;
        }

        /// <summary>
        /// 保存显示参数设定
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool SaveDisplaySetting(string path)
        {
            bool ret = false;

            if (displaySetting != null)
            {
                // Returns whatever Save reports.
                ret = displaySetting.Save(path);
            }
            return ret;
        }

        /// <summary>
        /// 导出为图片
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public bool ExportBmp(string fullPath)
        {
            bool ret = false;

            try
            {
                // Renders the whole control into a 96 dpi PNG in memory at its current ActualWidth
                // and ActualHeight; the trend images are then drawn over it with System.Drawing.
                RenderTargetBitmap temp = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                temp.Render(this);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(temp));
                using (Stream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    Image mainTrend = waveMonitor.GetMainTrendImage();
                    Image subTrend = waveMonitor.GetSubTrendImage();
                    if (mainTrend != null)
                    {
                        using (Image monitorImage = Image.FromStream(stream))
                        {
                            using (Graphics g = Graphics.FromImage(monitorImage))
                            {
                                // The main trend is drawn at the left edge, 45 pixels from the
                                // top, and the sub trend directly beneath it; a 300-pixel-high
                                // main trend puts the sub trend at y = 345.
                                g.DrawImage(mainTrend, 0, 45);
                                if (subTrend != null)
                                {
                                    g.DrawImage(subTrend, 0, 45 + mainTrend.Height);
                                }
                            }
                            // Saved while the stream is still open, because a GDI+ image read from
                            // a stream needs that stream kept alive.
                            monitorImage.Save(fullPath);
                        }
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false instead of propagating.
                LogWriter.Instance.WriteToLog(ex);
            }
            return ret;
        }

        // 开始监视
        private void OnStartMonitor(object sender, RoutedEventArgs e)
        {
            // Each toolbar handler follows this pattern: with no subscriber nothing happens, and
            // the buttons change only when the handler returns true, so a failed start leaves the
            // start buttons visible.
            if (StartMonitorEvent != null)
            {
                if (StartMonitorEvent())
                {
                    UpdateStatus(PanelRunStatus.Monitor);
                }
            }
        }
        // 停止监视
        private void OnStopMonitor(object sender, RoutedEventArgs e)
        {
            if (StopMonitorEvent != null)
            {
                if (StopMonitorEvent())
                {
                    UpdateStatus(PanelRunStatus.Stop);
                }
            }
        }
        // 开始记录
        private void OnStartRecord(object sender, RoutedEventArgs e)
        {
            if (StartRecordEvent != null)
            {
                if (StartRecordEvent())
                {
                    UpdateStatus(PanelRunStatus.Record);
                }
            }
        }
        // 停止记录
        private void OnStopRecord(object sender, RoutedEventArgs e)
        {
            if (StopRecordEvent != null)
            {
                if (StopRecordEvent())
                {
                    // Stopping a recording moves to the Monitor state, not Stop.
                    UpdateStatus(PanelRunStatus.Monitor);
                }
            }
        }
        // 设定设备
        private void OnSetupDevice(object sender, RoutedEventArgs e)
        {
            if (SetupDeviceEvent != null)
            {
                // The return value is ignored; device setup never changes the toolbar state.
                SetupDeviceEvent();
            }
        }

        private void PSetup(IDataProvider provider, DisplaySetting setting)
        {
            // 清除光标
            ClearCursor(setting);

            waveMonitor.Setup(provider, setting, 100, 1);
            statusPanel.SetupCursor(provider, setting, 0);
        }

        /// <summary>
        /// 判断自动生成用参数设定是否为空
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        private static bool IsDisplaySettingEmpty(DisplaySetting setting)
        {
            GroupSetting gs = null;
            // Finds the first group with use set. A setting with no groups, or none in use, counts
            // as empty; for example, three unused groups leave gs null, so the method returns
            // true.
            for (int i = 0; i < setting.groups.Length; i++)
            {
                if (setting.groups[i].use)
                {
                    gs = setting.groups[i];
                    break;
                }
            }
            return ((gs == null));
        }

        /// <summary>
        /// 清除光标
        /// </summary>
        /// <param name="setting"></param>
        private static void ClearCursor(DisplaySetting setting)
        {
            foreach (var gs in setting.groups)
            {
                gs.cursorA = -1;
                gs.cursorB = -1;
            }
        }

        // 更新状态
        private void UpdateStatus(PanelRunStatus status)
        {
            // Stop shows both start buttons. Monitor shows start-record and stop-monitor. Record
            // shows both stop buttons. None matches no branch and leaves the buttons as they are.
            runStatus = status;
            if (runStatus == PanelRunStatus.Stop)
            {
                btnStartMonitor.Visibility = Visibility.Visible;
                btnStartRecord.Visibility = Visibility.Visible;
                btnStopMonitor.Visibility = Visibility.Collapsed;
                btnStopRecord.Visibility = Visibility.Collapsed;
            }
            else if (runStatus == PanelRunStatus.Monitor)
            {
                btnStartMonitor.Visibility = Visibility.Collapsed;
                btnStartRecord.Visibility = Visibility.Visible;
                btnStopMonitor.Visibility = Visibility.Visible;
                btnStopRecord.Visibility = Visibility.Collapsed;
            }
            else if (runStatus == PanelRunStatus.Record)
            {
                btnStartMonitor.Visibility = Visibility.Collapsed;
                btnStartRecord.Visibility = Visibility.Collapsed;
                btnStopMonitor.Visibility = Visibility.Visible;
                btnStopRecord.Visibility = Visibility.Visible;
            }
        }
    }
}
