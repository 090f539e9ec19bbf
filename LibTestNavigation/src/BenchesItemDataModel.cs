/*
 * Folder of benches. It first runs the directory loader, which adds sub-directories, projects and
 * custom nodes, then appends each bench from the service's bench list as a bench child, so benches
 * follow the directory children.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class BenchesItemDataModel : DirectoryItemDataModel
    {
        public BenchesItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            ObservableCollection<BenchSetting> benchList = null;
            TestServiceExecutor.Execute((client) =>
            {
                client.GetBenchList(out benchList);
            });

            if (benchList != null && benchList.Count > 0)
            {
                // childNodes and children receive the benches in the same order.
                childNodes.AddRange(benchList);
                foreach (Node bench in benchList)
                    children.Add(new BenchItemDataModel(bench, this));
            }
        }
    }
}
