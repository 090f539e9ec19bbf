/*
 * Implements IComm over a blocking IPv4 TCP socket. Open connects to the stored host and port, and
 * the constructor's timeout applies to both sending and receiving. The byte-level Send and
 * Receive(buf, offset, size, ref length) call the socket directly, while the end-mark, SCPI-block
 * and exact-size receives pass this object to CommHelper. The opened flag is the state everything
 * shares: Send, SendString and the untimed receives return false while it is false, and Close
 * clears it together with the socket. When EnableDumpData is set, sent and received bytes are
 * printed to the console as hex.
 */
using System;
using System.Text;
using System.Net.Sockets;
using MelviRix.Log;

namespace MelviRix.Driver
{
    public class SyncSocket : IComm
    {
        private string hostName;
        private int portNo;
        /// <summary>
        /// Set only after Connect succeeds and cleared in Close; this flag, not the socket field,
        /// decides whether I/O is attempted.
        /// </summary>
        private bool opened;
        private Socket socket;
        private CommParam param;
        /// <summary>
        /// Milliseconds, applied to both ReceiveTimeout and SendTimeout in Open; the constructor
        /// always overwrites this default.
        /// </summary>
        private int timeout = 5 * 1000;

        public SyncSocket(string hostName, int portNo, int timeout, CommParam param)
        {
            this.hostName = hostName;
            this.portNo = portNo;
            this.timeout = timeout;
            this.param = param;
            this.opened = false;
            this.socket = null;
            this.EnableDumpData = false;
        }

        /// <summary>
        /// Only changes the target; an already open connection keeps its current peer until Close
        /// and Open run again.
        /// </summary>
        public void SetAddress(string hostName, Int32 portNo)
        {
            this.hostName = hostName;
            this.portNo = portNo;
        }

        #region IComm Members
        public bool EnableDumpData { get; set; }

        /// <summary>
        /// Returns null before a successful Open and after Close.
        /// </summary>
        public object GetCommObject()
        {
            return this.socket;
        }

        /// <summary>
        /// Joins host and port with a comma, e.g. host "dev1" and port 5025 give "dev1,5025".
        /// </summary>
        public string GetDisplayAddress()
        {
            return this.hostName + "," + this.portNo.ToString();
        }

        public virtual bool IsOpen()
        {
            return opened;
        }

        /// <summary>
        /// Returns false without reconnecting when already open, so Close must come first to
        /// reconnect. Any failure, including name resolution or a refused connection, is logged and
        /// yields false with opened still false.
        /// </summary>
        public virtual bool Open()
        {
            bool result = false;
            if (!opened)
            {
                try
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.ReceiveTimeout = timeout;
                    socket.SendTimeout = timeout;
                    socket.Connect(hostName, portNo);
                    opened = true;
                    result = true;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Open socket port. Param:{0}, Result:{1}",
                        GetDisplayAddress(), result));
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open socket port. Param:{0}, Exception:{1}",
                        GetDisplayAddress(), ex.Message));
                }
            }

            return result;
        }

        /// <summary>
        /// Shutdown errors, e.g. when the peer is already gone, are swallowed so that socket.Close
        /// in finally still runs; nothing is logged when no port was open.
        /// </summary>
        public virtual void Close()
        {
            if (opened)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                finally
                {
                    socket.Close();
                }

                socket = null;
                opened = false;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Close socket port. Param:{0}",
                    GetDisplayAddress()));
            }
        }

        /// <summary>
        /// Dumps before sending, so the dump shows the attempted data even if the send fails.
        /// Succeeds only if one Socket.Send call reports all length bytes sent; exceptions such as
        /// a send timeout are logged and give false.
        /// </summary>
        public virtual bool Send(byte[] buf, int length)
        {
            bool result = false;
            if (opened)
            {
                try
                {
                    this.DumpBuf("Send", buf, 0, length);
                    result = (socket.Send(buf, length, SocketFlags.None) == length);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the socket's send timeout for this one call and restores it afterwards; socket
        /// must exist, i.e. Open must have succeeded.
        /// </summary>
        public virtual bool Send(byte[] buf, int length, int timeout)
        {
            int oriTimeout = socket.SendTimeout;
            socket.SendTimeout = timeout;
            bool result = this.Send(buf, length);
            socket.SendTimeout = oriTimeout;
            return result;
        }

        /// <summary>
        /// Hands the end-mark search to CommHelper with this object and 10240 as arguments; returns
        /// false without calling it when not open.
        /// </summary>
        public virtual bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {
            bool result = false;

            if (opened)
            {
                result = CommHelper.Receive(this, buf, ref length, 10240, endMarks, headTrimChars);
            }

            return result;
        }

        /// <summary>
        /// The trim size given to CommHelper is param.TMTrimTailSize from the constructor's
        /// CommParam, so param must be non-null; buf stays null when not open.
        /// </summary>
        public bool ReceiveSCPIBlock(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            buf = null;
            if (!opened)
            {
                return false;
            }
        
            return CommHelper.ReceiveSCPIBlock(this, out buf, param.TMTrimTailSize, batchDataSize);
        }

        public bool Receive(byte[] buf, int offset, int size)
        {
            if (!opened)
            {
                return false;
            }

            return CommHelper.Receive(this, buf, offset, size);
        }

        /// <summary>
        /// Swaps in the given receive timeout for one end-mark receive and restores the previous
        /// value; requires an open socket.
        /// </summary>
        public virtual bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            int oriTimeout = socket.ReceiveTimeout;
            socket.ReceiveTimeout = timeout;
            bool result = this.Receive(buf, ref length, endMarks, headTrimChars);
            socket.ReceiveTimeout = oriTimeout;
            return result;
        }

        /// <summary>
        /// Makes a single Socket.Receive call, so length can be anything from 1 to size. Returns
        /// false when the peer has closed (Socket.Receive returns 0) or when a timeout or other
        /// socket error is logged; length is then 0.
        /// </summary>
        public virtual bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            length = 0;
            if (opened)
            {
                try
                {
                    length = socket.Receive(buf, offset, size, SocketFlags.None);

                    this.DumpBuf("Recv", buf, offset, length);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return (length > 0);
        }

        /// <summary>
        /// ASCII encoding turns characters outside 7-bit ASCII into '?'.
        /// </summary>
        public bool SendString(string s)
        {
            byte[] buf = Encoding.ASCII.GetBytes(s);
            return Send(buf, buf.Length);
        }

        /// <summary>
        /// Uses a fixed 5120-byte buffer; when Receive reports success with zero bytes, the result
        /// is still true and s is empty.
        /// </summary>
        public bool RecvString(out string s, byte[] endMarks, byte[] headTrimChars = null)
        {
            byte[] buf = new byte[5120];
            int length = 0;

            bool ret = Receive(buf, ref length, endMarks, headTrimChars);
            if (ret && length > 0)
            {
                // Decodes only the received length bytes of the buffer.
                s = ASCIIEncoding.ASCII.GetString(buf, 0, length);
                return ret;
            }

            s = "";
            return ret;
        }

        /// <summary>
        /// Prints at most the first 1000 bytes from offset as unpadded uppercase hex separated by
        /// spaces, e.g. 0x0D 0x0A give "Recv: D A ". Output goes to the console, not LogWriter.
        /// </summary>
        protected void DumpBuf(string title, byte[] buf, int offset, int length)
        {
            if (this.EnableDumpData)
            {
                string strDump = title + ": ";
                int dumpLength = length < 1000 ? length : 1000;
                for (int i = 0; i < dumpLength; i++)
                {
                    strDump += string.Format("{0:X}", buf[i + offset]) + " ";
                }

                Console.WriteLine(strDump);
            }
        }

        #endregion
    }
}
