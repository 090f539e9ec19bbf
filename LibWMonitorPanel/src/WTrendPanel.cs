/*
 * Builds a trend monitor from two child controls, groupMonitor (the trend and digital graphs for
 * several groups) and statusPanel (values, cursors, device and output pages), and keeps them in
 * step. The constructor links their events to each other and re-raises the rest through the public
 * delegate fields. Both children share the DisplaySetting held here: Setup, SetDisplayParam and
 * EditDisplaySetting choose or replace it and push it to both through PSetup. Setup must run
 * before the members that read dataProvider, including the range-change forwarding. ExportBmp
 * renders the control and draws the graph images onto it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;
using System.IO;
using System.Windows.Interop;
using MelviRix.Graph.Trend;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System.Drawing;
using MelviRix.Log;
using System.Windows.Threading;
using MelviRix.Test.Script;
using CustomWindow;

namespace MelviRix.Monitor
{
    public partial class WTrendPanel : UserControl
    {
        private const int statusPanelWidth = 432;
        /// <summary>
        /// Used when Setup has to build a default setting, and copied into the current setting by
        /// SetDisplayParam.
        /// </summary>
        private LabelMode labelMode = LabelMode.Name;

        /// <summary>
        /// While true, the next Setup without an explicit setting builds one from the provider and
        /// does not check the existing one. A non-null Setup argument or a built setting clears it,
        /// and LoadDisplaySetting recomputes it.
        /// </summary>
        private bool isDisplaySettingEmpty = true;

        private IDataProvider dataProvider;
        private DisplaySetting displaySetting;

        /// <summary>
        /// Passed on only as the flag timeMode == 1 when a default setting is built, and copied as
        /// is into the setting by SetDisplayParam.
        /// </summary>
        private int timeMode;

        public bool ShowDetailSettingTool { get; set; }
        public bool ShowMaxMinWindowTool { get; set; }

        /// <summary>
        /// These are public delegate fields, not events, so any caller can overwrite them; every
        /// forwarding handler below checks them for null before it invokes them.
        /// </summary>
        public EventHandler AlarmAckEvent;
        public AppendMarkEventHandler AppendMarkEvent;
        public DeleteMarkEventHandler DeleteMarkEvent;
        public EventHandler MarkValueChanged;
        public MultiViewRangeChangedHandler RangeChangedEvent;
        public EventHandler DetailSettingEvent;
        public EventHandler ShowTrendEvent;
        public TrendCursorChangedEvent CursorChangedEvent;
        public StatusPageChangedEventHandler StatusPageChanged;
        public EventHandler MaxWindowEvent;
        public EventHandler RestoreWindowEvent;

        public WTrendPanel()
        {
            this.InitializeComponent();
            // Gives the control a non-null setting before Setup. Because the flag below stays
            // true, the first Setup without a setting replaces it with one built from the
            // provider.
            this.displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            this.displaySetting.Initialize(0);

            this.isDisplaySettingEmpty = true;

            // Maximizing the graph area hides the status panel, and minimizing it brings the panel
            // back.
            this.groupMonitor.MaximizePanelEvent += delegate(Object sender, EventArgs e)
            {
                this.statusPanel.Visibility = Visibility.Collapsed;
            };
            this.groupMonitor.MinimizePanelEvent += delegate(Object sender, EventArgs e)
            {
                this.statusPanel.Visibility = Visibility.Visible;
            };
            // The status panel is rebound to the group whose cursor moved before it takes the new
            // positions, so the values it shows come from that group. The change is then re-raised
            // to outside subscribers.
            this.groupMonitor.CursorChangedEvent += delegate(object sender, long cursorA, long cursorB) 
            {
                WSingleGroupMonitorPanel monitor = sender as WSingleGroupMonitorPanel;
                if (monitor != null)
                {
                    this.statusPanel.SetupCursor(this.dataProvider, this.displaySetting, monitor.GroupNo);
                }
                this.statusPanel.UpdateCursor(cursorA, cursorB);
                if (this.CursorChangedEvent != null)
                {
                    this.CursorChangedEvent(this, cursorA, cursorB);
                }
            };
            // The sender is cast to the multi-group panel to find the newly focused trend. That
            // trend's cursors are read and the status panel is rebound to its group, so the panel
            // follows the focus even though no cursor moved.
            groupMonitor.TrendFocusChanged += delegate(object sender, EventArgs args)
            {
                WSingleGroupMonitorPanel moniter = (sender as WMultiGroupMonitorPanel).GetFocusMonitor();
                if (moniter != null)
                {
                    long cursorA, cursorB;
                    moniter.GetCursor(out cursorA, out cursorB);
                    this.statusPanel.SetupCursor(this.dataProvider, this.displaySetting, moniter.GroupNo);
                    this.statusPanel.UpdateCursor(cursorA, cursorB);
                }
            };

            this.groupMonitor.AlarmAckEvent += delegate(Object sender, EventArgs e)
            {
                if (this.AlarmAckEvent != null)
                {
                    // Re-raised with this control as the sender and null event arguments.
                    this.AlarmAckEvent(this, null); 
                }
            };

            this.groupMonitor.MaximizePanel();

            this.groupMonitor.DetailSettingEvent += delegate(Object sender, EventArgs e)
            {
                if (this.DetailSettingEvent != null)
                {
                    this.DetailSettingEvent(this, null);
                }
            };
            // Unlike the += subscriptions above, these forwarders are assigned with =, which
            // replaces any delegate already stored on groupMonitor.
            this.groupMonitor.AppendMarkEvent = delegate(object s, int monitorGroupNo, long dataNo, long groupMask, String mark)
            {
                if(this.AppendMarkEvent != null)
                {
                    this.AppendMarkEvent(s, monitorGroupNo, dataNo, groupMask, mark);
                }
            };
            this.groupMonitor.DeleteMarkEvent = delegate(object s, int monitorGroupNo, int groupNo, long start, long end)
            {
                if (this.DeleteMarkEvent != null)
                {
                    this.DeleteMarkEvent(s, monitorGroupNo, groupNo, start, end);
                }
            };
            this.groupMonitor.MarkValueChanged = delegate(object s, EventArgs e)
            {
                if (this.MarkValueChanged != null)
                {
                    this.MarkValueChanged(s, e);
                }
            };
            // Forwarded only once the provider has tags, and it dereferences dataProvider, so
            // Setup must have run. BeginInvoke queues the re-raise on the UI dispatcher, so
            // subscribers run after the current handler returns and not inside it.
            this.groupMonitor.RangeChangedEvent = delegate(Object sender, long rangeA, long rangeB, int trendIndex)
                {
                    if (this.dataProvider.Tags != null)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            if (this.RangeChangedEvent != null)
                            {
                                this.RangeChangedEvent(sender, rangeA, rangeB, trendIndex);
                            }
                        }));
                    }
                };

            this.groupMonitor.MaxWindowEvent = delegate(object s, EventArgs e)
            {
                if (this.MaxWindowEvent != null)
                {
                    this.MaxWindowEvent(s, e);
                }
            };
            this.groupMonitor.RestoreWindowEvent = delegate(object s, EventArgs e)
            {
                if (this.RestoreWindowEvent != null)
                {
                    this.RestoreWindowEvent(s, e);
                }
            };

            // Status page changes are re-raised with the status panel as the sender.
            StatusPageChangedEventHandler onStatusPageChangedEvent = delegate(object s, StatusPageType pageType)
            {
                if (this.StatusPageChanged != null)
                {
                    this.StatusPageChanged(s, pageType);
                }
            };
            this.statusPanel.StatusPageChanged = onStatusPageChangedEvent;
            // The status panel edits the shared displaySetting instance in place, so the group
            // monitor is only refreshed with that same object.
            this.statusPanel.DisplaySettingChanged += delegate(object sender, EventArgs args)
            {
                this.groupMonitor.UpdateSetting(this.displaySetting);
            };
            this.statusPanel.CursorChanged += delegate(object sender, long cursorA, long cursorB)
            {
                this.groupMonitor.UpdateCursor(cursorA, cursorB);
            };
            // Only the wave number is used: it becomes the active Y axis of the focused trend, and
            // groupNo is ignored.
            this.statusPanel.SelectChannelChanged += delegate(object sender, int groupNo, int waveNo)
            {
                this.groupMonitor.SetFocusMonitorActiveYAxisNo(waveNo);
            };
        }
        
        /// <summary>
        /// Picks the setting in one of three ways: an explicit one is adopted; with none and the
        /// flag still empty, one is built from the provider with the sizes 1000 and 50 and the
        /// current label and time modes; otherwise the current one is checked against the provider.
        /// The mode and tool flags then go to the group monitor before PSetup applies everything.
        /// </summary>
        public void Setup(IDataProvider provider, DisplaySetting setting = null, bool showDigital = false, bool historyMode = false, int monitorType = 1)
        {
            this.dataProvider = provider;
            if(setting != null)
            {
                this.displaySetting = setting;
                this.isDisplaySettingEmpty = false;
            }
            else if(this.isDisplaySettingEmpty)
            {
                this.displaySetting = DisplaySettingHelper.ConstructDisplaySetting(this.dataProvider, 1000, 50, this.labelMode, this.timeMode == 1, true);
                this.isDisplaySettingEmpty = false;
            }
            else
            {
                DisplaySettingHelper.CheckDisplaySetting(provider, this.displaySetting);
            }
            this.groupMonitor.IsHistoryWave = historyMode;
            this.groupMonitor.ShowDigitalMonitor = showDigital;
            this.groupMonitor.ShowDetailSettingTool = this.ShowDetailSettingTool;
            this.groupMonitor.ShowMaxMinWindowTool = this.ShowMaxMinWindowTool;
            // Raises change notifications for the three tool-visibility properties, so they are
            // read again after the flags above are set.
            this.groupMonitor.OnPropertyChanged("MaxWindowToolVisibility");
            this.groupMonitor.OnPropertyChanged("RestoreWindowToolVisibility");
            this.groupMonitor.OnPropertyChanged("DetailSettingToolVisibility");
            // In realtime mode every group's cursors are reset to -1 before the setting is
            // applied. History mode keeps the cursors stored in the setting.
            if (!historyMode)
            {
                ClearCursor(this.displaySetting);
            }

            PSetup(this.dataProvider, this.displaySetting, monitorType);
        }

        /// <summary>
        /// When output is enabled, the status panel gets the output channel and translation tables
        /// with group -1 and shows its output page. Otherwise only that page is hidden.
        /// </summary>
        public void SetupOutput(IDataProvider provider, DisplaySetting setting, IVirtualDevice dev, List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables, bool enableOutput)
        {
            if (enableOutput)
            {
                statusPanel.SetupOutput(provider, setting, -1, dev, transChNameList, transTbNameList, transTables);
                statusPanel.ShowOutputChannelValuePage(true);
            }
            else
            {
                statusPanel.ShowOutputChannelValuePage(false);
            }
        }

        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            statusPanel.SetupDeviceStatus(deviceInfos);
        }
        /// <summary>
        /// Redraws the graphs first, then refreshes the status values.
        /// </summary>
        public void UpdateData()
        {
            this.groupMonitor.UpdateData();
            this.statusPanel.UpdateValue();
        }

        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            statusPanel.UpdateDeviceStatus(statusList);
        }

        /// <summary>
        /// Realtime mode shows the digital monitor and the live wave; history mode hides the
        /// digital monitor.
        /// </summary>
        public void SetMode(bool isRealtime)
        {
            this.groupMonitor.IsHistoryWave = !isRealtime;
            this.groupMonitor.ShowDigitalMonitor = isRealtime;
            this.statusPanel.SetMode(isRealtime);
        }

        public void SetAlarmAckEnable(bool enable)
        {
            this.groupMonitor.SetAlarmAckEnable(enable);
        }

        public void SetAppendMarkEnable(bool enable)
        {
            this.groupMonitor.SetAppendMarkEnable(enable);
        }

        public void SetDeleteMarkEnable(bool enable)
        {
            this.groupMonitor.SetDeleteMarkEnable(enable);
        }

        /// <summary>
        /// The modes are stored even before Setup, so the first default setting uses them. After
        /// Setup they are also written into the current setting and reapplied with monitor type -1.
        /// </summary>
        public void SetDisplayParam(LabelMode labelMode, int timeMode)
        {
            this.labelMode = labelMode;
            this.timeMode = timeMode;
            if (this.dataProvider != null && this.displaySetting != null)
            {
                this.displaySetting.labelMode = this.labelMode;
                this.displaySetting.timeMode = this.timeMode;
                this.PSetup(this.dataProvider, this.displaySetting, -1);
            }
        }
        
        public int GetActiveGroupNo()
        {
            return this.groupMonitor.GetActiveGroupNo();
        }

        /// <summary>
        /// The dialog edits a clone, so Cancel leaves the current setting untouched. On OK the
        /// clone replaces it and is reapplied, the active group chosen in the dialog is restored,
        /// and the status cursor is rebound to that group. Returns true only on OK and false before
        /// Setup. The dialog's validation callback accepts every input.
        /// </summary>
        public bool EditDisplaySetting()
        {
            bool result = false;
            if (this.dataProvider != null && this.displaySetting != null)
            {
                int activeGroupNo = this.groupMonitor.GetActiveGroupNo();
                DisplaySetting tempSetting = DisplaySettingHelper.Clone(this.displaySetting);

                var panel = new DisplaySettingPanel(20, 1000, 1);
                List<IDataProvider> providers = new List<IDataProvider>() { this.dataProvider };
                panel.Setup(providers, tempSetting, this.displaySetting.labelMode, activeGroupNo, true);
                var customDialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, delegate(object sender)
                {
                    return true;
                });
                customDialog.Width = 1000;
                customDialog.Height = 530;
                bool? dialogResult = customDialog.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value == true)
                {
                    activeGroupNo = panel.ActiveGroupNo;
                    this.displaySetting = tempSetting;
                    this.PSetup(this.dataProvider, this.displaySetting, -1);
                    this.groupMonitor.SetActiveGroupNo(activeGroupNo);
                    this.statusPanel.SetupCursor(dataProvider, tempSetting, this.groupMonitor.GetActiveGroupNo());
                    result = true;
                }
            }
            return result;
        }
        
        public DisplaySetting GetMonitorDisplaySetting()
        {
            return this.displaySetting;
        }

        /// <summary>
        /// Loads into the existing instance without reapplying it, so the loaded values take effect
        /// at the next Setup. If no group in the file is in use, the empty flag stays set and the
        /// next Setup without a setting rebuilds a default. A missing file returns false and leaves
        /// the flag unchanged.
        /// </summary>
        public bool LoadDisplaySetting(string path)
        {
            bool result = false;
            if (File.Exists(path))
            {
                result = this.displaySetting.Load(path);
            }
            if(result)
            {
                this.isDisplaySettingEmpty = IsDisplaySettingEmpty(this.displaySetting);
            }
            return result;
        }

        /// <summary>
        /// Returns false without writing anything if there is no setting.
        /// </summary>
        public bool SaveDisplaySetting(string path)
        {
            bool result = false;
            if (this.displaySetting != null)
            {
                result = this.displaySetting.Save(path);
            }
            return result;
        }

        /// <summary>
        /// Renders the whole control at 96 dpi into a PNG held in memory and reopens it as a GDI+
        /// image. The trend and digital images are then drawn side by side, 25 pixels from the top:
        /// with a trend image 800 wide, the digital image starts at x = 800. The result is saved to
        /// fullPath. Any exception is logged and the method returns false.
        /// </summary>
        public bool ExportBmp(string fullPath)
        {
            bool result = false;
            try
            {
                var renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(this);
                var pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                using (Stream stream = new MemoryStream())
                {
                    pngEncoder.Save(stream);
                    System.Drawing.Image trendImage = groupMonitor.GetTrendImage();
                    System.Drawing.Image digitalImage = groupMonitor.GetDigitalImage();
                    using (System.Drawing.Image trend = System.Drawing.Image.FromStream(stream))
                    {
                        using (Graphics graphics = Graphics.FromImage(trend))
                        {
                            int x = 0;
                            int y = 25;
                            if (trendImage != null)
                            {
                                graphics.DrawImage(trendImage, x, y);
                                x += trendImage.Width;
                            }
                            if (digitalImage != null)
                            {
                                graphics.DrawImage(digitalImage, x, y);
                            }
                        }
                        trend.Save(fullPath);
                    }
                }
                result = true;
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return result;
        }
        
        public void Start()
        {
            this.groupMonitor.Start();
        }

        public void Stop()
        {
            this.groupMonitor.Stop();
        }
        
        public void Reset()
        {
            this.statusPanel.Reset();
            this.groupMonitor.Reset();
        }

        public void AutoLayout()
        {
        }

        public void SetMaxScale(int scale)
        {
            this.groupMonitor.SetMaxScale(scale);
        }

        public void SetMinScale(int scale)
        {
            this.groupMonitor.SetMinScale(scale);
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            this.groupMonitor.SetUpdateMode(mode);
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            this.groupMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            this.groupMonitor.DrawAlarmAndData(startNo, endNo);
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            this.groupMonitor.GetCursor(out cursorA, out cursorB);
        }

        public void UpdateStatusCursor(long cursorA, long cursorB)
        {
            this.statusPanel.UpdateCursor(cursorA, cursorB);
        }

        public IDataProvider GetDataProvider()
        {
            return this.dataProvider;
        }

        /// <summary>
        /// After moving the graph cursors, sets the group monitor to the Selfset update mode, then
        /// shows the same positions in the status panel.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            this.groupMonitor.UpdateCursor(cursorA, cursorB);
            this.groupMonitor.SetUpdateMode(UpdateMode.Selfset);
            this.statusPanel.UpdateCursor(cursorA, cursorB);
        }

        public void AppendMark(DataMark mark)
        {
            this.groupMonitor.AppendMark(mark);
        }

        public void PlayAlarmSound()
        {
            this.groupMonitor.PlayAlarmSound();
        }

        public void StopAlarmSound()
        {
            this.groupMonitor.StopAlarmSound();
        }

        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            return this.groupMonitor.SaveTrendImages(path, width, height);
        }

        public bool SavePrintTrendImages(string path, int width = 1280, int height = 600)
        {
            return this.groupMonitor.SavePrintTrendImages(path, width, height);
        }

        /// <summary>
        /// If either cursor is negative (unset) or both are equal, the whole stored range is used
        /// instead: OriginNo 100 and NextNo 600 give 100..599. The result is then passed through
        /// CursorHelper.CheckCursor, which gets the provider even if it is null.
        /// </summary>
        public void GetSelectedDataRange(out long cursorA, out long cursorB)
        {
            this.groupMonitor.GetCursor(out cursorA, out cursorB);
            if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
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
        /// Splits the total limit across tags, so 100000 with 8 tags allows 12500 points per tag.
        /// If LimitCursor returns false, the warning dialog's answer becomes the result. Without a
        /// provider or tags, both cursors are -1 and the result stays true.
        /// </summary>
        public bool GetSelectedDataRange(out long cursorA, out long cursorB, int maxDataNum)
        {
            bool result = true;
            if (this.dataProvider != null && this.dataProvider.Tags != null && this.dataProvider.Tags.Count > 0)
            {
                GetSelectedDataRange(out cursorA, out cursorB);

                int maxNum = maxDataNum / this.dataProvider.TagNum;
                if (CursorHelper.LimitCursor(ref cursorA, ref cursorB, maxNum) == false)
                {
                    result = MessageDialog.ShowWarning(Application.Current.MainWindow, WarningCode.Warning_FTP_DataOver, maxNum);
                }
            }
            else
            {
                cursorA = -1;
                cursorB = -1;
            }
            return result;
        }

        /// <summary>
        /// The group monitor receives the setting argument and the status panel receives the field,
        /// which are the same object for every caller here. The status panel is set up only when
        /// the provider has tags, and its cursor is bound to the group the monitor reports as
        /// active.
        /// </summary>
        private void PSetup(IDataProvider provider, DisplaySetting setting, int monitorType = 1)
        {
            this.groupMonitor.Setup(provider, setting, monitorType);
            if (this.dataProvider.Tags != null)
            {
                this.statusPanel.Setup(provider, this.displaySetting, 0);
                this.statusPanel.SetupCursor(provider, setting, this.groupMonitor.GetActiveGroupNo());
            }
        }

        /// <summary>
        /// A setting counts as empty when no group has use set, which includes an empty groups
        /// array.
        /// </summary>
        private static bool IsDisplaySettingEmpty(DisplaySetting setting)
        {
            GroupSetting groupSetting = null;
            for (int i = 0; i < setting.groups.Length; ++i)
            {
                if (setting.groups[i].use)
                {
                    groupSetting = setting.groups[i];
                    break;
                }
            }
            return groupSetting == null;
        }

        /// <summary>
        /// -1 marks a cursor as unset, which GetSelectedDataRange treats as "select everything".
        /// </summary>
        private static void ClearCursor(DisplaySetting setting)
        {
            foreach (GroupSetting group in setting.groups)
            {
                group.cursorA = -1;
                group.cursorB = -1;
            }
        }
    }
}
