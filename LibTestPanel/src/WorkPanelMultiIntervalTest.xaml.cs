/*
 * A WPF user control for creating, editing or viewing a multi-interval test setting. Setup must
 * run first, because it builds the data model and stores the panel event callback that every other
 * method uses. Open then either builds a fresh setting from the config template (Create) or loads
 * one from the test server, and fills the basic, channel, oscilloscope-channel and parameter
 * panels and the interval combo. Choosing a high-speed device swaps the device shown in the
 * oscilloscope channel panel. OnSave copies the panel values back into the shared setting and
 * tsSetting fields and adds or updates the test on the server; Close unhooks the device handler
 * and closes the test on the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelMultiIntervalTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelMultiIntervalTest : UserControl, IWorkPanel
    {
        private WorkPanelMultiIntervalTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Index-aligned with the items of LSComoboxInterval: a combo index is used directly as an
        /// index into this list, so both must keep the same order and length.
        /// </summary>
        private List<double> intervalList = new List<double> { 0.0001, 0.0005, 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };

        /// <summary>
        /// The Base.TestSetting being edited, shared by Open, OnSave, GetHSDeviceID,
        /// MakeUsedDeviceIDStr and SetFrameEnable; after Open it is the one taken from tsSetting.
        /// </summary>
        private Base.TestSetting setting;
        private Logic.MultiIntervalTestSetting tsSetting;
        /// <summary>
        /// Items source of HSComboDevice; index 0 is a placeholder with ID -1, so a selected index
        /// of 0 means no high-speed device.
        /// </summary>
        private ObservableCollection<Base.DeviceSetting> hsDeviceSettings = new ObservableCollection<Base.DeviceSetting>();

        /// <summary>
        /// Set by HSComboDevice_SelectionChanged; null while the placeholder is selected.
        /// </summary>
        public Base.DeviceSetting HSDevSetting { get; private set; }
        #region 初始化函数与析构函数

        //constructor
        public WorkPanelMultiIntervalTest()
        {
            InitializeComponent();
            // A missing or non-numeric HighSpeedMode setting leaves the mode at 0.
            int sksMode = 0;
            if (int.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out int iSksMode)) sksMode = iSksMode;
            // Mode 0 drops the first 6 intervals, so the list starts at 0.1; any other mode drops
            // 2, so it starts at 0.001.
            int removeTime = sksMode == 0 ? 6 : 2;
            intervalList.RemoveRange(0, removeTime);
            // The same number of entries is removed from the front of the combo, so list and combo
            // stay index-aligned.
            for (int i = 0; i < removeTime; i++) LSComoboxInterval.Items.RemoveAt(0);

            // The OK button is enabled only while the basic panel reports a valid test name.
            this.basicSettingPanel.TestNameValidChangedEvent += (valid) => btnOK.IsEnabled = valid;
        }
        //panel control interface
        public void Open()
        {
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                tsSetting = CreateSetting(dataModel.Node);
            }
            else
            {
                bool ret = LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting);
                // If loading fails or the stored class is neither supported variant, the panel
                // asks its owner to close it and fills no controls; LoadSetting has already shown
                // any server error.
                if (ret == false || setting == null || (setting.ClassName != "MultiIntervalTestSetting" && setting.ClassName != "MultiIntervalManualTestSetting"))
                {
                    if (panelEvent != null) panelEvent(this, WorkPanelEventType.Close, null);
                    return;
                }
                tsSetting = new Logic.MultiIntervalTestSetting(setting);
            }

            ObservableCollection<Logic.TestParamItem> lst = null;
            lst = tsSetting.paramSource;
            // From here on both the Create and Edit paths work on the setting taken from the
            // wrapper.
            setting = tsSetting.Setting;
            this.basicSettingPanel.Setup(this.dataModel.ServerDataModel, setting, this.dataModel.PanelMode, dataModel.Node.OrderNo);
            this.channelSettingPanel.Setup(setting.Groups.Count, dataModel.ServerDataModel, setting, dataModel.PanelMode, "");
            // Selects the interval closest to the stored one; ties keep the earlier entry. Example
            // with mode 0 and a stored 0.3: the diffs to 0.1, 0.2 and 0.5 are 0.2, 0.1 and 0.2, so
            // 0.2 is selected.
            double minDif = 10000;
            int minIndex = 0;
            for (int i = 0; i < this.intervalList.Count; i++)
            {
                if (System.Math.Abs(this.intervalList[i] - setting.Interval) < minDif)
                {
                    minDif = System.Math.Abs(this.intervalList[i] - setting.Interval);
                    minIndex = i;
                }
            }
            this.LSComoboxInterval.SelectedIndex = minIndex;

            // Attached before the selections below, so those assignments already run the handler
            // and update HSDevSetting and the oscilloscope panel.
            this.HSComboDevice.SelectionChanged += HSComboDevice_SelectionChanged;
            this.hsDeviceSettings = new ObservableCollection<Base.DeviceSetting>();
            // The placeholder must come first; the handler and the save path treat index 0 as no
            // device.
            hsDeviceSettings.Add(new Base.DeviceSetting() { ID = -1, Name = " " });
            foreach (var ds in dataModel.ServerDataModel.OsciloscopeDeviceList)
            {
                // Trigger oscilloscopes are left out of the high-speed list; DeviceType must be a
                // numeric string, because int.Parse throws otherwise.
                if (!Base.DeviceHelper.IsTriggerOscilloscopeDevice(int.Parse(ds.DeviceType)))
                    hsDeviceSettings.Add(ds);
            }
            this.tabItemHighSpeedChannelSet.Visibility = hsDeviceSettings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (dataModel.PanelMode == WorkPanelMode.Create)
                this.HSComboDevice.SelectedIndex = 0;
            this.HSComboDevice.ItemsSource = hsDeviceSettings;

            //waveform
            string[] strDeviceIDs = setting.DeviceIDs.Split(',');
            if (strDeviceIDs != null && strDeviceIDs.Length > 0)
            {
                long devID = -1;
                // TryParse accepts the leading space written by MakeUsedDeviceIDStr; on failure it
                // sets devID to 0, so an empty entry matches only a device whose ID is 0.
                long.TryParse(strDeviceIDs[0], out devID);
                int i = 0;
                for (; i < hsDeviceSettings.Count; i++)
                    if (devID == hsDeviceSettings[i].ID)
                        break;
                // An ID not in the list falls back to the placeholder.
                if (i < hsDeviceSettings.Count)
                    this.HSComboDevice.SelectedIndex = i;
                else
                    this.HSComboDevice.SelectedIndex = 0;
            }

            string devTypeName = "";
            // A device type name is looked up only for a real device, not for the placeholder.
            if (this.HSComboDevice.SelectedItem != null && HSComboDevice.SelectedIndex > 0)
                devTypeName = Base.DeviceHelper.GetDeviceTypeName(int.Parse(((Base.DeviceSetting)this.HSComboDevice.SelectedItem).DeviceType));
            // The oscilloscope panel starts with the device stored in the setting; the selection
            // handler may already have set it up before this call.
            this.osciChannelSettingPanel.Setup(devTypeName, tsSetting.Device, new List<int>(), new List<int>());

            if (lst != null)
            {
                this.paramGrid.ItemsSource = lst;
                // The parameter tab is shown only when the template or the stored setting supplies
                // parameters.
                this.tabItemTestParam.Visibility = lst.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                this.tabItemTestParam.Visibility = Visibility.Collapsed;
            }

            this.tabCtrlItem.SelectedIndex = 0;
            SetFrameEnable(dataModel.PanelMode);
        }

        public void Close()
        {
            this.HSComboDevice.SelectionChanged -= HSComboDevice_SelectionChanged;
            // In Create mode no test was opened on the server, so only Edit and View close one.
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServer.TestServiceExecutor.Execute((client) =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        #endregion
        public void Setup(IServerDataModel serverDataModel, Base.Node node, List<Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // The owner name is resolved only for test nodes; otherwise it stays empty.
            if (node is Base.TestNode) ownerName = serverDataModel.GetUserName(((Base.TestNode)node).OwnerID);
            dataModel = new WorkPanelMultiIntervalTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            this.DataContext = dataModel;
        }

        #region Interface method

        //接口函数：是否支持某种类型节点的显示
        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)Base.NodeType.Test;
        }
        //check whether support panelMode
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View;
        }
        //check whether support subType
        public bool IsSupportedSubType(string subType)
        {
            // The two accepted class names match the ones Open accepts and OnSave writes.
            return subType == "MultiIntervalTestSetting" || subType == "MultiIntervalManualTestSetting";
        }
        //是否能被关闭
        public bool CanClose()
        {
            return true;
        }
        #endregion


        #region event handler

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null) panelEvent(this, WorkPanelEventType.Close, null);
        }

        //保存设置事件
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Pending edits in the sub-panels and the grid are committed first, so the values read
            // below are current.
            basicSettingPanel.Finish();
            channelSettingPanel.Finish();
            this.paramGrid.CommitEdit();
            // Read before MakeUsedDeviceIDStr, which checks tsSetting.Device to decide whether to
            // list the high-speed device.
            tsSetting.Device = this.osciChannelSettingPanel.GetDevice(out var speedIndex, out var startChannelIndex);
            setting.DeviceIDs = MakeUsedDeviceIDStr();
            setting.Interval = this.intervalList[this.LSComoboxInterval.SelectedIndex];
            if (tsSetting != null)
                tsSetting.StoreExtData();
            // A setting with no channel in any group is saved as the manual variant.
            if (IsEmptyGroupChannel(setting))
                setting.ClassName = "MultiIntervalManualTestSetting";
            else
                setting.ClassName = "MultiIntervalTestSetting";

            long testID = -1;
            ErrorCode ret = TestServer.TestServiceExecutor.Execute((client) =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // On create, the setting name is joined to the InnerName prefix before the
                    // test is added.
                    string[] arrName = Base.TestSetting.SplitSettingParam(((Base.TestNode)dataModel.Node).InnerName);
                    setting.Ext05 = Base.TestSetting.JoinSettingParam(new string[] { arrName.Length > 0 ? arrName[0] : "", setting.Name });
                    // AddTest fills testID, which is copied into the node so the CreateSave event
                    // carries the new ID.
                    client.AddTest(setting, out testID);
                    dataModel.Node.ID = testID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    Base.TestSetting oldsetting;
                    // The stored setting is read before the update so channel counts can be
                    // compared; if it cannot be read, an empty setting is used for the comparison.
                    if (client.GetProject(setting.ID, out oldsetting) != ErrorCode.Success || oldsetting == null)
                    {
                        oldsetting = new Base.TestSetting();
                    }
                    client.UpdateTest(setting);
                    // The trend display-settings file is deleted when the group or channel counts
                    // change.
                    if (IsTestSettingChannelChanged(oldsetting, setting))
                        RemoveDisplaySettingFile(setting);
                }
            });

            // ret is the executor's result; on failure the error dialog shows it, and no panel
            // event is raised.
            if (ret == ErrorCode.Success)
            {
                if (panelEvent != null)
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
            }
            else
                Message.MessageDialog.ShowError(Application.Current.MainWindow, ret, this.Name);
        }

        /// <summary>
        /// Chooses the device for the oscilloscope panel: a newly chosen device with stored ext
        /// data is parsed from that data, the placeholder gives an empty device, and reselecting
        /// the saved device keeps tsSetting.Device.
        /// </summary>
        private void HSComboDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.HSComboDevice.SelectedIndex > 0)
                HSDevSetting = this.hsDeviceSettings[this.HSComboDevice.SelectedIndex];
            else
                HSDevSetting = null;
            Osci.OsciDevice extDevice = null;
            // Compared with the device saved in setting.DeviceIDs, not with the previous combo
            // selection.
            long oldDevID = GetHSDeviceID();
            if (HSDevSetting != null && HSDevSetting.ext != null //isread
                && HSDevSetting.ID != -1 && HSDevSetting.ID != oldDevID) // is new device
            {
                extDevice = new Osci.OsciDevice();
                extDevice.Parse(HSDevSetting.ext);
            }
            else if (HSDevSetting == null)
            {
                extDevice = new Osci.OsciDevice();
            }
            else
            {
                extDevice = tsSetting.Device;
            }

            string devTypeName = "";
            if (this.HSComboDevice.SelectedItem != null && HSComboDevice.SelectedIndex > 0)
                devTypeName = Base.DeviceHelper.GetDeviceTypeName(int.Parse(((Base.DeviceSetting)this.HSComboDevice.SelectedItem).DeviceType));
            this.osciChannelSettingPanel.Setup(devTypeName, extDevice, new List<int>(), new List<int>());
        }
        #endregion

        #region private function

        /// <summary>
        /// Builds a new setting with empty text fields, the current user as owner and tester, the
        /// system default interval, three groups, and metrics and parameters from the config
        /// template.
        /// </summary>
        private Logic.MultiIntervalTestSetting CreateSetting(Base.Node node)
        {
            // The node's InnerName holds joined parts: part 0 goes to Ext05, and parts 1 and 2 are
            // joined again as InnerName. Example: parts [a, b, c] give Ext05 a and InnerName
            // join(b, c); with fewer than three parts InnerName is empty.
            string[] arrName = Base.TestSetting.SplitSettingParam(((Base.TestNode)node).InnerName);
            Logic.MultiIntervalTestSetting ret = new Logic.MultiIntervalTestSetting();
            ret.Setting.Type = (long)Base.NodeType.Test;
            ret.Setting.ParentID = node.ParentID;
            ret.Setting.ParentType = node.ParentType;
            ret.Setting.DisplayName = "";
            ret.Setting.Name = node.Name;
            ret.Setting.CreateTime = DateTime.Now;
            ret.Setting.UpdateTime = DateTime.Now;
            ret.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
            ret.Setting.Category = "";
            ret.Setting.ProductName = "";
            ret.Setting.ProductType = "";
            ret.Setting.ProductCategory = "";
            ret.Setting.SampleNo = "";
            ret.Setting.ProductNo = "";
            ret.Setting.FileNo = "";
            ret.Setting.ProjectNo = "";
            ret.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            ret.Setting.Confirmor = "";
            ret.Setting.StartTime = DateTime.MinValue;
            ret.Setting.EndTime = DateTime.MinValue;
            ret.Setting.Comment = "";
            ret.Setting.Interval = Base.SystemSetting.Setting.DefaultInterval;
            ret.Setting.Status = Base.TestRunStatus.Created;
            ret.Setting.ClassName = "MultiIntervalTestSetting";
            ret.Setting.InnerName = arrName.Length > 2 ? Base.TestSetting.JoinSettingParam(new string[] { arrName[1], arrName[2] }) : "";
            ret.Setting.AccessableUserIDs.Add(Base.User.AllUserID);
            ret.Setting.Ext05 = arrName.Length > 0 ? arrName[0] : "";
            // Three empty groups are created and named Group01 to Group03 by the D02 format.
            for (int i = 0; i < 3; i++)
            {
                ret.Setting.Groups.Add(new Base.TestGroupSetting());
            }
            for (int i = 0; i < ret.Setting.Groups.Count; i++)
            {
                ret.Setting.Groups[i].Name = $"Group{i + 1:D02}";
            }

            // load project
            var testConfig = TestConfigFile.GetTest("温升项目", "数据采集试验");
            if (testConfig != null)
            {
                var testInitData = TestConfigFile.GetTestInitData(testConfig);
                if (testInitData != null)
                {
                    var metrics = testInitData["指标"].ToArray();
                    var parameters = testInitData["参数"].ToArray();

                    for (int imetric = 0; imetric < metrics.Count(); imetric++)
                    {
                        var metric = metrics[imetric];
                        var formula = Logic.CustomFormula.FormulaFactory.CreateFormula(metric);

                        List<string> constantList = new List<string>();
                        // A metric's initial constants are kept as strings; a missing key leaves
                        // the list empty.
                        var valueArray = metric["参数初值"];
                        if (valueArray != null)
                        {
                            foreach (var constantToken in valueArray.ToObject<Newtonsoft.Json.Linq.JArray>())
                                constantList.Add(constantToken.ToString());
                        }

                        var item = new Logic.TestMetricItem
                        {
                            Name = metric["名字"].Value<string>(),
                            Comment = metric["注释"].Value<string>(),
                            Unit = metric["单位"].Value<string>(),
                            DeciPos = metric["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = constantList,
                            TestCheckCondition = formula,
                            TestFormula = formula != null ? formula.FormulaExpression : "",
                        };

                        ret.dataSource.Add(item);
                    }

                    for (int iparam = 0; iparam < parameters.Count(); iparam++)
                    {
                        var param = parameters[iparam];
                        var item = new Logic.TestParamItem
                        {
                            ParamName = param["名字"].Value<string>(),
                            ParamValue = param["值"].Value<string>(),
                            ParamUnit = param["单位"].Value<string>(),
                        };
                        ret.paramSource.Add(item);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Opens the test on the server; on failure it shows the error dialog itself, returns false
        /// and sets the out value to null.
        /// </summary>
        private bool LoadSetting(long testID, long testType, out Base.TestSetting testSetting)
        {
            Base.TestSetting setting = null;
            ErrorCode ret = TestServer.TestServiceExecutor.Execute((client) =>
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
                Message.MessageDialog.ShowError(Application.Current.MainWindow, ret);
            }
            return ret == ErrorCode.Success;
        }
        /// <summary>
        /// Returns the first numeric entry of setting.DeviceIDs, or -1 if the string is empty or
        /// that entry is blank or not numeric. Example: " 12, 7," gives 12.
        /// </summary>
        private long GetHSDeviceID()
        {
            long devID = -1;
            if (setting.DeviceIDs.Length > 0)
            {
                string[] strDeviceIDs = setting.DeviceIDs.Split(',');
                if (strDeviceIDs != null && strDeviceIDs.Length > 0 && strDeviceIDs[0].Length > 0)
                {
                    long tryDevID = -1;
                    if (long.TryParse(strDeviceIDs[0], out tryDevID))
                        devID = tryDevID;
                }
            }

            return devID;
        }
        /// <summary>
        /// Lists the high-speed device first, only when the oscilloscope device has channels and a
        /// real device is chosen, then every distinct channel device ID across the groups. Each ID
        /// is written as " id,", so 12 and 7 give " 12, 7,", and no IDs give "".
        /// </summary>
        private string MakeUsedDeviceIDStr()
        {
            List<long> usedDevIDs = new List<long>();
            if (IsWaveDeviceValid(tsSetting) && this.HSDevSetting != null && this.HSDevSetting.ID >= 0)
                usedDevIDs.Add(this.HSDevSetting.ID);
            foreach (var group in setting.Groups)
            {
                if (group.Channels != null && 0 < group.Channels.Count)
                {
                    foreach (var channel in group.Channels)
                    {
                        // Duplicates are skipped, including a channel device equal to the
                        // high-speed device.
                        if (!usedDevIDs.Contains(channel.DevID))
                        {
                            usedDevIDs.Add(channel.DevID);
                        }
                    }
                }
            }

            string devIDs = "";
            foreach (var usedDevID in usedDevIDs)
            {
                devIDs += " " + usedDevID.ToString() + ",";
            }
            return devIDs;
        }
        /// <summary>
        /// A wave device counts only if it exists and has at least one channel.
        /// </summary>
        private static bool IsWaveDeviceValid(Logic.MultiIntervalTestSetting setting)
        {
            return setting.Device != null && 0 < setting.Device.Channels.Count;
        }
        private void SetFrameEnable(WorkPanelMode panelMode)
        {
            // Editing is allowed only in Create or Edit mode while the test is not finished; View
            // mode is always read-only.
            bool enable = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !Base.TestRunnerStatusHelper.IsTestFinished(setting.Status);
            this.osciChannelSettingPanel.EnablePanel(enable);
            this.LSComoboxInterval.IsEnabled = enable;
            this.HSComboDevice.IsEnabled = enable;
            this.paramGrid.IsReadOnly = !enable;
        }

        /// <summary>
        /// Returns true when the setting is null, has no groups, or every group has zero channels.
        /// </summary>
        private bool IsEmptyGroupChannel(Base.TestSetting setting)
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
        /// Compares only the group count and each group's channel count. Example: two groups with 3
        /// and 2 channels against two groups with 3 and 2 other channels report no change.
        /// </summary>
        private bool IsTestSettingChannelChanged(Base.TestSetting src, Base.TestSetting dst)
        {
            bool notchanged = src.Groups.Count == dst.Groups.Count;
            for (int i = 0; notchanged && i < src.Groups.Count; i++)
                notchanged = src.Groups[i].Channels.Count == dst.Groups[i].Channels.Count;
            return !notchanged;
        }

        /// <summary>
        /// The path is built from the local data folder, or from the work data folder plus the file
        /// name when access is remote. The extension is replaced with .pts, and delete errors are
        /// ignored so they cannot fail the save.
        /// </summary>
        private void RemoveDisplaySettingFile(Base.TestSetting setting)
        {
            string outDir = "";
            if (dataModel.ServerDataModel.IsLocalAccess)
                outDir = dataModel.ServerDataModel.SystemSetting.DataFolder + setting.MakeTrendDataFilePath();
            else
                outDir = dataModel.ServerDataModel.GetWorkDataFolder() + System.IO.Path.GetFileName(setting.MakeTrendDataFilePath());
            string outFile = System.IO.Path.ChangeExtension(outDir, ".pts");

            try
            {
                if (System.IO.File.Exists(outFile)) System.IO.File.Delete(outFile);
            }
            catch { }
        }
        #endregion
    }
    class WorkPanelMultiIntervalTestDataModel : WorkPanelDataModel
    {
        /// <summary>
        /// Null when the node is not a Base.TestSetting.
        /// </summary>
        public Base.TestSetting Setting { get { return Node as Base.TestSetting; } }
        public string OwnerName { get; private set; }


        public WorkPanelMultiIntervalTestDataModel(IServerDataModel serverDataModel, Base.Node node, List<Base.Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;
        }
    }
}
