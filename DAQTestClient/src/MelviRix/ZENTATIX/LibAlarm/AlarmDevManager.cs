/*
 * Drives a serial Modbus RTU signal device through one shared instance. The constructor reads port
 * and display settings from app settings once. Connect(portName) opens the port, probes the device
 * with CheckModbus and writes the initial register block with InitAlarm, closing everything again
 * if a step fails. SetAlarm maps each alarm state to register writes that make channels steady or
 * twinkling. Non-master calls write only while output is on, the port is open and no master logon
 * is set, whereas master calls need just an open port. SetLastAlarmType replays the last state
 * recorded by a non-master call.
 */
using System;
using System.Configuration;
using System.IO.Ports;
using Modbus.Device;
using MelviRix.Log;

namespace MelviRix.ZENTATIX.LibAlarm
{
    /// <summary>
    /// 报警状态
    /// </summary>
    public enum enumAlarmType
    {
        报警未ACK,
        报警已ACK,
        正常未ACK,
        正常已ACK,
        关闭
    };

    public class AlarmDevManager
    {
        /// <summary>
        /// The result of SetAlarm.
        /// </summary>
        public enum ErrorCode
        {
            None,
            Unconnected,
            Failed,
        }

        /// <summary>
        /// Changed only by SetOpen. While false, non-master SetAlarm and InitAlarm calls return
        /// success without touching the device.
        /// </summary>
        private bool isOn;
        private static AlarmDevManager _instance = new AlarmDevManager();
        private SerialPort _port = null;
        private ModbusSerialMaster _master; //modbus主站

        /// <summary>
        /// When true, non-master SetAlarm calls only record the state and leave device writes to
        /// master calls.
        /// </summary>
        private bool _isMasterLogon;//Master是否能登录
        /// <summary>
        /// Stays Parity.None, the enum's zero value, unless the Parity setting is given.
        /// </summary>
        private Parity _parity;
        public SerialPort Port
        {
            get
            {
                return _port;
            }
        }
        public static AlarmDevManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public bool IsOpen
        {
            get
            {
                return Port != null && Port.IsOpen;
            }
        }

        private enumAlarmType _alarmType = enumAlarmType.正常已ACK;
        private byte _slaveAddr = 0x01;//从站地址
        private int _baudRage = 115200;//波特率
        private int _dataBits = 8;//数据位
        private StopBits _stopBits = StopBits.One; //停止位
        /// <summary>
        /// Both values are written to the device as raw register values. Configured values pass
        /// through Convert.ToByte, which limits them to 0–255.
        /// </summary>
        private ushort _twinkleFreq = 10;
        private ushort _twinkleBright = 30;

        private bool _showAlarmAfterAck = true;

        /// <summary>
        /// Each setting is optional. A present value that Convert cannot parse throws during type
        /// initialization of the static instance.
        /// </summary>
        private AlarmDevManager()
        {

            var sBaudRage = ConfigurationManager.AppSettings["BaudRage"];

            if (!string.IsNullOrEmpty(sBaudRage))
            {
                _baudRage = Convert.ToInt32(sBaudRage);
            }

            var sParity = ConfigurationManager.AppSettings["Parity"];
            if (!string.IsNullOrEmpty(sParity))
            {
                // The integer is cast straight to the enum. For example, 2 gives Parity.Even.
                _parity = (Parity)Convert.ToInt32(sParity);
            }

            var sDataBits = ConfigurationManager.AppSettings["DataBits"];
            if (!string.IsNullOrEmpty(sDataBits))
            {
                _dataBits = Convert.ToInt32(sDataBits);
            }

            var sStopBits = ConfigurationManager.AppSettings["StopBits"];
            if (!string.IsNullOrEmpty(sStopBits))
            {
                _stopBits = (StopBits)Convert.ToInt32(sStopBits);
            }

            var sSlaveAddress = ConfigurationManager.AppSettings["SlaveAddress"];
            if (!string.IsNullOrEmpty(sSlaveAddress))
            {
                _slaveAddr = Convert.ToByte(sSlaveAddress);
            }
            var sTwinkleFreq = ConfigurationManager.AppSettings["TwinkleFreq"];
            if (!string.IsNullOrEmpty(sTwinkleFreq))
            {
                _twinkleFreq = Convert.ToByte(sTwinkleFreq);
            }
            var sTwinkleBright = ConfigurationManager.AppSettings["TwinkleBright"];
            if (!string.IsNullOrEmpty(sTwinkleBright))
            {
                _twinkleBright = Convert.ToByte(sTwinkleBright);
            }
            var sShowAlarmAfterAck = ConfigurationManager.AppSettings["ShowAlarmAfterAck"];
            if (!string.IsNullOrEmpty(sShowAlarmAfterAck))
            {
                // Any nonzero number selects SetRedBright for the 报警已ACK state, and 0 selects
                // SetGreenBright.
                _showAlarmAfterAck = (Convert.ToInt32(sShowAlarmAfterAck) != 0);
            }
        }

        public void SetOpen(bool isOn)
        {
            this.isOn = isOn;
        }

        /// <summary>
        /// 连接modbus协议从机
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool Connect(SerialPort port)
        {
            try
            {
                _port = port;
                if (!_port.IsOpen)
                {
                    _port.Open();
                }
                _master = ModbusSerialMaster.CreateRtu(port);
            }

            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 连接modbus协议从机
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        public bool Connect(string portName)
        {
            // Assigned before the finally block runs, so any failure, whether thrown or returned,
            // ends in DisConnect with _port and _master null.
            var isConnected = false;
            try
            {
                _port = new SerialPort(portName, _baudRage, _parity, _dataBits, _stopBits);
                // One-second timeouts make a silent device fail the probe instead of blocking.
                _port.ReadTimeout = 1000;
                _port.WriteTimeout = 1000;
                if (!_port.IsOpen)
                {
                    _port.Open();
                }
                _master = ModbusSerialMaster.CreateRtu(_port);
                isConnected = CheckModbus();
                if (isConnected)
                {
                    // While output is off, InitAlarm(false) returns true without writing, so the
                    // connection then succeeds on the probe alone.
                    isConnected = InitAlarm(false);
                }
                return isConnected;
            }
            catch
            {
                isConnected = false;
                return false;
            }
            finally
            {
                if (!isConnected)
                {
                    DisConnect();
                }
            }
        }
        //断开连接
        public void DisConnect()
        {
            // Tolerates null fields, so it can run after a partial Connect. Both fields end null.
            if (_master != null)
            {
                _master.Dispose();
            }
            if (_port != null)
            {
                if (_port.IsOpen)
                {
                    _port.Close();
                }
                _port.Dispose();
            }
            _master = null;
            _port = null;
        }

        //设置主站注销
        public void SetMasterLogon(bool isMasterLogon)
        {
            _isMasterLogon = isMasterLogon;
        }

        /// <summary>
        /// secondAlarm sets the second of the four values written from register 50 in every colour
        /// write.
        /// </summary>
        public ErrorCode SetAlarm(enumAlarmType alarmType, bool secondAlarm = false, bool isMarster = false)
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "尝试设置声光报警器状态：" + alarmType.ToString());

            var ret = ErrorCode.None;
            try
            {
                if (!isMarster)
                {
                    _alarmType = alarmType;
                }
                if (!isMarster && !isOn)
                {
                    return ErrorCode.None;
                }

                if (_port == null)
                {
                    return ErrorCode.Unconnected;
                }

                // A master call with a closed port reports Unconnected.
                if (!_port.IsOpen & isMarster) //如果类型是Master的时候
                {
                    ret = ErrorCode.Unconnected;
                }

                else if ((!_port.IsOpen && !isMarster) || (_port.IsOpen && !isMarster && _isMasterLogon))
                {
                    // A non-master call with a closed port, or one made while a master logon is
                    // set, only records the state and reports None.
                    _alarmType = alarmType;
                }
                else if (_port.IsOpen)
                {
                    // A throwing helper lands in the catch and yields Failed. SetClose catches its
                    // own errors and its result is discarded, so 关闭 reports None.
                    switch (alarmType)
                    {
                        case enumAlarmType.报警未ACK:
                            SetRedTwinkle(secondAlarm);
                            break;

                        case enumAlarmType.报警已ACK:
                            if (_showAlarmAfterAck)
                            {
                                SetRedBright(secondAlarm);
                            }
                            else
                            {
                                SetGreenBright(secondAlarm);
                            }
                            break;

                        case enumAlarmType.正常未ACK:
                            SetGreenTwinkle(secondAlarm);
                            break;
                        case enumAlarmType.正常已ACK:
                            SetGreenBright(secondAlarm);
                            break;
                        case enumAlarmType.关闭:
                            SetClose();
                            break;
                    }
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "声光报警器状态：" + alarmType.ToString() + "设置成功！");
                }
                else
                {
                    ret = ErrorCode.Failed;
                }
            }
            catch
            {
                ret = ErrorCode.Failed;
            }
            return ret;
        }

        public bool InitAlarm(bool isMaster = false)
        {
            // Needs a connected master. While output is off, a non-master call returns true
            // without writing.
            if (!isMaster && !isOn)
            {
                return true;
            }
            try
            {
                // Writes twelve registers starting at 50: four zeros, then the frequency and
                // brightness pair four times. With the defaults, the block is
                // 0,0,0,0,10,30,10,30,10,30,10,30.
                _master.WriteMultipleRegisters(_slaveAddr, (ushort)50, new[] { (ushort)0, (ushort)0, (ushort)0, (ushort)0,_twinkleFreq, _twinkleBright, _twinkleFreq, _twinkleBright ,_twinkleFreq, _twinkleBright, _twinkleFreq, _twinkleBright });
                _master.WriteSingleRegister(_slaveAddr, (ushort)63, (ushort)0);
                _master.WriteSingleRegister(_slaveAddr, (ushort)89, (ushort)1);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "声光报警器初始化");
                return true;
            }
            catch
            {
                return false;
            }
           
        }

        /// <summary>
        /// Zeroes the four registers from 50. Called before Connect, the null master throws and the
        /// method returns false.
        /// </summary>
        public bool SetClose()
        {
            try
            {
                _master.WriteMultipleRegisters(_slaveAddr, (ushort)50, new[] { (ushort)0, (ushort)0, (ushort)0, (ushort)0 });
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "声光报警器关闭");
                return true;
            }
            catch
            {
                return false;
            }
           
        }

        /// <summary>
        /// The twinkle and steady variants differ in the fourth value (1 or 0) and in whether
        /// _twinkleFreq or 0 is written to register 54. The red pair sets the first value.
        /// </summary>
        private void SetRedTwinkle(bool yellowBright)
        {
            _master.WriteSingleRegister(_slaveAddr, (ushort)54, _twinkleFreq);
            _master.WriteSingleRegister(_slaveAddr, (ushort)89, (ushort)1);
            _master.WriteMultipleRegisters(_slaveAddr, (ushort)50, new[] { (ushort)1, yellowBright ? (ushort)1 : (ushort)0, (ushort)0, (ushort)1 });
        }
        private void SetRedBright(bool yellowBright)
        {
            _master.WriteSingleRegister(_slaveAddr, (ushort)54, (ushort)0);
            _master.WriteSingleRegister(_slaveAddr, (ushort)89, (ushort)1);
            _master.WriteMultipleRegisters(_slaveAddr, (ushort)50, new[] { (ushort)1, yellowBright ? (ushort)1 : (ushort)0, (ushort)0, (ushort)0 });
        }
        /// <summary>
        /// The green pair uses register 58 and sets the third value instead of the first.
        /// </summary>
        private void SetGreenTwinkle(bool yellowBright)
        {
            _master.WriteSingleRegister(_slaveAddr, (ushort)58, _twinkleFreq);
            _master.WriteSingleRegister(_slaveAddr, (ushort)89, (ushort)1);
            _master.WriteMultipleRegisters(_slaveAddr, (ushort)50, new[] { (ushort)0, yellowBright ? (ushort)1 : (ushort)0, (ushort)1, (ushort)1 });
        }
        private void SetGreenBright(bool yellowBright)
        {
            _master.WriteSingleRegister(_slaveAddr, (ushort)58, (ushort)0);
            _master.WriteSingleRegister(_slaveAddr, (ushort)89, (ushort)1);
            _master.WriteMultipleRegisters(_slaveAddr, (ushort)50, new[] { (ushort)0, yellowBright ? (ushort)1 : (ushort)0, (ushort)1, (ushort)0 });
        }
        /// <summary>
        /// Runs as a non-master call, so it reaches the device only while output is on and no
        /// master logon is set.
        /// </summary>
        public void SetLastAlarmType()
        {
            SetAlarm(_alarmType);
        }

        /// <summary>
        /// Reads one holding register at address 50. Any exception, including a timeout or a null
        /// master, counts as not connected.
        /// </summary>
        public bool CheckModbus()
        {
            bool ret = true;
            try
            {
                _master.ReadHoldingRegisters(_slaveAddr, (ushort)50, (ushort)1);
            }
            catch
            {
                ret = false;
            }
            return ret;
        }
    }
}
