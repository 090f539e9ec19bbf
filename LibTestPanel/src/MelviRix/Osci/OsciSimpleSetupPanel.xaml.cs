/*
 * Code-behind for a panel that edits an OsciDevice through an OsciSetupDataModel used as its
 * DataContext. Setup loads the device and tags channel rows with relations from two index lists.
 * GetDevice writes the chosen sample rate back into the same device object and rebuilds the lists.
 * In each list, position k stands for relation I(k+1) or U(k+1), and the entry is a channel row
 * index, or -1 where no row has that relation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace MelviRix.Osci
{
    /// <summary>
    /// OsciSimpleSetupPanel.xaml 的交互逻辑
    /// </summary>
    public partial class OsciSimpleSetupPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Created in the constructor and never replaced, so DataContext and this field always
        /// point to the same model.
        /// </summary>
        private OsciSetupDataModel dataModel;

        public OsciSimpleSetupPanel()
        {
            InitializeComponent();
            this.dataModel = new OsciSetupDataModel();
            this.DataContext = this.dataModel;
        }

        public void Setup(OsciDevice device, List<Int32> IChList, List<Int32> UChList)
        {
            this.dataModel.Setup(device);

            this.ConvertDataToFrame(IChList, UChList);
        }

        /// <summary>
        /// Toggles editing of the channel grid columns and the sample-rate selector together.
        /// </summary>
        public void EnablePanel(Boolean enable)
        {
            this.dgcCoupling.IsReadOnly = !enable;
            this.dgcProbe.IsReadOnly = !enable;
            this.dgcRange.IsReadOnly = !enable;

            this.dgcAXB.IsReadOnly = !enable;
            this.dgcA.IsReadOnly = !enable;
            this.dgcB.IsReadOnly = !enable;
            this.dgcUnit.IsReadOnly = !enable;
            this.dgcRelation.IsReadOnly = !enable;

            this.cbSampleRate.IsEnabled = enable;
        }

        /// <summary>
        /// Returns the same Device instance given to Setup, with its SampleRate possibly updated in
        /// place.
        /// </summary>
        public OsciDevice GetDevice(out List<Int32> IChList, out List<Int32> UChList)
        {
            this.ConvertFrameToData(out IChList, out UChList);
            return this.dataModel.Device;
        }

        public void EndEditing()
        {
            // Commits a pending row edit into the bound items, so a later GetDevice sees values
            // still being typed in the grid.
            this.dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void ConvertDataToFrame(List<Int32> IChList, List<Int32> UChList)
        {
            this.cbSampleRate.SelectedValue = this.dataModel.Device.SampleRate;
            // Called explicitly because setting SelectedValue raises SelectionChanged only when
            // the value actually changes.
            this.dataModel.UpdateRecordLengthDisplayLabel(this.dataModel.Device.SampleRate);

            for (Int32 i = 0; i < IChList.Count; i++)
            {
                Int32 channelNumber = IChList[i];
                ChannelRelationType relationType;
                // Example: with IChList = [2, -1], row 2 gets I1 and the -1 entry is skipped by
                // the range check. An index whose name "I{n}" isn't an enum name is ignored as
                // well. Rows not named in either list keep whatever RelationType they already had.
                if ((channelNumber >= 0) && (channelNumber < this.dataModel.ChannelViewItems.Count)
                    &&  Enum.TryParse(string.Format("I{0}", i + 1), out relationType))
                {
                    this.dataModel.ChannelViewItems[channelNumber].RelationType = (Int32)relationType;
                }
            }

            for (Int32 i = 0; i < UChList.Count; i++)
            {
                Int32 channelNumber = UChList[i];
                ChannelRelationType relationType;
                if ((channelNumber >= 0) && (channelNumber < this.dataModel.ChannelViewItems.Count)
                    && Enum.TryParse(string.Format("U{0}", i + 1), out relationType))
                {
                    this.dataModel.ChannelViewItems[channelNumber].RelationType = (Int32)relationType;
                }
            }
        }

        private void ConvertFrameToData(out List<Int32> IChList, out List<Int32> UChList)
        {
            Int64 sampleRate = 1000;
            // A missing or unparsable selection leaves Device.SampleRate unchanged. The initial
            // 1000 is never stored, because TryParse overwrites it.
            if (this.cbSampleRate.SelectedValue != null
                && Int64.TryParse(this.cbSampleRate.SelectedValue.ToString(), out sampleRate))
            {
                this.dataModel.Device.SampleRate = sampleRate;
            }

            IChList = new List<Int32>();
            UChList = new List<Int32>();

            // One entry for each relation value from I1 through I12, in order. That matches the
            // positions ConvertDataToFrame reads.
            for (Int32 i = (Int32)ChannelRelationType.I1; i <= (Int32)ChannelRelationType.I12; i++)
            {
                OsciChannelSettingViewItem item;
                Int32 index;
                // GetItem returns the first row with this relation, so if two rows share one, only
                // the lower index is recorded.
                if (this.GetItem((ChannelRelationType)i, out item, out index))
                {
                    IChList.Add(index);
                }
                else
                {
                    IChList.Add(-1);
                }
            }

            for (Int32 i = (Int32)ChannelRelationType.U1; i <= (Int32)ChannelRelationType.U12; i++)
            {
                OsciChannelSettingViewItem item;
                Int32 index;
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
        /// Only refreshes the record-length labels. Device.SampleRate changes only in
        /// ConvertFrameToData.
        /// </summary>
        private void cbSampleRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(this.cbSampleRate.SelectedValue != null)
            {
                Int64 sampleRate = 1000;
                if (Int64.TryParse(this.cbSampleRate.SelectedValue.ToString(), out sampleRate))
                {
                    this.dataModel.UpdateRecordLengthDisplayLabel(sampleRate);
                }
            }
        }

        /// <summary>
        /// Linear search that stops at the first row whose RelationType equals type; returns false
        /// with index -1 when no row has it.
        /// </summary>
        private Boolean GetItem(ChannelRelationType type, out OsciChannelSettingViewItem item, out Int32 index)
        {
            item = null;
            index = -1;

            for (int i = 0; i < this.dataModel.ChannelViewItems.Count && item == null; i++)
            {
                if (this.dataModel.ChannelViewItems[i].RelationType == (Int32)type)
                {
                    item = this.dataModel.ChannelViewItems[i];
                    index = i;
                }
            }

            return item != null;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
