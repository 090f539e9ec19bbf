using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// One channel of a data provider: how its value sits in a scan (an optional 2-byte status
    /// word, then the value in the tag's storage type) and whether it holds an alarm until it is
    /// acknowledged.
    /// </summary>
    public class ChannelData
    {
        internal const short DefaultDataType = (short)DataType.Trend;
        /// <summary>Storage of a scaled (wave) channel: the raw 2-byte signed sample.</summary>
        internal const short WaveSampleType = 0x0002;

        private readonly IDataProvider owner;
        private readonly int tagIndex;
        private readonly int dataType;
        private readonly int valueSize;
        private readonly double decimalScale;
        private readonly double gain;
        private readonly double offset;
        private byte heldAlarm;

        /// <summary>
        /// With scaled the channel holds raw 2-byte signed samples (wave data) standing for
        /// sample × gain + offset; the tag's dataType is then the type of the scaled value.
        /// </summary>
        public ChannelData(IDataProvider owner, int tagIndex, TagInfo tag, bool dataStatusExist, double gain = 1.0, double offset = 0.0, bool scaled = false)
        {
            this.owner = owner;
            this.tagIndex = tagIndex;
            this.DataStatusExist = dataStatusExist;
            this.dataType = scaled ? WaveSampleType : StorageType(tag.dataType);
            this.valueSize = dataType & 0xFF;
            this.decimalScale = IsFloat(dataType) || scaled ? 1.0 : Math.Pow(10, tag.decimalPoint);
            this.gain = gain;
            this.offset = offset;
        }

        /// <summary>Whether the channel's scan part starts with a status word.</summary>
        public bool DataStatusExist { get; private set; }

        /// <summary>Bytes the channel takes in one scan.</summary>
        public int GetScanSize()
        {
            return (DataStatusExist ? 2 : 0) + valueSize;
        }

        /// <summary>
        /// The channel's part of a scan for a value, a data status and alarm bits. Integer storage
        /// keeps value × 10^decimalPoint, clamped to the type's range.
        /// </summary>
        public byte[] ConvertToDataBuffer(double value, DataStatus status, byte alarm)
        {
            byte[] buffer = new byte[GetScanSize()];
            int pos = 0;
            if (DataStatusExist)
            {
                ushort word = (ushort)(((int)status << 8) | alarm);
                buffer[0] = (byte)word;
                buffer[1] = (byte)(word >> 8);
                pos = 2;
            }
            WriteValue(buffer, pos, (value - offset) / gain);
            return buffer;
        }

        /// <summary>Reads the channel's value and status word from a scan starting at pos.</summary>
        public void ReadFromScan(byte[] scan, int pos, out double value, out ushort status)
        {
            status = 0;
            if (DataStatusExist)
            {
                status = BitConverter.ToUInt16(scan, pos);
                pos += 2;
            }
            value = ReadValue(scan, pos) * gain + offset;
        }

        public bool GetAlarmHold()
        {
            return heldAlarm != 0;
        }

        public void AckAlarm()
        {
            heldAlarm = 0;
        }

        /// <summary>Alarm bits held since the last acknowledge.</summary>
        public byte HeldAlarm
        {
            get { return heldAlarm; }
            set { heldAlarm = value; }
        }

        /// <summary>Smallest valid value held by the provider and its data number (-1 when none).</summary>
        public double GetMin(ref long dataNo)
        {
            return Extreme(ref dataNo, (a, b) => a < b);
        }

        /// <summary>Largest valid value held by the provider and its data number (-1 when none).</summary>
        public double GetMax(ref long dataNo)
        {
            return Extreme(ref dataNo, (a, b) => a > b);
        }

        private double Extreme(ref long dataNo, Func<double, double, bool> better)
        {
            double result = double.NaN;
            dataNo = -1;
            for (long no = owner.OriginNo; no < owner.NextNo; no++)
            {
                double value = 0;
                ushort status = 0;
                if (owner.GetData(tagIndex, no, ref value, ref status) && (status >> 8) == 0 &&
                    (dataNo < 0 || better(value, result)))
                {
                    result = value;
                    dataNo = no;
                }
            }
            return result;
        }

        internal void HoldAlarmBits(ushort status)
        {
            heldAlarm |= (byte)status;
        }

        /// <summary>The storage code used for a tag's dataType; unknown codes are kept as float.</summary>
        internal static int StorageType(int code)
        {
            code &= 0x1FFF;
            switch (code)
            {
                case 0x0001: case 0x0101: case 0x0801: case 0x0901: case 0x1801:
                case 0x0002: case 0x0102: case 0x0802: case 0x0902:
                case 0x0004: case 0x0104: case 0x0804: case 0x0904:
                case 0x0404: case 0x0504: case 0x0604:
                case 0x0408: case 0x0508:
                    return code;
                default:
                    return DefaultDataType;
            }
        }

        private static bool IsFloat(int code)
        {
            return (code & 0x0400) != 0;
        }

        private static bool IsUnsigned(int code)
        {
            return (code & 0x0800) != 0;
        }

        private void WriteValue(byte[] buffer, int pos, double value)
        {
            byte[] bytes;
            if (IsFloat(dataType))
            {
                bytes = valueSize == 8 ? BitConverter.GetBytes(value) : BitConverter.GetBytes((float)value);
            }
            else
            {
                double raw = Math.Round(value * decimalScale);
                if (double.IsNaN(raw))
                {
                    raw = 0;
                }
                bool unsigned = IsUnsigned(dataType);
                switch (valueSize)
                {
                    case 1:
                        bytes = new byte[] { unsigned ? (byte)Clamp(raw, byte.MinValue, byte.MaxValue) : (byte)(sbyte)Clamp(raw, sbyte.MinValue, sbyte.MaxValue) };
                        break;
                    case 2:
                        bytes = unsigned ? BitConverter.GetBytes((ushort)Clamp(raw, ushort.MinValue, ushort.MaxValue))
                                         : BitConverter.GetBytes((short)Clamp(raw, short.MinValue, short.MaxValue));
                        break;
                    default:
                        bytes = unsigned ? BitConverter.GetBytes((uint)Clamp(raw, uint.MinValue, uint.MaxValue))
                                         : BitConverter.GetBytes((int)Clamp(raw, int.MinValue, int.MaxValue));
                        break;
                }
            }
            Array.Copy(bytes, 0, buffer, pos, bytes.Length);
        }

        private double ReadValue(byte[] scan, int pos)
        {
            if (IsFloat(dataType))
            {
                return valueSize == 8 ? BitConverter.ToDouble(scan, pos) : BitConverter.ToSingle(scan, pos);
            }
            bool unsigned = IsUnsigned(dataType);
            double raw;
            switch (valueSize)
            {
                case 1:
                    raw = unsigned ? (double)scan[pos] : (sbyte)scan[pos];
                    break;
                case 2:
                    raw = unsigned ? (double)BitConverter.ToUInt16(scan, pos) : BitConverter.ToInt16(scan, pos);
                    break;
                default:
                    raw = unsigned ? (double)BitConverter.ToUInt32(scan, pos) : BitConverter.ToInt32(scan, pos);
                    break;
            }
            return raw / decimalScale;
        }

        private static double Clamp(double value, double min, double max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
