/*
 * Builds the row collection for WorkPanelFolderList. Each sub-node passed in becomes one
 * FolderInfo that shares the same server data model, in the order given. The collection is created
 * once here and its setter is private, so later changes must go through the collection itself.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 文件夹列表数据处理类，对应服务端
    /// 从IServerDataModel类中获取数据
    /// </summary>
    public class WorkPanelFolderListDataModel:WorkPanelDataModel

    {
        /// 文件夹列表视图
        public ObservableCollection<FolderInfo> NodeListView { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverDataModel">サーバ側データ表示モデル上定義されたデータオブジェクト</param>
        /// <param name="node">対象となるのノードノードがオブジェクト</param>
        /// <param name="subNodes">対象となるのノートノードがサブノードリスト</param>
        /// <param name="mode">WorkPanelMode整理する</param>
        public WorkPanelFolderListDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            NodeListView = new ObservableCollection<FolderInfo>();
            // An empty subNodes list gives an empty collection, and a node listed twice produces
            // two rows.
            foreach (Node item in subNodes)
            {
                NodeListView.Add(new FolderInfo( serverDataModel,item));
            }

        }

    }
}
