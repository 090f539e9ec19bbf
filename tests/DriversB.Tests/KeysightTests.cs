using System;
using System.Collections.Generic;
using System.Text;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversB.Tests
{
    /// <summary>025: the Keysight data loggers and the E5080B network analyser.</summary>
    public class KeysightTests
    {
        [Fact]
        public void KeysightReadsTheScanListAndKeepsTheNewestReadingOfEachChannel()
        {
            int reads = 0;
            // ROUTe:SCAN? and R? answer as blocks; a command not listed gets no reply.
            var replies = new Dictionary<string, string>
            {
                { "TRIGger:TIMer?", "+1.00000000E+01\n" },
                { "ROUTe:SCAN?", ScriptedDevice.Block(Encoding.ASCII.GetBytes("(@101,102)")) + "\n" },
                { "CONF? (@101)", "\"VOLT +1.000000E+01,+3.000000E-06\"\n" },
                { "CONF? (@102)", "\"TEMP TC,K,+1.000000E+00,+1.000000E-01\"\n" },
                { "UNIT:TEMP? (@102)", "C\n" },
                { "SYSTem:DATE?", "2024,05,01\n" },
                { "SYSTem:TIME?", "12,30,45.000\n" },
                { "SYST:TIME:SCAN?", "2024,05,01,12,30,40.000\n" },
                // Two scans of value, relative time, channel and alarm; +9.9E+37 is an overload.
                { "R?", ScriptedDevice.Block(Encoding.ASCII.GetBytes(
                    "+1.23400000E+00,0.000,101,0,+2.51000000E+01,0.010,102,0," +
                    "+1.24000000E+00,1.000,101,0,+9.90000000E+37,1.010,102,1")) + "\n" },
            };
            // The first DATA:POIN? reports 4 stored readings, every later one none.
            using (var dev = new ScriptedDevice(command =>
                command == "DATA:POIN?" ? (reads++ == 0 ? "+4\n" : "+0\n")
                : replies.ContainsKey(command) ? replies[command] : null))
            {
                var job = DeviceJob.Connect(new Keysight(), dev.Param());
                Assert.Equal(TimeSpan.FromSeconds(10), job.Interval);
                Assert.Equal(new[] { "CH101", "CH102" }, job.Channels.ConvertAll(c => c.tagNo));
                // The unit C from UNIT:TEMP? becomes °C.
                Assert.Equal(new[] { "V", "°C" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { 101, 102 }, job.Data.Keys);
                // Channel 101 keeps 1.24 from the second scan, not 1.234 from the first.
                Assert.Equal(1.24, job.Data[101][0]);
                // The overload +9.9E+37 reads as double.MaxValue.
                Assert.Equal(double.MaxValue, job.Data[102][0]);
                // The scan start 12:30:40.000 plus 1.010 s, the relative time of the newest
                // reading, gives 12:30:41.010.
                Assert.Equal(new DateTime(2024, 5, 1, 12, 30, 41, 10), job.DataTime);
                Assert.Contains("INITiate", dev.Commands);

                // No stored readings: R? is not asked and the read fails.
                Assert.False(job.Read());
                // R? was asked once in all, by the first read.
                Assert.Single(dev.Commands.FindAll(c => c == "R?"));
                Assert.True(job.Device.Disconnect());
            }
        }

        [Fact]
        public void E5080BSweepsFourTracesOf50PointsOverItsVxi11Link()
        {
            // Counts sweeps started with INIT1, so each sweep yields new values.
            int sweeps = 0;
            using (var dev = new ScriptedDevice(command =>
            {
                if (command == "*IDN?")
                {
                    return "Keysight Technologies,E5080B,MY12345678,A.15.20.07\n";
                }
                if (command.EndsWith("*OPC?"))
                {
                    if (command.StartsWith("INIT1"))
                    {
                        sweeps++;
                    }
                    return "1\n";
                }
                if (command.EndsWith(":DATA:FDATA?"))
                {
                    // Point i of trace n in sweep s is n*100 + i + s, as little-endian floats.
                    int trace = command["CALC1:MEAS".Length] - '0';
                    // 50 points of 4 bytes each.
                    var data = new byte[50 * 4];
                    for (int i = 0; i < 50; i++)
                    {
                        BitConverter.GetBytes((float)(trace * 100 + i + sweeps)).CopyTo(data, i * 4);
                    }
                    return ScriptedDevice.Block(data) + "\n";
                }
                return null;
            }))
            {
                var param = dev.Param();
                // The driver opens a TMCTL VXI-11 link on Ethernet.Host (the stand-in takes host:port)
                // and reports Ethernet.Port as its interval in milliseconds.
                param.Ethernet.Host = "127.0.0.1:" + dev.Port;
                param.Ethernet.Port = 2000;
                var job = DeviceJob.Connect(new E5080B(), param);
                Assert.Equal("MY12345678", job.SerialNo);
                // Port 2000 gives 2000 ms.
                Assert.Equal(TimeSpan.FromSeconds(2), job.Interval);
                // Four traces of 50 points give 200 channels, tagged up to CH0200.
                Assert.Equal(200, job.Channels.Count);
                Assert.Equal("CH0200", job.Channels[199].tagNo);
                double[] values = job.Values();
                Assert.Equal(200, values.Length);
                // Values run trace by trace with the counter at 2: 100+0+2, 100+49+2, 200+0+2 and
                // 400+49+2.
                Assert.Equal(new[] { 102.0, 151.0, 202.0, 451.0 }, new[] { values[0], values[49], values[50], values[199] });
                Assert.Contains("SENS:SWE:POIN 50", dev.Commands);
                Assert.True(job.Device.Disconnect());
            }
        }

        [Fact]
        public void E5080BFailsASweepWhoseSecondTraceCannotBeRead()
        {
            bool failTrace2 = false;
            using (var dev = new ScriptedDevice(command =>
            {
                if (command == "*IDN?")
                {
                    return "Keysight Technologies,E5080B,MY12345678,A.15.20.07\n";
                }
                if (command.EndsWith("*OPC?"))
                {
                    return "1\n";
                }
                if (command.EndsWith(":DATA:FDATA?"))
                {
                    // Once failTrace2 is set, trace 2 answers "E" instead of a block; the read
                    // during connect sees zeros for all traces.
                    return failTrace2 && command.StartsWith("CALC1:MEAS2") ? "E\n" : ScriptedDevice.Block(new byte[50 * 4]) + "\n";
                }
                return null;
            }))
            {
                var param = dev.Param();
                param.Ethernet.Host = "127.0.0.1:" + dev.Port;
                param.Ethernet.Port = 2000;
                var job = DeviceJob.Connect(new E5080B(), param);
                // Traces 3 and 4 must not move down to the channels of trace 2.
                failTrace2 = true;
                Assert.False(job.Read());
                // The failed sweep leaves no partial data.
                Assert.Empty(job.Data);
                job.Device.Disconnect();
            }
        }
    }
}
