namespace MelviRix.Driver
{
    /// <summary>
    /// Channel type codes that EECPowerSupplyMode gives ChannelInfo.type (as Driver.DataType).
    /// </summary>
    static class DataType
    {
        /// <summary>A value kept as a 4-byte float: MelviRix.Data.Core's DataType.TYPE_FLOAT.</summary>
        public const int DataType_Float = (int)MelviRix.Data.Core.DataType.TYPE_FLOAT;
    }
}
