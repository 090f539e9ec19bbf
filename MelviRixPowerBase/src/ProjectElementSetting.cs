/*
 * Holds one power element's project settings: voltage and current inputs with their ranges, ratios
 * and sensor modes, the line, fundamental and harmonic filter choices, its wiring group, and the
 * sigma combining mode. Properties marked DataMember are the ones intended for data-contract
 * serialization. Module, SerialNo, URealRange, IRealRange and IsDevChanged are not marked. The
 * class enforces no rules: range, wiring and connection codes are stored as plain ints, and the
 * inline notes give their meanings.
 */
using System.Runtime.Serialization;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// 工程通道设置信息类
    /// </summary>
    public class ProjectElementSetting
    {
        [DataMember]
        public int EleNo { get; set; }//通道序号
        public string Module { get; set; }//通道型号
        public string SerialNo { get; set; }//通道序列号
        [DataMember]
        public string UChannelNo { get; set; }//电压通道接口
        [DataMember]
        public int URange { get; set; }//用户设定电压档位
        [DataMember]
        public int DevURange { get; set; }//设备硬件电压档位
        /// <summary>
        /// Ratios, scale and resistance are kept as text, and nothing in this class parses or
        /// checks them.
        /// </summary>
        [DataMember]
        public string URatio { get; set; }//电压变比
        [DataMember]
        public bool UNull { get; set; }//电压开关状态，真：关闭，假：打开
        /// <summary>
        /// Not marked DataMember, and set only through SetRealRange or by direct assignment.
        /// </summary>
        public double URealRange { get; set; }//电压实际量程
        [DataMember]
        public int UseVoltSensor { get; set; }//电压是否经传感器输入：0为直接输入（NULL上限×0.6），其它为传感器（×1.92）
        [DataMember]
        public string IChannelNo { get; set; }//电流通道接口
        [DataMember]
        public int IRange { get; set; }//用户设定电流档位
        [DataMember]
        public int DevIRange { get; set; }//设备硬件电流当为
        [DataMember]
        public string IRatio { get; set; }//电流变比
        [DataMember]
        public string IScale { get; set; }//变比分度
        [DataMember]
        public string Resistance { get; set; }//电流采样电阻
        [DataMember]
        public int IConType { get; set; }//电流连接方式：0为直接输入，1为采样电阻，2为电流探头
        [DataMember]
        public bool INull { get; set; }//电流开关状态，真：关闭，假：打开
        public double IRealRange { get; set; }//电流实际量程
        [DataMember]
        public int UseCurSensor { get; set; }//电流是否经传感器输入：0为直接输入（NULL上限÷2），其它为传感器（÷4）

        [DataMember]
        public int LineFilter { get; set; }// 线路滤波器设置

        [DataMember]
        public bool IsFreqFilterOn { get; set; }//是否打开基波滤波器
        [DataMember]
        public int FreqFilter { get; set; }// 基波滤波器频率设置

        [DataMember]
        public bool IsFreqDCOff { get; set; }//是否显示基波

        [DataMember]
        public bool IsHarmFilterOn { get; set; }//是否打开谐波滤波器
        [DataMember]
        public int HarmFilter { get; set; }// 谐波滤波器频率设置
        [DataMember]
        public int Synchronization { get; set; }//功率同步方式 0：U，1：I
        [DataMember]
        public int Wiring { get; set; }//当前通道接线方式：0：不接线，1：1P1-U1-I1，2：1P2-U2-I2，3：1P3-U3-I3，4：3P3-U3-I1/I2/I3
        /// <summary>
        /// WiringNo and IndexInWiring are stored as given; nothing here keeps them consistent with
        /// Wiring.
        /// </summary>
        [DataMember]
        public int WiringNo { get; set; }//同一接线方式的通道序号：接线不同该数值分别为0，1，2，3
        [DataMember]
        public int IndexInWiring { get; set; }//三相功率通道中每单相值的序号，分别是0，1，2
        [DataMember]
        public int SFunction { get; set; }//SIGMA通道功率合并方式
        public bool IsDevChanged { get; set; }//设备发生改变时为True，未发生改变时为False
        /// <summary>
        /// Only the two identifier strings get an empty-string default; the other string settings
        /// start as null.
        /// </summary>
        public ProjectElementSetting()
        {
            Module = "";
            SerialNo = "";
        }
        /// <summary>
        /// 设置通道实际量程
        /// </summary>
        /// <param name="u">电压量程</param>
        /// <param name="i">电流量程</param>
        public void SetRealRange(double u, double i)
        {
            this.URealRange = u;
            this.IRealRange = i;
        }
    }
}
