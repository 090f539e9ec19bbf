/*
 * Data model for the drift-analysis test panel; it adds the owner's display name to the base model
 * and exposes the node cast to TestSetting, which is null when the node is not one.
 */
using System.Collections.Generic;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    class WorkPanelDriftAnalysisTestDataModel : WorkPanelDataModel
    {
        public TestSetting Setting
        {
            get { return Node as TestSetting; }
        }

        public string OwnerName { get; private set; }

        public WorkPanelDriftAnalysisTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;
        }
    }
}
