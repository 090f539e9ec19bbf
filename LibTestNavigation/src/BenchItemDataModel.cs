/*
 * Tree leaf for one bench. On a matching reload request it refetches the bench from the test
 * service by ID, swaps it in as the node when one comes back, and raises Name changed before
 * passing the request to the base.
 */
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class BenchItemDataModel : NavigationItemDataModel
    {
        public BenchItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        {
        }

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                BenchSetting bench = null;
                TestServiceExecutor.Execute((client) =>
                {
                    client.GetBench(node.ID, out bench);
                });

                // A null result leaves the old node in place, but Name changed is still raised.
                if (bench != null)
                    node = bench;

                OnPropertyChanged(nameof(Name));
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }
    }
}
