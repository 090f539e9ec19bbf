using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using MelviRix.Test.Base;
using MelviRix.Log;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Static methods that store device settings in the TBDevice and TBChannel tables, with a node
    /// row for each device kept through DBNode. Writes hold DBLocker.rwLock as writer and reads
    /// hold it as reader, each with a 60*1000 timeout, so every method runs its queries and
    /// SaveChanges inside the lock.
    /// </summary>
    public class DBDevice
    {
        #region insert
        /// <summary>
        /// Adds a device under a newly made id, then its channels in a second SaveChanges. Returns
        /// true only if the device save writes exactly one object and the channel save, if any,
        /// does not throw; addedID stays -1 when the device save throws.
        /// </summary>
        public static bool Add(ConfigdataEntities context, DeviceSetting setting, out long addedID)
        {
            bool ret = false;
            using (WriterLockWrapper rw = new WriterLockWrapper(DBLocker.rwLock, 60*1000))
            {
                // The node is added first so that setting.RefID already holds DBNode.Add's result
                // when the conversion below reads setting.
                setting.RefID = DBNode.Add(context, setting);
                addedID = -1;

                TBDevice device = new TBDevice();
                DataConvertor.Convert(setting, device);
                // The id is set after Convert, so a fresh id replaces whatever id came from
                // setting.
                device.id = DBGuid.MakeId();
                context.TBDevice.AddObject(device);
                try
                {
                    // Only a count of exactly one gives true, so any other count is reported as
                    // failure even though SaveChanges returned without an exception.
                    ret = context.SaveChanges() == 1;
                    addedID = device.id;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }

                // Channels are only stored once the device row is saved, so each channel's DevID
                // points at a stored device.
                if (ret)
                {
                    if (setting.Channels != null)
                    {
                        //把其中的通道插入
                        foreach (DeviceChannelSetting channel in setting.Channels)
                        {
                            TBChannel dev_channel = new TBChannel();
                            // The new id and the device id are written back into the caller's
                            // channel object before conversion, so the caller sees the stored
                            // keys.
                            channel.ID = DBGuid.MakeId();
                            channel.DevID = device.id;
                            DataConvertor.Convert(channel, dev_channel);
                            context.TBChannel.AddObject(dev_channel);
                        }
                        try
                        {
                            // A failure here is logged and Add returns false, though the device
                            // stays saved.
                            context.SaveChanges();
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Instance.WriteToLog(ex);
                            ret = false;
                        }
                    }
                }
            }
            
            return ret;
        }
        #endregion

        #region delete
        /// <summary>
        /// Marks the device's node, its channels and the device row for deletion, then commits them
        /// all in one SaveChanges. Channels whose deviceId matches are removed even if no device
        /// row is found.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool ret = false;
            using (WriterLockWrapper rw = new WriterLockWrapper(DBLocker.rwLock, 60*1000))
            {
                TBDevice dev = context.TBDevice.Where(d => d.id == id).SingleOrDefault();
                if (null != dev)
                {
                    // A device whose id is not positive keeps its node; its channels and row are
                    // still marked below.
                    if (dev.id > 0)
                    {
                        DBNode.Delete(context, dev.nodeId);
                    }
                }
                //删除设备下的测试通道
                context.TBChannel.Where(c => c.deviceId == id).ToList().ForEach(context.DeleteObject);
                //删除设备自身的配置
                context.TBDevice.Where(d => d.id == id).ToList().ForEach(context.DeleteObject);
                try
                {
                    // One save covers several objects, so e.g. a device with three channels writes
                    // at least four; any count of one or more gives true.
                    ret = context.SaveChanges() >= 1;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            
            return ret;
        }
        #endregion

        #region update
        /// <summary>
        /// Syncs the stored channels with setting.Channels by channel number, then updates the node
        /// and device row in one SaveChanges. setting.Channels must not be null, since Select is
        /// called on it.
        /// </summary>
        public static bool Update(ConfigdataEntities context, DeviceSetting setting)
        {
            bool ret = false;

            using (WriterLockWrapper rw = new WriterLockWrapper(DBLocker.rwLock, 60*1000))
            {
                // With no device of this id, or one with a non-positive id, false is returned
                // before anything is staged.
                if (!context.TBDevice.Any(d => d.id == setting.ID && d.id > 0))
                {
                    return ret;
                }
                var devChannelList = context.TBChannel.Where(c => c.deviceId == setting.ID).ToList();

                // Stored channels whose number is not in this set are deleted. Example: stored 1,
                // 2, 3 and setting 2, 3, 4 give 1 deleted, 2 and 3 updated, 4 added.
                HashSet<long> hs = new HashSet<long>(setting.Channels.Select(c => (long)c.Channel.no).Distinct());

                foreach (TBChannel dev_channel in devChannelList)
                {
                    if (!hs.Contains(dev_channel.chNo))
                    {
                        context.DeleteObject(dev_channel);
                    }
                }
                // ToDictionary throws if two stored channels of this device share a chNo.
                var chDict = context.TBChannel.Where(c => c.deviceId == setting.ID)
                    .ToList().ToDictionary(c => c.chNo);
                //处理设备的测试通道
                foreach (DeviceChannelSetting channel in setting.Channels)
                {
                    TBChannel dev_channel;
                    // A matched channel keeps its stored id and deviceId, which are copied into
                    // the setting before conversion so the row keeps its keys.
                    if (chDict.TryGetValue(channel.Channel.no, out dev_channel)
                        && null != dev_channel && dev_channel.id > 0)
                    {
                        channel.ID = dev_channel.id;
                        channel.DevID = dev_channel.deviceId;
                        DataConvertor.Convert(channel, dev_channel);
                    }

                    else
                    {
                        // A channel number with no stored row becomes a new row with a fresh id
                        // under this device.
                        dev_channel = new TBChannel();
                        channel.ID = DBGuid.MakeId();
                        channel.DevID = setting.ID;
                        DataConvertor.Convert(channel, dev_channel);
                        context.TBChannel.AddObject(dev_channel);
                    }
                }
                // Channel changes are only staged up to here; a missing device row returns
                // before any of them is staged.
                TBDevice dev = context.TBDevice.Where(d=>d.id == setting.ID).SingleOrDefault();
                // This single SaveChanges commits the channel deletes, updates and adds along with
                // the node and device changes.
                if(null != dev && dev.id>0)
                {
                  DBNode.Update(context,setting);
                  DataConvertor.Convert(setting, dev);
                  try
                  {
                      ret = context.SaveChanges() >= 1;
                  }
                  catch (Exception ex)
                  {
                      LogWriter.Instance.WriteToLog(ex);
                  }
                }
            }

            return ret;
        }

        /// <summary>
        /// Same as the device part of Update: node and device row only, with channels left as
        /// stored.
        /// </summary>
        public static bool UpdateInfo(ConfigdataEntities context, DeviceSetting setting)
        {
            bool ret = false;

            using (WriterLockWrapper rw = new WriterLockWrapper(DBLocker.rwLock, 60*1000))
            {
                TBDevice dev = context.TBDevice.Where(d => d.id == setting.ID).SingleOrDefault();
                if (null != dev && dev.id > 0)
                {
                    DBNode.Update(context, setting);
                    DataConvertor.Convert(setting, dev);
                    try
                    {
                        ret = context.SaveChanges() >= 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }

            return ret;
        }
        #endregion

        #region select
        /// <summary>
        /// Reads one device with its channels sorted by chNo. On a missing row or a non-positive id
        /// it returns false and setting stays null.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out DeviceSetting setting)
        {
            bool ret = false;
            setting = null;

            using (ReaderLockWrapper rw = new ReaderLockWrapper(DBLocker.rwLock, 60*1000))
            {
                DeviceSetting readSetting = new DeviceSetting();

                TBDevice dev = context.TBDevice.Where(d => d.id == id).SingleOrDefault();
                if (null != dev && dev.id > 0)
                {
                    DataConvertor.Convert(dev, readSetting);
                    // The flag value is passed to DBNode.GetItem as given.
                    DBNode.GetItem(context, dev.nodeId, readSetting, 0x00000804);
                    var devChannelList = context.TBChannel.Where(c => c.deviceId == id).OrderBy(ch => ch.chNo).ToList();

                    foreach (TBChannel channel in devChannelList)
                    {
                        DeviceChannelSetting tsetting = new DeviceChannelSetting();
                        DataConvertor.Convert(channel, tsetting);
                        readSetting.Channels.Add(tsetting);
                    }
                    // setting is only handed out once the device and all its channels are read.
                    setting = readSetting;
                    ret = true;
                }
            }

            return ret;
        }
        /// <summary>
        /// Lists devices in the orderNo order of their nodes. The inner join leaves out devices
        /// whose nodeId matches no node.
        /// </summary>
        public static void GetItems(ConfigdataEntities context, out ObservableCollection<DeviceSetting> settingList)
        {
            using (ReaderLockWrapper rw = new ReaderLockWrapper(DBLocker.rwLock, 60*1000))
            {
                ObservableCollection<DeviceSetting> devices = new ObservableCollection<DeviceSetting>();

                context.TBDevice.Join(context.TBNode, d => d.nodeId, n => n.id,
                    (d, n) => new { d, n })
                    .OrderBy(h => h.n.orderNo).Select(h => h.d)
                    .ToList().ForEach(d =>
                {
                    DeviceSetting tsetting;
                    // Each device is reloaded in full through GetItem; a device with a
                    // non-positive id comes back null and is added as a null entry.
                    GetItem(context, d.id, out tsetting);
                    devices.Add(tsetting);
                });
                settingList = devices;
            }
        }

        /// <summary>
        /// Updates the device when GetItem finds it, otherwise inserts it. replaced is true only
        /// when an existing device was updated successfully.
        /// </summary>
        public static bool Export(ConfigdataEntities context, DeviceSetting setting, out bool replaced)
        {
            bool ret = false;
            replaced = false;
            DeviceSetting tset = null;

            // GetItem's reader lock is released before Update or Insert takes the writer lock.
            if (DBDevice.GetItem(context, setting.ID, out tset) && null != tset)
            {
                ret = Update(context, setting);
                replaced = ret;
            }
            else
            {
                ret = Insert(context, setting);
            }

            return ret;
        }

        /// <summary>
        /// Unlike Add, keeps the ids held by setting: no new device id is made and channel ids are
        /// left as the setting holds them. The node is stored first through DBNode.Insert, and
        /// nothing else is done if that returns false.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, DeviceSetting setting)
        {
            bool ret = false;
            using (WriterLockWrapper rw = new WriterLockWrapper(DBLocker.rwLock, 60*1000))
            {
                ret = DBNode.Insert(context, setting);
                if (ret)
                {
                    TBDevice device = new TBDevice();
                    DataConvertor.Convert(setting, device);
                    context.TBDevice.AddObject(device);
                    try
                    {
                        ret = context.SaveChanges() == 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                        ret = false;
                    }

                    if (ret)
                    {
                        if (setting.Channels != null)
                        {
                            //把其中的通道插入
                            List<TBChannel> addedChannels = new List<TBChannel>();
                            foreach (DeviceChannelSetting channel in setting.Channels)
                            {
                                TBChannel dev_channel = new TBChannel();
                                // DevID comes from the device row, which took its id from setting
                                // during conversion.
                                channel.DevID = device.id;
                                DataConvertor.Convert(channel, dev_channel);
                                context.TBChannel.AddObject(dev_channel);
                                addedChannels.Add(dev_channel);
                            }
                            try
                            {
                                // As in Add, a failed channel save is logged and the result is
                                // false; the unsaved channels are detached from the context.
                                context.SaveChanges();
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Instance.WriteToLog(ex);
                                addedChannels.ForEach(context.Detach);
                                ret = false;
                            }
                        }
                    }
                }
            }
            return ret;
        }
        #endregion

        #region private
        /// <summary>
        /// True when exactly one channel has this number; SingleOrDefault throws if more than one
        /// does.
        /// </summary>
        private static bool ContainChannel(DeviceSetting setting, long chNo)
        {
            return setting.Channels.Where(c => c.Channel.no == chNo).SingleOrDefault() != null ? true : false;
        }
        #endregion
    }
}
