using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// State of one value. In a scan's 2-byte status word it is the high byte; the low byte holds
    /// the alarm bits (bit i = alarm slot i). The parts spell the same state several ways; the
    /// later names are aliases of the first.
    /// </summary>
    public enum DataStatus
    {
        DataValid = 0,
        Normal = DataValid,
        OK = DataValid,
        gdfRecord = DataValid,

        DataInvalid = 1,
        InvalidData = DataInvalid,
        Fail = DataInvalid,

        DataOverMax = 2,
        Top_Over = DataOverMax,
        OverPositiveRange = DataOverMax,
        PosInf = DataOverMax,

        DataOverMin = 3,
        Bottom_Over = DataOverMin,
        OverNegativeRange = DataOverMin,
        NegInf = DataOverMin,

        DataNaN = 4,

        Burnt_Out = 5,

        NoData = 6,
        gdfNoRecord = NoData,
    }

    /// <summary>
    /// Storage codes of a value in a scan (TagInfo.dataType). The low byte is the size in bytes,
    /// 0x400 marks a floating-point value and 0x800 an unsigned integer. Integer values are kept
    /// as value × 10^decimalPoint.
    /// </summary>
    public enum DataType
    {
        /// <summary>4-byte float, the layout of trend data (2-byte status + float).</summary>
        Trend = 0x0404,
        TYPE_FLOAT = Trend,
    }

    /// <summary>
    /// Kinds of channel for ChannelInfo.type: the low 13 bits give the storage (DataType) code,
    /// 0x2000 and 0x4000 are flags.
    /// </summary>
    [Flags]
    public enum ChannelType
    {
        /// <summary>Analog input kept as a 4-byte float.</summary>
        AnalogInput = 0x0404,
        Modbus = AnalogInput,
        /// <summary>Value kept as an 8-byte double.</summary>
        CHANNEL_TYPE_DOUBLE = 0x0408,
        /// <summary>Thermocouple input.</summary>
        Tc = 0x2000,
        /// <summary>Sampled digital input.</summary>
        CHANNEL_SAMPLE_DI = 0x4000,
    }

    /// <summary>Alarm kinds held in ChannelInfo.alarmTypes.</summary>
    public enum AlarmType
    {
        NONE = 0,
        Hi = 1,
        Lo = 2,
        DHi = 3,
        DLo = 4,
        RHi = 5,
        RLo = 6,
        THi = 7,
        TLo = 8,
        PVHi = 9,
        PVLo = 10,
        DVHi = 11,
        DVLo = 12,
        DVOut = 13,
        DVIn = 14,
        SPHi = 15,
        SPLo = 16,
        OTHi = 17,
        OTLo = 18,
        ETC = 19,
    }

    /// <summary>How channels are labelled in a display.</summary>
    public enum LabelMode
    {
        Number = 0,
        Num = Number,
        ShowLogicalNo = Number,
        Comment = 1,
        TagComment = Comment,
        Name = 2,
        All = 3,
        BothDigit = All,
        Detail = 4,
        EU = 5,
        DateTime = 6,
        RECORD_NAME = 7,
        LABEL_ASSY = 8,
        ActiveNodeOnly = 9,
    }

    /// <summary>How the waves of a group share the display area (GroupSetting.zoneMode).</summary>
    public enum DisplayMode
    {
        Overlay = 0,
    }

    /// <summary>GroupSetting.zoneMode values as bytes.</summary>
    public static class AreaMode
    {
        public const byte Single = (byte)DisplayMode.Overlay;
    }

    /// <summary>DisplaySetting.timeMode values of the time axis.</summary>
    public static class TimeMode
    {
        public const int RealTime = 0;
        public const int Millisecond = 1;
        public const int Statistic = 2;
    }

    /// <summary>DisplaySetting.timeMode values of the trend graph.</summary>
    public static class TgTimeMode
    {
        public const int DATE_TIME = TimeMode.RealTime;
        public const int ELAPSED = 3;
    }

    /// <summary>Number format of a wave's digital value.</summary>
    public enum DigitFormat
    {
        EngineeringNotation = 0,
        DotOne = 1,
        F0 = 2,
        Integer = F0,
        TYPE0 = F0,
        F6 = 3,
        NUM_FORMAT_005_3 = 4,
        P_F_1 = 5,
        Physical = 6,
        StandardDecimal = 7,
        TEN_INTEGER = 8,
    }

    /// <summary>How a wave's meter is drawn.</summary>
    public enum MeterType
    {
        Normal = 0,
        NORMAL = Normal,
        NORMAL_METER = Normal,
        Indicator = 1,
        Linear = 2,
        Digital = 3,
        EU = 4,
        OneLine = 5,
        SIMPLE = 6,
        METER_BAR_H = 7,
        WaveMeter = 8,
        AutoMeterWithLogicalChNo = 9,
    }

    /// <summary>Kind and place of a wave's Y axis.</summary>
    public enum AxisType
    {
        Linear = 0,
        Normal = Linear,
        NORMAL = Linear,
        NORMAL_AXIS_LINEAR = Linear,
        Y_LINEAR = Linear,
        StandardAxis = Linear,
        Left = 1,
        ZoneLeft = 2,
        No = 3,
    }

    /// <summary>Where a Y axis title comes from.</summary>
    public enum TitleMode
    {
        Auto = 0,
        AUTO = Auto,
        AutoTitle = Auto,
        Custom = 1,
        USER_CUSTOM = Custom,
        TITLE_CHNO = 2,
    }
}
