namespace MelviRix.Osci
{
    /// <summary>
    /// Oscilloscope and power-analyser models. The first nine keep the implicit values 032
    /// (MelviRix.Power.Base) stored them with; the others follow. The later names are the
    /// spellings other callers use for the same models.
    /// </summary>
    public enum OsciDeviceType
    {
        None,
        SL1000,
        DL350,
        DPO4054B,
        DL850,
        TestData,
        WT5000,
        DL950,
        WDFView,
        PICO2000,
        DLM,

        Pico = PICO2000,
        DL750P = DL850,
        PLife8 = DL950,
        Tek = DPO4054B,
        SwissMeas_GLP = DPO4054B,
        MelviRix_PEHS = DLM,
        DEV_SDS1000X = DL850,
        DEV_SDS5000X = DL350,
        DEV_SDS2000X = SL1000,
        DEV_SDS1000CML = WT5000,
        DEV_SDS2000CML = DL950,
    }

    /// <summary>
    /// State of the link to the instrument. The first five are 032's channel states, the others
    /// the controllers' acquisition states.
    /// </summary>
    public enum CommStatus
    {
        None,
        NotOpen,
        Normal,
        Error,
        End,
        Offline,
        Unavailable,
        Ready,
        Busy,
        NoRespons,
        CommFailed,

        COMM_FAILURE = CommFailed,
    }

    /// <summary>
    /// A range setting a calibration command changes (032's names, and the WT5000 command names
    /// of 044's simulated device for the same four).
    /// </summary>
    public enum CalibProperty
    {
        URange,
        IRange,
        IExtRatio,
        IResistance,
        IProbeRatio,
        Synchronize,
        Pll,
        LineFilter,
        Wiring,

        VoltageRange1200V = URange,
        CurrentRange40A = IRange,
        ExternalCurrentRange1V = IExtRatio,
        ExternalCurrentRange40mV = IResistance,
    }

    /// <summary>
    /// Channel range in millivolts (the value), ascending. RT_ names are the power analysers'
    /// spellings, Range names the recorders'; RangeType.Invalid sorts after all of them.
    /// </summary>
    public enum RangeType
    {
        Invalid = -1,
        NoRange = 0,
        RT_AUTO = 1,
        Range2mV = 2,
        Range5mV = 5,
        Range10mV = 10,
        Range20mV = 20,
        Range50mV = 50,
        RT_100V = 100,
        RT_200V = 200,
        RT_500V = 500,
        RT_1000V = 1000,
        RT_1500V = 1500,
        RT_2000V = 2000,
        RT_3000V = 3000,
        RT_5000V = 5000,
        RT_6000V = 6000,
        RT_10000V = 10000,
        RT_15000V = 15000,
        RT_20000V = 20000,
        RT_30000V = 30000,
        RT_50000V = 50000,
        RT_60000V = 60000,
        RT_100000V = 100000,
        RT_150000V = 150000,
        RT_200000V = 200000,
        RT_300000V = 300000,
        RT_500000V = 500000,
        RT_600000V = 600000,
        RT_1000000V = 1000000,
        x1000V_7B = 1000001,
        x1000V_1000 = 1000002,
        RT_2000000V = 2000000,
        x1500_15 = 2000001,

        Range1mV = RT_AUTO,
        Range100mV = RT_100V,
        Range200mV = RT_200V,
        Range500mV = RT_500V,
        Range1000mV = RT_1000V,
        Range1 = RT_1000V,
        Range2V = RT_2000V,
        Range2 = RT_2000V,
        Range5V = RT_5000V,
        Range10V = RT_10000V,
        Range20V = RT_20000V,
        Range50V = RT_50000V,
        Range100V = RT_100000V,
        Range200V = RT_200000V,
        Range500V = RT_500000V,
        Range1000V = RT_1000000V,
        Range2000V = RT_2000000V,
        Range200uV = NoRange,
        Range500uV = NoRange,
    }

    /// <summary>Input coupling (DC1M: DC at 1 MOhm, DC50: DC at 50 Ohm).</summary>
    public enum CouplingMode
    {
        AC,
        DC,
        GND,
        DC50,

        DC1M = DC,
    }

    /// <summary>Probe ratio; negative values are current probes (A per V).</summary>
    public enum ProbeType
    {
        Voltage1x = 1,
        Voltage10x = 10,
        Voltage100x = 100,
        Voltage1000x = 1000,
        Current1x = -1,
        Current10x = -10,
        Current100x = -100,
    }

    /// <summary>Channel condition of an OR trigger.</summary>
    public enum OrTriggerType
    {
        NotUsed,
        RisingEdge,
        FallingEdge,
        LevelEnter,
        LevelExit,

        None = NotUsed,
        DropEdge = FallingEdge,
        Inward = LevelEnter,
        Outward = LevelExit,
    }

    /// <summary>Channel condition of an AND trigger.</summary>
    public enum AndTriggerType
    {
        NotUsed,
        H,
        L,
        LevelEnter_L,
        LevelExit_L,

        None = NotUsed,
        High = H,
        Low = L,
        Inward = LevelEnter_L,
        Outward = LevelExit_L,
    }

    /// <summary>How the channel triggers combine.</summary>
    public enum MultiLogicType
    {
        None,
        Or,
        And,

        Invalid = -1,
    }

    /// <summary>How samples leave the instrument.</summary>
    public enum AcquisitionModeType
    {
        /// <summary>Read back from the acquisition memory with latches while it runs.</summary>
        LATCH_AQ,
        /// <summary>Streamed in blocks as they are taken.</summary>
        BULK_TRANSFER_AQ,
        /// <summary>One triggered record.</summary>
        SINGLE_AQ,
    }

    /// <summary>Kind of a channel's data (ChannelInfo.type).</summary>
    public enum ChType
    {
        AI = 0,
    }

    /// <summary>
    /// Wiring of a power-analyser element group. WRT_ names are the canonical ones (text after
    /// "_" is what 032 shows); the others are 032's other spellings of the same wirings.
    /// </summary>
    public enum WiringType
    {
        WRT_1,
        WRT_2,
        WRT_3P3W2M,
        WRT_3P4W,
        WRT_3P3W3M,
        WIRING_1P3WEOU,
        WIRING_1P3W3M,
        WIRING_3P3WDABC,
        WIRING_2P2W,

        x1P2W = WRT_1,
        x1P3W = WRT_2,
        x3P3W = WRT_3P3W2M,
        x3P4W = WRT_3P4W,
        x3V3A3A = WRT_3P3W3M,
        WIRING_1P2W = WRT_1,
        Wiring1P = WRT_1,
        Wiring2P3W = WRT_2,
        Wiring2P2W = WIRING_2P2W,
        Wiring3P3W = WRT_3P3W2M,
        Wiring3P4W = WRT_3P4W,
    }

    /// <summary>Line filter bandwidth.</summary>
    public enum BWidth
    {
        FULL,
        BW_50Hz,
        BW_100Hz,
        BW_200Hz,
        BW_400Hz,
        BW_500Hz,
        BW_800Hz,
        BW_1kHz,
        BW_1_6kHz,
        BW_2kHz,
        BW_3_2kHz,
        BW_5kHz,
        BW_6_4kHz,
        BW_10kHz,
        BW_12_8kHz,
        BW_20kHz,
        BW_40kHz,
        BW_50kHz,
        BW_100kHz,
        BW_1MHz,
    }

    /// <summary>Shunt of a current input, by resistance in units of 0.1 Ohm.</summary>
    public enum IResistance
    {
        R10 = 10,
        R15 = 15,
        R50 = 50,
        R100 = 100,

        Shunt_1A = R10,
        Shunt_1_5A = R15,
        Shunt_5A = R50,
        Shunt_10A = R100,
    }

    /// <summary>Number of phases of the supply (the value).</summary>
    public enum PhaseTypes
    {
        S1 = 1,
        S3 = 3,
    }

    /// <summary>Number of phases of the supply (the value).</summary>
    public enum PhaseSystemType
    {
        Single = 1,
        Three = 3,
    }

    /// <summary>Power-analyser input element modules (WT5000 modules start with x).</summary>
    public enum ElementModuleType
    {
        None,
        x5A150V,
        x165A150V,
        x550A150V,
    }

    /// <summary>How a current is connected to its input.</summary>
    public enum IConType
    {
        Direct,
        Sensor,
        Probe,
    }

    /// <summary>Apparent power formula of a power analyser (shown as "U * I").</summary>
    public enum SFunctionType
    {
        Urms_Irms,
        Umean_Imean,
        Udc_Idc,
        Umean_Irms,
        Urmean_Irmean,
    }

    /// <summary>Fixed instrument limits.</summary>
    public static class CommonDevParams
    {
        /// <summary>Longest record time of a DL850 in seconds (one day).</summary>
        public const long RecordTime850 = 86400;
        /// <summary>Longest record time of a DL350 in seconds (twelve hours).</summary>
        public const long RecordTime350 = 43200;
    }

    /// <summary>One calibration command for one channel; the value is kept as text.</summary>
    public class CalibChannelSet
    {
        public int ChIndex { get; set; }
        public CalibProperty CmdType { get; set; }
        public string Value { get; set; }

        public CalibChannelSet()
        { }
    }
}
