/*
 * Fronts the data engine. It owns a set of modules driven through OnExecute, a DeviceManager that
 * shares mounted devices, and a table of acquisition tasks keyed by their test setting ID. The
 * task table and the task limit are guarded by a reader-writer lock with a 10-second timeout.
 * Per-task calls look the task up under the read lock and call it after the lock is released.
 * Setup loads drivers and sets the limit, MountDevice makes devices available, and CreateTask
 * binds a test to them before Start, Execute and the data queries are used by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Test.Base;
using MelviRix.Data.Core;
using MelviRix.Driver;
using System.Threading;
using MelviRix.Log;

namespace MelviRix.Data.Engine
{
    public class DataEngine : IExecutable
    {
        public string dataFolder;
        private List<BaseModule> moduleList = new List<BaseModule>();
        /// <summary>
        /// Static, so one limit is shared by every DataEngine instance; Setup and UpdateMaxTestNum
        /// both overwrite it.
        /// </summary>
        private static int maxTestNum = 10;

        private ReaderWriterLock rwLock = new ReaderWriterLock();
        private readonly int lockTimeout = 10000;
        private Dictionary<long, ITask> tasks = new Dictionary<long, ITask>();
        private DeviceManager deviceManager = new DeviceManager();

        /// <summary>
        /// Every module is started inside the constructor, before Setup has been called.
        /// </summary>
        public DataEngine()
        {
            moduleList.Add(new BaseTimeModule());

            this.Initialize();
        }
        /// <summary>
        /// The task limit comes from the second byte of productInfo, so productInfo needs at least
        /// two bytes. A byte cannot be negative, so the inner check only ever sees 0. It then
        /// becomes 10 for an empty user name or "DebugUser"; otherwise it stays 0 and CreateTask
        /// refuses every task.
        /// </summary>
        public void Setup(string endUserName, byte[] productInfo)
        {
            DriverHelper.Setup(endUserName, productInfo);
            DriverHelper.LoadDrivers();

            maxTestNum = (int)productInfo[1];
            if (maxTestNum <= 0)
            {
                if ((endUserName.Length <= 0) || (endUserName == "DebugUser"))
                {
                    maxTestNum = 10;
                }
            }
        }

        public void Initialize()
        {
            foreach (BaseModule module in moduleList)
            {
                module.Start();
            }
        }
        /// <summary>
        /// This is an ordinary method, not a C# finalizer, so modules are stopped only when it is
        /// called.
        /// </summary>
        public void Finalizer()
        {
            foreach (BaseModule module in moduleList)
            {
                module.Stop();
            }
        }

        /// <summary>
        /// Mounting an ID that is already mounted adds a reference in DeviceManager instead of
        /// creating a second device. The result tells whether a device is available.
        /// </summary>
        public bool MountDevice(DeviceSetting setting)
        {
            IDevice device = deviceManager.AllocDevice(setting);

            if (device != null)
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            String.Format("MountDevice[Name:{0}, ID:{1}] succeed.", setting.Name, setting.ID));
            else
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            String.Format("MountDevice[Name:{0}, ID:{1}] failed.", setting.Name, setting.ID));

            return device != null;
        }
        /// <summary>
        /// Returns true whenever the ID was mounted, even if other references keep the device
        /// running.
        /// </summary>
        public bool UnmountDevice(DeviceSetting setting)
        {
            bool ret = deviceManager.FreeDevice(setting.ID);

            if (ret)
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            String.Format("UnmountDevice[Name:{0}, ID:{1}] succeed.", setting.Name, setting.ID));
            else
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            String.Format("UnmountDevice[Name:{0}, ID:{1}] failed.", setting.Name, setting.ID));

            return ret;
        }

        /// <summary>
        /// Returns the setting's ID on success and -1 when the limit is reached. Device lookups
        /// happen before the write lock is taken, and unmounted devices are handed to the task as
        /// null entries.
        /// </summary>
        public long CreateTask(TaskType type, TestSetting setting, DeviceSetting[] deviceSettings)
        {
            long ret = -1;

            List<IDevice> devices = new List<IDevice>();
            foreach (DeviceSetting devSetting in deviceSettings)
            {
                // could be null
                devices.Add(deviceManager.GetDevice(devSetting.ID));
            }

            using (WriterLockWrapper wrapper = new WriterLockWrapper(rwLock, lockTimeout))
            {
                if (tasks.Count < maxTestNum)
                {
                    ITask task = new DAQTask(setting, deviceSettings.ToList<DeviceSetting>(), devices);
                    ret = setting.ID;

                    // If a task with this ID already exists, the new task is dropped and the
                    // existing one stays. The ID is still returned as success.
                    if (!tasks.ContainsKey(ret))
                    {
                        tasks.Add(ret, task);
                    }

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        String.Format("Succeed to create task in DataEngine.CreateTask(). TaskNum:{0}, maxNum:{1}",
                        tasks.Count, maxTestNum));
                }
                else
                {
                    ret = -1;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        String.Format("Failed to create task due to reach max num in DataEngine.CreateTask(). TaskNum:{0}, maxNum:{1}",
                        tasks.Count, maxTestNum));
                }
            }

            return ret;
        }
        /// <summary>
        /// The task is removed under the write lock but stopped after the lock is released, so a
        /// slow Stop does not hold up other callers. Unknown IDs are ignored.
        /// </summary>
        public void DeleteTask(long ID)
        {
            ITask task = null;

            using (WriterLockWrapper wrapper = new WriterLockWrapper(rwLock, lockTimeout))
            {
                if (tasks.ContainsKey(ID))
                {
                    task = tasks[ID];
                    tasks.Remove(ID);
                }
            }

            if (task != null && task.IsRunning())
            {
                task.Stop();
            }
        }
        public void GetTaskNumInfo(out int runningNum, out int maxNum)
        {
            using (ReaderLockWrapper wrapper = new ReaderLockWrapper(rwLock, lockTimeout))
            {
                runningNum = tasks.Count;
                maxNum = maxTestNum;
            }
        }
        /// <summary>
        /// Lowering the limit removes no existing task. It only blocks CreateTask until the count
        /// falls below it.
        /// </summary>
        public void UpdateMaxTestNum(int maxNum)
        {
            using (WriterLockWrapper wrapper = new WriterLockWrapper(rwLock, lockTimeout))
            {
                maxTestNum = maxNum;
            }
        }

        /// <summary>
        /// Like the other per-task methods below, this does nothing for an unknown ID and gives the
        /// default result: false, null, an empty list or -1.
        /// </summary>
        public bool Start(long taskID)
        {
            bool ret = false;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.Start();
            }

            return ret;
        }
        public void Stop(long taskID)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.Stop();
            }
        }
        public void Execute(long taskID)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.Execute();
            }
        }
        public bool IsRunning(long taskID)
        {
            bool ret = false;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.IsRunning();
            }

            return ret;
        }
        public IDataProvider GetDataProvider(long taskID)
        {
            IDataProvider provider = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                provider = task.GetDataProvider();
            }

            return provider;
        }
        /// <summary>
        /// startNo and endNo go to the task by reference and keep the caller's values when the task
        /// is unknown. A maxDataNum of -1 is passed through as is.
        /// </summary>
        public IDataProvider GetDataProvider(long taskID, ref long startNo, ref long endNo, int maxDataNum = -1)
        {
            IDataProvider provider = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                provider = task.GetDataProvider(ref startNo, ref endNo, maxDataNum);
            }

            return provider;
        }

        public void GetRawData(long taskID, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            dataBuf = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.GetRawData(ref startNo, ref endNo, out dataBuf);
            }
        }

        public void GetDataRange(long taskID, out long startNo, out long endNo)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.GetDataRange(out startNo, out endNo);
            }
            else
            {
                startNo = -1;
                endNo = -1;
            }
        }

        public List<DataMark> GetMarks(long taskID, ref int startIndex, ref int endIndex)
        {
            return null;
        }

        public bool GetAlarmHold(long taskID)
        {
            bool isAlarmHold = false;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                isAlarmHold = task.GetAlarmHold();
            }

            return isAlarmHold;
        }

        public void AckAlarm(long taskID)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.AckAlarm();
            }
        }

        /// <summary>
        /// Returns an empty list, never null. Devices the task holds as null are skipped, so the
        /// list can be shorter than GetDeviceNum.
        /// </summary>
        public List<DeviceCommStatus> GetDeviceStatus(long taskID)
        {
            List<DeviceCommStatus> statusList = new List<DeviceCommStatus>();

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                int num = task.GetDeviceNum();
                for (int i = 0; i < num; i++)
                {
                    IDevice device = task.GetDevice(i);

                    if (device != null)
                    {
                        DeviceCommStatus status = device.GetCommStatus();
                        statusList.Add(status);
                    }
                }
            }

            return statusList;
        }

        public bool GetTags(long taskID, out List<TagInfo> tags)
        {
            bool ret = false;

            tags = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.GetTags(out tags);
            }

            return ret;
        }

        public bool AppendMark(long taskID, int fifoNo, long groupMask, long dataNo, string label)
        {
            return true;
        }

        /// <summary>
        /// Clears the channels of the caller's own setting object before registering, so the caller
        /// sees that change. Registration does not add the device to the mounted-device table.
        /// </summary>
        public bool RegisteGA10Device(DeviceSetting setting, out DeviceSetting registedDevice)
        {
            setting.Channels.Clear();
            return DeviceManager.RegisteDevice(setting, out registedDevice);
        }
        public bool UnregisteGA10Device(DeviceSetting setting)
        {
            return true;
        }

        /// <summary>
        /// Each driver's type and port lists are paired by index and cut at the shorter one. devNum
        /// is increased rather than set: devNum 3 with two drivers offering two types each gives 7.
        /// Always returns true.
        /// </summary>
        public bool GetSupportedModbusDeviceList(out ModbusDeviceInfo[] infos, ref int devNum)
        {
            List<ModbusDeviceInfo> infoList = new List<ModbusDeviceInfo>();

            foreach (KeyValuePair<string, DriverInfo> item in DriverHelper.DriverDict)
            {
                string devType = item.Key;
                DriverInfo info = item.Value;

                for (int i = 0; i < info.SupportedDeviceTypeList.Count && i < info.SupportedDevicePortNoList.Count; i++)
                {
                    ModbusDeviceInfo mdInfo = new ModbusDeviceInfo
                    {
                        description = new SPModbusDescription
                        {
                            devName = info.SupportedDeviceTypeList[i],
                            optionNum = 0,
                            options01 = devType,
                            options02 = info.Url,
                            options03 = "",
                            options04 = "",
                            options05 = "_DataEngineEx_"
                        },
                        portNo = info.SupportedDevicePortNoList[i]
                    };

                    infoList.Add(mdInfo);
                }
            }

            infos = infoList.ToArray<ModbusDeviceInfo>();

            devNum = devNum + infos.Length;

            return true;
        }

        public bool WriteData(long taskID, int tagIndex, double value)
        {
            bool ret = false;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.WriteData(tagIndex, value);
            }

            return ret;
        }

        /// <summary>
        /// Forwards the execution count to every module in list order.
        /// </summary>
        public void OnExecute(long count)
        {
            foreach (BaseModule module in moduleList)
            {
                module.OnExecute(count);
            }
        }

        /// <summary>
        /// The lock is released once the task is returned. The caller may therefore hold a task
        /// that DeleteTask has since removed and stopped.
        /// </summary>
        private ITask GetTaskWithReadLock(long ID)
        {
            using (ReaderLockWrapper wrapper = new ReaderLockWrapper(rwLock, lockTimeout))
            {
                return GetTaskWithoutLock(ID);
            }
        }
        /// <summary>
        /// Reads the table without locking, so the caller must already hold rwLock.
        /// </summary>
        private ITask GetTaskWithoutLock(long ID)
        {
            ITask task = null;

            if (tasks.ContainsKey(ID))
            {
                task = tasks[ID];
            }

            return task;
        }
    }
}
