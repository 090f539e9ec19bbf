using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>012's inspection records: sections with their conclusions, tables, the change history and the report.</summary>
    public class RecordTests
    {
        /// <summary>
        /// The checks come in pairs (text, mark): pair k sets the k-th tb and b fields, so the
        /// first pair lands in tb01 and b01.
        /// </summary>
        private static DORVOVIKSection Section(string name, params string[] checks)
        {
            var section = new DORVOVIKSection(name);
            for (int i = 0; i < checks.Length; i += 2)
            {
                DORVOVIKHelper.SetModelValue(DORVOVIKSection.MakeTBDataName(i / 2), checks[i], section);
                DORVOVIKHelper.SetModelValue(DORVOVIKSection.MakeBDataName(i / 2), checks[i + 1], section);
            }
            return section;
        }

        private static DORVOVIKTable Table(string name, params string[] firstCells)
        {
            var table = new DORVOVIKTable(name);
            foreach (string cell in firstCells)
            {
                // s10 differs from s01 so the read-back can tell the two cells apart.
                table.RowItemList.Add(new DORVOVIKRow { s01 = cell, s10 = cell + "!" });
            }
            return table;
        }

        [Fact]
        public void ASectionPassesWhenEveryCheckOfItsLeadingRunPasses()
        {
            DORVOVIKSection passed = Section("1.5", "marking", "P", "label", "P");
            // tb04 follows a gap, so it is outside the leading run (tb01, tb02), and its empty
            // mark does not fail the section.
            passed.tb04 = "after a gap";
            passed.MakeConclusion();
            Assert.Equal("P", passed.c);

            // An empty mark inside the run fails the section.
            DORVOVIKSection failed = Section("1.6", "marking", "P", "label", "");
            failed.MakeConclusion();
            Assert.Equal("F", failed.c);

            // A section without checks passes, overwriting an earlier "F".
            DORVOVIKSection noChecks = Section("1.7");
            noChecks.c = "F";
            noChecks.MakeConclusion();
            Assert.Equal("P", noChecks.c);
        }

        [Fact]
        public void AConclusionIsSpreadBackOverTheUsedChecks()
        {
            DORVOVIKSection section = Section("4.1", "a", "", "b", "");
            section.c = "P";
            // "P" is spread over b01 and b02, which have text; b03 has no text and stays empty.
            section.ParseConclusion();
            Assert.Equal(new[] { "P", "P", "" }, new[] { section.b01, section.b02, section.b03 });

            // N/A clears the marks and reads back as "N/A".
            section.c = DORVOVIKSection.Convert(ConclusionTypes.NA);
            section.ParseConclusion();
            Assert.Equal("N/A", section.c);
            Assert.Equal(new[] { "", "" }, new[] { section.b01, section.b02 });
        }

        [Fact]
        public void AManualRecordIsReadBackFromItsTestSetting()
        {
            byte[] photo = Photo();
            var record = new DORVOVIKManualTestSetting();
            DORVOVIKSection section = Section("5.3", "fault", "P");
            section.ts01 = "voltage";
            section.s01 = "230 V";
            section.img = photo;
            record.Sections.Add(section);
            record.Tables.Add(Table("T.1", "a", "b"));
            record.History = "earlier";
            record.Param03 = "42";
            record.dataSource.Add(new ManualTestDataItem());
            // GetCompleteSetting packs sections, tables, history, parameters and data source into
            // one TestSetting, and the constructor reads them all back.
            TestSetting stored = record.GetCompleteSetting();

            var read = new DORVOVIKManualTestSetting(stored);

            DORVOVIKSection s = read.Sections.Single();
            Assert.Equal("5.3", s.name);
            Assert.Equal(new[] { "fault", "P", "voltage", "230 V" }, new[] { s.tb01, s.b01, s.ts01, s.s01 });
            Assert.Equal(photo, s.img);
            DORVOVIKTable t = read.Tables.Single();
            Assert.Equal("T.1", t.Name);
            Assert.Equal(new[] { "a", "b!" }, new[] { t.RowItemList[0].s01, t.RowItemList[1].s10 });
            Assert.Equal("earlier", read.History);
            Assert.Equal("42", read.Param03);
            Assert.Single(read.dataSource);
        }

        [Fact]
        public void ARecordOfTheFirstLayoutEndsAfterItsHistory()
        {
            // This builds a record of the first layout by hand: two ints, one section, an int,
            // then the history string, with nothing after it.
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            writer.Write(0);
            writer.Write(1);
            Section("2.1", "x", "P").StoreData(writer);
            writer.Write(0);
            writer.Write("old history");
            var setting = new TestSetting { ExtSetting = ms.ToArray() };

            var read = new DORVOVIKManualTestSetting(setting);

            Assert.Equal("2.1", read.Sections.Single().name);
            Assert.Equal("old history", read.History);
            // Param01 is absent from this layout and reads as "".
            Assert.Equal("", read.Param01);
        }

        [Fact]
        public void ChangesOfARecordAreWrittenToItsHistoryAndAConfirmationClearsTheirMarks()
        {
            var before = new DORVOVIKManualTestSetting();
            before.Sections.Add(Section("4.1", "stable", "P"));
            before.Tables.Add(Table("T1", "a"));
            before.Tables.Add(Table("T2", "a"));
            var after = new DORVOVIKManualTestSetting();
            after.Sections.Add(Section("4.1", "stable", ""));
            after.Tables.Add(Table("T1", "a", "b"));
            after.Tables.Add(Table("T2", "changed"));

            // Without confirmation, only the tester's line is written, and the changed check and
            // table are marked.
            string history = DORVOVIKManualTestSetting.MakeChangeHistory(before, after, "tester", false);

            Assert.Contains("将[stable]的“选择”改为“非选择”", history);
            Assert.Contains("试验人员：tester", history);
            Assert.Contains("将[T1]增加行", history);
            Assert.Contains("将[T2]变更行", history);
            Assert.DoesNotContain("校核人员", history);
            Assert.True(after.Sections[0].cb01);
            Assert.True(after.Tables[1].Changed);

            // Confirming adds the checker's line, ends the text with CRLF, and clears the marks.
            string confirmed = DORVOVIKManualTestSetting.MakeChangeHistory(before, after, "checker", true);

            Assert.EndsWith("\r\n", confirmed);
            Assert.Contains("校核人员：checker", confirmed);
            Assert.False(after.Sections[0].cb01);
            Assert.False(after.Tables[1].Changed);
        }

        [Fact]
        public void TheReportHoldsEachNamedSectionTableAndPhoto()
        {
            string folder = Path.Combine(Path.GetTempPath(), "plugins-report-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                var record = new DORVOVIKManualTestSetting();
                record.Setting.Name = "record";
                DORVOVIKSection section = Section("1.5", "marking", "P", "label", "F");
                section.c = "F";
                section.img = Photo();
                record.Sections.Add(section);
                record.Sections.Add(Section("", "unnamed", "P"));
                record.Tables.Add(Table("4.5.5", "r1"));
                var report = new JObject();

                // Report keys replace '.' with the fullwidth '．', so "1.5" becomes "1．5".
                Assert.True(record.MakeReportData(folder, report, new SystemData { parentName = "project" }));

                Assert.Equal("F", (string)report["1．5"]);
                // The conclusion is given as text and as one bool per outcome; each mark becomes a
                // bool that is true only for "P".
                Assert.True((bool)report["1．5F"]);
                Assert.False((bool)report["1．5P"]);
                Assert.Equal("label", (string)report["1．5tb02"]);
                Assert.True((bool)report["1．5b01"]);
                Assert.False((bool)report["1．5b02"]);
                // The photo is written into folder as "<key>img.jpg", and the key holds that file
                // name.
                Assert.Equal("1．5img.jpg", (string)report["1．5img"]);
                Assert.True(File.Exists(Path.Combine(folder, "1．5img.jpg")));
                // The section with an empty name adds no keys.
                Assert.Null(report["tb01"]);
                JArray rows = (JArray)report["4．5．5"];
                // Each table row is an array of 10 cells, the first being s01.
                Assert.Equal(10, rows[0].Count());
                Assert.Equal("r1", (string)rows[0][0]);
                Assert.Equal("project", (string)report["项目名称"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ATrendRecordPassesOnlyWhenEveryCheckedMetricHasAPassingResult()
        {
            var record = new DORVOVIKTrendTestSetting(JToken.Parse(@"{
                ""指标"": [ { ""名字"": ""U"", ""注释"": """", ""单位"": ""V"", ""小数点"": 1,
                            ""FormulaType"": ""FormulaGeq"", ""paramList"": [ 1.5 ], ""参数初值"": [ ""下限"" ] },
                          { ""名字"": ""I"", ""注释"": """", ""单位"": ""A"", ""小数点"": 1 } ],
                ""参数"": [ { ""名字"": ""下限"", ""值"": ""1.5"", ""单位"": ""V"" } ] }"), null);
            record.Setting.Status = TestRunStatus.Finished;
            var read = new DORVOVIKTrendTestSetting(record.GetCompleteSetting());
            Assert.True(read.HasFormula);
            Assert.Equal(2, read.dataSource.Count);
            var report = new JObject();

            // The checked metric has no result yet, so the record is 不合格.
            Assert.True(read.MakeReportData(Path.GetTempPath(), report, new SystemData()));
            Assert.Equal("不合格", (string)report["测试结论"]);

            read.dataSource[0].TestResult = "合格";
            Assert.True(read.MakeReportData(Path.GetTempPath(), report, new SystemData()));
            Assert.Equal("合格", (string)report["测试结论"]);
            Assert.Equal("下限", (string)report["参数表"][0][0]);

            // Any failing result fails the record, even on a metric without a formula.
            read.dataSource[1].TestResult = "不合格";
            Assert.True(read.MakeReportData(Path.GetTempPath(), report, new SystemData()));
            Assert.Equal("不合格", (string)report["测试结论"]);
        }

        [Fact]
        public void RecordsWithoutStoredExtensionDataMakeTheirReports()
        {
            // A TestSetting without ExtSetting must still produce a report.
            var auto = new DORVOVIKAutoTestSetting(new TestSetting());
            Assert.True(auto.MakeReportData(Path.GetTempPath(), new JObject(), new SystemData()));

            var trend = new DORVOVIKTrendTestSetting(new TestSetting { Status = TestRunStatus.Finished });
            Assert.True(trend.MakeReportData(Path.GetTempPath(), new JObject(), new SystemData()));
        }

        [Fact]
        public void TheReferenceTemperaturesOfANormalTemperatureRiseTestAreTheMeasuredValuesShiftedByTa()
        {
            JObject data = JObject.Parse(@"{ ""试验"": { ""正常温升测试"": {
                ""基准温度"": 25, ""测试信息"": ""S1"",
                ""设定信息"": [ [ ""是"", ""Ta"" ] ],
                ""温度通道汇总"": [ [ ""Ta"", ""环境"", 30, 0 ], [ ""T1"", ""绕组"", 60, 0 ] ] } } }");

            // Ta is marked as the reference, so its row gets "参考". T1 becomes 60 + (30 − 25) =
            // 65.0, to one decimal.
            new DORVOVIKReportMaker(TemplateKind.Report).PreMakeReport(new TestSetting(), data, "");

            JToken rows = data["试验"]["正常温升测试"]["温度通道汇总"];
            Assert.Equal("参考", (string)rows[0][3]);
            Assert.Equal("65.0", (string)rows[1][3]);
        }

        private static byte[] Photo()
        {
            // As 012's ImageHelper.StoreImage keeps a photo.
            using (var bitmap = new Bitmap(4, 3))
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                bitmap.SetPixel(1, 1, Color.Red);
                SerializerHelper.StoreImage(writer, bitmap);
                // Flush before ToArray so no bytes stay buffered in the writer.
                writer.Flush();
                return ms.ToArray();
            }
        }
    }
}
