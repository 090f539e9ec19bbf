/*
 * A WPF work panel for creating, editing or viewing a manual test setting held on a test server,
 * plus a test data model and a bool-to-visibility converter. Setup must run before anything else,
 * because it builds the data model that every other method reads and binds it to the view. Open
 * then either builds a fresh setting (Create mode) or loads one from the server, and copies it
 * into the controls. OnSave copies the control text back into the setting and adds or updates it
 * on the server. Close calls CloseTest on the server, and the test-name box keeps its text a safe
 * filename.
 */
namespace MelviRix.Test.Panel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using Test.Base;
    using Test.Logic;
    using Test.Panel.Common;
    using Test.Panel.ManualTest;

    /// <summary>
    /// WorkPanelManualTest.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelManualTest : System.Windows.Controls.UserControl, IWorkPanel
    {
        /// <summary>
        /// データ情報。
        /// </summary>
        private WorkPanelManualTestDataModel dataModel;


        /// <summary>ワークパネルのイベント.</summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// Assigned by Open and null after a failed load; ConvertFrameToData and OnSave read it
        /// without a null check, so they rely on Open having succeeded.
        /// </summary>
        private ManualTestSetting manualTestSetting;

        public WorkPanelManualTest()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Dereferences dataModel, so calling it before Setup throws NullReferenceException.
        /// </summary>
        public void Open()
        {
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                // CreateSetting casts the node to TestNode, so in Create mode the node must be a
                // TestNode or the cast throws.
                manualTestSetting = CreateSetting(dataModel.Node);
            } 
            else
            {
                // LoadSetting has already shown the error dialog, so this branch only asks the
                // host to close the panel and returns before any control is filled.
                if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out manualTestSetting))
                {
                    if (panelEvent != null)
                    {
	                    panelEvent.Invoke(this, WorkPanelEventType.Close, null);
                    }
                    return;
                }
            }

            ConvertDataToFrame();
        }

        public void Close()
        {
            // Only Edit and View send CloseTest with the node ID; Create mode sends nothing, even
            // once a save has assigned an ID, since the mode is not changed here.
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServer.TestServiceExecutor.Execute(client => client.CloseTest(dataModel.Node.ID));
            }
        }

        /// <summary>
        /// ワークパネルの設定を行います。
        /// </summary>
        /// <param name="node"></param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Stays empty unless the node is a TestNode; otherwise the owner ID is resolved to a
            // user name through the server data model.
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = ((TestNode)node).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }

            this.dataModel = new WorkPanelManualTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;

            // Makes the new data model the binding source for the XAML, replacing any earlier one.
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// ノード種別がワークパネルに対応しているかチェックする
        /// </summary>
        /// <param name="nodeType">ノード種別</param>
        /// <returns>対応していればTrue、していなければFalse</returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            // Matches the Type value that CreateSetting assigns to new settings.
            return nodeType == 17L;
        }

        /// <summary>
        /// パネルモードがワークパネルに対応しているかチェックする
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return (mode == WorkPanelMode.Create
                 || mode == WorkPanelMode.Edit
                 || mode == WorkPanelMode.View);
        }

        /// <summary>
        /// SubTypeがワークパネルに対応しているかチェックする
        /// </summary>
        /// <param name="subType"></param>
        /// <returns></returns>
        public bool IsSupportedSubType(string subType)
        {
            // Matches the ClassName value that CreateSetting assigns.
            return subType == "ManualTestSetting";
        }

        /// <summary>
        /// パネルを閉じれるか確認します。
        /// </summary>
        /// <returns></returns>
        public bool CanClose()
        {
            // Always true: closing never asks about unsaved edits.
            return true;
        }

        #region イベントハンドラ

        /// <summary>
        /// 閉じるボタンを押されたときの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            // ワークパネルを見えないように移動
            if (this.panelEvent != null)
            {
                this.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        /// <summary>
        /// 保存ボタンを押されたときの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Must run before the server call so the edited text is what gets sent.
            this.ConvertFrameToData();

            // Stays -1 unless AddTest writes the new ID through its out parameter.
            long testID = -1;
            var result = TestServer.TestServiceExecutor.Execute(client => 
            {
	            if (this.dataModel.PanelMode == WorkPanelMode.Create)
	            {
					// The first part of the node's InnerName is rejoined with the current name
					// into Ext05, so a renamed test saves its new name there; with no parts an
					// empty string stands in for the first part.
					var param = TestSetting.SplitSettingParam(((TestNode)this.dataModel.Node).InnerName);
					manualTestSetting.Setting.Ext05 = TestSetting.JoinSettingParam(param.Length > 0 ? param[0] : "", manualTestSetting.Setting.Name);

                    client.AddTest(manualTestSetting.GetCompleteSetting(), out testID);
                    // The node carries the server-assigned ID so the host receives it with the
                    // CreateSave event.
                    this.dataModel.Node.ID = testID;
	            }
	            else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
	            {
                    // In View mode neither branch runs, yet a successful result still raises
                    // EditSave below.
                    client.UpdateTest(manualTestSetting.GetCompleteSetting());
	            }
            });
            if (result == Message.ErrorCode.NG_NONE)
            {
                if (this.panelEvent != null)
                {
                    this.panelEvent(this, this.dataModel.PanelMode == WorkPanelMode.Create 
                                        ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave
                                    , this.dataModel.Node);
                }
            }
            else
            {
                // The panel stays open on failure, so the user can retry the save.
                Message.MessageDialog.ShowError(Application.Current.MainWindow, result, this.Name);
            }
        }

        /// <summary>
        /// Only name, comment, tester and confirmor are written back; times and owner keep the
        /// values they were loaded or created with.
        /// </summary>
        private void ConvertFrameToData()
        {
            var testSetting = manualTestSetting.Setting;
            testSetting.Name = this.tbTestName.Text;
            testSetting.Comment = this.tbComment.Text;
            testSetting.Tester = this.cbTester.Text;
            testSetting.Confirmor = this.cbConfirmor.Text;
        }

        private void ConvertDataToFrame()
        {
            TestSetting testSetting = this.manualTestSetting.Setting;
            this.tbTestName.Text = testSetting.Name;

            // DisplayDate sets the calendar's visible month, while the Text lines below set the
            // shown value; e.g. DateTime.MinValue in Create mode shows as 0001/01/01 00:00:00
            // where the culture's date separator is '/'.
            this.tbStartTime.DisplayDate = testSetting.StartTime;
            this.tbEndTime.DisplayDate = testSetting.EndTime;
            this.tbCreateTime.DisplayDate = testSetting.CreateTime;

            this.tbStartTime.Text = testSetting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            this.tbEndTime.Text = testSetting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            this.tbCreateTime.Text = testSetting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");

            this.tbComment.Text = testSetting.Comment;

            // Cleared first so that a repeated Open does not duplicate users; each entry is copied
            // into a new User holding only ID and Name.
            userList.Clear();
            foreach (var use in dataModel.ServerDataModel.UserList)
            {
                userList.Add(new User { ID = use.ID, Name = use.Name });
            }

            // Drops the all-users entry so it cannot be picked as tester or confirmor; when
            // absent, Remove receives null and leaves the list unchanged.
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());

            this.cbTester.ItemsSource = this.userList;
            this.cbConfirmor.ItemsSource = this.userList;
            // Tester and confirmor are stored as names, not IDs, so they are set and read back
            // through the combo boxes' Text.
            this.cbTester.Text = testSetting.Tester;
            this.cbConfirmor.Text = testSetting.Confirmor;

            // Null when no user in the list has the owner ID.
            this.tbOwner.Text = dataModel.ServerDataModel.UserList.Where(p => p.ID == testSetting.OwnerID).Select(p => p.Name).FirstOrDefault();
        }

        /// <summary>
        /// Needs Setup's data model for the current user. The node's InnerName is split: with three
        /// or more parts, parts 1 and 2 are rejoined as the new InnerName and part 0 goes to Ext05;
        /// with fewer, InnerName is empty.
        /// </summary>
        private ManualTestSetting CreateSetting(Node node)
        {
            var param = TestSetting.SplitSettingParam(((TestNode)node).InnerName);

            ManualTestSetting manualTestSetting = new ManualTestSetting();

            manualTestSetting.Setting.Type = 17L;
            manualTestSetting.Setting.ParentID = node.ParentID;
            manualTestSetting.Setting.ParentType = node.ParentType;
            manualTestSetting.Setting.DisplayName = "";
            manualTestSetting.Setting.Name = node.Name;
            manualTestSetting.Setting.CreateTime = DateTime.Now;
            manualTestSetting.Setting.UpdateTime = DateTime.Now;
            manualTestSetting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;

            manualTestSetting.Setting.Category = "";
            manualTestSetting.Setting.ProductName = "";
            manualTestSetting.Setting.ProductType = "";
            manualTestSetting.Setting.ProductCategory = "";
            manualTestSetting.Setting.SampleNo = "";
            manualTestSetting.Setting.ProductNo = "";
            manualTestSetting.Setting.FileNo = "";
            manualTestSetting.Setting.ProjectNo = "";
            manualTestSetting.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            manualTestSetting.Setting.Confirmor = "";
            manualTestSetting.Setting.StartTime = DateTime.MinValue;
            manualTestSetting.Setting.EndTime = DateTime.MinValue;
            manualTestSetting.Setting.Comment = "";
            manualTestSetting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            manualTestSetting.Setting.Status = TestRunStatus.Created;
            manualTestSetting.Setting.InnerName = param.Length > 2 ? TestSetting.JoinSettingParam(param[1], param[2]) : "";

            manualTestSetting.Setting.Ext05 = param.Length > 0 ? param[0] : "";
            manualTestSetting.Setting.ClassName = "ManualTestSetting";

            // New tests start accessible to the all-users ID.
            manualTestSetting.Setting.AccessableUserIDs.Add(User.AllUserID);
            return manualTestSetting;
        }

        /// <summary>
        /// Wraps OpenTest: on success it wraps the returned setting, on failure it shows an error,
        /// sets the out value to null and returns false.
        /// </summary>
        private bool LoadSetting(long testID, long testType, out ManualTestSetting satTestSetting)
        {
            TestSetting setting = null;

            var result = TestServer.TestServiceExecutor.Execute(client =>
            {
                client.OpenTest(testID, testType, out setting);
            });

            if (result == Message.ErrorCode.NG_NONE)
            {
	            satTestSetting = new ManualTestSetting(setting);
            }
            else
            {
	            satTestSetting = null;
	            Message.MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, result);
            }
	        
	        return result == Message.ErrorCode.NG_NONE;
        }

        #endregion

        /// <summary>
        /// One shared collection feeds both combo boxes, so both always offer the same users.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();

        /// <summary>
        /// Setting Text inside this handler would raise TextChanged again mid-event, so the cleaned
        /// name is applied later at ContextIdle priority; that second TextChanged sees a valid name
        /// and only updates the button. The caret is put back at its old index.
        /// </summary>
        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string validName = FileHelper.GetSafeFilename(tbTestName.Text);
            if (validName != tbTestName.Text)
            {
                int oldSelectionStart = tbTestName.SelectionStart;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            // Uses the cleaned name, so OK is disabled at once when nothing valid remains, before
            // the deferred correction is applied.
            this.btnOK.IsEnabled = validName.Length > 0;
        }
	}

	#region
	
	/// <summary>
    /// データ情報。
    /// </summary>
    public class WorkPanelTestDataModel : WorkPanelDataModel
    {
        public WorkPanelTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode
                                , string ownerName)
            : base(serverDataModel, node, mode)
        {
            // Fixed at construction; the private setter keeps it read-only to bindings.
            this.OwnerName = ownerName;
        }

        /// <summary>
        /// テスト設定.
        /// </summary>
        public TestSetting Setting
        {
            get
            {
                // Null when the node is not a TestSetting.
                return this.Node as TestSetting;
            }
        }

        public string OwnerName { get; private set; }
    }

    /// <summary>
    /// True maps to Visible and false to Collapsed; a non-bool value makes the unboxing cast throw,
    /// and ConvertBack throws, so it only works in one-way bindings.
    /// </summary>
    public class BoolToVisibilityConvertor : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

	#endregion
}
