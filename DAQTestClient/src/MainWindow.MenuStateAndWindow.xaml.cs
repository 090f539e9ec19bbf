/*
 * Keeps the ribbon buttons and the navigation tree's context menu in step with the selected node,
 * the current user's permissions and the work panel's mode, and runs the window's own chrome:
 * header dragging, double-click maximize, edge resizing through thumb controls and skin loading.
 * UpdateGroupEnable sets the buttons first. UpdateContextMenuVisibility then copies their
 * visibility and enabled state into the context menu, so it must run after them for the menu to
 * match. Thumb_DragStarted records the start position and size, and each Thumb_DragDelta measures
 * against them. InitSkin replaces merged dictionary 0, which is the dictionary UpdateGroupEnable
 * later reads button icons from.
 */
using System;
using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

using System.Windows.Interop;
using System.Windows.Threading;
using System.Configuration;

using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using MelviRix.Test.Navigation;
using MelviRix.Test.Condition;
using CustomWindow;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : EssentialWindow, IBusyIndicator
    {
        #region Methods
        /// <summary>
        /// Sets the enabled state of the ribbon group's buttons and the label and icon of the
        /// create-sub-item button. The handler is looked up from activeNode.Type, while the
        /// permission checks use the type argument. With a handler, the handler's CanDoAction
        /// decides together with the user's permissions. Without one, a fixed table decides,
        /// pairing each node type with the permission that governs it.
        /// </summary>
        private void UpdateGroupEnable(NodeType type)
        {
            // With nobody logged in, every button keeps the state it had before, since all checks
            // below need CurrentUser.
            if (TestServerDataModel.DataModel.CurrentUser == null)
                return;

            INodeHandler handler = GetNodeHandler(activeNode.Type);
            if (handler != null)
            {
                // View, Edit and Delete also require the work panel to be in Work or None mode.
                // Any other panel mode disables them even when the handler and permissions allow
                // the action.
                ButtonView.IsEnabled = handler.CanDoAction(activeNode,NodeActionType.View, null) && (workPanelSelector.ActivePanelMode == WorkPanelMode.Work || workPanelSelector.ActivePanelMode == WorkPanelMode.None);
                // Project sub-folders need ManageFolder, and projects need ManageProject. Every
                // other node type with a handler also falls back to ManageProject, and the handler
                // must still allow Edit.
                ButtonEdit.IsEnabled = ((type == NodeType.ProjectSubFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder)) ||(type == NodeType.Project && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject))||(type != NodeType.ProjectSubFolder && type != NodeType.Project && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject))) && handler.CanDoAction(activeNode, NodeActionType.Edit, null) && (workPanelSelector.ActivePanelMode == WorkPanelMode.Work || workPanelSelector.ActivePanelMode == WorkPanelMode.None);
                ButtonDelete.IsEnabled = ((type == NodeType.ProjectSubFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder)) || (type == NodeType.Project && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject)) || (type != NodeType.ProjectSubFolder && type != NodeType.Project && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject))) && handler.CanDoAction(activeNode, NodeActionType.Delete, null) && (workPanelSelector.ActivePanelMode == WorkPanelMode.Work || workPanelSelector.ActivePanelMode == WorkPanelMode.None);
                // Creating a folder depends only on the ManageFolder permission, whatever node is
                // selected.
                ButtonCreateDir.IsEnabled = TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder);
                // GetSubNodeType is compared as a number, so a handler reporting NodeType.None or
                // anything below it disables sub-item creation whatever CanDoAction says.
                ButtonCreateSubItem.IsEnabled = handler.GetSubNodeType() > (long)NodeType.None && handler.CanDoAction(activeNode, NodeActionType.CreateSubNode, null);
            }
            else
            {
                // View is offered only for the listed leaf and container types. Folder nodes such
                // as BenchFolder or UserFolder cannot be viewed on this path.
                ButtonView.IsEnabled = (type == NodeType.ProjectSubFolder || type == NodeType.Project || type == NodeType.Bench || type == NodeType.Device || type == NodeType.Test || type == NodeType.User || type == NodeType.Role) && (workPanelSelector.ActivePanelMode == WorkPanelMode.Work || workPanelSelector.ActivePanelMode == WorkPanelMode.None);
                // Each node type is paired with the permission that manages it. For example, a
                // Bench node needs ManageBench, and both User and Role need ManagePermission. The
                // panel-mode condition then applies on top.
                ButtonEdit.IsEnabled = (type == NodeType.ProjectSubFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder) || type == NodeType.Project && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) || type == NodeType.Bench && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageBench) || type == NodeType.Device && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageDevice) || type == NodeType.Test && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageTest) || type == NodeType.User && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManagePermission) || type == NodeType.Role && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManagePermission)) && (workPanelSelector.ActivePanelMode == WorkPanelMode.Work || workPanelSelector.ActivePanelMode == WorkPanelMode.None);
                // Delete follows Edit exactly on this path, so anyone allowed to edit a node may
                // also delete it.
                ButtonDelete.IsEnabled = ButtonEdit.IsEnabled;
                ButtonCreateDir.IsEnabled = TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder);
                // The permission needed here is the one for the child being created. For example,
                // a Project node checks ManageTest because its children are tests, and Root and
                // ProjectSubFolder check ManageProject.
                ButtonCreateSubItem.IsEnabled = type == NodeType.Root && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) || type == NodeType.ProjectSubFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) || type == NodeType.Project && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageTest) || type == NodeType.BenchFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageBench) || type == NodeType.DeviceFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageDevice) || type == NodeType.UserFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManagePermission) || type == NodeType.RoleFolder && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManagePermission);
            }
            // The label and icon are only rewritten while the button is enabled. A disabled button
            // keeps its last label, which the context menu copies later.
            if (ButtonCreateSubItem.IsEnabled)
            {
                if (handler == null)
                {
                    // The icons come from merged dictionary 0, the skin dictionary that InitSkin
                    // installs. The "as ImageBrush" cast assumes each key exists there as an
                    // ImageBrush.
                    if (type == NodeType.Root || type == NodeType.ProjectSubFolder)
                    {
                        ButtonCreateSubItem.Label = Resource.IDS_NewProject;
                        ButtonCreateSubItem.LargeImageSource = (System.Windows.Application.Current.Resources.MergedDictionaries[0]["project_add_32"] as ImageBrush).ImageSource;
                    }
                    else if (type == NodeType.Project || type == NodeType.Project)
                    {
                        ButtonCreateSubItem.Label = Resource.IDS_NewTest;
                        ButtonCreateSubItem.LargeImageSource = (System.Windows.Application.Current.Resources.MergedDictionaries[0]["test_add_32"] as ImageBrush).ImageSource;
                    }
                    else if (type == NodeType.BenchFolder)
                    {
                        ButtonCreateSubItem.Label = Resource.IDS_NewBench;
                        ButtonCreateSubItem.LargeImageSource = (System.Windows.Application.Current.Resources.MergedDictionaries[0]["table_add_32"] as ImageBrush).ImageSource;
                    }
                    else if (type == NodeType.DeviceFolder)
                    {
                        ButtonCreateSubItem.Label = Resource.IDS_NewDevice;
                        ButtonCreateSubItem.LargeImageSource = (System.Windows.Application.Current.Resources.MergedDictionaries[0]["device_add_32"] as ImageBrush).ImageSource;
                    }
                    else if (type == NodeType.UserFolder)
                    {
                        ButtonCreateSubItem.Label = Resource.IDS_NewUser;
                        ButtonCreateSubItem.LargeImageSource = (System.Windows.Application.Current.Resources.MergedDictionaries[0]["user_add_32"] as ImageBrush).ImageSource;
                    }
                    else if (type == NodeType.RoleFolder)
                    {
                        ButtonCreateSubItem.Label = Resource.IDS_NewRole;
                        ButtonCreateSubItem.LargeImageSource = (System.Windows.Application.Current.Resources.MergedDictionaries[0]["role_add_32"] as ImageBrush).ImageSource;
                    }
                    else
                    {
                        // For types with no dedicated label, the first two characters of the
                        // node's name are appended to the generic "new" text.
                        ButtonCreateSubItem.Label = Resource.IDS_New + activeNode.Name.Substring(0, 2);
                    }
                }
                else
                    ButtonCreateSubItem.Label = Resource.IDS_New + handler.GetSubNodeDefaultName();
            }

            // Refresh follows the login flag rather than a permission, while Setting is always
            // available and Backup needs the Backup permission.
            ButtonRefresh.IsEnabled = logined;
            ButtonSetting.IsEnabled = true;
            ButtonBackup.IsEnabled = TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.Backup);
        }

        /// <summary>
        /// Rebuilds the tree's shared context menu resource by mirroring the ribbon buttons' states
        /// onto fixed item positions. The menu is laid out as groups, each followed by a separator:
        /// items 0–3 with separator 4, items 5–9 with 10, items 11–12 with 13, items 14–19 with 20,
        /// then items 21–24. The resource's item order must match these indices, because every cast
        /// is dereferenced directly.
        /// </summary>
        private void UpdateContextMenuVisibility(NodeType type)
        {
            ContextMenu cm = (ContextMenu)this.Resources["contextMenu"];
            // The menu is detached first and only reattached at the end if some item is visible. A
            // node with nothing to offer therefore gets no context menu at all, rather than an
            // empty one.
            navigator.NavigationTreeView.ContextMenu = null;
            {
                // Item 2 applies only to projects and item 3 only to project sub-folders. Both are
                // hidden for every other node type, even when sub-item creation is allowed.
                int startIndex = 0;
                (cm.Items[startIndex] as MenuItem).Visibility = ButtonCreateDir.Visibility;
                (cm.Items[startIndex + 1] as MenuItem).Visibility = ButtonCreateSubItem.Visibility;
                (cm.Items[startIndex + 2] as MenuItem).Visibility = activeNode.Type == (int)NodeType.Project ? ButtonCreateSubItem.Visibility : Visibility.Collapsed;
                (cm.Items[startIndex + 3] as MenuItem).Visibility = activeNode.Type == (int)NodeType.ProjectSubFolder ? ButtonCreateSubItem.Visibility : Visibility.Collapsed;

                (cm.Items[startIndex] as MenuItem).IsEnabled = ButtonCreateDir.IsEnabled;
                (cm.Items[startIndex + 1] as MenuItem).IsEnabled = ButtonCreateSubItem.IsEnabled;
                (cm.Items[startIndex + 2] as MenuItem).IsEnabled = ButtonCreateSubItem.IsEnabled;
                (cm.Items[startIndex + 3] as MenuItem).IsEnabled = ButtonCreateSubItem.IsEnabled;
                (cm.Items[startIndex + 1] as MenuItem).Header = ButtonCreateSubItem.Label;
                (cm.Items[startIndex + 4] as Separator).Visibility = Visibility.Collapsed;
                // A group's separator shows only if at least one item in that group is visible.
                // The same pattern repeats for each later group.
                for (int i = startIndex; i < startIndex + 4; i++)
                {
                    if ((cm.Items[i] as MenuItem).Visibility == Visibility.Visible)
                    {
                        (cm.Items[startIndex + 4] as Separator).Visibility = Visibility.Visible;
                        break;
                    }
                }

                // The test-run group (start, pause, resume, stop, cancel) follows the Test tab's
                // visibility. Pause and resume additionally need their own ribbon buttons to be
                // visible.
                startIndex = 5;
                // When an offline node is selected, the whole test-run group is hidden, but the
                // enabled states below are still copied.
                if (IsOfflineNodeSelected())
                {
                    (cm.Items[startIndex] as MenuItem).Visibility = Visibility.Collapsed;
                    (cm.Items[startIndex + 1] as MenuItem).Visibility = Visibility.Collapsed;
                    (cm.Items[startIndex + 2] as MenuItem).Visibility = Visibility.Collapsed;
                    (cm.Items[startIndex + 3] as MenuItem).Visibility = Visibility.Collapsed;
                    (cm.Items[startIndex + 4] as MenuItem).Visibility = Visibility.Collapsed;
                }
                else
                {
                    (cm.Items[startIndex] as MenuItem).Visibility = TabTest.Visibility;
                    (cm.Items[startIndex + 1] as MenuItem).Visibility = TabTest.Visibility == Visibility.Visible && ButtonPauseTest.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                    (cm.Items[startIndex + 2] as MenuItem).Visibility = TabTest.Visibility == Visibility.Visible && ButtonResumeTest.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                    (cm.Items[startIndex + 3] as MenuItem).Visibility = TabTest.Visibility;
                    (cm.Items[startIndex + 4] as MenuItem).Visibility = TabTest.Visibility;
                }
                (cm.Items[startIndex] as MenuItem).IsEnabled = ButtonStartTest.IsEnabled;
                (cm.Items[startIndex + 1] as MenuItem).IsEnabled = ButtonPauseTest.IsEnabled;
                (cm.Items[startIndex + 2] as MenuItem).IsEnabled = ButtonResumeTest.IsEnabled;
                (cm.Items[startIndex + 3] as MenuItem).IsEnabled = ButtonStopTest.IsEnabled;
                (cm.Items[startIndex + 4] as MenuItem).IsEnabled = ButtonCancelTest.IsEnabled;
                (cm.Items[startIndex + 5] as Separator).Visibility = Visibility.Collapsed;
                for (int i = startIndex; i < startIndex + 5; i++)
                {
                    if ((cm.Items[i] as MenuItem).Visibility == Visibility.Visible)
                    {
                        (cm.Items[startIndex + 5] as Separator).Visibility = Visibility.Visible;
                        break;
                    }

                }

                // The data-opening pair is visible only for offline nodes. The second item copies
                // the first's visibility and enabled state.
                startIndex = 11;
                (cm.Items[startIndex] as MenuItem).Visibility = IsOfflineNodeSelected() ? Visibility.Visible : Visibility.Collapsed;
                (cm.Items[startIndex + 1] as MenuItem).Visibility = (cm.Items[startIndex] as MenuItem).Visibility;
                (cm.Items[startIndex] as MenuItem).IsEnabled = ButtonOpenData.IsEnabled;
                (cm.Items[startIndex + 1] as MenuItem).IsEnabled = (cm.Items[startIndex] as MenuItem).IsEnabled;
                (cm.Items[startIndex + 2] as Separator).Visibility = Visibility.Collapsed;
                for (int i = startIndex; i < startIndex + 2; i++)
                {
                    if ((cm.Items[i] as MenuItem).Visibility == Visibility.Visible)
                    {
                        (cm.Items[startIndex + 2] as Separator).Visibility = Visibility.Visible;
                        break;
                    }

                }


                // Copy and paste show as a pair whenever either ribbon button is enabled. View,
                // edit and delete show together whenever View is enabled. Item 19 is visible and
                // enabled only for a DeviceFolder node.
                startIndex = 14;
                (cm.Items[startIndex] as MenuItem).Visibility = ButtonCopy.IsEnabled || ButtonPaste.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                (cm.Items[startIndex + 1] as MenuItem).Visibility = (cm.Items[startIndex] as MenuItem).Visibility;
                (cm.Items[startIndex] as MenuItem).IsEnabled = ButtonCopy.IsEnabled;
                (cm.Items[startIndex + 1] as MenuItem).IsEnabled = ButtonPaste.IsEnabled;
                (cm.Items[startIndex + 2] as MenuItem).Visibility = ButtonView.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                (cm.Items[startIndex + 3] as MenuItem).Visibility = (cm.Items[startIndex + 2] as MenuItem).Visibility;
                (cm.Items[startIndex + 4] as MenuItem).Visibility = (cm.Items[startIndex + 2] as MenuItem).Visibility;
                (cm.Items[startIndex + 2] as MenuItem).IsEnabled = ButtonView.IsEnabled;
                (cm.Items[startIndex + 3] as MenuItem).IsEnabled = ButtonEdit.IsEnabled;
                (cm.Items[startIndex + 4] as MenuItem).IsEnabled = ButtonDelete.IsEnabled;
                (cm.Items[startIndex + 5] as MenuItem).Visibility = activeNode.Type == (int)NodeType.DeviceFolder ? Visibility.Visible : Visibility.Collapsed;
                (cm.Items[startIndex + 5] as MenuItem).IsEnabled = activeNode.Type == (int)NodeType.DeviceFolder;
                (cm.Items[startIndex + 6] as Separator).Visibility = Visibility.Collapsed;
                for (int i = startIndex; i < startIndex + 6; i++)
                {
                    if ((cm.Items[i] as MenuItem).Visibility == Visibility.Visible)
                    {
                        (cm.Items[startIndex + 6] as Separator).Visibility = Visibility.Visible;
                        break;
                    }

                }

                // Only item 21 can become visible. It needs a Root, ProjectSubFolder or Project
                // node plus the TIME_SCHEDULE_MANAGE permission, and items 22–24 are always
                // hidden.
                startIndex = 21;
                (cm.Items[startIndex] as MenuItem).Visibility = (activeNode.Type == (int)NodeType.Root || activeNode.Type == (int)NodeType.ProjectSubFolder || activeNode.Type == (int)NodeType.Project) && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.TIME_SCHEDULE_MANAGE) ? Visibility.Visible : Visibility.Collapsed;
                (cm.Items[startIndex + 1] as MenuItem).Visibility = Visibility.Collapsed;
                (cm.Items[startIndex + 2] as MenuItem).Visibility = Visibility.Collapsed;
                (cm.Items[startIndex + 3] as MenuItem).Visibility = Visibility.Collapsed;


                // Hides separator 20 when nothing after it in the last group is visible, so no
                // divider sits above an empty tail.
                if ((cm.Items[startIndex - 1] as Separator).Visibility == Visibility.Visible
                    && (cm.Items[startIndex] as MenuItem).Visibility == Visibility.Collapsed && (cm.Items[startIndex + 1] as MenuItem).Visibility == Visibility.Collapsed
                    && (cm.Items[startIndex + 2] as MenuItem).Visibility == Visibility.Collapsed)
                {
                    (cm.Items[startIndex - 1] as Separator).Visibility = Visibility.Collapsed;
                }

                // Scans upward from the bottom and hides any visible separator until the first
                // visible menu item is reached. This way the menu never ends with a dangling
                // divider, whichever groups were emptied above.
                for (int i = cm.Items.Count - 1; i >= 0; i--)
                {
                    if (cm.Items[i] is MenuItem && (cm.Items[i] as MenuItem).Visibility == Visibility.Visible)
                        break;
                    if (cm.Items[i] is Separator && (cm.Items[i] as Separator).Visibility == Visibility.Visible)
                    {
                        (cm.Items[i] as Separator).Visibility = Visibility.Collapsed;
                    }
                }

                // Attaches the menu only if at least one MenuItem is visible. Separators alone do
                // not count.
                foreach (var item in cm.Items)
                {
                    MenuItem mi = item as MenuItem;
                    if (mi != null && mi.Visibility == Visibility.Visible)
                    {
                        navigator.NavigationTreeView.ContextMenu = cm;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Mouse handler on the tree. It rebuilds the menu only when the navigator has flagged a
        /// click on the tree, and it clears that flag so the next event must set it again.
        /// Otherwise it marks the event handled, which stops later handlers on the route.
        /// </summary>
        private void OnUpdateContextMenuVisibility(object sender, MouseButtonEventArgs e)
        {
            if (navigator.ClickTreeView)
            {
                UpdateContextMenuVisibility((NodeType)activeNode.Type);
                navigator.ClickTreeView = false;
            }
            else
                e.Handled = true;
        }

        /// <summary>
        /// Compares as integers, so any value numerically equal to NodeType.Test counts as a test
        /// node.
        /// </summary>
        private bool IsTestNode(NodeType type)
        {
            return (int)type == (int)NodeType.Test;
        }
        #endregion

        #region Window Control
        /// <summary>
        /// show the button to system
        /// </summary>
        /// <returns>A <see cref="Decorator"/> holding the NC buttons</returns>
        protected override Decorator GetWindowButtonsPlaceholder()
        {
            // Hands the base window the placeholder element from this window's markup that holds
            // the minimize, maximize and close buttons.
            return WindowButtonsPlaceholder;
        }

        /// <summary>
        /// Lets the custom header drag the window. Dragging a maximized window first restores it to
        /// normal size and pins its top edge to the screen top. This is skipped right after a
        /// double-click, so the double-click that maximized the window is not undone by the same
        /// press.
        /// </summary>
        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (this.WindowState == WindowState.Maximized && mouseDoubleClick == false)
                {
                    // 放大到全屏时，向下移动窗口
                    this.WindowState = WindowState.Normal;
                    this.Top = 0;
                }
            }

            // 左键时，移动窗口
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove only works while the left button is down, which this check ensures.
                this.DragMove();
            }
        }

        /// <summary>
        /// A double-click toggles between maximized and normal. The flag records whether the latest
        /// press was a double-click, and Header_MouseMove reads it to decide whether to restore the
        /// window.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // 双击窗口时判断窗口的状态，状态不同执行不同操作
                if (this.WindowState == WindowState.Normal)
                {
                    this.WindowState = WindowState.Maximized;
                }
                else if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                }

                mouseDoubleClick = true;
            }
            else
            {
                mouseDoubleClick = false;
            }
        }

        /// <summary>
        /// Captures the mouse in screen coordinates and the window's position and actual size at
        /// drag start. Each DragDelta measures from these values rather than adding up small steps.
        /// </summary>
        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            _mouseStartPosition = this.PointToScreen(Mouse.GetPosition(this));
            _windowStartPosition = new Point(this.Left, this.Top);
            _windowStartSize = new Size(this.ActualWidth, this.ActualHeight);
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Point mouseNowPosition = this.PointToScreen(Mouse.GetPosition(this));
            // PointToScreen gives device pixels, so the offset is converted to device-independent
            // units before it is applied to Left, Top, Width and Height.
            Vector delta = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(mouseNowPosition - _mouseStartPosition);
            double dx = delta.X;
            double dy = delta.Y;
            // Left-edge thumbs move the left edge and change the width by the opposite amount,
            // which keeps the right edge fixed. If the width would fall below MinWidth, dx is
            // reduced so the left edge stops where the width equals MinWidth. For example, with
            // width 800, MinWidth 600 and dx 300, dx becomes 200, the width becomes 600 and Left
            // moves by 200.
            if (sender == this.thumbLeftTop || sender == this.thumbLeft || sender == this.thumbLeftBottom)
            {  // 通过三个左侧拇指控件调整左侧的位置和宽度
                if (_windowStartSize.Width - dx < this.MinWidth)
                {
                    dx = _windowStartSize.Width - this.MinWidth;
                }
                SetWindowWidth(_windowStartSize.Width - dx);
                this.Left = _windowStartPosition.X + dx;
            }
            else if (sender == this.thumbRightTop || sender == this.thumbRight || sender == this.thumbRightBottom)
            {  // 通过三个右侧拇指控件调整宽度
                // Right-edge thumbs only change the width. For example, with width 800, MinWidth
                // 600 and dx −300, dx becomes −200 and the width becomes 600.
                if (_windowStartSize.Width + dx < this.MinWidth)
                {
                    dx = this.MinWidth - _windowStartSize.Width;
                }
                SetWindowWidth(_windowStartSize.Width + dx);
            }
            // Corner thumbs reach both this block and the width block above, so a corner drag
            // changes both dimensions in one call.
            if (sender == this.thumbLeftTop || sender == this.thumbTop || sender == this.thumbRightTop)
            {  // 通过三个上侧拇指控件调整上侧的位置和高度
                // Same clamp as the left edge, applied to height and Top against MinHeight, so the
                // bottom edge stays fixed while the top is dragged.
                if (_windowStartSize.Height - dy < this.MinHeight)
                {
                    dy = _windowStartSize.Height - this.MinHeight;
                }
                SetWindowHeight(_windowStartSize.Height - dy);
                this.Top = _windowStartPosition.Y + dy;
            }
            else if (sender == this.thumbLeftBottom || sender == this.thumbBottom || sender == this.thumbRightBottom)
            {  // 通过三个下侧拇指控件调整高度
                if (_windowStartSize.Height + dy < this.MinHeight)
                {
                    dy = this.MinHeight - _windowStartSize.Height;
                }
                SetWindowHeight(_windowStartSize.Height + dy);
            }
        }

        /// <summary>
        /// A further floor of twice the thumb thickness applies, even if MinWidth is set lower than
        /// that.
        /// </summary>
        private void SetWindowWidth(double width)
        {
            if (width < 2 * ThumbThickness)
            {
                width = 2 * ThumbThickness;
            }
            this.Width = width;
        }

        /// <summary>
        /// Same floor as SetWindowWidth, applied to height.
        /// </summary>
        private void SetWindowHeight(double height)
        {
            if (height < 2 * ThumbThickness)
            {
                height = 2 * ThumbThickness;
            }
            this.Height = height;
        }

        /// <summary>
        /// 设置框架拇指控件是否可见。用在窗体显示前将框架的拇指控件隐藏。
        /// </summary>
        /// <param name="visible">visible为真显示拇指控件，反之隐藏拇指控件</param>
        private void ShowWindowThumb(bool visible)
        {
            // Uses Hidden rather than Collapsed, so the thumbs keep their layout space while
            // invisible. The other five thumbs copy the value that was just assigned.
            this.thumbLeftTop.Visibility = this.thumbLeftBottom.Visibility
                = this.thumbLeft.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            this.thumbBottom.Visibility = this.thumbLeftBottom.Visibility;
            this.thumbRightBottom.Visibility = this.thumbLeftBottom.Visibility;
            this.thumbRight.Visibility = this.thumbLeftBottom.Visibility;
            this.thumbRightTop.Visibility = this.thumbLeftBottom.Visibility;
            this.thumbTop.Visibility = this.thumbLeftBottom.Visibility;
        }

        /// <summary>
        /// Chooses the skin from the SkinStyle app setting. Only the value 1 selects the light
        /// skin; a missing, unparsable or other value falls back to dark, because TryParse yields 0
        /// on failure. Each branch also sets the static colours used by the trend and digital
        /// graphs.
        /// </summary>
        void InitSkin()
        {
            int skinStyle = 0;
            int.TryParse(ConfigurationManager.AppSettings["SkinStyle"], out skinStyle);

            string StrFilePath = @"Skin\DarkStyleSkin.xaml";
            if (skinStyle == 1)
            {
                StrFilePath = @"Skin\LightStyleSkin.xaml";

                // Trend graph and Digital graph
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Back = System.Drawing.Color.FromArgb(255, 255, 255);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Fore = System.Drawing.Color.FromArgb(34, 34, 34);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Grid = System.Drawing.Color.FromArgb(160, 160, 160);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Cursor = System.Drawing.Color.FromArgb(0, 0, 255);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Splitter = System.Drawing.Color.FromArgb(136, 136, 136);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Scroll = System.Drawing.Color.FromArgb(170, 170, 170);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.mark = System.Drawing.Color.FromArgb(255, 102, 0);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.FontSize = 12;
                // The light branch sets BoardBack, ScrollbarBack and ScrollbarFore, while the dark
                // branch sets Back, Offset, BorderLine and BoardBack. Static fields that a branch
                // does not touch keep whatever value they already hold.
                MelviRix.Graph.Monitor.DigitalColor.BoardBack = System.Drawing.Color.FromArgb(229, 227, 222);
                MelviRix.Graph.Monitor.DigitalColor.ScrollbarBack = System.Drawing.Color.FromArgb(255, 255, 255);
                MelviRix.Graph.Monitor.DigitalColor.ScrollbarFore = System.Drawing.Color.FromArgb(170, 170, 170);
            }
            else
            {
                StrFilePath = @"Skin\DarkStyleSkin.xaml";

                // Trend graph and Digital graph
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Back = System.Drawing.Color.FromArgb(34, 34, 34);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Fore = System.Drawing.Color.FromArgb(136, 136, 136);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Grid = System.Drawing.Color.FromArgb(160, 160, 160);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Cursor = System.Drawing.Color.Yellow;
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Splitter = System.Drawing.Color.FromArgb(85, 85, 85);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.Scroll = System.Drawing.Color.FromArgb(44, 44, 44);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.mark = System.Drawing.Color.FromArgb(0, 255, 0);
                MelviRix.WPF.Controls.Monitor.TrendDrawingConfig.FontSize = 12;
                MelviRix.Graph.Monitor.DigitalColor.Back = System.Drawing.Color.FromArgb(56, 56, 56);
                MelviRix.Graph.Monitor.DigitalColor.Offset = System.Drawing.Color.FromArgb(21, 21, 21);
                MelviRix.Graph.Monitor.DigitalColor.BorderLine = System.Drawing.Color.FromArgb(102, 102, 102);
                MelviRix.Graph.Monitor.DigitalColor.BoardBack = System.Drawing.Color.FromArgb(34, 34, 34);
            }
            // Replaces merged dictionary 0 in place, so the skin must already occupy that slot.
            // Lookups such as the icon keys in UpdateGroupEnable resolve against the newly loaded
            // skin.
            Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary() { Source = new Uri(StrFilePath, UriKind.Relative) };

            // Sets a static count in the data helper whenever a skin is loaded, whichever skin was
            // chosen.
            MelviRix.Data.Core.DataHelper.NUM_WavePerGroup = 100;
        }
        #endregion
    }
}
