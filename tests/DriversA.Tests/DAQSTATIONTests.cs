using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    public class DAQSTATIONTests
    {
        const string Login = "x,user,uid,pass";

        /// <summary>A DX recorder asking for name, ID and password; fe1 answers the channel query.</summary>
        static string Recorder(string c, string fe1)
        {
            switch (c)
            {
                case "user": return "E1 405 Enter user ID\r\n";
                case "uid": return "E1 401 Enter password\r\n";
                case "pass": return "E0\r\n";
                case "*I": return "DX1012,A,S5T812345,R4.01\r\n";
                case "FR?": return "EA\r\nFR,500ms\r\nEN\r\n";
                case "FE1": return fe1;
                case "FD0":
                    return "EA\r\nDATE 24/05/01\r\nTIME 12:00:00.000\r\n" +
                        "N 001^C     +2.54000E+01\r\n" +   // value in the last 12 characters
                        "O 002mV     +9.99999E+37\r\n" +   // over range
                        "B 004V      +0.00000E+00\r\n" +   // any other status: an error reading
                        "N 005V      +1.00000E+00\r\n" +   // not a channel of the device
                        "EN\r\n";
                case "CC0": return "E0\r\n";
                default: return "E1 200 Command error\r\n";
            }
        }

        const string Channels = "EA\r\nN 001^C     01\r\nD 002mV     03\r\nS 003V      01\r\nN 004V      02\r\nEN\r\n";

        [Fact]
        public void LogsInAndReadsSerialIntervalChannelsAndData()
        {
            using (var device = new ScriptedDevice(c => Recorder(c, Channels), "E1 400 Enter user name\r\n"))
            {
                DeviceJob job = DeviceJob.Run(new DAQSTATION(), device.Param(Login));

                Assert.Equal("S5T812345", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(new[] { 1, 2, 4 }, job.Channels.ConvertAll(c => c.no));
                Assert.Equal(new[] { "℃", "mV", "V" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { 1, 3, 2 }, job.Channels.ConvertAll(c => c.decimalPoint));
                Assert.Equal("CH002", job.Channels[1].tagNo);
                Assert.Equal(new[] { 1, 2, 4 }, job.Data.Keys);
                Assert.Equal(25.4, job.Data[1][0]);
                Assert.Equal(double.MaxValue, job.Data[2][0]);
                Assert.True(double.IsNaN(job.Data[4][0]));
                Assert.Equal(new[] { "user", "uid", "pass", "*I", "FR?", "FE1", "FD0", "CC0" }, device.Commands);
            }
        }

        [Fact]
        public void LoginAndChannelQueryFailures()
        {
            using (var device = new ScriptedDevice(c => Recorder(c, "E1 001 FIFO not ready\r\n"), "E1 400 Enter user name\r\n"))
            {
                // Fewer than four login fields: refused without a word to the device.
                var driver = new DAQSTATION();
                CommParam param = device.Param("x,user,uid");
                var comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, param.Timeout, param);
                driver.SetConfig(comm, param, TimeSpan.FromSeconds(1), null);
                Assert.False(driver.Connect(comm, false));
                Assert.False(comm.IsOpen());

                // A login that ends in E0 reads channels; an error reply to FE1 is a failed read.
                driver.SetConfig(comm, device.Param(Login), TimeSpan.FromSeconds(1), null);
                Assert.True(driver.Connect(comm, false));
                List<ChannelInfo> channels;
                Assert.False(driver.ReadChannelInfo(comm, out channels));
                Assert.Empty(channels);
                driver.Disconnect(comm);
                Assert.Equal("user", device.Commands[0]);
            }

            // After the ID only a password prompt lets the login go on; a bare E0 is bad login data.
            using (var device = new ScriptedDevice(c => c == "uid" ? "E0\r\n" : Recorder(c, Channels), "E1 400 Enter user name\r\n"))
            {
                var station = new DeviceBase();
                station.Setup(device.Param(Login), new DAQSTATION(), null);
                Assert.False(station.Connect(false));
                Assert.Equal(new[] { "user", "uid" }, device.Commands);
            }
        }
    }
}
