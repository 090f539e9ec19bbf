/*
 * Builds a TagInfo record for one float tag, with its channel info, display limits and four alarm
 * slots, and assigns tag numbers through a counter passed by ref. calcMaxMin first puts min and
 * max in order and clamps them to ±200000. The counter is read and then incremented, so index
 * keeps the old value while devChNo and channelInfo.no get the new one.
 */
using MelviRix.Data.Core;

namespace MelviRix.Power.Base
{
    public class TagInfoHelper
    {
        /// <summary>
        /// 制作标签
        /// </summary>
        public static TagInfo MakeTagInfo(ref int tagIndex, string tagNo, string tagComment,
            string unit = "", int deciPos = 3, double min = -30000, double max = 30000, bool hlAlarm = false)
        {
            calcMaxMin(ref min, ref max);
            // The initializer runs in order. Starting from tagIndex 5, index gets 5, devChNo and
            // channelInfo.no get 6, and the caller sees 6.
            TagInfo tagInfo = new TagInfo()
            {
                index = (short)tagIndex++,
                devIndex = 0,
                devChNo = tagIndex,
                dataType = 1028,
                decimalPoint = (short)deciPos,
                tagNo = tagNo,
                tagComment = tagComment,
                channelInfo = new ChannelInfo() 
                {
                    no = tagIndex, 
                    type = 260,
                    decimalPoint = deciPos,
                    min = min,
                    max = max,
                    origMin = 0,
                    origMax = 0,
                    rangeMin = 0,
                    rangeMax = 0,
                    tagNo = tagNo,
                    tagComment = tagComment,
                    unit = unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4]
                }
            };
            for (int i = 0; i < 4; i++)
            {
                tagInfo.channelInfo.alarmTypes[i] = 0;
                tagInfo.channelInfo.alarmValues[i] = 0;
            }
            // With hlAlarm, slot 0 becomes a high alarm at 1.5 × max and slot 1 a low alarm at 1.5
            // × min, using the clamped values; the default limits give 45000 and -45000.
            if (hlAlarm)
            {
                tagInfo.channelInfo.alarmTypes[0] = 1;
                tagInfo.channelInfo.alarmValues[0] = max * 1.5;
                tagInfo.channelInfo.alarmTypes[1] = 2;
                tagInfo.channelInfo.alarmValues[1] = min * 1.5;
            }
            return tagInfo;
        }

        /// <summary>
        /// Swaps a reversed pair, then clamps each value to [-200000, 200000]. For example, min
        /// 300000 with max 10 becomes min 10 and max 200000.
        /// </summary>
        private static void calcMaxMin(ref double min, ref double max)
        {
            if (min > max)
            {
                double mb = max;
                max = min;
                min = mb;
            }

            if (min < -200000)
            {
                min = -200000;
            }
            if (max < -200000)
            {
                max = -200000;
            }
            if (min > 200000)
            {
                min = 200000;
            }
            if (max > 200000)
            {
                max = 200000;
            }
        }
    }
}
