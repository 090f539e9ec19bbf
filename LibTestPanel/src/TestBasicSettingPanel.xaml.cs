/*
 * A WPF user control that shows and edits the basic fields of a TestSetting: name, times, owner,
 * tester, confirmor, comment, sampling interval and oscilloscope device. Setup must be called
 * first; it stores the data model, setting and mode, builds the device list, fills the controls
 * from the setting and attaches the device selection handler. Finish writes the control values
 * back into the same TestSetting object and detaches that handler, so the two calls bracket one
 * editing session. The constructor fills the interval combo box in step with intervalList and
 * trims both by the same count, so their indices stay aligned.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace MelviRix.Test.Panel
{
    /// <summary>
    /// TestBasicSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class TestBasicSettingPanel : UserControl
    {
        private IServerDataModel serverDataModel;
        private TestSetting setting;
        private WorkPanelMode panelMode;

        public DeviceSetting DevSetting { get; private set; }

        /// <summary>
        /// Raised from tbTestName_TextChanged with true when the cleaned-up name is non-empty, and
        /// false otherwise.
        /// </summary>
        public ValidChangedEventHandler TestNameValidChangedEvent;
        /// <summary>
        /// Each value matches, by position, the combo box text added in the constructor;
        /// ConvertDataToFrame and ConvertFrameToData translate between the two by index only.
        /// </summary>
        private List<double> intervalList = new List<double> { 0.0001, 0.0005, 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };//秒
        /// <summary>
        /// Holds copies of the server users without the all-users entry, and is the shared
        /// ItemsSource of both the tester and confirmor combo boxes, so their selected indices
        /// index into this list.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();
        /// <summary>
        /// Entry 0 is always a blank placeholder with ID -1, so combo index 0 means no device.
        /// </summary>
        private ObservableCollection<DeviceSetting> deviceSettings = new ObservableCollection<DeviceSetting>();
        /// <summary>
        /// When false, Setup keeps only the devices that IsTriggerOscilloscopeDevice accepts, so it
        /// must be set before Setup is called.
        /// </summary>
        public bool ShowOsciRecordDevice { get; set; } = true;

        public TestBasicSettingPanel()
        {
            InitializeComponent();

            string mSecond = Resource.IDS_MSecond;
            string second = Resource.IDS_Second;
            string minute = Resource.IDS_Minute;
            comoboxInterval.Items.Add($"0.1 {mSecond}");
            comoboxInterval.Items.Add($"0.5 {mSecond}");
            comoboxInterval.Items.Add($"1 {mSecond}");
            comoboxInterval.Items.Add($"5 {mSecond}");
            comoboxInterval.Items.Add($"10 {mSecond}");
            comoboxInterval.Items.Add($"50 {mSecond}");
            comoboxInterval.Items.Add($"100 {mSecond}");
            comoboxInterval.Items.Add($"200 {mSecond}");
            comoboxInterval.Items.Add($"500 {mSecond}");
            comoboxInterval.Items.Add($"1 {second}");
            comoboxInterval.Items.Add($"2 {second}");
            comoboxInterval.Items.Add($"5 {second}");
            comoboxInterval.Items.Add($"10 {second}");
            comoboxInterval.Items.Add($"20 {second}");
            comoboxInterval.Items.Add($"30 {second}");
            comoboxInterval.Items.Add($"1 {minute}");
            comoboxInterval.Items.Add($"2 {minute}");
            comoboxInterval.Items.Add($"5 {minute}");
            comoboxInterval.Items.Add($"10 {minute}");

            // A missing or unparsable HighSpeedMode counts as 0. With 0, the first six entries
            // (0.1 ms to 50 ms) are dropped and 100 ms becomes the smallest choice; any other
            // value drops two, leaving 1 ms as the smallest.
            int highSpeedMode = 0;
            if (int.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out int retVal)) highSpeedMode = retVal;
            int removeSize = highSpeedMode == 0 ? 6 : 2;
            intervalList.RemoveRange(0, removeSize);
            // Removing the same number of items from the front of the combo box keeps combo index
            // i pointing at intervalList[i].
            for (int i = 0; i < removeSize; i++)
            {
                comoboxInterval.Items.RemoveAt(0);
            }
        }

        public void Setup(IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode, bool showHighSpeedDev = false, ObservableCollection<TestParamItem> paramSource = null)
        {
            this.serverDataModel = serverDataModel;
            this.setting = setting;
            this.panelMode = panelMode;

            // Rebuilt on every Setup call, so calling Setup again does not pile up duplicate
            // devices.
            deviceSettings = new ObservableCollection<DeviceSetting>();
            deviceSettings.Add(new DeviceSetting() { ID = -1, Name = " " });

            foreach (DeviceSetting device in serverDataModel.OsciloscopeDeviceList)
            {
                // DeviceType goes through int.Parse, so a non-numeric type throws here.
                if (DeviceHelper.IsTriggerOscilloscopeDevice(int.Parse(device.DeviceType)) == false && ShowOsciRecordDevice == false)
                    continue;
                deviceSettings.Add(device);
            }

            if (paramSource != null)
            {
                paramGrid.ItemsSource = paramSource;
                // The grid and its label are shown only when the supplied collection has items.
                paramGrid.Visibility = paramSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                paramGrid.Visibility = Visibility.Collapsed;
            }
            lbTestParam.Visibility = paramGrid.Visibility;

            ConvertDataToFrame();
            gbHighSpeedDev.Visibility = showHighSpeedDev ? Visibility.Visible : Visibility.Collapsed;
            // Attached after ConvertDataToFrame, so the initial selection made there does not run
            // the handler; DevSetting is set directly in that method instead.
            comboDevice.SelectionChanged += comboDevice_SelectionChanged;
            SetFrameEnable();
        }

        public void Finish()
        {
            ConvertFrameToData();
            comboDevice.SelectionChanged -= comboDevice_SelectionChanged;
        }

        public void SetCommentLabel(string label)
        {
            label15.Content = label;
        }

        private void ConvertDataToFrame()
        {
            tbTestName.Text = setting.Name;
            // DateTime.MinValue is treated as unset and shown as an empty box.
            tbStartTime.Text = setting.StartTime != DateTime.MinValue ? setting.StartTime.ToString() : string.Empty;
            tbEndTime.Text = setting.EndTime != DateTime.MinValue ? setting.EndTime.ToString() : string.Empty;
            tbCreateTime.Text = setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Comment;

            tbOwner.Text = serverDataModel.UserList.Where(user => user.ID == setting.OwnerID).Select(user => user.Name).FirstOrDefault();

            userList.Clear();
            foreach (User user in serverDataModel.UserList)
            {
                userList.Add(new User() { ID = user.ID, Name = user.Name });
            }
            // The all-users entry is excluded so it cannot be chosen as tester or confirmor.
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());
            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

            cbTester.SelectedIndex = -1;
            cbConfirmor.SelectedIndex = -1;
            // Users are matched by name and the first match wins; with no match, the selection
            // stays at -1.
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Tester)
                {
                    cbTester.SelectedIndex = i;
                    break;
                }
            }
            for (int j = 0; j < userList.Count; j++)
            {
                if (userList[j].Name == setting.Confirmor)
                {
                    cbConfirmor.SelectedIndex = j;
                    break;
                }
            }

            // This picks the interval nearest to the stored value. For example, 0.3 s with the 100
            // ms minimum is 0.2 from 0.1, 0.1 from 0.2 and 0.2 from 0.5, so it selects 200 ms.
            // Because of the strict comparison, a tie keeps the earlier entry.
            double minAbs = 10000;
            int index = 0;
            for (int i = 0; i < intervalList.Count; i++)
            {
                if (System.Math.Abs(intervalList[i] - setting.Interval) < minAbs)
                {
                    minAbs = System.Math.Abs(intervalList[i] - setting.Interval);
                    index = i;
                }
            }
            comoboxInterval.SelectedIndex = index;

            comboDevice.ItemsSource = deviceSettings;
            // Only the first comma-separated ID is used, and an unparsable ID becomes 0. Split
            // always returns at least one element, so this branch always runs.
            string[] devIDs = setting.DeviceIDs.Split(',');
            if (devIDs != null && devIDs.Length > 0)
            {
                long.TryParse(devIDs[0], out long devID);
                int i = 0;
                for (; i < deviceSettings.Count; i++)
                {
                    if (devID == deviceSettings[i].ID) break;
                }

                // When no device has that ID, the blank placeholder is selected and DevSetting is
                // cleared.
                if (i < deviceSettings.Count)
                {
                    comboDevice.SelectedIndex = i;
                    DevSetting = deviceSettings[i];
                }
                else
                {
                    comboDevice.SelectedIndex = 0;
                    DevSetting = null;
                }
            }
        }

        private void ConvertFrameToData()
        {
            setting.Name = tbTestName.Text;

            // If nothing is selected, the value already in the setting is kept.
            if (cbTester.SelectedIndex != -1)
            {
                setting.Tester = userList[cbTester.SelectedIndex].Name;
            }

            if (cbConfirmor.SelectedIndex != -1)
            {
                setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }

            // The owner ID is found by matching the owner text against user names; with no match,
            // FirstOrDefault gives the ID type's default value.
            setting.OwnerID = userList.Where(user => user.Name == tbOwner.Text).Select(user => user.ID).FirstOrDefault();
            setting.Comment = tbComment.Text;
            // Relies on a selection being present, which ConvertDataToFrame always sets.
            setting.Interval = intervalList[comoboxInterval.SelectedIndex];
        }

        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cleaned text is applied later through the Dispatcher at ContextIdle, not inside
            // this handler. That assignment raises TextChanged again, but the text is already
            // clean then, so no further replacement is queued, and the caret goes back to its old
            // position.
            string validName = FileHelper.GetSafeFilename(tbTestName.Text);
            if (validName != tbTestName.Text)
            {
                int oldSelectionStart = tbTestName.SelectionStart;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), DispatcherPriority.ContextIdle, null);
            }

            if (TestNameValidChangedEvent != null)
            {
                // Validity is judged on the cleaned name, not the raw text.
                TestNameValidChangedEvent(validName.Length > 0);
            }
        }

        private void SetFrameEnable()
        {
            // Outside Create and Edit modes both stay disabled. Inside them, the confirmor can be
            // changed only once the test is finished and the name only before it finishes, so
            // exactly one of the two is enabled.
            cbConfirmor.IsEnabled = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && TestRunnerStatusHelper.IsTestFinished(setting.Status);

            bool canChange = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            tbTestName.IsEnabled = canChange;
        }

        private void comboDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the blank placeholder and -1 means no selection; both clear DevSetting.
            if (comboDevice.SelectedIndex > 0)
            {
                DevSetting = deviceSettings[comboDevice.SelectedIndex];
            }
            else
            {
                DevSetting = null;
            }
        }
    }
}
