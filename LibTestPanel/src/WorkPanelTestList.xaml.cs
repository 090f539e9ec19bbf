/*
 * A work-mode panel that lists the test nodes under a node in a grid. It turns selection and
 * double-click into SelectNode and OpenNode events carrying the chosen TestNode. Setup builds the
 * list model from the sub-nodes and binds it. UpdateTestStatus passes a test ID down so that one
 * row refreshes its status columns. Setup must run first, because dataModel is null until then.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelTestList.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelTestList : UserControl, IWorkPanel
    {
        private WorkPanelTestListDataModel dataModel = null;
        private PanelEventHandler panelEvent = null;

        public WorkPanelTestList()
        {
            InitializeComponent();
        }

        public void UpdateTestStatus(long testID)
        {
            // Before Setup, dataModel is null and this call throws.
            this.dataModel.UpdateTestStatus(testID);
        }

        /// <summary>
        /// If nothing is selected, testInfo is null and no event is raised.
        /// </summary>
        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            TestInfo testInfo = this.dgTestList.SelectedItem as TestInfo;
            if (this.panelEvent != null && testInfo != null)
            {
                this.panelEvent(this, WorkPanelEventType.OpenNode, testInfo.Node);
            }
        }

        private void dgTestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection also raises this event, and the null check then suppresses
            // SelectNode.
            TestInfo testInfo = this.dgTestList.SelectedItem as TestInfo;
            if (this.panelEvent != null && testInfo != null)
            {
                this.panelEvent(this, WorkPanelEventType.SelectNode, testInfo.Node);
            }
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
            this.dataModel = new WorkPanelTestListDataModel(serverDataModel, node, subNodes, mode);
            this.panelEvent = panelEvent;

            this.DataContext = this.dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            if (nodeType == 4)
            {
                return true;
            }
            return false;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Only Work mode is accepted; create, edit and view are handled by other panels.
            if (mode == WorkPanelMode.Work)
            {
                return true;
            }
            return false;
        }

        public bool IsSupportedSubType(string subType)
        {
            // Any subtype is accepted, including null.
            return true;
        }

        public bool CanClose()
        {
            return true;
        }
        #endregion
    }
}
