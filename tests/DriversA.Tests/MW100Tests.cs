using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    /// <summary>
    /// Tests of the MW100 driver against a recorder that answers each command from a fixed script.
    /// </summary>
    public class MW100Tests
    {
        const string Login = "x,user,uid,pass";
        const string Greeting = "E1 501 Login first.\r\n";

        /// <summary>
        /// Unknown commands get the not-logged-in error, so a command the driver should not send
        /// shows up as a failure. fe1 replaces only the channel-list reply.
        /// </summary>
        static string Recorder(string c, string fe1)
        {
            switch (c)
            {
                case "CC1,user,pass": return "E0\r\n";
                case "*I": return "MW100,E1,S5N123456,R2.01\r\n";
                case "XV1?": return "EA\r\nXV1,500ms\r\nEN\r\n";
                case "FE1,001,A300": return fe1;
                // Each value scales by its exponent: +12345E-03 is 12.345 and +00012345E-02 is
                // 123.45.
                case "FD0,001,A300":
                    // status, channel at 2-5, value from 16 (10 characters, 13 for A channels)
                    return "EA\r\nDATE 24/05/01\r\nTIME 12:34:56\r\n" +
                        "N 0001mV        +12345E-03\r\n" +
                        "S 0002^C        +00250E-01\r\n" +   // still scanning
                        "N 0003V         +99999    \r\n" +   // over range
                        "N A001kW        +00012345E-02\r\n" +
                        "EN\r\n";
                case "CC0": return "E0\r\n";
                default: return "E1 501 Login first.\r\n";
            }
        }

        // channel at 2-5, unit from 6 up to the last 4 characters, decimals in the last 3
        const string Channels = "EA\r\nN 0001mV     002\r\nN 0002^C     001\r\nN 0003V      001\r\nD A001kW     003\r\nEN\r\n";

        [Fact]
        public void LogsInAndReadsSerialIntervalChannelsAndTimedData()
        {
            using (var device = new ScriptedDevice(c => Recorder(c, Channels), Greeting))
            {
                DeviceJob job = DeviceJob.Run(new MW100(), device.Param(Login));

                Assert.Equal("S5N123456", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                // The A channel is numbered 0x40000001, and its D status line in the channel list
                // still yields a channel.
                Assert.Equal(new[] { 1, 2, 3, 0x40000001 }, job.Channels.ConvertAll(c => c.no));
                // The two characters ^C in the reply become ℃.
                Assert.Equal(new[] { "mV", "℃", "V", "kW" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { 2, 1, 1, 3 }, job.Channels.ConvertAll(c => c.decimalPoint));
                Assert.Equal("A001", job.Channels[3].tagNo);
                // The two-digit year 24 reads as 2024.
                Assert.Equal(new DateTime(2024, 5, 1, 12, 34, 56), job.DataTime);
                Assert.Equal(12.345, job.Data[1][0], 9);
                Assert.True(double.IsNaN(job.Data[2][0]));
                Assert.Equal(double.MaxValue, job.Data[3][0]);
                Assert.Equal(123.45, job.Data[0x40000001][0], 9);
                Assert.Equal("CC1,user,pass", device.Commands[0]);
                Assert.Equal("CC0", device.Commands[device.Commands.Count - 1]);
            }
        }

        [Fact]
        public void RefusedLoginAndUnframedChannelReplyFail()
        {
            // The password field is the fourth; a refused login closes the link.
            using (var device = new ScriptedDevice(c => Recorder(c, Channels), Greeting))
            {
                var recorder = new DeviceBase();
                recorder.Setup(device.Param("x,user,uid,wrong"), new MW100(), null);
                Assert.False(recorder.Connect(false));
                Assert.Equal(new[] { "CC1,user,wrong" }, device.Commands);
            }

            // An E0 greeting needs no login: only the channel-list request and the logout go out.
            using (var device = new ScriptedDevice(c => Recorder(c, "E1 212 FIFO not ready\r\n"), "E0\r\n"))
            {
                var recorder = new DeviceBase();
                recorder.Setup(device.Param(Login), new MW100(), null);
                Assert.True(recorder.Connect(false));
                List<ChannelInfo> channels;
                // A failed read still hands back an empty list, not null.
                Assert.False(recorder.ReadChannelInfo(out channels));
                Assert.Empty(channels);
                recorder.Disconnect();
                Assert.Equal(new[] { "FE1,001,A300", "CC0" }, device.Commands);
            }
        }
    }
}
