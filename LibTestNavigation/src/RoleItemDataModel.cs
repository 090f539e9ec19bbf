/*
 * Leaf item for one role, with no loading or update logic; its base always receives false for lazy
 * loading.
 */
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class RoleItemDataModel : NavigationItemDataModel
    {
        public RoleItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        {
        }
    }
}
