using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Builds a display setting from a provider's tags, copies one and fits one to the tags a
    /// provider holds.
    /// </summary>
    public static class DisplaySettingHelper
    {
        /// <summary>A deep copy that keeps the marks.</summary>
        public static DisplaySetting Clone(DisplaySetting setting)
        {
            return DisplaySetting.Clone(setting, false);
        }

        /// <summary>
        /// A setting of groupNum groups showing the provider's tags in tag order, at most maxTagNum of
        /// them, NUM_WavePerGroup waves to a group; each wave scales over its channel's range.
        /// isMillisecond sets the millisecond time axis; autoScale sets automatic X and Y.
        /// </summary>
        public static DisplaySetting ConstructDisplaySetting(IDataProvider provider, int maxTagNum, int groupNum, LabelMode labelMode, bool isMillisecond, bool autoScale)
        {
            DisplaySetting setting = new DisplaySetting(groupNum, DataHelper.NUM_WavePerGroup);
            setting.Initialize(0);
            setting.labelMode = labelMode;
            setting.timeMode = isMillisecond ? TimeMode.Millisecond : TimeMode.RealTime;
            setting.autoX = autoScale;
            setting.autoY = autoScale;

            int tagNum = (provider != null && provider.Tags != null) ? Math.Min(provider.TagNum, maxTagNum) : 0;
            for (int i = 0; i < tagNum; ++i)
            {
                int g = i / DataHelper.NUM_WavePerGroup;
                int w = i % DataHelper.NUM_WavePerGroup;
                if (g >= setting.groups.Length)
                    break;
                GroupSetting group = setting.groups[g];
                group.use = true;
                ChannelInfo info = provider.Tags[i].channelInfo;
                WaveSetting wave = group.waves[w];
                wave.use = true;
                wave.logicalChNo = info.no;
                wave.scaleMin = info.min;
                wave.scaleMax = info.max > info.min ? info.max : info.min + 100;
                wave.yAxis.no = (short)w;
            }
            return setting;
        }

        /// <summary>
        /// Fits a setting to the provider: a wave whose channel the provider no longer holds is
        /// switched off. Groups and the other waves are kept.
        /// </summary>
        public static void CheckDisplaySetting(IDataProvider provider, DisplaySetting setting)
        {
            if (provider == null || provider.Tags == null || setting == null)
                return;
            foreach (GroupSetting group in setting.groups)
            {
                foreach (WaveSetting wave in group.waves)
                {
                    if (wave.use && FindTag(provider, wave.logicalChNo) < 0)
                        wave.use = false;
                }
            }
        }

        /// <summary>Whether group groupNo shows at least one used wave whose channel the provider holds.</summary>
        public static bool CheckGroupChannels(IDataProvider provider, DisplaySetting setting, int groupNo)
        {
            foreach (WaveSetting wave in setting.groups[groupNo].waves)
            {
                if (wave.use && FindTag(provider, wave.logicalChNo) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>Index of the provider's tag for a logical channel number, or -1.</summary>
        public static int FindTag(IDataProvider provider, long logicalChNo)
        {
            for (int i = 0; logicalChNo >= 0 && i < provider.TagNum; ++i)
            {
                ChannelInfo info = provider.Tags[i].channelInfo;
                if (info != null && info.no == logicalChNo)
                    return i;
            }
            return -1;
        }
    }
}
