/*
 * Tree item whose behaviour comes from a node handler that NodeHandlerFactory looks up from the
 * node's Type. The handler supplies the icon path and refetches the node on a matching reload. It
 * also supplies children: sub-folder nodes when its sub-folder type is positive, and other
 * sub-nodes when its sub-node type is positive, each wrapped as another custom item. The handler
 * is looked up again on every use rather than stored.
 */
using System;
using System.Collections.Generic;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class CustomItemDataModel : NavigationItemDataModel
    {
        public string NodeImagePath
        {
            get
            {
                // Without a handler for this type, the getter returns an empty path.
                INodeHandler handler = GetHandler();
                string nodeImagePath = "";
                if (handler != null)
                {
                    nodeImagePath = handler.GetNodeImageUri();
                }

                return nodeImagePath;
            }
        }

        public CustomItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, lazyLoadChildren, 2052)
        {
        }

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                INodeHandler handler = GetHandler();

                if (handler != null)
                {
                    // A null result from the handler leaves the node unchanged and raises no Name
                    // change.
                    Node newNode = handler.GetNode(nodeID);

                    if (newNode != null)
                    {
                        node = newNode;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        protected override void LoadChildren()
        {
            // The base loader runs first, so handler children are appended after anything it adds.
            base.LoadChildren();

            // Find node handler
            INodeHandler handler = GetHandler();

            // Load sub folders
            if (handler != null && handler.GetSubFolderType() > 0)
            {
                List<Node> subnodes = null;
                // Sub-folders are fetched by this node's RefID together with the handler's
                // sub-folder type. Both result groups go into childNodes and children in matching
                // order, with sub-folders first.
                subnodes = handler.GetSubFolderNodes(node.RefID, handler.GetSubFolderType());

                if (subnodes != null && subnodes.Count > 0)
                {
                    childNodes.AddRange(subnodes);
                    foreach (Node n in subnodes)
                    {
                        children.Add(new CustomItemDataModel(n, this));
                    }
                }
            }

            // Load other custom sub nodes
            if (handler != null && handler.GetSubNodeType() > 0)
            {
                List<Node> subnodes = null;
                subnodes = handler.GetSubNodes(node.RefID);
                
                if (subnodes != null && subnodes.Count > 0)
                {
                    childNodes.AddRange(subnodes);
                    foreach (Node n in subnodes)
                    {
                        children.Add(new CustomItemDataModel(n, this));
                    }
                }
            }
        }

        /// <summary>
        /// Follows the current node, so after UpdateDataModel swaps the node, a later call may
        /// return a different handler; callers treat null as no handler.
        /// </summary>
        protected INodeHandler GetHandler()
        {
            return NodeHandlerFactory.GetHandler(node.Type);
        }
    }
}
