/*
 * Generic folder item that builds its children from the test service. Loading first asks for all
 * sub-nodes of this node's RefID, then for the directories and projects under it. Each of those
 * groups is wrapped by type and removed from the sub-node list by RefID, and each remaining node
 * becomes a custom item only when a handler exists for its type. If the first call fails or
 * returns nothing, no children are added at all. A matching reload refetches the directory by ID.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class DirectoryItemDataModel : NavigationItemDataModel
    {
        public DirectoryItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                TestDirectory dir = null;
                TestServiceExecutor.Execute((client) =>
                {
                    client.GetDirectory(node.ID, out dir, lcid);
                });

                // When the fetch returns nothing, the old node stays, but Name changed is still
                // raised.
                if (dir != null)
                    node = dir;

                OnPropertyChanged(nameof(Name));
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            List<Node> nodeList = null;
            ErrorCode errorcode = TestServiceExecutor.Execute((client) =>
            {
                client.GetSubNodes(node.RefID, out nodeList);
            });

            if (errorcode == ErrorCode.Success && nodeList != null && nodeList.Count > 0)
            {
                List<TestDirectory> dirList = null;
                errorcode = TestServiceExecutor.Execute((client) =>
                {
                    // This call passes the fixed 2052 code rather than the item's lcid field.
                    client.GetDirectoryList(node.RefID, out dirList, 2052);
                });

                if (errorcode == ErrorCode.Success && dirList != null && dirList.Count > 0)
                {
                    childNodes.AddRange(dirList);

                    foreach (TestDirectory dir in dirList)
                    {
                        // A registered handler for the directory's Type takes precedence over the
                        // plain directory wrapper.
                        if (NodeHandlerFactory.GetHandler(dir.Type) != null)
                        {
                            children.Add(new CustomItemDataModel(dir, this));
                        }
                        else
                        {
                            children.Add(new DirectoryItemDataModel(dir, this));
                        }
                    }
                }

                // Removing each sub-node whose RefID matches a listed directory keeps the final
                // loop from adding it again. For example, sub-nodes with RefIDs 5, 6 and 7 and a
                // directory with RefID 6 leave 5 and 7.
                if (dirList != null)
                    nodeList.RemoveAll(n => dirList.Exists(dir => dir.RefID == n.RefID));

                List<TestNode> testList = null;
                // Projects are fetched only if the directory call succeeded. A failure there skips
                // projects, but the leftover loop below still runs over the unfiltered remainder.
                if (errorcode == ErrorCode.Success)
                {
                    errorcode = TestServiceExecutor.Execute((client) =>
                    {
                        client.GetProjectList(node.RefID, out testList);
                    });
                }

                if (errorcode == ErrorCode.Success && testList != null && testList.Count > 0)
                {
                    childNodes.AddRange(testList);

                    foreach (TestNode test in testList)
                    {
                        // The checks run in order: a handler for the type wins, then type 4
                        // becomes a project item, and any other type becomes a test item.
                        if (NodeHandlerFactory.GetHandler(test.Type) != null)
                        {
                            children.Add(new CustomItemDataModel(test, this));
                        }
                        else if (test.Type == 4)
                        {
                            children.Add(new ProjectItemDataModel(test, this));
                        }
                        else
                        {
                            children.Add(new TestItemDataModel(test, this));
                        }
                    }
                }

                if (testList != null)
                    nodeList.RemoveAll(n => testList.Exists(test => test.RefID == n.RefID));

                // Handle other kind of child nodes that satisfy conditions above and is not expected in NavigationControl,
                // so that those child nodes will be added to NavigationControl as CustomItemDataModel.
                foreach (Node subNode in nodeList)
                {
                    // A leftover node with no handler for its type gets no entry in either list.
                    if (NodeHandlerFactory.GetHandler(subNode.Type) != null)
                    {
                        children.Add(new CustomItemDataModel(subNode, this));
                        childNodes.Add(subNode);
                    }
                }
            }
        }
    }
}
