using System;

namespace TestDataBuilder
{
    /// <summary>
    /// 信号谐波模型
    /// </summary>
    public class HarmonicModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// 构造谐波
        /// </summary>
        public HarmonicModel()
        { }

        /// <summary>
        /// 谐波频率
        /// </summary>
        public double Freq { get; set; }

        /// <summary>
        /// 谐波有效值
        /// </summary>
        public double Val { get; set; }
        /// <summary>
        /// 谐波峰值
        /// </summary>
        public double Peak
        {
            // Peak is derived from the RMS value and assumes a sine. For example, Val = 10 gives
            // 14.142. It has no setter, so it changes only through Val.
            get { return Val * Math.Sqrt(2); }
        }

        /// <summary>
        /// 谐波相位
        /// </summary>
        public double Phi { get; set; }

        /// <summary>
        /// 谐波属性变更事件
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发属性变更事件
        /// </summary>
        /// <param name="name">属性名</param>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
