/*
 * Reads exactly one length-prefixed packet from a TCP stream. The first 4 bytes hold, in the
 * machine's byte order, the total packet length including those 4 bytes.
 */
using System;
using System.Net.Sockets;

namespace MelviRix.Packet
{
    //*******************************
    // PacketSocket.cs
    // Wrap packet communication
    //*******************************
    public class PacketSocket : SyncSocket
    {
        // Constructor
        public PacketSocket(){
        }

        //base's receive function only receive packet size, and no packet head includes.
        //So need rewrite
        protected override bool Receive(byte[] buf, ref int length)
        {
            const int headerSize = 4;
            int endPos = 0;
            int recvSize = 0;

            length = 0;
            bool ret = true;
            // A single socket read may return fewer bytes than requested, so the header is read in
            // a loop. A zero-byte read or an error ends the loop with ret false.
            while (ret == true && length < headerSize)
            {
                ret = this.Receive(buf, length, headerSize - length, ref recvSize);
                if (ret == true)
                {
                    length += recvSize;
                }
            }
            if (ret == true && length == headerSize)
            {
                endPos = BitConverter.ToInt32(buf, 0);
                // Example: a header value of 24 means 20 more bytes follow. Values below 4, or
                // larger than buf, are refused before any body byte is read.
                if (endPos < headerSize || endPos > buf.Length)
                {
                    return false;
                }

                while (ret == true && length < endPos)
                {
                    // The body is read in chunks of at most 8192 bytes until length reaches the
                    // value from the header.
                    ret = this.Receive(buf, length, Math.Min(8192, endPos - length), ref recvSize);
                    if (ret == true)
                    {
                        length += recvSize;
                    }
                }
            }
            return (ret == true && length == endPos);
        }
    }
}
