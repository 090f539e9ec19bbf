using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace Proxy.Tests
{
    public class MX100Tests
    {
        const ushort MX100Port = 34316;

        // Module 0 has three channels, module 2 one (numbers module*10 + channel); the reply to each
        // API call is one line (stubs/YokogawaDAQ).
        static string Recorder(string c, string serial = "S5N700001", string measure = "0")
        {
            string reply;
            switch (c)
            {
                case "toUnitSerialMX100": reply = serial; break;
                // The reply is in milliseconds: 250 becomes a 250 ms interval.
                case "statusFIFOIntervalMX100 0": reply = "250"; break;
                case "moduleTypeMX100 0": reply = "3"; break;
                case "moduleChNumMX100 0": reply = "3"; break;
                case "moduleTypeMX100 2": reply = "3"; break;
                case "moduleChNumMX100 2": reply = "1"; break;
                case "toChannelUnitMX100 1": reply = "mV"; break;
                case "toChannelTagMX100 1": reply = "TAG01"; break;
                case "toChannelCommentMX100 1": reply = "Inlet"; break;
                // Channel 1 is unscaled, so its min and max come from this span of -20 to 20.
                case "channelDoubleSpanMinMX100 1": reply = "-20"; break;
                case "channelDoubleSpanMaxMX100 1": reply = "20"; break;
                case "channelPointMX100 1": reply = "2"; break;
                // channel 2 is scaled: its display range differs from its span
                case "toChannelUnitMX100 2": reply = "kPa"; break;
                case "toChannelTagMX100 2": reply = "TAG02"; break;
                case "toChannelCommentMX100 2": reply = "Pressure"; break;
                case "channelDoubleSpanMaxMX100 2": reply = "5"; break;
                // Scale type 1 with a scale max of 500 gives a display range of 0 to 500 kPa,
                // while the span max 5 is kept as rangeMax.
                case "channelScaleTypeMX100 2": reply = "1"; break;
                case "channelDoubleScaleMaxMX100 2": reply = "500"; break;
                case "channelPointMX100 2": reply = "1"; break;
                // channel 3 has no unit: its later details are not read
                case "toChannelUnitMX100 3": reply = ""; break;
                case "toChannelUnitMX100 21": reply = "V"; break;
                case "toChannelTagMX100 21": reply = "TAG21"; break;
                // The measure code decides each data poll: "0" gives data, "9" a good poll without
                // values, and "1" a failed poll.
                case "measInstChMX100 -1": reply = measure; break;
                case "dataDoubleValueMX100 1": reply = "12.34"; break;
                case "dataValidMX100 1": reply = "1"; break;
                case "dataStatusMX100 1": reply = "1"; break;
                case "dataValidMX100 2": reply = "1"; break;
                case "dataStatusMX100 2": reply = "32767"; break;   // over range
                case "dataDoubleValueMX100 3": reply = "7"; break;
                case "dataValidMX100 3": reply = "0"; break;        // not valid
                case "dataStatusMX100 3": reply = "1"; break;
                case "dataValidMX100 21": reply = "1"; break;
                case "dataStatusMX100 21": reply = "32769"; break;  // under range
                default: reply = "0"; break;
            }
            return reply + "\r\n";
        }

        [Fact]
        public void ConnectsThroughItsProxyAndReadsSerialIntervalChannelsAndData()
        {
            using (var device = new ScriptedDevice(c => Recorder(c)))
            {
                DeviceJob job = DeviceJob.Run(new MX100(), device.Param(defaultPort: MX100Port));

                Assert.Equal("S5N700001", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(250), job.Interval);
                Assert.Equal(new[] { 1, 2, 3, 21 }, job.Channels.ConvertAll(c => c.no));
                // Channel 3 has no unit, so its tag stays empty and its decimal point is 0.
                Assert.Equal(new[] { "mV", "kPa", "", "V" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { "TAG01", "TAG02", "", "TAG21" }, job.Channels.ConvertAll(c => c.tagNo));
                Assert.Equal("Pressure", job.Channels[1].tagComment);
                Assert.Equal(new[] { 2, 1, 0, 0 }, job.Channels.ConvertAll(c => c.decimalPoint));
                // unscaled: the display range is the span; scaled: the scale
                Assert.Equal(new[] { -20.0, 20, 0, 500 }, new[] { job.Channels[0].min, job.Channels[0].max, job.Channels[1].min, job.Channels[1].max });
                Assert.Equal(5.0, job.Channels[1].rangeMax);

                Assert.Equal(12.34, job.Data[1][0], 9);
                // Over range reads as double.MaxValue, under range as double.MinValue, and not
                // valid as NaN.
                Assert.Equal(double.MaxValue, job.Data[2][0]);
                Assert.True(double.IsNaN(job.Data[3][0]));
                Assert.Equal(double.MinValue, job.Data[21][0]);

                // Measuring is started before the first other command and stopped after the last.
                Assert.Equal("measStartMX100", device.Commands[0]);
                Assert.Equal("measStopMX100", device.Commands[device.Commands.Count - 1]);
            }
        }

        [Fact]
        public void EmptySerialFailsBasicInfoAndMeasureCodesDecideTheDataPoll()
        {
            string serial = "", measure = "9";
            // The lambda reads serial and measure on each call, so assigning measure later changes
            // the next reply.
            using (var device = new ScriptedDevice(c => Recorder(c, serial, measure)))
            {
                var recorder = new DeviceBase();
                recorder.Setup(device.Param(defaultPort: MX100Port), new MX100(), new List<ChannelInfo>());
                Assert.True(recorder.Connect(false));
                try
                {
                    string serialNo;
                    TimeSpan interval;
                    bool fifoMode, timeCalib, configChanged, sessionChanged;
                    DateTime dataTime;
                    Dictionary<int, List<double>> data;
                    // no serial: the interval is not asked for and stays at 1 s
                    Assert.False(recorder.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib));
                    Assert.Equal(TimeSpan.FromSeconds(1), interval);
                    Assert.DoesNotContain("statusFIFOIntervalMX100 0", device.Commands);

                    List<ChannelInfo> channels;
                    recorder.ReadChannelInfo(out channels);
                    recorder.UpdateChannelInfo(channels);
                    // 9: no data in the range yet, a good poll without values
                    Assert.True(recorder.ReadData(out dataTime, out data, out configChanged, out sessionChanged));
                    Assert.Empty(data);
                    measure = "1";
                    // Code "1" makes the poll fail.
                    Assert.False(recorder.ReadData(out dataTime, out data, out configChanged, out sessionChanged));
                }
                finally
                {
                    // Disconnect runs in finally so the link is closed even when an assertion
                    // fails.
                    recorder.Disconnect();
                }
            }
        }
    }
}
