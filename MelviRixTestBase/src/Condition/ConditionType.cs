namespace MelviRix.Test.Condition
{
    /// <summary>
    /// How a test's stop condition is decided. The value is stored in the condition table (TBCondition.type).
    /// </summary>
    public enum ConditionType
    {
        /// <summary>
        /// Stopped by the user.
        /// </summary>
        Manual = 0,
        /// <summary>
        /// Stops after RunTime.
        /// </summary>
        TimeSpecified = 1,
        /// <summary>
        /// Runs at least RunTime, then stops when the last SampleDataNum samples, SampleDataInterval
        /// seconds apart, meet the criteria.
        /// </summary>
        RUN_WITH_TIME_LIMIT = 2,
        /// <summary>
        /// Stops when the last SampleDataNum samples, SampleDataInterval seconds apart (or
        /// SampleTimePercent of the elapsed time, whichever is longer), meet the criteria.
        /// </summary>
        RUN_WITHOUT_TIME_LIMIT = 3,

        // Other spellings the callers use.
        Time = TimeSpecified,
        TimeAndMetricChangeLimit = RUN_WITH_TIME_LIMIT,
        Criterion = RUN_WITH_TIME_LIMIT,
        VALUE = RUN_WITH_TIME_LIMIT,
        MetricChangeLimit = RUN_WITHOUT_TIME_LIMIT,
        Complicated = RUN_WITHOUT_TIME_LIMIT,
    }
}
