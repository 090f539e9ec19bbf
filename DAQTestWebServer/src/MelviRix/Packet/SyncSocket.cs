/*
 * Wraps a blocking TCP Socket behind open, close, send and receive methods that report failure by
 * returning false and printing exceptions to the console instead of throwing. A socket is either
 * attached with BindSocket, as the server does for accepted connections, or created by Open. Open
 * connects to the given host on port 50310 with 5-second send and receive timeouts. The opened
 * flag records whether a socket is held; Send and both Receive overloads do nothing and return
 * false while it is clear, and Close clears it.
 */
using System;
using System.Net.Sockets;

namespace MelviRix.Packet
{
    //*******************************
    // SyncSocket.cs
    // Wrap a synchronous socket
    //*******************************
    public class SyncSocket
    {
        bool opened;
        Socket socket;

        public SyncSocket()
        {
            this.opened = false;
            this.socket = null;
        }

        /// <summary>
        /// Marks an already connected socket as open without setting timeouts, so reads on it block
        /// until data arrives or the peer disconnects. A later Open returns false because opened is
        /// already set.
        /// </summary>
        public void BindSocket(Socket socket)
        {
            this.socket = socket;
            this.opened = true;
        }

        //virtual function
        protected virtual bool IsOpen()
        {
            return this.opened;
        }

        //virtual function
        protected virtual bool Open(string hostName)
        {
            bool ret = false;
            // Calling Open again while connected returns false and keeps the current socket.
            if (this.opened == false)
            {
                try
                {
                    this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    this.socket.ReceiveTimeout = 5000;
                    this.socket.SendTimeout = 5000;

                    this.socket.Connect(hostName, 50310);
                    this.opened = true;
                    ret = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            return ret;
        }

        //virtual function
        virtual protected void Close()
        {
            if (this.opened == true)
            {
                try
                {
                    // Shutdown can throw if the peer has already dropped the connection. The
                    // exception is only printed, so the socket is still closed and the state
                    // reset.
                    this.socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                this.socket.Close();
                this.socket = null;
                this.opened = false;
            }
        }

        // virtual function
        virtual protected bool Send(byte[] buf, int length)
        {
            bool ret = false;
            if (this.opened == true)
            {
                try
                {
                    this.DumpBuf("Send", buf, 0, length);
                    // A send counts as successful only if the whole length was accepted in one
                    // call.
                    ret = (this.socket.Send(buf, length, SocketFlags.None) == length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            return ret;
        }

        // virtual function
        virtual protected bool Receive(byte[] buf, ref int length)
        {
            length = 0;
            if (this.opened == true)
            {
                try
                {
                    // Reads whatever is available, up to the whole buffer, with no framing.
                    // PacketSocket overrides this overload to read exactly one packet.
                    length = this.socket.Receive(buf);
                    this.DumpBuf("Recv", buf, 0, length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            // A length of zero means either the peer closed the connection or an exception
            // occurred, and both cases give false.
            return (length > 0);
        }

        // virtual function
        virtual protected bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            length = 0;
            if (this.opened == true)
            {
                try
                {
                    // Used by PacketSocket to fill the buffer piece by piece at a given offset; it
                    // may return fewer than size bytes.
                    length = this.socket.Receive(buf, offset, size, SocketFlags.None);
                    this.DumpBuf("Recv", buf, offset, length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            return (length > 0);
        }

        // Dump buffer info
        protected void DumpBuf(string title, byte[] buf, int offset, int length)
        {

        }
    }
}
