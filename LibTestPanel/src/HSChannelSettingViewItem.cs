/*
 * Adapts an oscilloscope device and its channels for a WPF settings grid and its combo boxes.
 * HSChannelSetupDataModel.Setup stores the device and builds the sample rate and record length
 * choices from a per-type maximum rate and the channel count. It then wraps each device channel in
 * an HSChannelSettingViewItem. Each item exposes the channel's enum settings as ints that match
 * the numeric values in the static combo box lists, so a selection writes straight through to the
 * channel. Setting SampleRate clamps it to the offered rates, rebuilds the record length choices
 * allowed at that rate and snaps the device's record time onto one of them.
 */
namespace MelviRix.Test.Panel
{
    using MelviRix.Osci;
    using MelviRix.Test.Base;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    /// <summary>
    /// 一個 Grid 上的 channel 顯示項目.
    /// </summary>
    public class HSChannelSettingViewItem : INotifyPropertyChanged
    {
        /// <summary>
        /// No setter in this class calls OnPropertyChanged, so changing a value here raises no
        /// notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The wrapped channel; the int properties below read and write its fields directly, so it
        /// must be set before any of them is used.
        /// </summary>
        public OsciChannel OsciChSetting { get; set; }

        public string DeviceName { get; set; }

        public string ChannelNo { get; set; }

        /// <summary>
        /// Casts between the int the combo box works with and CouplingMode; the int is the enum's
        /// numeric value, the same value CouplingViewItems stores for each entry, and the cast
        /// accepts any int, even one with no named member.
        /// </summary>
        public int Coupling
        {
            get { return (int)this.OsciChSetting.Coupling; }
            set { this.OsciChSetting.Coupling = (CouplingMode)value; }
        }

        /// <summary>
        /// Probe, Range, OrTrigger and AndTrigger follow the same pass-through as Coupling, each
        /// paired with the like-named static list in HSChannelSetupDataModel.
        /// </summary>
        public int Probe
        {
            get { return (int)this.OsciChSetting.Probe; }
            set { this.OsciChSetting.Probe = (ProbeType)value; }
        }

        public int Range
        {
            get { return (int)this.OsciChSetting.Range; }
            set { this.OsciChSetting.Range = (RangeType)value; }
        }

        public int OrTrigger
        {
            get { return (int)this.OsciChSetting.OrTrigger; }
            set { this.OsciChSetting.OrTrigger = (OrTriggerType)value; }
        }

        public int AndTrigger
        {
            get { return (int)this.OsciChSetting.AndTrigger; }
            set { this.OsciChSetting.AndTrigger = (AndTriggerType)value; }
        }

        public int RelationType { get; set; }

        public HSChannelSettingViewItem(OsciChannel osciChannelSetting)
        {
            this.OsciChSetting = osciChannelSetting;
            // A sub-channel number above zero gives a two-part label: ChNo 3 with SubChNo 2 gives
            // "CH3_2", while SubChNo 0 gives "CH3".
            if (osciChannelSetting.SubChNo > 0)
            {
                this.ChannelNo = string.Format("CH{0}_{1}", osciChannelSetting.ChNo, osciChannelSetting.SubChNo);
            }
            else
            {
                this.ChannelNo = string.Format("CH{0}", osciChannelSetting.ChNo);
            }

            this.RelationType = (int)ChannelRelationType.None;
        }

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Bound as the DataContext of the setup panel; Setup must run before SampleRate is set,
    /// because the setter reads SampleRateItems and the record length lists that Setup builds.
    /// </summary>
    public class HSChannelSetupDataModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Basic

        /// <summary>
        /// Setup assigns this even when the device is null, and the SampleRate and RecordTime
        /// getters then return fixed defaults.
        /// </summary>
        public OsciDevice Device { get; set; }

        /// <summary>
        /// 項目有改變的通道集合.
        /// 
        /// 這個集合是個中心.
        /// UI 元素的 data binding 以此為單位來完成.
        /// </summary>
        public ObservableCollection<HSChannelSettingViewItem> ChannelViewItems { get; set; }

        /// <summary>
        /// Built in ascending order by InitializeComboBoxItems; the SampleRate setter clamps
        /// against its first and last entries, which relies on that order.
        /// </summary>
        public List<StringValuePair> SampleRateItems { get; set; }

        /// <summary> 記錄時間.  </summary>
        public ObservableCollection<StringValuePair> RecordLengthItems { get; set; } = new ObservableCollection<StringValuePair>();

        /// <summary>
        /// Two fixed entries with values 0 and 1, rebuilt by each Setup.
        /// </summary>
        public List<StringValuePair> TrigTypeItems { get; set; }

        #endregion // Basic

        #region Sampling

        public int SampleRate
        {
            get
            {
                // Without a device the binding reads 100000 instead of dereferencing null.
                if (this.Device == null)
                {
                    return 100000;
                }
                else
                {
                    return (int)(this.Device.SampleRate);
                }
            }

            // Does nothing unless a device is present and the rate list is non-empty. Out-of-range
            // values are clamped, not rejected: with a list from 10000 to 200000, setting 5000
            // stores 10000 and setting 1000000 stores 200000, while a value between entries such
            // as 30000 is stored as given.
            set
            {
                if (this.Device != null && this.SampleRateItems != null && this.SampleRateItems.Count > 0)
                {
                    if (value < this.SampleRateItems[0].DataValue)
                    {
                        this.Device.SampleRate = this.SampleRateItems[0].DataValue;
                    }
                    else if (value > this.SampleRateItems[this.SampleRateItems.Count - 1].DataValue)
                    {
                        this.Device.SampleRate = this.SampleRateItems[this.SampleRateItems.Count - 1].DataValue;
                    }
                    else
                    {
                        this.Device.SampleRate = value;
                    }

                    this.OnPropertyChanged("SampleRate");

                    // The record length choices depend on the stored rate, so they are rebuilt
                    // only after the clamped value is on the device.
                    this.UpdateRecordLengthItems(this.Device.SampleRate);
                    // When the rebuilt list is empty, the device's record time is left as it was
                    // and no RecordTime notification is raised.
                    if (this.RecordLengthItems != null && this.RecordLengthItems.Count > 0)
                    {
                        // Pulls the record time into the list's span first so the search below
                        // lands on an entry.
                        if (this.Device.RecordTime < this.RecordLengthItems[0].DataValue)
                        {
                            this.Device.RecordTime = this.RecordLengthItems[0].DataValue;
                        }
                        else if (this.Device.RecordTime > this.RecordLengthItems[this.RecordLengthItems.Count - 1].DataValue)
                        {
                            this.Device.RecordTime = this.RecordLengthItems[this.RecordLengthItems.Count - 1].DataValue;
                        }

                        // 尋找最接近的
                        for (int i = 0; i < this.RecordLengthItems.Count - 1; i++)
                        {
                            // Snaps down to the entry at or below the record time: with entries
                            // 30, 60, 120, 300, a record time of 200 becomes 120. A time equal to
                            // the last entry matches no pair and is kept.
                            if (this.Device.RecordTime >= this.RecordLengthItems[i].DataValue &&
                                this.Device.RecordTime < this.RecordLengthItems[i + 1].DataValue)
                            {
                                this.Device.RecordTime = this.RecordLengthItems[i].DataValue;
                            }
                        }

                        // Raised even when the record time did not change.
                        this.OnPropertyChanged("RecordTime");
                    }
                }
            }
        }

        /// <summary>
        /// Without a device the getter reads 600; the setter stores the value on the device with no
        /// clamping and no notification, unlike SampleRate.
        /// </summary>
        public int RecordTime
        {
            get
            {
                if (this.Device == null)
                {
                    return 600;
                }
                else
                {
                    return (int)(this.Device.RecordTime);
                }
            }

            set
            {
                if (this.Device != null)
                {
                    this.Device.RecordTime = (long)value;
                }
            }
        }

        #endregion // Sampling

        #region BaseChannelSettings

        /// <summary>
        /// The six static lists are shared by every instance and filled once by the static
        /// constructor; each entry's value is the enum's numeric value, matching the int properties
        /// of HSChannelSettingViewItem.
        /// </summary>
        public static ObservableCollection<StringValuePair> CouplingViewItems { get; set; }

        public static ObservableCollection<StringValuePair> ProbeViewItems { get; set; }

        public static ObservableCollection<StringValuePair> RangeViewItems { get; set; }

        public static ObservableCollection<StringValuePair> OrTriggerViewItems { get; set; }

        public static ObservableCollection<StringValuePair> AndTriggerViewItems { get; set; }

        public static ObservableCollection<StringValuePair> ChannelRelationViewItems { get; set; }

        #endregion // BaseChannelSettings

        #region AdvanceSettings

        /// <summary>
        /// Every record length offered, in seconds and ascending; UpdateRecordLengthItems copies
        /// the ones allowed at the current rate into RecordLengthItems.
        /// </summary>
        private ObservableCollection<StringValuePair> AllRecordLengthItems { get; set; }

        #endregion // AdvanceSettings

        /// <summary>
        /// SampleRateItems, TrigTypeItems and AllRecordLengthItems stay null until Setup, and
        /// RecordLengthItems stays empty until SampleRate is set.
        /// </summary>
        public HSChannelSetupDataModel()
        {
            this.ChannelViewItems = new ObservableCollection<HSChannelSettingViewItem>();
        }

        static HSChannelSetupDataModel()
        {
            // for UI 的元件，不管遠端機器有幾個 channel，一律列出提供選取.
            InitializeStaticComboBoxItems();
        }

        /// <summary>
        /// The device type string picks the top sample rate by its suffix: "DL850E" and "WT5000"
        /// allow 200000, "DL950" 1000000, "PICO2000" 5000000 with its own extra rates, and "DL350",
        /// any other suffix or an empty string 100000. devType must not be null, since its Length
        /// is read first.
        /// </summary>
        public void Setup(string devType, OsciDevice device)
        {
            this.Device = device;
            if (devType.Length > 0 && device != null)
            {
                if (devType.EndsWith("DL850E"))
                {
                    this.InitializeComboBoxItems(200000, device.Channels.Count);
                }
                else if (devType.EndsWith("WT5000"))
                {
                    this.InitializeComboBoxItems(200000, device.Channels.Count);
                }
                else if (devType.EndsWith("DL350"))
                {
                    this.InitializeComboBoxItems(100000, device.Channels.Count);
                }
                else if (devType.EndsWith("DL950"))
                {
                    this.InitializeComboBoxItems(1000000, device.Channels.Count);
                }
                else if (devType.EndsWith("PICO2000"))
                {
                    this.InitializeComboBoxItems(5000000, device.Channels.Count, DeviceHelper.DeviceType.PICO2000);
                }
                else
                {
                    this.InitializeComboBoxItems(100000, device.Channels.Count);
                }
            }
            else
            {
                // With no device the choices are built for zero channels, and BindChannels leaves
                // the grid empty.
                this.InitializeComboBoxItems(100000, device != null ? device.Channels.Count : 0);
            }

            // Rows are rebuilt from scratch, so calling Setup again drops any roles assigned to
            // the previous rows.
            this.BindChannels();
        }

        /// <summary>
        /// The longest allowed record time is 1000000000 divided by the channel count (integer
        /// division), then divided by the sample rate; entries at or below it are kept. For 4
        /// channels at 100000 that is 2500, keeping 30 s through 30 minutes; for 8 channels at
        /// 5000000 it is 25, and the list ends up empty.
        /// </summary>
        private void UpdateRecordLengthItems(long sampleRate)
        {
            // With no channels the previous list is kept; Device must be non-null here, which the
            // SampleRate setter checks before calling.
            if (this.Device.Channels.Count > 0)
            {
                double periodPerCh = (1000000000 / this.Device.Channels.Count) * 1d / sampleRate;

                // Cleared in place rather than replaced, so a combo box bound to this same
                // collection sees the new items.
                this.RecordLengthItems.Clear();
                for (int i = 0; i < this.AllRecordLengthItems.Count; i++)
                {
                    if (this.AllRecordLengthItems[i].DataValue <= periodPerCh)
                    {
                        this.RecordLengthItems.Add(this.AllRecordLengthItems[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 將示波器連線物件的 channel list 和 UI 所需要的 channel 生成集合做綁定.
        /// </summary>
        private void BindChannels()
        {
            // Each row wraps the device's own channel object, so grid edits change the device
            // directly, and row order follows Device.Channels; the panel's index lists refer to
            // these positions.
            this.ChannelViewItems.Clear();
            if (this.Device != null)
            {
                foreach (var oscich in this.Device.Channels)
                {
                    this.ChannelViewItems.Add(new HSChannelSettingViewItem(oscich));
                }
            }
        }

        /// <summary>
        /// With a maximum of 1000000 and 8 channels the rates run 10k to 200k; with 2 channels 500k
        /// and 1M are added too. PICO2000 at 5000000 adds 200k (up to 16 channels), 500k (up to 4),
        /// then 1M, 2M and 5M whatever the count. Entries are appended in rising order.
        /// </summary>
        private void InitializeComboBoxItems(int maxSampleRate, int chNum, DeviceHelper.DeviceType devType = DeviceHelper.DeviceType.None)
        {
            #region SampleRate

            this.SampleRateItems = new List<StringValuePair>()
            {
                new StringValuePair(10000, "10kS/s"),
                new StringValuePair(20000, "20kS/s"),
                new StringValuePair(50000, "50kS/s"),
                new StringValuePair(100000, "100kS/s")
            };

            if (maxSampleRate >= 200000 && chNum <= 16)
            {
                this.SampleRateItems.Add(new StringValuePair(200000, "200kS/s"));
            }

            if (maxSampleRate >= 500000 && chNum <= 4)
            {
                this.SampleRateItems.Add(new StringValuePair(500000, "500kS/s"));
            }

            if (maxSampleRate >= 1000000)
            {
                if (chNum <= 2 || devType == DeviceHelper.DeviceType.PICO2000)
                {
                    this.SampleRateItems.Add(new StringValuePair(1000000, "1MS/s"));
                }
            }

            if (maxSampleRate >= 2000000 && devType == DeviceHelper.DeviceType.PICO2000)
            {
                this.SampleRateItems.Add(new StringValuePair(2000000, "2MS/s"));
            }

            if (maxSampleRate >= 5000000 && devType == DeviceHelper.DeviceType.PICO2000)
            {
                this.SampleRateItems.Add(new StringValuePair(5000000, "5MS/s"));
            }

            #endregion // SampleRate

            this.TrigTypeItems = new List<StringValuePair>()
            {
                new StringValuePair(0, "或"),
                new StringValuePair(1, "与")
            };

            #region RecordLength

            string sec = "秒";
            string min = "分钟";
            string hour = "小时";
            string day = "天";

            // Values are seconds, from 30 up to 86400 (one day); only the labels carry units. The
            // list is the same on every call whatever the arguments.
            this.AllRecordLengthItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair(30, "30" + sec),

                new StringValuePair(60, "1" + min),
                new StringValuePair(120, "2" + min),
                new StringValuePair(300, "5" + min),
                new StringValuePair(600, "10" + min),
                new StringValuePair(1200, "20" + min),
                new StringValuePair(1800, "30" + min),

                new StringValuePair(3600, "1" + hour),
                new StringValuePair(7200, "2" + hour),
                new StringValuePair(10800, "3" + hour),
                new StringValuePair(14400, "4" + hour),
                new StringValuePair(21600, "6" + hour),
                new StringValuePair(28800, "8" + hour),
                new StringValuePair(43200, "12" + hour),

                new StringValuePair(86400, "1" + day)
            };

            #endregion // RecordLength
        }

        /// <summary>
        /// Entry values come from GetHashCode on the enum, which hashes its underlying value; for
        /// int-sized values that is the value itself, so it equals the int that the view item's
        /// properties cast to and from.
        /// </summary>
        private static void InitializeStaticComboBoxItems()
        {
            #region BaseChannelSettings

            // Coupling
            CouplingViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)CouplingMode.DC.GetHashCode(), CouplingMode.DC.ToString()),
                new StringValuePair((int)CouplingMode.AC.GetHashCode(), CouplingMode.AC.ToString()),
                new StringValuePair((int)CouplingMode.GND.GetHashCode(), CouplingMode.GND.ToString()),
            };

            // Probe
            ProbeViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)ProbeType.Voltage1x.GetHashCode(), "1:1"),
                new StringValuePair((int)ProbeType.Voltage10x.GetHashCode(), "10:1"),
                new StringValuePair((int)ProbeType.Voltage100x.GetHashCode(), "100:1"),
                new StringValuePair((int)ProbeType.Voltage1000x.GetHashCode(), "1000:1"),

                new StringValuePair((int)ProbeType.Current1x.GetHashCode(), "1A:1"),
                new StringValuePair((int)ProbeType.Current10x.GetHashCode(), "10A:1"),
                new StringValuePair((int)ProbeType.Current100x.GetHashCode(), "100A:1")
            };

            // Range
            RangeViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)RangeType.Range200mV.GetHashCode(), ExtractRangeTypeString(RangeType.Range200mV)),
                new StringValuePair((int)RangeType.Range500mV.GetHashCode(), ExtractRangeTypeString(RangeType.Range500mV)),
                new StringValuePair((int)RangeType.Range1000mV.GetHashCode(), ExtractRangeTypeString(RangeType.Range1000mV)),
                new StringValuePair((int)RangeType.Range2V.GetHashCode(), ExtractRangeTypeString(RangeType.Range2V)),
                new StringValuePair((int)RangeType.Range5V.GetHashCode(), ExtractRangeTypeString(RangeType.Range5V)),
                new StringValuePair((int)RangeType.Range10V.GetHashCode(), ExtractRangeTypeString(RangeType.Range10V)),
                new StringValuePair((int)RangeType.Range20V.GetHashCode(), ExtractRangeTypeString(RangeType.Range20V)),
                new StringValuePair((int)RangeType.Range50V.GetHashCode(), ExtractRangeTypeString(RangeType.Range50V)),
                new StringValuePair((int)RangeType.Range100V.GetHashCode(), ExtractRangeTypeString(RangeType.Range100V)),
                new StringValuePair((int)RangeType.Range200V.GetHashCode(), ExtractRangeTypeString(RangeType.Range200V)),
                new StringValuePair((int)RangeType.Range500V.GetHashCode(), ExtractRangeTypeString(RangeType.Range500V)),
                new StringValuePair((int)RangeType.Range1000V.GetHashCode(), ExtractRangeTypeString(RangeType.Range1000V)),
                new StringValuePair((int)RangeType.Range2000V.GetHashCode(), ExtractRangeTypeString(RangeType.Range2000V)),
            };

            // Trigger
            OrTriggerViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)OrTriggerType.NotUsed.GetHashCode(), "不使用"),
                new StringValuePair((int)OrTriggerType.RisingEdge.GetHashCode(), "上升沿"),
                new StringValuePair((int)OrTriggerType.FallingEdge.GetHashCode(), "下降沿"),
                new StringValuePair((int)OrTriggerType.LevelEnter.GetHashCode(), "跃入"),
                new StringValuePair((int)OrTriggerType.LevelExit.GetHashCode(), "跃出")
            };

            // And Trigger
            AndTriggerViewItems = new ObservableCollection<StringValuePair>()
            {
                new StringValuePair((int)AndTriggerType.NotUsed.GetHashCode(), "不使用"),
                new StringValuePair((int)AndTriggerType.H.GetHashCode(),      AndTriggerType.H.ToString()),
                new StringValuePair((int)AndTriggerType.L.GetHashCode(),      AndTriggerType.L.ToString()),
                new StringValuePair((int)AndTriggerType.LevelEnter_L.GetHashCode(), "跃入(L)"),
                new StringValuePair((int)AndTriggerType.LevelExit_L.GetHashCode(),  "跃出(L)")
            };

            // ChannelRelation
            ChannelRelationViewItems = new ObservableCollection<StringValuePair>()
            {
                #region 可開啟範圍 I1 ~ I12, U1 ~ U12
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
                #endregion // 可開啟範圍
            };

            #endregion
        }

        /// <summary> 拿掉列舉名稱開頭的五個字元. </summary>
        /// <param name="type">電壓範圍列舉值.</param>
        /// <returns>使用者看得懂的字串.</returns>
        private static string ExtractRangeTypeString(RangeType type)
        {
            // ToString may give an RT_ name of the same value, so the value's first "Range" name is used.
            string typeStr = System.Array.Find(System.Enum.GetNames(typeof(RangeType)), n => n.StartsWith("Range") && System.Enum.Parse(typeof(RangeType), n).Equals(type));
            // "Range" is five characters long, so Range200mV yields "200mV" and Range2V yields
            // "2V".
            return typeStr.Substring(5, typeStr.Length - 5);
        }

        #region Event

        /// <summary>
        /// Public here, unlike the one on HSChannelSettingViewItem, so code outside the model can
        /// raise a change for any property name.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion // Event
    }
}
