/*
 * Holds process-wide constants and settings shared across the analysis code. The const values are
 * fixed at compile time. The static fields can change at run time, and every reader sees the
 * change. AnalyzeParam copies Inter5HzCnt when each instance is built, so a later change does not
 * reach instances that already exist.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using MelviRix.Log;

namespace MelviRix.Power.Base
{
    public static class CommonParams
    {
        public const int SampleRate = 100000;

        public const string TestFolderName = "SpecialTests";

        public const string TestIniFileName = "TestConfig.ini";

        public const string PinstDataFileName = "PinstFlick";

        public const string HighFreqFilePreName = "HF_";

        public const int MaxIntegralDigit = 8;

        public const int MaxRecTags = 3000;

        public const int MaxUint32 = 2000000000;

        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000, which fits in an int.
        /// </summary>
        public const int MaxDataSizeWhileMonitoring = 500 * 1024 * 1024;

        /// <summary>
        /// True when either IsENERGY or IsBasicSingleCycle is set; IsSingleCycleMode plays no part
        /// in it.
        /// </summary>
        public static bool SingleCycle
        {
            get
            {
                return IsENERGY || IsBasicSingleCycle;
            }
        }
        public static bool IsHF = false;

        public static bool IsVRT = false;

        public static bool IsENERGY = false;

        public static bool IsSingleCycleMode = false;

        public static bool IsBasicSingleCycle = false; //新单周波基本波判断

        public static DateTime IPQCreatedDate = DateTime.MinValue;

        public static int Inter5HzCnt = 600;

        public static int FlickerInitTime = 30;

        /// <summary>
        /// 100 × 100 = 10,000.
        /// </summary>
        public static int FlickerBaseSampleRate = 100 * 100;

        public static int LvrtSampleRate = 20;

        public static int RemainDataPointsCnt = 2000;

        public static string settingFileSubFolder = "iPQAnalyzer";

        public static string reportInfoFileName = "report.ini";

        public static bool ShowAlarm = false;

        public static string[] ValidModuls = new string[] { "M720254", "M720268" };

        public const int FreqPrePointsCnt = 100;

        public const int MaxTrendDataNum = 9000;//9000个点

        public const int MaxCalcedDataNum = 300;//300秒平均

        public static int IECHarmEleCount = 3;

        /// <summary>
        /// 24 × 3600 × 100 = 8,640,000, computed as a double.
        /// </summary>
        public static double MaxIntegralSecond = (double)(24 * 3600 * 100.0);

        public const int PathLengthShow = 60;
    }

}
