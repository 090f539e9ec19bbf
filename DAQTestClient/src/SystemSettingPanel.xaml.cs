using System;
using System.Configuration;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace IxvoTro
{
    /// <summary>
    /// The server's system setting (editable only with the permission to change it) and this
    /// client's own preferences: alarm sound, data-load progress, trend time mode, channel label
    /// mode, display language and skin.
    /// </summary>
    public partial class SystemSettingPanel : UserControl
    {
        public SystemSetting Setting { get; private set; }
        public bool AllowModifyingSystemSetting { get; private set; }

        public bool IsAlarmSound { get; set; }
        public bool IsHideDataLoadProcess { get; set; }
        public TrendTimeMode TrendGraphTimeMode { get; set; }
        public LabelMode labelMode { get; set; }
        public int DispLanguage { get; set; }
        public int SkinStyle { get; set; }

        public Array ChIdentifiers { get { return Enum.GetValues(typeof(ChannelIdentifiers)); } }
        public Array TimeModes { get { return Enum.GetValues(typeof(TrendTimeMode)); } }
        public Array LabelModes { get { return Enum.GetValues(typeof(LabelMode)); } }

        public SystemSettingPanel(SystemSetting setting, bool allowModifyingSystemSetting)
        {
            InitializeComponent();
            Setting = setting;
            AllowModifyingSystemSetting = allowModifyingSystemSetting;
            int skinStyle;
            int.TryParse(ConfigurationManager.AppSettings["SkinStyle"], out skinStyle);
            SkinStyle = skinStyle;
            // Bound when the panel loads: the caller sets the preferences after construction.
            this.Loaded += delegate { this.DataContext = this; };
        }
    }
}
