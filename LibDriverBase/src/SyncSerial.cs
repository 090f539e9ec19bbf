using System;
using System.IO.Ports;
using System.Text;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// Synchronous serial-port transport for IComm (CommType.RS232 in DeviceBase), built from the
    /// RS232C settings. Like SyncSocket, every operation returns false or empty while the port is
    /// not open, and end-mark and SCPI block receives go through CommHelper.
    /// </summary>
    public class SyncSerial : IComm
    {
        /// <summary>
        /// These defaults let Open run before Setup is ever called, and Setup replaces them
        /// wholesale, including param.
        /// </summary>
        private RS232C setting = new RS232C();
        private CommParam param = new CommParam();
        private SerialPort port;
        /// <summary>
        /// Read and write timeout in milliseconds, applied when the port is opened.
        /// </summary>
        private int timeout = 5 * 1000;

        public SyncSerial()
        {
            this.EnableDumpData = false;
        }

        /// <summary>
        /// Takes effect on the next Open. param supplies TMTrimTailSize for SCPI blocks.
        /// </summary>
        public void Setup(RS232C setting, int timeout, CommParam param)
        {
            this.setting = setting;
            this.timeout = timeout;
            this.param = param;
        }

        #region IComm Members
        public bool EnableDumpData { get; set; }

        public object GetCommObject()
        {
            return this.port;
        }

        public string GetDisplayAddress()
        {
            return setting.MakeConnectionString();
        }

        public bool IsOpen()
        {
            return port != null && port.IsOpen;
        }

        /// <summary>
        /// Returns false without reopening when the port is already open.
        /// </summary>
        public bool Open()
        {
            bool result = false;
            if (!IsOpen())
            {
                try
                {
                    // A new SerialPort is built on every Open, so settings passed to Setup since
                    // the last Open take effect here.
                    port = new SerialPort(setting.Port, setting.BaudRate, setting.Parity, setting.DataBits, setting.StopBits);
                    port.Handshake = setting.Handshake;
                    port.ReadTimeout = timeout;
                    port.WriteTimeout = timeout;
                    port.Open();
                    result = true;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Open serial port. Param:{0}, Result:{1}",
                        GetDisplayAddress(), result));
                }
                catch (Exception ex)
                {
                    // Clearing the port after a failed Open keeps IsOpen false, so every other
                    // operation returns false instead of touching a half-built port.
                    port = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to open serial port. Param:{0}, Exception:{1}",
                        GetDisplayAddress(), ex.Message));
                }
            }
            return result;
        }

        public void Close()
        {
            if (port != null)
            {
                try
                {
                    port.Close();
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
                // The port is dropped even if Close threw, so a later Open always builds a fresh
                // one.
                port = null;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Close serial port. Param:{0}",
                    GetDisplayAddress()));
            }
        }

        public bool Send(byte[] buf, int length)
        {
            bool result = false;
            if (IsOpen())
            {
                try
                {
                    this.DumpBuf("Send", buf, 0, length);
                    port.Write(buf, 0, length);
                    result = true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return result;
        }

        public bool Send(byte[] buf, int length, int timeout)
        {
            if (!IsOpen())
            {
                return false;
            }
            // The write timeout is swapped only for this one call and then restored. Send catches
            // its own exceptions, so the restore always runs.
            int oriTimeout = port.WriteTimeout;
            port.WriteTimeout = timeout;
            bool result = this.Send(buf, length);
            port.WriteTimeout = oriTimeout;
            return result;
        }

        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null)
        {
            bool result = false;
            if (IsOpen())
            {
                result = CommHelper.Receive(this, buf, ref length, 10240, endMarks, headTrimChars);
            }
            return result;
        }

        public bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null)
        {
            if (!IsOpen())
            {
                return false;
            }
            // Swaps the read timeout for this one receive, then restores it as the timed Send
            // does.
            int oriTimeout = port.ReadTimeout;
            port.ReadTimeout = timeout;
            bool result = this.Receive(buf, ref length, endMarks, headTrimChars);
            port.ReadTimeout = oriTimeout;
            return result;
        }

        public bool Receive(byte[] buf, int offset, int size)
        {
            if (!IsOpen())
            {
                return false;
            }
            return CommHelper.Receive(this, buf, offset, size);
        }

        /// <summary>
        /// Waits up to the read timeout for at least one byte; a timeout gives false.
        /// </summary>
        public bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            // Reset first so that a closed port or a caught exception reports zero bytes and
            // false.
            length = 0;
            if (IsOpen())
            {
                try
                {
                    // SerialPort.Read blocks until at least one byte arrives or throws
                    // TimeoutException. The exception is logged and reported as false, not
                    // rethrown.
                    length = port.Read(buf, offset, size);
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
        /// As in SyncSocket, the tail trim comes from param.TMTrimTailSize.
        /// </summary>
        public bool ReceiveSCPIBlock(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            buf = null;
            if (!IsOpen())
            {
                return false;
            }
            return CommHelper.ReceiveSCPIBlock(this, out buf, param.TMTrimTailSize, batchDataSize);
        }

        public bool SendString(string s)
        {
            // ASCII turns any non-ASCII character into '?' before it is sent.
            byte[] buf = Encoding.ASCII.GetBytes(s);
            return Send(buf, buf.Length);
        }

        public bool RecvString(out string s, byte[] endMarks, byte[] headTrimChars = null)
        {
            byte[] buf = new byte[5120];
            int length = 0;

            bool ret = Receive(buf, ref length, endMarks, headTrimChars);
            // On failure or an empty read the string is "", never null.
            s = (ret && length > 0) ? Encoding.ASCII.GetString(buf, 0, length) : "";
            return ret;
        }

        protected void DumpBuf(string title, byte[] buf, int offset, int length)
        {
            if (this.EnableDumpData)
            {
                string strDump = title + ": ";
                // At most 1000 bytes are printed. {0:X} has no padding, so bytes 0x0A and 0xFF
                // print as "A FF ".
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
