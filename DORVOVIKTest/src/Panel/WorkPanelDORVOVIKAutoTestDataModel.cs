/*
 * Work-panel data model that adds a typed view of its node and an owner name to
 * WorkPanelDataModel.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Test.Base;
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    class WorkPanelDORVOVIKAutoTestDataModel : WorkPanelDataModel
    {
        /// <summary>
        /// Returns null when the node is not a TestSetting, because it uses as.
        /// </summary>
        public TestSetting Setting
        {
            get { return this.Node as TestSetting; }
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string OwnerName { get; private set; }

        public WorkPanelDORVOVIKAutoTestDataModel(IServerDataModel serverDataModel, Node node,
            List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;
        }
    }
}
