using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Xunit;
using ZLG;

namespace CANDrivers.Tests
{
    /// <summary>
    /// 046 CANET driven through 029's DeviceBase against a scripted CANET box (13-byte TCP frames)
    /// at port 4001, the port of device index 0. Its symbol file lies in Drivers\ZLGCan and its
    /// settings in DAQTest.json beside the main module; the tests of this class run one at a time.
    /// </summary>
    public class CANETTests : IDisposable
    {
        /// <summary>
        /// A unique device type keeps this run's symbol file and config entry apart from any
        /// others.
        /// </summary>
        readonly string deviceType = DriverFiles.UniqueName("canet");
        readonly string symbolPath;
        // The path as CANET.LoadCanConfig builds it (with MONO_IOMAP=all the '\' is a separator).
        readonly string configPath = DriverFiles.ExeFolder + "\\" + "DAQTest.json";
        readonly string savedConfig;

        public CANETTests()
        {
            // The symbol file is found by device type. A type with no file fails at Connect, as
            // the last test shows.
            symbolPath = DriverFiles.Path("ZLGCan", deviceType + ".sbl");
            // Channels follow SIGLoadNo: Temp 1, Speed 2, Setpoint 3, Mode 4, BMS_Heartbeat 5.
            SymbolFile.Write(symbolPath,
                SymbolFile.Group("Status", 0x100, "STD", 32,
                    SymbolFile.Signal("Speed", 0, 16, "Unsigned", "rpm", "0", "8000", 2),
                    SymbolFile.Signal("Temp", 16, 8, "Signed", "C", "-40", "120", 1)),
                SymbolFile.Group("Command", 0x18FF0200, "XTD", 16,
                    SymbolFile.Signal("Setpoint", 0, 16, "Unsigned", "rpm", "0", "8000", 3)),
                SymbolFile.Group("ModeCommand", 0x210, "STD", 8,
                    SymbolFile.Signal("Mode", 0, 8, "Unsigned", "", "0", "255", 4)),
                SymbolFile.Group("Alive", 0x300, "STD", 8,
                    SymbolFile.Signal("BMS_Heartbeat", 0, 8, "Unsigned", "", "0", "1", 5)));
            // The existing DAQTest.json is kept so Dispose can put it back unchanged.
            savedConfig = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
            // Setpoint and Mode are sent every 20 ms once written; Setpoint is held at or below Speed.
            File.WriteAllText(configPath, "{ \"驱动设置\": { \"设备\": [ { \"驱动\": \"" + deviceType + "\", \"配置\": ["
                + " { \"通道名\": \"Setpoint\", \"循环发送间隔\": 20, \"最大值\": \"Speed\" },"
                + " { \"通道名\": \"Mode\", \"循环发送间隔\": 20, \"最大值\": \"\" } ] } ] } }");
        }

        public void Dispose()
        {
            DriverFiles.Delete(symbolPath);
            if (savedConfig != null)
            {
                File.WriteAllText(configPath, savedConfig);
            }
            else
            {
                DriverFiles.Delete(configPath);
            }
        }

        static CommParam Param(string host, string deviceType)
        {
            var param = new CommParam();
            param.Ethernet.Host = host;
            // 4001 is the port of device index 0.
            param.Ethernet.Port = 4001;
            param.ExtData = deviceType;
            return param;
        }

        /// <summary>A CANET frame: info byte (0x80 extended, length), id big-endian, 8 data bytes.</summary>
        static byte[] Frame(bool extended, uint id, params byte[] data)
        {
            // 1 info byte, 4 id bytes and 8 data bytes. Data bytes not given stay zero.
            var frame = new byte[13];
            // For example, four data bytes in a standard frame give an info byte of 0x04, and an
            // extended frame with one byte gives 0x81.
            frame[0] = (byte)((extended ? 0x80 : 0) | data.Length);
            frame[1] = (byte)(id >> 24);
            frame[2] = (byte)(id >> 16);
            frame[3] = (byte)(id >> 8);
            frame[4] = (byte)id;
            Array.Copy(data, 0, frame, 5, data.Length);
            return frame;
        }

        [Fact]
        public void ConnectsAndReadsChannelsAndValuesDecodedFromCANETFrames()
        {
            string[] devTypes;
            ushort[] ports;
            string url;
            int id;
            Assert.True(new CANET().GetDriverInfo(out devTypes, out ports, out url, out id));
            Assert.Contains(deviceType, devTypes);
            // GetDriverInfo reports port 4001 and id 40044.
            Assert.Equal(new object[] { 4001, 40044 }, new object[] { (int)ports[0], id });

            using (var canet = new ScriptedDevice(4001))
            {
                var device = new DeviceBase();
                Assert.True(device.Setup(Param(canet.Host, deviceType), new CANET(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                try
                {
                    List<ChannelInfo> channels;
                    Assert.True(device.ReadChannelInfo(out channels));
                    // The channel order follows SIGLoadNo, not the order of signals in the file.
                    Assert.Equal(new[] { "Temp", "Speed", "Setpoint", "Mode", "BMS_Heartbeat" }, channels.Select(c => c.tagNo));
                    Assert.Equal(new object[] { 2, "rpm", 0.0, 8000.0, 3 },
                        new object[] { channels[1].no, channels[1].unit, channels[1].min, channels[1].max, channels[1].decimalPoint });

                    // Speed 1500 (DC 05), Temp -20 (EC), in one standard frame 0x100.
                    canet.Send(Frame(false, 0x100, 0xDC, 0x05, 0xEC, 0x00));
                    // ReadData is indexed by channel number: 1 is Temp, 2 is Speed. Values not yet
                    // received are NaN.
                    var data = Poll.Until(() => Poll.ReadData(device), d => !double.IsNaN(d[1][0]) && !double.IsNaN(d[2][0]));
                    Assert.Equal(new[] { -20.0, 1500.0 }, new[] { data[1][0], data[2][0] });
                    // No frame for Mode (channel 4) arrived, so it stays NaN.
                    Assert.True(double.IsNaN(data[4][0]));
                }
                finally
                {
                    device.Disconnect();
                }
            }
        }

        [Fact]
        public void SendsWrittenValuesHeldToTheirMaximumSignalAndAToggledHeartbeat()
        {
            using (var canet = new ScriptedDevice(4001))
            {
                var device = new DeviceBase();
                Assert.True(device.Setup(Param(canet.Host, deviceType), new CANET(), new List<ChannelInfo>()));
                Assert.True(device.Connect(false));
                try
                {
                    canet.Send(Frame(false, 0x100, 0xE8, 0x03, 0x00, 0x00));        // Speed 1000
                    // Speed must be known before the write, since the Setpoint is held at it.
                    Poll.Until(() => Poll.ReadData(device), d => d[2][0] == 1000);
                    // Writes 1234 to Setpoint (channel 3) and 7 to Mode (channel 4).
                    device.WriteData(new Dictionary<int, double> { { 3, 1234 }, { 4, 7 } });

                    // E8 03 little-endian is 1000, the Speed, not the 1234 written. The frame is
                    // extended, as in the symbol file.
                    byte[] setpoint = Frame(true, 0x18FF0200, 0xE8, 0x03, 0, 0, 0, 0, 0, 0);   // held at Speed
                    byte[] mode = Frame(false, 0x210, 7, 0, 0, 0, 0, 0, 0, 0);
                    byte[] beatOn = Frame(false, 0x300, 1, 0, 0, 0, 0, 0, 0, 0);
                    byte[] beatOff = Frame(false, 0x300, 0, 0, 0, 0, 0, 0, 0, 0);
                    bool on = false, offAfterOn = false, setpointSeen = false, modeSeen = false;
                    // The frames repeat every 20 ms, so reading goes on until each has been seen.
                    // The heartbeat only counts once a 1 has been followed by a 0.
                    canet.ReadFramesUntil(f =>
                    {
                        on |= f.SequenceEqual(beatOn);
                        offAfterOn |= on && f.SequenceEqual(beatOff);
                        setpointSeen |= f.SequenceEqual(setpoint);
                        modeSeen |= f.SequenceEqual(mode);
                        return offAfterOn && setpointSeen && modeSeen;
                    });
                    Assert.Equal(new[] { true, true, true }, new[] { offAfterOn, setpointSeen, modeSeen });
                }
                finally
                {
                    device.Disconnect();
                }
            }
        }

        [Fact]
        public void ConnectFailsWithoutASymbolFileOrACANET()
        {
            using (var canet = new ScriptedDevice(4001))
            {
                var device = new DeviceBase();
                // Setup accepts a device type with no symbol file; the failure only shows at
                // Connect.
                Assert.True(device.Setup(Param(canet.Host, "missing" + deviceType), new CANET(), new List<ChannelInfo>()));
                Assert.False(device.Connect(false));
                List<ChannelInfo> channels;
                Assert.False(device.ReadChannelInfo(out channels));
                device.Disconnect();
            }

            string freeHost;
            using (var canet = new ScriptedDevice(4001))
            {
                freeHost = canet.Host;
            }
            var unreachable = new DeviceBase();
            Assert.True(unreachable.Setup(Param(freeHost, deviceType), new CANET(), new List<ChannelInfo>()));
            // Nothing listens at the freed host, so Connect fails.
            Assert.False(unreachable.Connect(false));
            unreachable.Disconnect();
        }
    }
}
