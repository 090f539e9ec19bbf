using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace LibDriverBase.Tests
{
    /// <summary>The driver tests run in an EntryDomain, beside bin/.../Drivers/Simulator.dll.</summary>
    public class DriverTests
    {
        /// <summary>The server's trial product info (DESIGN.md): zero bytes for every driver id up to 40055.</summary>
        static byte[] TrialProductInfo()
        {
            return new byte[55];
        }

        [Fact]
        public void LoadDriversAdmitsTheSimulatorOnlyWhenTheProductInfoHasRoomForItsId()
        {
            EntryDomain.Run(LoadDriversWithAndWithoutRoom);
        }

        static void LoadDriversWithAndWithoutRoom()
        {
            DriverHelper.Setup("", TrialProductInfo());
            DriverHelper.LoadDrivers();
            Assert.True(DriverHelper.DriverDict.ContainsKey("Simulator"));
            Assert.Equal(new[] { "Simulator" }, DriverHelper.DriverDict["Simulator"].SupportedDeviceTypeList);

            // The Simulator's id 40049 reads byte 49, which 48 bytes do not hold.
            DriverHelper.DriverDict.Clear();
            DriverHelper.Setup("", new byte[48]);
            DriverHelper.LoadDrivers();
            Assert.False(DriverHelper.DriverDict.ContainsKey("Simulator"));
        }

        [Fact]
        public void SimulatorCreatedByNameConnectsAndItsWavesMoveFromReadToRead()
        {
            EntryDomain.Run(ReadSimulatorAsTheDataEngineDoes);
        }

        static void ReadSimulatorAsTheDataEngineDoes()
        {
            DriverHelper.Setup("", TrialProductInfo());
            DriverHelper.LoadDrivers();

            // As 028 DeviceRunner on a device with no channels yet: set up by driver name,
            // connected, asked for its basic info and its channels.
            var first = new DeviceBase();
            Assert.True(first.Setup(new CommParam(), "Simulator", new List<ChannelInfo>()));
            Assert.True(first.Connect(false));
            string serialNo;
            TimeSpan interval;
            bool fifoMode, timeCalib;
            Assert.True(first.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib));
            Assert.Equal(TimeSpan.FromMilliseconds(500), interval);
            List<ChannelInfo> channels;
            Assert.True(first.ReadChannelInfo(out channels));
            Assert.Equal(60, channels.Count);
            first.Disconnect();

            // The next run reads data for the channels the device reported.
            var device = new DeviceBase();
            Assert.True(device.Setup(new CommParam(), "Simulator", channels));
            Assert.True(device.Connect(false));
            var reads = new List<Dictionary<int, List<double>>>();
            for (int i = 0; i < 3; i++)
            {
                DateTime dataTime;
                Dictionary<int, List<double>> data;
                bool configChanged, sessionChanged;
                Assert.True(device.ReadData(out dataTime, out data, out configChanged, out sessionChanged));
                Assert.Equal(60, data.Count);
                reads.Add(data);
            }

            // CH11-15 are sine waves within 0..100, CH16-20 triangles rising 2 a sample (CH16
            // starts at 96 and turns at 100), CH21-60 are off.
            Assert.NotEqual(reads[0][11][0], reads[1][11][0]);
            Assert.NotEqual(reads[1][11][0], reads[2][11][0]);
            Assert.InRange(reads[2][11][0], 0, 100);
            Assert.Equal(new[] { 96.0, 98.0, 100.0 }, reads.ConvertAll(r => r[16][0]));
            Assert.All(reads, r => Assert.Equal(0.0, r[60][0]));
        }

        [Fact]
        public void RecvStringGivesTheReplyWithoutTheRestOfItsBuffer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var comm = new SyncSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2000, new CommParam());
                Assert.True(comm.Open());
                using (TcpClient instrument = listener.AcceptTcpClient())
                {
                    byte[] reply = Encoding.ASCII.GetBytes("1.5\n");
                    instrument.GetStream().Write(reply, 0, reply.Length);
                    string s;
                    Assert.True(comm.RecvString(out s, new byte[] { 0x0A }));
                    Assert.Equal("1.5\n", s);
                }
                comm.Close();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SetupDllPathSucceedsOnLinux()
        {
            // 048 WT calls it from its constructor, so LoadDrivers reaches it for a WT driver;
            // under Mono it goes to the kernel32 stand-in through LibDriverBase.dll.config.
            DriverHelper.SetupDllPath();
        }
    }
}
