/*
 * Shows the devices of a device folder in a grid and refreshes their in-use status once a second
 * while the panel is open. Setup builds the data model from the folder's sub-nodes and binds it.
 * Open starts the timer and Close stops it. Each tick writes through the data model, so Setup must
 * come before Open. Selecting a row or double-clicking it passes that row's DeviceSetting to the
 * panel host through the optional callback.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelDeviceList : UserControl, IWorkPanel
    {
        private WorkPanelDeviceListDataModel dataModel;
        private PanelEventHandler panelEvent;
        System.Windows.Forms.Timer updateStatusTimer;

        public WorkPanelDeviceList()
        {
            InitializeComponent();
            // A Windows Forms timer raises Tick on the thread that created it, so changes to the
            // bound DeviceInfo rows happen on the UI thread.
            updateStatusTimer = new System.Windows.Forms.Timer();
            updateStatusTimer.Interval = 1000;
            updateStatusTimer.Tick += new EventHandler(updateStatusTimer_Tick);
        }

        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            DeviceInfo device = dgDeviceList.SelectedItem as DeviceInfo;
            if ((panelEvent != null) && (device != null))
                panelEvent(this, WorkPanelEventType.OpenNode, device.Node);
        }

        private void dgTestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DeviceInfo device = dgDeviceList.SelectedItem as DeviceInfo;
            if ((panelEvent != null) && (device != null))
                panelEvent(this, WorkPanelEventType.SelectNode, device.Node);
        }

        private void updateStatusTimer_Tick(object sender, EventArgs e)
        {
            Dictionary<long, int> refNumList = new Dictionary<long, int>();
            List<TestNode> testList = null;

            // Both lists come from one service call; on any other error code the rows keep their
            // previous status.
            ErrorCode err = TestServiceExecutor.Execute((client) =>
            {
                client.GetDeviceRefNumList(out refNumList);
                client.GetRunningTestList(ref testList);
            });

            if (err == ErrorCode.OK)
                dataModel.UpdateDeviceRefInfo(refNumList, testList);
        }

        #region IWorkPanel
        public void Open() { updateStatusTimer.Start(); }
        public void Close() { updateStatusTimer.Stop(); }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            dataModel = new WorkPanelDeviceListDataModel(serverDataModel, node, subNodes, mode);
            this.panelEvent = panelEvent;
            this.DataContext = dataModel;
        }

        /// <summary>
        /// The panel is offered only for device folder nodes in Work mode. It accepts any subtype
        /// and never blocks closing.
        /// </summary>
        public bool IsSupportedNodeType(Int64 nodeType) { return nodeType == (Int64)NodeType.DeviceFolder; }
        public bool IsSupportedPanelMode(WorkPanelMode mode) { return mode == WorkPanelMode.Work; }
        public bool IsSupportedSubType(string subType) { return true; }
        public bool CanClose() { return true; }
        #endregion



    }
}
