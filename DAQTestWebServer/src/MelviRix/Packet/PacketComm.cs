/*
 * Frames function blocks over one TCP connection. Outgoing blocks are serialized with MakePacket
 * and written by the inherited Send. Incoming length-prefixed packets are read by
 * PacketSocket.Receive into a single per-connection buffer and turned back into blocks by
 * MakeFuncBlock. Each instance owns its own FuncHandler, and DispatchBlock passes received blocks
 * to it.
 */
using System.Net.Sockets;

namespace MelviRix.Packet
{
    //*******************************
    // PacketComm.cs
    // Wrap packet communication thru TCPIP socket
    //*******************************
    public class PacketComm : PacketSocket
    {
        /// <summary>
        /// Reused by every receive on this connection. Its length is the limit PacketSocket.Receive
        /// checks the length header against, so a packet can be at most 2 MB.
        /// </summary>
        byte[] recvBuffer = new byte[2*1024*1024];
        FuncHandler handler = new FuncHandler();

        public PacketComm(Socket socket)
        {
            BindSocket(socket);
        }

        public FuncBlock DispatchBlock(FuncBlock block)
        {
            return this.handler.DispatchBlock(block);
        }

        /// <summary>
        /// Returns false if the send fails, if no complete packet arrives, or if the reply cannot
        /// be parsed. retBlock stays null unless a reply of at least 20 bytes was received.
        /// </summary>
        public bool SendAndRecvCmd(FuncBlock block, out FuncBlock retBlock)
        {
            bool ret = false;
            retBlock = null;
            byte[] buff = block.MakePacket();
            if(this.Send(buff, buff.Length))
            {
                int length = 0;
                ret = this.Receive(this.recvBuffer, ref length);
                if(ret && length > 0)
                {
                    ret = this.MakeFuncBlock(recvBuffer, length, out retBlock);
                }
            }
            return ret;
        }

        public bool SendCmd(FuncBlock block)
        {
            byte[] buff = block.MakePacket();
            return this.Send(buff, buff.Length);
        }

        public bool RecvCmd(out FuncBlock block)
        {
            block = null;
            int length = 0;
            bool ret = this.Receive(recvBuffer, ref length);
            if (ret && length > 0)
            {
                ret = this.MakeFuncBlock(recvBuffer, length, out block);
            }
            return ret;
        }

        /// <summary>
        /// Makes the protected SyncSocket.Close public so PacketServer can drop a connection; it
        /// hides rather than overrides the base method.
        /// </summary>
        public new void Close()
        {
            base.Close();
        }

        protected bool MakeFuncBlock(byte[] buffer, int bufSize, out FuncBlock block)
        {
            bool ret = false;
            block = null;
            // Input shorter than 20 bytes is rejected without parsing, which leaves block null and
            // returns false; otherwise the result is whatever ParsePacket reports.
            if (bufSize >= 20)
            {
                block = new FuncBlock();
                ret = block.ParsePacket(buffer, bufSize);
            }
            return ret;
        }
    }
}
