/*
 * Edits a folder node's access list. Setup builds and binds a WorkPanelFolderDataModel with the
 * owner's name, and Open splits the server's non-admin users into two lists. The four move buttons
 * shift users between those lists. OnSave writes the allowed user IDs into the node and sends it
 * to the server as an add or an update, depending on the panel mode. Setup must run before Open or
 * OnSave, since both read dataModel. The two lists are owned by this control and are the grids'
 * ItemsSource, so moves show up at once; the panel event handler is told only of a successful
 * save.
 */
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;
using MelviRix.TestServer;
using MelviRix.Log;
using System.Reflection;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelFolder.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelFolder : UserControl, IWorkPanel
    {
        /// データモデル
        WorkPanelFolderDataModel dataModel;
        /// 画面事件処理
        PanelEventHandler panelEvent;
        /// アクセス可能ユーザー
        ObservableCollection<User> accessUsers = new ObservableCollection<User>();
        /// アクセス不可能ユーザー
        ObservableCollection<User> noAccessUsers = new ObservableCollection<User>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WorkPanelFolder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 保存ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // ノード設定構築
            this.dataModel.Setting.AccessableUserIDs.Clear();
            // AccessableUserIDs was cleared first, so the saved list is exactly the users now in
            // accessUsers. Admin users never enter accessUsers, so no admin ID is written.
            foreach (var user in accessUsers)
            {
                this.dataModel.Setting.AccessableUserIDs.Add(user.ID);
            }

            // 追加済ID
            long id = -1;
            // The node itself is sent, since Setting is the same node cast to TestDirectory. In
            // any mode other than Create or Edit the lambda makes no call.
            ErrorCode err = TestServiceExecutor.Execute(client =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // サーバ側へ追加
                    client.AddDirectory(this.dataModel.Node as TestDirectory, out id);
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    // サーバ側を更新
                    client.UpdateDirectory(this.dataModel.Node as TestDirectory);
                }
            });
            // Only a successful call raises an event. For Create, the server's new ID is written
            // into the node before CreateSave hands that node on.
            if (err == ErrorCode.NO_ERROR)
            {
                // 画面イベント
                if (panelEvent != null)
                {
                    // フォルダを作成の場合
                    if (this.dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        // 追加済ノードのIDを設定
                        this.dataModel.Node.ID = id;

                        // 画面イベント
                        this.panelEvent(this, WorkPanelEventType.CreateSave, this.dataModel.Node);
                    }
                    else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        // EditSave carries no node, unlike CreateSave.
                        this.panelEvent(this, WorkPanelEventType.EditSave, null);
                    }
                }
            }
            else
            {
                // Errors go to a dialog over the main window with this control's Name. The node
                // keeps the ID list already changed above.
                MessageDialog.ShowError(Application.Current.MainWindow, err, this.Name);
            }
        }

        /// <summary>
        /// 閉じるボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            // The close is only reported; the control itself takes no other action.
            if (panelEvent != null)
            {
                // 画面イベント
                panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        /// <summary>
        /// 追加ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSingleRToL_Click(object sender, RoutedEventArgs e)
        {
            // Selected items are copied first because moving them removes them from noAccessUsers,
            // the grid's source, which also changes SelectedItems during the loop.
            var selectedUsers = new ObservableCollection<User>();
            var selCnt = dgUserWithoutPermission.SelectedItems.Count;
            for (int i = 0; i < selCnt; i++)
            {
                selectedUsers.Add(dgUserWithoutPermission.SelectedItems[i] as User);
            }
            foreach (var item in selectedUsers)
            {
                accessUsers.Add(item);
                noAccessUsers.Remove(item);
            }
        }

        /// <summary>
        /// 単一削除ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSingleLToR_Click(object sender, RoutedEventArgs e)
        {
            // Same copy-then-move as the add button, in the opposite direction.
            var selectedUsers = new ObservableCollection<User>();
            var selCnt = dgUserWithPermission.SelectedItems.Count;
            for (int i = 0; i < selCnt; i++)
            {
                selectedUsers.Add(dgUserWithPermission.SelectedItems[i] as User);
            }
            foreach (var item in selectedUsers)
            {
                noAccessUsers.Add(item);
                accessUsers.Remove(item);
            }
        }

        /// <summary>
        /// 全削除ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAllLToR_Click(object sender, RoutedEventArgs e)
        {
            //“アクセス可”のユーザーを一覧から削除し、“アクセス不可”のユーザー一覧に移動する
            foreach (var item in accessUsers)
            {
                // Every user is appended to noAccessUsers in order, then accessUsers is emptied in
                // one call, because removing inside the foreach would break the enumeration.
                noAccessUsers.Add(item);
            }
            accessUsers.Clear();
        }

        /// <summary>
        /// 全追加ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAllRToL_Click(object sender, RoutedEventArgs e)
        {
            // “アクセス不可”のユーザーを一覧から削除し、“アクセス可”のユーザー一覧に移動する
            foreach (var item in noAccessUsers)
            {
                // Mirror of the remove-all handler: users are appended first, then the source list
                // is cleared.
                accessUsers.Add(item);
            }
            noAccessUsers.Clear();
        }

        /// <summary>
        /// 変更が発生する
        /// </summary>
        /// <param name="sender">変更対象のオブジェクト</param>
        /// <param name="e">TextChangedによって実施待機している編集情報</param>
        private void tbFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            //フォルダ名が入力されていない場合、フォルダ作成画面の決断ボタンを使用できません。
            btnOK.IsEnabled = (this.tbFolder.Text.Length != 0);
        }
        /// <summary>
        /// Workフォルダ表示画面をOpenする
        /// </summary>
        public void Open()
        {
            // フォルダの権限情報を取得する
            this.accessUsers.Clear();
            // Both lists are rebuilt from the full user list on each Open, so unsaved moves are
            // discarded. Admin users go into neither list.
            this.noAccessUsers.Clear();
            foreach (var item in this.dataModel.ServerDataModel.UserList)
            {
                if (!item.IsAdmin)
                {
                    // A user is placed as allowed when its ID is in the folder's
                    // AccessableUserIDs, and otherwise in the list without access.
                    if (this.dataModel.Setting.AccessableUserIDs.Contains(item.ID))
                    {
                        accessUsers.Add(item);
                    }
                    else
                    {
                        noAccessUsers.Add(item);
                    }
                }
            }

            // リソースからユーザ名を置き換える
            ChangeAllUserDispName();

            // ユーザリスト
            this.dgUserWithPermission.ItemsSource = accessUsers;
            this.dgUserWithoutPermission.ItemsSource = noAccessUsers;

        }

        /// <summary>
        /// サーバ側上なのデータ表示モデルと加工したノードをオブジェクト初期化処理
        /// </summary>
        /// <param name="serverDataModel">サーバ側データ表示モデル上定義されたデータオブジェクト</param>
        /// <param name="node">対象となるのノートがオブジェクト</param>
        /// <param name="subNodes">対象となるのノードがサブノードリスト</param>
        /// <param name="mode">WorkPanelModeを整理する</param>
        public void Setup(IServerDataModel serverDataModel, Test.Base.Node node, List<Test.Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // The owner name stays empty when the node is not a TestDirectory; otherwise it is
            // looked up from the owner ID.
            string ownerName = "";
            if (node is TestDirectory)
            {
                long ownerID = (node as TestDirectory).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            // The data model becomes the DataContext, so the control's bindings resolve against
            // its Setting and OwnerName.
            this.dataModel = new WorkPanelFolderDataModel(serverDataModel, node, subNodes, mode, ownerName);
            // May be null; every place that raises a panel event checks for null first.
            this.panelEvent = panelEvent;
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// 処理結果
        /// </summary>
        /// <param name="nodeType">IOワークフォルダ表示画面に対して対応開するノートがタイプ</param>
        /// <returns>対応できるかどうか</returns>
        public bool IsSupportedNodeType(Int64 nodeType)
        {
            // Only node type 3 opens this panel, and only in Create, Edit or View mode.
            return (nodeType == 3) ;
        }

        /// <summary>
        /// IOワークフォルダ表示画面に対して対応開するノートがパネソードがを確認する
        /// </summary>
        /// <param name="mode">対応どちらかノードがタイプ </param>
        /// <returns>対応できるかどうか</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return ( mode == WorkPanelMode.Create ||  mode == WorkPanelMode.Edit || mode == WorkPanelMode.View );
        }

        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        /// <summary>
        /// 画面Closeする
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// 可以关闭当前的工作页面
        /// </summary>
        /// <returns>关闭工作页面的可能性</returns>
        public bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// 将“アクセス可”和“アクセス不可”中的所有人员替换为“Allユーザー”
        /// </summary>
        private void ChangeAllUserDispName()
        {
            // The display string is read by name from the Resource resources of this assembly. Any
            // user in either list whose ID equals User.AllUserID gets it as its Name.
            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            for (int i = 0; i < accessUsers.Count; i++)
			{
                if (accessUsers[i].ID == User.AllUserID)
                {
                    // The User objects in these lists are the same objects as in the server's
                    // UserList, so the new Name is set on them as well.
                    accessUsers[i].Name = rm.GetString("IDS_ChineseAllUser");
                }
			}
            for (int i = 0; i < noAccessUsers.Count; i++)
            {
                if (noAccessUsers[i].ID == User.AllUserID)
                {
                    noAccessUsers[i].Name = rm.GetString("IDS_ChineseAllUser");
                }
            }
        }
    }
}
