/*
 * Drives a Modbus device over a serial port or a TCP connection and turns its registers into
 * numbered channel values, and channel values back into register writes. SetConfig must run first:
 * it stores the comm parameters and channel list, parses the ExtData string and loads the XML
 * define file into deviceInfo. Connect then opens the transport, builds a Modbus master, wraps it
 * in a ModbusComm and registers every setting and data register with it. ReadChannelInfo reads
 * once to build ChannelInfo entries, and the ReadData overloads poll registers and convert them
 * through ParseChannelValue. WriteData runs the scaling in reverse through ProcessWriteData and
 * encodes the result into register words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.IO.Ports;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Modbus;
using Modbus.Device;
using Modbus.Data;
using Modbus.IO;
using Modbus.Message;
using Modbus.Utility;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using DataType = MelviRix.Modbus.DataType;

namespace MelviRix.Driver
{
    public class MODBUS : IDeviceComm
    {
        /// <summary>
        /// Set by SetConfig to the define file under the executable's Drivers/Modbus folder; while
        /// it is empty, ReadChannelInfo loads nothing and returns false.
        /// </summary>
        private String defineFilePath = "";
        /// <summary>
        /// These defaults hold only until SetConfig parses ExtData; TryParse writes 0 into the
        /// field when its text does not parse.
        /// </summary>
        private byte slaveAddress = 1;
        private int intervalMS = 1000;
        private int timeoutMS = 5000;

        private CommParam _commParam;
        private List<ChannelInfo> _channels;

        /// <summary>
        /// Static, so every driver instance allocates and releases serial ports through the same
        /// manager.
        /// </summary>
        private static SerialPortManager serialPortManager;
        private SerialPort comSerial;
        /// <summary>
        /// Lock object handed out by AllocPort together with the port; it is passed to
        /// ModbusMasterProxy in Connect and cleared with the port in CloseSerialComm.
        /// </summary>
        private Object comSerialLock;
        private TcpClient comTCP;
        private ModbusMaster port;
        private ModbusComm modbusComm;
        /// <summary>
        /// Set only by Connect and Disconnect; every ReadData overload does no I/O and returns
        /// false while it is false.
        /// </summary>
        private bool isConnect;
        private SMRDevice deviceInfo;
        /// <summary>
        /// Maps a group number returned by ModbusComm.CreateBatchReadRegisterGroup to its 1-based
        /// channel numbers; Dictionary.Add throws if the same group number is returned twice.
        /// </summary>
        private Dictionary<int, HashSet<int>> batchReadChGroups = new Dictionary<int,HashSet<int>>();

        /// <summary>
        /// Runs once per process, so the shared port manager exists before any instance connects.
        /// </summary>
        static MODBUS()
        {
            serialPortManager = new SerialPortManager();
        }

        public MODBUS()
        {
        }

        #region IDeviceComm Member
        /// <summary>
        /// Returns false without touching any state but isConnect when SetConfig has not yet
        /// supplied _commParam; unsupported comm types are only logged.
        /// </summary>
        public Boolean Connect(IComm comm, Boolean reconnect)
        {
            Boolean isSuccessful = false;

            if (_commParam != null)
            {
                // A successful connect replaces modbusComm, so group numbers from the previous
                // instance would no longer match; callers must call CreateBatchReadGroup again
                // after each Connect.
                batchReadChGroups.Clear();
                if (_commParam.CommType == CommType.RS232)
                {
                    isSuccessful = OpenSerialComm();
                    if (isSuccessful && comSerial != null)
                    {
                        // Serial links use ASCII framing only for the exact protocol text "ASCII";
                        // any other value gives RTU.
                        if (deviceInfo.protocol == "ASCII")
                        {
                            port = ModbusSerialMaster.CreateAscii(comSerial);
                        }
                        else
                        {
                            port = ModbusSerialMaster.CreateRtu(comSerial);
                        }
                    }

                    if (port != null)
                    {
                        // The proxy receives the shared port lock and a delay that
                        // CalcModbusRtuCommDelay derives from the configured baud rate.
                        modbusComm = new ModbusComm(new ModbusMasterProxy(port, comSerialLock, SerialPortManager.CalcModbusRtuCommDelay(_commParam.RS232.BaudRate)), slaveAddress, deviceInfo.registers, deviceInfo.transTables);

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            String.Format("Succeed to connect device, comm:{0}", _commParam.RS232.Port));
                    }
                    else
                    {
                        this.CloseSerialComm();

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            String.Format("Failed to crate serial modbus RTU in Connect(), comm:{0}", _commParam.RS232.Port));
                    }
                }
                else if (_commParam.CommType == CommType.SOCKET)
                {
                    isSuccessful = OpenTcpComm();
                    if (isSuccessful && comTCP != null)
                    {
                        // On TCP, "ASCII" and "RTU" run serial framing over the socket stream; any
                        // other protocol value, including an unset one, uses Modbus TCP framing.
                        if (deviceInfo.protocol == "ASCII")
                        {
                            port = ModbusSerialMaster.CreateAscii(comTCP);
                        }
                        else if (deviceInfo.protocol == "RTU")
                        {
                            port = ModbusSerialMaster.CreateRtu(comTCP);
                        }
                        else
                        {
                            port = ModbusIpMaster.CreateIp(comTCP);
                        }
                    }

                    if (port != null)
                    {
                        // A TCP client is owned by this instance alone, so the proxy gets no lock
                        // and a zero delay.
                        modbusComm = new ModbusComm(new ModbusMasterProxy(port, null, 0), slaveAddress, deviceInfo.registers, deviceInfo.transTables);

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            String.Format("Succeed to connect device, comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
                    }
                    else
                    {
                        this.CloseTcpComm();

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            String.Format("Failed to crate tcp modbus RTU in Connect(), comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
                        isSuccessful = false;
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                        String.Format("Modbus comm type[{0}] is not supported.", _commParam.CommType));
                }
            }

            isConnect = isSuccessful;

            // Every register must be inserted before InsertModbusRegisterFinished and before the
            // first ReadData: setting registers (unit, decimal point, min, max, alarm setup)
            // first, then value, status and alarm value registers.
            if (isConnect && modbusComm != null)
            {
                InsertSettingRegisters();
                InsertDataRegisters();
                modbusComm.InsertModbusRegisterFinished();
            }

            return isSuccessful;
        }

        /// <summary>
        /// Closes whichever transport the comm type names and always returns true; modbusComm is
        /// kept, but the cleared isConnect stops any further reads.
        /// </summary>
        public Boolean Disconnect(IComm comm)
        {
            if (_commParam.CommType == CommType.RS232)
            {
                CloseSerialComm();

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        String.Format("Succeed to disconnect device, comm:{0}", _commParam.RS232.Port));
            }
            else if (_commParam.CommType == CommType.SOCKET)
            {
                CloseTcpComm();

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        String.Format("Succeed to disconnect device, comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
            }
            port = null;
            isConnect = false;
            return true;
        }

        /// <summary>
        /// Only the interval carries configuration: intervalMS 500 from ExtData gives a 0.5 s
        /// TimeSpan; the other outputs are fixed.
        /// </summary>
        public Boolean ReadBasicInfo(IComm comm, out String serialNo, out TimeSpan interval, out Boolean fifoMode, out Boolean timeCalib)
        {
            serialNo = "";
            interval = new TimeSpan(0,0,0,0,intervalMS);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// Reloads the define file into deviceInfo and does one full read so that channel fields
        /// sourced from device registers hold current values.
        /// </summary>
        public Boolean ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            Boolean isSuccessful = false;
            channels = new List<ChannelInfo>();

            if (defineFilePath.Length > 0)
            {
                DefineFileReader reader = new DefineFileReader();
                isSuccessful = reader.LoadDefineFile(defineFilePath, ref deviceInfo);
                if (isSuccessful)
                {
                    DateTime dataTime;
                    Dictionary<int, List<double>> dataDict;
                    Boolean configChanged;
                    Boolean sessionChanged;
                    // isSuccessful is overwritten here, so the method returns the read result, yet
                    // the channel list below is still built when the read fails.
                    isSuccessful = ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);

                    for (int i = 0; i < deviceInfo.channelNum; i++)
                    {
                        ChannelInfo chInfo = new ChannelInfo();
                        // Channel numbers handed out are 1-based: deviceInfo.channels[0] becomes
                        // channel 1.
                        UpdateChannelInfo(deviceInfo.channels[i], i+1, ref chInfo);
                        channels.Add(chInfo);
                    }
                }
            }
            return isSuccessful;
        }

        /// <summary>
        /// Replaces the list that ParseChannelValue and ProcessWriteData index by position, so
        /// entry i must describe deviceInfo.channels[i].
        /// </summary>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// Reads every inserted register, then converts each channel index that lies within
        /// channelNum, the channels array and _channels. With channelNum 4 but only 3 entries in
        /// _channels, the result holds keys 1 to 3. dataTime is taken before the read starts.
        /// </summary>
        public Boolean ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out Boolean configChanged, out Boolean sessionChanged)
        {
            Boolean isSuccessful = false;
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            if (isConnect)
            {
                isSuccessful = modbusComm.ReadData();

                if (isSuccessful)
                {
                    for (int chIndex = 0; chIndex < deviceInfo.channelNum && deviceInfo.channels != null && chIndex < deviceInfo.channels.Length &&
                        _channels != null && chIndex < _channels.Count; chIndex++)
                    {
                        double value;
                        if (ParseChannelValue(chIndex, out value))
                        {
                            dataDict.Add(chIndex + 1, new List<double>() { value });
                        }
                    }
                }

            }

            return isSuccessful;
        }

        /// <summary>
        /// Reads only the registers tied to the requested channels; numbers past the configured
        /// channel count still read nothing for themselves and add no entry to dataDict.
        /// </summary>
        public Boolean ReadData(IComm comm, HashSet<int> channelNoSet, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out Boolean configChanged, out Boolean sessionChanged)
        {
            Boolean isSuccessful = false;
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            if (isConnect)
            {
                HashSet<String> registerNameSet = GetRelatedRegisterNames(channelNoSet);
                isSuccessful = modbusComm.ReadData(registerNameSet);

                if (isSuccessful)
                {
                    foreach(int chNo in channelNoSet)
                    {
                        double value;
                        if (ParseChannelValue(chNo - 1, out value))
                        {
                            dataDict.Add(chNo, new List<double>() { value });
                        }
                    }
                }

            }

            return isSuccessful;
        }

        /// <summary>
        /// The caller's set is stored by reference, so later changes to it change which channels
        /// ReadData(groupNo) converts.
        /// </summary>
        public Int32 CreateBatchReadGroup(HashSet<int> channelNoSet)
        {
            HashSet<String> registerNameSet = GetRelatedRegisterNames(channelNoSet);
            int groupNo = modbusComm.CreateBatchReadRegisterGroup(registerNameSet);

            batchReadChGroups.Add(groupNo, channelNoSet);

            return groupNo;
        }

        /// <summary>
        /// A group number not created since the last Connect returns false without any I/O.
        /// </summary>
        public Boolean ReadData(IComm comm, Int32 groupNo, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out Boolean configChanged, out Boolean sessionChanged)
        {
            Boolean isSuccessful = false;
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            if (isConnect && batchReadChGroups.ContainsKey(groupNo))
            {
                isSuccessful = modbusComm.ReadData(groupNo);

                if (isSuccessful)
                {
                    foreach (int chNo in batchReadChGroups[groupNo])
                    {
                        double value;
                        if (ParseChannelValue(chNo - 1, out value))
                        {
                            dataDict.Add(chNo, new List<double>() { value });
                        }
                    }
                }

            }

            return isSuccessful;
        }

        /// <summary>
        /// _commParam and _channels are stored even when ExtData is rejected, so Connect can still
        /// run afterwards.
        /// </summary>
        public Boolean SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;

            Boolean isSuccessful = false;
            //_commParam.ExtData parsing
            String[] splitParam = _commParam.ExtData.Split(',');
            // ExtData needs at least four comma-separated fields: define-file name without
            // extension, slave address, interval in ms and timeout in ms. For "Dev1,3,500,2000"
            // the file is Drivers/Modbus/Dev1.xml next to the executable, the slave is 3 and the
            // interval is 500 ms.
            if (splitParam.Length >= 4)
            {
                var driversPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                defineFilePath = Path.Combine(driversPath, "Drivers", "Modbus", splitParam[0]+".xml");

                //define file loading.
                if (File.Exists(defineFilePath))
                {
                    DefineFileReader reader = new DefineFileReader();
                    // The return value reflects only this load; a missing file gives false, but
                    // the numeric fields below are still parsed.
                    isSuccessful = reader.LoadDefineFile(defineFilePath, ref deviceInfo);
                }

                //slave address.
                Byte.TryParse(splitParam[1], out slaveAddress);
                //interval
                Int32.TryParse(splitParam[2], out intervalMS);
                //timeout
                Int32.TryParse(splitParam[3], out timeoutMS);

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        String.Format("DefineFile:{0}, ExtData:{1}", defineFilePath, _commParam.ExtData));
                                      
            }
            return isSuccessful;
        }

        /// <summary>
        /// Lists every XML define file that loads, returning its name without extension and its
        /// port number at the same index of the two arrays. Any exception, such as a missing
        /// folder, ends the scan and keeps the entries gathered so far. Always returns true.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            var driversPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            String modbusDir = Path.Combine(driversPath, "Drivers", "Modbus");
            List<string> deviceNames = new List<string>();
            List<ushort> portNoList = new List<ushort>();
            try
            {
                foreach (String filePath in Directory.GetFiles(modbusDir, "*.xml"))
                {
                    DefineFileReader reader = new DefineFileReader();
                    SMRDevice deviceInfo = new SMRDevice();

                    if (reader.LoadDefineFile(filePath, ref deviceInfo))
                    {
                        deviceNames.Add(Path.GetFileNameWithoutExtension(filePath));
                        portNoList.Add((ushort)deviceInfo.portNo);
                    }
                }
            }
            catch
            {
            }

            devTypes = deviceNames.ToArray();
            portNos = portNoList.ToArray();
            configUrl = "";
            id = 40032;
            return true;
        }

        /// <summary>
        /// Every entry is marked valid; offlineChannels is not examined.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<Boolean> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// Returns the number of registers actually written; channels whose scaling or encoding
        /// fails are skipped, not reported.
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, Double> dataDict)
        {
            int count = 0;
            foreach (var item in dataDict)
            {
                // Dictionary keys are 1-based channel numbers. A channel whose write register
                // name is absent from the register list is skipped.
                int chIndex = item.Key - 1;
                double value = item.Value;
                SMRChannel channel = deviceInfo.channels[chIndex];
                String regName = channel.value.writeValue.registerName;
                SMRRegister reg = deviceInfo.registers.Where(r => r.name == regName).FirstOrDefault();
                if (reg.name == null)
                {
                    continue;
                }

                // ProcessWriteData rescales value in place and returns false for a zero ratio or a
                // failed translation-table lookup.
                if (ProcessWriteData(chIndex, reg.dataType, ref value))
                {
                    ushort[] data = null;
                    // The rescaled double is cast to the register's type; a data type not listed
                    // here leaves data null, so nothing is written.
                    switch(reg.dataType)
                    {
                        case DataType.INT16:
                            data = MODBUS.ConvertDataINT16((Int16)value);
                            break;
                        case DataType.UINT16:
                            data = MODBUS.ConvertDataUINT16((UInt16)value);
                            break;
                        case DataType.INT32_B:
                            data = MODBUS.ConvertDataINT32B((Int32)value);
                            break;
                        case DataType.INT32_L:
                            data = MODBUS.ConvertDataINT32L((Int32)value);
                            break;
                        case DataType.UINT32_B:
                            data = MODBUS.ConvertDataUINT32B((UInt32)value);
                            break;
                        case DataType.UINT32_L:
                            data = MODBUS.ConvertDataUINT32L((UInt32)value);
                            break;
                        case DataType.FLOAT_B:
                            data = MODBUS.ConvertDataFLOATB((float)value);
                            break;
                        case DataType.FLOAT_L:
                            data = MODBUS.ConvertDataFLOATL((float)value);
                            break;
                        case DataType.DOUBLE_B:
                            data = MODBUS.ConvertDataDOUBLEB((double)value);
                            break;
                        case DataType.DOUBLE_L:
                            data = MODBUS.ConvertDataDOUBLEL((double)value);
                            break;                                
                    }

                    // The words go to the register address of the write register, on the slave
                    // address parsed from ExtData.
                    if (data != null && modbusComm.WrtieRegister(slaveAddress, reg.address, data))
                    {
                        count++;
                    }
                }
            }
            return count;
        }
        #endregion

        /// <summary>
        /// Allocates only when no port is held. The comm timeout is passed for both timeout
        /// parameters, and the lock object for the port comes back through the out argument.
        /// </summary>
        private Boolean OpenSerialComm()
        {
            Boolean returnValue = false;
            if (comSerial == null)
            {
                comSerial = serialPortManager.AllocPort(_commParam.RS232.Port,
                    _commParam.RS232.BaudRate,
                    _commParam.RS232.Parity,
                    _commParam.RS232.DataBits,
                    _commParam.RS232.StopBits,
                    _commParam.RS232.Handshake,
                    _commParam.Timeout,
                    _commParam.Timeout,
                    out comSerialLock);

                returnValue = (comSerial != null);
                if (!returnValue)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                        String.Format("Failed to alloc serial port. Comm:{0}.", _commParam.RS232.Port));
                }
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                String.Format("Alloc serial port. Comm:{0}, Result:{1}", _commParam.RS232.Port, returnValue));

            return returnValue;
        }

        /// <summary>
        /// Exceptions from releasing are swallowed so disconnect always completes; the release is
        /// logged even when no port was held.
        /// </summary>
        private void CloseSerialComm()
        {
            try
            {
                if (comSerial != null)
                {
                    serialPortManager.ReleasePort(comSerial);
                    comSerial = null;
                    comSerialLock = null;
                }
            }
            catch
            {
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    String.Format("Release serial port. Comm:{0}", _commParam.RS232.Port));
        }

        /// <summary>
        /// TcpClient.Connect blocks until the connection succeeds or throws, and both socket
        /// timeouts are set in milliseconds from the comm timeout.
        /// </summary>
        private Boolean OpenTcpComm()
        {
            Boolean returnValue = false;
            if (comTCP == null)
            {
                try
                {
                    comTCP = new TcpClient();
                    comTCP.Connect(_commParam.Ethernet.Host, (int)_commParam.Ethernet.Port);
                    comTCP.SendTimeout = _commParam.Timeout;
                    comTCP.ReceiveTimeout = _commParam.Timeout;
                    Thread.Sleep(100);

                    returnValue = true;
                }
                catch (Exception ex)
                {
                    // Reset to null so that the next Connect attempts a fresh connection instead
                    // of reusing a failed client.
                    comTCP = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                        String.Format("Failed to open tcp port. Comm:{0}:{1}, Exception:{2}", _commParam.Ethernet.Host, _commParam.Ethernet.Port, ex.Message));
                }
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                String.Format("Open tcp port. Comm:{0}:{1}, Result:{2}", _commParam.Ethernet.Host, _commParam.Ethernet.Port, returnValue));

            return returnValue;
        }

        /// <summary>
        /// Close exceptions are swallowed and the field is cleared, so a later OpenTcpComm creates
        /// a new client.
        /// </summary>
        private void CloseTcpComm()
        {
            try
            {
                if (comTCP != null)
                {
                    comTCP.Close();
                    comTCP = null;
                }
            }
            catch
            {
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    String.Format("Close tcp port. Comm:{0}:{1}", _commParam.Ethernet.Host, _commParam.Ethernet.Port));
        }

        /// <summary>
        /// Each field is taken from its device register when the define file marks that register
        /// used, and otherwise from the define file's default.
        /// </summary>
        private void UpdateChannelInfo(SMRChannel channel, int chNo, ref ChannelInfo chInfo)
        {
            chInfo.type = (short)MelviRix.Data.Core.ChannelType.Modbus;
            chInfo.no = chNo;
            if (IsModbusValueUsed(channel.init.unit))
            {
                modbusComm.GetModbusStrValue(channel.init.unit, ref chInfo.unit);
            }
            else
            {
                chInfo.unit = channel.unit;
            }
            chInfo.tagNo = channel.name;
            chInfo.tagComment = channel.name;
            chInfo.decimalPoint = (IsModbusValueUsed(channel.init.deciPos) ? modbusComm.GetModbusLongValue(channel.init.deciPos) : channel.deciPos);
            // The decimal point is clamped to 0..5: a register value of 7 gives 5 and -1 gives 0.
            // The clamped value then scales min, max and the alarm values.
            if (chInfo.decimalPoint > 5)
            {
                chInfo.decimalPoint = 5;
            }
            else if (chInfo.decimalPoint < 0)
            {
                chInfo.decimalPoint = 0;
            }
            double min = IsModbusValueUsed(channel.init.min) ? modbusComm.GetModbusDoubleValue(channel.init.min, chInfo.decimalPoint) : channel.min;
            double max = IsModbusValueUsed(channel.init.max) ? modbusComm.GetModbusDoubleValue(channel.init.max, chInfo.decimalPoint) : channel.max;
            // Display, original and range limits all start equal to the same min and max.
            chInfo.min = chInfo.origMin = chInfo.rangeMin = min;
            chInfo.max = chInfo.origMax = chInfo.rangeMax = max;

            // The loop stops at the smaller of alarmNum and the alarm array length.
            for (int alarmIndex = 0; alarmIndex < channel.alarmNum && channel.alarms != null && alarmIndex < channel.alarms.Length; alarmIndex++)
            {
                if (IsModbusValueUsed(channel.alarms[alarmIndex].type))
                {
                    string type = "";
                    modbusComm.GetModbusStrValue(channel.alarms[alarmIndex].type, ref type);
                    chInfo.alarmTypes[alarmIndex] = (short)ModbusSettingConvertor.ConvertAlarmType(type);
                }
                else
                {
                    // Without a used type register, the alarm type comes from the define file's
                    // default type through the same converter.
                    chInfo.alarmTypes[alarmIndex] = (short)ModbusSettingConvertor.ConvertAlarmType(channel.alarms[alarmIndex].defaultType);
                }

                chInfo.alarmValues[alarmIndex] = IsModbusValueUsed(channel.alarms[alarmIndex].setValue) ? modbusComm.GetModbusDoubleValue(channel.alarms[alarmIndex].setValue, chInfo.decimalPoint) : channel.alarms[alarmIndex].defaultSetValue;
            }
        }

        /// <summary>
        /// Iterates the whole channels array, not just channelNum entries, and inserts each
        /// channel's init and alarm setting registers.
        /// </summary>
        private void InsertSettingRegisters()
        {
            if (deviceInfo.channelNum > 0 && deviceInfo.channels != null)
            {
                foreach (SMRChannel channel in deviceInfo.channels)
                {
                    InsertChannelInitSettingRegisters(channel.init);
                    for (int alarmIndex = 0; alarmIndex < channel.alarmNum && channel.alarms != null && alarmIndex < channel.alarms.Length; alarmIndex++)
                    {
                        InsertChannelAlarmRegisters(channel.alarms[alarmIndex]);
                    }
                }
            }
        }

        private void InsertChannelAlarmRegisters(SMRChannelAlarm alarm)
        {
            modbusComm.InsertModbusRegister(alarm.type);
            modbusComm.InsertModbusRegister(alarm.setValue);
        }

        private void InsertChannelInitSettingRegisters(SMRChannelInitSetting initSetting)
        {
            modbusComm.InsertModbusRegister(initSetting.deciPos);
            modbusComm.InsertModbusRegister(initSetting.min);
            modbusComm.InsertModbusRegister(initSetting.max);
            modbusComm.InsertModbusRegister(initSetting.unit);
        }

        /// <summary>
        /// Unlike InsertSettingRegisters, this stops at channelNum, inserting only the value and
        /// status registers of configured channels.
        /// </summary>
        private void InsertDataRegisters()
        {
            for (int chIndex = 0; chIndex < deviceInfo.channelNum && deviceInfo.channels != null && chIndex < deviceInfo.channels.Length; chIndex++)
            {
                InsertChannelValueRegisters(deviceInfo.channels[chIndex].value, deviceInfo.channels[chIndex].alarmNum, deviceInfo.channels[chIndex].alarms);
            }
        }

        private void InsertChannelValueRegisters(SMRChannelValue value, int alarmNum, SMRChannelAlarm[] alarms)
        {
            modbusComm.InsertModbusRegister(value.value);
            modbusComm.InsertModbusRegister(value.dataError);
            modbusComm.InsertModbusRegister(value.adError);
            modbusComm.InsertModbusRegister(value.plusOver);
            modbusComm.InsertModbusRegister(value.minusOver);
            modbusComm.InsertModbusRegister(value.burnoutType);
            modbusComm.InsertModbusRegister(value.burnoutValue);

            if (alarms != null)
            {
                // Every alarm value register in the array is inserted, regardless of alarmNum.
                for (int alarmIndex = 0; alarmIndex < alarms.Length; alarmIndex++)
                {
                    modbusComm.InsertModbusRegister(alarms[alarmIndex].value);
                }
            }
        }

        /// <summary>
        /// Builds a 16-bit status: the high byte holds one DataStatus and the low byte holds alarm
        /// bits. Status checks run in priority order, data or A/D error, then burnout, then plus
        /// over, then minus over, and the first used register with a value above zero wins.
        /// </summary>
        private UInt16 GetChannelDataSts(SMRChannel channel, Int64 alarmNum, short[] alarmTypes)
        {
            DataStatus dataSts = DataStatus.Normal;
            if ((IsModbusValueUsed(channel.value.dataError) && modbusComm.GetModbusLongValue(channel.value.dataError) > 0) ||
                (IsModbusValueUsed(channel.value.adError) && modbusComm.GetModbusLongValue(channel.value.adError) > 0))
            {
                dataSts = DataStatus.Fail;
            }
            else if (IsModbusValueUsed(channel.value.burnoutValue) && modbusComm.GetModbusLongValue(channel.value.burnoutValue) > 0)
            {
                dataSts = DataStatus.Burnt_Out;
            }
            else if (IsModbusValueUsed(channel.value.plusOver) && modbusComm.GetModbusLongValue(channel.value.plusOver) > 0)
            {
                dataSts = DataStatus.Top_Over;
            }
            else if (IsModbusValueUsed(channel.value.minusOver) && modbusComm.GetModbusLongValue(channel.value.minusOver) > 0)
            {
                dataSts = DataStatus.Bottom_Over;
            }

            UInt16 status = (UInt16)dataSts;

            status <<= 8;

            // Alarm i maps to alarmSts[i], so the first four alarms use bits 1, 2, 4 and 8.
            UInt16[] alarmSts = { 1, 2, 4, 8 };
            for (int i = 0; i < alarmNum; i++)
            {
                UInt16 oldSts = status;
                int currentSts;
                // An alarm bit is set only when its value register is used, its alarm type is not
                // 0 and the register reads above zero. With Top_Over and alarms 1 and 3 active,
                // the status is (Top_Over << 8) | 5.
                if (IsModbusValueUsed(channel.alarms[i].value) && alarmTypes[i] != 0 && modbusComm.GetModbusLongValue(channel.alarms[i].value) > 0)
                {
                    currentSts = (int)alarmSts[i];
                }
                else
                {
                    currentSts = 0;
                }
                status = (UInt16)(oldSts | currentSts);
            }

            return status;
        }

        private static Boolean IsModbusValueUsed(SMRMODBUSValue value)
        {
            return value.used;
        }

        /// <summary>
        /// Reverses the channel scaling from ParseChannelValue, value = ratio * raw + offset, into
        /// a raw register value. A zero ratio returns false so nothing is written.
        /// </summary>
        private bool ProcessWriteData(int chIndex, Int64 dataType, ref double value)
        {
            bool retValue = true;
            SMRChannel channel = deviceInfo.channels[chIndex];
            String regName = channel.value.writeValue.registerName;
            SMRRegister reg = deviceInfo.registers.Where(r => r.name == regName).FirstOrDefault();

            // Uses the define file's deciPos, not the possibly register-sourced decimalPoint in
            // ChannelInfo.
            int deciPos = channel.deciPos;
            double ratio = channel.ratio;
            double offset = channel.offset;

            if (ratio != 0)
            {
                if (dataType == DataType.FLOAT_B || dataType == DataType.FLOAT_L)
                {
                    // Float registers take the unscaled quotient with no decimal shift.
                    value = (value - offset) / ratio;
                }
                else
                {
                    // With ratio 2, offset 10, deciPos 1 and value 30, this gives (30 - 10) * 10 /
                    // 2 = 100.
                    value = (value - offset) * Math.Pow(10, deciPos) / ratio;
                    // Rounded for the integer casts that follow; double registers keep the fraction.
                    if (dataType != DataType.DOUBLE_B && dataType != DataType.DOUBLE_L)
                    {
                        value = Math.Round(value, MidpointRounding.AwayFromZero);
                    }

                    //translation table.
                    string regTable = channel.value.value.transTableName;
                    // Thermocouple channels with a named translation table swap the rounded value
                    // for the table's source entry; no match returns false and the write is
                    // skipped.
                    if ((_channels[chIndex].type & (int)ChannelType.Tc) == (int)ChannelType.Tc &&
                        !String.IsNullOrEmpty(regTable))
                    {
                        int newValue = 0;
                        retValue = GetRegValueFromTransTable(deviceInfo.transTables, regTable, (int)value, out newValue);
                        if (retValue)
                        {
                            value = newValue;
                        }
                    }
                }
            }
            else
            {
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Looks up a value in reverse: the first table with a matching name and an INT16 target
        /// type is searched for a `to` entry equal to the value's decimal text. For toValue 25, a
        /// to[2] of "25" returns from[2]. Both loops stop at the first match, and false leaves
        /// fromValue at 0.
        /// </summary>
        private static Boolean GetRegValueFromTransTable(SMRTransTable[] tables, String transName, int toValue, out int fromValue)
        {
            Boolean result = false;
            fromValue = 0;

            if (tables != null)
            {
                for (int table = 0; table < tables.Length && !result; table++)
                {
                    if (tables[table].transTable == transName && tables[table].toDataType == DataType.INT16)
                    {
                        String valueStr = toValue.ToString();
                        for (int i = 0; i < tables[table].to.Length && !result; i++)
                        {
                            if (tables[table].to[i] == valueStr)
                            {
                                fromValue = tables[table].from[i];
                                result = true;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reinterprets the bits, so -1 becomes the word 0xFFFF.
        /// </summary>
        private static ushort[] ConvertDataINT16(Int16 value)
        {
            UInt16 datum = BitConverter.ToUInt16(BitConverter.GetBytes(value), 0);
            return new UInt16[] { datum };
        }

        private static ushort[] ConvertDataUINT16(UInt16 value)
        {
            return new UInt16[] { value };
        }

        /// <summary>
        /// BitConverter uses host byte order. On a little-endian host the _L converters put the low
        /// word first and the _B converters the high word first: 0x12345678 gives {0x5678, 0x1234}
        /// here and {0x1234, 0x5678} in ConvertDataINT32B.
        /// </summary>
        private static ushort[] ConvertDataINT32L(Int32 value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 0);
            UInt16 datum2 = BitConverter.ToUInt16(data, 2);
            return new UInt16[] { datum1, datum2 };
        }

        private static ushort[] ConvertDataINT32B(Int32 value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 2);
            UInt16 datum2 = BitConverter.ToUInt16(data, 0);
            return new UInt16[] { datum1, datum2 };
        }

        private static ushort[] ConvertDataUINT32L(UInt32 value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 0);
            UInt16 datum2 = BitConverter.ToUInt16(data, 2);
            return new UInt16[] { datum1, datum2 };
        }

        private static ushort[] ConvertDataUINT32B(UInt32 value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 2);
            UInt16 datum2 = BitConverter.ToUInt16(data, 0);
            return new UInt16[] { datum1, datum2 };
        }

        /// <summary>
        /// Float and double words are split from the IEEE 754 bytes, in the same word order as the
        /// integer converters.
        /// </summary>
        private static ushort[] ConvertDataFLOATL(float value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 0);
            UInt16 datum2 = BitConverter.ToUInt16(data, 2);
            return new UInt16[] { datum1, datum2 };
        }
        
        private static ushort[] ConvertDataFLOATB(float value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 2);
            UInt16 datum2 = BitConverter.ToUInt16(data, 0);
            return new UInt16[] { datum1, datum2 };
        }

        private static ushort[] ConvertDataDOUBLEL(double value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 0);
            UInt16 datum2 = BitConverter.ToUInt16(data, 2);
            UInt16 datum3 = BitConverter.ToUInt16(data, 4);
            UInt16 datum4 = BitConverter.ToUInt16(data, 6);
            return new UInt16[] { datum1, datum2, datum3, datum4 };
        }

        /// <summary>
        /// The four words are reversed relative to ConvertDataDOUBLEL, so the most significant word
        /// is sent first on a little-endian host.
        /// </summary>
        private static ushort[] ConvertDataDOUBLEB(double value)
        {
            Byte[] data = BitConverter.GetBytes(value);
            UInt16 datum1 = BitConverter.ToUInt16(data, 6);
            UInt16 datum2 = BitConverter.ToUInt16(data, 4);
            UInt16 datum3 = BitConverter.ToUInt16(data, 2);
            UInt16 datum4 = BitConverter.ToUInt16(data, 0);
            return new UInt16[] { datum1, datum2, datum3, datum4 };
        }

        /// <summary>
        /// Returns true for any channel index within the bounds below, even when the status
        /// replaces the value; only an out-of-range index gives false.
        /// </summary>
        private Boolean ParseChannelValue(int chIndex, out double value)
        {
            value = 0;
            Boolean isSuccessful = false;

            if (chIndex < deviceInfo.channelNum && deviceInfo.channels != null && chIndex < deviceInfo.channels.Length &&
                _channels != null && chIndex < _channels.Count)
            {
                //interpret data status
                UInt16 status = GetChannelDataSts(deviceInfo.channels[chIndex], deviceInfo.channels[chIndex].alarmNum, _channels[chIndex].alarmTypes);

                //convert Modbus value to double value
                value = (IsModbusValueUsed(deviceInfo.channels[chIndex].value.value) ? modbusComm.GetModbusDoubleValue(deviceInfo.channels[chIndex].value.value, _channels[chIndex].decimalPoint) : 0);
                //adjust by ratio(mutiplication), offset(addition)
                value = deviceInfo.channels[chIndex].ratio * value + deviceInfo.channels[chIndex].offset;

                // Only the high status byte is consulted here; the alarm bits in the low byte do
                // not affect the value.
                DataStatus dataSts = (DataStatus)(status >> 8);

                //check status result
                if (dataSts == DataStatus.Top_Over)
                {
                    // Over-range and failure states are reported through sentinel values:
                    // MaxValue, MinValue or NaN.
                    value = Double.MaxValue;
                }
                else if (dataSts == DataStatus.Bottom_Over)
                {
                    value = Double.MinValue;
                }
                else if (dataSts == DataStatus.Fail || dataSts == DataStatus.Burnt_Out)
                {
                    value = Double.NaN;
                }

                isSuccessful = true;
            }

            return isSuccessful;
        }


        /// <summary>
        /// Gathers the register names that a channel read needs: its value and error, burnout and
        /// over-range registers plus every alarm value register. Channel numbers outside the array
        /// are skipped, and the set removes shared names.
        /// </summary>
        private HashSet<String> GetRelatedRegisterNames(HashSet<int> chNoSet)
        {
            HashSet<String> nameSet = new HashSet<String>();

            foreach (int chNo in chNoSet)
            {
                int chIndex = chNo - 1;
                if (chIndex >= 0 && chIndex < deviceInfo.channels.Length)
                {
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.value);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.adError);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.burnoutValue);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.dataError);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.minusOver);
                    AddRelatedRegisterName(nameSet, deviceInfo.channels[chIndex].value.plusOver);
                    foreach (var item in deviceInfo.channels[chIndex].alarms)
                    {
                        AddRelatedRegisterName(nameSet, item.value);
                    }
                }
            }

            return nameSet;
        }

        private void AddRelatedRegisterName(HashSet<string> nameSet, SMRMODBUSValue value)
        {
            String name = GetRelatedRegisterName(value);
            if (!String.IsNullOrEmpty(name))
            {
                nameSet.Add(name);
            }
        }

        /// <summary>
        /// Unused registers yield null, and AddRelatedRegisterName drops null and empty names, so
        /// no blank name reaches ModbusComm.
        /// </summary>
        private String GetRelatedRegisterName(SMRMODBUSValue value)
        {
            if (value.used)
            {
                return value.registerName;
            }
            return null;
        }
    }
}
