using System.Globalization;

namespace MelviRix.Osci
{
    /// <summary>
    /// Continuous acquisition from a WT5000, whose data update rate is the scan interval: Open
    /// sets the instrument's update rate to UpdateRate.
    /// </summary>
    public class WT5000Controller : OsciController
    {
        public WT5000Controller(IOsciDeviceComm comm = null)
            : base(comm)
        {
        }

        public override bool Open(string host, OsciDeviceType devType)
        {
            bool ok = base.Open(host, devType);
            if (ok)
            {
                ok = this.comm.TestSendCommand(string.Format(CultureInfo.InvariantCulture, ":RATE {0}MS", this.UpdateRate));
            }
            return ok;
        }
    }
}
