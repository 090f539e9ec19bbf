using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// Analog-input kinds that the ITECH load drivers give ChannelInfo.type.
    /// </summary>
    static class AIType
    {
        /// <summary>A DC analog input: MelviRix.Data.Core's ChannelType.AnalogInput.</summary>
        public const int AnalogInDc = (int)ChannelType.AnalogInput;
    }
}
