/*
 * Holds one device's record on top of Node: connection and login strings, calibration check and
 * expiry times, a status and a reference count, raw extension bytes and its channel list. The
 * constructor gives every field a default and leaves the channel list null. Once the list is
 * filled, MakeDeviceChDict turns it into a lookup from channel ID to that channel and its
 * position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Base
{
    public class DeviceSetting : Node
    {
        public Guid Guid { get; set; }

        /// <summary>
        /// 机种类型
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// 网络地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public string SerialNo { get; set; }

        /// <summary>
        /// 检定时间
        /// </summary>
        public DateTime CheckTime { get; set; }

        /// <summary>
        /// 检定有效期
        /// </summary>
        public DateTime ValidTime { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// 状态
        /// 0:可用
        /// 1:已删除
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// 引用数
        /// </summary>
        public int RefNum { get; set; }

        /// <summary>
        /// 扩展信息
        /// </summary>
        public byte[] ext { get; set; }

        /// <summary>
        /// 所属机种的所有通道
        /// </summary>
        public ObservableCollection<DeviceChannelSetting> Channels { get; set; }

        public DeviceSetting()
        {
            Guid = System.Guid.Empty;
            
            // The hexadecimal text is parsed to an int and stored as its decimal string, so
            // DeviceType holds decimal digits rather than the hex form written here.
            DeviceType = Convert.ToInt32("04110111",16).ToString();
            Address = "127.0.0.1,34316";
            UserName = "admin";
            UserID = "";
            Password = "";
            SerialNo = "";
            CheckTime = DateTime.MinValue;
            ValidTime = DateTime.MinValue;
            // UpdateTime is inherited from Node, whose constructor has already run; it is set
            // again here along with the other times.
            UpdateTime = DateTime.MinValue;
            Comment = "";
            Status = 0;
            RefNum = 0;
            ext = null;
            // Channels starts null, so it must be assigned before MakeDeviceChDict is called, or
            // the Count access there throws.
            Channels = null;
        }

        /// <summary>
        /// 生成机种的channelID，机种channel的index字典
        /// </summary>
        /// <returns></returns>
        public Dictionary<long, Tuple<int, DeviceChannelSetting>> MakeDeviceChDict()
        {
            Dictionary<long, Tuple<int, DeviceChannelSetting>> chDict = new Dictionary<long, Tuple<int, DeviceChannelSetting>>();
            for (int i = 0; i < Channels.Count; i++)
            {
                DeviceChannelSetting chSetting = Channels[i];
                // Indexer assignment instead of Add means a repeated channel ID overwrites the
                // earlier entry rather than throwing: IDs 7, 9, 7 give 7 mapped to (2, third
                // channel) and 9 mapped to (1, second channel).
                chDict[chSetting.ID] = new Tuple<int, DeviceChannelSetting>(i, chSetting);
            }
            return chDict;
        }
    }
}
