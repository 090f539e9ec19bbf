using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Driver;

namespace Proxy.Tests
{
    /// <summary>
    /// A scripted device on 127.0.0.1: takes connections one after another, reads LF-ended lines
    /// and writes back, as Latin-1, what the script answers (null: nothing).
    /// </summary>
    sealed class ScriptedDevice : IDisposable
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, string> script;
        readonly List<string> commands = new List<string>();
        TcpClient client;

        public ScriptedDevice(Func<string, string> script)
        {
            this.script = script;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>Every line received so far, in order.</summary>
        public List<string> Commands
        {
            get { lock (commands) return new List<string>(commands); }
        }

        /// <summary>
        /// The link 028 would set up for the driver: a socket whose host carries this device's port
        /// ("127.0.0.1:port"); the drivers pass the host to the device API, which takes "host:port".
        /// </summary>
        public CommParam Param(ushort defaultPort)
        {
            var param = new CommParam { CommType = CommType.SOCKET, Timeout = 2000 };
            param.Ethernet.Host = "127.0.0.1:" + Port;
            param.Ethernet.Port = defaultPort;
            return param;
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    using (client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        var line = new StringBuilder();
                        var buf = new byte[4096];
                        int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            foreach (char c in Latin1.GetString(buf, 0, n))
                            {
                                if (c != '\n')
                                {
                                    line.Append(c);
                                    continue;
                                }
                                string command = line.ToString().TrimEnd('\r');
                                line.Clear();
                                lock (commands) commands.Add(command);
                                string reply = script(command);
                                if (reply != null)
                                {
                                    byte[] bytes = Latin1.GetBytes(reply);
                                    stream.Write(bytes, 0, bytes.Length);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener or closed the link.
            }
        }

        public void Dispose()
        {
            listener.Stop();
            if (client != null)
            {
                client.Close();
            }
        }
    }

    /// <summary>What one connection of 028's DeviceRunner gets from a driver.</summary>
    sealed class DeviceJob
    {
        public string SerialNo;
        public TimeSpan Interval;
        public List<ChannelInfo> Channels;
        public Dictionary<int, List<double>> Data;

        /// <summary>
        /// Drives the driver through 029's DeviceBase in 028 DeviceRunner's order: Setup (SetConfig),
        /// Connect, ReadBasicInfo, ReadChannelInfo, UpdateChannelInfo, CheckChannelConfig, ReadData,
        /// Disconnect; every step must succeed.
        /// </summary>
        public static DeviceJob Run(IDeviceComm driver, CommParam param)
        {
            var job = new DeviceJob();
            var device = new DeviceBase();
            Xunit.Assert.True(device.Setup(param, driver, new List<ChannelInfo>()));
            Xunit.Assert.True(device.Connect(false));
            try
            {
                bool fifoMode, timeCalib, configChanged, sessionChanged;
                DateTime dataTime;
                Xunit.Assert.True(device.ReadBasicInfo(out job.SerialNo, out job.Interval, out fifoMode, out timeCalib));
                Xunit.Assert.True(device.ReadChannelInfo(out job.Channels));
                device.UpdateChannelInfo(job.Channels);
                var valids = job.Channels.ConvertAll(c => false);
                device.CheckChannelConfig(job.Channels, valids);
                Xunit.Assert.All(valids, Xunit.Assert.True);
                Xunit.Assert.True(device.ReadData(out dataTime, out job.Data, out configChanged, out sessionChanged));
            }
            finally
            {
                Xunit.Assert.True(device.Disconnect());
            }
            return job;
        }
    }
}
