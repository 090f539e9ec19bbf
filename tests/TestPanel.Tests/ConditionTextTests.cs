using System;
using MelviRix.Test.Condition;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    public class ConditionTextTests
    {
        [Fact]
        public void StopConditionTextComesFromTheResourcesWithWholeMinutesAndEachSetFlag()
        {
            // The 90 sample interval shows as "1 minutes" in the text, truncated to whole minutes.
            var condition = new ConditionSetting()
            {
                Type = ConditionType.TimeAndMetricChangeLimit,
                RunTime = new TimeSpan(1, 2, 30, 0),
                SampleDataNum = 5,
                SampleDataInterval = 90,
                WithoutTempUp = true,
                HasValueDiff = true,
                ValueLimit = 0.5,
            };

            Assert.Equal("Run 1 days 2 hours 30 minutes, data number: 5, data interval: 1 minutes to meet the [No rise][Difference of less than 0.5] trend",
                ConditionParameterMaker.MakeConditionParameter(condition));
            // The English variant puts no space between each number and its unit.
            Assert.Equal("Run 1days 2hours 30minutes, data number: 5, data interval: 1minutes to meet the [No rise][Difference of less than 0.5] trend",
                ConditionParameterMaker.MakeConditionParameterEng(condition));

            // A kind without a leading text gives only the flags and the trend suffix.
            condition.Type = ConditionType.Manual;
            // WithoutTempUp is still set from above, so [No rise] stays while the difference flag
            // is swapped for [No significant change].
            condition.HasValueDiff = false;
            condition.WithoutObviousChange = true;
            Assert.Equal("[No rise][No significant change] trend", ConditionParameterMaker.MakeConditionParameter(condition));
        }

        [Fact]
        public void CompleteDescriptionPutsEachFieldOnItsOwnLine()
        {
            var condition = new ConditionSetting() { Name = "N", ReferCriterion = "R", Parameter = "P", Description = "D" };
            string nl = Environment.NewLine;
            // Every field line ends with NewLine, including the last.
            Assert.Equal("Name: N" + nl + "Reference criterion: R" + nl + "Parameter: P" + nl + "Description: D" + nl,
                ConditionParameterMaker.GetCompleteConditionDecsription(condition));
        }
    }
}
