using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server.Base
{
    /// <summary>
    /// A test as the server runs it. Open reads its setting from the database; Start mounts its
    /// devices and creates and starts its task in the data engine; the server's timer calls
    /// Execute, which steps the task and takes the new scans into a memory provider
    /// (fullDataProvider, the engine's data numbers) and the test's data file (fileDataProvider,
    /// written to FileFullPath). Marks live in the display setting (saved beside the data file and
    /// merged into it at the end), alarms are held from the channels' alarm settings until
    /// acknowledged, and a stop condition ends the run. A test that was running when the server
    /// stopped is recovered from its data file when the server starts again (Recover,
    /// OnRecovered): its new scans continue the file at the data number of their time.
    /// Derived tests (019 DriftAnalysisTest) override the virtual members.
    /// </summary>
    public class RecoverableTest
    {
        /// <summary>Seconds of scans kept in memory for the clients (GetData).</summary>
        public const double MemorySeconds = 600;
        /// <summary>Most scans one GetData call returns (the newest ones).</summary>
        public const int MaxDataNumPerCall = 8000;
        /// <summary>How long Start waits for the devices to answer.</summary>
        public static TimeSpan DeviceConnectTimeout = TimeSpan.FromSeconds(10);

        protected readonly DataEngine engine;
        protected readonly bool trialMode;
        protected DeviceSetting[] devices;
        protected ReaderWriterLock rwLock = new ReaderWriterLock();
        /// <summary>The sessions that have the test open.</summary>
        protected List<Guid> sessions = new List<Guid>();
        protected DisplaySetting displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
        /// <summary>The data file being written (file data numbers).</summary>
        protected IDataProvider fileDataProvider;
        /// <summary>The newest scans in memory (the engine's data numbers).</summary>
        protected IDataProvider fullDataProvider;
        /// <summary>False when the test's data must be read from the engine (math channels it cannot compute).</summary>
        protected bool isMathChValid = true;
        /// <summary>The test continues a run that the server's end interrupted.</summary>
        protected bool isRecoverTest = false;

        private readonly object sync = new object();
        private readonly bool record;
        private bool acquiring = false;
        private bool recovering = false;
        private long recoveredDataNo = 0;
        private long readNo = -1;
        private bool alarmHold = false;
        private DateTime lastWriteTime = DateTime.MinValue;
        private List<DeviceCommStatus> lastDeviceStatus = new List<DeviceCommStatus>();

        /// <summary>
        /// devices: the test's devices (null: read from the database at Start); trialMode: the
        /// server runs as the trial.
        /// </summary>
        public RecoverableTest(DataEngine engine, string dataFolder, DeviceSetting[] devices = null, bool trialMode = false)
            : this(engine, dataFolder, devices, trialMode, true)
        {
        }

        /// <summary>record false: a device test, whose scans are kept in memory only.</summary>
        protected RecoverableTest(DataEngine engine, string dataFolder, DeviceSetting[] devices, bool trialMode, bool record)
        {
            this.engine = engine;
            DataFolder = dataFolder;
            this.devices = devices;
            this.trialMode = trialMode;
            this.record = record;
        }

        /// <summary>A device test: the device's channels measured live, nothing recorded (StartTestDevice).</summary>
        public static RecoverableTest CreateDeviceTest(DataEngine engine, string dataFolder, TestSetting setting, DeviceSetting[] devices, bool trialMode)
        {
            return new RecoverableTest(engine, dataFolder, devices, trialMode, false) { Setting = setting };
        }

        public string DataFolder { get; private set; }
        public TestSetting Setting { get; protected set; }
        public long ID { get { return Setting != null ? Setting.ID : -1; } }
        /// <summary>Where the data file is written while the test runs, and where the clients read it then (\temp\ of DataFolder).</summary>
        public virtual string FileFullPath { get { return DataFolder + @"\temp\" + Setting.MakeTrendDataFileName(); } }
        /// <summary>The final place of the data file, where the file server finds it.</summary>
        public string DataFilePath { get { return DataFolder + Setting.MakeTrendDataFilePath(); } }
        public string DisplaySettingPath { get { return Path.ChangeExtension(DataFilePath, ".pts"); } }
        public bool IsAlarmSetted { get; private set; }
        /// <summary>When the run ends by itself (null: only when stopped).</summary>
        public ConditionSetting StopCondition { get; set; }
        /// <summary>Where the test's start, pause, resume, end and alarms are told.</summary>
        public InstantMessageBox MessageBox { get; set; }
        /// <summary>Makes a database context for status updates outside a client's call.</summary>
        public Func<ConfigdataEntities> NewContext { get; set; }
        public int SessionNum { get { lock (sync) { return sessions.Count; } } }
        /// <summary>The task runs in the engine (running or paused).</summary>
        public bool IsAcquiring { get { return acquiring; } }
        public List<DeviceSetting> Devices { get { return devices != null ? devices.ToList() : new List<DeviceSetting>(); } }

        #region Open and close
        public virtual ErrorCode Open(Session session, ConfigdataEntities context, long testID, out TestSetting testSetting)
        {
            testSetting = null;
            lock (sync)
            {
                if (Setting == null)
                {
                    TestSetting stored;
                    if (!DBTest.GetItem(context, testID, out stored))
                    {
                        return ErrorCode.NodeNotFound;
                    }
                    Setting = stored;
                    OnSettingChanged();
                }
                if (!sessions.Contains(session.ID))
                {
                    sessions.Add(session.ID);
                }
                testSetting = Setting;
            }
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (sessions.Count == 1 && !acquiring && !LoadDisplaySetting())
                {
                    ConstructDisplaySetting();
                }
            }
            return ErrorCode.Success;
        }

        public virtual ErrorCode Close(Guid sessionID)
        {
            lock (sync)
            {
                sessions.Remove(sessionID);
            }
            return ErrorCode.Success;
        }

        /// <summary>Stores a changed setting of the test (ResetTest).</summary>
        public virtual ErrorCode UpdateSetting(Session session, ConfigdataEntities context, TestSetting ts)
        {
            lock (sync)
            {
                if (!DBTest.Update(context, ts))
                {
                    return ErrorCode.DBSaveFailed;
                }
                Setting = ts;
                OnSettingChanged();
                return ErrorCode.Success;
            }
        }

        private void OnSettingChanged()
        {
            IsAlarmSetted = Setting.IsAlarmSetted();
            CheckMathConfigValid();
        }

        /// <summary>The server computes no math channels: its own providers always hold the test's data.</summary>
        protected virtual void CheckMathConfigValid()
        {
            isMathChValid = true;
        }

        /// <summary>True when the channels (device, channel, bench, terminal of each) differ.</summary>
        protected static bool IsTestSettingChannelChanged(TestSetting oldSetting, TestSetting newSetting)
        {
            Func<TestSetting, string> key = s => string.Join(";", s.Groups.Select(g => string.Join(",",
                g.Channels.Select(c => string.Format("{0}/{1}/{2}/{3}", c.DevID, c.DevChID, c.BenchID, c.TerminalID)))));
            return key(oldSetting) != key(newSetting);
        }
        #endregion

        #region Run
        /// <summary>
        /// Starts a run: the devices must answer (ERR_CC_DEVICE_CONNECT_FAILED), the engine must
        /// have room for the task (TestNumOverLimit).
        /// </summary>
        public ErrorCode Start(ConfigdataEntities context)
        {
            lock (sync)
            {
                if (acquiring)
                {
                    return ErrorCode.InvalidTestStatus;
                }
                if (!Setting.Groups.Any(g => g.Channels != null && g.Channels.Count > 0))
                {
                    return ErrorCode.NoChannel;
                }
                ErrorCode code = StartAcquisition(context);
                if (code != ErrorCode.Success)
                {
                    return code;
                }
                Setting.StartTime = DateTime.Now;
                Setting.EndTime = DateTime.MinValue;
                Setting.Status = TestRunStatus.Running;
                ResetRunData();
                OnStart();
                SaveStatus(context);
                Notify(InstantMessageCode.SysTestStart, "started");
                return ErrorCode.Success;
            }
        }

        /// <summary>Continues the interrupted run of a test that the database says is running.</summary>
        public ErrorCode Recover(ConfigdataEntities context, long testID)
        {
            lock (sync)
            {
                TestSetting stored;
                if (!DBTest.GetItem(context, testID, out stored))
                {
                    return ErrorCode.NodeNotFound;
                }
                Setting = stored;
                OnSettingChanged();
                if (!LoadDisplaySetting())
                {
                    ConstructDisplaySetting();
                }
                ErrorCode code = StartAcquisition(context);
                if (code != ErrorCode.Success)
                {
                    return code;
                }
                ResetRunData();
                isRecoverTest = true;
                OnStart(0);
                Notify(InstantMessageCode.SysTestResume, "recovered");
                return ErrorCode.Success;
            }
        }

        public ErrorCode Pause(ConfigdataEntities context = null)
        {
            lock (sync)
            {
                if (!Setting.Status.IsTestRunning())
                {
                    return ErrorCode.InvalidTestStatus;
                }
                WriteDataFile();
                Setting.Status = TestRunStatus.Finished | TestRunStatus.TestPausing;
                SaveStatus(context);
                Notify(InstantMessageCode.SysTestPause, "paused");
                return ErrorCode.Success;
            }
        }

        /// <summary>The scans taken while paused are not kept: the data goes on after a gap of invalid scans.</summary>
        public ErrorCode Resume(ConfigdataEntities context = null)
        {
            lock (sync)
            {
                if (!acquiring || !Setting.Status.IsTestPausing())
                {
                    return ErrorCode.InvalidTestStatus;
                }
                long startNo, endNo;
                engine.GetDataRange(ID, out startNo, out endNo);
                if (fullDataProvider != null && endNo >= 0)
                {
                    readNo = endNo + 1;
                }
                Setting.Status = TestRunStatus.Running;
                SaveStatus(context);
                Notify(InstantMessageCode.SysTestResume, "resumed");
                return ErrorCode.Success;
            }
        }

        /// <summary>The plain test waits for no trigger: it accepts one while it runs.</summary>
        public virtual ErrorCode Trigger(int triggerType, string param)
        {
            return Setting.Status.IsTestRunning() ? ErrorCode.Success : ErrorCode.InvalidTestStatus;
        }

        /// <summary>Ends the run; the data file is moved to its final place.</summary>
        public ErrorCode Stop(ConfigdataEntities context = null)
        {
            return EndRun(TestRunStatus.Finished, true, context);
        }

        /// <summary>Ends the run and drops its data file; the test stays aborted until reset.</summary>
        public ErrorCode Cancel(ConfigdataEntities context = null)
        {
            return EndRun(TestRunStatus.Abnormal, false, context);
        }

        private ErrorCode EndRun(TestRunStatus status, bool keepData, ConfigdataEntities context)
        {
            lock (sync)
            {
                if (!acquiring)
                {
                    return ErrorCode.InvalidTestStatus;
                }
                Pull();
                StopAcquisition();
                if (record)
                {
                    StopRecord(keepData);
                    if (keepData)
                    {
                        SaveDisplaySetting();
                    }
                    else
                    {
                        DeleteFile(FileFullPath);
                    }
                }
                Setting.EndTime = DateTime.Now;
                Setting.Status = status;
                SaveStatus(context);
                Notify(InstantMessageCode.SysTestEnd, !keepData ? "cancelled" : status.IsTestStopConditionMatched() ? "stop condition met" : "finished");
                return ErrorCode.Success;
            }
        }

        /// <summary>
        /// Makes a test that does not run new again (Created) with the setting given; a paused
        /// test's run ends first and its data are dropped, as Cancel drops them.
        /// </summary>
        public ErrorCode Reset(Session session, ConfigdataEntities context, TestSetting ts)
        {
            lock (sync)
            {
                if (acquiring && (!Setting.Status.IsTestPausing() || Cancel(context) != ErrorCode.Success))
                {
                    return ErrorCode.InvalidTestStatus;
                }
                ts.Status = TestRunStatus.Created;
                ts.StartTime = DateTime.MinValue;
                ts.EndTime = DateTime.MinValue;
                ErrorCode code = UpdateSetting(session, context, ts);
                if (code == ErrorCode.Success)
                {
                    ResetRunData();
                    using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                    {
                        fullDataProvider = null;
                        fileDataProvider = null;
                        ConstructDisplaySetting();
                    }
                }
                return code;
            }
        }

        /// <summary>
        /// At the server's end: the data file is written and closed where it lies and the status
        /// stays Running, so that the next start recovers the run.
        /// </summary>
        public void Shutdown()
        {
            lock (sync)
            {
                if (!acquiring)
                {
                    return;
                }
                Pull();
                StopAcquisition();
                if (record)
                {
                    StopRecord(false);
                    SaveDisplaySetting();
                }
            }
        }

        /// <summary>One step of the server's timer: steps the task and takes its new scans.</summary>
        public void Execute()
        {
            lock (sync)
            {
                if (!acquiring)
                {
                    return;
                }
                engine.Execute(ID);
                CheckDeviceStatus();
                if (!Setting.Status.IsTestRunning())
                {
                    return;
                }
                Pull();
                if (record && DateTime.Now - lastWriteTime >= TimeSpan.FromSeconds(1))
                {
                    WriteDataFile();
                    lastWriteTime = DateTime.Now;
                }
                CheckStopCondition();
            }
        }

        /// <summary>Base of the run's numbering and the files made with its first data.</summary>
        public virtual void OnStart(long startCheckNo = -1)
        {
            if (startCheckNo < 0)
            {
                CreateDataFolder();
            }
        }

        private void ResetRunData()
        {
            readNo = -1;
            recoveredDataNo = 0;
            isRecoverTest = false;
            alarmHold = false;
            lastDeviceStatus = new List<DeviceCommStatus>();
            lastWriteTime = DateTime.Now;
        }

        private ErrorCode StartAcquisition(ConfigdataEntities context)
        {
            if (engine == null)
            {
                return ErrorCode.TESTSERVER_FATAL;
            }
            if (devices == null)
            {
                List<DeviceSetting> list = new List<DeviceSetting>();
                foreach (long devID in Setting.Groups.SelectMany(g => g.Channels).Select(c => c.DevID).Where(id => id >= 0).Distinct())
                {
                    DeviceSetting device;
                    if (!DBDevice.GetItem(context, devID, out device))
                    {
                        Notify(InstantMessageCode.SYST_ERR_E_NO_DEVICE, string.Format("device {0} does not exist", devID));
                        return ErrorCode.NodeNotFound;
                    }
                    list.Add(device);
                }
                devices = list.ToArray();
            }

            List<DeviceSetting> mounted = new List<DeviceSetting>();
            foreach (DeviceSetting device in devices)
            {
                if (!engine.MountDevice(device))
                {
                    mounted.ForEach(d => engine.UnmountDevice(d));
                    return ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED;
                }
                mounted.Add(device);
            }
            if (engine.CreateTask(TaskType.DAQTask, Setting, devices) != ID)
            {
                mounted.ForEach(d => engine.UnmountDevice(d));
                return ErrorCode.TestNumOverLimit;
            }
            acquiring = true;
            engine.Start(ID);

            // A device connects on its own thread: wait until each has answered or failed.
            DateTime limit = DateTime.Now + DeviceConnectTimeout;
            List<DeviceCommStatus> status = engine.GetDeviceStatus(ID);
            while (status.Any(s => s == DeviceCommStatus.None) && DateTime.Now < limit)
            {
                Thread.Sleep(50);
                status = engine.GetDeviceStatus(ID);
            }
            if (status.Count != devices.Length || status.Any(s => s != DeviceCommStatus.Normal))
            {
                StopAcquisition();
                Notify(InstantMessageCode.SYST_ERR_E_NO_DEVICE, "a device does not answer");
                return ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED;
            }
            return ErrorCode.Success;
        }

        private void StopAcquisition()
        {
            acquiring = false;
            engine.Stop(ID);
            engine.DeleteTask(ID);
            foreach (DeviceSetting device in devices)
            {
                engine.UnmountDevice(device);
            }
        }

        /// <summary>Takes the task's scans after the last one taken.</summary>
        private void Pull()
        {
            if (fullDataProvider == null)
            {
                IDataProvider data = engine.GetDataProvider(ID);
                if (!DataProviderHelper.IsDataProviderReady(data))
                {
                    return;
                }
                if (!record)
                {
                    using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                    {
                        fullDataProvider = CreateMemDataProvider(data);
                    }
                }
                else if (isRecoverTest)
                {
                    OnRecovered(data);
                }
                else
                {
                    IDataProvider file = CreateFileDataProvider(data);
                    using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                    {
                        fileDataProvider = file;
                    }
                    StartRecord();
                }
                if (readNo < 0)
                {
                    readNo = data.OriginNo;
                }
            }
            for (int i = 0; i < 100; i++)
            {
                long startNo = readNo;
                long endNo = -1;
                byte[] buffer;
                engine.GetRawData(ID, ref startNo, ref endNo, out buffer);
                if (buffer == null || endNo < startNo || endNo < readNo)
                {
                    break;
                }
                AppendFileData(startNo, endNo, buffer);
                readNo = endNo + 1;
            }
        }

        /// <summary>Stores the status in the context of the caller's session, else in a new one.</summary>
        private void SaveStatus(ConfigdataEntities context = null)
        {
            if (!record || (context == null && NewContext == null))
            {
                return;
            }
            if (context != null)
            {
                DBTest.UpdateTestStatus(context, ID, Setting.Status, Setting.StartTime, Setting.EndTime);
                return;
            }
            using (ConfigdataEntities own = NewContext())
            {
                DBTest.UpdateTestStatus(own, ID, Setting.Status, Setting.StartTime, Setting.EndTime);
            }
        }

        protected void Notify(InstantMessageCode code, string text)
        {
            if (MessageBox != null)
            {
                MessageBox.Put(code, ID, string.Format("{0}: {1}", Setting != null ? Setting.Name : "", text));
            }
        }
        #endregion

        #region Stop condition, alarms, devices
        /// <summary>
        /// Ends the run when the stop condition is met (an OnlyNotified condition only marks the
        /// status): after RunTime (TimeSpecified); after RunTime when the criteria hold
        /// (RUN_WITH_TIME_LIMIT); when the criteria hold over the last SampleDataNum samples
        /// SampleDataInterval seconds apart, or over SampleTimePercent of the time run when that
        /// is longer (RUN_WITHOUT_TIME_LIMIT).
        /// </summary>
        private void CheckStopCondition()
        {
            ConditionSetting condition = StopCondition;
            if (condition == null || condition.Type == ConditionType.Manual || Setting.Status.IsTestStopConditionMatched())
            {
                return;
            }
            TimeSpan elapsed = DateTime.Now - Setting.StartTime;
            bool met = false;
            if (condition.Type == ConditionType.TimeSpecified)
            {
                met = elapsed >= condition.RunTime;
            }
            else if (condition.Type == ConditionType.RUN_WITH_TIME_LIMIT)
            {
                met = elapsed >= condition.RunTime && IsCriteriaMet(condition, condition.SampleDataInterval);
            }
            else if (condition.Type == ConditionType.RUN_WITHOUT_TIME_LIMIT && condition.SampleDataNum > 1)
            {
                double span = Math.Max(condition.SampleDataInterval * (condition.SampleDataNum - 1), elapsed.TotalSeconds * condition.SampleTimePercent / 100.0);
                met = IsCriteriaMet(condition, span / (condition.SampleDataNum - 1));
            }
            if (!met)
            {
                return;
            }
            if (condition.OnlyNotified)
            {
                Setting.Status |= TestRunStatus.StopConditionMatched;
                SaveStatus();
                Notify(InstantMessageCode.SYST_INFO_2_TEST_FINISH, "stop condition met");
            }
            else
            {
                EndRun(TestRunStatus.Finished | TestRunStatus.StopConditionMatched, true, null);
            }
        }

        /// <summary>
        /// The criteria over SampleDataNum samples of every channel, spacing seconds apart, the
        /// newest last: no rise above ValueLimit (WithoutTempUp), a spread of at most ValueLimit
        /// (WithoutObviousChange), first and last differ by less than ValueLimit (HasValueDiff).
        /// Not met while the samples are not all held.
        /// </summary>
        private bool IsCriteriaMet(ConditionSetting condition, double spacing)
        {
            IDataProvider data = fullDataProvider;
            if (!DataProviderHelper.IsDataProviderReady(data) || condition.SampleDataNum < 1)
            {
                return false;
            }
            long step = Math.Max(1, (long)Math.Round(spacing / data.Interval));
            long last = data.NextNo - 1;
            for (int tag = 0; tag < data.TagNum; tag++)
            {
                List<double> values = new List<double>();
                for (long no = last - step * (condition.SampleDataNum - 1); no <= last; no += step)
                {
                    double value;
                    DataStatus status;
                    byte alarm;
                    if (!data.GetData(tag, no, out value, out status, out alarm))
                    {
                        return false;
                    }
                    values.Add(value);
                }
                for (int i = 1; i < values.Count && condition.WithoutTempUp; i++)
                {
                    if (values[i] - values[i - 1] > condition.ValueLimit)
                    {
                        return false;
                    }
                }
                if (condition.WithoutObviousChange && values.Max() - values.Min() > condition.ValueLimit)
                {
                    return false;
                }
                if (condition.HasValueDiff && Math.Abs(values[values.Count - 1] - values[0]) >= condition.ValueLimit)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Holds an alarm when a scan from startNo to endNo has a channel in alarm, and tells it once.</summary>
        protected void UpdateAlarmStatus(IDataProvider provider, long startNo, long endNo)
        {
            if (provider == null || alarmHold)
            {
                return;
            }
            for (long no = startNo; no <= endNo; no++)
            {
                for (int tag = 0; tag < provider.TagNum; tag++)
                {
                    double value;
                    DataStatus status;
                    byte alarm;
                    if (provider.GetData(tag, no, out value, out status, out alarm) && alarm != 0)
                    {
                        alarmHold = true;
                        Notify(InstantMessageCode.SYST_ERR_E_NODE_FAIL, string.Format("alarm on {0}: {1}", provider.Tags[tag].tagNo, value));
                        return;
                    }
                }
            }
        }

        public bool GetAlarmHold()
        {
            return alarmHold;
        }

        public ErrorCode AckAlarm()
        {
            lock (sync)
            {
                alarmHold = false;
                if (acquiring)
                {
                    engine.AckAlarm(ID);
                }
                return ErrorCode.Success;
            }
        }

        /// <summary>The devices' states while the task runs; a device that stops answering is told.</summary>
        public List<DeviceCommStatus> GetDeviceStatus()
        {
            return acquiring ? engine.GetDeviceStatus(ID) : new List<DeviceCommStatus>();
        }

        private void CheckDeviceStatus()
        {
            List<DeviceCommStatus> status = engine.GetDeviceStatus(ID);
            for (int i = 0; i < status.Count; i++)
            {
                bool wasNormal = i >= lastDeviceStatus.Count || lastDeviceStatus[i] == DeviceCommStatus.Normal;
                if (wasNormal && status[i] != DeviceCommStatus.Normal && status[i] != DeviceCommStatus.None)
                {
                    Notify(InstantMessageCode.SYST_ERR_E_NO_DEVICE, string.Format("device {0} does not answer", devices[i].Name));
                }
            }
            lastDeviceStatus = status;
        }

        /// <summary>Writes a value to the output channel tagIndex of the test's devices.</summary>
        public ErrorCode WriteData(int tagIndex, double value)
        {
            return acquiring && engine.WriteData(ID, tagIndex, value) ? ErrorCode.Success : ErrorCode.InvalidTestStatus;
        }
        #endregion

        #region Data
        public bool IsRecovering()
        {
            return recovering;
        }

        /// <summary>What a scan's engine data number adds up to in the test's data file.</summary>
        public long GetRecoveredDataNo()
        {
            return recoveredDataNo;
        }

        /// <summary>
        /// The scans from startNo to endNo (-1: the oldest, the newest held), at most
        /// MaxDataNumPerCall of the newest; startNo and endNo become the range given. Null when
        /// there is none.
        /// </summary>
        public virtual void GetData(ref long startNo, ref long endNo, out IDataProvider data)
        {
            data = GetRange(ref startNo, ref endNo, MaxDataNumPerCall);
        }

        /// <summary>Every scan held in memory (GetTestAllData).</summary>
        public IDataProvider GetAllData()
        {
            long startNo = -1;
            long endNo = -1;
            return GetRange(ref startNo, ref endNo, 0);
        }

        /// <summary>
        /// The scans from startNo on back to back, in the engine's blocks; startNo and endNo become
        /// the range given.
        /// </summary>
        public byte[] GetRawData(ref long startNo, ref long endNo)
        {
            if (IsRecovering())
            {
                return null;
            }
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                return GetRawRange(fullDataProvider, GetRecoveredDataNo(), ref startNo, ref endNo);
            }
        }

        /// <summary>
        /// GetRawData of source (under the reader lock), whose scan numbers are the given ones less
        /// offset.
        /// </summary>
        protected static byte[] GetRawRange(IDataProvider source, long offset, ref long startNo, ref long endNo)
        {
            if (!DataProviderHelper.IsDataProviderReady(source))
            {
                return null;
            }
            long s = startNo < 0 ? -1 : startNo - offset;
            long e = endNo < 0 ? -1 : endNo - offset;
            byte[] data = DataProviderHelper.MakeScanData(source, ref s, ref e, MaxDataNumPerCall);
            if (data != null)
            {
                startNo = s + offset;
                endNo = e + offset;
            }
            return data;
        }

        /// <summary>First and last data number held in memory (-1, -1: none).</summary>
        public void GetDataRange(out long startNo, out long endNo)
        {
            startNo = -1;
            endNo = -1;
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (!IsRecovering() && DataProviderHelper.IsDataProviderReady(fullDataProvider))
                {
                    fullDataProvider.GetDataRange(out startNo, out endNo);
                    startNo += GetRecoveredDataNo();
                    endNo += GetRecoveredDataNo();
                }
            }
        }

        private IDataProvider GetRange(ref long startNo, ref long endNo, int maxDataNum)
        {
            if (IsRecovering())
            {
                startNo = -1;
                endNo = -1;
                return null;
            }
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                return GetRange(isMathChValid ? fullDataProvider : null, GetRecoveredDataNo(), ref startNo, ref endNo, maxDataNum);
            }
        }

        /// <summary>
        /// The scans of source from startNo to endNo, as GetData gives them (under the reader
        /// lock); source's scan numbers are the given ones less offset.
        /// </summary>
        protected static IDataProvider GetRange(IDataProvider source, long offset, ref long startNo, ref long endNo, int maxDataNum)
        {
            if (!DataProviderHelper.IsDataProviderReady(source))
            {
                return null;
            }
            long minNo, maxNo;
            source.GetDataRange(out minNo, out maxNo);
            long s = startNo < 0 ? minNo : Math.Max(minNo, startNo - offset);
            long e = endNo < 0 ? maxNo : Math.Min(maxNo, endNo - offset);
            if (maxDataNum > 0 && e - s + 1 > maxDataNum)
            {
                s = e - maxDataNum + 1;
            }
            IDataProvider part = null;
            if (s > e || !source.GetData(s, e, ref part))
            {
                return null;
            }
            IDataProvider result = part;
            if (offset != 0)
            {
                result = new MemDataProvider(part.Tags, part.OriginNo + offset, part.OriginTime, part.Interval, part.DataNum);
                for (long no = part.OriginNo; no < part.NextNo; no++)
                {
                    result.AppendData(no + offset, part.GetScanData(no));
                }
                result.HoldAlarm(true, part.GetAlarmInfo());
            }
            startNo = result.OriginNo;
            endNo = result.NextNo - 1;
            return result;
        }

        /// <summary>Memory for the newest scans of the run, like data.</summary>
        protected static IDataProvider CreateMemDataProvider(IDataProvider data)
        {
            return new MemDataProvider(data.Tags, data.OriginNo, data.OriginTime, data.Interval,
                DataProviderHelper.CalcMaxDataNum(data.Interval, MemorySeconds), true, false);
        }

        /// <summary>The data file of the run and its memory, made with the first data of the task.</summary>
        protected virtual IDataProvider CreateFileDataProvider(IDataProvider data)
        {
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                fullDataProvider = CreateMemDataProvider(data);
            }
            return new FileDataProvider(data.Tags, data.OriginNo, data.OriginTime, data.Interval,
                DataProviderHelper.CalcMaxDataNum(data.Interval, MemorySeconds), true, false, true, displaySetting)
            { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
        }

        /// <summary>Takes the scans from startNo to endNo (engine numbers) into memory and the data file.</summary>
        protected virtual void AppendFileData(long startNo, long endNo, byte[] buffer)
        {
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                fullDataProvider.AppendData(startNo, buffer);
                if (fileDataProvider != null)
                {
                    fileDataProvider.AppendData(startNo + recoveredDataNo, buffer);
                }
            }
            if (IsAlarmSetted)
            {
                UpdateAlarmStatus(fullDataProvider, startNo, endNo);
            }
        }

        /// <summary>Opens the data file at FileFullPath and writes its header.</summary>
        private bool StartRecord()
        {
            FileDataProvider file = fileDataProvider as FileDataProvider;
            if (file == null || !file.OpenWriter(FileFullPath))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open the data file {0}.", FileFullPath));
                return false;
            }
            bool result = false;
            FileMutexExecutor.MutexExec(Path.GetFileName(FileFullPath), () => result = file.WriteInfo());
            return result;
        }

        /// <summary>Appends the scans not yet written to the data file.</summary>
        protected virtual bool WriteDataFile()
        {
            FileDataProvider file = fileDataProvider as FileDataProvider;
            if (file == null)
            {
                return false;
            }
            bool result = false;
            FileMutexExecutor.MutexExec(Path.GetFileName(FileFullPath), () => result = file.WriteData());
            return result;
        }

        /// <summary>
        /// Writes the rest of the data and the marks into the data file and closes it;
        /// needFormalize moves it from FileFullPath to its final place.
        /// </summary>
        protected virtual bool StopRecord(bool needFormalize)
        {
            FileDataProvider file = fileDataProvider as FileDataProvider;
            if (file == null)
            {
                return false;
            }
            bool result = WriteDataFile();
            if (needFormalize)
            {
                foreach (DataMark mark in displaySetting.dataMarks.Values)
                {
                    file.AppendMark(mark);
                }
            }
            file.CloseWriter();
            if (needFormalize)
            {
                FileMutexExecutor.MutexExec(Path.GetFileName(FileFullPath), () => result = file.MergeMarkFile() && result);
                if (FileFullPath != DataFilePath)
                {
                    result = MoveFile(FileFullPath, DataFilePath) && result;
                }
            }
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                fileDataProvider = null;
            }
            return result;
        }

        /// <summary>
        /// The interrupted run's data file (at FileFullPath) is copied into a new one, which goes on
        /// with the new scans at the data number of their time; without it a new file is begun.
        /// </summary>
        protected virtual void OnRecovered(IDataProvider data)
        {
            recovering = true;
            try
            {
                string path = FileFullPath;
                string leftOver = path + ".recover";
                FileDataProvider old = new FileDataProvider();
                int blockNum = DataProviderHelper.CalcMaxDataNum(data.Interval, MemorySeconds);
                if (File.Exists(path))
                {
                    MoveFile(path, leftOver);
                }
                if (!File.Exists(leftOver) || !old.OpenReader(leftOver) || !old.ReadMainInfo(true, blockNum))
                {
                    old.CloseReader();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("No data file {0} to recover; a new one is begun.", path));
                    IDataProvider fresh = new FileDataProvider(data.Tags, data.OriginNo, data.OriginTime, data.Interval, blockNum, true, false, true, displaySetting)
                    { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
                    using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                    {
                        fullDataProvider = CreateMemDataProvider(data);
                        fileDataProvider = fresh;
                    }
                    StartRecord();
                    return;
                }

                long fileNextNo = old.OriginNo + old.FileDataNum;
                long atTime = old.OriginNo + (long)Math.Round((data.OriginTime - old.OriginTime).TotalSeconds / old.Interval);
                FileDataProvider file = new FileDataProvider(old.Tags, old.OriginNo, old.OriginTime, old.Interval, blockNum, true, false, true, old.DisplaySetting)
                { StartGuid = old.StartGuid, FileGuid = old.FileGuid };
                using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    recoveredDataNo = Math.Max(atTime, fileNextNo) - data.OriginNo;
                    fullDataProvider = CreateMemDataProvider(data);
                    fileDataProvider = file;
                }
                StartRecord();
                for (long no = old.OriginNo; no < fileNextNo; no += blockNum)
                {
                    if (old.ReadData(no, Math.Min(no + blockNum, fileNextNo) - 1))
                    {
                        file.AppendData(old);
                        WriteDataFile();
                    }
                }
                old.CloseReader();
                DeleteFile(leftOver);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Recovered {0} scans of {1}; new data go on at {2}.", fileNextNo - old.OriginNo, path, recoveredDataNo + data.OriginNo));
            }
            finally
            {
                recovering = false;
            }
        }

        /// <summary>The test's folder and that of FileFullPath (a device test has none).</summary>
        protected void CreateDataFolder()
        {
            if (!record)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataFilePath));
                Directory.CreateDirectory(Path.GetDirectoryName(FileFullPath));
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to create the data folder of {0}: {1}", FileFullPath, ex.Message));
            }
        }

        protected static bool MoveFile(string from, string to)
        {
            try
            {
                if (File.Exists(to))
                {
                    File.Delete(to);
                }
                File.Move(from, to);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to move {0} to {1}: {2}", from, to, ex.Message));
                return false;
            }
        }

        private static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to delete {0}: {1}", path, ex.Message));
            }
        }
        #endregion

        #region Marks and display setting
        /// <summary>Adds a mark (MarkNo below 0) or replaces the mark of its number; gives its number.</summary>
        public int AppendMark(DataMark mark)
        {
            int markNo;
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                markNo = displaySetting.AddMark(mark);
            }
            SaveDisplaySetting();
            return markNo;
        }

        public void DeleteMark(long groupMask, long startDataNo, long endDataNo)
        {
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                displaySetting.DeleteMark(groupMask, startDataNo, endDataNo);
            }
            SaveDisplaySetting();
        }

        /// <summary>
        /// The marks from startIndex to endIndex (-1: the first, the last) in mark-number order;
        /// endIndex becomes the index of the last one given.
        /// </summary>
        public List<DataMark> GetMarks(ref int startIndex, ref int endIndex)
        {
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                int num = displaySetting.GetMarkNum();
                if (startIndex < 0)
                {
                    startIndex = 0;
                }
                if (endIndex < 0 || endIndex > num - 1)
                {
                    endIndex = num - 1;
                }
                List<DataMark> marks = new List<DataMark>();
                for (int i = startIndex; i <= endIndex; i++)
                {
                    marks.Add(displaySetting.GetMark(i));
                }
                return marks;
            }
        }

        public byte[] GetDisplaySetting()
        {
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                return displaySetting.GetBytes();
            }
        }

        public ErrorCode UpdateDisplaySetting(byte[] data)
        {
            bool parsed;
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                parsed = displaySetting.Parse(data);
            }
            if (!parsed)
            {
                return ErrorCode.WRONG_DATA_TYPE;
            }
            SaveDisplaySetting();
            return ErrorCode.Success;
        }

        /// <summary>One group per test group, one wave per channel (the tag's index as logical channel number).</summary>
        protected virtual void ConstructDisplaySetting()
        {
            displaySetting.Initialize();
            displaySetting.ResetMarks();
            displaySetting.labelMode = LabelMode.ShowLogicalNo;
            displaySetting.showAlarm = Setting.IsAlarmSetted();
            int tagIndex = 0;
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                GroupSetting group = displaySetting.groups[i];
                group.use = i < Setting.Groups.Count;
                if (!group.use)
                {
                    continue;
                }
                group.groupName = Setting.Groups[i].Name;
                for (int j = 0; j < group.waves.Length; j++)
                {
                    WaveSetting wave = group.waves[j];
                    wave.use = j < Setting.Groups[i].Channels.Count;
                    wave.logicalChNo = wave.use ? tagIndex++ : -1;
                    if (wave.use)
                    {
                        TestChannelSetting channel = Setting.Groups[i].Channels[j];
                        ChannelInfo info = channel.Channel != null ? channel.Channel.Channel : channel.Terminal.Channel.Channel;
                        wave.scaleMin = info.min;
                        wave.scaleMax = info.max;
                        wave.color = GroupSetting.GetColor(j);
                    }
                }
            }
        }

        /// <summary>Reads the display setting saved beside the data file.</summary>
        protected bool LoadDisplaySetting()
        {
            return Setting != null && Setting.StartTime != DateTime.MinValue && displaySetting.Load(DisplaySettingPath);
        }

        /// <summary>Saves the display setting beside the data file, once the test's folder exists.</summary>
        protected bool SaveDisplaySetting()
        {
            if (!record || Setting == null || !Directory.Exists(Path.GetDirectoryName(DisplaySettingPath)))
            {
                return false;
            }
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                return displaySetting.Save(DisplaySettingPath);
            }
        }
        #endregion
    }
}
