/*
 * A work panel that creates, edits or views a project setting and splits non-admin users between a
 * granted grid and a not-granted grid. Setup builds a new setting in Create mode and loads one
 * from the server in the other modes. It then sorts users by the setting's AccessableUserIDs and
 * binds the data model. The arrow buttons move users between the two collections. OnSave writes
 * the granted list back into the setting, adds or updates it on the server, and reports the result
 * through the panel event handler. Setup must run before saving, because OnSave reads the data
 * model that Setup creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Configuration;
using System.Resources;
using System.Collections.ObjectModel;
using MelviRix.Message;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelTempUpProject : UserControl, IWorkPanel
    {
        private WorkPanelProjectDataModel dataModel = null;
        private PanelEventHandler panelEvent = null;

        /// <summary>
        /// These two collections are the ItemsSource of the two grids, so a move between them shows
        /// at once. Setup clears and refills both.
        /// </summary>
        private ObservableCollection<User> accessUsers = new ObservableCollection<User>();
        private ObservableCollection<User> noAccessUsers = new ObservableCollection<User>();

        public WorkPanelTempUpProject()
        {
            InitializeComponent();
        }

        #region ---------- Interface

        public void Open()
        {

        }

        public void Close()
        {

        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string projectOwner = "";
            // The owner name is looked up only for a TestNode; any other node leaves it empty.
            if (node is TestNode)
            {
                long ownerID = ((TestNode)node).OwnerID;
                projectOwner = serverDataModel.GetUserName(ownerID);
            }

            TestSetting prjSetting = null;
            if (mode == WorkPanelMode.Create)
            {
                prjSetting = this.CreateSetting(node, serverDataModel);
            }
            else
            {
                // In Edit and View modes a failed or empty load leaves the panel without a data
                // model, and saving stays disabled.
                if (!LoadSetting(node.ID, out prjSetting) || prjSetting == null)
                {
                    // The handler is still stored, so OnClose can notify the host even when the
                    // panel has no data.
                    this.panelEvent = panelEvent;
                    this.dataModel = null;
                    this.DataContext = null;
                    this.btnOK.IsEnabled = false;
                    return;
                }
            }

            this.dataModel = new WorkPanelProjectDataModel(serverDataModel, node, subNodes, mode, prjSetting, projectOwner);
            this.panelEvent = panelEvent;

            accessUsers.Clear();
            noAccessUsers.Clear();
            // Admins are skipped and appear in neither list. Because OnSave rebuilds
            // AccessableUserIDs from accessUsers alone, an admin ID already in the setting is not
            // kept when the setting is saved.
            foreach (User user in serverDataModel.UserList)
            {
                if (user.IsAdmin == false)
                {
                    if (this.dataModel.Setting.AccessableUserIDs.Contains(user.ID))
                    {
                        accessUsers.Add(user);
                    }
                    else
                    {
                        noAccessUsers.Add(user);
                    }
                }
            }

            // This has to run after both lists are filled, since it renames the User.AllUserID
            // entry in whichever list holds it.
            ChangeAllUserDispName();

            this.dgUserWithPermission.ItemsSource = accessUsers;
            this.dgUserWithoutPermission.ItemsSource = noAccessUsers;

            this.DataContext = this.dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            // Only node type 4 is accepted by this panel.
            if (nodeType == 4)
            {
                return true;
            }
            return false;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            if (mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View)
            {
                return true;
            }
            return false;
        }

        public bool IsSupportedSubType(string subType)
        {
            // Only this subtype string is accepted.
            if (subType == "TempUpProjectSetting")
            {
                return true;
            }
            return false;
        }

        public bool CanClose()
        {
            return true;
        }
        #endregion

        private void btnSingleRToL_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, because SelectedItems can change as users leave the
            // grid's source during the moves below.
            ObservableCollection<User> leftUsers = new ObservableCollection<User>();
            int count = this.dgUserWithoutPermission.SelectedItems.Count;

            for (int i = 0; i < count; i++)
            {
                leftUsers.Add(this.dgUserWithoutPermission.SelectedItems[i] as User);
            }

            foreach (User selectUser in leftUsers)
            {
                this.accessUsers.Add(selectUser);
                this.noAccessUsers.Remove(selectUser);
            }
        }

        private void btnSingleLToR_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<User> leftUsers = new ObservableCollection<User>();
            int count = this.dgUserWithPermission.SelectedItems.Count;

            for (int i = 0; i < count; i++)
            {
                leftUsers.Add(this.dgUserWithPermission.SelectedItems[i] as User);
            }

            foreach (User selectUser in leftUsers)
            {
                this.noAccessUsers.Add(selectUser);
                this.accessUsers.Remove(selectUser);
            }
        }

        private void btnAllLToR_Click(object sender, RoutedEventArgs e)
        {
            // Every user is added to the other list before this list is cleared; the two are
            // separate collections, so iterating one while adding to the other is allowed.
            foreach (User selectUser in this.accessUsers)
            {
                this.noAccessUsers.Add(selectUser);
            }

            this.accessUsers.Clear();
        }

        private void btnAllRToL_Click(object sender, RoutedEventArgs e)
        {
            foreach (User selectUser in this.noAccessUsers)
            {
                this.accessUsers.Add(selectUser);
            }

            this.noAccessUsers.Clear();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The granted list replaces the stored IDs completely, so a user moved out of
            // accessUsers loses access on save.
            this.dataModel.Setting.AccessableUserIDs.Clear();
            foreach (User user in this.accessUsers)
            {
                this.dataModel.Setting.AccessableUserIDs.Add(user.ID);
            }

            // This stays -1 unless AddTest assigns an ID in Create mode.
            long addedID = -1;
            // The success branch below raises CreateSave or EditSave once the save has finished.
            ErrorCode err = TestServiceExecutor.Execute((client) =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // In Create mode the name is sanitised and also copied into Ext05. In Edit
                    // mode it is only sanitised. In View mode nothing is sent to the server.
                    this.dataModel.Setting.Name = FileHelper.GetSafeFilename(this.dataModel.Setting.Name);
                    this.dataModel.Setting.Ext05 = this.dataModel.Setting.Name;
                    client.AddTest(this.dataModel.Setting, out addedID);
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    this.dataModel.Setting.Name = FileHelper.GetSafeFilename(this.dataModel.Setting.Name);
                    client.UpdateProject(this.dataModel.Setting);
                }
            });

            // On success with no handler registered, the save completes without any notice.
            if (err == ErrorCode.R_SUCCESS)
            {
                if (this.panelEvent != null)
                {
                    if (this.dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        // The node takes the server-assigned ID before CreateSave is raised, so
                        // the handler receives the stored identity.
                        this.dataModel.Node.ID = addedID;
                        this.panelEvent(this, WorkPanelEventType.CreateSave, this.dataModel.Node);
                    }
                    else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        this.panelEvent(this, WorkPanelEventType.EditSave, null);
                    }
                }
            }
            else
            {
                // The error dialog is owned by the main window and shows the error code with this
                // panel's Name.
                MelviRix.Message.MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, err, this.Name);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null)
            {
                this.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private MelviRix.Test.Base.TestSetting CreateSetting(Node node, IServerDataModel serverDataModel)
        {
            TestSetting setting = new TestSetting();
            // An ID of -1 marks a setting that has not yet been stored on the server.
            setting.ID = -1;
            setting.Type = node.Type;
            setting.ParentID = node.ParentID;
            setting.ParentType = node.ParentType;
            setting.DisplayName = "";
            setting.Name = "Project"; // Init value because Name are used for create file in save process.
            setting.CreateTime = node.CreateTime;
            setting.UpdateTime = node.UpdateTime;
            setting.OwnerID = node.OwnerID;
            // The node must be a TestNode here, or these casts throw.
            setting.InnerName = ((TestNode)node).InnerName;
            setting.ClassName = ((TestNode)node).ClassName;

            int defaultAuth = 0;
            int defaultDefineAuth;
            // A missing or non-numeric DefaultAuth setting leaves the value at 0. A value of 0
            // grants access to all users through User.AllUserID. Any other value leaves the list
            // empty for an admin creator and grants access only to a non-admin creator; for
            // example, with DefaultAuth=1 a non-admin with ID 7 gets the list [7].
            if (int.TryParse(ConfigurationManager.AppSettings["DefaultAuth"], out defaultDefineAuth))
            {
                defaultAuth = defaultDefineAuth;
            }

            if (defaultAuth == 0)
            {
                setting.AccessableUserIDs.Add(User.AllUserID);
            }
            else
            {
                if (serverDataModel.CurrentUser.IsAdmin == true)
                {
                    setting.AccessableUserIDs.Clear();
                }
                else
                {
                    setting.AccessableUserIDs.Add(serverDataModel.CurrentUser.ID);
                }
            }

            return setting;
        }

        private bool LoadSetting(long id, out TestSetting setting)
        {
            TestSetting pjtSetting = null;
            ErrorCode err = TestServiceExecutor.Execute((client) =>
            {
                client.GetProject(id, out pjtSetting);
            });

            // The out value is null whenever the call fails or returns no project.
            if (err == ErrorCode.R_SUCCESS && pjtSetting != null)
            {
                setting = pjtSetting;
            }
            else
            {
                setting = null;
            }

            // Setup treats a failure, and a success with a null project, as a failed load.
            return (err == ErrorCode.R_SUCCESS);
        }

        private void ChangeAllUserDispName()
        {
            // Both loops below give the shared all-users entry the display text from this resource
            // set.
            ResourceManager resource = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            for (int i = 0; i < accessUsers.Count; i++)
            {
                if (accessUsers[i].ID == User.AllUserID)
                {
                    accessUsers[i].Name = resource.GetString("IDS_ChineseAllUser");
                }
            }

            for (int i = 0; i < noAccessUsers.Count; i++)
            {
                if (noAccessUsers[i].ID == User.AllUserID)
                {
                    noAccessUsers[i].Name = resource.GetString("IDS_ChineseAllUser");
                }
            }
        }

        private void tbProject_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty name, or no loaded project, disables OK, so such a save can't be started
            // from here.
            this.btnOK.IsEnabled = this.tbProject.Text.Length > 0 && this.dataModel != null;
        }

    }
}
