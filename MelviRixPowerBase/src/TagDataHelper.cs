/*
 * Packs measured values into a byte buffer at a running offset, passed by ref, that each call
 * advances. The status-bearing overloads write a 2-byte status word, with the DataStatus value in
 * its high byte, followed by the value as a 4-byte float; MakeDataBufferWithoutStatus writes only
 * the float. The provider overload and MakeDataBufferWithRange also advance a tag counter by one
 * per value. The range version chooses an over-range status from max and min before handing off to
 * the provider overload. Bytes are written in BitConverter's machine byte order.
 */
using System;
using MelviRix.Data.Core;

namespace MelviRix.Power.Base
{
    public class TagDataHelper
    {
        /// <summary>
        /// 测试数据生成瞬时值
        /// </summary>
        public static void MakeDataBuffer(double value, Byte[] buffer, ref int index)
        {
            //设置数据状态
            DataStatus status = 0;
            if (Double.IsNaN(value))
            {
                status = DataStatus.InvalidData;
            }

            //配置状态组合码
            ushort sts = (ushort)((int)status << 8);
            // Narrowing to float can lose precision, and a double beyond the float range becomes
            // an infinity.
            float v = (float)value;

            Byte[] stsB = BitConverter.GetBytes(sts);
            Byte[] valB = BitConverter.GetBytes(v);

            // The caller must leave at least 6 bytes after index, because Array.Copy throws when
            // the buffer is too short.
            Array.Copy(stsB, 0, buffer, index, stsB.Length);
            index += stsB.Length;
            Array.Copy(valB, 0, buffer, index, valB.Length);
            index += valB.Length;
        }
        /// <summary>
        /// 远程产生标签瞬时值
        /// </summary>
        /// <param name="provider">设备提供器</param>
        /// <param name="index">数据位置</param>
        /// <param name="tagIndex">标签位置</param>
        public static void MakeDataBuffer(IDataProvider provider, double value, Byte[] buffer, ref int index, ref int tagIndex, DataStatus status = 0)
        {
            //计算状态
            if (Double.IsNaN(value))
            {
                // NaN and the two infinities replace whatever status was passed in; any other
                // value keeps the caller's status.
                status = DataStatus.InvalidData;
            }
            else if (Double.IsPositiveInfinity(value))
            {
                status = DataStatus.OverPositiveRange;
            }
            else if (Double.IsNegativeInfinity(value))
            {
                status = DataStatus.OverNegativeRange;
            }

            //配置状态组合码
            ushort sts =  (ushort)((int)status << 8);
            float v = (float)value;

            Byte[] stsB = BitConverter.GetBytes(sts);
            Byte[] valB = BitConverter.GetBytes(v);

            Array.Copy(stsB, 0, buffer, index, stsB.Length);
            index += stsB.Length;
            Array.Copy(valB, 0, buffer, index, valB.Length);
            index += valB.Length;

            // tagIndex advances once per written value, so the tag position and the buffer
            // position stay in step for the caller.
            tagIndex++;
        }
        /// <summary>
        /// 远程产生标签瞬时值
        /// </summary>
        /// <param name="provider">设备提供器</param>
        /// <param name="index">数据位置</param>
        /// <param name="tagIndex">标签位置</param>
        public static void MakeDataBufferWithRange(IDataProvider provider, double max, double min, double value, Byte[] buffer, ref int index, ref int tagIndex, DataStatus status = 0)
        {
            //计算状态
            if (status == 0)
            {
                // Reached only when no status was passed in. With max 100, min -100 and value 150,
                // for example, the status becomes OverPositiveRange. NaN passes both comparisons
                // and is then flagged InvalidData by the overload called below.
                if (value > max)
                {
                    status = DataStatus.OverPositiveRange;
                }
                else if (value < min)
                {
                    status = DataStatus.OverNegativeRange;
                }
            }
            MakeDataBuffer(provider, value, buffer, ref index, ref tagIndex, status);
        }

        /// <summary>
        /// Writes just the 4 float bytes, so index advances by 4 and no tag counter changes.
        /// </summary>
        public static void MakeDataBufferWithoutStatus(double value, Byte[] buffer, ref int index)
        {
            Byte[] valB = BitConverter.GetBytes((float)value);

            Array.Copy(valB, 0, buffer, index, valB.Length);
            index += valB.Length;
        }

        //计算报警的函数，目前未使用
        private static ushort CalcAlarm(IDataProvider provider, double value, DataStatus status, int tagIndex)
        {
            ushort alarmSts = 0;
            ushort sts = (ushort)((int)status << 8);
            byte alarmBit = 0;
            //获取标签信息
            ChannelInfo info = provider.Tags[tagIndex].channelInfo;
            // Bit i of the low byte is set when alarm slot i is type 1 and the status is
            // over-positive, or type 2 and over-negative. The result is the shifted status plus
            // these bits.
            for (int i = 0; i < info.alarmTypes.Length && i < info.alarmValues.Length; i++)
            {
                if (info.alarmTypes[i] == 1 && status == DataStatus.OverPositiveRange)
                {
                    alarmBit |= (byte)(1 << i);
                }
                else if (info.alarmTypes[i] == 2 && status == DataStatus.OverNegativeRange)
                {
                    alarmBit |= (byte)(1 << i);
                }
            }
            alarmSts = (byte)alarmBit;
            return (ushort)(sts + alarmSts);
        }
    }
}
