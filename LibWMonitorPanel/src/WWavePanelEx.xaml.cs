/*
 * Hosts a wave monitor (groupMonitor) beside a status panel, with a toolbar that starts and stops
 * monitoring and recording. Two DisplaySetting objects are kept: the main one drives the main
 * trend, and the sub one is a clone of it with its own dataPerLine scale. Events from the monitor
 * update the status panel's cursor readout and are passed on to host delegates; cursor and setting
 * changes made in the status panel flow back to the monitor. The host's start/stop delegates
 * return bool, and the run state changes only when they return true. Initialize and
 * EditDisplaySetting do nothing until Setup has given a data provider, and view settings are saved
 * and loaded as JSON files.
 */
using Newtonsoft.Json;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Platform;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using CustomWindow;

namespace MelviRix.Monitor
{
    public partial class WWavePanelEx : System.Windows.Controls.UserControl
    {
        #region Inner Struct & Enum

        /// <summary>
        /// Toolbar run state that UpdateStatus turns into button visibility. None is only the
        /// field's value before the constructor calls UpdateStatus(Stop).
        /// </summary>
        enum PanelRunStatus
        {
            None,
            Stop,   //Not Start
            Monitor,//Start, without save
            Record, //Start, With Save
        }

        #endregion

        private const int statusPanelWidth = 432;

        //properties========================================================
        public bool ShowMarkTool
        {
            // Passes straight through to the monitor; this control keeps no copy of the flag.
            get { return this.groupMonitor.ShowMarkTool; }
            set { this.groupMonitor.ShowMarkTool = value; }
        }

        //privates==========================================================
        private MelviRix.Data.Core.IDataProvider dataProvider = null;
        /// <summary>
        /// Stays true until Setup gets or builds a setting, or a load finds a non-empty one. While
        /// true, a Setup call with no setting builds a new one from the provider instead of
        /// checking the old one.
        /// </summary>
        private bool isDisplaySettingEmpty = true;
        /// <summary>
        /// Setting for the main trend; it is also the sender of DisplaySettingChanged.
        /// </summary>
        private DisplaySetting mainDisplaySetting;
        /// <summary>
        /// Always rebuilt as a clone of the main setting, so changing its dataPerLine never changes
        /// the main one.
        /// </summary>
        private DisplaySetting subDisplaySetting;
        /// <summary>
        /// Set by SetMode and read only by PSetup, so a mode change reaches the monitor at the next
        /// Setup, Initialize or dialog edit.
        /// </summary>
        private bool isHistoryMode = false;
        private PanelRunStatus runStatus = PanelRunStatus.None;

        //publics============================================================
        public static GroupMonitorViewSetting WaveMonitorViewSetting = null;

        /// <summary>
        /// Host delegates return true when the action succeeded; only then do the toolbar handlers
        /// move runStatus.
        /// </summary>
        public ExecuteActionHandler StartMonitorEvent;
        public ExecuteActionHandler StopMonitorEvent;

        public ExecuteActionHandler StartRecordEvent;
        public ExecuteActionHandler StopRecordEvent;
        public ExecuteActionHandler SetupDeviceEvent;

        /// <summary>
        /// Both mark delegates are raised with the arguments from the monitor, unchanged.
        /// </summary>
        public AppendMarkEventHandler AppendMarkEvent;
        public DeleteMarkEventHandler DeleteMarkEvent;

        /// <summary>
        /// Raised with mainDisplaySetting as sender and null args, after the dialog is confirmed or
        /// the status panel changes a setting.
        /// </summary>
        public EventHandler DisplaySettingChanged;

        public WWavePanelEx()
        {
            InitializeComponent();

            // Placeholder settings until Setup replaces them. The empty flag below makes the first
            // Setup without a setting build one from the provider.
            mainDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            mainDisplaySetting.Initialize(0);

            subDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            subDisplaySetting.Initialize(0);
            isDisplaySettingEmpty = true;

            //EventHandler: Monitor Model
            this.groupMonitor.MaximizePanelEvent += (sender, args) =>
            {
                // Maximizing the monitor hides the status panel; minimizing shows it again.
                this.statusPanel.Visibility = Visibility.Hidden;
            };
            this.groupMonitor.MinimizePanelEvent += (sender, args) =>
            {
                this.statusPanel.Visibility = Visibility.Visible;
            };
            this.groupMonitor.CursorChangedEvent += delegate (object sender, long cursorA, long cursorB)
            {
                WSingleGroupMonitorPanelEx source = sender as WSingleGroupMonitorPanelEx;
                if (source != null)
                {
                    // The sub trend uses a different scale, so the status panel must read cursors
                    // through the setting of the trend that has focus.
                    DisplaySetting setting = (source.IsMainTrendFocus) ? this.mainDisplaySetting : this.subDisplaySetting;
                    // The status panel is set up again for the group that raised the event before
                    // the cursor values are passed in. Without this, the values would be read
                    // against the previously focused group.
                    this.statusPanel.SetupCursor(this.dataProvider, setting, source.GroupNo);
                    this.statusPanel.UpdateCursor(cursorA, cursorB);
                }
            };
            this.groupMonitor.TrendFocusChanged += delegate (object sender, EventArgs args)
            {
                // When focus moves, the cursors already placed in the newly focused monitor are
                // read and shown. Focus changes alone do not fire CursorChangedEvent.
                WSingleGroupMonitorPanelEx focusMonitor = (sender as WMultiGroupMonitorPanelEx).GetFocusMonitor();
                if (focusMonitor != null)
                {
                    long num;
                    long num2;
                    focusMonitor.GetCursor(out num, out num2);
                    DisplaySetting setting = (focusMonitor.IsMainTrendFocus) ? this.mainDisplaySetting : this.subDisplaySetting;
                    this.statusPanel.SetupCursor(this.dataProvider, setting, focusMonitor.GroupNo);
                    this.statusPanel.UpdateCursor(num, num2);
                }
            };
            this.groupMonitor.DetailSettingEvent += (sender, args) =>
            {
                // The event is raised only when the dialog was confirmed, because
                // EditDisplaySetting returns false on cancel.
                if (EditDisplaySetting() && DisplaySettingChanged != null)
                    DisplaySettingChanged(mainDisplaySetting, null);
            };
            this.groupMonitor.AppendMarkEvent += delegate (object sender, int monitorGroupNo, long dataNo, long groupMask, string mark)
            {
                if (AppendMarkEvent != null)
                    AppendMarkEvent(sender, monitorGroupNo, dataNo, groupMask, mark);
            };
            this.groupMonitor.DeleteMarkEvent += delegate (object sender, int monitorGroupNo, int dataNo, long groupMask, long mark)
            {
                if (DeleteMarkEvent != null)
                    DeleteMarkEvent(sender, monitorGroupNo, dataNo, groupMask, mark);
            };

            // The panel starts with the monitor maximized.
            this.groupMonitor.MaximizePanel();

            //EventHandler: status tPanel
            this.statusPanel.DisplaySettingChanged += delegate (object sender, EventArgs args)
            {
                // Both settings are pushed to the monitor before the host is told, so the host
                // sees a monitor that already reflects the change.
                this.groupMonitor.UpdateSetting(mainDisplaySetting, subDisplaySetting);

                if (DisplaySettingChanged != null)
                    DisplaySettingChanged(mainDisplaySetting, null);
            };
            this.statusPanel.CursorChanged += delegate (object sender, long cursorA, long cursorB)
            {
                // Cursor moves made in the status panel go back to the monitor, keeping both views
                // in step.
                this.groupMonitor.UpdateCursor(cursorA, cursorB);
            };
            this.statusPanel.SelectChannelChanged += delegate (object sender, int groupNo, int waveNo)
            {
                this.groupMonitor.SetFocusMonitorActiveYAxisNo(waveNo);
            };

            // Starts in Stop: both start buttons are shown and device setup is enabled.
            UpdateStatus(PanelRunStatus.Stop);
        }

        public void Initialize()
        {
            if (dataProvider != null)
            {
                // Builds a fresh in-memory provider with the same tags, so the monitor keeps its
                // layout but shows no recorded data. The dataProvider field still holds the real
                // provider.
                IDataProvider pivotProvider = CreateEmptyDataProvider(dataProvider);
                if (mainDisplaySetting != null)
                {
                    PSetup(
                                pivotProvider,
                                mainDisplaySetting,
                                subDisplaySetting
                            );
                }
                UpdateData();
            }
        }

        /// <summary>
        /// Three cases: a passed setting is used as is, a first call without one builds a setting
        /// from the provider, and a later call without one checks the existing setting against the
        /// new provider. Each case then rebuilds the sub setting and reapplies the scales.
        /// </summary>
        public void Setup(IDataProvider provider, DisplaySetting setting = null, GroupMonitorViewSetting viewSetting = null, int mainScale = 100, int subScale = 1)
        {
            this.dataProvider = provider;

            if (setting != null)
            {
                this.mainDisplaySetting = setting;
                this.isDisplaySettingEmpty = false;
            }
            else if (this.isDisplaySettingEmpty)//Device Setup(New)
            {
                this.mainDisplaySetting = DisplaySettingHelper.ConstructDisplaySetting(dataProvider, 1000, 50, LabelMode.Comment, true, true);
                this.isDisplaySettingEmpty = false;
            }
            else
            {
                DisplaySettingHelper.CheckDisplaySetting(provider, mainDisplaySetting); //DeviceSetup(existed setting)
            }

            // Cloned after the main setting is chosen, so the sub trend starts from the same
            // groups and channels.
            this.subDisplaySetting = DisplaySettingHelper.Clone(this.mainDisplaySetting);

            //configure scale size
            for (int i = 0; setting == null && i < this.mainDisplaySetting.groups.Length && this.mainDisplaySetting.groups[i].use; i++)
                this.mainDisplaySetting.groups[i].dataPerLine = mainScale;

            // Both loops stop at the first unused group. With use = [true, true, false, true] and
            // mainScale 100, groups 0 and 1 get 100 and group 3 keeps its old value. The main loop
            // runs only when no setting was passed, so a passed setting keeps its own main
            // dataPerLine. The sub loop always runs, with subScale defaulting to 1.
            for (int i = 0; i < this.subDisplaySetting.groups.Length && this.subDisplaySetting.groups[i].use; i++)
                this.subDisplaySetting.groups[i].dataPerLine = subScale;

            // Falls back to the shared static setting, which can itself still be null.
            if (viewSetting == null)
            {
                viewSetting = WaveMonitorViewSetting;
            }

            this.PSetup(this.dataProvider, this.mainDisplaySetting, subDisplaySetting, viewSetting);
            // The status panel always starts on group 0, whichever group the monitor makes active.
            this.statusPanel.Setup(provider, this.mainDisplaySetting, 0);
        }

        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            this.statusPanel.SetupDeviceStatus(deviceInfos);
        }

        public void UpdateData()
        {
            this.groupMonitor.UpdateData();
            this.statusPanel.UpdateValue();
        }

        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            this.statusPanel.UpdateDeviceStatus(statusList);
        }

        /// <summary>
        /// From Record, a first step stops recording and moves to Monitor. The second check then
        /// sees Monitor and stops monitoring, so one call can end in Stop. If StopRecordEvent
        /// returns false, runStatus stays Record and the second check is skipped.
        /// </summary>
        public void TryStopMonitor()
        {
            if (runStatus == PanelRunStatus.Record && StopRecordEvent != null && StopRecordEvent())
            {
                UpdateStatus(PanelRunStatus.Monitor);
            }
            if (runStatus == PanelRunStatus.Monitor && StopMonitorEvent != null && StopMonitorEvent())
            {
                UpdateStatus(PanelRunStatus.Stop);
            }
        }

        /// <summary>
        /// Realtime mode shows the toolbar and history mode hides it; ShowActionToolbar can
        /// override this afterwards.
        /// </summary>
        public void SetMode(bool isRealtime)
        {
            this.actionToolbar.Visibility = isRealtime ? Visibility.Visible : Visibility.Collapsed;
            this.groupMonitor.SetHistoryMode(!isRealtime);
            this.statusPanel.SetMode(isRealtime);
            this.isHistoryMode = !isRealtime;
        }

        public void ShowDeviceStatusPage(bool visible)
        {
            this.statusPanel.ShowDeviceStatusPage(visible);
        }

        public void ShowActionToolbar(bool show)
        {
            this.actionToolbar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetViewSetting(GroupMonitorViewSetting viewSetting)
        {
            this.groupMonitor.SetViewSetting(viewSetting);
        }

        public void GetViewSetting(GroupMonitorViewSetting viewSetting)
        {
            this.groupMonitor.GetViewSetting(viewSetting);
        }

        /// <summary>
        /// Returns true only when the dialog is confirmed. The dialog edits a clone, so cancelling
        /// leaves mainDisplaySetting as it was.
        /// </summary>
        public bool EditDisplaySetting()
        {
            bool result = false;

            if (dataProvider != null && mainDisplaySetting != null)
            {
                // Read before the dialog opens so the dialog starts on the group the user is
                // looking at.
                int activeGroupNo = this.groupMonitor.GetActiveGroupNo();

                DisplaySetting displaySetting = DisplaySettingHelper.Clone(mainDisplaySetting);

                DisplaySettingPanel displaySttingPanel = new DisplaySettingPanel(20, 1000, 1);
                List<IDataProvider> providerList = new List<IDataProvider>() { dataProvider };
                displaySttingPanel.Setup(providerList, displaySetting, mainDisplaySetting.labelMode, activeGroupNo, true);
                // The dialog's validation callback accepts every result.
                CustomDialog wnd = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, displaySttingPanel, (sender) => true)
                {
                    Width = 1000,
                    Height = 530
                };
                bool? ret = wnd.ShowDialog();
                // ShowDialog returns a nullable bool; only an explicit true applies the edit.
                if (ret.HasValue && ret.Value)
                {
                    activeGroupNo = displaySttingPanel.ActiveGroupNo;

                    this.mainDisplaySetting = displaySetting;
                    // The sub setting becomes a plain clone of the edited setting, so it takes the
                    // edited dataPerLine values rather than the subScale given to Setup.
                    this.subDisplaySetting = DisplaySettingHelper.Clone(displaySetting);

                    PSetup(dataProvider, mainDisplaySetting, subDisplaySetting);
                    // Set after PSetup so the group chosen in the dialog becomes active. The
                    // status panel is then pointed at that group.
                    this.groupMonitor.SetActiveGroupNo(activeGroupNo);
                    this.statusPanel.SetupCursor(this.dataProvider, displaySetting, this.groupMonitor.GetActiveGroupNo());

                    return true;
                }
            }

            return result;
        }
        public DisplaySetting GetMonitorDisplaySetting()
        {
            return this.mainDisplaySetting;
        }
        /// <summary>
        /// Loads into the existing main object in place; the sub setting and the monitor are not
        /// refreshed here. A missing file or a failed load returns false and leaves the empty flag
        /// as it was.
        /// </summary>
        public bool LoadDisplaySetting(string path)
        {
            bool result = false;
            if (File.Exists(path))
            {
                result = this.mainDisplaySetting.Load(path);
            }
            if (result)
            {
                isDisplaySettingEmpty = DisplaySetting.IsDisplaySettingEmpty(this.mainDisplaySetting);
            }
            return result;
        }

        public bool SaveDisplaySetting(string path)
        {
            bool result = false;
            // Returns false without writing when there is no main setting.
            if (this.mainDisplaySetting != null)
            {
                result = mainDisplaySetting.Save(path);
            }
            return result;
        }

        /// <summary>
        /// Renders the whole control at its current size and 96 DPI, encodes it to PNG in memory,
        /// and reloads it as a GDI+ image. The monitor's own image is drawn on top at offset (2,
        /// 48), and the result is saved to fullPath in the image's own format, PNG here. Any
        /// exception, for example from a zero-size control, is logged and the method returns false.
        /// </summary>
        public bool ExportBmp(string fullPath)
        {
            bool result = false;
            try
            {
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                renderBitmap.Render(this);

                // encoding image (using png encoder for this example)
                PngBitmapEncoder PNGEncoder = new PngBitmapEncoder();
                PNGEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));

                using (Stream stream = new MemoryStream())
                {
                    PNGEncoder.Save(stream);

                    Image monitorImage = groupMonitor.GetImage();


                    using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                    {
                        using (Graphics g = Graphics.FromImage(image))
                        {
                            // paint on top of bmp
                            int statusWidth = 48;

                            if (monitorImage != null)
                                g.DrawImage(monitorImage, 2, statusWidth);
                        }

                        image.Save(fullPath);
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns defaults when the file is missing or its JSON deserializes to null, with
        /// mainTrendMaxScale 1000 * 10 = 10000 and subTrendMaxScale 1000 / 10 = 100. JSON that
        /// cannot be parsed throws to the caller.
        /// </summary>
        public static GroupMonitorViewSetting GetGroupMonitorViewSetting(string path)
        {
            GroupMonitorViewSetting viewSetting = null;
            if (File.Exists(path))
            {
                // The file is read as UTF-8 to match what SaveMonitorViewSetting writes.
                string json = File.ReadAllText(path, Encoding.UTF8);
                JsonSerializer serializer = new JsonSerializer();
                StringReader strReader = new StringReader(json);
                viewSetting = serializer.Deserialize(new JsonTextReader(strReader), typeof(GroupMonitorViewSetting)) as GroupMonitorViewSetting;
                if (viewSetting == null)
                    viewSetting = new GroupMonitorViewSetting()
                    {
                        trendDisplayRatio = 1f,
                        digitalDisplayRatio = 1f,
                        isAutoX = false,
                        isAutoY = false,
                        labelMode = LabelMode.Comment,
                        timeMode = TimeMode.Statistic,
                        mainTrendMaxScale = 1000 * 10,
                        subTrendMaxScale = 1000 / 10,
                        realtimeMonitorType = GroupMonitorType.Wave_2X2,
                    };
            }
            else
            {
                viewSetting = new GroupMonitorViewSetting()
                {
                    trendDisplayRatio = 1f,
                    digitalDisplayRatio = 1f,
                    isAutoX = false,
                    isAutoY = false,
                    labelMode = LabelMode.Comment,
                    timeMode = TimeMode.Statistic,
                    mainTrendMaxScale = 1000 * 10,
                    subTrendMaxScale = 1000 / 10,
                    realtimeMonitorType = GroupMonitorType.Wave_2X2,
                };
            }

            return viewSetting;
        }

        public static void SaveMonitorViewSetting(string path, GroupMonitorViewSetting monitorViewSetting)
        {
            // Overwrites the file with the default Json.NET serialization, which
            // GetGroupMonitorViewSetting reads back.
            File.WriteAllText(path, JsonConvert.SerializeObject(monitorViewSetting));
        }

        /// <summary>
        /// Clears both child views but keeps the settings, the provider and the run state.
        /// </summary>
        public void Reset()
        {
            this.groupMonitor.Reset();
            this.statusPanel.Reset();
        }

        //Event Aciton======================================================
        private void OnStartMonitor(object sender, RoutedEventArgs e)
        {
            // Toolbar handlers move the state only when the host delegate reports success;
            // otherwise the buttons stay as they are.
            if (this.StartMonitorEvent != null && this.StartMonitorEvent())
            {
                UpdateStatus(PanelRunStatus.Monitor);
            }
        }
        private void OnStopMonitor(object sender, RoutedEventArgs e)
        {
            if (this.StopMonitorEvent != null && this.StopMonitorEvent())
            {
                UpdateStatus(PanelRunStatus.Stop);
            }
        }
        /// <summary>
        /// Start Record is visible in both Stop and Monitor, so recording can begin straight from
        /// Stop.
        /// </summary>
        private void OnStartRecord(object sender, RoutedEventArgs e)
        {
            if (this.StartRecordEvent != null && this.StartRecordEvent())
            {
                UpdateStatus(PanelRunStatus.Record);
            }
        }
        private void OnStopRecord(object sender, RoutedEventArgs e)
        {
            // Stopping a recording goes back to Monitor, not Stop; Stop Monitor is needed after
            // it.
            if (this.StopRecordEvent != null && this.StopRecordEvent())
            {
                UpdateStatus(PanelRunStatus.Monitor);
            }
        }
        private void OnSetupDevice(object sender, RoutedEventArgs e)
        {
            // Device setup changes no run state. Its button is enabled only in Stop.
            if (SetupDeviceEvent != null)
            {
                SetupDeviceEvent();
            }
        }
        //Private Method====================================================
        private void PSetup(IDataProvider provider, DisplaySetting mainSetting, DisplaySetting subSetting, GroupMonitorViewSetting viewSetting = null)
        {
            // Sets every group's cursors to -1 in both settings, so no earlier cursor positions
            // are carried into the new setup.
            ClearCursor(mainSetting);
            ClearCursor(subSetting);

            if (viewSetting == null)
            {
                viewSetting = WaveMonitorViewSetting;
            }

            // The tab header is shown only when more than one group is visible.
            this.groupMonitor.ShowTabHeader = (DisplaySetting.GetVisibleGroupNum(mainSetting) > 1);
            this.groupMonitor.Setup(provider, mainSetting, subSetting, viewSetting, this.isHistoryMode);
            // After setup, the status panel cursor is pointed at whichever group the monitor made
            // active.
            this.statusPanel.SetupCursor(provider, mainSetting, this.groupMonitor.GetActiveGroupNo());
        }

        private static void ClearCursor(DisplaySetting setting)
        {
            // Changes the setting objects passed in, including the main setting field, not copies
            // of them.
            foreach (GroupSetting group in setting.groups)
            {
                group.cursorA = -1;
                group.cursorB = -1;
            }
        }

        /// <summary>
        /// Stop shows both start buttons; Monitor shows Start Record and Stop Monitor; Record shows
        /// both stop buttons. None leaves visibility unchanged. Device setup is enabled only in
        /// Stop.
        /// </summary>
        private void UpdateStatus(PanelRunStatus status)
        {
            this.runStatus = status;

            if (this.runStatus == PanelRunStatus.Stop)
            {
                this.btnStartMonitor.Visibility = Visibility.Visible;
                this.btnStartRecord.Visibility = Visibility.Visible;
                this.btnStopMonitor.Visibility = Visibility.Hidden;
                this.btnStopRecord.Visibility = Visibility.Hidden;
            }
            else if (this.runStatus == PanelRunStatus.Monitor)
            {
                this.btnStartMonitor.Visibility = Visibility.Hidden;
                this.btnStartRecord.Visibility = Visibility.Visible;
                this.btnStopMonitor.Visibility = Visibility.Visible;
                this.btnStopRecord.Visibility = Visibility.Hidden;
            }
            else if (this.runStatus == PanelRunStatus.Record)
            {
                this.btnStartMonitor.Visibility = Visibility.Hidden;
                this.btnStartRecord.Visibility = Visibility.Hidden;
                this.btnStopMonitor.Visibility = Visibility.Visible;
                this.btnStopRecord.Visibility = Visibility.Visible;
            }

            this.btnDeviceSetup.IsEnabled = this.runStatus == PanelRunStatus.Stop;
        }

        private static IDataProvider CreateEmptyDataProvider(IDataProvider baseProvider)
        {
            // Reuses the base provider's tags and passes 10 * 1000 = 10000 as the second argument.
            return new MemDataProvider(baseProvider.Tags, 10 * 1000);
        }

        public void AddMark(int monitorGroupNo, long dataNo, long groupMask, string mark)
        {
            // Lets the host put a mark into the monitor; the trailing true is passed on unchanged.
            this.groupMonitor.AddMark(monitorGroupNo, dataNo, groupMask, mark, true);
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            // Removes marks for one group between start and end.
            this.groupMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }
    }
}
