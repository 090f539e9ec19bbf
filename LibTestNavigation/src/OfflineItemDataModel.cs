/*
 * Directory folder with no behaviour of its own; unlike its siblings, its constructor defaults
 * lazyLoadChildren to false.
 */
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class OfflineItemDataModel : DirectoryItemDataModel
    {
        public OfflineItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = false, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }
    }
}
