using System;
using System.Collections.Generic;

namespace MelviRix.Data.WVFFile
{
    /// <summary>One trace of a wave file: its name, sample count and vertical scaling.</summary>
    public class WVFTagInfo
    {
        public string name = "";
        /// <summary>Samples of the trace.</summary>
        public int blockSize;
        /// <summary>A raw sample v stands for v × vResolution + vOffset.</summary>
        public double vResolution = 1;
        public double vOffset;
        public string vUnit = "";
        public short vDecimalPoint;
    }

    /// <summary>The traces of a wave file and their shared time base.</summary>
    public class WVFDeviceInfo
    {
        public List<WVFTagInfo> tagInfos = new List<WVFTagInfo>();
        /// <summary>Seconds between samples.</summary>
        public double hResolution = 1;
        /// <summary>Seconds from the trigger time to the first sample.</summary>
        public double hOffset;
        public string hUnit = "s";
        /// <summary>Time of the first sample.</summary>
        public DateTime triggerTime = DateTime.MinValue;
    }
}
