/*
 * Delegate type for a yes-or-no check on a single node.
 */
using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    public delegate bool CanChangeNodeHandler(Node node);
}
