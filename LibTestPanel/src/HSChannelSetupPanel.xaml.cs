namespace MelviRix.Test.Panel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Controls;

    using Osci;

    /// <summary>
    /// ChannelSetupPanel.xaml 的互動邏輯.
    /// </summary>
    public partial class HSChannelSetupPanel : UserControl, INotifyPropertyChanged
    {
        private HSChannelSetupDataModel dataModel;

        public event PropertyChangedEventHandler PropertyChanged;

        public HSChannelSetupPanel()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The model's Setup must come first, because ConvertDataToFrame sets SampleRate through a
        /// setter that needs the rate and record length lists; device must not be null, since its
        /// rate is read there.
        /// </summary>
        public void Setup(string devType, OsciDevice device, List<int> IChList, List<int> UChList)
        {
            this.dataModel = new HSChannelSetupDataModel();
            this.dataModel.Setup(devType, device);
            this.DataContext = this.dataModel;

            this.ConvertDataToFrame(IChList, UChList);
        }

        public void EnablePanel(bool enable)
        {
            this.dgcChannelLabel.IsReadOnly = !enable;
            this.dgcUnit.IsReadOnly = !enable;
            this.cbSampleRate.IsEnabled = enable;
            this.cbRecordLength.IsEnabled = enable;
        }

        public OsciDevice GetDevice(out List<int> IChList, out List<int> UChList)
        {
            this.ConvertFrameToData(out IChList, out UChList);
            return this.dataModel.Device;
        }

        public void EndEditing()
        {
            // Commits the current row's pending edit in dgTestGroup so its bound item holds the
            // entered value.
            this.dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void ConvertDataToFrame(List<int> IChList, List<int> UChList)
        {
            // 同步到 Channel Setup Panel.
            this.dataModel.SampleRate = (int)this.dataModel.Device.SampleRate;
            // The SampleRate assignment above clamps the rate, rebuilds the record length choices
            // and may move the device's record time, so this writes back the value already on the
            // device.
            this.dataModel.RecordTime = (int)this.dataModel.Device.RecordTime;

            // 整理後，有幾個觀測通道就有幾個 I.
            for (int i = 0; i < IChList.Count; i++)
            {
                // Position i of IChList holds the row index for role I(i+1): IChList [3, -1, 0]
                // gives row 3 the role I1 and row 0 the role I3. Negative or out-of-range indexes,
                // and positions with no matching role name, are skipped.
                int index = IChList[i];
                ChannelRelationType chRelType;
                if (index >= 0 &&
                    index < this.dataModel.ChannelViewItems.Count &&
                    Enum.TryParse<ChannelRelationType>(string.Format("I{0}", i + 1), out chRelType))
                {
                    this.dataModel.ChannelViewItems[index].RelationType = (int)chRelType;
                }
            }

            for (int i = 0; i < UChList.Count; i++)
            {
                int index = UChList[i];
                ChannelRelationType chRelType;
                if (index >= 0 &&
                    index < this.dataModel.ChannelViewItems.Count &&
                    Enum.TryParse<ChannelRelationType>(string.Format("U{0}", i + 1), out chRelType))
                {
                    this.dataModel.ChannelViewItems[index].RelationType = (int)chRelType;
                }
            }
        }

        /// <summary>
        /// Always returns twelve entries per list; position i holds the row index of role I(i+1) or
        /// U(i+1), or -1 when no row has that role.
        /// </summary>
        private void ConvertFrameToData(out List<int> IChList, out List<int> UChList)
        {
            IChList = new List<int>();
            UChList = new List<int>();

            for (int i = 1; i <= 12; i++)
            {
                HSChannelSettingViewItem item;
                int index;
                if (this.GetItem((ChannelRelationType)i, out item, out index))
                {
                    IChList.Add(index);
                }
                else
                {
                    IChList.Add(-1);
                }
            }

            for (int i = 13; i <= 24; i++)
            {
                HSChannelSettingViewItem item;
                int index;
                if (this.GetItem((ChannelRelationType)i, out item, out index))
                {
                    UChList.Add(index);
                }
                else
                {
                    UChList.Add(-1);
                }
            }
        }

        /// <summary>
        /// Returns the lowest-index row with the given role, so when several rows share a role only
        /// the first is reported.
        /// </summary>
        private bool GetItem(ChannelRelationType type, out HSChannelSettingViewItem item, out int index)
        {
            item = null;
            index = -1;
            for (int i = 0; i < this.dataModel.ChannelViewItems.Count && item == null; i++)
            {
                if (this.dataModel.ChannelViewItems[i].RelationType == (int)type)
                {
                    item = this.dataModel.ChannelViewItems[i];
                    index = i;
                }
            }

            return (item != null);
        }

        #region Event

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion Event
    }
}
