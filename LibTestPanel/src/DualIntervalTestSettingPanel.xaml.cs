/*
 * Edits the general settings of a dual-interval test through a form. Setup copies the setting into
 * the controls, fills the tester and confirmor lists from the server's users and fixes which
 * controls can be edited. Finish writes the controls back into the same setting object. Both
 * interval settings are shown as the nearest entry of a fixed list of choices. While the test name
 * is typed, characters that are not valid in a file name are removed, and listeners hear whether
 * the name is still non-empty.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelviRix.Test.Panel
{
    public partial class DualIntervalTestSettingPanel : UserControl
    {
        /// <summary>
        /// State stored by Setup and used again by Finish; Setup must therefore run before Finish.
        /// </summary>
        IServerDataModel serverDataModel;
        DualIntervalTestSetting setting;
        WorkPanelMode panelMode;
        /// <summary>
        /// Copies of the server users, minus the all-users entry; both combo boxes index into this
        /// list.
        /// </summary>
        ObservableCollection<User> userList = new ObservableCollection<User>();
        /// <summary>
        /// Stored by Setup and written to the setting by Finish; the form does not show it.
        /// </summary>
        long orderNo = -1;
        /// <summary>
        /// Selectable sampling intervals in ascending order; each combo box index maps to the entry
        /// at the same position.
        /// </summary>
        List<double> intervalList = new List<double>()
        {
            0.001, 0.005,
            0.01, 0.05, 
            0.1, 0.2, 0.5,
            1, 2, 5, 
            10, 20, 30, 60, 120, 300, 600
        };

        public DualIntervalTestSettingPanel()
        {
            InitializeComponent();
        }

        public void Setup(IServerDataModel serverDataModel, DualIntervalTestSetting setting, WorkPanelMode panelMode, long orderNo)
        {
            this.serverDataModel = serverDataModel;
            this.setting = setting;
            this.panelMode = panelMode;
            this.orderNo = orderNo;
            ConvertDataToFrame();
            SetFrameEnable();
        }

        /// <summary>
        /// Copies the form back into the setting passed to Setup.
        /// </summary>
        public void Finish()
        {
            ConvertFrameToData();
        }

        /// <summary>
        /// 转换数据到界面
        /// </summary>
        private void ConvertDataToFrame()
        {
            tbTestName.Text = setting.Setting.Name;
            // 测试分类
            tbTestCategory.Text = setting.Setting.Category;
            tbProductName.Text = setting.Setting.ProductName;
            tbProductCategory.Text = setting.Setting.ProductCategory;
            tbProductType.Text = setting.Setting.ProductType;
            tbSampleNo.Text = setting.Setting.SampleNo;
            tbProjectNo.Text = setting.Setting.ProjectNo;
            tbfileNo.Text = setting.Setting.FileNo;
            // Shows the owner's user name, or nothing when no user has that ID.
            tbOwner.Text = serverDataModel.UserList.Where(user => user.ID == setting.Setting.OwnerID).Select(user => user.Name).FirstOrDefault();
            // A start or end time equal to DateTime.MinValue counts as unset and shows as empty.
            tbStartTime.Text = setting.Setting.StartTime == DateTime.MinValue ? "" : setting.Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbEndTime.Text = setting.Setting.EndTime == DateTime.MinValue ? "" : setting.Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbCreateTime.Text = setting.Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Setting.Comment;

            // 用户列表
            userList.Clear();
            foreach (User user in serverDataModel.UserList)
            {
                // New User objects carry only ID and Name, so the server's list itself is never
                // changed.
                userList.Add(new User() { ID = user.ID, Name = user.Name });
            }
            // 去掉ALL用户
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());
            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;
            // 根据名称显示下角标
            // 执行者
            cbTester.SelectedIndex = -1;
            cbConfirmor.SelectedIndex = -1;
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Setting.Tester)
                {
                    cbTester.SelectedIndex = i;
                    break;
                }
            }
            // 审核者
            for (int i = 0; i < userList.Count; i++)
            {
                if (userList[i].Name == setting.Setting.Confirmor)
                {
                    cbConfirmor.SelectedIndex = i;
                    break;
                }
            }
            // 时间间隔
            double minDiff = 10000;
            int index = 0;
            for (int i = 0; i < intervalList.Count; i++)
            {
                if (System.Math.Abs(intervalList[i] - setting.Setting.Interval) < minDiff)
                {
                    minDiff = System.Math.Abs(intervalList[i] - setting.Setting.Interval);
                    index = i;
                }
            }
            comoboxInterval01.SelectedIndex = index;
            // 双重数据判断时间间隔
            minDiff = 10000;
            index = 0;
            for (int i = 0; i < intervalList.Count; i++)
            {
                if (System.Math.Abs(intervalList[i] - setting.DualInterval) < minDiff)
                {
                    minDiff = System.Math.Abs(intervalList[i] - setting.DualInterval);
                    index = i;
                }
            }
            comoboxInterval02.SelectedIndex = index;
        }

        /// <summary>
        /// 转换界面到数据
        /// </summary>
        private void ConvertFrameToData()
        {
            setting.Setting.Name = tbTestName.Text;
            // 分类
            setting.Setting.Category = tbTestCategory.Text;
            setting.Setting.ProductName = tbProductName.Text;
            setting.Setting.ProductCategory = tbProductCategory.Text;
            setting.Setting.ProductType = tbProductType.Text;
            setting.Setting.SampleNo = tbSampleNo.Text;
            setting.Setting.ProjectNo = tbProjectNo.Text;
            setting.Setting.FileNo = tbfileNo.Text;
            setting.Setting.OrderNo = orderNo;
            // An unselected box leaves the stored tester or confirmor name unchanged.
            if (cbTester.SelectedIndex != -1)
            {
                setting.Setting.Tester = userList[cbTester.SelectedIndex].Name;
            }
            if (cbConfirmor.SelectedIndex != -1)
            {
                setting.Setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }
            // CreateTime保持不变
            setting.Setting.OwnerID = userList.Where(user => user.Name == tbOwner.Text).Select(user => user.ID).FirstOrDefault();
            setting.Setting.Comment = tbComment.Text;
            // Uses the combo box indexes directly; the nearest-entry search in ConvertDataToFrame
            // always sets a valid one.
            setting.Setting.Interval = intervalList[comoboxInterval01.SelectedIndex];
            setting.DualInterval = intervalList[comoboxInterval02.SelectedIndex];
        }

        /// <summary>
        /// Raised on each test name change with true when the cleaned name is non-empty.
        /// </summary>
        public ValidChangedEventHandler TestNameValidChangedEvent;
        private void tbTestName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The cleaned name is compared with the typed text; on a mismatch the box is rewritten
            // after a delay.
            String validName = FileHelper.GetSafeFilename(tbTestName.Text);
            if (validName != tbTestName.Text)
            {
                //屏蔽后重新调剂光标
                int oldSelectionStart = tbTestName.SelectionStart;
                // The rewrite is queued at ContextIdle instead of being made inside this
                // TextChanged handler. The handler runs again for the new text, and then the names
                // match, so the rewrite stops there.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), DispatcherPriority.ContextIdle);
            }

            // Listeners receive the result for the cleaned name even before the queued rewrite has
            // run.
            if (TestNameValidChangedEvent != null) TestNameValidChangedEvent(validName.Length > 0);
        }

        /// <summary>
        /// 设置画面各控件是否可编辑
        /// </summary>
        private void SetFrameEnable()
        {
            // In Create or Edit mode, the confirmor can only be changed once the test has finished
            // and the test name only before it finishes; in other modes both are locked.
            cbConfirmor.IsEnabled = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && TestRunnerStatusHelper.IsTestFinished(setting.Setting.Status);
            bool enableSetting = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Setting.Status);
            tbTestName.IsEnabled = enableSetting;
        }
    }
}
