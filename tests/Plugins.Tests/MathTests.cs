using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;
using Xunit;

namespace Plugins.Tests
{
    public class MathTests
    {
        // A test's Ext01 as 011's editor and 034's TestTypeDataMode write it (the 演算 JSON).
        private const string Ext01 = @"{""MathSetting"":{""MathChannel"":[
            {""TagNo"":""P1"",""TagComment"":""Power"",""DeciPos"":2,""Min"":0,""Max"":500,""Unit"":""W"",
             ""Expression"":""U1*I1"",""InitValue"":0,""TLOGTime"":60,
             ""AlarmSetting"":[{""Type"":""H"",""Value"":450},{""Type"":""L"",""Value"":5},{""Type"":""OFF"",""Value"":0}]},
            {""TagNo"":""R1"",""TagComment"":"""",""DeciPos"":3,""Min"":0,""Max"":100,""Unit"":""Ohm"",
             ""Expression"":""U1 / I1"",""InitValue"":0,""TLOGTime"":3600,""AlarmSetting"":[]}]}}";

        [Fact]
        public void MathSettingIsSavedAndLoadedWithItsChannelsAndConstants()
        {
            // A fresh temp path per run means no other run shares the file; it is deleted in
            // finally.
            string path = Path.Combine(Path.GetTempPath(), "plugins-math-" + System.Guid.NewGuid() + ".json");
            try
            {
                var setting = new MathSetting();
                // Tags[4] is the fifth tag, so its loaded tag number is "A5". Likewise Values[63]
                // is the 64th constant, named "K64".
                setting.Tags[4].expression = "A1+A2";
                setting.Tags[4].alarmTypes[0] = (short)EventAlarmType.HIGH;
                setting.Tags[4].alarmValues[0] = 80;
                setting.Tags[4].tagInfo.channelInfo.unit = "V";
                setting.Values[63].Value = 2.5;
                Assert.True(setting.Save(path));

                MathSetting read;
                Assert.True(MathSetting.Load(path, out read));

                // Loading always yields 50 tags, however many were edited.
                Assert.Equal(50, read.Tags.Count);
                Assert.Equal("A5", read.Tags[4].tagInfo.tagNo);
                Assert.Equal(0x40000005, read.Tags[4].tagInfo.devChNo);
                Assert.Equal("A1+A2", read.Tags[4].expression);
                Assert.Equal((short)EventAlarmType.HIGH, read.Tags[4].alarmTypes[0]);
                Assert.Equal(80, read.Tags[4].alarmValues[0]);
                Assert.Equal("V", read.Tags[4].tagInfo.channelInfo.unit);
                Assert.Equal("K64", read.Values[63].Name);
                Assert.Equal(2.5, read.Values[63].Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadingAMissingOrBrokenMathSettingFailsWithTheDefaults()
        {
            string path = Path.Combine(Path.GetTempPath(), "plugins-math-" + System.Guid.NewGuid() + ".json");
            MathSetting read;
            // A missing file fails, but read still holds the 50 default tags, so callers can use
            // it without a null check.
            Assert.False(MathSetting.Load(path, out read));
            Assert.Equal(50, read.Tags.Count);

            // With truncated JSON the load fails and the defaults come back, with empty
            // expressions.
            File.WriteAllText(path, "{\"Tags\":[{\"expression\":");
            try
            {
                Assert.False(MathSetting.Load(path, out read));
                Assert.Equal("", read.Tags[0].expression);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TestMathSettingGivesItsChannelsInOrder()
        {
            var config = new MathConfig();
            // Ext01 holds two channels; they get indices 0 and 1 in their JSON order.
            Assert.True(config.LoadMathSetting(Ext01));

            Assert.Equal(2, config.TagList.Count);
            TagConfig power = config.TagList[0];
            Assert.Equal(0, power.tagInfo.index);
            Assert.Equal("P1", power.tagInfo.tagNo);
            Assert.Equal("Power", power.tagInfo.channelInfo.tagComment);
            Assert.Equal(2, power.tagInfo.decimalPoint);
            Assert.Equal(500, power.tagInfo.channelInfo.max);
            Assert.Equal("W", power.tagInfo.channelInfo.unit);
            Assert.Equal("U1*I1", power.expression);
            Assert.Equal(60, power.tlogTime);
            // The alarms "H", "L" and "OFF" map to HIGH, LOW and 0. There are always four slots,
            // and the unused ones are 0.
            Assert.Equal(new short[] { (short)EventAlarmType.HIGH, (short)EventAlarmType.LOW, 0, 0 }, power.alarmTypes);
            Assert.Equal(450, power.alarmValues[0]);
            Assert.Equal(1, config.TagList[1].tagInfo.index);
        }

        [Fact]
        public void ABrokenTestMathSettingIsRefusedAndKeepsTheChannels()
        {
            var config = new MathConfig();
            Assert.True(config.LoadMathSetting(Ext01));
            // A refused load keeps the channels loaded before it.
            Assert.False(config.LoadMathSetting("{\"MathSetting\":"));
            Assert.Equal(2, config.TagList.Count);
        }

        private static MathCalculation Calculation(MathConfig config)
        {
            // As 011's and 034's CheckMath join them: the measured tags, then the calculated ones.
            var tags = new List<TagInfo>
            {
                new TagInfo { index = 0, tagNo = "U1" },
                new TagInfo { index = 1, tagNo = "I1" },
                new TagInfo { index = 2, tagNo = "CH 3-1" },
            };
            // Calculated tags are cloned and numbered after the three measured ones (3 and 4), so
            // expressions can name P1 and R1 as well as U1, I1 and "CH 3-1".
            foreach (TagConfig math in config.TagList)
            {
                var tag = (TagInfo)math.tagInfo.Clone();
                tag.index = (short)tags.Count;
                tags.Add(tag);
            }
            var provider = new MemDataProvider(tags, 0, System.DateTime.Now, 1.0, 10, true, false);
            var calc = new MathCalculation(false);
            calc.Setup(config.TagList, new DataProviderAccess(provider), new TLOGCalculation(), new AlarmCalculator(), 3);
            return calc;
        }

        [Theory]
        [InlineData("U1*I1")]
        [InlineData("-(U1 + 2.5e-1) ^ 2 / [CH 3-1]")]
        [InlineData("sqrt(abs(P1)) + MAX(R1, 0)")]
        public void AnExpressionOverTheTestsChannelsIsValid(string expression)
        {
            var config = new MathConfig();
            config.LoadMathSetting(Ext01);
            string message = null;
            bool invalidReference = false;
            object invalidValue = null;

            Assert.True(Calculation(config).ValidMathExpression(expression, ref message, ref invalidReference, ref invalidValue));
            Assert.Equal("", message);
            Assert.False(invalidReference);
        }

        [Fact]
        public void AnExpressionNamingAnUnknownChannelIsInvalid()
        {
            var config = new MathConfig();
            config.LoadMathSetting(Ext01);
            string message = null;
            bool invalidReference = false;
            object invalidValue = null;

            // I2 names no channel, so invalidReference is set, and the name is returned in
            // invalidValue and in the message.
            Assert.False(Calculation(config).ValidMathExpression("U1 * I2", ref message, ref invalidReference, ref invalidValue));
            Assert.True(invalidReference);
            Assert.Equal("I2", invalidValue);
            Assert.Contains("I2", message);
        }

        [Theory]
        [InlineData("U1 *")]
        [InlineData("(U1 + I1")]
        [InlineData("SQRT(U1, I1)")]
        [InlineData("U1 I1")]
        [InlineData("U1 # 2")]
        public void AMalformedExpressionIsInvalid(string expression)
        {
            var config = new MathConfig();
            string message = null;
            bool invalidReference = false;
            object invalidValue = null;

            // Syntax errors fail without flagging a reference, even with no calculated channels
            // loaded, and the message is never empty.
            Assert.False(Calculation(config).ValidMathExpression(expression, ref message, ref invalidReference, ref invalidValue));
            Assert.False(invalidReference);
            Assert.NotEqual("", message);
        }
    }
}
