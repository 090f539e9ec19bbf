using System;
using System.Collections.ObjectModel;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using Tests.Shared;
using Xunit;

namespace DataEngine.Tests
{
    /// <summary>
    /// 021's EX1401 digitizer as the server runs it: the engine loads EX1401.dll from Drivers\, its
    /// EX1401Proxy runs EX1401 in Drivers\DriverProxy\DriverProxy.exe, and EX1401 drives the
    /// VTEXDigitizer stand-in beside it, which answers at this machine only. The stand-in's saved
    /// configuration: 16 channels at 10 Hz, channel n carrying 10n - 5 +- 2 within a range of +-100.
    /// </summary>
    public class EX1401Tests
    {
        static DeviceSetting Digitizer(string host)
        {
            return new DeviceSetting
            {
                ID = 8,
                Name = "EX1401",
                DeviceType = DeviceHelper.DeviceTypes["AMETEK-EX1401"].ToString(),
                Address = DeviceHelper.MakeCustomAddress("Ethernet", host, 80, "AMETEK-EX1401"),
                Channels = new ObservableCollection<DeviceChannelSetting>(),
            };
        }

        [Fact]
        public void TestOnTheDigitizerReadsItsRecordsIntoScans()
        {
            EntryDomain.Run(RunTestOnDigitizer);
        }

        static void RunTestOnDigitizer()
        {
            ModbusDeviceInfo[] infos;
            var engine = EngineTests.StartEngine(out infos);
            Assert.Equal("EX1401Proxy", infos.Single(i => i.description.devName == "AMETEK-EX1401").description.options01);

            var device = Digitizer("127.0.0.1");
            DeviceSetting probed;
            Assert.True(engine.RegisteGA10Device(device, out probed));
            Assert.Equal(16, device.Channels.Count);
            for (int i = 0; i < device.Channels.Count; i++)
            {
                device.Channels[i].ID = 200 + i;
                device.Channels[i].DevID = device.ID;
            }

            // CH03 (25 +- 2) and CH12 (115 +- 2, beyond the +-100 range) at the digitizer's 0.1 s.
            var group = new TestGroupSetting { Name = "G1" };
            group.Channels.Add(new TestChannelSetting { Name = "In", Channel = device.Channels[2] });
            group.Channels.Add(new TestChannelSetting { Name = "Over", Channel = device.Channels[11] });
            var test = new TestSetting { ID = 1, RefID = 1, Interval = 0.1, StartTime = DateTime.Now };
            test.Groups.Add(group);

            IDataProvider data = EngineTests.RunTask(engine, device, test, 5);
            Assert.NotNull(data);
            Assert.True(data.DataNum >= 6, "scans: " + data.DataNum);
            Assert.Equal(new[] { "CH03", "CH12" }, data.Tags.Select(t => t.tagNo));
            var values = new System.Collections.Generic.List<double>();
            for (long no = data.OriginNo; no < data.NextNo; no++)
            {
                double value, over;
                DataStatus status, overStatus;
                byte alarm;
                Assert.True(data.GetData(0, no, out value, out status, out alarm));
                Assert.True(data.GetData(1, no, out over, out overStatus, out alarm));
                Assert.Equal(DataStatus.DataValid, status);
                Assert.InRange(value, 23, 27);
                Assert.Equal(DataStatus.DataOverMax, overStatus);
                values.Add(value);
            }
            // Samples of the running sine, not one value repeated.
            Assert.True(values.Distinct().Count() > 1, string.Join(" ", values));

            engine.DeleteTask(1);
            Assert.True(engine.UnmountDevice(device));
        }

        [Fact]
        public void ADigitizerAddressTheStandInRefusesGivesNoDevice()
        {
            EntryDomain.Run(RefusedAddress);
        }

        static void RefusedAddress()
        {
            ModbusDeviceInfo[] infos;
            var engine = EngineTests.StartEngine(out infos);

            // Initialize raises the driver's COM error for the resource TCPIP::ex1401-offline::INSTR;
            // EX1401 catches it and fails the connection, which ends its DriverProxy.
            var device = Digitizer("ex1401-offline");
            DeviceSetting probed;
            Assert.False(engine.RegisteGA10Device(device, out probed));
            Assert.Null(probed);
            Assert.Empty(device.Channels);
        }
    }
}
