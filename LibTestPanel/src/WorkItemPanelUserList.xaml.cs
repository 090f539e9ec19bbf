/*
 * Shows the users under a user folder and works only for UserFolder nodes in Work mode. Setup
 * builds a WorkPanelUserListDataModel from the sub-nodes and makes it the DataContext, so the grid
 * binds to its UserInfo list. Selecting a row forwards that row's node as SelectNode through the
 * handler passed to Setup, and a double-click forwards it as OpenNode. Without a handler, both
 * actions do nothing.
 */
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 使用者群組列表。用於顯示集合下之用戶。
    /// </summary>
    public partial class WorkPanelUserList : UserControl, IWorkPanel
    {
        /// <summary>
        /// Created in Setup, so events raised before Setup find no model or handler.
        /// </summary>
        private WorkPanelUserListDataModel dataModel;
        private PanelEventHandler panelEvent;

        public WorkPanelUserList()
        {
            InitializeComponent();
        }

        public void Open()
        {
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
            // Each sub-node becomes one UserInfo row, so subNodes must not be null.
            this.dataModel = new WorkPanelUserListDataModel(serverDataModel, node, subNodes, mode);
            this.panelEvent = panelEvent;
            this.DataContext = dataModel;
        }

        /// <summary>
        /// 判斷指定類型是否可被此定義器所處理。
        /// </summary>
        /// <param name="nodeType">要判斷的工作種類。</param>
        /// <returns>true:可處理，false:不可處理。</returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            // Only UserFolder nodes are accepted; a node of type User is handled by WorkPanelUser
            // instead.
            return nodeType == (long)NodeType.UserFolder;
        }

        /// <summary>
        /// 判斷指定模式是否可被此定義器所處理。
        /// </summary>
        /// <param name="nodeType">要判斷的定義器模式。</param>
        /// <returns>true:可處理，false:不可處理。</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Only Work mode is accepted, so this list cannot be opened for create, edit or view.
            return mode == WorkPanelMode.Work;
        }

        /// <summary>
        /// 判斷指定類型是否可被此定義器所處理。
        /// </summary>
        /// <param name="nodeType">要判斷的工作種類。</param>
        /// <returns>true:可處理，false:不可處理。</returns>
        public bool IsSupportedSubType(string subType)
        {
            // Sub-types are not checked; every value is accepted.
            return true;
        }

        public bool CanClose()
        {
            return true;
        }

        private void dgUserList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UserInfo userInfo = this.dgUserList.SelectedItem as UserInfo;

            // No event is raised when Setup got no handler or when the selection was cleared,
            // which leaves SelectedItem null.
            if (panelEvent != null && userInfo != null)
            {
                panelEvent(this, WorkPanelEventType.SelectNode, userInfo.Node);
                // Also writes the selected node's type name to the console on every selection.
                Console.WriteLine((NodeType)userInfo.Node.Type);
            }
        }

        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            // Double-click is read from the current selection; with no selection userInfo is null
            // and no event is raised.
            UserInfo userInfo = this.dgUserList.SelectedItem as UserInfo;

            if (panelEvent != null && userInfo != null)
            {
                panelEvent(this, WorkPanelEventType.OpenNode, userInfo.Node);
            }
        }
    }
}
