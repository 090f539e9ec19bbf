/*
 * Shows a TestSetting's descriptive and product fields plus its tester, confirmor and owner in an
 * editing panel, then writes the edits back into the same object. Setup stores the server model,
 * setting, mode and an order number, fills the controls with ConvertDataToFrame and sets
 * editability; Finish must follow Setup and copies the control values back with
 * ConvertFrameToData. Both user boxes bind to userList, so their indexes map straight into it.
 * Test name edits are sanitized as filenames and their validity is raised through
 * TestNameValidChangedEvent.
 */
using MelviRix.Test.Base;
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
	/// TestInfoSettingPanel.xaml 的交互逻辑
	/// </summary>
	public partial class TestInfoSettingPanel : UserControl
    {
        private ObservableCollection<User> userList = new ObservableCollection<User>();
        /// <summary>
        /// Holds -1 until Setup supplies a value; ConvertFrameToData writes it unchanged into
        /// setting.OrderNo.
        /// </summary>
        private long orderNo = -1;

        private IServerDataModel serverDataModel;
        private TestSetting setting;
        private WorkPanelMode panelMode;
        
        public TestInfoSettingPanel()
        {
			InitializeComponent();
        }

		public void Setup(IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode,long orderNo)
        {
            this.serverDataModel = serverDataModel;
            this.setting = setting;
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

            // Looked up by ID in the full server list; with no match the owner box is left empty.
            tbOwner.Text = serverDataModel.UserList.Where(user => user.ID == setting.OwnerID).Select(user => user.Name).FirstOrDefault();

            // DateTime.MinValue marks an unset time, which is shown as empty text rather than a
            // formatted date.
            if (setting.StartTime != DateTime.MinValue)
            {
                tbStartTime.Text = setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                tbStartTime.Text = "";
            }
            if (setting.EndTime != DateTime.MinValue)
            {
                tbEndTime.Text = setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                tbEndTime.Text = "";
            }
            tbCreateTime.Text = setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Comment;

            // The list is rebuilt from copies of the server users each time, so the combo boxes
            // never hold the server model's own objects.
            userList.Clear();
            foreach (var user in serverDataModel.UserList)
            {
                userList.Add(new User { ID = user.ID, Name = user.Name });
            }

            // When no all-user entry exists, FirstOrDefault yields null and Remove removes
            // nothing.
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

			// Reset first so a stored name with no matching user leaves nothing selected; each
			// loop picks the first user with an equal name.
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
            // An empty selection keeps the Tester and Confirmor already stored in the setting.
            if (cbTester.SelectedIndex != -1)
            {
                setting.Tester = userList[cbTester.SelectedIndex].Name;

            }
            if (cbConfirmor.SelectedIndex != -1)
            {
                setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }
            // The owner ID is recovered by matching the owner name in the filtered userList; the
            // first equal name wins, and no match gives the ID type's default.
            setting.OwnerID = userList.Where(user => user.Name == tbOwner.Text).Select(user => user.ID).FirstOrDefault();

            setting.Comment = tbComment.Text;
        }
        


        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var validName = FileHelper.GetSafeFilename(tbTestName.Text);
            // The fix is deferred to ContextIdle rather than applied inside the handler; setting
            // the text raises this handler once more, where the names now agree, and the saved
            // caret position is put back.
            if (validName != tbTestName.Text)
            {
                var oldSelectionStart = tbTestName.SelectionStart;
                this.Dispatcher.BeginInvoke((Action) (() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), DispatcherPriority.ContextIdle);
            }

            // The validity flag is raised before the deferred correction; an empty sanitized name
            // reports false.
            if (TestNameValidChangedEvent != null)
            {
                TestNameValidChangedEvent(validName.Length > 0);
            }
        }

        public ValidChangedEventHandler TestNameValidChangedEvent;
        
        private void SetFrameEnable()
        {
            // In Create or Edit mode the confirmor can be chosen only after the test is finished
            // and the name edited only before; other modes disable both.
            cbConfirmor.IsEnabled =(panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && TestRunnerStatusHelper.IsTestFinished(setting.Status);

            var tbTestNameIsEnable = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            tbTestName.IsEnabled = tbTestNameIsEnable;
        }
    }
}
