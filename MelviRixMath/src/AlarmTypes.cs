namespace MelviRix.Math
{
    /// <summary>
    /// Kind of an alarm of a calculated channel, as TagConfig.alarmTypes holds it (the codes of
    /// ChannelInfo's alarms): saved as "H" and "L", anything else as "OFF".
    /// </summary>
    public enum EventAlarmType
    {
        OFF = 0,
        HIGH = 1,
        LOW = 2,
    }

    /// <summary>
    /// The same alarm codes as the math-channel editor offers them (None, H, L).
    /// </summary>
    public enum modbusAlarmDefComparator : short
    {
        Alarm_Off = EventAlarmType.OFF,
        Alarm_H = EventAlarmType.HIGH,
        Alarm_L = EventAlarmType.LOW,
    }
}
