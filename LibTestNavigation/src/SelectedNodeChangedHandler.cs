/*
 * Delegate type taking a node, its sub-node list and an earlier node.
 */
using System.Collections.Generic;
using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    public delegate void SelectedNodeChangedHandler(Node node, 
            List<Node> subNodes,
            Node preSelectedNode);
}
