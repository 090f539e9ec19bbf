/*
 * Builds the list of users shown by WorkPanelUserList: one UserInfo per sub-node, in the given
 * order, in an observable collection that the grid binds to.
 */
using MelviRix.Test.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Panel
{
    class WorkPanelUserListDataModel : WorkPanelDataModel
    {
        public ObservableCollection<UserInfo> NodeListView { get; private set; }

        public WorkPanelUserListDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            NodeListView = new ObservableCollection<UserInfo>();
            // subNodes must not be null; an empty list gives an empty grid.
            foreach (var c in subNodes)
            {
                NodeListView.Add(new UserInfo(serverDataModel, c));
            }
        }
    }
}
