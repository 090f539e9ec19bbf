/*
 * Reorders the bytes of the Modbus packet structures between host order and the device's
 * big-endian wire order. The struct overloads swap each multi-byte field in place through the
 * scalar overloads. Each scalar overload reverses the value's bytes, so converting twice gives
 * back the original value. That is why the same calls serve both for packets before sending and
 * for replies after receiving.
 */
using System;
using System.Text;
using System.Net;

namespace MelviRix.Driver.VZ
{
    internal class EndianConvertor
    {
        public static void Convert(ref MBAPHeader header)
        {
            // unitID is a single byte, so only the three 16-bit fields are swapped.
            header.TransactionId = Convert(header.TransactionId);
            header.ProtocolId = Convert(header.ProtocolId);
            header.byteNum = Convert(header.byteNum);
        }

        public static void Convert(ref ReqPacket packet)
        {
            // The function code is one byte and keeps its order.
            Convert(ref packet.header);
            packet.startRegister = Convert(packet.startRegister);
            packet.regNum = Convert(packet.regNum);
        }

        public static void Convert(ref ReqActionPacket packet)
        {
            Convert(ref packet.header);
            // The action type is swapped as a 16-bit value by casting through ushort.
            packet.actionType = (ActionType)Convert((ushort)packet.actionType);
        }
        
        public static void Convert(ref ReqGetDataPacket packet)
        {
            Convert(ref packet.header);
            packet.dataType = (GetDataType)Convert((ushort)packet.dataType);
        }

        public static void Convert(ref DataBlock block)
        {
            // Only the eight data values are swapped; the status bytes and the ASCII date and time
            // arrays keep their order.
            block.data01 = Convert(block.data01);
            block.data02 = Convert(block.data02);
            block.data03 = Convert(block.data03);
            block.data04 = Convert(block.data04);
            block.data05 = Convert(block.data05);
            block.data06 = Convert(block.data06);
            block.data07 = Convert(block.data07);
            block.data08 = Convert(block.data08);
        }

        public static void Convert(ref ChInfoBlock block)
        {
            block.IN = Convert(block.IN);
            block.RH = Convert(block.RH);
            block.RL = Convert(block.RL);
            block.SH = Convert(block.SH);
            block.SL = Convert(block.SL);
            block.SDP = Convert(block.SDP);
            block.BSL = Convert(block.BSL);
            block.RJC = Convert(block.RJC);
            block.UNIT = Convert(block.UNIT);
        }

        public static Int16 Convert(Int16 value)
        {
            // HostToNetworkOrder swaps the bytes only on a little-endian host and leaves them as
            // they are on a big-endian one.
            return IPAddress.HostToNetworkOrder(value);
        }

        public static UInt16 Convert(UInt16 value)
        {
            // This overload and the ones below reverse the bytes whatever the host order is, e.g.
            // 0x1234 becomes 0x3412.
            return BitConverter.ToUInt16(Convert(BitConverter.GetBytes(value)), 0);
        }

        public static Int32 Convert(Int32 value)
        {
            return IPAddress.HostToNetworkOrder(value);
        }

        public static Int64 Convert(Int64 value)
        {
            return BitConverter.ToInt64(Convert(BitConverter.GetBytes(value)), 0);
        }

        public static UInt64 Convert(UInt64 value)
        {
            return BitConverter.ToUInt64(Convert(BitConverter.GetBytes(value)), 0);
        }

        public static float Convert(float value)
        {
            return BitConverter.ToSingle(Convert(BitConverter.GetBytes(value)), 0);
        }

        public static double Convert(double value)
        {
            return BitConverter.ToDouble(Convert(BitConverter.GetBytes(value)), 0);
        }

        public static char Convert(char value)
        {
            return BitConverter.ToChar(Convert(BitConverter.GetBytes(value)), 0);
        }

        public static string Convert(string value)
        {
            string retStr = "";
            for (int i = 0; i < value.Length; i++)
            {
                retStr += Convert(value[i]);
            }

            return retStr;
        }

        static byte[] Convert(byte[] value)
        {
            int size = value.Length;
            byte[] retData = new byte[size];
            for (int i = 0; i < size; i++)
            {
                // Fills a new array from the end of the input backwards, e.g. {1,2,3,4} gives
                // {4,3,2,1}; the input array is left unchanged.
                retData[i] = value[size - i - 1];
            }

            return retData;
        }
    }
}
