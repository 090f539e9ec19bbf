/*
 * Work panel that creates, edits or views a customized test. Setup stores the server data model
 * and node, and Open loads the test from the server, hands it to the basic, channel and
 * math-channel panels, and keeps a clone for comparison. OnSave collects the panel edits,
 * validates the math expressions, serializes them into Ext01, picks the class name and sends
 * AddTest or UpdateTest. Setup must run before Open, and Open before any save, because later steps
 * read the dataModel, setting and tsSetting that earlier ones fill.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;

using Newtonsoft.Json.Linq;
using MelviRix.Osci;
using MelviRix.Message;
using MelviRix.TestServer;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Editor;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelCustomizedTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelCustomizedTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Holds the server model, node, sub nodes, panel mode and owner name given to Setup; later
        /// methods read the node ID and panel mode from here.
        /// </summary>
        private WorkPanelTestDataModel dataModel;
        private PanelEventHandler panelEvent = null;

        private TestSetting setting;
        /// <summary>
        /// Copy of setting taken in Open after the sub-panels are set up; in Edit mode OnSave
        /// compares it with the edited setting to decide whether the display setting file is
        /// removed.
        /// </summary>
        private TestSetting bakSetting;
        /// <summary>
        /// Customized wrapper around setting, assigned in Open only when the class name is one of
        /// the two customized names.
        /// </summary>
        private CustomizedTestSetting tsSetting;
        private MelviRix.Math.MathSetting mathSetting;

        public WorkPanelCustomizedTest()
        {
            InitializeComponent();

            // The OK button follows the name validity reported by the basic panel, so a save can
            // only start while the test name is valid.
            this.basicSettingPanel.TestNameValidChangedEvent += delegate(bool valid)
            {
                this.btnOK.IsEnabled = valid;
            };
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Nodes that are not test nodes keep an empty owner name.
            string ownerName = "";
            // The owner name is looked up for test nodes only.
            if (node is TestNode)
            {
                ownerName = serverDataModel.GetUserName(((TestNode)node).OwnerID);
            }

            this.dataModel = new WorkPanelTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
        }

        public void Open()
        {
            // If the server cannot open the test, LoadSetting has already shown an error; the host
            // is asked to close the panel so nothing below runs with a null setting.
            if (!LoadSetting(dataModel.Node.ID, this.dataModel.Node.Type, out this.setting))
            {
                if (this.panelEvent != null)
                {
                    this.panelEvent(this, WorkPanelEventType.Close, null);
                }
                return;
            }

            // paramSource stays null when the class name is not one of the customized names.
            ObservableCollection<TestParamItem> paramSource = null;
            if (this.setting.ClassName == "CustomizedTestSetting" ||
                this.setting.ClassName == "CustomizedManualTestSetting")
            {
                tsSetting = new CustomizedTestSetting(this.setting);
                paramSource = tsSetting.paramSource;
                // From here on setting is the wrapper's own setting, so the panels and tsSetting
                // work on the same object.
                this.setting = tsSetting.Setting;
            }

            //デバイスが波形取り込み周期で波形取り込みのできるデバイスかどうか
            bool IsFastMeasurementAvailableDevice = this.dataModel.ServerDataModel.OsciloscopeDeviceList.Where(dev => DeviceHelper.IsTriggerOscilloscopeDevice(int.Parse(dev.DeviceType))).Count() > 0;
            this.basicSettingPanel.ShowOsciRecordDevice = false;
            this.basicSettingPanel.Setup(this.dataModel.ServerDataModel, this.setting, this.dataModel.PanelMode,
                IsFastMeasurementAvailableDevice, paramSource);
            this.channelSettingPanel.Setup(this.setting.Groups.Count,
                this.dataModel.ServerDataModel, this.setting, this.dataModel.PanelMode, "");

            // The clone is taken after the panels are set up but before any edit, so it reflects
            // the setting as loaded.
            this.bakSetting = this.setting.CloneTest();

            List<TagInfo> measTags = MakeMeasTags();
            List<TagConfig> oldTags = ParseMathSetting(this.setting.Ext01);
            this.mathSetting = new MelviRix.Math.MathSetting();
            // Stored math tags are copied by position up to the smaller of both counts. For
            // example, 3 stored tags into 8 slots fill slots 0 to 2 and leave the other 5 at their
            // defaults, while stored tags beyond the slot count are dropped.
            for (int i = 0; i < oldTags.Count && i < mathSetting.Tags.Count; i++)
            {
                this.mathSetting.Tags[i] = oldTags[i];
            }
            this.mathChannelSettingPanel.Setup(new MathCalculation(false), measTags, this.mathSetting);
            // Math channels can be edited only while the test is in the created state.
            this.mathChannelSettingPanel.EnablePanel(TestRunnerStatusHelper.IsTestCreated(this.setting.Status));

            this.tabCtrlItem.SelectedIndex = 0;
        }

        public void Close()
        {
            // In Create mode no server close request is sent.
            if (this.dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute(client => { client.CloseTest(this.dataModel.Node.ID); });
            }
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.Test;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Create ||
                   mode == WorkPanelMode.Edit ||
                   mode == WorkPanelMode.View;
        }

        public bool IsSupportedSubType(string subType)
        {
            return (subType == "CustomizedTestSetting" ||
                    subType == "CustomizedManualTestSetting");
        }

        public bool CanClose()
        {
            return true;
        }

        private void OnClose(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.panelEvent != null)
            {
                this.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void OnSave(object sender, System.Windows.RoutedEventArgs e)
        {
            // Finish pushes the panel edits into setting before anything below reads it.
            this.basicSettingPanel.Finish();
            ((TestChannelSettingPanel)this.channelSettingPanel).Finish();

            this.setting.DeviceIDs = MakeUsedDeviceIDStr(this.basicSettingPanel.DevSetting);
            this.tsSetting.Device = OsciDevice.CreateDemoDevice();
            if (this.basicSettingPanel.DevSetting == null)
            {
                this.tsSetting.Device.Channels.Clear();
            }

            string message = "";
            // An invalid expression stops the save before Ext01 or the class name is changed, and
            // shows the message built by CheckMath.
            if (CheckMath(this.mathSetting.Tags, out message))
            {
                // The previous Ext01 is kept so that Edit mode can tell whether the math channels
                // changed.
                string bakExt01 = this.setting.Ext01;
                this.setting.Ext01 = MakeMathSetting(this.mathSetting.Tags);
                if (tsSetting != null)
                {
                    this.tsSetting.StoreExtData();
                }

                // A test with no channel in any group but with a device chosen is saved as the
                // manual variant. Every other case, including no device chosen, is saved as
                // CustomizedTestSetting.
                if (IsEmptyGroupChannel(this.setting) && this.basicSettingPanel.DevSetting != null)
                {
                    this.setting.ClassName = "CustomizedManualTestSetting";
                }
                else
                {
                    this.setting.ClassName = "CustomizedTestSetting";
                }

                long testID = -1;
                ErrorCode ret = TestServiceExecutor.Execute(client =>
                {
                    if (this.dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        client.AddTest(setting, out testID);
                        // The new server ID is written back to the node so the CreateSave event
                        // carries it.
                        this.dataModel.Node.ID = testID;
                    }
                    else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        // The display setting file is removed only when the channel layout or
                        // alarm state changed, or when the math setting text differs from the
                        // loaded one.
                        if (IsTestSettingChannelChanged(this.bakSetting, this.setting) || bakExt01 != this.setting.Ext01)
                        {
                            TryToDeleteDisplaySettingFile(this.setting);
                        }
                        client.UpdateTest(setting);
                    }
                });

                if (ret == ErrorCode.SUCCESS)
                {
                    if (this.panelEvent != null)
                    {
                        this.panelEvent(this, this.dataModel.PanelMode == WorkPanelMode.Create ?
                            WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, this.dataModel.Node);
                    }
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ret, this.Name);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, message);
            }
        }

        /// <summary>
        /// Returns true only when OpenTest succeeds; on failure testSetting is null and an error
        /// dialog has already been shown.
        /// </summary>
        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            ErrorCode ret = TestServiceExecutor.Execute(client => { client.OpenTest(testID, testType, out setting); });
            if (ret == ErrorCode.SUCCESS)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, ret);
            }
            return (ret == ErrorCode.SUCCESS);
        }

        /// <summary>
        /// Reads MathSetting.MathChannel from the JSON text and builds one TagConfig per entry.
        /// Each tag's index is overwritten with its position, so entries come back numbered 0, 1, 2
        /// in stored order. Without a MathSetting property the list is empty.
        /// </summary>
        public List<TagConfig> ParseMathSetting(string mathSetting)
        {
            List<TagConfig> tags = new List<TagConfig>();
            var token = JToken.Parse(mathSetting);
            if (token != null)
            {
                var setting = token["MathSetting"];
                if (setting != null)
                {
                    JToken[] tokens = setting["MathChannel"].ToArray();
                    for (int i = 0; tokens != null && i < tokens.Length; i++)
                    {
                        TagConfig temp = new TagConfig();
                        temp.ParseSetting(tokens[i]);
                        temp.tagInfo.index = (short)i;
                        tags.Add(temp);
                    }
                }
            }
            return tags;
        }

        /// <summary>
        /// Reverse of ParseMathSetting: only tags that have both an expression and a tag number are
        /// written, so blank slots vanish and their positions are not kept. InitValue is always
        /// written as 0.0.
        /// </summary>
        public string MakeMathSetting(List<TagConfig> tags)
        {
            MelviRix.Test.Editor.演算 math = new MelviRix.Test.Editor.演算();

            for (int i = 0; i < tags.Count; i++)
            {
                TagConfig setting = tags[i];
                if (string.IsNullOrEmpty(setting.expression) == false && string.IsNullOrEmpty(setting.tagInfo.tagNo) == false)
                {
                    MathChannel channelSetting = new MathChannel()
                    {
                        TagNo = setting.tagInfo.tagNo,
                        TagComment = setting.tagInfo.tagComment,
                        DeciPos = setting.tagInfo.channelInfo.decimalPoint,
                        Unit = setting.tagInfo.channelInfo.unit,
                        Min = setting.tagInfo.channelInfo.min,
                        Max = setting.tagInfo.channelInfo.max,
                        InitValue = 0.0,
                        Expression = setting.expression,
                        TLOGTime = setting.tlogTime
                    };
                    // Each alarm slot maps HIGH to "H", LOW to "L" and any other value to "OFF",
                    // taking the value from alarmValues at the same index.
                    for (int j = 0; j < setting.alarmTypes.Length; j++)
                    {
                        string type = "OFF";
                        if (setting.alarmTypes[j] == (int)EventAlarmType.HIGH)
                        {
                            type = "H";
                        }
                        else if (setting.alarmTypes[j] == (int)EventAlarmType.LOW)
                        {
                            type = "L";
                        }
                        else
                        {
                            type = "OFF";
                        }
                        channelSetting.AlarmSetting.Add(new MelviRix.Test.Editor.AlarmSetting()
                        {
                            Type = type,
                            Value = setting.alarmValues[j]
                        });
                    }
                    math.MathSetting.MathChannel.Add(channelSetting);
                }
            }

            string sMath = "";
            MelviRix.Math.JsonHelper.ObjectToJsonString<MelviRix.Test.Editor.演算>(math, out sMath);
            return sMath;
        }

        /// <summary>
        /// Validates each non-empty expression against a working provider that holds the measured
        /// tags plus the math tags, so an expression can refer to either. Failing tags are reported
        /// by index plus one; for example, failures at indexes 0 and 2 give a message listing "1,
        /// 3". Returns true with an empty message when none fail.
        /// </summary>
        public bool CheckMath(List<TagConfig> tags, out string message)
        {
            var math = new MathConfig()
            {
                TagList = tags
            };
            var measProvider = this.CreateMeasDataProvider();
            var workProvider = this.CreateFullDataProvider(measProvider, math, 10);

            MathCalculation calc = new MathCalculation(false);
            calc.Setup(tags, new DataProviderAccess(workProvider), new TLOGCalculation(), new AlarmCalculator(), measProvider.TagNum);
            List<int> failedTags = new List<int>();
            string mathFunc = "";
            bool isSampleExporatAfterFunc = false;
            Object constValue = null;
            foreach (TagConfig tagSetting in tags)
            {
                if (tagSetting.expression.Length > 0)
                {
                    if (calc.ValidMathExpression(tagSetting.expression, ref mathFunc, ref isSampleExporatAfterFunc, ref constValue) == false)
                    {
                        failedTags.Add(tagSetting.tagInfo.index + 1);
                    }
                }
            }
            bool ret = failedTags.Count == 0;
            if (ret == false)
            {
                message = String.Format("运算通道设定页里面，第{0}运算的运算式错误，请检查后再试。", String.Join(", ", failedTags));
            }
            else
            {
                message = "";
            }
            return ret;
        }

        #region Test Save and Restore

        /// <summary>
        /// Builds one float tag per group channel whose device and channel are both found in the
        /// server device list, using the terminal's channel when a terminal is present. Indexes run
        /// 0, 1, 2 over the tags actually added, so skipped channels leave no gaps.
        /// </summary>
        private List<TagInfo> MakeMeasTags()
        {
            List<TagInfo> tags = new List<TagInfo>();
            foreach (var group in this.setting.Groups)
            {
                foreach (var channel in group.Channels)
                {
                    DeviceChannelSetting setting = null;
                    if (channel.Terminal != null)
                    {
                        setting = channel.Terminal.Channel;
                    }
                    else
                    {
                        setting = channel.Channel;
                    }
                    DeviceSetting devSetting = this.dataModel.ServerDataModel.DeviceList.Where(dev => dev.ID == setting.DevID).FirstOrDefault();
                    if (devSetting != null)
                    {
                        DeviceChannelSetting devChSetting = devSetting.Channels.Where(c => c.ID == setting.ID).FirstOrDefault();
                        if (devChSetting != null)
                        {
                            TagInfo info = new TagInfo()
                            {
                                index = (short)tags.Count,
                                tagNo = setting.Channel.tagNo,
                                tagComment = channel.Name,
                                channelInfo = devChSetting.Channel,
                                decimalPoint = (short)devChSetting.Channel.decimalPoint,
                                devIndex = 0,
                                devChNo = 0,
                                dataType = (int)DataType.TYPE_FLOAT
                            };
                            tags.Add(info);
                        }
                    }
                }
            }
            return tags;
        }

        /// <summary>
        /// In-memory provider over the current measured tags, which CheckMath uses as the base for
        /// its working provider.
        /// </summary>
        private IDataProvider CreateMeasDataProvider()
        {
            var tags = this.MakeMeasTags();
            var provider = new MemDataProvider(tags, 0, DateTime.Now, 1, 10000, true, false);
            return provider;
        }

        /// <summary>
        /// Clones the measured tags, then appends a clone of each math tag that has an expression,
        /// numbered after the measured ones. For example, with 3 measured tags, the first two math
        /// tags that have expressions get indexes 3 and 4 and devChNo 0x40000001 and 0x40000002.
        /// Tags without an expression are skipped and do not advance the count. Origin, time and
        /// interval come from the source provider.
        /// </summary>
        private IDataProvider CreateFullDataProvider(IDataProvider provider, MathConfig config, int maxDataNum)
        {
            List<TagInfo> tags = new List<TagInfo>();
            int index = 0;
            foreach (TagInfo tag in provider.Tags)
            {
                tags.Add(tag.Clone() as TagInfo);
                index++;
            }

            int mathTagCount = 1;
            foreach (TagConfig tagSetting in config.TagList)
            {
                if (tagSetting.expression.Length > 0)
                {
                    TagInfo tag = tagSetting.tagInfo.Clone() as TagInfo;
                    tag.index = (short)index;
                    tag.devChNo = 0x40000000 + mathTagCount++;
                    tag.channelInfo.no = tag.devChNo;
                    tags.Add(tag);
                    index++;
                }
            }
            // The status flag follows the first measured channel, and stays true when there are no
            // measured tags.
            bool hasStatus = true;
            if (provider.Tags.Count > 0)
            {
                hasStatus = provider.GetChannel(0).DataStatusExist;
            }
            var workProvider = new MemDataProvider(tags, provider.OriginNo, provider.OriginTime,
                provider.Interval, maxDataNum, hasStatus, false);
            return workProvider;
        }

        /// <summary>
        /// Returns true when the group count, any group's channel count, or whether alarms are set
        /// differs. For example, groups with 2 and 3 channels edited to 2 and 4 count as changed,
        /// while renaming channels with unchanged counts does not.
        /// </summary>
        protected static bool IsTestSettingChannelChanged(TestSetting src, TestSetting dst)
        {
            bool result = (src.Groups.Count == dst.Groups.Count);
            for (int i = 0; result && i < src.Groups.Count; i++)
            {
                result = (src.Groups[i].Channels.Count == dst.Groups[i].Channels.Count);
            }
            if (result)
            {
                bool srcExist = src.IsAlarmSetted();
                bool dstExist = dst.IsAlarmSetted();
                result = (srcExist && dstExist) || (!srcExist && !dstExist);
            }
            return !result;
        }

        private void TryToDeleteDisplaySettingFile(TestSetting setting)
        {
            // The .pts file beside the trend data path is deleted only for local server access,
            // and any IO error is ignored so the save still proceeds.
            if (this.dataModel.ServerDataModel.IsLocalAccess)
            {
                string settingPath = Path.ChangeExtension(
                    this.dataModel.ServerDataModel.SystemSetting.DataFolder +
                    setting.MakeTrendDataFilePath(), ".pts");
                try
                {
                    if (File.Exists(settingPath))
                    {
                        File.Delete(settingPath);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// True when the setting is null, has no groups, or every group has zero channels.
        /// </summary>
        private bool IsEmptyGroupChannel(TestSetting setting)
        {
            bool ret = true;
            if (setting != null)
            {
                foreach (var group in setting.Groups)
                {
                    if (group.Channels.Count != 0)
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Puts the selected wave device first when tsSetting has a device and a device is
        /// selected, then adds each channel's device ID once, in order of appearance. For example,
        /// device 7 with channels on devices 3, 5 and 3 gives " 7, 3, 5,".
        /// </summary>
        private string MakeUsedDeviceIDStr(DeviceSetting fastDev)
        {
            List<long> usedDevIDList = new List<long>();
            if (IsWaveDeviceValid(this.tsSetting) && fastDev != null)
            {
                usedDevIDList.Add(fastDev.ID);
            }
            string ret = "";
            foreach (var group in this.setting.Groups)
            {
                if (group.Channels != null && group.Channels.Count > 0)
                {
                    foreach (var ch in group.Channels)
                    {
                        if (!usedDevIDList.Contains(ch.DevID))
                        {
                            usedDevIDList.Add(ch.DevID);
                        }
                    }
                }
            }
            foreach (long id in usedDevIDList)
            {
                ret += " " + id.ToString() + ",";
            }
            return ret;
        }

        private static bool IsWaveDeviceValid(CustomizedTestSetting setting)
        {
            return (setting.Device != null);
        }

        #endregion
    }
}
