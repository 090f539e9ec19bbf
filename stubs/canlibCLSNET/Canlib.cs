// Stands in for Kvaser CANlib's .NET wrapper (canlibCLSNET.dll over the native canlib32.dll), which
// is a vendor device library not served on NuGet. It holds only the members 026 KvaserCANComm calls.
// There is no hardware: channels 0 and 1 are virtual channels of one in-process bus (as Kvaser's
// virtual CAN driver offers), opened only with canOPEN_ACCEPT_VIRTUAL. A frame written on a handle
// that is bus-on reaches the receive queue of every other bus-on handle in the process, on either
// channel; canRead takes them in order. Bus parameters are checked and kept but do not filter frames.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace canlibCLSNET
{
    public class Canlib
    {
        public const int canOPEN_ACCEPT_VIRTUAL = 0x0020;

        private const int canMSG_STD = 0x0002;
        private const int canMSG_EXT = 0x0004;

        public const int canBITRATE_1M = -1;
        public const int canBITRATE_500K = -2;
        public const int canBITRATE_250K = -3;
        public const int canBITRATE_125K = -4;
        public const int canBITRATE_100K = -5;
        public const int canBITRATE_62K = -6;
        public const int canBITRATE_50K = -7;
        public const int canBITRATE_83K = -8;
        public const int canBITRATE_10K = -9;

        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_NOTFOUND = -3,
            canERR_NOTINITIALIZED = -8,
            canERR_INVHANDLE = -10,
        }

        private const int VirtualChannelCount = 2;

        private class Handle
        {
            public int Channel;
            public bool BusOn;
            public int BusParams;
            public readonly Queue<Frame> Received = new Queue<Frame>();
        }

        private struct Frame
        {
            public int Id;
            public byte[] Data;
            public int Dlc;
            public int Flags;
            public long Time;
        }

        private static readonly object busLock = new object();
        private static readonly Dictionary<int, Handle> handles = new Dictionary<int, Handle>();
        private static int nextHandle = 0;
        private static bool initialized = false;
        private static readonly Stopwatch clock = new Stopwatch();

        public static void canInitializeLibrary()
        {
            lock (busLock)
            {
                initialized = true;
                clock.Start();
            }
        }

        /// <summary>Returns a handle (0 or more) or a negative canStatus.</summary>
        public static int canOpenChannel(int channel, int flags)
        {
            lock (busLock)
            {
                if (!initialized)
                {
                    return (int)canStatus.canERR_NOTINITIALIZED;
                }
                if (channel < 0 || channel >= VirtualChannelCount || (flags & canOPEN_ACCEPT_VIRTUAL) == 0)
                {
                    return (int)canStatus.canERR_NOTFOUND;
                }
                int handle = nextHandle++;
                handles[handle] = new Handle { Channel = channel };
                return handle;
            }
        }

        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp, int syncmode)
        {
            lock (busLock)
            {
                Handle h;
                if (!handles.TryGetValue(handle, out h))
                {
                    return canStatus.canERR_INVHANDLE;
                }
                // Only the predefined bit rates are known here (a positive freq would need tseg1/tseg2).
                if (freq < canBITRATE_10K || freq > canBITRATE_1M)
                {
                    return canStatus.canERR_PARAM;
                }
                h.BusParams = freq;
                return canStatus.canOK;
            }
        }

        public static canStatus canBusOn(int handle)
        {
            return SetBusOn(handle, true);
        }

        public static canStatus canBusOff(int handle)
        {
            return SetBusOn(handle, false);
        }

        public static canStatus canClose(int handle)
        {
            lock (busLock)
            {
                return handles.Remove(handle) ? canStatus.canOK : canStatus.canERR_INVHANDLE;
            }
        }

        /// <summary>Copies at most 8 bytes into msg; canERR_NOMSG when nothing is waiting.</summary>
        public static canStatus canRead(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time)
        {
            id = 0;
            dlc = 0;
            flag = 0;
            time = 0;
            lock (busLock)
            {
                Handle h;
                if (!handles.TryGetValue(handle, out h))
                {
                    return canStatus.canERR_INVHANDLE;
                }
                if (h.Received.Count == 0)
                {
                    return canStatus.canERR_NOMSG;
                }
                Frame f = h.Received.Dequeue();
                id = f.Id;
                dlc = f.Dlc;
                flag = f.Flags;
                time = f.Time;
                Array.Copy(f.Data, msg, Math.Min(f.Data.Length, msg.Length));
                return canStatus.canOK;
            }
        }

        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            lock (busLock)
            {
                Handle h;
                if (!handles.TryGetValue(handle, out h))
                {
                    return canStatus.canERR_INVHANDLE;
                }
                if (dlc < 0 || dlc > 8 || (dlc > 0 && (msg == null || msg.Length < dlc)))
                {
                    return canStatus.canERR_PARAM;
                }
                byte[] data = new byte[8];
                if (dlc > 0)
                {
                    Array.Copy(msg, data, dlc);
                }
                // A frame with neither id flag goes out as a standard frame.
                int flags = ((flag & (canMSG_STD | canMSG_EXT)) != 0) ? flag : (flag | canMSG_STD);
                // A handle that is off the bus takes the frame but does not transmit it.
                foreach (KeyValuePair<int, Handle> other in handles)
                {
                    if (h.BusOn && other.Key != handle && other.Value.BusOn)
                    {
                        other.Value.Received.Enqueue(new Frame { Id = id, Data = data, Dlc = dlc, Flags = flags, Time = clock.ElapsedMilliseconds });
                    }
                }
                return canStatus.canOK;
            }
        }

        private static canStatus SetBusOn(int handle, bool on)
        {
            lock (busLock)
            {
                Handle h;
                if (!handles.TryGetValue(handle, out h))
                {
                    return canStatus.canERR_INVHANDLE;
                }
                h.BusOn = on;
                if (!on)
                {
                    h.Received.Clear();
                }
                return canStatus.canOK;
            }
        }
    }
}
