// Stands in for the maker's monitor-control library LibWpfMonitorControls
// (MelviRix.WPF.Controls.Monitor): the plain types, enums and event delegates the client uses.
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>Returns the group name of a tag (tag number, tag comment).</summary>
    public delegate string GetTagGroupNameHandler(string tagNo, string tagComment);
}

namespace MelviRix.WPF.Controls.Monitor
{
    public delegate void AppendMarkEventHandler(object sender, int monitorGroupNo, long dataNo, long groupMask, string mark);
    public delegate void DeleteMarkEventHandler(object sender, int monitorGroupNo, int groupNo, long start, long end);
    public delegate void ViewRangeChangedHandler(object sender, long rangeA, long rangeB);
    public delegate void MultiViewRangeChangedHandler(object sender, long rangeA, long rangeB, int trendIndex);
    public delegate void TrendCursorChangedEvent(object sender, long cursorA, long cursorB);
    public delegate void SelectedChannelChangedEventHandler(object sender, int groupNo, int waveNo);
    public delegate void StatusPageChangedEventHandler(object sender, StatusPageType pageType);
    public delegate void AutoZoomEventHandler(object sender, bool useCursor);

    /// <summary>Picks the tags a display group shows when one tag is chosen in DisplaySettingPanel.</summary>
    public delegate List<TagInfo> SelectTagHandler(List<IDataProvider> providers, TagInfo selectedTag, LabelMode mode, int groupNo,
        MelviRix.Monitor.GetTagGroupNameHandler groupTypeFunc, bool reused);

    /// <summary>Pages of the status panel, in its tab order.</summary>
    public enum StatusPageType
    {
        Output,
        Value,
        Device,
        Calculator,
        DataFile,
        Cursor,
    }

    /// <summary>Layout of a realtime group monitor.</summary>
    public enum GroupMonitorType
    {
        Roll,
        Wave_1X1,
        Wave_2X2,
    }

    /// <summary>View of a group monitor that the client keeps between sessions (saved as JSON).</summary>
    public class GroupMonitorViewSetting
    {
        public double trendDisplayRatio = 1.0;
        public double digitalDisplayRatio = 1.0;
        public bool isAutoX;
        public bool isAutoY;
        public LabelMode labelMode = LabelMode.Number;
        public int timeMode;
        public int mainTrendMaxScale;
        public int subTrendMaxScale;
        public GroupMonitorType realtimeMonitorType = GroupMonitorType.Roll;

        public void CopyTo(GroupMonitorViewSetting other)
        {
            other.trendDisplayRatio = trendDisplayRatio;
            other.digitalDisplayRatio = digitalDisplayRatio;
            other.isAutoX = isAutoX;
            other.isAutoY = isAutoY;
            other.labelMode = labelMode;
            other.timeMode = timeMode;
            other.mainTrendMaxScale = mainTrendMaxScale;
            other.subTrendMaxScale = subTrendMaxScale;
            other.realtimeMonitorType = realtimeMonitorType;
        }
    }

    /// <summary>Colours and font size of the trend monitors, set by the client's skin.</summary>
    public static class TrendDrawingConfig
    {
        public static System.Drawing.Color Back = System.Drawing.Color.White;
        public static System.Drawing.Color Fore = System.Drawing.Color.Black;
        public static System.Drawing.Color Grid = System.Drawing.Color.Gray;
        public static System.Drawing.Color Cursor = System.Drawing.Color.Blue;
        public static System.Drawing.Color Splitter = System.Drawing.Color.Gray;
        public static System.Drawing.Color Scroll = System.Drawing.Color.DarkGray;
        public static System.Drawing.Color mark = System.Drawing.Color.Orange;
        public static int FontSize = 12;
    }

    /// <summary>A device shown on the device status page.</summary>
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string DevType { get; set; }
        public string Address { get; set; }
        public DeviceStatus Status { get; set; }
    }

    /// <summary>State of a device on the device status page (the spellings callers use).</summary>
    public enum DeviceStatus
    {
        Init,
        NotCheck,
        Ready,
        Valid,
        NORMAL = Valid,
        Busy,
        Stopped,
        DeviceOff,
        kUnknown,
    }
}
