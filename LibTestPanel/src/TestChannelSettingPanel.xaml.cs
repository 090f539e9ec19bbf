/*
 * Provides a WPF panel for assigning device channels, or bench terminals, to the numbered groups
 * of a test setting; SystemSetting.Setting.ChIdentifier picks which mode is used. The left grid
 * lists the channels of the device or bench chosen in the combo box. One group panel per tab holds
 * the channels assigned to that group. Setup builds the tabs, drops saved entries that no longer
 * match the server model, loads the saved channels into the tabs and only then subscribes to the
 * group panels' add and remove events. From then on those events keep setting.Groups in the same
 * order as the panels, until Finish writes names back and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.TestServer;
using MelviRix.Test.Base;
using MelviRix.Wpf.Controls;

namespace MelviRix.Test.Panel
{
    public partial class TestChannelSettingPanel : UserControl, INotifyPropertyChanged
    {
        private int groupNum;
        private IServerDataModel serverDataModel;
        private TestSetting setting;
        private WorkPanelMode panelMode;
        /// <summary>
        /// Per-tab limit on assigned channels or terminals, checked before every AddChannel in the
        /// transfer handlers. It is protected, so a subclass can change it.
        /// </summary>
        protected int maxChannelOrTerminalCount = 50;
        private ObservableCollection<DeviceSetting> deviceSettings = new ObservableCollection<DeviceSetting>();
        private DeviceSetting deviceSetting = new DeviceSetting();
        /// <summary>
        /// Maps a channel or terminal ID to the reference count returned by the server. It is
        /// replaced on every reload of the left list and drives each row's used flag.
        /// </summary>
        private Dictionary<long, int> usedDict = new Dictionary<long, int>();
        /// <summary>
        /// Rows of the left grid for the current device or bench, in the order of that device's or
        /// bench's own list. channelGroupListView wraps it for filtering and grouping.
        /// </summary>
        private ObservableCollection<ChannelListViewItem> channelListForView = new ObservableCollection<ChannelListViewItem>();
        /// <summary>
        /// One panel per tab; index i matches tab i and setting.Groups[i].
        /// </summary>
        protected List<IChannelSettingPanel> groupPanels = new List<IChannelSettingPanel>();
        private ObservableCollection<BenchSetting> benchSettings = new ObservableCollection<BenchSetting>();
        private BenchSetting benchSetting = new BenchSetting();
        /// <summary>
        /// Grouping function for the current device type, set while channel rows are built. When
        /// non-null, rows are grouped by GroupName and the fold buttons are shown.
        /// </summary>
        private GetTagGroupNameHandler groupHandler;
        private ListCollectionView channelGroupListView;

        public TestChannelSettingPanel()
        {
            InitializeComponent();
            // Makes the control its own binding source, so the XAML can bind to IsExpanded.
            this.DataContext = this;
        }
        #region
        /// <summary>
        /// Returns false in terminal mode when a saved channel has no Terminal. At that point the
        /// tabs already exist, but no channels have been loaded and no events are attached.
        /// Otherwise it prunes, loads, configures the left list and returns true.
        /// </summary>
        public bool Setup(int groupNum, IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode, string groupNamePrefix = "")
        {
            this.groupNum = groupNum;
            this.serverDataModel = serverDataModel;
            this.setting = setting;
            this.panelMode = panelMode;
            // These are references to the model's collections, so the pruning loops below change
            // the server data model's own device and bench lists.
            deviceSettings = serverDataModel.DeviceList;
            benchSettings = serverDataModel.BencheList;
            groupPanels.Clear();
            tabControlGroup.Items.Clear();
            for (int g = 0; g < groupNum; g++)
            {
                // Tab headers are the prefix plus a two-digit, one-based number; with prefix "G",
                // g = 0 gives "G01" and g = 9 gives "G10".
                TabItem tabItem = new TabItem() {Header = groupNamePrefix + string.Format("{0:D2}", g + 1) };
                IChannelSettingPanel groupPanel = CreateChannelSettingPanel();
                tabItem.Content = groupPanel;
                groupPanels.Add(groupPanel);
                tabControlGroup.Items.Add(tabItem);
            }
            // Each panel is initialized before any channel is added to it.
            InitializeGroupPanels();

            if (SystemSetting.Setting.ChIdentifier == ChannelIdentifiers.Terminal)
            {
                for (int index = 0; index < groupNum; index++)
                {
                    for (int i = 0; i < setting.Groups[index].Channels.Count; i++)
                    {
                        if (setting.Groups[index].Channels[i].Terminal == null)
                        {
                            return false;
                        }
                    }
                }    
            }

            // Both pruning loops walk backwards, so RemoveAt does not shift items that have not
            // been checked yet. They drop terminals or channels whose inner Channel is null.
            foreach (var q in benchSettings)
            {
                for (int i = q.Terminals.Count-1; i >= 0; i--)
                {
                    if (q.Terminals[i].Channel.Channel == null)
                    {
                        q.Terminals.RemoveAt(i);
                    }
                }
            }

            foreach (var q in deviceSettings)
            {
                for (int i = q.Channels.Count - 1; i >= 0; i--)
                {
                    if (q.Channels[i].Channel == null)
                    {
                        q.Channels.RemoveAt(i);
                    }
                }
            }
            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    //删除设备中不能匹配的设置
                    if (panelMode != WorkPanelMode.View)
                    {
                        // Outside View mode, a saved group channel is dropped unless some device
                        // still has a channel with the same channel ID and device ID. View mode
                        // shows the setting exactly as it was saved.
                        for (int i = 0; i < groupNum; i++)
                        {
                            for (int j = setting.Groups[i].Channels.Count - 1; j >= 0; j--)
                            {
                                if (deviceSettings.SelectMany(ds => ds.Channels, (ds, ch) => new { ds, ch }).Where(a => a.ch.ID == setting.Groups[i].Channels[j].Channel.ID && a.ch.DevID == setting.Groups[i].Channels[j].DevID).Select(a => a.ch).FirstOrDefault() == null)
                                {
                                    setting.Groups[i].Channels.RemoveAt(j);
                                }
                            }
                        }
                    }
                    for (int i = 0; i < groupNum; i++)
                    {
                        for (int j = 0; j < setting.Groups[i].Channels.Count; j++)
                        {
                            // Events are attached only after this loading step, so
                            // OnGroupChannelAdded cannot append these already saved channels to
                            // setting.Groups a second time.
                            groupPanels[i].AddChannel(setting.Groups[i].Channels[j], serverDataModel);
                        }
                    }
                    break;
                case ChannelIdentifiers.Terminal:
                    if (panelMode != WorkPanelMode.View)
                    {
                        for (int i = 0; i < groupNum; i++)
                        {
                            for (int j = setting.Groups[i].Channels.Count - 1; j >= 0; j--)
                            {
                                // A terminal entry survives only if a bench terminal matches all
                                // three: the channel ID, the bench ID and the terminal ID.
                                if (benchSettings.SelectMany(bs => bs.Terminals, (bs, te) => new { bs, te }).Where(a => a.te.Channel.ID == setting.Groups[i].Channels[j].Channel.ID && a.te.BenchID == setting.Groups[i].Channels[j].BenchID && a.te.ID == setting.Groups[i].Channels[j].TerminalID).Select(a => a.te).FirstOrDefault() == null)
                                {
                                    setting.Groups[i].Channels.RemoveAt(j);
                                }
                            }
                        }
                    }
                    for (int i = 0; i < groupNum; i++)
                    {
                        for (int j = 0; j < setting.Groups[i].Channels.Count; j++)
                        {
                            groupPanels[i].AddChannel(setting.Groups[i].Channels[j], serverDataModel);
                        }
                    }
                    break;
            }
            // ConvertDataToFrame sets the combo box source and selects item 0, which can fill the
            // left list while channelGroupListView is still null. The explicit reload below
            // repeats the fill once the view exists, so grouping and refresh then take effect.
            ConvertDataToFrame();

            // The filter runs FilterChannel on each row; the grid binds to this view, not to the
            // raw collection.
            channelGroupListView = new ListCollectionView(channelListForView);
            channelGroupListView.Filter = FilterChannel;
            dgChannels.ItemsSource = channelGroupListView;

            tabControlGroup.SelectedIndex = 0;

            combobAllChannels_SelectionChanged(this, null);
            SetFrameEnable();
            AttachGroupPanelEvent();
            return true;
        }
        #endregion
        #region
        /// <summary>
        /// Writes the tabs back into setting. Events stay attached when validation fails, so the
        /// panel keeps syncing while the user corrects it.
        /// </summary>
        public bool Finish()
        {
            bool ok= ConvertFrameToData();
            if (ok)
            {
                DetachGroupPanelEvent();
            }
            return ok;
        }
        #endregion
        #region
        public void EnablePanel(bool enable)
        {
            for (int i=0; i< groupPanels.Count;i++)
            {
                groupPanels[i].EnablePanel(enable);
            }
        }
        #endregion
        #region
        public void EnablePanelExt(bool enable)
        {
            // Only panels of type GroupTempChannelSettingPanel receive the extended enable call;
            // other panel types are skipped.
            for (int i = 0; i < groupPanels.Count; i++)
            {
                if (groupPanels[i] is GroupTempChannelSettingPanel)
                {
                    ((GroupTempChannelSettingPanel)groupPanels[i]).EnablePanelExt(enable);
                }
            }
        }
        #endregion
        #region
        /// <summary>
        /// Factory for the panel placed in each tab; a subclass can override it to supply another
        /// IChannelSettingPanel.
        /// </summary>
        protected virtual IChannelSettingPanel CreateChannelSettingPanel()
        {
            return new GroupChannelSettingPanel();
        }
        /// <summary>
        /// The base version ignores the tab, index and device name and returns the channel's tag
        /// comment. Overrides can use them.
        /// </summary>
        protected virtual string GetDefaultChannelName(ChannelListViewItem ch, int tabNo, int chIndex, string deviceName)
        {
            return ch.TagComment;
        }
        #endregion
        private bool IsExpandedValue = true;

        public bool IsExpanded
        {
            get { return IsExpandedValue; }
            set
            {
                // Notifies only on a real change. OnFold and OnUnfold set it and then refresh the
                // view.
                if (value != IsExpandedValue)
                {
                    IsExpandedValue = value;
                    Changed("IsExpanded");
                }
            }
        }
        #region
        /// <summary>
        /// Rebuilds the left list for the device or bench chosen in the combo box, marking rows the
        /// server reports as referenced. Setup and the hide-used checkbox call it with a null event
        /// argument.
        /// </summary>
        private void combobAllChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection (-1) means there is no device or bench to list, for example when the
            // combo box source is empty.
            if (combobAllChannels.SelectedIndex == -1)
            {
                return;
            }

            ErrorCode errCode = ErrorCode.Success;
            usedDict = new Dictionary<long, int>();
            bool used = false;
            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    deviceSetting = deviceSettings[combobAllChannels.SelectedIndex];
                    int nDevType = 0;
                    // An unparsable device type leaves nDevType at 0.
                    int.TryParse(deviceSetting.DeviceType, out nDevType);
                    string strDevType = DeviceHelper.GetDeviceTypeName(nDevType, deviceSetting.Address);
                    channelListForView.Clear();
                    // The server fills usedDict with reference counts for this device. If the call
                    // fails, every row is shown as unused and an error dialog follows after the
                    // list is built.
                    errCode = TestServiceExecutor.Execute(
                        client => client.GetChannelRefNumList(deviceSetting.ID, out usedDict));
                    foreach (var v in deviceSetting.Channels)
                    {
                        // With hide-used checked, channels already placed in any tab are left out.
                        if (NeedHideChannel(v))
                        {
                            continue;
                        }
                        if (errCode == ErrorCode.Success && usedDict.ContainsKey(v.ID))
                        {
                            used = usedDict[v.ID] > 0;
                        }
                        else
                        {
                            used = false;
                        }
                        groupHandler = TagGroupingMethods.GetTagGroupingFunc(strDevType);
                        // Index is the channel's position in the device's full list.
                        // AddToChannelList uses it to put a returned row back in its original
                        // order.
                        channelListForView.Add(new ChannelListViewItem(v, used, groupHandler) { Index = deviceSetting.Channels.IndexOf(v) });
                    }
                    if (channelGroupListView != null)
                    {
                        channelGroupListView.GroupDescriptions.Clear();
                        // Rows are grouped by GroupName only when the device type has a grouping
                        // function.
                        if (groupHandler != null)
                        {
                            channelGroupListView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
                        }
                    }
                    break;
                case ChannelIdentifiers.Terminal:
                    benchSetting = benchSettings[combobAllChannels.SelectedIndex];
                    channelListForView.Clear();
                    // Same as the channel branch, but terminal reference counts are requested by
                    // bench ID. This branch never assigns groupHandler and adds no grouping.
                    errCode = TestServiceExecutor.Execute(
                        client => client.GetTerminalRefNumList(benchSetting.ID, ref usedDict));
                    foreach (var v in benchSetting.Terminals)
                    {
                        if (NeedHideTerminal(v))
                        {
                            continue;
                        }
                        if (errCode == ErrorCode.Success && usedDict.ContainsKey(v.ID))
                        {
                            used = usedDict[v.ID] > 0;
                        }
                        else
                        {
                            used = false;
                        }
                        channelListForView.Add(new ChannelListViewItem(v.Channel, v.BenchID, v.TerminalNo, v.ID, used, null) { Index = benchSetting.Terminals.IndexOf(v) });
                    }
                    break;
            }
            if (errCode == ErrorCode.Success)
            {
                channelGroupListView?.Refresh();
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, errCode);
            }
            // The fold and unfold buttons are only useful when rows are grouped.
            btnFold.Visibility = btnUnfold.Visibility = groupHandler!=null? Visibility.Visible: Visibility.Collapsed;
        }
        #endregion
        #region
        /// <summary>
        /// Copies the grid selection into a separate collection before adding. With hide-used
        /// checked, each add removes the row from the list behind the grid.
        /// </summary>
        private void btnSingleLToR_Click(object sender, RoutedEventArgs e)
        {
            int tab = tabControlGroup.SelectedIndex;

            var selc = new ObservableCollection<ChannelListViewItem>();
            int count = dgChannels.SelectedItems.Count;
            // Reads one item past the limit, so an oversized selection reaches the limit check
            // instead of being cut off without notice. Example: an empty tab and 60 selected rows
            // give 51 copied, 50 added, then the error on the 51st.
            for (int i = 0; i < count && i < maxChannelOrTerminalCount+1; i++)
            {
                selc.Add((ChannelListViewItem)dgChannels.SelectedItems[i]);
            }
            TestChannelSetting testCh = null;
            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    foreach (var v in selc)
                    {
                        testCh = new TestChannelSetting
                        {
                            DevID = v.DevID,
                            DevChID = v.dcs.ID,
                            TerminalID = -1,
                            BenchID = -1,
                            GroupID = -1,
                            Name = GetDefaultChannelName(v, tab, setting.Groups[tab].Channels.Count, GetDeviceName(v.DevID)),
                            Channel = v.dcs
                        };
                        // In UL product mode the name is blanked and the channel's decimal point
                        // is set to 1.
                        if (serverDataModel.ProductMode == "UL")
                        {
                            testCh.Name="";
                            testCh.Channel.Channel.decimalPoint = 1;
                        }
                        // The check runs before each add, so rows added before the limit was
                        // reached stay in the tab when the error is shown.
                        if (groupPanels[tab].ChannelNum >= maxChannelOrTerminalCount)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DoExcess50Channels);
                            return;
                        }
                        groupPanels[tab].AddChannel(testCh, serverDataModel);
                    }
                    break;
                case ChannelIdentifiers.Terminal:
                    for (int i = 0; i < selc.Count; i++)
                    {
                        testCh = new TestChannelSetting
                        {
                            DevID = selc[i].DevID,
                            DevChID = selc[i].dcs.ID,
                            TerminalID = selc[i].TerminalID,
                            BenchID = selc[i].BenchID,
                            GroupID = -1,
                            Name = GetDefaultChannelName(selc[i], tab, setting.Groups[tab].Channels.Count, GetDeviceName(selc[i].DevID)),
                            Channel = selc[i].dcs,
                            Terminal = benchSetting.Terminals.Where(t => t.ID == selc[i].TerminalID).FirstOrDefault()
                        };
                        if (serverDataModel.ProductMode == "UL")
                        {
                            testCh.Name = "";
                            testCh.Channel.Channel.decimalPoint = 1;
                        }
                        if (groupPanels[tab].ChannelNum >= maxChannelOrTerminalCount)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DoExcess50Terminals);
                            return;
                        }
                        groupPanels[tab].AddChannel(testCh, serverDataModel);
                    }
                    break;
            }
        }
        #endregion
        #region
        /// <summary>
        /// Same as the single transfer, but it takes the grid's items as the current search filter
        /// leaves them, again capped at the limit plus one.
        /// </summary>
        private void btnAllLToR_Click(object sender, RoutedEventArgs e)
        {
            int tab = tabControlGroup.SelectedIndex;

            var selc = new ObservableCollection<ChannelListViewItem>();
            int count = dgChannels.Items.Count;
            for (int i = 0; i < count && i < maxChannelOrTerminalCount+1; i++)
            {
                selc.Add((ChannelListViewItem)dgChannels.Items[i]);
            }
            TestChannelSetting testCh = null;
            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    foreach (var v in selc)
                    {
                        testCh = new TestChannelSetting
                        {
                            DevID = v.DevID,
                            DevChID = v.dcs.ID,
                            TerminalID = -1,
                            BenchID = -1,
                            GroupID = -1,
                            Name = GetDefaultChannelName(v, tab, setting.Groups[tab].Channels.Count, GetDeviceName(v.DevID)),
                            Channel = v.dcs
                        };
                        if (serverDataModel.ProductMode == "UL")
                        {
                            testCh.Name = "";
                            testCh.Channel.Channel.decimalPoint = 1;
                        }
                        if (groupPanels[tab].ChannelNum >= maxChannelOrTerminalCount)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DoExcess50Channels);
                            return;
                        }
                        groupPanels[tab].AddChannel(testCh, serverDataModel);
                    }
                    break;
                case ChannelIdentifiers.Terminal:
                    for (int i = 0; i < selc.Count; i++)
                    {
                        testCh = new TestChannelSetting
                        {
                            DevID = selc[i].DevID,
                            DevChID = selc[i].dcs.ID,
                            TerminalID = selc[i].TerminalID,
                            BenchID = selc[i].BenchID,
                            GroupID = -1,
                            Name = GetDefaultChannelName(selc[i], tab, setting.Groups[tab].Channels.Count, GetDeviceName(selc[i].DevID)),
                            Channel = selc[i].dcs,
                            Terminal = benchSetting.Terminals.Where(t => t.ID == selc[i].TerminalID).FirstOrDefault()
                        };
                        if (serverDataModel.ProductMode == "UL")
                        {
                            testCh.Name = "";
                            testCh.Channel.Channel.decimalPoint = 1;
                        }
                        if (groupPanels[tab].ChannelNum >= maxChannelOrTerminalCount)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.DoExcess50Terminals);
                            return;
                        }
                        groupPanels[tab].AddChannel(testCh, serverDataModel);
                    }
                    break;
            }
        }
        #endregion
        #region
        private void btnAllRToL_Click(object sender, RoutedEventArgs e)
        {
            int tab = tabControlGroup.SelectedIndex;
            // Only the panel is told to remove channels. setting.Groups is updated through the
            // ChannelRemoved handler.
            groupPanels[tab].RemoveAllChannels();
        }
        #endregion
        #region
        private void btnSingleRToL_Click(object sender, RoutedEventArgs e)
        {
            int tab = tabControlGroup.SelectedIndex;
            groupPanels[tab].RemoveSelectedChannels();
        }
        #endregion
        #region
        private void cbHideUsedAisleCheckStatusChanged(object sender, RoutedEventArgs e)
        {
            // Rebuilds the left list so rows are hidden or shown to match the checkbox.
            combobAllChannels_SelectionChanged(this, null);//更新一下
        }
        #endregion
        #region
        /// <summary>
        /// Copies group names into the tabs, labels the left list for the current mode and
        /// configures its columns and combo box.
        /// </summary>
        protected virtual void ConvertDataToFrame()
        {
            for (int i = 0; i < groupPanels.Count; i++)
            {
                groupPanels[i].GroupName = setting.Groups[i].Name;
            }
            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    lbDeviceOrBench.Content = Resource.IDS_DeviceChannelList;
                    break;
                case ChannelIdentifiers.Terminal:
                    lbDeviceOrBench.Content = Resource.IDS_BenchTerminalList;
                    break;
            }
            ConfigCDgChannels();
        }
        #endregion
        #region
        /// <summary>
        /// Every group is processed even after one fails validation, so all names are still written
        /// back; the result is false if any group failed.
        /// </summary>
        protected virtual bool ConvertFrameToData()
        {
            bool allChannelsValid = true;
            for (int i = 0; i < groupPanels.Count; i++)
            {
                if (!groupPanels[i].ConvertFrameToData(setting.Groups[i]))
                {
                    allChannelsValid = false;
                }
                setting.Groups[i].Name = groupPanels[i].GroupName;
                for (int j = 0; j < setting.Groups[i].Channels.Count; j++)
                {
                    // GetChannelName(j) assumes the panel order matches
                    // setting.Groups[i].Channels. The insert logic in OnGroupChannelAdded keeps
                    // the two lists in the same order.
                    string tempName = groupPanels[i].GetChannelName(j);
                    // Names longer than 32 characters are cut; a 40-character name keeps its first
                    // 32.
                    if (tempName.Length > 32)
                        tempName = tempName.Substring(0, 32);
                    setting.Groups[i].Channels[j].Name = tempName;
                }
            }
            return allChannelsValid;
        }
        #endregion
        #region
        private void ConfigCDgChannels()
        {
            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    combobAllChannels.ItemsSource = deviceSettings;
                    d1.Header = Resource.IDS_ChannelNo;
                    d1.Binding = new Binding("ChannelNo");
                    d2.Header = Resource.IDS_Status;
                    d2.Binding = new Binding("Status");
                    break;
                case ChannelIdentifiers.Terminal:
                    combobAllChannels.ItemsSource = benchSettings;
                    d1.Header = Resource.IDS_TerminalNo;
                    d1.Binding = new Binding("TerminalNo");
                    d2.Header = Resource.IDS_Status;
                    d2.Binding = new Binding("Status");
                    break;
            }
            // Setting the index can raise SelectionChanged and fill the left list; -1 leaves it
            // empty.
            combobAllChannels.SelectedIndex = combobAllChannels.Items.Count > 0 ? 0 : -1;
        }
        #endregion
        #region
        /// <summary>
        /// Hides a terminal only when hide-used is checked and some tab already contains its ID.
        /// </summary>
        private bool NeedHideTerminal(BenchTerminalSetting t)
        {
            bool result = false;
            if (cbHideUsedAisle.IsChecked.Value)
            {
                for (int i=0; i< groupNum; i++)
                {
                    if (groupPanels[i].ContainTermial(t.ID))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }
        #endregion
        #region
        /// <summary>
        /// Same check for device channels, matched by channel ID.
        /// </summary>
        private bool NeedHideChannel(DeviceChannelSetting v)
        {
            bool result = false;
            if (cbHideUsedAisle.IsChecked.Value)
            {
                for (int i = 0; i < groupNum; i++)
                {
                    if (groupPanels[i].ContainChannel(v.ID))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }
        #endregion
        #region
        private void InitializeGroupPanels()
        {
            for(int i=0; i < groupPanels.Count; i++)
            {
                groupPanels[i].Initialize();
            }
        }
        #endregion
        #region
        /// <summary>
        /// Matches the sender against the panels by ==. It returns 0 when nothing matches, so an
        /// unknown sender would be treated as the first group.
        /// </summary>
        private int GetPanelIndex(object panel)
        {
            int i = 0;
            for (int j=0; j < groupPanels.Count; j++)
            {
                if (panel == groupPanels[j])
                {
                    i = j;
                    break;
                }
            }
            return i;
        }
        #endregion
        #region
        /// <summary>
        /// Must be paired with DetachGroupPanelEvent. A second attach without a detach would run
        /// each handler twice per event.
        /// </summary>
        private void AttachGroupPanelEvent()
        {
            for (int i = 0; i < groupPanels.Count; i++)
            {
                groupPanels[i].ChannelAdded += OnGroupChannelAdded;
                groupPanels[i].ChannelRemoved += OnGroupChannelRemoved;
            }
        }
        #endregion
        #region
        private void DetachGroupPanelEvent()
        {
            for (int i = 0; i < groupPanels.Count; i++)
            {
                groupPanels[i].ChannelAdded -= OnGroupChannelAdded;
                groupPanels[i].ChannelRemoved -= OnGroupChannelRemoved;
            }
        }
        #endregion
        #region
        /// <summary>
        /// Keeps setting.Groups in the same order as the panel. A null nextCh means the channel was
        /// appended. Otherwise it goes just before nextCh, which must already be in that group's
        /// list; IndexOf returning -1 would make Insert throw.
        /// </summary>
        private void OnGroupChannelAdded(object sender, TestChannelSetting ch, TestChannelSetting nextCh)
        {
            int index = GetPanelIndex(sender);
            if (nextCh == null)//插在末尾
            {
                setting.Groups[index].Channels.Add(ch);
            }
            else
            {
                int insertPos = setting.Groups[index].Channels.IndexOf(nextCh);
                setting.Groups[index].Channels.Insert(insertPos, ch);
            }
            // With hide-used checked, a channel placed in a tab leaves the left list at once.
            if (cbHideUsedAisle.IsChecked.Value)
            {
                 RemoveFromChannelList(ch);
            }
        }
        #endregion
        #region
        private void OnGroupChannelRemoved(object sender, TestChannelSetting ch, TestChannelSetting nextCh)
        {
            int index = GetPanelIndex(sender);
            // Removes by equality, which for a class without its own Equals means the same
            // instance the panel reported.
            setting.Groups[index].Channels.Remove(ch);
            // With hide-used checked, the removed channel goes back to the left list.
            if (cbHideUsedAisle.IsChecked.Value)
            {
                AddToChannelList(ch);
            }
        }
        #endregion
        #region
        private void SetFrameEnable()
        {
            // Editing is allowed only in Create or Edit mode, and only while the test has not
            // finished.
            bool bEnable = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) &&
                !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            combobAllChannels.IsEnabled = bEnable;
            for (int i = 0; i < groupPanels.Count; i++)
            {
                groupPanels[i].EnablePanel(bEnable);
            }
        }
        #endregion
        /// <summary>
        /// Returns an empty string when no device has this ID.
        /// </summary>
        private string GetDeviceName(long deviceID)
        {
            string name = "";
            DeviceSetting device = deviceSettings.Where(d => d.ID == deviceID).FirstOrDefault();
            if (device != null)
            {
                name = device.Name;
            }
            return name;
        }

        private void OnSearchChannel(object sender, TextChangedEventArgs e)
        {
            // Refresh runs FilterChannel again over every row.
            channelGroupListView.Refresh();
        }

        private void OnFold(object sender, RoutedEventArgs e)
        {
            IsExpanded = false;
            channelGroupListView.Refresh();
        }

        private void OnUnfold(object sender, RoutedEventArgs e)
        {
            IsExpanded = true;
            channelGroupListView.Refresh();
        }

        /// <summary>
        /// Keeps a row when the search box is empty, or when its ChannelNo or TagComment contains
        /// the text, ignoring case. For example, "ab" matches ChannelNo "CAB1". Objects that are
        /// not ChannelListViewItem are dropped.
        /// </summary>
        bool FilterChannel(Object o)
        {
            bool flag = false;
            ChannelListViewItem m = o as ChannelListViewItem;
            if (m != null)
            {
                string strFilterValue = tbFilterChannel.Text;
                if (strFilterValue != null && strFilterValue.Length > 0)
                {
                    flag = m.ChannelNo.IndexOf(strFilterValue, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            m.TagComment.IndexOf(strFilterValue, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else
                {
                    flag = true;
                }
            }
            return flag;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed(string PropertyName)
        {
            if (PropertyChanged !=null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
        #region
        /// <summary>
        /// Puts a channel back into the left list before the first row with a larger Index.
        /// Example: visible indexes 0, 2, 5 and a returning index 3 give an insert at position 2,
        /// before 5. If no larger index exists, the row is appended. Channels not on the current
        /// device or bench are not added. The used flag comes from the last usedDict load.
        /// </summary>
        private void AddToChannelList(TestChannelSetting testCh)
        {
            bool used = false;
            if (SystemSetting.Setting.ChIdentifier == ChannelIdentifiers.Channel)
            {
                if (usedDict.ContainsKey(testCh.Channel.ID))
                {
                    used = usedDict[testCh.Channel.ID] > 0;
                }
                else
                {
                    used = false;
                }
                ChannelListViewItem nvi = new ChannelListViewItem(testCh.Channel, used, groupHandler);
                DeviceChannelSetting dcs = deviceSetting.Channels.Where(c => c.ID == testCh.Channel.ID).FirstOrDefault();
                if (dcs != null)
                {
                    nvi.Index = deviceSetting.Channels.IndexOf(dcs);
                    int pos = -1;
                    for (int j = 0; j < channelListForView.Count; j++)
                    {
                        if (channelListForView[j].Index > nvi.Index)
                        {
                            pos = j;
                            break;
                        }
                    }
                    if (pos >= 0)
                    {
                        channelListForView.Insert(pos, nvi);
                    }
                    else
                    {
                        channelListForView.Add(nvi);
                    }
                }
            }
            else
            {
                // In terminal mode, usedDict is keyed by terminal ID.
                if (usedDict.ContainsKey(testCh.TerminalID))
                {
                    used = usedDict[testCh.TerminalID] > 0;
                }
                else
                {
                    used = false;
                }
                // The row is built from testCh.Terminal, which was looked up when the channel was
                // added.
                ChannelListViewItem nvi = new ChannelListViewItem(testCh.Channel, testCh.Terminal.BenchID, testCh.Terminal.TerminalNo, testCh.Terminal.ID,used,null);
                BenchTerminalSetting te = benchSetting.Terminals.Where(b => b.ID == testCh.Terminal.ID).FirstOrDefault();
                if (te!=null)
                {
                    nvi.Index = benchSetting.Terminals.IndexOf(te);
                    int pos = -1;
                    for (int j = 0; j < channelListForView.Count; j++)
                    {
                        if (channelListForView[j].Index > nvi.Index)
                        {
                            pos = j;
                            break;
                        }
                    }
                    if (pos >= 0)
                    {
                        channelListForView.Insert(pos, nvi);
                    }
                    else
                    {
                        channelListForView.Add(nvi);
                    }
                }
            }
        }
        #endregion
        #region
        /// <summary>
        /// Rows with BenchID &gt; 0 are terminal rows and are matched by bench and terminal ID.
        /// Other rows match on device ID and on the channel object compared with ==. Nothing
        /// happens if no row matches.
        /// </summary>
        private void RemoveFromChannelList(TestChannelSetting testCh)
        {
            var v = channelListForView.Where(c => c.BenchID > 0 ? (c.BenchID == testCh.BenchID && c.TerminalID == testCh.TerminalID) : (c.DevID == testCh.DevID && c.dcs == testCh.Channel)).FirstOrDefault();
            if (v != null)
            {
                channelListForView.Remove(v);
            }
        }
        #endregion
    }
}
