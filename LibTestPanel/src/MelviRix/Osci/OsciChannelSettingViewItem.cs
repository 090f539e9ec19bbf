/*
 * Wraps an OsciChannel for binding. Writes go straight into the wrapped channel, and the coupling,
 * probe, range and trigger settings are exposed as ints cast to and from their enum types.
 * ChannelNo is a label built once in the constructor.
 */
using System.ComponentModel;

namespace MelviRix.Osci
{
    /// <summary>
    /// 示波器通道设置查看类
    /// </summary>
    public class OsciChannelSettingViewItem : INotifyPropertyChanged
    {
        public OsciChannelSettingViewItem(OsciChannel osciChannelSetting)
        {
            this.OsciChSetting = osciChannelSetting;

            if (osciChannelSetting.SubChNo > 0)
            {
                // A sub-channel number above zero is added as a suffix: ChNo 3 with SubChNo 2
                // gives CH3_2, while SubChNo 0 gives CH3.
                this.ChannelNo = string.Format("CH{0}_{1}", osciChannelSetting.ChNo, osciChannelSetting.SubChNo);
            }
            else
            {
                this.ChannelNo = string.Format("CH{0}", osciChannelSetting.ChNo);
            }

            RelationType = 0;
        }

        public OsciChannel OsciChSetting { get; set; }

        public string DeviceName { get; set; }
        public string ChannelNo { get; set; }
        /// <summary>
        /// No range check is made, so any int is stored as the enum value.
        /// </summary>
        public int Coupling { get { return (int)OsciChSetting.Coupling; } set { OsciChSetting.Coupling = (CouplingMode)value; } }
        public int Probe { get { return (int)OsciChSetting.Probe; } set { OsciChSetting.Probe = (ProbeType)value; } }
        public int Range { get { return (int)OsciChSetting.Range; } set { OsciChSetting.Range = (RangeType)value; } }
        public int OrTrigger { get { return (int)OsciChSetting.OrTrigger; } set { OsciChSetting.OrTrigger = (OrTriggerType)value; } }
        public int AndTrigger { get { return (int)OsciChSetting.AndTrigger; } set { OsciChSetting.AndTrigger = (AndTriggerType)value; } }
        public int RelationType { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name when at least one handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
