using System;
using System.Collections.Generic;

namespace MelviRix.Osci
{
    /// <summary>
    /// Runs a continuous acquisition on one instrument and keeps the latest samples of each
    /// channel for the monitor: GetDataRange tells which sample numbers are held, GetData hands
    /// out one channel's raw 16-bit samples of a part of them.
    /// </summary>
    public interface IOsciController
    {
        /// <summary>Interval of the acquisition scans in milliseconds.</summary>
        int UpdateRate { get; set; }
        /// <summary>Time of sample number 0.</summary>
        DateTime StartTime { get; }

        void SetupOfflineDevice(OsciDevice device);
        bool Open(string host, OsciDeviceType devType);
        void Close();
        bool StartAcq(bool withRecord);
        bool StopAcq();
        CommStatus GetCommStatus();
        bool IsDataProviderConstructed();
        bool GetDataRange(out long startNo, out long endNo);
        bool GetData(int chIndex, long startNo, long endNo, out bool transLost, out byte[] data);
        bool SetRange(List<OsciChannel> newRanges);
        bool SendCmdList(string host, List<CalibChannelSet> cmdList);
        bool TurnDevLcdOn(OsciDeviceType devType, string host);
        bool TurnDevLcdOff(OsciDeviceType devType, string host);
    }
}
