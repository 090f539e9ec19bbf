/*
 * Shares serial ports among users in one process by reference counting, keyed by the full set of
 * open parameters. AllocPort opens a port on the first request and hands the same SerialPort and a
 * per-port lock object to later requests with identical parameters. It refuses a request for an
 * already-open port name with different parameters. ReleasePort decrements the count and, when it
 * reaches zero, closes and forgets the port, so each successful AllocPort should be paired with
 * one ReleasePort. Both methods run under one manager-wide lock that guards the dictionary, while
 * CalcModbusRtuCommDelay is an independent static helper giving the inter-frame gap for a baud
 * rate.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// プロセス内COMポート参照カウンタ
    /// </summary>
    class SerialPortManager
    {
        /// <summary>
        /// This is the dictionary key, and two requests match only when all eight fields are equal,
        /// timeouts included. A different read timeout on the same port name therefore counts as
        /// another parameter set and is refused by AllocPort.
        /// </summary>
        class SerialParam : IEquatable<SerialParam>
        {
            public string portName;
            public int buadRate;
            public Parity parity;
            public int dataBits;
            public StopBits stopBits;
            public Handshake handshake;
            public int readTimeout;
            public int writeTimeout;

            public SerialParam(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
            {
                this.portName = portName;
                this.buadRate = baudRate;
                this.parity = parity;
                this.dataBits = dataBits;
                this.stopBits = stopBits;
                this.handshake = handshake;
                this.readTimeout = readTimeout;
                this.writeTimeout = writeTimeout;
            }

            /// <summary>
            /// portName is compared with string equality, which is case-sensitive, so "COM1" and
            /// "com1" are different keys.
            /// </summary>
            public bool Equals(SerialParam other)
            {
                if (other == null)
                    return false;

                return portName == other.portName &&
                    buadRate == other.buadRate &&
                    parity == other.parity &&
                    dataBits == other.dataBits &&
                    stopBits == other.stopBits &&
                    handshake == other.handshake &&
                    readTimeout == other.readTimeout &&
                    writeTimeout == other.writeTimeout;
            }

            public override bool Equals(object obj)
            {
                //If parameter is null return false.
                if (obj == null)
                    return false;

                //If parameter cannot be cast to SerialParam return false.
                SerialParam p = obj as SerialParam;
                if (p == null)
                    return false;

                //Return true if the fields match:
                return Equals(p);
            }

            /// <summary>
            /// Returns the XOR of the field hashes, which stays consistent with Equals because
            /// equal fields give equal hashes. portName must be non-null here or the call throws.
            /// </summary>
            public override int GetHashCode()
            {
                return portName.GetHashCode() ^
                    buadRate.GetHashCode() ^
                    parity.GetHashCode() ^
                    dataBits.GetHashCode() ^
                    stopBits.GetHashCode() ^
                    handshake.GetHashCode() ^
                    readTimeout.GetHashCode() ^
                    writeTimeout.GetHashCode();
            }

            /// <summary>
            /// Null operands fall back to Object.Equals, so two nulls are equal and one null is
            /// unequal. The (object) casts keep these null checks from recursing into this
            /// operator.
            /// </summary>
            public static bool operator ==(SerialParam sp1, SerialParam sp2)
            {
                //If either parameter is null compare references.
                if ((object)sp1 == null || (object)sp2 == null)
                    return Object.Equals(sp1, sp2);

                //Return true if the fields match:
                return sp1.Equals(sp2);
            }

            public static bool operator !=(SerialParam sp1, SerialParam sp2)
            {
                //If either parameter is null compare references.
                if ((object)sp1 == null || (object)sp2 == null)
                    return !Object.Equals(sp1, sp2);

                //Return true if the fields match:
                return !sp1.Equals(sp2);
            }
        }

        /// <summary>
        /// Holds an open port, the lock object shared by its users, and the count of outstanding
        /// allocations. The count starts at 1 because an entry is created only for a successful
        /// first allocation.
        /// </summary>
        class SerialPortInfo
        {
            public SerialPort port;
            public object commLock;
            int refCount;

            public SerialPortInfo(SerialPort port, object commLock)
            {
                this.port = port;
                this.commLock = commLock;
                refCount = 1;
            }

            public void AddRef()
            {
                refCount++;
            }

            public void DecreaseRef()
            {
                refCount--;
            }

            /// <summary>
            /// Turns false once releases have matched allocations, which is ReleasePort's signal to
            /// close the port.
            /// </summary>
            public bool HasRef()
            {
                return refCount > 0;
            }
        }

        /// <summary>
        /// Maps each parameter set in use to its port entry. At most one key per port name exists,
        /// because AllocPort refuses a second parameter set for a name already present.
        /// </summary>
        Dictionary<SerialParam, SerialPortInfo> _serialPortDict;
        /// <summary>
        /// Guards _serialPortDict and every SerialPortInfo count; it is separate from the per-port
        /// commLock objects handed to callers.
        /// </summary>
        object _lockObj;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SerialPortManager()
        {
            _serialPortDict = new Dictionary<SerialParam, SerialPortInfo>();
            _lockObj = new object();
        }

        /// <summary>
        /// 新しいシリアルポートを開く。
        /// すでに同じパラメータで管理している場合は、既存ポートを返す。
        /// すでに別のパラメータで管理している場合は未対応なエラーとする。
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <returns>シリアルポート</returns>
        public SerialPort AllocPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout, out object commLock)
        {
            SerialPort retPort = null;
            // commLock stays null, and null is returned, whenever no port is handed out: either on
            // a parameter conflict or when opening fails.
            commLock = null;

            var param = new SerialParam(portName, baudRate, parity, dataBits, stopBits, handshake, readTimeout, writeTimeout);
            lock (_lockObj)
            {
                SerialPortInfo portInfo = null;

                // check open with same parameter
                if (_serialPortDict.TryGetValue(param, out portInfo) &&
                    portInfo != null)
                {
                    retPort = portInfo.port;
                    commLock = portInfo.commLock;
                    // Another holder of the same port raises the count and receives the existing
                    // SerialPort and commLock unchanged, so all holders lock on the same object.
                    portInfo.AddRef();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serial port reference +1. Comm:{0}.", portName));
                }
                else
                {
                    // check open with other parameter
                    bool isOpenedWithOtherParam = _serialPortDict.Keys.Any(s => s.portName == portName);
                    // Another key with this port name but different parameters means the port is
                    // already open in this process, so opening it again is refused and logged as
                    // an error.
                    if (!isOpenedWithOtherParam)
                    {
                        // open new port
                        retPort = OpenSerialPort(portName, baudRate, parity, dataBits, stopBits, handshake, readTimeout, writeTimeout);
                        // A failed open is logged inside OpenSerialPort and adds no entry, so a
                        // later call tries to open the port again.
                        if (retPort != null)
                        {
                            // A new lock object is created only together with a new port and is
                            // stored beside it, so later sharers receive the same one.
                            commLock = new object();
                            _serialPortDict.Add(param, new SerialPortInfo(retPort, commLock));
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("New serial port opened. Comm:{0}.", portName));
                        }
                    }
                    else
                    {
                        // abnormal case
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Already open serial port {0} with other params, Can't open it again.", portName));
                    }
                }
            }

            return retPort;
        }

        /// <summary>
        /// シリアルポートを解放する。
        /// 管理していない場合はエラーとする。
        /// </summary>
        /// <param name="port">シリアルポート</param>
        public void ReleasePort(SerialPort port)
        {
            lock (_lockObj)
            {
                // find param and port info by port
                SerialParam param = null;
                SerialPortInfo portInfo = null;
                // Finds the entry by reference equality of the SerialPort object, not by name, so
                // only a port obtained from AllocPort matches. Each entry holds a distinct port,
                // so at most one entry matches.
                foreach (var kv in _serialPortDict)
                {
                    if (kv.Value.port == port)
                    {
                        param = kv.Key;
                        portInfo = kv.Value;
                    }
                }

                // close when no reference
                if (param != null &&
                    portInfo != null)
                {
                    portInfo.DecreaseRef();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serial port reference -1. Comm:{0}.", param.portName));

                    // With a count of 2, one release leaves 1 and the port stays open. The next
                    // release brings it to 0, closes the port and removes the key, so the name can
                    // be opened again, even with other parameters.
                    if (!portInfo.HasRef())
                    {
                        CloseSerialPort(portInfo.port);
                        _serialPortDict.Remove(param);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Serial port closed. Comm:{0}.", param.portName));
                    }
                }
                else
                {
                    // A port not in the dictionary only produces a warning; nothing is closed or
                    // changed.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Try release not managed serial port {0}.", port.PortName));
                }
            }
        }

        /// <summary>
        /// Modbus RTU 8-bit reads at least 3.5 character times between frames.
        /// 全二重通信で1キャラクタ時間は次の計算
        /// Total characters = (1) + (7 or 8) + this.sPort.Parity.ToString() != "None" ? 1 : 0 + this.sPort.StopBits != StopBits.None ? 1 : 0
        /// ここでは、1キャラクタ8ビットの計算を固定値とする。
        /// </summary>
        /// <param name="baudRate">ボーレート</param>
        /// <returns>最小スリープ時間[mSec]</returns>
        public static int CalcModbusRtuCommDelay(int baudRate)
        {
            // Characters are counted as 8 bits, ignoring start, parity and stop bits. For example,
            // 9600 baud gives ceil(1000*4*8/9600) = ceil(3.33) = 4 ms, and 19200 gives ceil(1.67)
            // = 2 ms.
            int bitCountPerChar = 8;
            int delay = 0;

            // At 19200 baud and below, the gap scales with bit time and baudRate must be positive.
            // Above 19200 a fixed 2 ms is used, which is the stated 1.75 ms minimum rounded up to
            // whole milliseconds.
            if (baudRate <= 19200)
            {
                // The 3.5 character times are rounded up to 4 whole characters.
                int intervalChars = 4; // 3.5 means 3, 45 words.
                delay = (int)Math.Ceiling((1000d * intervalChars * bitCountPerChar) / baudRate);
            }
            else
            {
                // Modbus-RTU spec(ModbusMessageServiceMIG.pdf) says,
                // the idle time must be at least 1.750ms above 19200 baud.
                delay = 2; // 1.750ms;
            }

            return delay;
        }

        private SerialPort OpenSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            SerialPort sp = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            try
            {
                // Handshake and both timeouts are set before Open. An exception from setting them
                // or from Open is logged and becomes a null return rather than propagating to
                // AllocPort.
                sp.Handshake = handshake;
                sp.ReadTimeout = readTimeout;
                sp.WriteTimeout = writeTimeout;

                sp.Open();

                // Waits 100 ms after a successful open before returning. Through AllocPort, this
                // also holds the manager lock for that time, delaying other allocations and
                // releases.
                System.Threading.Thread.Sleep(100);
            }
            catch (Exception e)
            {
                sp = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to open serial port. Comm:{0}, Exception:{1}", portName, e.Message));
            }
            return sp;
        }

        private void CloseSerialPort(SerialPort sp)
        {
            if (sp != null)
            {
                string portName = sp.PortName;

                // Exceptions from Close are swallowed and the close is logged either way, so
                // ReleasePort always goes on to remove the entry.
                try
                {
                    sp.Close();
                    sp = null;
                }
                catch
                {
                    // Nop
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Close serial port. Comm:{0}", portName));
            }
        }
    }
}
