/*
 * Streams sampled channel data from an acquisition device into an in-memory buffer on a periodic
 * scan and, while recording, thins it into a chain of split data files. Setup picks the
 * communication object and split size, and StartMonitor opens a controller and starts the scan
 * thread. Each scan fetches the device's newest sample range for every channel, appends it to
 * memDataProvider, and hands the same bytes to UpdateFileOnScan. Recording state lives in
 * fileDataProvider, recordStartNo and recordDataNo. A full file is closed on a background worker
 * while the next one takes over. A shared lock guards the status, the pending PC-time sync and the
 * appends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Log;
using MelviRix.Osci;

namespace MelviRix.DAQEngine;

public class FastMonitorDataModel : IMonitorDataModel
{
    /// <summary>
    /// Guards status changes, the pending syncPCTime value and the appends to the memory and file
    /// providers, which run on the scan thread while callers start or stop recording.
    /// </summary>
    private object lockObject;
    protected string osciHost;
    protected string workFolder;
    protected OsciDevice device;
    protected OsciDeviceType deviceType;
    /// <summary>
    /// Number of file samples per split file, derived in Setup, StartRecord and StartRecordLVRT as
    /// fileSampleRate * 1000 * minutes * 60, in int arithmetic.
    /// </summary>
    protected int splitDataNum;
    protected int fileSampleRate;
    protected int splitDataMinutes;
    private ScanThread updateDataThread = new ScanThread();
    private string recordDataFolder;
    private string recordDataFile;
    protected int lvrtSampleRate = 20;
    /// <summary>
    /// When non-empty, recording writes only these channels and the size-based file split is not
    /// done.
    /// </summary>
    protected List<int> lvrtTagIndexs = new List<int>();
    /// <summary>
    /// Counts scans so the communication status is polled on every tenth one; StopMonitor resets
    /// it.
    /// </summary>
    protected long timerCount;
    protected MemDataProvider memDataProvider;
    public string DataFileFullPath { get; set; } = "";

    public string RecordingFileFullPath { get; private set; } = "";

    protected WVFFileDataProvider fileDataProvider;
    /// <summary>
    /// Reset to 1 by StartRecord; file numbering itself comes from the trailing number in
    /// DataFileFullPath.
    /// </summary>
    protected int dataFileNo = 1;
    protected DisplaySetting displaySetting;
    /// <summary>
    /// Memory sample number at which the current file's first sample was taken; SplitDataFile
    /// advances it and the scan uses it to cap each read.
    /// </summary>
    protected long recordStartNo;
    /// <summary>
    /// File sample position where the next decimated append goes; it is moved to the file's NextNo
    /// after every scan's appends.
    /// </summary>
    protected long recordDataNo;
    public IOsciController controller;
    protected IOsciDeviceComm comm;
    protected RunStatus status;
    protected CommStatus osciCommStatus;
    protected int updateRate;
    protected bool usePCTime;
    /// <summary>
    /// DateTime.MinValue means no sync is pending; SyncDataProvider sets a time and the next scan
    /// consumes it and puts the sentinel back.
    /// </summary>
    protected DateTime syncPCTime = DateTime.MinValue;
    /// <summary>
    /// Offset between the device's sample numbers and memDataProvider's numbers after a PC-time
    /// rebuild; device number minus this gives the memory number.
    /// </summary>
    protected long diffDataNum;
    public EventHandler DataMissedEvent;
    /// <summary>
    /// Cleared when data is lost with the device not responding; OnScan then does nothing until
    /// StartMonitor sets it again.
    /// </summary>
    private bool noError = true;

    public FastMonitorDataModel()
    {
        this.lockObject = new object();
        // The scan thread fires every 50 ms; each firing runs one UpdateDataOnScan.
        this.updateDataThread.Interval = new TimeSpan(0, 0, 0, 0, 50);
        this.timerCount = 0;
        // Starts with a default layout of 50 groups; ConstructDisplaySetting later fills group 0
        // from the channel list.
        this.displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
        this.displaySetting.dimensionAutoConvert = true;
        this.osciHost = "";
        this.workFolder = "";
        this.device = null;
        this.OnDataProviderReadyEvent = null;
        this.OnDataUpdatedEvent = null;
        this.OnDataSplitEvent = null;
        this.OnDeviceStatusChangedEvent = null;
        this.recordDataFolder = "";
        this.recordDataFile = "";
    }

    /// <summary>
    /// The rate is only handed on to a WT5000 controller in StartMonitor.
    /// </summary>
    public void SetUpdateRate(int rate)
    {
        this.updateRate = rate;
    }

    public EventJobHandler OnDataProviderReadyEvent { get; set; }

    public EventJobHandler OnDataUpdatedEvent { get; set; }

    public EventHandler OnDataSplitEvent { get; set; }

    public EventHandler OnDeviceStatusChangedEvent { get; set; }

    /// <summary>
    /// Must run before RecvDeviceSetting or StartMonitor, since it creates the comm object and the
    /// split size they rely on.
    /// </summary>
    public void Setup(string hostName, OsciDeviceType deviceType, string workFolder, int interval, int fileSampleRate = 100, int splitDataMinutes = 1, bool usePCTime = false)
    {
        this.device = null;
        this.osciHost = hostName;
        this.deviceType = deviceType;
        this.workFolder = workFolder;
        this.updateRate = interval;
        // A zero interval falls back to 200.
        if (this.updateRate == 0)
        {
            this.updateRate = 200;
        }
        // Each call adds the handler once more to the scan event.
        this.updateDataThread.OnScan += this.OnScan;
        this.comm = null;
        // Device types not listed here leave comm null.
        if (deviceType == OsciDeviceType.SL1000)
        {
            this.comm = new SL1000Comm();
        }
        else if (deviceType == OsciDeviceType.DL850)
        {
            this.comm = new DL850Comm();
        }
        else if (deviceType == OsciDeviceType.DL350)
        {
            this.comm = new DL350Comm();
        }
        else if (deviceType == OsciDeviceType.WT5000)
        {
            this.comm = new WT5000Comm();
        }
        else if (deviceType == OsciDeviceType.DL950)
        {
            this.comm = new DL950Comm();
        }
        else if (deviceType == OsciDeviceType.PICO2000)
        {
            this.comm = new PICO2000Comm();
        }
        else if (deviceType == OsciDeviceType.TestData)
        {
            this.comm = new TestDataComm();
        }
        this.splitDataMinutes = splitDataMinutes;
        this.fileSampleRate = fileSampleRate;
        // For example fileSampleRate 100 and splitDataMinutes 1 give 100 * 1000 * 1 * 60 =
        // 6,000,000 file samples per file; the product must stay below int.MaxValue.
        this.splitDataNum = fileSampleRate * 1000 * splitDataMinutes * 60;
        this.usePCTime = usePCTime;
    }

    private void OnScan(DateTime time, bool skip)
    {
        // After a fatal data loss the scan also stops polling the device status, because that
        // polling lives inside UpdateDataOnScan.
        if (noError) UpdateDataOnScan();
    }

    public void SetFileSampleRate(int fileSampleRate)
    {
        // Does not recompute splitDataNum; that happens on the next StartRecord or
        // StartRecordLVRT.
        this.fileSampleRate = fileSampleRate;
    }

    /// <summary>
    /// Reads the settings through comm and, on success, stores the device it reports as the one
    /// used by later monitoring; dev stays null on failure.
    /// </summary>
    public bool RecvDeviceSetting(out OsciDevice dev)
    {
        dev = null;
        var ok = this.RecvSetting(this.osciHost);
        if (ok)
        {
            dev = this.comm.Device;
            this.UpdateDevice(dev);
        }
        return ok;
    }

    public void UpdateDevice(OsciDevice dev)
    {
        this.device = dev;
    }

    public string GetOsciHost()
    {
        return this.osciHost;
    }

    public string GetWorkFolder()
    {
        return this.workFolder;
    }

    public OsciDevice GetDevice()
    {
        return this.device;
    }

    public OsciDeviceType GetDeviceType()
    {
        return deviceType;
    }

    public int GetSplitDataNum()
    {
        return this.splitDataNum;
    }

    public IOsciController GetController()
    {
        return this.controller;
    }

    /// <summary>
    /// Resets the memory buffer, the PC-time sync and the offset, so the first scan after a start
    /// rebuilds memDataProvider from the device's current start time. Status becomes Monitoring and
    /// the scan thread starts only after Open and StartAcq both succeed.
    /// </summary>
    public bool StartMonitor()
    {
        noError = true;
        this.memDataProvider = null;
        this.syncPCTime = DateTime.MinValue;
        this.diffDataNum = 0L;
        this.osciCommStatus = CommStatus.Offline;
        if (this.deviceType == OsciDeviceType.WT5000)
        {
            this.controller = new WT5000Controller();
            this.controller.UpdateRate = this.updateRate;
        }
        else
        {
            this.controller = new OsciController(null);
        }
        // The device read by RecvDeviceSetting is handed to the controller before Open.
        this.controller.SetupOfflineDevice(this.device);
        var ok = this.controller.Open(this.osciHost, this.deviceType);
        if (ok)
        {
            ok = this.controller.StartAcq(false);
        }
        if (ok)
        {
            lock (this.lockObject)
            {
                this.SetStatus(RunStatus.Monitoring);
            }
            this.updateDataThread.Start();
        }
        return ok;
    }

    /// <summary>
    /// Stops and closes the controller before the scan thread, then marks the model Stopped and
    /// writes the display layout to the work folder.
    /// </summary>
    public void StopMonitor()
    {
        this.timerCount = 0;
        if (this.controller != null)
        {
            this.controller.StopAcq();
            this.controller.Close();
            this.UpdateDeviceStatusList();
        }
        this.updateDataThread.Stop();

        lock (this.lockObject)
        {
            this.SetStatus(RunStatus.Stopped);
        }
        this.SaveDisplaySetting();
    }

    /// <summary>
    /// Starts a new recording chain at memory sample startDataNo, resetting the split size and
    /// clearing any LVRT channel selection so all channels are recorded. If the model was stopped,
    /// monitoring is started first.
    /// </summary>
    public bool StartRecord(string fullFilePath, long startDataNo, int splitDataMinutes)
    {
        byte[] data = default;

        this.splitDataMinutes = splitDataMinutes;
        this.splitDataNum = this.fileSampleRate * 1000 * splitDataMinutes * 60;
        this.dataFileNo = 1;
        // A fresh empty list makes AppendFile take the all-channels path and re-enables size-based
        // splitting.
        this.lvrtTagIndexs = new List<int>();
        this.DataFileFullPath = fullFilePath;
        var ok = true;
        if (this.IsStatus(RunStatus.Stopped))
        {
            ok = this.StartMonitor();
        }
        // Until the first scan builds the memory buffer, that scan starts the recording itself.
        if (ok && this.memDataProvider != null)
        {
            lock (this.lockObject)
            {
                ok = this.CreateRecordFile(startDataNo);
                if (ok)
                {
                    this.SetStatus(RunStatus.Recording);
                }

                // Samples from startDataNo up to the last one already in memory are copied into
                // the new file at once, so the file covers what arrived before recording started;
                // e.g. startDataNo 0 and NextNo 500 copy samples 0 to 499.
                var endDataNo = this.memDataProvider.NextNo;
                if (endDataNo > startDataNo)
                {
                    var allData = new byte[this.memDataProvider.TagNum][];

                    for (var i = 0; ok && i < this.memDataProvider.TagNum; i++)
                    {
                        // Reads the buffered range channel by channel; each channel's bytes go to
                        // the matching slot of allData.
                        this.memDataProvider.GetData(i, startDataNo, endDataNo - 1, out data);
                        allData[i] = data;
                    }

                    if (ok)
                    {
                        this.UpdateFileOnScan(startDataNo, endDataNo - 1, allData);
                    }
                }
            }
        }
        return ok;
    }

    /// <summary>
    /// Status drops back to Monitoring at once, so later scans stop writing to the file, while the
    /// file itself is closed in the background and postAction runs afterwards.
    /// </summary>
    public bool StopRecord(Action postAction)
    {
        lock (this.lockObject)
        {
            this.SaveDisplaySetting();
            this.StopRecordAsync(postAction);
        }
        return true;
    }

    /// <summary>
    /// Records only the given channel indices into a new file whose first sample is the next memory
    /// sample; lvrtStartNo returns that memory number and filePath the file opened.
    /// </summary>
    public bool StartRecordLVRT(List<int> tagIndexs, string fullFilePath, int splitDataMinutes, out long lvrtStartNo, out string filePath)
    { 
        filePath = "";
        // The list is kept by reference, so the caller's list decides which channels are written.
        this.lvrtTagIndexs = tagIndexs;
        this.splitDataMinutes = splitDataMinutes;
        this.splitDataNum = this.fileSampleRate * 1000 * splitDataMinutes * 60;
        {
            var folderName = Path.GetDirectoryName(fullFilePath);
            this.recordDataFile = Path.GetFileNameWithoutExtension(fullFilePath);
            this.recordDataFolder = Path.Combine(folderName, this.recordDataFile);
            CreateFolder(this.recordDataFolder);
        }
        // Needs memDataProvider to exist, since the file's start number is taken from it.
        var ok = this.CreateLVRTFile(tagIndexs, DateTime.Now, out lvrtStartNo, out filePath);
        if (ok)
        {
            this.SetStatus(RunStatus.Recording);
        }
        return ok;
    }

    public bool StopRecordLVRT(Action postAction)
    {
        // Unlike StopRecord, this does not save the display layout and does not take the lock.
        this.StopRecordAsync(postAction);
        return true;
    }

    public bool TurnDevLcdOn(OsciDeviceType devType, string host)
    {
        return this.controller.TurnDevLcdOn(devType, host);
    }

    public bool TurnDevLcdOff(OsciDeviceType devType, string host)
    {
        return this.controller.TurnDevLcdOff(devType, host);
    }

    public IDataProvider GetDataProvider()
    {
        return this.memDataProvider;
    }

    public DisplaySetting GetDisplaySetting()
    {
        return this.displaySetting;
    }

    /// <summary>
    /// Memory numbering starts at zero for this model, so the offset reported is always 0.
    /// </summary>
    public long GetOffsetDataNo()
    {
        return 0L;
    }

    public void SetDisplaySetting(DisplaySetting setting)
    {
        this.displaySetting = setting;
    }

    public CommStatus GetCommStatus()
    {
        return this.controller.GetCommStatus();
    }

    public bool IsMonitoring()
    {
        return this.IsStatus(RunStatus.Monitoring);
    }

    public bool IsRecording()
    {
        return this.IsStatus(RunStatus.Recording);
    }

    public bool IsStopped()
    {
        return this.IsStatus(RunStatus.Stopped);
    }

    /// <summary>
    /// Seconds covered by the open file: (NextNo - 1) times the file interval, e.g. NextNo 100001
    /// at 0.00001 s gives 1.0 s. Outside recording it is 0.
    /// </summary>
    public double GetRecordTime()
    {
        var ret = 0.0;
        if (this.IsRecording() && this.fileDataProvider != null)
        {
            ret = (this.fileDataProvider.NextNo - 1) * fileDataProvider.Interval;
        }
        return ret;
    }

    /// <summary>
    /// Reports the file's sample count while recording and 0 otherwise.
    /// </summary>
    public long GetRecordDataNum()
    {
        var ret = 0L;
        if (this.IsRecording() && this.fileDataProvider != null)
        {
            ret = this.fileDataProvider.FileDataNum;
        }
        return ret;
    }

    /// <summary>
    /// Opens the controller just for this call and closes it afterwards, whether or not Open or
    /// SetRange succeeded.
    /// </summary>
    public bool SetRange(List<OsciChannel> newRanges)
    {
        var ok = this.controller.Open(this.osciHost, this.deviceType);
        if (ok)
        {
            ok = this.controller.SetRange(newRanges);
        }
        this.controller.Close();
        return ok;
    }

    /// <summary>
    /// Same open, send, close pattern as SetRange; the host passed to the controller call is the
    /// argument, while Open uses the configured host.
    /// </summary>
    public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
    {
        var ok = this.controller.Open(this.osciHost, this.deviceType);
        if (ok)
        {
            ok = this.controller.SendCmdList(host, cmdList);
        }
        this.controller.Close();
        return ok;
    }

    /// <summary>
    /// Only stores the time; the scan thread picks it up and rebuilds the buffer, so the rebuild
    /// happens on that thread.
    /// </summary>
    public void SyncDataProvider(DateTime syncTime)
    {
        lock (this.lockObject)
        {
            this.syncPCTime = syncTime;
        }
    }

    /// <summary>
    /// Rebuilds the memory buffer with its origin at the given PC time and works out diffDataNum so
    /// device sample numbers map onto the new numbering. If a file path is set, any open file is
    /// closed in the background and recording restarts at memory sample 0.
    /// </summary>
    private void ReconstructMemDataProvider(DateTime startTime, long startNo, long endNo)
    {
        // Example: sync time 2.5 s ago at an interval of 0.000001 s gives device start 2,500,000;
        // with endNo 3,000,000 diffDataNum is 500,000, so device sample 3,000,000 lands at memory
        // number 2,500,000.
        var ctrlStartedSecond = DateTime.Now - startTime;
        var deviceStartDataNo = (int)(ctrlStartedSecond.TotalSeconds / this.memDataProvider.Interval);
        diffDataNum = endNo - deviceStartDataNo;
        // A negative offset is clamped to zero.
        if (diffDataNum < 0) diffDataNum = 0;
        // The old buffer's Interval is read above before this line replaces it.
        this.memDataProvider = this.CreateMemDataProvider(this.device, startTime, 0, 5000000);
        this.ConstructDisplaySetting();
        if (this.OnDataProviderReadyEvent != null)
        {
            this.OnDataProviderReadyEvent(this, out DateTime dummyTime);
        }
        
        if (!string.IsNullOrEmpty(DataFileFullPath))
        {
            if (this.IsStatus(RunStatus.Recording) && this.fileDataProvider != null)
            {
                CloseDataFileAsync(this.fileDataProvider, () =>
                {
                    this.OnDataSplitEvent?.Invoke(false, null);
                });
            }
            // StartRecord resets the split size, the file number and the LVRT selection before
            // creating the new file.
            this.StartRecord(this.DataFileFullPath, 0, splitDataMinutes);
        }
    }

    protected void SetStatus(RunStatus status)
    {
        this.status = status;
    }

    protected bool IsStatus(RunStatus status)
    {
        return (this.status == status);
    }
                     
    /// <summary>
    /// Raises OnDeviceStatusChangedEvent with the new CommStatus as sender only when it differs
    /// from the last one seen, so repeated polls of the same state raise nothing.
    /// </summary>
    private void UpdateDeviceStatusList()
    {
        var newStatus = this.controller.GetCommStatus();
        if (newStatus != this.osciCommStatus)
        {
            this.osciCommStatus = newStatus;
            if (this.OnDeviceStatusChangedEvent != null)
            {
                this.OnDeviceStatusChangedEvent(newStatus, null);
            }
        }
    }

    /// <summary>
    /// Builds a buffer with one tag per device channel, sampled at the device's channel rate; e.g.
    /// 1,000,000 samples per second gives an interval of 0.000001 s.
    /// </summary>
    private WVFFileDataProvider CreateMemDataProvider(OsciDevice dev, DateTime time, long originNo = 0, int maxDataNum = 2000000)
    {
        var tagInfos = new List<TagInfo>();
        for (var i = 0; i < dev.Channels.Count; i++)
        {
            tagInfos.Add(Convert(i, dev.Channels[i]));
        }
        var chScales = GetChScales(dev);
        var chOffsets = GetChOffsets(dev);
        var interval = 1.0 / dev.GetChannelsSampleRate();
        return new WVFFileDataProvider(tagInfos, originNo, time, interval, maxDataNum, chScales, chOffsets);
    }

    /// <summary>
    /// File providers run at fileSampleRate * 1000 samples per second; e.g. 100 gives an interval
    /// of 0.00001 s, so with a memory interval of 0.000001 s every tenth memory sample goes into
    /// the file.
    /// </summary>
    private WVFFileDataProvider CreateFileDataProvider(OsciDevice dev, DateTime time)
    {
        var tagInfos = new List<TagInfo>();
        for (var i = 0; i < dev.Channels.Count; i++)
        {
            tagInfos.Add(Convert(i, dev.Channels[i]));
        }
        var chScales = GetChScales(dev);
        var chOffsets = GetChOffsets(dev);
        var interval = 1.0 / (this.fileSampleRate * 1000);
        return new WVFFileDataProvider(tagInfos, 0, time, interval, 2000000, chScales, chOffsets);
    }

    /// <summary>
    /// Only the selected channels become tags, each keeping its device channel index; scales and
    /// offsets still cover every device channel.
    /// </summary>
    private WVFFileDataProvider CreateLVRTFileDataProvider(List<int> tags, OsciDevice dev, DateTime time)
    {
        var tagInfos = new List<TagInfo>();
        for (var i = 0; i < tags.Count;  i++)
        {
            tagInfos.Add(Convert(tags[i], dev.Channels[tags[i]]));
        }
        var chScales = GetChScales(dev);
        var chOffsets = GetChOffsets(dev);
        var interval = 1.0 / (this.fileSampleRate * 1000);
        return new WVFFileDataProvider(tagInfos, 0, time, interval, 2000000, chScales, chOffsets);
    }

    /// <summary>
    /// Builds the tag metadata for one channel, with the display span from CalcOsciChSpan used for
    /// min, max, the original range and the range limits, and the channel label as both tag number
    /// and comment.
    /// </summary>
    private static TagInfo Convert(int index, OsciChannel ch)
    {
        double min, max;
        FastMonitorDataModel.CalcOsciChSpan(ch, out min, out max);

        var tag = new TagInfo
        {
            index = (short)index,
            devIndex = 0,
            devChNo = index,
            dataType = 1028,
            decimalPoint = 6,
            tagNo = ch.ChLabel,
            tagComment = ch.ChLabel,
            channelInfo = new ChannelInfo()
            {
                no = index,
                type = 260,
                decimalPoint = 6,
                min = min,
                max = max,
                origMin = min,
                origMax = max,
                rangeMin = min,
                rangeMax = max,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                unit = ch.Unit,
                alarmTypes = new short[] { 0, 0, 0, 0 },
                alarmValues = new double[] { 0, 0, 0, 0 }
            }
        };

        // Resets the four alarm slots to zero, the same values the initializer already set.
        for (var i = 0; i < 4; i++)
        {
            tag.channelInfo.alarmTypes[i] = (short)0;
            tag.channelInfo.alarmValues[i] = 0;
        }

        return tag;
    }

    /// <summary>
    /// Turns a channel's range into a physical span: the two millivolt ranges use the enum's
    /// integer value directly, others divide it by 1000 in integer arithmetic. Both ends are then
    /// mapped through value * A + B. Ranges outside these branches never keep the 0 to 100 default,
    /// since the else branch always overwrites it.
    /// </summary>
    private static void CalcOsciChSpan(OsciChannel ch, out double min, out double max)
    {
        min = 0;
        max = 100;
        if (ch.Range == RangeType.Range200mV || ch.Range == RangeType.Range500mV)
        {
            var range = (int)ch.Range;
            min = -range;
            max = range;
        }
        else
        {
            var range = (int)ch.Range;
            min = -range / 1000;
            max = range / 1000;
        }
        min = min * ch.A + ch.B;
        max = max * ch.A + ch.B;
    }

    /// <summary>
    /// Lists one scale per device channel, in channel order, for the provider constructors.
    /// </summary>
    private List<double> GetChScales(OsciDevice dev)
    {
        var dChScales = new List<double>();
        for (var i = 0; i < dev.Channels.Count; i++)
        {
            dChScales.Add(dev.Channels[i].Scale);
        }
        return dChScales;
    }
    private List<double> GetChOffsets(OsciDevice dev)
    {
        var dChOffsets = new List<double>();
        for (var i = 0; i < dev.Channels.Count; i++)
        {
            dChOffsets.Add(dev.Channels[i].Offset);
        }
        return dChOffsets;
    }

    /// <summary>
    /// Opens comm, sends, and closes even when Open failed; comm must already exist from Setup.
    /// </summary>
    private bool SendSetting(string host)
    {
        var ok = this.comm.Open(host);
        if (ok)
        {
            ok = this.comm.SendSetting();
        }
        this.comm.Close();
        return ok;
    }

    /// <summary>
    /// Same open, call, close sequence as SendSetting; on success comm.Device holds the received
    /// settings.
    /// </summary>
    private bool RecvSetting(string host)
    {
        var ok = this.comm.Open(host);
        if (ok)
        {
            ok = this.comm.ReceiveSetting();
        }
        this.comm.Close();
        return ok;
    }

    protected void ConstructDisplaySetting()
    {
        for (var i = 0; i < this.displaySetting.groups.Length; i++)
        {
            this.displaySetting.groups[i].use = false;
        }

        this.displaySetting.dimensionAutoConvert = true;
        this.displaySetting.labelMode = LabelMode.Detail;
        this.displaySetting.timeMode = TimeMode.RealTime;
        this.displaySetting.showAlarm = false;

        var no = 0;
        // With no buffer yet every group stays off.
        if (this.memDataProvider != null)
        {
            var tags = this.memDataProvider.Tags;
            var group = displaySetting.groups[0];

            group.use = true;
            group.groupName = "Group01";
            group.zoneMode = AreaMode.Single;
            group.dataPerLine = 1;
            group.cursorA = -1;
            group.cursorB = -1;
            group.viewStartDataNo = 0;

            var waveNoo = 0;
            for (var i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                var wave = group.waves[waveNoo++];
                wave.logicalChNo = no++;
                wave.use = true;
                wave.scaleMin = tag.channelInfo.min;
                wave.scaleMax = tag.channelInfo.max;
                wave.zoneMin = 0;
                wave.zoneMax = 100;
                wave.format = DigitFormat.Physical;
                wave.meterType = MeterType.Linear;
                wave.color = GroupSetting.GetColor(i);
                wave.yAxis.no = (short)i;
                wave.yAxis.type = AxisType.Linear;
                wave.yAxis.titleMode = TitleMode.Auto;
                wave.yAxis.title = "";
                wave.yAxis.tripUse[0] = true;
                wave.yAxis.tripValue[0] = tag.channelInfo.max;
                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                wave.yAxis.tripUse[1] = true;
                wave.yAxis.tripValue[1] = tag.channelInfo.min;
                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                wave.yAxis.tripUse[2] = false;
                wave.yAxis.tripValue[2] = tag.channelInfo.max;
                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                wave.yAxis.tripUse[3] = false;
                wave.yAxis.tripValue[3] = tag.channelInfo.min;
                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                wave.yAxis.frontChNo = -1;
                wave.yAxis.gridUse = false;
                wave.yAxis.gridValue = 1;
            }
            for (var i = tags.Count; i < DataHelper.NUM_WavePerGroup; i++)
            {
                var wave = group.waves[waveNoo++];
                wave.logicalChNo = -1;
                wave.use = false;
            }
        }
    }
         
    /// <summary>
    /// Builds the same single-group layout as ConstructDisplaySetting from the buffer's tags.
    /// </summary>
    protected void ConstructFastDisplaySetting()
    {
        for (var i = 0; i < this.displaySetting.groups.Length; i++)
        {
            this.displaySetting.groups[i].use = false;
        }

        this.displaySetting.dimensionAutoConvert = true;
        this.displaySetting.labelMode = LabelMode.Detail;
        this.displaySetting.timeMode = TimeMode.RealTime;
        this.displaySetting.showAlarm = false;

        var no = 0;
        if (this.memDataProvider != null)
        {
            var tags = this.memDataProvider.Tags;
            var group = displaySetting.groups[0];
            
            group.use = true;
            group.groupName = "Group01";
            group.zoneMode = AreaMode.Single;
            group.dataPerLine = 1;
            group.cursorA = -1;
            group.cursorB = -1;
            group.viewStartDataNo = 0;

            var waveNo = 0;
            for (var i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                var wave = group.waves[waveNo++];
                wave.logicalChNo = no++;
                wave.use = true;
                wave.scaleMin = tag.channelInfo.min;
                wave.scaleMax = tag.channelInfo.max;
                wave.zoneMin = 0;
                wave.zoneMax = 100;
                wave.format = DigitFormat.Physical;
                wave.meterType = MeterType.Linear;
                wave.color = GroupSetting.GetColor(i);
                wave.yAxis.no = (short)i;
                wave.yAxis.type = AxisType.Linear;
                wave.yAxis.titleMode = TitleMode.Auto;
                wave.yAxis.title = "";
                wave.yAxis.tripUse[0] = true;
                wave.yAxis.tripValue[0] = tag.channelInfo.max;
                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                wave.yAxis.tripUse[1] = true;
                wave.yAxis.tripValue[1] = tag.channelInfo.min;
                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                wave.yAxis.tripUse[2] = false;
                wave.yAxis.tripValue[2] = tag.channelInfo.max;
                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                wave.yAxis.tripUse[3] = false;
                wave.yAxis.tripValue[3] = tag.channelInfo.min;
                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                wave.yAxis.frontChNo = -1;
                wave.yAxis.gridUse = false;
                wave.yAxis.gridValue = 1;
            }
            for (var i = tags.Count; i < DataHelper.NUM_WavePerGroup; i++)
            {
                var wave = group.waves[waveNo++];
                wave.logicalChNo = -1;
                wave.use = false;
            }
        }
    }
    
    /// <summary>
    /// Loads display.pts from the work folder only if it exists; either way dimensionAutoConvert
    /// ends up true.
    /// </summary>
    protected bool LoadDisplaySetting()
    {
        var filePath = Path.Combine(this.workFolder, "display.pts");
        var ok = false;
        if (File.Exists(filePath))
        {
            ok = this.displaySetting.Load(filePath);
        }

        this.displaySetting.dimensionAutoConvert = true;
        return ok;
    }

    /// <summary>
    /// Writes to the same display.pts path that LoadDisplaySetting reads.
    /// </summary>
    protected bool SaveDisplaySetting()
    {
        var filePath = Path.Combine(this.workFolder, "display.pts");
        this.displaySetting.dimensionAutoConvert = true;
        return this.displaySetting.Save(filePath);
    }

    /// <summary>
    /// Status becomes Monitoring first, so no scan appends to the file being closed. postAction
    /// runs after the split event with true, and only when a file was open.
    /// </summary>
    protected void StopRecordAsync(Action postAction)
    {
        this.SetStatus(RunStatus.Monitoring);
        if(this.fileDataProvider != null)
        {
            CloseDataFileAsync(this.fileDataProvider, () =>
            {
                this.OnDataSplitEvent?.Invoke(true, null);
                postAction();
            });
        }
    }

    /// <summary>
    /// The file's start time is the memory origin plus (startNo - OriginNo) intervals; e.g. startNo
    /// 1,000,000 from origin 0 at 0.000001 s is one second after OriginTime.
    /// </summary>
    protected bool CreateRecordFile(long startNo)
    {
        var time = memDataProvider.OriginTime.AddSeconds((startNo - memDataProvider.OriginNo) * memDataProvider.Interval);
        this.recordStartNo = startNo;
        this.recordDataNo = 0;

        this.fileDataProvider = this.CreateFileDataProvider(this.device, time);
        return this.NewDataFile(time, out var filePath);
    }

    /// <summary>
    /// Starts the next file in the chain. Without an open file it begins at the next memory sample;
    /// otherwise the new file starts where the old one ends, and the old one is closed in the
    /// background with a split event of false.
    /// </summary>
    protected bool SplitDataFile(DateTime time)
    {
        var ok = false;
        if (this.fileDataProvider == null)
        {
            this.recordStartNo = memDataProvider.NextNo;
            this.recordDataNo = 0;

            this.fileDataProvider = CreateFileDataProvider(this.device, time);
            ok = NewDataFile(time, out var dummyPath);
        }
        else
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                $"SplitDataFile, StartNo:{this.recordStartNo}, DataNum:{this.fileDataProvider.DataNum}, FileName:{this.RecordingFileFullPath}");
            // The new file starts right after the last sample of the old one in memory numbering;
            // each file sample stands for the decimation's count of memory samples.
            this.recordStartNo += this.fileDataProvider.NextNo * (long)System.Math.Round(this.fileDataProvider.Interval / this.memDataProvider.Interval);
            this.recordDataNo = 0;

            var provider = this.fileDataProvider;
            // The new file's origin is the old origin plus its sample count times its interval, so
            // the time axis runs on without a gap.
            time = provider.OriginTime.AddSeconds(provider.Interval * provider.DataNum);
            this.fileDataProvider = this.CreateFileDataProvider(this.device, time);

            this.NewDataFile(time, out var dummyPath);
            CloseDataFileAsync(provider, () => 
            {
                this.OnDataSplitEvent?.Invoke(false, null);
            });
            ok = true;
        }
        return ok;
    }

    /// <summary>
    /// Opens the writer for the current DataFileFullPath, deleting any existing file there first,
    /// with a side folder named after the file. It then moves DataFileFullPath on to the next name
    /// in the chain, which RecordingFileFullPath does not follow.
    /// </summary>
    protected bool NewDataFile(DateTime time, out string filePath)
    {
        filePath = "";
        var ok = false;
        try
        {
            var folderName = Path.GetDirectoryName(this.DataFileFullPath);
            var extName = Path.GetExtension(this.DataFileFullPath);
            this.recordDataFile = Path.GetFileNameWithoutExtension(this.DataFileFullPath);
            this.recordDataFolder = Path.Combine(folderName, this.recordDataFile);
            CreateFolder(this.recordDataFolder);
            if (File.Exists(this.DataFileFullPath))
            {
                File.Delete(this.DataFileFullPath);
            }

            this.fileDataProvider.OpenWriter(this.DataFileFullPath, this.recordDataFolder);
            filePath = this.DataFileFullPath;
            this.RecordingFileFullPath = this.DataFileFullPath;
            ok = true;
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, $"NewDataFile, fileName:{this.DataFileFullPath}");
            // Increment file number
            var nameItem = this.recordDataFile.Split('_');
            // The part after the last underscore must be an integer: "run_3.wvf" becomes
            // "run_4.wvf". Otherwise int.Parse throws and the catch reports failure.
            var lastNo = int.Parse(nameItem[nameItem.Length - 1]);
            nameItem[nameItem.Length - 1] = (lastNo + 1).ToString();
            var fileName = string.Join("_", nameItem) + extName;
            this.DataFileFullPath = Path.Combine(folderName, fileName);
        }
        catch (Exception e)
        {
            ok = false;
            // On any exception the method returns false and the model holds no file provider.
            this.fileDataProvider = null;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, e.Message);
        }
        return ok;
    }

    /// <summary>
    /// Closes the writer on a BackgroundWorker so the scan is not held up by the flush; postAction
    /// runs from RunWorkerCompleted, after CloseWriter has returned.
    /// </summary>
    protected static void CloseDataFileAsync(WVFFileDataProvider provider, Action postAction)
    {
        var worker = new BackgroundWorker
        {
            WorkerReportsProgress = false
        };

        worker.DoWork += (s, args) =>
        {
            if (provider != null)
            {
                provider.CloseWriter();
                // Only clears the captured local; the caller's reference is unaffected.
                provider = null;
            }
        };
        worker.RunWorkerCompleted += (s, args) =>
        {
            if (postAction != null)
            {
                postAction();
            }
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Anchors the LVRT file at the next memory sample and opens it through NewDataFile with the
    /// selected channels.
    /// </summary>
    protected bool CreateLVRTFile(List<int> tagIndexs, DateTime time, out long lvrtStartNo, out string filePath)
    {
        this.recordStartNo = memDataProvider.NextNo;
        lvrtStartNo = recordStartNo;
        this.recordDataNo = 0;

        this.fileDataProvider = CreateLVRTFileDataProvider(tagIndexs, this.device, time);
        return NewDataFile(time, out filePath);
    }

    /// <summary>
    /// Failures are logged, not thrown; the following open of the writer is where a missing folder
    /// would surface.
    /// </summary>
    private static void CreateFolder(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
        catch (Exception e)
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, e.Message);
        }
    }

    /// <summary>
    /// Copies every rate-th 2-byte sample of one channel's block into the file at recordDataNo. The
    /// loop stops at the block's last requested sample or at the end of the byte array, whichever
    /// comes first.
    /// </summary>
    private void AppendFileData(int chIndex, int rate, long startNo, long endNo, byte[] data)
    {
        var unit = 2; // 1sample=2bytes
        // Pick samples whose absolute number is a multiple of rate, so the kept samples line up
        // across scans; e.g. rate 10 and startNo 1234 give startIndex 6, that is sample 1240 is
        // the first taken.
        var startIndex = (int)((rate - startNo % rate) % rate);
        var tempList = new List<byte>();
        for (int i = startIndex; i <= endNo- startNo && i < data.Length / unit; i += rate)
        {
            tempList.Add(data[2 * i]);
            tempList.Add(data[2 * i + 1]);
        }
        this.fileDataProvider.AppendData(chIndex, this.recordDataNo, tempList.ToArray());
    }

    /// <summary>
    /// One scan: build the buffer on first data, apply a pending PC-time sync, fetch the new range
    /// for every channel, append it to memory and to the file, and split the file once it is full.
    /// Status polling runs on every call, even before the controller has data.
    /// </summary>
    private void UpdateDataOnScan()
    {
        if (this.controller.IsDataProviderConstructed())
        {
            if (this.IsStatus(RunStatus.Monitoring) || this.IsStatus(RunStatus.Recording))
            {
                // startNo and endNo are in the device's own numbering; diffDataNum converts them
                // to memory numbers further down.
                var ok = this.controller.GetDataRange(out long startNo, out long endNo);

                if (this.memDataProvider == null)
                {
                    // Four or fewer channels get a capacity of 20,000,000 samples; more channels
                    // get 2,000,000.
                    var maxNum = this.device.Channels.Count <= 4 ? 20000000 : 2000000;
                    this.memDataProvider = this.CreateMemDataProvider(this.device, this.controller.StartTime, 0, maxNum);

                    // With PC time in use, the layout, ready event and automatic recording wait
                    // for the first sync, which rebuilds the buffer.
                    if (!this.usePCTime)
                    {
                        this.ConstructDisplaySetting();
                        if (this.OnDataProviderReadyEvent != null)
                        {
                            this.OnDataProviderReadyEvent(this.controller.StartTime, out DateTime dummyTime);
                        }

                        // Start record automatically
                        if (!string.IsNullOrEmpty(this.DataFileFullPath))
                        {
                            this.StartRecord(this.DataFileFullPath, 0, this.splitDataMinutes);
                        }
                    }
                }

                if (this.usePCTime && this.memDataProvider != null)
                {
                    var syncTime = DateTime.MinValue;
                    lock (this.lockObject)
                    {
                        syncTime = this.syncPCTime;
                        this.syncPCTime = DateTime.MinValue;
                    }
                    if (syncTime != DateTime.MinValue)
                    {
                        this.ReconstructMemDataProvider(syncTime, startNo, endNo);
                    }
                }

                // Skips samples already held in memory, so consecutive scans do not fetch
                // overlapping ranges.
                if (startNo < this.memDataProvider.NextNo + this.diffDataNum) startNo = memDataProvider.NextNo + this.diffDataNum; 
                // While recording, clamp the read so one scan never passes the last sample of the
                // current split file, whose splitDataNum file samples span splitDataNum times the
                // decimation memory samples; the rest is fetched on a later scan after the split.
                var splitMemNum = this.splitDataNum * (long)System.Math.Round(1.0 / (this.fileSampleRate * 1000) / this.memDataProvider.Interval);
                if (this.IsStatus(RunStatus.Recording) && endNo > this.recordStartNo + splitMemNum - 1 + this.diffDataNum) endNo = this.recordStartNo + splitMemNum - 1 + this.diffDataNum;

                var chDatas = new byte[memDataProvider.TagNum][];

                var transLost = false;
                // Stops at the first channel whose read fails; ok then stays false and nothing
                // from this scan is stored.
                for (var i = 0; ok && i < memDataProvider.TagNum; i++)
                {
                    ok = this.controller.GetData(i, startNo, endNo, out transLost, out byte[] chData);
                    chDatas[i] = chData;
                }

                if (ok)
                {
                    lock (this.lockObject)
                    {
                        for (var i = 0; ok && i < memDataProvider.TagNum; i++)
                        {
                            // Memory samples are numbered in memory numbering, hence the
                            // subtraction of diffDataNum.
                            this.memDataProvider.AppendData(i, startNo - this.diffDataNum, chDatas[i]);
                        }

                        this.UpdateFileOnScan(startNo - this.diffDataNum, endNo - this.diffDataNum, chDatas);
                    }

                    var time = DateTime.Now;
                    if (this.OnDataUpdatedEvent != null)
                    {
                        this.OnDataUpdatedEvent(this, out time);
                    }

                    // Splits once the file holds splitDataNum samples, but never during an LVRT
                    // recording.
                    if (DataProviderHelper.IsDataProviderReady(this.fileDataProvider) &&
                        this.fileDataProvider.NextNo >= this.splitDataNum
                        && (this.lvrtTagIndexs == null || this.lvrtTagIndexs.Count == 0)
                       )
                    {
                        this.SplitDataFile(this.fileDataProvider.OriginTime.AddSeconds(this.fileDataProvider.Interval *  this.fileDataProvider.DataNum));
                    }
                }
                else if (transLost)
                {
                    // missed data.
                    if (controller.GetCommStatus() == CommStatus.NoRespons)
                    {
                        noError = false;
                        this.DataMissedEvent?.Invoke(this.status, null);
                    }
                }
            }
        }
        // Device status
        this.timerCount++;
        // Every tenth scan polls the communication status.
        if (this.timerCount % 10 == 0)
        {
            this.UpdateDeviceStatusList();
        }
    }

    /// <summary>
    /// While recording, works out the decimation ratio between file and memory intervals and writes
    /// every channel's block to the file in parallel tasks. For example 0.00001 s over 0.000001 s
    /// gives rate 10. It waits for all tasks before moving recordDataNo on.
    /// </summary>
    private void UpdateFileOnScan(long startNo, long endNo, byte[][] data)
    {
        var rate = 1;
        var needAppend = false;
        if (this.IsStatus(RunStatus.Recording) && this.fileDataProvider != null)
        {
            rate = (int)System.Math.Round(this.fileDataProvider.Interval / this.memDataProvider.Interval);
            needAppend = true;
        }
        if (needAppend)
        {
            var tasks = new System.Threading.Tasks.Task[memDataProvider.TagNum];
            for (var i = 0; i < memDataProvider.TagNum; i++)
            {
                // Copies the loop index and block into locals so each task works on its own
                // channel.
                int tagIndex = i;
                var chData = data[i];
                tasks[i] = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    this.AppendFile(tagIndex, startNo, endNo, rate, chData);
                }
                );
            } 
            System.Threading.Tasks.Task.WaitAll(tasks);
            // The next scan's appends continue at the file's next number; it is set once all
            // channels are written, since the parallel tasks share this field.
            this.recordDataNo = this.fileDataProvider.NextNo;
            for (var i = 0; i < tasks.Length; i++)
            {
                tasks[i].Dispose();
            }
        }
    }

    /// <summary>
    /// LVRT recordings write only the selected channels, always through the thinning path. Full
    /// recordings write the whole block at the offset from the file's first memory sample when rate
    /// is 1, and thin it otherwise.
    /// </summary>
    private void AppendFile(int chIndex, long startNo, long endNo, int rate, byte[] data)
    {
        if (this.lvrtTagIndexs != null && this.lvrtTagIndexs.Count > 0)
        {
            //LVRT
            if (this.lvrtTagIndexs.Contains(chIndex))
            {
                this.AppendFileData(chIndex, rate, startNo, endNo, data);
            }
        }
        else
        {
            if (rate == 1)
            {
                // With no thinning, file position equals memory number minus recordStartNo; e.g.
                // memory sample 60,000,100 in a file starting at 60,000,000 goes to position 100.
                this.fileDataProvider.AppendData(chIndex, startNo - this.recordStartNo, data);
            }
            else
            {
                this.AppendFileData(chIndex, rate, startNo, endNo, data);
            }
        }
    }
}
