/*
 * Holds the settings for one analysis run, covering harmonic and interharmonic ranges, filter
 * band, flicker intervals, frequency and voltage types and rated values. The constructor gives
 * most of them a default. The rest keep their language defaults: false for IsIECMode, 0 for
 * IecMode, FreqType and VolType. Each instance also takes its own copy of a shared count from
 * CommonParams when it is built.
 */
using System.Runtime.Serialization;

namespace MelviRix.Power.Base
{
    public class AnalyzeParam
    {
        [DataMember]
        public int AnalyzeInterval { get; set; }

        [DataMember]
        public bool IsIECMode { get; set; }

        [DataMember]
        public int IecMode { get; set; }

        [DataMember]
        public bool IsCalcHarmonic { get; set; }

        [DataMember]
        public bool IsCalcInterHarmonic { get; set; }

        [DataMember]
        public int MinHarmonicOrder { get; set; }

        [DataMember]
        public int MaxHarmonicOrder { get; set; }

        [DataMember]
        public int HarmonicMaxFreq { get; set; }

        [DataMember]
        public int HarmonicDevLimit { get; set; }

        [DataMember]
        public double HarmonicCalcWidth { get; set; }

        [DataMember]
        public int HdfCalcMode { get; set; }

        public int FliterBandType { get; set; }

        public int FliterCutoff1 { get; set; }

        public int FliterCutoff2 { get; set; }

        [DataMember]
        public int InstFlickInterval { get; set; }

        [DataMember]
        public int LongFlickInterval { get; set; }

        [DataMember]
        public int FreqType { get; set; }

        [DataMember]
        public int VolType { get; set; }

        [DataMember]
        public double RatedU { get; set; }

        [DataMember]
        public double RatedP { get; set; }

        [DataMember]
        public double RatedI { get; set; }

        /// <summary>
        /// This initializer runs once, before the constructor body. Later changes to
        /// CommonParams.Inter5HzCnt do not reach instances that already exist.
        /// </summary>
        public int inter5HzCnt = CommonParams.Inter5HzCnt;

        public AnalyzeParam()
        {
            AnalyzeInterval = 100;

            MinHarmonicOrder = 1;
            MaxHarmonicOrder = 10;
            HarmonicMaxFreq = 70;
            HarmonicDevLimit = 10;
            HarmonicCalcWidth = 0.2;
            HdfCalcMode = 0;

            // The long interval is twelve times the short one: 7200 / 600 = 12.
            InstFlickInterval = 600;
            LongFlickInterval = 7200;

            FliterBandType = 0;
            FliterCutoff1 = 100;
            FliterCutoff2 = 30 * 1000;

            IsCalcHarmonic = true;
            IsCalcInterHarmonic = true;

            RatedU = 220;
            RatedI = 10;
            // The default rated power matches rated voltage times rated current: 220 × 10 = 2200.
            RatedP = 2200;
        }

    }
}
