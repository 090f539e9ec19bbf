using System.Collections.Generic;

namespace MelviRix.Osci
{
    /// <summary>
    /// WT5000 power analyser: seven elements of a voltage and a current input (channels 1-14, odd
    /// the voltages). It takes the range commands of SendCmdList per element.
    /// </summary>
    public class WT5000Comm : YokogawaComm
    {
        protected override int ChannelCount { get { return 14; } }

        /// <summary>
        /// Sends the commands in order and stops at the first that fails. Two channel indices
        /// share one element (0 and 1 are ELEMent1).
        /// </summary>
        public override bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return this.WithLink(host, () =>
            {
                bool ok = true;
                foreach (CalibChannelSet cmd in cmdList)
                {
                    string element = string.Format(":ELEMent{0}", cmd.ChIndex / 2 + 1);
                    string header = CommandHeader(cmd.CmdType);
                    ok = ok && header != null && this.Send(header + element + " " + cmd.Value);
                }
                return ok && this.Done();
            });
        }

        private static string CommandHeader(CalibProperty property)
        {
            switch (property)
            {
                case CalibProperty.URange: return ":VOLTage:RANGe";
                case CalibProperty.IRange: return ":CURRent:RANGe";
                case CalibProperty.IExtRatio: return ":CURRent:SRATio";
                case CalibProperty.IResistance: return ":CURRent:CT:RESistance";
                case CalibProperty.IProbeRatio: return ":CURRent:PROBe";
                case CalibProperty.Synchronize: return ":RATE:SYNChronize";
                case CalibProperty.Pll: return ":HARMonics:PLLSource";
                case CalibProperty.LineFilter: return ":FILTer:LINE";
                case CalibProperty.Wiring: return ":WIRing";
                default: return null;
            }
        }
    }
}
