/*
 * Keeps one DeviceInfo row for each DeviceSetting among a folder's sub-nodes and applies the
 * reference counts and tester names reported by the server to those rows. Sub-nodes of other kinds
 * are skipped.
 */
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelviRix.Test.Panel
{
    class WorkPanelDeviceListDataModel : WorkPanelDataModel
    {
        public ObservableCollection<DeviceInfo> NodeListView { get; private set; }

        public WorkPanelDeviceListDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            NodeListView = new ObservableCollection<DeviceInfo>();
            foreach (Node node2 in subNodes)
                if (node2 is DeviceSetting)
                    NodeListView.Add(new DeviceInfo(node2 as DeviceSetting, serverDataModel));
        }

        public void UpdateDeviceRefInfo(Dictionary<long, int> refNumList, List<TestNode> refTestList)
        {
            // IDs that match no row are ignored, and rows whose ID is missing from the dictionary
            // keep their last status.
            foreach (long deviceID in refNumList.Keys)
            {
                DeviceInfo node = NodeListView.Where(d => ((Node)d.Node).ID == deviceID).FirstOrDefault();
                if (node != null)
                    node.SetRefInfo(refNumList[deviceID], MakeUsedDeviceUserNameList(deviceID, refTestList));
            }
        }

        private string MakeUsedDeviceUserNameList(long devID, List<TestNode> testList)
        {
            List<string> strUserList = new List<string>();

            for (int i = 0; i < testList.Count; i++)
            {
                TestNode test = testList[i];

                if (!string.IsNullOrEmpty(test.DeivceIDs))
                {
                    // Example for devID 7: tests "3,7" by B, "7" by A and "7,,9" by B collect B
                    // and then A, and the result is "A,B". The empty entry between the commas is
                    // dropped, and a non-numeric entry makes Int64.Parse throw.
                    if (testList[i].DeivceIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Where(id => Int64.Parse(id) == devID).Count() > 0)
                        if (!strUserList.Contains(test.Tester))
                            strUserList.Add(test.Tester);
                }
            }

            string strResult = "";
            if (strUserList.Count > 0)
            {
                strUserList.Sort();
                strResult = string.Join(",", strUserList);
            }
            return strResult;
        }
    }
}
