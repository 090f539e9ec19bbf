using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.Driver.LibDriverProxyClient;
using Tests.Shared;
using Xunit;

namespace DriverProxy.Tests
{
    /// <summary>
    /// A proxy driver as 021's EX1401Proxy is one: the real driver (047's Simulator, in Simulator.dll
    /// beside MelviRixDriverLibDriverProxyClie.dll) runs in DriverProxy\DriverProxy.exe.
    /// </summary>
    public class SimulatorProxy : ProxyDeviceBase
    {
        public SimulatorProxy(string dllName = "Simulator.dll", string className = "Simulator")
            : base(dllName, className, false)
        {
        }

        /// <summary>
        /// Always succeeds with fixed values. No test here reads them, since only the loading of
        /// the driver matters.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator" };
            portNos = new ushort[] { 30000 };
            configUrl = "http://{0}";
            id = 40049;
            return true;
        }

        /// <summary>
        /// The comm id becomes part of the pipe name, with commas replaced. PipeAddr in the tests
        /// rebuilds that name from host and port, so the two must stay in step.
        /// </summary>
        protected override string MakeCommIdForPipeAddr(IComm comm)
        {
            return "Simulator_" + comm.GetDisplayAddress().Replace(',', '_');
        }
    }

    public class DriverProxyTests
    {
        /// <summary>
        /// Seeded from the tick count so runs started close together use different ports. TickCount
        /// can be negative, so the seed lies between 40001 and 41999.
        /// </summary>
        static int nextPort = 41000 + Environment.TickCount % 1000;

        /// <summary>
        /// A socket link as DeviceBase makes it from a device's settings. Nothing listens there: the
        /// Simulator does no I/O, and the port only keeps each test's DriverProxy on its own pipe.
        /// </summary>
        static CommParam NewParam()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.SOCKET;
            param.Ethernet.Host = "127.0.0.1";
            // Interlocked keeps tests running in parallel from ever drawing the same port, and so
            // the same pipe.
            param.Ethernet.Port = (ushort)System.Threading.Interlocked.Increment(ref nextPort);
            return param;
        }

        static List<ChannelInfo> Channels()
        {
            return Enumerable.Range(1, 3).Select(i => new ChannelInfo { no = i, tagNo = "CH" + i }).ToList();
        }

        static string PipeAddr(CommParam param)
        {
            // This must match the name the proxy driver builds from MakeCommIdForPipeAddr. If the
            // two drift apart, ProxyPid finds nothing and returns 0.
            return string.Format("net.pipe://localhost/DAQTestDriverProxy_Simulator_{0}_{1}", param.Ethernet.Host, param.Ethernet.Port);
        }

        /// <summary>The pid of the DriverProxy serving the pipe, 0 if none answers.</summary>
        static int ProxyPid(CommParam param)
        {
            var client = new DriverProxyClient(PipeAddr(param));
            try
            {
                client.Open();
                int pid = client.GetProxyPid(5);
                client.Close();
                return pid;
            }
            catch (Exception)
            {
                // No Abort: under Mono it would build the failed channel again.
                return 0;
            }
        }

        static Dictionary<int, List<double>> ReadData(DeviceBase device)
        {
            DateTime dataTime; Dictionary<int, List<double>> data; bool configChanged, sessionChanged;
            Assert.True(device.ReadData(out dataTime, out data, out configChanged, out sessionChanged));
            return data;
        }

        [Fact]
        public void ProxyDriverRunsTheDriverInDriverProxyExe()
        {
            CommParam param = NewParam();
            DeviceBase device = new DeviceBase();
            Assert.True(device.Setup(param, new SimulatorProxy(), Channels()));
            // Setup alone starts the proxy, so a pid answers before Connect.
            Assert.NotEqual(0, ProxyPid(param));
            Assert.True(device.Connect(false));

            string serialNo; TimeSpan interval; bool fifoMode, timeCalib;
            Assert.True(device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib));
            Assert.Equal(TimeSpan.FromSeconds(0.5), interval);

            List<ChannelInfo> channels;
            Assert.True(device.ReadChannelInfo(out channels));
            // Sixty channels, not the three given to Setup: the channel list comes from the
            // Simulator itself.
            Assert.Equal(60, channels.Count);
            Assert.Equal("CH7", channels[6].tagNo);

            var data = ReadData(device);
            // Data covers only the three channels configured at Setup.
            Assert.Equal(new[] { 1, 2, 3 }, data.Keys.OrderBy(k => k));
            Assert.All(data.Values, v => Assert.InRange(v.Single(), 0, 100));

            Assert.True(device.Disconnect());
            // Disconnect stops the proxy, so nothing answers on the pipe afterwards.
            Assert.Equal(0, ProxyPid(param));
        }

        [Fact]
        public void ConnectAfterDisconnectStartsANewProxyWithTheCachedConfig()
        {
            CommParam param = NewParam();
            DeviceBase device = new DeviceBase();
            device.Setup(param, new SimulatorProxy(), Channels());
            Assert.True(device.Connect(false));
            int firstPid = ProxyPid(param);
            Assert.True(device.Disconnect());

            Assert.True(device.Connect(true));
            // A reconnect runs in a different process, not the old one revived.
            Assert.NotEqual(firstPid, ProxyPid(param));
            // The new proxy's Simulator reads the configured channels only if SetConfig was sent again.
            Assert.Equal(new[] { 1, 2, 3 }, ReadData(device).Keys.OrderBy(k => k));
            device.Disconnect();
        }

        [Fact]
        public void ConnectAfterAFailedConnectStartsANewProxyWithTheCachedConfig()
        {
            CommParam param = NewParam();
            DeviceBase device = new DeviceBase();
            device.Setup(param, new SimulatorProxy(), Channels());
            // The proxy ends before the first connect: its replacement has no driver, so that
            // connect fails and the proxy is dropped.
            using (System.Diagnostics.Process proxy = System.Diagnostics.Process.GetProcessById(ProxyPid(param)))
            {
                proxy.Kill();
                // Wait for the exit so the pipe is gone before Connect tries it.
                proxy.WaitForExit();
            }
            Assert.False(device.Connect(false));

            // A later connect recovers. The new proxy gets the cached config, so channels 1 to 3
            // read again.
            Assert.True(device.Connect(true));
            Assert.Equal(new[] { 1, 2, 3 }, ReadData(device).Keys.OrderBy(k => k));
            device.Disconnect();
        }

        [Fact]
        public void ANewProxyDriverReplacesTheProxyAlreadyOnItsPipe()
        {
            CommParam param = NewParam();
            DeviceBase stale = new DeviceBase();
            stale.Setup(param, new SimulatorProxy(), Channels());
            // A second Setup on the same port must kill this proxy rather than share its pipe.
            int stalePid = ProxyPid(param);

            DeviceBase device = new DeviceBase();
            device.Setup(param, new SimulatorProxy(), Channels());
            int pid = ProxyPid(param);
            Assert.NotEqual(0, pid);
            Assert.NotEqual(stalePid, pid);
            Assert.False(Processes.IsRunning(stalePid));
            Assert.True(device.Connect(false));
            device.Disconnect();
        }

        [Theory]
        [InlineData("Simulator.dll", "NoSuchDriver")]
        [InlineData("NoSuchDriver.dll", "Simulator")]
        public void ADriverTheProxyCannotLoadFailsConnectAndStopsTheProxy(string dllName, string className)
        {
            CommParam param = NewParam();
            DeviceBase device = new DeviceBase();
            device.Setup(param, new SimulatorProxy(dllName, className), Channels());

            // A load failure fails Connect and leaves no proxy on the pipe. A later
            // ReadChannelInfo then fails with channels set to null.
            Assert.False(device.Connect(false));
            Assert.Equal(0, ProxyPid(param));
            List<ChannelInfo> channels;
            Assert.False(device.ReadChannelInfo(out channels));
            Assert.Null(channels);
        }

        [Fact]
        public void WithoutDriverProxyExeNoCallRuns()
        {
            CommParam param = NewParam();
            bool ran = false;
            // With an exe path that does not exist, Execute returns false and never invokes the
            // callback.
            using (var executor = new DriverProxyExecutor("/nonexistent/DriverProxy/DriverProxy.exe",
                "Simulator.dll", "Simulator", PipeAddr(param), false))
            {
                Assert.False(executor.Execute(client => { ran = true; }));
            }
            Assert.False(ran);
        }
    }
}
