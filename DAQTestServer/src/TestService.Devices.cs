using System;
using System.Collections.ObjectModel;
using MelviRix.Data.Engine;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    public partial class TestService
    {
        #region Devices
        public ErrorCode GetDeviceList(Guid sessionID, out ObservableCollection<DeviceSetting> devices)
        {
            ObservableCollection<DeviceSetting> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBDevice.GetItems(context, out result);
                return ErrorCode.Success;
            });
            devices = result;
            return code;
        }

        public ErrorCode GetDevice(Guid sessionID, long id, out DeviceSetting device)
        {
            DeviceSetting result = null;
            ErrorCode code = Run(sessionID, context => Found(DBDevice.GetItem(context, id, out result)));
            device = result;
            return code;
        }

        /// <summary>
        /// Stores the device as given; one without channels (as 036's device panel adds it) is
        /// first read from the device, and is not stored when the device cannot be reached.
        /// </summary>
        public ErrorCode AddDevice(Guid sessionID, DeviceSetting device, out long addedID)
        {
            long id = -1;
            ErrorCode code = Run(sessionID, context => device.Channels.Count == 0 && !ReadDevice(device)
                ? ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED : Added(DBDevice.Add(context, device, out id)));
            addedID = id;
            return code;
        }

        /// <summary>
        /// Reads the device again at its address and stores it with the channels read (DBDevice's
        /// Update keeps the stored id of a channel whose number is read again, drops the others).
        /// </summary>
        public ErrorCode UpdateDevice(Guid sessionID, DeviceSetting device)
        {
            return Run(sessionID, context => ReadDevice(device)
                ? Saved(DBDevice.Update(context, device)) : ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED);
        }

        /// <summary>
        /// Connects to the device through the engine's driver and fills its channels and serial
        /// number with what the device reports (the engine's RegisteGA10Device fills device
        /// itself); false when the device cannot be reached.
        /// </summary>
        private bool ReadDevice(DeviceSetting device)
        {
            DeviceSetting read;
            return engine.RegisteGA10Device(device, out read);
        }

        /// <summary>Stores the device without its channels.</summary>
        public ErrorCode UpdateDeviceInfo(Guid sessionID, DeviceSetting device)
        {
            return Run(sessionID, context => Saved(DBDevice.UpdateInfo(context, device)));
        }

        public ErrorCode DeleteDevice(Guid sessionID, long id)
        {
            return Run(sessionID, context => Found(DBDevice.Delete(context, id)));
        }
        #endregion

        #region Benches
        public ErrorCode GetBenchList(Guid sessionID, out ObservableCollection<BenchSetting> benches)
        {
            ObservableCollection<BenchSetting> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBBench.GetItems(context, out result);
                return ErrorCode.Success;
            });
            benches = result;
            return code;
        }

        public ErrorCode GetBench(Guid sessionID, long id, out BenchSetting bench)
        {
            BenchSetting result = null;
            ErrorCode code = Run(sessionID, context => Found(DBBench.GetItem(context, id, out result)));
            bench = result;
            return code;
        }

        public ErrorCode AddBench(Guid sessionID, BenchSetting bench, out long addedID)
        {
            long id = -1;
            ErrorCode code = Run(sessionID, context => Added(DBBench.Add(context, bench, out id)));
            addedID = id;
            return code;
        }

        public ErrorCode UpdateBench(Guid sessionID, BenchSetting bench)
        {
            return Run(sessionID, context => Saved(DBBench.Update(context, bench)));
        }

        public ErrorCode DeleteBench(Guid sessionID, long id)
        {
            return Run(sessionID, context => Found(DBBench.Delete(context, id)));
        }
        #endregion

        /// <summary>
        /// The devices that the driver plug-ins support, as the data engine lists them from the
        /// drivers it loaded; empty without an engine.
        /// </summary>
        public ErrorCode GetSupportedModbusDevList(Guid sessionID, out ObservableCollection<ModbusDeviceInfo> devices)
        {
            ObservableCollection<ModbusDeviceInfo> result = null;
            ErrorCode code = RunSession(sessionID, session =>
            {
                result = new ObservableCollection<ModbusDeviceInfo>(SupportedDevices(engine));
                return ErrorCode.Success;
            });
            devices = result;
            return code;
        }

        /// <summary>The devices of the engine's drivers (none without an engine).</summary>
        public static ModbusDeviceInfo[] SupportedDevices(DataEngine engine)
        {
            ModbusDeviceInfo[] infos = new ModbusDeviceInfo[0];
            int num = 0;
            if (engine != null)
            {
                engine.GetSupportedModbusDeviceList(out infos, ref num);
            }
            return infos;
        }
    }
}
