using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// One measuring channel as a device driver reports it: number, names, unit, display range,
    /// decimal point and up to four alarms. It crosses WCF between the driver proxy and its client
    /// and is stored by the test base (TestGroupSetting) field by field.
    /// </summary>
    [Serializable]
    public class ChannelInfo : ICloneable
    {
        /// <summary>Number of alarm slots every channel carries.</summary>
        public const int NUM_Alarm = 4;

        public int no;
        public string tagNo = "";
        public string tagComment = "";
        public string unit = "";
        /// <summary>Channel type: the low 13 bits are a <see cref="DataType"/> code, higher bits <see cref="ChannelType"/> flags.</summary>
        public int type;
        public int decimalPoint;
        public double min;
        public double max;
        public double origMin;
        public double origMax;
        public double rangeMin;
        public double rangeMax;
        /// <summary>Alarm kinds (<see cref="AlarmType"/>): 1 high, 2 low, 0 none.</summary>
        public short[] alarmTypes = new short[NUM_Alarm];
        public double[] alarmValues = new double[NUM_Alarm];

        public object Clone()
        {
            ChannelInfo info = (ChannelInfo)MemberwiseClone();
            info.alarmTypes = alarmTypes == null ? null : (short[])alarmTypes.Clone();
            info.alarmValues = alarmValues == null ? null : (double[])alarmValues.Clone();
            return info;
        }
    }
}
