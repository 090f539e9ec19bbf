/*
 * Holds the connection settings for every supported transport in one object. CommType selects
 * which nested settings object builds the connection string. The constructor fills each nested
 * object with its defaults, so switching CommType never meets a null settings object. Timeout is
 * passed to the comm object that DeviceBase.MakeComm builds from these settings.
 */
namespace MelviRix.Driver
{
    /// <summary>
    /// Derives from TMComm to share the MakeConnectionString contract; the override hands off to
    /// the nested object that CommType selects.
    /// </summary>
    public class CommParam : TMComm
    {
        public CommType CommType { get; set; }

        public RS232C RS232 { get; set; }

        public Ethernet Ethernet { get; set; }

        public TMGpib Gpib { get; set; }

        public TMRS232C TMRS232 { get; set; }

        public TMUsb Usb { get; set; }

        public TMVXI11 VXI11 { get; set; }

        public int Timeout { get; set; }

        public string ExtData { get; set; }

        public int TMTrimTailSize { get; set; }

        public CommParam()
        {
            CommType = MelviRix.Driver.CommType.None;
            RS232 = new RS232C();
            Ethernet = new Ethernet();
            Gpib = new TMGpib();
            TMRS232 = new TMRS232C();
            Usb = new TMUsb();
            VXI11 = new TMVXI11();
            // Default timeout that DeviceBase.MakeComm passes to each comm object's Setup or
            // constructor.
            Timeout = 5000;
            ExtData = "";

            TMTrimTailSize = 0;
        }

        /// <summary>
        /// USB and VISA USB both use the Usb settings, and the two socket types share Ethernet.
        /// None and any type not listed give an empty string.
        /// </summary>
        public override string MakeConnectionString()
        {
            string result = "";
            switch (CommType)
            {
                case MelviRix.Driver.CommType.TM_CTL_GPIB:
                    result = Gpib.MakeConnectionString();
                    break;
                case MelviRix.Driver.CommType.TM_CTL_RS232:
                    result = TMRS232.MakeConnectionString();
                    break;
                case MelviRix.Driver.CommType.TM_CTL_USB:
                    result = Usb.MakeConnectionString();
                    break;
                case MelviRix.Driver.CommType.TM_CTL_VXI11:
                    result = VXI11.MakeConnectionString();
                    break;
                case MelviRix.Driver.CommType.TM_CTL_ETHER:
                    // The Ethernet port is not used here: host h gives h,anonymous, with an empty
                    // last field.
                    result = string.Format("{0},{1},{2}", Ethernet.Host, "anonymous", "");
                    break;
                case MelviRix.Driver.CommType.TM_CTL_SOCKET:
                    result = Ethernet.MakeConnectionString();
                    break;
                case MelviRix.Driver.CommType.TM_CTL_VISAUSB:
                    result = Usb.MakeConnectionString();
                    break;
                
                case MelviRix.Driver.CommType.RS232:
                    result = RS232.MakeConnectionString();
                    break;
                    
                case MelviRix.Driver.CommType.SOCKET:
                    result = Ethernet.MakeConnectionString();
                    break;
                
                default:
                    result = "";
                    break;
            }
            return result;
        }
    }
}
