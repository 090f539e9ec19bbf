using System.Collections.Generic;
using MelviRix.Test.Base;
using Xunit;

namespace TestBase.Tests
{
    // DeviceHelper keeps its catalogue in static state, so every test that calls Setup lives here.
    public class DeviceHelperTests
    {
        /// <summary>
        /// One catalogue entry with a single option. Only options01 and options05 vary; the other
        /// options are empty.
        /// </summary>
        static ModbusDeviceInfo Device(string name, ushort port, string options01 = "", string options05 = "")
        {
            return new ModbusDeviceInfo
            {
                portNo = port,
                description = new SPModbusDescription { devName = name, optionNum = 1, options01 = options01, options02 = "", options03 = "", options04 = "", options05 = options05 }
            };
        }

        [Fact]
        public void ParsesTheAddressFormsItsCallersPass()
        {
            string type, host, serial, parity, name, o1, o2, o3;
            int port, code, baud, stop, rs485, addr, interval, timeout, systemNo;

            // Ethernet form: type, host, port.
            DeviceHelper.ParseAddress("Ethernet,192.0.2.10,34316", out type, out host, out port);
            Assert.Equal(new object[] { "Ethernet", "192.0.2.10", 34316 }, new object[] { type, host, port });

            // Serial form, seven fields in this order: type, serial kind, code, baud, parity, stop
            // bits, then the last number.
            DeviceHelper.ParseAddress("Serial,RS-485,3,19200,Even,2,5", out type, out serial, out code, out baud, out parity, out stop, out rs485);
            Assert.Equal(new object[] { "Serial", "RS-485", 3, 19200, "Even", 2, 5 }, new object[] { type, serial, code, baud, parity, stop, rs485 });

            // The DAQWORX form adds a system number after the port.
            DeviceHelper.ParseDAQWORXAddress("Ethernet,daq,50295,4", out type, out host, out port, out systemNo);
            Assert.Equal(new object[] { "daq", 50295, 4 }, new object[] { host, port, systemNo });

            // Modbus Ethernet: host, port, device name, address, interval, timeout, then options.
            // Options that are not given come back as "".
            DeviceHelper.ParseModbusAddress("Ethernet,plc,503,UT55A,2,1000,3000,opt1", out type, out host, out port, out name, out addr, out interval, out timeout, out o1, out o2, out o3);
            Assert.Equal(new object[] { "plc", 503, "UT55A", 2, 1000, 3000, "opt1", "" }, new object[] { host, port, name, addr, interval, timeout, o1, o2 });

            // Modbus serial: the serial settings come before the device name.
            DeviceHelper.ParseModbusAddress("Serial,RS-232C,1,9600,None,1,UT55A,3,500,2000", out type, out serial, out code, out baud, out parity, out stop, out name, out addr, out interval, out timeout, out o1, out o2, out o3);
            Assert.Equal(new object[] { "RS-232C", 1, 9600, "None", 1, "UT55A", 3, 500, 2000 }, new object[] { serial, code, baud, parity, stop, name, addr, interval, timeout });

            // An empty host stays "", and the third field is read as the port even for GPIB.
            DeviceHelper.ParseCustomAddress("GPIB,,7,Meter", out type, out host, out port, out name);
            Assert.Equal(new object[] { "GPIB", "", 7, "Meter" }, new object[] { type, host, port, name });
        }

        [Fact]
        public void MalformedAddressesAreRejected()
        {
            // Setup replaces the static catalogue, so each test calls it before reading types.
            DeviceHelper.Setup(new List<ModbusDeviceInfo> { Device("UT55A", 502) });
            int modbus = DeviceHelper.GetDeviceType("UT55A");

            Assert.Equal("UT55A", DeviceHelper.GetDeviceTypeName(modbus, "Ethernet,plc,502,UT55A,1,1000,5000"));
            // An unknown communication type names no device and gives no short address.
            Assert.Equal("", DeviceHelper.GetDeviceTypeName(modbus, "Ethernt,plc,502,UT55A,1,1000,5000"));
            Assert.Equal("", DeviceHelper.MakeShortAdress(modbus, "Ethernt,plc,502,UT55A,1,1000,5000"));
            // A port that is not a number becomes 0, not the default 502.
            string type, host, name;
            int port;
            // "50x2" is not a number.
            DeviceHelper.ParseCustomAddress("Ethernet,plc,50x2,UT55A", out type, out host, out port, out name);
            Assert.Equal(0, port);
        }

        [Fact]
        public void SetupMergesModbusDevicesIntoTheBuiltInCatalogue()
        {
            DeviceHelper.Setup(new List<ModbusDeviceInfo> { Device("UT55A", 502) });

            // Built-in types keep their enum values after Modbus devices are merged in.
            Assert.Equal((int)DeviceHelper.DeviceType.MX100, DeviceHelper.GetDeviceType("MX100"));
            Assert.True(DeviceHelper.IsModbusDevice(DeviceHelper.GetDeviceType("UT55A")));
            Assert.True(DeviceHelper.IsDAQWORXDevice((int)DeviceHelper.DeviceType.GATE));
            // GX10 gets its default port 34434 and no device name. The Modbus entry gets the
            // entry's port 502 and the trailing values 1, 1000 and 5000.
            Assert.Equal("Ethernet,gx,34434", DeviceHelper.MakeDefaultAddress("Ethernet", (int)DeviceHelper.DeviceType.GX10, "GX10", "gx"));
            Assert.Equal("Ethernet,plc,502,UT55A,1,1000,5000", DeviceHelper.MakeDefaultAddress("Ethernet", 1, "UT55A", "plc"));
            // The short address keeps only type, host and port.
            Assert.Equal("Ethernet,plc,502", DeviceHelper.MakeShortAdress(1, "Ethernet,plc,502,UT55A,1,1000,5000"));
        }

        [Fact]
        public void ADataEngineExListReplacesTheCatalogue()
        {
            // An entry whose options05 is "_DataEngineEx_" makes this list replace the catalogue.
            DeviceHelper.Setup(new List<ModbusDeviceInfo> { Device("UT55A", 502, "MODBUS", "_DataEngineEx_"), Device("Chiller", 6000, "TCP") });

            // MX100 is no longer known (0). The listed entries are numbered from 1 in order: UT55A
            // is 1, Chiller is 2.
            Assert.Equal(0, DeviceHelper.GetDeviceType("MX100"));
            Assert.Equal(1, DeviceHelper.GetDeviceType("UT55A"));
            Assert.True(DeviceHelper.IsCustomDevice(DeviceHelper.GetDeviceType("Chiller")));
            // The custom form is host, port, name, with no Modbus fields.
            Assert.Equal("Ethernet,lab,6000,Chiller", DeviceHelper.MakeDefaultAddress("Ethernet", 2, "Chiller", "lab"));
            Assert.Equal("Chiller", DeviceHelper.GetDeviceTypeName(2, "Ethernet,lab,6000,Chiller"));
        }
    }
}
