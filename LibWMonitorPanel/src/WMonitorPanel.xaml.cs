/*
 * Combines a trend monitor and a status monitor into one panel and keeps them in step. The
 * constructor links the children to each other. Status-side setting, channel and cursor changes go
 * into the trend. Trend cursor and focus changes go back into the status side. Other child events
 * are re-raised through public delegate fields, each checked for null first. Setup stores the data
 * provider and display setting, which handlers and later calls read, so it must come before those
 * paths run. Most public methods pass straight to one child. The panel also builds range queries
 * and images of the trend.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing;
using Image = System.Drawing.Image;

using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Message;
using MelviRix.Log;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WMonitorPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WMonitorPanel : UserControl
    {
        /// <summary>
        /// Null until Setup. The RangeChangedEvent handler dereferences it without a check, so
        /// Setup must come before any range change is raised.
        /// </summary>
        private IDataProvider dataProvider;
        private DisplaySetting displaySetting;

        // 事件处理
        public AppendMarkEventHandler AppendMarkEvent;
        public DeleteMarkEventHandler DeleteMarkEvent;
        public EventHandler MarkValueChanged;
        public MultiViewRangeChangedHandler RangeChangedEvent;
        public EventHandler AlarmAckEvent;
        public EventHandler TrendFocusChanged;
        public EventHandler DetailSettingEvent;
        public EventHandler ShowTrendEvent;
        public TrendCursorChangedEvent CursorChangedEvent;
        public StatusPageChangedEventHandler StatusPageChanged;

        public int FocusTrendIndex
        {
            get
            {
                return this.trendMonitor.FocusTrendIndex;
            }
        }

        public WMonitorPanel()
        {
            this.InitializeComponent();
            // Passes the displaySetting stored by Setup, so this handler passes null if it fires
            // before Setup.
            this.statusMonitor.DisplaySettingChanged = delegate (object s, EventArgs args)
            {
                this.trendMonitor.UpdateSetting(this.displaySetting);
            };

            this.statusMonitor.SelectChannelChanged = delegate (object s, int groupNo, int waveNo)
            {
                this.trendMonitor.SetActiveYAxisNo(groupNo, waveNo);
            };

            this.statusMonitor.CursorChanged = delegate (Object s, Int64 cursorA, Int64 cursorB)
            {
                this.trendMonitor.UpdateCursor(cursorA, cursorB);
            };

            this.statusMonitor.StatusPageChanged = delegate (Object s, StatusPageType pageType)
            {
                if (this.StatusPageChanged != null)
                    this.StatusPageChanged.Invoke(s, pageType);
            };

            // Moves the status monitor's cursors before notifying outside listeners. Those
            // listeners receive this panel as sender, not the trend child.
            this.trendMonitor.CursorChangedEvent = delegate (Object s, long cursorA, long cursorB)
            {
                this.statusMonitor.UpdateCursor(cursorA, cursorB);

                if (this.CursorChangedEvent != null)
                    this.CursorChangedEvent(this, cursorA, cursorB);
            };

            this.trendMonitor.AppendMarkEvent = delegate (object s, int monitorGroupNo, long dataNo, long groupMask, string mark)
            {
                if (this.AppendMarkEvent != null)
                    this.AppendMarkEvent.Invoke(s, monitorGroupNo, dataNo, groupMask, mark);
            };

            this.trendMonitor.DeleteMarkEvent = delegate (Object s, int monitorGroupNo, int groupNo, long start, long end)
            {
                if (this.DeleteMarkEvent != null)
                    this.DeleteMarkEvent.Invoke(s, monitorGroupNo, groupNo, start, end);
            };

            this.trendMonitor.MarkValueChanged = delegate (Object s, EventArgs e)
            {
                if (this.MarkValueChanged != null)
                    this.MarkValueChanged.Invoke(s, e);
            };

            this.trendMonitor.AlarmAckEvent = delegate (Object s, EventArgs args)
            {
                if (this.AlarmAckEvent != null)
                    this.AlarmAckEvent.Invoke(s, args);
            };

            // Handled inside the panel and not re-raised: auto-zoom goes straight back to the
            // trend.
            this.trendMonitor.AutoZoomEvent = delegate (Object s, bool useCurosr)
            {
                this.trendMonitor.ZoomXAuto(useCurosr);
            };

            // Minimize shows the status monitor and maximize collapses it. Both then re-layout the
            // trend so it fits the space that is left.
            this.trendMonitor.MinimizePanelEvent = delegate (Object s, EventArgs args)
            {
                this.statusMonitor.Visibility = System.Windows.Visibility.Visible;
                this.LayoutMonitorPanel();
            };

            this.trendMonitor.MaximizePanelEvent = delegate (Object s, EventArgs args)
            {
                this.statusMonitor.Visibility = System.Windows.Visibility.Collapsed;
                this.LayoutMonitorPanel();
            };

            // The status cursor setup is rebuilt for the newly focused trend only when the
            // provider has Tags. The current cursor values are then copied across either way.
            this.trendMonitor.TrendFocusChanged = delegate (Object s, EventArgs args)
            {
                if ((this.dataProvider != null) && (this.dataProvider.Tags != null))
                {
                    this.statusMonitor.SetupCursor(this.dataProvider, this.displaySetting, this.trendMonitor.FocusTrendIndex);
                }

                Int64 cursorA, cursorB;
                this.trendMonitor.GetCursor(out cursorA, out cursorB);
                this.statusMonitor.UpdateCursor(cursorA, cursorB);

                // The index is passed 1-based as the sender object, with null args. For example,
                // FocusTrendIndex 0 arrives as the boxed integer 1.
                if (this.TrendFocusChanged != null)
                    this.TrendFocusChanged((int)(this.trendMonitor.FocusTrendIndex + 1), null);
            };

            this.trendMonitor.DetailSettingEvent = delegate (Object s, EventArgs args)
            {
                if (this.DetailSettingEvent != null)
                    this.DetailSettingEvent(s, args);
            };

            this.trendMonitor.RangeChangedEvent = delegate (Object sender, long rangeA, long rangeB, int trendIndex)
            {
                if (this.dataProvider.Tags != null)
                {
                    // BeginInvoke queues the outer event on the panel's dispatcher and returns at
                    // once. Listeners therefore run after the trend's handler finishes, and the
                    // null check happens when the queued call runs.
                    this.Dispatcher.BeginInvoke((Action)delegate ()
                    {
                        if (this.RangeChangedEvent != null)
                        {
                            this.RangeChangedEvent(sender, rangeA, rangeB, trendIndex);
                        }
                    });
                }
            };

            this.trendMonitor.ShowTrendEvent = delegate (Object s, EventArgs args)
            {
                if (this.ShowTrendEvent != null)
                    this.ShowTrendEvent(s, args);
            };
        }

        /// <summary>
        /// The display setting is checked before either child is set up, and only when the provider
        /// has Tags. The trend monitor is set up in every case. The status monitor is set up only
        /// with Tags, and always for group 0.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, Boolean showDigital, Boolean historyMode = false)
        {
            this.dataProvider = dataProvider;
            this.displaySetting = setting;

            if (this.dataProvider.Tags != null)
            {
                DisplaySettingHelper.CheckDisplaySetting(this.dataProvider, setting);
            }

            // setup trend monitor
            this.trendMonitor.Setup(this.dataProvider, setting, showDigital, historyMode);

            // setup status monitor
            if (this.dataProvider.Tags != null)
            {
                this.statusMonitor.Setup(this.dataProvider, setting, 0);
            }
        }

        public void Start()
        {
            this.trendMonitor.Start();
        }

        public void Stop()
        {
            this.trendMonitor.Stop();
        }

        public IDataProvider GetDataProvider()
        {
            return dataProvider;
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            this.trendMonitor.SetUpdateMode(mode);
        }

        public void AutoLayout()
        {
            this.trendMonitor.AutoLayout();
        }

        public void UpdateData()
        {
            // The trend refreshes first, then the status monitor refreshes its values.
            this.trendMonitor.UpdateData();
            this.statusMonitor.UpdateValue();
        }

        public void UpdateDeviceStatus(List<MelviRix.WPF.Controls.Monitor.DeviceStatus> statusList)
        {
            this.statusMonitor.UpdateDeviceStatus(statusList);
        }

        /// <summary>
        /// Draws on the trend control passed in, not on this panel's trendMonitor.
        /// </summary>
        public void DrawAlarmAndData(WTrendControl trend, Int64 startNo, Int64 endNo)
        {
            trend.DrawAlarmAndData(startNo, endNo);
        }

        public void AppendMark(DataMark mark)
        {
            this.trendMonitor.AppendMark(mark);
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, Int64 start, Int64 end)
        {
            this.trendMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        public void SetAlarmAckEnable(bool enable)
        {
            this.trendMonitor.SetAlarmAckEnable(enable);
        }

        public void PlayAlarmSound()
        {
            this.trendMonitor.PlayAlarmSound();
        }

        public void StopAlarmSound()
        {
            this.trendMonitor.StopAlarmSound();
        }

        public void SetAppendMarkEnable(bool enable)
        {
            this.trendMonitor.SetAppendMarkEnable(enable);
        }

        public void SetDeleteMarkEnable(bool enable)
        {
            this.trendMonitor.SetDeleteMarkEnable(enable);
        }

        public void SetupDeviceStatus(List<MelviRix.WPF.Controls.Monitor.DeviceInfo> deviceInfos)
        {
            this.statusMonitor.SetupDeviceStatus(deviceInfos);
        }

        public void SetMode(bool isRealtime)
        {
            // The trend takes a history flag, so the realtime flag is inverted here. The status
            // monitor receives it unchanged.
            this.trendMonitor.SetHistoryMode(!isRealtime);
            this.statusMonitor.SetMode(isRealtime);
        }

        public void SetMaxScale(int scale)
        {
            this.trendMonitor.SetMaxScale(scale);
        }

        public void SetMinScale(int scale)
        {
            this.trendMonitor.SetMinScale(scale);
        }

        public void Reset()
        {
            this.statusMonitor.Reset();
            this.trendMonitor.Reset();
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            this.trendMonitor.GetCursor(out cursorA, out cursorB);
        }

        /// <summary>
        /// Unlike UpdateStatusCursor, this moves both children's cursors. It also switches the
        /// trend to UPDATE_FLUSH, and that mode stays set for later updates until SetUpdateMode
        /// changes it.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            this.trendMonitor.UpdateCursor(cursorA, cursorB);
            this.trendMonitor.SetUpdateMode(UpdateMode.UPDATE_FLUSH);
            this.statusMonitor.UpdateCursor(cursorA, cursorB);
        }

        public void UpdateStatusCursor(long cursorA, long cursorB)
        {
            this.statusMonitor.UpdateCursor(cursorA, cursorB);
        }

        /// <summary>
        /// Unset (negative) or equal cursors fall back to the whole stored range, from OriginNo to
        /// NextNo - 1. For example, OriginNo 100 and NextNo 500 give 100..499. With no provider,
        /// the trend's values are kept as they are. CursorHelper.CheckCursor runs on every path,
        /// even with a null provider.
        /// </summary>
        public void GetSelectedDataRange(out Int64 cursorA, out Int64 cursorB)
        {
            this.trendMonitor.GetCursor(out cursorA, out cursorB);

            if ((cursorA < 0) || (cursorB < 0) || (cursorA == cursorB))
            {
                if (this.dataProvider != null)
                {
                    cursorA = this.dataProvider.OriginNo;
                    cursorB = this.dataProvider.NextNo - 1;
                }
            }

            CursorHelper.CheckCursor(this.dataProvider, ref cursorA, ref cursorB);
        }

        /// <summary>
        /// Returns true without a dialog when there is no provider or no tags; the cursors are then
        /// -1. Otherwise the allowed span is maxDataNum divided by TagNum using integer division.
        /// For example, 100000 with 8 tags allows 12500. If LimitCursor reports the range was over
        /// that limit, a warning dialog shows the limit and its return value becomes the result.
        /// </summary>
        public bool GetSelectedDataRange(out Int64 cursorA, out Int64 cursorB, int maxDataNum)
        {
            bool result = true;

            if ((this.dataProvider != null) && (this.dataProvider.Tags != null) && (this.dataProvider.Tags.Count > 0))
            {
                this.GetSelectedDataRange(out cursorA, out cursorB);

                Int32 maxCursorRange = maxDataNum / this.dataProvider.TagNum;

                if (!CursorHelper.LimitCursor(ref cursorA, ref cursorB, maxCursorRange))
                {
                        result =  MessageDialog.ShowWarning(System.Windows.Application.Current.MainWindow, WarningCode.Code2015, (int)maxCursorRange);
                }
            }
            else
            {
                cursorA = -1;
                cursorB = -1;
            }

            return result;
        }

        public Boolean SaveTrendImages(String path, int width = 1280, int height = 600)
        {
            return this.trendMonitor.SaveTrendImages(path, width, height);
        }

        public void ShowDeviceStatusPage(bool visible)
        {
            this.statusMonitor.ShowDeviceStatusPage(visible);
        }

        public void ShowDataFilePage(bool visible)
        {
            this.statusMonitor.ShowDataFilePage(visible);
        }

        public void SetLoadDataFileInfoFunc(LoadDataFileInfoDelegate func)
        {
            this.statusMonitor.SetLoadDataFileInfoFunc(func);
        }

        public void SetOpenDataFileFunc(DataFileEventHandler func)
        {
            this.statusMonitor.SetOpenDataFileFunc(func);
        }

        public void RefreshDataFileFolder(String dataFolder, List<String> activeFiles, Boolean useExtProgramOpen = false, Boolean allowSelectExtProgramOpen = true)
        {
            this.statusMonitor.RefreshDataFileFolder(dataFolder, activeFiles, useExtProgramOpen, allowSelectExtProgramOpen);
        }

        public void ActiveDataFileFiles(String folder, List<String> fileNames)
        {
            this.statusMonitor.ActiveDataFileFiles(folder, fileNames);
        }

        public void UpdateDataFileData(String fileName, Int32 dataNum)
        {
            this.statusMonitor.UpdateDataFileData(fileName, dataNum);
        }

        /// <summary>
        /// Any exception from rendering or saving is logged, and the method returns false instead
        /// of throwing.
        /// </summary>
        public bool ExportBmp(String fullPath, int width, int height)
        {
            bool result = false;

            try
            {
                Image bmp = this.trendMonitor.GetImage(width, height);
                bmp.Save(fullPath);
                result = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            return result;
        }

        /// <summary>
        /// Captures the whole panel at 96 DPI through a PNG stream into a System.Drawing bitmap. It
        /// then paints a freshly drawn trend image over the trend area. With cursorRange set, the
        /// range image is used instead of the full one. Returns null if any step throws, for
        /// example when the panel has zero size; only the message is written to the console.
        /// </summary>
        public Image MakeTrendBmp(Boolean cursorRange)
        {
            Image result = null;

            try
            {
                RenderTargetBitmap win = new RenderTargetBitmap(
                    (Int32)this.ActualWidth,
                    (Int32)this.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                win.Render(this);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                var frame = BitmapFrame.Create(win);
                encoder.Frames.Add(frame);

                using (Stream s = new MemoryStream())
                {
                    encoder.Save(s);
                    using (Image decoded = Image.FromStream(s))
                    {
                        // Copied into a new Bitmap because an image from Image.FromStream needs
                        // its stream open for its whole lifetime, and this stream is disposed
                        // right after.
                        result = new Bitmap(decoded);
                    }

                    using (Graphics g = Graphics.FromImage(result))
                    {
                        Int32 w = (Int32)this.trendMonitor.ActualWidth;
                        // A 24-pixel band at the top of the trend area is left out. It matches the
                        // y offset of 24 used when drawing. For example, an 800x600 trend gives an
                        // 800x576 image drawn at (3, 24).
                        Int32 h = (Int32)this.trendMonitor.ActualHeight - 24;

                        Image imgTrend = cursorRange ? this.trendMonitor.MakeRangeImage(w, h) : this.trendMonitor.MakeImage(w, h);
                        g.DrawImage(imgTrend, 3, 24);
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Shared by size changes and the minimize/maximize handlers. Every layout change only
        /// re-lays out the trend.
        /// </summary>
        private void LayoutMonitorPanel()
        {
            // Draw TrendMonitor
            this.trendMonitor.AutoLayout();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.LayoutMonitorPanel();
        }
    }
}
