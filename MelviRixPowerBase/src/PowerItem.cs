using System.ComponentModel;
namespace MelviRix.Power.Base
{
    /// <summary>
    /// One set of measured values for a channel pair. The setters do not raise PropertyChanged, so
    /// bound views update only when OnPropertyChanged is called explicitly.
    /// </summary>
    public class PowerItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 有效值Urms1
        /// </summary>
        public double Urms { get; set; }

        /// <summary>
        /// 有效值Irms1
        /// </summary>
        public double Irms { get; set; }

        /// <summary>
        /// 视在功率
        /// </summary>
        public double ApparentPow { get; set; }

        /// <summary>
        /// 有功功率
        /// </summary>
        public double ActivePow { get; set; }

        /// <summary>
        /// 无功
        /// </summary>
        public double ReactivePow { get; set; }

        /// <summary>
        /// Udc
        /// </summary>
        public double Udc { get; set; }

        /// <summary>
        /// Uac
        /// </summary>
        public double Uac { get; set; }

        /// <summary>
        /// Umn
        /// </summary>
        public double Umn { get; set; }

        /// <summary>
        /// Idc
        /// </summary>
        public double Idc { get; set; }

        /// <summary>
        /// Iac
        /// </summary>
        public double Iac { get; set; }

        /// <summary>
        /// Imn
        /// </summary>
        public double Imn { get; set; }

        /// <summary>
        /// 正最大值
        /// </summary>
        public double UpkPlus { get; set; }

        /// <summary>
        /// 负最大值
        /// </summary>
        public double UpkMinus { get; set; }

        /// <summary>
        /// 正最大值
        /// </summary>
        public double IpkPlus { get; set; }

        /// <summary>
        /// 负最大值
        /// </summary>
        public double IpkMinus { get; set; }

        /// <summary>
        /// 正负峰值中最大值
        /// </summary>
        public double Upk { get; set; }

        /// <summary>
        ///正负峰值中最大值
        /// </summary>
        public double Ipk { get; set; }

        /// <summary>
        /// 主通道频率
        /// </summary>
        public double UFreq { get; set; }

        /// <summary>
        /// 副通道频率
        /// </summary>
        public double IFreq { get; set; }

        /// <summary>
        /// InstantFreq
        /// </summary>
        public double fPLL { get; set; }

        /// <summary>
        /// 积分时间
        /// </summary>
        public double ITime { get; set; }

        /// <summary>
        /// 电能kWh
        /// </summary>
        public double WP { get; set; }

        /// <summary>
        /// 正向电能kWh
        /// </summary>
        public double WPPlus { get; set; }
        /// <summary>
        /// 反向电能kWh
        /// </summary>
        public double WPMinus { get; set; }

        /// <summary>
        /// 出售电能
        /// </summary>
        public double WPsold { get; set; }

        /// <summary>
        /// 正向出售电能
        /// </summary>
        public double WPsoldPlus { get; set; }

        /// <summary>
        /// 反向出售电能
        /// </summary>
        public double WPsoldMinus { get; set; }

        /// <summary>
        /// 无功率
        /// </summary>
        public double q { get; set; }

        /// <summary>
        /// 视在电能
        /// </summary>
        public double WS { get; set; }

        /// <summary>
        /// 无功
        /// </summary>
        public double WQ { get; set; }

        /// <summary>
        /// 进相
        /// </summary>
        public bool IsLead { get; set; }

        /// <summary>
        /// 功率因数
        /// </summary>
        public double PF { get; set; }

        /// <summary>
        /// 相角
        /// </summary>
        public double Phase { get; set; }

        /// <summary>
        /// 总谐波
        /// </summary>
        public double Pt { get; set; }

        /// <summary>
        /// 联负荷用
        /// </summary>
        public double PFt { get; set; }

        /// <summary>
        /// Clears every numeric field to 0 and IsLead to false; a default PowerItem represents no
        /// measurement.
        /// </summary>
        public PowerItem()
        {
            this.Urms = this.Irms = 0;
            this.ApparentPow = this.ActivePow = this.ReactivePow = 0;
            this.Udc = this.Uac = this.Umn = this.Idc = this.Iac = this.Imn = this.Upk = this.Ipk = 0;
            this.UpkPlus = this.UpkMinus = this.IpkPlus = this.IpkMinus = 0;
            this.UFreq = 0;
            this.IFreq = 0;
            this.ITime = 0;
            this.WP = 0; this.q = 0; this.WS = 0; this.WQ = 0; this.WPPlus = 0; this.WPMinus = 0;
            this.WPsold = 0; this.WPsoldPlus = 0; this.WPsoldMinus = 0;
            this.IsLead = false;
            this.PF = 0;
            this.Phase = 0;
            this.Pt = 0;
            this.PFt = 0;
        }

        #region 属性发生改变显示事件
        /// <summary>
        /// 属性发生改变时触发该事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                //raising PropertyChanged event with the sender as this class object and latest value of MyProperty.
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
