using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.LibPQAnalyzerProxy;
namespace MelviRix.Power.Base
{
    /// <summary>
    /// 数据集
    /// </summary>
    public class ElementDataSourse
    {
        #region 通道数据源
        /// <summary>
        /// Two independent channel states, each with its own crossings and frequency history. The
        /// window numbers below are not computed here; SetSynchronization and
        /// SetHarmSynchronization take them from a ChannelDataSourse passed in.
        /// </summary>
        public ChannelDataSourse UDataSourse { get; set; }
        public ChannelDataSourse IDataSourse { get; set; }
        #endregion

        public PeriodWaveDataModel PeriodWaveData { get; set; }

        /// <summary>
        /// Absolute sample numbers of the analysis window, taken from the sync channel; EndDataNo
        /// is the last sample that still belongs to the window.
        /// </summary>
        public long StartDataNo { get; set; }
        public long EndDataNo { get; set; }

        /// <summary>
        /// Harmonic window bounds set by SetHarmSynchronization; a HarmEndNo of 0 means the sync
        /// channel found no harmonic window.
        /// </summary>
        public long HarmStartNo { get; set; }
        public long HarmEndNo { get; set; }

        public long AnalyzeStartDataNo { get; set; }

        //开始周波数
        public int StartPointsCnt { get; set; }
        /// <summary>
        /// Cycle start offsets taken from the sync channel; only the first StartPointsCnt entries
        /// mean anything.
        /// </summary>
        public long[] StartPoints { get; set; }

        /// <summary>
        /// 是否进相
        /// </summary>
        public bool IsLead { get; set; }

        /// <summary>
        /// 锁相环读取到的频率
        /// </summary>
        public double PLLFreq { get; set; }

        public ElementDataSourse()
        {
            this.UDataSourse = new ChannelDataSourse();
            this.IDataSourse = new ChannelDataSourse();
            this.AnalyzeStartDataNo = 0;
            this.StartDataNo = 0;
            this.EndDataNo = 0;
            this.HarmStartNo = 0;
            this.HarmEndNo = 0;
            this.StartPointsCnt = 0;
            // Preallocated so Copy can copy element by element into it, which needs the source
            // array to fit in these 20000 slots.
            this.StartPoints = new long[20000];
            this.PLLFreq = 0;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="isFirst"></param>
        /// <param name="startNo"></param>
        /// <param name="dataNum"></param>
        /// <param name="lastDataSourse"></param>
        /// <param name="voltageList"></param>
        /// <param name="currentList"></param>
        /// <param name="element"></param>
        /// <param name="param"></param>
        /// <param name="providerInterval"></param>
        public void SetSourseData(bool isFirst, long startNo, int dataNum, ElementDataSourse lastDataSourse, List<double> voltageList, List<double> currentList, ProjectElementSetting element, AnalyzeParam param, double providerInterval)
        {
            var eleNo = element.EleNo;
        }

        //设置同步
        public void SetSynchronization(ChannelDataSourse synChannel)
        {
            // Adopts the sync channel's analysis window and cycle starts, so call it after that
            // channel's CalcCycleInfo has run.
            this.StartDataNo = synChannel.StartDataNo;
            this.EndDataNo = synChannel.EndDataNo;
            this.StartPointsCnt = synChannel.StartPointsCnt;
            // Takes the array reference rather than a copy: the two share contents until
            // CalcCycleInfo gives the channel a new array.
            this.StartPoints = synChannel.StartPoints;
        }

        //设置同步
        public void SetHarmSynchronization(ChannelDataSourse synChannel)
        {
            // The harmonic window starts at the channel's first cycle start, the same sample as
            // the analysis window.
            this.HarmStartNo = synChannel.StartDataNo;
            this.HarmEndNo = synChannel.HarmEndNo;
            // Freq averages the non-NaN history entries, so PLLFreq is NaN while the channel has
            // no valid frequency.
            this.PLLFreq = synChannel.Freq;
        }

        /// <summary>
        /// Both channels are copied through ChannelDataSourse.Copy, and StartPoints goes into the
        /// new instance's own array, so later changes to this instance's cycle starts don't reach
        /// the copy. PeriodWaveData is not set and stays null.
        /// </summary>
        public ElementDataSourse Copy()
        {
            ElementDataSourse copy = new ElementDataSourse();
            copy.UDataSourse = this.UDataSourse.Copy();
            copy.IDataSourse = this.IDataSourse.Copy();
            copy.StartDataNo = this.StartDataNo;
            copy.EndDataNo = this.EndDataNo;
            copy.HarmStartNo = this.HarmStartNo;
            copy.HarmEndNo = this.HarmEndNo;
            copy.AnalyzeStartDataNo = this.AnalyzeStartDataNo;
            copy.StartPointsCnt = this.StartPointsCnt;
            Array.Copy(this.StartPoints, copy.StartPoints, this.StartPoints.Length);
            copy.IsLead = this.IsLead;
            copy.PLLFreq = this.PLLFreq;
            return copy;
        }
    }

    /// <summary>
    /// 通道数据
    /// </summary>
    public class ChannelDataSourse
    {
        /// <summary>
        /// 每周波判定数据开始点
        /// 此处点需区分电压、电流
        /// 在计算频率时变更频率，类似于PQC的socket变更解析条件
        /// </summary>
        public long StartDataNo { get; set; }

        /// <summary>
        /// 结束点-谐波闪变分析-每周波同步
        /// </summary>
        public long EndDataNo { get; set; }

        /// <summary>
        /// 谐波分析结束点，IEC模式下，该值为0
        /// </summary>
        public long HarmEndNo { get; set; }

        /// <summary>
        /// 错波后调整频率切换因子-20160923时切换因子为10hz即可
        /// </summary>
        public double FreqCutoff { get; set; }

        /// <summary>
        /// 极大值-用来计算周波起始点，每次计算作为峰值初始值传入算法
        /// </summary>
        public int MaxFreq { get; set; }

        /// <summary>
        /// 连续频率-参与锁相环处理的频率值：当前计算扰动点时最佳前值
        /// 此处为平滑后的频率
        /// </summary>
        public double Freq
        {
            // Smoothed frequency: the mean of the non-NaN FreqHis entries. Example: [NaN, NaN,
            // 50.0, 50.2, 49.8] gives 50.0. Five NaNs, as right after construction, give NaN, and
            // so does a null or empty list.
            get
            {
                try
                {
                    if (this.FreqHis != null && this.FreqHis.Count > 0)
                    {
                        List<double> freqList = FreqHis.Where(c => !double.IsNaN(c)).ToList();
                        if (freqList != null && freqList.Count > 0)
                        {
                            return FreqHis.Where(c => !double.IsNaN(c)).Average();
                        }
                        else
                        {
                            return double.NaN;
                        }
                    }
                    else
                    {
                        return double.NaN;
                    }
                }
                catch (Exception)
                {
                    return double.NaN;
                }
            }
        }

        /// <summary>
        /// 频率
        /// </summary>
        public List<double> FreqHis { get; set; }

        /// <summary>
        /// 瞬时频率
        /// </summary>
        public double FreqIns { get; set; }

        /// <summary>
        /// 有效开始点数
        /// </summary>
        public int StartPointsCnt { get; set; }

        /// <summary>
        /// 谐波测量时的开始点
        /// 对于IEC模式，若频率不在50Hz和60Hz的范围内，则StartPointsCnt为0；
        /// 对于其他模式，若频率本身无效，则StartPointsCnt为0；
        /// 当StartPointsCnt为0时，程序根据周波设置的要求计算假周波作为谐波测量的开始点
        /// </summary>
        public long[] StartPoints { get; set; }

        /// <summary>
        /// 对于过零点数=周波*2+2
        /// </summary>
        public int ZeroPointsCnt { get; set; }

        /// <summary>
        /// 求出过零点后，配合周波点的值，求出// 真正周波点
        /// </summary>
        public long[] ZeroPoints { get; set; }

        /// <summary>
        /// 两个点之间的真实点数
        /// </summary>
        public double[] RealZeroPoints { get; set; }

        /// <summary>
        /// 首次找到的真正周波是上升沿/下降沿
        /// 0-未初始化
        /// 1-上升沿首先找到
        /// 2-下降沿首先找到
        /// </summary>
        public UInt16 FirstZeroPointStatus { get; set; }

        /// <summary>
        /// 电压中性点
        /// </summary>
        public double NullVal { get; set; }

        public ChannelDataSourse()
        {
            this.StartDataNo = 0;
            this.EndDataNo = 0;
            this.HarmEndNo = 0;
            this.MaxFreq = 10000;
            // Five NaN placeholders let CalcFreqIns drop the oldest entry and append one per call
            // while the length stays at five.
            this.FreqHis = new List<double>();
            for (int i = 0; i < 5; i++)
            {
                this.FreqHis.Add(double.NaN);
            }
            this.StartPointsCnt = 0;
            this.ZeroPointsCnt = 0;
            // These arrays are sized from MaxFreq only here, giving 10000 starts and 20002
            // crossings. Later MaxFreq changes don't resize them.
            this.StartPoints = new long[this.MaxFreq];
            this.ZeroPoints = new long[2 * this.MaxFreq + 2];
            this.RealZeroPoints = new double[2 * this.MaxFreq + 2];
            this.NullVal = 0;
            this.FirstZeroPointStatus = (UInt16)(0);
        }

        /// <summary>
        /// 私有函数，请勿直接调用
        /// 计算周波-切换式
        /// </summary>
        /// <param name="isDcOff"></param>
        /// <param name="range"></param>
        /// <param name="cutOff"></param>
        /// <param name="sampRate"></param>
        /// <param name="dataIn"></param>
        /// <param name="preCnt"></param>
        public void CalcFreqIns(bool isDcOff, double range, int cutOff, int sampRate, List<double> dataIn, int preCnt)
        {
            try
            {
                // Receives the crossing sample indices from CalcFreq; zeroCnt tells how many
                // entries are filled.
                Int64[] zeroAddr = new Int64[20002];
                double[] dataArray = dataIn.ToArray();
                Double freq = 0; int zeroCnt = 0;
                UInt16 firstZeroStatus = 0;
                //基础的计算瞬时频率的算法
                PQAnalyzerProxy.CalcFreq(false, isDcOff, range, (UInt32)sampRate, dataArray, (UInt32)(dataArray.Length),
                    zeroAddr, ref freq, ref zeroCnt, ref firstZeroStatus);

                // 由此处起算法不同于PQC
                //记录过零点时找到该点对应的精确点数
                List<Double> exactAddrList = new List<double>();
                // Refines each crossing to a fractional sample position by linear interpolation
                // between the sample at the crossing index and the sample before it.
                for (int i = 0; i < zeroCnt; i++)
                {
                    // A sample that is exactly zero is the crossing itself. Catching it here also
                    // guarantees dataAbs1 > 0 below, so the sum is never zero.
                    if (dataArray[zeroAddr[i]] == 0)
                    {
                        exactAddrList.Add(zeroAddr[i]);
                    }
                    else if (zeroAddr[i] == 0)
                    {
                        exactAddrList.Add(zeroAddr[i]);
                    }
                    else
                    {
                        double dataAbs1 = Math.Abs(dataArray[zeroAddr[i]]);
                        double dataAbs2 = Math.Abs(dataArray[zeroAddr[i] - 1]);
                        double sum = dataAbs1 + dataAbs2;
                        // This is the fraction of a sample to step back from the crossing index.
                        // Example: -1 at index 99 and 3 at index 100 give 3/(3+1) = 0.75. The
                        // crossing is then at 99.25, where the line between the two samples meets
                        // zero.
                        double exactAddr = dataAbs1 / sum;
                        exactAddrList.Add(zeroAddr[i] - exactAddr);
                    }
                }
                double sumFreq = 0;
                long cntFreq = 0;
                // Crossing directions alternate, so positions i and i+2 span one full period, and
                // the loop averages these spans. With fewer than three crossings cntFreq stays 0,
                // so 0/0 gives NaN and freq becomes NaN; that NaN is what enters FreqHis.
                for (int i = 0; i < zeroCnt - 2; i++)
                {
                    sumFreq += (exactAddrList[i + 2] - exactAddrList[i]);
                    cntFreq++;
                }
                // Samples per second over the average period; at 100000 samples per second a
                // period of 2000 samples gives 50 Hz.
                freq = (double)sampRate / (sumFreq / cntFreq);

                // FreqIns keeps the unsmoothed value. The history drops its oldest entry and
                // appends this one, so its length stays at five.
                this.FreqIns = freq;
                this.FreqHis.RemoveAt(0);
                this.FreqHis.Add(freq);

                // 当前模式为开始同步的模式，频率选择基准不应参看前方不确定点，所以使用瞬时频率
                double freqOk = CommonFunc.PhiBackIIRDouble(sampRate, freq, this.FreqCutoff);
                // The result of CommonFunc.PhiBackIIRDouble is used below as a sample offset. Its
                // truncated integer shifts ZeroPoints, and the unrounded value shifts
                // RealZeroPoints.
                int freqCalc = (int)freqOk;

                // Fewer than three crossings means no period was measured, so MaxFreq returns to
                // its initial 10000 and no crossings are stored.
                if (zeroCnt < 3)
                {
                    this.MaxFreq = 10000;
                    //没找到可用的周波点
                    this.ZeroPointsCnt = 0;
                }
                else
                {
                    // MaxFreq follows the measured frequency with a 1.4 margin: 50 Hz gives 70,
                    // and 60 Hz gives 84.
                    this.MaxFreq = (int)Math.Round(freq * 1.4);
                    List<Int64> zeroPoints = new List<Int64>();
                    List<double> realZeroList = new List<double>();
                    Int64 firstZeroPoint = -1;
                    for (int i = 0; i < zeroCnt; i++)
                    {
                        // Crossings before freqCalc + preCnt are dropped, and the rest are shifted
                        // back by that amount. Example: freqCalc 50 and preCnt 100 turn index 180
                        // into 30 and drop index 120. firstZeroPoint keeps the original index of
                        // the first kept crossing for the edge test below.
                        if (zeroAddr[i] >= freqCalc + preCnt)
                        {
                            zeroPoints.Add(zeroAddr[i] - freqCalc - preCnt);
                            double realV = exactAddrList[i] - freqOk - preCnt;
                            realZeroList.Add(realV);
                           
                            if (firstZeroPoint < 0)
                            {
                                firstZeroPoint = i;
                            }
                        }
                    }

                    bool isRise = false;
                    // firstZeroStatus says whether crossing 0 was rising (1) or falling (2). Since
                    // directions alternate, the first kept crossing is rising when its index has
                    // the same parity as a rising crossing 0, or the opposite parity to a falling
                    // one.
                    if (firstZeroStatus == 1 && firstZeroPoint % 2 == 0)
                    {
                        isRise = true;
                    }
                    if (firstZeroStatus == 2 && firstZeroPoint % 2 == 1)
                    {
                        isRise = true;
                    }
                    // When the first kept crossing is rising, the kept crossings are stored
                    // unchanged.
                    if (isRise)//上升沿
                    {
                        this.FirstZeroPointStatus = 1;
                        this.ZeroPointsCnt = zeroPoints.Count;
                        for (int i = 0; i < this.ZeroPointsCnt; i++)
                        {
                            ZeroPoints[i] = zeroPoints[i];
                            RealZeroPoints[i] = realZeroList[i];
                        }
                    }
                    else
                    {
                        // Here the first kept crossing is falling and is skipped, so the stored
                        // list also starts on a rising edge. That is why both branches set
                        // FirstZeroPointStatus to 1, and why CalcCycleInfo can treat even-indexed
                        // crossings as cycle starts.
                        this.FirstZeroPointStatus = 1;
                        this.ZeroPointsCnt = zeroPoints.Count - 1;
                        for (int i = 0; i < this.ZeroPointsCnt; i++)
                        {
                            ZeroPoints[i] = zeroPoints[i + 1];
                            RealZeroPoints[i] = realZeroList[i + 1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers get no failure signal. Fields
                // assigned before the throw keep their new values.
                Log.LogWriter.Instance.WriteToLog(ex);
            }
        }

        #region 保存工程文件数据的市场分析方式
        /// <summary>
        /// IEC相关模式以及循环方式的评价
        /// 该内容直接关系到周波起始点数数据的准确性
        /// </summary>
        /// <param name="iecMode"></param>
        /// <param name="startNo"></param>
        /// <param name="isIECMode"></param>
        /// <param name="analyzeInterval"></param>
        /// <param name="analyzerDataNum"></param>
        public void CalcCycleInfo(IECFreqModes iecMode, Int64 startNo, bool isIECMode, int analyzeInterval, int analyzerDataNum)
        {
            //IEC和普通模式后半段的处理是共有的
            if (this.ZeroPointsCnt > 2)
            {
                // Every second crossing is one cycle start: 7 crossings give 4 starts. With 2 or
                // fewer there is no start (StartPointsCnt 0).
                this.StartPointsCnt = (this.ZeroPointsCnt + 1) / 2;
                // StartPoints is replaced by an array of exactly StartPointsCnt entries.
                StartPoints = new long[this.StartPointsCnt];
                for (int i = 0; i < this.StartPointsCnt; i++)
                {
                    // Even-indexed crossings are the rising ones, because CalcFreqIns aligned the
                    // list to begin on a rising edge.
                    StartPoints[i] = this.ZeroPoints[i * 2];
                }
            }
            else
            {
                // The previous StartPoints array stays in place, but a count of 0 marks it unused.
                this.StartPointsCnt = 0;
            }

            // Becomes the absolute sample of the first cycle start, or the block start when there
            // is none. Example: startNo 1000000 with StartPoints[0] = 37 gives 1000037.
            StartDataNo = startNo;
            if (this.StartPointsCnt > 0)
            {
                StartDataNo += StartPoints[0];
            }
            // Both end calculations read StartPoints, StartPointsCnt and StartDataNo, so they must
            // run after the steps above.
            if (isIECMode)
            {
                calcEndPointWithIECMode(iecMode, startNo, analyzerDataNum);
            }
            else
            {
                calcEndPointWithNormalMode(startNo, analyzerDataNum, analyzeInterval);
            }
        }
        #endregion


        /// <summary>
        /// The copy receives the same FreqHis list object, so a later CalcFreqIns on either
        /// instance changes the history and Freq of both. StartPoints and ZeroPoints are copied
        /// element by element.
        /// </summary>
        public ChannelDataSourse Copy()
        {
            ChannelDataSourse copy = new ChannelDataSourse();
            copy.StartDataNo = this.StartDataNo;
            copy.EndDataNo = this.EndDataNo;
            copy.HarmEndNo = this.HarmEndNo;
            copy.MaxFreq = this.MaxFreq;
            copy.FreqHis = this.FreqHis;
            copy.FreqIns = this.FreqIns;
            copy.StartPointsCnt = this.StartPointsCnt;
            // This element copy needs this.StartPoints to fit in the copy's 10000-entry array.
            Array.Copy(this.StartPoints, copy.StartPoints, this.StartPoints.Length);
            copy.ZeroPointsCnt = this.ZeroPointsCnt;
            Array.Copy(this.ZeroPoints, copy.ZeroPoints, this.ZeroPoints.Length);
            copy.FirstZeroPointStatus = this.FirstZeroPointStatus;
            copy.NullVal = this.NullVal;
            return copy;
        }

        /// <summary>
        /// 滤波
        /// </summary>
        /// <param name="inList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="cutOff"></param>
        /// <param name="filterInfo"></param>
        /// <returns></returns>
        private List<double> Filter(List<double> inList, int sampleRate, int cutOff, ref FilterConnectInfo filterInfo)
        {
            // Runs PQAnalyzerProxy.IirFilter over the whole list, with filter state taken from
            // filterInfo, and returns a new list of the same length.
            double[] outArr = new double[inList.Count];
            PQAnalyzerProxy.IirFilter(inList.ToArray(), inList.Count,
                sampleRate,
                (UInt16)0,
                (UInt32)cutOff, 0u,
                outArr,
                filterInfo.w[0], filterInfo.w[1], filterInfo.x[0], filterInfo.x[0]);
            return outArr.ToList();
        }

        /// <summary>
        /// 计算为10个周波的分析起始位置
        /// </summary>
        /// <param name="iecMode"></param>
        /// <param name="startNo"></param>
        /// <param name="analyzerDataNum"></param>
        private void calcEndPointWithIECMode(IECFreqModes iecMode, Int64 startNo, int analyzerDataNum)
        {
            if (this.StartPointsCnt > 0)
            {
                // Rounding to 0.1 Hz happens before the range tests, so 57.54 counts as 57.5 and
                // passes the 50 Hz check. A NaN Freq fails every comparison and falls through to
                // the default window.
                double freq = Math.Round(this.Freq, 1);
                int addr = 0;
                // addr is the number of cycles in the IEC window: 10 for 50 Hz, 12 for 60 Hz, and
                // 0 when the frequency is out of range. FreqAuto splits at 55 Hz: 42.5 up to below
                // 55 counts as 50 Hz, and 55 up to below 69 counts as 60 Hz.
                if (iecMode == IECFreqModes.Freq50Hz && freq >= 42.5 && freq <= 57.5)
                {
                    addr = 10;
                }
                else if (iecMode == IECFreqModes.Freq60Hz && freq >= 51 && freq <= 69)
                {
                    addr = 12;
                }
                else if (iecMode == IECFreqModes.FreqAuto)
                {
                    if (freq >= 42.5 && freq < 55)
                    {
                        addr = 10;
                    }

                    if (freq >= 55 && freq < 69)
                    {
                        addr = 12;
                    }
                }

                // StartPoints[addr] must exist, so at least addr + 1 starts are needed. Example:
                // at 50 Hz with 15 starts, EndDataNo is the sample before the 11th start. The
                // window then holds ten full cycles, and the harmonic window ends at the same
                // sample.
                if (addr != 0 && addr < this.StartPointsCnt)
                {
                    this.EndDataNo = startNo + StartPoints[addr] - 1;
                    this.HarmEndNo = this.EndDataNo;
                }
                else
                {
                    // Fallback to a fixed 20000-sample window from StartDataNo; HarmEndNo 0 marks
                    // that no harmonic window was found.
                    this.EndDataNo = this.StartDataNo - 1 + 20000;
                    this.HarmEndNo = 0;
                }
            }
            else
            {
                // With no cycle starts, StartDataNo equals startNo, so the same fixed 20000-sample
                // window begins at the block start.
                this.EndDataNo = this.StartDataNo - 1 + 20000;
                this.HarmEndNo = 0;
            }
        }

        /// <summary>
        /// 计算为N个周波的分析起始位置
        /// StartPoint中有值
        /// 结束点为StartPoint[StartPointsCnt-1]或analyzerDataNum-1
        /// 谐波结束点为StartPoint[CalcCycleCnt]
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="analyzerDataNum"></param>
        /// <param name="analyzeInterval"></param>
        private void calcEndPointWithNormalMode(Int64 startNo, int analyzerDataNum, int analyzeInterval)
        {
            // With cycle starts, the window is cut on cycle boundaries. Without them, it covers
            // analyzerDataNum samples from StartDataNo, which then equals startNo, and HarmEndNo
            // stays 0.
            if (this.StartPointsCnt > 0)
            {
                // -1 确保使用至总结束点，确保总能读到所有点
                int cntCycle = StartPointsCnt - 1;
                // The window ends just before the last cycle start, so it holds StartPointsCnt - 1
                // whole cycles.
                this.EndDataNo = startNo + StartPoints[cntCycle] - 1;

                //处理闪变计算切换
                int cntCycle1 = this.CalcCycleCnt(this.Freq, analyzeInterval);

                // HarmEndNo stays 0 unless CalcCycleCnt asks for at least one cycle and that many
                // whole cycles exist. Example: 50 Hz with analyzeInterval 1000 gives 10 cycles, so
                // with 30 starts HarmEndNo is startNo + StartPoints[10] - 1.
                this.HarmEndNo = 0;
                //不包含cntCycle==0
                if (cntCycle1 <= cntCycle && cntCycle1 > 0)
                {
                    this.HarmEndNo = startNo + StartPoints[cntCycle1] - 1;
                }
            }
            else
            {
                //无效频率实际不用分析，没有意义
                this.EndDataNo = this.StartDataNo + analyzerDataNum - 1;
                this.HarmEndNo = 0;
            }
        }

        /// <summary>
        /// Returns the number of cycles in the harmonic window; 0 means no window. Short intervals
        /// exclude low frequencies first: below 500 gives 0, below 1000 needs at least 40 Hz, and
        /// below 2000 needs at least 2 Hz. The count then steps with frequency: 50 Hz gives 10, 60
        /// gives 12, 100 gives 16 and 400 gives 64. Below 1 Hz, or NaN, gives 0.
        /// </summary>
        private int CalcCycleCnt(double freq, int analyzeInterval)
        {
            int cnt = 0;
            if (analyzeInterval < 500)
            {
                return cnt;
            }
            if (analyzeInterval < 1000 && freq < 40)
            {

                return cnt;
            }
            if (analyzeInterval < 2000 && freq < 2)
            {
                return cnt;
            }
            if (freq > 320)
            {
                cnt = 64;
            }
            else if (freq >= 160)
            {
                cnt = 32;
            }
            else if (freq >= 80)
            {
                cnt = 16;
            }
            else if (freq >= 65)
            {
                cnt = 16;
            }
            else if (freq >= 55)
            {
                cnt = 12;
            }
            else if (freq >= 40)
            {
                cnt = 10;
            }
            else if (freq >= 20)
            {
                cnt = 8;
            }
            else if (freq >= 10)
            {
                cnt = 4;
            }
            else if (freq >= 4)
            {
                cnt = 2;
            }
            else if (freq >= 2)
            {
                cnt = 1;
            }
            else if (freq >= 1)
            {
                cnt = 1;
            }
            return cnt;
        }
    }
}
