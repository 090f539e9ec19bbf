/*
 * Delegate type that takes one node and returns yes or no.
 */
using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    public delegate bool CanDropNodeHandler(Node node);
}
