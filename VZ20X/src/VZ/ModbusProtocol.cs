/*
 * Builds the Modbus TCP request frames sent to the device and decodes parts of its replies. Each
 * Make method fills a packet struct with a header from MakeMBAPHeader, a function code from Const
 * and its own arguments. It then sets the header's length field, swaps the struct to wire order
 * with EndianConvertor and serializes it with StructBytesConvertor. The swap has to come after
 * every field is set and before serializing, because byteNum is swapped along with the rest.
 * ParsePacketHeader does the reverse for the start of a reply, and ConvertData turns a raw integer
 * reading and its status byte into a scaled double.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using MelviRix.WDFFileAccess;

namespace MelviRix.Driver.VZ
{
    ///-----------------------------------------------------------------------------
    /// <summary>
    /// 메모리 맵 타입에 따른 패킷 만들기
    /// </summary>
    /// <remarks>
    /// </remarks>
    ///-----------------------------------------------------------------------------
    internal class ModbusProtocol
    {
        /// <summary>
        /// Powers of ten indexed by decimal position, so only positions 0 to 9 are valid; any other
        /// index throws IndexOutOfRangeException.
        /// </summary>
        static int[] deciPosRatios = new int[] { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 레지스터 읽기 패킷 만들기
        /// </summary>
        /// <param name="unitID">본체 ID</param>
        /// <param name="startRegister">읽기 시작 레지스터 주소</param>
        /// <param name="regNum">읽을 레지스터 개수</param>
        /// <returns>패킷</returns>
        //-----------------------------------------------------------------------------
        public static byte[] MakeReqReadPacket(byte unitID, UInt16 startRegister, UInt16 regNum, UInt16 transID = 0)
        {
            ReqPacket askPacket = new ReqPacket();

            askPacket.header = MakeMBAPHeader(unitID, transID);
            askPacket.functionCode = Const.FUNC_Read;
            askPacket.startRegister = startRegister;
            askPacket.regNum = regNum;
            // The length field counts the bytes that follow it. The struct size minus the 7-byte
            // header gives the bytes after the header, and the +1 adds back the unit ID, which
            // sits inside the header. For example, a 12-byte struct gives 12 - 7 + 1 = 6.
            askPacket.header.byteNum = (UInt16)(Marshal.SizeOf(typeof(ReqPacket)) - Const.MSIZE_MBAPHeader + 1);

            EndianConvertor.Convert(ref askPacket);
            return StructBytesConvertor.StructToBytes<ReqPacket>(askPacket);
        } //MakeReqReadPacket


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 레지스터 쓰기 패킷 만들기
        /// </summary>
        /// <param name="unitID">본체 ID</param>
        /// <param name="startRegister">쓰기 시작 레지스터 주소</param>
        /// <param name="regNum">쓸 레지스터 개수</param>
        /// <param name="data">쓸 바이트배열</param>
        /// <returns>패킷</returns>
        //-----------------------------------------------------------------------------
        public static byte[] MakeReqWritePacket(byte unitID, UInt16 startRegister, UInt16 regNum, byte[] data, UInt16 transID = 0)
        {
            ReqPacket askPacket = new ReqPacket();

            askPacket.header = MakeMBAPHeader(unitID, transID);
            askPacket.functionCode = Const.FUNC_Write;
            askPacket.startRegister = startRegister;
            askPacket.regNum = regNum;
            // The write frame is the fixed request struct, then one byte holding the data length,
            // then the data itself, so the length field is derived from that whole size.
            int sizeofWhole = Marshal.SizeOf(typeof(ReqPacket)) + sizeof(byte) + data.Length;
            askPacket.header.byteNum = (UInt16)(sizeofWhole - Const.MSIZE_MBAPHeader + 1);

            EndianConvertor.Convert(ref askPacket);
            byte[] headerByteArray = StructBytesConvertor.StructToBytes<ReqPacket>(askPacket);
            byte[] packetByteArray = new byte[sizeofWhole];
            Array.Copy(headerByteArray, 0, packetByteArray, 0, headerByteArray.Length);
            // The byte count is a single byte cast from data.Length, and the data bytes are copied
            // exactly as given, with no byte swapping.
            packetByteArray[headerByteArray.Length] = (byte)data.Length;    // writeSize
            Array.Copy(data, 0, packetByteArray, headerByteArray.Length + 1, data.Length);

            return packetByteArray;
        } //MakeReqWritePacket


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 기기 컨트롤을 위해 필요한 액션 타입을 지정하는 명령 패킷 만들기
        /// </summary>
        /// <param name="unitID">본체 ID</param>
        /// <param name="action">기기 제어를 위한 액션 타입</param>
        /// <returns>패킷</returns>
        //-----------------------------------------------------------------------------
        public static byte[] MakeReqActionPacket(byte unitID, ActionType action, UInt16 transID = 0)
        {
            ReqActionPacket actionPacket = new ReqActionPacket();
            actionPacket.header = MakeMBAPHeader(unitID, transID);
            actionPacket.functionCode = Const.FUNC_Action;
            actionPacket.actionType = action;
            // Same length rule as the read packet, applied to this struct's size.
            actionPacket.header.byteNum = (UInt16)(Marshal.SizeOf(typeof(ReqActionPacket)) - Const.MSIZE_MBAPHeader + 1);

            EndianConvertor.Convert(ref actionPacket);
            return StructBytesConvertor.StructToBytes<ReqActionPacket>(actionPacket);
        } //MakeReqActionPacket


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 기기에 계측값을 요구하는 명령 패킷 만들기
        /// </summary>
        /// <param name="unitID">본체 ID</param>
        /// <param name="dataType">요구할 데이터 타입</param>
        /// <returns>패킷</returns>
        //-----------------------------------------------------------------------------
        public static byte[] MakeReqGetDataPacket(byte unitID, GetDataType dataType, UInt16 transID = 0)
        {
            ReqGetDataPacket dataPacket = new ReqGetDataPacket();
            dataPacket.header = MakeMBAPHeader(unitID, transID);
            dataPacket.functionCode = Const.FUNC_GetData;
            dataPacket.dataType = dataType;
            // Same length rule again, applied to the get-data struct.
            dataPacket.header.byteNum = (UInt16)(Marshal.SizeOf(typeof(ReqGetDataPacket)) - Const.MSIZE_MBAPHeader + 1);

            EndianConvertor.Convert(ref dataPacket);
            return StructBytesConvertor.StructToBytes<ReqGetDataPacket>(dataPacket);
        } //MakeReqGetDataPacket


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 수신된 데이타로부터 MBAPHeader를 얻는다.
        /// </summary>
        /// <param name="data">기기로 부터 수신된 데이타</param>
        /// <returns>MBAPHeader</returns>
        //-----------------------------------------------------------------------------
        public static MBAPHeader ParsePacketHeader(byte[] data)
        {
            // Reads the header from offset 0 of the reply and swaps its 16-bit fields to host
            // order, so byteNum can be used directly as a length.
            MBAPHeader packetHeader = StructBytesConvertor.BytesToStruct<MBAPHeader>(data, 0);
            EndianConvertor.Convert(ref packetHeader);
            return packetHeader;
        } //ParsePacketHeader


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 수신된 데이타의 실제 값을 얻는다.
        /// </summary>
        /// <param name="value">기기로 부터 수신된 데이타</param>
        /// <returns>데이타 실제 값</returns>
        //-----------------------------------------------------------------------------
        public static double ConvertData(int value, byte status, int deciPos)
        {
            double retData = 0.0;

            // 에러 체크
            byte dataStatus = (byte)(status & Const.DATASTS_Mask);
            // Masking with 0x3F keeps the low six bits, so the 64 and 128 flags are dropped before
            // the tests; a status of 65 is therefore handled as 1.
            if (dataStatus == Const.DATASTS_PlusOver || dataStatus == Const.DATASTS_PlusBurnout)
            {
                // Upper overflow and upper burnout give Double.MaxValue; the lower overflow and
                // lower burnout below give Double.MinValue.
                retData = Double.MaxValue;
            }
            else if (dataStatus == Const.DATASTS_MinusOver || dataStatus == Const.DATASTS_MinusBurnout)
            {
                retData = Double.MinValue;
            }
            else if (dataStatus == Const.DATASTS_None || dataStatus == Const.DATASTS_GetTimeError
                || dataStatus == Const.DATASTS_SyncTimeError)
            {
                // Normal data and the two clock-error statuses still carry a usable value, which
                // is scaled down by the decimal position: value 12345 with deciPos 2 gives 123.45.
                retData = value * 1.0 / deciPosRatios[deciPos];
            }
            else
            {
                // Any other status, such as channel off (3), no data (6) or an A/D error (10),
                // yields NaN.
                retData = Double.NaN;
            }
            return retData;
        } //ConvertData


        //-----------------------------------------------------------------------------
        /// <summary>
        /// 패킷 함수코드 타입에 따른 MBAPHeader 작성
        /// </summary>
        /// <returns>MBAPHeader Struct</returns>
        //-----------------------------------------------------------------------------
        static MBAPHeader MakeMBAPHeader(byte unitID, UInt16 transID)
        {
            MBAPHeader packetHeader = new MBAPHeader();
            packetHeader.TransactionId = transID;
            // byteNum stays zero here; each Make method overwrites it once the packet's size is
            // known.
            packetHeader.ProtocolId = (UInt16)0;
            packetHeader.byteNum = (UInt16)0;
            packetHeader.unitID = unitID;

            return packetHeader;
        } //MakeMBAPHeader
    }
}
