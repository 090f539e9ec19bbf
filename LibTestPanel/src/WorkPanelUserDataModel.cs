/*
 * Holds the user being edited and its owner's display name beside the base panel state for
 * WorkPanelUser, which passes the user object it holds during Setup.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelUser數據模型
    /// </summary>
    class WorkPanelUserDataModel : WorkPanelDataModel
    {
        public User UserProperty { get; private set; }
        public string OwnerName { get; private set; }

        public WorkPanelUserDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, User user, string ownerName)
            : base(serverDataModel, node, mode)
        {
            UserProperty = user;
            OwnerName = ownerName;
        }
    }

}
