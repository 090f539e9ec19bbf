// Stands in for Fleck's connection: the RFC 6455 opening handshake (Sec-WebSocket-Accept), then
// frames: binary messages (fragments joined) go to OnBinary, ping is answered with pong, close is
// answered and ends the connection; Send writes one unmasked binary frame.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Fleck
{
    internal class WebSocketConnection : IWebSocketConnection
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Action<WebSocketConnection> closed;
        private readonly object sendLock = new object();
        private int closing;

        public WebSocketConnection(TcpClient client, Action<WebSocketConnection> closed)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.closed = closed;
            OnOpen = () => { };
            OnClose = () => { };
            OnBinary = x => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<byte[]> OnBinary { get; set; }

        public void StartReceiving()
        {
            new Thread(Run) { IsBackground = true, Name = "Fleck connection" }.Start();
        }

        private void Run()
        {
            try
            {
                if (!Handshake())
                {
                    client.Close();
                    closed(this);
                    return;
                }
                OnOpen();
                MemoryStream message = new MemoryStream();
                int messageOpcode = 0;
                while (true)
                {
                    byte[] head = ReadExactly(2);
                    bool fin = (head[0] & 0x80) != 0;
                    int opcode = head[0] & 0x0F;
                    bool masked = (head[1] & 0x80) != 0;
                    long length = head[1] & 0x7F;
                    if (length == 126)
                    {
                        byte[] b = ReadExactly(2);
                        length = (b[0] << 8) | b[1];
                    }
                    else if (length == 127)
                    {
                        byte[] b = ReadExactly(8);
                        length = 0;
                        for (int i = 0; i < 8; i++)
                        {
                            length = (length << 8) | b[i];
                        }
                    }
                    byte[] mask = masked ? ReadExactly(4) : null;
                    byte[] payload = ReadExactly((int)length);
                    if (masked)
                    {
                        for (int i = 0; i < payload.Length; i++)
                        {
                            payload[i] ^= mask[i % 4];
                        }
                    }

                    if (opcode == 8)
                    {
                        SendFrame(8, payload);
                        break;
                    }
                    if (opcode == 9)
                    {
                        SendFrame(10, payload);
                        continue;
                    }
                    if (opcode == 10)
                    {
                        continue;
                    }
                    if (opcode != 0)
                    {
                        messageOpcode = opcode;
                        message.SetLength(0);
                    }
                    message.Write(payload, 0, payload.Length);
                    if (fin)
                    {
                        // Text messages (opcode 1) are read and dropped; Fleck passes them to
                        // OnMessage.
                        if (messageOpcode == 2)
                        {
                            OnBinary(message.ToArray());
                        }
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // The peer went away or sent a frame that cannot be read: the connection ends.
            }
            // Read errors end the connection without notice; Fleck reports them to OnError before
            // closing.
            Finish();
        }

        private bool Handshake()
        {
            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || request.Length > 16384)
                {
                    return false;
                }
                request.Append((char)b);
            }
            string key = null;
            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(colon + 1).Trim();
                }
            }
            if (key == null)
            {
                byte[] bad = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
                stream.Write(bad, 0, bad.Length);
                return false;
            }
            string accept;
            using (SHA1 sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            }
            byte[] response = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            lock (sendLock)
            {
                stream.Write(response, 0, response.Length);
            }
            return true;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }

        private void SendFrame(int opcode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= 0xFFFF)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                long length = payload.Length;
                for (int i = 7; i >= 0; i--)
                {
                    frame.WriteByte((byte)(length >> (8 * i)));
                }
            }
            frame.Write(payload, 0, payload.Length);
            byte[] bytes = frame.ToArray();
            lock (sendLock)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public void Send(byte[] message)
        {
            try
            {
                SendFrame(2, message);
            }
            catch (Exception)
            {
                Finish();
            }
        }

        public void Close()
        {
            if (Volatile.Read(ref closing) == 0)
            {
                try
                {
                    // This close frame has no status code; Fleck's Close sends 1000, normal
                    // closure.
                    SendFrame(8, new byte[0]);
                }
                catch (Exception)
                {
                }
            }
            Finish();
        }

        private void Finish()
        {
            if (Interlocked.Exchange(ref closing, 1) == 0)
            {
                client.Close();
                closed(this);
                OnClose();
            }
        }
    }
}
