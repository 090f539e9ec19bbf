/*
 * Backs a WPF panel that creates, edits or views one temperature-rise test setting stored on the
 * test server. Setup must run first: it builds the data model that Open, Close and OnSave all
 * read. Open either builds a fresh TempUpTestSetting or loads one by node ID, then copies it into
 * the controls (ConvertDataToFrame) and sets which controls are enabled. OnSave copies the
 * controls back into the same shared tempUpTestSetting (ConvertFrameToData), lets the channel
 * panel finish, and sends it to the server with AddTest or UpdateTest. The sampling-interval combo
 * box and intervalList are kept index-aligned so a selected index maps straight to a value.
 */
using Newtonsoft.Json;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelTempUpTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Built in Setup from the server model, node, sub-nodes, mode and owner name; it is the
        /// DataContext and supplies PanelMode, Node and IsEditable to the other methods.
        /// </summary>
        private WorkPanelTempUpTestDataModel dataModel;

        /// <summary>
        /// Optional callback from Setup, used to report Close, CreateSave and EditSave to the host;
        /// every call site checks it for null first.
        /// </summary>
        private PanelEventHandler panelEvent;

        public ObservableCollection<ConditionSetting> conditionSettings;

        private const int maxChannelOrTerminalCount = 50;

        private IServerDataModel serverDataModel;

        /// <summary>
        /// The setting being edited, shared by every handler; it is null until Open succeeds.
        /// </summary>
        private TempUpTestSetting tempUpTestSetting;

        /// <summary>
        /// Interval choices in seconds, in the same order as the combo box items added in the
        /// constructor (0.0001 pairs with "0.1 ms", 60 with "1 min"), so
        /// comoboxInterval.SelectedIndex indexes this list directly.
        /// </summary>
        private List<double> intervalList = new List<double>() { 0.0001, 0.0005, 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Copies of the server users without the all-users entry; filled in ConvertDataToFrame and
        /// shared as the item source of both the tester and confirmor combo boxes.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();

        /// <summary>
        /// Replaced with the server's device list in Setup.
        /// </summary>
        private ObservableCollection<DeviceSetting> deviceSettings = new ObservableCollection<DeviceSetting>();

        private DeviceSetting deviceSetting = new DeviceSetting();

        private ObservableCollection<ChannelListViewItem> channelListForView = new ObservableCollection<ChannelListViewItem>();

        /// <summary>
        /// Replaced with the server's bench list in Setup.
        /// </summary>
        private ObservableCollection<BenchSetting> benchSettings = new ObservableCollection<BenchSetting>();

        private BenchSetting benchSetting = new BenchSetting();

        public WorkPanelTempUpTest()
        {
            InitializeComponent();

            // Labels come from localized resources; the numbers in front of them are fixed.
            string msecond = Resource.IDS_MSecond;
            string second = Resource.IDS_Second;
            string minute = Resource.IDS_Minute;
            comoboxInterval.Items.Add("0.1 " + msecond);
            comoboxInterval.Items.Add("0.5 " + msecond);
            comoboxInterval.Items.Add("1 " + msecond);
            comoboxInterval.Items.Add("5 " + msecond);
            comoboxInterval.Items.Add("10 " + msecond);
            comoboxInterval.Items.Add("50 " + msecond);
            comoboxInterval.Items.Add("100 " + msecond);
            comoboxInterval.Items.Add("200 " + msecond);
            comoboxInterval.Items.Add("500 " + msecond);
            comoboxInterval.Items.Add("1 " + second);
            comoboxInterval.Items.Add("2 " + second);
            comoboxInterval.Items.Add("5 " + second);
            comoboxInterval.Items.Add("10 " + second);
            comoboxInterval.Items.Add("20 " + second);
            comoboxInterval.Items.Add("30 " + second);
            comoboxInterval.Items.Add("1 " + minute);
            comoboxInterval.Items.Add("2 " + minute);
            comoboxInterval.Items.Add("5 " + minute);
            comoboxInterval.Items.Add("10 " + minute);

            // HighSpeedMode is read from app settings; a missing or non-integer value leaves it at
            // 0.
            int highSpeedMode = 0;
            int value = 0;
            if (int.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out value))
            {
                highSpeedMode = value;
            }
            // Trims the finest intervals from the list and the combo box alike so their indices
            // stay aligned: with mode 0 six entries go and the finest choice is 0.05 s (50 ms);
            // with any other value two go and it becomes 0.001 s (1 ms).
            int removeCount = highSpeedMode == 0 ? 6 : 2;
            intervalList.RemoveRange(0, removeCount);
            for (int i = 0; i < removeCount; i++)
            {
                comoboxInterval.Items.RemoveAt(0);
            }
        }

        public void Open()
        {
            // In Create mode the setting is built locally from the node; otherwise it is loaded
            // from the server, and a failed load (whose error LoadSetting has already shown)
            // closes the panel.
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                tempUpTestSetting = CreateSetting(dataModel.Node);
            }
            else if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out tempUpTestSetting))
            {
                if (panelEvent != null)
                {
                    panelEvent(this, WorkPanelEventType.Close, null);
                }
                return;
            }

            // When channels are identified by terminal, every channel in the first four groups
            // must have a terminal; the first one without it shows an error and closes the panel
            // before any control is filled.
            if (SystemSetting.Setting.ChIdentifier == ChannelIdentifiers.Terminal)
            {
                for (int group = 0; group < 4; group++)
                {
                    for (int channel = 0; channel < tempUpTestSetting.Setting.Groups[group].Channels.Count; channel++)
                    {
                        if (tempUpTestSetting.Setting.Groups[group].Channels[channel].Terminal == null)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.TerminalNotAssigned);
                            if (panelEvent != null)
                            {
                                panelEvent(this, WorkPanelEventType.Close, null);
                            }
                            return;
                        }
                    }
                }
            }

            // The channel panel gets the group count, server model, setting and mode before the
            // controls are filled so it works on the same setting object.
            channelSettingPanel.Setup(tempUpTestSetting.Setting.Groups.Count, dataModel.ServerDataModel, tempUpTestSetting, dataModel.PanelMode);

            // An ID of -1 marks a stop condition not taken from the server list; it gets the
            // localized user-defined name. Otherwise the name and criterion are refreshed from the
            // server list, and if the ID is not found there the stored values stay.
            if (tempUpTestSetting.StopCondition.ID != -1)
            {
                ConditionSetting condition = dataModel.ServerDataModel.ConditionList.Where(v => v.ID == tempUpTestSetting.StopCondition.ID).FirstOrDefault();
                if (condition != null)
                {
                    tempUpTestSetting.StopCondition.Name = condition.Name;
                    tempUpTestSetting.StopCondition.ReferCriterion = condition.ReferCriterion;
                }
            }
            else
            {
                ResourceManager resourceManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                tempUpTestSetting.StopCondition.Name = resourceManager.GetString("IDS_UserDefined");
            }
            // The condition parameter string is rebuilt from the current stop condition each time
            // the panel opens.
            tempUpTestSetting.StopCondition.Parameter = GetConditionParameters();

            // ConvertDataToFrame must run before SetFrameEnable, which reads the radio button
            // states it sets.
            ConvertDataToFrame();
            tabCtrlItem.SelectedIndex = 0;
            cbOnlyNotified.IsEnabled = !rbManual.IsChecked.Value;
            SetFrameEnable();
        }

        /// <summary>
        /// Only tests that exist on the server are closed there; in Create mode nothing was opened,
        /// so no call is made.
        /// </summary>
        public void Close()
        {
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute((TestServiceClient client) =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        /// <summary>
        /// Must be called before Open. The owner name is looked up only for TestNode nodes; other
        /// node types pass an empty name.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = node.OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            this.serverDataModel = serverDataModel;
            dataModel = new WorkPanelTempUpTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            deviceSettings = dataModel.ServerDataModel.DeviceList;
            benchSettings = dataModel.ServerDataModel.BencheList;
            DataContext = dataModel;
        }

        /// <summary>
        /// Matches the Type that CreateSetting writes into new settings.
        /// </summary>
        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == 17;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View;
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == "TempUpTestSetting";
        }

        public bool CanClose()
        {
            return true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Controls are copied into the setting first, so Finish and the save below see the user's
        /// latest input; if the channel panel's Finish returns false nothing is sent.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            ConvertFrameToData();
            if (!channelSettingPanel.Finish())
            {
                return;
            }

            // Only in "UL" product mode is the extra info serialized into Ext04 before saving.
            if (serverDataModel.ProductMode == "UL")
            {
                SaveDakuExtInfo();
            }

            long testID = -1;
            ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                // For a new test Ext05 is rebuilt by joining the first part of the node's
                // InnerName (or "" if it has none) with the current test name; the ID the server
                // returns is written into the node so the CreateSave event carries it.
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    string[] param = TestSetting.SplitSettingParam(((TestNode)dataModel.Node).InnerName);
                    tempUpTestSetting.Setting.Ext05 = TestSetting.JoinSettingParam(new string[] { param.Length != 0 ? param[0] : "", tempUpTestSetting.Setting.Name });
                    client.AddTest(tempUpTestSetting.GetCompleteSetting(), out testID);
                    dataModel.Node.ID = testID;
                    return;
                }
                // An edit sends a full setting with DeviceIDs cleared. In View mode neither branch
                // runs, so the call ends without sending anything.
                if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    TestSetting setting = tempUpTestSetting.GetCompleteSetting();
                    setting.DeviceIDs = "";
                    client.UpdateTest(setting);
                }
            });

            if (error == ErrorCode.Success)
            {
                if (panelEvent != null)
                {
                    // The saved node is passed along, with the event type chosen by panel mode.
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, error, Name);
            }
        }

        /// <summary>
        /// Packs tester, stop-condition and instrument details into a DakuExtInfoDataModel and
        /// stores it as JSON in Ext04; OnSave calls it only in "UL" product mode, after
        /// ConvertFrameToData.
        /// </summary>
        public void SaveDakuExtInfo()
        {
            DakuExtInfoDataModel info = new DakuExtInfoDataModel();
            // The tester is stored as the matching user's FullName, found by the display name in
            // Setting.Tester; no match gives null.
            info.TesterEmployeeID = userList.Where(user => user.Name == tempUpTestSetting.Setting.Tester).Select(user => user.FullName).FirstOrDefault();

            // Manual and time-specified stops are both recorded as "Manual"; any other type
            // records the condition's ReferCriterion.
            if (tempUpTestSetting.StopCondition.Type == ConditionType.Manual || tempUpTestSetting.StopCondition.Type == ConditionType.TimeSpecified)
            {
                info.StopCond = "Manual";
            }
            else
            {
                info.StopCond = tempUpTestSetting.StopCondition.ReferCriterion;
            }

            string deviceIDs = MakeUsedDeviceIDStr(tempUpTestSetting.Setting);
            // MakeUsedDeviceIDStr gives text like " 3, 5,"; splitting on commas with empty entries
            // removed yields " 3" and " 5", and Convert.ToInt64 accepts the leading space.
            string[] devIds = deviceIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            info.InstrumentSetup = "";
            for (int i = 0; i < devIds.Length; i++)
            {
                DeviceSetting device = serverDataModel.DeviceList.Where(c => c.ID == Convert.ToInt64(devIds[i])).FirstOrDefault();
                // Each device adds "comment|name," in first-use order, so devices 3 and 5 give
                // "c3|n3,c5|n5,".
                info.InstrumentSetup = info.InstrumentSetup + device.Comment + "|" + device.Name + ",";
            }

            tempUpTestSetting.Setting.Ext04 = JsonConvert.SerializeObject(info);
        }

        /// <summary>
        /// Collects the DevID of every channel in every group, each ID once in first-seen order,
        /// and formats them as a space-prefixed, comma-terminated list: channels on devices 3, 5, 3
        /// give " 3, 5,". Groups with null or empty channel lists are skipped.
        /// </summary>
        private string MakeUsedDeviceIDStr(TestSetting setting)
        {
            string result = "";
            List<long> deviceIDs = new List<long>();
            foreach (TestGroupSetting group in setting.Groups)
            {
                if (group.Channels != null && group.Channels.Count > 0)
                {
                    foreach (TestChannelSetting channel in group.Channels)
                    {
                        if (!deviceIDs.Contains(channel.DevID))
                        {
                            deviceIDs.Add(channel.DevID);
                        }
                    }
                }
            }
            foreach (long id in deviceIDs)
            {
                result = result + " " + id.ToString() + ",";
            }
            return result;
        }

        /// <summary>
        /// The run-time spinners are enabled only while the time-specified option is checked.
        /// </summary>
        private void rbTimeSpecifiedCheckChanged(object sender, RoutedEventArgs e)
        {
            nudRunDay.IsEnabled = rbTimeSpecified.IsChecked.Value;
            nudRunHour.IsEnabled = rbTimeSpecified.IsChecked.Value;
            nudRunMinute.IsEnabled = rbTimeSpecified.IsChecked.Value;
        }

        /// <summary>
        /// Selecting the complicated option enables the settings button and shows the current
        /// condition description; leaving it clears the description box.
        /// </summary>
        private void rbComplicatedCheckChanged(object sender, RoutedEventArgs e)
        {
            btnSettings.IsEnabled = rbComplicated.IsChecked.Value;
            if (rbComplicated.IsChecked.Value)
            {
                SetSettingTextBox();
                return;
            }
            tbSettings.Text = "";
        }

        private void datagridLostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void cbUseBaseTemperature_Click(object sender, RoutedEventArgs e)
        {
            tbBaseTemperature.IsEnabled = cbUseBaseTemperature.IsChecked.Value;
        }

        /// <summary>
        /// Opens the stop-condition editor over the server's condition list; only an OK result
        /// replaces the stored stop condition and refreshes the description box.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            string title = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly).GetString("IDS_StopConditionDialog");
            StopConditionPanel panel = new StopConditionPanel(serverDataModel, tempUpTestSetting.StopCondition, true, dataModel.ServerDataModel.ConditionList)
            {
                conditionList = dataModel.ServerDataModel.ConditionList
            };
            CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, title, true, panel, new CustomWindow.OkClickedHandler(o => panel.OnOk()))
            {
                Width = 950,
                Height = 360
            };
            bool? result = dialog.ShowDialog();
            dataModel.ServerDataModel.ConditionList.RemoveAt(0);
            if (result.HasValue && result.Value)
            {
                tempUpTestSetting.StopCondition = panel.StopCondition;
                SetSettingTextBox();
            }
        }

        /// <summary>
        /// Keeps the base temperature within 0 to 100 as the user types: "150" becomes 100 and "-5"
        /// becomes 0. Text that does not parse is replaced by the last accepted value. Setting Text
        /// here raises this handler again, but the clamped text then parses within range.
        /// </summary>
        private void tbBaseTemperature_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                tempUpTestSetting.BaseTemperature = Convert.ToDouble(tbBaseTemperature.Text);
                if (tempUpTestSetting.BaseTemperature > 100)
                {
                    tbBaseTemperature.Text = "100";
                    tempUpTestSetting.BaseTemperature = 100;
                }
                if (tempUpTestSetting.BaseTemperature < 0)
                {
                    tbBaseTemperature.Text = "0";
                    tempUpTestSetting.BaseTemperature = 0;
                }
            }
            catch (Exception)
            {
                tbBaseTemperature.Text = tempUpTestSetting.BaseTemperature.ToString();
            }
        }

        /// <summary>
        /// Replaces characters that GetSafeFilename rejects; the text is rewritten later at
        /// ContextIdle priority rather than inside its own TextChanged event, and the caret
        /// position is restored. OK is enabled only while the cleaned name is not empty.
        /// </summary>
        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string validName = FileHelper.GetSafeFilename(tbTestName.Text);
            if (validName != tbTestName.Text)
            {
                int oldSelectionStart = tbTestName.SelectionStart;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), DispatcherPriority.ContextIdle);
            }
            btnOK.IsEnabled = validName.Length > 0;
        }

        private void OnRbManualStatusChanged(object sender, RoutedEventArgs e)
        {
            cbOnlyNotified.IsEnabled = !rbManual.IsChecked.Value;
        }

        /// <summary>
        /// Builds a new setting for the node: the node's InnerName is split into parts, the first
        /// going to Ext05 and the second and third, joined, to InnerName (only when there are more
        /// than two parts). Start and end times use DateTime.MinValue as "not set", which
        /// ConvertDataToFrame shows as empty text. The current user becomes owner and tester, and
        /// all users are given access.
        /// </summary>
        private TempUpTestSetting CreateSetting(Node node)
        {
            string[] param = TestSetting.SplitSettingParam(((TestNode)node).InnerName);
            TempUpTestSetting setting = new TempUpTestSetting();
            setting.Setting.Type = 17;
            setting.Setting.ParentID = node.ParentID;
            setting.Setting.ParentType = node.ParentType;
            setting.Setting.DisplayName = "";
            setting.Setting.Name = node.Name;
            setting.Setting.CreateTime = DateTime.Now;
            setting.Setting.UpdateTime = DateTime.Now;
            setting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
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
            setting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            setting.Setting.Status = TestRunStatus.Created;
            setting.Setting.ClassName = "TempUpTestSetting";
            setting.Setting.InnerName = param.Length > 2 ? TestSetting.JoinSettingParam(new string[] { param[1], param[2] }) : "";
            setting.Setting.AccessableUserIDs.Add(User.AllUserID);
            setting.Setting.Ext05 = param.Length != 0 ? param[0] : "";
            setting.BaseTemperature = SystemSetting.Setting.DefaultBaseTemperature;
            return setting;
        }

        /// <summary>
        /// Opens the test on the server; on failure it shows the error, sets the out value to null
        /// and returns false.
        /// </summary>
        private bool LoadSetting(long testID, long testType, out TempUpTestSetting tempUpTestSetting)
        {
            TestSetting setting = null;
            ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                client.OpenTest(testID, testType, out setting);
            });
            if (error == ErrorCode.Success)
            {
                tempUpTestSetting = new TempUpTestSetting(setting);
            }
            else
            {
                tempUpTestSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, error);
            }
            return error == ErrorCode.Success;
        }

        /// <summary>
        /// Fills every control from tempUpTestSetting, including tester and confirmor selections,
        /// run time, stop-condition radio button and the nearest interval.
        /// </summary>
        private void ConvertDataToFrame()
        {
            tbTestName.Text = tempUpTestSetting.Setting.Name;
            tbTestCategory.Text = tempUpTestSetting.Setting.Category;
            tbProductName.Text = tempUpTestSetting.Setting.ProductName;
            tbProductCategory.Text = tempUpTestSetting.Setting.ProductCategory;
            tbProductType.Text = tempUpTestSetting.Setting.ProductType;
            tbSampleNo.Text = tempUpTestSetting.Setting.SampleNo;
            tbProjectNo.Text = tempUpTestSetting.Setting.ProjectNo;
            tbfileNo.Text = tempUpTestSetting.Setting.FileNo;
            tbBaseTemperature.Text = tempUpTestSetting.BaseTemperature.ToString();
            cbUseBaseTemperature.IsChecked = tempUpTestSetting.UseBaseTemperature;
            tbBaseTemperature.IsEnabled = tempUpTestSetting.UseBaseTemperature;
            // The owner name comes from the full server user list, not the filtered userList.
            tbOwner.Text = dataModel.ServerDataModel.UserList.Where(user => user.ID == tempUpTestSetting.Setting.OwnerID).Select(user => user.Name).FirstOrDefault();

            if (tempUpTestSetting.Setting.StartTime != DateTime.MinValue)
            {
                tbStartTime.Text = tempUpTestSetting.Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                tbStartTime.Text = "";
            }
            if (tempUpTestSetting.Setting.EndTime != DateTime.MinValue)
            {
                tbEndTime.Text = tempUpTestSetting.Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                tbEndTime.Text = "";
            }
            tbCreateTime.Text = tempUpTestSetting.Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = tempUpTestSetting.Setting.Comment;

            // Only days, hours and minutes of the run time are shown; seconds are dropped.
            nudRunDay.Value = tempUpTestSetting.StopCondition.RunTime.Days;
            nudRunHour.Value = tempUpTestSetting.StopCondition.RunTime.Hours;
            nudRunMinute.Value = tempUpTestSetting.StopCondition.RunTime.Minutes;
            cbOnlyNotified.IsChecked = tempUpTestSetting.StopCondition.OnlyNotified;

            // Criterion and complicated conditions share one radio button; StopCondition.Type
            // keeps which of the two it is.
            switch (tempUpTestSetting.StopCondition.Type)
            {
                case ConditionType.Manual:
                    rbManual.IsChecked = true;
                    break;
                case ConditionType.TimeSpecified:
                    rbTimeSpecified.IsChecked = true;
                    break;
                case ConditionType.Criterion:
                case ConditionType.Complicated:
                    rbComplicated.IsChecked = true;
                    break;
            }

            // Fresh copies of the users are made, and the all-users entry is taken out so it
            // cannot be chosen as tester or confirmor.
            userList.Clear();
            foreach (User user in dataModel.ServerDataModel.UserList)
            {
                User copy = new User();
                copy.ID = user.ID;
                copy.Name = user.Name;
                copy.FullName = user.FullName;
                userList.Add(copy);
            }
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;
            cbTester.SelectedIndex = -1;
            cbConfirmor.SelectedIndex = -1;
            // Tester and confirmor are matched by display name; with no match the combo box stays
            // at -1 (no selection).
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == tempUpTestSetting.Setting.Tester)
                {
                    cbTester.SelectedIndex = i;
                    break;
                }
            }
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == tempUpTestSetting.Setting.Confirmor)
                {
                    cbConfirmor.SelectedIndex = i;
                    break;
                }
            }

            // Picks the list entry nearest the stored interval; the strict less-than keeps the
            // earlier entry on a tie. With the default list a stored 0.7 s gives differences 0.2
            // to 0.5 and 0.3 to 1, so 0.5 s is selected.
            double minDiff = 10000;
            int selectedIndex = 0;
            for (int i = 0; i < intervalList.Count; i++)
            {
                if (System.Math.Abs(intervalList[i] - tempUpTestSetting.Setting.Interval) < minDiff)
                {
                    minDiff = System.Math.Abs(intervalList[i] - tempUpTestSetting.Setting.Interval);
                    selectedIndex = i;
                }
            }
            comoboxInterval.SelectedIndex = selectedIndex;

            SetSettingTextBox();
        }

        /// <summary>
        /// Copies the controls back into tempUpTestSetting; OnSave calls it before anything is
        /// checked or sent.
        /// </summary>
        private void ConvertFrameToData()
        {
            tempUpTestSetting.Setting.Name = tbTestName.Text;
            tempUpTestSetting.Setting.Category = tbTestCategory.Text;
            tempUpTestSetting.Setting.ProductName = tbProductName.Text;
            tempUpTestSetting.Setting.ProductCategory = tbProductCategory.Text;
            tempUpTestSetting.Setting.ProductType = tbProductType.Text;
            tempUpTestSetting.Setting.SampleNo = tbSampleNo.Text;
            tempUpTestSetting.Setting.ProjectNo = tbProjectNo.Text;
            tempUpTestSetting.Setting.FileNo = tbfileNo.Text;
            tempUpTestSetting.Setting.OrderNo = dataModel.Node.OrderNo;
            // The base temperature text has already been clamped by tbBaseTemperature_TextChanged.
            tempUpTestSetting.BaseTemperature = Convert.ToDouble(tbBaseTemperature.Text);
            tempUpTestSetting.UseBaseTemperature = cbUseBaseTemperature.IsChecked.Value;
            // With no selection the tester and confirmor keep their previous values.
            if (cbTester.SelectedIndex != -1)
            {
                tempUpTestSetting.Setting.Tester = userList[cbTester.SelectedIndex].Name;
            }
            if (cbConfirmor.SelectedIndex != -1)
            {
                tempUpTestSetting.Setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }
            // The owner ID is found by matching the owner name in userList; if no user matches,
            // FirstOrDefault gives 0.
            tempUpTestSetting.Setting.OwnerID = userList.Where(user => user.Name == tbOwner.Text).Select(user => user.ID).FirstOrDefault();
            tempUpTestSetting.Setting.Comment = tbComment.Text;
            tempUpTestSetting.Setting.Interval = intervalList[comoboxInterval.SelectedIndex];
            tempUpTestSetting.StopCondition.OnlyNotified = cbOnlyNotified.IsChecked.Value;

            // A zero run time is not allowed for a time-specified stop: 0 d 0 h 0 min becomes one
            // minute (00:01:00) in both the spinner and the setting.
            if (rbTimeSpecified.IsChecked.Value)
            {
                tempUpTestSetting.StopCondition.Type = ConditionType.TimeSpecified;
                if ((int)nudRunDay.Value.Value == 0 && (int)nudRunHour.Value.Value == 0 && (int)nudRunMinute.Value.Value == 0)
                {
                    nudRunMinute.Value = 1;
                }
                tempUpTestSetting.StopCondition.RunTime = new TimeSpan((int)nudRunDay.Value.Value, (int)nudRunHour.Value.Value, (int)nudRunMinute.Value.Value, 0);
            }
            // When the complicated option is checked the type is not set here; it keeps the value
            // set through the stop-condition dialog or loaded with the setting.
            if (rbManual.IsChecked.Value)
            {
                tempUpTestSetting.StopCondition.Type = ConditionType.Manual;
            }
            if (rbTimeSpecified.IsChecked.Value)
            {
                tempUpTestSetting.StopCondition.Type = ConditionType.TimeSpecified;
            }
        }

        private void SetSettingTextBox()
        {
            tbSettings.Text = ConditionParameterMaker.GetCompleteConditionDecsription(tempUpTestSetting.StopCondition);
        }

        private string GetConditionParameters()
        {
            return ConditionParameterMaker.MakeConditionParameter(tempUpTestSetting.StopCondition);
        }

        /// <summary>
        /// Editable means the model allows edits, the test is not finished, and the panel is not in
        /// View mode; the mode, interval, stop-condition and channel controls follow it. The test
        /// name only needs a non-View mode.
        /// </summary>
        private void SetFrameEnable()
        {
            tbTestName.IsEnabled = dataModel.PanelMode != WorkPanelMode.View;
            bool editable = dataModel.IsEditable && !TestRunnerStatusHelper.IsTestFinished(tempUpTestSetting.Setting.Status) && dataModel.PanelMode != WorkPanelMode.View;
            comoboxInterval.IsEnabled = editable;
            rbManual.IsEnabled = editable;
            rbTimeSpecified.IsEnabled = editable;
            rbComplicated.IsEnabled = editable;
            btnSettings.IsEnabled = editable && rbComplicated.IsChecked.Value;
            nudRunDay.IsEnabled = editable && rbTimeSpecified.IsChecked.Value;
            nudRunHour.IsEnabled = editable && rbTimeSpecified.IsChecked.Value;
            nudRunMinute.IsEnabled = editable && rbTimeSpecified.IsChecked.Value;
            cbOnlyNotified.IsEnabled = editable;
            channelSettingPanel.EnablePanel(editable);
            // The channel panel's extended controls are enabled only for tests that are just
            // created or already finished, outside View mode.
            channelSettingPanel.EnablePanelExt((TestRunnerStatusHelper.IsTestCreated(tempUpTestSetting.Setting.Status) || TestRunnerStatusHelper.IsTestFinished(tempUpTestSetting.Setting.Status)) && dataModel.PanelMode != WorkPanelMode.View);
            // A confirmor can be chosen only once the test is finished and the panel is editable
            // and not in View mode.
            cbConfirmor.IsEnabled = dataModel.IsEditable && TestRunnerStatusHelper.IsTestFinished(tempUpTestSetting.Setting.Status) && dataModel.PanelMode != WorkPanelMode.View;
        }
    }
}
