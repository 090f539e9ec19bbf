/*
 * Backs a WPF panel that creates, edits or views a drift-analysis test setting and stores it
 * through the test service. Setup must run first to build the data model and the host callback.
 * Open then either builds a new setting from the node's name parts and a test config file entry,
 * or loads the stored one from the server, and fills the basic-info, channel, interval and
 * parameter controls from it. OnSave pulls edits back from those controls into the shared setting
 * fields, then adds or updates the test on the server and notifies the host. Close releases the
 * server-side open test when the panel was not creating one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.TestServer;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using MelviRix.Test.Panel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDriftAnalysisTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelDriftAnalysisTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Built in Setup and read by nearly every other method, so Setup has to be called before
        /// Open, Close or OnSave.
        /// </summary>
        private WorkPanelDriftAnalysisTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        
        /// <summary>
        /// The plain setting the child panels and OnSave work on; Open always reassigns it from
        /// tsSetting.Setting, so both fields refer to the same data after Open.
        /// </summary>
        private TestSetting setting;
        private DriftAnalysisTestSetting tsSetting;

        /// <summary>
        /// Low-speed sampling intervals offered by LSComoboxInterval, in its item order; the
        /// combo's SelectedIndex is used directly as an index into this list.
        /// </summary>
        private List<double> intervalList = new List<double> { 0.001, 0.005, 0.01, 0.05, 0.1 };

        // 可用高速通道设备
        private  ObservableCollection<DeviceSetting> hsDeviceSettings = new ObservableCollection<DeviceSetting>();
        public DeviceSetting HSDevSetting { get; private set; }


        public WorkPanelDriftAnalysisTest()
        {
            InitializeComponent();

            // The OK button follows the validity of the test name entered in the basic settings
            // panel.
            basicSettingPanel.TestNameValidChangedEvent += (bool valid) =>
            {
                btnOK.IsEnabled = valid;
            };
        }

        public void Open()
        {
            // 获取、创建配置
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                // Create mode has no stored test yet, so the setting is built locally from the
                // node and config defaults.
                tsSetting = CreateSetting(dataModel.Node);
            }
            else
            {
                // On a load failure LoadSetting has already shown the error, so the panel only
                // asks the host to close it and stops before touching any controls.
                if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting) || setting == null)
                {
                    if (panelEvent != null)
                        panelEvent(this, WorkPanelEventType.Close, null);

                    return;
                }
                tsSetting = new DriftAnalysisTestSetting(setting);
            }

            var paramSource = tsSetting.paramSource;
            setting = tsSetting.Setting;           

            // 基本信息、产品信息
            basicSettingPanel.Setup(dataModel.ServerDataModel, tsSetting, dataModel.PanelMode, dataModel.Node.OrderNo);

            // 通道列表设置
            channelSettingPanel.Setup(1, dataModel.ServerDataModel, setting, dataModel.PanelMode);

            // 低速采样频率设置
            int index = 0;
            // Looks for an exact match with the stored interval; if there is none, index stays 0.
            // For example, a stored 0.02 selects 0.001, and saving then writes 0.001.
            for (int i = 0; i < intervalList.Count; ++i)
            {
                if (tsSetting.Setting.Interval == intervalList[i])
                {
                    index = i;
                    break;
                }
            }
            LSComoboxInterval.SelectedIndex = index;

            if (paramSource != null)
            {
                paramGrid.ItemsSource = paramSource;
                // The parameter tab is shown only when the setting actually carries parameters.
                tabItemTestParam.Visibility = paramSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                tabItemTestParam.Visibility = Visibility.Collapsed;
            }

            tabCtrlItem.SelectedIndex = 0;

            // Applied last so the mode and the test status decide editability after all the
            // controls are filled.
            SetFrameEnable(dataModel.PanelMode);
        }

        public void Close()
        {
            // Detaches the device selection handler so it no longer fires while the panel is torn
            // down.
            HSComboDevice.SelectionChanged -= HSComboDevice_SelectionChanged;

            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                // Edit and View opened the test on the server through OpenTest in LoadSetting, so
                // it is closed here; Create mode never opened one.
                TestServiceExecutor.Execute(client =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Stays empty for nodes that are not TestNode, since only those carry an owner ID.
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = (node as TestNode).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }

            dataModel = new WorkPanelDriftAnalysisTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.Test;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View;
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == "DriftAnalysisTestSetting";
        }

        public bool CanClose()
        {
            return true;
        }


        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
                panelEvent(this, WorkPanelEventType.Close, null);
        }

        /// <summary>
        /// Child panels and the grid must flush their edits into the setting before it is sent,
        /// otherwise pending grid edits or panel fields would be lost.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // 基本信息,包含测试法规、标准等信息
            basicSettingPanel.Finish();
            channelSettingPanel.Finish();
            paramGrid.CommitEdit();
            // 低速采样频率
            setting.Interval = intervalList[LSComoboxInterval.SelectedIndex];

            if (tsSetting != null)
            {
                // Writes the drift-analysis extension fields back into the underlying setting
                // before it is stored.
                tsSetting.StoreExtData();
            }

            // Receives the server-assigned ID in Create mode; stays -1 in other modes.
            long testID = -1;
            ErrorCode code = TestServiceExecutor.Execute(client =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // 设置产品大类并保存
                    string[] ps = TestSetting.SplitSettingParam((dataModel.Node as TestNode).InnerName);
                    // Ext05 becomes the first name part of the node's InnerName joined with the
                    // setting name; with no parts, an empty string takes the first place.
                    setting.Ext05 = TestSetting.JoinSettingParam(new string[] { ps.Length > 0 ? ps[0] : "", setting.Name });
                    client.AddTest(setting, out testID);
                    // The tree node gets the new ID so the later CreateSave event refers to the
                    // stored test.
                    dataModel.Node.ID = testID; // 需要将保存后产生的ID添加到树中
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    TestSetting srcSetting;
                    // The stored copy is fetched before UpdateTest so the channel comparison sees
                    // the old groups; if the fetch fails, the comparison is made against a blank
                    // setting.
                    if (client.GetProject(setting.ID, out srcSetting) != ErrorCode.Success || srcSetting == null)
                    {
                        srcSetting = new TestSetting();
                    }

                    client.UpdateTest(setting);

                    // 如果通道有变化，删除绑定的显示配置文件
                    if (IsTestSettingChannelChanged(srcSetting, setting))
                    {
                        RemoveDisplaySettingFile(setting);
                    }
                }
            });
            // Only a successful service call notifies the host; the event type tells it whether a
            // new test was created or an existing one edited.
            if (code == ErrorCode.Success)
            {
                if (panelEvent != null)
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, code, Name);
            }
        }

        private void HSComboDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }    

        private DriftAnalysisTestSetting CreateSetting(Node node)
        {
            // Name parts of the node's InnerName: part 0 goes to Ext05, parts 1 and 2 to
            // InnerName.
            string[] ps = TestSetting.SplitSettingParam((node as TestNode).InnerName);
            DriftAnalysisTestSetting setting = new DriftAnalysisTestSetting();

            setting.Setting.Type = (long)NodeType.Test;
            setting.Setting.ParentID = node.ParentID;
            setting.Setting.ParentType = node.ParentType;
            setting.Setting.DisplayName = "";
            setting.Setting.Name = node.Name;
            setting.Setting.CreateTime = DateTime.Now;
            setting.Setting.UpdateTime = DateTime.Now;
            setting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
            //TestSetting属性
            setting.Setting.Category = "";
            setting.Setting.ProductName = "";
            setting.Setting.ProductType = "";
            setting.Setting.ProductCategory = "";
            setting.Setting.SampleNo = "";
            setting.Setting.ProductNo = "";
            setting.Setting.FileNo = "";
            setting.Setting.ProjectNo = "";
            setting.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            setting.Setting.Confirmor = "";
            setting.Setting.StartTime = DateTime.MinValue;
            setting.Setting.EndTime = DateTime.MinValue;
            setting.Setting.Comment = "";
            // Fixed defaults for new tests, while the sampling interval comes from the system
            // settings.
            setting.StatisticInterval = 1;
            setting.RawFileSplitInterval = 1200;
            setting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            setting.Setting.Status = TestRunStatus.Created;
            setting.Setting.ClassName = "DriftAnalysisTestSetting";
            // Needs at least three name parts; with fewer, InnerName is left empty.
            setting.Setting.InnerName = ps.Length > 2 ? TestSetting.JoinSettingParam(new string[] { ps[1], ps[2] }) : "";

            // The new test is accessible to all users.
            setting.Setting.AccessableUserIDs.Add(User.AllUserID);
            setting.Setting.Ext05 = ps.Length > 0 ? ps[0] : "";

            // Setting的扩展，增加高速采样分组
            setting.Setting.Groups.Add(new TestGroupSetting());
            setting.Setting.Groups.Add(new TestGroupSetting());
            setting.Setting.Groups.Add(new TestGroupSetting());
            // Names the three groups Group01, Group02 and Group03, since the D02 format pads the
            // number to two digits.
            for (int i = 0; i < setting.Setting.Groups.Count; ++i)
            {
                setting.Setting.Groups[i].Name = string.Format("Group{0:D02}", i + 1);
            }
            // 增加全局配置
            JToken entry = TestConfigFile.GetTest("温升项目", "带有漂移分析的连续参数监测试验");
            // Metric and parameter defaults come from the global test config file; if the entry or
            // its init data is missing, the setting keeps no metrics or parameters.
            if (entry != null)
            {
                JToken data = TestConfigFile.GetTestInitData(entry);

                if (data != null)
                {
                    JToken[] metricItems = data["指标"].ToArray<JToken>();
                    JToken[] paramItems = data["参数"].ToArray<JToken>();

                    for (int i = 0; i < metricItems.Count(); ++i)
                    {
                        // 指标计算
                        JToken item = metricItems[i];

                        // 测试公式
                        IFormula formula = FormulaFactory.CreateFormula(item);

                        List<string> list = new List<string>();
                        // Optional list of initial formula parameter values, each kept as its
                        // string form.
                        JToken initItem = item["参数初值"];
                        if (initItem != null )
                        {
                            foreach (JToken cfg in initItem.ToObject<JArray>())
                            {
                                list.Add(cfg.ToString());
                            }
                        }

                        TestMetricItem metricItem = new TestMetricItem
                        {
                            Name = item["名字"].Value<string>(),
                            Comment = item["注释"].Value<string>(),
                            Unit = item["单位"].Value<string>(),
                            DeciPos = item["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = list,
                            TestCheckCondition = formula,
                            TestFormula = formula != null ? formula.FormulaExpression : ""
                        };

                        setting.dataSource.Add(metricItem);
                    }

                    for (int i = 0; i < paramItems.Count(); ++i)
                    {
                        JToken item = paramItems[i];

                        TestParamItem testParamItem = new TestParamItem
                        {
                            ParamName = item["名字"].Value<string>(),
                            ParamValue = item["值"].Value<string>(),
                            ParamUnit = item["单位"].Value<string>(),
                        };

                        setting.paramSource.Add(testParamItem);
                    }

                }
            }

            return setting;
        }

        /// <summary>
        /// Returns true only when the service call succeeds; on failure the error is shown to the
        /// user and the out value is null.
        /// </summary>
        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;

            ErrorCode ret = TestServiceExecutor.Execute(client =>
            {
                client.OpenTest(testID, testType, out setting);
            });

            if (ret == ErrorCode.Success)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, ret);
            }

            return ret == ErrorCode.Success;
        }

        /// <summary>
        /// Reads the first comma-separated entry of DeviceIDs as the high-speed device ID; for
        /// example, "12,15" gives 12. It returns -1 when the string is empty, the first entry is
        /// empty or it does not parse.
        /// </summary>
        private long GetHSDeviceID()
        {
            long hsDeviceID = -1;
            if (setting.DeviceIDs.Length > 0)
            {
                string[] DeviceIDs = setting.DeviceIDs.Split(',');
                if (DeviceIDs != null && DeviceIDs.Length > 0 && DeviceIDs[0].Length > 0)
                {
                    long devID = -1;
                    if (long.TryParse(DeviceIDs[0], out devID))
                    {
                        hsDeviceID = devID;
                    }
                }
            }
            return hsDeviceID;
        }

        private void SetFrameEnable(WorkPanelMode panelMode)
        {
            // Editing is allowed only in Create or Edit mode and only while the test has not
            // finished; View mode and finished tests are read-only.
            bool enabled = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);

            osciChannelSettingPanel.EnablePanel(enabled);

            LSComoboxInterval.IsEnabled = enabled;
            HSComboDevice.IsEnabled = enabled;

            paramGrid.IsReadOnly = !enabled;
        }

        /// <summary>
        /// True when every group has no channels, and also when the setting is null or has no
        /// groups.
        /// </summary>
        private bool IsEmptyGroupChannel(TestSetting setting)
        {
            bool result = true;
            if (setting != null)
            {
                foreach (TestGroupSetting group in setting.Groups)
                {
                    if (group.Channels.Count > 0)
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compares only the group count and each group's channel count, not the channel
        /// identities. For example, counts [2,3,1] against [2,3,2] count as changed, while swapping
        /// channels between groups that keep their counts does not.
        /// </summary>
        private bool IsTestSettingChannelChanged(TestSetting src, TestSetting dst)
        {
            bool result = src.Groups.Count == dst.Groups.Count;
            for (int i = 0; result && (i < src.Groups.Count); ++i)
            {
                result = src.Groups[i].Channels.Count == dst.Groups[i].Channels.Count;
            }

            return !result;
        }

        /// <summary>
        /// The display settings file sits beside the trend data file with a .pts extension, under
        /// the data folder for local access or the work data folder otherwise.
        /// </summary>
        private void RemoveDisplaySettingFile(TestSetting setting)
        {
            string filePath = "";
            if (dataModel.ServerDataModel.IsLocalAccess)
            {
                filePath = dataModel.ServerDataModel.SystemSetting.DataFolder + setting.MakeTrendDataFilePath();
            }
            else
            {
                filePath = dataModel.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(setting.MakeTrendDataFilePath());
            }

            string displaySettingFilePath = Path.ChangeExtension(filePath, ".pts");

            try
            {
                // Delete errors are swallowed, so a file that cannot be removed does not turn a
                // successful save into a failure.
                if (File.Exists(displaySettingFilePath)) File.Delete(displaySettingFilePath);
            }
            catch
            {
            }
        }
    }
}
