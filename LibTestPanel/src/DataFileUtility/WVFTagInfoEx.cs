/*
 * Extends the base channel record with value range, sample type code and raw horizontal resolution
 * for conversion.
 */
using MelviRix.Data.WVFFile;

namespace DataFileUtility
{
    /// <summary>
    /// 扩展的通道信息
    /// </summary>
    public class WVFTagInfoEx : WVFTagInfo
    {
        public int vMaxData;
        public int vMinData;
        public string vDataType = "";
        public double hRawResolution = 1;

        public WVFTagInfoEx()
        {
        }
    }
}
