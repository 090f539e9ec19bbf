using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Provider;
using MelviRix.SettingFileAcess;
using Xunit;

namespace DataFiles.Tests
{
    public class CsvAndSettingFileTests : IDisposable
    {
        private static readonly DateTime Origin = new DateTime(2024, 5, 1, 12, 0, 0);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DataFiles.Tests." + Guid.NewGuid().ToString("N"));

        public CsvAndSettingFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>Three trend scans of two channels: channel 1 in its high alarm at scan 1, channel 2 invalid at scan 2.</summary>
        private static MemDataProvider TrendData()
        {
            var channels = new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "T1", tagComment = "Voltage", unit = "V", type = 0x404, decimalPoint = 2 },
                new ChannelInfo { no = 2, tagNo = "T2", tagComment = "Temp, inner", unit = "C", type = 0x404, decimalPoint = 1 },
            };
            // With Hi as its first alarm type, alarm byte 1 on channel 1 is written as H.
            channels[0].alarmTypes[0] = (short)AlarmType.Hi;
            var p = new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, Origin, 0.5, 100, true, false);
            for (int no = 0; no < 3; no++)
            {
                // Channel 1 reads 0, 1.5, 3.0 and channel 2 reads 20, 21, 22, with scan 2 of
                // channel 2 invalid, exported as Error.
                byte[] scan = p.GetChannel(0).ConvertToDataBuffer(1.5 * no, DataStatus.DataValid, (byte)(no == 1 ? 1 : 0))
                    .Concat(p.GetChannel(1).ConvertToDataBuffer(20 + no, no == 2 ? DataStatus.DataInvalid : DataStatus.DataValid, 0)).ToArray();
                p.AppendData(no, scan);
            }
            return p;
        }

        /// <summary>Exports scans 0..2 as 036's SaveCSVDataFile does.</summary>
        private string[] Export(IDataProvider provider, bool fileHeader, bool alarm)
        {
            string path = Path.Combine(folder, "export.csv");
            var writer = new CSVWriter(new CSVFileSetting
            {
                StartTime = Origin,
                EndTime = Origin.AddSeconds(1),
                StartUser = "tester",
                StopUser = "tester",
                dataNum = 3,
                Interval = provider.Interval,
            });
            // Open throws when the file cannot be created, for example in a folder that does not
            // exist.
            writer.Open(path);
            writer.SoftwareName = "DAQTest";
            writer.SoftwareVersion = "1.02.03";
            writer.FileHeaderOutput = fileHeader;
            writer.AlarmDataOutput = alarm;
            var exports = new List<ExportSetting>
            {
                new ExportSetting { GroupName = "Group01", Index = 0, Channel = 1 },
                new ExportSetting { GroupName = "Group01", Index = 1, Channel = 2 },
            };
            writer.WriteHeader(provider, 0, exports);
            for (long no = 0; no <= 2; no++)
            {
                writer.AppendOneData(provider, no, exports);
            }
            writer.Close();
            return File.ReadAllLines(path, Encoding.UTF8);
        }

        [Fact]
        public void CsvExportHasHeaderAndOneRowPerScanWithAlarmMarksAsAsked()
        {
            var provider = TrendData();

            // Rows are Origin plus no × 0.5 s, e.g. scan 2 at 12:00:01.000; decimalPoint 2 gives
            // 1.50 and 1 gives 21.0; the comment with a comma is quoted.
            Assert.Equal(new[]
            {
                "Software,DAQTest",
                "Version,1.02.03",
                "StartTime,2024/05/01 12:00:00.000",
                "EndTime,2024/05/01 12:00:01.000",
                "StartUser,tester",
                "StopUser,tester",
                "DataNum,3",
                "Interval(s),0.5",
                "",
                "Group,,Group01,,Group01,",
                "Tag,,T1,Alarm,T2,Alarm",
                "Comment,,Voltage,,\"Temp, inner\",",
                "Unit,,V,,C,",
                "0,2024/05/01 12:00:00.000,0.00,,20.0,",
                "1,2024/05/01 12:00:00.500,1.50,H,21.0,",
                "2,2024/05/01 12:00:01.000,3.00,,Error,",
            }, Export(provider, true, true));

            // Without a file header the lines up to the blank line are gone, and without alarm
            // output so are the Alarm columns.
            Assert.Equal(new[]
            {
                "Group,,Group01,Group01",
                "Tag,,T1,T2",
                "Comment,,Voltage,\"Temp, inner\"",
                "Unit,,V,C",
                "0,2024/05/01 12:00:00.000,0.00,20.0",
                "1,2024/05/01 12:00:00.500,1.50,21.0",
                "2,2024/05/01 12:00:01.000,3.00,Error",
            }, Export(provider, false, false));

            // A file the writer cannot create throws, which the callers turn into a failed export.
            Assert.ThrowsAny<IOException>(() => new CSVWriter(new CSVFileSetting()).Open(Path.Combine(folder, "none", "x.csv")));
        }

        [Fact]
        public void SettingFileWrittenIsReadBackAsUnicodeText()
        {
            // As 036's AppSetting.Save and Load, which 008 calls with Encoding.Unicode.
            string path = Path.Combine(folder, "AppSetting.ini");
            var writer = new SettingFileWriter();
            writer.SetParam("Host", "127.0.0.1");
            writer.SetParam("User", "操作员");
            writer.SetParam("AlarmSound", 1);
            writer.SetParam("HideDataBlock", 0);
            writer.SetParam("LabelMode", "TagComment");
            // Stored as text, so it is read back with a string.
            writer.SetParam("SelectedNodeId", 42L.ToString());
            // A second SetParam on the same key replaces the value, so AlarmSound reads back as 0.
            writer.SetParam("AlarmSound", 0);
            Assert.True(writer.Save(path, Encoding.Unicode));
            // FF FE is the UTF-16 little-endian byte order mark that Encoding.Unicode writes.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(path).Take(2));

            var reader = new SettingFileReader();
            Assert.True(reader.Load(path, Encoding.Unicode));
            string text = "";
            int number = -1;
            Assert.True(reader.GetParam("Host", ref text));
            Assert.Equal("127.0.0.1", text);
            Assert.True(reader.GetParam("User", ref text));
            Assert.Equal("操作员", text);
            Assert.True(reader.GetParam("AlarmSound", ref number));
            Assert.Equal(0, number);
            Assert.True(reader.GetParam("SelectedNodeId", ref text));
            Assert.Equal("42", text);

            // A key that is absent or not a number leaves the caller's value as it was.
            number = 7;
            Assert.False(reader.GetParam("TrendTimeMode", ref number));
            // LabelMode holds text, so reading it as a number fails.
            Assert.False(reader.GetParam("LabelMode", ref number));
            Assert.Equal(7, number);

            // A missing file loads nothing.
            Assert.False(new SettingFileReader().Load(Path.Combine(folder, "none.ini"), Encoding.Unicode));
        }
    }
}
