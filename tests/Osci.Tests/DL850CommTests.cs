using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using MelviRix.Osci;
using Tests.Shared;
using Xunit;

namespace Osci.Tests
{
    public class DL850CommTests
    {
        /// <summary>
        /// A DL850 on loopback that keeps its setting: a command "HEADER value" sets it, "HEADER?"
        /// answers it. Slot inputs 1 and 2 carry modules, input 2 is hidden; the others are empty.
        /// </summary>
        static ScriptedDevice StartDL850(Dictionary<string, string> state)
        {
            return new ScriptedDevice(command =>
            {
                if (command == "*IDN?") return "YOKOGAWA,DL850E,91M000001,F1.00\n";
                if (command == "*OPC?") return "1\n";
                if (command.EndsWith("?"))
                {
                    string header = command.Substring(0, command.Length - 1);
                    // A waveform range query answers from the channel last set by :WAVeform:TRACe,
                    // which must be set before the query.
                    if (header == ":WAVeform:RANGe") header = ":CHANnel" + state[":WAVeform:TRACe"] + ":VOLTage:RANGe";
                    if (header == ":WAVeform:OFFSet") return "0.0E+00\n";
                    string value;
                    // Queries for empty slots land here, so they report no module.
                    return (state.TryGetValue(header, out value) ? value : "NOMODULE") + "\n";
                }
                int space = command.IndexOf(' ');
                // Everything after the first space is stored, so a later query returns exactly
                // what was sent.
                if (space > 0) state[command.Substring(0, space)] = command.Substring(space + 1);
                return null;
            });
        }

        static Dictionary<string, string> DL850Setting()
        {
            var state = new Dictionary<string, string>
            {
                { ":TIMebase:SRATe", "100.0E+03" },
                { ":ACQuire:RLENgth", "1000000" },
                { ":TRIGger:POSition", "10.0" },
                { ":TRIGger:TYPE", "OR" },
            };
            foreach (int no in new[] { 1, 2 })
            {
                string ch = ":CHANnel" + no;
                state[ch + ":MODule"] = "M720250";
                // Channel 2 is hidden, so it is read into NotAllowedChannels rather than Channels.
                state[ch + ":DISPlay"] = no == 1 ? "1" : "0";
                state[ch + ":LABel"] = "\"CH" + no + "\"";
                state[ch + ":VOLTage:UNIT"] = "\"V\"";
                state[ch + ":VOLTage:RANGe"] = "10.0E+00";
                state[ch + ":VOLTage:COUPling"] = "DC";
                state[ch + ":VOLTage:PROBe"] = "10";
                state[":TRIGger:OR:CHANnel" + no] = "RISE";
            }
            return state;
        }

        /// <summary>
        /// The DL850 link opens through TMCTL (the tmctl stand-in) to the scripted instrument,
        /// reads its setting into an OsciDevice, and sends an edited setting back, which a second
        /// read then returns.
        /// </summary>
        [Fact]
        public void ReadsTheSettingOfADL850AndSendsItBack()
        {
            Dictionary<string, string> state = DL850Setting();
            using (ScriptedDevice dl850 = StartDL850(state))
            {
                string host = "127.0.0.1:" + dl850.Port;
                IOsciDeviceComm comm = new DL850Comm();
                Assert.True(comm.Open(host));
                try
                {
                    Assert.True(comm.ReceiveSetting());
                }
                finally
                {
                    comm.Close();
                }

                OsciDevice dev = comm.Device;
                Assert.Equal(100000, dev.SampleRate);
                // 1,000,000 points at 100,000 samples per second give 10 s.
                Assert.Equal(10, dev.RecordTime);
                Assert.Equal(10, dev.PreTrigger);
                Assert.Equal(MultiLogicType.Or, dev.LogicType);
                OsciChannel ch1 = Assert.Single(dev.Channels);
                Assert.Equal(1, ch1.ChNo);
                Assert.Equal("CH1", ch1.ChLabel);
                Assert.Equal(RangeType.Range10V, ch1.Range);
                Assert.Equal(ProbeType.Voltage10x, ch1.Probe);
                Assert.Equal(CouplingMode.DC, ch1.Coupling);
                Assert.Equal(OrTriggerType.RisingEdge, ch1.OrTrigger);
                Assert.Equal(10.0 / 3750, ch1.Scale, 12);
                Assert.Equal(2, Assert.Single(dev.NotAllowedChannels).ChNo);

                ch1.Range = RangeType.Range50V;
                ch1.ChLabel = "U1";
                ch1.Coupling = CouplingMode.AC;
                dev.SampleRate = 200000;
                // Each send or receive needs its own Open and Close.
                Assert.True(comm.Open(host));
                try
                {
                    Assert.True(comm.SendSetting());
                }
                finally
                {
                    comm.Close();
                }
                Assert.Equal("50", state[":CHANnel1:VOLTage:RANGe"]);
                // Doubling the rate at an unchanged 10 s record time doubles the record length to
                // 2,000,000.
                Assert.Equal("2000000", state[":ACQuire:RLENgth"]);
                // The hidden channel is read as "0" and sent back as "OFF". The second read still
                // treats it as hidden.
                Assert.Equal("OFF", state[":CHANnel2:DISPlay"]);

                // A new link, so the values come from the instrument rather than from the edited
                // device.
                var again = new DL850Comm();
                Assert.True(again.Open(host));
                try
                {
                    Assert.True(again.ReceiveSetting());
                }
                finally
                {
                    again.Close();
                }
                Assert.Equal(200000, again.Device.SampleRate);
                Assert.Equal(10, again.Device.RecordTime);
                Assert.Equal(2, Assert.Single(again.Device.NotAllowedChannels).ChNo);
                Assert.Equal("U1", again.Device.Channels[0].ChLabel);
                Assert.Equal(RangeType.Range50V, again.Device.Channels[0].Range);
                Assert.Equal(CouplingMode.AC, again.Device.Channels[0].Coupling);
            }
        }

        /// <summary>An instrument that takes the connection but never answers is not opened.</summary>
        [Fact]
        public void ADeviceThatDoesNotAnswerIsNotOpened()
        {
            using (var silent = new ScriptedDevice(command => null))
            {
                Assert.False(new DL850Comm().Open("127.0.0.1:" + silent.Port));
                // Open stops after the unanswered identity query and sends nothing further.
                Assert.Equal(new List<string> { "*IDN?" }, silent.Commands);
            }
            // The port is free but closed once the listener stops, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var controller = new OsciController();
            Assert.False(controller.Open("127.0.0.1:" + port, OsciDeviceType.DL850));
            // A failed open leaves the controller offline.
            Assert.Equal(CommStatus.Offline, controller.GetCommStatus());
        }
    }
}
