/*
 * Reads a per-device JSON settings file into three things: raw-logging settings, an optional cycle
 * message ID and a list of cyclically sent signals. The file sits beside the running executable
 * under Drivers/PACan and is named after the device type. Until LoadConfig succeeds, the
 * properties hold the constructor defaults. The CANSendSignal objects created here are handed out
 * by reference, so their consumer can later assign channel numbers and send times on them.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelviRix.Driver
{
    internal class CANConfig
    {
        // CAN 相关属性
        public string CANRawDataPath { get; private set; }
        public int CANRawDataFileLineNum { get; private set; }
        public List<CANSendSignal> SendSignalList { get; private set; }
        public int CycleMsgID { get; private set; }


        /// <summary>
        /// Defaults mean no raw-data path, so logging stays off, and a per-file cap of
        /// int.MaxValue. There are no send signals, and the cycle ID is -1, which the caller treats
        /// as no override.
        /// </summary>
        public CANConfig()
        {
            CANRawDataPath = "";
            CANRawDataFileLineNum = int.MaxValue;
            SendSignalList = new List<CANSendSignal>();
            CycleMsgID = -1;
        }

        public bool LoadConfig(string deviceTypeName)
        {
            bool result = false;

            // 设置文件路径
            string settingFilePath = GetSettingFilePath(deviceTypeName);
            // A missing file returns false and leaves every property as it was, including a signal
            // list from an earlier load.
            if (File.Exists(settingFilePath))
            {
                string json = File.ReadAllText(settingFilePath);
                JObject obj = JObject.Parse(json);
                if (obj["报文记录路径"] != null)
                {
                    CANRawDataPath = obj["报文记录路径"].Value<string>();
                }

                if (obj["单个文件报文记录数量"] != null)
                {
                    CANRawDataFileLineNum = obj["单个文件报文记录数量"].Value<int>();
                }

                if (obj["周期消息ID"] != null)
                {
                    CycleMsgID = obj["周期消息ID"].Value<int>();
                }

                // Cleared before refilling, so a repeated load replaces the signal list rather
                // than appending to it.
                SendSignalList.Clear();

                if (obj["配置"] != null)
                {
                    JArray settingArray = obj["配置"] as JArray;
                    foreach (JToken item in settingArray)
                    {
                        // Name and interval are read for every entry. The default value falls back
                        // to 0.0 and heartbeat to false when their keys are absent.
                        string name = item["通道名"].Value<string>();
                        int interval = item["循环发送间隔"].Value<int>();
                        double defaultV = 0.0;
                        if (item["默认值"] != null)
                        {
                            defaultV = item["默认值"].Value<double>();
                        }

                        bool heartbeat = false;
                        if (item["心跳"] != null)
                        {
                            heartbeat = item["心跳"].Value<bool>();
                        }

                        CANSendSignal signal = new CANSendSignal(name, interval, defaultV, heartbeat);
                        SendSignalList.Add(signal);
                    }
                }

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns the first entry flagged as heartbeat, or null when none is; any later flagged
        /// entries are ignored.
        /// </summary>
        public CANSendSignal GetHeartbeatSignal()
        {
            return SendSignalList.Where(s => s.Heartbeat).FirstOrDefault();
        }

        private string GetSettingFilePath(string deviceTypeName)
        {
            string settingFilePath = Path.Combine(
                    Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName),
                        "Drivers", "PACan", deviceTypeName + ".json");
            return settingFilePath;
        }
    }

    internal class CANSendSignal
    {
        public string SignalName { get; set; }
        public DateTime LastSendTime { get; set; }
        public int Interval { get; set; }
        public double DefaultValue { get; set; }

        public int chNo { get; set; }
        public bool Heartbeat { get; set; }

        /// <summary>
        /// LastSendTime starts at DateTime.MinValue so the first interval check passes at once.
        /// chNo 0 marks a signal not yet matched to a channel.
        /// </summary>
        public CANSendSignal(string name, int interval, double defaultValue, bool heartbeat)
        {
            SignalName = name;
            LastSendTime = DateTime.MinValue;
            Interval = interval;
            DefaultValue = defaultValue;
            Heartbeat = heartbeat;
            chNo = 0;
        }
    }
}
