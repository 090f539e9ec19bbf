using System.Collections.Generic;

using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Description:
    ///     WorkPanelBenchの画面で扱うデータモデル
    /// </summary>
    class WorkPanelBenchDataModel : WorkPanelDataModel
    {
        // benchSetting をプロパティで宣言
        public BenchSetting benchSetting { get; private set; }
        /// <summary>
        /// Owner name is looked up at setup so the screen does not need the user list to show it.
        /// </summary>
        public string OwnerName { get; private set; }
        /// <summary>
        /// 画面コンストラクタ
        /// </summary>
        /// <param name="serverDataModel">サーバのデータモデル</param>
        /// <param name="node">編集中ノード情報</param>
        /// <param name="subNodes">配下ノードリスト</param>
        /// <param name="mode">本データを送信後の画面モード</param>
        /// <param name="ownerName">所有者名</param>
        public WorkPanelBenchDataModel(IServerDataModel serverDataModel,
            Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            this.OwnerName = ownerName;
        }
    }
}
