// Stand-in for Yokogawa's MX100 communication API class DAQMX100 (with DAQMX100.dll): the members
// 003 ProxyImpl calls, each carried to the device as one line (see DAQLink.cs).
public static class DAQMX100
{
    public enum SCALE_TYPE
    {
        NONE = 0
    }

    public enum DATA_VALID
    {
        VALID = 1
    }

    public static int openMX100(byte[] address, out int errCode) { return DAQLink.Open(address, 34316, out errCode); }
    public static int closeMX100(int daqmx100) { return DAQLink.Close(daqmx100); }
    public static int measStartMX100(int daqmx100) { return DAQLink.CallInt(daqmx100, "measStartMX100"); }
    public static int measStopMX100(int daqmx100) { return DAQLink.CallInt(daqmx100, "measStopMX100"); }
    public static int toUnitSerialMX100(int daqmx100, byte[] buffer, int length) { return DAQLink.CallText(daqmx100, buffer, length, "toUnitSerialMX100"); }
    /// <summary>The FIFO's measuring interval in milliseconds.</summary>
    public static int statusFIFOIntervalMX100(int daqmx100, int fifoNo) { return DAQLink.CallInt(daqmx100, "statusFIFOIntervalMX100", fifoNo); }
    /// <summary>0: no module in that slot.</summary>
    public static int moduleTypeMX100(int daqmx100, int moduleNo) { return DAQLink.CallInt(daqmx100, "moduleTypeMX100", moduleNo); }
    public static int moduleChNumMX100(int daqmx100, int moduleNo) { return DAQLink.CallInt(daqmx100, "moduleChNumMX100", moduleNo); }
    public static int toChannelUnitMX100(int daqmx100, int chNo, byte[] buffer, int length) { return DAQLink.CallText(daqmx100, buffer, length, "toChannelUnitMX100", chNo); }
    public static int toChannelTagMX100(int daqmx100, int chNo, byte[] buffer, int length) { return DAQLink.CallText(daqmx100, buffer, length, "toChannelTagMX100", chNo); }
    public static int toChannelCommentMX100(int daqmx100, int chNo, byte[] buffer, int length) { return DAQLink.CallText(daqmx100, buffer, length, "toChannelCommentMX100", chNo); }
    public static double channelDoubleSpanMinMX100(int daqmx100, int chNo) { return DAQLink.CallDouble(daqmx100, "channelDoubleSpanMinMX100", chNo); }
    public static double channelDoubleSpanMaxMX100(int daqmx100, int chNo) { return DAQLink.CallDouble(daqmx100, "channelDoubleSpanMaxMX100", chNo); }
    public static int channelScaleTypeMX100(int daqmx100, int chNo) { return DAQLink.CallInt(daqmx100, "channelScaleTypeMX100", chNo); }
    public static int channelPointMX100(int daqmx100, int chNo) { return DAQLink.CallInt(daqmx100, "channelPointMX100", chNo); }
    public static double channelDoubleScaleMinMX100(int daqmx100, int chNo) { return DAQLink.CallDouble(daqmx100, "channelDoubleScaleMinMX100", chNo); }
    public static double channelDoubleScaleMaxMX100(int daqmx100, int chNo) { return DAQLink.CallDouble(daqmx100, "channelDoubleScaleMaxMX100", chNo); }
    /// <summary>Measures once; 0 on success.</summary>
    public static int measInstChMX100(int daqmx100, int chNo) { return DAQLink.CallInt(daqmx100, "measInstChMX100", chNo); }
    public static double dataDoubleValueMX100(int daqmx100, int chNo) { return DAQLink.CallDouble(daqmx100, "dataDoubleValueMX100", chNo); }
    public static int dataValidMX100(int daqmx100, int chNo) { return DAQLink.CallInt(daqmx100, "dataValidMX100", chNo); }
    public static int dataStatusMX100(int daqmx100, int chNo) { return DAQLink.CallInt(daqmx100, "dataStatusMX100", chNo); }
}
