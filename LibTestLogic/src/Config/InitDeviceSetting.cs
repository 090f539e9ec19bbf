using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    /// <summary>One channel of a catalogue test's acquisition group: device (type, name), channel number and the name it gets.</summary>
    public class InitChSetting
    {
        public string deviceType = "";
        public string deviceName = "";
        public string chNo = "";
        public string chName = "";
    }

    public class InitGroupSetting
    {
        public string groupName = "";
        public List<InitChSetting> channels = new List<InitChSetting>();
    }

    /// <summary>
    /// The acquisition device a catalogue test presets: for the low-speed one the sampling interval
    /// and the channel groups, for the high-speed one the device (type, name) and its sample rate.
    /// </summary>
    public class InitDeviceSetting
    {
        public double interval;
        public List<InitGroupSetting> groups = new List<InitGroupSetting>();
        public string deviceType = "";
        public string deviceName = "";
        public int sampleRate;
    }
}
