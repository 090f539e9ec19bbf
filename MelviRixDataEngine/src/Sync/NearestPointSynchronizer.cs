/*
 * Builds one synchronized scan for a sync time. From each origin provider in order it takes the
 * recorded scan nearest that time and places the scans end to end in a buffer sized by
 * syncProvider. A provider with no scan after the sync time makes the call return false. Once
 * CheckTimeout reports a timeout for that provider, it is read at nextNo as it stands instead.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Data.Engine.Sync
{
    public class NearestPointSynchronizer : SynchronizerBase
    {
        public NearestPointSynchronizer()
            : base()
        {

        }

        /// <summary>
        /// Returns false as soon as one provider has to wait; otherwise true, including when there
        /// are no providers.
        /// </summary>
        protected override bool Synchronize(DateTime syncTime, DateTime curTime, out byte[] dataBuffer)
        {
            bool result = true;
            int idx = 0;
            dataBuffer = new byte[syncProvider.GetScanSize()];
            for (int i = 0; i < originProviders.Count && result; i++)
            {
                var prvd = originProviders[i];
                byte[] buffer = null;

                long preNo = 0;
                DateTime preTime;
                long nextNo = 0;
                DateTime nextTime;
                GetBilateralDataNo(prvd, syncTime, out preNo, out preTime, out nextNo, out nextTime);

                // In debug mode, logs each provider's range every dataNumToLog synchronized scans.
                if (debugMode && syncProvider.NextNo > 0 && (syncProvider.NextNo % dataNumToLog) == 0)
                {
                    DateTime originTime = DateTime.MinValue;
                    prvd.GetTime(prvd.NextNo - 1, out originTime);

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Synchronize, provider index:{0}, originTime:{1:H:mm:ss.fff}, endTime:{2:H:mm:ss.fff}, OriginNo:{3}, EndNo:{4}, Interval:{5}s, curTime:{6:H:mm:ss.fff}: SyncTime:{7:H:mm:ss.fff}, PreDataNo:{8}, NextDataNo:{9}",
                            i,
                            prvd.OriginTime, originTime, prvd.OriginNo, prvd.NextNo - 1, prvd.Interval,
                            curTime, syncTime, preNo, nextNo));
                }

                if (preNo >= 0 && nextNo >= 0)
                {
                    if (preNo != nextNo)
                    {
                        Double gapToPre = (syncTime - preTime).TotalSeconds;
                        Double gapToNext = (nextTime - syncTime).TotalSeconds;

                        // Equal distances choose the later scan.
                        if (gapToPre < gapToNext)
                            buffer = DataProviderHelper.MakeScanData(prvd, preNo);
                        else
                            buffer = DataProviderHelper.MakeScanData(prvd, nextNo);
                    }
                    else//两者相等只取一个
                        buffer = DataProviderHelper.MakeScanData(prvd, preNo);
                    result = true;
                }
                else if (preNo < 0 && nextNo >= 0)
                {
                    // Only a later scan exists, so it is used.
                    buffer = DataProviderHelper.MakeScanData(prvd, nextNo);
                    result = true;
                }
                else
                {
                    // No later scan exists: the call waits for one unless CheckTimeout, judged
                    // against the provider's interval, finds its last scan old enough.
                    DateTime lastOriginTime;
                    prvd.GetTime(prvd.NextNo - 1, out lastOriginTime);

                    bool timeout = SynchronizerBase.CheckTimeout(lastOriginTime, curTime, prvd.Interval);
                    if (timeout)
                    {
                        buffer = DataProviderHelper.MakeScanData(prvd, nextNo);
                        result = true;
                    }
                    else
                        result = false;
                }

                // On false the loop stops and dataBuffer is left partly filled.
                if (result)
                {
                    // Each provider's scan is appended after the previous one; idx tracks the
                    // write position.
                    Array.Copy(buffer, 0, dataBuffer, idx, buffer.Length);
                    idx += buffer.Length;
                }
            }
            return result;
        }
    }
}
