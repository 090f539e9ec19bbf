using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Xunit;

namespace Modbus.Tests
{
    /// <summary>
    /// A Modbus define file where the driver looks for it: Drivers/Modbus beside the process's main
    /// module (under Mono the mono executable's folder), under a unique name; removed on Dispose.
    /// </summary>
    sealed class DefineFile : IDisposable
    {
        public readonly string Name = "ModbusTest" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly string path;

        public DefineFile(string protocol, string registers, string channels, string tables = "")
        {
            string dir = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Drivers", "Modbus");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, Name + ".xml");
            File.WriteAllText(path, "<ModbusDevice Type=\"TestMeter\" Protocol=\"" + protocol + "\" PortNo=\"1502\">"
                + "<Registers>" + registers + "</Registers><Channels>" + channels + "</Channels>"
                + "<TransTables>" + tables + "</TransTables></ModbusDevice>");
        }

        /// <summary>A register definition: function code 3 or 4, reference address (4xxxx / 3xxxx).</summary>
        public static string Reg(string name, int functionCode, int address, string dataType)
        {
            return string.Format("<Register Name=\"{0}\" FunctionCode=\"{1}\" Address=\"{2}\" DataType=\"{3}\"/>", name, functionCode, address, dataType);
        }

        /// <summary>A channel with fixed display settings; inner holds its Value (and Init) nodes.</summary>
        public static string Ch(string name, string inner, string attributes = "DecimalPos=\"0\" Unit=\"u\" Min=\"0\" Max=\"1\"")
        {
            return string.Format("<Channel Name=\"{0}\" {1}>{2}</Channel>", name, attributes, inner);
        }

        public void Dispose()
        {
            File.Delete(path);
        }
    }

    /// <summary>The driver joined as 028's DeviceRunner joins it, through 029's DeviceBase.</summary>
    sealed class Session
    {
        public readonly DeviceBase Device = new DeviceBase();
        public List<ChannelInfo> Channels;

        /// <summary>Setup (SetConfig with ExtData "file,unit,interval,timeout") and Connect.</summary>
        public Session(ModbusSlave slave, DefineFile file, string unit = "7")
        {
            Assert.True(Device.Setup(slave.Param(file.Name + "," + unit + ",500,1000"), new MODBUS(), new List<ChannelInfo>()));
            Assert.True(Device.Connect(false));
        }

        /// <summary>ReadChannelInfo and UpdateChannelInfo, as on every connection.</summary>
        public bool ReadChannels()
        {
            bool ok = Device.ReadChannelInfo(out Channels);
            Device.UpdateChannelInfo(Channels);
            return ok;
        }

        /// <summary>ReadData; null when it fails.</summary>
        public Dictionary<int, double> Read()
        {
            DateTime time;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            if (!Device.ReadData(out time, out data, out configChanged, out sessionChanged))
            {
                return null;
            }
            var values = new Dictionary<int, double>();
            foreach (var item in data)
            {
                values.Add(item.Key, item.Value[0]);
            }
            return values;
        }
    }
}
