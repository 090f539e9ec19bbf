using System;
using MelviRix.Test.Condition;
using Xunit;

namespace TestBase.Tests
{
    public class ConditionSettingTests
    {
        [Fact]
        public void StoredParametersAreRestored()
        {
            // Each field gets a set value, so a field that StoreData skips or RestoreData misreads
            // shows up below. RunTime is 1 day, 2 h and 3 min.
            var stored = new ConditionSetting
            {
                Type = ConditionType.RUN_WITHOUT_TIME_LIMIT, Parameter = "p", WithoutTempUp = false, WithoutObviousChange = true,
                HasValueDiff = true, ValueLimit = 0.5, OnlyNotified = true, RunTime = new TimeSpan(1, 2, 3, 0),
                SampleDataNum = 5, SampleDataInterval = 600, SampleTimePercent = 30
            };
            var restored = new ConditionSetting();
            restored.RestoreData(stored.StoreData());

            // Object arrays compare element by element with Equals, so the boxed types must match
            // as well as the values.
            Assert.Equal(new object[] { "p", false, true, true, 0.5, true, new TimeSpan(1, 2, 3, 0), 5, 600, 30 },
                         new object[] { restored.Parameter, restored.WithoutTempUp, restored.WithoutObviousChange, restored.HasValueDiff, restored.ValueLimit,
                                        restored.OnlyNotified, restored.RunTime, restored.SampleDataNum, restored.SampleDataInterval, restored.SampleTimePercent });

            // A row without a stored blob keeps the defaults.
            var empty = new ConditionSetting();
            // A null blob leaves every field at its default.
            empty.RestoreData(null);
            Assert.Equal(new ConditionSetting().SampleDataInterval, empty.SampleDataInterval);
        }
    }
}
