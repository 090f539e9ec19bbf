/*
 * Settings models for a measurement setup. Function rows carry a record flag that a callback can
 * veto when it is switched on. Element and ETAElement hold channel or element indices, where -1
 * means unassigned. DeltaItem holds results that start as NaN. MathSettingDataModel and
 * DeviceMathSettingItem make up a 100-row math channel table whose text fields are length-limited
 * and whose numeric text is clamped. FlickSetDataModel holds flicker settings with clamped ranges
 * and copies itself either through a Json.NET round trip or member by member. Most classes
 * implement INotifyPropertyChanged, but only the setters written out by hand raise the event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using MelviRix.Data.Core;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// One function row with an index, a name and a record flag. Display-only selection flags sit
    /// beside them.
    /// </summary>
    [DataContract]
    public class NormalFunctionDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A public delegate field, not an event. It is called with no arguments and returns bool,
        /// and false rejects switching recording on. When it is null, nothing is vetoed. A
        /// DataContractSerializer read does not run the constructor, so on a deserialized object
        /// this field stays null until it is assigned.
        /// </summary>
        public RecordTagsChangedEventHandler RecordTagsChangedEvent;
        /// <summary>
        /// Backing field for IsRecord. SetRecord also writes it directly.
        /// </summary>
        bool isRecord;   //用于记录

        /// <summary>
        /// Writes the backing field rather than the property, so the callback is never consulted
        /// during construction.
        /// </summary>
        public NormalFunctionDataModel(string function, RecordTagsChangedEventHandler recChanged = null)
        {
            this.FunName = function;
            this.isRecord = false;
            RecordTagsChangedEvent = recChanged;
        }

        [DataMember]
        public int FunIndex { get; set; }

        [DataMember]
        public string FunName { get; set; }

        [DataMember]
        public bool IsRecord
        {
            get { return isRecord; }
            // The new value is stored before the callback runs, so the callback already sees
            // IsRecord as true. If the callback returns false, the flag reverts to false.
            // Switching off never calls the callback. PropertyChanged is raised in every case,
            // including a rejection, so a bound control re-reads the final value.
            set
            {
                isRecord = value;
                if (value && RecordTagsChangedEvent != null && !(RecordTagsChangedEvent.Invoke()))
                {
                    isRecord = false;
                }

                OnPropertyChanged("IsRecord");
            }
        }

        public bool IsFirstSelectedRow { get; set; }
        public bool IsSelectedRow { get; set; }
        /// <summary>
        /// Sets the flag with no callback and no PropertyChanged, so bound views are not told of
        /// the change.
        /// </summary>
        public void SetRecord(bool isrec)
        {
            isRecord = isrec;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// A harmonic function row. It uses the same vetoable record flag as NormalFunctionDataModel,
    /// plus option flags.
    /// </summary>
    [DataContract]
    public class HarmonicFunctionDataModel : INotifyPropertyChanged
    {
        public RecordTagsChangedEventHandler RecordTagsChangedEvent;
        bool isRecord;       //用于记录
        public HarmonicFunctionDataModel(string name, RecordTagsChangedEventHandler recChaned = null)
        {
            this.FunName = name;
            // Goes through the property setter, but the value is false and the callback is not
            // assigned until the last line, so no veto check can happen here.
            this.IsRecord = false;
            this.IsMultiple = false;
            this.IsInterHarmonic = false;
            this.Is5Hz = false;
            this.IsHFItem = false;
            RecordTagsChangedEvent = recChaned;
        }

        [DataMember]
        public int FunIndex { get; set; }

        [DataMember]
        public string FunName { get; set; }

        [DataMember]
        public bool IsRecord
        {
            get { return isRecord; }
            set
            {
                isRecord = value;
                if (value && RecordTagsChangedEvent != null && !(RecordTagsChangedEvent.Invoke()))
                {
                    isRecord = false;
                }
                OnPropertyChanged("IsRecord");
            }
        }

        [DataMember]
        public bool IsMultiple { get; set; }

        [DataMember]
        public bool IsInterHarmonic { get; set; }

        [DataMember]
        public bool Is5Hz { get; set; }

        [DataMember]
        public bool IsHFItem { get; set; }

        /// <summary>
        /// Not set in the constructor, so it starts as the CLR default, false.
        /// </summary>
        [DataMember]
        public bool IsPercent { get; set; }

        public bool IsFirstSelectedRow { get; set; }
        public bool IsSelectedRow { get; set; }
        /// <summary>
        /// Bypasses both the callback and change notification.
        /// </summary>
        public void SetRecord(bool isrec)
        {
            isRecord = isrec;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Pairs a voltage channel index with a current channel index, plus three range values. A value
    /// of -1 marks an index as unassigned.
    /// </summary>
    public class Element
    {
        [DataMember]
        public int U_ChIndex { get; set; }
        [DataMember]
        public int I_ChIndex { get; set; }
        [DataMember]
        public double U_Range { get; set; }
        [DataMember]
        public double I_Range { get; set; }
        [DataMember]
        public double P_Range { get; set; }

        public Element()
        {
            U_ChIndex = -1;
            I_ChIndex = -1;
            U_Range = 0.0;
            I_Range = 0.0;
            P_Range = 0.0;
        }

        /// <summary>
        /// Checks only that both indices are non-negative; there is no upper bound here.
        /// </summary>
        public bool IsElementValid()
        {
            return U_ChIndex >= 0 && I_ChIndex >= 0;
        }

        /// <summary>
        /// Also requires both indices to be below provider.TagNum. On failure both indices reset to
        /// -1, even when only one was out of range. Example: U_ChIndex 2, I_ChIndex 7 and TagNum 5
        /// give false and leave both at -1. The ranges are never touched.
        /// </summary>
        public bool CheckElement(IDataProvider provider)
        {
            var ret = IsElementValid() && U_ChIndex < provider.TagNum && I_ChIndex < provider.TagNum;
            if(!ret)
            {
                U_ChIndex = -1;
                I_ChIndex = -1;
            }
            return ret;
        }

        /// <summary>
        /// Same rule as the provider overload, but against an explicit count. For example, a count
        /// of 0 always fails and clears both indices.
        /// </summary>
        public bool CheckElement(int tagNum)
        {
            var ret = IsElementValid() && U_ChIndex < tagNum && I_ChIndex < tagNum;
            if (!ret)
            {
                U_ChIndex = -1;
                I_ChIndex = -1;
            }
            return ret;
        }

        /// <summary>
        /// Equality on the two channel indices only, ranges ignored. It returns bool, not an
        /// ordering. A null argument throws NullReferenceException.
        /// </summary>
        public bool CompareTo(Element e)
        {
            return U_ChIndex == e.U_ChIndex && I_ChIndex == e.I_ChIndex;
        }

    }

    /// <summary>
    /// Three input and three output element indices, where -1 means unused, plus a range. PRange is
    /// not set in the constructor and starts at 0.
    /// </summary>
    public class ETAElement
    {
        [DataMember]
        public int InputElementAIndex { get; set; }
        [DataMember]
        public int InputElementBIndex { get; set; }
        [DataMember]
        public int InputElementCIndex { get; set; }
        [DataMember]
        public int OutputElementAIndex { get; set; }
        [DataMember]
        public int OutputElementBIndex { get; set; }
        [DataMember]
        public int OutputElementCIndex { get; set; }
        [DataMember]
        public double PRange { get; set; }

        public ETAElement()
        {
            InputElementAIndex = -1;
            InputElementBIndex = -1;
            InputElementCIndex = -1;
            OutputElementAIndex = -1;
            OutputElementBIndex = -1;
            OutputElementCIndex = -1;
        }

        /// <summary>
        /// Needs at least one input and at least one output index set. Example: input A = 0, other
        /// inputs -1, output C = 3 gives true. All outputs at -1 gives false whatever the inputs
        /// are.
        /// </summary>
        public bool IsElementValid()
        {
            return (InputElementAIndex >= 0 || InputElementBIndex >= 0 || InputElementCIndex >= 0) &&
                    (OutputElementAIndex >= 0 || OutputElementBIndex >= 0 || OutputElementCIndex >= 0);
        }

        public bool CheckElement(SystemElement system, IDataProvider provider)
        {
            return IsElementValid();
        }

        /// <summary>
        /// Compares all six indices and ignores PRange.
        /// </summary>
        public bool CompareTo(ETAElement e)
        {
            return InputElementAIndex == e.InputElementAIndex && InputElementBIndex == e.InputElementBIndex && InputElementCIndex == e.InputElementCIndex &&
                OutputElementAIndex == e.OutputElementAIndex && OutputElementBIndex == e.OutputElementBIndex && OutputElementCIndex == e.OutputElementCIndex;
        }
    }

    /// <summary>
    /// Holds delta results, using NaN as "no value". The auto-properties do not raise
    /// PropertyChanged, so callers must call OnPropertyChanged themselves.
    /// </summary>
    public class DeltaItem : INotifyPropertyChanged
    {
        public int DeltaType { get; set; }
        public double DeltaUarms { get; set; }
        public double DeltaUamn { get; set; }
        public double DeltaUbrms { get; set; }
        public double DeltaUbmn { get; set; }
        public double DeltaUcrms { get; set; }
        public double DeltaUcmn { get; set; }
        public double DeltaUabrms { get; set; }
        public double DeltaUabmn { get; set; }
        public double DeltaUbcrms { get; set; }
        public double DeltaUbcmn { get; set; }
        public double DeltaUcarms { get; set; }
        public double DeltaUcamn { get; set; }
        public double DeltaIcrms { get; set; }
        public double DeltaIcmn { get; set; }
        /// <summary>
        /// The four lists are created in the constructor, so they are non-null unless a caller
        /// replaces them.
        /// </summary>
        public List<double> DeltaAUList { get; set; }
        public List<double> DeltaBUList { get; set; }
        public List<double> DeltaCUList { get; set; }
        public List<double> DeltaCIList { get; set; }


        public DeltaItem()
        {
            DeltaAUList = new List<double>();
            DeltaBUList = new List<double>();
            DeltaCUList = new List<double>();
            DeltaCIList = new List<double>();
            DeltaUarms = Double.NaN;
            DeltaUamn = Double.NaN;
            DeltaUbrms = Double.NaN;
            DeltaUbmn = Double.NaN;
            DeltaUcrms = Double.NaN;
            DeltaUcmn = Double.NaN;
            DeltaUabrms = Double.NaN;
            DeltaUabmn = Double.NaN;
            DeltaUbcrms = Double.NaN;
            DeltaUbcmn = Double.NaN;
            DeltaUcarms = Double.NaN;
            DeltaUcamn = Double.NaN;
            DeltaIcrms = Double.NaN;
            DeltaIcmn = Double.NaN;
        }

        /// <summary>
        /// Resets the fourteen scalar values to NaN. DeltaType and the four lists are left as they
        /// are, and no notification is raised. Because NaN never equals itself, test for it with
        /// double.IsNaN.
        /// </summary>
        public void SetNaN()
        {
            DeltaUarms = Double.NaN;
            DeltaUamn = Double.NaN;
            DeltaUbrms = Double.NaN;
            DeltaUbmn = Double.NaN;
            DeltaUcrms = Double.NaN;
            DeltaUcmn = Double.NaN;
            DeltaUabrms = Double.NaN;
            DeltaUabmn = Double.NaN;
            DeltaUbcrms = Double.NaN;
            DeltaUbcmn = Double.NaN;
            DeltaUcarms = Double.NaN;
            DeltaUcamn = Double.NaN;
            DeltaIcrms = Double.NaN;
            DeltaIcmn = Double.NaN;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Holds the math channel table shown to the user.
    /// </summary>
    public class MathSettingDataModel : INotifyPropertyChanged
    {
        //单位

        public static ObservableCollection<StringValuePair> UnitViewItems { get; set; } = new ObservableCollection<StringValuePair>() { new StringValuePair(1, "秒") };

        /// <summary>
        /// Null until Setup runs. Setup assigns a new collection without raising PropertyChanged.
        /// </summary>
        public ObservableCollection<DeviceMathSettingItem> DataItemView { get; set; }

        /// <summary>
        /// With a list, the rows are wrapped in a new collection that holds the same item objects.
        /// Without one, the 100 default rows are built.
        /// </summary>
        public void Setup(List<DeviceMathSettingItem> items = null)
        {
            if (items != null)
            {
                DataItemView = new ObservableCollection<DeviceMathSettingItem>(items);
                return;
            }

            DataItemView = new ObservableCollection<DeviceMathSettingItem>();
            // Channels run from A001 to A100. Rows 0–3 get tags ETA1–ETA4 with unit %, rows 4–19
            // get F1–F16, and the rest get blank tags. Example: i = 4 gives Channel A005, TagNo F1
            // and a comment suffix of 5, because the tag subtracts 3 while the comment adds 1.
            // Every row gets DeciPos 4, overriding the constructor default of 3.
            for (var i = 0; i < 100; i++)
            {
                if (i <= 3)
                {
                    // PadLeft turns i + 1 = 1 into "001", so channel names are always three digits
                    // up to A100.
                    DataItemView.Add(new DeviceMathSettingItem() { Channel = $"A{(i + 1).ToString().PadLeft(3, '0')}", IsUsed = false, Max = 1000, Min = 0, TagNo = $"ETA{(i + 1)}", TagComment = $"效率{(i + 1)}", Unit = "%", Expression = "", DeciPos = 4 });
                }
                else if (4 <= i && i <= 19)
                {
                    DataItemView.Add(new DeviceMathSettingItem() { Channel = $"A{(i + 1).ToString().PadLeft(3, '0')}", IsUsed = false, Max = 1000, Min = 0, TagNo = $"F{(i - 3)}", TagComment = $"自定义{(i + 1)}", Unit = "", Expression = "", DeciPos = 4 });
                }
                else
                {
                    DataItemView.Add(new DeviceMathSettingItem() { Channel = $"A{(i + 1).ToString().PadLeft(3, '0')}", IsUsed = false, Max = 1000, Min = 0, TagNo = "", TagComment = "", Unit = "", Expression = "", DeciPos = 4 });
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// One math channel row. Its four text fields silently refuse values that are too long, and its
    /// numeric text setters clamp or ignore input.
    /// </summary>
    [DataContract]
    public class DeviceMathSettingItem : INotifyPropertyChanged
    {
        public DeviceMathSettingItem()
        {
            // The default is 3 decimal places. MathSettingDataModel.Setup overrides it with 4.
            DeciPos = 3;
        }

        //通道
        [DataMember]
        public string Channel { get; set; }

        //启用
        [DataMember]
        public bool IsUsed { get; set; }

        [DataMember]
        public bool Record { get; set; }

        /// <summary>
        /// Starts empty. The setter keeps the old value when the new one is longer than 15
        /// characters, and it raises no notification. A null value throws on value.Length.
        /// </summary>
        string tagNo = "";
        //标签
        [DataMember]
        public string TagNo
        {
            get
            {
                return tagNo;
            }
            set
            {
                if (value.Length <= 15)
                {
                    tagNo = value;
                }
            }
        }

        /// <summary>
        /// Same rule as TagNo, with a limit of 30 characters.
        /// </summary>
        string tagComment = "";
        //标记说明
        [DataMember]
        public string TagComment
        {
            get { return tagComment; }
            set
            {
                if (value.Length <= 30)
                {
                    tagComment = value;
                }
            }
        }

        /// <summary>
        /// Same rule as TagNo, with a limit of 128 characters.
        /// </summary>
        string expression = "";
        //公式
        [DataMember]
        public string Expression
        {
            get { return expression; }
            set
            {
                if (value.Length <= 128)
                {
                    expression = value;
                }
            }
        }

        /// <summary>
        /// Same rule as TagNo, with a limit of 8 characters.
        /// </summary>
        string unit = "";
        //单位
        [DataMember]
        public string Unit
        {
            get { return unit; }
            set
            {
                if (value.Length <= 8)
                {
                    unit = value;
                }
            }
        }

        //最小值
        [DataMember]
        public double Min { get; set; }

        //最大值
        [DataMember]
        public double Max { get; set; }


        /// <summary>
        /// Text view of Min with four decimals, parsed in the current culture. Text that does not
        /// parse is ignored without notification. Parsed values are clamped to ±9999999999.9999, so
        /// "1e11" stores 9999999999.9999. Only "MinStr" is raised; Min itself does not notify.
        /// </summary>
        public string MinStr
        {
            get { return Min.ToString("F4"); }
            set
            {
                double val;
                if (Double.TryParse(value, out val))
                {
                    if (val > 9999999999.9999)
                    {
                        val = 9999999999.9999;
                    }
                    else if (val < -9999999999.9999)
                    {
                        val = -9999999999.9999;
                    }

                    this.Min = val;

                    OnPropertyChanged("MinStr");
                }
            }
        }

        /// <summary>
        /// Mirrors MinStr for Max, with the same clamp. Nothing compares Min with Max.
        /// </summary>
        public string MaxStr
        {
            get { return Max.ToString("F4"); }
            set
            {
                double val;
                if (Double.TryParse(value, out val))
                {
                    if (val > 9999999999.9999)
                    {
                        val = 9999999999.9999;
                    }
                    else if (val < -9999999999.9999)
                    {
                        val = -9999999999.9999;
                    }

                    this.Max = val;

                    OnPropertyChanged("MaxStr");
                }
            }
        }

        //TLOG时间(单位：秒)
        [DataMember]
        public int TLOGTime { get; set; }

        /// <summary>
        /// Accepts any value that int.TryParse accepts, including negatives, with no clamp. Text
        /// beyond the int range fails to parse and leaves TLOGTime unchanged.
        /// </summary>
        public string TLOGTimeStr
        {
            get { return TLOGTime.ToString(); }
            set
            {
                int val;
                if (int.TryParse(value, out val))
                {
                    this.TLOGTime = val;
                    OnPropertyChanged("TLOGTimeStr");
                }
            }
        }

        //小数位
        [DataMember]
        public int DeciPos { get; set; }


        /// <summary>
        /// None of these four flags are DataMembers, so they are left out of DataContract
        /// serialization.
        /// </summary>
        public bool IsFirstSelectedRow { get; set; }
        public bool IsSelectedRow { get; set; }
        public bool EnableSetting { get; set; }
        public bool EnablePcSetting { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }




    /// <summary>
    /// Flicker test settings. Every hand-written setter raises PropertyChanged, including the
    /// clamped ones, so bound controls show the value actually stored.
    /// </summary>
    [DataContract]
    public class FlickSetDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 0, which matches the "Auto" entry of VoltageList.
        /// </summary>
        int voltage;
        [DataMember]
        public int Voltage
        {
            get
            {
                return voltage;
            }
            set
            {
                voltage = value;
                OnPropertyChanged("Voltage");
            }
        }

        /// <summary>
        /// Starts at 0, which matches the "Auto" entry of FreqeList.
        /// </summary>
        int freq;
        [DataMember]
        public int Freq
        {
            get
            {
                return freq;
            }
            set
            {
                freq = value;
                OnPropertyChanged("Freq");
            }
        }
        int shortFlickTime = 10;
        [DataMember]
        public int ShortFlickTime
        {
            get
            {
                return shortFlickTime;
            }
            set
            {
                // Clamps to 1–20 with a default of 10, so 0 becomes 1 and 25 becomes 20.
                if (value < 1)
                {
                    shortFlickTime = 1;
                }
                else if (value > 20)
                {
                    shortFlickTime = 20;
                }
                else
                {
                    shortFlickTime = value;
                }

                OnPropertyChanged("ShortFlickTime");
            }
        }

        int longFlickCount = 12;
        [DataMember]
        public int LongFlickCount
        {
            get
            {
                return longFlickCount;
            }
            set
            {
                // Clamps to 1–1008 with a default of 12.
                if (value < 1)
                {
                    longFlickCount = 1;
                }
                else if (value > 1008)
                {
                    longFlickCount = 1008;
                }
                else
                {
                    longFlickCount = value;
                }
                OnPropertyChanged("LongFlickCount");
            }
        }

        double dc = 3.3;
        [DataMember]
        public double Dc          //稳态相对电压变化
        {
            get
            {
                return dc;
            }
            set
            {
                dc = value;
                OnPropertyChanged("Dc");
            }
        }

        double dmax = 4;
        [DataMember]
        public double Dmax          //最大相对电压变化
        {
            get
            {
                return dmax;
            }
            set
            {
                dmax = value;
                OnPropertyChanged("Dmax");
            }
        }

        int tmaxTime = 500;
        [DataMember]
        public int TmaxTime              //故障时间大于给定的时间ms
        {
            get
            {
                return tmaxTime;
            }
            set
            {
                tmaxTime = value;
                OnPropertyChanged("TmaxTime");
            }
        }

        double tmax = 3.3;
        [DataMember]
        public double Tmax              //每分钟内累积超过指定区域限制时间的百分数%
        {
            get
            {
                return tmax;
            }
            set
            {
                tmax = value;
                OnPropertyChanged("Tmax");
            }
        }

        double pst = 1;
        [DataMember]
        public double Pst             //10分钟测量周期内的FlickerST值
        {
            get
            {
                return pst;
            }
            set
            {
                pst = value;
                OnPropertyChanged("Pst");
            }
        }

        double plt = 0.65;
        [DataMember]
        public double Plt          //FlickerST的12值， 将最近12个瞬时Pst值用立方根公式求解
        {
            get
            {
                return plt;
            }
            set
            {
                plt = value;
                OnPropertyChanged("Plt");
            }
        }

        double dmin = 0.2;
        [DataMember]
        public double Dmin          //最小相对电压变化
        {
            get
            {
                return dmin;
            }
            set
            {
                dmin = value;
                OnPropertyChanged("Dmin");
            }
        }

        int onoffCnt = 24;
        [DataMember]
        public int OnOffCnt
        {
            get
            {
                return onoffCnt;
            }
            set
            {
                // Clamps to 4–100 with a default of 24.
                if (value < 4)
                {
                    onoffCnt = 4;
                }
                else if (value > 100)
                {
                    onoffCnt = 100;
                }
                else
                {
                    onoffCnt = value;
                }
                OnPropertyChanged("OnOffCnt");
            }
        }

        int tp = 60;
        [DataMember]
        public int Tp              //周期 单位s
        {
            get
            {
                return tp;
            }
            set
            {
                // Clamps to 1–3600 with a default of 60.
                if (value < 1)
                {
                    tp = 1;
                }
                else if (value > 3600)
                {
                    tp = 3600;
                }
                else
                {
                    tp = value;
                }
                OnPropertyChanged("Tp");
            }
        }

        [DataMember]
        public bool IsAutoPause { get; set; }

        [DataMember]
        public bool IsAutoStop { get; set; }

        /// <summary>
        /// The constructor fills this with six entries through InitTests.
        /// </summary>
        [DataMember]
        public ObservableCollection<VirtualFlickTestDataModel> VirtualFlickTestList { get; set; }


        //不保存的成员
        List<ProjectElementSetting> Elements { get; set; }

        /// <summary>
        /// Builds a new three-item collection (0, 50, 60) on every read, so two reads never return
        /// the same instance.
        /// </summary>
        public ObservableCollection<ComboBoxDataItem> FreqeList
        {
            get
            {
                return GetFreqeList();
            }
        }

        public ObservableCollection<ComboBoxDataItem> VoltageList
        {
            get
            {
                return GetVoltageList();
            }
        }

        //保存的成员
        [DataMember]
        public ObservableCollection<ComboBoxDataItem> KindItems { get; set; }

        /// <summary>
        /// True when any test entry reports IsUsed, stopping at the first one found. An empty list
        /// gives false, and a null list throws.
        /// </summary>
        public bool IsVaild
        {
            get
            {
                var bRet = false;
                for (var i = 0; i < VirtualFlickTestList.Count; i++)
                {
                    if (VirtualFlickTestList[i].IsUsed())
                    {
                        bRet = true;
                        break;
                    }
                }
                return bRet;
            }
        }

        /// <summary>
        /// Any PropertyChanged raised here by InitTests reaches no one, because nobody can
        /// subscribe before construction ends.
        /// </summary>
        public FlickSetDataModel()
        {
            IsAutoStop = true;
            IsAutoPause = false;
            KindItems = new ObservableCollection<ComboBoxDataItem>();

            InitTests();
        }

        public FlickSetDataModel Clone()
        {
            // Deep copy through Json.NET, which honours DataContract and copies only DataMember
            // members, so Elements and subscribers are not carried. Replace makes collections from
            // the JSON take the place of those the constructor built. Without it, the six default
            // tests would gain the six deserialized ones and end at twelve.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FlickSetDataModel>(Newtonsoft.Json.JsonConvert.SerializeObject(this), new Newtonsoft.Json.JsonSerializerSettings { ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace });
        }

        /// <summary>
        /// Assigns through the setters, so the clamps apply again and most setters already notify.
        /// The explicit calls below repeat those and add the auto-properties and the list.
        /// KindItems is not copied. When the source list is null, this object keeps its own list.
        /// </summary>
        public void Copy(FlickSetDataModel src)
        {
            this.Voltage = src.Voltage;
            this.Freq = src.Freq;
            this.ShortFlickTime = src.ShortFlickTime;
            this.LongFlickCount = src.LongFlickCount;
            this.IsAutoPause = src.IsAutoPause;
            this.IsAutoStop = src.IsAutoStop;
            this.Dc = src.Dc;
            this.Dmax = src.Dmax;
            this.TmaxTime = src.TmaxTime;
            this.Tmax = src.Tmax;
            this.Pst = src.Pst;
            this.Plt = src.Plt;
            this.Dmin = src.Dmin;
            this.OnOffCnt = src.OnOffCnt;
            this.Tp = src.Tp;
            if (src.VirtualFlickTestList != null)
            {
                this.VirtualFlickTestList = new ObservableCollection<VirtualFlickTestDataModel>();
                foreach (var oldVirtualFlickTest in src.VirtualFlickTestList)
                {
                    // Each entry's Clone result is added, so this object does not share entries
                    // with the source.
                    this.VirtualFlickTestList.Add(oldVirtualFlickTest.Clone());
                }
            }

            OnPropertyChanged("Voltage");
            OnPropertyChanged("Freq");
            OnPropertyChanged("ShortFlickTime");
            OnPropertyChanged("LongFlickCount");
            OnPropertyChanged("IsAutoPause");
            OnPropertyChanged("IsAutoStop");
            OnPropertyChanged("OnOffCnt");
            OnPropertyChanged("Dc");
            OnPropertyChanged("Dmax");
            OnPropertyChanged("TmaxTime");
            OnPropertyChanged("Tmax");
            OnPropertyChanged("Pst");
            OnPropertyChanged("Plt");
            OnPropertyChanged("Dmin");
            OnPropertyChanged("VirtualFlickTestList");
        }

        /// <summary>
        /// Stores only the reference to elements, not a copy.
        /// </summary>
        public void SetElements(MonitorSetModel monitorSet, FunctionSettingDataModel funcSet, List<ProjectElementSetting> elements)
        {
            Elements = elements;
        }

        /// <summary>
        /// Discards any existing entries and installs six tests: four built with 30, 50, 70 and 85,
        /// and two with the parameterless constructor.
        /// </summary>
        public void InitTests()
        {
            VirtualFlickTestList = new ObservableCollection<VirtualFlickTestDataModel>();
            VirtualFlickTestList.Add(new VirtualFlickTestDataModel(30));
            VirtualFlickTestList.Add(new VirtualFlickTestDataModel(50));
            VirtualFlickTestList.Add(new VirtualFlickTestDataModel(70));
            VirtualFlickTestList.Add(new VirtualFlickTestDataModel(85));
            VirtualFlickTestList.Add(new VirtualFlickTestDataModel());
            VirtualFlickTestList.Add(new VirtualFlickTestDataModel());
            OnPropertyChanged("VirtualFlickTestList");
        }

        ObservableCollection<ComboBoxDataItem> GetFreqeList()
        {
            ObservableCollection<ComboBoxDataItem> itms = new ObservableCollection<ComboBoxDataItem>
            {
                new ComboBoxDataItem("Auto", 0),
                new ComboBoxDataItem("50Hz", 50),
                new ComboBoxDataItem("60Hz", 60),
            };

            return itms;
        }

        /// <summary>
        /// Like GetFreqeList, this returns a fresh collection on every call; here the values are 0,
        /// 230 and 120.
        /// </summary>
        ObservableCollection<ComboBoxDataItem> GetVoltageList()
        {
            ObservableCollection<ComboBoxDataItem> itms = new ObservableCollection<ComboBoxDataItem>
            {
                new ComboBoxDataItem("Auto", 0),
                new ComboBoxDataItem("230V", 230),
                new ComboBoxDataItem("120V", 120),
            };

            return itms;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
