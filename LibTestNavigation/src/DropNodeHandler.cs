using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    public delegate void DropNodeHandler(Node srcNode, Node srcParentNode, Node dstNode, Node dstParentNode, ItemDropActions action);

    /// <summary>
    /// What a drop does: nothing, reorder among siblings, or move a project to a new parent.
    /// </summary>
    public enum ItemDropActions
    {
        None,
        ChangeOrder,
        ChangeProjectParent,
        /// <summary>The client (008) handles a copy drop through the server's CopyNode; CheckDropTarget never returns it (a drag is always a move).</summary>
        Copy,
    }
}
