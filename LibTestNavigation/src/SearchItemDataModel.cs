/*
 * Directory folder with no behaviour of its own; loading and reload come entirely from the
 * directory item.
 */
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class SearchItemDataModel : DirectoryItemDataModel
    {
        public SearchItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }
    }
}
