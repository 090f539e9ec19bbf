/*
 * Builds the channel-setting tabs for a temperature-rise test, filling each group's channel panel
 * from the test setting and its per-group ambient and judge settings. Setup runs the base setup
 * and then hides extended columns, which differ in UL product mode. Saving writes every panel back
 * first, then validates in order: the UL-only checks, the base panel's conversion, and finally the
 * total channel count. Each failed check shows its own error dialog and stops the checks after it.
 * GetDefaultChannelName builds default test point names from an application setting.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Groups in setting.Setting.Groups, GroupAmbients and GroupJudgeChs are matched to group
    /// panels by the same index.
    /// </summary>
    public class TempTestChannelSettingPanel : TestChannelSettingPanel
    {
        #region members
        private TempUpTestSetting setting;
        private IServerDataModel serverDataModel;
        /// <summary>
        /// Upper limit on the sum of channels over all groups, checked by CheckChannelNum.
        /// </summary>
        private const int maxTotalChannel = 500;
        #endregion

        public TempTestChannelSettingPanel()
        {
            // Sets a limit defined by the base panel; how it is applied is decided there.
            this.maxChannelOrTerminalCount = 100;
        }

        public bool Setup(int groupNum, IServerDataModel serverDataModel, TempUpTestSetting setting, WorkPanelMode panelMode)
        {
            this.serverDataModel = serverDataModel;
            this.setting = setting;

            // The base setup is given the inner Setting and an empty string; the fields above must
            // be stored first, because the conversion overrides read them.
            bool ret = this.Setup(groupNum, serverDataModel, setting.Setting, panelMode, "");

            // UL模式时，隐藏对应的扩展列
            if (serverDataModel.ProductMode == "UL")
            {
                // 转换数据到界面
                this.groupPanels.ForEach((panel) =>
                {
                    if (panel is GroupTempChannelSettingPanel)
                    {
                        (panel as GroupTempChannelSettingPanel).HideExtendColumns(new int[] { 10, 11 });
                    }
                });
            }
            // 其他模式时，隐藏对应的扩展列
            else
            {
                // 转换数据到界面
                this.groupPanels.ForEach((panel) =>
                {
                    if (panel is GroupTempChannelSettingPanel)
                    {
                        (panel as GroupTempChannelSettingPanel).HideExtendColumns(new int[] { 7 });
                    }
                });
            }

            return ret;
        }

        protected override IChannelSettingPanel CreateChannelSettingPanel()
        {
            return new GroupTempChannelSettingPanel();
        }

        protected override string GetDefaultChannelName(ChannelListViewItem ch, int tabNo, int chIndex, string deviceName)
        {
            string channelName = "";
            // The TestPointName app setting picks the format: "DEV-CH" gives device and channel
            // number, e.g. "D1-3", and "DEV-TAG" uses the tag number. Any other value, or none,
            // gives the resource prefix plus the one-based index, so index 0 becomes prefix + "1".
            if (ConfigurationManager.AppSettings["TestPointName"] == "DEV-CH")
            {
                channelName = string.Format("{0}-{1}", deviceName, ch.ChannelNo);
            }
            else if (ConfigurationManager.AppSettings["TestPointName"] == "DEV-TAG")
            {
                channelName = string.Format("{0}-{1}", deviceName, ch.TagNo);
            }
            else
            {
                channelName = Resource.IDS_TestPoint + (chIndex + 1).ToString();
            }
            return channelName;
        }

        protected override void ConvertDataToFrame()
        {
            // 转换数据到界面
            for (int i = 0; i < this.groupPanels.Count; i++)
            {
                GroupTempChannelSettingPanel channelPanel = (this.groupPanels[i] as GroupTempChannelSettingPanel);

                TestGroupSetting groupSetting = this.setting.Setting.Groups[i];
                // Ambient and judge settings are given to each panel before its group data is
                // converted, so the panel can show them together.
                channelPanel.AmbientSetting = this.setting.GroupAmbients[i];
                channelPanel.JudgeSetting = this.setting.GroupJudgeChs[i];
                channelPanel.ConvertDataToFrame(groupSetting);
            }

            // The base conversion runs after every group panel has been filled.
            base.ConvertDataToFrame();
        }

        protected override bool ConvertFrameToData()
        {
            // 先转换界面到数据，用于判断界面的设置值是否有问题
            for (int i = 0; i < this.groupPanels.Count; i++)
            {
                GroupTempChannelSettingPanel channelPanel = (this.groupPanels[i] as GroupTempChannelSettingPanel);

                TestGroupSetting groupSetting = this.setting.Setting.Groups[i];
                // The arrays are updated with the objects the panels hold now, which may be
                // different objects from those given out by ConvertDataToFrame.
                this.setting.GroupAmbients[i] = channelPanel.AmbientSetting;
                this.setting.GroupJudgeChs[i] = channelPanel.JudgeSetting;
                channelPanel.ConvertFrameToData(groupSetting);

            }

            // 判断通道设置
            bool ret = true;
            // UL模式时，检查通道设置
            if (this.serverDataModel.ProductMode == "UL")
            {
                // Only UL mode runs these checks; in other modes ret stays true.
                ret = ULChannelCheck();
            }

            if (ret)
            {
                ret = base.ConvertFrameToData();
                if (!ret)
                {
                    // A failed base conversion is reported here under its own error code.
                    MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3064);// 番号设定错误
                }
            }

            // 检查数采仪组配置完，测点总数是否超过最大值
            if (ret)
            {
                // The count check runs last, after the base conversion has finished.
                ret = this.CheckChannelNum();
            }

            return ret;
        }

        // 样品名号检查，逗号分隔，前7位（可补一个0）数字
        private bool CheckULSampleNo(string sampleNos)
        {
            // Null, empty or whitespace input fails. For each comma-separated entry, the text
            // before a '-' that is not at the first position must be 7 or 8 characters long and
            // parse as an int. Example: "1234567,12345678-2" passes with "1234567" and "12345678";
            // "123456" fails on length.
            bool ret = true;
            ret = !string.IsNullOrWhiteSpace(sampleNos);
            if (ret)
            {
                string[] names = sampleNos.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var name in names)
                {
                    string n = name.Trim();
                    if (name.IndexOf("-") > 0) n = name.Substring(0, name.IndexOf("-")).Trim();
                    int num = 0;
                    ret = (n.Length == 7 || n.Length == 8) && int.TryParse(n, out num);
                    if (!ret) break;
                }
            }
            return ret;
        }

        // TC类型测温通道不能为空
        private bool CheckULTcType(ObservableCollection<TestGroupSetting> groups)
        {
            // Fails at the first temperature channel, judged by its unit, whose Ext text is blank.
            bool ret = true;
            foreach (var group in groups)
            {
                foreach (TestChannelSetting channel in group.Channels)
                {
                    if (ChannelHelper.IsTemperatureChannel(channel.Channel.Channel.unit) && string.IsNullOrWhiteSpace(channel.Ext))
                    {
                        ret = false;
                        break;
                    }
                }
                if (!ret) break;
            }
            return ret;
        }

        //  环境温度测点必须设置
        private bool CheckULAmbient(ObservableCollection<GroupAmbientSetting> groupAmbients)
        {
            // Passes when at least one group has an ambient tag selected; an empty collection, or
            // groups with only null or empty lists, fail.
            bool ret = false;
            foreach(var group in groupAmbients)
            {
                if (group.TagIndexList != null && group.TagIndexList.Count > 0)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        // 功能名称不能为空
        private bool CheckULTagNameNull(ObservableCollection<TestGroupSetting> groups)
        {
            // Fails at the first channel whose name is null, empty or whitespace.
            bool ret = true;
            foreach (var group in groups)
            {
                foreach (TestChannelSetting channel in group.Channels)
                {
                    if (string.IsNullOrWhiteSpace(channel.Name))
                    {
                        ret = false;
                        break;
                    }
                }
                if (!ret) break;
            }
            return ret;
        }

        // 不能重名
        private bool CheckULTagNameDuplicate(ObservableCollection<TestGroupSetting> groups)
        {
            // Names are tracked across all groups, so a name used again in another group also
            // fails. The default string comparer is case-sensitive, so "T1" and "t1" count as
            // different names.
            bool ret = true;
            Dictionary<string, string> nameDic = new Dictionary<string, string>();
            foreach (var group in groups)
            {
                foreach (TestChannelSetting channel in group.Channels)
                {
                    if (nameDic.Count == 0)
                    {
                        nameDic.Add(channel.Name, channel.Name);
                    }
                    else
                    {
                        if (nameDic.ContainsKey(channel.Name))
                        {
                            ret = false;
                            break;
                        }
                        else
                        {
                            nameDic.Add(channel.Name, channel.Name);
                        }
                    }
                }
                if (!ret) break;
            }
            return ret;
        }

        // 不能为纯数字
        private bool CheckULTagNameValid(ObservableCollection<TestGroupSetting> groups)
        {
            bool ret = true;
            foreach (var group in groups)
            {
                foreach (TestChannelSetting channel in group.Channels)
                {
                    long num = 0;
                    // Any name that parses as a long fails, e.g. "123" or "-5"; "T123" passes.
                    if (long.TryParse(channel.Name, out num))
                    {
                        ret = false;
                        break;
                    }
                }
                if (!ret) break;
            }
            return ret;
        }


        /// <summary>
        /// Runs the UL checks in a fixed order and reports only the first failure. The name-null
        /// check comes before the number and duplicate checks, so those two never see blank names.
        /// </summary>
        private bool ULChannelCheck()
        {
            bool ret = false;
            // 样品名号检查，逗号分隔，前7位（可补一个0）数字
            ret = CheckULSampleNo(setting.Setting.SampleNo);
            if (!ret) MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3063);

            // 功能名称不能为空
            if (ret)
            {
                ret = CheckULTagNameNull(setting.Setting.Groups);
                if (!ret) MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3069); // 功能名称未设置
            }

            // 不能为纯数字
            if (ret)
            {
                ret = CheckULTagNameValid(setting.Setting.Groups);
                if (!ret) MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3070);
            }
            // 不能重名
            if (ret)
            {
                ret = CheckULTagNameDuplicate(setting.Setting.Groups);
                if (!ret) MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3071);
            }

            // TC类型测温通道不能为空
            if (ret)
            {
                ret = CheckULTcType(setting.Setting.Groups);
                if (!ret) MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3065);
            }

            // 环境温度测点必须设置
            if (ret)
            {
                ret = CheckULAmbient(setting.GroupAmbients);
                if (!ret) MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3068);
            }

            return ret;
        }

        private bool CheckChannelNum()
        {
            // Adds up the channels of every group, e.g. five groups of 100 channels give 500,
            // which passes; 501 fails.
            int maxChannelNum = 0;
            for (int i = 0; i < this.setting.Setting.Groups.Count; i++)
            {
                TestGroupSetting groupSetting = this.setting.Setting.Groups[i];
                maxChannelNum += groupSetting.Channels.Count;
            }

            bool ret = maxChannelNum <= maxTotalChannel;
            if (!ret)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (ErrorCode)3034);//检查到超出数采仪组通道数。
            }
            return ret;
        }
    }
}
