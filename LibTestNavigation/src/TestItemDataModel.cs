/*
 * Tree leaf for one test, whose icon reflects the run status packed into Status. UpdateDataModel
 * replaces the whole node on a reload request. ReloadDataModel instead copies Status, StartTime
 * and EndTime into the existing node and raises NodeImage changed, so the icon refreshes without
 * swapping the node. Both accept a request whose type is this node's Type or 17, as long as the ID
 * matches.
 */
using System.Windows;
using System.Windows.Media;

using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class TestItemDataModel : NavigationItemDataModel
    {
        public TestItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        {
        }

        public ImageSource NodeImage
        {
            get
            {
                TestNode test = node as TestNode;
                ImageSource img;

                // The low four bits of Status hold the run state, and the next four bits are
                // compared with TestPausing. For example, a low nibble of Finished with a high
                // nibble of TestPausing shows the pause icon, while Finished with any other high
                // nibble shows the done icon.
                if (((int)test.Status & 0x0F) == (int)TestRunStatus.Running)
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_run_16_100"]).ImageSource;
                }
                else if (((int)test.Status & 0x0F) == (int)TestRunStatus.Finished
                      && ((int)test.Status & 0xF0) == (int)TestRunStatus.TestPausing)
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_pause_16_100"]).ImageSource;
                }
                else if (((int)test.Status & 0x0F) == (int)TestRunStatus.Finished)
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_done_16_100"]).ImageSource;
                }
                else if (((int)test.Status & 0x0F) == (int)TestRunStatus.Abnormal)
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_abnormal_16_100"]).ImageSource;
                }
                else
                {
                    // Any low-nibble state not listed above gets the default test icon.
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_16_100"]).ImageSource;
                }
                
                return img;
            }
        }

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            // Instead of IsMatched, this check also accepts request type 17 when the ID matches.
            if (((node.Type == nodeType || 17 == nodeType) 
                    && node.ID == nodeID) 
                    && reload)
            {
                TestNode test = null;
                TestServiceExecutor.Execute((client) =>
                {
                    client.GetTestNode(node.ID, out test);
                });

                if (test != null)
                    node = test;

                OnPropertyChanged(nameof(Name));
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        public override void ReloadDataModel(long nodeType, long nodeID)
        {
            if (node.Type == nodeType || 17 == nodeType)
            {
                if (node.ID == nodeID)
                {
                    TestNode test = null;
                    ErrorCode errcode = TestServiceExecutor.Execute((client) =>
                    {
                        client.GetTestNode(node.ID, out test);
                    });

                    // Only the run-state fields are copied, so the node keeps its identity and all
                    // its other properties.
                    if (errcode == ErrorCode.Success && test != null)
                    {
                        (node as TestNode).Status = test.Status;
                        (node as TestNode).StartTime = test.StartTime;
                        (node as TestNode).EndTime = test.EndTime;
                        OnPropertyChanged(nameof(NodeImage));
                    }
                }
            }

            base.ReloadDataModel(nodeType, nodeID);
        }
    }
}
