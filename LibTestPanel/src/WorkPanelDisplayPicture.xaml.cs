/*
 * Shows a background picture loaded from Image\MainBackGround.jpg under the current working
 * directory. The panel accepts node type 1 in Work mode, and only while that file exists. Open,
 * Close and both Setup overloads do nothing, and CanClose and IsSupportedSubType always return
 * true. IsExistBackGroundPic is static so WorkPanelFolderList can turn down type 1 whenever this
 * panel will take it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.IO;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDisplayPicture.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelDisplayPicture : UserControl, IWorkPanel
    {
        /// 背景図ファイル名
        private static string bgPicFile = "MainBackGround.jpg";

        /// コンストラクター
        public WorkPanelDisplayPicture()
        {
            InitializeComponent();
            
            // The picture is set only when the file exists; otherwise picBg.Source is left
            // unchanged.
            if (IsExistBackGroundPic()) 
            {
                // The path is built from Environment.CurrentDirectory at construction time, so it
                // follows the process working directory rather than the assembly location.
                picBg.Source = new BitmapImage(new Uri(Environment.CurrentDirectory + "\\Image\\" + bgPicFile, UriKind.Absolute));
            }
        }

        /// <summary>
        /// 画面Closeする
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// IOワークフォルダ表示画面に対して対応開するノートがタイプを確認する
        /// </summary>
        /// <param name="nodeType">対応どちらかノードがタイプ　</param>
        /// <returns>対応できるかどうか</returns>
        public bool IsSupportedNodeType(Int64 nodeType)
        {
            // Both conditions must hold. The file is checked on every call, so once the file is
            // gone this panel stops accepting type 1.
            return (nodeType == 1) && IsExistBackGroundPic();
        }

        /// <summary>
        /// IOワークフォルダ表示画面に対して対応開するノートがパネソードがを確認する
        /// </summary>
        /// <param name="mode">対応どちらかノードがタイプ　</param>
        /// <returns>対応できるかどうか</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return ( mode == WorkPanelMode.Work );
        }

        /// <summary>
        /// Workフォルダ表示画面をOpenする
        /// </summary>
        public void Open()
        {} 

        /// <summary>
        /// サーバ側上なのデータ表示モデルと加工したノードをオブジェクト初期化処理
        /// </summary>
        /// <param name="node">対象となるのノートがオブジェクト</param>
        /// <param name="subNodes">対象となるのノードがサブノードリスト</param>
        /// <param name="mode">WorkPanelModeを整理する</param>
        public void Setup(Test.Base.Node node, List<Test.Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {}

        /// <summary>
        /// サーバ側上なのデータ表示モデルと加工したノードをオブジェクト初期化処理
        /// </summary>
        /// <param name="serverDataModel">サーバ側データ表示モデル上定義されたデータオブジェクト</param>
        /// <param name="node">対象となるのノートがオブジェクト</param>
        /// <param name="subNodes">対象となるのノードがサブノードリスト</param>
        /// <param name="mode">WorkPanelModeを整理する</param>
        public void Setup(IServerDataModel serverDataModel, Test.Base.Node node, List<Test.Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {}

        public bool IsSupportedSubType(string subType)
        {
            return true;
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
        /// 判断背景图片文件是否存在
        /// </summary>
        /// <returns>true:存在，false:不存在</returns>
        public static bool IsExistBackGroundPic()
        {
            // Uses the same path as the constructor. WorkPanelFolderList opens type 1 only when
            // this returns false, so the two panels depend on this single check.
            return File.Exists(Environment.CurrentDirectory + "\\Image\\" + bgPicFile);
        }
    }
}
