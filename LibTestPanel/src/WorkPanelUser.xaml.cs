/*
 * Edits a single user. Setup resolves the owner name and builds the data model, and Open must
 * follow it. Open loads either a new default user (Create mode) or the existing user from the
 * server list, then builds one role row per server role, checked when the user already has that
 * role. OnSave copies the text boxes and checked rows back into the user, then calls AddUser or
 * UpdateUser through TestServiceExecutor. On success it raises CreateSave or EditSave with the
 * node; on failure it shows the error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 使用者群組定義器。用於進行已存在的使用者群組定義進行基本操作。
    /// </summary>
    public partial class WorkPanelUser : UserControl, IWorkPanel
    {
        private WorkPanelUserDataModel dataModel;
        private PanelEventHandler panelEvent;
        private ObservableCollection<RoleListBinding> roleListBinding = new ObservableCollection<RoleListBinding>();
        /// <summary>
        /// Replaced in Open by a new or loaded user; Setup passes the object held at that moment to
        /// the data model.
        /// </summary>
        private User userEditing = new User();
        /// <summary>
        /// Read once per panel from the MultiAuth app setting and copied into each role row's
        /// Status, where "1" shows radio buttons and anything else, including a missing key, shows
        /// checkboxes.
        /// </summary>
        private string multiAuth = ConfigurationManager.AppSettings["MultiAuth"];
        public WorkPanelUser()
        {
            InitializeComponent();
        }

        public void Open()
        {
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                userEditing = CreateUser(dataModel.Node);
            }
            else
            {
                // The node ID must exist in the server user list; otherwise userEditing becomes
                // null and reading its Roles below fails.
                LoadUser(dataModel.Node.ID, out userEditing);
            }

            roleListBinding.Clear();

            foreach (Role role in dataModel.ServerDataModel.RoleList)
            {
                // Roles are matched by ID, not by reference, so role objects loaded separately
                // still count as selected.
                bool isSelected = userEditing.Roles.Where(r => r.ID == role.ID).FirstOrDefault() != null;

                roleListBinding.Add(new RoleListBinding
                {
                    DispName = role.DisplayName,
                    IsSelected = isSelected,
                    RoleForStore = role,
                    Status = multiAuth
                });
            }

            // The text boxes are filled only after userEditing is final, so they show the user
            // that will be saved.
            RestoreData();

            lbRoleList.ItemsSource = roleListBinding;

            // 重置密碼按鈕的隱藏。
            btnResetPassword.Visibility = dataModel.PanelMode == WorkPanelMode.Edit ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Close()
        {
        }

        /// <summary>
        /// 初始化工作面板模型。在此進行使用物件的初始化設定。
        /// </summary>
        /// <param name="serverDataModel"></param>
        /// <param name="node"></param>
        /// <param name="subNodes"></param>
        /// <param name="mode"></param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // Only User nodes have an owner to look up; other nodes leave the owner name empty.
            if (node is User)
            {
                long ownerID = (node as User).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            
            // userEditing here is still the object from field initialization, because Open
            // replaces it later; UserProperty keeps this earlier object.
            this.dataModel = new WorkPanelUserDataModel(serverDataModel, node, subNodes, mode, userEditing, ownerName);
            this.panelEvent = panelEvent;
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// 判斷指定類型是否可被此定義器所處理。
        /// </summary>
        /// <param name="nodeType">要判斷的工作種類。</param>
        /// <returns>true:可處理，false:不可處理。</returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.User;
        }

        /// <summary>
        /// 判斷指定模式是否可被此定義器所處理。
        /// </summary>
        /// <param name="nodeType">要判斷的定義器模式。</param>
        /// <returns>true:可處理，false:不可處理。</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Create, Edit, View and Work are accepted, and any other mode returns false.
            if (mode == WorkPanelMode.Create)
            {
                return true;
            }
            else if (mode == WorkPanelMode.Edit)
            {
                return true;
            }
            else if (mode == WorkPanelMode.View)
            {
                return true;
            }
            else if (mode == WorkPanelMode.Work)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 判斷指定類型是否可被此定義器所處理。
        /// </summary>
        /// <param name="nodeType">要判斷的工作種類。</param>
        /// <returns>true:可處理，false:不可處理。</returns>
        public bool IsSupportedSubType(string subType)
        {
            return true;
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

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Controls are copied into userEditing before the service call, so the server receives
            // the current text and role choices.
            StoreData();

            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    long newNodeID;
                    client.AddUser(this.userEditing, out newNodeID);
                    // The server-assigned ID is written back to the node, so the CreateSave event
                    // carries the stored user's ID.
                    dataModel.Node.ID = newNodeID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    client.UpdateUser(this.userEditing);
                }
            });

            if (errorCode == ErrorCode.NONE)
            {
                if (panelEvent != null)
                {
                    // Create mode raises CreateSave; every other mode raises EditSave.
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
                }
            }
            else
            {
                Message.MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
            }
        }

        private User CreateUser(Node node)
        {
            User user = new User();

            user.Type = node.Type;
            user.ParentID = node.ParentID;
            user.ParentType = node.ParentType;
            // A new user starts with placeholder names that the user is expected to overwrite
            // before saving.
            user.Name = "User01";
            user.FullName = "Full Name01";
            user.CreateTime = DateTime.Now;
            user.UpdateTime = DateTime.Now;

            return user;
        }

        private void RestoreData()
        {
            tbUserName.Text = userEditing.Name;
            tbFullName.Text = userEditing.FullName;
        }

        private void StoreData()
        {
            userEditing.Name = tbUserName.Text;
            userEditing.FullName = tbFullName.Text;
            // Roles are rebuilt from the checked rows, so unchecking a row removes that role on
            // save.
            userEditing.Roles.Clear();
            foreach (RoleListBinding rlb in roleListBinding)
            {
                if (rlb.IsSelected)
                {
                    userEditing.Roles.Add(rlb.RoleForStore);
                }
            }
        }

        private bool LoadUser(long nodeID, out User user)
        {
            // Returns the first user with a matching ID, or null and false when there is none.
            user = dataModel.ServerDataModel.UserList.Where(u => u.ID == nodeID).FirstOrDefault();

            return user != null;
        }

        private ErrorCode ResetPassword()
        {
            return dataModel.ServerDataModel.ResetPassword(userEditing);
        }

        private void tbUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 若沒有輸入使用者名稱，則禁止按下OK鈕。
            btnOK.IsEnabled = tbUserName.Text.Length != 0;
        }

        private void OnResetPassword(object sender, RoutedEventArgs e)
        {
            // The reset runs only after the warning is confirmed; errors are shown, and success
            // gives no message.
            bool result = Message.MessageDialog.ShowWarning(Application.Current.MainWindow, WarningCode.USER_RESET_PASSWORD, userEditing.Name);
            if (result)
            {
                ErrorCode errorCode = ResetPassword();

                if (errorCode != ErrorCode.NONE)
                {
                    Message.MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
                }
            }
        }
    }
}
