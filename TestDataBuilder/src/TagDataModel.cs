/*
 * Generates sampled waveform data for one test signal channel and exposes its settings as bindable
 * properties that raise PropertyChanged when set. Set up a channel by calling SetInfo,
 * SetFlickInfo or SetDParamsInfo first: each derives Range and Scale, and SetInfo also resets
 * NextNo and the square-wave state through InitNextNo. Each public Create… method then returns
 * dataNum samples starting at sample index NextNo and advances NextNo by dataNum, so back-to-back
 * calls continue one unbroken waveform. Most outputs are divided by Scale, so a value of
 * Ceiling(Range) maps to 30000. Sine data is the sum of Harmons; square, flicker, ramp and
 * staged-amplitude data come from the channel's own fields or a FlickModel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace TestDataBuilder
{
    /// <summary>
    /// 信号数据类
    /// </summary>
    public class TagDataModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// 波形生成时的量程比例
        /// </summary>
        public double Scale { get; set; }

        /// <summary>
        /// 实际幅值范围
        /// </summary>
        public double Range { get; set; }

        /// <summary>
        /// 采样间隔
        /// </summary>
        public double Interval
        {
            // Seconds between samples; the default SampleRate of 100000 gives 1e-5 s, and sample n
            // sits at time n * Interval.
            get { return 1.0 / SampleRate; }
        }

        /// <summary>
        /// 采样率
        /// </summary>
        public double SampleRate { get; set; }

        /// <summary>
        /// 信号波形
        /// </summary>
        public EnumPhaseType PhaseType
        {
            get { return _phaseType; }
            set
            {
                _phaseType = value;
                // IsSineShow and IsSquareShow are computed from PhaseType, so bound views are
                // notified of them here as well.
                OnPropertyChanged("PhaseType");
                OnPropertyChanged("IsSineShow");
                OnPropertyChanged("IsSquareShow");
            }
        }

        /// <summary>
        /// 直流分量
        /// </summary>
        public double DC
        {
            get { return dc; }
            set
            {
                dc = value;
                OnPropertyChanged("DC");
            }
        }

        /// <summary>
        /// 子项显示
        /// </summary>
        public Visibility IsSineShow
        {
            get
            {
                // Only the sine type shows the sine-specific items; every other type collapses
                // them.
                if (PhaseType == EnumPhaseType.正弦波)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 子项显示
        /// </summary>
        public Visibility IsSquareShow
        {
            get
            {
                if (PhaseType == EnumPhaseType.方波)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 信号频率
        /// </summary>
        public double Freq
        {
            get { return freq; }
            set
            {
                // Sine samples use only the frequencies in Harmons; this value drives the
                // square-wave period, the InitNextNo start position and the cycle count SetInfo
                // passes to CalcCycleCnt.
                freq = value;
                OnPropertyChanged("Freq");
            }
        }

        /// <summary>
        /// 基波有效值
        /// </summary>
        public double MVal
        {
            get { return mVal; }
            set
            {
                // Used as the square-wave level and for the square Range in SetInfo; sine
                // amplitudes come from each harmonic's Val instead.
                mVal = value;
                OnPropertyChanged("MVal");
            }
        }

        /// <summary>
        /// 占空比
        /// </summary>
        public double PWM
        {
            get { return pwm; }
            set
            {
                pwm = value;
                OnPropertyChanged("PWM");
            }
        }

        /// <summary>
        /// 偏置
        /// </summary>
        public double OffSet
        {
            get { return offset; }
            set
            {
                offset = value;
                OnPropertyChanged("OffSet");
            }
        }

        /// <summary>
        /// 方波专用，第几个数据点一直，全程自动更新
        /// </summary>
        public long CycleDataNo { get; set; }

        /// <summary>
        /// 方波专用，高低电位，全程自动更新
        /// </summary>
        public bool IsHigh { get; set; }

        /// <summary>
        /// 谐波信号对象
        /// </summary>
        public ObservableCollection<HarmonicModel> Harmons
        {
            get { return harmons; }
            set
            {
                harmons = value;
                OnPropertyChanged("Harmons");
            }
        }

        /// <summary>
        /// 信号波形类型
        /// </summary>
        public ObservableCollection<KeyValuePair<EnumPhaseType, string>> PhaseTypeList
        {
            get { return phaseTypeList; }
            set
            {
                phaseTypeList = value;
                OnPropertyChanged("PhaseTypeList");
            }
        }

        /// <summary>
        /// Index of the next sample to generate; each public Create… method starts its time axis
        /// here and adds dataNum when done.
        /// </summary>
        private long nextNo = 0;
        /// <summary>
        /// 下一个数据的顺序号，全程自动更新
        /// </summary>
        public long NextNo
        {
            get { return nextNo; }
            set { nextNo = value; }
        }

        #region 数据成员

        /// <summary>
        /// Defaults give a 50 Hz, 10 V rms sine, a 50% duty cycle and zero offset.
        /// </summary>
        private EnumPhaseType _phaseType = EnumPhaseType.正弦波;
        //直流分量
        private double dc = 0;
        //频率，默认50
        private double freq = 50;
        //幅值有效值，默认10V
        private double mVal = 10;
        //方波占空比,默认50%
        private double pwm = 50;
        //方波偏置，默认0%
        private double offset = 0;
        //谐波成分
        private ObservableCollection<HarmonicModel> harmons = new ObservableCollection<HarmonicModel>();

        /// <summary>
        /// Option pairs for a waveform-type selector; rebuilt by CreatePhaseTypeList.
        /// </summary>
        private ObservableCollection<KeyValuePair<EnumPhaseType, string>> phaseTypeList = new ObservableCollection<KeyValuePair<EnumPhaseType, string>>();
        #endregion

        /// <summary>
        /// 构造信号
        /// </summary>
        /// <param name="sampleRate"></param>
        public TagDataModel(int sampleRate = 100000)
        {
            SampleRate = sampleRate;
            // No handler can be attached while the constructor runs, so the events raised inside
            // this call reach no one.
            CreatePhaseTypeList();
            // Replaces the field's initial collection directly, bypassing the Harmons setter, so
            // no change notification is raised.
            harmons = new ObservableCollection<HarmonicModel>();

            // Default fundamental matching the freq and mVal defaults: 50 Hz, 10 V rms (peak
            // ≈14.14), phase 0°.
            harmons.Add(new HarmonicModel() { Freq = 50, Val = 10, Phi = 0 });
        }

        #region 设置data信息

        /// <summary>
        /// 考核数据
        /// </summary>
        /// <param name="v"></param>
        /// <param name="flick"></param>
        public void SetFlickInfo(int v, FlickCheckModel flick)
        {
            // Example: v = 220 and FlickRate = 10 give 220 * 1.6 = 352, times 1.1 = 387.2, times
            // 1.5 = 580.8.
            Range = v * 1.6 * (1 + flick.FlickRate * 0.01) * 1.5;
            // Ceiling(580.8) = 581, so Scale ≈ 0.019367 and dividing a sample by Scale maps 581 to
            // 30000.
            Scale = (Math.Ceiling(Range)) / 30000d;
        }

        /// <summary>
        /// 设置频偏幅度
        /// </summary>
        /// <param name="u"></param>
        public void SetDParamsInfo(double u)
        {
            // Example: u = 100 gives Range 300 and Scale 300 / 30000 = 0.01.
            Range = u * 3;
            Scale = (Math.Ceiling(Range)) / 30000d;
        }

        /// <summary>
        /// 设置通道data初始信息，用于生成data
        /// </summary>
        /// <param name="isFlick"></param>
        /// <param name="dMode"></param>
        public void SetInfo(bool isFlick, int dMode)
        {
            // Resets NextNo to 0 and, for a non-flicker square channel in mode 0, sets the
            // square-wave start level and position.
            InitNextNo(isFlick, dMode);
            if (!isFlick)
            {
                if (PhaseType == EnumPhaseType.正弦波)
                {
                    // Samples for a whole number of fundamental periods, e.g. ceil(100000 / 50) =
                    // 2000 per period times CalcCycleCnt(50) = 10 gives 20000 samples. Harmons
                    // must hold at least one item.
                    int dataCntForScale = (int)Math.Ceiling(SampleRate / Harmons[0].Freq) * CalcCycleCnt(this.Freq);
                    // Scale 1 yields raw volts. This call also advances NextNo, so after SetInfo
                    // generation continues from sample dataCntForScale rather than 0.
                    List<double> list = CreateList(1, dataCntForScale);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] < 0)
                            list[i] = -list[i];
                    }
                    // Twice the largest absolute sample; the default 10 V rms sine peaks near
                    // 14.14, so Range ≈ 28.28 and Scale = 29 / 30000.
                    Range = list.Max() * 2;
                }
                else
                {
                    // Square wave: e.g. MVal 10 gives Range 15, Scale 15 / 30000 = 0.0005, and
                    // CreateSqareList then writes ±20000.
                    Range = this.MVal * 1.5;
                }
            }
            Scale = (Math.Ceiling(Range)) / 30000d;
        }

        /// <summary>
        /// 初始化下一个数据的序号,方波专用
        /// </summary>
        /// <param name="isFlick"></param>
        /// <param name="dMode">非0表示频偏，0表示非偏差</param>
        public void InitNextNo(bool isFlick, int dMode)
        {
            // Always restarts the sample index; IsHigh and CycleDataNo change only on the square,
            // non-flicker, dMode 0 path.
            NextNo = 0;
            if (!isFlick && dMode == 0)
            {
                if (PhaseType == EnumPhaseType.方波)
                {
                    // Wraps a negative percent offset into 0–100, e.g. −20 becomes 80. This goes
                    // through the property, so a change notification is raised.
                    if (OffSet < 0)
                        OffSet = 100 + OffSet;

                    // An offset past the duty cycle starts the wave inside the low part of the
                    // period.
                    if (OffSet > PWM)
                        IsHigh = false;
                    else
                        IsHigh = true;

                    int cycleDataNum = (int)Math.Ceiling(SampleRate / Freq);
                    // Position inside the current level. Example at 100000 Hz, 50 Hz, PWM 50:
                    // OffSet 80 gives ceil(2000 * 30 / 100) = 600 samples into low; OffSet 20
                    // gives 400 samples into high.
                    CycleDataNo = (int)Math.Ceiling(cycleDataNum * (OffSet > PWM ? OffSet - PWM : OffSet) / 100);
                }
            }
        }

        #endregion

        #region 创建通道data

        /// <summary>
        /// 单纯生成数据的集合，生成完成后会自动更新下一个数据的序号
        /// 此方法只读写NextNo、和传入的幅值比例
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public List<double> CreateList(double scale, int dataNum)
        {
            List<double> listDatas = new List<double>();
            // Starting from NextNo keeps the phase continuous across successive calls.
            double time = NextNo * Interval;
            double t, dataPoint;
            for (int i = 0; i < dataNum; i++)
            {
                t = time + i * Interval;
                dataPoint = 0;
                for (int j = 0; j < Harmons.Count; j++)
                {
                    // Harmonics with Freq ≤ 0 add nothing. Phi is in degrees and converted to
                    // radians, e.g. Phi 90 adds π/2; the sine is scaled by the harmonic's peak,
                    // Val * √2.
                    if (Harmons[j].Freq > 0)
                        dataPoint += Math.Sin(2 * Math.PI * Harmons[j].Freq * t + Harmons[j].Phi * Math.PI / 180) * Harmons[j].Peak;
                }
                listDatas.Add(dataPoint / scale);
            }
            // Advanced once after the loop, so the next call's first sample follows this call's
            // last.
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 按谐波频率分别用task多线程生成
        /// 单纯生成数据的集合，生成完成后会自动更新下一个数据的序号
        /// 此方法只读写NextNo、和传入的幅值比例
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public List<double> CreateList_byFreqTask(double scale, int dataNum)
        {
            List<double> listDatas = new List<double>();
            double time = NextNo * Interval;
            double t, dataPoint;
            for (int i = 0; i < dataNum; i++)
            {
                t = time + i * Interval;
                dataPoint = 0;
                // One task per harmonic for every sample, and each sample waits for all of them
                // before the next starts.
                Task<double>[] tasks = new Task<double>[Harmons.Count];
                for (int j = 0; j < Harmons.Count; j++)
                {
                    // The loop variables t and j are shared across iterations, so copies are taken
                    // for each lambda to capture the values of this iteration.
                    double time2 = t;
                    int freqIndex = j;
                    if (Harmons[j].Freq > 0)
                        tasks[j] = Task.Factory.StartNew(() => CreateFreqData(time2, freqIndex));
                    else
                        tasks[j] = Task.Factory.StartNew(() => { return 0d; });
                }
                Task.WaitAll(tasks);
                for (int j = 0; j < Harmons.Count; j++)
                {
                    // Results are summed in harmonic order after all tasks finish, using the same
                    // formula as CreateList.
                    dataPoint += tasks[j].Result;
                    tasks[j].Dispose();
                }

                listDatas.Add(dataPoint / scale);
            }
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 单纯生成数据
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private double CreateFreqData(double t, int j)
        {
            // Same per-harmonic term as CreateList's inner loop: peak times sin(2π·f·t + Phi in
            // radians).
            return Math.Sin(2 * Math.PI * Harmons[j].Freq * t + Harmons[j].Phi * Math.PI / 180) * Harmons[j].Peak;
        }

        /// <summary>
        /// 当通道数据点很大时采用多线程，可能提高性能
        /// 单纯生成数据的集合，生成完成后会自动更新下一个数据的序号
        /// 此方法只读写NextNo、和传入的幅值比例
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public List<double> CreateList_byTask(double scale, int dataNum)
        {
            List<double> listDatas = new List<double>();
            double time = NextNo * Interval;
            const int taskOneDataNum = 1000;
            // Splits the request into 1000-sample chunks; e.g. dataNum 2500 gives 2 full chunks
            // plus a remainder of 500, so 3 tasks, the last with 500 samples.
            int taskNum = dataNum / taskOneDataNum;
            int taskLeftDataCnt = dataNum % taskOneDataNum;
            if (taskLeftDataCnt != 0)
                taskNum++;
            Task<List<double>>[] tasks = new Task<List<double>>[taskNum];

            for (int i = 0; i < taskNum; i++)
            {
                // Each chunk computes its own start index from NextNo, so the tasks never read or
                // write NextNo while running.
                long startNo = NextNo + taskOneDataNum * i;
                int realDataCnt = taskOneDataNum;
                if (taskLeftDataCnt != 0 && i == taskNum - 1)
                    realDataCnt = taskLeftDataCnt;
                // startNo and realDataCnt are declared inside the loop, so each lambda captures
                // its own values.
                tasks[i] = Task.Factory.StartNew(() => createList(scale, startNo, realDataCnt));
            }
            Task.WaitAll(tasks);

            // Chunks are appended in task order, so the samples come out in time order regardless
            // of which task finished first.
            for (int i = 0; i < taskNum; i++)
            {
                listDatas.AddRange(tasks[i].Result);
                tasks[i].Dispose();
            }
            // NextNo moves only after all chunks are joined, once for the whole request.
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 后台多线程用的无影响NextNo的方法
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="startNo"></param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        private List<double> createList(double scale, long startNo, int dataNum)
        {
            List<double> listDatas = new List<double>();
            // Same summation as CreateList, but timed from the given startNo and leaving NextNo
            // untouched, so several can run in parallel.
            double time = startNo * Interval;
            double t, dataPoint;
            for (int i = 0; i < dataNum; i++)
            {
                t = time + i * Interval;
                dataPoint = 0;
                for (int j = 0; j < Harmons.Count; j++)
                {
                    if (Harmons[j].Freq > 0)
                        dataPoint += Math.Sin(2 * Math.PI * Harmons[j].Freq * t + Harmons[j].Phi * Math.PI / 180) * Harmons[j].Peak;
                }
                listDatas.Add(dataPoint / scale);
            }
            return listDatas;
        }

        /// <summary>
        /// 单纯生成数据的集合，生成完成后会自动更新下一个数据的序号
        /// 此方法只读写IsHigh
        /// </summary>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public List<double> CreateSqareList(int dataNum)
        {
            List<double> listDatas = new List<double>();
            // Samples per level are PWM percent of one period. For example, 50% at 100000 Hz and
            // 50 Hz gives 1000 samples. The low level uses the remaining percent of the period.
            int pointNum = (int)Math.Ceiling(PWM * SampleRate / freq / 100);
            // Low-level length uses the rest of the period, e.g. PWM 30 at 100000 Hz and 50 Hz
            // gives 600 high and 1400 low samples.
            int lowPointNum = (int)Math.Ceiling((100 - PWM) * SampleRate / freq / 100);
            // Output is ±MVal in scaled units, so Scale must already be set (by SetInfo); e.g.
            // MVal 10 with Scale 0.0005 gives ±20000.
            double highValue = MVal / Scale;
            double lowValue = -MVal / Scale;
            for (int i = 0; i < dataNum; i++)
            {
                // The length to compare against depends on the level currently being written.
                int levelNum = IsHigh ? pointNum : lowPointNum;
                // Tracing a 1000-sample level: counts 0 to 999 write the current level; at 1000
                // the level flips and the count restarts, so each level lasts exactly levelNum
                // samples.
                if (CycleDataNo < levelNum)
                {
                    if (IsHigh)
                        listDatas.Add(highValue);
                    else
                        listDatas.Add(lowValue);
                }
                else if (CycleDataNo >= levelNum)
                {
                    // Reaching the level's count flips the level and restarts the count, and that
                    // sample is written at the new level.
                    IsHigh = !IsHigh;
                    CycleDataNo = 0;
                    if (IsHigh)
                        listDatas.Add(highValue);
                    else
                        listDatas.Add(lowValue);
                }
                // Incremented after every sample, including the flip sample, which is counted as
                // position 0 of the new level.
                CycleDataNo++;
            }
            // IsHigh and CycleDataNo carry the position across calls, so consecutive calls
            // continue the same square wave.
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 单纯生成数据的集合（闪变），生成完成后会自动更新下一个数据的序号
        /// 此方法只读写NextNo、和传入的幅值比例
        /// </summary>
        /// <param name="flick"></param>
        /// <param name="dataNum"></param>
        /// <param name="isA">是否为5.2.3的A通道信号</param>
        /// <returns></returns>
        public List<double> CreateFlickList(FlickModel flick, int dataNum, bool isA = false)
        {
            List<double> listDatas = new List<double>();
            double time = NextNo * Interval;
            if (flick.Block == BlockNum.DeltaU)
            {
                for (int i = 0; i < dataNum; i++)
                {
                    double t = time + i * Interval;
                    // Carrier: the integer values of VMode and FMode are used as rms amplitude and
                    // frequency, so the peak is VMode * √2.
                    double peak = (int)flick.VMode * Math.Sqrt(2) * Math.Sin(2 * Math.PI * (int)flick.FMode * t);
                    double disturbance = 1;
                    // Modulation factor 1 ± Sin88Hz / 200 at SelectedMode.Freq; e.g. Sin88Hz = 10
                    // swings the carrier between 0.95 and 1.05 of its value.
                    disturbance = 1 + flick.Sin88Hz * 0.01 * 0.5 * Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t);
                    double real = peak * disturbance;
                    // The A-channel output drops the modulation and is the carrier divided by 100.
                    if (isA)
                        real = peak / 100;
                    listDatas.Add(real / Scale);
                }
            }
            else
            {
                for (int i = 0; i < dataNum; i++)
                {
                    double t = time + i * Interval;
                    double peak = (int)flick.VMode * Math.Sqrt(2) * Math.Sin(2 * Math.PI * (int)flick.FMode * t);
                    double disturbance = 1;
                    // Sine fluctuation varies the factor smoothly; the other branch uses the sign
                    // of the sine, giving a rectangular 1 ± FlickRate / 200 that is exactly 1 at
                    // zero crossings.
                    if (flick.FluctType == EnumPhaseType.正弦波)
                        disturbance = 1 + flick.SelectedMode.FlickRate * 0.01 * 0.5 * Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t);
                    else
                        disturbance = 1 + flick.SelectedMode.FlickRate * 0.01 * 0.5 * Math.Sign(Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t));
                    double real = peak * disturbance;
                    if (isA)
                        real = peak / 100;
                    // Divided by the Scale property; the overload taking a scale argument uses
                    // that argument instead.
                    listDatas.Add(real / Scale);
                }
            }
            // Both branches advance NextNo by the full request.
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 单纯生成数据的集合（闪变虚部），生成完成后会自动更新下一个数据的序号
        /// 此方法只读写NextNo、和传入的幅值比例
        /// </summary>
        /// <param name="flick"></param>
        /// <param name="dataNum"></param>
        /// <param name="isA">是否为5.2.3的A通道信号</param>
        /// <returns></returns>
        public List<double> CreateVirFlickList(FlickModel flick, int dataNum, bool isA = false)
        {
            List<double> listDatas = new List<double>();
            double time = NextNo * Interval;
            if (flick.Block == BlockNum.DeltaU)
            {
                for (int i = 0; i < dataNum; i++)
                {
                    double t = time + i * Interval;
                    double peak = (int)flick.VMode * Math.Sqrt(2) * Math.Sin(2 * Math.PI * (int)flick.FMode * t);
                    // A-channel output is the carrier times the modulation term alone, without the
                    // leading 1, e.g. ±0.05 of the carrier for Sin88Hz = 10.
                    if (isA)
                    {
                        double disturbance = flick.Sin88Hz * 0.01 * 0.5 * Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t);
                        double real = peak * disturbance;
                        listDatas.Add(real / Scale);
                    }
                    else
                        listDatas.Add(peak / Scale);
                }
            }
            else
            {
                for (int i = 0; i < dataNum; i++)
                {
                    double t = time + i * Interval;
                    double peak = (int)flick.VMode * Math.Sqrt(2) * Math.Sin(2 * Math.PI * (int)flick.FMode * t);
                    if (isA)
                    {
                        // Same modulation term as CreateFlickList's non-DeltaU branch, again
                        // without the added 1.
                        double disturbance = 1;
                        if (flick.FluctType == EnumPhaseType.正弦波)
                            disturbance = flick.SelectedMode.FlickRate * 0.01 * 0.5 * Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t);
                        else
                            disturbance = flick.SelectedMode.FlickRate * 0.01 * 0.5 * Math.Sign(Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t));
                        double real = peak * disturbance;
                        listDatas.Add(real / Scale);
                    }
                    else
                        listDatas.Add(peak / Scale);
                }
            }
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 单纯生成数据的集合（闪变），生成完成后会自动更新下一个数据的序号
        /// 此方法只读写NextNo、和传入的幅值比例
        /// 此数据为连续方波用
        /// </summary>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public List<double> CreateConsecutiveList(int dataNum)
        {
            List<double> listDatas = new List<double>();
            // Values depend only on the absolute sample index, so successive calls continue the
            // same pattern.
            long startTime = NextNo;
            for (int i = 0; i < dataNum; i++)
            {
                // a and b are equal in the first 9000 samples of each 18000-sample period and
                // differ in the second half.
                int a = (int)(startTime % 9000L);
                int b = (int)(startTime % 18000L);
                // In the second half the value falls: index 9000 gives 9000, 17999 gives 1 and
                // 18000 starts again at 0, forming a triangle wave.
                if (a != b)
                    a = 9000 - a;
                startTime++;
                // Raw counts are added as-is; these values are not divided by Scale.
                listDatas.Add(a);
            }
            NextNo += dataNum;
            return listDatas;
        }

        /// <summary>
        /// 单纯生成数据的集合（频偏专用，全程自己分阶段），生成完成后会自动更新下一个数据的序号
        /// </summary>
        /// <param name="dataNum"></param>
        /// <param name="ratedU">线电压幅值</param>
        /// <returns></returns>
        public List<double> CreateDparamsList(int dParamsMode, int dataNum, double ratedU)
        {
            List<double> listDatas = new List<double>();
            double nextTime = NextNo * Interval;

            // 一秒数据点 is 100, so 五分钟数据点 is 100 * 60 * 1000 = 6,000,000 samples.
            int 一秒数据点 = 100;
            int 五分钟数据点 = 一秒数据点 * 60 * 1000;
            // Position inside a 12,000,000-sample repeating cycle; samples before 开启点 keep the
            // full amplitude.
            long cycleNo = NextNo % (五分钟数据点 * 2);

            long 开启点 = 0;
            long 档位1点 = 0;
            long 过渡到档位1点 = 0;
            long 档位2点 = 0;
            long 过渡到档位2点 = 0;
            long 档位3点 = 0;
            long 过渡到档位3点 = 0;
            long 关闭点 = 0;


            if (dParamsMode == 1)
            {
                // Mode 1 boundaries: 6,000,000, 6,150,000, 6,151,000, 6,152,000, 6,201,000,
                // 6,351,000, 6,501,000 and 关闭点 6,651,000.
                开启点 = 五分钟数据点;

                档位1点 = 开启点 + 一秒数据点 * 1500;
                过渡到档位1点 = 档位1点 + 一秒数据点 * 10;

                档位2点 = 过渡到档位1点 + 一秒数据点 * 10;
                过渡到档位2点 = 档位2点 + 一秒数据点 * 490;

                档位3点 = 过渡到档位2点 + 一秒数据点 * 1500;
                过渡到档位3点 = 档位3点 + 一秒数据点 * 1500;
                关闭点 = 过渡到档位3点 + 一秒数据点 * 1500;
            }
            else if (dParamsMode == 2)
            {
                // Mode 2 boundaries: 6,000,000, 6,030,000, 6,040,000, 6,070,000 and 6,220,000.
                开启点 = 五分钟数据点;

                档位1点 = 开启点 + 一秒数据点 * 300;
                过渡到档位1点 = 档位1点 + 一秒数据点 * 100;

                档位2点 = 过渡到档位1点 + 一秒数据点 * 300;
                过渡到档位2点 = 档位2点 + 一秒数据点 * 1500;

                档位3点 = 过渡到档位2点 + 一秒数据点 * 1500;
                过渡到档位3点 = 档位3点 + 一秒数据点 * 1500;
            }
            for (int i = 0; i < dataNum; i++)
            {
                double t = nextTime + i * Interval;
                // Fixed 50 Hz carrier with peak ratedU * √2, independent of Freq and Harmons.
                double realValue = ratedU * Math.Sqrt(2) * Math.Sin(2 * Math.PI * 50 * t);
                if (dParamsMode == 1)
                {
                    // Each half-open range [start, end) multiplies the carrier by its factor; e.g.
                    // cycleNo 6,100,000 in mode 1 gives 0.98 of full amplitude.
                    if (cycleNo >= 开启点 && cycleNo < 档位1点)
                        realValue = realValue * 0.98;
                    else if (cycleNo >= 档位1点 && cycleNo < 过渡到档位1点)
                        realValue = realValue * 0.984;
                    else if (cycleNo >= 过渡到档位1点 && cycleNo < 档位2点)
                        realValue = realValue * 0.94;
                    else if (cycleNo >= 档位2点 && cycleNo < 过渡到档位2点)
                        realValue = realValue * 0.944;
                    else if (cycleNo >= 过渡到档位2点 && cycleNo < 档位3点)
                        realValue = realValue * 0.97;
                    else if (cycleNo >= 档位3点 && cycleNo < 过渡到档位3点)
                        realValue = realValue * 0.98;
                    else if (cycleNo >= 过渡到档位3点 && cycleNo < 关闭点)
                        realValue = realValue * 0.99;
                }
                else if (dParamsMode == 2)
                {
                    // Beyond these ranges, and for any mode other than 1 or 2, the carrier stays
                    // at full amplitude.
                    if (cycleNo >= 开启点 && cycleNo < 档位1点)
                        realValue = realValue * 0.95;
                    else if (cycleNo >= 档位1点 && cycleNo < 过渡到档位1点)
                        realValue = realValue * 0.97;
                    else if (cycleNo >= 过渡到档位1点 && cycleNo < 档位2点)
                        realValue = realValue * 0.95;
                    else if (cycleNo >= 档位2点 && cycleNo < 过渡到档位2点)
                        realValue = realValue * 0.99;
                }
                double v = realValue;
                // Divided by Scale, which SetDParamsInfo sets from the rated value.
                listDatas.Add(v / Scale);
                cycleNo++;
                // Wraps at 12,000,000 so the stage pattern repeats; NextNo itself keeps counting
                // up.
                if (cycleNo == 五分钟数据点 * 2)
                    cycleNo = 0;
            }
            NextNo += dataNum;
            return listDatas;
        }
        /// <summary>
        /// 创建闪变数据
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="flick"></param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public List<double> CreateFlickList(double scale, FlickModel flick, int dataNum)
        {
            List<double> listDatas = new List<double>();
            double time = NextNo * Interval;
            // Same waveform as the other CreateFlickList overload without the A-channel option,
            // but divided by the scale argument instead of the Scale property.
            if (flick.Block == BlockNum.DeltaU)
            {
                for (int i = 0; i < dataNum; i++)
                {
                    double t = time + i * Interval;
                    double peak = (int)flick.VMode * Math.Sqrt(2) * Math.Sin(2 * Math.PI * (int)flick.FMode * t);
                    double disturbance = 1;
                    disturbance = 1 + flick.Sin88Hz * 0.01 * 0.5 * Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t);
                    double real = peak * disturbance;
                    listDatas.Add(real / scale);
                }
            }
            else
            {
                for (int i = 0; i < dataNum; i++)
                {
                    double t = time + i * Interval;
                    double peak = (int)flick.VMode * Math.Sqrt(2) * Math.Sin(2 * Math.PI * (int)flick.FMode * t);
                    double disturbance = 1;
                    if (flick.FluctType == EnumPhaseType.正弦波)
                        disturbance = 1 + flick.SelectedMode.FlickRate * 0.01 * 0.5 * Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t);
                    else
                        disturbance = 1 + flick.SelectedMode.FlickRate * 0.01 * 0.5 * Math.Sign(Math.Sin(2 * Math.PI * flick.SelectedMode.Freq * t));
                    double real = peak * disturbance;
                    listDatas.Add(real / scale);
                }
            }
            NextNo += dataNum;
            return listDatas;
        }

        #endregion

        #region 辅助方法
        /// <summary>
        /// 谐波波形集合
        /// </summary>
        private void CreatePhaseTypeList()
        {
            // Each display string is the enum value's own name from ToString.
            phaseTypeList = new ObservableCollection<KeyValuePair<EnumPhaseType, string>>();
            phaseTypeList.Add(new KeyValuePair<EnumPhaseType, string>(EnumPhaseType.正弦波, EnumPhaseType.正弦波.ToString()));
            phaseTypeList.Add(new KeyValuePair<EnumPhaseType, string>(EnumPhaseType.方波, EnumPhaseType.方波.ToString()));
            // Setting through the property also raises the IsSineShow and IsSquareShow
            // notifications.
            PhaseType = EnumPhaseType.正弦波;
            OnPropertyChanged("PhaseTypeList");
            OnPropertyChanged("PhaseType");
        }

        /// <summary>
        /// 计算用于求幅值范围的基波周期数
        /// </summary>
        /// <returns></returns>
        private int CalcCycleCnt(double freq)
        {
            // Fundamental periods sampled when SetInfo measures Range; e.g. 50 Hz gives 10, 100 Hz
            // gives 16, 400 Hz gives 64, and anything below 1 Hz keeps 2.
            int dataCntForScale = 2;

            if (freq > 320)
                dataCntForScale = 64;
            else if (freq >= 160)
                dataCntForScale = 32;
            else if (freq >= 80)
                dataCntForScale = 16;
            else if (freq >= 65)
                dataCntForScale = 16;
            else if (freq >= 55)
                dataCntForScale = 12;
            else if (freq >= 40)
                dataCntForScale = 10;
            else if (freq >= 20)
                dataCntForScale = 8;
            else if (freq >= 10)
                dataCntForScale = 4;
            else if (freq >= 1)
                dataCntForScale = 2;

            return dataCntForScale;
        }
        #endregion

        /// <summary>
        /// 信号属性变更事件
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发属性变更事件
        /// </summary>
        /// <param name="name">属性名</param>
        public void OnPropertyChanged(string name)
        {
            // Raises nothing when no handler is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
