namespace MelviRix.Driver.VZ
{
    /// <summary>
    /// VZ 본체에 정의된 상수
    /// </summary>
    internal class Const
    {
        /// <summary>
        /// The header is Transaction, Protocol and byte count (2 bytes each) plus unitID (1 byte).
        /// </summary>
        public const int MSIZE_MBAPHeader = 7; // MBAPHeader struct 타입 크기
        public const int MSIZE_DateString = 10; // DataBlock.date 바이트 배열 타입의 길이
        public const int MSIZE_TimeString = 12; // DataBlock.time 바이트 배열 타입의 길이
        public const int MSIZE_DataBlock = 62; // DataBlock struct 타입 크기
        public const int MSIZE_ChInfoBlock = 26; // ChInfoBlock struct 타입 크기
        public const int MSIZE_UserName = 18; // user name 사이즈
        public const int MSIZE_Password = 18; // password 사이즈

        public const int NUM_VZChannel = 8;

        public const int NUM_MaxReadRegister = 100; // 단일 패킷에 담을 수 있는 최대 레지스터 개수

        public const ushort NUMREG_Time = 4;
        /// <summary>
        /// Registers are 16-bit, so one 26-byte channel block takes 13 registers.
        /// </summary>
        public const ushort NUMREG_ChInfo = 13;     // 채널당 레지스터 개수, 26/2
        public const ushort NUMREG_SerialNo = 6;
        public const ushort NUMREG_Interval = 1;

        /// <summary>
        /// Register addresses are device byte offsets divided by 2.
        /// </summary>
        public const ushort REGADDR_SetTime = 0; // byte addr / 2
        public const ushort REGADDR_GetTime = 4; // byte addr / 2
        public const ushort REGADDR_ChInfo = 6010; // byte addr / 2
        public const ushort REGADDR_SerialNo = 5520; // byte addr / 2
        public const ushort REGADDR_UserName = 500; // byte addr / 2
        public const ushort REGADDR_Password = 510; // byte addr / 2
        public const ushort REGADDR_Interval = 6800; // byte addr / 2

        public const byte FUNC_Read = 3;   // Holding-Register Read
        public const byte FUNC_Write = 16;  // Holding-Register Write
        public const byte FUNC_Action = 70;   // 본체 제어
        public const byte FUNC_GetData = 71;  // 본체로부터 데이터 획득

        // Data Status const(DataBlock.status)
        public const byte DATASTS_None = 0;     // 정상
        public const byte DATASTS_PlusOver = 1;            // 상한오버
        public const byte DATASTS_MinusOver = 2;    // 하한언더
        public const byte DATASTS_OFFData = 3;      // 채널 오프
        public const byte DATASTS_NoData = 6;      // 데이터를 수집중이지 않음
        public const byte DATASTS_InvalidData = 7;     // 단위시간 내에 정상 데이터가 없음
        public const byte DATASTS_PlusBurnout = 8;      // 단선상한 off/end/mod
        public const byte DATASTS_MinusBurnout = 9;            // 단선하한 off/end/mod
        public const byte DATASTS_ADError = 10;            // AD변환기 이상
        public const byte DATASTS_GetTimeError = 16;        // RTC 연결 오류 개체만
        public const byte DATASTS_SyncTimeError = 17;      // 계측 시각간에 동기가 안됨
        public const byte DATASTS_ChangeDataError = 64;     // 채널 설정이 변경 off/end/mod
        public const byte DATASTS_RJCError = 128;           // RJC 이상 문제, off/end/mod
        /// <summary>
        /// Only the low 6 bits carry the status code. Flags such as 64 and 128 are cleared before
        /// it is compared.
        /// </summary>
        public const byte DATASTS_Mask = 0x3F;
        
        // Unit Status
        public const ushort UNITSTS_None = 0x0000;         // 정상
        public const ushort UNITSTS_ParamError = 0x2000;         // Parameter Error(in MBAPheader)
        public const ushort UNITSTS_SystemError = 0x0100;    // System Error
        public const ushort UNITSTS_FRAMError = 0x200;          // FRAM Error
        public const ushort UNITSTS_InputError = 0x0400; // 입력단 이상 발생, 측정 중단
    }
}
