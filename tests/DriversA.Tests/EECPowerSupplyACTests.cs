using System;
using System.Collections.Generic;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    public class EECPowerSupplyACTests
    {
        /// <summary>
        /// ASCII ACK then newline, the reply to an accepted setting or to a query answered without
        /// a value.
        /// </summary>
        const string Ack = "\x06\n";

        [Fact]
        public void ReadsVoltageAndFrequencyAndWritesWithAck()
        {
            // Any other command gets null, meaning no reply.
            using (var device = new ScriptedDevice(c =>
                c == "*IDN?" ? "Extech Electronics Co., Ltd.,6500,SN1234,1.00\n" :
                c == "VOLT?" ? "220.5\n" :
                c == "FREQ?" ? "50\n" :
                c.StartsWith("VOLT ") || c == "TEST" ? Ack : null))
            {
                DeviceJob job = DeviceJob.Run(new EECPowerSupplyAC(), device.Param());

                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(new[] { "ACPower_Volt", "ACPower_Freq", "ACPower_Output" }, job.Channels.ConvertAll(c => c.tagNo));
                Assert.Equal(220.5, job.Data[1][0]);
                Assert.Equal(50.0, job.Data[2][0]);
                // The output channel reads NaN, since the script answers no query for it.
                Assert.True(double.IsNaN(job.Data[3][0]));

                // Writes: a set point or output on (TEST), each acknowledged by ACK.
                var driver = new EECPowerSupplyAC();
                var writer = new DeviceBase();
                writer.Setup(device.Param(), driver, job.Channels);
                Assert.True(writer.Connect(false));
                // Channel 1 sends VOLT, and channel 3 with value 1 sends TEST. Each write reports
                // one channel written.
                Assert.Equal(1, writer.WriteData(new Dictionary<int, double> { { 1, 230 } }));
                Assert.Equal(1, writer.WriteData(new Dictionary<int, double> { { 3, 1 } }));
                writer.Disconnect();
                // Only the last two commands are checked, because the job's connect and reads come
                // first.
                Assert.Equal(new[] { "VOLT 230", "TEST" }, device.Commands.GetRange(device.Commands.Count - 2, 2));
            }
        }

        [Fact]
        public void RefusesOtherModelsAndReportsAnAckOnlyOrNakReplyAsFailure()
        {
            // An EAB-160 (020's model) is not this driver's device: Connect fails.
            using (var device = new ScriptedDevice(c => "EXTECH ELECTRONICS. LTD.,EAB-160,1,1\n"))
            {
                var other = new DeviceBase();
                other.Setup(device.Param(), new EECPowerSupplyAC(), null);
                Assert.False(other.Connect(false));
            }

            using (var device = new ScriptedDevice(c =>
                c == "*IDN?" ? "Extech Electronics Co., Ltd.,6700,SN1,1.00\n" :
                c == "VOLT?" ? Ack :              // acknowledged, but no value
                c == "FREQ?" ? "60\n" :
                "\x15\n"))                        // NAK for any setting
            {
                var eec = new DeviceBase();
                eec.Setup(device.Param(), new EECPowerSupplyAC(), null);
                Assert.True(eec.Connect(false));
                DateTime time;
                Dictionary<int, List<double>> data;
                bool configChanged, sessionChanged;
                // One missing value fails the read, yet the other channels are still filled.
                Assert.False(eec.ReadData(out time, out data, out configChanged, out sessionChanged));
                Assert.True(double.IsNaN(data[1][0]));
                Assert.Equal(60.0, data[2][0]);
                // A NAK reply means no channel was written.
                Assert.Equal(0, eec.WriteData(new Dictionary<int, double> { { 2, 50 } }));
                eec.Disconnect();
            }
        }
    }
}
