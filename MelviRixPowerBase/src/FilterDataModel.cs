/*
 * Buffers multichannel samples pulled from an IDataProvider and runs them through three IIR filter
 * stages, keeping a sliding window of filtered results and per-channel zero-crossing records.
 * AppendData reads every sample between the model's NextNo and the provider's NextNo and can
 * subtract a per-channel null offset. It filters the Line stage first, then feeds the new Line
 * output to the Freq and Harm stages in parallel. Callers address samples by absolute number,
 * OriginNo maps those numbers to list indices, and RemoveOldData drops older samples and moves
 * OriginNo forward. Init must run first, and one lock object serialises appends, removals and most
 * reads.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.LibPQAnalyzerProxy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelviRix.Power.Base
{
    public class FilterDataModel
    {
        private static FilterDataModel _instance = new FilterDataModel();
        NULLDataManager NullManager = NULLDataManager.Instance;
        public static FilterDataModel Instance
        {
            get { return _instance; }
        }
        /// <summary>
        /// Replaced by Init with the rounded reciprocal of the provider's interval.
        /// </summary>
        private int sampleRate = 100000;
        private FilterDataModel()
        {
            lockObject = new object();
            Interval = 0.00001;
        }

        public int TagNum { get; private set; }

        public double Interval { get; private set; }

        /// <summary>
        /// Absolute number of the oldest sample still held; index 0 of every stage's results
        /// corresponds to it.
        /// </summary>
        public Int64 OriginNo { get; set; }
        /// <summary>
        /// Absolute number of the next sample to read from the provider; everything below it has
        /// already been filtered.
        /// </summary>
        public Int64 NextNo { get; set; }
        /// <summary>
        /// Count of samples held, e.g. OriginNo 1000 and NextNo 1500 give 500.
        /// </summary>
        public int DataNum
        {
            get { return (int)(NextNo - OriginNo); }
        }
        /// <summary>
        /// One list per channel. ZeroPoints and RealZeroPoints are appended and trimmed together,
        /// so the same index refers to the same crossing in both.
        /// </summary>
        public List<List<ZeroPointInfo>> ZeroPoints { get; set; }
        public List<List<RealZeroInfo>> RealZeroPoints { get; set; }

        /// <summary>
        /// zeroList and rZlist hold crossing positions relative to startNo, and zeroCnt[no] says
        /// how many entries of each channel's lists to read. A crossing at or past endDataNo for
        /// that channel is skipped in both lists at once, which keeps them index-aligned. Even
        /// positions are marked rising and odd ones falling, e.g. startNo 2000 with offsets 5 and
        /// 17 gives a rise at 2005 and a fall at 2017.
        /// </summary>
        public void AddZeroPoints(Int64 startNo, List<List<Int64>> zeroList, List<List<double>> rZlist, List<int> zeroCnt, List<long> endDataNo)
        {
            lock (lockObject)
            {
                for (int no = 0; no < zeroList.Count; no++)
                    for (int i = 0; i < zeroCnt[no]; i++)
                    {
                        Int64 newZeroNo = zeroList[no][i] + startNo;
                        if (newZeroNo >= endDataNo[no])
                            continue;
                        bool isRaise = (i % 2 == 0 ? true : false);

                        ZeroPoints[no].Add(new ZeroPointInfo() { DataNo = newZeroNo, IsRaise = isRaise });

                        var realzeroPoint = rZlist[no][i] + startNo;
                        RealZeroPoints[no].Add(new RealZeroInfo() { DataNo = realzeroPoint, IsRaise = isRaise });
                    }
            }
        }
        private object lockObject;
        private IDataProvider provider;

        /// <summary>
        /// Resets the model for a new provider. The sample rate is rounded from the interval, e.g.
        /// 0.00001 s gives 100000, and each stage gets its own cutoff list. Counters return to
        /// zero, and one empty zero-point list is made per channel.
        /// </summary>
        public void Init(IDataProvider provider, List<int> lineFilterCutoff,
            List<int> freqFilterCutoff,
            List<int> harmFilterCutoff)
        {
            this.provider = provider;
            sampleRate = (int)Math.Round(1.0 / provider.Interval);
            TagNum = provider.TagNum;
            Interval = provider.Interval;
            LineLists = new FilterLists(TagNum, sampleRate, lineFilterCutoff);
            FreqLists = new FilterLists(TagNum, sampleRate, freqFilterCutoff);
            HarmLists = new FilterLists(TagNum, sampleRate, harmFilterCutoff);
            ZeroPoints = new List<List<ZeroPointInfo>>();
            RealZeroPoints = new List<List<RealZeroInfo>>();
            for (int tagIndex = 0; tagIndex < TagNum; tagIndex++)
            {
                ZeroPoints.Add(new List<ZeroPointInfo>());
                RealZeroPoints.Add(new List<RealZeroInfo>());                
            }
            OriginNo = 0;
            NextNo = 0;
            IsInit = true;
        }
        public bool IsInit;


        private FilterLists LineLists;
        private FilterLists FreqLists;
        private FilterLists HarmLists;
        /// <summary>
        /// startNo is absolute and becomes an index relative to OriginNo. An unknown filter type
        /// returns an empty list, and the stage clamps dataNum to what it holds.
        /// </summary>
        public List<double> GetCalcDataList(FilterType type, int tagIndex, Int64 startNo, int dataNum)
        {
            List<double> resultList = new List<double>();
            int startIndex = (int)(startNo - OriginNo);
            lock (lockObject)
            {
                switch (type)
                {
                    case FilterType.Line:
                        resultList = LineLists.GetCalcDataList(tagIndex, startIndex, dataNum);
                        break;
                    case FilterType.Freq:
                        resultList = FreqLists.GetCalcDataList(tagIndex, startIndex, dataNum);
                        break;
                    case FilterType.Harm:
                        resultList = HarmLists.GetCalcDataList(tagIndex, startIndex, dataNum);
                        break;
                    default:
                        break;
                }
            }
            return resultList;
        }

        /// <summary>
        /// Returns NaN when the filter type is unknown or the index lies past the end of that
        /// stage's results.
        /// </summary>
        public double GetCalcData(FilterType type, int tagIndex, Int64 dataNo)
        {
            double retData = double.NaN;
            int dataIndex = (int)(dataNo - OriginNo);
            lock (lockObject)
            {
                switch (type)
                {
                    case FilterType.Line:
                        retData = LineLists.GetCalcData(tagIndex, dataIndex);
                        break;
                    case FilterType.Freq:
                        retData = FreqLists.GetCalcData(tagIndex, dataIndex);
                        break;
                    case FilterType.Harm:
                        retData = HarmLists.GetCalcData(tagIndex, dataIndex);
                        break;
                    default:
                        break;
                }
            }

            return retData;
        }


        /// <summary>
        /// Selects the crossings with startNo &lt;= DataNo &lt; startNo + dataNum by scanning the
        /// whole channel list.
        /// </summary>
        public List<ZeroPointInfo> GetZeroPointsList(int tagIndex, Int64 startNo, int dataNum)
        {
            List<ZeroPointInfo> list = new List<ZeroPointInfo>();
            var endNo = startNo + dataNum;
            lock (lockObject)
            {
                foreach (var item in ZeroPoints[tagIndex])
                {
                    if (item.DataNo >= startNo && item.DataNo < endNo)
                    {
                        list.Add(item);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Tests the integer positions in ZeroPoints and returns the RealZeroPoints entries at the
        /// same indices, relying on the two lists staying aligned.
        /// </summary>
        public List<RealZeroInfo> GetRealZeroPointsList(int tagIndex, Int64 startNo, int dataNum)
        {
            List<RealZeroInfo> list = new List<RealZeroInfo>();
            var endNo = startNo + dataNum;
            lock (lockObject)
            {
                for (int i = 0; i < ZeroPoints[tagIndex].Count; i++)
                {
                    if (ZeroPoints[tagIndex][i].DataNo >= startNo && ZeroPoints[tagIndex][i].DataNo < endNo)
                    {
                        list.Add(RealZeroPoints[tagIndex][i]);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Reads each channel on its own task, and each task writes only its own channel list in
        /// srcDataList. Filtering starts at the index where the new samples land, and NextNo
        /// advances only afterwards, so a failing task leaves NextNo unchanged. Example: OriginNo
        /// 1000, NextNo 1500 and provider NextNo 1800 give 300 new samples filtered into indices
        /// 500 to 799.
        /// </summary>
        public void AppendData()
        {
            lock (lockObject)
            {
                ListDoubleList srcDataList = new ListDoubleList(TagNum);
                int dataNum = (int)(provider.NextNo - NextNo);
                if (dataNum > 0)
                {
                    Task[] tasks = new Task[TagNum];
                    for (int tagIndex = 0; tagIndex < TagNum; tagIndex++)
                    {
                        int copyTagIndex = tagIndex;
                        tasks[copyTagIndex] = Task.Factory.StartNew(() => AppendDataByTasks(srcDataList, copyTagIndex, dataNum));
                    }

                    Task.WaitAll(tasks);
                    for (int tagIndex = 0; tagIndex < TagNum; tagIndex++)
                    {
                        tasks[tagIndex].Dispose();
                    }
                    int startNo = (int)(NextNo - OriginNo);
                    Filter(srcDataList, startNo, dataNum);
                    NextNo = NextNo + dataNum;
                }
            }
        }
        /// <summary>
        /// Pulls dataNum samples for one channel starting at NextNo. While the null manager is on
        /// and ready, that channel's stored offset is subtracted from each sample before it is
        /// stored.
        /// </summary>
        private void AppendDataByTasks(ListDoubleList srcDataList, int tagIndex, int dataNum)
        {
            int dataIndex;
            double outdata = 0;
            ushort ch12Data = 0;
            for (dataIndex = 0; dataIndex < dataNum; ++dataIndex)
            {
                provider.GetData(tagIndex, NextNo + dataIndex, ref outdata, ref ch12Data);
                if (NullManager != null)
                {
                    if (NullManager.IsNullOn && NullManager.IsReady)
                    {
                        outdata -= NullManager.ActiveNullData[tagIndex];
                    }
                }
                srcDataList.AppendData(tagIndex, outdata);
            }
        }
        /// <summary>
        /// dataNo is absolute, and its offset from the current OriginNo is how many results each
        /// stage drops, so it must be computed before OriginNo moves. Zero points before the first
        /// one lying after dataNo are cut from both lists together.
        /// </summary>
        public void RemoveOldData(Int64 dataNo)
        {
            lock (lockObject)
            {
                int dataNoIndex = (int)(dataNo - OriginNo);
                LineLists.RemoveOldData(dataNoIndex);
                FreqLists.RemoveOldData(dataNoIndex);
                HarmLists.RemoveOldData(dataNoIndex);
                for (int i = 0; i < ZeroPoints.Count; i++)
                {
                    int removeIndex = 0;
                    for (int j = 0; j < ZeroPoints[i].Count; j++)
                    {
                        if (ZeroPoints[i][j].DataNo > dataNo)
                        {
                            removeIndex = j;
                            break;
                        }
                    }
                    if (removeIndex > 0 && removeIndex <= ZeroPoints[i].Count)
                    {
                        ZeroPoints[i].RemoveRange(0, removeIndex);
                        RealZeroPoints[i].RemoveRange(0, removeIndex);
                    }
                }
                OriginNo = dataNo;
            }
        }
        /// <summary>
        /// Runs outside the lock and returns the cutoff configured for the channel's pair, or 0 for
        /// an unknown type.
        /// </summary>
        public double GetCutoff(FilterType type, int tagIndex)
        {
            double cutoff = 0;
            switch (type)
            {
                case FilterType.Line:
                    cutoff = LineLists.GetCutoff(tagIndex);
                    break;
                case FilterType.Freq:
                    cutoff = FreqLists.GetCutoff(tagIndex);
                    break;
                case FilterType.Harm:
                    cutoff = HarmLists.GetCutoff(tagIndex);
                    break;
                default:
                    break;
            }
            return cutoff;
        }

        /// <summary>
        /// Builds an empty model at another sample rate. All three stages get empty cutoff lists,
        /// which FilterLists fills with zeros, so they pass data through unfiltered. Only the
        /// stages and the zero-point lists are set up; TagNum, the provider and the counters keep
        /// their defaults on the new instance.
        /// </summary>
        public FilterDataModel CloneStructure(int samplerRate)
        {
            FilterDataModel newFDM = new FilterDataModel();
            lock (lockObject)
            {
                newFDM.sampleRate = samplerRate;
                newFDM.FreqLists = new FilterLists(TagNum, newFDM.sampleRate, new List<int> { });
                newFDM.LineLists = new FilterLists(TagNum, newFDM.sampleRate, new List<int> { });
                newFDM.HarmLists = new FilterLists(TagNum, newFDM.sampleRate, new List<int> { });
                newFDM.ZeroPoints = new List<List<ZeroPointInfo>>();
                newFDM.RealZeroPoints = new List<List<RealZeroInfo>>();
                for (int tagIndex = 0; tagIndex < TagNum; tagIndex++)
                {
                    newFDM.ZeroPoints.Add(new List<ZeroPointInfo>());
                    newFDM.RealZeroPoints.Add(new List<RealZeroInfo>());
                }
            }
            return newFDM;
        }

        /// <summary>
        /// A sample's time is OriginTime plus (dataNo - provider.OriginNo + 1) intervals, e.g. the
        /// provider's first sample at 0.00001 s intervals is 10 µs after OriginTime. Returns
        /// DateTime.MinValue when the provider is not ready.
        /// </summary>
        public DateTime GetDataTime(Int64 dataNo)
        {
            DateTime retData = DateTime.MinValue;
            if (DataProviderHelper.IsDataProviderReady(provider))
            {
                retData = provider.OriginTime.AddSeconds((dataNo - provider.OriginNo + 1) * provider.Interval);

            }
            return retData;
        }

        /// <summary>
        /// Freq and Harm take the Line output as their input, so Line must finish first. The slice
        /// from startNo of length dataNum is exactly the Line output just appended, and the two
        /// later stages run in parallel because each keeps separate state.
        /// </summary>
        private void Filter(ListDoubleList srcDataList, int startNo, int dataNum)
        {
            LineLists.Filter(srcDataList);
            Task[] tasks = new Task[2];
            ListDoubleList line = new ListDoubleList(TagNum);
            line.AppendRange(LineLists.CalcList.GetRange(startNo, dataNum));
            tasks[0] = Task.Factory.StartNew(() =>
                {
                    FreqLists.Filter(line);
                });
            tasks[1] = Task.Factory.StartNew(() =>
            {
                HarmLists.Filter(line);
            });
            Task.WaitAll(tasks);
            foreach (var task in tasks)
            {
                task.Dispose();
            }
        }
        /// <summary>
        /// Sets up two channels at 100000 samples per second with no provider, for feeding data
        /// through AppendDataTest; no zero-point lists are created here.
        /// </summary>
        public void InitTest(List<int> lineFilterCutoff,
                            List<int> freqFilterCutoff,
                            List<int> harmFilterCutoff
            )
        {
            sampleRate = 100000;
            TagNum = 2;
            Interval = 0.00001;
            LineLists = new FilterLists(TagNum, sampleRate, lineFilterCutoff);
            FreqLists = new FilterLists(TagNum, sampleRate, freqFilterCutoff);
            HarmLists = new FilterLists(TagNum, sampleRate, harmFilterCutoff);

            OriginNo = 0;
            NextNo = 0;
            IsInit = true;
        }

        /// <summary>
        /// Uses the absolute sample numbers from NextNo up to no as the data values of every
        /// channel, then filters them and moves NextNo to no.
        /// </summary>
        public void AppendDataTest(Int64 no)
        {
            ListDoubleList srcDataList = new ListDoubleList(TagNum);
            for (int index = 0; index < TagNum; ++index)
            {
                for (Int64 i = NextNo; i < no; i++)
                {
                    srcDataList.AppendData(index, i);
                }
            }
            int dataNum = (int)(NextNo - OriginNo);
            int startNo = (int)(no - NextNo);
            Filter(srcDataList, dataNum, startNo);
            NextNo = no;
        }

        /// <summary>
        /// Writes one value per line in UTF-8 and creates the directory first. A value containing a
        /// comma, a quote or a line break is wrapped in quotes with inner quotes doubled, e.g. in a
        /// culture with a decimal comma, 1,5 is written as "1,5".
        /// </summary>
        public static void SaveCSV(double[] array, string fullPath)
        {
            FileInfo fi = new FileInfo(fullPath);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            FileStream fs = new FileStream(fullPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);

            for (int i = 0; i < array.Length; i++)
            {
                string str = array[i].ToString();
                str = str.Replace("\"", "\"\"");
                if (str.Contains(',') || str.Contains('"')
                  || str.Contains('\r') || str.Contains('\n'))
                {
                    str = string.Format("\"{0}\"", str);
                }

                sw.WriteLine(str);
            }
            sw.Close(); //关闭StreamWriter对象;
            fs.Close(); //关闭文件流对象；

        }
    }

    /// <summary>
    /// One filter stage for all channels: per-channel filter state that persists across calls, the
    /// cutoff list, and the accumulated output in CalcList.
    /// </summary>
    public class FilterLists
    {
        int tagNum;

        public ListDoubleList CalcList { get; set; }
        List<int> cutOffFreq;
        /// <summary>
        /// Channels share cutoffs in pairs, e.g. channels 4 and 5 both read cutOffFreq[2], so the
        /// list needs at least half as many entries as channels, rounded up.
        /// </summary>
        public double GetCutoff(int tagIndex)
        {
            int index = tagIndex / 2;
            return cutOffFreq[index];
        }
        int sampleRate = 100000;
        List<FilterConnectInfo> filterInfo = new List<FilterConnectInfo>();
        /// <summary>
        /// An empty cutoff list is filled in place with one zero per channel, which changes the
        /// caller's own list. Each channel gets two w and two x buffers of CAL_CHUNK_SIZE doubles,
        /// and these are passed to every IirFilter call for that channel.
        /// </summary>
        public FilterLists(int tagsCnt, int sampleRate, List<int> cutOffFreq)
        {
            tagNum = tagsCnt;
            this.sampleRate = sampleRate;
            this.cutOffFreq = cutOffFreq;
            if (this.cutOffFreq.Count == 0)
            {
                for (int i = 0; i < tagsCnt; ++i)
                {
                    cutOffFreq.Add(0);
                }
            }
            for (int i = 0; i < tagsCnt; ++i)
            {
                filterInfo.Add(new FilterConnectInfo()
                {
                    depth = 0,
                    w = new double[2][]{
                        new double[ListDoubleList.CAL_CHUNK_SIZE],
                        new double[ListDoubleList.CAL_CHUNK_SIZE]
                    },
                    x = new double[2][]{
                        new double[ListDoubleList.CAL_CHUNK_SIZE],
                        new double[ListDoubleList.CAL_CHUNK_SIZE]
                    }
                });
            }
            CalcList = new ListDoubleList(tagNum);
        }

        /// <summary>
        /// Returns a copy of the requested range, not the live list.
        /// </summary>
        public List<double> GetCalcDataList(Int32 tagIndex, Int32 startNo, Int32 dataNum)
        {
            List<double> resultList = CalcList.GetList(tagIndex);
            // dataNum is clamped to the part of the list remaining after startNo.
            if (dataNum > resultList.Count - startNo)
            {
                dataNum = resultList.Count - startNo;
            }
            // After clamping, a start at or past the end leaves dataNum zero or negative; this
            // check returns before GetRange could receive that count.
            if (startNo >= resultList.Count)
            {
                return new List<double>();
            }
            resultList = resultList.GetRange(startNo, dataNum);
            return resultList;
        }

        /// <summary>
        /// dataNo is relative to the start of CalcList, and a position past the end gives NaN.
        /// </summary>
        public double GetCalcData(Int32 tagIndex, Int32 dataNo)
        {
            List<double> resultList = CalcList.GetList(tagIndex);
            if (dataNo >= resultList.Count)
            {
                return double.NaN;
            }
            return resultList[dataNo];
        }

        /// <summary>
        /// Drops the first dataNum results from every channel.
        /// </summary>
        public void RemoveOldData(int dataNum)
        {
            CalcList.RemoveRange(0, dataNum);
        }

        /// <summary>
        /// Copies each channel to an array and filters it on its own task with its pair's cutoff.
        /// Results are appended to CalcList in channel order only after every task finishes, so a
        /// failure leaves CalcList unchanged.
        /// </summary>
        public void Filter(ListDoubleList sourse)
        {
            Task<double[]>[] tasks = new Task<double[]>[tagNum];
            for (int i = 0; i < tagNum; i++)
            {
                double[] inDataArr = sourse.DataList[i].ToArray();
                int j = i/2;
                int tagIndex = i;
      
                tasks[i] = Task.Factory.StartNew(() => FilterFun(inDataArr, inDataArr.Length, sampleRate, tagIndex, cutOffFreq[j]));                        
                
            }

            Task.WaitAll(tasks);

            for (int i = 0; i < tasks.Length; i++)
            {
                CalcList.AppendRange(i, tasks[i].Result);
                tasks[i].Dispose();
            }
        }

        /// <summary>
        /// A positive cutoff runs IirFilter into a new array using the channel's stored state. A
        /// cutoff of 0 or below returns the input array itself.
        /// </summary>
        private double[] FilterFun(Double[] inData, int dataNum, Int32 sampleRate, Int32 chIndex, Int32 cutOffFreq)
        {
            double[] outData;
            if (cutOffFreq > 0)
            {
                outData = new double[dataNum];
                PQAnalyzerProxy.IirFilter(inData, dataNum, sampleRate
                                            , 0, (uint)cutOffFreq, 0, outData
                                            , filterInfo[chIndex].w[0]
                                            , filterInfo[chIndex].w[1]
                                            , filterInfo[chIndex].x[0]
                                            , filterInfo[chIndex].x[1]);
            }
            else
            {
                outData = inData;
            }
            return outData;
        }
    }

    /// <summary>
    /// One list of doubles per channel; the lists are expected to grow in step.
    /// </summary>
    public class ListDoubleList
    {
        public const int CAL_CHUNK_SIZE = 12;
        int tagNum;
        public ListDoubleList(Int32 tagsCnt)
        {
            tagNum = tagsCnt;
            DataList = new List<List<Double>>();
            for (int ch = 0; ch < tagsCnt; ++ch)
            {
                DataList.Add(new List<Double>());
            }
        }
        public List<List<Double>> DataList { get; set; }
        /// <summary>
        /// Taken from channel 0 alone, and 0 when there are no channels.
        /// </summary>
        public int DataNum
        {
            get
            {
                if (tagNum > 0 && DataList[0] != null)
                {
                    return DataList[0].Count;
                }
                return 0;
            }
        }
        public List<double> GetCalcDataList(Int32 tagIndex, Int32 startNo, Int32 dataNum)
        {
            List<double> resultList = new List<double>();
            resultList = DataList[tagIndex].GetRange(startNo, dataNum);
            return resultList;
        }
        public List<double> GetList(Int32 tagIndex)
        {
            return DataList[tagIndex];
        }
        public void AppendData(Int32 tagIndex, double val)
        {
            DataList[tagIndex].Add(val);
        }
        public void AppendRange(Int32 tagIndex, List<double> list)
        {
            DataList[tagIndex].AddRange(list);
        }
        public void AppendRange(Int32 tagIndex, double[] list)
        {
            DataList[tagIndex].AddRange(list);
        }
        /// <summary>
        /// Appends nothing when the channel counts differ.
        /// </summary>
        public void AppendRange(ListDoubleList range)
        {
            if (tagNum == range.DataList.Count)
            {
                for (Int32 ch = 0; ch < tagNum; ++ch)
                {
                    DataList[ch].AddRange(range.DataList[ch]);
                }
            }
        }
        /// <summary>
        /// Copies the same range from every channel into a new set.
        /// </summary>
        public ListDoubleList GetRange(Int32 start, Int32 dataNum)
        {
            ListDoubleList retList = new ListDoubleList(tagNum);
            for (Int32 ch = 0; ch < tagNum; ++ch)
            {
                retList.DataList[ch] = DataList[ch].GetRange(start, dataNum);
            }
            return retList;
        }
        public void RemoveRange(Int32 startNo, Int32 dataNum)
        {
            for (Int32 ch = 0; ch < DataList.Count; ++ch)
            {
                DataList[ch].RemoveRange(startNo, dataNum);
            }
        }
    }


    public class ZeroPointInfo
    {
        public Int64 DataNo { get; set; }
        public bool IsRaise { get; set; }
        public ZeroPointInfo()
        {
            DataNo = -1;
            IsRaise = false;
        }
    }
    /// <summary>
    /// Same shape as ZeroPointInfo but with a fractional sample position; each entry pairs by index
    /// with a ZeroPointInfo entry.
    /// </summary>
    public class RealZeroInfo
    {
        public double DataNo { get; set; }
        public bool IsRaise { get; set; }
        public RealZeroInfo()
        {
            DataNo = -1;
            IsRaise = false;
        }
    }
}
