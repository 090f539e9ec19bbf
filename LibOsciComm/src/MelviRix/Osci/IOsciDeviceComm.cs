using System;
using System.Collections.Generic;

namespace MelviRix.Osci
{
    /// <summary>
    /// The link to one oscilloscope or power analyser. Open/Close frame each use; ReceiveSetting
    /// fills Device from the instrument and SendSetting writes Device to it. While it acquires,
    /// ExecLatch fixes how far the record has come, GetLatchCount reads that sample count, and
    /// GetRawData reads one channel's 16-bit little-endian samples between two latch counts.
    /// </summary>
    public interface IOsciDeviceComm
    {
        OsciDevice Device { get; set; }

        bool Open(string host);
        void Close();

        DateTime GetDeviceTime();
        bool SaveData();
        bool SetRecordToHD();
        bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels);
        bool ReceiveSetting();
        bool SendInitSetting();
        bool SendSetting();
        bool TestCommand(string cmd, out string buf);
        bool TestSendCommand(string cmd);
        bool GetDevStatus(out bool isAcq, out bool isRec);
        bool StartAcq();
        bool StopAcq();
        bool StartRec();
        bool StopRec();
        bool TurnLcdOn(string host);
        bool TurnLcdOff(string host);
        bool GetAcqStartTime(out DateTime startTime);
        bool ExecLatch();
        bool GetLatchCount(out long count);
        bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount);
        bool SetupMode();
        bool SetRange(List<OsciChannel> newRanges);
        int GetStatusCondition();
        bool GetConditionBit(int condition, int i);
        bool IsRunning();
        bool SendCmdList(string host, List<CalibChannelSet> cmdList);
    }
}
