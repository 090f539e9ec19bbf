/*
 * Drives one VZ20X unit over Modbus TCP through an IComm link. Each public method builds a request
 * with ModbusProtocol, sends it, reads the 7-byte MBAP header, checks the transaction ID, reads
 * the remaining bytes into a 512-byte receive buffer and decodes them. Login, Logout and SetTime
 * write registers, while ReadSerialNo, ReadInterval, GetTime and ReadChInfo read them, some
 * through the shared helpers SendBuf and ReadBuf. SendGetData and SendAction use function codes 71
 * and 70. The transaction counter and receive buffer are shared by all calls, so one call must
 * finish before the next starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using MelviRix.Log;
using MelviRix.WDFFileAccess;


namespace MelviRix.Driver.VZ
{
    class VZ20XModbusTCP
    {
        /// <summary>
        /// The unit ID is placed in the header of every request this instance builds.
        /// </summary>
        public VZ20XModbusTCP(byte unitID, IComm comm)
        {
            _unitID = unitID;
            _comm = comm;
        }

        /// <summary>
        /// Writes the user name to register 500 and the password to register 510. Each is sent as
        /// 18 ASCII bytes (9 registers), padded with zeros, and longer strings are cut to 18 bytes.
        /// </summary>
        public bool Login(string userName, string password) 
        {
            byte[] userBytes = Encoding.ASCII.GetBytes(userName);
            byte[] passwordBytes = Encoding.ASCII.GetBytes(password);

            byte[] userBuf = new byte[18];
            byte[] passBuf = new byte[18];

            for (int i = 0; i < 18; i++) 
            {
                userBuf[i] = 0;
            }

            for (int i = 0; i < 18; i++)
            {
                passBuf[i] = 0;
            }

            Array.Copy(userBytes, userBuf, Math.Min(userBytes.Length, userBuf.Length));
            Array.Copy(passwordBytes, passBuf, Math.Min(passwordBytes.Length, passBuf.Length));

            bool ret = SendBuf(500, userBuf);
            if (ret) 
            {
                // The password is sent only if the user-name write succeeded.
                ret = SendBuf(510, passBuf);
            }

            return ret;
        }

        /// <summary>
        /// Writes 18 zero bytes (9 registers) at register 500; the password registers at 510 are
        /// not touched.
        /// </summary>
        public bool Logout() 
        {
            byte[] userBuf = new byte[18];

            for (int i = 0; i < 18; i++)
            {
                userBuf[i] = 0;
            }

            return SendBuf(500, userBuf);
        }

        //전원을 켠상태에서 시리얼넘버를 읽도록 한다.
        public bool ReadSerialNo(out string serialNo)
        {
            serialNo = "";

            // Requests 6 holding registers (12 bytes) starting at 0x1590.
            byte[] packet = ModbusProtocol.MakeReqReadPacket(_unitID, 0x1590, 6, ++transID);
            bool ret = _comm.Send(packet, packet.Length);
            if (ret)
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
            if (ret)
            {
                MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                // A reply with a different transaction ID fails the call without its body being
                // read.
                ret = (packetHeader.TransactionId == transID);
                // A length field of zero skips decoding and leaves ret true, so the call succeeds
                // with an empty serial number.
                if (ret && packetHeader.byteNum > 0)
                {
                    // The unit ID is already read, so byteNum - 1 body bytes remain;
                    // IsValidBodyLength keeps them within the 505 bytes after the header.
                    ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    if (ret)
                    {
                        // In a normal reply, byte 7 holds the function code, byte 8 the data byte
                        // count, and the data starts at byte 9.
                        if (packetHeader.byteNum > 3 && _recvBuffer[7] == (byte)Functions.RdHoldingReg)
                        {
                            byte byteNum = _recvBuffer[8];
                            byte[] buf = new byte[byteNum];

                            Array.Copy(_recvBuffer, 9, buf, 0, byteNum);
                            // ASCII
                            serialNo = Encoding.ASCII.GetString(buf);
                            // Spaces and NUL padding are removed from both ends.
                            serialNo = serialNo.Trim(new char[] { ' ', '\0' });
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == ((byte)Functions.RdHoldingReg | (byte)Functions.ErrorBit))
                        {
                            // An exception reply is 3 bytes by the length field (unit ID, function
                            // code with bit 7 set, exception code at byte 8), and it fails the
                            // call.
                            byte exceptionCode = _recvBuffer[8];
                            ret = false;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// VZ 장비에서 유효한 데이터를 가져오기 위한 대기 시간 값을 읽어온다.
        /// </summary>
        /// <param name="interval">읽어들인 대기시간</param>
        /// <returns>성공 : true, 실패 : false</returns>
        public bool ReadInterval(out TimeSpan interval)
        {
            byte[] buf = null;
            // Reads the single register at 6800, whose code GetInterval maps to a wait time.
            bool ret = ReadBuf(6800, 1, out buf);
            // The length check also rejects a read that succeeded with no body, where buf is still
            // null.
            if (ret && buf != null && buf.Length == 2)
            {
                // The register's byte order is swapped before the code is looked up.
                int value = EndianConvertor.Convert(BitConverter.ToUInt16(buf, 0));
                interval = GetInterval(value);
            }
            else
            {
                // On any failure the caller still gets a 1-second interval along with false.
                interval = new TimeSpan(0, 0, 1);
                ret = false;
            }

            return ret;
        }

        public bool SetTime(DateTime time)
        {
            // Milliseconds since 1970-01-01, using the DateTime as given without looking at its
            // Kind; for example, 1970-01-01 00:00:01 gives 1000.
            TimeSpan span = time - new DateTime(1970, 1, 1);
            // The byte-swapped 64-bit count fills 8 bytes, which is 4 registers.
            byte[] buf = BitConverter.GetBytes(EndianConvertor.Convert((long)span.TotalMilliseconds));

            // Written at register 0. The reply must echo start register 0 and a count of 4,
            // checked at bytes 8–9 and 10–11.
            byte[] packet = ModbusProtocol.MakeReqWritePacket(_unitID, 0, 4, buf, ++transID);
            bool ret = _comm.Send(packet, packet.Length);
            if (ret)
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
            if (ret)
            {
                MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                ret = (packetHeader.TransactionId == transID);
                if (ret && packetHeader.byteNum > 0)
                {
                    ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    if (ret)
                    {
                        if (packetHeader.byteNum > 3 && _recvBuffer[7] == (byte)Functions.WritMultiRegs)
                        {
                            UInt16 seratNo = EndianConvertor.Convert(BitConverter.ToUInt16(_recvBuffer, 8));
                            UInt16 wroteNum = EndianConvertor.Convert(BitConverter.ToUInt16(_recvBuffer, 10));
                            ret = (seratNo == 0 && wroteNum == 4);
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == ((byte)Functions.WritMultiRegs | (byte)Functions.ErrorBit))
                        {
                            byte exceptionCode = _recvBuffer[8];
                            ret = false;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }

            return ret;
        }

        public bool GetTime(out DateTime time) 
        {
            // If the read fails, time stays at 1970-01-01.
            time = new DateTime(1970, 1, 1);
            byte[] buf = null;
            // Reads 4 registers (8 bytes) from register 4; ToInt64 needs at least 8 bytes in buf.
            bool ret = ReadBuf(4, 4, out buf);
            if (ret && buf != null)
            {
                long msec = BitConverter.ToInt64(buf, 0);
                // big-endian <-> little-endian
                msec = EndianConvertor.Convert(msec);

                time = time.AddMilliseconds(msec);
            }

            return ret;
        }

        public bool ReadChInfos(out List<ChInfoBlock> chBlocks) 
        {
            chBlocks = new List<ChInfoBlock>();

            bool ret = true;
            // Reads channels 1 to 8 in order and stops at the first failure, so the list holds
            // only the channels read before it.
            for (int chNo=0; chNo<8 && ret; chNo++)
            {
                ChInfoBlock chBlock;
                ret = ReadChInfo(chNo + 1, out chBlock);
                if (ret == true)
                {
                    chBlocks.Add(chBlock);
                }
            }

            return ret;
        }

        public bool ReadChInfo(int chNo, out ChInfoBlock chBlock)
        {
            chBlock = new ChInfoBlock();

            // Each channel's block starts 100 registers after the previous one, so channel 1 is at
            // 6010 and channel 8 at 6710. 13 registers are read, which is 26 bytes.
            byte[] packet = ModbusProtocol.MakeReqReadPacket(_unitID, (UInt16)(6010 + (chNo - 1) * 100), 13, ++transID);
            bool ret = _comm.Send(packet, packet.Length);
            if (ret)
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
            if (ret)
            {
                MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                ret = (packetHeader.TransactionId == transID);
                if (ret && packetHeader.byteNum > 0)
                {
                    ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    if (ret)
                    {
                        if (packetHeader.byteNum > 3 && _recvBuffer[7] == (byte)Functions.RdHoldingReg)
                        {
                            // 0x1A = 26 bytes, the packed size of ChInfoBlock (one Int16, four
                            // Int32, four Int16); any other byte count fails.
                            if (_recvBuffer[8] == 0x1A)
                            {
                                chBlock = StructBytesConvertor.BytesToStruct<ChInfoBlock>(_recvBuffer, 9);
                                // The struct is copied raw from byte 9, then the byte order of its
                                // fields is converted.
                                EndianConvertor.Convert(ref chBlock);
                            }
                            else
                            {
                                ret = false;
                            }
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == ((byte)Functions.RdHoldingReg | (byte)Functions.ErrorBit))
                        {
                            byte exceptionCode = _recvBuffer[8];
                            ret = false;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            return ret;
        }

        //기능코드 0-82의 전송
        public bool SendGetData(GetDataType dataType, out DataBlock[] packets, out UInt16 unitStatus, out bool lossData)
        {
            // packets stays null unless records arrive, and unitStatus and lossData keep 0 and
            // false unless the reply sets them.
            packets = null;
            unitStatus = 0;
            lossData = false;

            byte[] packet = ModbusProtocol.MakeReqGetDataPacket(_unitID, dataType, ++transID);
            bool ret = _comm.Send(packet, packet.Length);
            //수신 2
            if (ret)
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
            if (ret) //수신 3
            {
                MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                ret = (packetHeader.TransactionId == transID);
                if (ret && packetHeader.byteNum > 0)
                {
                    ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    if (ret)
                    {
                        // A reply with data has a status byte at 8, then whole 62-byte DataBlock
                        // records from byte 9, then a 2-byte unit status.
                        if (packetHeader.byteNum > 3 && _recvBuffer[7] == (byte)Functions.SendCommonData)
                        {
                            byte getDataResult = _recvBuffer[8];
                            // A status other than None leaves packets null and unitStatus 0 but
                            // still returns true.
                            if (getDataResult == (byte)GetDataStatus.None)
                            {
                                // For example, byteNum 129 gives dataCnt 125 and 125 / 62 = 2
                                // records; integer division drops any leftover bytes.
                                int dataCnt = packetHeader.byteNum - 2 - 2/*getDataResult+Unit_Status*/;
                                
                                // 패킷 수
                                int dataPackNum = dataCnt / (10 + 12 + 4 * 8 + 8);
                                if (dataPackNum > 0)
                                {
                                    // 데이터가 있을 경우
                                    packets = new DataBlock[dataPackNum];
                                    for (int i = 0; i < dataPackNum; i++)
                                    {
                                        // Record i starts at byte 9 + 62 × i, and the byte order
                                        // of each record's fields is converted after the copy.
                                        packets[i] = StructBytesConvertor.BytesToStruct<DataBlock>(_recvBuffer, 9 + i * (10 + 12 + 4 * 8 + 8));
                                        EndianConvertor.Convert(ref packets[i]);
                                    }
                                }

                                // The unit status follows the last record: at 9 + 124 = 133 for 2
                                // records, or at byte 9 when there are none.
                                int unitStatusIdx = 9 + dataPackNum * (10 + 12 + 4 * 8 + 8);
                                unitStatus = EndianConvertor.Convert(BitConverter.ToUInt16(_recvBuffer, unitStatusIdx));
                            }
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == (byte)Functions.SendCommonData)
                        {
                            // A 3-byte reply with the plain function code carries only a status
                            // byte. No records are returned, ret stays true, and lossData is set
                            // when the status is LossData.
                            GetDataStatus c = (GetDataStatus)_recvBuffer[8];
                            System.Threading.Thread.Sleep(1);

                            lossData = c == GetDataStatus.LossData;
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == ((byte)Functions.SendCommonData | (byte)Functions.ErrorBit))
                        {
                            // In an exception reply, byte 8 is logged as a FuncErrorCode and the
                            // call fails.
                            FuncErrorCode code = (FuncErrorCode)_recvBuffer[8];
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("SendGetData error: {0}", code));
                            ret = false;
                        }
                        else
                        {
                            // Any other reply shape is logged with its length and fails.
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("SendGetData recv error, byteNum: {0}", packetHeader.byteNum));
                            ret = false;
                        }
                    }
                }
            }
            return ret;
        }

        // 측정을 시작 또는 정지하는 명령을 전송한다.
        public bool SendAction(ActionType action)
        {
            // Here a header with length zero fails through IsValidBodyLength, whereas the other
            // methods return true in that case.
            bool ret = false;
            byte[] packet = ModbusProtocol.MakeReqActionPacket(_unitID, action, ++transID);
            if (_comm.Send(packet, packet.Length))
            {
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
                if (ret)
                {
                    MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                    ret = (packetHeader.TransactionId == transID);
                    if (ret)
                    {
                        ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    }
                    if (ret)
                    {
                        // The reply echoes the action at bytes 8–9. Success needs function code 70
                        // and the same action, so an exception reply (70 | 0x80) fails.
                        ActionType recvAction = (ActionType)EndianConvertor.Convert(BitConverter.ToUInt16(_recvBuffer, 8));
                        ret = _recvBuffer[7] == (byte)Functions.Act && action == recvAction;
                    }
                }
            }

            return ret;
        }

        public bool SendBuf(UInt16 startRegister, byte[] buf)
        {

            // The register count is buf.Length / 2 rounded down; for example, Login's 18-byte
            // buffers give 9 registers.
            byte[] packet = ModbusProtocol.MakeReqWritePacket(_unitID, startRegister, (UInt16)(buf.Length/2), buf, ++transID);
            bool ret = _comm.Send(packet, packet.Length);
            if (ret)
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
            if (ret)
            {
                MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                ret = (packetHeader.TransactionId == transID);
                if (ret && packetHeader.byteNum > 0)
                {
                    ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    if (ret)
                    {
                        if (packetHeader.byteNum > 3 && _recvBuffer[7] == (byte)Functions.WritMultiRegs)
                        {
                            UInt16 seratNo = EndianConvertor.Convert(BitConverter.ToUInt16(_recvBuffer, 8));
                            UInt16 wroteNum = EndianConvertor.Convert(BitConverter.ToUInt16(_recvBuffer, 10));
                            // The write counts as done only when the reply echoes the same start
                            // register and register count.
                            ret = (seratNo == startRegister && wroteNum == buf.Length / 2);
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == ((byte)Functions.WritMultiRegs | (byte)Functions.ErrorBit))
                        {
                            byte exceptionCode = _recvBuffer[8];
                            ret = false;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Generic holding-register read that returns as many data bytes as the reply states at
        /// byte 8. buf stays null on an exception reply, and also when the header length is zero,
        /// which still returns true.
        /// </summary>
        public bool ReadBuf(ushort startRegister, ushort regNum, out byte[] buf)
        {
            buf = null;
            byte[] packet = ModbusProtocol.MakeReqReadPacket(_unitID, startRegister, regNum, ++transID);
            bool ret = _comm.Send(packet, packet.Length);
            if (ret)
                ret = _comm.Receive(_recvBuffer, 0, 7/*Modbus TCP Header길이*/);
            if (ret)
            {
                MBAPHeader packetHeader = ModbusProtocol.ParsePacketHeader(_recvBuffer);
                ret = (packetHeader.TransactionId == transID);
                if (ret && packetHeader.byteNum > 0)
                {
                    ret = IsValidBodyLength(packetHeader) && _comm.Receive(_recvBuffer, 7, packetHeader.byteNum - 1);
                    if (ret)
                    {
                        if (packetHeader.byteNum > 3 && _recvBuffer[7] == (byte)Functions.RdHoldingReg)
                        {
                            byte byteNum = _recvBuffer[8];
                            buf = new byte[byteNum];

                            Array.Copy(_recvBuffer, 9, buf, 0, byteNum);
                        }
                        else if (packetHeader.byteNum == 3 && _recvBuffer[7] == ((byte)Functions.RdHoldingReg | (byte)Functions.ErrorBit))
                        {
                            byte exceptionCode = _recvBuffer[8];
                            ret = false;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }

            return ret;
        }

        #region private members
        /// <summary>
        /// The body after the 7-byte header is byteNum - 1 bytes and must fit in the rest of the
        /// 512-byte buffer: byteNum 506 passes, while 507 and 0 fail.
        /// </summary>
        private bool IsValidBodyLength(MBAPHeader header)
        {
            return header.byteNum > 0 && header.byteNum - 1 <= _recvBuffer.Length - 7;
        }

        /// <summary>
        /// Maps the register code to a wait: 0 gives 1 ms, 1 gives 10 ms, 2 gives 50 ms, and any
        /// other value gives 100 ms.
        /// </summary>
        private static TimeSpan GetInterval(int intervalType) 
        {
            TimeSpan ret = new TimeSpan();
            switch (intervalType)
            {
                case 0x00:
                    ret = new TimeSpan(0, 0, 0, 0, 1);
                    break;
                case 0x01:
                    ret = new TimeSpan(0, 0, 0, 0, 10);
                    break;
                case 0x02:
                    ret = new TimeSpan(0, 0, 0, 0, 50);
                    break;
                default:
                    ret = new TimeSpan(0, 0, 0, 0, 100);
                    break;
            }

            return ret;
        }
        #endregion

        #region private vars
        /// <summary>
        /// Sets the receive buffer length; IsValidBodyLength rejects any reply longer than this.
        /// </summary>
        private const int _bufSize = 512;
        private IComm _comm;
        /// <summary>
        /// Incremented before each request and compared with the reply's TransactionId; as a UInt16
        /// it wraps from 65535 to 0.
        /// </summary>
        private UInt16 transID = 0;

        /// <summary>
        /// Every reply overwrites this buffer from byte 0, so a decoded value must be copied out
        /// before the next call.
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// The constructor's unitID replaces this value.
        /// </summary>
        private byte _unitID = 1;
        #endregion
    }
}
