/*
 * Shows a TestSetting's basic fields, its user choices and an optional parameter grid in an
 * editing panel, then writes the edits back into the same TestSetting object. Setup stores the
 * server model, setting and mode, fills the controls through ConvertDataToFrame and decides which
 * controls may be edited; Finish copies control values back through ConvertFrameToData, so it must
 * only be called after Setup. The tester and confirmor boxes both bind to userList, and their
 * selected indexes map straight back into that list. Test name edits are sanitized with
 * FileHelper.GetSafeFilename and their validity is reported through TestNameValidChangedEvent.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace MelviRix.Test.Panel
{
	/// <summary>
	/// OfflineTestBasicSettingPanel.xaml 的交互逻辑
	/// </summary>
	public partial class OfflineTestBasicSettingPanel : UserControl
    {
        /// <summary>
        /// Copies of the server users without the all-user entry; both combo boxes share it, so a
        /// SelectedIndex from either box indexes directly into this list.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();
       
        private IServerDataModel serverDataModel;
        private TestSetting setting;
        private WorkPanelMode panelMode;
        
        public OfflineTestBasicSettingPanel()
        {
			InitializeComponent();
        }

        public void Setup(IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode, ObservableCollection<TestParamItem> paramSource = null)
        {
            this.serverDataModel = serverDataModel;
            this.setting = setting;
            this.panelMode = panelMode;

            // A null or empty source hides the grid, and the label is then given the same
            // visibility as the grid.
            if (paramSource != null)
            {
                paramGrid.ItemsSource = paramSource;

                paramGrid.Visibility = paramSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                paramGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
  

            this.lbTestParam.Visibility = paramGrid.Visibility;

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
            // DateTime.MinValue means "not set" and shows as empty text; start and end use the
            // culture's default format while the create time uses a fixed pattern.
            tbStartTime.Text = setting.StartTime != DateTime.MinValue ? setting.StartTime.ToString() : string.Empty;
            tbEndTime.Text = setting.EndTime != DateTime.MinValue ? setting.EndTime.ToString() : string.Empty;
            tbCreateTime.Text = setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Comment;

            // The owner is found by ID in the full server list; with no match FirstOrDefault gives
            // null and the box stays empty.
            tbOwner.Text = serverDataModel.UserList.Where(user => user.ID == setting.OwnerID).Select(user => user.Name).FirstOrDefault();

            userList.Clear();
            foreach (var user in serverDataModel.UserList)
            {
                // New User objects are made so the combo boxes hold copies rather than the server
                // model's own entries.
                userList.Add(new User { ID = user.ID, Name = user.Name });
            }

            // If there is no all-user entry, FirstOrDefault returns null and Remove removes
            // nothing.
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

            // Clearing the selection first means a stored name with no match leaves the box empty;
            // the loops below select the first user whose name is equal.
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

            tbDataFile.Text = setting.Ext04;
        }

        private void ConvertFrameToData()
        {
            setting.Name = tbTestName.Text;
            // With no selection, the Tester and Confirmor values already in the setting are kept.
            if (cbTester.SelectedIndex != -1)
            {
                setting.Tester = userList[cbTester.SelectedIndex].Name;

            }
            if (cbConfirmor.SelectedIndex != -1)
            {
                setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }
            // The owner is mapped back by name within the filtered userList, first match winning;
            // a name not found there gives the ID type's default value.
            setting.OwnerID = userList.Where(user => user.Name == tbOwner.Text).Select(user => user.ID).FirstOrDefault();

            setting.Comment = tbComment.Text;
            setting.Ext04 = tbDataFile.Text;
        }
        


        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var validName = FileHelper.GetSafeFilename(tbTestName.Text);
            // The corrected text is applied later at ContextIdle instead of inside this handler;
            // that assignment raises this handler again, where the text now matches and nothing
            // more is queued, and the caret position is restored.
            if (validName != tbTestName.Text)
            {
                var oldSelectionStart = tbTestName.SelectionStart;
                this.Dispatcher.BeginInvoke((Action) (() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), DispatcherPriority.ContextIdle);
            }

            // Listeners are told before the deferred correction runs; an empty sanitized name
            // reports false.
            if (TestNameValidChangedEvent != null)
            {
                TestNameValidChangedEvent(validName.Length > 0);
            }
        }

        public ValidChangedEventHandler TestNameValidChangedEvent;
        
        private void SetFrameEnable()
        {
            // In Create or Edit mode these two are exclusive: the confirmor is editable only once
            // the test is finished, the name only before that; any other mode locks both.
            cbConfirmor.IsEnabled =(panelMode== WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && TestRunnerStatusHelper.IsTestFinished(setting.Status);

            var tbTestNameIsEnable = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            tbTestName.IsEnabled = tbTestNameIsEnable;
        }

        private void btnSelectDataFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Data File (*.wvf;*.wdf)|*.wvf;*.wdf|Wave Data File (*.wvf)|*.wvf|Wave Data File (*.wdf)|*.wdf";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbDataFile.Text = openFileDialog.FileName;
            }
        }
    }
}
