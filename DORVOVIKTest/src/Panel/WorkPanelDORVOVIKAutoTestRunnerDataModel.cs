/*
 * Work-panel data model for an automatic test runner that wraps the test setting in a
 * DORVOVIKAutoTestSetting and feeds incoming data to a TestVirtualDevice. The Setting property
 * reads through that wrapper when one exists and otherwise falls back to the Node. Assigning a
 * non-null setting rebuilds the wrapper, passes it to TestInfo and raises change notifications.
 * LoadSetting fetches the project from the test service by the current Setting.ID and assigns it
 * through that same path. Cancel and reset clear the wrapper's status and store its extra data
 * before the base class runs, while report, statistics and setting storage do nothing here.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using System;
using System.Text;

namespace MelviRix.Test.Panel
{
    public class WorkPanelDORVOVIKAutoTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        public EventHandler OnTestAutoStopEvent;
        /// <summary>
        /// Raised by the Setting setter after TestInfo has received the new setting.
        /// </summary>
        public EventHandler SettingChangeEvent;

        /// <summary>
        /// CVCの自動実験＆履歴で使うためのパラメータ
        /// </summary>
        public DORVOVIKAutoTestSetting DORVOVIKSetting { get; set; }

        #region View型の設定
        /// <summary>
        /// データ
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                if (DORVOVIKSetting != null)
                {
                    return DORVOVIKSetting.Setting;
                }

                // Used until a DORVOVIKSetting has been assigned, for example right after
                // construction.
                return Node as TestSetting;
            }

            protected set
            {
                // A null value is ignored, so the previous DORVOVIKSetting and TestInfo stay in place.
                if (value != null)
                {
                    DORVOVIKSetting = new DORVOVIKAutoTestSetting(value);
                    TestInfo.SetSetting(DORVOVIKSetting.Setting);
                    OnPropertyChanged("TestInfo");
                    SettingChangeEvent?.Invoke(this, null);
                }
            }
        }
        #endregion

        public TestVirtualDevice VirtualDev { get; private set; }

        public WorkPanelDORVOVIKAutoTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
            // Until a setting is assigned, Setting reads from the Node.
            DORVOVIKSetting = null;
            // Clears any subscribers, so listeners have to attach after construction.
            SettingChangeEvent = null;
            VirtualDev = new TestVirtualDevice(node.ID);

            // Subscribes to the base events, so VirtualDev is set up when the data provider is
            // ready and refreshed on each data update.
            OnDataProviderReady += OnDataProviderReadyEvent;
            OnDataUpdated += OnDataUpdatedEvent;
        }

        /// <summary>
        /// 設定のロード
        /// </summary>
        /// <returns></returns>
        public ErrorCode LoadSetting()
        {
            TestSetting ts = null;
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                // The project is looked up by the ID of the setting currently in effect, which may
                // still be the Node's.
                client.GetProject(Setting.ID, out ts);
            });

            // On an error, or when the service returns no project, the current setting is kept and
            // only the error code is returned.
            if (error == ErrorCode.SUCCESS)
            {
                if (ts != null)
                {
                    // Goes through the protected setter, so the wrapper is rebuilt and
                    // SettingChangeEvent fires.
                    Setting = ts;
                }
            }

            return error;
        }

        public void ResetDisplayMinMax()
        {
            // displayGroupsIndex advances only for groups that have channels, so display groups
            // pair in order with the non-empty setting groups.
            for (int i = 0, displayGroupsIndex = 0; i < Setting.Groups.Count; i++)
            {
                if (Setting.Groups[i] != null && Setting.Groups[i].Channels != null && Setting.Groups[i].Channels.Count > 0)
                {
                    int tempIndex = -1;
                    int leakIndex = -1;
                    for (int ii = 0; ii < Setting.Groups[i].Channels.Count; ii++)
                    {
                        DeviceChannelSetting dcSetting = null;
                        if (Setting.Groups[i].Channels[ii].Channel != null)
                        {
                            dcSetting = Setting.Groups[i].Channels[ii].Channel;
                        }
                        else
                        {
                            // When a channel entry has no direct Channel, the channel of its
                            // Terminal is used instead.
                            dcSetting = Setting.Groups[i].Channels[ii].Terminal.Channel;
                        }

                        // Records the first temperature channel and the first other channel. For
                        // units [pressure, temperature, temperature], tempIndex is 1 and leakIndex
                        // is 0.
                        if (ChannelHelper.IsTemperatureChannel(dcSetting.Channel.unit))
                        {
                            if (tempIndex < 0)
                            {
                                tempIndex = ii;
                            }
                        }
                        else
                        {
                            if (leakIndex < 0)
                            {
                                leakIndex = ii;
                            }
                        }
                    }

                    var displayGroup = displaySetting.groups[displayGroupsIndex++];

                    if (tempIndex < 0)
                    {
                        // With no temperature channel, the first other channel's index is used
                        // instead.
                        tempIndex = leakIndex;
                    }

                    for (int ii = 0; ii < displayGroup.waves.Length; ii++)
                    {
                        if (displayGroup.waves[ii].use)
                        {
                            // Every wave in use is tied to the chosen axis and given a fixed 0 to
                            // 40 scale.
                            displayGroup.waves[ii].yAxis.no = (short)tempIndex;
                            displayGroup.waves[ii].scaleMin = 0.0d;
                            displayGroup.waves[ii].scaleMax = 40.0d;
                        }
                    }

                    displaySetting.autoY = true;
                    // The chosen channel index is also used as a wave index here, so that wave's
                    // axis title is blanked.
                    displayGroup.waves[tempIndex].yAxis.title = " ";
                }
            }

            byte[] data = displaySetting.GetBytes(false);
            if (data != null)
            {
                // The serialized display setting is only sent when GetBytes returned data.
                TestServiceExecutor.Execute((client) =>
                {
                    client.UpdateTestDisplaySetting(Setting.ID, data);
                });
            }
        }

        public override ErrorCode CancelTest()
        {
            if (DORVOVIKSetting != null)
            {
                // Clears the wrapper's status and stores its extra data before the base cancel
                // runs.
                DORVOVIKSetting.ResetStatusInfo();
                DORVOVIKSetting.StoreExtData();
            }

            return base.CancelTest();
        }

        public override string MakeDataFileRelativePath()
        {
            // Returns an empty path while no DORVOVIK setting is loaded.
            string fileRelativePath = "";

            if (DORVOVIKSetting != null)
            {
                fileRelativePath = DORVOVIKSetting.Setting.MakeTrendDataFilePath();
            }

            return fileRelativePath;
        }

        public override void ExecStatistic()
        {
            return;
        }

        /// <summary>
        /// レポート生成
        /// </summary>
        /// <param name="sysData"></param>
        /// <param name="obj"></param>
        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        /// <summary>
        /// Reports success without storing anything.
        /// </summary>
        public override bool StoreTestSetting()
        {
            return true;
        }

        public override ErrorCode ResetTest()
        {
            if (DORVOVIKSetting != null)
            {
                DORVOVIKSetting.ResetStatusInfo();
                DORVOVIKSetting.StoreExtData();
            }

            ErrorCode res = base.ResetTest();
            if (res == ErrorCode.SUCCESS)
            {
                // The test status is refreshed only when the base reset succeeded.
                base.UpdateTestStatus();
            }

            return res;
        }

        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            // The virtual device is set up only when the provider already holds at least one data
            // entry.
            if (GetDataProvider().DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider());
            }
        }

        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            VirtualDev.UpdateChData();
        }
    }
}
