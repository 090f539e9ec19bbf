/*
 * Tree item for a project whose children are its tests. Loading fetches the test list for this
 * node's RefID and, on success, sorts it by ascending OrderNo before wrapping each entry as a test
 * leaf, so childNodes and children share that order. A matching reload refetches the node by ID
 * through GetTestNode.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class ProjectItemDataModel : NavigationItemDataModel
    {
        public ProjectItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, lazyLoadChildren, 2052)
        {
        }

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                TestNode test = null;
                TestServiceExecutor.Execute((client) =>
                {
                    client.GetTestNode(node.ID, out test);
                });

                // A null result keeps the current node.
                if (test != null)
                    node = test;

                OnPropertyChanged(nameof(Name));
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            List<TestNode> settingList = null;
            ErrorCode errcode = TestServiceExecutor.Execute((client) =>
            {
                client.GetTestList(this.node.RefID, out settingList);
            });

            if (errcode == ErrorCode.Success && settingList != null && settingList.Count > 0)
            {
                // List.Sort is not stable, so tests with equal OrderNo may end up in any relative
                // order. For example, OrderNo values 3, 1, 2 become 1, 2, 3.
                settingList.Sort((a, b) => 
                {
                    if (a.OrderNo == b.OrderNo)
                        return 0;
                    else
                        return a.OrderNo < b.OrderNo ? -1 : 1;
                });

                childNodes.AddRange(settingList);
                foreach (Node testItem in settingList)
                {
                    children.Add(new TestItemDataModel(testItem, this));
                }
            }
        }
    }
}
