using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A labelled mark on one data number. groupMask says which display groups show it (-1 all).
    /// Marks travel over WCF (file service) and are stored in display settings and data files.
    /// </summary>
    [Serializable]
    public struct DataMark
    {
        public int MarkNo;
        public long dataNo;
        /// <summary>Time of the marked data.</summary>
        public DateTime time;
        /// <summary>Time the mark was made.</summary>
        public DateTime dataTime;
        public long groupMask;
        public string label;
    }
}
