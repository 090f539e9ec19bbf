namespace MelviRix.Data.Core
{
    /// <summary>ChannelInfo.alarmTypes values as short constants.</summary>
    public static class ALARM_TYPE
    {
        public const short NO_ALARM = (short)AlarmType.NONE;
    }

    /// <summary>Short labels of alarm kinds for channel lists.</summary>
    public static class AlarmHelper
    {
        /// <summary>
        /// Array position is the numeric AlarmType value, so both must stay in the same order.
        /// </summary>
        private static readonly string[] Labels =
        {
            "", "H", "L", "dH", "dL", "RH", "RL", "tH", "tL", "PVH", "PVL",
            "DVH", "DVL", "DVOut", "DVIn", "SPH", "SPL", "OTH", "OTL", "Etc",
        };

        public static string GetAlarmTypeLable(AlarmType type)
        {
            int index = (int)type;
            // Out-of-range values give an empty label instead of throwing.
            return index >= 0 && index < Labels.Length ? Labels[index] : "";
        }
    }
}
