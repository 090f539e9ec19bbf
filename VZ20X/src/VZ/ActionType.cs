/*
 * Enumerations of the byte and 16-bit codes that VZ20XModbusTCP sends or decodes: get-data status,
 * start/stop actions, new/old data selection and function error codes.
 */
namespace MelviRix.Driver.VZ
{
    enum GetDataStatus : byte
    {
        None = 0x00,
        NoData = 0x01,
        LossData = 0x02,
    }

    enum ActionType : ushort
    {
        StartMeas = 0x0001,
        StopMeas = 0x0002,
    }

    enum GetDataType : ushort
    {
        NewData = 0x0001,
        OldData = 0x0002,
    }

    enum FuncErrorCode : byte 
    {
        FunctionCode = 0x01,
        RegisterNo = 0x02,
        RegisterNum = 0x03,
    }

}
