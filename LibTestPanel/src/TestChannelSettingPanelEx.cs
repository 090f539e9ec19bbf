/*
 * Gives each tab a GroupTempChannelSettingPanel with extended columns 1, 2 and 7 hidden, and
 * builds default channel names according to the TestPointName application setting.
 */
using System;

namespace MelviRix.Test.Panel
{
    public class TestChannelSettingPanelEx : TestChannelSettingPanel
    {
        public TestChannelSettingPanelEx()
        {

        }

        protected override IChannelSettingPanel CreateChannelSettingPanel()
        {
            GroupTempChannelSettingPanel panel = new GroupTempChannelSettingPanel();
            panel.HideExtendColumns(new int[] { 1, 2, 7 });
			return panel;
        }

        /// <summary>
        /// Same as the override, but the caller chooses which extended column indexes to hide.
        /// </summary>
        protected IChannelSettingPanel CreateChannelSettingPanel(int[] extendColumnIndexes)
        {
            GroupTempChannelSettingPanel panel = new GroupTempChannelSettingPanel();
            panel.HideExtendColumns(extendColumnIndexes);
			return panel;
        }

        /// <summary>
        /// With TestPointName DEV-CH, device "D1" and channel number 3 give "D1-3", and DEV-TAG
        /// uses the tag number instead. Any other value, including a missing setting, gives the
        /// test point resource text plus the one-based index, so chIndex 0 ends in "1".
        /// </summary>
        protected override String GetDefaultChannelName(ChannelListViewItem ch,int tabNo, int chIndex, String deviceName)
        {

            String name = "";
            String mode = System.Configuration.ConfigurationManager.AppSettings["TestPointName"];
            if (mode == "DEV-CH")
            {
                name = string.Format("{0}-{1}", deviceName, ch.ChannelNo);
            }
            else if (mode == "DEV-TAG")
            {
                name = string.Format("{0}-{1}", deviceName, ch.TagNo);
            }
            else
            {
                IChannelSettingPanel chPanel = groupPanels[tabNo];
                name = Resource.IDS_TestPoint + (chIndex + 1).ToString();
            }
            return name;
        }

    }
}
