using System;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void TextToValueFallsBackToTheDefaultAndIsClamped()
        {
            // 150 is clamped to the maximum of 100. Unparseable "x" and null give the default, and
            // -3 is clamped to the minimum of 0.
            Assert.Equal(100f, TypeConvertHelper.ToValue("150", 0f, 0f, 100f));
            Assert.Equal(7f, TypeConvertHelper.ToValue("x", 7f, 0f, 100f));
            Assert.Equal(0, TypeConvertHelper.ToValue("-3", 5, 0, 10));
            Assert.Equal(5, TypeConvertHelper.ToValue(null, 5, 0, 10));
            DateTime fallback = new DateTime(2020, 1, 2);
            Assert.Equal(fallback, TypeConvertHelper.ToValue("not a date", fallback));
        }

        [Fact]
        public void ValueToTextMarksOverRangeAndMissingValues()
        {
            // The expected text uses the same format call, so the check holds under any current
            // culture.
            Assert.Equal(3.14.ToString("F2"), TypeConvertHelper.ToString(3.14159, 2));
            Assert.Equal("", TypeConvertHelper.ToString(double.NaN, 2));
            // Infinities of float and double alike are marked OVER with their sign. NaN gives
            // empty text.
            Assert.Equal("+OVER", TypeConvertHelper.ToString(float.PositiveInfinity, 1));
            Assert.Equal("-OVER", TypeConvertHelper.ToString(double.NegativeInfinity, 1));
        }

        [Fact]
        public void StatisticRowShowsDashesForMissingValuesAndTheSteadyStateTimeByTimeMode()
        {
            // double.MaxValue and DateTime.MinValue are the unset values that the row shows as
            // "-".
            var channel = new StatisticChannel()
            {
                kind = ChannelKind.Device,
                devID = 3,
                devChNo = 2,
                deciPos = 1,
                maxTemper = 65.25,
                minTemper = double.MaxValue,
                maxTemperTime = DateTime.MinValue,
                startAmbientTempers = new[] { 20.04 },
                SteadyStateTempers = new[] { 60.0 },
                SteadyStateHours = new[] { 1.5 },
                SteadyStateTimes = new[] { new DateTime(2024, 1, 1, 14, 3, 20) },
            };
            var sysData = new SystemData()
            {
                deviceList = new System.Collections.Generic.List<NameValueItem>() { new NameValueItem("Logger", 3) },
                timeMode = TrendTimeMode.Relative,
            };
            var row = new TempUpTestStatisticValue(channel, sysData);

            // deciPos 1 gives one decimal place.
            Assert.Equal(65.25.ToString("F1"), row.MaxTemper);
            Assert.Equal("-", row.MinTemper);
            Assert.Equal("-", row.MaxTermperTime);
            Assert.Equal(20.04.ToString("F1"), row.StartAmbientTempers01);
            // The second slot lies past the one-entry array, so it shows "-".
            Assert.Equal("-", row.StartAmbientTempers02);
            // devID 3 is looked up by value in deviceList.
            Assert.Equal("Logger", row.BenchOrDevice);
            // In relative mode the row shows temperature|hours, with hours to two decimals.
            Assert.Equal(60.0.ToString("F1") + "|" + 1.5.ToString("F2"), row.SteadyStateTemper01);
            Assert.Equal("-", row.SteadyStateTemper02);

            // The row reads timeMode when the property is read, not at construction.
            sysData.timeMode = TrendTimeMode.Absolute;
            Assert.Equal(60.0.ToString("F1") + "|14:03:20", row.SteadyStateTemper01);

            // An ambient channel shows no rise values.
            channel.isAmbientCh = true;
            // isAmbientCh is also read at access time.
            Assert.Equal("-", row.SteadyStateTemper01);
        }
    }
}
