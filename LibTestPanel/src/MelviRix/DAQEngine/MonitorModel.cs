using MelviRix.Osci;

namespace MelviRix.DAQEngine
{
    /// <summary>
    /// Unlike EventHandler, the handler reports success through its return value and gives back the
    /// time the job finished through an out parameter.
    /// </summary>
    public delegate bool EventJobHandler(object sender, out System.DateTime jobDoneTime);

    /// <summary>
    /// A model is in exactly one of these states, which IsStopped, IsMonitoring and IsRecording
    /// report.
    /// </summary>
    public enum RunStatus
    {
        Stopped = 0,

        Monitoring = 1,

        Recording = 2,
    }

    #region IMonitorDataModel
    public interface IMonitorDataModel
    {
        EventJobHandler OnDataProviderReadyEvent
        {
            get; set;
        }
        EventJobHandler OnDataUpdatedEvent
        {
            get; set;
        }

        /// <summary>
        /// Plain events with no return value, in contrast to the two EventJobHandler properties
        /// above.
        /// </summary>
        System.EventHandler OnDataSplitEvent
        {
            get; set;
        }
        System.EventHandler OnDeviceStatusChangedEvent
        {
            get; set;
        }

        /// <summary>
        /// Initialize monitor model.
        /// </summary>
        /// <param name="hostName">browse host name</param>
        /// <param name="deviceType">device type</param>
        /// <param name="workfolder">working folder</param>
        /// <param name="updateRate">monitor update rate(ms)</param>
        /// <param name="fileSampleRate">Data file sample rate</param>
        /// <param name="splitDataMinutes">split data time interval</param>
        /// <param name="usePCTime">use only pc time or not</param>
        void Setup(string hostName, OsciDeviceType deviceType, string workFolder, int updateRate, int fileSampleRate = 100, int splitDataMinutes = 30, bool usePCTime = false);

        /// <summary>
        /// recv open device setting info.
        /// </summary>
        /// <param name="dev">device setting info.</param>
        /// <returns>true or false</returns>
        bool RecvDeviceSetting(out OsciDevice dev);

        /// <summary>
        /// Replaces the device description the model works with, as opposed to RecvDeviceSetting,
        /// which reads it from the instrument.
        /// </summary>
        void UpdateDevice(OsciDevice dev);

        /// <summary>
        /// get browse host name.
        /// </summary>
        /// <returns>host name</returns>
        string GetOsciHost();

        /// <summary>
        /// current work folder.
        /// </summary>
        string GetWorkFolder();

        /// <summary>
        /// get open device information.
        /// </summary>
        OsciDevice GetDevice();

        /// <summary>
        /// device type
        /// </summary>
        /// <returns>SL1000 or DL850</returns>
        OsciDeviceType GetDeviceType();

        /// <summary>
        /// split data time
        /// </summary>
        /// <returns>split data time</returns>
        int GetSplitDataNum();

        /// <summary>
        /// start monitor.
        /// </summary>
        /// <returns>true or false.</returns>
        bool StartMonitor();

        /// <summary>
        /// stop monitor.
        /// </summary>
        void StopMonitor();

        /// <summary>
        /// start record
        /// </summary>
        bool StartRecord(string fullFilePath, long startDataNo, int splitDataMinutes);

        /// <summary>
        /// postAction is passed in so the caller can choose what runs once recording has stopped.
        /// </summary>
        bool StopRecord(System.Action postAction);

        /// <summary>
        /// Besides starting the recording, gives back through out parameters the first data number
        /// and the file path that were used.
        /// </summary>
        bool StartRecordLVRT(System.Collections.Generic.List<int> tagIndexs, 
            string fullFilePath, int splitDataMinutes, 
            out long lvrtStartNo, out string filePath);

        bool StopRecordLVRT(System.Action postAction);

        MelviRix.Data.Core.IDataProvider GetDataProvider();

        MelviRix.Data.Core.DisplaySetting GetDisplaySetting();

        void SetDisplaySetting(MelviRix.Data.Core.DisplaySetting setting);
        
        MelviRix.Osci.CommStatus GetCommStatus();

        bool IsMonitoring();

        bool IsRecording();

        bool IsStopped();

        double GetRecordTime();

        long GetRecordDataNum();

        bool SetRange(System.Collections.Generic.List<OsciChannel> newRanges);

        void SetFileSampleRate(int fileSampleRate);

        /// <summary>
        /// Both LCD calls take their own device type and host, so they do not depend on what Setup
        /// was given.
        /// </summary>
        bool TurnDevLcdOn(OsciDeviceType devType, string host);

        bool TurnDevLcdOff(OsciDeviceType devType, string host);

        bool SendCmdList(string host, System.Collections.Generic.List<MelviRix.Osci.CalibChannelSet> cmdList);

        IOsciController GetController();
    }
    #endregion
}
