/*
 * Rebuilds length-prefixed packets from the WebSocket binary messages of one client and answers
 * them through a FuncHandler. OnBinary appends each message to a 2 MB buffer, handles every
 * complete packet at its front, sends each reply on the same socket and shifts leftover bytes
 * down. The handler is created per connection but can be moved between connections with
 * TakeHandler and SetHandler. Its connect event is routed to HandleOpenedEvent and its fatal-error
 * event to Close. Close closes the socket and raises HandlerClosedEvent so the owner can forget
 * this connection.
 */
using System;
using Fleck;

namespace MelviRix.Packet
{
    public class WSComm
    {
        byte[] recvBuffer = new byte[2 * 1024 * 1024];
        /// <summary>
        /// Number of valid bytes at the start of recvBuffer; packets are always parsed from offset
        /// 0.
        /// </summary>
        int recvLen = 0;
        FuncHandler handler;

        public IWebSocketConnection Socket { get; private set; }
        public string ClientID 
        { 
            get 
            { 
                // Reads as null once the handler has been taken away.
                return this.handler?.ClientID; 
            } 
        }
        public bool IsConnected { get; private set; }

        public Func<WSComm, bool> HandleOpenedEvent;
        public EventHandler HandlerClosedEvent;

        public WSComm(IWebSocketConnection socket)
        {
            this.Socket = socket;
            this.handler = new FuncHandler();
            // The handler's connect event is answered by the owner's HandleOpenedEvent, or with
            // false when no owner is set.
            this.handler.HandlerConnectedEvent = () =>
            {
                bool ret = false;
                if (this.HandleOpenedEvent != null)
                {
                    ret = HandleOpenedEvent(this);
                }
                return ret;
            };
            this.handler.TestServerFatalErrorEvent = new EventHandler((object sender, EventArgs args) => { this.Close(); });
        }

        public void OnBinary(byte[] data)
        {
            //WSComm might receive more than one packet in a "OnBinary" function,
            //and might receive partial incomplete packet after many "OnBinary".
            if (data.Length > this.recvBuffer.Length - this.recvLen)
            {
                // A message that would not fit discards everything buffered and closes the
                // connection.
                this.recvLen = 0;
                this.Close();
                return;
            }
            Array.Copy(data, 0, recvBuffer, this.recvLen, data.Length);
            this.recvLen += data.Length;
            if (this.recvLen < 4)
            {
                return;
            }
            var packetLen = BitConverter.ToInt32(this.recvBuffer, 0);
            // The header must give a total length from 4 up to the buffer size; anything else is
            // treated as a broken stream.
            if (packetLen < 4 || packetLen > this.recvBuffer.Length)
            {
                this.recvLen = 0;
                this.Close();
                return;
            }
            // Example: with recvLen 30 and a header of 24, the first 24 bytes are handled and the
            // remaining 6 move to the front. recvLen becomes 6, which is enough to read the next
            // header.
            while (packetLen <= this.recvLen)
            {
                FuncBlock block = new FuncBlock();

                if (block.ParsePacket(this.recvBuffer, packetLen))
                {
                    FuncBlock retBlock = this.handler.DispatchBlock(block);
                    if (retBlock != null)
                    {
                        byte[] buff = retBlock.MakePacket();
                        this.Socket.Send(buff);
                        // The reply is sent before closing, so a client that logs out or fails to
                        // connect still receives its result.
                        if (block.func == (int)FuncType.Logout)
                        {
                            this.Close();
                        }
                        if (block.func == (int)FuncType.Connect && retBlock.ret != 0)
                        {//Failed to connect to DAQ, close the WebSocket
                            this.Close();
                        }
                    }
                }
                // A packet that fails to parse is still consumed, so the stream stays aligned on
                // the next header.
                Array.Copy(this.recvBuffer, packetLen, this.recvBuffer, 0, this.recvLen - packetLen);
                this.recvLen -= packetLen;
                if (this.recvLen < 4)
                {
                    return;
                }
                packetLen = BitConverter.ToInt32(this.recvBuffer, 0);
                if (packetLen < 4 || packetLen > this.recvBuffer.Length)
                {
                    this.recvLen = 0;
                    this.Close();
                    return;
                }
            }
        }

        public void OnClose()
        {
            IsConnected = false;
        }

        // Take the handler ownership away
        public FuncHandler TakeHandler()
        {
            // After this the connection has no handler, and its ClientID reads as null.
            FuncHandler h = this.handler;
            this.handler = null;
            return h;
        }
        public void SetHandler(FuncHandler handler)
        {
            this.handler = handler;
        }
        private void Close()
        {
            this.Socket.Close();
            this.HandlerClosedEvent?.Invoke(this, null);
        }
    }
}
