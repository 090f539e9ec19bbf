using System;
using System.Runtime.InteropServices;

namespace MelviRix.Driver.VZ
{
    /// <summary>
    /// Packed to 26 bytes (2 + 4 * 4 + 4 * 2), matching the 13 registers read per channel. Fields
    /// are big-endian until swapped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct ChInfoBlock
    {
        public Int16 IN;	    //수용액 전기전도도 1차측정계수
        public Int32 RH;	    //RTD저항[4전선식1차]
        public Int32 RL;
        public Int32 SH;	    //RTD저항[4전선식2차]
        public Int32 SL;
        public Int16 SDP;	    //소수점 자릿수
        public Int16 BSL;	    //SBLD의 전원전압[mV]
        public Int16 RJC;       //JCT온도의 전원전압[mV]
        public Int16 UNIT;      //온도단위 변환(℃=0,℉=1)
    };
}
