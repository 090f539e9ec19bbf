/*
 * Gathers the fixed values shared by the Modbus device code: the XML element paths and tag names
 * of a device definition file, error codes, count and length limits, numeric data type codes with
 * their matching text names, value ranges and defaults for each setting, Modbus function codes,
 * connection type names and the alarm type strings. Everything is a constant or a static read-only
 * field, so there is no instance state and no call order to keep.
 */
using System;

namespace MelviRix.Modbus
{
	#region ModbusDefine
	/// <summary>
	/// Members are reached through the type name; creating an instance gives access to nothing
	/// extra.
	/// </summary>
	public class ModbusDefine
	{
		// XMLノード
		public const string MRSTR_DeviceNode = "ModbusDevice";      // デバイス名ノード
		/// <summary>
		/// The first four paths start at the ModbusDevice element, while the later slash paths
		/// start one level lower and name the repeated child elements under Options, Registers,
		/// Channels, TransTables and Alarms.
		/// </summary>
		public const string MRSTR_OptionsNode = "ModbusDevice/Options";		// オプション名ノード
		public const string MRSTR_RegistersNode = "ModbusDevice/Registers";	// レジスタ名ノード
		public const string MRSTR_ChannelsNode = "ModbusDevice/Channels";		// チャンネル名ノード
		public const string MRSTR_TablesNode = "ModbusDevice/TransTables";	// テーブル名ノード
		public const string MRSTR_OptionNode = "Options/Option";			// オプション名ノード
		public const string MRSTR_RegisterNode = "Registers/Register";		// レジスタ名ノード
		public const string MRSTR_ChannelNode = "Channels/Channel";			// チャンネル名ノード
		public const string MRSTR_TableNode = "TransTables/Table";			// テーブル名ノード
		public const string MRSTR_AlarmNode = "Alarms/Alarm";				// アラームノード
		/// <summary>
		/// Four numbered alarm names, matching MRNUM_Alarm = 4.
		/// </summary>
		public const string MRSTR_Alarm01Node = "Alarms/Alarm01";			// アラーム1ノード
		public const string MRSTR_Alarm02Node = "Alarms/Alarm02";			// アラーム2ノード
		public const string MRSTR_Alarm03Node = "Alarms/Alarm03";			// アラーム3ノード
		public const string MRSTR_Alarm04Node = "Alarms/Alarm04";			// アラーム4ノード

		public const string MRSTR_ValueNode = "Value";						// 現在値ノード
		/// <summary>
		/// Shares the text "Type" with MRSTR_Type, and MRSTR_ValueNode shares "Value" with
		/// MRSTR_Value, so either constant names the same element.
		/// </summary>
		public const string MRSTR_TypeNode = "Type";						// アラームタイプノード
		public const string MRSTR_SetValueNode = "SetValue";					// アラーム値ノード
		public const string MRSTR_DataErrNode = "DataError";					// データエラーノード
		public const string MRSTR_ADErrNode = "ADError";						// AD変換エラーノード
		public const string MRSTR_PlusOverNode = "PlusOver";					// プラスオーバーノード
		public const string MRSTR_MinusOverNode = "MinusOver";				// マイナスオーバーノード
		public const string MRSTR_WriteNode = "Write";						// 書き込み値ノード
		/// <summary>
		/// The slash makes these a Type and a Value element under a Burnout element, apart from the
		/// plain Type and Value names.
		/// </summary>
		public const string MRSTR_BurnoutTypeNode = "Burnout/Type";			// バーンアウト状態ノード
		public const string MRSTR_BurnoutValueNode = "Burnout/Value";			// バーンアウト値ノード
		public const string MRSTR_InitNode = "Init";							// WriteNodeで使う場合 : 次回ドライバ起動時書き込みオプション

		// オプションタグ名
		public const string MRSTR_PortNo = "PortNo";						// ポート番号
		public const string MRSTR_CommandDelay = "CommandDelay";				// コマンド送信ディレイ

		// レジスタタグ名
		public const string MRSTR_DecimalPos = "DecimalPos";					// 小数点位置
		public const string MRSTR_Min = "Min";								// 最小値
		public const string MRSTR_Max = "Max";								// 最大値
		public const string MRSTR_ScaleRatio = "ScaleRatio";					// スケール幅
		public const string MRSTR_ScaleOffset = "ScaleOffset";				// スケールオフセット
		public const string MRSTR_Unit = "Unit";								// 単位
		public const string MRSTR_ToDataType = "ToDataType";					// ストレートデータ変換タイプ

		// 変換テーブルタグ名
		public const string MRSTR_Register = "Register";						// 変換レジスタ
		public const string MRSTR_Trans = "Trans";							// 転送方法
		public const string MRSTR_Mask = "Mask";
		public const string MRSTR_From = "From";
		public const string MRSTR_To = "To";

		// チャンネルタグ名
		public const string MRSTR_FunctionCode = "FunctionCode";				// ファンクションコード
		public const string MRSTR_Address = "Address";						// アドレス
		public const string MRSTR_DataType = "DataType";						// データタイプ
		public const string MRSTR_Name = "Name";								// 名称
		public const string MRSTR_Type = "Type";								// 変換テーブル有無

		public const string MRSTR_Option = "Option";							// 使用オプションタグ
		public const string MRSTR_Kind = "Kind";								// 種別
		public const string MRSTR_Value = "Value";							// 値
		public const string MRSTR_Company = "Company";						// メーカ
		public const string MRSTR_Protocol = "Protocol";						// プロトコル

		// エラーコード
		public const int MRERR_None = 0;			// エラーなし
		public const int MRERR_Read = 1;			// 読み込み失敗エラー
		public const int MRERR_Format = 2;		// ファイルフォーマットエラー

		// 最大数
		public const int MRNUM_Option = 5;		// オプション
		/// <summary>
		/// Limits on how many items of each kind a file holds; the MRCNUM values below are limits
		/// on character counts instead.
		/// </summary>
		public const int MRNUM_Register = 10000;	// レジスタ
		public const int MRNUM_Channel = 10000;	// チャンネル
		public const int MRNUM_TransTable = 100;	// 変換テーブル
		public const int MRNUM_TransPerTable = 100;	// 1テーブル辺りの変換数
		public const int MRNUM_Alarm = 4;			// アラーム
		public const int MRCNUM_DeviceName = 15;	// デバイス名の最大文字数
		public const int MRCNUM_OptionName = 15;	// オプション名の最大文字数
		public const int MRCNUM_RegisterName = 15;	// レジスタ名の最大文字数
		public const int MRCNUM_TableName = 15;	// テーブル名の最大文字数
		public const int MRCNUM_ToValue = 15;		// 変換後の値の最大文字数
		public const int MRCNUM_ChannelName = 15;	// チャンネル名の最大文字数
		public const int MRCNUM_ChannelUnit = 6;	// 単位名の最大文字数
		public const int MRCNUM_AlarmTypeStr = 16;	// アラームタイプ文字列の最大文字数

		// データタイプの定義(脱出コード廃止によるタイプの順列変更)
		public const int MRDATATYPE_Unknown = -1;	// 未定義
		/// <summary>
		/// These codes equal the EDATATYPE_Modbus codes one for one, so a code passes between the
		/// two sets unchanged; for example FloatL and ModbusFLOATL are both 7.
		/// </summary>
		public const int MRDATATYPE_Int16 = 0;		// 16bit符号付き整数
		public const int MRDATATYPE_UInt16 = 1;		// 16bit符号無し整数
		public const int MRDATATYPE_Int32B = 2;		// 32bit符号付き整数(BE)
		public const int MRDATATYPE_Int32L = 3;		// 32bit符号付き整数(LE)
		public const int MRDATATYPE_UInt32B = 4;		// 32bit符号無し整数(BE)
		public const int MRDATATYPE_UInt32L = 5;		// 32bit符号無し整数(LE)
		public const int MRDATATYPE_FloatB = 6;		// 単精度浮動小数点(BE)
		public const int MRDATATYPE_FloatL = 7;		// 単精度浮動小数点(LE)
		public const int MRDATATYPE_DoubleB = 8;		// 倍精度浮動小数点(BE)
		public const int MRDATATYPE_DoubleL = 9;		// 倍精度浮動小数点(LE)

		// 文字列によるデーターの型
		public const string MRSTR_Int16 = "INT16";
		public const string MRSTR_UInt16 = "UINT16";
		public const string MRSTR_Int32B = "INT32_B";
		public const string MRSTR_Int32L = "INT32_L";
		public const string MRSTR_UInt32B = "UINT32_B";
		public const string MRSTR_UInt32L = "UINT32_L";
		public const string MRSTR_FloatB = "FLOAT_B";
		public const string MRSTR_FloatL = "FLOAT_L";
		public const string MRSTR_DoubleB = "DOUBLE_B";
		public const string MRSTR_DoubleL = "DOUBLE_L";


		// 各タグの設定値限界値
		public const int MRVALUE_FuncCodeMin = 3;		// ファンクションコード最小値
		/// <summary>
		/// 16 is 0x10, the write multiple registers code, so the range reaches from the lowest to
		/// the highest function code defined below.
		/// </summary>
		public const int MRVALUE_FuncCodeMax = 16;		// ファンクションコード最大値
		public const int MRVALUE_AddressMin = 1;		// アドレス最小値
		public const int MRVALUE_AddressMax = 465535;	// アドレス最大値
		public const int MRVALUE_DeciPosMin = 0;		// 小数点位置最小値
		public const int MRVALUE_DeciPosMax = 5;		// 小数点位置最大値
		/// <summary>
		/// The bounds are plus and minus 10 to the 16th power, a range held as double.
		/// </summary>
		public const double MRVALUE_Min = -1e16;			// 値最小値
		public const double MRVALUE_Max = 1e16;			// 値最大値
		public const uint MRVALUE_MaskMin = 0;				// マスク値最小値
		/// <summary>
		/// The mask range spans every uint value, and MRMASK_Default equals this maximum, so the
		/// default mask has all 32 bits set and keeps any value whole, for example 0x1234 AND
		/// 0xFFFFFFFF gives 0x1234.
		/// </summary>
		public const uint MRVALUE_MaskMax = 0xFFFFFFFF;	// マスク値最大値

		// オプション
		public const int MRVALUE_PortNoMin = 1;						// ポート番号 最小値
		/// <summary>
		/// 1 to 65535 is the full TCP port range without zero, and the default 502 is the port
		/// registered for Modbus TCP.
		/// </summary>
		public const int MRVALUE_PortNoMax = 65535;					// ポート番号 最大値
		public const int MRVALUE_PortNoDefault = 502;					// ポート番号 デフォルト値
		public const int MRVALUE_CommandDelayMin = 0;						// コマンド送信ディレイ 最小値
		public const int MRVALUE_CommandDelayMax = 10000;					// コマンド送信ディレイ 最大値
		/// <summary>
		/// A default of zero means no delay between commands.
		/// </summary>
		public const int MRVALUE_CommandDelayDefault = 0;					// コマンド送信ディレイ デフォルト値

		// 変換テーブル関連
		public const int MRTRANSTYPE_Int = 0;			// 変換テーブル 変換後の値が数値
		public const int MRTRANSTYPE_String = 1;		// 変換テーブル 変換後の値が文字列
		/// <summary>
		/// The text names come in the opposite order to the codes: "String" goes with 1 and "Int"
		/// with 0.
		/// </summary>
		public const string MRTRANSTYPESTR_String = "String";
		public const string MRTRANSTYPESTR_Int = "Int";

		// Mask初期値
		public const uint MRMASK_Default = 0xFFFFFFFF;	// マスク値初期値

		public const int _MAX_FNAME = 256;				// ファイル名最大文字数


		// モドバスエンジン用のデータタイプ
		public const int EDATATYPE_ModbusINT16 = 0;		// 16bit符号付き整数
		public const int EDATATYPE_ModbusUINT16 = 1;	// 16bit符号無し整数
		public const int EDATATYPE_ModbusINT32B = 2;	// 32bit符号付き整数Big endian
		public const int EDATATYPE_ModbusINT32L = 3;	// 32bit符号付き整数Little endian
		public const int EDATATYPE_ModbusUINT32B = 4;	// 32bit符号無し整数Big endian
		public const int EDATATYPE_ModbusUINT32L = 5;	// 32bit符号無し整数Little endian
		public const int EDATATYPE_ModbusFLOATB = 6;	// 単精度浮動小数点Big endian
		public const int EDATATYPE_ModbusFLOATL = 7;	// 単精度浮動小数点Little endian
		public const int EDATATYPE_ModbusDOUBLEB = 8;	// 倍精度浮動小数点Big endian
		public const int EDATATYPE_ModbusDOUBLEL = 9;	// 倍精度浮動小数点Little endian

		// モドバスFunctionコード
		public const int MRVALUE_FCReadHoldReg = 0x03;			// Read Holding Registers
		public const int MRVALUE_FCReadInputReg = 0x04;			// Read Input Registers
		public const int MRVALUE_FCWriteSingleReg = 0x06;		// Write Single Register
		public const int MRVALUE_FCWriteMultiReg = 0x10;		// Write Multiple registers

		// 接続形式名
		public const string MRSTR_RTU = "RTU";
		public const string MRSTR_ASCII = "ASCII";
		public const string MRSTR_TCP = "TCP";

		/// <summary>
		/// Twenty entries, index 0 being "OFF" and index 19 "ETC"; the longest is three characters,
		/// well within MRCNUM_AlarmTypeStr. Being readonly fixes only the array reference, so its
		/// elements can still be reassigned.
		/// </summary>
		public static readonly string[] AlarmTypeTable =					// アラームのタイプ文字
			{
				"OFF", "H", "L", "dH", "dL", "RH", "RL", "tH", "tL",
				"PVH", "PVL", "DVH", "DVL", "DVO", "DVI", "SPH", "SPL",
				"OTH", "OTL", "ETC"
			};
		#endregion
	}
}
