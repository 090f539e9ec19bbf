/*
 * Leaf item for one user, with no loading or update logic; its base always receives false for lazy
 * loading.
 */
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class UserItemDataModel : NavigationItemDataModel
    {
        public UserItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        {
        }
    }
}
