/*
 * Panel for creating or editing a role and choosing its permissions. Setup must run before Open,
 * because Open reads the data model that Setup builds. Open either makes a new role or finds an
 * existing one in the cached role list, fetches every permission from the server and builds one
 * ticked or unticked row per permission. OnSave copies the name box and the ticked rows into the
 * role, sends it with AddRole or UpdateRole, and reports the outcome to the host through the panel
 * event callback.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelRole : UserControl, IWorkPanel
    {
        private WorkPanelRoleDataModel dataModel;
        /// <summary>
        /// Filled by GetPermissionList through a ref parameter, so the server call may replace this
        /// collection.
        /// </summary>
        private ObservableCollection<Permit> permitList = new ObservableCollection<Permit>();
        /// <summary>
        /// Bound to lbPermissionList, and StoreData reads each row's IsSelected from it.
        /// </summary>
        private ObservableCollection<PermissionListBinding> permissionListBinding = new ObservableCollection<PermissionListBinding>();
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Open replaces this with the new or loaded role, and OnSave sends it to the server.
        /// </summary>
        private Role roleEditing = new Role();

        public WorkPanelRole()
        {
            InitializeComponent();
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
            // Runs first so the role sent to the server carries the current name and ticked
            // permissions.
            StoreData();

            ErrorCode result = TestServiceExecutor.Execute((client) =>
                {
                    if (dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        long newID;
                        client.AddRole(roleEditing, out newID);
                        // Writes the server-assigned ID back to the node so the CreateSave event
                        // carries it.
                        dataModel.Node.ID = newID;
                    }
                    else if (dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        client.UpdateRole(roleEditing);
                    }
                });

            // On failure the error is shown and the panel stays open with its edits.
            if (result == ErrorCode.Success)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, (dataModel.PanelMode == WorkPanelMode.Create) ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, result);
            }
        }

        private Role CreateRole(Node node)
        {
            // Places the new role under the node's parent, with a default name and both timestamps
            // set to now.
            Role role = new Role();
            role.Type = node.Type;
            role.ParentID = node.ParentID;
            role.ParentType = node.ParentType;
            role.Name = "Role01";
            role.CreateTime = DateTime.Now;
            role.UpdateTime = DateTime.Now;
            return role;
        }

        private void RestoreData()
        {
            // Shows DisplayName, while StoreData writes the box's text back into Name.
            tbRoleName.Text = roleEditing.DisplayName;
        }

        private void StoreData()
        {
            roleEditing.Name = tbRoleName.Text;
            // Rebuilds the list from the ticked rows only, so unticking a row removes that
            // permission.
            roleEditing.Permissions.Clear();
            foreach (PermissionListBinding p in permissionListBinding)
            {
                if (p.IsSelected == true)
                {
                    roleEditing.Permissions.Add(p.PermissionForStore);
                }
            }
        }

        private bool LoadRole(long nodeID, out Role role)
        {
            // Searches the cached RoleList rather than asking the server, and returns false when
            // no role has the given ID.
            role = dataModel.ServerDataModel.RoleList.Where(r => r.ID == nodeID).FirstOrDefault();
            return (role != null);
        }

        public void Open()
        {
            //Load data from server
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                roleEditing = CreateRole(dataModel.Node);
            }
            else
            {
                // When the role is missing, OK is disabled and the host is asked to close the
                // panel.
                if (!LoadRole(dataModel.Node.ID, out roleEditing))
                {
                    tbRoleName.Text = "";
                    btnOK.IsEnabled = false;
                    OnClose(this, null);
                    return;
                }
            }

            //Load permission list
            ErrorCode result = TestServiceExecutor.Execute((client) =>
                {
                    client.GetPermissionList(ref permitList);
                });

            //Error on loading
            if (result != ErrorCode.Success)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, result);
                OnClose(this, null);
            }

            //Create Bindings
            permissionListBinding.Clear();
            foreach (Permit p in permitList)
            {
                // A row starts ticked when the role already holds a permission with the same Name,
                // so the match is by name, not by object.
                bool existRole = roleEditing.Permissions.Where(per => per.Name == p.Name).FirstOrDefault() != null;
                permissionListBinding.Add(
                    new PermissionListBinding()
                    {
                        DispName = p.GetDisplayName(SystemSetting.Setting.GetSystemLCID()),
                        IsSelected = existRole,
                        PermissionForStore = p
                    }
                );
            }

            //Show data
            RestoreData();

            // Set after the rows are built so the list shows them all at once.
            lbPermissionList.ItemsSource = permissionListBinding;
        }

        public void Close()
        {
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // The owner name is looked up only for Role nodes and stays empty otherwise.
            if (node is Role)
            {
                long ownerID = ((Role)node).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            // Passes the field's current role object, which is the one in place before Open
            // assigns a new one.
            dataModel = new WorkPanelRoleDataModel(serverDataModel, node, subNodes, mode, roleEditing, ownerName);
            this.panelEvent = panelEvent;
            this.DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return (nodeType == (long)NodeType.Role);
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            switch (mode)
            {
                case WorkPanelMode.Create:
                case WorkPanelMode.Edit:
                case WorkPanelMode.View:
                case WorkPanelMode.Work:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        public bool CanClose()
        {
            return true;
        }

        private void tbRoleName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty name disables OK, so a role can't be saved without one.
            btnOK.IsEnabled = (tbRoleName.Text.Length > 0);
        }
    }
}
