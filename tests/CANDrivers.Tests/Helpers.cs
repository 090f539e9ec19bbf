using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CANDrivers.Tests
{
    /// <summary>
    /// A scripted gateway or CANET box: listens at the port the driver code fixes (10003 for the
    /// ICP DAS gateway, 4001 for the first CANET) on a loopback address of its own, so tests running
    /// side by side do not meet.
    /// </summary>
    sealed class ScriptedDevice : IDisposable
    {
        static readonly Random random = new Random();
        readonly TcpListener listener;
        Socket peer;

        public string Host { get; private set; }

        public ScriptedDevice(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                int last;
                lock (random)
                {
                    last = random.Next(2, 255);
                }
                Host = "127.0.0." + last;
                listener = new TcpListener(IPAddress.Parse(Host), port);
                try
                {
                    listener.Start();
                    return;
                }
                catch (SocketException)
                {
                    if (attempt > 50)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>The driver's connection (it is already made once the driver's Connect/Open returned).</summary>
        public Socket Peer
        {
            get
            {
                if (peer == null)
                {
                    Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead), "no connection from the driver");
                    peer = listener.AcceptSocket();
                    peer.ReceiveTimeout = 5000;
                }
                return peer;
            }
        }

        public void Send(string text)
        {
            Peer.Send(Encoding.ASCII.GetBytes(text));
        }

        public void Send(byte[] data)
        {
            Peer.Send(data);
        }

        /// <summary>Reads '\r'-terminated lines until one matches (or 5 s pass); returns all lines read.</summary>
        public List<string> ReadLinesUntil(Func<string, bool> match)
        {
            var lines = new List<string>();
            string pending = "";
            byte[] buffer = new byte[1024];
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000)
            {
                int n = Peer.Receive(buffer);
                if (n <= 0)
                {
                    break;
                }
                pending += Encoding.ASCII.GetString(buffer, 0, n);
                int end;
                while ((end = pending.IndexOf('\r')) >= 0)
                {
                    string line = pending.Substring(0, end);
                    pending = pending.Substring(end + 1);
                    lines.Add(line);
                    if (match(line))
                    {
                        return lines;
                    }
                }
            }
            return lines;
        }

        /// <summary>Reads 13-byte CANET frames until one matches (or 5 s pass); returns all frames read.</summary>
        public List<byte[]> ReadFramesUntil(Func<byte[], bool> match)
        {
            var frames = new List<byte[]>();
            var pending = new List<byte>();
            byte[] buffer = new byte[1024];
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000)
            {
                int n = Peer.Receive(buffer);
                if (n <= 0)
                {
                    break;
                }
                for (int i = 0; i < n; i++)
                {
                    pending.Add(buffer[i]);
                }
                while (pending.Count >= 13)
                {
                    byte[] frame = pending.GetRange(0, 13).ToArray();
                    pending.RemoveRange(0, 13);
                    frames.Add(frame);
                    if (match(frame))
                    {
                        return frames;
                    }
                }
            }
            return frames;
        }

        public void Dispose()
        {
            if (peer != null)
            {
                peer.Close();
            }
            listener.Stop();
        }
    }

    /// <summary>Symbol files in the layout 027's CANDataProcessor reads.</summary>
    static class SymbolFile
    {
        public static string Signal(string name, int startBit, int bitSize, string valueType, string unit, string min, string max, int loadNo)
        {
            return "<Signal><SIGName>" + name + "</SIGName><StartBit>" + startBit + "</StartBit><BitSize>" + bitSize
                + "</BitSize><ByteOrder>Little</ByteOrder><ValueType>" + valueType + "</ValueType><Unit>" + unit
                + "</Unit><Factor>1</Factor><Offset>0</Offset><Minimum>" + min + "</Minimum><Maximum>" + max
                + "</Maximum><SIGLoadNo>" + loadNo + "</SIGLoadNo></Signal>";
        }

        public static string Group(string name, int id, string frameFormat, int bitSize, params string[] signals)
        {
            return "<Group><Message><MSGName>" + name + "</MSGName><FrameFormat>" + frameFormat + "</FrameFormat><MSGId>" + id
                + "</MSGId><MSGBitSize>" + bitSize + "</MSGBitSize></Message>" + string.Concat(signals) + "</Group>";
        }

        public static void Write(string path, params string[] groups)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string> { "<SBLVersion>1.0</SBLVersion>", "<Model>Test</Model>", "<CanSymbolTable>" };
            lines.AddRange(groups);
            lines.Add("</CanSymbolTable>");
            File.WriteAllLines(path, lines);
        }
    }

    /// <summary>
    /// The drivers look for their files beside the process's main module (under Mono that is the
    /// mono executable's folder), as the server will; tests put theirs there under unique names and
    /// remove them afterwards.
    /// </summary>
    static class DriverFiles
    {
        public static string ExeFolder
        {
            get { return System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName); }
        }

        public static string Path(string driverFolder, string fileName)
        {
            return System.IO.Path.Combine(ExeFolder, "Drivers", driverFolder, fileName);
        }

        public static string UniqueName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>Deletes the files, then their folder if nothing else is left in it.</summary>
        public static void Delete(params string[] paths)
        {
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            string folder = System.IO.Path.GetDirectoryName(paths[0]);
            if (folder != ExeFolder && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
    }

    static class Poll
    {
        /// <summary>One ReadData of the driver through DeviceBase, which must succeed.</summary>
        public static Dictionary<int, List<double>> ReadData(MelviRix.Driver.DeviceBase device)
        {
            DateTime time;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            Assert.True(device.ReadData(out time, out data, out configChanged, out sessionChanged));
            return data;
        }

        /// <summary>Calls read until accept holds (or 5 s pass) and returns the last value.</summary>
        public static T Until<T>(Func<T> read, Func<T, bool> accept)
        {
            var watch = Stopwatch.StartNew();
            T value = read();
            while (!accept(value) && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
                value = read();
            }
            return value;
        }
    }
}
