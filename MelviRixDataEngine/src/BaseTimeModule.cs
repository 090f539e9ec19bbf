/*
 * Keeps the corrected clock from BaseTime in step with the RTC clock. Start records an origin pair
 * of RTC time and tick count, and each Execute measures the gap in ms between the corrected time
 * and RTC time. A gap from 1000 to 10000 starts an adjustment that shifts the correction modulus.
 * Later Execute calls end the adjustment by restoring the plain calibration once the gap changes
 * sign or stops shrinking. A gap above 10000 sets the stopped status instead.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Data.Engine
{
    internal class BaseTimeModule : BaseModule
    {
        private const int EBTVAL_AdjustMin = 1000;
        private const int EBTVAL_AdjustMax = 10000;
        /// <summary>
        /// Clamp range for the measured calibration ratio, keeping it within 0.00006 of 1.0
        /// whatever the counters report.
        /// </summary>
        private const Double EVALUE_MaxCalib = 1.00006;
        private const Double EVALUE_MinCalib = 0.99994;
        /// <summary>
        /// Divisor that spreads a gap over the adjustment: a gap of 3000 ms moves the modulus by
        /// 3000 / 600000 = 0.005.
        /// </summary>
        private const int EBTTIME_Adjustment = 600000;
        private const ModuleStatus EBTSTS_None = ModuleStatus.EMSTS_BaseTime;
        private const ModuleStatus EBTSTS_Stopped = ModuleStatus.EMSTS_Stopped | ModuleStatus.EMSTS_Logger | ModuleStatus.EMSTS_Srv;
        private const ModuleStatus EBTSTS_Running = ModuleStatus.EMSTS_Running | ModuleStatus.EMSTS_Logger | ModuleStatus.EMSTS_Srv;
        /// <summary>
        /// Flag OR-ed into the status while an adjustment is in progress and cleared by
        /// FinishAdjust; Execute branches on it.
        /// </summary>
        private const ModuleStatus EBTSTS_AdjustingMask = (ModuleStatus)0x00001;

        private DateTime _originTime;
        private long _originPCCounter;
        private Double _calib;

        /// <summary>
        /// Gap seen at the last step of the current adjustment, zero when not adjusting; its sign
        /// is compared with each new gap.
        /// </summary>
        private Double _timeGap;

        public BaseTimeModule()
            : base()
        {
            // The run interval reuses the same constant as the upper gap bound.
            Interval = EBTVAL_AdjustMax;
            Initialize();
        }

        public override void Start()
        {
            BaseTime.Initialize();

            _originTime = BaseTime.GetRTCTime();
            _originPCCounter = BaseTime.GetTickCount();
            _calib = 1.0;

            _timeGap = 0;

            SetStatus(EBTSTS_Running);
        }

        public override void Stop()
        {
            BaseTime.Finialize();

            SetStatus(EBTSTS_Stopped);
        }

        public override void Execute()
        {
            ModuleStatus _sts = GetStatus();

            // Proceeds only when the status bits covered by EMSTS_Error equal EMSTS_Running.
            if ((_sts & ModuleStatus.EMSTS_Error) != ModuleStatus.EMSTS_Running)
                return;

            DateTime timeA = BaseTime.GetRTCTime();

            DateTime timeB = BaseTime.GetCurrTime();
            // A positive gap means the corrected time is ahead of RTC time.
            Double gap = (timeB - timeA).TotalMilliseconds;
            Double gapAbs = Math.Abs(gap);

            if (((int)_sts & (int)EBTSTS_AdjustingMask) > 0)
            {
                // A product of zero or less means the gap has reached or crossed zero, so the
                // correction has done its work.
                if (gap * _timeGap <= 0)
                {
                    FinishAdjust();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Call BaseTimeModule.FinishAdjust() due to (gap * _timeGap) <= 0, gap:{0}, _timeGap:{1}", gap, _timeGap));
                }
                else
                {
                    // While the gap keeps shrinking it is remembered and the adjustment goes on; a
                    // growing gap ends the adjustment.
                    if (gapAbs <= Math.Abs(_timeGap))
                        _timeGap = gap;
                    else
                    {
                        FinishAdjust();
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Call BaseTimeModule.FinishAdjust() due to gapAbs > Math.Abs(_timeGap), gapAbs:{0}, _timeGap:{1}", gapAbs, _timeGap));
                    }
                }
            }
            else
            {
                // Gaps under 1000 ms are left alone.
                if (gapAbs >= EBTVAL_AdjustMin && gapAbs <= EBTVAL_AdjustMax)
                {
                    StartAdjust(gap);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Call BaseTimeModule.StartAdjust(), gap:{0}", gap));
                }
                else
                    if (gapAbs > EBTVAL_AdjustMax)
                    {
                        SetStatus(EBTSTS_Stopped);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Call BaseTimeModule.SetStatus(EBTSTS_Stopped) due to gapAbs > EBTVAL_AdjustMax, gapAbs:{0}", gapAbs));
                    }
            }
        }

        public void Reset()
        {
            BaseTime.Reset();

            _originTime = BaseTime.GetRTCTime();
            _originPCCounter = BaseTime.GetTickCount();
            _calib = 1.0;

            _timeGap = 0;
        }

        private void Initialize()
        {
            _originTime = System.DateTime.MinValue;
            _originPCCounter = 0;
            _calib = 1.0;

            _timeGap = 0;
        }

        private void StartAdjust(Double gap)
        {
            DateTime timeB = BaseTime.GetRTCTime();
            long pcCounterB = BaseTime.GetTickCount();

            // Ratio of RTC milliseconds to counter ticks elapsed since the origin pair was taken;
            // LimitCalib then clamps it to the allowed range.
            _calib = (timeB - _originTime).TotalMilliseconds / (pcCounterB - _originPCCounter);
            LimitCalib(ref _calib);
            // The gap term lowers the modulus when the corrected time is ahead and raises it when
            // behind: with _calib 1.0, a gap of 3000 gives 0.995 and a gap of -3000 gives 1.005.
            Double coef = _calib - gap / EBTTIME_Adjustment;
            BaseTime.SetCorrectionModulus(coef);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("BaseTimeModule.StartAdjust, gap:{0}, _calib:{1}, modulus:{2}", gap, _calib, coef));

            _timeGap = gap;
            SetStatus(GetStatus() | EBTSTS_AdjustingMask);
        }

        private void FinishAdjust()
        {
            // Restores the measured calibration alone, dropping the gap term.
            BaseTime.SetCorrectionModulus(_calib);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("BaseTimeModule.FinishAdjust, modulus:{0}", _calib));

            _timeGap = 0;
            SetStatus(GetStatus() & (~EBTSTS_AdjustingMask));
        }

        private void LimitCalib(ref Double calib)
        {
            if (calib < EVALUE_MinCalib)
                calib = EVALUE_MinCalib;
            else
                if (calib > EVALUE_MaxCalib)
                    calib = EVALUE_MaxCalib;
        }
    }
}
