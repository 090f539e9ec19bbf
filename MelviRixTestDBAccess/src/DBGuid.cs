/*
 * Builds a 64-bit id from a new GUID: its first eight bytes, with the low four bits taken from its
 * last byte.
 */
using System;

namespace MelviRix.Test.DBAccess
{
    public class DBGuid
    {
        public static long MakeId()
        {
            byte[] guidArray = Guid.NewGuid().ToByteArray();
            return ((Int64)BitConverter.ToUInt64(guidArray, 0) & unchecked((Int64)0xfffffffffffffff0)) | ((Byte)guidArray[guidArray.Length - 1] & Convert.ToInt64(0x0f));
        }
    }
}
