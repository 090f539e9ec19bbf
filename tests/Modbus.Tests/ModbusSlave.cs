using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelviRix.Driver;

namespace Modbus.Tests
{
    /// <summary>
    /// A scripted Modbus slave on 127.0.0.1 with one unit address, framed as Modbus TCP ("TCP"),
    /// RTU ("RTU", CRC-16) or ASCII ("ASCII", LRC) on the socket. It answers function codes 3 and
    /// 4 from its holding and input registers, 6 and 16 into its holding registers, and answers
    /// exception 2 (illegal data address) for a register it does not have. Requests to another
    /// unit address get no answer.
    /// </summary>
    sealed class ModbusSlave : IDisposable
    {
        public readonly Dictionary<int, ushort> Holding = new Dictionary<int, ushort>();
        public readonly Dictionary<int, ushort> Input = new Dictionary<int, ushort>();
        /// <summary>Every request PDU (function code + data) received, in order.</summary>
        public readonly List<byte[]> Requests = new List<byte[]>();
        /// <summary>Set to answer a read with one register fewer than asked (a malformed reply).</summary>
        public volatile bool ShortReplies;

        /// <summary>
        /// Port 0 lets the system pick a free port; Param reads the chosen one back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string framing;
        readonly byte unit;
        TcpClient client;

        public ModbusSlave(string framing, byte unit)
        {
            this.framing = framing;
            this.unit = unit;
            listener.Start();
            // A background thread, so a blocked accept cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The link 028 would build for a Modbus device: a socket to the loopback port.</summary>
        public CommParam Param(string extData)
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
                    // Kept in a field so Dispose can close it and end a read that is blocked on
                    // it.
                    using (client = listener.AcceptTcpClient())
                    {
                        Stream s = client.GetStream();
                        while (true)
                        {
                            byte address;
                            ushort tid;
                            byte[] pdu = ReadRequest(s, out address, out tid);
                            // A request for another unit is neither recorded nor answered, so the
                            // master only sees a timeout.
                            if (address != unit)
                            {
                                continue;
                            }
                            lock (Requests) Requests.Add(pdu);
                            WriteResponse(s, Answer(pdu), tid);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener, or the master closed the link.
            }
        }

        byte[] Answer(byte[] pdu)
        {
            // Every request handled here needs at least 5 bytes. For reads the two words are start
            // and quantity; for function 6 the second word is the value to write.
            int fc = pdu[0];
            int addr = Word(pdu, 1);
            int qty = Word(pdu, 3);
            lock (Holding)
            {
                if (fc == 3 || fc == 4)
                {
                    var map = fc == 3 ? Holding : Input;
                    // The byte count still matches the registers sent, so only the length is
                    // wrong. For example, asking for 1 register gets { fc, 0 }.
                    int count = ShortReplies ? qty - 1 : qty;
                    var reply = new List<byte> { (byte)fc, (byte)(count * 2) };
                    for (int a = addr; a < addr + count; a++)
                    {
                        // One missing register fails the whole read. Function 3 gets { 0x83, 2 }.
                        if (!map.ContainsKey(a))
                        {
                            return new byte[] { (byte)(fc | 0x80), 2 };
                        }
                        reply.Add((byte)(map[a] >> 8));
                        reply.Add((byte)map[a]);
                    }
                    return reply.ToArray();
                }
                if (fc == 6)
                {
                    Holding[addr] = (ushort)qty;
                    return (byte[])pdu.Clone();
                }
                if (fc == 16)
                {
                    for (int i = 0; i < qty; i++)
                    {
                        Holding[addr + i] = (ushort)Word(pdu, 6 + 2 * i);
                    }
                    // The reply to function 16 echoes the function, start address and quantity.
                    return new[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
                }
            }
            // Any other function code gets exception 1.
            return new byte[] { (byte)(fc | 0x80), 1 };
        }

        byte[] ReadRequest(Stream s, out byte address, out ushort tid)
        {
            tid = 0;
            if (framing == "TCP")
            {
                // MBAP header: transaction id, protocol id, length, unit id (2+2+2+1 bytes).
                byte[] header = Read(s, 7);
                tid = (ushort)Word(header, 0);
                address = header[6];
                // The length counts the unit id plus the PDU. A read of 3 registers has length 6,
                // so the PDU is 5 bytes.
                return Read(s, Word(header, 4) - 1);
            }
            if (framing == "RTU")
            {
                // Address, function and two words cover functions 3, 4 and 6. Function 16 adds a
                // byte count and that many data bytes.
                byte[] head = Read(s, 6);
                var frame = new List<byte>(head);
                if (head[1] == 16)
                {
                    frame.AddRange(Read(s, 1));
                    frame.AddRange(Read(s, frame[6]));
                }
                // The CRC is sent low byte first.
                byte[] crc = Read(s, 2);
                if (Crc(frame.ToArray()) != (crc[0] | (crc[1] << 8)))
                {
                    throw new IOException("bad CRC from the master");
                }
                address = frame[0];
                return frame.GetRange(1, frame.Count - 1).ToArray();
            }
            var line = new StringBuilder();
            int c;
            while ((c = s.ReadByte()) != '\n')
            {
                if (c < 0) throw new IOException("closed");
                line.Append((char)c);
            }
            // Trim drops the trailing '\r'. The text is ':' followed by hex pairs.
            string hex = line.ToString().Trim().TrimStart(':');
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            // The last byte is the LRC over all bytes before it.
            if (Lrc(bytes, bytes.Length - 1) != bytes[bytes.Length - 1])
            {
                throw new IOException("bad LRC from the master");
            }
            address = bytes[0];
            // The address and the LRC are dropped.
            var pdu = new byte[bytes.Length - 2];
            Array.Copy(bytes, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        void WriteResponse(Stream s, byte[] pdu, ushort tid)
        {
            var frame = new List<byte>();
            if (framing == "TCP")
            {
                // The transaction id is echoed so the master can match the reply, and the protocol
                // id is 0. Length is PDU + 1 for the unit id.
                frame.AddRange(new[] { (byte)(tid >> 8), (byte)tid, (byte)0, (byte)0, (byte)((pdu.Length + 1) >> 8), (byte)(pdu.Length + 1), unit });
                frame.AddRange(pdu);
            }
            else
            {
                frame.Add(unit);
                frame.AddRange(pdu);
                if (framing == "RTU")
                {
                    // Computed over address + PDU and appended low byte first.
                    int crc = Crc(frame.ToArray());
                    frame.Add((byte)crc);
                    frame.Add((byte)(crc >> 8));
                }
                else
                {
                    // The LRC is taken over the binary frame before hex encoding, then sent as ':'
                    // + uppercase hex + CRLF.
                    frame.Add(Lrc(frame.ToArray(), frame.Count));
                    var text = new StringBuilder(":");
                    foreach (byte b in frame) text.Append(b.ToString("X2"));
                    frame = new List<byte>(Encoding.ASCII.GetBytes(text.Append("\r\n").ToString()));
                }
            }
            s.Write(frame.ToArray(), 0, frame.Count);
        }

        static byte[] Read(Stream s, int count)
        {
            var buf = new byte[count];
            // Stream.Read may return fewer bytes than asked, and 0 means the peer closed.
            for (int got = 0; got < count; )
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) throw new IOException("closed");
                got += n;
            }
            return buf;
        }

        static int Word(byte[] b, int i)
        {
            return (b[i] << 8) | b[i + 1];
        }

        static int Crc(byte[] data)
        {
            // CRC-16 as Modbus uses it: start 0xFFFF, reflected polynomial 0xA001.
            int crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        static byte Lrc(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++) sum += data[i];
            // Two's complement of the byte sum, so all bytes plus the LRC sum to 0 mod 256. For
            // bytes 7 and 3 the sum is 10 and the LRC is 0xF6.
            return (byte)(-sum);
        }

        public void Dispose()
        {
            // Stopping the listener makes a pending accept throw, and closing the client ends a
            // pending read; Serve catches both.
            listener.Stop();
            if (client != null)
            {
                client.Close();
            }
        }
    }
}
