/*
 * Hosts a WPF TreeView whose only top-level item is the RootItemDataModel assigned to Root, and
 * passes tree interactions to host code through public delegate fields rather than events.
 * Selection changes, and clicks on the item that is already selected, reach SelectedNodeChanged as
 * the underlying Node objects. A click that would move the selection first asks CanChangeNode, and
 * the press is cancelled when it answers false. A Ctrl+left drag moves nodes: MouseDown records
 * the start point, MouseMove starts DoDragDrop once the pointer has travelled far enough, and
 * DragOver and Drop judge the item under the pointer. Once DoDragDrop returns, the drop is
 * classified and reported through DropNodeEvent, using source and target fields that these
 * handlers share.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    /// <summary>
    /// NavigationControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NavigationControl : UserControl
    {
        public RootItemDataModel Root
        {
            get
            {
                return root;
            }
            set
            {
                root = value;
                // Wrapping the root in a one-element array makes it the only top-level item of the
                // tree.
                treeView.ItemsSource = new NavigationItemDataModel[] { root };
            }
        }
        public TreeView NavigationTreeView
        {
            get { return treeView; }
        }
        /// <summary>
        /// Set to true when a right-click lands on a tree item; nothing in this class clears it
        /// afterwards.
        /// </summary>
        public bool ClickTreeView { get; set; } = false;

        /// <summary>
        /// Null when nothing is selected or when the selected object is not a
        /// NavigationItemDataModel.
        /// </summary>
        public NavigationItemDataModel SelectedItem
        {
            get
            {
                return treeView.SelectedItem as NavigationItemDataModel;
            }
        }

        RootItemDataModel           root                = null;
        /// <summary>
        /// Position of the last left press, relative to the tree; MouseMove and DragOver measure
        /// drag distance from it.
        /// </summary>
        Point                       lastMouseDown       = new Point(0, 0);
        /// <summary>
        /// The item being dragged, set when a drag starts; it is cleared only after a drop that is
        /// acted on.
        /// </summary>
        NavigationItemDataModel     draggedSrcItem      = null;
        /// <summary>
        /// Set by treeView_Drop and read in treeView_MouseMove after DoDragDrop returns; it is
        /// cleared together with draggedSrcItem only when a drop action is carried out.
        /// </summary>
        NavigationItemDataModel     draggedDstItem      = null;

        public NavigationControl()
        {
            InitializeComponent();
            ClickTreeView   = false;
            lastMouseDown   = new Point(0, 0);
            draggedSrcItem  = null;
            draggedDstItem  = null;
        }

        /// <summary>
        /// Forwards to the root, which searches the loaded tree for the item matching nodeType and
        /// nodeID (by ID or RefID), then expands and selects it; the root's Name is reset to
        /// rootName first. Does nothing until Root is assigned.
        /// </summary>
        public void UpdateDataModel(long nodeType, long nodeID, bool reload = false, string rootName = "Home")
        {
            if (root != null)
            {
                root.Name = rootName;
                root.UpdateDataModel(nodeType, nodeID, reload);
            }
        }

        /// <summary>
        /// Reloads the children of the matching item without touching selection or expansion; does
        /// nothing while Root is unset.
        /// </summary>
        public void ReloadDataModel(long nodeType, long nodeID)
        {
            if (root != null)
                root.ReloadDataModel(nodeType, nodeID);
        }

        /// <summary>
        /// Retypes only the first OfflineItemDataModel among the root's direct children, and for a
        /// TestNode also sets its class and inner names; the break leaves any later offline items
        /// untouched. Root must already be assigned.
        /// </summary>
        public void SetOfflineDataTestType(NodeType type, string className = "", string innerName = "")
        {
            foreach (NavigationItemDataModel item in root.Children)
            {
                if (item is OfflineItemDataModel)
                {
                    item.Node.Type = (long)type;
                    if (item.Node is TestNode)
                    {
                        ((TestNode)(item.Node)).ClassName = className;
                        ((TestNode)(item.Node)).InnerName = innerName;
                    }
                    break;
                }
            }
        }

        #region ==== Double Click and Selected Changed Event ====
        /// <summary>
        /// Receives the newly selected node (null if none), that item's cached child nodes, and the
        /// previously selected node.
        /// </summary>
        public delegate void SelectedNodeChangedHandler(Node selectedItem, List<Node> childItems, Node oldItem);
        public SelectedNodeChangedHandler SelectedNodeChanged;

        /// <summary>
        /// Unwraps both data items into their Node objects before notifying; either side may be
        /// null, for example OldValue on the very first selection.
        /// </summary>
        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            NavigationItemDataModel selectedItem = e.NewValue as NavigationItemDataModel;
            NavigationItemDataModel oldItem = e.OldValue as NavigationItemDataModel;
            Node selectedNode = null;
            List<Node> childNodes = null;
            Node oldNode = null;

            if (selectedItem != null)
            {
                selectedNode = selectedItem.Node;
                childNodes = selectedItem.ChildNodeList;
            }

            if (oldItem != null)
            {
                oldNode = oldItem.Node;
            }

            if (SelectedNodeChanged != null)
                SelectedNodeChanged(selectedNode, childNodes, oldNode);
        }

        #endregion ==== Selected Changed Event ====

        #region ====  Item Selected & Rename Event ====
        /// <summary>
        /// Returning false vetoes leaving the currently selected node.
        /// </summary>
        public delegate bool CanChangeNodeHandler(Node node);
        public CanChangeNodeHandler CanChangeNode;

        /// <summary>
        /// Runs in the tunnelling preview phase, before the TreeViewItem handles the press, so
        /// setting Handled here keeps the selection from changing.
        /// </summary>
        private void treeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TreeView treeView = sender as TreeView;
            // Climbs from the clicked visual to the TreeViewItem that contains it; presses outside
            // every item yield null and are ignored.
            TreeViewItem treeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;

            if (treeView != null && treeViewItem != null)
            {
                NavigationItemDataModel item = treeViewItem.DataContext as NavigationItemDataModel;
                NavigationItemDataModel selectedItem = treeView.SelectedItem as NavigationItemDataModel;

                if (selectedItem != null && selectedItem != item)
                {
                    // Event is raised when some item is currently selected but the selected is changed.
                    if (CanChangeNode != null)
                        e.Handled = !CanChangeNode(selectedItem.Node);
                }

                // Clicking the item that is already selected raises no SelectedItemChanged, so
                // SelectedNodeChanged is called here directly, with the same node passed as both
                // new and old.
                if (selectedItem != null && selectedItem == item)
                {
                    // Event is raised when some item is currently selected and the selected is not changed.
                    if (SelectedNodeChanged != null)
                        SelectedNodeChanged(item.Node, item.ChildNodeList, selectedItem.Node);
                }
            }
        }

        /// <summary>
        /// Focusing the TreeViewItem under a right-click moves the selection to it; marking the
        /// event handled stops further right-button processing of the press.
        /// </summary>
        private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                ClickTreeView   = true;
                e.Handled       = true;
            }
        }

        /// <summary>
        /// Matches exactly type T, not subclasses, and returns null once the top of the visual tree
        /// is passed without a match.
        /// </summary>
        static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while ((source != null) && (source.GetType() != typeof(T)))
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source;
        }

        #endregion ====  Item Selected & Rename Event ====

        #region ==== Drag And Drop ====
        /// <summary>
        /// Only left presses are recorded, so a right-click does not reset the drag origin.
        /// </summary>
        private void treeView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                lastMouseDown = e.GetPosition(treeView);
        }

        /// <summary>
        /// Receives the dragged node and its parent's node, the target node and its parent's node,
        /// and the action chosen by CheckDropTarget.
        /// </summary>
        public delegate void DropNodeHandler(Node srcItem, Node srcParent, Node targetItem, Node targetParent, ItemDropActions action);
        public DropNodeHandler DropNodeEvent;

        /// <summary>
        /// Must return true for a node to be draggable; with no handler attached, nothing can be
        /// dragged.
        /// </summary>
        public delegate bool CanDropNodeHandler(Node node);
        public CanDropNodeHandler CanDropNodeEvent;

        /// <summary>
        /// A drag starts only while the left button and left Ctrl are held and the pointer is more
        /// than 10 units from lastMouseDown on either axis; for example, a press at (5,5) followed
        /// by a move to (5,17) gives dy 12 &gt; 10 and starts one. DoDragDrop blocks while DragOver
        /// and Drop run, and then the recorded target is classified again before DropTarget. Any
        /// exception is caught and discarded.
        /// </summary>
        private void treeView_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed && Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    Point mousePos = e.GetPosition(treeView);
                    if (Math.Abs(mousePos.X - lastMouseDown.X) > 10.0f || Math.Abs(mousePos.Y - lastMouseDown.Y) > 10.0f)
                    {
                        NavigationItemDataModel item = treeView.SelectedItem as NavigationItemDataModel;
                        if (item != null && CanDropMove(item) == true)
                        {
                            draggedSrcItem = item;

                            // The selected value travels as the drag payload, but the drop logic
                            // reads draggedSrcItem and draggedDstItem instead of the data object.
                            if(DragDrop.DoDragDrop(treeView, treeView.SelectedValue, DragDropEffects.Move) == DragDropEffects.Move && draggedDstItem != null)
                            {
                                ItemDropActions action = CheckDropTarget(draggedSrcItem, draggedDstItem);
                                if (action != ItemDropActions.None)
                                {
                                    DropTarget(draggedSrcItem, draggedDstItem, action);
                                    draggedSrcItem = null;
                                    draggedDstItem = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Offers Move only over items that CheckDropTarget accepts for draggedSrcItem. Within 10
        /// units of the press point, e.Effects is left as it was. Exceptions are caught, and
        /// Handled stays unset.
        /// </summary>
        private void treeView_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                Point mousePos = e.GetPosition(treeView);
                if (Math.Abs(mousePos.X - lastMouseDown.X) > 10.0f || Math.Abs(mousePos.Y - lastMouseDown.Y) > 10.0f)
                {
                    NavigationItemDataModel targetItem = GetNearestContainer(e.OriginalSource as UIElement).DataContext as NavigationItemDataModel;

                    if (CheckDropTarget(draggedSrcItem, targetItem) != ItemDropActions.None)
                        e.Effects = DragDropEffects.Move;
                    else
                        e.Effects = DragDropEffects.None;
                }
                e.Handled = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the item under the pointer as draggedDstItem and reports Move, which becomes the
        /// result of DoDragDrop in treeView_MouseMove; with no source or target the effect stays
        /// None and the caller does nothing.
        /// </summary>
        private void treeView_Drop(object sender, DragEventArgs e)
        {
            try
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;

                NavigationItemDataModel TargetItem = GetNearestContainer(e.OriginalSource as UIElement).DataContext as NavigationItemDataModel;
                if (TargetItem != null && draggedSrcItem != null)
                {
                    draggedDstItem = TargetItem;
                    e.Effects = DragDropEffects.Move;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same type, same parent and a different ID gives a reorder among siblings. A Project
        /// dropped on a ProjectSubFolder whose RefID differs from the project's ParentID gives a
        /// reparent. Anything else gives None. For example, a project with ParentID 7 over a
        /// subfolder with RefID 9 gives ChangeProjectParent, and over one with RefID 7 gives None.
        /// </summary>
        private ItemDropActions CheckDropTarget(NavigationItemDataModel sourceItem, NavigationItemDataModel targetItem)
        {
            ItemDropActions action = ItemDropActions.None;
            if (sourceItem.Node.Type == targetItem.Node.Type && sourceItem.Node.ParentID == targetItem.Node.ParentID && sourceItem.Node.ID != targetItem.Node.ID)
                action = ItemDropActions.ChangeOrder;
            else if (sourceItem.Node.Type == (long)NodeType.Project && targetItem.Node.Type == (long)NodeType.ProjectSubFolder && sourceItem.Node.ParentID != targetItem.Node.RefID)
                action = ItemDropActions.ChangeProjectParent;
            else
                action = ItemDropActions.None;

            return action;
        }

        /// <summary>
        /// Both items need a Parent, so the root itself cannot take part; the move itself is left
        /// to the DropNodeEvent handler.
        /// </summary>
        private void DropTarget(NavigationItemDataModel sourceItem, NavigationItemDataModel targetItem, ItemDropActions action)
        {
            if (DropNodeEvent != null)
            {
                DropNodeEvent(sourceItem.Node, sourceItem.Parent.Node, targetItem.Node, targetItem.Parent.Node, action);
            }
        }

        /// <summary>
        /// Dragging needs the host's approval and also a node type outside the fixed set of root,
        /// folder and offline-data types, so even an approving handler cannot drag, for example, a
        /// DeviceFolder.
        /// </summary>
        private bool CanDropMove(NavigationItemDataModel item)
        {
            bool canDrop = false;
            if (CanDropNodeEvent != null)
                canDrop = CanDropNodeEvent(item.Node);

            if (canDrop == true)
            {
                NodeType type = (NodeType)item.Node.Type;
                if (type != NodeType.Root && type != NodeType.ProjectFolder && type != NodeType.BenchFolder && type != NodeType.DeviceFolder
                        && type != NodeType.PermitFolder && type != NodeType.UserFolder && type != NodeType.RoleFolder && type != NodeType.SearchFolder
                        && !(type == NodeType.OfflineData))
                {
                    canDrop = true;
                }
                else
                {
                    canDrop = false;
                }
            }

            return canDrop;
        }

        private TreeViewItem GetNearestContainer(UIElement element)
        {
            // Walk up the element tree to the nearest tree view item.
            TreeViewItem container = element as TreeViewItem;
            // Ends with null at the top of the tree, or as soon as a parent is not a UIElement,
            // since the as cast then yields null.
            while ((container == null) && (element != null))
            {
                element     = VisualTreeHelper.GetParent(element) as UIElement;
                container   = element as TreeViewItem;
            }

            return container;
        }

        #endregion ==== Drag And Drop ====
    }
}
