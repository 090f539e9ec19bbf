/*
 * A bindable row model for one channel on a settings page, covering its name, labels, range,
 * decimal places, four alarm slots and scaling coefficients. Most values are not held in the item
 * but read and written through a shared ChannelInfo and a TestChannelSetting, so edits go straight
 * into those objects. The string *Disp properties format numbers to DecimalPoint places and parse
 * user input back, keeping the old value when parsing fails; changing DecimalPoint raises change
 * notices for all of them. The row number comes from a delegate set by the owner. The first
 * constructor fills device or terminal fields according to the global channel identifier, while
 * the second builds from a bench terminal alone.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Configuration;
using MelviRix.Data.Core;
using MelviRix.SettingFileAcess;
using MelviRix.Test.Base;
using MelviRix.Test.Script;

namespace MelviRix.Test.Panel
{
    public class ChannelInfoSettingViewItem : INotifyPropertyChanged
    {
        //获取通道序号委托
        public Func<ChannelInfoSettingViewItem,int> GetChannelIndexFunc;
        //通道序号
        public int No 
        {
            // Turns the zero-based index from the delegate into a one-based row number, e.g. index
            // 2 gives 3; without a delegate it returns 0.
            get
            {
                int intNo = 0;
                if (GetChannelIndexFunc != null)
                {
                    intNo =GetChannelIndexFunc(this)+1;
                }
                return intNo;
            }    
        }
        /// <summary>
        /// 通道参数映射
        /// </summary>
        private ChannelInfo chInfo ;
        /// <summary>
        /// 是否环境温度通道
        /// </summary>
        public bool ambient = false;
        /// <summary>
        /// Assigned only by the first constructor; IsScaling, A, B, MathExpression and Ext read it
        /// directly, so they need an item built that way.
        /// </summary>
        public TestChannelSetting testChannelSetting;
        public bool IsAmbientTemperature
        {
            get {return ambient; }
            set 
            {
                ambient=value;
                // The name is regenerated only when the TestPointName app setting is missing or
                // empty and the item is enabled; otherwise only the flag changes and no notice is
                // raised. The non-ambient branch uses the row index, so GetChannelIndexFunc must
                // be set before this runs.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["TestPointName"])&&IsEnabled) 
                {
                    if (ambient)
                    {
                        Name = Resource.IDS_Ambient;
                    }
                    else
                    {
                        Name = Resource.IDS_TestPoint + (GetChannelIndexFunc(this) + 1).ToString();
                    }
                    Changed("Name");
                }
            }
        }
        
        /// <summary>
        /// 通道是否启用扩展功能
        /// </summary>
        public bool IsEnabledExt { get; set; }

        public bool IsAmbientEnabled
        {
            // The ambient option is offered when either flag is true; the first constructor always
            // sets IsEnabledExt to true.
            get { return IsEnabled || IsEnabledExt; }
        }

        /// <summary>
        /// 指示是否显示通道设置项的标度变换
        /// </summary>
        public bool IsScaling
        {
            get { return testChannelSetting.Scaling; }
            set{testChannelSetting.Scaling=value;}
        }
        public double A
        {
            get { return testChannelSetting.A; }
            set { testChannelSetting.A = value; }
        }
        public string ADisp
        {
            get { return GetStringByDecimalPoints(A,DecimalPoint); }
            // Text that does not parse as a double keeps the current A.
            set { A = ParseDoubleValue(value,A); }
        }
        public double B
        {
            get { return testChannelSetting.B; }
            set { testChannelSetting.B = value; }
        }
        public string BDisp
        {
            get { return GetStringByDecimalPoints(B, DecimalPoint); }
            set { B = ParseDoubleValue(value, B); }
        }
        /// <summary>
        /// 标度变换计数表达式
        /// </summary>
        public string MathExpression
        {
            get { return testChannelSetting.MathExpression; }
            set { testChannelSetting.MathExpression = value; }
        }
        public string Ext
        {
            get { return testChannelSetting.Ext; }
            set { testChannelSetting.Ext = value; }
        }

        /// <summary>
        /// 是否是判定的通道
        /// </summary>
        public bool IsJudgeChannel
        {
            get;
            set;
        }
        /// <summary>
        /// 通道标签
        /// </summary>
        public string TagNo { get; set; }
        public string DeviceName { get; set; }
        public string ChannelNo { get; set; }

        public long BenchNo { get; set; }
        public string BenchName { get; set; }
        public string TerminalNo { get; set; }
        public string TerminalName { get; set; }
        /// <summary>
        /// 通道名
        /// </summary>
        public string Name { get; set; }
        private int UnitMaxLength = 8;
        /// <summary>
        /// 获取或设置通道单位，使用unit属性
        /// </summary>
        public string Unit
        {
            get 
            { 
                return chInfo.unit; 
            }
            set 
            {
                // Longer units are cut to their first 8 characters, e.g. a 10-character unit keeps
                // only 8.
                if (value.Length > UnitMaxLength)
                {
                    chInfo.unit = value.Substring(0, UnitMaxLength);
                }
                else
                {
                    chInfo.unit = value;
                }
            }
        }
        /// <summary>
        /// 获取或设置通道显示小数点，使用decimalPoint属性
        /// </summary>
        public int DecimalPoint
        {
            get
            {
                return chInfo.decimalPoint; 
            }
            set
            {
                // Every formatted display string depends on the decimal count, so all of them are
                // re-announced; the numeric Min and Max keep their values.
                chInfo.decimalPoint = value;
                Changed("MinDisp");
                Changed("MaxDisp");
                Changed("ADisp");
                Changed("BDisp");
                Changed("AlarmValueDisp01");
                Changed("AlarmValueDisp02");
                Changed("AlarmValueDisp03");
                Changed("AlarmValueDisp04");
            }
        }
        /// <summary>
        /// 获取或设置量程下限，使用min属性
        /// </summary>
        public double Min
        {
            get
            {
                return chInfo.min; 
            }
            set
            {
                // Min stays strictly below Max. A value at or above Max becomes Max minus one
                // display step, 10^-DecimalPoint; e.g. Max 100, DecimalPoint 1, value 150 gives
                // Min 99.9.
                if (value < Max)
                {
                    chInfo.min = value;
                }
                else
                {
                    chInfo.min = Max - System.Math.Pow(10, -DecimalPoint);
                }
                // Runs only if the step subtraction did not bring Min below Max; Max is then
                // raised to one step above Min and MaxDisp is announced.
                if (chInfo.min >= Max)
                {
                    Max = Min + System.Math.Pow(10, -DecimalPoint);
                    Changed("MaxDisp");
                }
            }
        }
        /// <summary>
        /// 获取或设置量程上限，使用max属性
        /// </summary>
        public double Max
        {
            get
            {
                return chInfo.max; 
            }
            set
            {
                // Mirror of Min: a value at or below Min becomes Min plus one step, e.g. Min 0,
                // DecimalPoint 2, value -5 gives Max 0.01.
                if (value > Min)
                {
                    chInfo.max = value;
                }
                else
                {
                    chInfo.max = Min + System.Math.Pow(10, -DecimalPoint);
                }
                if (chInfo.max <= Min)
                {
                    // Writes chInfo.min directly rather than through Min, so Min's own clamping
                    // does not run here.
                    chInfo.min = Max - System.Math.Pow(10, -DecimalPoint);
                    Changed("MinDisp");
                }
            }
        }

        //上下限报警类型，上下限报警值
        /// <summary>
        /// 获取或设置通道1报警的类型及阈值
        /// type 0-无效，1-上限，2-下限
        /// </summary>
        public short AlarmType01
        {
            get
            {
                // Alarm slots 1 to 4 map to indexes 0 to 3 of chInfo's arrays, which must hold at
                // least four entries.
                return chInfo.alarmTypes[0];
            }
            set
            {
                chInfo.alarmTypes[0] = value;
            }
        }

        public double AlarmValue01
        {
            get
            {
                return chInfo.alarmValues[0];
            }
            set
            {
                chInfo.alarmValues[0] = value;
            }
        }

        /// <summary>
        /// 获取或设置通道2报警的类型及阈值
        /// type 0-无效，1-上限，2-下限
        /// </summary>
        public short AlarmType02
        {
            get
            {
                return chInfo.alarmTypes[1];
            }
            set
            {
                chInfo.alarmTypes[1] = value;
            }
        }

        public double AlarmValue02
        {
            get
            {
                return chInfo.alarmValues[1];
            }
            set
            {
                chInfo.alarmValues[1] = value;
            }
        }

        /// <summary>
        /// 获取或设置通道3报警的类型及阈值
        /// type 0-无效，1-上限，2-下限
        /// </summary>
        public short AlarmType03
        {
            get
            {
                return chInfo.alarmTypes[2];
            }
            set
            {
                chInfo.alarmTypes[2] = value;
            }
        }

        public double AlarmValue03
        {
            get
            {
                return chInfo.alarmValues[2];
            }
            set
            {
                chInfo.alarmValues[2] = value;
            }
        }

        /// <summary>
        /// 获取或设置通道4报警的类型及阈值
        /// type 0-无效，1-上限，2-下限
        /// </summary>
        public short AlarmType04
        {
            get
            {
                return chInfo.alarmTypes[3];
            }
            set
            {
                chInfo.alarmTypes[3] = value;
            }
        }

        public double AlarmValue04
        {
            get
            {
                return chInfo.alarmValues[3];
            }
            set
            {
                chInfo.alarmValues[3] = value;
            }
        }
        public string MinDisp
        {
            get { return GetStringByDecimalPoints(Min, DecimalPoint); }
            // Goes through Min, so parsed input is clamped against Max as described there.
            set { Min = ParseDoubleValue(value, Min); }
        }
        public string MaxDisp
        {
            get { return GetStringByDecimalPoints(Max, DecimalPoint); }
            set { Max = ParseDoubleValue(value, Max); }
        }
        public string AlarmValueDisp01
        {
            get { return GetStringByDecimalPoints(AlarmValue01, DecimalPoint); }
            set { AlarmValue01 = ParseDoubleValue(value, AlarmValue01);
                  
            }
        }
        public string AlarmValueDisp02
        {
            get { return GetStringByDecimalPoints(AlarmValue02, DecimalPoint); }
            set { AlarmValue02 = ParseDoubleValue(value, AlarmValue02); }
        }
        public string AlarmValueDisp03
        {
            get { return GetStringByDecimalPoints(AlarmValue03, DecimalPoint); }
            set { AlarmValue03 = ParseDoubleValue(value, AlarmValue03); }
        }
        public string AlarmValueDisp04
        {
            get { return GetStringByDecimalPoints(AlarmValue04, DecimalPoint); }
            set { AlarmValue04 = ParseDoubleValue(value, AlarmValue04); }
        }
        /// <summary>
        /// 指示用户配置页面的通道是否使能
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Whichever branch runs sets chInfo, which Unit, DecimalPoint, Min, Max and the alarm
        /// properties need; with any other identifier value chInfo stays unset.
        /// </summary>
        public ChannelInfoSettingViewItem(TestChannelSetting testChannelSetting, IServerDataModel serverDataModel,bool isEnabled=true)
        {
            this.testChannelSetting= testChannelSetting;
            IsEnabled = isEnabled;
            IsEnabledExt = true;

            switch (SystemSetting.Setting.ChIdentifier)
            {
                case ChannelIdentifiers.Channel:
                    ObservableCollection<DeviceSetting> devices = serverDataModel.DeviceList;
                    if (devices != null)
                    {
                        // Returns the first device that has a channel with the same DevID; with no
                        // match DeviceName stays unset.
                        var matchDevice = (from ds in devices
                                          from dcs in ds.Channels
                                          where dcs.DevID == testChannelSetting.DevID
                                          select ds).FirstOrDefault();
                        if (matchDevice != null)
                        {
                            DeviceName = matchDevice.Name;
                        }
                    }
                    ChannelNo = ChannelLabelMaker.MakeDevChannelLabel((uint)(testChannelSetting.Channel.Channel.no));
                    TagNo = testChannelSetting.Channel.Channel.tagNo;
                    Name = testChannelSetting.Name;
                    chInfo = testChannelSetting.Channel.Channel;
                    break;
                case ChannelIdentifiers.Terminal:
                    ObservableCollection<BenchSetting> benches = serverDataModel.BencheList;
                    if (benches != null)
                    {
                        var matchBench = (from bench in benches
                                          from bt in bench.Terminals
                                          where bt.BenchID == testChannelSetting.BenchID
                                          select bench).FirstOrDefault();
                        if (matchBench != null)
                        {
                            BenchName = matchBench.Name;
                        }
                        // BenchName is cleared only when a bench list exists but no bench matches;
                        // with no list it keeps its earlier value.
                        if (matchBench == null)
                        {
                            BenchName = null;
                        }
                    }
                    // The label is built from the raw channel number cast to uint.
                    ChannelNo = ChannelLabelMaker.MakeDevChannelLabel((uint)(testChannelSetting.Terminal.Channel.Channel.no));
                    // TerminalName is set to the terminal's own name.
                    TerminalName = testChannelSetting.Terminal.TerminalName;
                    TerminalNo = testChannelSetting.Terminal.TerminalNo;
                    benchTerminalSetting = testChannelSetting.Terminal;
                    TagNo = testChannelSetting.Terminal.Channel.Channel.tagNo;
                    Name = testChannelSetting.Name;
                    chInfo = testChannelSetting.Terminal.Channel.Channel;
                    break;
            }
        }


        /// <summary>
        /// Set by the terminal branch of the first constructor and always by the second.
        /// </summary>
        public BenchTerminalSetting benchTerminalSetting;
        /// <summary>
        /// Fills only labels and chInfo; testChannelSetting, Name, TagNo and GetChannelIndexFunc
        /// stay unset and IsEnabled stays false.
        /// </summary>
        public ChannelInfoSettingViewItem(BenchTerminalSetting benchTerminalSetting,string deviceName)
        {
            this.DeviceName = deviceName;
            this.benchTerminalSetting = benchTerminalSetting;
            this.TerminalName = benchTerminalSetting.TerminalName;
            this.TerminalNo = benchTerminalSetting.TerminalNo;
            ChannelNo = ChannelLabelMaker.MakeDevChannelLabel((uint)(benchTerminalSetting.Channel.Channel.no));
            chInfo = benchTerminalSetting.Channel.Channel;
        }

        /// <summary>
        /// 将double型浮点数按显示小数点格式化为字符串
        /// </summary>
        /// <param name="val">要格式化的浮点数值</param>
        /// <param name="de">保留的小数位数</param>
        /// <returns>返回的字符串</returns>
        private string GetStringByDecimalPoints(double val, int de)
        {
            // Builds a format string of "0." followed by one "0" per decimal place, e.g. de 3
            // gives "0.000", so 1.5 shows as "1.500".
            string strFormat = "0.";
            for (int i = 0; i < de; i++)
            {
                strFormat += "0";
            }

            return val.ToString(strFormat);
        }
        /// <summary>
        /// 解析界面xceedControl输入的double值，如果解析失败，则返回以前的值
        /// </summary>
        /// <param name="strVal">界面控件中值的字符串形式</param>
        /// <param name="oldVal">以前的值</param>
        /// <returns></returns>
        private double ParseDoubleValue(string strVal, double oldVal)
        {
            double newVal = 0.0;
            double temp = 0.0;
            // Parses with the current culture; on failure, such as empty text, the earlier value
            // is returned unchanged.
            if (Double.TryParse(strVal, out temp))
            {
                newVal = temp;
            }
            else
            {
                newVal = oldVal;
            }

            return newVal;
        }

        #region INotifyPropertyChanged Members
        /// <summary>
        /// 属性变更通知
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
       
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached.
        /// </summary>
        public void Changed(String PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
        #endregion
    }
}
