/*
 * Runs a paged test search on the server and keeps the current page as TestInfo rows in
 * NodeListView, which the search panel copies for display.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Panel
{
    class WorkPanelSearchDataModel : WorkPanelDataModel
    {
        public long ParentID { get; set; }

        public ObservableCollection<TestInfo> NodeListView { get; private set; }

        /// <summary>
        /// startNo is a zero-based offset and reqNum the page size; totalNum receives the server's
        /// count of all matches on success and 0 otherwise.
        /// </summary>
        public ErrorCode Search(SearchSetting searchSetting, int startNo, int reqNum, out int totalNum)
        {
            List<TestNode> testList = null;
            totalNum = 0;

            int num = 0;
            ErrorCode result = TestServiceExecutor.Execute((client) =>
                {
                    client.SearchTest(searchSetting, startNo, reqNum, ref testList, ref num);
                });

            if (result == ErrorCode.Success)
            {
                // Cleared only after a successful call, so a failed search keeps the previous
                // page.
                NodeListView.Clear();
                // A null result list is treated as an empty page.
                if (testList != null)
                {
                    foreach (TestNode test in testList)
                    {
                        NodeListView.Add(new TestInfo(test, ServerDataModel));
                    }
                }
                totalNum = num;
            }
            return result;
        }

        public WorkPanelSearchDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
            NodeListView = new ObservableCollection<TestInfo>();
            // Copied once from the node given at construction.
            ParentID = node.ParentID;
        }
    }
}
