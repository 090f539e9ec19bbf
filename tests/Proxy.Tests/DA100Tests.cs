using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace Proxy.Tests
{
    public class DA100Tests
    {
        const ushort DA100Port = 34150;

        // Unit 0, module 1 holds channels 1 and 2 (numbers unit*100 + module*10 + channel).
        static string Recorder(string c)
        {
            string reply;
            switch (c)
            {
                // The reply is in seconds: 0.5 s becomes a 500 ms interval.
                case "unitIntervalDA100": reply = "0.5"; break;
                case "unitValidDA100 0": reply = "1"; break;
                case "moduleCodeDA100 0 1": reply = "12"; break;
                case "channelStatusDA100 0 11": reply = "1"; break;
                case "channelStatusDA100 0 12": reply = "1"; break;
                case "toChannelUnitDA100 0 11": reply = "mV"; break;
                case "toChannelUnitDA100 0 12": reply = "V"; break;
                case "channelPointDA100 0 11": reply = "3"; break;
                case "channelPointDA100 0 12": reply = "1"; break;
                case "dataDoubleValueDA100 0 11": reply = "1.5"; break;
                case "dataStatusDA100 0 11": reply = "1"; break;
                case "dataDoubleValueDA100 0 12": reply = "9"; break;
                // Status 2 makes channel 12 read NaN despite its value of 9.
                case "dataStatusDA100 0 12": reply = "2"; break;   // neither good nor over/under range
                // Every other command is answered with "0".
                default: reply = "0"; break;
            }
            return reply + "\r\n";
        }

        [Fact]
        public void ConnectsThroughItsProxyAndReadsIntervalChannelsAndData()
        {
            using (var device = new ScriptedDevice(Recorder))
            {
                DeviceJob job = DeviceJob.Run(new DA100(), device.Param(defaultPort: DA100Port));

                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(new[] { 11, 12 }, job.Channels.ConvertAll(c => c.no));
                // Tag numbers are the channel numbers padded to three digits: 11 becomes "011".
                Assert.Equal(new[] { "011", "012" }, job.Channels.ConvertAll(c => c.tagNo));
                Assert.Equal(new[] { "mV", "V" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { 3, 1 }, job.Channels.ConvertAll(c => c.decimalPoint));
                Assert.Equal(1.5, job.Data[11][0], 9);
                Assert.True(double.IsNaN(job.Data[12][0]));
                Assert.Contains("measInstChDA100 0 -1", device.Commands);
            }
        }

        [Fact]
        public void MissingDeviceFailsConnectAndALostLinkFailsThePollUntilReconnected()
        {
            // Binding port 0 and stopping at once gives a loopback port with nothing listening, so
            // Connect fails within the 2 s timeout.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var missing = new CommParam { CommType = CommType.SOCKET, Timeout = 2000 };
            // Host carries its own port after the colon; Port holds the default.
            missing.Ethernet.Host = "127.0.0.1:" + closedPort;
            missing.Ethernet.Port = DA100Port;

            var driver = new DA100();
            var recorder = new DeviceBase();
            recorder.Setup(missing, driver, new List<ChannelInfo>());
            Assert.False(recorder.Connect(false));

            List<ChannelInfo> channels;
            DateTime dataTime;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            var device = new ScriptedDevice(Recorder);
            recorder.Setup(device.Param(defaultPort: DA100Port), driver, new List<ChannelInfo>());
            Assert.True(recorder.Connect(true));
            try
            {
                recorder.ReadChannelInfo(out channels);
                recorder.UpdateChannelInfo(channels);
                Assert.True(recorder.ReadData(out dataTime, out data, out configChanged, out sessionChanged));
                // Disposing the scripted device drops the link, so the next poll fails.
                device.Dispose();
                Assert.False(recorder.ReadData(out dataTime, out data, out configChanged, out sessionChanged));
            }
            finally
            {
                // Disconnect still succeeds after the link is lost.
                Assert.True(recorder.Disconnect());
            }
        }
    }
}
