// Stands in for the ZLG CAN interface library that CANET calls and the first commit lacks: ZLG's
// zlgcan.dll (device type CANET-TCP) with its C# wrapper (ZLGDevice, recvdatathread,
// ZCAN_Receive_Data, Method). Only the members CANET calls are here. Instead of the native library
// it talks to the CANET box itself, over TCP to host:port, in the CANET's frame format: 13 bytes a
// frame, a frame-info byte (bit 7 extended id, bit 6 remote frame, bits 0-3 data length), the id in
// 4 bytes big-endian, then 8 data bytes. Received ids carry the flags of zlgcan's can_frame.can_id
// (bit 31 extended, bit 30 remote, bit 29 error frame) above the 29 id bits.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZLG
{
    [StructLayout(LayoutKind.Sequential)]
    public struct can_frame
    {
        public uint can_id;
        public byte can_dlc;
        public byte __pad;
        public byte __res0;
        public byte __res1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ZCAN_Receive_Data
    {
        public can_frame frame;
        public ulong timestamp;
    }

    /// <summary>
    /// The receive loop of an open device: reads 13-byte frames from the connection and hands each
    /// batch that arrived together to the handler.
    /// </summary>
    public class recvdatathread
    {
        public delegate void RecvCANDataEventHandler(ZCAN_Receive_Data[] data, uint len);

        private const int FrameSize = 13;
        private readonly Socket socket;
        private readonly Action<ZCAN_Receive_Data[], uint> onFrames;
        private readonly DateTime startTime = DateTime.Now;
        private Thread thread;

        internal recvdatathread(Socket socket, Action<ZCAN_Receive_Data[], uint> onFrames)
        {
            this.socket = socket;
            this.onFrames = onFrames;
        }

        internal void Start()
        {
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Waits for the loop, which ends once the connection is closed.</summary>
        internal void Join()
        {
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void Run()
        {
            byte[] buffer = new byte[FrameSize * 100];
            int filled = 0;
            try
            {
                while (true)
                {
                    int n = socket.Receive(buffer, filled, buffer.Length - filled, SocketFlags.None);
                    if (n <= 0)
                    {
                        break;
                    }
                    filled += n;
                    int count = filled / FrameSize;
                    if (count == 0)
                    {
                        continue;
                    }
                    ZCAN_Receive_Data[] frames = new ZCAN_Receive_Data[count];
                    for (int i = 0; i < count; i++)
                    {
                        frames[i] = Decode(buffer, i * FrameSize);
                    }
                    // A partial frame is kept for the next read.
                    filled -= count * FrameSize;
                    Array.Copy(buffer, count * FrameSize, buffer, 0, filled);
                    onFrames(frames, (uint)count);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private ZCAN_Receive_Data Decode(byte[] buffer, int offset)
        {
            byte info = buffer[offset];
            uint id = ((uint)buffer[offset + 1] << 24) | ((uint)buffer[offset + 2] << 16)
                | ((uint)buffer[offset + 3] << 8) | buffer[offset + 4];
            id &= ZLGDevice.CAN_EFF_MASK;
            if ((info & 0x80) != 0)
            {
                id |= ZLGDevice.CAN_EFF_FLAG;
            }
            if ((info & 0x40) != 0)
            {
                id |= ZLGDevice.CAN_RTR_FLAG;
            }
            byte[] data = new byte[8];
            Array.Copy(buffer, offset + 5, data, 0, 8);
            ZCAN_Receive_Data received = new ZCAN_Receive_Data();
            received.frame.can_id = id;
            received.frame.can_dlc = (byte)Math.Min(info & 0x0F, 8);
            received.frame.data = data;
            received.timestamp = (ulong)((DateTime.Now - startTime).Ticks / 10);
            return received;
        }
    }

    /// <summary>The library's device functions that CANET calls directly.</summary>
    public static class Method
    {
        internal const uint STATUS_ERR = 0;
        internal const uint STATUS_OK = 1;

        private static readonly object handleLock = new object();
        private static readonly Dictionary<IntPtr, Socket> devices = new Dictionary<IntPtr, Socket>();
        private static long lastHandle = 0;

        internal static IntPtr AddDevice(Socket socket)
        {
            lock (handleLock)
            {
                IntPtr handle = new IntPtr(++lastHandle);
                devices[handle] = socket;
                return handle;
            }
        }

        /// <summary>Closes the device's connection, which also ends its receive loop.</summary>
        public static uint ZCAN_CloseDevice(IntPtr device_handle)
        {
            Socket socket;
            lock (handleLock)
            {
                if (!devices.TryGetValue(device_handle, out socket))
                {
                    return STATUS_ERR;
                }
                devices.Remove(device_handle);
            }
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Close();
            return STATUS_OK;
        }
    }

    /// <summary>
    /// One CANET device: Open connects and starts receiving, RecvCANData gets the received frames,
    /// SendMsg sends one frame.
    /// </summary>
    public class ZLGDevice
    {
        internal const uint CAN_EFF_FLAG = 0x80000000U;
        internal const uint CAN_RTR_FLAG = 0x40000000U;
        internal const uint CAN_ERR_FLAG = 0x20000000U;
        internal const uint CAN_EFF_MASK = 0x1FFFFFFFU;
        private const uint CAN_SFF_MASK = 0x000007FFU;

        private Socket socket;
        private recvdatathread recvThread;
        private string lastError = "";

        public int DeviceIndex { get; set; }

        public event recvdatathread.RecvCANDataEventHandler RecvCANData;

        public bool Open(string host, string port, out string err, out IntPtr device_handle)
        {
            err = "";
            device_handle = IntPtr.Zero;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.SendTimeout = 5000;
                socket.Connect(host, int.Parse(port));
            }
            catch (Exception ex)
            {
                err = lastError = string.Format("Open device {0} ({1}:{2}) failed: {3}", DeviceIndex, host, port, ex.Message);
                socket?.Close();
                socket = null;
                return false;
            }
            device_handle = Method.AddDevice(socket);
            recvThread = new recvdatathread(socket, OnFrames);
            recvThread.Start();
            return true;
        }

        /// <summary>type 0 sends a standard frame, 1 an extended frame; at most 8 bytes are sent.</summary>
        public bool SendMsg(uint id, byte[] data, int type, out string err)
        {
            err = "";
            byte[] frame = new byte[13];
            int length = (data == null) ? 0 : Math.Min(data.Length, 8);
            uint frameId = id & (type == 1 ? CAN_EFF_MASK : CAN_SFF_MASK);
            frame[0] = (byte)((type == 1 ? 0x80 : 0x00) | length);
            frame[1] = (byte)(frameId >> 24);
            frame[2] = (byte)(frameId >> 16);
            frame[3] = (byte)(frameId >> 8);
            frame[4] = (byte)frameId;
            if (length > 0)
            {
                Array.Copy(data, 0, frame, 5, length);
            }
            try
            {
                if (socket == null)
                {
                    throw new InvalidOperationException("device not open");
                }
                socket.Send(frame);
                return true;
            }
            catch (Exception ex)
            {
                err = lastError = string.Format("Send id 0x{0:X} failed: {1}", id, ex.Message);
                return false;
            }
        }

        public string GetErr()
        {
            return lastError;
        }

        /// <summary>Stops receiving: closes the connection if it is still open and waits for the loop.</summary>
        public void StopCan()
        {
            if (socket != null)
            {
                socket.Close();
            }
            if (recvThread != null)
            {
                recvThread.Join();
                recvThread = null;
            }
            socket = null;
        }

        public static bool IsEFF(uint id)
        {
            return (id & CAN_EFF_FLAG) != 0;
        }

        public static bool IsRTR(uint id)
        {
            return (id & CAN_RTR_FLAG) != 0;
        }

        public static bool IsERR(uint id)
        {
            return (id & CAN_ERR_FLAG) != 0;
        }

        public static uint GetId(uint id)
        {
            return id & CAN_EFF_MASK;
        }

        private void OnFrames(ZCAN_Receive_Data[] data, uint len)
        {
            recvdatathread.RecvCANDataEventHandler handler = RecvCANData;
            if (handler != null)
            {
                handler(data, len);
            }
        }
    }
}
