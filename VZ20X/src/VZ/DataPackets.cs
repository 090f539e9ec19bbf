/*
 * Byte-packed layouts of the Modbus TCP frames exchanged with the VZ unit: a 7-byte MBAP header,
 * then a function code and request fields, plus the measurement record returned for a get-data
 * request. Pack = 1 keeps each struct's size equal to its size on the wire.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.Driver.VZ
{
    //Modbus TCP 패킷 헤더
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MBAPHeader
    {
        public UInt16 TransactionId;
        public UInt16 ProtocolId;
        /// <summary>
        /// Counts the bytes that follow this field, unit ID included, so after reading the 7-byte
        /// header byteNum - 1 bytes remain to read.
        /// </summary>
        public UInt16 byteNum;
        public byte unitID;
    };

    //0x64-80 : 동작시작, 동작멈춤, 채널정보변경, 시간변경의 송/수신 패킷
    // 읽기/쓰기 패킷
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct ReqPacket
	{
		public MBAPHeader header;
		public byte functionCode;
		public UInt16 startRegister;
		public UInt16 regNum;
	};

	//0x64-80 : 동작시작, 동작멈춤
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct ReqActionPacket
	{
		public MBAPHeader header;
		public byte functionCode;
		public ActionType actionType;
	};

	//0x64-82 : 데이터 읽기 패킷
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct ReqGetDataPacket
	{
		public MBAPHeader header;
		public byte functionCode;
		public GetDataType dataType;
	};

    //0x64-82 : 수신된 측정값
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct DataBlock 
    {
		/// <summary>
		/// The record is 10 + 12 + 8 × 4 + 8 = 62 bytes, the stride SendGetData uses to step
		/// through a reply.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public byte[] date;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
		public byte[] time;
		public int data01;
		public int data02;
		public int data03;
		public int data04;
		public int data05;
		public int data06;
		public int data07;
		public int data08;
		public byte status01;
		public byte status02;
		public byte status03;
		public byte status04;
		public byte status05;
		public byte status06;
		public byte status07;
		public byte status08;
    };
}
