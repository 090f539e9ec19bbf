using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using Xunit;

namespace LibDataCore.Tests
{
    public class ProviderTests : IDisposable
    {
        private static readonly DateTime Origin = new DateTime(2024, 5, 1, 12, 0, 0);
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder, which Dispose
        /// deletes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "LibDataCore.Tests." + Guid.NewGuid().ToString("N"));

        public ProviderTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>Two channels as a driver reports them: an int32 channel with 2 decimals and a float one.</summary>
        private static List<TagInfo> MakeTags()
        {
            var channels = new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "T1", tagComment = "Voltage", unit = "V", type = 0x104, decimalPoint = 2, min = 0, max = 400 },
                new ChannelInfo { no = 2, tagNo = "T2", tagComment = "Temp", unit = "C", type = 0x404, decimalPoint = 1, min = -50, max = 150 },
            };
            // T1 gets a Hi alarm at 300, which a file must carry through to its reader.
            channels[0].alarmTypes[0] = (short)AlarmType.Hi;
            channels[0].alarmValues[0] = 300;
            return DataProviderHelper.MakeTags(channels);
        }

        /// <summary>One scan as the data engine builds it: each channel's part from ConvertToDataBuffer.</summary>
        private static byte[] Scan(IDataProvider p, double v1, double v2, DataStatus s2 = DataStatus.DataValid, byte alarm1 = 0)
        {
            // A scan is channel 0's bytes followed by channel 1's. Only channel 0 gets an alarm
            // byte.
            return p.GetChannel(0).ConvertToDataBuffer(v1, DataStatus.DataValid, alarm1)
                .Concat(p.GetChannel(1).ConvertToDataBuffer(v2, s2, 0)).ToArray();
        }

        private static double Value(IDataProvider p, int tag, long no, out ushort status)
        {
            double value = 0;
            status = 0;
            Assert.True(p.GetData(tag, no, ref value, ref status));
            return value;
        }

        [Fact]
        public void MemProviderKeepsScansTimesMarksAndHeldAlarms()
        {
            // Scan numbers start at 10, one every 0.5 s.
            var p = new MemDataProvider(MakeTags(), 10, Origin, 0.5, 100, true, false);
            p.AppendData(10, Scan(p, 230.456, 21.5));
            p.AppendData(11, Scan(p, 310.0, 22.5, DataStatus.DataOverMax, 1));
            p.AppendMark(new DataMark { MarkNo = -1, dataNo = 11, label = "peak", groupMask = 1 });

            ushort status;
            Assert.Equal(230.46, Value(p, 0, 10, out status), 6);   // int storage keeps 2 decimals
            // A status of 0 means valid with no alarm.
            Assert.Equal(0, status);
            Assert.Equal(22.5, Value(p, 1, 11, out status), 6);
            // DataStatus sits in the high byte of status and the alarm bits in the low byte, as
            // the value 1 checked in the serialization test shows.
            Assert.Equal(DataStatus.DataOverMax, (DataStatus)(status >> 8));
            DateTime time;
            Assert.True(p.GetTime(11, out time));
            // Scan 11 is one 0.5 s interval after scan 10.
            Assert.Equal(Origin.AddSeconds(0.5), time);
            // 0.7 s is 1.4 intervals after scan 10, which gives scan 11.
            Assert.Equal(11, p.GetDataNo(Origin.AddSeconds(0.7)));
            var mark = new DataMark();
            // The mark added with MarkNo -1 became mark 0.
            Assert.True(p.GetMark(0, ref mark));
            Assert.Equal("peak", mark.label);
            Assert.False(p.GetMark(1, ref mark));
            // The alarm bit of the second scan is held until it is acknowledged.
            Assert.Equal(1, p.GetAlarmHold().Item1);
            p.GetChannel(0).AckAlarm();
            Assert.Equal(0, p.GetAlarmHold().Item1);
        }

        [Fact]
        public void MemProviderRingDropsOldestAndFillsGapsWithInvalidScans()
        {
            // This ring holds 3 scans, numbered from 0, one per second.
            var p = new MemDataProvider(MakeTags(), 0, Origin, 1.0, 3, true, false);
            p.AppendData(0, Scan(p, 1, 1));
            p.AppendData(2, Scan(p, 3, 3));          // number 1 is missing
            ushort status;
            Value(p, 0, 1, out status);
            // Scan 1 was never appended but reads back as an invalid scan, not as a failure.
            Assert.Equal(DataStatus.DataInvalid, (DataStatus)(status >> 8));

            // Scans 0 to 4 now exist, but only 3 fit, so 2 to 4 remain. The origin moves to scan 2
            // and its time to Origin + 2 s.
            p.AppendData(3, Scan(p, 4, 4).Concat(Scan(p, 5, 5)).ToArray());   // two scans at once
            long start, end;
            p.GetDataRange(out start, out end);
            Assert.Equal(2, start);
            Assert.Equal(4, end);
            Assert.Equal(Origin.AddSeconds(2), p.OriginTime);
            Assert.Null(p.GetScanData(1));

            IDataProvider copy = null;
            // Scans 0 and 1 are gone, so the copy for 0 to 3 holds only 2 and 3.
            Assert.True(p.GetData(0, 3, ref copy));
            Assert.Equal(2, copy.OriginNo);
            Assert.Equal(2, copy.DataNum);
            // The range 10 to 20 lies wholly past scan 4, so nothing is copied.
            Assert.False(p.GetData(10, 20, ref copy));
        }

        [Fact]
        public void DeviceBufferTakesItsOriginFromTheFirstDataAndServesRawScans()
        {
            var channels = MakeTags().Select(t => t.channelInfo).ToList();
            IDataProvider buffer = DataProviderHelper.ConstructDataProvider(channels, 1.0);
            // A buffer built from channels and an interval has no origin until data arrives.
            Assert.False(DataProviderHelper.IsDataProviderReady(buffer));

            IDataProvider first = DataProviderHelper.ConstructDataProvider(Origin, TimeSpan.FromSeconds(1), channels, 100);
            first.AppendData(100, Scan(first, 1, 1));
            first.AppendData(101, Scan(first, 2, 2));
            buffer.AppendData(first);
            Assert.True(DataProviderHelper.IsDataProviderReady(buffer));
            Assert.Equal(100, buffer.OriginNo);
            Assert.Equal(Origin, buffer.OriginTime);

            long startNo = -1, endNo = 500;
            // With a count of 1, one scan comes back: -1 becomes the first number, 100, and 500 is
            // cut to 100.
            byte[] raw = DataProviderHelper.MakeScanData(buffer, ref startNo, ref endNo, 1);
            Assert.Equal(100, startNo);
            Assert.Equal(100, endNo);
            Assert.Equal(buffer.GetScanData(100), raw);
        }

        [Fact]
        public void WrittenDataFileReadsBackInOtherProvidersWhileAndAfterWriting()
        {
            string path = Path.Combine(folder, "8-test.ptf");
            var display = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            display.groups[0].use = true;
            display.groups[0].groupName = "G1";
            var writer = new FileDataProvider(MakeTags(), 5, Origin, 0.5, 2, true, false, true, display) { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
            File.Create(path).Close();
            Assert.True(writer.OpenWriter(path));
            Assert.True(writer.WriteInfo());
            for (int i = 0; i < 4; i++)
            {
                writer.AppendData(5 + i, Scan(writer, 100 + i, i * 0.5));
                // The memory keeps 2 scans, so data is written as it comes.
                Assert.True(writer.WriteData());
            }
            // Scan 6 is one 0.5 s interval after scan 5, hence Origin + 0.5.
            writer.AppendMark(new DataMark { MarkNo = 0, dataNo = 6, label = "m1", time = Origin.AddSeconds(0.5) });
            Assert.True(writer.WriteMark());

            // A reader while the test still writes: scans from the file, the mark from the side file.
            var live = new FileDataProvider();
            Assert.True(live.OpenReader(path));
            Assert.True(live.ReadMainInfo(false, -1));
            Assert.Equal(4, live.FileDataNum);
            long s = 6, e = -1;
            byte[] raw = null;
            Assert.True(live.ReadData(ref s, ref e, ref raw));
            // Reading from 6 to the end returns scans 6, 7 and 8, so the buffer holds 3 scans.
            Assert.Equal(8, e);
            Assert.Equal(3 * live.GetScanSize(), raw.Length);
            Assert.True(live.ReadMark(0, -1));
            Assert.Equal("m1", live.Marks.Single().label);
            live.CloseReader();

            writer.AppendMark(new DataMark { MarkNo = 1, dataNo = 8, label = "m2" });
            writer.CloseWriter();
            Assert.True(writer.MergeMarkFile());
            // The merge moves the marks into the data file and removes the .mrk side file.
            Assert.False(File.Exists(Path.ChangeExtension(path, ".mrk")));

            var reader = new FileDataProvider();
            Assert.True(reader.OpenReader(path));
            Assert.True(reader.ReadInfo());
            Assert.True(reader.ReadData(reader.OriginNo, -1));
            Assert.True(reader.ReadMark(0, -1));
            reader.CloseReader();

            Assert.Equal(writer.Tags.Select(t => t.tagNo + t.channelInfo.unit + t.dataType), reader.Tags.Select(t => t.tagNo + t.channelInfo.unit + t.dataType));
            Assert.Equal(300, reader.Tags[0].channelInfo.alarmValues[0]);
            Assert.Equal(writer.StartGuid, reader.StartGuid);
            Assert.Equal(5, reader.OriginNo);
            // NextNo is one past the last scan written, 8.
            Assert.Equal(9, reader.NextNo);
            Assert.Equal(0.5, reader.Interval);
            DateTime time;
            reader.GetTime(8, out time);
            // Scan 8 is 3 intervals of 0.5 s after scan 5.
            Assert.Equal(Origin.AddSeconds(1.5), time);
            ushort status;
            // Scan 7 was written with i = 2, giving 102. Scan 8 had i = 3, giving T2 = 1.5.
            Assert.Equal(102, Value(reader, 0, 7, out status), 6);
            Assert.Equal(1.5, Value(reader, 1, 8, out status), 6);
            Assert.Equal(new[] { "m1", "m2" }, reader.Marks.Select(m => m.label));
            Assert.Equal("G1", reader.DisplaySetting.groups[0].groupName);
        }

        [Fact]
        public void DataFileReadsFailOnMissingFilesOtherFilesAndRangesOutsideTheData()
        {
            var reader = new FileDataProvider();
            Assert.False(reader.OpenReader(Path.Combine(folder, "missing.ptf")));

            string other = Path.Combine(folder, "other.ptf");
            File.WriteAllText(other, "not a data file at all, just text");
            // Opening succeeds for any existing file; only reading the header rejects it.
            Assert.True(reader.OpenReader(other));
            Assert.False(reader.ReadMainInfo(false, -1));
            reader.CloseReader();

            string path = Path.Combine(folder, "data.ptf");
            var writer = new FileDataProvider(MakeTags(), 0, Origin, 1.0, 10, true);
            writer.AppendData(0, Scan(writer, 1, 1));
            Assert.True(writer.OpenWriter(path) && writer.WriteInfo() && writer.WriteData());
            writer.CloseWriter();

            Assert.True(reader.OpenReader(path));
            Assert.True(reader.ReadMainInfo(false, -1));
            long s = 5, e = 9;
            byte[] data = null;
            // The file holds only scan 0, so a range of 5 to 9 fails and leaves data null.
            Assert.False(reader.ReadData(ref s, ref e, ref data));
            Assert.Null(data);
            Assert.False(reader.ReadData(3, -1));
            reader.CloseReader();
        }

        [Fact]
        public void DisplaySettingTravelsAsBytesAndPtsFileWithItsMarks()
        {
            var setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            setting.Initialize(0);
            setting.labelMode = LabelMode.ShowLogicalNo;
            setting.groups[2].use = true;
            setting.groups[2].waves[3].logicalChNo = 203;
            setting.groups[2].waves[3].yAxis.tripValue[1] = -4.5;
            setting.groups[2].waves[3].color = GroupSetting.GetColor(3);
            // AddMark with MarkNo -1 hands out numbers in order: 0, then 1.
            Assert.Equal(0, setting.AddMark(new DataMark { MarkNo = -1, dataNo = 7, groupMask = 4, label = "a" }));
            Assert.Equal(1, setting.AddMark(new DataMark { MarkNo = -1, dataNo = 9, groupMask = 1, label = "b" }));

            var copy = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            Assert.True(copy.Parse(setting.GetBytes(), false));
            Assert.Equal(LabelMode.Number, copy.labelMode);
            Assert.Equal(203, copy.groups[2].waves[3].logicalChNo);
            Assert.Equal(-4.5, copy.groups[2].waves[3].yAxis.tripValue[1]);
            Assert.Equal(GroupSetting.GetColor(3).ToArgb(), copy.groups[2].waves[3].color.ToArgb());
            Assert.Equal(2, copy.GetMarkNum());

            // A profile brings the layout only; the marks of the target stay.
            var profile = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            profile.AddMark(new DataMark { MarkNo = -1, dataNo = 1, label = "own" });
            // Passing true to both GetBytes and Parse brings over the layout without marks.
            Assert.True(profile.Parse(setting.GetBytes(true), true));
            Assert.Equal("own", profile.GetMark(0).label);
            // Three bytes are not a valid setting, so Parse reports failure.
            Assert.False(profile.Parse(new byte[] { 1, 2, 3 }));

            string pts = Path.Combine(folder, "8.pts");
            // Group mask 4 and the range 0 to 8 match only "a" (mask 4, scan 7). "b" has mask 1
            // and sits at scan 9.
            copy.DeleteMark(1L << 2, 0, 8);
            Assert.True(copy.Save(pts));
            var loaded = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            Assert.True(loaded.Load(pts));
            Assert.Equal(new[] { "b" }, loaded.dataMarks.Values.Select(m => m.label));
            Assert.False(loaded.Load(Path.Combine(folder, "none.pts")));
        }

        [Fact]
        public void VirtualProviderFetchesMissingBlocksAndReportsFailedFetches()
        {
            var source = new MemDataProvider(MakeTags(), 0, Origin, 1.0, 100, true, false);
            for (int i = 0; i < 10; i++)
            {
                source.AppendData(i, Scan(source, i, i));
            }
            var requests = new List<Tuple<long, long>>();
            var p = new VirtualDataProvider(MakeTags(), 0, Origin, 1.0, 10, 4, true, false, null, null);
            p.ReqDataEvent += (object sender, ref long start, ref long end, out byte[] data) =>
            {
                requests.Add(Tuple.Create(start, end));
                // int.MaxValue puts no limit on the number of scans returned.
                data = DataProviderHelper.MakeScanData(source, ref start, ref end, int.MaxValue);
                // Returning false, with null data, is how a handler reports a failed fetch.
                return data != null;
            };
            Assert.True(p.HasUnloadedData(0, 9));
            Assert.True(p.LoadData(2, 5, null));
            // Loading 2 to 5 asks the source for 2 to 3 and 4 to 5. The request splits at scan 4
            // and asks for no scan outside the range.
            Assert.Equal(new[] { Tuple.Create(2L, 3L), Tuple.Create(4L, 5L) }, requests);
            Assert.False(p.HasUnloadedData(2, 5));
            ushort status;
            Assert.Equal(5, Value(p, 0, 5, out status), 6);

            bool? succeeded = null;
            var done = new ManualResetEventSlim();
            p.EnsureDataLoadedAsync(0, 9, null, null, (started, cancelled, ok) => { succeeded = ok; done.Set(); });
            // The callback runs off this thread, so its result is awaited here with a 5 s limit.
            Assert.True(done.Wait(5000));
            Assert.True(succeeded);
            Assert.False(p.HasUnloadedData(0, 9));

            var failing = new VirtualDataProvider(MakeTags(), 0, Origin, 1.0, 10, 4, true);
            failing.ReqDataEvent += (object sender, ref long start, ref long end, out byte[] data) => { data = null; return false; };
            // One failed fetch makes the whole load report failure.
            Assert.False(failing.LoadAllData(null));
        }

        [Fact]
        public void MutexExecutorRunsActionsOnOneFileOneAtATime()
        {
            int inside = 0, maxInside = 0;
            // All eight actions use the same file name, so at most one may be inside at a time.
            Parallel.For(0, 8, i => FileMutexExecutor.MutexExec("same.ptf", () =>
            {
                int n = Interlocked.Increment(ref inside);
                maxInside = Math.Max(maxInside, n);
                // The sleep keeps each action inside long enough for an overlap to show in
                // maxInside.
                Thread.Sleep(20);
                Interlocked.Decrement(ref inside);
            }));
            Assert.Equal(1, maxInside);
        }

        [Fact]
        public void MemProviderCrossesWcfAsADataContract()
        {
            var p = new MemDataProvider(MakeTags(), 3, Origin, 1.0, 10, true, false);
            p.AppendData(3, Scan(p, 12.34, 5, DataStatus.DataValid, 1));
            p.AppendMark(new DataMark { dataNo = 3, label = "x" });
            // This is the serializer WCF uses for data contracts.
            var serializer = new DataContractSerializer(typeof(MemDataProvider));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, p);
            stream.Position = 0;
            var copy = (MemDataProvider)serializer.ReadObject(stream);

            ushort status;
            Assert.Equal(12.34, Value(copy, 0, 3, out status), 6);
            // A status of 1 is a valid value with alarm bit 1.
            Assert.Equal(1, status);
            Assert.Equal(Origin, copy.OriginTime);
            Assert.Equal("x", copy.Marks.Single().label);
            // The held alarm also survives serialization.
            Assert.True(copy.GetChannel(0).GetAlarmHold());
        }
    }
}
