using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// One column of a data provider: where it comes from (device index, device channel number,
    /// channel info), how it is labelled and how its value is stored in a scan (dataType,
    /// decimalPoint).
    /// </summary>
    [Serializable]
    public class TagInfo : ICloneable
    {
        /// <summary>Position of the tag in its provider.</summary>
        public short index;
        /// <summary>Index of the device the tag comes from.</summary>
        public short devIndex;
        /// <summary>Channel number on the device; 0 when none.</summary>
        public int devChNo;
        public string tagNo = "";
        public string tagComment = "";
        /// <summary>Storage code of the value in a scan (see <see cref="DataType"/>).</summary>
        public short dataType = (short)DataType.Trend;
        /// <summary>Decimal point; integer storage keeps value × 10^decimalPoint.</summary>
        public short decimalPoint;
        public ChannelInfo channelInfo = new ChannelInfo();

        public object Clone()
        {
            TagInfo tag = (TagInfo)MemberwiseClone();
            tag.channelInfo = channelInfo == null ? null : (ChannelInfo)channelInfo.Clone();
            return tag;
        }
    }

    /// <summary>Makes the channel-number label of a tag.</summary>
    public delegate string ChannelNoConvertHandler(TagInfo tag);

    /// <summary>
    /// Label helpers for tags. Clients set <see cref="ChannelNoConvertor"/> to control how
    /// channel numbers are shown; null shows the raw number.
    /// </summary>
    public static class TagInfoUtility
    {
        public static ChannelNoConvertHandler ChannelNoConvertor;
    }
}
