/*
 * Keeps a sliding window of multi-channel samples copied from a FilterDataModel, together with
 * each channel's zero-crossing records, all addressed by absolute sample number. OriginNo is the
 * number of the first stored sample, so a stored position is the absolute number minus OriginNo;
 * NextNo advances by one for each appended row. Init must run first to size the lists. UpdateData
 * then appends ranges of samples, the readers fetch values or crossings by number, and
 * RemoveOldData drops everything before a number and moves OriginNo forward. The methods lock one
 * shared object, but the public properties do not.
 */
using System;
using System.Collections.Generic;
using MelviRix.Log;

namespace MelviRix.Power.Base
{
    public class TestSourseDataModel
    {
        private Object lockObject;
        /// <summary>
        /// Overwritten by Init, which also derives Interval from it.
        /// </summary>
        private int sampleRate = 100000;

        /// <summary>
        /// Both numbers start at -1. Init sets OriginNo to -1 and NextNo to 0, and while OriginNo
        /// is negative, UpdateData takes its first startNo as the origin.
        /// </summary>
        public TestSourseDataModel()
        {
            this.lockObject = new object();
            OriginNo = -1;
            NextNo = -1;
        }
        /// <summary>
        /// 桥源数据列表
        /// </summary>
        public ListDoubleList SourseList { get; set; }
        /// <summary>
        /// 是否被定义
        /// </summary>
        public bool IsInit;
        /// <summary>
        /// 桥源数据通道数量
        /// </summary>
        public int TagNum { get; private set; }
        /// <summary>
        /// 桥源数据采样间隔
        /// </summary>
        public double Interval { get; private set; }
        /// <summary>
        /// 桥源数据起始序号
        /// </summary>
        public Int64 OriginNo { get; set; }
        /// <summary>
        /// 新增桥源数据的起始序号
        /// </summary>
        public Int64 NextNo { get; set; }
        /// <summary>
        /// 新增桥源数据的数量
        /// </summary>
        public int DataNum { get { return (int)(NextNo - OriginNo); } }
        /// <summary>
        /// 过零点信息
        /// </summary>
        public List<List<ZeroPointInfo>> ZeroPoints { get; set; }
        /// <summary>
        /// 真实过零点信息
        /// </summary>
        public List<List<RealZeroInfo>> RealZeroPoints { get; set; }

        /// <summary>
        /// Replaces every buffer, so stored samples and crossings are discarded; each tag gets one
        /// empty crossing list of each kind. A sampleRate of 100000 gives an Interval of 0.00001 s.
        /// </summary>
        public void Init(int tagsNum, int sampleRate)
        {
            lock (lockObject)
            {
                this.TagNum = tagsNum;
                this.sampleRate = sampleRate;
                this.Interval = 1.0 / sampleRate;
                this.SourseList = new ListDoubleList(TagNum);
                ZeroPoints = new List<List<ZeroPointInfo>>();
                for (int i = 0; i < TagNum; i++)
                {
                    ZeroPoints.Add(new List<ZeroPointInfo>());
                }
                RealZeroPoints = new List<List<RealZeroInfo>>();
                for (int i = 0; i < TagNum; i++)
                {
                    RealZeroPoints.Add(new List<RealZeroInfo>());
                }
                OriginNo = -1;
                NextNo = 0;
                IsInit = true;
            }
        }

        public List<double> GetCalcDataList(int tagIndex, Int64 startNo, int dataNum)
        {
            lock (lockObject)
            {
                // Converts the absolute number to a window position: with OriginNo 1000 and
                // startNo 1200, reading starts at position 200.
                int s = (int)(startNo - OriginNo);
                return SourseList.GetCalcDataList(tagIndex, s, dataNum);
            }
        }
        public double GetCalcData(int tagIndex, Int64 dataNo)
        {
            lock (lockObject)
            {
                int s = (int)(dataNo - OriginNo);
                List<double> l = SourseList.GetList(tagIndex);
                // A number at or past the stored end gives NaN. For example, with OriginNo 1000
                // and 500 stored samples, asking for number 1500 returns NaN.
                if (s >= l.Count)
                {
                    return Double.NaN;
                }
                else
                {
                    return l[s];
                }
            }
        }
        public List<ZeroPointInfo> GetZeroPointsList(int tagIndex, Int64 startNo, int dataNum)
        {
            // Keeps crossings with startNo <= DataNo < startNo + dataNum. The result is a new
            // list, so the caller can use it after the lock is released.
            List<ZeroPointInfo> list = new List<ZeroPointInfo>();
            Int64 endNo = startNo + dataNum;
            lock (lockObject)
            {
                foreach (ZeroPointInfo z in ZeroPoints[tagIndex])
                {
                    if (z.DataNo >= startNo && z.DataNo < endNo)
                    {
                        list.Add(z);
                    }
                }
            }
            return list;
        }
        public List<RealZeroInfo> GetRealZeroPointsList(int tagIndex, Int64 startNo, int dataNum)
        {
            // Same half-open range filter as GetZeroPointsList, applied to the real-zero records.
            List<RealZeroInfo> list = new List<RealZeroInfo>();
            Int64 endNo = startNo + dataNum;
            lock (lockObject)
            {
                foreach (RealZeroInfo z in RealZeroPoints[tagIndex])
                {
                    if (z.DataNo >= startNo && z.DataNo < endNo)
                    {
                        list.Add(z);
                    }
                }
            }
            return list;
        }

        public void AppendData(List<double> data)
        {
            lock (lockObject)
            {
                // A row must hold exactly one value per tag; any other length is logged and
                // dropped, and NextNo stays unchanged. UpdateData calls this while already holding
                // the lock, which works because C# locks are re-entrant on the same thread.
                if (data.Count == TagNum)
                {
                    for (int i = 0; i < TagNum; i++)
                    {
                        SourseList.DataList[i].Add(data[i]);
                    }
                    NextNo++;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "测试数据通道数不正确！");
                }
            }
        }

        public void RemoveOldData(Int64 dataNo)
        {
            lock (lockObject)
            {
                // With OriginNo 1000 and dataNo 1300, the first 300 samples are removed and
                // OriginNo becomes 1300. Nothing happens unless dataNo is past OriginNo.
                int nIndex = (int)(dataNo - OriginNo);
                if (nIndex > 0)
                {
                    SourseList.RemoveRange(0, nIndex);
                    for (int i = 0; i < ZeroPoints.Count; i++)
                    {
                        int index = 0;
                        for (int j = 0; j < ZeroPoints[i].Count; j++)
                        {
                            // Finds the first crossing at or after dataNo. The same count is then
                            // cut from both the zero list and the real-zero list, which keeps them
                            // aligned by position.
                            if (ZeroPoints[i][j].DataNo >= dataNo)
                            {
                                index = j;
                                break;
                            }
                        }
                        // If no crossing lies at or after dataNo, or the first one already does,
                        // index stays 0 and the crossing lists are left as they are.
                        if (index > 0 && index < ZeroPoints[i].Count)
                        {
                            ZeroPoints[i].RemoveRange(0, index);
                            RealZeroPoints[i].RemoveRange(0, index);
                        }
                    }
                    OriginNo = dataNo;
                }
            }
        }

        /// <summary>
        /// Copies samples startNo..endNo inclusive, stopping at filterData.NextNo, as two columns
        /// per listed element. The first column is line-filtered channel e*2; the second is channel
        /// e*2+1 in the virtual-flicker case and NaN otherwise. TagNum must equal twice the list's
        /// length, or AppendData rejects every row.
        /// </summary>
        public void UpdateData(FilterDataModel filterData, List<int> elementsNoList, Int64 startNo, Int64 endNo, bool isVirFlick)
        {
            lock (lockObject)
            {
                if (OriginNo < 0)
                {
                    OriginNo = startNo;
                    NextNo = OriginNo;
                }
                List<double> list = new List<double>();
                for (Int64 i = startNo; i <= endNo && i < filterData.NextNo; i++)
                {
                    list = new List<double>();
                    for (int j = 0; j < elementsNoList.Count; j++)
                    {
                        // Element numbers are one-based, so element 3 reads source channels 4 and
                        // 5.
                        int e = elementsNoList[j] - 1;
                        double v1 = filterData.GetCalcData(FilterType.Line, e * 2, i);
                        double v2 = double.NaN;
                        if (isVirFlick)
                        {
                            v2 = filterData.GetCalcData(FilterType.Line, e * 2 + 1, i);
                        }
                        list.Add(v1);
                        list.Add(v2);
                    }
                    AppendData(list);
                }
                for (int i = 0; i < TagNum; i++)
                {
                    // Maps tag i back to its source channel: with elements [1, 2], tag 3 gives
                    // (2-1)*2+1 = 3.
                    int c = (elementsNoList[i / 2] - 1) * 2 + i % 2;
                    foreach (ZeroPointInfo z in filterData.GetZeroPointsList(c, startNo, (int)(endNo - startNo + 1)))
                    {
                        ZeroPoints[i].Add(z);
                    }
                    foreach (RealZeroInfo z in filterData.GetRealZeroPointsList(c, startNo, (int)(endNo - startNo + 1)))
                    {
                        RealZeroPoints[i].Add(z);
                    }
                }
            }
        }
    }
}
