using System;
using System.IO;
using System.Reflection;
using MelviRix.Test.Editor;
using MelviRix.Test.Logic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// 034's test-type editor model over the catalogue. Its LoadConfig reads DAQTest.json beside the
    /// running program's main module (here the mono executable, where no catalogue lies and none
    /// may be written), so each test puts the shipped catalogue where LoadConfig puts what it reads.
    /// </summary>
    public class TestTypeTests
    {
        private static TestTypeDataMode WithCatalogue()
        {
            JObject catalogue = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAQTest.json")));
            typeof(TestTypeDataMode).GetField("configJObject", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, catalogue);
            return new TestTypeDataMode(null, "统计项目");
        }

        [Fact]
        public void AnEditedTestTypeIsAppendedToTheCatalogueAndReadBack()
        {
            TestTypeDataMode edited = WithCatalogue();
            edited.TestTypeName = "绝缘监测";
            edited.TestTypeTip = "开始前检查接线";
            edited.ParamItems[0] = new TestParamItem { ParamName = "电压", ParamValue = "230", ParamUnit = "V" };
            var power = edited.Math.Tags[0];
            power.expression = "[1]*[2]";
            power.alarmTypes[0] = 1;
            power.alarmValues[0] = 450;
            power.alarmTypes[1] = 2;
            power.alarmValues[1] = 5;

            Assert.False(edited.IsTestExisted("绝缘监测"));
            edited.AppendTest(edited.ConvertToData());
            Assert.True(edited.IsTestExisted("绝缘监测"));

            JToken entry = TestTypeDataMode.GetTest("统计项目", "绝缘监测");
            Assert.Equal("CustomizedTestSetting", (string)entry["类名"]);
            var read = new TestTypeDataMode(null, "统计项目");
            read.ConvertFromData(entry);

            Assert.Equal("绝缘监测", read.TestTypeName);
            Assert.Equal("开始前检查接线", read.TestTypeTip);
            Assert.Equal("电压", read.ParamItems[0].ParamName);
            Assert.Equal("230", read.ParamItems[0].ParamValue);
            Assert.Equal("", read.ParamItems[1].ParamName);
            Assert.Equal("[1]*[2]", read.Math.Tags[0].expression);
            Assert.Equal(new short[] { 1, 2, 0, 0 }, read.Math.Tags[0].alarmTypes);
            Assert.Equal(450, read.Math.Tags[0].alarmValues[0]);
            Assert.Equal(5, read.Math.Tags[0].alarmValues[1]);
            // Calculated channels without an expression are not written, so the rest stay empty.
            Assert.Equal("", read.Math.Tags[1].expression);
        }

        [Fact]
        public void DeletingATestTypeRemovesItOnceAndOnlyFromItsProject()
        {
            TestTypeDataMode editor = WithCatalogue();
            editor.TestTypeName = "绝缘监测";
            editor.AppendTest(editor.ConvertToData());

            Assert.False(editor.DeleteTestType("温升项目", "绝缘监测"));
            Assert.False(editor.DeleteTestType("无此项目", "绝缘监测"));
            Assert.True(editor.DeleteTestType("统计项目", "绝缘监测"));
            Assert.False(editor.IsTestExisted("绝缘监测"));
            Assert.Null(TestTypeDataMode.GetTest("统计项目", "绝缘监测"));
            Assert.False(editor.DeleteTestType("统计项目", "绝缘监测"));
            // The other kinds of the catalogue stay.
            Assert.NotNull(TestTypeDataMode.GetTest("统计项目", "手动试验"));
        }
    }
}
