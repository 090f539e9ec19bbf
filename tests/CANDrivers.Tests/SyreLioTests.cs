using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Xunit;

namespace CANDrivers.Tests
{
    /// <summary>
    /// 042 SyreLio driven as 028 drives a device (through 029's DeviceBase), over the ICP DAS
    /// gateway transport; its symbol file and settings lie in Drivers\PACan beside the main module.
    /// </summary>
    [Collection("Kvaser virtual bus")]
    public class SyreLioTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own symbol and settings file names, and Dispose deletes both after
        /// every test.
        /// </summary>
        readonly string deviceType = DriverFiles.UniqueName("syrelio");
        readonly string symbolPath;
        readonly string settingPath;

        /// <summary>
        /// Group lengths are in bits: 32, 16 and 8 match the 4-, 2- and 1-byte frames the tests
        /// send and expect for 0x100, 0x200 and 0x300.
        /// </summary>
        public SyreLioTests()
        {
            // The device type passed in ExtData picks these files, so Setup and Connect read
            // whatever the constructor wrote here.
            symbolPath = DriverFiles.Path("PACan", deviceType + ".sbl");
            settingPath = DriverFiles.Path("PACan", deviceType + ".json");
            // Channels follow SIGLoadNo: Temp 1, Speed 2, Setpoint 3, Life 4.
            SymbolFile.Write(symbolPath,
                SymbolFile.Group("Status", 0x100, "STD", 32,
                    SymbolFile.Signal("Speed", 0, 16, "Unsigned", "rpm", "0", "8000", 2),
                    SymbolFile.Signal("Temp", 16, 8, "Signed", "C", "-40", "1E+31", 1)),
                SymbolFile.Group("Command", 0x200, "STD", 16,
                    SymbolFile.Signal("Setpoint", 0, 16, "Unsigned", "", "-1E+31", "1E+31", 3)),
                SymbolFile.Group("Alive", 0x300, "STD", 8,
                    SymbolFile.Signal("Life", 0, 8, "Unsigned", "", "0", "1", 4)));
        }

        public void Dispose()
        {
            DriverFiles.Delete(symbolPath, settingPath);
        }

        /// <summary>
        /// The port field carries the read interval in milliseconds: ReadBasicInfo gives 200 back
        /// as 200 ms, and a value under 100 means FIFO mode.
        /// </summary>
        static CommParam Param(string host, ushort intervalMs, string deviceType)
        {
            var param = new CommParam();
            param.Ethernet.Host = host;
            param.Ethernet.Port = intervalMs;
            param.ExtData = deviceType;
            return param;
        }

        [Fact]
        public void ConnectsAndReadsChannelsAndValuesDecodedFromGatewayFrames()
        {
            string[] devTypes;
            ushort[] ports;
            string url;
            int id;
            // The driver lists this test's device type because its symbol file is present in
            // PACan.
            Assert.True(new SyreLio().GetDriverInfo(out devTypes, out ports, out url, out id));
            Assert.Contains(deviceType, devTypes);
            Assert.Equal(40047, id);

            using (var gateway = new ScriptedDevice(10003))
            {
                var device = new DeviceBase();
                // No channels are given up front; ReadChannelInfo builds them from the symbol
                // file.
                Assert.True(device.Setup(Param(gateway.Host, 200, deviceType), new SyreLio(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                try
                {
                    string serialNo;
                    TimeSpan interval;
                    bool fifoMode, timeCalib;
                    Assert.True(device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib));
                    Assert.Equal(TimeSpan.FromMilliseconds(200), interval);
                    Assert.False(fifoMode);

                    List<ChannelInfo> channels;
                    Assert.True(device.ReadChannelInfo(out channels));
                    Assert.Equal(new[] { "Temp", "Speed", "Setpoint", "Life" }, channels.Select(c => c.tagNo));
                    Assert.Equal(new[] { 1, 2, 3, 4 }, channels.Select(c => c.no));
                    // Speed keeps its symbol-file unit and limits unchanged.
                    Assert.Equal(new object[] { "rpm", 0.0, 8000.0 }, new object[] { channels[1].unit, channels[1].min, channels[1].max });
                    // The symbol file's +-1E+31 "no limit" becomes +-1000.
                    Assert.Equal(new object[] { -40.0, 1000.0 }, new object[] { channels[0].min, channels[0].max });

                    // Speed 1500 (DC 05 little-endian), Temp -20 (EC).
                    gateway.Send("t1004DC05EC00\r");
                    // The receive thread decodes frames on its own, so poll until both channels
                    // have a value. Temp is 0xEC as signed 8 bits: 236 - 256 = -20. Speed is
                    // 0x05DC = 1500.
                    var data = Poll.Until(() => Poll.ReadData(device), d => !double.IsNaN(d[1][0]) && !double.IsNaN(d[2][0]));
                    Assert.Equal(new[] { -20.0, 1500.0 }, new[] { data[1][0], data[2][0] });
                    Assert.True(double.IsNaN(data[3][0]));     // nothing received for Setpoint yet
                }
                finally
                {
                    // The gateway hangs up first: the receive thread's read only returns on data,
                    // a hang-up or its 30 s timeout, and Disconnect waits for that thread.
                    gateway.Dispose();
                    device.Disconnect();
                }
            }
        }

        [Fact]
        public void WrittenValuesAndTheHeartbeatAreSentAsFrames()
        {
            // 256 is 0x100, the Status group's id.
            File.WriteAllText(settingPath,
                "{ \"周期消息ID\": 256, \"配置\": [ { \"通道名\": \"Life\", \"循环发送间隔\": 100, \"心跳\": true } ] }");
            using (var gateway = new ScriptedDevice(10003))
            {
                var device = new DeviceBase();
                Assert.True(device.Setup(Param(gateway.Host, 200, deviceType), new SyreLio(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                try
                {
                    // The heartbeat starts from its unknown (NaN) value: the first beat is 0, then
                    // 1, 0, ... every 100 ms.
                    var lines = gateway.ReadLinesUntil(l => l == "t300101");
                    // Other frames may come in between, so only the Alive frames are compared.
                    Assert.Equal(new[] { "t300100", "t300101" }, lines.Where(l => l.StartsWith("t300")));

                    // One channel written, so WriteData returns 1.
                    Assert.Equal(1, device.WriteData(new Dictionary<int, double> { { 3, 1234 } }));
                    lines = gateway.ReadLinesUntil(l => l.StartsWith("t200"));
                    // 1234 is 0x04D2 and goes low byte first as D2 04 in the 2-byte Command frame.
                    Assert.Equal("t2002D204", lines.Last());
                }
                finally
                {
                    // The gateway hangs up before Disconnect, for the same reason as in the first
                    // test.
                    gateway.Dispose();
                    device.Disconnect();
                }
            }
        }

        [Fact]
        public void ASendSignalMissingFromTheSymbolFileDoesNotStopTheOthers()
        {
            File.WriteAllText(settingPath,
                "{ \"配置\": [ { \"通道名\": \"Missing\", \"循环发送间隔\": 100 }, { \"通道名\": \"Life\", \"循环发送间隔\": 100, \"心跳\": true } ] }");
            using (var gateway = new ScriptedDevice(10003))
            {
                var device = new DeviceBase();
                Assert.True(device.Setup(Param(gateway.Host, 200, deviceType), new SyreLio(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                try
                {
                    // The second heartbeat arriving shows that the unknown "Missing" entry did not
                    // stop Life being sent.
                    Assert.Contains("t300101", gateway.ReadLinesUntil(l => l == "t300101"));
                }
                finally
                {
                    gateway.Dispose();
                    device.Disconnect();
                }
            }
        }

        [Fact]
        public void ASymbolFileNamedKvaserSelectsTheKvaserChannelGivenAsHost()
        {
            // A "kvaser" prefix on the device type selects the Kvaser transport. The host then
            // names the channel and bit rate instead of a gateway address.
            string kvaserType = "kvaser" + deviceType;
            string kvaserSymbolPath = DriverFiles.Path("PACan", kvaserType + ".sbl");
            // The copy gives the Kvaser device type the same signals. It is deleted below, because
            // Dispose only removes the original files.
            File.Copy(symbolPath, kvaserSymbolPath);
            var bus = new MelviRix.CAN.KvaserCANComm();
            // The test's own bus is on channel 1 and the device on channel 0, both at 500K, so
            // frames cross over the virtual bus.
            Assert.True(bus.Open("1-500K"));
            var device = new DeviceBase();
            try
            {
                Assert.True(device.Setup(Param("0-500K", 200, kvaserType), new SyreLio(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                // These are the same Status bytes as the gateway test, so they decode to Temp -20
                // and Speed 1500.
                Assert.True(bus.Write(new MelviRix.CAN.CANFrame(0x100, new byte[] { 0xDC, 0x05, 0xEC, 0x00 }, 4, 0, false)));
                var data = Poll.Until(() => Poll.ReadData(device), d => !double.IsNaN(d[1][0]) && !double.IsNaN(d[2][0]));
                Assert.Equal(new[] { -20.0, 1500.0 }, new[] { data[1][0], data[2][0] });
            }
            finally
            {
                // The device disconnects before the test's bus closes.
                device.Disconnect();
                bus.Close();
                DriverFiles.Delete(kvaserSymbolPath);
            }
        }

        [Fact]
        public void FifoModeBuffersOneRowPerCycleMessage()
        {
            using (var gateway = new ScriptedDevice(10003))
            {
                var device = new DeviceBase();
                // A read interval under 100 ms is FIFO mode; with no settings file, the cycle
                // message is the highest message id (0x300).
                Assert.True(device.Setup(Param(gateway.Host, 50, deviceType), new SyreLio(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                try
                {
                    string serialNo;
                    TimeSpan interval;
                    bool fifoMode, timeCalib;
                    Assert.True(device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib));
                    Assert.True(fifoMode);

                    // Three Status frames carry Speed 1, 2 and 3 (01 00 little-endian), with Life
                    // cycle frames 0 and 1 between them.
                    gateway.Send("t100401000000\rt300100\rt100402000000\rt300101\rt100403000000\r");
                    var data = Poll.Until(() => Poll.ReadData(device), d => d != null);
                    var rows = new List<Dictionary<int, List<double>>> { data };
                    // Rows may come back spread over several reads, so keep reading until two Temp
                    // samples, one per row, have been collected.
                    while (rows.Sum(r => r[1].Count) < 2)
                    {
                        rows.Add(Poll.Until(() => Poll.ReadData(device), d => d != null));
                    }
                    // Two cycle frames, two rows; the Status frame after the second row waits for
                    // the next cycle.
                    Assert.Equal(new[] { 1.0, 2.0 }, rows.SelectMany(r => r[2]));
                    Assert.Equal(new[] { 0.0, 1.0 }, rows.SelectMany(r => r[4]));
                    // The third Status frame has no cycle frame after it, so no row is ready.
                    Assert.Null(Poll.ReadData(device));
                }
                finally
                {
                    gateway.Dispose();
                    device.Disconnect();
                }
            }
        }

        [Fact]
        public void ConnectFailsWithoutASymbolFileOrAGateway()
        {
            using (var gateway = new ScriptedDevice(10003))
            {
                var device = new DeviceBase();
                // Setup succeeds without the symbol file. Only Connect and ReadChannelInfo fail.
                Assert.True(device.Setup(Param(gateway.Host, 200, "missing" + deviceType), new SyreLio(), new List<ChannelInfo>()));
                Assert.False(device.Connect(false));
                List<ChannelInfo> channels;
                Assert.False(device.ReadChannelInfo(out channels));
            }

            // Disposing the gateway leaves a host that nothing listens on.
            string freeHost;
            using (var gateway = new ScriptedDevice(10003))
            {
                freeHost = gateway.Host;
            }
            var unreachable = new DeviceBase();
            Assert.True(unreachable.Setup(Param(freeHost, 200, deviceType), new SyreLio(), new List<ChannelInfo>()));
            Assert.False(unreachable.Connect(false));
            // Disconnect after a failed Connect must still return normally.
            unreachable.Disconnect();
        }
    }
}
