/*
 * Converts CAN payload bytes into the forms the transports need: an uppercase hex string with two
 * digits per byte, or a copy of the array with the bytes in reverse order.
 */
namespace MelviRix.CAN
{
    public class CANHelper
    {
        public static string MakeCANFrameStr(byte[] data, int length)
        {
            string frame = "";
            // Stops at whichever is shorter, the array or length, so a short array never causes an
            // index error.
            for (uint i = 0; i < data.Length && i < length ; i++)
            {
                frame += string.Format("{0:X2}", data[i]);
            }

            return frame;
        }

        public static byte[] EndianConvert(byte[] value)
        {
            int length = value.Length;
            byte[] array = new byte[length];
            for (int i = 0; i < length; i++)
            {
                array[i] = value[length - i - 1];
            }
            return array;
        }
    }
}
