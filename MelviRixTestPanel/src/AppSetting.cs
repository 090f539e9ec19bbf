/*
 * Holds client login and display preferences; the constructor sets defaults of a local host, the
 * admin user, alarm sound off, hidden data-load progress, absolute trend times, channels labelled
 * by number and selected node id 0.
 */
using MelviRix.Test.Base;
namespace MelviRix.Test.Panel
{
    public class AppSetting
    {
        public string LoginHost { get; set; }
        public string LoginUser { get; set; }
        public bool AlarmSound { get; set; }
        public bool HideDataLoadProcess { get; set; }
        public TrendTimeMode TrendGraphTimeMode { get; set; }
        public Data.Core.LabelMode ChLableMode { get; set; }
        public long SelectedNodeId { get; set; }
        public AppSetting()
        {
            LoginHost = "localhost";
            LoginUser = "admin";
            AlarmSound = false;
            HideDataLoadProcess = true;
            TrendGraphTimeMode = TrendTimeMode.Absolute;
            ChLableMode = Data.Core.LabelMode.Number;
            SelectedNodeId = 0;

        }
    }

}
