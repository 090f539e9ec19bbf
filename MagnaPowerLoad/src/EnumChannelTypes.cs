using MelviRix.Data.Core;

namespace MagnaPowerLoad
{
    /// <summary>
    /// Channel kinds that ARx gives ChannelInfo.type.
    /// </summary>
    enum EnumChannelTypes
    {
        /// <summary>A sampled input: MelviRix.Data.Core's ChannelType.CHANNEL_SAMPLE_DI.</summary>
        DI = (int)ChannelType.CHANNEL_SAMPLE_DI,
    }
}
