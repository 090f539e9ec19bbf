/*
 * Holds a folder node's view state for WorkPanelFolder. Setting exposes the node as a
 * TestDirectory, or null when the node is another type, and OwnerName keeps the name that Setup
 * resolved.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// フォルダワークパネルデータモデルです。
    /// </summary>
    class WorkPanelFolderDataModel : WorkPanelDataModel
    {
        // フォルダ設定
        public TestDirectory Setting { get { return Node as TestDirectory; } }

        /// Owner名
        public string OwnerName { get; private set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverDataModel">サーバ側データ表示モデル</param>
        public WorkPanelFolderDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            // Set once here; the private setter keeps it from being changed from outside.
            OwnerName = ownerName;
        }
    }
}
