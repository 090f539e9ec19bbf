using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// Decodes TestRunStatus. The run state lives under RunMask; condition flags are separate bits.
    /// </summary>
    public static class TestRunnerStatusHelper
    {
        public static bool IsTestRunning(TestRunStatus status)
        {
            return (status & TestRunStatus.RunMask) == TestRunStatus.Running;
        }

        /// <summary>
        /// Both normal and abnormal endings count as finished.
        /// </summary>
        public static bool IsTestFinished(TestRunStatus status)
        {
            //异常结束或者正常结束
            return (status & TestRunStatus.RunMask) == TestRunStatus.Finished || (status & TestRunStatus.RunMask) == TestRunStatus.Abnormal;
        }

        public static bool IsTestCreated(TestRunStatus status)
        {
            return (status & TestRunStatus.RunMask) == TestRunStatus.Created;
        }

        public static bool IsTestStartConditionMatched(TestRunStatus status)
        {
            // Tests a single flag bit, independent of the run state.
            return (((Int32)status & (Int32)TestRunStatus.TestStartMatched) > 0);
        }
        public static bool IsTestStopConditionMatched(TestRunStatus status)
        {
            return (((Int32)status & (Int32)TestRunStatus.TestStopMatched) > 0);
        }
        /// <summary>
        /// A pause is stored as a finished state with the TestPausing condition.
        /// </summary>
        public static bool IsTestPausing(TestRunStatus status)
        {
            return IsTestFinished(status) && (status & TestRunStatus.ConditionMask) == TestRunStatus.TestPausing;
        }
    }
}
