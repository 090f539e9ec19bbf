/*
 * Merges several source data providers into one in-memory provider sampled at a fixed interval.
 * Setup records the sources, builds the merged provider from copies of their tags and sets the
 * sync cursor to the origin time, so it must run before Synchronize. Each Synchronize call asks
 * the subclass for one row per cursor time, appending rows until the cursor passes the current
 * time or the subclass returns false. Static helpers map times to source row numbers and test for
 * timeouts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.Engine.Sync {
    /// <summary>
    /// 第三方设备基类，智能使用更改其数据
    /// </summary>
    public abstract class SynchronizerBase {
        //原始数据提供者
        protected List<IDataProvider> originProviders = null;

        //目的数据提供者
        protected IDataProvider syncProvider = null;

        //同步时间
        protected DateTime syncTime = DateTime.MinValue;

        //超时时间
        protected static int timeoutSec = 5;

        //产生一条日志需要的数据条数
        protected int dataNumToLog;

        protected static bool debugMode = false;

        static SynchronizerBase()
        {
            // A missing, empty or non-integer SyncTimeout setting falls back to 5 seconds.
            int curValue = timeoutSec;
            string msg = ConfigurationManager.AppSettings["SyncTimeout"];
            if(!string.IsNullOrEmpty(msg) && int.TryParse(msg, out curValue))
            {
                timeoutSec = curValue;
            }
            else
            {
                timeoutSec = 5;
            }

            // Debug mode is on only when DebugMode is exactly "1"; a missing key leaves it off.
            debugMode = ConfigurationManager.AppSettings["DebugMode"] == "1" ? true : false;
        }

        /// <summary>
        /// 初始化数据同步模块
        /// </summary>
        /// <param name="originTime">起始时间</param>
        /// <param name="interval">时间间隔(秒)</param>
        /// <param name="providers">起始数据</param>
        public IDataProvider Setup(DateTime originTime, double interval, List<IDataProvider> providers)
        {
            // The sources must be stored first, because MakeSyncDataProvider reads originProviders
            // to copy their tags.
            originProviders = providers;

            syncProvider = this.MakeSyncDataProvider(originTime, interval);

            syncTime = originTime;

            // This gives rows per minute, truncated: a 0.5 s interval gives 120, 2 s gives 30, and
            // 90 s gives 0, which is raised to 1.
            dataNumToLog = (int)(60/interval);
            if (dataNumToLog <= 0)
            {
                dataNumToLog = 1;
            }

            return syncProvider;
        }

        /// <summary>
        /// 数据同步函数
        /// </summary>
        public virtual void Synchronize()
        {
            bool isOk    = true;
            // The current time is read once, so the loop has a fixed end; rows due later wait for
            // the next call.
            DateTime curTime = BaseTime.GetCurrTime();
            while (syncTime <= curTime && isOk)
            {
                byte[] dataBuffer = null;
                // On false the cursor is not advanced, so the same time is tried again on the next
                // call.
                isOk = this.Synchronize(syncTime, curTime, out dataBuffer);
                if (isOk)
                {
                    syncTime = DataProviderHelper.AddInterval(syncTime, syncProvider.Interval);
                    syncProvider.AppendData(syncProvider.NextNo, dataBuffer);
                }
            }
        }

        /// <summary>
        /// 获取最新一组数据的时间
        /// </summary>
        /// <returns></returns>
        protected DateTime GetNewestDataTime()
        {
            DateTime newestTime = DateTime.MinValue;
            foreach (IDataProvider provider in originProviders)
            {
                DateTime curTime;
                // NextNo - 1 is each source's last row; with no sources the result stays
                // DateTime.MinValue.
                provider.GetTime(provider.NextNo - 1, out curTime);

                if (curTime > newestTime)
                {
                    newestTime = curTime;
                }
            }

            return newestTime;
        }

        /// <summary>
        /// 产生数据提供者
        /// </summary>
        /// <param name="interval"></param>
        /// <returns></returns>
        protected IDataProvider MakeSyncDataProvider(DateTime originTime, double interval)
        {
            List<TagInfo> tags = new List<TagInfo>();
            //拷贝多个数据提供者的TAG信息，并且替换devIndex
            foreach (IDataProvider provider in originProviders)
            {
                // IndexOf returns the first position, so a provider listed twice gives both copies
                // the same devIndex.
                int index = originProviders.IndexOf(provider);
                foreach (TagInfo tagInfo in provider.Tags)
                {
                    TagInfo newInfo = tagInfo.Clone() as TagInfo;
                    newInfo.devIndex = (short)index;
                    tags.Add(newInfo);
                }
            }

            //替换tag的索引
            for(int i = 0; i < tags.Count; i++)
            {
                // Indexes run across all sources: sources with 3 and 2 tags give indexes 0 to 4,
                // with devIndex 0, 0, 0, 1, 1.
                tags[i].index = (short)i;
            }

            int maxDataNum = DataProviderHelper.CalcMaxDataNum(interval, 30);//最多只保存30秒数据
            return new MemDataProvider(tags, 0, originTime, interval, maxDataNum, true, false);
        }

        /// <summary>
        /// 同步函数，子类需要实现
        /// </summary>
        protected abstract bool Synchronize(DateTime syncTime, DateTime curTime, out byte[] dataBuffer);

        /// <summary>
        /// Left is the row at the given time and right is the row one interval later. For example,
        /// origin row 100, a 1 s interval and a time 10.5 s after origin give rows 110 and 111. A
        /// left row past the newest row is clamped to the newest, and one before the oldest becomes
        /// -1. A right row before the oldest is clamped to the oldest, and one past the newest
        /// becomes -1. Each -1 comes with DateTime.MinValue.
        /// </summary>
        protected static void GetBilateralDataNo(IDataProvider provider, DateTime time,
            out long leftDataNo, out DateTime leftDataTime, out long rightDataNo, out DateTime rightDataTime)
        {
            //计算相临的数据时间
            leftDataNo = CalcDataNo(provider, time);
            rightDataNo = CalcDataNo(provider, DataProviderHelper.AddInterval(time, provider.Interval));

            long minDataNo;
            long maxDataNo;
            provider.GetDataRange(out minDataNo, out maxDataNo);

            if(leftDataNo >= minDataNo && leftDataNo <= maxDataNo)
            {
                provider.GetTime(leftDataNo, out leftDataTime);
            }
            else if(leftDataNo > maxDataNo)
            {
                leftDataNo = maxDataNo;
                provider.GetTime(leftDataNo, out leftDataTime);
            }
            else
            {
                leftDataNo = -1;
                leftDataTime = DateTime.MinValue;
            }

            if(rightDataNo >= minDataNo && rightDataNo <= maxDataNo)
            {
                provider.GetTime(rightDataNo, out rightDataTime);
            }
            else if(rightDataNo < minDataNo)
            {
                rightDataNo = minDataNo;
                provider.GetTime(rightDataNo, out rightDataTime);
            }
            else
            {
                rightDataNo = -1;
                rightDataTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// 计算给定时间最近的数据序列号
        /// </summary>
        protected static long CalcDataNo(IDataProvider provider, DateTime time)
        {
            TimeSpan span = time - provider.OriginTime;
            // The cast truncates, so after origin a time between rows maps to the earlier row: 7 s
            // past origin with a 2 s interval gives OriginNo + 3.
            return provider.OriginNo + (long)(span.TotalSeconds/provider.Interval);
        }

        /// <summary>
        /// 是否超时
        /// </summary>
        /// <returns></returns>
        protected static bool CheckTimeout(DateTime syncTime, DateTime curTime, double interval)
        {
            // With the default 5 s limit and a 1 s interval, a gap of more than 6 seconds is a
            // timeout.
            return (curTime - syncTime).TotalSeconds > timeoutSec + interval;
        }
    }
}
