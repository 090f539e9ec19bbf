/*
 * Modbus function codes for the driver; ErrorBit (0x80) OR-ed onto a code marks an exception
 * reply.
 */
using System;

namespace MelviRix.Driver.VZ
{
    [Flags]
    enum Functions : byte
    {
        RdHoldingReg = 3,
        WritMultiRegs = 16,
        SendCommonData = 71,   // SendCommonData
        Act = 70,

        ErrorBit = (byte)(1 << 7),
    };

}
