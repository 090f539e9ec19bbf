using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using Tests.Shared;
using Xunit;

namespace DataEngine.Tests
{
    /// <summary>
    /// The engine as the test server drives it. DataEngine.Setup loads drivers from Drivers\ beside
    /// the entry assembly, so these tests run in an EntryDomain (beside bin/.../Drivers/Simulator.dll),
    /// which also gives each test its own engine statics (task limit, clock, driver list).
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// The server's trial licence data (DESIGN.md): no end-user name and product info of zero
        /// bytes, long enough for every driver id up to 40055.
        /// </summary>
        static byte[] TrialProductInfo()
        {
            return new byte[55];
        }

        /// <summary>
        /// As the server starts: the engine with the trial licence data, then the device types of
        /// the loaded drivers handed to DeviceHelper, which DeviceRunner looks its driver up in.
        /// </summary>
        internal static MelviRix.Data.Engine.DataEngine StartEngine(out ModbusDeviceInfo[] infos)
        {
            var engine = new MelviRix.Data.Engine.DataEngine();
            engine.Setup("", TrialProductInfo());
            int num = 0;
            Assert.True(engine.GetSupportedModbusDeviceList(out infos, ref num));
            DeviceHelper.Setup(infos.ToList());
            return engine;
        }

        /// <summary>
        /// Mounts device, runs test as task 1 and steps it as the server's timer does until it
        /// holds more than scans scans; stops it and returns its data.
        /// </summary>
        internal static IDataProvider RunTask(MelviRix.Data.Engine.DataEngine engine, DeviceSetting device, TestSetting test, int scans)
        {
            Assert.True(engine.MountDevice(device));
            Assert.Equal(1L, engine.CreateTask(TaskType.DAQTask, test, new[] { device }));
            Assert.True(engine.Start(1));
            long startNo = -1, endNo = -1;
            for (int i = 0; i < 100 && endNo - startNo < scans; i++)
            {
                Thread.Sleep(100);
                engine.Execute(1);
                engine.GetDataRange(1, out startNo, out endNo);
            }
            engine.Stop(1);
            Assert.False(engine.IsRunning(1));
            Assert.Equal(DeviceCommStatus.Normal, Assert.Single(engine.GetDeviceStatus(1)));
            return engine.GetDataProvider(1, ref startNo, ref endNo);
        }

        [Fact]
        public void SetupWithTrialLicenceOffersTheSimulatorAndTenTests()
        {
            EntryDomain.Run(SetupWithTrialLicence);
        }

        static void SetupWithTrialLicence()
        {
            ModbusDeviceInfo[] infos;
            var engine = StartEngine(out infos);

            // The Simulator, and EX1401's proxy driver (the direct one, id 0, is not admitted).
            Assert.Equal(new[] { "EX1401Proxy", "Simulator" }, infos.Select(i => i.description.options01).OrderBy(n => n));
            var simulator = infos.Single(i => i.description.options01 == "Simulator");
            Assert.Equal("Simulator", simulator.description.devName);
            Assert.Equal("Simulator", simulator.description.options01);
            Assert.Equal(30000, simulator.portNo);
            // A driver's device type (not MODBUS) becomes the custom device type 2.
            Assert.Equal(2, DeviceHelper.DeviceTypes["Simulator"]);

            int running, max;
            engine.GetTaskNumInfo(out running, out max);
            Assert.Equal(0, running);
            Assert.Equal(10, max);
        }

        [Fact]
        public void TestOnTheSimulatorAcquiresItsChannelsIntoATrendDataFile()
        {
            EntryDomain.Run(RunTestOnSimulator);
        }

        static void RunTestOnSimulator()
        {
            ModbusDeviceInfo[] infos;
            var engine = StartEngine(out infos);

            // The device as the client adds it: the driver's device type and a custom address
            // naming the driver; probing it reads its channels, which the database numbers.
            var device = new DeviceSetting
            {
                ID = 7,
                Name = "Sim",
                DeviceType = DeviceHelper.DeviceTypes["Simulator"].ToString(),
                Address = DeviceHelper.MakeCustomAddress("Ethernet", "localhost", 30000, "Simulator"),
                Channels = new ObservableCollection<DeviceChannelSetting>(),
            };
            DeviceSetting probed;
            Assert.True(engine.RegisteGA10Device(device, out probed));
            Assert.Equal(60, device.Channels.Count);
            for (int i = 0; i < device.Channels.Count; i++)
            {
                device.Channels[i].ID = 100 + i;
                device.Channels[i].DevID = device.ID;
            }

            // A test of two channels at 0.5 s: CH16 (a triangle rising 2 a sample within 0..100)
            // as it is, and CH11 (a sine within 0..100) scaled by 2x + 1.
            var group = new TestGroupSetting { Name = "G1" };
            group.Channels.Add(new TestChannelSetting { Name = "Rise", Channel = device.Channels[15] });
            group.Channels.Add(new TestChannelSetting { Name = "Sine", Channel = device.Channels[10], Scaling = true, A = 2, B = 1 });
            var test = new TestSetting { ID = 1, RefID = 1, Interval = 0.5, StartTime = DateTime.Now };
            test.Groups.Add(group);

            // The server's timer steps the task until it holds a few scans.
            IDataProvider data = RunTask(engine, device, test, 3);
            Assert.NotNull(data);
            Assert.True(data.DataNum >= 4, "scans: " + data.DataNum);
            Assert.Equal(0.5, data.Interval);
            Assert.Equal(new[] { "CH16", "CH11" }, data.Tags.Select(t => t.tagNo));
            Assert.Equal(new[] { "Rise", "Sine" }, data.Tags.Select(t => t.tagComment));
            // The scaled channel is stored as float.
            Assert.Equal(1028, data.Tags[1].dataType);
            for (long no = data.OriginNo; no < data.NextNo; no++)
            {
                double rise, sine;
                DataStatus riseStatus, sineStatus;
                byte alarm;
                Assert.True(data.GetData(0, no, out rise, out riseStatus, out alarm));
                Assert.True(data.GetData(1, no, out sine, out sineStatus, out alarm));
                Assert.Equal(DataStatus.DataValid, riseStatus);
                Assert.Equal(DataStatus.DataValid, sineStatus);
                Assert.InRange(rise, 0, 100);
                Assert.Equal(0, rise % 2);
                Assert.InRange(sine, 1, 201);
            }

            // As the server's test runner records it: a trend data file of the task's tags and
            // scans, named by the test.
            string folder = Path.Combine(Path.GetTempPath(), "DataEngine.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, test.MakeTrendDataFileName());
                var writer = new FileDataProvider(data.Tags, data.OriginNo, data.OriginTime, data.Interval,
                    DataProviderHelper.CalcMaxDataNum(data.Interval, 60), true, false, true, null) { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
                Assert.True(writer.OpenWriter(path));
                Assert.True(writer.WriteInfo());
                writer.AppendData(data);
                Assert.True(writer.WriteData());
                writer.CloseWriter();

                var reader = new FileDataProvider();
                Assert.True(reader.OpenReader(path));
                Assert.True(reader.ReadInfo());
                Assert.True(reader.ReadData(reader.OriginNo));
                reader.CloseReader();
                Assert.EndsWith(".ptf", path);
                Assert.Equal(new[] { "CH16", "CH11" }, reader.Tags.Select(t => t.tagNo));
                Assert.Equal(data.OriginNo, reader.OriginNo);
                Assert.Equal(data.OriginTime, reader.OriginTime);
                Assert.Equal(data.DataNum, reader.DataNum);
                for (long no = data.OriginNo; no < data.NextNo; no++)
                {
                    Assert.Equal(data.GetScanData(no), reader.GetScanData(no));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }

            engine.DeleteTask(1);
            Assert.True(engine.UnmountDevice(device));
        }

        [Fact]
        public void TrialRunsTenTestsAtOnceAndANamedUserWithoutTestsNone()
        {
            EntryDomain.Run(TrialLimit);
        }

        static void TrialLimit()
        {
            var engine = new MelviRix.Data.Engine.DataEngine();
            engine.Setup("", TrialProductInfo());
            var none = new DeviceSetting[0];
            for (long id = 1; id <= 10; id++)
            {
                Assert.Equal(id, engine.CreateTask(TaskType.DAQTask, new TestSetting { ID = id }, none));
            }
            Assert.Equal(-1L, engine.CreateTask(TaskType.DAQTask, new TestSetting { ID = 11 }, none));

            // A deleted task frees its place.
            engine.DeleteTask(3);
            Assert.Equal(11L, engine.CreateTask(TaskType.DAQTask, new TestSetting { ID = 11 }, none));
            int running, max;
            engine.GetTaskNumInfo(out running, out max);
            Assert.Equal(10, running);

            // Product info without tests gives no trial to a named end user.
            engine.Setup("Some User", TrialProductInfo());
            engine.DeleteTask(11);
            Assert.Equal(-1L, engine.CreateTask(TaskType.DAQTask, new TestSetting { ID = 11 }, none));
            engine.GetTaskNumInfo(out running, out max);
            Assert.Equal(0, max);
        }
    }
}
