/*
 * Plain value types that hold the parsed contents of a Modbus device definition file: a device
 * with its options, registers, channels and translation tables. Each quantity of a channel is an
 * SMRMODBUSValue naming a register and optionally a translation table, grouped into
 * initialization, data and alarm sets. Counts such as alarmNum sit beside their arrays; the
 * channel converter bounds its loop by both, so the two need not agree. Because these are structs,
 * copies duplicate the fields but share the arrays they reference.
 */
using System;
using System.Linq;

namespace MelviRix.Modbus
{
    // 定義ファイル(MODBUS定義.def)の読み込み結果で、チャンネル定義情報をあらわす構造
    // 機器の[チャネル情報書式]欄が対象
    public struct SMRChannel
    {
        public string name;
        public double min;
        public double max;
        public double ratio;
        public double offset;
        public string unit;
        public int deciPos;
        /// <summary>
        /// alarmNum is a count kept separate from alarms. The converter reads at most the smaller
        /// of alarmNum and alarms.Length rows, and skips alarms entirely when alarmNum is 0 or
        /// alarms is null.
        /// </summary>
        public int alarmNum;
        public SMRChannelInitSetting init;	// 機器の[初期化書式]欄が対象
        public SMRChannelValue value;	// 機器の[データ書式]欄が対象
        public SMRChannelAlarm[] alarms; // 機器の[警報書式]欄が対象
        public string option; 
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、機器の[警報書式]欄情報をあらわす構造
    public struct SMRChannelAlarm
    {
        /// <summary>
        /// ConvertAlarmType maps this keyword to an AlarmType, and a keyword with no match gives
        /// NONE. An empty value leaves the channel's alarm slot cleared.
        /// </summary>
        public string defaultType; // type ファイルの＊のあとのキーワードそのまんま
        public SMRMODBUSValue type;	// Alarm1 type とか ファイルの＊のあとのキーワードそのまんま 
        /// <summary>
        /// This value is copied into the channel's alarm value only when defaultType is non-empty.
        /// </summary>
        public double defaultSetValue;
        public SMRMODBUSValue setValue;	// Alarm1 Setting  とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue value;
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、機器の[初期化書式]欄情報をあらわす構造
    public struct SMRChannelInitSetting
    {
        public SMRMODBUSValue deciPos;
        public SMRMODBUSValue min;
        public SMRMODBUSValue max;
        public SMRMODBUSValue unit;
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、機器の[データ書式]欄情報をあらわす構造
    public struct SMRChannelValue
    {
        public SMRMODBUSValue value;		// Temperature とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue dataError;	// Data Error とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue adError;		// A/D Error とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue plusOver;		// Plus Over とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue minusOver;	// Minus Over とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue burnoutType;	// Burnout Type とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue burnoutValue;	// Burnout Value とか ファイルの＊のあとのキーワードそのまんま 
        public SMRMODBUSValue writeValue;	// Write Value とか ファイルの＊のあとのキーワードそのまんま 
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、機器情報と機器の[全般]欄情報(パラメータ含む)をあらわす構造
    public struct SMRDevice
    {
        public string devName;
        public string company;
        public int portNo;
        public int commandDelay;
        public string protocol;
        public int optionNum;
        public string[] options;
        public int registerNum;
        public SMRRegister[] registers;
        public int channelNum;
        public SMRChannel[] channels;
        public int transTableNum;
        public SMRTransTable[] transTables;
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、機器情報中のレジスタアドレスに紐づくパラメータ定義情報(パラメータ含む)をあらわす構造
    public struct SMRMODBUSValue
    {
        /// <summary>
        /// used separates quantities the device definition defines from those it leaves out.
        /// </summary>
        public bool used; // 機器に定義されていない場合があるので、そのフラグ。
        public bool maskUsed;
        public uint mask;
        public string registerName;
        public string transTableName;
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、レジスタ定義情報をあらわす構造
    public struct SMRRegister
    {
        public string name;
        public byte functionCode;
        /// <summary>
        /// The register address is unsigned 16-bit, covering 0 to 65535.
        /// </summary>
        public ushort address;
        public int dataType;

        /// <summary>dataType codes, as DefineFileReader gives them.</summary>
        public static class DATATYPE
        {
            public const int TINT16 = ModbusDefine.MRDATATYPE_Int16;
            public const int TUINT16 = ModbusDefine.MRDATATYPE_UInt16;
            public const int TINT32B = ModbusDefine.MRDATATYPE_Int32B;
            public const int TINT32L = ModbusDefine.MRDATATYPE_Int32L;
            public const int TUINT32B = ModbusDefine.MRDATATYPE_UInt32B;
            public const int TUINT32L = ModbusDefine.MRDATATYPE_UInt32L;
            public const int TFLOATB = ModbusDefine.MRDATATYPE_FloatB;
            public const int TFLOATL = ModbusDefine.MRDATATYPE_FloatL;
            public const int TDOUBLEB = ModbusDefine.MRDATATYPE_DoubleB;
            public const int TDOUBLEL = ModbusDefine.MRDATATYPE_DoubleL;
        }
    }

    // 定義ファイル(MODBUS定義.def)の読み込み結果で、変換テーブル定義情報をあらわす構造
    public struct SMRTransTable
    {
        public string transTable;
        /// <summary>
        /// toDataType holds one of the two codes in the DATATYPE class below, TLONG or TSTRING.
        /// </summary>
        public int toDataType;
        public int transNum;
        public int[] from;
        public string[] to;

        /// <summary>toDataType codes, as DefineFileReader gives them.</summary>
        public static class DATATYPE
        {
            public const int TLONG = ModbusDefine.MRTRANSTYPE_Int;
            public const int TSTRING = ModbusDefine.MRTRANSTYPE_String;
        }
    }

}
