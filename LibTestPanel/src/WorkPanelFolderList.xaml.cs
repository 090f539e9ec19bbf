/*
 * Lists the sub-nodes of a node in a grid and reports user actions through the panel event
 * handler. A double-click sends OpenNode with the row's node, and a selection change sends
 * SelectNode with the selected nodes. Setup builds a WorkPanelFolderListDataModel, which turns
 * each sub-node into a FolderInfo row, and binds it as DataContext. The panel works only in Work
 * mode, and it leaves node type 1 to WorkPanelDisplayPicture whenever that panel's background file
 * exists.
 */
using System;
using System.Collections.Generic;
using MelviRix.Test.Base;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelFolderList.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelFolderList : UserControl, IWorkPanel
    {
        /// データモデル
        WorkPanelFolderListDataModel dataModel;
        /// 画面事件処理
        PanelEventHandler panelEvent;

        public WorkPanelFolderList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rowダブルクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            // If no row is selected, foderInfo is null and no event is raised.
            FolderInfo foderInfo = this.dgFolderList.SelectedItem as FolderInfo;
            if (this.panelEvent != null && foderInfo != null)
            {
                // 画面イベント
                this.panelEvent(this, WorkPanelEventType.OpenNode, foderInfo.Node);
            }
        }

        /// <summary>
        /// 選択変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dgFolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectd = new List<Node>();
            // SelectedItem goes first, followed by the other selected rows in SelectedItems order.
            // For example, with SelectedItem B and SelectedItems A, B, C, the list is B, A, C.
            FolderInfo sear = this.dgFolderList.SelectedItem as FolderInfo;
            if (sear != null)
            {
                selectd.Add(sear.Node);
            }
            if (this.dgFolderList.SelectedItems != null && selectd.Count > 0)
            {
                foreach (object item in this.dgFolderList.SelectedItems)
                {
                    FolderInfo s = item as FolderInfo;
                    // The comparison is by reference, so only the row holding the same Node object
                    // as the first entry is skipped.
                    if (s != null && s.Node != selectd[0])
                    {
                        selectd.Add(s.Node);
                    }
                }

            }
            // No event is raised when nothing is selected, so clearing the selection reports
            // nothing.
            if (this.panelEvent != null && selectd.Count > 0)
            {
                // 画面イベント
                this.panelEvent(this, WorkPanelEventType.SelectNode, selectd);
            }

        }
        /// <summary>
        ///  Workフォルダ表示画面をOpenする
        /// </summary>
        public void Open()
        {}

        /// <summary>
        /// 画面Closeする
        /// </summary>
        public void Close()
        {}

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // subNodes must not be null, because the data model enumerates it in its constructor.
            this.dataModel = new WorkPanelFolderListDataModel(serverDataModel, node, subNodes, mode);
            this.panelEvent = panelEvent;
            this.DataContext = this.dataModel;
        }

        public bool IsSupportedNodeType(Int64 nodeType)
        {
            bool retValue = false;

            // For type 1 the answer is the inverse of WorkPanelDisplayPicture's file check. Both
            // panels accept only Work mode, so exactly one of them takes type 1.
            if (nodeType == 1)
            {
                // 图片已经存在，不允许打开
                retValue = !WorkPanelDisplayPicture.IsExistBackGroundPic();
            }
            else
            {
                retValue = nodeType == 2 ||//Version.TYPE_TEST_FILE
                            nodeType == 3 ||//Version.TYPE_FOLDER
                            nodeType == 6 ||//Version.TYPE_TEST_RESULT_FOLDER
                            nodeType == 10 || //Version.TYPE_ACCESS_FOLDER
                            nodeType == 13;// Version.TYPE_USER_ROLE_FOLDER               
            }


            return retValue;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return ( mode == WorkPanelMode.Work );
        }

        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        /// <summary>
        /// 可以关闭当前的工作页面
        /// </summary>
        /// <returns>关闭工作页面的可能性</returns>
        public bool CanClose()
        {
            return true;
        }
    }
}
