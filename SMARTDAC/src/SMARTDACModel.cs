/*
 * Result codes for the driver's internal read helpers (GXCommError) and for its login steps
 * (LoginErrorCode).
 */
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    public enum GXCommError
    {
        None,
        CommErr,
        CommandErr,
        ErrDevType,
        ErrMeasMode,
        ErrMonitorGroupConfig
    }

    public enum LoginErrorCode
    {
        None,
        ConnectError,
        LoginInfoError,
        ReachMaxConnect
    }
}
