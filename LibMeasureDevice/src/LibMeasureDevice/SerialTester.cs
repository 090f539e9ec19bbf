using System;
using System.IO.Ports;
using MelviRix.Log;

namespace LibMeasureDevice
{
    /// <summary>
    /// A safety tester on a serial port, driven by text commands ended with CR LF and answering
    /// one line each. The insulation and dielectric testers share it.
    /// </summary>
    public abstract class SerialTester
    {
        /// <summary>Milliseconds a tester gets to answer.</summary>
        private const int ReplyTimeout = 1000;
        /// <summary>The query the tester answers with its identification.</summary>
        private const string IdentifyCommand = "*IDN?";

        private SerialPort port;

        public bool Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            try
            {
                this.port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                {
                    NewLine = "\r\n",
                    ReadTimeout = ReplyTimeout,
                    WriteTimeout = ReplyTimeout,
                };
                this.port.Open();
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("{0}: cannot open {1}: {2}", this.GetType().Name, portName, e.Message));
                this.port = null;
                return false;
            }
        }

        public void Close()
        {
            if (this.port != null)
            {
                this.port.Close();
                this.port = null;
            }
        }

        /// <summary>True when the tester answers its identification query with a line.</summary>
        public bool TestCommValidity()
        {
            string reply;
            return this.Query(IdentifyCommand, out reply) && reply.Trim().Length > 0;
        }


        protected bool Query(string command, out string reply)
        {
            reply = "";
            if (this.port == null)
            {
                return false;
            }
            try
            {
                this.port.DiscardInBuffer();
                this.port.WriteLine(command);
                reply = this.port.ReadLine();
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("{0}: {1} not answered: {2}", this.GetType().Name, command, e.Message));
                return false;
            }
        }
    }

    /// <summary>Insulation (megohm) tester, device kind 0x24 (CA6549).</summary>
    public class InsulationTester : SerialTester
    {
    }

    /// <summary>Dielectric (withstanding voltage) tester, device kind 0x28 (CS9917AX).</summary>
    public class DielectricTester : SerialTester
    {
    }
}
