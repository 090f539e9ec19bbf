/*
 * Shares devices by ID with a reference count. AllocDevice creates and starts a DeviceRunner on
 * the first request and only adds a reference on later ones. FreeDevice drops a reference, and
 * when the count reaches zero it removes the device from the table and stops it. The table is
 * guarded by a reader-writer lock, and Start and Stop run after that lock is released.
 */
using System;
using System.Collections.Generic;
using MelviRix.Test.Base;
using System.Threading;

namespace MelviRix.Data.Engine
{
    public class DeviceManager
    {
        private Dictionary<long, IDevice> devices = new Dictionary<long, IDevice>();
        private ReaderWriterLock rwLock = new ReaderWriterLock();
        private readonly int lockTimeout = 10000;

        public DeviceManager()
        {
        }

        public IDevice AllocDevice(DeviceSetting setting)
        {
            IDevice device = null;
            bool toStart = false;

            using (WriterLockWrapper wrapper = new WriterLockWrapper(rwLock, lockTimeout))
            {
                device = GetDevice(setting.ID);
                if (device == null)
                {
                    device = new DeviceRunner(setting, new TimeSpan(0, 0, 30), 100000L);
                    device.AddReference();
                    devices.Add(setting.ID, device);
                    toStart = true;
                }
                else
                {
                    device.AddReference();
                }
            }

            // toStart is set only for a device created in this call, so a shared device is never
            // started twice.
            if (toStart && device != null)
            {
                device.Start();
            }

            return device;
        }
        /// <summary>
        /// Returns true whenever the ID was found, even if other references remain; an unknown ID
        /// gives false.
        /// </summary>
        public bool FreeDevice(long ID)
        {
            bool ret = false;
            IDevice device = null;
            int count = 0;

            using (WriterLockWrapper wrapper = new WriterLockWrapper(rwLock, lockTimeout))
            {
                device = GetDevice(ID);
                if (device != null)
                {
                    count = device.Dereference();
                    if (count <= 0)
                    {
                        devices.Remove(ID);
                    }

                    ret = true;
                }
            }

            // count stays 0 for an unknown ID, so the null check is what keeps Stop from running
            // in that case.
            if (count <= 0 && device != null)
            {
                device.Stop();
            }

            return ret;
        }

        public IDevice GetDevice(long ID)
        {
            IDevice device = null;

            using (ReaderLockWrapper wrapper = new ReaderLockWrapper(rwLock, lockTimeout))
            {
                if (devices.ContainsKey(ID))
                {
                    device = devices[ID];
                }
            }

            return device;
        }

        /// <summary>
        /// Tries the connection with a temporary runner that is not added to the table, so
        /// registering does not mount the device.
        /// </summary>
        public static bool RegisteDevice(DeviceSetting setting, out DeviceSetting registedSetting)
        {
            DeviceRunner device = new DeviceRunner(setting, new TimeSpan(0, 0, 30), 100000L);
            return device.TryConnectDevice(out registedSetting);
        }
    }
}
