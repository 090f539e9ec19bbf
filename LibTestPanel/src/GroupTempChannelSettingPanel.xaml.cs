/*
 * Lets a user edit the channel list of one test group in a WPF grid whose rows are the
 * ChannelInfoSettingViewItem objects in ChannelViewItems. AddChannel and the remove methods change
 * that collection and report each change through ChannelAdded and ChannelRemoved, so a listener
 * can keep its own channel list in step. ConvertDataToFrame copies the ambient and judge row
 * indexes from AmbientSetting and JudgeSetting onto the rows, and ConvertFrameToData reads them
 * back and writes row names into a TestGroupSetting. Toolbar handlers apply bulk toggles, copies,
 * numbering and clipboard pastes to the selected rows. Each row's number comes from its position
 * in the collection, so every insert or removal re-raises "No" on the rows that moved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Collections.ObjectModel;
using MelviRix.Test.Base;
using System.Reflection;
using System.Resources;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// GroupTempChannelSettingPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class GroupTempChannelSettingPanel : UserControl, INotifyPropertyChanged, IChannelSettingPanel
    {
        /// <summary>
        /// Pairs a display name with a value for the static item lists below.
        /// </summary>
        public struct NameValuePair<T>
        {
            public string Name { get; set; }
            public T Value { get; set; }
            public NameValuePair( string name, T v )
            {
                this.Name = name;
                this.Value = v;
            }
        }
        /// <summary>
        /// Decimal-point choices 0 to 6, each shown as its own digit; these static lists are shared
        /// by every panel instance.
        /// </summary>
        public static List<NameValuePair<int>> DeciPosItems =
            new List<NameValuePair<int>>
        {
            new NameValuePair<int>("0",  0), new NameValuePair<int>("1", 1),
            new NameValuePair<int>("2", 2), new NameValuePair<int>("3", 3),
            new NameValuePair<int>("4", 4), new NameValuePair<int>("5", 5),
            new NameValuePair<int>("6", 6)  };

        /// <summary>
        /// Alarm type choices, with short values 0, 1 and 2 under the names None, H and L.
        /// </summary>
        public static List<NameValuePair<short>> AlarmTypeItems =
        new List<NameValuePair<short>>
        {
            new NameValuePair<short>("None", 0), new NameValuePair<short>("H", 1),
            new NameValuePair<short>("L", 2)  };

        /// <summary>
        /// Type choices whose Name and Value are the same string in every entry, including the
        /// leading empty pair, so the list also offers the blank value.
        /// </summary>
        public static List<NameValuePair<string>> TCTypeItems =
new List<NameValuePair<string>>
        {
            new NameValuePair<string>("", ""), new NameValuePair<string>("R", "R"),
            new NameValuePair<string>("S", "S"), new NameValuePair<string>("B", "B"),
            new NameValuePair<string>("K", "K"), new NameValuePair<string>("K-H", "K-H"),
            new NameValuePair<string>("E", "E"), new NameValuePair<string>("J", "J"),
            new NameValuePair<string>("T", "T"), new NameValuePair<string>("N", "N"),
            new NameValuePair<string>("W", "W"),
            new NameValuePair<string>("L", "L"), new NameValuePair<string>("U", "U"),
            new NameValuePair<string>("WRe3-25", "WRe3-25"),
            new NameValuePair<string>("PLATINEL", "PLATINEL"),
            new NameValuePair<string>("PR20-40", "PR20-40"),
            new NameValuePair<string>("KpvsAu7Fe", "KpvsAu7Fe"),
            new NameValuePair<string>("NiNiMo", "NiNiMo"),
            new NameValuePair<string>("WWRe26", "WWRe26"),
            new NameValuePair<string>("N14", "N14"),
            new NameValuePair<string>("XK", "XK")
        };
        /// <summary>
        /// Upper limit on a row name, applied when names are written out, numbered or pasted;
        /// longer names are cut to their first 32 characters.
        /// </summary>
        private const int TestPointNameMaxLength = 32;
        /// <summary>
        /// Raised by AddChannel with this panel, the new channel's setting, and the setting of the
        /// row it was inserted before, or null when it was appended.
        /// </summary>
        public ChannelItemChangedEventHandler ChannelAdded { get; set; }
        /// <summary>
        /// Raised once for each removed row, always with null as the third argument; Initialize
        /// sets both handlers back to null.
        /// </summary>
        public ChannelItemChangedEventHandler ChannelRemoved { get; set; }

        public ObservableCollection<ChannelInfoSettingViewItem> ChannelViewItems { get; set; }

        /// <summary>
        /// Its TagIndexList holds the row indexes of ambient channels, filled by ConvertFrameToData
        /// and applied by ConvertDataToFrame.
        /// </summary>
        public GroupAmbientSetting AmbientSetting { get; set; }
        /// <summary>
        /// Same shape as AmbientSetting, but its TagIndexList holds the row indexes of judge
        /// channels.
        /// </summary>
        public GroupAmbientSetting JudgeSetting { get; set; }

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

        /// <summary>
        /// Counts rows in the collection, not the selection.
        /// </summary>
        public int ChannelNum
        {
            get { return ChannelViewItems.Count; }
        }

        public GroupTempChannelSettingPanel()
        {
            InitializeComponent();

            ChannelViewItems = new ObservableCollection<ChannelInfoSettingViewItem>();
            AmbientSetting = new GroupAmbientSetting();
            JudgeSetting = new GroupAmbientSetting();
            this.groupName = "";

            // Makes the panel itself the binding source, so XAML bindings to GroupName and
            // ChannelViewItems resolve against these properties.
            this.DataContext = this;
        }
        /// <summary>
        /// Readies the panel for reuse by dropping both handlers and emptying the rows; because the
        /// handlers are dropped first and Clear does not call them, no ChannelRemoved is raised for
        /// rows cleared here.
        /// </summary>
        public void Initialize()
        {
            this.ChannelAdded = null;
            this.ChannelRemoved = null;

            ChannelViewItems.Clear();
            this.GroupName = "";
        }
        /// <summary>
        /// A read-only grid also disables every toolbar handler below, since each one first checks
        /// dgTestGroup.IsReadOnly; rows are told of IsEnabled by hand because setting the field
        /// alone raises nothing here.
        /// </summary>
        public void EnablePanel(bool enable)
        {
            this.tbGroupName.IsEnabled = enable;
            this.dgTestGroup.IsReadOnly = !enable;

            foreach (var item in ChannelViewItems)
            {
                item.IsEnabled = enable;
                item.Changed("IsEnabled");
            }
        }
        public void EnablePanelExt(bool enable)
        {
            foreach (var item in ChannelViewItems)
            {
                item.IsEnabledExt = enable;
                item.Changed("IsEnabledExt");
                // IsAmbientEnabled is notified together with IsEnabledExt so bindings to it are
                // refreshed as well.
                item.Changed("IsAmbientEnabled");
            }
        }
        /// <summary>
        /// Collapses fixed grid column positions; the indexes follow the column order in the XAML,
        /// so reordering columns there changes what is hidden, and an index past the last column
        /// throws.
        /// </summary>
        public void HideExtendColumns()
        {
            var indexlist = new List<int> { 1, 2, 7, 12, 13, 14 };
            indexlist.ForEach(index =>
            {
                this.dgTestGroup.Columns[index].Visibility = Visibility.Collapsed;
            });
        }
        /// <summary>
        /// Same as above with caller-supplied column positions.
        /// </summary>
        public void HideExtendColumns(int[] extendColumnIndexes)
        {
            extendColumnIndexes.ToList().ForEach(index =>
            {
                this.dgTestGroup.Columns[index].Visibility = Visibility.Collapsed;
            });
        }
        /// <summary>
        /// Wraps the setting in a row item and inserts it before the selected row, or appends it
        /// when nothing is selected.
        /// </summary>
        public void AddChannel(TestChannelSetting testChannelSetting, IServerDataModel serverDataModel)
        {
            var channelItem = new ChannelInfoSettingViewItem(testChannelSetting, serverDataModel, true);
            // Lets the row ask for its current position, which is how its "No" value follows
            // inserts and removals.
            channelItem.GetChannelIndexFunc = GetChannelIndex;

            // Temperature channels start as judge channels; in UL product mode an empty Ext is set
            // to "J" so the row starts with that type.
            if (ChannelHelper.IsTemperatureChannel(channelItem.Unit))
            {
                channelItem.IsJudgeChannel = true;

                if (serverDataModel.ProductMode == "UL" && 
                    string.IsNullOrEmpty(channelItem.Ext)) {
                    channelItem.Ext = "J";
                }
            }
            ChannelInfoSettingViewItem nextItem = null;
            int insertIndex = dgTestGroup.SelectedIndex;
            if ( insertIndex >= 0 )
            {
                // The selected item is the one the new row is inserted before, so its setting is
                // passed to listeners as the following channel.
                nextItem = dgTestGroup.SelectedItem as ChannelInfoSettingViewItem;
                this.ChannelViewItems.Insert( insertIndex, channelItem );
            }
            else
            {
                this.ChannelViewItems.Add( channelItem );
            }

            if ( this.ChannelAdded != null )
            {
                this.ChannelAdded(this, channelItem.testChannelSetting, nextItem != null ? nextItem.testChannelSetting : null);
            }
            // Rows after the insert point move down one place; with five rows and row 2 selected,
            // the new row takes index 2 and rows 3 to 5 are told to refresh "No".
            if( insertIndex >= 0 )
            {
                // チャンネル番号マップが変更されるので番号再設定
                for (int i = insertIndex + 1; i < ChannelViewItems.Count; i++)
                {
                    ChannelViewItems[i].Changed("No");
                }
            }

        }

        /// <summary>
        /// Removes every selected row, raising ChannelRemoved for each before the removal, then
        /// renumbers all remaining rows.
        /// </summary>
        public void RemoveSelectedChannels()
        {
            if ( this.dgTestGroup.SelectedIndex != -1 )
            {
                // The grid drops a removed item from SelectedItems, so walking from the end keeps
                // the indexes still to be visited valid.
                for (int Index = dgTestGroup.SelectedItems.Count - 1; Index >= 0; Index--)
                {
                    ChannelInfoSettingViewItem item = this.dgTestGroup.SelectedItems[Index] as ChannelInfoSettingViewItem;
                    if (item != null)
                    {
                        if (this.ChannelRemoved != null)
                        {
                            this.ChannelRemoved(this, item.testChannelSetting, null);
                        }
                        this.ChannelViewItems.Remove(item);
                    }
                }
                foreach (var item in ChannelViewItems )
                {
                    item.Changed("No");
                }
            }
        }
        /// <summary>
        /// Raises ChannelRemoved for every grid row first, then empties the collection in one step.
        /// </summary>
        public void RemoveAllChannels()
        {
            foreach (var item in this.dgTestGroup.Items)
            {
                if (this.ChannelRemoved != null)
                {
                    this.ChannelRemoved(this, ((ChannelInfoSettingViewItem)item).testChannelSetting, null);
                }
            }
            this.ChannelViewItems.Clear();
        }

        /// <summary>
        /// Returns an empty string for an index outside the rows, including negative ones.
        /// </summary>
        public string GetChannelName( int channelIndex )
        {
            string name = "";
            if ( channelIndex >= 0 && channelIndex < ChannelViewItems.Count )
            {
                name = ChannelViewItems[channelIndex].Name;
            }
            return name;
        }

        /// <summary>
        /// True when any row's setting uses the given terminal ID.
        /// </summary>
        public bool ContainTermial( long termialID )
        {
            var result = ChannelViewItems.Where( a => a.testChannelSetting.TerminalID == termialID ).FirstOrDefault();
            return result != null;
        }

        /// <summary>
        /// True when any row's setting uses the given device channel ID.
        /// </summary>
        public bool ContainChannel( long channelID )
        {
            var result = ChannelViewItems.Where( a => a.testChannelSetting.DevChID == channelID ).FirstOrDefault();
            return result != null;
        }

        /// <summary>
        /// Rebuilds each row's ambient and judge flags from the stored index lists: all flags are
        /// cleared first, then set only for indexes inside the row range, so stale or out-of-range
        /// indexes are ignored; it always returns true.
        /// </summary>
        public bool ConvertDataToFrame( TestGroupSetting setting )
        {
            foreach( var item in ChannelViewItems )
            {
                item.ambient = false;
                item.IsJudgeChannel = false;
            }

            for ( int i = 0; i < AmbientSetting.TagIndexList.Count; i++ )
            {
                int chIndex = (int)AmbientSetting.TagIndexList[i];
                if ( chIndex >=0 && chIndex < ChannelViewItems.Count )
                {
                    ChannelViewItems[chIndex].ambient = true;
                }
            }

            for (int i = 0; i < JudgeSetting.TagIndexList.Count; i++)
            {
                int chIndex = (int)JudgeSetting.TagIndexList[i];
                if (chIndex >= 0 && chIndex < ChannelViewItems.Count)
                {
                    ChannelViewItems[chIndex].IsJudgeChannel = true;
                }
            }

            // Flags were assigned directly, so bindings are told afterwards in one pass.
            foreach (var item in ChannelViewItems)
            {
                item.Changed("IsAmbientTemperature");
                item.Changed("IsJudgeChannel");
            }

            return true;
        }


        /// <summary>
        /// Rebuilds both index lists from the rows' current flags and copies each row's name, cut
        /// to 32 characters, into the matching entry of setting.Channels; that list must hold at
        /// least as many entries as there are rows, or indexing throws.
        /// </summary>
        public bool ConvertFrameToData(TestGroupSetting setting)
        {
            bool result = true;
            AmbientSetting.TagIndexList.Clear();
            JudgeSetting.TagIndexList.Clear();
            for (int i = 0; i < ChannelViewItems.Count; i++)
            {
                if ( ChannelViewItems[i].IsAmbientTemperature )
                {
                    AmbientSetting.TagIndexList.Add( (short)i );
                }
                if ( ChannelViewItems[i].IsJudgeChannel )
                {
                    JudgeSetting.TagIndexList.Add( (short)i );
                }
                setting.Channels[i].Name = ChannelViewItems[i].Name;
                if( setting.Channels[i].Name.Length > TestPointNameMaxLength )
                {
                    setting.Channels[i].Name = setting.Channels[i].Name.Substring(0, TestPointNameMaxLength);
                }
            }
            // result is still true here, so the return value is decided by the ambient count
            // alone: more than three ambient rows gives false, but the lists and names have been
            // written by then either way.
            if (result)
            {
                result = AmbientSetting.TagIndexList.Count <= 3;
            }
            return result;
        }

        /// <summary>
        /// Picks column headers and bindings from the system channel identifier mode, using
        /// localized strings; any other mode keeps what the XAML defines.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var resMgr = new ResourceManager( "MelviRix.Test.Panel.Resource", typeof( MelviRix.Test.Panel.Resource ).Assembly);
            switch( SystemSetting.Setting.ChIdentifier )
            {
                case ChannelIdentifiers.Channel:
                    this.dgcDevice.Header = resMgr.GetString( "IDS_Device" );
                    this.dgcDevice.Binding = new Binding( "DeviceName" );
                    this.dgcChannelNo.Header = resMgr.GetString( "IDS_ChannelNo" );
                    this.dgcChannelNo.Binding = new Binding( "ChannelNo" );
                    break;
                case ChannelIdentifiers.Terminal:
                    this.dgcDevice.Header = resMgr.GetString("IDS_Bench");
                    this.dgcDevice.Binding = new Binding( "BenchName" );
                    this.dgcChannelNo.Header = resMgr.GetString( "IDS_TerminalNo" );
                    this.dgcChannelNo.Binding = new Binding( "TerminalNo" );
                    break;
            }
        }

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if ( PropertyChanged != null )
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Common functions

        /// <summary>
        /// Returns -1 for an item no longer in the collection.
        /// </summary>
        private int GetChannelIndex(ChannelInfoSettingViewItem item)
        {
            return ChannelViewItems.IndexOf(item);
        }
        /// <summary>
        /// Handles toggle buttons; the pending row edit is committed first so the flags read below
        /// include what the user just typed.
        /// </summary>
        private void toolReveaseClicked(object sender, RoutedEventArgs e)
        {
            if (!dgTestGroup.IsReadOnly)
            {
                this.dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
                Button btn = sender as Button;
                // "WaveNoUse" selects all rows unless all are already selected, in which case it
                // clears the selection, leaving nothing for the toggles below to act on.
                if (btn.CommandParameter.ToString() == "WaveNoUse")
                {
                    if (this.dgTestGroup.SelectedItems.Count < this.ChannelViewItems.Count)
                    {
                        this.dgTestGroup.SelectAll();
                    }
                    else
                    {
                        this.dgTestGroup.UnselectAll();
                    }
                }

                // Each toggle sets every selected row to the opposite of the first selected row's
                // current flag, so a mixed selection becomes uniform: if the first row is ambient,
                // all selected rows become non-ambient.
                if (this.dgTestGroup.SelectedItems.Count > 0)
                {
                    ChannelInfoSettingViewItem item = this.dgTestGroup.SelectedItems[0] as ChannelInfoSettingViewItem;
                    if (btn.CommandParameter.ToString() == "AmbientUse")
                    {
                        bool ambient = !item.IsAmbientTemperature;
                        for (int i = 0; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).IsAmbientTemperature = ambient;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("IsAmbientTemperature");
                        }
                    }
                    else if(btn.CommandParameter.ToString() == "JudgeUse")
                    {
                        bool isJudge = !item.IsJudgeChannel;
                        for (int i = 0; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).IsJudgeChannel = isJudge;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("IsJudgeChannel");
                        }
                    }
                    else if( btn.CommandParameter.ToString() == "AB")
                    {
                        var isScaling = !item.IsScaling;
                        for (int i = 0; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).IsScaling = isScaling;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("IsScaling");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies one field from the first selected row to the other selected rows, chosen by the
        /// button's CommandParameter; the loops start at 1 because index 0 is the source.
        /// </summary>
        private void toolCopyClicked(object sender, RoutedEventArgs e)
        {
            if (!dgTestGroup.IsReadOnly)
            {
                this.dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
                Button btn = sender as Button;
                if (this.dgTestGroup.SelectedItems.Count > 0)
                {
                    ChannelInfoSettingViewItem item = this.dgTestGroup.SelectedItems[0] as ChannelInfoSettingViewItem;
                    if (btn.CommandParameter.ToString() == "Unit")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Unit = item.Unit;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("Unit");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "DeciPos")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).DecimalPoint = item.DecimalPoint;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("DecimalPoint");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "Max")
                    {
                        // Numeric fields are notified under their Disp property names rather than
                        // the names of the properties assigned.
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Max = item.Max;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("MaxDisp");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "Min")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Min = item.Min;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("MinDisp");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "A")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).A = item.A;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("ADisp");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "B")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).B = item.B;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("BDisp");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "Math")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).MathExpression = item.MathExpression;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("MathExpression");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "AlarmType01")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).AlarmType01 = item.AlarmType01;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("AlarmType01");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "AlarmValue01")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).AlarmValue01 = item.AlarmValue01;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("AlarmValueDisp01");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "AlarmType02")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).AlarmType02 = item.AlarmType02;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("AlarmType02");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "AlarmValue02")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).AlarmValue02 = item.AlarmValue02;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("AlarmValueDisp02");
                        }
                    }
                    else if (btn.CommandParameter.ToString() == "TCType")
                    {
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Ext = item.Ext;
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("Ext");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Numbers the names of the other selected rows from the first row's trailing digits,
        /// keeping their width.
        /// </summary>
        private void toolIncreaseClicked(object sender, RoutedEventArgs e)
        {
            if (!dgTestGroup.IsReadOnly)
            {
                this.dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
                Button btn = sender as Button;
                if (this.dgTestGroup.SelectedItems.Count > 0)
                {

                    ChannelInfoSettingViewItem baseItem = this.dgTestGroup.SelectedItems[0] as ChannelInfoSettingViewItem;

                    if (btn.CommandParameter.ToString() == "TestPoint")
                    {
                        string baseStr;
                        int digitNum;
                        int value;
                        // With "TP09" the base is "TP", two digits and value 9, so the following
                        // rows get "TP10", "TP11" and so on; a name with no trailing digits gives
                        // width 0 and value 0, so the rows get the name plus 1, 2, 3.
                        ParseStringEndDigit(baseItem.Name, out baseStr, out digitNum, out value);
                        int step = 1;
                        for (int i = 1; i < this.dgTestGroup.SelectedItems.Count; i++)
                        {
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Name = MakeNameByPattern(baseStr, digitNum, value + step++, TestPointNameMaxLength);
                            ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("Name");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Pastes clipboard lines as row names, one line per selected row in selection order; extra
        /// lines or extra rows are left alone.
        /// </summary>
        private void toolPasteClicked(object sender, RoutedEventArgs e)
        {
            if (!dgTestGroup.IsReadOnly)
            {
                this.dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
                Button btn = sender as Button;
                if (this.dgTestGroup.SelectedItems.Count > 0)
                {

                    ChannelInfoSettingViewItem baseItem = this.dgTestGroup.SelectedItems[0] as ChannelInfoSettingViewItem;
                    if (btn.CommandParameter.ToString() == "TestPoint")
                    {
                        IDataObject iData = Clipboard.GetDataObject();

                        if (iData.GetDataPresent(DataFormats.Text))
                        {
                            string str = (string)iData.GetData(DataFormats.Text);
                            // One trailing newline is dropped so copied text ending in a line
                            // break does not add an empty last entry.
                            if (str.EndsWith("\n"))
                            {
                                str = str.Substring(0, str.Length - 1);
                            }
                            string[] strs = str.Split('\n');
                            for (int i = 0; i < this.dgTestGroup.SelectedItems.Count && i < strs.Length; i++)
                            {
                                // Splitting on '\n' leaves '\r' from CRLF text, so it is trimmed
                                // along with spaces; "A\r\nB\r\n" becomes "A" and "B".
                                string trimStr = strs[i].Trim('\r', '\n', ' ');
                                ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Name = CutString(trimStr, TestPointNameMaxLength);
                                ((ChannelInfoSettingViewItem)this.dgTestGroup.SelectedItems[i]).Changed("Name");
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 文字列末尾にある数値を切り出す
        /// </summary>
        /// <param name="str">切り出し対象文字列</param>
        /// <param name="baseStr">数字以外から成る文字列</param>
        /// <param name="digitNum">数値部分の桁数</param>
        /// <param name="value">数値部分の数値データ</param>
        public static void ParseStringEndDigit(string str, out string baseStr, out int digitNum, out int value)
        {
            // With no trailing digits, or an empty string, the outputs stay at the whole string, 0
            // digits and value 0.
            baseStr = str;
            digitNum = 0;
            value = 0;
            // Grows the suffix one character at a time from the end and keeps the longest one that
            // parses: for "CH012" the suffixes "2", "12" and "012" parse and "H012" does not, so
            // the base is "CH", three digits, value 12.
            for (int i = 0; i < str.Length; i++)
            {
                string target = str.Substring(str.Length - i - 1);
                int targetValue;
                if (int.TryParse(target, out targetValue))
                {
                    digitNum = target.Length;
                    baseStr = str.Substring(0, str.Length - digitNum);
                    value = targetValue;
                }
                else
                {
                    // Stops at the first suffix that fails to parse, which also ends the scan once
                    // the digits no longer fit in an int, keeping the last suffix that did.
                    break;
                }
            }
        }
        /// <summary>
        /// The "D" format pads with zeros to at least digitNum digits but never cuts: base "TP",
        /// width 2 and number 100 give "TP100", which is then cut to length.
        /// </summary>
        public string MakeNameByPattern(string baseName, int digitNum, int no, int length)
        {
            string pattern = string.Format("D{0}", digitNum);
            string postStr = no.ToString(pattern);

            return CutString(baseName + postStr, length);
        }

        /// <summary>
        /// Keeps the first length characters when the string is longer, otherwise returns it
        /// unchanged.
        /// </summary>
        protected static string CutString(string str, int length)
        {
            string retVal;
            if (str.Length > length)
            {
                retVal = str.Substring(0, length);
            }
            else
            {
                retVal = str;
            }
            return retVal;
        }
    }
}
