// Stand-in for NModbus4 (Modbus.Data): how register words and coil bits are laid out in Modbus
// messages (words big-endian, bits packed LSB first), used by this stand-in's masters.
using System;

namespace Modbus.Data
{
    public static class DataPacking
    {
        public static byte[] PackWords(ushort[] words)
        {
            byte[] bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[2 * i] = (byte)(words[i] >> 8);
                bytes[2 * i + 1] = (byte)words[i];
            }
            return bytes;
        }

        public static ushort[] UnpackWords(byte[] bytes, int offset, int count)
        {
            ushort[] words = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                words[i] = (ushort)((bytes[offset + 2 * i] << 8) | bytes[offset + 2 * i + 1]);
            }
            return words;
        }

        public static byte[] PackBits(bool[] bits)
        {
            byte[] bytes = new byte[(bits.Length + 7) / 8];
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    bytes[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            return bytes;
        }

        public static bool[] UnpackBits(byte[] bytes, int offset, int count)
        {
            bool[] bits = new bool[count];
            for (int i = 0; i < count; i++)
            {
                bits[i] = (bytes[offset + i / 8] & (1 << (i % 8))) != 0;
            }
            return bits;
        }
    }
}
