/*
 * Holds the values a setup panel binds to. Each instance has lists of sample-rate, trigger-type
 * and record-length choices, plus a channel row collection that Setup rebuilds from an OsciDevice.
 * Static lists of coupling, probe, range, trigger and channel-relation choices are built once and
 * shared by all instances. Every choice is a StringValuePair of an integer value and a display
 * label. UpdateRecordLengthDisplayLabel rewrites the record-length labels as durations for a given
 * sample rate and notifies each item itself, because StringValuePair setters raise no events.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MelviRix.Osci
{
    public class OsciSetupDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Setup runs; BindChannels and the panel's conversions read through it.
        /// </summary>
        public OsciDevice Device { get; set; }
        public ObservableCollection<OsciChannelSettingViewItem> ChannelViewItems { get; set; }
        public List<StringValuePair> SampleRateItems { get; set; }
        public List<StringValuePair> TrigTypeItems { get; set; }
        public ObservableCollection<StringValuePair> RecordLengthItems { get; set; }

        public OsciSetupDataModel()
        {
            // The collection is created once and only cleared and refilled afterwards, so a view
            // bound to it keeps working across repeated Setup calls.
            this.ChannelViewItems = new ObservableCollection<OsciChannelSettingViewItem>();

            this.InitializeComboBoxItems();
        }

        /// <summary>
        /// Replaces the device and rebuilds the channel rows from it. Call it before anything reads
        /// Device or ChannelViewItems.
        /// </summary>
        public void Setup(OsciDevice device)
        {
            this.Device = device;
            this.BindChannels();
        }

        /// <summary>
        /// Turns each record length (a sample count) into a duration in milliseconds, count × 1000
        /// / sampleRate. It then picks a unit by threshold (below 1 ms, below 1000 ms, below 60000
        /// ms, or above) and truncates the number to an int.
        /// </summary>
        public void UpdateRecordLengthDisplayLabel(long sampleRate)
        {
            string us = "微秒";
            string ms = "毫秒";
            string s = "秒";
            string minute = "分";

            for (int i = 0; i < this.RecordLengthItems.Count; i++)
            {
                StringValuePair item = this.RecordLengthItems[i];
                // Example: 25000 samples at 50000 S/s gives 25000 × 1000 / 50000 = 500 ms, so the
                // label is "500" with the millisecond unit.
                double duration = item.DataValue * 1000.0 / sampleRate;
                if (duration < 1)
                {
                    // With the listed rates and lengths the shortest duration is 10000 samples at
                    // 100000 S/s, which is 100 ms. This branch is reached only with other sample
                    // rates.
                    item.DisplayString = ((int)(duration * 1000)).ToString() + " " + us;
                }
                else if (duration < 1000)
                {
                    item.DisplayString = ((int)duration).ToString() + " " + ms;
                }
                else if (duration < 60000)
                {
                    // Example: 5000000 samples at 100000 S/s is 50000 ms, which shows as 50
                    // seconds.
                    item.DisplayString = ((int)(duration / 1000)).ToString() + " " + s;
                }
                else
                {
                    // Example: 10000000 samples at 10000 S/s is 1000000 ms; 1000000 / 60000 =
                    // 16.67, which truncates to 16 minutes.
                    item.DisplayString = ((int)(duration / 60000)).ToString() + " " + minute;
                }

                // DisplayString's setter raises no event, so without this call a bound view would
                // keep showing the old label.
                item.OnPropertyChanged("DisplayString");
            }
        }

        #region  INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Adds one row per device channel in the device's order, so a row index equals the
        /// channel's position. The panel stores these row indexes as channel numbers.
        /// </summary>
        private void BindChannels()
        {
            this.ChannelViewItems.Clear();
            foreach (var ch in this.Device.Channels)
            {
                this.ChannelViewItems.Add(new OsciChannelSettingViewItem(ch));
            }
        }

        /// <summary>
        /// RecordLengthItems is observable because its labels get rewritten. Until
        /// UpdateRecordLengthDisplayLabel runs, each label is just the sample count.
        /// </summary>
        private void InitializeComboBoxItems()
        {
            this.SampleRateItems = new List<StringValuePair>()
            {
                new StringValuePair((int)10000, "10kS/s"),
                new StringValuePair((int)20000, "20kS/s"),
                new StringValuePair((int)50000, "50kS/s"),
                new StringValuePair((int)100000, "100kS/s")
            };


            // Value 0 carries the "or" label and value 1 the "and" label, the same two words the
            // Or/And trigger lists are named after.
            this.TrigTypeItems = new List<StringValuePair>()
            {
                new StringValuePair((int)0, "或"),
                new StringValuePair((int)1, "与") 
            };
            this.RecordLengthItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)10000, "10000"),
                new StringValuePair((int)25000, "25000"),
                new StringValuePair((int)50000, "50000"),
                new StringValuePair((int)100000, "100000"),
                new StringValuePair((int)250000, "250000"),
                new StringValuePair((int)500000, "500000"),
                new StringValuePair((int)1000000, "1000000"),
                new StringValuePair((int)2500000, "2500000"),
                new StringValuePair((int)5000000, "5000000"),
                new StringValuePair((int)10000000, "10000000")
            };
        }
        #endregion

        #region Static 
        /// <summary>
        /// Static, so every instance and every view bound to them shares the same collections.
        /// Assigning a new collection through a setter affects all of them.
        /// </summary>
        public static ObservableCollection<StringValuePair> CouplingViewItems { get; set; } //耦合
        public static ObservableCollection<StringValuePair> ProbeViewItems { get; set; }    //探头系数
        public static ObservableCollection<StringValuePair> RangeViewItems { get; set; }    //量程
        public static ObservableCollection<StringValuePair> OrTriggerViewItems { get; set; }    //或触发
        public static ObservableCollection<StringValuePair> AndTriggerViewItems { get; set; }   //与触发
        public static ObservableCollection<StringValuePair> ChannelRelationViewItems { get; set; }   //通道关系

        /// <summary>
        /// The static constructor runs before the first use of the class, so these lists exist
        /// before any instance is bound.
        /// </summary>
        static OsciSetupDataModel()
        {
            InitializeStaticComboBoxItems();
        }

        private static void InitializeStaticComboBoxItems()
        {
            // Labels are the enum member names, and values are their integer casts.
            CouplingViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)CouplingMode.AC, CouplingMode.AC.ToString()),
                new StringValuePair((int)CouplingMode.DC1M, CouplingMode.DC1M.ToString()),
                new StringValuePair((int)CouplingMode.DC50, CouplingMode.DC50.ToString())
            };

            // Positive values N pair with "N:1" labels, and negative values -N pair with "NA:1"
            // labels.
            ProbeViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)1, "1:1"), 
                new StringValuePair((int)10, "10:1"),
                new StringValuePair((int)100, "100:1"),
                new StringValuePair((int)1000, "1000:1"),
                new StringValuePair((int)-1, "1A:1"),
                new StringValuePair((int)-10, "10A:1"),
                new StringValuePair((int)-100, "100A:1")
            };

            // Labels come from ExtractRangeTypeString, so adding a range here needs a RangeType
            // name starting with "Range".
            RangeViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)RangeType.Range200uV, ExtractRangeTypeString(RangeType.Range200uV)),
                new StringValuePair((int)RangeType.Range500uV, ExtractRangeTypeString(RangeType.Range500uV)),
                new StringValuePair((int)RangeType.Range1mV, ExtractRangeTypeString(RangeType.Range1mV)),
                new StringValuePair((int)RangeType.Range2mV, ExtractRangeTypeString(RangeType.Range2mV)),
                new StringValuePair((int)RangeType.Range5mV, ExtractRangeTypeString(RangeType.Range5mV)),
                new StringValuePair((int)RangeType.Range10mV, ExtractRangeTypeString(RangeType.Range10mV)),
                new StringValuePair((int)RangeType.Range20mV, ExtractRangeTypeString(RangeType.Range20mV)),
                new StringValuePair((int)RangeType.Range50mV, ExtractRangeTypeString(RangeType.Range50mV)),
                new StringValuePair((int)RangeType.Range100mV, ExtractRangeTypeString(RangeType.Range100mV)),
                new StringValuePair((int)RangeType.Range200mV, ExtractRangeTypeString(RangeType.Range200mV)),
                new StringValuePair((int)RangeType.Range500mV, ExtractRangeTypeString(RangeType.Range500mV)),
                new StringValuePair((int)RangeType.Range1, ExtractRangeTypeString(RangeType.Range1)),
                new StringValuePair((int)RangeType.Range2, ExtractRangeTypeString(RangeType.Range2))
            };

            OrTriggerViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)OrTriggerType.None, "不使用"), 
                new StringValuePair((int)OrTriggerType.RisingEdge, "上升沿"),
                new StringValuePair((int)OrTriggerType.DropEdge, "下降沿"),
                new StringValuePair((int)OrTriggerType.Inward, "跃入"),
                new StringValuePair((int)OrTriggerType.Outward, "跃出") 
            };

            AndTriggerViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)AndTriggerType.None, "不使用"), 
                new StringValuePair((int)AndTriggerType.High, "H"),
                new StringValuePair((int)AndTriggerType.Low, "L"),
                new StringValuePair((int)AndTriggerType.Inward, "跃入(L)"),
                new StringValuePair((int)AndTriggerType.Outward, "跃出(L)") 
            };

            // None plus I1–I12 and U1–U12, each labelled with its own name. The panel builds these
            // names with "I{n}"/"U{n}" and walks the I1..I12 and U1..U12 value ranges, so renaming
            // or reordering them changes that mapping.
            ChannelRelationViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)ChannelRelationType.None, "不使用"), 
                new StringValuePair((int)ChannelRelationType.I1, "I1"), 
                new StringValuePair((int)ChannelRelationType.I2, "I2"), 
                new StringValuePair((int)ChannelRelationType.I3, "I3"),
                new StringValuePair((int)ChannelRelationType.I4, "I4"), 
                new StringValuePair((int)ChannelRelationType.I5, "I5"), 
                new StringValuePair((int)ChannelRelationType.I6, "I6"),
                new StringValuePair((int)ChannelRelationType.I7, "I7"), 
                new StringValuePair((int)ChannelRelationType.I8, "I8"), 
                new StringValuePair((int)ChannelRelationType.I9, "I9"),
                new StringValuePair((int)ChannelRelationType.I10, "I10"), 
                new StringValuePair((int)ChannelRelationType.I11, "I11"), 
                new StringValuePair((int)ChannelRelationType.I12, "I12"),
                new StringValuePair((int)ChannelRelationType.U1, "U1"), 
                new StringValuePair((int)ChannelRelationType.U2, "U2"), 
                new StringValuePair((int)ChannelRelationType.U3, "U3"),
                new StringValuePair((int)ChannelRelationType.U4, "U4"), 
                new StringValuePair((int)ChannelRelationType.U5, "U5"), 
                new StringValuePair((int)ChannelRelationType.U6, "U6"),
                new StringValuePair((int)ChannelRelationType.U7, "U7"), 
                new StringValuePair((int)ChannelRelationType.U8, "U8"), 
                new StringValuePair((int)ChannelRelationType.U9, "U9"),
                new StringValuePair((int)ChannelRelationType.U10, "U10"), 
                new StringValuePair((int)ChannelRelationType.U11, "U11"), 
                new StringValuePair((int)ChannelRelationType.U12, "U12")
            };
        }

        /// <summary>
        /// Drops the first five characters of the enum name, e.g. "Range200uV" becomes "200uV" and
        /// "Range1" becomes "1"; every RangeType name used must therefore keep a five-character
        /// lead before the shown text.
        /// </summary>
        private static string ExtractRangeTypeString(RangeType type)
        {
            // ToString may give an RT_ name of the same value, so the value's first "Range" name is used.
            string text = System.Array.Find(System.Enum.GetNames(typeof(RangeType)), n => n.StartsWith("Range") && System.Enum.Parse(typeof(RangeType), n).Equals(type));
            return text.Substring(5, text.Length - 5);
        }
        #endregion
    }
}
