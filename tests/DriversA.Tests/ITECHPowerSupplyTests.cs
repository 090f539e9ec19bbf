using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    public class ITECHPowerSupplyTests
    {
        /// <summary>An ITECH supply: *IDN? answers idn; a set point is read back as readBack(value).</summary>
        static Func<string, string> Supply(string idn, string second, string secondValue, Func<string, string> readBack)
        {
            // The supply starts at 220.5 V with the output on, and the second quantity is given by
            // the test.
            var setPoints = new Dictionary<string, string> { { "VOLT", "220.5" }, { second, secondValue }, { "OUTP", "1" } };
            return c =>
            {
                if (c == "*IDN?") return idn + "\n";
                // A query returns the stored set point. An unknown query throws
                // KeyNotFoundException from the dictionary.
                if (c.EndsWith("?")) return setPoints[c.TrimEnd('?')] + "\n";
                string[] set = c.Split(' ');
                // A setting stores readBack of the sent text, so a test can make the supply report
                // a different value.
                if (set.Length == 2) setPoints[set[0]] = readBack(set[1]);
                return null;     // SYST:REM, SYST:LOC and settings have no reply
            };
        }

        [Theory]
        [InlineData(typeof(ITECHPowerSupplyAC), "ITECH Ltd., IT7326, 600123, 1.02", "FREQ", "ACPower_Freq")]
        [InlineData(typeof(ITECHPowerSupplyDC), "ITECH Ltd.,IT6512,600456,1.05", "CURR", "DCPower_Curr")]
        public void ReadsVoltageSecondQuantityAndOutputAndWritesWithReadBack(Type driverType, string idn, string second, string secondTag)
        {
            using (var device = new ScriptedDevice(Supply(idn, second, "50", v => v)))
            {
                DeviceJob job = DeviceJob.Run((IDeviceComm)Activator.CreateInstance(driverType), device.Param());

                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(secondTag, job.Channels[1].tagNo);
                Assert.Equal(new[] { 220.5, 50, 1 }, new[] { job.Data[1][0], job.Data[2][0], job.Data[3][0] });
                // Exact sequence: identify, switch to remote, three queries, then back to local.
                Assert.Equal(new[] { "*IDN?", "SYST:REM", "VOLT?", second + "?", "OUTP?", "SYST:LOC" }, device.Commands);

                var supply = new DeviceBase();
                supply.Setup(device.Param(), (IDeviceComm)Activator.CreateInstance(driverType), job.Channels);
                Assert.True(supply.Connect(false));
                Assert.Equal(1, supply.WriteData(new Dictionary<int, double> { { 2, 12.5 } }));
                supply.Disconnect();
                // A write to channel 2 goes out as the second quantity's setting.
                Assert.Contains(second + " 12.5", device.Commands);
            }
        }

        [Theory]
        [InlineData(typeof(ITECHPowerSupplyAC), "ITECH Ltd., IT7326, 600123, 1.02", "FREQ")]
        [InlineData(typeof(ITECHPowerSupplyDC), "ITECH Ltd.,IT6512,600456,1.05", "CURR")]
        public void ReadsAndSendsDotDecimalsOnACommaDecimalHost(Type driverType, string idn, string second)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma decimal. The driver must still parse "220.5" and send "12.5".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var device = new ScriptedDevice(Supply(idn, second, "50", v => v)))
                {
                    // Connect rather than Run, so the device stays connected for WriteData.
                    DeviceJob job = DeviceJob.Connect((IDeviceComm)Activator.CreateInstance(driverType), device.Param());
                    Assert.Equal(220.5, job.Data[1][0]);
                    Assert.Equal(1, job.Device.WriteData(new Dictionary<int, double> { { 2, 12.5 } }));
                    Assert.Contains(second + " 12.5", device.Commands);
                    job.Device.Disconnect();
                }
            }
            finally
            {
                // Restores the culture so later tests on this thread are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RefusesTheOtherSupplyAndFailsAWriteReadBackDifferently()
        {
            // The AC driver wants "ITECH Ltd., IT7" and the DC driver "ITECH Ltd.,IT6".
            using (var device = new ScriptedDevice(Supply("ITECH Ltd.,IT6512,1,1", "CURR", "2", v => v)))
            {
                var ac = new DeviceBase();
                ac.Setup(device.Param(), new ITECHPowerSupplyAC(), null);
                Assert.False(ac.Connect(false));
                // Refused before SYST:REM, so the identity check comes first.
                Assert.DoesNotContain("SYST:REM", device.Commands);
            }

            // The device stores 230 but reads it back as "230.000": not the text sent, so not written.
            // A reply that is no number gives NaN and a failed read; the other channels still read.
            using (var device = new ScriptedDevice(Supply("ITECH Ltd., IT7326,1,1", "FREQ", "--", v => v + ".000")))
            {
                var ac = new DeviceBase();
                ac.Setup(device.Param(), new ITECHPowerSupplyAC(), null);
                Assert.True(ac.Connect(false));
                // The read-back "230.000" differs from the "230" sent, so nothing counts as
                // written.
                Assert.Equal(0, ac.WriteData(new Dictionary<int, double> { { 1, 230 } }));
                DateTime time;
                Dictionary<int, List<double>> data;
                bool configChanged, sessionChanged;
                Assert.False(ac.ReadData(out time, out data, out configChanged, out sessionChanged));
                // The stored "230.000" still parses as 230.
                Assert.Equal(230.0, data[1][0]);
                Assert.True(double.IsNaN(data[2][0]));
                Assert.Equal(1.0, data[3][0]);
                ac.Disconnect();
            }
        }
    }
}
