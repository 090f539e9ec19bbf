/*
 * Shows and edits a drift analysis test's general information, plus its statistic and raw-file
 * split intervals, in a WPF user control. Setup stores the server data model, the setting objects,
 * the panel mode and the order number. It then copies the settings into the controls and enables
 * them according to mode and test status. Finish writes the control values back into those same
 * objects, so Setup must run first. The tester and confirmor boxes share one copied user list,
 * which also maps names back to IDs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// TestInfoSettingPanelDriftAnalysis.xaml 的交互逻辑
    /// </summary>
    public partial class TestInfoSettingPanelDriftAnalysis : UserControl
    {
        IServerDataModel serverDataModel;
        TestSetting setting;
        DriftAnalysisTestSetting daSetting;
        WorkPanelMode panelMode;

        /// <summary>
        /// Holds copies of the server users without the all-users entry. The combo box indices
        /// point into this list, so its order must stay the same between Setup and Finish.
        /// </summary>
        ObservableCollection<User> userList = new ObservableCollection<User>();
        /// <summary>
        /// Stays -1 until Setup runs; Finish writes it to setting.OrderNo.
        /// </summary>
        long orderNo = -1;

        /// <summary>
        /// Receives true when the sanitized test name is not empty.
        /// </summary>
        public ValidChangedEventHandler TestNameValidChangedEvent;

        public TestInfoSettingPanelDriftAnalysis()
        {
            InitializeComponent();
        }

        public void Setup(IServerDataModel serverDataModel, DriftAnalysisTestSetting daSetting, WorkPanelMode panelMode, long orderNo)
        {
            this.serverDataModel = serverDataModel;
            this.setting = daSetting.Setting;
            this.daSetting = daSetting;
            this.panelMode = panelMode;
            this.orderNo = orderNo;
            ConvertDataToFrame();
            SetFrameEnable();
        }

        public void Finish()
        {
            ConvertFrameToData();
        }
        private void ConvertDataToFrame()
        {
            tbTestName.Text = setting.Name;
            tbTestCategory.Text = setting.Category;
            tbProductName.Text = setting.ProductName;
            tbProductCategory.Text = setting.ProductCategory;
            tbProductType.Text = setting.ProductType;
            tbSampleNo.Text = setting.SampleNo;
            tbProjectNo.Text = setting.ProjectNo;
            tbfileNo.Text = setting.FileNo;
            // Shows the owner by name; if no user has OwnerID, FirstOrDefault yields null and the
            // box shows nothing.
            tbOwner.Text = serverDataModel.UserList.Where(user => user.ID == setting.OwnerID).Select(user => user.Name).FirstOrDefault();
            // DateTime.MinValue marks a time that is not set, so it is shown as an empty box.
            if (setting.StartTime != DateTime.MinValue)
                tbStartTime.Text = setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            else
                tbStartTime.Text = "";
            if (setting.EndTime != DateTime.MinValue)
                tbEndTime.Text = setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            else
                tbEndTime.Text = "";
            tbCreateTime.Text = setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Comment;

            tbStatisticInterval.Text = daSetting.StatisticInterval.ToString();
            tbSplitInterval.Text = daSetting.RawFileSplitInterval.ToString();

            userList.Clear();
            foreach (User user in serverDataModel.UserList)
            {
                // Adds new User copies, so the removal below leaves the server's list untouched.
                userList.Add(new User() { ID = user.ID, Name = user.Name });
            }
            // If there is no all-users entry, FirstOrDefault gives null and Remove changes
            // nothing.
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());
            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

            // Reset first so a name with no match leaves nothing selected; when names repeat, the
            // first match wins.
            cbTester.SelectedIndex = -1;
            cbConfirmor.SelectedIndex = -1;
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Tester)
                {
                    cbTester.SelectedIndex = i;
                    break;
                }
            }
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Confirmor)
                {
                    cbConfirmor.SelectedIndex = i;
                    break;
                }
            }
        }

        private void ConvertFrameToData()
        {
            setting.Name = tbTestName.Text;
            setting.Category = tbTestCategory.Text;
            setting.ProductName = tbProductName.Text;
            setting.ProductCategory = tbProductCategory.Text;
            setting.ProductType = tbProductType.Text;
            setting.SampleNo = tbSampleNo.Text;
            setting.ProjectNo = tbProjectNo.Text;
            setting.FileNo = tbfileNo.Text;
            setting.OrderNo = orderNo;
            // With nothing selected, the earlier Tester value is kept rather than cleared.
            if (cbTester.SelectedIndex != -1)
                setting.Tester = userList[cbTester.SelectedIndex].Name;
            if (cbConfirmor.SelectedIndex != -1)
                setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            // Recovers the owner ID by looking up the shown name; no match gives the ID type's
            // default value.
            setting.OwnerID = userList.Where(user => user.Name == tbOwner.Text).Select(user => user.ID).FirstOrDefault();
            setting.Comment = tbComment.Text;

            // Clamps the value to 1..600, for example "0.5" becomes 1 and "900" becomes 600;
            // unparsable text gives 1.
            double aveInterval = 1;
            if (Double.TryParse(tbStatisticInterval.Text, out aveInterval))
            {
                if (aveInterval < 1) aveInterval = 1;
                if (aveInterval > 600) aveInterval = 600;
                daSetting.StatisticInterval = aveInterval;
            }
            else
                daSetting.StatisticInterval = 1;

            // Clamps the value to 60..86400 seconds, for example "30" becomes 60; unparsable text
            // gives 1200.
            double splitInterval = 1200;
            if (Double.TryParse(tbSplitInterval.Text, out splitInterval))
            {
                if (splitInterval < 60) splitInterval = 60;
                if (splitInterval > 86400) splitInterval = 86400;
                daSetting.RawFileSplitInterval = splitInterval;
            }
            else
                daSetting.RawFileSplitInterval = 1200;
        }

        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting Text raises this handler again, but the second pass finds the name already
            // safe and makes no further change.
            string validName = FileHelper.GetSafeFilename(tbTestName.Text);
            if (validName != tbTestName.Text)
            {
                int oldSelectionStart = tbTestName.SelectionStart;
                // Defers the replacement to ContextIdle rather than editing the text inside its
                // own change event, and restores the caret position afterwards.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
            }
            // Reports on the sanitized name right away, before the deferred text update has run.
            if (TestNameValidChangedEvent != null)
                TestNameValidChangedEvent(validName.Length > 0);
        }

        private void SetFrameEnable()
        {
            // The test name is editable only in Edit mode for unfinished tests, and the confirmor
            // only in Edit mode for finished ones, so the two are never enabled together.
            bool bCanEditTable = (panelMode == WorkPanelMode.Edit) 
                && (!TestRunnerStatusHelper.IsTestFinished(setting.Status));
            cbConfirmor.IsEnabled = (panelMode == WorkPanelMode.Edit) 
                && TestRunnerStatusHelper.IsTestFinished(setting.Status);
            tbTestName.IsEnabled = bCanEditTable;
        }
    }
}
