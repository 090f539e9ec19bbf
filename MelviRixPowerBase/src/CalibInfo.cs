namespace MelviRix.Power.Base
{
    // CalibProperty, CommStatus and OsciDeviceType are MelviRix.Osci's (061): one type each for
    // this library and the oscilloscope callers.
    /// <summary>
    /// 电压平均类型
    /// </summary>
    public enum AverageTypes
    {
        /// <summary>
        /// Members use implicit values 0, 1, 2. Reordering them changes the number behind each
        /// name.
        /// </summary>
        Off,//关闭
        Exp,//指数
        Lin//线性
    }
    /// <summary>
    /// 一次值改变事件
    /// </summary>
    public delegate void ConfigChangeEventHandler(HarmonicSetItem itemType, bool isIecMode, int sigmaIndex, int val);
    /// <summary>
    /// 相位类型
    /// </summary>
    public enum EnumPhase
    {
        /// <summary>
        /// The values equal the number of phases.
        /// </summary>
        SinglePhase = 1,//单相
        ThreePhase = 3//三相
    }
    /// <summary>
    /// 滤波器类型
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// The explicit numbers fix each filter kind's value. Keep them stable.
        /// </summary>
        Line = 0,//线滤波
        Freq = 1,//基波
        Harm = 2//谐波
    }
    /// <summary>
    /// 电压闪变频率类型
    /// </summary>
    public enum FlickFreqType
    {
        Freq50,//50Hz
        Freq60//60Hz
    }
    /// <summary>
    /// 电压闪变类型
    /// </summary>
    public enum FlickVolType
    {
        Vol120,//120V
        Vol230//230V
    }

    /// <summary>
    /// 获取测试周期数据的事件
    /// </summary>
    public delegate System.Collections.Generic.List<PeriodWaveDataModel> GetPeriodDataEventHandler(System.Collections.Generic.List<int> elementsNo);
    /// <summary>
    /// 谐波分析的HDF%计算方法
    /// </summary>
    public enum HarmonicHdfCalcMode
    {
        /// <summary>
        /// The explicit numbers fix each mode's value. Keep them stable.
        /// </summary>
        GrandTotal = 0,//全总Grand Total
        Fundamental = 1,//基波Fundamental
        RatedValue = 2//额定值Rated Value
    }
    /// <summary>
    /// 改变的YokogawaWT5000连接配置列表
    /// </summary>
    public enum HarmonicSetItem
    {
        HMaxOrder,
        ThdFunction,
        Synchronization,
        IPWHCStart,
        IPWHCEnd,
        IPOHCStart,
        IPOHCEnd,
        IsCalc
    }
    /// <summary>
    /// IEC的频率模式
    /// </summary>
    public enum IECFreqModes
    {
        /// <summary>
        /// FreqAuto is 0, and the other members equal their frequency in Hz.
        /// </summary>
        FreqAuto = 0,//自动检测
        Freq50Hz = 50,//50Hz
        Freq60Hz = 60//60Hz
    }
    /// <summary>
    /// 积分状态
    /// </summary>
    public enum IntegrateStatus
    {
        /// <summary>
        /// The explicit codes fix each state's value. Keep them stable.
        /// </summary>
        None = 0,//没有积分
        Start = 1,//启动积分
        Running = 2,//积分中
        Stop = 3,//停止积分
        Reset = 4,//复位积分
        ReStart = 5,//重新积分
        Open = 6//打开文件积分
    }
    /// <summary>
    /// 测量间隔类型
    /// </summary>
    public enum IntervalType
    {
        /// <summary>
        /// 100ms
        /// </summary>
        time_100ms = 100,
        /// <summary>
        /// 200ms
        /// </summary>
        time_200ms = 200,
        /// <summary>
        /// 500ms
        /// </summary>
        time_500ms = 500,
        /// <summary>
        /// 1s
        /// </summary>
        time_1s = 1000,
        /// <summary>
        /// 2s
        /// </summary>
        time_2s = 2000,
        /// <summary>
        /// 5s
        /// </summary>
        time_5s = 5000,
        /// <summary>
        /// 10s
        /// </summary>
        time_10s = 10000,
        /// <summary>
        /// 15s
        /// </summary>
        time_15s = 15000,
        /// <summary>
        /// 20s
        /// </summary>
        time_20s = 20000,
        /// <summary>
        /// 30s
        /// </summary>
        time_30s = 30000,
        /// <summary>
        /// 1min
        /// </summary>
        time_1min = 60000,
        /// <summary>
        /// 2min
        /// </summary>
        time_2min = 120000,
        /// <summary>
        /// 5min
        /// </summary>
        time_5min = 300000,
        /// <summary>
        /// 10min
        /// </summary>
        time_10min = 600000,
        /// <summary>
        /// 15min
        /// </summary>
        time_15min = 900000,
        /// <summary>
        /// 20min
        /// </summary>
        time_20min = 1200000,
        /// <summary>
        /// 30min
        /// </summary>
        time_30min = 1800000
    }
    /// <summary>
    /// 空档状态
    /// </summary>
    public enum NullStatus
    {
        OFF, //关闭
        OK,  //打开，正常
        NG   //打开，错误
    }
    /// <summary>
    /// 标称功率一次值改变事件
    /// </summary>
    public delegate void RatedPChangedEventHandler(double p);
    /// <summary>
    /// 标称电压一次值改变事件
    /// </summary>
    public delegate void RatedUChangedEventHandler(double u);
    /// <summary>
    /// 记录波形的标签有变动的事件
    /// </summary>
    public delegate bool RecordTagsChangedEventHandler();
    /// <summary>
    /// 切换状态
    /// </summary>
    public enum SwitchStatus
    {
        None,//无效
        Init,//初始化
        Ready,//准备就绪
        Running,//Running
        Pause,//暂停
        Stopped,//停止
        Changed,//改变状态中
        Interrupt//切换中止
    }
    /// <summary>
    /// 项目状态
    /// </summary>
    public enum TestRunStatus
    {
        None, //未被指定初始状态
        Created, //刚刚被创建，可能进入准备模式或运行模式
        Running, //测试正在运行中 
        Paused,  //测试被挂起，还在继续
        Stoped,  //测试停止，数据被缓存
        Interrupt//测试中断，用于给工控机由用户手动控制调制器
    }
    /// <summary>
    /// 试验类型
    /// </summary>
    public enum TestTypes
    {
        //
        //摘要:
        //    闪变
        VoltageFlick,
        //
        //摘要:
        //    电流闪变
        CurrentFlick,
        //
        //摘要:
        //    电压开关
        VoltageSwitch,
        //
        //摘要:
        //    电流开关
        CurrentSwitch,
        //
        //摘要:
        //    功率分析
        HarmonicInPowerRange,
        //
        //摘要:
        //    IEC61000-3-2
        IEC6100032,
        //
        //摘要:
        //    IEC61000-3-12
        IEC61000312
    }
    /// <summary>
    /// 虚拟闪变测试的基础参数
    /// </summary>
    public enum VirtualFlickBaseParams
    {
        /// <summary>
        /// These member names are used as written.
        /// </summary>
        阻抗角,
        电阻值,
        电抗值,
        短路比
    }
}
