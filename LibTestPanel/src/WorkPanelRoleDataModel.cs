/*
 * Adds the role being edited and its owner's name to the shared panel data model; both are set
 * once in the constructor and can't be changed afterwards.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    class WorkPanelRoleDataModel : WorkPanelDataModel
    {
        public WorkPanelRoleDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, Role role, string ownerName)
            : base(serverDataModel, node, mode)
        {
            RoleProperty = role;
            OwnerName = ownerName;
        }
        public Role RoleProperty { get; private set; }
        public string OwnerName { get; private set; }
    }
}
