/*
 * Implements IComm on top of a TMCTLComm session, which works in strings and whole SCPI blocks
 * rather than raw bytes. Setup supplies the CommParam whose connection string and CommType Open
 * passes to TMCTLComm; each Open creates a new TMCTLComm and keeps it only if it opened. A
 * non-null comm field is the whole open state, so IsOpen, sends and receives all depend on it.
 * Byte sends are decoded to ASCII and sent as strings, while the byte-level receives throw
 * NotSupportedException, leaving RecvString and ReceiveSCPIBlock as the read paths.
 */
using System;
using System.Text;
using MelviRix.TMCTL;
using MelviRix.Log;

namespace MelviRix.Driver
{
    public class SyncTMComm : IComm
     {
        /// <summary>
        /// Holds a new CommParam until Setup replaces it; Open and GetDisplayAddress both read it.
        /// </summary>
        private CommParam param;
        /// <summary>
        /// Non-null only between a successful Open and Close.
        /// </summary>
        private TMCTLComm comm;
        private int timeout = 5 * 1000;

        public SyncTMComm()
        {
            this.param = new CommParam();
            this.comm = null;
            this.EnableDumpData = false;
        }

        /// <summary>
        /// Call before Open, because Open builds its connection string from param.
        /// </summary>
        public void Setup(CommParam param, int timeout)
        {
            this.param = param;
            this.timeout = timeout;
        }

        #region IComm Members
        public bool EnableDumpData { get; set; }

        public object GetCommObject()
        {
            return this.comm;
        }

        /// <summary>
        /// The CommType enum is passed as its integer value, e.g. TM_CTL_VXI11 as 8. A failed open
        /// sets comm back to null, so IsOpen reports false.
        /// </summary>
        public bool Open()
        {
            comm = new TMCTLComm();

            bool ret = comm.Open(param.MakeConnectionString(), (int)param.CommType, null);
            if (ret == false)
            {
                comm = null;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Open TMCTL port. Param:{0}, Result:{1}",
                        GetDisplayAddress(), ret));
            
            return ret;
        }

        /// <summary>
        /// Logs the close even when no session was open.
        /// </summary>
        public void Close()
        {
            if (comm != null)
            {
                comm.Close();
                comm = null;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Close serial port. Param:{0}",
                GetDisplayAddress()));
        }

        public string GetDisplayAddress()
        {
            return param.MakeConnectionString();

        }

        public bool IsOpen()
        {
            return (comm != null);
        }

        /// <summary>
        /// Both end-mark receives throw, so with this class text replies must be read with
        /// RecvString.
        /// </summary>
        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {
            throw new NotSupportedException();
        }

        public bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The trim size comes from param.TMTrimTailSize. The block is dumped only on success, and
        /// at most 1000 bytes of it.
        /// </summary>
        public bool ReceiveSCPIBlock(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            bool result = false;
            buf = null;
            if (comm != null)
            {
                result = comm.ReceiveBlockData(out buf, param.TMTrimTailSize, batchDataSize);
                if (result)
                {
                    DumpBuf("Recv", buf, 0, buf.Length);
                }
            }

            return result;
        }

        public bool Receive(byte[] buf, int offset, int size)
        {
            throw new NotSupportedException();
        }

        public bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// endMarks and headTrimChars play no part; the reply is whatever comm.Receive yields. With
        /// no session, s is empty and false is returned.
        /// </summary>
        public bool RecvString(out string s, byte[] endMarks, byte[] headTrimChars = null)
        {
            bool result = false;
            if (comm != null)
            {
                result = comm.Receive(out s);

                if (result)
                {
                    DumpString("Recv", s);
                }
            }
            else
            {
                s = "";
            }
            return result;
        }

        /// <summary>
        /// ASCII decoding turns bytes above 0x7F into '?', so only 7-bit data passes through
        /// unchanged. The bytes are dumped only when comm.Send succeeds.
        /// </summary>
        public bool Send(byte[] buf, int length)
        {
            bool result = false;
            if (comm != null)
            {
                // 將 byte[] 轉回 string 送出
                string str = ASCIIEncoding.ASCII.GetString(buf, 0, length);
                result = comm.Send(str);

                if (result)
                {
                    DumpBuf("Send", buf, 0, length);
                }
            }
            return result;
        }

        /// <summary>
        /// The timeout argument plays no part; this is the plain Send.
        /// </summary>
        public bool Send(byte[] buf, int length, int timeout)
        {
            return this.Send(buf, length);
        }

        public bool SendString(string s)
        {
            bool result = false;
            if (comm != null)
            {
                result = comm.Send(s);

                if (result)
                {
                    DumpString("Send", s);
                }
            }

            return result;
        }

        /// <summary>
        /// Prints up to the first 1000 bytes from offset as unpadded hex, e.g. 0x2A becomes "2A"
        /// and 0x05 becomes "5".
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

        /// <summary>
        /// Prints the whole string with no length cap, unlike DumpBuf.
        /// </summary>
        protected void DumpString(string title, string data)
        {
            if (this.EnableDumpData)
            {
                Console.WriteLine(title + ": " + data);
            }
        }
        #endregion
    }
}
