/*
 * Panel that lists the channels of one test group in a data grid, bound to its own
 * ChannelViewItems and GroupName. AddChannel wraps each setting in a ChannelSettingViewItem and
 * reports it through ChannelAdded. Removals report each setting through ChannelRemoved before
 * dropping the row. When the control loads, the device and channel columns are relabeled and
 * rebound to follow the global channel identifier mode. Initialize returns the panel to an empty
 * state and detaches both callbacks, so they must be assigned again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using MelviRix.Test.Base;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Resources;

namespace MelviRix.Test.Panel
{
    public partial class GroupChannelSettingPanel : UserControl, INotifyPropertyChanged, IChannelSettingPanel
    {
        #region Interface

        /// <summary>
        /// Callbacks receive the panel, the affected TestChannelSetting and null as the third
        /// argument.
        /// </summary>
        public ChannelItemChangedEventHandler ChannelAdded { get; set; }
        public ChannelItemChangedEventHandler ChannelRemoved { get; set; }
        public ObservableCollection<ChannelSettingViewItem> ChannelViewItems { get; set; }

        #endregion

        #region Property

        private string groupName;
        public string GroupName
        {
            get { return groupName; }
            set
            {
                groupName = value;
                OnPropertyChanged("GroupName");
            }
        }

        public int ChannelNum
        {
            get { return ChannelViewItems.Count; }
        }

        #endregion

        #region Functions

        public GroupChannelSettingPanel()
        {
            InitializeComponent();


            ChannelViewItems = new ObservableCollection<ChannelSettingViewItem>();
            groupName = "";

            // The panel is its own data context, so bindings in its markup resolve against these
            // properties.
            this.DataContext = this;
        }

        public void Initialize()
        {
            ChannelAdded = null;
            ChannelRemoved = null;
            ChannelViewItems.Clear();
            GroupName = "";
        }

        public void EnablePanel(bool enable)
        {
            this.tbGroupName.IsEnabled = enable;
            // Disabling turns off the group name box and makes the grid read-only.
            this.dgTestGroup.IsReadOnly = !enable;
        }
        public void AddChannel(TestChannelSetting testChannelSetting, IServerDataModel serverDataModel)
        {
            ChannelSettingViewItem channelSettingViewItem = new ChannelSettingViewItem(testChannelSetting, serverDataModel);
            this.ChannelViewItems.Add(channelSettingViewItem);

            if (ChannelAdded != null)
                ChannelAdded(this, channelSettingViewItem.testChannelSetting, null);
        }


        public void RemoveSelectedChannels()
        {
            // SelectedIndex is -1 when no row is selected, in which case nothing is removed.
            if (dgTestGroup.SelectedIndex != -1)
            {
                // Walks the selection backwards because removing a row from ChannelViewItems also
                // drops it from SelectedItems; going forward would skip rows as indexes shift.
                for (int i = dgTestGroup.SelectedItems.Count - 1; i >= 0; i--)
                {
                    ChannelSettingViewItem channelSettingViewItem = dgTestGroup.SelectedItems[i] as ChannelSettingViewItem;
                    if (channelSettingViewItem != null)
                    {
                        // The callback runs while the row is still in the collection.
                        if (ChannelRemoved != null)
                            ChannelRemoved(this, channelSettingViewItem.testChannelSetting, null);
                        this.ChannelViewItems.Remove(channelSettingViewItem);
                    }
                }
            }
        }

        public void RemoveAllChannels()
        {
            // Reports every row the grid currently holds, then clears the backing collection in
            // one step.
            foreach (ChannelSettingViewItem channelSettingViewItem in dgTestGroup.Items)
            {
                if (ChannelRemoved != null)
                    ChannelRemoved(this, channelSettingViewItem.testChannelSetting, null);
            }
            this.ChannelViewItems.Clear();
        }

        public string GetChannelName(int channelIndex)
        {
            string name = "";
            // Returns an empty string for an index outside the list, e.g. -1 or Count.
            if (channelIndex >= 0 && channelIndex < ChannelViewItems.Count)
            {
                name = ChannelViewItems[channelIndex].Name;
            }
            return name;
        }

        public bool ConvertDataToFrame(TestGroupSetting setting)
        {
            return true;
        }

        public bool ConvertFrameToData(TestGroupSetting setting)
        {
            return true;
        }
        #endregion

        #region Public  Functions

        public bool ContainTermial(long termialID)
        {
            // True when any row's setting has the given terminal ID; ContainChannel does the same
            // with the device channel ID.
            return (from a in this.ChannelViewItems
                    where a.testChannelSetting.TerminalID == termialID
                    select a).FirstOrDefault() != null ? true : false;
        }

        public bool ContainChannel(long channelID)
        {
            return (from a in this.ChannelViewItems
                    where a.testChannelSetting.DevChID == channelID
                    select a).FirstOrDefault() != null ? true : false;
        }
        #endregion

        #region UIEvent

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Headers come from the panel's resource strings for the current UI culture.
            ResourceManager rs = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            ChannelIdentifiers channelIdentifier = SystemSetting.Setting.ChIdentifier;
            // In Channel mode the two columns show device name and channel number. In Terminal
            // mode the same columns show bench name and terminal number. Any other mode leaves
            // them unchanged.
            switch (channelIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    this.dgcDevice.Header = rs.GetString("IDS_Device");
                    this.dgcDevice.Binding = new Binding("DeviceName");
                    this.dgcChannelNo.Header = rs.GetString("IDS_ChannelNo");
                    this.dgcChannelNo.Binding = new Binding("ChannelNo");
                    break;
                case ChannelIdentifiers.Terminal:
                    this.dgcDevice.Header = rs.GetString("IDS_Bench");
                    this.dgcDevice.Binding = new Binding("BenchName");
                    this.dgcChannelNo.Header = rs.GetString("IDS_TerminalNo");
                    this.dgcChannelNo.Binding = new Binding("TerminalNo");
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region INotifyPropertyChanged


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
