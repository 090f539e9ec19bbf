using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Driver;
using Xunit;

namespace Tests.Shared
{
    /// <summary>
    /// A scripted instrument on 127.0.0.1, reached by the drivers through their own transports
    /// (SyncSocket, TMCTL's stand-in, which speaks TCP, or a proxy given "host:port"). It takes
    /// connections one after another, optionally greets each, cuts what arrives into requests and
    /// writes back in one piece what the script answers (null: no answer). Text devices get
    /// commands (lines ended by LF, a CR before it dropped), recorded in Commands; text is Latin-1,
    /// so binary blocks pass as chars 0-255.
    /// </summary>
    sealed class ScriptedDevice : IDisposable
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<List<byte>, int> requestLength;
        readonly Func<byte[], byte[]> answer;
        readonly string greeting;
        readonly List<string> commands = new List<string>();
        /// <summary>Held while the device takes in a link or bytes, so Commands sees none half done.</summary>
        readonly object sync = new object();
        TcpClient client;
        volatile bool disposed;

        /// <summary>
        /// A device of binary requests: requestLength gives the length of the whole request at the
        /// start of the bytes received so far, or 0 while it is incomplete.
        /// </summary>
        public ScriptedDevice(Func<List<byte>, int> requestLength, Func<byte[], byte[]> answer)
        {
            this.requestLength = requestLength;
            this.answer = answer;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>A text device; the greeting, if any, is sent on each connection first.</summary>
        public ScriptedDevice(Func<string, string> script, string greeting = null)
            : this(received => received.IndexOf((byte)'\n') + 1, null)
        {
            this.greeting = greeting;
            answer = request =>
            {
                string command = Latin1.GetString(request, 0, request.Length - 1).TrimEnd('\r');
                lock (commands) commands.Add(command);
                string reply = script(command);
                return reply == null ? null : Latin1.GetBytes(reply);
            };
        }

        /// <summary>A device answering each command found in the table with its reply.</summary>
        public ScriptedDevice(Dictionary<string, string> replies)
            : this(command => replies.ContainsKey(command) ? replies[command] : null)
        {
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>Every command received so far, in order, without its line end.</summary>
        public List<string> Commands
        {
            get
            {
                // What a driver has sent (a last command before it closes the link) may still wait
                // in the socket: let the device take it in first.
                DateTime until = DateTime.Now.AddSeconds(5);
                while (true)
                {
                    lock (sync)
                    {
                        if (!Unread() || DateTime.Now > until)
                        {
                            lock (commands) return new List<string>(commands);
                        }
                    }
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// The link 028 would set up for a device at this port. With a defaultPort the host carries
        /// the port ("127.0.0.1:port", for drivers that hand the host to a device API taking
        /// "host:port") and Ethernet.Port is the defaultPort.
        /// </summary>
        public CommParam Param(string extData = "", CommType type = CommType.SOCKET, ushort defaultPort = 0)
        {
            var param = new CommParam { CommType = type, Timeout = 3000, ExtData = extData };
            param.Ethernet.Host = defaultPort == 0 ? "127.0.0.1" : "127.0.0.1:" + Port;
            param.Ethernet.Port = defaultPort == 0 ? (ushort)Port : defaultPort;
            return param;
        }

        /// <summary>An IEEE-488.2 definite-length block of the given bytes.</summary>
        public static string Block(byte[] data)
        {
            string len = data.Length.ToString();
            return "#" + len.Length + len + Latin1.GetString(data);
        }

        /// <summary>A link or bytes (or a link's end) that the device has not taken in yet.</summary>
        bool Unread()
        {
            try
            {
                return listener.Pending() || (client != null && client.Client.Poll(0, SelectMode.SelectRead));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Waits outside the lock until the socket has something to take in.</summary>
        void WaitReadable(Socket socket)
        {
            while (!socket.Poll(100000, SelectMode.SelectRead))
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
            }
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    WaitReadable(listener.Server);
                    NetworkStream stream;
                    lock (sync)
                    {
                        client = listener.AcceptTcpClient();
                        stream = client.GetStream();
                        if (greeting != null)
                        {
                            byte[] hello = Latin1.GetBytes(greeting);
                            stream.Write(hello, 0, hello.Length);
                        }
                    }
                    var received = new List<byte>();
                    var buf = new byte[4096];
                    int n = 1, length;
                    while (n > 0)
                    {
                        WaitReadable(client.Client);
                        lock (sync)
                        {
                            n = stream.Read(buf, 0, buf.Length);
                            received.AddRange(new ArraySegment<byte>(buf, 0, n));
                            while (received.Count > 0 && (length = requestLength(received)) > 0)
                            {
                                byte[] request = received.GetRange(0, length).ToArray();
                                received.RemoveRange(0, length);
                                byte[] reply = answer(request);
                                if (reply != null)
                                {
                                    stream.Write(reply, 0, reply.Length);
                                }
                            }
                            if (n == 0)
                            {
                                client.Close();
                                client = null;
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
            disposed = true;
            listener.Stop();
            TcpClient link = client;
            if (link != null)
            {
                link.Close();
            }
        }
    }

    /// <summary>What one connection of 028's DeviceRunner gets from a driver.</summary>
    sealed class DeviceJob
    {
        public DeviceBase Device = new DeviceBase();
        public string SerialNo;
        public TimeSpan Interval;
        public List<ChannelInfo> Channels;
        public DateTime DataTime;
        public Dictionary<int, List<double>> Data;

        /// <summary>
        /// Drives the driver through 029's DeviceBase in 028 DeviceRunner's order: Setup (SetConfig),
        /// Connect, ReadBasicInfo, ReadChannelInfo, UpdateChannelInfo, CheckChannelConfig and
        /// ReadData, each of which must succeed; the device is left connected (but disconnected
        /// when a step after Connect fails, which also ends a proxy).
        /// </summary>
        public static DeviceJob Connect(IDeviceComm driver, CommParam param, List<ChannelInfo> channels = null)
        {
            var job = new DeviceJob();
            Assert.True(job.Device.Setup(param, driver, channels ?? new List<ChannelInfo>()));
            Assert.True(job.Device.Connect(false));
            try
            {
                bool fifoMode, timeCalib;
                Assert.True(job.Device.ReadBasicInfo(out job.SerialNo, out job.Interval, out fifoMode, out timeCalib));
                Assert.True(job.Device.ReadChannelInfo(out job.Channels));
                job.Device.UpdateChannelInfo(job.Channels);
                var valids = job.Channels.ConvertAll(c => false);
                job.Device.CheckChannelConfig(job.Channels, valids);
                Assert.All(valids, Assert.True);
                Assert.True(job.Read());
            }
            catch
            {
                job.Device.Disconnect();
                throw;
            }
            return job;
        }

        /// <summary>Connect, then Disconnect, which must succeed too.</summary>
        public static DeviceJob Run(IDeviceComm driver, CommParam param)
        {
            DeviceJob job = Connect(driver, param);
            Assert.True(job.Device.Disconnect());
            return job;
        }

        public bool Read()
        {
            bool configChanged, sessionChanged;
            return Device.ReadData(out DataTime, out Data, out configChanged, out sessionChanged);
        }

        /// <summary>The single value read for each channel, in channel order.</summary>
        public double[] Values()
        {
            var values = new List<double>();
            for (int no = 1; Data.ContainsKey(no); no++)
            {
                values.Add(Data[no][0]);
            }
            return values.ToArray();
        }
    }
}
