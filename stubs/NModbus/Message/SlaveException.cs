// Stand-in for NModbus4 (Modbus.Message): the error a master raises when the slave answers with a
// Modbus exception response (function code | 0x80, exception code).
using System;

namespace Modbus.Message
{
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte exceptionCode)
            : base(String.Format("Modbus slave exception: function code {0}, exception code {1} ({2}).",
                functionCode, exceptionCode, Describe(exceptionCode)))
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }

        public byte FunctionCode { get; private set; }

        public byte SlaveExceptionCode { get; private set; }

        private static string Describe(byte code)
        {
            switch (code)
            {
                case 1: return "illegal function";
                case 2: return "illegal data address";
                case 3: return "illegal data value";
                case 4: return "slave device failure";
                case 5: return "acknowledge";
                case 6: return "slave device busy";
                default: return "unknown";
            }
        }
    }
}
