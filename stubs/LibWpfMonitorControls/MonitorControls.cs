// Stands in for the maker's monitor-control library LibWpfMonitorControls
// (MelviRix.WPF.Controls.Monitor): plain WPF controls with the members the client calls. They keep
// the data, settings, cursors and modes they are given and raise nothing on their own; they draw
// no trends (their images are blank bitmaps of the asked size).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using Image = System.Drawing.Image;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>State shared by the trend monitors: data, settings, cursors, marks and modes.</summary>
    public class MonitorControlBase : UserControl, INotifyPropertyChanged
    {
        protected IDataProvider dataProvider;
        protected DisplaySetting displaySetting;
        protected DisplaySetting subDisplaySetting;
        protected long cursorA = -1;
        protected long cursorB = -1;
        protected int activeGroupNo;
        protected int activeYAxisNo;
        protected bool historyMode;
        protected bool running;
        protected UpdateMode updateMode = UpdateMode.Normal;
        protected int maxScale;
        protected int minScale;
        protected long lastDataNo = -1;
        protected readonly List<DataMark> marks = new List<DataMark>();
        protected readonly GroupMonitorViewSetting viewSetting = new GroupMonitorViewSetting();

        public EventHandler MaximizePanelEvent;
        public EventHandler MinimizePanelEvent;
        public TrendCursorChangedEvent CursorChangedEvent;
        public EventHandler TrendFocusChanged;
        public EventHandler AlarmAckEvent;
        public EventHandler DetailSettingEvent;
        public AppendMarkEventHandler AppendMarkEvent;
        public DeleteMarkEventHandler DeleteMarkEvent;
        public EventHandler MarkValueChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsMaximized { get; private set; }
        public bool AlarmAckEnabled { get; private set; }
        public bool AppendMarkEnabled { get; private set; }
        public bool DeleteMarkEnabled { get; private set; }
        public bool AlarmSoundPlaying { get; private set; }
        public bool ShowTabHeader { get; set; }
        public bool ShowMarkTool { get; set; }
        public bool IsHistoryWave { get { return historyMode; } set { historyMode = value; } }
        public bool ShowDigitalMonitor { get; set; }
        public bool ShowDetailSettingTool { get; set; }
        public bool ShowMaxMinWindowTool { get; set; }

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected void Keep(IDataProvider provider, DisplaySetting setting)
        {
            this.dataProvider = provider;
            this.displaySetting = setting;
            this.lastDataNo = -1;
        }

        public void MaximizePanel()
        {
            IsMaximized = true;
            MaximizePanelEvent?.Invoke(this, EventArgs.Empty);
        }

        public void MinimizePanel()
        {
            IsMaximized = false;
            MinimizePanelEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Start() { running = true; }
        public void Stop() { running = false; }

        public void Reset()
        {
            cursorA = cursorB = -1;
            lastDataNo = -1;
            marks.Clear();
        }

        /// <summary>Takes the provider's newest data number.</summary>
        public void UpdateData()
        {
            if (dataProvider != null)
                lastDataNo = dataProvider.NextNo - 1;
        }

        public void UpdateSetting(DisplaySetting setting) { this.displaySetting = setting; }
        public void UpdateSetting(DisplaySetting main, DisplaySetting sub)
        {
            this.displaySetting = main;
            this.subDisplaySetting = sub;
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            cursorA = this.cursorA;
            cursorB = this.cursorB;
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            this.cursorA = cursorA;
            this.cursorB = cursorB;
        }

        public void UpdateCursorEx(long cursorA, long cursorB) { UpdateCursor(cursorA, cursorB); }

        public int GetActiveGroupNo() { return activeGroupNo; }
        public void SetActiveGroupNo(int groupNo) { activeGroupNo = groupNo; }
        public void SetActiveYAxisNo(int waveNo) { activeYAxisNo = waveNo; }
        public void SetActiveYAxisNo(int groupNo, int waveNo) { activeGroupNo = groupNo; activeYAxisNo = waveNo; }
        public void SetFocusMonitorActiveYAxisNo(int waveNo) { activeYAxisNo = waveNo; }
        public void SetHistoryMode(bool history) { historyMode = history; }
        public void SetUpdateMode(UpdateMode mode) { updateMode = mode; }
        public void SetMaxScale(int scale) { maxScale = scale; }
        public void SetMinScale(int scale) { minScale = scale; }
        public void SetAlarmAckEnable(bool enable) { AlarmAckEnabled = enable; }
        public void SetAppendMarkEnable(bool enable) { AppendMarkEnabled = enable; }
        public void SetDeleteMarkEnable(bool enable) { DeleteMarkEnabled = enable; }
        public void PlayAlarmSound() { AlarmSoundPlaying = true; }
        public void StopAlarmSound() { AlarmSoundPlaying = false; }

        public void SetViewSetting(GroupMonitorViewSetting setting)
        {
            if (setting != null)
                setting.CopyTo(viewSetting);
        }

        public void GetViewSetting(GroupMonitorViewSetting setting)
        {
            if (setting != null)
                viewSetting.CopyTo(setting);
        }

        public void AppendMark(DataMark mark) { marks.Add(mark); }

        public void AddMark(int monitorGroupNo, long dataNo, long groupMask, string mark, bool refresh)
        {
            marks.Add(new DataMark() { dataNo = dataNo, groupMask = groupMask, label = mark });
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            long mask = 1L << groupNo;
            marks.RemoveAll(m => (m.groupMask & mask) != 0 && m.dataNo >= start && m.dataNo <= end);
        }

        public void DrawAlarmAndData(long startNo, long endNo) { }

        /// <summary>A blank image of the given size (nothing is drawn by this stand-in).</summary>
        public Image GetImage(int width, int height)
        {
            return new Bitmap(Math.Max(1, width), Math.Max(1, height));
        }

        /// <summary>A blank image of the control's size, or null before layout.</summary>
        public Image GetImage()
        {
            if (ActualWidth < 1 || ActualHeight < 1)
                return null;
            return GetImage((int)ActualWidth, (int)ActualHeight);
        }

        public Image MakeImage(int width, int height) { return GetImage(width, height); }
        public Image MakeRangeImage(int width, int height) { return GetImage(width, height); }
        public Image GetTrendImage() { return GetImage(); }
        public Image GetDigitalImage() { return ShowDigitalMonitor ? GetImage() : null; }
        public Image GetMainTrendImage() { return GetImage(); }
        public Image GetSubTrendImage() { return GetImage(); }

        /// <summary>Writes one image of each used group into the folder path (Trend1.png, ...).</summary>
        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            try
            {
                Directory.CreateDirectory(path);
                int n = 0;
                for (int i = 0; displaySetting != null && i < displaySetting.groups.Length; ++i)
                {
                    if (!displaySetting.groups[i].use)
                        continue;
                    using (Image img = GetImage(width, height))
                        img.Save(Path.Combine(path, "Trend" + (i + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    ++n;
                }
                return n > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SavePrintTrendImages(string path, int width = 1280, int height = 600)
        {
            return SaveTrendImages(path, width, height);
        }
    }

    /// <summary>One trend of a group monitor.</summary>
    public class WTrendControl : MonitorControlBase
    {
    }

    /// <summary>One group of a multi-group monitor.</summary>
    public class WSingleGroupMonitorPanel : MonitorControlBase
    {
        public int GroupNo { get; set; }
    }

    /// <summary>One group of a multi-group monitor with a main and a sub trend.</summary>
    public class WSingleGroupMonitorPanelEx : WSingleGroupMonitorPanel
    {
        public bool IsMainTrendFocus { get; set; } = true;
    }

    /// <summary>Trend monitor of several groups (one main trend each).</summary>
    public class WMultiGroupMonitorPanel : MonitorControlBase
    {
        public MultiViewRangeChangedHandler RangeChangedEvent;
        public EventHandler MaxWindowEvent;
        public EventHandler RestoreWindowEvent;
        public int MonitorType { get; private set; }

        public void Setup(IDataProvider provider, DisplaySetting setting, int monitorType)
        {
            Keep(provider, setting);
            if (monitorType >= 0)
                MonitorType = monitorType;
        }

        public WSingleGroupMonitorPanel GetFocusMonitor()
        {
            if (displaySetting == null)
                return null;
            var focus = new WSingleGroupMonitorPanel() { GroupNo = activeGroupNo };
            focus.UpdateCursor(cursorA, cursorB);
            return focus;
        }
    }

    /// <summary>Trend monitor of several groups with a main and a sub trend each.</summary>
    public class WMultiGroupMonitorPanelEx : MonitorControlBase
    {
        public ViewRangeChangedHandler ViewRangeChangedEvent;

        public void Setup(IDataProvider provider, DisplaySetting main, DisplaySetting sub, GroupMonitorViewSetting view, bool history)
        {
            Keep(provider, main);
            subDisplaySetting = sub;
            SetViewSetting(view);
            historyMode = history;
        }

        public WSingleGroupMonitorPanelEx GetFocusMonitor()
        {
            if (displaySetting == null)
                return null;
            var focus = new WSingleGroupMonitorPanelEx() { GroupNo = activeGroupNo };
            focus.UpdateCursor(cursorA, cursorB);
            return focus;
        }
    }

    /// <summary>Trend monitor of one display setting with an optional digital display.</summary>
    public class WTrendGroupMonitor : MonitorControlBase
    {
        public AutoZoomEventHandler AutoZoomEvent;
        public MultiViewRangeChangedHandler RangeChangedEvent;
        public EventHandler ShowTrendEvent;
        public bool ZoomXAutoUsesCursor { get; private set; }

        public int FocusTrendIndex { get { return activeGroupNo; } }

        public void Setup(IDataProvider provider, DisplaySetting setting, bool showDigital, bool history = false)
        {
            Keep(provider, setting);
            ShowDigitalMonitor = showDigital;
            historyMode = history;
        }

        public void AutoLayout() { }
        public void ZoomXAuto(bool useCursor) { ZoomXAutoUsesCursor = useCursor; }
    }

    /// <summary>Waveform monitor with a main and a sub trend.</summary>
    public class WWaveMonitor : MonitorControlBase
    {
        public int MainScale { get; private set; }
        public int SubScale { get; private set; }

        public void Setup(IDataProvider provider, DisplaySetting setting, int mainScale, int subScale)
        {
            Keep(provider, setting);
            MainScale = mainScale;
            SubScale = subScale;
        }
    }

    /// <summary>Channel list of a status panel: values or cursor readings per channel.</summary>
    public class ChannelListControlBase : UserControl
    {
        protected IDataProvider dataProvider;
        protected DisplaySetting displaySetting;
        protected int groupNo;
        protected int channelColumnWidth = 120;

        public EventHandler DisplaySettingChanged;
        public SelectedChannelChangedEventHandler SelectChannelChanged;

        public void Setup(IDataProvider provider, DisplaySetting setting, int groupNo)
        {
            this.dataProvider = provider;
            this.displaySetting = setting;
            this.groupNo = groupNo;
        }

        public virtual void Reset() { }

        public void SetChannelColumnWidth(int width) { channelColumnWidth = width; }

        /// <summary>Channel column plus the value columns.</summary>
        public int GetSuitableWidth() { return channelColumnWidth + 300; }
    }

    /// <summary>Realtime values of the channels.</summary>
    public class WChannelValueControl : ChannelListControlBase
    {
        public long LastDataNo { get; private set; } = -1;

        public void UpdateData(bool flush)
        {
            if (dataProvider != null)
                LastDataNo = dataProvider.NextNo - 1;
        }
    }

    /// <summary>Channel readings at the cursors.</summary>
    public class WChannelCursorControl : ChannelListControlBase
    {
        public TrendCursorChangedEvent CursorChanged;
        public bool Editable { get; set; }
        public long CursorA { get; private set; } = -1;
        public long CursorB { get; private set; } = -1;

        public void UpdateCursor(long cursorA, long cursorB)
        {
            CursorA = cursorA;
            CursorB = cursorB;
        }

        public override void Reset()
        {
            CursorA = CursorB = -1;
        }

        /// <summary>Indexes of the waves of the shown group that are switched off.</summary>
        public List<int> GetHideChannelsIndex()
        {
            var list = new List<int>();
            if (displaySetting != null && groupNo >= 0 && groupNo < displaySetting.groups.Length)
            {
                var waves = displaySetting.groups[groupNo].waves;
                for (int i = 0; i < waves.Length; ++i)
                    if (!waves[i].use)
                        list.Add(i);
            }
            return list;
        }
    }

    /// <summary>Device status page.</summary>
    public class WDeviceMonitorControl : UserControl
    {
        public List<DeviceInfo> Devices { get; private set; } = new List<DeviceInfo>();

        public void Setup(List<DeviceInfo> deviceInfos)
        {
            Devices = deviceInfos ?? new List<DeviceInfo>();
        }

        /// <summary>Sets each device's state, in list order.</summary>
        public void UpdateData(List<DeviceStatus> statusList)
        {
            for (int i = 0; i < statusList.Count && i < Devices.Count; ++i)
                Devices[i].Status = statusList[i];
        }
    }

    /// <summary>Dialog panel that edits a display setting (groups, waves, labels).</summary>
    public class DisplaySettingPanel : UserControl
    {
        public int MaxGroupNum { get; private set; }
        public int MaxWaveNum { get; private set; }
        public int ActiveGroupNo { get; set; }
        public DisplaySetting Setting { get; private set; }
        public List<IDataProvider> Providers { get; private set; }
        public SelectTagHandler SelectTag { get; private set; }

        public DisplaySettingPanel(int maxGroupNum, int maxWaveNum, int minGroupNum)
        {
            MaxGroupNum = maxGroupNum;
            MaxWaveNum = maxWaveNum;
        }

        public void Setup(List<IDataProvider> providers, DisplaySetting setting, LabelMode labelMode, int activeGroupNo, bool editable = true, SelectTagHandler selectTag = null)
        {
            SelectTag = selectTag;
            Providers = providers;
            Setting = setting;
            ActiveGroupNo = activeGroupNo;
        }
    }
}

namespace MelviRix.Wpf.Controls
{
    /// <summary>Stand-in for the maker's touch-friendly DataGrid: a plain WPF DataGrid.</summary>
    public class DataGridTouchable : DataGrid
    {
    }
}

namespace MelviRix.Controls
{
    /// <summary>Stand-in for the maker's Windows Forms grid base: a plain DataGridView without row headers.</summary>
    public class UserDataGridView : System.Windows.Forms.DataGridView
    {
        public UserDataGridView()
        {
            this.RowHeadersVisible = false;
            this.AllowUserToAddRows = false;
        }
    }
}
