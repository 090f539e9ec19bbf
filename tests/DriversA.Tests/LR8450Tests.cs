using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    public class LR8450Tests
    {
        /// <summary>
        /// An LR8450 with an empty UNIT1 and a UNIT2 of four channels: CH2_1 10 V, CH2_2 0.1 V
        /// (shown in mV), CH2_3 a thermocouple scaled ×2 +1.5 to μA, CH2_4 10 V.
        /// </summary>
        static string Logger(string c, string counts, string opc = "1")
        {
            var replies = new Dictionary<string, string>
            {
                { ":HEADer?", "ON" }, { ":STATUS?", "1" }, { ":Start;*OPC?", opc },
                { "*IDN?", "HIOKI,LR8450,220612345,V1.10" }, { ":CONFigure:SAMPle?", "+5.000E-01" },
                { "*OPT?", "1,1,0,0" },
                { ":UNIT:IDN? UNIT1", "U8550,1,V1.00" }, { ":MEMory:TVRCH? UNIT1", "NO_STORAGE_CH" },
                { ":UNIT:IDN? UNIT2", "U8551,1,V1.00" }, { ":MEMory:TVRCH? UNIT2", "CH2_1,CH2_2,CH2_3,CH2_4" },
                { ":UNIT:INMOde? CH2_3", "CH2_3,TC" },
                { ":UNIT:RANGe? CH2_2;", "CH2_2,0.1" }, { ":UNIT:RANGe? CH2_3;", "CH2_3,2000" },
                { ":SCALing:Set? CH2_3;", "CH2_3,ON" },
                { ":SCALing:VOLT? CH2_3;:SCALing:OFFSet? CH2_3;", "CH2_3,2;CH2_3,1.5" },
                { ":SCALing:Unit? CH2_3;", "CH2_3,\"~uA\"" },
                { ":MEMory:TAREAL? UNIT1;:MEMory:TAREAL? UNIT2;", "NO_STORAGE;" + counts },
            };
            string reply;
            if (replies.TryGetValue(c, out reply)) return reply + "\r\n";
            string ch = c.Substring(c.IndexOf(' ') + 1).TrimEnd(';');
            if (c.StartsWith(":UNIT:INMOde? ")) return ch + ",VOLTAGE\r\n";
            if (c.StartsWith(":UNIT:RANGe? ")) return ch + ",10\r\n";
            if (c.StartsWith(":SCALing:Set? ")) return ch + ",OFF\r\n";
            return null;     // :HEADer OFF, :Stop;:Stop;*WAI, :MEMory:GETReal
        }

        [Fact]
        public void StartsMeasuringAndReadsUnitsChannelsAndScaledCounts()
        {
            using (var device = new ScriptedDevice(c => Logger(c, "5000,4000,100,-2000")))
            {
                DeviceJob job = DeviceJob.Run(new LR8450(), device.Param());

                Assert.Equal("220612345", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(new[] { 201, 202, 203, 204 }, job.Channels.ConvertAll(c => c.no));
                Assert.Equal(new[] { "V", "mV", "μA", "V" }, job.Channels.ConvertAll(c => c.unit));
                Assert.Equal(new[] { 4, 3, 3, 4 }, job.Channels.ConvertAll(c => c.decimalPoint));
                Assert.Equal(new[] { 10, 100, 4001.5, 10 }, job.Channels.ConvertAll(c => c.max));
                Assert.Equal(-3998.5, job.Channels[2].min);
                // count × range/20000 (× 1000 for mV) × scale + offset
                Assert.Equal(2.5, job.Data[201][0], 9);
                Assert.Equal(20, job.Data[202][0], 9);
                Assert.Equal(21.5, job.Data[203][0], 9);
                Assert.Equal(-1, job.Data[204][0], 9);
                Assert.Equal(new[] { ":HEADer?", ":HEADer OFF", ":STATUS?", ":Stop;:Stop;*WAI", ":Start;*OPC?", "*OPT?" },
                    device.Commands.GetRange(0, 6));
                Assert.Equal(":MEMory:GETReal", device.Commands[device.Commands.FindIndex(c => c == "*IDN?") - 1]);
            }
        }

        [Fact]
        public void GivesAMilliUnitChannelItsLimitsInMilliUnits()
        {
            using (var device = new ScriptedDevice(c => Logger(c, "5000,20000,100,-2000")))
            {
                DeviceJob job = DeviceJob.Run(new LR8450(), device.Param());
                Assert.Equal("mV", job.Channels[1].unit);
                Assert.Equal(new[] { -100.0, 100.0 }, new[] { job.Channels[1].min, job.Channels[1].max });
                Assert.Equal(100, job.Data[202][0], 9);
            }
        }

        [Fact]
        public void ReadsDotDecimalsOnACommaDecimalHost()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var device = new ScriptedDevice(c => Logger(c, "5000,4000,100,-2000")))
                {
                    DeviceJob job = DeviceJob.Run(new LR8450(), device.Param());
                    Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                    Assert.Equal(new[] { 4, 3, 3, 4 }, job.Channels.ConvertAll(c => c.decimalPoint));
                    Assert.Equal(new[] { 10, 100, 4001.5, 10 }, job.Channels.ConvertAll(c => c.max));
                    Assert.Equal(21.5, job.Data[203][0], 9);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReadBlockReturnsTheBytesReceived()
        {
            using (var device = new ScriptedDevice(c => c == ":MEMory:GETReal?" ? "#14\u0001\u0002\u00fe\u00ff" : null))
            {
                CommParam param = device.Param();
                var comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, param.Timeout, param);
                Assert.True(comm.Open());
                Assert.Equal(new byte[] { (byte)'#', (byte)'1', (byte)'4', 1, 2, 0xfe, 0xff },
                    new LR8450().ReadBlock(comm, ":MEMory:GETReal?"));
                comm.Close();
            }
        }

        [Fact]
        public void SkipsTheValuesOfChannelsDroppedWhileReadingChannels()
        {
            // CH2_2's mode query goes unanswered, so CH2_2 and the unit's later channels are dropped.
            using (var device = new ScriptedDevice(c => c == ":UNIT:INMOde? CH2_2" ? null : Logger(c, "5000,4000,100,-2000")))
            {
                CommParam param = device.Param();
                param.Timeout = 500;
                DeviceJob job = DeviceJob.Run(new LR8450(), param);
                Assert.Equal(new[] { 201 }, job.Channels.ConvertAll(c => c.no));
                Assert.Equal(new[] { 201 }, job.Data.Keys);
                Assert.Equal(2.5, job.Data[201][0], 9);
            }
        }

        [Fact]
        public void DropsAChannelInAModeItDoesNotKnowAndReadsTheOthers()
        {
            using (var device = new ScriptedDevice(c => c == ":UNIT:INMOde? CH2_2" ? "CH2_2,CURRENT\r\n" : Logger(c, "5000,4000,100,-2000")))
            {
                DeviceJob job = DeviceJob.Run(new LR8450(), device.Param());
                Assert.Equal(new[] { 201, 203, 204 }, job.Channels.ConvertAll(c => c.no));
                Assert.Equal(new[] { 2.5, 21.5, -1 }, new[] { job.Data[201][0], job.Data[203][0], job.Data[204][0] });
                Assert.False(job.Data.ContainsKey(202));
            }
        }

        [Fact]
        public void ReportsSpecialCountsAndFailsWhenMeasuringDoesNotStart()
        {
            // No data and burn-out are NaN, over and under range the largest and smallest double.
            using (var device = new ScriptedDevice(c => Logger(c, "32765,32766,-32768,32767")))
            {
                DeviceJob job = DeviceJob.Run(new LR8450(), device.Param());
                Assert.Equal(new[] { double.NaN, double.NaN, double.MinValue, double.MaxValue },
                    new[] { job.Data[201][0], job.Data[202][0], job.Data[203][0], job.Data[204][0] });
            }

            using (var device = new ScriptedDevice(c => Logger(c, "", opc: "0")))
            {
                var logger = new DeviceBase();
                logger.Setup(device.Param(), new LR8450(), null);
                Assert.False(logger.Connect(false));
                Assert.DoesNotContain("*OPT?", device.Commands);
            }
        }

        [Fact]
        public void FailsToConnectWhenTheStartIsNeverConfirmed()
        {
            using (var device = new ScriptedDevice(c => c == ":Start;*OPC?" ? null : Logger(c, "")))
            {
                CommParam param = device.Param();
                param.Timeout = 500;
                var logger = new DeviceBase();
                logger.Setup(param, new LR8450(), null);
                Task<bool> connect = Task.Run(() => logger.Connect(false));
                Assert.True(connect.Wait(10000));
                Assert.False(connect.Result);
                Assert.DoesNotContain("*OPT?", device.Commands);
            }
        }
    }
}
