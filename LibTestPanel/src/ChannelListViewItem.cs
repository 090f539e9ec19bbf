/*
 * Builds a list row for one device channel from a DeviceChannelSetting. The constructors store the
 * bench, terminal and usage data first. SerializeData then copies the device ID, channel number,
 * tag data and a localized status text from the setting and keeps the setting itself. The group
 * name is not stored but computed on each read through an optional callback. The other properties
 * are plain auto-properties set at construction.
 */
using System;
using System.ComponentModel;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class ChannelListViewItem : INotifyPropertyChanged
    {
        #region Interface

        public long DevID { get; set; }
        public string ChannelNo { get; set; }
        public long BenchID { get; set; }
        public string TerminalNo { get; set; }
        public long TerminalID { get; set; }
        public string Status { get; set; }
        public string TagComment { get; set; }
        public string TagNo { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Asks the callback for the group of the current TagNo and TagComment on each read;
        /// without a callback it is an empty string.
        /// </summary>
        public string GroupName
        {
            get
            {
                string groupName = "";
                if (getTagGroupNameFunc != null)
                {
                    groupName = getTagGroupNameFunc(TagNo, TagComment);
                }
                return groupName;
            }
        }
        #endregion

        #region Field

        public long channel;
        public bool IsUsed;

        private MelviRix.Monitor.GetTagGroupNameHandler getTagGroupNameFunc;

        public DeviceChannelSetting dcs;
        #endregion

        #region Constructor

        public ChannelListViewItem(DeviceChannelSetting dcs, bool isUsed, MelviRix.Monitor.GetTagGroupNameHandler getTagGroupNameFunc=null)
        {
            // IsUsed has to be set before SerializeData, because Status is derived from it there.
            IsUsed = isUsed;
            SerializeData(dcs);
            this.getTagGroupNameFunc = getTagGroupNameFunc;
        }

        public ChannelListViewItem(DeviceChannelSetting dcs, long benchID, string terminalNo, long terminalID, bool isUsed, MelviRix.Monitor.GetTagGroupNameHandler getTagGroupNameFunc = null)
        {
            BenchID = benchID;
            TerminalNo = terminalNo;
            TerminalID = terminalID;
            IsUsed = isUsed;
            SerializeData(dcs);
            this.getTagGroupNameFunc = getTagGroupNameFunc;
        }

        #endregion

        #region Private Function

        private void SerializeData(DeviceChannelSetting dcs)
        {
            DevID = dcs.DevID;
            channel = dcs.Channel.no;
            // The label is built from the raw channel number cast to uint.
            ChannelNo = ChannelLabelMaker.MakeDevChannelLabel((uint)channel);
            Status = IsUsed ? Resource.IDS_IsUsed : Resource.IDS_Free;
            TagComment = dcs.Channel.tagComment;
            TagNo = dcs.Channel.tagNo;

            this.dcs = dcs;
        }
        #endregion

        #region INotifyPropertyChanged


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


        private void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
        }
        #endregion
    }

}
