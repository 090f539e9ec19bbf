/*
 * Declares the types used to read WDF waveform files. Delegate types describe calls that take an
 * IntPtr file handle and return an int status. Enums give data types, file types, open modes,
 * string buffer sizes and result codes, and a sequential struct carries the 64-bit wave read
 * parameters. IDataFileReader is the contract that file readers expose to the rest of the program.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MelviRix.Message;
using MelviRix.Data.Core;
using MelviRix.Osci;

namespace MelviRix.Monitor
{
    #region Delegate Definitions

    /// <summary>
    /// Each getter takes the open handle plus trace and block indexes and writes its result through
    /// a ref argument; the int return is a status code named in WDFResultKind, where 0 is WDF_OK.
    /// </summary>
    public delegate int DGWdfGetHOffset(System.IntPtr handle, uint trace, uint block, ref double hOffset);

    public delegate int DGWdfGetHResolution(System.IntPtr handle, uint trace, uint block, ref double hResolution);

    /// <summary>
    /// Text results go into a caller-supplied StringBuilder. Its capacity should match the
    /// WDFStringLength entry, for example 17 for MAX_WDF_H_UNIT.
    /// </summary>
    public delegate int DGWdfGetHUnit(System.IntPtr handle, uint trace, uint block, System.Text.StringBuilder hUnit);

    public delegate int DGWdfGetRawHResolution(System.IntPtr handle, uint trace, uint block, ref double hRawResolution);

    public delegate int DGWdfGetTime(System.IntPtr handle, uint trace, uint block, System.Text.StringBuilder time);

    public delegate int DGWdfGetTraceBlockNumber(System.IntPtr handle, uint trace, ref uint blockNumber);

    public delegate int DGWdfGetTraceName(System.IntPtr handle, uint trace, System.Text.StringBuilder traceName);

    public delegate int DGWdfGetTraceNumber(System.IntPtr handle, ref uint traceNumber);

    public delegate int DGWdfGetVDataType(System.IntPtr handle, uint trace, uint block, ref WDFVDataType vDataType);

    public delegate int DGWdfGetVIllegalData(System.IntPtr handle, uint trace, uint block, ref double vIllegalData);

    public delegate int DGWdfGetVMaxData(System.IntPtr handle, uint trace, uint block, ref double vmax);

    public delegate int DGWdfGetVMinData(System.IntPtr handle, uint trace, uint block, ref double vmin);

    public delegate int DGWdfGetVOffset(System.IntPtr handle, uint trace, uint block, ref double vOffset);

    public delegate int DGWdfGetVResolution(System.IntPtr handle, uint trace, uint block, ref double vResolution);

    public delegate int DGWdfGetVUnit(System.IntPtr handle, uint trace, uint block, System.Text.StringBuilder vUnit);

    /// <summary>
    /// Writes the new handle through ref; mode takes a WDFOpenModeKind value as uint.
    /// </summary>
    public delegate int DGWdfOpenFileEx(ref System.IntPtr handle, string fileName, uint mode);

    public delegate int DGWdfIsEnabledVIllegalData(System.IntPtr handle, uint trace, ref int enable);

    /// <summary>
    /// Takes the handle by ref so the call can update the caller's variable.
    /// </summary>
    public delegate int DGWdfCloseFile(ref System.IntPtr handle);

    public delegate int DGWdfGetBlockSize64(System.IntPtr handle, uint trace, uint block, ref Int64 blockSize);

    public delegate int DGWdfGetDate(System.IntPtr handle, uint trace, uint block, System.Text.StringBuilder date);

    /// <summary>
    /// The read parameters are passed as a raw byte array rather than a typed struct, so the caller
    /// must lay out the bytes itself.
    /// </summary>
    public delegate int DGWdfGetScaleWave64(System.IntPtr handle, byte[] param);

    #endregion

    #region IDataFileReader
    /// <summary>
    /// Reader contract: OpenDataFile reports failure as an ErrorCode, and LoadAllDataBlock reports
    /// success as a bool.
    /// </summary>
    public interface IDataFileReader
    {
        string DeviceSerialNo { get; }

        IDataProvider GetDataProvider();

        DisplaySetting GetDisplaySetting();

        ErrorCode OpenDataFile(string path);

        /// <summary>
        /// Takes a BackgroundWorker so loading can run off the UI thread; fileIndex and fileNum
        /// give this file's place among several files.
        /// </summary>
        bool LoadAllDataBlock(BackgroundWorker work, int fileIndex, int fileNum);
    }
    #endregion

    #region enum kinds
    // WaveData類型
    public enum WDFVDataType
    {
        /// <summary>
        /// 16bit 符号無し整数型
        /// </summary>
        wdfDataTypeUINT16 = 16,
        /// <summary>
        /// 16bit 符号付き整数型
        /// </summary>
        wdfDataTypeSINT16,
        /// <summary>
        /// 16bit 論理デ?タ型
        /// </summary>
        wdfDataTypeLOGIC16 = 20,
        /// <summary>
        /// 32bit 符号無し整数型
        /// </summary>
        wdfDataTypeUINT32 = 32,
        /// <summary>
        /// 32bit 符号付き整数型
        /// </summary>
        wdfDataTypeSINT32 = 33,
        /// <summary>
        /// 倍?度浮動小数点型
        /// </summary>
        wdfDataTypeFLOAT = 34,
        /// <summary>
        /// 32bit 論理デ?タ型
        /// </summary>
        wdfDataTypeLOGIC32 = 36
    }

    // File Type of WDF
    public enum WDFFileTypes
    {
        /// <summary>
        /// Zero means no recognised file type.
        /// </summary>
        None = 0,
        // DL850 type.
        DL850 = 1,
        // DL850E type.
        DL850E = 2,
        // DL350 type.
        DL350 = 3,
        // DL950 type.
        DL950 = 4
    }

    public enum WDFOpenModeKind
    {
        wdfOpenModeNormal = 0,
        wdfOpenModeDualCapture = 1,
    }

    /// <summary>
    /// Each size is the maximum text length plus one for the string terminator, for example 32 + 1
    /// = 33 for MAX_WDF_DATE.
    /// </summary>
    public enum WDFStringLength
    {
        MAX_WDF_TRACE_NAME = 16 + 1,
        MAX_WDF_BIT_NAME = 16 + 1,
        MAX_WDF_V_UNIT = 16 + 1,
        MAX_WDF_H_UNIT = 16 + 1,
        MAX_WDF_DATE = 32 + 1,
        MAX_WDF_TIME = 32 + 1,
    }

    /// <summary>
    /// Only WDF_OK is 0; WDF_ERR_Error is negative and every other code is positive, so a nonzero
    /// check is the test for failure.
    /// </summary>
    public enum WDFResultKind
    {
        WDF_OK = 0,
        WDF_ERR = 1000,
        WDF_ERR_Error = -1,
        WDF_ERR_InvalidHandle = 1,
        WDF_ERR_InvalidParameter = 2,
        WDF_ERR_Open = 100,
        WDF_ERR_Alloc = 101,
        WDF_ERR_FileAccess = 102,
        WDF_ERR_NotDualCap = 105,
        WDF_ERR_UnknownVersion = 200,
        WDF_ERR_UnknownFormat = 201,
        WDF_ERR_ParamBoundary = 300,
        WDF_ERR_DataValue = 901,
        WDF_ERR_CantReadDataType = 902,
    }
    #endregion

    #region struct defines

    // 波形読み出しパラメータ
    [StructLayout(LayoutKind.Sequential)]
    public struct WDFAccessParam64
    {
        // 波形読み出しパラメータ構?体のバージョン
        public uint version;

        // 読み出し対象のトレース。64bitサイズの場合は無効
        public uint trace;
        // 読み出し対象のブロック
        public uint block;
        // 読み出し開始位置(波形サンプル単位)
        public Int64 start;
        // 出力デ?タ個数(波形サンプル単位)
        public Int64 count;
        // 間引き率。ただし128以上の値の時は128の12乗根を底に指数化して使用する
        public Int64 ppRate;

        // 波形読み出しモード
        //     0=通常モード
        //    -1=上位3bit反転モード
        public Int32 waveType;
        // 波形デ?タタ?(WDFVDataType に準拠)
        public Int32 dataType;

        // 読み出されたデ?タ個数(波形サンプル単位)
        public Int64 cntOut;
        // 出力する配列ポインタ
        public IntPtr dst;

        // 箱数指定。-1は全箱(eraVAW時代の88番箱の代わり),0以上はその数字の箱(0が0番)
        public Int32 box;

        // 圧縮モード
        //  V5.5から使用可能
        //  0: 指定無し(従来の読み出しモード)
        //  1: 圧縮モード(デ?タタ?の拡張なし and 間引き率指定あり)
        //  2: 非圧縮モード(デ?タタ?の拡張あり or 間引き率指定なし)
        public Int32 compMode;

        // 予約
        public Int32 rsv1;
        /// <summary>
        /// LayoutKind.Sequential makes field order and types define the memory layout, so these
        /// reserved fields must stay in place and none may be reordered or removed.
        /// </summary>
        public Int32 rsv2;
        public Int32 rsv3;
        public Int32 rsv4;
    }

    /// <summary>
    /// Starting values for the WDFAccessParam64 fields of the same names. WAVETYPE 0 and COMPMODE 0
    /// select the modes listed as 0 on those fields.
    /// </summary>
    public enum WDFAccessParam64DefaultValue
    {
        WDF_DEFAULT_ACSPRM64_VERSION = 1,
        WDF_DEFAULT_ACSPRM64_PPRATE = 131072,
        WDF_DEFAULT_ACSPRM64_WAVETYPE = 0,
        WDF_DEFAULT_ACSPRM64_DATATYPE = 0,
        WDF_DEFAULT_ACSPRM64_COMPMODE = 0,
    }
    #endregion
}
