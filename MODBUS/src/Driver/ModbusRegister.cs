/*
 * Identifies one 16-bit Modbus register by function code and address, and records how many
 * consecutive words the value starting there spans. Equality, hashing and ordering use only
 * function code and address. The word count therefore travels with dictionary keys and set entries
 * without affecting lookups or duplicate checks.
 */
using System;

namespace MelviRix.Driver
{
    public struct ModbusRegister : IComparable
    {
        public Byte funcCode;
        public UInt16 address;
        /// <summary>
        /// Set from the data type by ModbusComm; the trailing words of a multi-word value keep 1.
        /// </summary>
        public Byte indivisibleCount;

        public ModbusRegister(Byte funcCode, UInt16 address)
        {
            this.funcCode = funcCode;
            this.address = address;
            this.indivisibleCount = 1;
        }
        public ModbusRegister(Byte funcCode, UInt16 address, Byte indivisibleCount)
        {
            this.funcCode = funcCode;
            this.address = address;
            this.indivisibleCount = indivisibleCount;
        }
        public int CompareTo(object obj)
        {
            int ret = 0;
            // Orders by function code, then by address. An argument that is not a ModbusRegister
            // compares as equal.
            if (obj is ModbusRegister)
            {
                var other = (ModbusRegister)obj;
                if (funcCode == other.funcCode && address == other.address)
                {
                    ret = 0;
                }
                else if (funcCode < other.funcCode || (funcCode == other.funcCode && address < other.address))
                {
                    ret = -1;
                }
                else
                {
                    ret = 1;
                }
            }
            return ret;
        }

        public override int GetHashCode()
        {
            // XOR of the two values lets different pairs collide, e.g. code 3 at address 0 and
            // code 0 at address 3, but Equals still tells them apart.
            return (funcCode.GetHashCode() ^ address.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            return (obj is ModbusRegister) && (this == (ModbusRegister)obj);
        }
        
        public static bool operator ==(ModbusRegister lhs, ModbusRegister rhs)
        {
            return (lhs.funcCode == rhs.funcCode && lhs.address == rhs.address);
        }
        public static bool operator !=(ModbusRegister lhs, ModbusRegister rhs)
        {
            return (lhs.funcCode != rhs.funcCode || lhs.address != rhs.address);
        }
    }
}
