/*
 * Extension methods that read a TestRunStatus as a run state under RunMask plus condition flags
 * under ConditionMask, telling whether a test is created, running, finished or pausing, or has
 * matched its start or stop condition.
 */
using System;

namespace MelviRix.Test.Base
{
    public static class TestRunnerStatusHelper
    {
        public static bool IsTestRunning(this TestRunStatus status)
        {
            // The masked state is compared for equality, so condition bits outside RunMask do not
            // change the answer.
            return (status & TestRunStatus.RunMask) == TestRunStatus.Running;
        }

        public static bool IsTestFinished(this TestRunStatus status)
        {
            //异常结束或者正常结束
            return (status & TestRunStatus.RunMask) == TestRunStatus.Finished || (status & TestRunStatus.RunMask) == TestRunStatus.Abnormal;
        }

        public static bool IsTestCreated(this TestRunStatus status)
        {
            return (status & TestRunStatus.RunMask) == TestRunStatus.Created;
        }

        public static bool IsTestStartConditionMatched(this TestRunStatus status)
        {
            return (((Int32)status & (Int32)TestRunStatus.StartConditionMatched) > 0);
        }
        public static bool IsTestStopConditionMatched(this TestRunStatus status)
        {
            return (((Int32)status & (Int32)TestRunStatus.StopConditionMatched) > 0);
        }
        public static bool IsTestPausing(this TestRunStatus status)
        {
            // A pause counts only when the run state is Finished or Abnormal and the condition
            // bits equal TestPausing exactly; GetState relies on this to report TestPausing
            // instead of the run state.
            return IsTestFinished(status) && (status & TestRunStatus.ConditionMask) == TestRunStatus.TestPausing;
        }

        /// <summary>
        /// The run state, with a pause reported as TestPausing (036 TempUp runner).
        /// </summary>
        public static TestRunStatus GetState(this TestRunStatus status)
        {
            return IsTestPausing(status) ? TestRunStatus.TestPausing : (status & TestRunStatus.RunMask);
        }

        /// <summary>
        /// The condition flags that tell why a test started or stopped.
        /// </summary>
        public static TestRunStatus GetStopReason(this TestRunStatus status)
        {
            return status & TestRunStatus.ConditionMask;
        }
    }
}
