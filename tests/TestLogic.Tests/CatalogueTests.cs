using System;
using System.Collections.ObjectModel;
using System.IO;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestLogic.Tests
{
    // TestConfigFile is static: the tests that load another catalogue run in this one class, one at a time.
    public class CatalogueTests
    {
        /// <summary>
        /// The catalogue copied to the output folder. TestConfigFile keeps whatever was loaded
        /// last, so the temp-catalogue test reloads this file once it is done.
        /// </summary>
        private static readonly string Shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAQTest.json");

        [Fact]
        public void CatalogueListsProjectsAndTestsAndCreatesATestSetting()
        {
            // Each test loads the catalogue again, because the state is static and another test
            // may have replaced it. The counts below depend on this file's contents.
            Assert.True(TestConfigFile.LoadConfig());
            Assert.Equal(2, TestConfigFile.GetProjectNum());
            // 008's New makes every project of the dialog with the first entry's class, and only a
            // statistic project creates the tests ticked there.
            Assert.Equal("StatisticProjectSetting", (string)TestConfigFile.GetProject(0)["类名"]);
            JToken project = TestConfigFile.GetProject("统计项目");
            Assert.Equal(5, TestConfigFile.GetTestNum(project));
            Assert.Equal("TrendStatisticTestSetting", (string)TestConfigFile.GetTest(project, 0)["类名"]);
            Assert.NotNull(TestConfigFile.GetTest("温升项目", "带有漂移分析的连续参数监测试验"));
            Assert.Equal("双周期采集试验", (string)TestConfigFile.FindTest("DualIntervalTestSetting")["名称"]);

            var projectNode = new TestNode() { InnerName = "统计项目", TestProductType = "PT-1", TestSampleNo = "S-7" };
            var node = new TestNode() { Type = 17, ParentID = 5, Name = "趋势统计试验", OwnerID = 2 };
            var levelTable = new ObservableCollection<TestParamItem>() { new TestParamItem() { ParamName = "上限", ParamValue = "80", ParamUnit = "℃" } };
            TestSetting setting;
            // Passes order number 1000 and a level table. The order number comes back as OrderNo,
            // and the table becomes the param source of the kind the factory makes from the
            // setting.
            Assert.True(TestConfigFile.CreateTestSetting(null, projectNode, node, TestConfigFile.GetTest(project, 0), 1000, levelTable, out setting));

            Assert.Equal("TrendStatisticTestSetting", setting.ClassName);
            // InnerName joins the project node's InnerName with the node's Name, and
            // SplitSettingParam gives back exactly those two parts.
            Assert.Equal(new[] { "统计项目", "趋势统计试验" }, TestSetting.SplitSettingParam(setting.InnerName));
            Assert.Equal("PT-1", setting.ProductType);
            Assert.Equal("S-7", setting.SampleNo);
            Assert.Equal(1000, setting.OrderNo);
            Assert.Equal(TestRunStatus.Created, setting.Status);
            // This round trip checks that the ClassName taken from the catalogue entry names a
            // kind the factory can build.
            var made = Assert.IsType<TrendStatisticTestSetting>(TestSettingFactory.CreateTestSetting(setting));
            Assert.Equal("80", Assert.Single(made.paramSource).ParamValue);
        }

        // 008's New hands on a node named Ext05|project|test after the project's Ext05 (MainWindow_Main_.cs).
        private static TestSetting MakeAsNew(string project, string test, string name)
        {
            Assert.True(TestConfigFile.LoadConfig());
            // The node's InnerName holds three joined parts with "P1" first. The project node
            // carries only the project name.
            var node = new TestNode() { Type = 17, ParentID = 5, Name = name, InnerName = TestSetting.JoinSettingParam("P1", project, test) };
            TestSetting setting;
            Assert.True(TestConfigFile.CreateTestSetting(null, new TestNode() { InnerName = project }, node, TestConfigFile.GetTest(project, test), 0, out setting));
            return setting;
        }

        [Fact]
        public void TestMadeAsNewMakesItGetsTheProjectsDataFolder()
        {
            TestSetting setting = MakeAsNew("统计项目", "趋势统计试验", "趋势统计试验2");
            setting.RefID = 9;

            // The path is built from InnerName's first part and ParentID, then Name and RefID:
            // "P1" and 5 give \P1_5\, and "趋势统计试验2" and 9 give 趋势统计试验2_9\.
            Assert.Equal(@"\P1_5\趋势统计试验2_9\", setting.MakeRelativeFilePath());
        }

        // 036's dual-interval editor (channel panel Setup(2, ...)) and runner (MakeDualDisplaySetting) read group 1 as the dual trend's.
        [Fact]
        public void DualIntervalTestMadeFromTheCatalogueHoldsTheDualTrendsGroup()
        {
            var opened = new DualIntervalTestSetting(MakeAsNew("温升项目", "双周期采集试验", "双周期采集试验"));
            // The two groups come from the catalogue entry's init data, not from the parameterless
            // constructor shown below.
            Assert.Equal(2, opened.Setting.Groups.Count);
            // The editor's own create path adds the second group to this one.
            Assert.Single(new DualIntervalTestSetting().Setting.Groups);
        }

        // 036's trend runners (SetupScript) read these keys of their kind's entry unchecked: a missing one throws on open.
        [Fact]
        public void TrendEntriesHoldWhatTheirRunnersRead()
        {
            Assert.True(TestConfigFile.LoadConfig());
            foreach (string kind in new[] { "TrendStatisticTestSetting", "TrendWaveStatisticTestSetting" })
            {
                // Every key is read without a null check, as the runners read them, so a missing
                // key fails here.
                JToken initData = TestConfigFile.GetTestInitData(TestConfigFile.FindTest(kind));
                Assert.Equal("", initData["提示信息"].Value<string>());
                Assert.Equal("", initData["脚本路径"].Value<string>());
                Assert.Equal(100, initData["触发等待时间"].Value<int>());
                // As 034's TestTypeData writes it: "This and the Following Tests" goes on.
                Assert.True(initData["继续下个试验"].Value<bool>(), kind);
            }
        }

        // 036's WorkPanelSelector picks these kinds' editors by their devices: trend only → low-speed, trend and wave → low/high-speed.
        [Fact]
        public void TrendKindsNameTheDevicesTheirEditorIsChosenBy()
        {
            Assert.True(TestConfigFile.LoadConfig());
            JToken trend = TestConfigFile.FindTest("TrendStatisticTestSetting");
            JToken trendWave = TestConfigFile.FindTest("TrendWaveStatisticTestSetting");

            Assert.True(TestConfigFile.IsTestHasLowSpeedDevice(trend));
            Assert.False(TestConfigFile.IsTestHasHighSpeedDevice(trend));
            Assert.True(TestConfigFile.IsTestHasLowSpeedDevice(trendWave));
            Assert.True(TestConfigFile.IsTestHasHighSpeedDevice(trendWave));
        }

        [Fact]
        public void CatalogueWithoutTheTestGivesNoTestAndNoSetting()
        {
            // Every exit goes through the finally block. Without the reload there, later tests in
            // the process would see this one-project catalogue.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, @"{ ""项目设置"": { ""空项目"": { ""名称"": ""空项目"", ""类名"": ""TempUpProjectSetting"", ""试验"": {
                    ""旧试验"": { ""名称"": ""旧试验"", ""类名"": ""NoSuchTestSetting"", ""初始数据"": {} } } } } }");
                Assert.True(TestConfigFile.LoadConfig(path));

                Assert.Null(TestConfigFile.GetTest("空项目", "温升试验"));
                // 温升项目 exists in the shipped catalogue. A null here shows the load replaced the
                // catalogue rather than merged into it.
                Assert.Null(TestConfigFile.GetTest("温升项目", "温升试验"));
                Assert.Null(TestConfigFile.FindTest("TempUpTestSetting"));
                TestSetting setting;
                // The entry is found, but its class name has no kind. CreateTestSetting then
                // returns false and leaves the out value null.
                Assert.False(TestConfigFile.CreateTestSetting(null, new TestNode() { InnerName = "空项目" }, new Node(),
                    TestConfigFile.GetTest("空项目", "旧试验"), 0, out setting));
                Assert.Null(setting);
            }
            finally
            {
                File.Delete(path);
                TestConfigFile.LoadConfig(Shipped);
            }
        }

        [Fact]
        public void FactoryMakesTheKindTheClassNameNames()
        {
            Assert.IsType<CustomizedTestSetting>(TestSettingFactory.CreateTestSetting(new TestSetting() { ClassName = "CustomizedTestSetting" }));
            Assert.IsType<DriftAnalysisTestSetting>(TestSettingFactory.CreateTestSetting(new TestSetting() { ClassName = "DriftAnalysisTestSetting" }));
            Assert.IsType<TempUpTestSetting>(TestSettingFactory.CreateTestSetting(new TestSetting() { ClassName = "TempUpTestSetting" }));
            Assert.Null(TestSettingFactory.CreateTestSetting(new TestSetting() { ClassName = "NoSuchTestSetting" }));
            // Only concrete kinds are made. An unknown name and the base class name both give
            // null.
            Assert.Null(TestSettingFactory.CreateTestSetting(new TestSetting() { ClassName = "TestSettingBase" }));
        }

        [Fact]
        public void TempUpSettingKeepsItsGroupsAndStopConditionInItsTestSetting()
        {
            // The 运行时间 value of 90 is read as minutes, and "Time" maps to
            // ConditionType.TimeSpecified. Because 基准温度 is present, UseBaseTemperature becomes
            // true.
            JToken initData = JToken.Parse(@"{ ""停止条件"": { ""类型"": ""Time"", ""运行时间"": 90 }, ""基准温度"": 25.5 }");
            var created = new TempUpTestSetting(initData, null);
            // Indexes 1 and 2 are used, so DefaultGroupNum must be at least 3.
            created.GroupAmbients[1].TagIndexList.Add(3);
            created.GroupJudgeChs[2].TagIndexList.AddRange(new short[] { 0, 4 });

            var read = new TempUpTestSetting(created.GetCompleteSetting());

            Assert.Equal(ConditionType.TimeSpecified, read.StopCondition.Type);
            Assert.Equal(TimeSpan.FromMinutes(90), read.StopCondition.RunTime);
            Assert.True(read.UseBaseTemperature);
            Assert.Equal(25.5, read.BaseTemperature);
            Assert.Equal(TempUpTestSetting.DefaultGroupNum, read.Setting.Groups.Count);
            Assert.Equal(TempUpTestSetting.DefaultGroupNum, read.GroupAmbients.Count);
            Assert.Equal(new short[] { 3 }, read.GroupAmbients[1].TagIndexList);
            Assert.Equal(new short[] { 0, 4 }, read.GroupJudgeChs[2].TagIndexList);
            // Group 0 stays empty, which shows the groups do not share one tag list.
            Assert.Empty(read.GroupAmbients[0].TagIndexList);
        }
    }
}
