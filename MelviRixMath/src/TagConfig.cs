using MelviRix.Data.Core;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace MelviRix.Math
{
    /// <summary>
    /// One calculated channel: its tag, the expression that computes it, four alarms (kind as
    /// EventAlarmType, value) and the TLOG output period in seconds.
    /// </summary>
    [DataContract]
    public class TagConfig
    {
        public const int NUM_Alarm = 4;

        [DataMember]
        public TagInfo tagInfo = new TagInfo() { dataType = (short)DataType.TYPE_FLOAT };
        [DataMember]
        public string expression = "";
        [DataMember]
        public short[] alarmTypes = new short[NUM_Alarm];
        [DataMember]
        public double[] alarmValues = new double[NUM_Alarm];
        [DataMember]
        public int tlogTime = 3600;

        /// <summary>
        /// Takes one saved calculated channel (an item of "MathChannel" in the test's 演算 JSON:
        /// TagNo, TagComment, DeciPos, Min, Max, Unit, Expression, TLOGTime, AlarmSetting[Type,
        /// Value]) into this tag; what the item lacks keeps its value.
        /// </summary>
        public void ParseSetting(JToken channel)
        {
            if (channel == null)
            {
                return;
            }
            ChannelInfo info = tagInfo.channelInfo;
            if (channel["TagNo"] != null)
            {
                tagInfo.tagNo = (string)channel["TagNo"] ?? "";
                info.tagNo = tagInfo.tagNo;
            }
            if (channel["TagComment"] != null)
            {
                tagInfo.tagComment = (string)channel["TagComment"] ?? "";
                info.tagComment = tagInfo.tagComment;
            }
            if (channel["DeciPos"] != null)
            {
                info.decimalPoint = (int)channel["DeciPos"];
                tagInfo.decimalPoint = (short)info.decimalPoint;
            }
            if (channel["Unit"] != null)
            {
                info.unit = (string)channel["Unit"] ?? "";
            }
            if (channel["Min"] != null)
            {
                info.min = (double)channel["Min"];
            }
            if (channel["Max"] != null)
            {
                info.max = (double)channel["Max"];
            }
            if (channel["Expression"] != null)
            {
                expression = (string)channel["Expression"] ?? "";
            }
            if (channel["TLOGTime"] != null)
            {
                tlogTime = (int)channel["TLOGTime"];
            }
            JToken alarms = channel["AlarmSetting"];
            if (alarms is JArray)
            {
                int j = 0;
                foreach (JToken alarm in alarms)
                {
                    if (j >= alarmTypes.Length)
                    {
                        break;
                    }
                    string type = (string)alarm["Type"];
                    alarmTypes[j] = (short)(type == "H" ? EventAlarmType.HIGH : type == "L" ? EventAlarmType.LOW : EventAlarmType.OFF);
                    alarmValues[j] = alarm["Value"] != null ? (double)alarm["Value"] : 0.0;
                    j++;
                }
            }
        }
    }
}
