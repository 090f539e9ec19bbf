using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MagnaPowerLoad;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversB.Tests
{
    /// <summary>
    /// The SCPI-like power drivers that work over the socket 028 opens for them: 020 EEC power
    /// supply, 023 ITECH electronic loads (three models) and 039 Magna-Power ARx load.
    /// </summary>
    public class PowerDriverTests
    {
        /// <summary>
        /// One channel and the value to write to it; WriteData returns how many channels it wrote.
        /// </summary>
        static Dictionary<int, double> Write(int channel, double value)
        {
            return new Dictionary<int, double> { { channel, value } };
        }

        [Fact]
        public void EECPowerSupplyModeReadsItsOutputsAndMode0MovesChannel2ToTheFrequency()
        {
            using (var dev = new ScriptedDevice(new Dictionary<string, string>
            {
                { "*IDN?", "EXTECH ELECTRONICS. LTD.,EAB-160,0,1.00\n" },
                { "TDVOLT?", "230.5\n" },
                { "TDCURR?", "1.25\n" },
                { "TDFREQ?", "50.00\n" },
                { "OM?", "1\n" },
                { "OM 0", "\x06\n" },
            }))
            {
                var job = DeviceJob.Connect(new EECPowerSupplyMode(), dev.Param());
                Assert.Equal(TimeSpan.FromMilliseconds(500), job.Interval);
                Assert.Equal(new[] { "Power_Volt", "Power_FreqOrCurr", "Power_Output", "Power_Mode" }, job.Channels.ConvertAll(c => c.tagNo));
                // With OM? at 1, channel 2 carries the current from TDCURR?.
                Assert.Equal(new[] { 230.5, 1.25, double.NaN, 1 }, job.Values());

                // Writing 0 to Power_Mode sends "OM 0"; the next read takes channel 2 from
                // TDFREQ?, although OM? still answers 1 here.
                Assert.Equal(1, job.Device.WriteData(Write(4, 0)));
                Assert.True(job.Read());
                Assert.Equal(50.0, job.Data[2][0]);
                Assert.True(job.Device.Disconnect());
            }
        }

        [Fact]
        public void EECPowerSupplyModeTakesANakAsAFailedReadingAndAFailedWrite()
        {
            using (var dev = new ScriptedDevice(new Dictionary<string, string>
            {
                { "*IDN?", "EXTECH ELECTRONICS. LTD.,EAB-160,0,1.00\n" },
                { "TDVOLT?", "\x15" },
                { "TDCURR?", "1.25\n" },
                { "OM?", "1\n" },
                { "VOLT 300", "\x15\n" },
            }))
            {
                var device = new DeviceBase();
                device.Setup(dev.Param(), new EECPowerSupplyMode(), new List<ChannelInfo>());
                Assert.True(device.Connect(false));
                DateTime time;
                Dictionary<int, List<double>> data;
                bool configChanged, sessionChanged;
                // A NAK to TDVOLT? fails the whole read, yet data still holds NaN for the voltage
                // and the current that did come back.
                Assert.False(device.ReadData(out time, out data, out configChanged, out sessionChanged));
                Assert.True(double.IsNaN(data[1][0]));
                Assert.Equal(1.25, data[2][0]);
                // A NAK to the setting counts as nothing written.
                Assert.Equal(0, device.WriteData(Write(1, 300)));
                device.Disconnect();
            }
        }

        [Fact]
        public void EECPowerSupplyModeReadsAndSendsDotDecimalsOnACommaDecimalHost()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var dev = new ScriptedDevice(new Dictionary<string, string>
                {
                    { "*IDN?", "EXTECH ELECTRONICS. LTD.,EAB-160,0,1.00\n" },
                    { "TDVOLT?", "230.5\n" },
                    { "TDCURR?", "1.25\n" },
                    { "OM?", "1\n" },
                    { "VOLT 115.5", "\x06\n" },
                    { "CURR 2.5", "\x06\n" },
                }))
                {
                    var job = DeviceJob.Connect(new EECPowerSupplyMode(), dev.Param());
                    Assert.Equal(new[] { 230.5, 1.25, double.NaN, 1 }, job.Values());
                    // Only "VOLT 115.5" and "CURR 2.5" are acknowledged, so each write counts only
                    // if it goes out with a dot decimal.
                    Assert.Equal(1, job.Device.WriteData(Write(1, 115.5)));
                    Assert.Equal(1, job.Device.WriteData(Write(2, 2.5)));
                    job.Device.Disconnect();
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// An ITECH load: measurements, INPUT, FUNC (long form, as the load answers) with the
        /// setpoint of the active function, CHAN and SYST:MODE; FUNC, INPUT and SYST:MODE can be set.
        /// </summary>
        static ScriptedDevice ItechLoad(string identity)
        {
            string func = "CURRent", input = "1", mode = "AC";
            // FUNC? answers with what FUNC last set; the load starts in CURRent, with input 1 and
            // mode AC.
            return new ScriptedDevice(command =>
            {
                switch (command)
                {
                    case "*IDN?": return identity + "\n";
                    case "MEAS:VOLT?": return "12.5\n";
                    case "MEAS:CURR?": return "2.0\n";
                    // The drivers ask for power in different forms; each gets 25.0.
                    case "FETC:POW?":
                    case "FETCH:POW?":
                    case "MEAS:POW?": return "25.0\n";
                    case "MEAS:POWer:PFAC?": return "0.98\n";
                    case "INPUT?": return input + "\n";
                    case "FUNC?": return func + "\n";
                    case "CURRent?": return "2.0\n";
                    case "VOLT?": return "12.0\n";
                    case "CHAN?": return "3\n";
                    case "SYST:MODE?": return mode + "\n";
                }
                // Set commands update the state and get no reply.
                if (command.StartsWith("FUNC ")) func = command.Substring(5);
                if (command.StartsWith("INPUT ")) input = command.Substring(6);
                if (command.StartsWith("SYST:MODE ")) mode = command.Substring(10);
                return null;
            });
        }

        [Fact]
        public void ITECHElectronicLoadCHReadsNineChannelsAndSwitchesTheFunction()
        {
            using (var dev = ItechLoad("ITECH Ltd., IT8702+8732, 800001, 1.0"))
            {
                var job = DeviceJob.Connect(new ITECHElectronicLoadCH(), dev.Param());
                Assert.Equal("Load_Ch", job.Channels[8].tagNo);
                // FUNC CURRent is function 0 with setpoint 2.0; CHAN 3 is the second of 1/3/5/7.
                Assert.Equal(new[] { 12.5, 2.0, 25.0, double.NaN, 1, 0, 2.0, double.NaN, 1 }, job.Values());

                // Function 2 moves the setpoint to VOLT?: the next read gives 2 on channel 6 and
                // 12.0 on channel 7.
                Assert.Equal(1, job.Device.WriteData(Write(6, 2)));
                Assert.True(job.Read());
                Assert.Equal(new[] { 2.0, 12.0 }, new[] { job.Data[6][0], job.Data[7][0] });
                Assert.True(job.Device.Disconnect());
                // Remote on connect, local on disconnect; this driver sends no SYST:MODE.
                Assert.Equal(new[] { "SYST:REM", "SYST:LOC" }, dev.Commands.FindAll(c => c.StartsWith("SYST:")));
            }
        }

        [Fact]
        public void ITECHElectronicLoadCHWritesBackTheChannelItReads()
        {
            using (var dev = ItechLoad("ITECH Ltd., IT8702+8732, 800001, 1.0"))
            {
                var job = DeviceJob.Connect(new ITECHElectronicLoadCH(), dev.Param());
                // CHAN 3 reads as 1, its place in 1/3/5/7; writing 1 selects channel 3 again.
                Assert.Equal(1, job.Device.WriteData(Write(9, job.Data[9][0])));
                Assert.Contains("CHAN 3", dev.Commands);
                Assert.True(job.Device.Disconnect());
            }
        }

        /// <summary>
        /// A real ITECH load answers FUNC? in the long form, whichever form set the function.
        /// </summary>
        [Theory]
        [InlineData(typeof(ITECHElectronicLoadCH), "ITECH Ltd., IT8702+8732, 800001, 1.0")]
        [InlineData(typeof(ITECHElectronicLoadDC), "ITECH Ltd., IT8511+, 600001, 1.0")]
        [InlineData(typeof(ITECHElectronicLoadMode), "ITECH Ltd., IT8615, 700001, 1.0")]
        public void AnITECHLoadTakesTheLongFormOfTheFunctionItSet(Type driverType, string identity)
        {
            // FUNC? answers CURRent until FUNC VOLT arrives, then VOLTage; no other query gets a
            // reply.
            string func = "CURRent";
            using (var dev = new ScriptedDevice(command =>
            {
                if (command == "*IDN?") return identity + "\n";
                if (command == "FUNC?") return func + "\n";
                if (command == "FUNC VOLT") func = "VOLTage";
                return null;
            }))
            {
                var device = new DeviceBase();
                device.Setup(dev.Param(), (IDeviceComm)Activator.CreateInstance(driverType), new List<ChannelInfo>());
                Assert.True(device.Connect(false));
                // Writing function 2 sends FUNC VOLT and must count as done although the load
                // answers VOLTage.
                Assert.Equal(1, device.WriteData(Write(6, 2)));
                device.Disconnect();
            }
        }

        [Theory]
        [InlineData(typeof(ITECHElectronicLoadCH), "ITECH Ltd., IT8702+8732, 800001, 1.0")]
        [InlineData(typeof(ITECHElectronicLoadDC), "ITECH Ltd., IT8511+, 600001, 1.0")]
        [InlineData(typeof(ITECHElectronicLoadMode), "ITECH Ltd., IT8615, 700001, 1.0")]
        public void AnITECHLoadReadsAndSendsDotDecimalsOnACommaDecimalHost(Type driverType, string identity)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var dev = ItechLoad(identity))
                {
                    var job = DeviceJob.Connect((IDeviceComm)Activator.CreateInstance(driverType), dev.Param());
                    Assert.Equal(new[] { 12.5, 2.0, 25.0 }, new[] { job.Data[1][0], job.Data[2][0], job.Data[3][0] });
                    job.Device.WriteData(Write(7, 2.5));
                    // Under function CURRent the setpoint on channel 7 goes out as CURRent, with a
                    // dot decimal.
                    Assert.Contains("CURRent 2.5", dev.Commands);
                    job.Device.Disconnect();
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ITECHElectronicLoadDCReadsPowerWithFetchForACommaIdentityAndSwitchesTheInput()
        {
            using (var dev = ItechLoad("ITECH Ltd., IT8511+, 600001, 1.0"))
            {
                var job = DeviceJob.Connect(new ITECHElectronicLoadDC(), dev.Param());
                // Channels 4, 8 and 9 read NaN for this load.
                Assert.Equal(new[] { 12.5, 2.0, 25.0, double.NaN, 1, 0, 2.0, double.NaN, double.NaN }, job.Values());
                // With the comma-separated identity, power is asked as FETCH:POW?.
                Assert.Contains("FETCH:POW?", dev.Commands);

                // Channel 5 is the input; writing 0 goes out as INPUT and reads back as 0.
                Assert.Equal(1, job.Device.WriteData(Write(5, 0)));
                Assert.True(job.Read());
                Assert.Equal(0.0, job.Data[5][0]);
                Assert.True(job.Device.Disconnect());
            }
        }

        [Fact]
        public void ITECHElectronicLoadModeReadsPowerFactorAndModeAndSwitchesToDC()
        {
            using (var dev = ItechLoad("ITECH Ltd., IT8615, 700001, 1.0"))
            {
                var job = DeviceJob.Connect(new ITECHElectronicLoadMode(), dev.Param());
                Assert.Equal("Load_Mode", job.Channels[7].tagNo);
                // Mode AC reads as 1 on channel 8 and the power factor 0.98 on channel 4; channel
                // 9 is NaN.
                Assert.Equal(new[] { 12.5, 2.0, 25.0, 0.98, 1, 0, 2.0, 1, double.NaN }, job.Values());

                // Writing 0 goes out as SYST:MODE and reads back as 0.
                Assert.Equal(1, job.Device.WriteData(Write(8, 0)));
                Assert.True(job.Read());
                Assert.Equal(0.0, job.Data[8][0]);
                Assert.True(job.Device.Disconnect());
            }
        }

        [Fact]
        public void ARxReadsMeasurementsSetpointAndInputStateAndWritesTheSetpointOfTheControlMode()
        {
            // A CURR write changes what CURR? answers.
            string setpoint = "10.5";
            using (var dev = new ScriptedDevice(command =>
            {
                switch (command)
                {
                    case "*IDN?": return "Magna-Power Electronics Inc.,ARx13.5-500,1234-5678,1.2.3\r\n";
                    case "MEAS:VOLT?": return "48.2\r\n";
                    case "MEAS:CURR?": return "10.5\r\n";
                    case "MEAS:POW?": return "506.1\r\n";
                    case "MEAS:RES?": return "4.59\r\n";
                    case "CONF:CONT?": return "1\r\n";
                    case "CURR?": return setpoint + "\r\n";
                    case "STAT:REG?": return "6\r\n";
                }
                if (command.StartsWith("CURR ")) setpoint = command.Substring(5);
                return null;
            }))
            {
                var job = DeviceJob.Connect(new ARx(), dev.Param());
                Assert.Equal("1234-5678", job.SerialNo);
                Assert.Equal("Load_Status", job.Channels[6].tagNo);
                // Control mode "1" (current) is entry 1 of the mode list; status 6 has bits 1..0 = 10: on.
                Assert.Equal(new[] { 48.2, 10.5, 506.1, 4.59, 1, 10.5, 1 }, job.Values());

                // With control mode 1, the setpoint on channel 6 goes out as CURR.
                Assert.Equal(1, job.Device.WriteData(Write(6, 12)));
                Assert.Contains("CURR 12", dev.Commands);
                Assert.True(job.Device.Disconnect());
                // The last command, sent on disconnect, is INPut:STOP.
                Assert.Equal("INPut:STOP", dev.Commands[dev.Commands.Count - 1]);
            }
        }

        /// <summary>
        /// 028 calls Connect again after a failed one without a Disconnect, and 029's SyncSocket
        /// refuses to open twice, so a driver must close the link when the instrument is refused.
        /// </summary>
        [Theory]
        [InlineData(typeof(EECPowerSupplyMode), "EXTECH ELECTRONICS. LTD.,EAB-160,0,1.00")]
        [InlineData(typeof(ITECHElectronicLoadCH), "ITECH Ltd., IT8702+8732, 800001, 1.0")]
        [InlineData(typeof(ITECHElectronicLoadDC), "ITECH Ltd.; IT8511+, 600001, 1.0")]
        [InlineData(typeof(ITECHElectronicLoadMode), "ITECH Ltd., IT8615, 700001, 1.0")]
        [InlineData(typeof(ARx), "Magna-Power Electronics Inc.,ARx13.5-500,1234-5678,1.2.3")]
        public void AForeignInstrumentIsRefusedAndTheNextConnectReachesTheRightOne(Type driverType, string identity)
        {
            // The first *IDN? names another maker's instrument and every later one the expected
            // identity; the DC case uses a semicolon after "Ltd." and is still accepted.
            int asked = 0;
            using (var dev = new ScriptedDevice(command =>
                command == "*IDN?" ? (asked++ == 0 ? "KEITHLEY INSTRUMENTS,MODEL 2460,04411,1.7\n" : identity + "\n") : null))
            {
                var device = new DeviceBase();
                device.Setup(dev.Param(), (IDeviceComm)Activator.CreateInstance(driverType), new List<ChannelInfo>());
                Assert.False(device.Connect(false));
                // A refused instrument is never put in remote.
                Assert.DoesNotContain("SYST:REM", dev.Commands);
                Assert.True(device.Connect(true));
                device.Disconnect();
            }
        }
    }
}
