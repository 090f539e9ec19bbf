using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.ReportWrapper;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestPanel.Tests
{
    public class ReportTests
    {
        [Fact]
        public void TemperatureRiseReportDataHoldTheStopConditionTimesAndEachGroupsStatisticRows()
        {
            var setting = new TempUpTestSetting();
            setting.Setting.Interval = 1;
            setting.StopCondition.Type = ConditionType.Time;
            setting.StopCondition.RunTime = new TimeSpan(0, 2, 30, 0);
            setting.Setting.Groups[0].Name = "G1";
            setting.Setting.Groups[0].Channels.Add(new TestChannelSetting() { Name = "Ambient" });
            setting.Setting.Groups[0].Channels.Add(new TestChannelSetting() { Name = "Coil" });
            setting.GroupAmbients[0].TagIndexList.Add(0);
            var channels = new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "T1", unit = "℃", type = 0x404, decimalPoint = 1, min = -50, max = 200 },
                new ChannelInfo { no = 2, tagNo = "T2", unit = "℃", type = 0x404, decimalPoint = 1, min = -50, max = 200 },
            };
            var origin = new DateTime(2024, 1, 1, 8, 0, 0);
            var provider = new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, origin, 1, 100, true, false);
            double[][] scans = { new[] { 20.0, 21.0 }, new[] { 21.0, 60.0 }, new[] { 22.0, 55.0 } };
            for (int i = 0; i < scans.Length; i++)
            {
                provider.AppendData(i, provider.GetChannel(0).ConvertToDataBuffer(scans[i][0], DataStatus.DataValid, 0)
                    .Concat(provider.GetChannel(1).ConvertToDataBuffer(scans[i][1], DataStatus.DataValid, 0)).ToArray());
            }
            // Sized by the setting's group count. Only group 0 and both its waves are shown, so
            // both channels give rows.
            var display = new DisplaySetting(setting.Setting.Groups.Count, 2);
            display.groups[0].use = true;
            display.groups[0].waves[0].use = true;
            display.groups[0].waves[1].use = true;
            var sysData = new SystemData()
            {
                intervalList = new List<NameValueItem>() { new NameValueItem("1Second", 1000) },
                deviceList = new List<NameValueItem>(),
                benchList = new List<NameValueItem>(),
                userList = new List<NameValueItem>(),
            };
            // GenerateReport fills this object in place.
            JToken obj = new JObject();

            TempUpTestReportGenerator.GenerateReport(setting, display, provider, sysData, "", obj);

            Assert.Equal("Run for 0 days 2 hours 30 minutes", (string)obj["停止条件"]);
            Assert.Equal("Run 0days 2hours 30minutes", (string)obj["StopCondition"]);
            Assert.Equal("1second", (string)obj["SampleInterval"]);
            Assert.Equal("2024/01/01 08:00:00", (string)obj["开始时间"]);
            // Three scans one second apart, so the end time is the origin plus two seconds. A
            // total under a minute shows as 0Day 00h:00m.
            Assert.Equal("2024/01/01 08:00:02", (string)obj["结束时间"]);
            Assert.Equal("0Day 00h:00m", (string)obj["总时间"]);
            Assert.Equal("G1", (string)obj["组名1"]);

            // The group's rows: its extreme row first, then one row per shown channel.
            JArray group = (JArray)obj["统计组1"];
            // Three rows: the extreme row plus the two shown channels.
            Assert.Equal(3, group.Count);
            Assert.Equal(60.0.ToString("F1"), (string)group[0][6]);
            Assert.Equal("Group 1", (string)group[0][2]);
            Assert.Equal("Coil", (string)group[2][4]);
            Assert.Equal("Yes", (string)group[1][5]);                      // the ambient channel's mark
            Assert.Equal(60.0.ToString("F1"), (string)group[2][6]);        // max
            // The peak of 60 minus the ambient of 21 read at the same scan.
            Assert.Equal((60.0 - 21.0).ToString("F1"), (string)group[2][16]); // max rise over the ambient
            // The combined table: the group's plain header row, then its channels.
            Assert.Equal(3, ((JArray)obj["统计数据"]).Count);
            // A group without channels is named and left empty.
            Assert.Empty((JArray)obj["统计组2"]);
        }

        /// <summary>
        /// Exists only to reach GetProjectTemplateFileName from the test.
        /// </summary>
        private class ProjectTemplate : ProjectReportMaker
        {
            public ProjectTemplate(TemplateKind kind) : base(kind) { }
            public string FileName => GetProjectTemplateFileName();
        }

        // 008's MakeProjectReport: the project's report data (a project is not run), then the
        // template its catalogue entry names under template\<project>\report|record.
        [Fact]
        public void AProjectGivesItsReportDataAndFindsItsReportAndRecordTemplates()
        {
            Assert.True(TestConfigFile.LoadConfig());
            var sysData = new SystemData() { intervalList = new List<NameValueItem>(), userList = new List<NameValueItem>() };
            for (int i = 0; i < TestConfigFile.GetProjectNum(); i++)
            {
                string name = TestConfigFile.GetProjectName(i);
                var setting = new TestSetting() { Type = (long)NodeType.Project, InnerName = name, ClassName = (string)TestConfigFile.GetProject(i)["类名"] };
                JToken data = new JObject();
                // A project gives report data even with an empty folder.
                Assert.True(TestSettingFactory.CreateTestSetting(setting).MakeReportData("", data, sysData));
                foreach (TemplateKind kind in new[] { TemplateKind.Report, TemplateKind.Record })
                {
                    var maker = new ProjectTemplate(kind);
                    // FileName is read only after PreMakeReport has been given the setting and the
                    // project name.
                    maker.PreMakeReport(setting, data, name);
                    Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template", name,
                        kind == TemplateKind.Report ? "report" : "record", maker.FileName)), name + " " + kind);
                }
            }
            // A test that has not finished gives none.
            var test = new TestSetting() { Type = (long)NodeType.Test, ClassName = "TrendStatisticTestSetting", Status = TestRunStatus.Created };
            // Status Created, not Finished, so MakeReportData returns false.
            Assert.False(TestSettingFactory.CreateTestSetting(test).MakeReportData("", new JObject(), sysData));
        }

        // 008's MakeTestReport: a finished test's data nested under 试验 → its catalogue name, made
        // into a report and a record by 036's test maker with the template its catalogue entry names.
        [Fact]
        public void AFinishedTestsReportAndRecordShowItsTesterAndStartTime()
        {
            Assert.True(TestConfigFile.LoadConfig());
            var sysData = new SystemData() { intervalList = new List<NameValueItem>(), userList = new List<NameValueItem>() };
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            for (int i = 0; i < TestConfigFile.GetProjectNum(); i++)
            {
                for (int j = 0; j < TestConfigFile.GetTestNum(TestConfigFile.GetProject(i)); j++)
                {
                    JToken entry = TestConfigFile.GetTest(TestConfigFile.GetProject(i), j);
                    var setting = new TestSetting() { Type = (long)NodeType.Test, InnerName = TestSetting.JoinSettingParam(TestConfigFile.GetProjectName(i), (string)entry["名称"]),
                        ClassName = (string)entry["类名"], Status = TestRunStatus.Finished, Tester = "Alice", StartTime = new DateTime(2024, 1, 2, 8, 30, 0) };
                    ITestExtendable test = TestSettingFactory.CreateTestSetting(setting);
                    if (test == null)
                    {
                        continue;   // 012's kinds: that plug-in is not loaded here
                    }
                    string[] nms = TestSetting.SplitSettingParam(setting.InnerName);
                    foreach (TemplateKind kind in new[] { TemplateKind.Report, TemplateKind.Record })
                    {
                        var maker = new TestReportMaker(kind);
                        maker.SetReportTempPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template", nms[0], kind == TemplateKind.Report ? "report" : "record", (string)entry["报表模板"]));
                        var data = new JObject();
                        // PreMakeReport gets the whole section object, with this test's data under
                        // 试验 → the test's catalogue name.
                        var sections = new JObject() { ["试验"] = new JObject() { [nms[1]] = data } };
                        // Each report is bracketed by its own RTInitialize and RTFinialize, once
                        // per kind.
                        ReportWrapper.RTInitialize(false, false);
                        Assert.True(test.MakeReportData(folder, data, sysData));
                        Assert.Equal(ErrorCode.None, maker.PreMakeReport(setting, sections, nms[0]));
                        Assert.Equal(ErrorCode.None, maker.ExecMakeReport(folder));
                        Assert.Equal(ErrorCode.None, maker.PostMakeReport(folder, DocKind.Word, false));
                        ReportWrapper.RTFinialize();
                        // The folder name adds the kind, so the report and the record extract to
                        // separate folders.
                        string docFolder = Path.Combine(folder, nms[1] + kind);
                        // The Word output is a zip package, and its body text is in
                        // word/document.xml.
                        ZipFile.ExtractToDirectory(Path.Combine(folder, maker.GetReportFileName()), docFolder);
                        string text = File.ReadAllText(Path.Combine(docFolder, "word", "document.xml"));
                        // The trailing "<" requires the value to end its text run.
                        Assert.Contains("Tester: Alice<", text);
                        Assert.Contains("Start: 2024/01/02 08:30:00<", text);
                    }
                }
            }
            Directory.Delete(folder, true);
        }
    }
}
