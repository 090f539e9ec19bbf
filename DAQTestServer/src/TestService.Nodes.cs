using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Folders and tree nodes. A node's own id is its RefID; the ID of a node handed out here is
    /// the id of the item that the node stands for (folder, project or test, device, bench, user,
    /// role), which the client passes back to the item operations.
    /// </summary>
    public partial class TestService
    {
        #region Folders
        public ErrorCode GetDirectoryList(Guid sessionID, long parentID, long lcid, out List<TestDirectory> list)
        {
            List<TestDirectory> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBDirectory.GetItems(context, parentID, out result, lcid);
                // Null folders are dropped before the list is handed out.
                result.RemoveAll(d => d == null);
                return ErrorCode.Success;
            });
            list = result;
            return code;
        }

        public ErrorCode GetDirectory(Guid sessionID, long id, long lcid, out TestDirectory directory)
        {
            TestDirectory result = null;
            ErrorCode code = Run(sessionID, context => Found(DBDirectory.GetItem(context, id, out result, lcid)));
            directory = result;
            return code;
        }

        public ErrorCode GetDirectoryByNodeID(Guid sessionID, long nodeID, out TestDirectory directory)
        {
            TestDirectory result = null;
            ErrorCode code = Run(sessionID, context => Found(DBDirectory.GetItemByNodeID(context, nodeID, out result)));
            directory = result;
            return code;
        }

        public ErrorCode AddDirectory(Guid sessionID, TestDirectory directory, out long addedID)
        {
            long id = -1;
            ErrorCode code = Run(sessionID, context => Added(DBDirectory.Add(context, directory, out id)));
            addedID = id;
            return code;
        }

        public ErrorCode UpdateDirectory(Guid sessionID, TestDirectory directory)
        {
            return Run(sessionID, context => Saved(DBDirectory.Update(context, directory)));
        }

        /// <summary>
        /// Deletes the folder with what it holds; a running test in it keeps it
        /// (DirectoryIsNotEmpty).
        /// </summary>
        public ErrorCode DeleteDirectory(Guid sessionID, long id)
        {
            return Run(sessionID, context =>
            {
                TestDirectory directory;
                if (!DBDirectory.GetItem(context, id, out directory))
                {
                    return ErrorCode.NodeNotFound;
                }
                // The folder is looked up first, so a missing one gives NodeNotFound instead of a
                // delete result.
                return DeleteResult(DBDirectory.Delete(context, id, config.DataFolder), ErrorCode.DirectoryIsNotEmpty);
            });
        }

        /// <summary>
        /// Any result other than Finished or Stopped counts as DBSaveFailed.
        /// </summary>
        private static ErrorCode DeleteResult(DBDeleteResult result, ErrorCode whenStopped)
        {
            switch (result)
            {
                case DBDeleteResult.Finished:
                    return ErrorCode.Success;
                case DBDeleteResult.Stopped:
                    return whenStopped;
                default:
                    return ErrorCode.DBSaveFailed;
            }
        }
        #endregion

        #region Nodes
        public ErrorCode GetSubNodes(Guid sessionID, long parentID, out List<Node> nodes)
        {
            List<Node> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBNode.GetItems(context, parentID, out result);
                // ID becomes the item's id, or -1 for a node with no item.
                result.ForEach(n => n.ID = FindItemID(context, n.RefID, n.Type));
                return ErrorCode.Success;
            });
            nodes = result;
            return code;
        }

        /// <summary>
        /// The children of type type (0: of any type) of the node of id, which is an item's id or a
        /// node's own id; with recursive, all descendants.
        /// </summary>
        public ErrorCode GetNodeChildren(Guid sessionID, long id, long type, bool recursive, out List<Node> nodes)
        {
            List<Node> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                // An id that is both a node's own id and an item's id is always taken as the node
                // id.
                long nodeID = FindNodeID(context, id);
                if (nodeID <= 0)
                {
                    return ErrorCode.NodeNotFound;
                }
                result = new List<Node>();
                AddChildren(context, nodeID, type, recursive, result);
                return ErrorCode.Success;
            });
            nodes = result;
            return code;
        }

        private void AddChildren(ConfigdataEntities context, long nodeID, long type, bool recursive, List<Node> result)
        {
            List<Node> children;
            DBNode.GetItems(context, nodeID, out children);
            foreach (Node child in children)
            {
                // The type filter limits only what is returned. Recursion goes through every
                // child, so matches below a node of another type are still found.
                if (type <= 0 || child.Type == type)
                {
                    child.ID = FindItemID(context, child.RefID, child.Type);
                    result.Add(child);
                }
                if (recursive)
                {
                    AddChildren(context, child.RefID, type, true, result);
                }
            }
        }

        public ErrorCode GetNode(Guid sessionID, long nodeID, long lcid, out Node node)
        {
            Node result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                result = LoadNode(context, nodeID, lcid);
                return Found(result != null);
            });
            node = result;
            return code;
        }

        /// <summary>The node nodeID when it is of type type (any type for a type not above 0).</summary>
        public ErrorCode FindNodeByRefID(Guid sessionID, long refID, NodeType type, out Node node)
        {
            Node result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                result = LoadNode(context, refID, 2052);
                // A type of 0 or below accepts any node.
                if (result != null && (long)type > 0 && result.Type != (long)type)
                {
                    result = null;
                }
                return Found(result != null);
            });
            node = result;
            return code;
        }

        public ErrorCode GetParentNode(Guid sessionID, Node node, out Node parent)
        {
            Node result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                // A ParentID of 0 or below means no parent, which gives NodeNotFound.
                result = node != null && node.ParentID > 0 ? LoadNode(context, node.ParentID, 2052) : null;
                return Found(result != null);
            });
            parent = result;
            return code;
        }

        /// <summary>Stores the node fields (name, order, parent, owner, visibility) of the node node.RefID.</summary>
        public ErrorCode UpdateNode(Guid sessionID, Node node)
        {
            return Run(sessionID, context =>
            {
                // Checked first, so a missing node gives NodeNotFound rather than DBSaveFailed.
                if (LoadNode(context, node.RefID, 2052) == null)
                {
                    return ErrorCode.NodeNotFound;
                }
                return Saved(DBNode.Update(context, node));
            });
        }

        /// <summary>
        /// Nodes under the same parent: src takes dst's place in their order (the navigator's
        /// ChangeOrder). Else src moves under dst (ChangeProjectParent).
        /// </summary>
        public ErrorCode MoveNode(Guid sessionID, Node src, Node dst, out bool updated)
        {
            bool result = false;
            ErrorCode code = Run(sessionID, context =>
            {
                // Nodes are reloaded by RefID; the other fields of src and dst are not used.
                Node source = LoadNode(context, src.RefID, 2052);
                Node target = LoadNode(context, dst.RefID, 2052);
                // Moving a node onto itself also gives NodeNotFound.
                if (source == null || target == null || source.RefID == target.RefID)
                {
                    return ErrorCode.NodeNotFound;
                }

                // The set of order numbers stays the same and is handed out again in the new
                // order; only nodes whose number changes are written. With A,B,C,D at 10,20,30,40,
                // moving D onto B gives A10,D20,B30,C40; moving A onto C gives B10,A20,C30,D40.
                // src always ends just before dst.
                if (source.ParentID == target.ParentID)
                {
                    List<Node> siblings;
                    DBNode.GetItems(context, source.ParentID, out siblings);
                    List<long> orderNos = siblings.Select(n => n.OrderNo).ToList();
                    Node moved = siblings.First(n => n.RefID == source.RefID);
                    siblings.Remove(moved);
                    // The index is taken after src is removed, so src lands before dst in both
                    // directions.
                    siblings.Insert(siblings.FindIndex(n => n.RefID == target.RefID), moved);
                    for (int i = 0; i < siblings.Count; i++)
                    {
                        if (siblings[i].OrderNo != orderNos[i])
                        {
                            siblings[i].OrderNo = orderNos[i];
                            if (!DBNode.Update(context, siblings[i]))
                            {
                                return ErrorCode.DBSaveFailed;
                            }
                        }
                    }
                }
                else
                {
                    // The node moves under target; dst's own parent is not used.
                    source.ParentID = target.RefID;
                    source.ParentType = target.Type;
                    if (!DBNode.Update(context, source))
                    {
                        return ErrorCode.DBSaveFailed;
                    }
                }
                result = true;
                return ErrorCode.Success;
            });
            updated = result;
            return code;
        }

        /// <summary>
        /// Copies the folder, project or test srcID, with the folders, projects and tests in it,
        /// under the folder or project dstID. Copied tests have not run.
        /// </summary>
        public ErrorCode CopyNode(Guid sessionID, NodeType srcType, long srcID, NodeType dstType, long dstID)
        {
            return Run(sessionID, context =>
            {
                // dstID may be an item's id or a node's own id.
                long dstNodeID = FindNodeID(context, dstID);
                if (dstNodeID <= 0)
                {
                    return ErrorCode.NodeNotFound;
                }
                // dstType is stored as the parent type as given.
                return CopyItem(context, srcType, srcID, dstNodeID, (long)dstType);
            });
        }

        private ErrorCode CopyItem(ConfigdataEntities context, NodeType type, long id, long parentNodeID, long parentType)
        {
            // Projects and tests go through DBTest; every other type is copied as a folder.
            if (type == NodeType.Project || type == NodeType.TempupProject || type == NodeType.Test)
            {
                TestSetting setting;
                if (!DBTest.GetItem(context, id, out setting))
                {
                    return ErrorCode.NodeNotFound;
                }
                List<TestNode> tests;
                // Listed before Add, while setting.RefID is still the source node.
                DBTest.GetTestItems(context, setting.RefID, out tests);

                setting.ID = -1;
                setting.ParentID = parentNodeID;
                setting.ParentType = parentType;
                // The copy gets new times and no run state.
                setting.CreateTime = setting.UpdateTime = DateTime.Now;
                setting.Status = TestRunStatus.None;
                setting.StartTime = setting.EndTime = DateTime.MinValue;
                long newID;
                if (!DBTest.Add(context, setting, out newID))
                {
                    return ErrorCode.SERVER_ADD_NODE_FAILED;
                }
                return CopyItems(context, tests.Select(t => (Node)t), setting.RefID, setting.Type);
            }

            TestDirectory directory;
            if (!DBDirectory.GetItem(context, id, out directory))
            {
                return ErrorCode.NodeNotFound;
            }
            // Both child lists are read before the copy is added, so copying a folder into its own
            // subtree does not copy the copy.
            List<TestDirectory> folders;
            DBDirectory.GetItems(context, directory.RefID, out folders);
            List<TestNode> projects;
            DBTest.GetProjectItems(context, directory.RefID, out projects);

            TestDirectory copy = directory.CloneDirectory();
            copy.ParentID = parentNodeID;
            copy.ParentType = parentType;
            copy.CreateTime = copy.UpdateTime = DateTime.Now;
            long newDirectoryID;
            if (!DBDirectory.Add(context, copy, out newDirectoryID))
            {
                return ErrorCode.SERVER_ADD_NODE_FAILED;
            }
            // Subfolders are copied before projects, and null folders are skipped.
            return CopyItems(context, folders.Where(f => f != null).Select(f => (Node)f).Concat(projects), copy.RefID, copy.Type);
        }

        private ErrorCode CopyItems(ConfigdataEntities context, IEnumerable<Node> items, long parentNodeID, long parentType)
        {
            foreach (Node item in items.ToList())
            {
                // item.ID here is the child item's id, which CopyItem looks up.
                ErrorCode code = CopyItem(context, (NodeType)item.Type, item.ID, parentNodeID, parentType);
                if (code != ErrorCode.Success)
                {
                    return code;
                }
            }
            return ErrorCode.Success;
        }

        /// <summary>The node nodeID with ID set to its item's id; null when there is no such node.</summary>
        private static Node LoadNode(ConfigdataEntities context, long nodeID, long lcid)
        {
            Node node = new Node();
            if (!DBNode.GetItem(context, nodeID, node, lcid))
            {
                return null;
            }
            node.ID = FindItemID(context, node.RefID, node.Type);
            return node;
        }

        /// <summary>The id of the item that the node stands for, -1 for a node with no item.</summary>
        private static long FindItemID(ConfigdataEntities context, long nodeID, long type)
        {
            long id;
            using (new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                switch ((NodeType)type)
                {
                    case NodeType.Project:
                    case NodeType.TempupProject:
                    case NodeType.Test:
                        // FirstOrDefault gives 0 when no row matches; the return maps that to -1.
                        id = context.TBTest.Where(t => t.nodeId == nodeID).Select(t => t.id).FirstOrDefault();
                        break;
                    case NodeType.Device:
                        id = context.TBDevice.Where(t => t.nodeId == nodeID).Select(t => t.id).FirstOrDefault();
                        break;
                    case NodeType.Bench:
                        id = context.TBBench.Where(t => t.nodeId == nodeID).Select(t => t.id).FirstOrDefault();
                        break;
                    case NodeType.User:
                        id = context.TBUser.Where(t => t.nodeId == nodeID).Select(t => t.id).FirstOrDefault();
                        break;
                    case NodeType.Role:
                        id = context.TBRole.Where(t => t.nodeId == nodeID).Select(t => t.id).FirstOrDefault();
                        break;
                    // Any other type, folder types included, is looked up as a folder.
                    default:
                        id = context.TBDirectory.Where(t => t.nodeId == nodeID).Select(t => t.id).FirstOrDefault();
                        break;
                }
            }
            return id > 0 ? id : -1;
        }

        /// <summary>The node id of id, a node's own id or an item's id; -1 when neither.</summary>
        private static long FindNodeID(ConfigdataEntities context, long id)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                // A node's own id is checked first.
                if (context.TBNode.Any(n => n.id == id))
                {
                    return id;
                }
                // Item tables are tried in the order test, folder, device, bench, user, role. The
                // first hit wins, so an id present in two tables resolves to the earlier one.
                long nodeID = context.TBTest.Where(t => t.id == id).Select(t => t.nodeId).FirstOrDefault();
                if (nodeID <= 0) nodeID = context.TBDirectory.Where(t => t.id == id).Select(t => t.nodeId).FirstOrDefault();
                if (nodeID <= 0) nodeID = context.TBDevice.Where(t => t.id == id).Select(t => t.nodeId).FirstOrDefault();
                if (nodeID <= 0) nodeID = context.TBBench.Where(t => t.id == id).Select(t => t.nodeId).FirstOrDefault();
                if (nodeID <= 0) nodeID = context.TBUser.Where(t => t.id == id).Select(t => t.nodeId).FirstOrDefault();
                if (nodeID <= 0) nodeID = context.TBRole.Where(t => t.id == id).Select(t => t.nodeId).FirstOrDefault();
                return nodeID > 0 ? nodeID : -1;
            }
        }
        #endregion
    }
}
