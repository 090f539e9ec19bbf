/*
 * Reuses every WTHandler behaviour and only replaces the voltage and current range and auto
 * command strings for this model.
 */
namespace MelviRix.Driver
{
    public class WT300Handler : WTHandler
    {
        public WT300Handler(IComm comm, WTSetting setting) : base(comm, setting)
        {
            U_Range = ":VOLTage:RANGE";
            U_Auto  = ":VOLTAGE:AUTO";
            I_Range = ":CURRent:RANGE";
            I_Auto  = ":CURRent:AUTO";
            I_DIRect= ":CURRent:AUTO {0}";
            I_QAuto = ":CURRent:AUTO?";
        }
    }
}
