using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// Curve kinds that the Keysight and E5080B drivers give ChannelInfo.type.
    /// </summary>
    static class CurveType
    {
        /// <summary>A measured (online) value, an analog input: MelviRix.Data.Core's ChannelType.AnalogInput.</summary>
        public const int Online = (int)ChannelType.AnalogInput;
    }
}
