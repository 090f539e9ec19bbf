/*
 * Holds the rows for the test list panel. It wraps each sub-node that is a TestNode in a TestInfo
 * and skips every other node. UpdateTestStatus refreshes the first row whose node ID matches; an
 * unknown ID changes nothing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class WorkPanelTestListDataModel : WorkPanelDataModel
    {
        public ObservableCollection<TestInfo> NodeListView { get; private set; }

        public WorkPanelTestListDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            this.NodeListView = new ObservableCollection<TestInfo>();
            foreach (Node subNode in subNodes)
            {
                if (subNode is TestNode)
                {
                    TestNode testNode = subNode as TestNode;
                    this.NodeListView.Add(new TestInfo(testNode, serverDataModel));
                }
            }
        }

        public void UpdateTestStatus(long testID)
        {
            foreach (TestInfo testInfo in this.NodeListView)
            {
                if (testInfo.Node.ID == testID)
                {
                    testInfo.UpdateTestStatus();
                    // The search stops at the first match, so a later row with the same ID is not
                    // refreshed.
                    break;
                }
            }
        }

    }
}
