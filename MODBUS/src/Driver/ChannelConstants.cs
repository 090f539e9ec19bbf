using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>Channel kind that ModbusSettingConvertor gives a define-file channel.</summary>
    internal static class TYPE
    {
        /// <summary>A measured channel kept as a float, as MODBUS.UpdateChannelInfo types its channels.</summary>
        public const int TYPE_DMMCH = (int)ChannelType.AnalogInput;
    }

    internal static class LogenieConstants
    {
        /// <summary>Alarm slots of a channel (ChannelInfo.alarmTypes / alarmValues).</summary>
        public const int VALARM_MAX = ChannelInfo.NUM_Alarm;
    }
}
