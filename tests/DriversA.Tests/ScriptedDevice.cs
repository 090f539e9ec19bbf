using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Xunit;

namespace DriversA.Tests
{
    /// <summary>
    /// A scripted instrument on 127.0.0.1 for the drivers' socket link: it takes connections one
    /// after another, optionally greets each, reads commands ended by LF (a CR before it is
    /// dropped) and writes back in one piece what the script answers (null: no answer). Replies
    /// are sent as Latin-1, so binary blocks can be written as chars 0-255.
    /// </summary>
    sealed class ScriptedDevice : IDisposable
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, string> script;
        readonly string greeting;
        readonly List<string> commands = new List<string>();
        TcpClient client;

        public ScriptedDevice(Func<string, string> script, string greeting = null)
        {
            this.script = script;
            this.greeting = greeting;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Every command received so far, in order, without its line end.</summary>
        public List<string> Commands
        {
            get { lock (commands) return new List<string>(commands); }
        }

        /// <summary>The link settings 028 would build for this device: a socket to the loopback port.</summary>
        public CommParam Param(string extData = "")
        {
            var param = new CommParam { CommType = CommType.SOCKET, Timeout = 2000, ExtData = extData };
            param.Ethernet.Host = "127.0.0.1";
            param.Ethernet.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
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
                        if (greeting != null)
                        {
                            Write(stream, greeting);
                        }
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
                                    Write(stream, reply);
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

        static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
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
        public DateTime DataTime;
        public Dictionary<int, List<double>> Data;

        /// <summary>
        /// Drives the driver through 029's DeviceBase in 028 DeviceRunner's order: Setup (SetConfig),
        /// Connect, ReadBasicInfo, ReadChannelInfo, UpdateChannelInfo, CheckChannelConfig,
        /// ReadData, Disconnect; every step must succeed.
        /// </summary>
        public static DeviceJob Run(IDeviceComm driver, CommParam param)
        {
            var job = new DeviceJob();
            var device = new DeviceBase();
            Assert.True(device.Setup(param, driver, new List<ChannelInfo>()));
            Assert.True(device.Connect(false));
            bool fifoMode, timeCalib, configChanged, sessionChanged;
            Assert.True(device.ReadBasicInfo(out job.SerialNo, out job.Interval, out fifoMode, out timeCalib));
            Assert.True(device.ReadChannelInfo(out job.Channels));
            device.UpdateChannelInfo(job.Channels);
            var valids = job.Channels.ConvertAll(c => false);
            device.CheckChannelConfig(job.Channels, valids);
            Assert.All(valids, Assert.True);
            Assert.True(device.ReadData(out job.DataTime, out job.Data, out configChanged, out sessionChanged));
            Assert.True(device.Disconnect());
            return job;
        }
    }
}
