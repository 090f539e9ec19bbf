using MelviRix.Data.Core;

namespace MelviRix.Data.WVFFile
{
    /// <summary>TagInfo.dataType codes of wave tags.</summary>
    public static class WVFDataType
    {
        /// <summary>A wave value: the scaled sample as a real-time float (1028).</summary>
        public const short SINGLE = (short)DataType.Trend;
    }
}
