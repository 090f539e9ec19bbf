/*
 * Adds a project's test setting, the owner's display name and the list of chosen test items to the
 * shared panel data model.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    class WorkPanelProjectDataModel : WorkPanelDataModel
    {
        public virtual TestSetting Setting { get; protected set; }
        public List<TestItem> SelectedTestItems { get; set; }
        public TestCategory SelectTestCategory { get; set; }

        public WorkPanelProjectDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, TestSetting setting, string ownerName)
            : base(serverDataModel, node, mode)
        {
            Setting = setting;
            OwnerName = ownerName;
            // Starts empty so callers can add items without a null check.
            SelectedTestItems = new List<TestItem>();
        }

        public string OwnerName { get; private set; }
    }
}
