using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Xunit;

namespace Modbus.Tests
{
    public class ModbusTests
    {
        static void Put(Dictionary<int, ushort> map, int address, params ushort[] words)
        {
            lock (map)
            {
                for (int i = 0; i < words.Length; i++)
                {
                    map[address + i] = words[i];
                }
            }
        }

        /// <summary>The value's bytes most significant first, as 16-bit words (high word first).</summary>
        static ushort[] Words(byte[] hostBytes)
        {
            // Assumes BitConverter gives the least significant byte first. For 12.5f that yields
            // the words { 0x4148, 0x0000 }.
            byte[] be = hostBytes.Reverse().ToArray();
            var words = new ushort[be.Length / 2];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = (ushort)((be[2 * i] << 8) | be[2 * i + 1]);
            }
            return words;
        }

        static ushort[] LowWordFirst(byte[] hostBytes)
        {
            // Word order is reversed for the _L types, but bytes inside each word stay high first.
            return Words(hostBytes).Reverse().ToArray();
        }

        [Theory]
        [InlineData("TCP")]
        [InlineData("RTU")]
        [InlineData("ASCII")]
        public void ReadsBasicInfoChannelInfoAndValuesFromTheSlave(string protocol)
        {
            string registers = DefineFile.Reg("PV1", 3, 40001, "INT16") + DefineFile.Reg("DP1", 3, 40002, "UINT16")
                + DefineFile.Reg("UNIT1", 3, 40003, "UINT16") + DefineFile.Reg("PV2", 4, 30001, "FLOAT_B");
            // Temp takes its decimal point and unit from the device (Init registers, the unit
            // through a string table); Flow has them fixed and is scaled by ratio and offset.
            string channels = DefineFile.Ch("Temp", "<Init><DecimalPos Register=\"DP1\"/><Unit Register=\"UNIT1\" Trans=\"Units\"/></Init><Value Register=\"PV1\"/>",
                    "Min=\"-50\" Max=\"150\"")
                + DefineFile.Ch("Flow", "<Value Register=\"PV2\"/>", "DecimalPos=\"2\" Unit=\"L\" Min=\"0\" Max=\"100\" ScaleRatio=\"2\" ScaleOffset=\"1\"");
            string tables = "<Table Name=\"Units\" ToDataType=\"String\"><Value From=\"1\" To=\"degC\"/></Table>";
            using (var file = new DefineFile(protocol, registers, channels, tables))
            using (var slave = new ModbusSlave(protocol, 7))
            {
                // Register 40001 is address 0. -253 is 0xFF03, so with one decimal from DP1 it
                // reads -25.3, and unit 1 maps to "degC" through the table.
                Put(slave.Holding, 0, unchecked((ushort)-253), 1, 1);
                // Flow reads 12.5, scaled to 12.5 * 2 + 1 = 26.0.
                Put(slave.Input, 0, Words(BitConverter.GetBytes(12.5f)));
                var session = new Session(slave, file);

                string serialNo;
                TimeSpan interval;
                bool fifoMode, timeCalib;
                Assert.True(session.Device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib));
                Assert.Equal(TimeSpan.FromMilliseconds(500), interval);

                Assert.True(session.ReadChannels());
                Assert.Equal(new[] { "Temp", "Flow" }, session.Channels.Select(c => c.tagNo));
                ChannelInfo temp = session.Channels[0], flow = session.Channels[1];
                Assert.Equal(new object[] { 1, "degC", 1, -50.0, 150.0, (int)ChannelType.Modbus },
                    new object[] { temp.no, temp.unit, temp.decimalPoint, temp.min, temp.max, temp.type });
                Assert.Equal(new object[] { 2, "L", 2 }, new object[] { flow.no, flow.unit, flow.decimalPoint });

                var values = session.Read();
                Assert.Equal(-25.3, values[1], 9);
                Assert.Equal(26.0, values[2], 9);
                // Neighbouring registers of one function code go out as one request.
                Assert.Equal(new byte[] { 3, 0, 0, 0, 3 }, slave.Requests[0]);
                // A FLOAT_B takes two input registers.
                Assert.Equal(new byte[] { 4, 0, 0, 0, 2 }, slave.Requests[1]);
                Assert.True(session.Device.Disconnect());
            }
        }

        [Fact]
        public void DecodesEachDataTypeInItsWordOrder()
        {
            var cases = new[]
            {
                Tuple.Create("INT16", new ushort[] { 0xFFFE }, -2.0),
                Tuple.Create("UINT16", new ushort[] { 0xFFFF }, 65535.0),
                Tuple.Create("INT32_B", Words(BitConverter.GetBytes(-100000)), -100000.0),
                Tuple.Create("INT32_L", LowWordFirst(BitConverter.GetBytes(-100000)), -100000.0),
                Tuple.Create("UINT32_B", Words(BitConverter.GetBytes(3000000000u)), 3000000000.0),
                Tuple.Create("UINT32_L", LowWordFirst(BitConverter.GetBytes(3000000000u)), 3000000000.0),
                Tuple.Create("FLOAT_B", Words(BitConverter.GetBytes(-1.5f)), -1.5),
                Tuple.Create("FLOAT_L", LowWordFirst(BitConverter.GetBytes(-1.5f)), -1.5),
                Tuple.Create("DOUBLE_B", Words(BitConverter.GetBytes(1234.5678)), 1234.5678),
                Tuple.Create("DOUBLE_L", LowWordFirst(BitConverter.GetBytes(1234.5678)), 1234.5678),
            };
            string registers = "", channels = "";
            int address = 0;
            using (var slave = new ModbusSlave("TCP", 7))
            {
                foreach (var c in cases)
                {
                    // Each register follows the words of the previous one, so a wrong width shows
                    // up as a wrong value in the next case.
                    registers += DefineFile.Reg("R" + c.Item1, 3, 40001 + address, c.Item1);
                    channels += DefineFile.Ch(c.Item1, "<Value Register=\"R" + c.Item1 + "\"/>");
                    Put(slave.Holding, address, c.Item2);
                    address += c.Item2.Length;
                }
                using (var file = new DefineFile("TCP", registers, channels))
                {
                    var session = new Session(slave, file);
                    Assert.True(session.ReadChannels());
                    var values = session.Read();
                    // Channels are numbered from 1 in the order they are defined.
                    Assert.Equal(cases.Select(c => c.Item3), Enumerable.Range(1, cases.Length).Select(no => values[no]));
                }
            }
        }

        [Fact]
        public void StatusRegistersReplaceTheValueInPriorityOrder()
        {
            string registers = DefineFile.Reg("V", 3, 40001, "INT16") + DefineFile.Reg("On", 3, 40002, "UINT16")
                + DefineFile.Reg("Off", 3, 40003, "UINT16");
            string channels = DefineFile.Ch("Plus", "<Value Register=\"V\"><PlusOver Register=\"On\"/></Value>")
                + DefineFile.Ch("Minus", "<Value Register=\"V\"><MinusOver Register=\"On\"/></Value>")
                + DefineFile.Ch("Error", "<Value Register=\"V\"><DataError Register=\"On\"/><PlusOver Register=\"On\"/></Value>")
                + DefineFile.Ch("Clear", "<Value Register=\"V\"><PlusOver Register=\"Off\"/><DataError Register=\"Off\"/></Value>");
            using (var file = new DefineFile("TCP", registers, channels))
            using (var slave = new ModbusSlave("TCP", 7))
            {
                // V = 5, On = 1, Off = 0.
                Put(slave.Holding, 0, 5, 1, 0);
                var session = new Session(slave, file);
                Assert.True(session.ReadChannels());
                var values = session.Read();
                // With DataError and PlusOver both set, NaN wins. When neither is set the raw
                // value 5 passes through.
                Assert.Equal(new[] { double.MaxValue, double.MinValue, double.NaN, 5.0 }, new[] { values[1], values[2], values[3], values[4] });
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExceptionOrShortReplyFailsTheReadAndTheLinkStaysUsable(bool shortReply)
        {
            // Register 30006 is input address 5.
            string registers = DefineFile.Reg("PV", 4, 30006, "INT16");
            using (var file = new DefineFile("TCP", registers, DefineFile.Ch("A", "<Value Register=\"PV\"/>")))
            using (var slave = new ModbusSlave("TCP", 7))
            {
                // Without input register 5 the slave answers exception 2 (illegal data address).
                if (shortReply)
                {
                    Put(slave.Input, 5, 42);
                    // With register 5 present, the shortened reply carries zero registers.
                    slave.ShortReplies = true;
                }
                var session = new Session(slave, file);
                Assert.False(session.ReadChannels());
                Assert.Null(session.Read());

                // The same session succeeds afterwards without reconnecting.
                Put(slave.Input, 5, 42);
                slave.ShortReplies = false;
                Assert.True(session.ReadChannels());
                Assert.Equal(42.0, session.Read()[1]);
            }
        }

        [Fact]
        public void WritesChannelValuesInTheirRegisterDataType()
        {
            string registers = DefineFile.Reg("PV", 3, 40001, "INT16") + DefineFile.Reg("W1", 3, 40011, "INT16")
                + DefineFile.Reg("W2", 3, 40021, "FLOAT_B");
            string channels = DefineFile.Ch("Set1", "<Value Register=\"PV\"><Write Register=\"W1\"/></Value>", "DecimalPos=\"1\" Unit=\"u\" Min=\"0\" Max=\"1\"")
                + DefineFile.Ch("Set2", "<Value Register=\"PV\"><Write Register=\"W2\"/></Value>", "DecimalPos=\"0\" Unit=\"u\" Min=\"0\" Max=\"1\" ScaleRatio=\"2\"");
            using (var file = new DefineFile("TCP", registers, channels))
            using (var slave = new ModbusSlave("TCP", 7))
            {
                // PV must be readable or ReadChannels fails.
                Put(slave.Holding, 0, 0);
                var session = new Session(slave, file);
                Assert.True(session.ReadChannels());

                Assert.Equal(2, session.Device.WriteData(new Dictionary<int, double> { { 1, -12.5 }, { 2, 25.0 } }));
                // -12.5 at one decimal goes out as -125 (function 6); 25 / ratio 2 as a
                // big-word-first float (function 16).
                Assert.Contains(slave.Requests, r => r.SequenceEqual(new byte[] { 6, 0, 10, 0xFF, 0x83 }));
                // 12.5 as a float is 0x41480000. W2 is address 20, quantity 2, byte count 4.
                Assert.Contains(slave.Requests, r => r.SequenceEqual(new byte[] { 16, 0, 20, 0, 2, 4, 0x41, 0x48, 0, 0 }));
            }
        }

        [Fact]
        public void AChannelWithoutAWriteRegisterIsNotWritten()
        {
            string registers = DefineFile.Reg("PV", 3, 40001, "INT16") + DefineFile.Reg("W1", 3, 40011, "INT16");
            string channels = DefineFile.Ch("ReadOnly", "<Value Register=\"PV\"/>")
                + DefineFile.Ch("Set", "<Value Register=\"PV\"><Write Register=\"W1\"/></Value>");
            using (var file = new DefineFile("TCP", registers, channels))
            using (var slave = new ModbusSlave("TCP", 7))
            {
                Put(slave.Holding, 0, 0);
                var session = new Session(slave, file);
                Assert.True(session.ReadChannels());

                // The count returned is the number of channels written. Only channel 2 has a Write
                // register.
                Assert.Equal(1, session.Device.WriteData(new Dictionary<int, double> { { 1, 5 }, { 2, 7 } }));
                // Only the value 7, sent by function 6 to W1 at address 10, may go out.
                Assert.Equal(new[] { new byte[] { 6, 0, 10, 0, 7 } }, slave.Requests.Where(r => r[0] == 6 || r[0] == 16));
            }
        }

        [Fact]
        public void AWrittenDecimalValueIsRoundedToTheNearestCount()
        {
            string registers = DefineFile.Reg("PV", 3, 40001, "INT16") + DefineFile.Reg("W1", 3, 40011, "INT16");
            string channels = DefineFile.Ch("Set", "<Value Register=\"PV\"><Write Register=\"W1\"/></Value>", "DecimalPos=\"2\" Unit=\"u\" Min=\"0\" Max=\"1\"");
            using (var file = new DefineFile("TCP", registers, channels))
            using (var slave = new ModbusSlave("TCP", 7))
            {
                Put(slave.Holding, 0, 0);
                var session = new Session(slave, file);
                Assert.True(session.ReadChannels());

                // 0.29 * 100 is 28.999999999999996 in floating point; the device gets 29.
                Assert.Equal(1, session.Device.WriteData(new Dictionary<int, double> { { 1, 0.29 } }));
                // DecimalPos 2 scales by 100.
                Assert.Contains(slave.Requests, r => r.SequenceEqual(new byte[] { 6, 0, 10, 0, 29 }));
            }
        }

        [Fact]
        public void DriverInfoListsDefineFilesWithTheirPort()
        {
            using (var file = new DefineFile("TCP", DefineFile.Reg("PV", 3, 40001, "INT16"), DefineFile.Ch("A", "<Value Register=\"PV\"/>")))
            {
                string[] devTypes;
                ushort[] portNos;
                string configUrl;
                int id;
                Assert.True(new MODBUS().GetDriverInfo(out devTypes, out portNos, out configUrl, out id));
                Assert.Equal(40032, id);
                // devTypes and portNos are parallel arrays.
                Assert.Equal(1502, portNos[Array.IndexOf(devTypes, file.Name)]);
            }
        }

        [Fact]
        public void ModbusProxyRunsTheDriverInDriverProxyExe()
        {
            using (var file = new DefineFile("TCP", DefineFile.Reg("PV", 4, 30001, "INT32_B"), DefineFile.Ch("A", "<Value Register=\"PV\"/>")))
            using (var slave = new ModbusSlave("TCP", 7))
            {
                // 70000 does not fit one register, so the high word is nonzero.
                Put(slave.Input, 0, Words(BitConverter.GetBytes(70000)));
                var device = new DeviceBase();
                // 7 matches the slave's unit address. The channel list starts empty and is filled
                // from ReadChannelInfo.
                Assert.True(device.Setup(slave.Param(file.Name + ",7,500,1000"), new MODBUSProxy(), new List<ChannelInfo>()));
                try
                {
                    Assert.True(device.Connect(false));
                    List<ChannelInfo> channels;
                    Assert.True(device.ReadChannelInfo(out channels));
                    Assert.Equal("A", channels.Single().tagNo);
                    // ReadData reports only the channels passed here.
                    device.UpdateChannelInfo(channels);
                    DateTime time;
                    Dictionary<int, List<double>> data;
                    bool configChanged, sessionChanged;
                    Assert.True(device.ReadData(out time, out data, out configChanged, out sessionChanged));
                    Assert.Equal(70000.0, data[1].Single());
                }
                finally
                {
                    // In finally, so the link is released even when an assertion fails.
                    Assert.True(device.Disconnect());
                }
            }
        }
    }
}
