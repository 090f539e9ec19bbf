// Stand-in for NModbus4 (Modbus.Utility): the checksums of the serial frame formats, used by the
// RTU and ASCII transports of this stand-in.
namespace Modbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF); sent low byte first.</summary>
        public static ushort CalculateCrc(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    bool lsb = (crc & 1) != 0;
                    crc >>= 1;
                    if (lsb)
                    {
                        crc ^= 0xA001;
                    }
                }
            }
            return crc;
        }

        /// <summary>LRC of Modbus ASCII: two's complement of the 8-bit sum of the bytes.</summary>
        public static byte CalculateLrc(byte[] data, int offset, int count)
        {
            byte sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum = unchecked((byte)(sum + data[i]));
            }
            return unchecked((byte)(-sum));
        }
    }
}
