/*
 * Holds a monitor's rated values, device identity, integration timing and averaging settings as a
 * bindable data-contract model. The setters keep rated line voltage, rated phase voltage and the
 * phase system consistent: setting one recomputes the other through √3 in three-phase. Rated
 * current is derived from rated power. Setters clamp out-of-range input instead of rejecting it.
 * They then raise PropertyChanged for each dependent display value, and rated changes also invoke
 * the RatedUChangedEvent or RatedPChangedEvent delegates. IsRatedSettingChanged compares two
 * models to detect rated or device changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using MelviRix.Osci;
namespace MelviRix.Power.Base
{
    [DataContract]
    public class MonitorSetModel : INotifyPropertyChanged
    {
        #region 基本项
        #region 额定值
        /// <summary>
        /// The initial 400 and 230 are independent values (400/√3 is about 230.94). They are tied
        /// together only once a rated voltage setter or PhaseSystem runs.
        /// </summary>
        private double ratedU = 400.0;//定义基准电压的长边
        /// <summary>
        /// 额定电压的长边，单位（V）
        /// </summary>
        [DataMember]
        public double RatedU
        {
            get { return ratedU; }
            set
            {
                ratedU = value;

                // In three-phase the entered value is the line voltage and the phase value is
                // derived, so 400 gives 230.94. Otherwise both are the same.
                if (this.PhaseSystem == (int)PhaseTypes.S3)//此处是相电压
                {
                    ratedUPhase = value / Math.Sqrt(3);
                }
                else
                {
                    ratedUPhase = value;
                }

                // The delegate receives the line voltage after the phase value has been updated.
                // Every dependent display is then notified, including RatedI, which reads both
                // values.
                if (RatedUChangedEvent != null)
                {
                    RatedUChangedEvent(ratedU);
                }

                this.OnPropertyChanged("RatedU");
                this.OnPropertyChanged("RatedI");
                this.OnPropertyChanged("RatedIStr");
                this.OnPropertyChanged("RatedPhaseU");
                this.OnPropertyChanged("RatedPhaseUStr");
                this.OnPropertyChanged("RatedUStr");
            }
        }
        /// <summary>
        /// 额定电压的长边（String类型），单位V
        /// </summary>
        [DataMember]
        public string RatedUStr
        {
            get
            {
                // The display text is rounded to four decimals, while RatedU itself keeps full
                // precision.
                return Math.Round(ratedU, 4).ToString();
            }
            set
            {
                double u = this.ratedU;
                // Unparsable text leaves RatedU unchanged and raises no notification.
                if (double.TryParse(value, out u))
                {
                    this.RatedU = u;
                }
            }
        }

        private double ratedUPhase = 230.0;//定义基准相电压

        /// <summary>
        /// 额定相电压
        /// </summary>
        [DataMember]
        public double RatedPhaseU
        {
            get
            {
                return ratedUPhase;
            }
            set
            {
                this.ratedUPhase = value;
                // The inverse of RatedU: in three-phase, 230 gives about 398.37 line volts;
                // otherwise line equals phase.
                if (this.PhaseSystem == (int)PhaseTypes.S3)//线电压
                {
                    ratedU = value * Math.Sqrt(3);
                }
                else//相电压
                {
                    ratedU = value;
                }

                if (RatedUChangedEvent != null)
                {
                    RatedUChangedEvent(ratedU);
                }

                this.OnPropertyChanged("RatedU");
                this.OnPropertyChanged("RatedI");
                this.OnPropertyChanged("RatedPhaseU");
                this.OnPropertyChanged("RatedIStr");
                this.OnPropertyChanged("RatedPhaseUStr");
                this.OnPropertyChanged("RatedUStr");

            }
        }
        /// <summary>
        /// 额定相电压(String类型)
        /// </summary>
        [DataMember]
        public string RatedPhaseUStr
        {
            get
            {
                return Math.Round(ratedUPhase, 4).ToString();
            }
            set
            {
                double u = this.ratedUPhase;
                if (double.TryParse(value, out u))
                {
                    this.RatedPhaseU = u;
                }
            }
        }

        /// <summary>
        /// 额定电流,单位（A)
        /// 该值计算得出
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double RatedI
        {
            get
            {
                // Single-phase divides power by the one voltage; otherwise power is split over
                // three phases and divided by phase voltage. Example: 100 kW at 230 V gives 144.93
                // A in three-phase and 434.78 A in single-phase. A zero voltage yields infinity or
                // NaN instead of an exception.
                if (phaseSystem == (int)PhaseTypes.S1)
                {
                    return RatedP / RatedU;
                }
                else
                {
                    return RatedP / 3 / RatedPhaseU;
                }
            }
        }

        /// <summary>
        /// 额定电流,字符类型,单位(A)
        /// </summary>
        public string RatedIStr
        {
            get
            {
                return Math.Round(RatedI, 4).ToString() + "A";
            }
        }

        /// <summary>
        /// Stored in watts and has no setter of its own; it changes only through RatedPk, which
        /// takes kilowatts.
        /// </summary>
        private double ratedP = 100 * 1000;
        /// <summary>
        /// 额定功率,单位（W）
        /// </summary>
        public double RatedP
        {
            get
            {
                return ratedP;
            }
        }

        /// <summary>
        /// 额定功率，单位（kW）
        /// </summary>
        [DataMember]
        public double RatedPk
        {
            get
            {
                return ratedP / 1000;
            }
            set
            {
                // Example: 100 kW is stored as 100000 W, and the delegate receives watts.
                ratedP = value * 1000;
                if (RatedPChangedEvent != null)
                {
                    RatedPChangedEvent(ratedP);
                }

                this.OnPropertyChanged("RatedPk");
                this.OnPropertyChanged("RatedP");
                this.OnPropertyChanged("RatedI");
                this.OnPropertyChanged("RatedIStr");
            }
        }

        /// <summary>
        /// 相位系统，1为单相，3为三相
        /// </summary>
        private int phaseSystem = (int)PhaseTypes.S3;
        [DataMember]
        public int PhaseSystem
        {
            get
            {
                return phaseSystem;
            }
            set
            {
                // Reassigning RatedPhaseU with its own value recomputes the line voltage for the
                // new system and raises RatedUChangedEvent. The phase voltage is therefore what
                // survives a system change: 230 V phase gives 398.37 line in three-phase and 230
                // in single-phase.
                phaseSystem = value;
                this.OnPropertyChanged("PhaseSystem");
                this.OnPropertyChanged("RatedI");
                this.OnPropertyChanged("RatedIStr");
                this.OnPropertyChanged("IsLineUEnable");
                this.RatedPhaseU = ratedUPhase;
            }
        }

        /// <summary>
        /// 相位系统字符串
        /// </summary>
        public string PhaseStr
        {
            get
            {
                string str = "单相";
                if (this.PhaseSystem == (int)PhaseTypes.S3)
                {
                    str = "三相";
                }

                return str;
            }
        }

        /// <summary>
        /// 是否线电压可用
        /// </summary>
        public bool IsLineUEnable
        {
            get
            {
                // Line voltage input is offered only in three-phase and only while rated settings
                // are enabled. Both EnableSetting and PhaseSystem notify this property.
                return this.PhaseSystem == (int)PhaseTypes.S3 && this.EnableSetting;
            }
        }
        #endregion

        /// <summary>
        /// 设备名称
        /// </summary>
        [DataMember]
        public string DevName { get; set; }

        /// <summary>
        /// 设备类型
        /// </summary>
        [DataMember]
        public string DevType { get; set; }

        /// <summary>
        /// 设备编号
        /// </summary>
        [DataMember]
        public string DevNo { get; set; }

        /// <summary>
        /// 生产厂家
        /// </summary>
        [DataMember]
        public string Producer { get; set; }

        /// <summary>
        /// 监视间隔
        /// </summary>
        private int monitorInterval;
        [DataMember]
        public int MonitorInterval
        {
            get
            {
                return monitorInterval;
            }
            set
            {
                monitorInterval = value;
                this.OnPropertyChanged("MonitorInterval");
            }
        }

        /// <summary>
        /// IEC模式
        /// </summary>
        public int IecMode { set; get; }

        /// <summary>
        /// 是否为IEC模式
        /// 监视间隔为0时为IEC模式，
        /// 否则为其他模式（采用传统的FFT分析方式）
        /// </summary>
        public bool IsIECMode
        {
            get
            {
                // A monitor interval of zero means IEC mode. The constructor sets 0, so a new
                // model starts in IEC mode.
                return monitorInterval == 0;
            }
        }

        /// <summary>
        /// 是否为单周期模式
        /// </summary>
        [DataMember]
        public bool IsSingleCycleMode
        {
            // The flag is stored in CommonParams rather than in a field of this model.
            get { return CommonParams.IsSingleCycleMode; }
            set
            {
                CommonParams.IsSingleCycleMode = value;
                OnPropertyChanged("IsSingleCycleMode");
            }
        }
        /// <summary>
        /// 是否自动积分（整定）
        /// </summary>
        private bool isAutoInte;
        [DataMember]
        public bool IsAutoIntegrate
        {
            get { return isAutoInte; }
            set
            {
                isAutoInte = value;
                this.OnPropertyChanged("IsAutoIntegrate");
            }

        }

        /// <summary>
        /// 积分开始时间
        /// </summary>
        private DateTime startTime = DateTime.Now;
        public DateTime InteStartTime
        {
            get
            {
                return startTime;
            }
            set
            {
                if (value < DateTime.MinValue)
                {
                    startTime = DateTime.Now.AddHours(1);
                }
                else
                {
                    startTime = value;
                }

                // Keeps the end after the start: if the new start reaches or passes the end, the
                // end moves to one hour after the start. Example: end 10:00 and new start 10:30
                // give end 11:30.
                if (startTime >= endTime)
                {
                    endTime = startTime.AddHours(1);
                }

                this.OnPropertyChanged("InteStartTime");
                this.OnPropertyChanged("InteEndTime");
            }
        }
        /// <summary>
        /// 积分结束时间
        /// </summary>
        private DateTime endTime = DateTime.Now;
        public DateTime InteEndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                // An end before the start is replaced by start plus one hour; an end equal to the
                // start is accepted.
                if (value < DateTime.MinValue || value < startTime)//无效，设置为其实时间+1h
                {
                    endTime = startTime.AddHours(1);
                }
                else//有效
                {
                    endTime = value;
                }

                this.OnPropertyChanged("InteEndTime");
            }
        }


        /// <summary>
        /// 积分间隔小时
        /// </summary>
        [DataMember]
        public string InteHour
        {
            get
            {
                return inteHour.ToString();
            }
            set
            {
                int v = 0;
                if (int.TryParse(value, out v))
                {
                    // Above 10000 hours the interval saturates at 10000:59:59, and a negative hour
                    // resets minutes and seconds too. Unparsable text changes nothing but still
                    // notifies all three fields.
                    if (v > 10000)
                    {
                        inteHour = 10000;
                        inteMinute = 59;
                        inteSecond = 59;
                    }
                    else if (v < 0)
                    {
                        inteHour = 0;
                        inteMinute = 0;
                        inteSecond = 0;
                    }
                    else
                    {
                        inteHour = v;
                    }
                }
                this.OnPropertyChanged("InteHour");
                this.OnPropertyChanged("InteMinute");
                this.OnPropertyChanged("InteSecond");
            }
        }
        private int inteHour = 0;
        /// <summary>
        /// 积分间隔分钟
        /// 最大值59
        /// </summary>
        [DataMember]
        public string InteMinute
        {
            get
            {
                return inteMinute.ToString();
            }
            set
            {
                int v = 0;
                if (int.TryParse(value, out v))
                {
                    // Minutes are clamped to 0..59, and unparsable text keeps the old value.
                    if (v > 59)
                    {
                        inteMinute = 59;
                    }
                    else if (v < 0)
                    {
                        inteMinute = 0;
                    }
                    else
                    {
                        inteMinute = v;
                    }
                }
                this.OnPropertyChanged("InteMinute");
            }
        }
        private int inteMinute = 0;
        /// <summary>
        /// 积分间隔-秒
        /// 最大值59
        /// </summary>
        [DataMember]
        public string InteSecond
        {
            get
            {
                return inteSecond.ToString();
            }
            set
            {
                int v = 0;
                if (int.TryParse(value, out v))
                {
                    // Seconds are clamped to 0..59, and unparsable text keeps the old value.
                    if (v > 59)
                    {
                        inteSecond = 59;
                    }
                    else if (v < 0)
                    {
                        inteSecond = 0;
                    }
                    else
                    {
                        inteSecond = v;
                    }
                }

                this.OnPropertyChanged("InteSecond");
            }
        }
        private int inteSecond = 0;

        /// <summary>
        /// 是否间隔积分
        /// </summary>
        public bool IsRepeat
        {
            get
            {
                // Any non-zero part turns on repeated integration; 0:00:00 means no repeat.
                return (inteHour != 0 || inteMinute != 0 || inteSecond != 0);
            }
        }

        /// <summary>
        /// 重置积分
        /// </summary>
        public void ResetInte()
        {
            // Fields are written directly, skipping the setter checks, so notifications are raised
            // by hand. The end is read from InteStartTime after the start is assigned, which gives
            // start now+1h and end now+2h.
            inteHour = 0;
            inteMinute = 0;
            inteSecond = 0;
            startTime = DateTime.Now.AddHours(1);
            endTime = this.InteStartTime.AddHours(1);

            this.OnPropertyChanged("InteHour");
            this.OnPropertyChanged("InteMinute");
            this.OnPropertyChanged("InteSecond");
            this.OnPropertyChanged("InteStartTime");
            this.OnPropertyChanged("InteEndTime");

        }

        /// <summary>
        /// 平均值算法种类
        /// 0-平均法
        /// 1-指数法
        /// 2-IIR法
        /// </summary>
        private int averageType = 0;
        [DataMember]
        public int AvgType
        {
            get { return averageType; }
            set
            {
                averageType = value;
                this.OnPropertyChanged("AvgType");
            }
        }

        /// <summary>
        /// 常数指
        /// </summary>

        private int avgConstant = 2;
        [DataMember]
        public int AvgConstant
        {
            get
            {
                return avgConstant;
            }
            set
            {
                // The lower bound is 2 for every type. The upper bound depends on AvgType at
                // assignment time: 32 for exponential, 16 for IIR, and none for plain averaging.
                // Example: AvgType 2 with 20 stores 16. Changing AvgType later doesn't re-clamp,
                // so set AvgType first, as the constructor does.
                if (value < 2)
                {
                    avgConstant = 2;
                }
                else if (AvgType == 1 && value > 32)//指数法
                {
                    avgConstant = 32;
                }
                else if (AvgType == 2 && value > 16)//IIR法
                {
                    avgConstant = 16;
                }
                else
                {
                    avgConstant = value;
                }

                this.OnPropertyChanged("AvgConstant");
            }
        }

        /// <summary>
        /// CB量的参数
        /// </summary>
        public bool IsChargeDischarge { get; set; }


        #region 使用权限
        private bool enabelSetting = true;
        /// <summary>
        /// 允许额定值的设置
        /// </summary>
        public bool EnableSetting
        {
            get
            {
                return enabelSetting;
            }
            set
            {
                enabelSetting = value;
                this.OnPropertyChanged("EnableSetting");
                this.OnPropertyChanged("IsLineUEnable");
            }
        }

        /// <summary>
        /// 允许PC机录波
        /// </summary>
        public bool EnablePcSetting { get; set; }

        /// <summary>
        /// 允许实时积分设置
        /// </summary>
        public bool EnableInteSetting { get; set; }

        /// <summary>
        /// 允许实时闪变设置
        /// </summary>
        public bool EnableFlickSetting { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// These are plain delegate fields, not events: callers can invoke them, and assigning one
        /// replaces any earlier handler. They receive line voltage in V and power in W.
        /// </summary>
        public RatedPChangedEventHandler RatedPChangedEvent;
        public RatedUChangedEventHandler RatedUChangedEvent;

        /// <summary>
        /// No handler can be attached yet, so the setter notifications and the explicit calls below
        /// reach nobody. RatedU, RatedP and the integration times keep their field initializers.
        /// </summary>
        public MonitorSetModel()
        {
            EnableSetting = true;
            EnablePcSetting = true;
            EnableInteSetting = true;
            EnableFlickSetting = true;
            MonitorInterval = 0;
            AvgType = 0;
            AvgConstant = 2;
            DevName = "";
            DevNo = "";
            Producer = "";
            DevType = "";
            this.OnPropertyChanged("MonitorInterval");
            this.OnPropertyChanged("EnableSetting");
            this.OnPropertyChanged("IsLineUEnable");
            this.OnPropertyChanged("EnableInteSetting");
            this.OnPropertyChanged("EnableFlickSetting");
            this.OnPropertyChanged("AvgType");
        }

        /// <summary>
        /// Returns true if any rated value, the phase system or any device string differs. Doubles
        /// are compared exactly, so 400 and 400.0000001 count as a change. Integration, averaging
        /// and interval settings are not compared.
        /// </summary>
        public bool IsRatedSettingChanged(MonitorSetModel model)
        {
            // 额定值发生改变，则重设连线参数
            if (model.RatedU != this.RatedU || model.RatedPk != this.RatedPk || model.PhaseSystem != this.PhaseSystem ||
                model.DevName != this.DevName || model.DevType != this.DevType || model.DevNo != this.DevNo ||
                model.Producer != this.Producer)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #region 属性发生改变显示事件
        /// <summary>
        /// 属性发生改变时触发该事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged; //This event should be raised if your property value is changed.
        public void OnPropertyChanged(string name)
        {
            // Raising only when a handler exists avoids invoking a null delegate.
            if (PropertyChanged != null)
            {
                //raising PropertyChanged event with the sender as this class object and latest value of MyProperty.
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
