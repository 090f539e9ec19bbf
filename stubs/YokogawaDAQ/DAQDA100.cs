// Stand-in for Yokogawa's DA100 communication API class DAQDA100 (with DAQDA100.dll): the members
// 003 ProxyImpl calls, each carried to the device as one line (see DAQLink.cs).
public static class DAQDA100
{
    public static int openDA100(byte[] address, out int errCode) { return DAQLink.Open(address, 34150, out errCode); }
    public static int closeDA100(int daqda100) { return DAQLink.Close(daqda100); }
    /// <summary>The measuring interval in seconds.</summary>
    public static double unitIntervalDA100(int daqda100) { return DAQLink.CallDouble(daqda100, "unitIntervalDA100"); }
    public static int unitValidDA100(int daqda100, int unitNo) { return DAQLink.CallInt(daqda100, "unitValidDA100", unitNo); }
    /// <summary>0: no module in that slot.</summary>
    public static int moduleCodeDA100(int daqda100, int unitNo, int moduleNo) { return DAQLink.CallInt(daqda100, "moduleCodeDA100", unitNo, moduleNo); }
    public static int channelStatusDA100(int daqda100, int chType, int chNo) { return DAQLink.CallInt(daqda100, "channelStatusDA100", chType, chNo); }
    public static int toChannelUnitDA100(int daqda100, int chType, int chNo, byte[] buffer, int length) { return DAQLink.CallText(daqda100, buffer, length, "toChannelUnitDA100", chType, chNo); }
    public static int channelPointDA100(int daqda100, int chType, int chNo) { return DAQLink.CallInt(daqda100, "channelPointDA100", chType, chNo); }
    /// <summary>Measures once; 0 on success.</summary>
    public static int measInstChDA100(int daqda100, int chType, int chNo) { return DAQLink.CallInt(daqda100, "measInstChDA100", chType, chNo); }
    public static double dataDoubleValueDA100(int daqda100, int chType, int chNo) { return DAQLink.CallDouble(daqda100, "dataDoubleValueDA100", chType, chNo); }
    public static int dataStatusDA100(int daqda100, int chType, int chNo) { return DAQLink.CallInt(daqda100, "dataStatusDA100", chType, chNo); }
}
