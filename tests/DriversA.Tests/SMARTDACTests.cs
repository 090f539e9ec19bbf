using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    public class SMARTDACTests
    {
        const string Login = "x,user,uid,pass";

        /// <summary>A data line: status, channel at 2-5, a 13-character value with its sign at 19.</summary>
        static string Data(string status, string ch, string value)
        {
            // With a four-character channel this puts the value's sign at index 19: "N 0001" plus
            // 13 blanks.
            return status + " " + ch + new string(' ', 13) + value + "\r\n";
        }

        /// <summary>
        /// Unknown commands get error 401.
        /// </summary>
        static string Recorder(string c, string fchInfo)
        {
            switch (c)
            {
                case "CLogin,'user','uid','pass'": return "E0\r\n";
                case "_INF": return "EA\r\n_INF,S5T812345,GX20,R2.02\r\nEN\r\n";
                case "SScan?": return "EA\r\nSScan,1,100ms\r\nEN\r\n";
                // channel at 2-5, unit from 7 up to the last 3 characters, decimals in the last 2
                case "FChInfo": return fchInfo;
                case "STagIO?": return "EA\r\nSTagIO,0001,'Inlet','T01'\r\nEN\r\n";
                case "STagMath?": return "EA\r\nSTagMath,001,'Power',''\r\nEN\r\n";
                case "STagCom?": return "EA\r\nSTagCom,012,'','H1'\r\nEN\r\n";
                case "FData,0":
                    return "EA\r\n" + Data("N", "0001", "+1.234567E+00") + Data("O", "A001", "-9.999999E+37") +
                        Data("B", "C012", "+9.999000E+37") + Data("N", "0002", "+5.000000E+00") + "EN\r\n";
                case "CLogout": return "E0\r\n";
                default: return "E1,401:1:0\r\n";
            }
        }

        /// <summary>
        /// Decimals come from the last two characters, so "02" is 2; a D line still counts as a
        /// channel.
        /// </summary>
        const string Channels = "EA\r\nN 0001 mV     02\r\nN A001 kW     01\r\nD C012 %      00\r\nEN\r\n";

        [Fact]
        public void LogsInWithUserIdAndReadsChannelsTagsAndData()
        {
            // Error 402 after connecting asks for the login with the user ID.
            using (var device = new ScriptedDevice(c => Recorder(c, Channels), "E1,402:1:0\r\n"))
            {
                DeviceJob job = DeviceJob.Run(new SMARTDAC(), device.Param(Login));

                Assert.Equal("S5T812345", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(100), job.Interval);
                // A001 becomes 0x40000001 and C012 becomes 0x4200000C, 12 being 0xC.
                Assert.Equal(new[] { 1, 0x40000001, 0x4200000C }, job.Channels.ConvertAll(c => c.no));
                Assert.Equal(new[] { "mV", "kW", "%" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { 2, 1, 0 }, job.Channels.ConvertAll(c => c.decimalPoint));
                // An empty tag number or comment falls back to CH plus the channel, as for A001
                // and C012.
                Assert.Equal(new[] { "T01", "CHA001", "H1" }, job.Channels.ConvertAll(c => c.tagNo));
                Assert.Equal(new[] { "Inlet", "Power", "CHC012" }, job.Channels.ConvertAll(c => c.tagComment));
                // Channel 0002 has data but is not in the channel list, so it gets no entry.
                Assert.Equal(new[] { 1, 0x40000001, 0x4200000C }, job.Data.Keys);
                Assert.Equal(1.234567, job.Data[1][0], 9);
                // An O status with -9.999999E+37 reads as double.MinValue.
                Assert.Equal(double.MinValue, job.Data[0x40000001][0]);
                // A B status reads as NaN whatever its value.
                Assert.True(double.IsNaN(job.Data[0x4200000C][0]));
                Assert.Equal("CLogin,'user','uid','pass'", device.Commands[0]);
                Assert.Equal("CLogout", device.Commands[device.Commands.Count - 1]);
            }
        }

        [Fact]
        public void ReadsDotDecimalValuesOnACommaDecimalHost()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE takes the comma as decimal separator, so a culture-bound parse would misread
            // "1.234567".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var device = new ScriptedDevice(c => Recorder(c, Channels), "E1,402:1:0\r\n"))
                {
                    DeviceJob job = DeviceJob.Run(new SMARTDAC(), device.Param(Login));
                    Assert.Equal(1.234567, job.Data[1][0], 9);
                }
            }
            finally
            {
                // Restoring the culture keeps it from leaking into other tests on this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FullRecorderAndChannelListWithoutChannelsFail()
        {
            // 732: the recorder has its maximum of connections; no login is tried.
            using (var device = new ScriptedDevice(c => Recorder(c, Channels), "E1,732:1:0\r\n"))
            {
                var recorder = new DeviceBase();
                recorder.Setup(device.Param(Login), new SMARTDAC(), null);
                Assert.False(recorder.Connect(false));
                // No command goes out at all, not even the login.
                Assert.Empty(device.Commands);
            }

            // A channel list with no measuring channel (only a skipped line) is a failed read.
            using (var device = new ScriptedDevice(c => Recorder(c, "EA\r\nS 0001 mV     02\r\nEN\r\n"), "E0\r\n"))
            {
                var recorder = new DeviceBase();
                recorder.Setup(device.Param(Login), new SMARTDAC(), null);
                Assert.True(recorder.Connect(false));
                List<ChannelInfo> channels;
                Assert.False(recorder.ReadChannelInfo(out channels));
                Assert.Empty(channels);
                recorder.Disconnect();
            }
        }
    }
}
