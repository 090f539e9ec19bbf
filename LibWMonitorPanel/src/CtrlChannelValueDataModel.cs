using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Script;

namespace MelviRix.Monitor
{
    /// <summary>One output channel of the output page: its name, set value and last measured value.</summary>
    public class CtrlChannelValueItem : INotifyPropertyChanged
    {
        private string value = "";
        private string currentValue = "";

        public string Name { get; set; }
        public int TagIndex { get; set; }

        /// <summary>The set value as typed, a number or a name of the channel's value table.</summary>
        public string Value
        {
            get { return value; }
            set { this.value = value; OnPropertyChanged("Value"); }
        }

        public string CurrentValue
        {
            get { return currentValue; }
            set { currentValue = value; OnPropertyChanged("CurrentValue"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Data of the output page: the channels of the shown group(s), their set values, and the
    /// sending of those values (or of the protect value 0) to a virtual device.
    /// </summary>
    public class CtrlChannelValueDataModel
    {
        private IDataProvider dataProvider;
        private readonly Dictionary<string, NameValueTable> channelTables = new Dictionary<string, NameValueTable>();
        private bool running;

        public ObservableCollection<CtrlChannelValueItem> ChannelList { get; private set; } = new ObservableCollection<CtrlChannelValueItem>();

        /// <summary>
        /// Channel i of transChNameList takes its values from the table named transTbNameList[i].
        /// </summary>
        public void SetValueTransTables(List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables)
        {
            channelTables.Clear();
            if (transChNameList == null || transTbNameList == null || transTables == null)
                return;
            for (int i = 0; i < transChNameList.Count && i < transTbNameList.Count; ++i)
            {
                NameValueTable table = transTables.Find(t => t.TableName == transTbNameList[i]);
                if (table != null)
                    channelTables[transChNameList[i]] = table;
            }
        }

        /// <summary>Lists the channels of the group groupNo, or of every used group when it is -1.</summary>
        public void Setup(IDataProvider provider, DisplaySetting setting, int groupNo)
        {
            this.dataProvider = provider;
            ChannelList.Clear();
            if (provider == null || provider.Tags == null || setting == null)
                return;
            for (int g = 0; g < setting.groups.Length; ++g)
            {
                GroupSetting group = setting.groups[g];
                if (!group.use || (groupNo >= 0 && g != groupNo))
                    continue;
                foreach (WaveSetting wave in group.waves)
                {
                    int tagIndex = wave.use ? DisplaySettingHelper.FindTag(provider, wave.logicalChNo) : -1;
                    if (tagIndex < 0)
                        continue;
                    TagInfo tag = provider.Tags[tagIndex];
                    ChannelList.Add(new CtrlChannelValueItem() { Name = tag.tagNo, TagIndex = tagIndex });
                }
            }
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush)
        {
            Setup(dataProvider, setting, groupNo);
        }

        public void Reset()
        {
            foreach (CtrlChannelValueItem item in ChannelList)
            {
                item.Value = "";
                item.CurrentValue = "";
            }
        }

        public void Start() { running = true; }
        public void Stop() { running = false; }

        /// <summary>Shows each channel's newest value from the provider.</summary>
        public void UpdateData(bool flush)
        {
            if (dataProvider == null || dataProvider.DataNum == 0)
                return;
            long dataNo = dataProvider.NextNo - 1;
            foreach (CtrlChannelValueItem item in ChannelList)
            {
                double value = 0;
                ushort status = 0;
                if (dataProvider.GetData(item.TagIndex, dataNo, ref value, ref status))
                    item.CurrentValue = FormatValue(item.Name, value);
            }
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
        }

        /// <summary>Outputs every channel's set value; false when a value does not parse or an output fails.</summary>
        public bool SendData(IVirtualDevice device)
        {
            bool ok = true;
            foreach (CtrlChannelValueItem item in ChannelList)
            {
                if (string.IsNullOrWhiteSpace(item.Value))
                    continue;
                double value;
                if (!TryParseValue(item.Name, item.Value, out value) || !device.OutputCh(item.Name, value))
                    ok = false;
            }
            return ok;
        }

        /// <summary>Stops the output: every channel gets the protect value 0.</summary>
        public bool SendProtect(IVirtualDevice device)
        {
            bool ok = true;
            foreach (CtrlChannelValueItem item in ChannelList)
            {
                if (!device.OutputCh(item.Name, 0))
                    ok = false;
            }
            return ok;
        }

        /// <summary>A table channel takes a name of its table; the others a number.</summary>
        public bool TryParseValue(string channel, string text, out double value)
        {
            NameValueTable table;
            if (channelTables.TryGetValue(channel, out table))
            {
                value = 0;
                NameValueItem item = table.ItemList.Find(i => i.Name == text.Trim());
                if (item == null)
                    return false;
                value = item.Value;
                return true;
            }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private string FormatValue(string channel, double value)
        {
            NameValueTable table;
            if (channelTables.TryGetValue(channel, out table))
            {
                string name = table.ItemList.Find(i => i.Value == (int)value)?.Name;
                if (name != null)
                    return name;
            }
            return value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
