/*
 * Keeps device timestamps aligned with PC time by tuning the rate modulus of a DeviceBaseTime,
 * which turns device times into FIFO times. Setup records a PC/device time pair and resets the
 * modulus to 1; it must come first, because the rate is measured from that pair. Each CalcCalib
 * call compares a FIFO time with the PC time. A gap of at least adjustLevel ms starts an
 * adjustment that steers the modulus against the gap. The adjustment ends when the gap changes
 * sign or grows by more than adjustLimit, and the plain measured rate is then kept.
 */
using System;
using MelviRix.Log;

namespace MelviRix.Data.Engine
{
    /// <summary>机器校时类 Add on 2013-08-24</summary>
    internal class DeviceTimeCalib
    {
        private enum CalibStatus
        { None = 0, Running = 1, Stopped = 2, }

        /// <summary>
        /// The measured rate is clamped to within 0.06% of 1, i.e. between 0.9994 and 1.0006.
        /// </summary>
        private const double EVALUE_MaxCalib = 1.0006, EVALUE_MinCalib = 0.9994;

        /// <summary>
        /// Divisor in ms that scales a gap into a modulus offset: a 300 ms gap shifts the modulus
        /// by 0.0005.
        /// </summary>
        private const int EBTTIME_Adjustment = 600000;

        // 运行状态
        private CalibStatus status = CalibStatus.None;
        // 时间间隔
        private double timeGap, adjustLevel = 300, adjustLimit = 60;

        // 原始的计算机时间
        private DateTime originPCTime = DateTime.MinValue;

        // 原始的机器时间
        private DateTime originDevTime = DateTime.MinValue;

        // 机器校准系数
        private double calib = 1.00;

        // 机器基准时间实例
        private DeviceBaseTime baseTime = new DeviceBaseTime();

        /// <summary>构造函数</summary>
        public DeviceTimeCalib() { }

        /// <summary>设置校时</summary>
        public void Setup(DateTime pcTime, DateTime devTime, double level = 300, double limit = 60)
        {
            originPCTime = pcTime;
            originDevTime = devTime;

            adjustLevel = level;
            adjustLimit = limit;

            // Stopped rather than None, though both states are treated alike by CalcCalib; any
            // previous adjustment is discarded.
            status = CalibStatus.Stopped;
            timeGap = 0;
            calib = 1.00;
            baseTime.SetCorrectionModulus(pcTime, devTime, 1.00);
        }

        /// <summary>计算FIFO时间</summary>
        public DateTime CalcFifoTime(DateTime devTime)
        {
            return baseTime.CalcFifoTime(devTime);
        }

        /// <summary>校准</summary>
        public void CalcCalib(DateTime pcTime, DateTime fifoTime, DateTime devTime)
        {
            // Positive when the FIFO time is ahead of the PC time, in ms.
            double gap = (fifoTime - pcTime).TotalMilliseconds;
            // 差异的绝对值
            double gapAbs = Math.Abs(gap);
            if (status == CalibStatus.Running)
            {
                // 时间差异方向改变
                if (gap * timeGap <= 0)
                {
                    // The gap reached zero or crossed it, so the steering term is dropped.
                    FinishAdjust(pcTime, fifoTime, devTime);
                    LogWriter.Instance.WriteDebugLog(
                        EventLogEntryType.Information,
                        string.Format(
                            "Call DeviceTimeCalib.FinishAdjust() due to (gap * timeGap) <= 0, "
                       + "pcTime:{0:H:mm:ss.fff}, fifoTime:{1:H:mm:ss.fff}, devTime:{2:H:mm:ss.fff}, "
                       + "gap:{3}, timeGap:{4}", pcTime, fifoTime, devTime, gap, timeGap));
                    return;
                }
                double timeGapAbs = Math.Abs(timeGap);
                // check if gap less than the old one
                if (gapAbs <= timeGapAbs)
                {
                    // The gap is still shrinking, so steering continues with the newest gap as
                    // reference.
                    timeGap = gap;
                    return;
                }

                // check if increased too much
                if (gapAbs > timeGapAbs + adjustLimit)
                {
                    // Example: with timeGap 400 and adjustLimit 60, a gap of 470 ends the
                    // adjustment, while 430 matches no branch and leaves timeGap unchanged.
                    FinishAdjust(pcTime, fifoTime, devTime);
                    LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, string.Format(
                        "Call DeviceTimeCalib.FinishAdjust() due to gapAbs > Math.Abs(timeGap), "
                      + "pcTime:{0:H:mm:ss.fff}, fifoTime:{1:H:mm:ss.fff}, "
                      + "devTime:{2:H:mm:ss.fff}, gapAbs:{3}, timeGap:{4}, adjustLimit:{5}",
                      pcTime, fifoTime, devTime, gapAbs, timeGap, adjustLimit));
                }
            }
            else if (gapAbs >= adjustLevel)
            {
                StartAdjust(pcTime, fifoTime, devTime, gap);
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, string.Format(
                    "Call DeviceTimeCalib.StartAdjust(), pcTime:{0:H:mm:ss.fff}, fifoTime:{1:H:mm:ss.fff}, "
                  + "devTime:{2:H:mm:ss.fff}, gap:{3}, adjustLevel:{4}",
                  pcTime, fifoTime, devTime, gap, adjustLevel));
            }
        }

        /// <summary>开始调整</summary>
        private void StartAdjust(DateTime pcTime, DateTime fifoTime, DateTime devTime, double gap)
        {
            // 根据基本时间及时间差计算出调整值
            calib = (pcTime - originPCTime).TotalMilliseconds / (devTime - originDevTime).TotalMilliseconds;
            // The rate is PC elapsed over device elapsed since Setup: 3,600,000 ms against
            // 3,599,000 ms gives about 1.000278, within the clamp range.
            LimitCalib(ref calib);
            // Subtracting the scaled gap slows the modulus when the FIFO time runs ahead: a calib
            // of 1.0 and a gap of +300 give 0.9995.
            double modulus = calib - gap / EBTTIME_Adjustment;
            baseTime.SetCorrectionModulus(fifoTime, devTime, modulus);

            // Stored as the signed reference for the sign-change and growth tests in CalcCalib.
            timeGap = gap;
            status = CalibStatus.Running;
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information,
                string.Format("DeviceTimeCalib StartAdjust, gap:{0}, calib:{1}, modulus:{2}", gap, calib, modulus));
        }

        /// <summary>完成调整</summary>
        private void FinishAdjust(DateTime pcTime, DateTime fifoTime, DateTime devTime)
        {
            // Re-anchors at the current pair with the clamped rate only, without the gap term.
            baseTime.SetCorrectionModulus(fifoTime, devTime, calib);
            timeGap = 0;
            status = CalibStatus.Stopped;
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information,
                string.Format("DeviceTimeCalib FinishAdjust, modulus:{0}", calib));
        }

        // 设定校准系数范围
        private void LimitCalib(ref double calib)
        {
            if (calib < EVALUE_MinCalib)
                calib = EVALUE_MinCalib;
            else if (calib > EVALUE_MaxCalib)
                calib = EVALUE_MaxCalib;
        }

    }
}
