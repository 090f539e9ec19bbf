/*
 * Edits a bench, which is a named list of terminals where each terminal is bound to one device
 * channel taken from the server data model's device list. Setup must run first to build the data
 * model and store the event handler. Open then creates or loads the BenchSetting and fills three
 * collections: the devices in the combo box, the selected device's channels in the left grid, and
 * the bench's terminals in the right grid. The arrow buttons move channels into or out of the
 * terminal list, up to 200 terminals, and the increase buttons renumber terminal numbers or names.
 * OnSave copies the grid and text boxes back into the BenchSetting, sends it to the test service
 * as an add or an update, and reports the result through the panel event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Description:
    ///     测定器配置界面.
    /// </summary>
    public partial class WorkPanelBench : UserControl, IWorkPanel
    {
        // WPFのDataBindingで使用するデータモデルのインスタンス
        private WorkPanelBenchDataModel dataModel = null;

        /// <summary>
        /// Open replaces this with the server's device list. The combo box uses it as ItemsSource,
        /// so its SelectedIndex indexes straight into this list.
        /// </summary>
        private ObservableCollection<DeviceSetting> deviceSettings = new ObservableCollection<DeviceSetting>();

        /// <summary>
        /// Channels of the device chosen in the combo box, shown in dgChannels. The list is cleared
        /// and refilled on every selection change.
        /// </summary>
        private ObservableCollection<ChannelListViewItem> channelListView = new ObservableCollection<ChannelListViewItem>();

        /// <summary>
        /// Terminals of the bench being edited, shown in dgTerminalChannel. On save,
        /// ConvertFrameToData rebuilds benchSetting.Terminals from this list.
        /// </summary>
        private ObservableCollection<ChannelInfoSettingViewItem> channelInfoViewItem = new ObservableCollection<ChannelInfoSettingViewItem>();

        // 変更通知用
        private PanelEventHandler panelEvent = null;

        // 取得データ格納用
        private BenchSetting benchSetting = null;

        private DeviceSetting selectedDeviceSetting = null;

        public WorkPanelBench()
        {
            this.InitializeComponent();

            // Bound once here. Later code only clears and adds to this collection and never
            // assigns a new one, so the grid stays attached to it.
            this.dgTerminalChannel.ItemsSource = this.channelInfoViewItem;
        }

        private void datagridLostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Adds one terminal for each selected channel, numbered from the current terminal count:
        /// with 4 terminals the next one gets TE005 and Terminal005. A channel is not checked
        /// against the existing terminals, so adding it again creates a second terminal for it.
        /// </summary>
        private void btnSingleLToR_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<ChannelListViewItem> temp = new ObservableCollection<ChannelListViewItem>();

            int itemCount = this.dgChannels.SelectedItems.Count;

            for (int i = 0; i < itemCount; i++)
            {
                temp.Add((ChannelListViewItem)this.dgChannels.SelectedItems[i]);
            }

            foreach (ChannelListViewItem item in temp)
            {
                BenchTerminalSetting channelPara = new BenchTerminalSetting
                {
                    Channel = item.dcs,
                    TerminalNo = String.Format("TE{0:000}", this.channelInfoViewItem.Count + 1),
                    TerminalName = String.Format("Terminal{0:000}", this.channelInfoViewItem.Count + 1),
                    BenchID = -1,
                    ChID = item.dcs.ID,
                };

                // The limit is checked before each add, so the list stops at 200 terminals.
                // Terminals added earlier in this loop stay, and the rest of the selection is
                // dropped.
                if (channelInfoViewItem.Count >= 200)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.TEST_POINTS_OVER_LIMIT);
                    return;
                }

                // The device name comes from the combo box's current item, which is the device
                // whose channels fill the left grid.
                this.channelInfoViewItem.Add(new ChannelInfoSettingViewItem(channelPara, ((DeviceSetting)this.combobDeviceChannels.SelectedItem).Name));
            }
        }

        private void btnSingleRToL_Click(object sender, RoutedEventArgs e)
        {
            // Walks the selection from the end, because removing a row from the source collection
            // can also remove it from SelectedItems and shift the later indexes.
            for (int i = this.dgTerminalChannel.SelectedItems.Count - 1; i >= 0; i--)
            {
                this.channelInfoViewItem.Remove(this.dgTerminalChannel.SelectedItems[i] as ChannelInfoSettingViewItem);
            }
        }

        /// <summary>
        /// Works like the single add, but takes every channel of the current device in list order
        /// and obeys the same 200-terminal limit.
        /// </summary>
        private void btnAllLToR_Click(object sender, RoutedEventArgs e)
        {
            foreach (ChannelListViewItem temp in this.channelListView)
            {
                BenchTerminalSetting channelPara = new BenchTerminalSetting
                {
                    Channel = temp.dcs,
                    TerminalNo = String.Format("TE{0:000}", this.channelInfoViewItem.Count + 1),
                    TerminalName = String.Format("Terminal{0:000}", this.channelInfoViewItem.Count + 1),
                    BenchID = -1,
                    ChID = temp.dcs.ID,
                };

                if (channelInfoViewItem.Count >= 200)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.TEST_POINTS_OVER_LIMIT);
                    return;
                }

                this.channelInfoViewItem.Add(new ChannelInfoSettingViewItem(channelPara, ((DeviceSetting)this.combobDeviceChannels.SelectedItem).Name));
            }
        }

        private void btnAllRToL_Click(object sender, RoutedEventArgs e)
        {
            // Only the view list is cleared. benchSetting.Terminals becomes empty only when a save
            // rebuilds it from this list.
            this.channelInfoViewItem.Clear();
        }

        private void OnDeviceChannelSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is -1 when the combo box has no selection, for example when the device
            // list is empty.
            if (this.combobDeviceChannels.SelectedIndex == -1)
            {
                return;
            }

            selectedDeviceSetting = deviceSettings[this.combobDeviceChannels.SelectedIndex];

            this.channelListView.Clear();
            foreach (DeviceChannelSetting dcs in selectedDeviceSetting.Channels)
            {
                this.channelListView.Add(new ChannelListViewItem(dcs, false));
            }

        }     

        /// <summary>
        /// 閉じるボタン押下時処理．
        /// </summary>
        /// <param name="sender">送信オブジェクト</param>
        /// <param name="e">イベント</param>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null)
            {
                this.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        /// <summary>
        /// 保存ボタン押下時処理．
        /// 保存が完了したら通知する．
        /// </summary>
        /// <param name="sender">送信オブジェクト</param>
        /// <param name="e">イベント</param>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // AddBench fills this through ref only in Create mode. In any other mode it stays -1
            // and is not used.
            long benchID = -1;

            // Must run before the service call, so the BenchSetting that is sent holds the current
            // grid rows, name and comment.
            this.ConvertFrameToData();
            // The returned ErrorCode decides between raising the save event and showing an error
            // dialog.
            ErrorCode ret = TestServer.TestServiceExecutor.Execute((TestServer.TestServiceClient client) =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    client.AddBench(this.benchSetting, ref benchID);
                    // The new ID is written back into the node, so the CreateSave event carries a
                    // node that points to the stored bench.
                    this.dataModel.Node.ID = benchID;
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {

                    client.UpdateBench(this.benchSetting);
                }              
            });

            if (ret == ErrorCode.OK)
            {
                if (this.panelEvent != null)
                {
                    // The node is passed as the event data. Create mode reports CreateSave and any
                    // other mode reports EditSave, including View and Work, where no service call
                    // is made.
                    this.panelEvent(this, this.dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave,
                        this.dataModel.Node);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ret);
            }
        }

        /// <summary>
        /// 增加名称编号按钮点击处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolIncreaseClicked(object sender, RoutedEventArgs e)
        {
            // Commits a pending cell edit first, so a value just typed into the first row is used
            // as the base.
            this.dgTerminalChannel.CommitEdit(DataGridEditingUnit.Row, true);

            Button btn = sender as Button;
            List<ChannelInfoSettingViewItem> rows = new List<ChannelInfoSettingViewItem>();
            // Renumbers the selected rows, or every row when nothing is selected.
            if (this.dgTerminalChannel.SelectedItems.Count > 0)
            {
                foreach (Object item in this.dgTerminalChannel.SelectedItems)
                {
                    rows.Add(item as ChannelInfoSettingViewItem);
                }
            }
            else
            {
                foreach (Object item in this.dgTerminalChannel.Items)
                {
                    rows.Add(item as ChannelInfoSettingViewItem);
                }
            }

            if (rows.Count > 0)
            {
                // The first row keeps its value and sets the pattern. Each later row gets the next
                // consecutive number.
                ChannelInfoSettingViewItem first = rows[0];
                
                // The button's CommandParameter picks the column to renumber, TerminalNo or
                // TerminalName. Any other value leaves the rows unchanged.
                if (btn.CommandParameter.ToString() == "TerminalNo")
                {
                    String baseName = first.TerminalNo;

                    // An empty first value is replaced with TE001, so the other rows still have a
                    // base to count from.
                    if (baseName.Length <= 0)
                    {
                        first.TerminalNo = "TE001";
                        baseName = first.TerminalNo;
                        first.Changed("TerminalNo");
                    }

                    String baseStr;
                    int digitNum, value;

                    // For a base of "TE009" this gives baseStr "TE", digitNum 3 and value 9, so
                    // the following rows get TE010, TE011 and so on, each cut to 32 characters. A
                    // base with no trailing digits, such as "T", gives digitNum 0, so the rows
                    // become T1, T2 and so on.
                    this.ParseStringEndDigit(baseName, out baseStr, out digitNum, out value);
                    int add = 1;
                    for (int i = 1; i < rows.Count; ++i)
                    {
                        ChannelInfoSettingViewItem row = rows[i] as ChannelInfoSettingViewItem;
                        row.TerminalNo = this.MakeNameByPattern(baseStr, digitNum, value + add, 32);

                        
                        row.Changed("TerminalNo");
                        add++;
                    }
                }
                else if (btn.CommandParameter.ToString() == "TerminalName")
                {
                    // Same scheme as terminal numbers, with Terminal001 as the default base.
                    String baseName = first.TerminalName;

                    if (baseName.Length <= 0)
                    {
                        first.TerminalName = "Terminal001";
                        baseName = first.TerminalName;
                        first.Changed("TerminalName");
                    }

                    String baseStr;
                    int digitNum, value;

                    this.ParseStringEndDigit(baseName, out baseStr, out digitNum, out value);
                    int add = 1;
                    for (int i = 1; i < rows.Count; ++i)
                    {
                        ChannelInfoSettingViewItem row = rows[i] as ChannelInfoSettingViewItem;
                        row.TerminalName = this.MakeNameByPattern(baseStr, digitNum, value + add, 32);

                        
                        row.Changed("TerminalName");
                        add++;
                    }
                }
            }
        }

        /// <summary>
        /// 画面設定取得
        /// </summary>
        public void Open()
        {
            // Setup must already have run, because this reads the data model built there.
            this.deviceSettings = this.dataModel.ServerDataModel.DeviceList;

            // Create mode starts from an empty bench under the node's parent. Every other mode
            // looks the bench up by the node's ID.
            if (this.dataModel.PanelMode == WorkPanelMode.Create)
            {
                this.benchSetting = this.CreateBenchSetting(this.dataModel.Node);
            }
            else
            {
                this.LoadBenchSetting(this.dataModel.Node.ID, this.dataModel.Node.Type);
            }

            // benchSetting is null when the lookup finds no bench, and then the grids and text
            // boxes are left as they were.
            if (this.benchSetting != null)
            {
                this.channelInfoViewItem.Clear();
                // A terminal is shown only while its device and its channel still exist in the
                // device list. Skipped terminals are not in the view list, so the next save drops
                // them from the bench.
                foreach (BenchTerminalSetting bts in this.benchSetting.Terminals)
                {
                    //因为通道不会删除，所以这样判断没有问题
                    if (bts.Channel.Channel == null)
                    {
                        continue;
                    }
                    DeviceSetting ds = deviceSettings.Where((deviceSetting) => deviceSetting.ID == bts.Channel.DevID).FirstOrDefault();

                    if (ds == null)
                    {
                        continue;//如果通道所属的设备没了，则不显示此行通道记录
                    }

                    DeviceChannelSetting dcs = ds.Channels.Where((deviceSetting) => deviceSetting.ID == bts.ChID).FirstOrDefault();

                    if (dcs == null)
                    {
                        continue;
                    }
                    String deviceName = ds.Name;

                    this.channelInfoViewItem.Add(new ChannelInfoSettingViewItem(bts, deviceName));
                }


                // Each number is padded on the left to 32 characters before the string comparison,
                // so when prefixes are equal a shorter number sorts first: TE9 comes before TE10.
                List<ChannelInfoSettingViewItem> sortedItems = this.channelInfoViewItem.OrderBy(item => item.TerminalNo.PadLeft(32)).ToList();

                // The collection is refilled instead of replaced, so the grid binding made in the
                // constructor still points to it.
                this.channelInfoViewItem.Clear();
                foreach (ChannelInfoSettingViewItem item in sortedItems)
                {
                    this.channelInfoViewItem.Add(item);
                }
                // Fills the combo box from deviceSettings, selects the first device if there is
                // one, and then copies the bench name and comment into the text boxes.
                this.ConfigCDgChannels();
                this.ConverDataToFrame();
            }
        }

        /// <summary>
        /// 閉じる処理．
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// 画面に必須の設定データ送信.
        /// </summary>
        /// <param name="serverDataModel">サーバのデータモデル</param>
        /// <param name="node">編集中ノード情報</param>
        /// <param name="subNodes">配下ノードリスト</param>
        /// <param name="mode">本データを送信後の画面モード</param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // ユーザ名がセットされていない物があるから、snapshot_testには、設定必要です。
            String ownerName = "";
            
            // Only a TestNode carries an owner ID. For any other node the owner name stays empty.
            if (node is TestNode)
            {
                long ownerID = (node as TestNode).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }

            this.dataModel = new WorkPanelBenchDataModel(serverDataModel,
                node, subNodes, mode, ownerName);

            this.panelEvent = panelEvent;

            // The data model becomes the binding source for the XAML.
            this.DataContext = this.dataModel;
            // The renumbering buttons follow the model's IsEditable flag.
            if (!this.dataModel.IsEditable)
            {
                this.btnTerminalNo.IsEnabled = false;
                this.btnTerminalName.IsEnabled = false;
            }
            else
            {
                this.btnTerminalNo.IsEnabled = true;
                this.btnTerminalName.IsEnabled = true;
            }

        }

        /// <summary>
        /// 本パネルで扱えるノード種別か判定する
        /// </summary>
        /// <param name="nodeType">検証対象ノード種別</param>
        /// <returns>対応できない場合はfalse</returns>
        public Boolean IsSupportedNodeType(long nodeType)
        {
            return (nodeType == (long)NodeType.Bench);
        }

        /// <summary>
        /// 本パネルで扱えるパネルモードか判定する．
        /// </summary>
        /// <param name="mode">検証対象パネルモード</param>
        /// <returns>対応できない場合はfalse</returns>
        public Boolean IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Four modes are accepted, but OnSave calls the service only in Create and Edit mode.
            return (mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit
                || mode == WorkPanelMode.View || mode == WorkPanelMode.Work);
        }

        /// <summary>
        /// 本パネルで扱える項目か判定する
        /// </summary>
        /// <param name="subType">設定子ノード名</param>
        /// <returns>対応できない物はfalse</returns>
        public Boolean IsSupportedSubType(string subType)
        {
            return true;
        }

        /// <summary>
        /// 閉じることが可能かチェックする。
        /// </summary>
        public Boolean CanClose()
        {
            return true;
        }

        /// <summary>
        /// 新規に測定器情報オブジェクトを生成する.
        /// </summary>
        /// <returns>生成した測定器情報</returns>
        private BenchSetting CreateBenchSetting(Node node)
        {
            // The new bench has the default name Bench01, the node's parent as its parent and an
            // empty terminal list. It gets an ID only when AddBench returns one during save.
            BenchSetting bench = new BenchSetting();
            bench.Name = "Bench01";
            bench.Type = (long)NodeType.Bench;
            bench.ParentID = node.ParentID;
            bench.ParentType = node.ParentType;
            bench.Terminals = new ObservableCollection<BenchTerminalSetting>();

            return bench;
        }

        /// <summary>
        /// 測定器情報ファイルから読み込み。
        /// </summary>
        /// <param name="benchID">物件ID</param>
        /// <returns>成功/失敗</returns>
        private Boolean LoadBenchSetting(long benchID,long testType)
        {
            // Finds the bench in the server model's bench list by ID, or returns null when there
            // is no match.
            this.benchSetting = this.dataModel.ServerDataModel.BencheList.Where((bench) =>
            {
                return (bench.ID == benchID);
            }).FirstOrDefault();

            if (this.benchSetting != null)
            {
                //如果通道被删除了，则找不到，不能显示此行
                for (int i = this.benchSetting.Terminals.Count - 1; i >= 0; i--)
                {
                    if (this.benchSetting.Terminals[i].Channel == null)
                    {
                        this.benchSetting.Terminals.RemoveAt(i);
                        continue;
                    }
                }
            }

            return (this.benchSetting != null);
        }

        /// <summary>
        /// 编辑检测通道页画面 初始化
        /// </summary>
        private void ConfigCDgChannels()
        {
            this.combobDeviceChannels.ItemsSource = this.deviceSettings;
            this.combobDeviceChannels.DisplayMemberPath = "Name";
            this.combobDeviceChannels.SelectedValuePath = "ID";
            // Selects the first device when the list has any. With an empty list the index is -1
            // and the left grid is not filled.
            this.combobDeviceChannels.SelectedIndex = this.combobDeviceChannels.Items.Count > 0 ? 0 : -1;
           
            this.dgChannels.ItemsSource = this.channelListView;               

            
            this.combobDeviceChannels.Items.Refresh();
        }

        /// <summary>
        /// Frameのデータを DataModel に移送
        /// </summary>
        private void ConvertFrameToData()
        {
            // Terminals is rebuilt from the grid in its current order, so rows that were removed
            // or skipped in the view leave the bench. Each row's edited number and name are copied
            // into its underlying setting first.
            this.benchSetting.Terminals.Clear();
            foreach (ChannelInfoSettingViewItem item in this.channelInfoViewItem)
            {
                item.benchTerminalSetting.TerminalName = item.TerminalName;//view和setting都修改一下
                item.benchTerminalSetting.TerminalNo = item.TerminalNo;
                this.benchSetting.Terminals.Add(item.benchTerminalSetting);
            }

            // Name and DisplayName both take the value of the name text box.
            this.benchSetting.Name = this.tbBenchName.Text;
            this.benchSetting.DisplayName = this.tbBenchName.Text;
            this.benchSetting.Comment = this.tbComment.Text;
        }

        /// <summary>
        /// DataModel のデータを Frame に移送
        /// </summary>
        private void ConverDataToFrame()
        {
            this.tbBenchName.Text = this.benchSetting.Name;
            this.tbComment.Text = this.benchSetting.Comment;
        }

        /// <summary>
        /// 按照指定的格式生成新的名称
        /// </summary>
        /// <param name="baseName">基础名称部分</param>
        /// <param name="digitNum">编号的位数</param>
        /// <param name="no">编号</param>
        /// <param name="length">生成名称的长度</param>
        /// <returns>生成后的字符串</returns>
        String MakeNameByPattern(String baseName, int digitNum, int no, int length)
        {
            // The D format pads with zeros to digitNum digits, so digitNum 3 and no 12 give "012".
            // A longer number is not shortened, so 1000 gives "1000". The joined result is then
            // cut to length characters.
            String format = String.Format("D{0}", digitNum);
            String value = no.ToString(format);
            return this.CutString(baseName + value, length);
        }

        /// <summary>
        /// 截取指定长度的字符串
        /// </summary>
        /// <param name="str">要截取的字符串</param>
        /// <param name="length">截取长度</param>
        /// <returns>截取后的字符串</returns>
        private String CutString(String str, int length)
        {
            String res;

            // Keeps the leading characters. A string already at or under the limit is returned as
            // it is.
            if (str.Length > length)
            {
                res = str.Substring(0, length);
            }
            else
            {
                res = str;
            }

            return res;
        }

        /// <summary>
        /// 截取字符串尾部的数字，字符串尾部没有数字时数字为0。
        /// </summary>
        /// <param name="str">被截取的字符串</param>
        /// <param name="baseStr">截取后的字符串(不包括数字)</param>
        /// <param name="digitNum">截取的数字的桁数</param>
        /// <param name="value">截取的数字</param>
        private void ParseStringEndDigit(String str, out String baseStr, out int digitNum, out int value)
        {
            baseStr = str;
            digitNum = 0;
            value = 0;

            // Grows the suffix one character at a time from the end and keeps the last suffix that
            // parses as an int, stopping at the first one that fails. For "TE009" the suffixes 9,
            // 09 and 009 parse and E009 fails. int.TryParse also accepts a leading sign or
            // whitespace, so "A-5" splits into "A" and -5. A digit run too long for an int keeps
            // only the longest tail that fits.
            for (int i = 0; i < str.Length; i++)
            {
                String lastPart = str.Substring(str.Length - i - 1);
                int tempValue;
                if (!int.TryParse(lastPart, out tempValue))
                {
                    break;
                }

                digitNum = lastPart.Length;
                baseStr = str.Substring(0, str.Length - digitNum);
                value = tempValue;
            }
        }

        /// <summary>
        /// 试验名称改变事件
        /// </summary>
        private void tbBenchName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // btnOK is enabled only while the bench name text box is not empty.
            this.btnOK.IsEnabled = this.tbBenchName.Text.Length == 0 ? false : true;
        }
    }
}
