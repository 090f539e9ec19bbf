using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using Xunit;

namespace TestBase.Tests
{
    public class TestSettingTests
    {
        static TestSetting MakeTest()
        {
            // Every scalar is set. The non-ASCII Name and unit test string encoding, and "|" in
            // Ext05 must survive as text.
            var t = new TestSetting
            {
                ID = 11, ParentID = 22, Type = (long)NodeType.Test, ParentType = (long)NodeType.Project,
                CreateTime = new DateTime(2023, 4, 5, 6, 7, 8).AddTicks(1230), UpdateTime = new DateTime(2023, 4, 6),
                OwnerID = 33, RefID = 44, OrderNo = 2, Name = "温升 test",
                Category = "c", ProductName = "pn", ProductType = "pt", ProductCategory = "pc", SampleNo = "s1",
                ProductNo = "p1", FileNo = "f1", ProjectNo = "j1", Tester = "kim", Confirmor = "lee",
                StartTime = new DateTime(2023, 4, 5, 9, 0, 0), EndTime = new DateTime(2023, 4, 5, 18, 30, 0),
                Comment = "note", Ext01 = "e1", Ext02 = "e2", Ext03 = "e3", Ext04 = "e4", Ext05 = "Sample|Run",
                InnerName = "in", ClassName = "cls", DeviceIDs = " 5,", ProductMark = "m", ClientCompanyName = "cc",
                MakerName = "mk", TestCategory = "tc", SampleSource = "ss", SampleNum = "3",
                SampleDate = new DateTime(2023, 1, 2), ProductDate = new DateTime(2022, 12, 1), SampleGotDate = new DateTime(2023, 1, 3),
                SampleStatus = "ok", SamplePlan = "plan", TestRule = "rule", TestLocation = "lab", ReportNo = "r9",
                AmbientTemperture = "25", AmbientHumidity = "60",
                Status = TestRunStatus.Finished | TestRunStatus.StopConditionMatched, Interval = 2.5,
                ExtSetting = new byte[] { 1, 2, 3, 250 },
            };
            // AllUserID and an ordinary ID must both come back, in order.
            t.AccessableUserIDs.AddRange(new long[] { User.AllUserID, 7 });

            var info = new ChannelInfo { type = 3, no = 0x40000007, unit = "℃", tagNo = "T1", tagComment = "inlet", decimalPoint = 1,
                origMin = -10, origMax = 110, min = 0, max = 100, rangeMin = -20, rangeMax = 120 };
            // Sets one alarm, so IsAlarmSetted on the loaded copy must be true.
            info.alarmTypes[1] = 2; info.alarmValues[1] = 95.5;
            var channel = new DeviceChannelSetting { ID = 55, DevID = 66, Channel = info };
            var group = new TestGroupSetting { Name = "G1" };
            // Channel and Terminal refer to the same DeviceChannelSetting; the loaded copy must
            // keep one shared instance, not two.
            group.Channels.Add(new TestChannelSetting { DevID = 66, DevChID = 55, BenchID = 77, TerminalID = 88, Name = "ch",
                Scaling = true, A = 2, B = -1, MathExpression = "x*2", Ext = "ext", Channel = channel,
                Terminal = new BenchTerminalSetting { ID = 88, BenchID = 77, ChID = 55, TerminalNo = "05", TerminalName = "front", Channel = channel } });
            t.Groups.Add(group);
            return t;
        }

        /// <summary>
        /// Compares only value-type and string properties by reflection; collections and nested
        /// objects are checked separately. DateTime.Equals compares ticks and ignores Kind.
        /// </summary>
        static void AssertSameScalars(object expected, object actual)
        {
            foreach (var p in expected.GetType().GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
            {
                Assert.True(Equals(p.GetValue(expected), p.GetValue(actual)), p.Name + ": " + p.GetValue(expected) + " != " + p.GetValue(actual));
            }
        }

        [Fact]
        public void SavedToItsBinaryFileAndLoadedBackIsEqual()
        {
            TestSetting saved = MakeTest();
            // GetTempFileName creates an empty file, which SaveToBinaryFile overwrites; the
            // finally block deletes it.
            string path = Path.GetTempFileName();
            try
            {
                saved.SaveToBinaryFile(path);
                TestSetting loaded = TestSetting.LoadFromBinaryFile(path);

                AssertSameScalars(saved, loaded);
                Assert.Equal(saved.ExtSetting, loaded.ExtSetting);
                Assert.Equal(saved.AccessableUserIDs, loaded.AccessableUserIDs);
                TestChannelSetting a = saved.Groups.Single().Channels.Single(), b = loaded.Groups.Single().Channels.Single();
                Assert.Equal("G1", loaded.Groups[0].Name);
                AssertSameScalars(a, b);
                AssertSameScalars(a.Terminal, b.Terminal);
                Assert.Same(b.Channel, b.Terminal.Channel);
                ChannelInfo x = a.Channel.Channel, y = b.Channel.Channel;
                Assert.Equal(new object[] { x.type, x.no, x.unit, x.tagNo, x.tagComment, x.decimalPoint, x.origMin, x.origMax, x.min, x.max, x.rangeMin, x.rangeMax },
                             new object[] { y.type, y.no, y.unit, y.tagNo, y.tagComment, y.decimalPoint, y.origMin, y.origMax, y.min, y.max, y.rangeMin, y.rangeMax });
                Assert.Equal(x.alarmTypes, y.alarmTypes);
                Assert.Equal(x.alarmValues, y.alarmValues);
                Assert.True(loaded.IsAlarmSetted());
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void DataFilesLieUnderTheProjectAndTestFolders()
        {
            // The folders come from Ext05 "Project|Test" with ParentID and RefID appended: PumpA_7
            // and Run2_9. File names add RefID 9 and StartTime as yyyyMMddHHmmss: 20240203040506.
            // The dual trend file adds "-2", and wave files add the index, here 3.
            var test = new TestSetting { Type = (long)NodeType.Test, ParentID = 7, RefID = 9, Ext05 = "PumpA|Run2", StartTime = new DateTime(2024, 2, 3, 4, 5, 6) };
            Assert.Equal(@"\PumpA_7\Run2_9\", test.MakeRelativeFilePath());
            Assert.Equal(@"\PumpA_7\Run2_9\TrendDataFile_9_20240203040506.ptf", test.MakeTrendDataFilePath());
            Assert.Equal(@"\PumpA_7\Run2_9\TrendDataFile_9_20240203040506-2.ptf", test.MakeDualTrendDataFilePath());
            Assert.Equal(@"\PumpA_7\Run2_9\WaveDataFile_9_20240203040506_3.wvf", test.MakeWaveDataFilePath(3));
            Assert.Equal(@"\PumpA_7\Run2_9\WaveDataFile_9_20240203040506_3.jpg", test.MakeWavePicFilePath(3));
            Assert.Equal("TrendDataFile_9_20240203040506.jpg", test.MakeTrendPicFileName());

            // A project uses its own RefID, 7, the same as the test's ParentID, so the test folder
            // lies under it.
            var project = new TestSetting { Type = (long)NodeType.Project, RefID = 7, Ext05 = "PumpA" };
            Assert.Equal(@"\PumpA_7\", project.MakeRelativeFilePath());
        }
    }
}
